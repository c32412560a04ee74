/*
 * Encrypts and decrypts strings with Windows DPAPI and stores secrets under setting keys.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

public interface IDpapiSecureStorageService
{
    string Protect(string plaintext);
    /// <summary>
    /// Takes the ciphertext as base64 text.
    /// </summary>
    string Unprotect(string base64Ciphertext);

    Task SaveSecretAsync(string settingKey, string plaintext, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable because a key may have no stored secret; HasSecretAsync answers the
    /// same question as a bool.
    /// </summary>
    Task<string?> GetSecretAsync(string settingKey, CancellationToken cancellationToken = default);
    Task<bool> HasSecretAsync(string settingKey, CancellationToken cancellationToken = default);
    Task DeleteSecretAsync(string settingKey, CancellationToken cancellationToken = default);
}
