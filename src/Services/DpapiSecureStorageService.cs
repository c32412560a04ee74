/*
 * Encrypts strings with Windows DPAPI for the current user and keeps the ciphertext as base64 text
 * in app_settings, one setting key per secret. Only this user on this machine can read it back.
 */
using System.Security.Cryptography;
using System.Text;
using DesktopSmartCalendar.Data.Repositories;

namespace DesktopSmartCalendar.Services;

public sealed class DpapiSecureStorageService : IDpapiSecureStorageService
{
    private readonly IAppSettingRepository _settings;

    public DpapiSecureStorageService(IAppSettingRepository settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// UTF-8 bytes are protected with no extra entropy, so Unprotect needs only the base64 text.
    /// </summary>
    public string Protect(string plaintext)
    {
        var ciphertext = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(ciphertext);
    }

    public string Unprotect(string base64Ciphertext)
    {
        var plaintext = ProtectedData.Unprotect(Convert.FromBase64String(base64Ciphertext), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plaintext);
    }

    public async Task SaveSecretAsync(string settingKey, string plaintext, CancellationToken cancellationToken = default)
    {
        await _settings.SetAsync(settingKey, Protect(plaintext), cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> GetSecretAsync(string settingKey, CancellationToken cancellationToken = default)
    {
        var stored = await _settings.GetAsync(settingKey, cancellationToken).ConfigureAwait(false);
        return stored is null ? null : Unprotect(stored);
    }

    /// <summary>
    /// Answers from the stored row alone, without decrypting it.
    /// </summary>
    public async Task<bool> HasSecretAsync(string settingKey, CancellationToken cancellationToken = default)
    {
        return await _settings.GetAsync(settingKey, cancellationToken).ConfigureAwait(false) is not null;
    }

    public async Task DeleteSecretAsync(string settingKey, CancellationToken cancellationToken = default)
    {
        await _settings.DeleteAsync(settingKey, cancellationToken).ConfigureAwait(false);
    }
}
