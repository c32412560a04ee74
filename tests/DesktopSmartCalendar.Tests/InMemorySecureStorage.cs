/*
 * Implements IDpapiSecureStorageService with a plain dictionary, so auth and key-saving code can
 * run in tests. Protect and Unprotect return their input unchanged. Secrets last only as long as
 * the instance, and sharing one instance lets a second auth service read the first one's tokens.
 */
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.Tests;

/// <summary>
/// Holds secrets in memory in place of DPAPI, which Linux lacks.
/// </summary>
internal sealed class InMemorySecureStorage : IDpapiSecureStorageService
{
    private readonly Dictionary<string, string> _secrets = new();

    public string Protect(string plaintext) => plaintext;
    public string Unprotect(string base64Ciphertext) => base64Ciphertext;
    /// <summary>
    /// Indexer assignment overwrites any earlier secret under the same key.
    /// </summary>
    public Task SaveSecretAsync(string settingKey, string plaintext, CancellationToken cancellationToken = default) => Task.FromResult(_secrets[settingKey] = plaintext);
    public Task<string?> GetSecretAsync(string settingKey, CancellationToken cancellationToken = default) => Task.FromResult(_secrets.GetValueOrDefault(settingKey));
    public Task<bool> HasSecretAsync(string settingKey, CancellationToken cancellationToken = default) => Task.FromResult(_secrets.ContainsKey(settingKey));
    /// <summary>
    /// Removing a key that is not present does nothing, and the returned bool is wrapped and
    /// ignored.
    /// </summary>
    public Task DeleteSecretAsync(string settingKey, CancellationToken cancellationToken = default) => Task.FromResult(_secrets.Remove(settingKey));
}
