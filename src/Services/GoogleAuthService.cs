/*
 * Signs the user in to Google for calendar sync with the OAuth flow for installed apps. The OAuth
 * client comes from Google's "installed" client JSON that the user places in the app's data folder
 * (%LocalAppData%\DesktopSmartCalendar\google_oauth_client.json); without it sign-in fails with a
 * Korean message. SignInInteractiveAsync opens the system browser at the consent page with a PKCE
 * S256 challenge and waits on a loopback HttpListener (127.0.0.1, free port) for the code, which
 * it exchanges for tokens. The refresh token and the account are stored through the secure
 * storage, so InitializeAsync can restore the session at the next start; the access token lives
 * only in memory and GetValidAccessTokenAsync refreshes it when it runs out.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesktopSmartCalendar.Data;

namespace DesktopSmartCalendar.Services;

public sealed class GoogleAuthService : IGoogleAuthService
{
    /// <summary>
    /// File name the user gives Google's downloaded desktop client JSON in the app's data folder.
    /// </summary>
    public const string ClientFileName = "google_oauth_client.json";
    /// <summary>
    /// Secret key of the refresh token; its presence is what makes a stored session restorable.
    /// </summary>
    public const string RefreshTokenSecretKey = "google.auth.refresh_token";
    /// <summary>
    /// Secret key of the signed-in account, stored as GoogleAccountInfo JSON.
    /// </summary>
    public const string AccountSecretKey = "google.auth.account";

    private const string Scopes = "https://www.googleapis.com/auth/calendar.events openid email profile";
    private const string UserInfoEndpoint = "https://openidconnect.googleapis.com/v1/userinfo";

    /// <summary>
    /// Matches the limit GoogleAccountViewModel names in its cancel-or-timeout message.
    /// </summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);

    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IDpapiSecureStorageService _secureStorage;
    private readonly HttpClient _httpClient;
    private readonly string _clientFilePath;
    private readonly Action<string> _openBrowser;

    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAtUtc;

    public bool IsSignedIn => CurrentAccount is not null;

    public GoogleAccountInfo? CurrentAccount { get; private set; }

    /// <summary>
    /// Read on every call, so a client file placed while the app runs shows up at once.
    /// </summary>
    public string CredentialsSourceLabel => File.Exists(_clientFilePath)
        ? $"OAuth 클라이언트 파일: {_clientFilePath}"
        : $"OAuth 클라이언트 파일 없음 ({_clientFilePath})";

    /// <summary>
    /// Raised with the account after sign-in and with null after sign-out or a revoked session.
    /// </summary>
    public event EventHandler<GoogleAccountInfo?>? AuthStateChanged;

    /// <summary>
    /// Null arguments take the shared 30-second HttpClient, the client file in the app's data
    /// folder and the system browser.
    /// </summary>
    public GoogleAuthService(
        IDpapiSecureStorageService secureStorage,
        HttpClient? httpClient = null,
        string? clientFilePath = null,
        Action<string>? openBrowser = null)
    {
        _secureStorage = secureStorage;
        _httpClient = httpClient ?? SharedHttpClient;
        _clientFilePath = clientFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DatabasePathProvider.AppFolderName,
            ClientFileName);
        _openBrowser = openBrowser ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose());
    }

    public GoogleOAuthClientConfig LoadClientConfig()
    {
        if (!File.Exists(_clientFilePath))
        {
            throw new InvalidOperationException(
                $"Google OAuth 클라이언트 파일이 없습니다. Google Cloud 콘솔에서 만든 데스크톱 앱용 OAuth 클라이언트 JSON을 '{_clientFilePath}' 에 저장한 뒤 다시 시도해 주세요.");
        }

        using var doc = JsonDocument.Parse(File.ReadAllText(_clientFilePath));
        if (!doc.RootElement.TryGetProperty("installed", out var installed))
        {
            throw new InvalidOperationException($"'{_clientFilePath}' 은(는) 데스크톱 앱(installed) 형식의 OAuth 클라이언트 파일이 아닙니다.");
        }

        string Read(string name) => installed.TryGetProperty(name, out var el) ? el.GetString() ?? string.Empty : string.Empty;
        var config = new GoogleOAuthClientConfig(Read("client_id"), Read("client_secret"), Read("auth_uri"), Read("token_uri"), CredentialsSourceLabel);
        if (string.IsNullOrWhiteSpace(config.ClientId) || string.IsNullOrWhiteSpace(config.AuthUri) || string.IsNullOrWhiteSpace(config.TokenUri))
        {
            throw new InvalidOperationException($"'{_clientFilePath}' 에 client_id, auth_uri, token_uri 가 모두 있어야 합니다.");
        }

        return config;
    }

    /// <summary>
    /// Restores the stored account when a refresh token is stored with it; no request is sent.
    /// </summary>
    public async Task<GoogleAccountInfo?> InitializeAsync(CancellationToken cancellationToken = default)
    {
        var accountJson = await _secureStorage.GetSecretAsync(AccountSecretKey, cancellationToken).ConfigureAwait(false);
        var hasRefreshToken = await _secureStorage.HasSecretAsync(RefreshTokenSecretKey, cancellationToken).ConfigureAwait(false);
        CurrentAccount = hasRefreshToken && !string.IsNullOrWhiteSpace(accountJson)
            ? JsonSerializer.Deserialize<GoogleAccountInfo>(accountJson)
            : null;
        return CurrentAccount;
    }

    public async Task<GoogleAccountInfo> SignInInteractiveAsync(CancellationToken cancellationToken = default)
    {
        var config = LoadClientConfig();
        var codeVerifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var codeChallenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var redirectUri = $"http://127.0.0.1:{GetFreeLoopbackPort()}/";

        string code;
        using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        using (var listener = new HttpListener())
        {
            timeoutCts.CancelAfter(SignInTimeout);
            // The listener is up before the browser opens, so the redirect cannot arrive too early.
            listener.Prefixes.Add(redirectUri);
            listener.Start();

            var query = new Dictionary<string, string>
            {
                ["client_id"] = config.ClientId,
                ["redirect_uri"] = redirectUri,
                ["response_type"] = "code",
                ["scope"] = Scopes,
                ["code_challenge"] = codeChallenge,
                ["code_challenge_method"] = "S256",
                ["state"] = state,
                // offline + consent makes Google hand out a refresh token on every sign-in.
                ["access_type"] = "offline",
                ["prompt"] = "consent",
            };
            _openBrowser(config.AuthUri + "?" + string.Join("&", query.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}")));
            code = await WaitForAuthorizationCodeAsync(listener, state, timeoutCts.Token).ConfigureAwait(false);
        }

        var tokens = await PostTokenRequestAsync(config.TokenUri, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = codeVerifier,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
        }, cancellationToken).ConfigureAwait(false);
        if (!tokens.Succeeded || !tokens.Body.TryGetProperty("refresh_token", out var refreshEl) || string.IsNullOrWhiteSpace(refreshEl.GetString()))
        {
            throw new InvalidOperationException($"Google 토큰 발급에 실패했습니다. ({ReadError(tokens.Body)})");
        }

        var accessToken = StoreAccessToken(tokens.Body);

        using var userInfoRequest = new HttpRequestMessage(HttpMethod.Get, UserInfoEndpoint);
        userInfoRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var userInfoResponse = await _httpClient.SendAsync(userInfoRequest, cancellationToken).ConfigureAwait(false);
        if (!userInfoResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google 계정 정보 조회 실패 (HTTP {(int)userInfoResponse.StatusCode})");
        }

        using var userInfo = JsonDocument.Parse(await userInfoResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var email = userInfo.RootElement.TryGetProperty("email", out var emailEl) ? emailEl.GetString() ?? string.Empty : string.Empty;
        // An account without a profile name shows its email in the name field.
        var name = userInfo.RootElement.TryGetProperty("name", out var nameEl) && !string.IsNullOrWhiteSpace(nameEl.GetString())
            ? nameEl.GetString()!
            : email;
        var account = new GoogleAccountInfo(email, name, DateTimeOffset.UtcNow);

        await _secureStorage.SaveSecretAsync(RefreshTokenSecretKey, refreshEl.GetString()!, cancellationToken).ConfigureAwait(false);
        await _secureStorage.SaveSecretAsync(AccountSecretKey, JsonSerializer.Serialize(account), cancellationToken).ConfigureAwait(false);
        CurrentAccount = account;
        AuthStateChanged?.Invoke(this, account);
        return account;
    }

    /// <summary>
    /// Returns the cached access token while it has more than a minute left, otherwise refreshes
    /// it; empty when no session is stored. A refresh token Google rejects (revoked or expired)
    /// ends the session.
    /// </summary>
    public async Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentAccount is null)
        {
            return string.Empty;
        }

        if (_accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpiresAtUtc)
        {
            return _accessToken;
        }

        var refreshToken = await _secureStorage.GetSecretAsync(RefreshTokenSecretKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return string.Empty;
        }

        var config = LoadClientConfig();
        var tokens = await PostTokenRequestAsync(config.TokenUri, new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
        }, cancellationToken).ConfigureAwait(false);
        if (!tokens.Succeeded)
        {
            if (ReadError(tokens.Body) == "invalid_grant")
            {
                await SignOutAsync(cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException("Google 로그인이 만료되었거나 취소되었습니다. 다시 로그인해 주세요.");
            }

            throw new InvalidOperationException($"Google 토큰 갱신 실패 ({ReadError(tokens.Body)})");
        }

        return StoreAccessToken(tokens.Body);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await _secureStorage.DeleteSecretAsync(RefreshTokenSecretKey, cancellationToken).ConfigureAwait(false);
        await _secureStorage.DeleteSecretAsync(AccountSecretKey, cancellationToken).ConfigureAwait(false);
        _accessToken = null;
        CurrentAccount = null;
        AuthStateChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Answers requests without a code or error (a favicon, say) with 404 and keeps waiting; the
    /// first redirect is shown a closing page in Korean and decides the result.
    /// </summary>
    private static async Task<string> WaitForAuthorizationCodeAsync(HttpListener listener, string expectedState, CancellationToken cancellationToken)
    {
        while (true)
        {
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            var code = context.Request.QueryString["code"];
            var error = context.Request.QueryString["error"];
            if (code is null && error is null)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            var accepted = error is null && context.Request.QueryString["state"] == expectedState;
            var page = Encoding.UTF8.GetBytes(accepted
                ? "<html><head><meta charset=\"utf-8\"></head><body><h3>Google 로그인이 완료되었습니다.</h3><p>이 창을 닫고 캘린더로 돌아가세요.</p></body></html>"
                : "<html><head><meta charset=\"utf-8\"></head><body><h3>Google 로그인이 완료되지 않았습니다.</h3><p>캘린더에서 다시 시도해 주세요.</p></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, cancellationToken).ConfigureAwait(false);
            context.Response.Close();

            if (error is not null)
            {
                throw new InvalidOperationException($"Google 로그인이 거부되었습니다. ({error})");
            }

            if (!accepted)
            {
                throw new InvalidOperationException("Google 로그인 응답을 확인할 수 없습니다. (state 불일치)");
            }

            return code!;
        }
    }

    private async Task<(bool Succeeded, JsonElement Body)> PostTokenRequestAsync(string tokenUri, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync(tokenUri, content, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        return (response.IsSuccessStatusCode, doc.RootElement.Clone());
    }

    /// <summary>
    /// Keeps the token with an expiry one minute early, so a request never leaves with a token
    /// about to run out.
    /// </summary>
    private string StoreAccessToken(JsonElement tokenResponse)
    {
        _accessToken = tokenResponse.GetProperty("access_token").GetString();
        var expiresIn = tokenResponse.TryGetProperty("expires_in", out var expEl) ? expEl.GetInt32() : 3600;
        _accessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(expiresIn - 60);
        return _accessToken ?? string.Empty;
    }

    private static string ReadError(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()!
            : "unknown_error";

    private static int GetFreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
