/*
 * Handles Google sign-in: it restores state at startup, runs interactive sign-in, hands out access
 * tokens and signs out, and raises AuthStateChanged with the account info.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

public interface IGoogleAuthService
{
    bool IsSignedIn { get; }
    GoogleAccountInfo? CurrentAccount { get; }
    string CredentialsSourceLabel { get; }

    event System.EventHandler<GoogleAccountInfo?>? AuthStateChanged;

    Task<GoogleAccountInfo?> InitializeAsync(CancellationToken cancellationToken = default);
    Task<GoogleAccountInfo> SignInInteractiveAsync(CancellationToken cancellationToken = default);
    Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads the OAuth client settings; CredentialsSourceLabel reports where they came from.
    /// </summary>
    GoogleOAuthClientConfig LoadClientConfig();
}
