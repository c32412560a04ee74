/*
 * Stands in for the Google servers that GoogleAuthService and GoogleCalendarSyncService call, as an
 * HttpMessageHandler for their HttpClient (tests only): the OAuth consent page (Authorize, which a
 * test playing the browser calls with the authorization URL), the OAuth token endpoint
 * (authorization_code with the PKCE S256 check, refresh_token), the OpenID Connect userinfo
 * endpoint, and the Calendar v3 events collection of the primary calendar (list with timeMin,
 * timeMax, showDeleted, singleEvents and maxResults; insert; patch; delete, which leaves the event
 * "cancelled"). One client and one account are registered; codes, tokens and events are held in
 * memory, events with ids, etags and updated times.
 */
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace DesktopSmartCalendar.Stubs;

public sealed class GoogleApiStandInHandler : HttpMessageHandler
{
    public const string AuthUri = "https://accounts.google.com/o/oauth2/auth";
    public const string TokenUri = "https://oauth2.googleapis.com/token";
    private const string UserInfoUrl = "https://openidconnect.googleapis.com/v1/userinfo";
    private const string EventsUrl = "https://www.googleapis.com/calendar/v3/calendars/primary/events";

    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _email;
    private readonly string _name;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string RedirectUri, string Challenge)> _codes = new();
    private readonly HashSet<string> _refreshTokens = new();
    private readonly HashSet<string> _accessTokens = new();
    private readonly Dictionary<string, JsonObject> _events = new();
    private long _etagCounter;

    public GoogleApiStandInHandler(string clientId, string clientSecret, string email, string name)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _email = email;
        _name = name;
    }

    /// <summary>
    /// While true every Calendar request is answered 503, as during an outage.
    /// </summary>
    public bool IsCalendarUnavailable { get; set; }

    /// <summary>
    /// Copies of all held events, cancelled ones included.
    /// </summary>
    public IReadOnlyList<JsonObject> Events
    {
        get { lock (_gate) { return _events.Values.Select(e => (JsonObject)e.DeepClone()).ToList(); } }
    }

    /// <summary>
    /// The consent page: the signed-in user grants access, and the returned URL is where the
    /// browser is sent next (the redirect_uri with code and state).
    /// </summary>
    public string Authorize(string authorizationUrl)
    {
        var query = HttpUtility.ParseQueryString(new Uri(authorizationUrl).Query);
        if (query["client_id"] != _clientId || query["response_type"] != "code"
            || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"])
            || string.IsNullOrEmpty(query["redirect_uri"]))
        {
            throw new InvalidOperationException("invalid_request");
        }

        var code = NewId();
        lock (_gate)
        {
            _codes[code] = (query["redirect_uri"]!, query["code_challenge"]!);
        }

        return $"{query["redirect_uri"]}?state={Uri.EscapeDataString(query["state"] ?? string.Empty)}&code={code}&scope={Uri.EscapeDataString(query["scope"] ?? string.Empty)}";
    }

    /// <summary>
    /// Adds an event as another client of the same calendar would.
    /// </summary>
    public JsonObject InsertEvent(JsonObject ev)
    {
        lock (_gate) { return Insert(ev); }
    }

    /// <summary>
    /// Deletes an event as another client of the same calendar would.
    /// </summary>
    public void CancelEvent(string id)
    {
        lock (_gate) { Cancel(_events[id]); }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var url = request.RequestUri!;
        var path = url.GetLeftPart(UriPartial.Path);
        lock (_gate)
        {
            if (request.Method == HttpMethod.Post && path == TokenUri)
            {
                return Token(HttpUtility.ParseQueryString(body));
            }

            if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token } || !_accessTokens.Contains(token))
            {
                return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = new JsonObject { ["code"] = 401, ["message"] = "Invalid Credentials" } });
            }

            if (request.Method == HttpMethod.Get && path == UserInfoUrl)
            {
                return Json(HttpStatusCode.OK, new JsonObject { ["sub"] = "1", ["email"] = _email, ["email_verified"] = true, ["name"] = _name });
            }

            if (path == EventsUrl || path.StartsWith(EventsUrl + "/", StringComparison.Ordinal))
            {
                if (IsCalendarUnavailable)
                {
                    return Json(HttpStatusCode.ServiceUnavailable, new JsonObject { ["error"] = new JsonObject { ["code"] = 503, ["message"] = "Backend Error" } });
                }

                var id = path.Length > EventsUrl.Length ? Uri.UnescapeDataString(path[(EventsUrl.Length + 1)..]) : null;
                var ev = id is not null && _events.TryGetValue(id, out var found) ? found : null;
                return (request.Method.Method, id) switch
                {
                    ("GET", null) => List(HttpUtility.ParseQueryString(url.Query)),
                    ("POST", null) => Json(HttpStatusCode.OK, Insert(JsonNode.Parse(body)!.AsObject())),
                    ("PATCH", not null) => ev is null ? NotFound() : IsCancelled(ev) ? Gone() : Json(HttpStatusCode.OK, Patch(ev, JsonNode.Parse(body)!.AsObject())),
                    ("DELETE", not null) => ev is null ? NotFound() : IsCancelled(ev) ? Gone() : Cancel(ev),
                    _ => NotFound(),
                };
            }

            return NotFound();
        }
    }

    private HttpResponseMessage Token(NameValueCollection form)
    {
        if (form["client_id"] != _clientId || form["client_secret"] != _clientSecret)
        {
            return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "invalid_client" });
        }

        var response = new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599 };
        switch (form["grant_type"])
        {
            case "authorization_code":
                // A code is good once, for the redirect it was issued to, and only with the
                // verifier whose S256 hash is the challenge given on the consent page.
                if (form["code"] is not { } code || !_codes.Remove(code, out var grant) || grant.RedirectUri != form["redirect_uri"]
                    || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? string.Empty))) != grant.Challenge)
                {
                    return Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_grant" });
                }

                var refreshToken = NewId();
                _refreshTokens.Add(refreshToken);
                response["refresh_token"] = refreshToken;
                break;
            case "refresh_token":
                if (form["refresh_token"] is not { } known || !_refreshTokens.Contains(known))
                {
                    return Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_grant" });
                }

                break;
            default:
                return Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "unsupported_grant_type" });
        }

        var accessToken = NewId();
        _accessTokens.Add(accessToken);
        response["access_token"] = accessToken;
        return Json(HttpStatusCode.OK, response);
    }

    /// <summary>
    /// Events overlapping [timeMin, timeMax); cancelled ones only with showDeleted=true. No
    /// recurring events are held, so every event is already a single instance for singleEvents.
    /// </summary>
    private HttpResponseMessage List(NameValueCollection query)
    {
        var timeMin = query["timeMin"] is { } min ? DateTimeOffset.Parse(min, CultureInfo.InvariantCulture) : DateTimeOffset.MinValue;
        var timeMax = query["timeMax"] is { } max ? DateTimeOffset.Parse(max, CultureInfo.InvariantCulture) : DateTimeOffset.MaxValue;
        var showDeleted = query["showDeleted"] == "true";
        var maxResults = int.TryParse(query["maxResults"], out var n) ? n : 250;

        var items = new JsonArray();
        foreach (var ev in _events.Values
                     .Where(e => showDeleted || !IsCancelled(e))
                     .Where(e => ReadTime(e["start"]) < timeMax && ReadTime(e["end"]) > timeMin)
                     .Take(maxResults))
        {
            items.Add(ev.DeepClone());
        }

        return Json(HttpStatusCode.OK, new JsonObject { ["kind"] = "calendar#events", ["items"] = items });
    }

    private JsonObject Insert(JsonObject body)
    {
        var ev = (JsonObject)body.DeepClone();
        ev["id"] = NewId();
        ev["status"] ??= "confirmed";
        ev["created"] = Timestamp();
        Touch(ev);
        _events[ev["id"]!.GetValue<string>()] = ev;
        return (JsonObject)ev.DeepClone();
    }

    /// <summary>
    /// Each field given replaces the stored one.
    /// </summary>
    private JsonObject Patch(JsonObject ev, JsonObject body)
    {
        foreach (var (key, value) in body)
        {
            ev[key] = value?.DeepClone();
        }

        Touch(ev);
        return (JsonObject)ev.DeepClone();
    }

    private HttpResponseMessage Cancel(JsonObject ev)
    {
        ev["status"] = "cancelled";
        Touch(ev);
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private void Touch(JsonObject ev)
    {
        ev["etag"] = $"\"{++_etagCounter}\"";
        ev["updated"] = Timestamp();
    }

    /// <summary>
    /// An all-day "date" counts from midnight UTC.
    /// </summary>
    private static DateTimeOffset ReadTime(JsonNode? time) =>
        time?["dateTime"] is { } dateTime
            ? DateTimeOffset.Parse(dateTime.GetValue<string>(), CultureInfo.InvariantCulture)
            : DateTimeOffset.Parse(time!["date"]!.GetValue<string>() + "T00:00:00Z", CultureInfo.InvariantCulture);

    private static bool IsCancelled(JsonObject ev) => ev["status"]?.GetValue<string>() == "cancelled";

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static HttpResponseMessage NotFound() => Json(HttpStatusCode.NotFound, new JsonObject { ["error"] = new JsonObject { ["code"] = 404, ["message"] = "Not Found" } });

    private static HttpResponseMessage Gone() => Json(HttpStatusCode.Gone, new JsonObject { ["error"] = new JsonObject { ["code"] = 410, ["message"] = "Resource has been deleted" } });

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
}
