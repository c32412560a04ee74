using System.Threading;
using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class DpapiSecureStorageService : IDpapiSecureStorageService
{
    public DpapiSecureStorageService(DesktopSmartCalendar.Data.Repositories.IAppSettingRepository settings) { }

    public string Protect(string plaintext) => throw new NotImplementedException();
    public string Unprotect(string base64Ciphertext) => throw new NotImplementedException();
    public Task SaveSecretAsync(string settingKey, string plaintext, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<string?> GetSecretAsync(string settingKey, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> HasSecretAsync(string settingKey, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task DeleteSecretAsync(string settingKey, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
