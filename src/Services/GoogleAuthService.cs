using System.Threading;
using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class GoogleAuthService : IGoogleAuthService
{
    public GoogleAuthService(IDpapiSecureStorageService secureStorage, HttpClient? httpClient = null, string? clientFilePath = null, Action<string>? openBrowser = null) { }

    public bool IsSignedIn => throw new NotImplementedException();
    public GoogleAccountInfo CurrentAccount => throw new NotImplementedException();
    public string CredentialsSourceLabel => throw new NotImplementedException();
    public event System.EventHandler<GoogleAccountInfo>? AuthStateChanged;
    public Task<GoogleAccountInfo> InitializeAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<GoogleAccountInfo> SignInInteractiveAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SignOutAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public GoogleOAuthClientConfig LoadClientConfig() => throw new NotImplementedException();
}
