/*
 * Keeps local calendar items in step with the user's primary Google Calendar through its REST
 * events endpoint. SyncAsync is the only entry point: it holds a one-at-a-time lock, gets an
 * access token, and pushes pending local uploads and deletes when the bidirectional setting allows
 * it. It then pulls remote events for a window around the given month, stores the completion time
 * in settings and raises SyncCompleted. Push runs before pull, so items just uploaded already
 * carry a fresh etag and Synced status when the pull compares them. The two static mappers turn a
 * CalendarItem into event JSON and back, and they use no instance state.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// <see cref="IGoogleCalendarSyncService"/> 의 Google Calendar 하이브리드 구현.
///
/// 단방향(Pull): focusMonth −1개월 ~ +3개월을 Google → 로컬로만 가져옴.
/// 양방향(Push): 로컬 PendingUpload/PendingDelete → Google 로만 올림
/// (<see cref="GetBidirectionalEnabledAsync"/> 가 true 일 때만).
/// </summary>
public sealed class GoogleCalendarSyncService : IGoogleCalendarSyncService
{
    /// <summary>
    /// Settings key for the push switch, stored as "true" or "false"; when the key is absent, the
    /// switch reads as enabled.
    /// </summary>
    public const string BidirectionalSettingKey = "google.sync.bidirectional";
    /// <summary>
    /// Settings key for the last completed sync, stored as a round-trip "O" string in UTC so
    /// GetLastSyncedAtUtcAsync can parse it back.
    /// </summary>
    public const string LastSyncedSettingKey = "google.sync.last_utc";

    /// <summary>
    /// Every request starts here: event ids are appended as escaped path segments, and the pull
    /// adds its query string.
    /// </summary>
    private const string PrimaryEventsBaseUrl = "https://www.googleapis.com/calendar/v3/calendars/primary/events";

    /// <summary>소켓 고갈 방지를 위해 <see cref="HttpClient"/> 는 공유 인스턴스 하나만 사용.</summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Google colorId (1~11) → DSC 팔레트 hex (Pull 시 minimal 폴백).</summary>
    private static readonly Dictionary<string, string> GoogleColorIdMap = new(StringComparer.Ordinal)
    {
        ["1"] = "#A78BFA",  // Lavender
        ["2"] = "#34D399",  // Sage
        ["3"] = "#A78BFA",  // Grape
        ["4"] = "#F87171",  // Flamingo
        ["5"] = "#F59E0B",  // Banana
        ["6"] = "#FB923C",  // Tangerine
        ["7"] = "#38BDF8",  // Peacock
        ["8"] = "#94A3B8",  // Graphite
        ["9"] = "#4D8EFF",  // Blueberry
        ["10"] = "#10B981", // Basil
        ["11"] = "#EF4444", // Tomato
    };

    private readonly IGoogleAuthService _authService;
    private readonly ICalendarItemRepository _itemRepository;
    private readonly IAppSettingRepository _settingRepository;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Count of one, so concurrent SyncAsync calls run one after another and never overlap; it is
    /// released in SyncAsync's finally block.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    /// <summary>
    /// In-memory copy, set by every finished sync or by the first successful read from settings.
    /// </summary>
    public DateTimeOffset? LastSyncedAtUtc { get; private set; }

    /// <inheritdoc />
    public bool IsSyncing { get; private set; }

    /// <inheritdoc />
    public event EventHandler<GoogleCalendarSyncResult>? SyncCompleted;

    /// <summary>
    /// The HttpClient is optional; when it is null, the shared static client with its 30-second
    /// timeout is used.
    /// </summary>
    public GoogleCalendarSyncService(
        IGoogleAuthService authService,
        ICalendarItemRepository itemRepository,
        IAppSettingRepository settingRepository,
        HttpClient? httpClient = null)
    {
        _authService = authService;
        _itemRepository = itemRepository;
        _settingRepository = settingRepository;
        _httpClient = httpClient ?? SharedHttpClient;
    }

    /// <inheritdoc />
    public async Task<bool> GetBidirectionalEnabledAsync(CancellationToken cancellationToken = default)
    {
        // Only a case-insensitive "true" or a missing key counts as enabled; any other stored
        // text, such as "FALSE" or "0", turns push off.
        var raw = await _settingRepository.GetAsync(BidirectionalSettingKey, cancellationToken).ConfigureAwait(false);
        // 기본값: true (사용자가 명시적으로 끌 수 있도록). UI 에서 토글하면 영속화됩니다.
        return raw is null || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task SetBidirectionalEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Writes lowercase literals, which the getter's comparison matches.
        await _settingRepository
            .SetAsync(BidirectionalSettingKey, enabled ? "true" : "false", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the in-memory value first. If that is empty, it parses the stored string, and on
    /// failure it returns null and leaves the cache empty, so the next call reads settings again.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastSyncedAtUtcAsync(CancellationToken cancellationToken = default)
    {
        if (LastSyncedAtUtc is not null)
        {
            return LastSyncedAtUtc;
        }

        var stored = await _settingRepository.GetAsync(LastSyncedSettingKey, cancellationToken).ConfigureAwait(false);
        // RoundtripKind keeps the offset written by the "O" format, so "...+00:00" comes back as
        // UTC.
        if (DateTimeOffset.TryParse(
                stored,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            LastSyncedAtUtc = parsed;
            return parsed;
        }

        return null;
    }

    public async Task<GoogleCalendarSyncResult> SyncAsync(DateOnly focusMonth, CancellationToken cancellationToken = default)
    {
        // The wait comes before the try, so a cancellation while waiting throws without reaching
        // the finally block and never releases a slot it did not take.
        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Set inside the lock and cleared in finally, so it drops back to false even when a
            // phase throws.
            IsSyncing = true;

            var accessToken = await _authService.GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            // With no token, nothing is sent, the exception reaches the caller, and neither the
            // timestamp nor SyncCompleted is touched.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("Google 계정에 먼저 로그인해 주세요.");
            }

            // Read on every run, so a toggle takes effect on the next sync.
            var bidirectional = await GetBidirectionalEnabledAsync(cancellationToken).ConfigureAwait(false);

            var pushedUploaded = 0;
            var pushedDeleted = 0;
            // When push is off, both pushed counts stay 0 and local pending changes remain as they
            // are.
            if (bidirectional)
            {
                (pushedUploaded, pushedDeleted) = await PushPendingLocalChangesAsync(accessToken, cancellationToken).ConfigureAwait(false);
            }

            // Pull always runs; if it throws, the steps below are skipped and the previous
            // last-sync time is kept.
            var (pulledUpdated, pulledDeleted) = await PullRemoteEventsAsync(accessToken, focusMonth, cancellationToken).ConfigureAwait(false);

            // Only reached when push and pull both finish, so the stored time marks a full
            // successful run.
            var completedAt = DateTimeOffset.UtcNow;
            LastSyncedAtUtc = completedAt;
            await _settingRepository
                .SetAsync(LastSyncedSettingKey, completedAt.ToString("O", CultureInfo.InvariantCulture), cancellationToken)
                .ConfigureAwait(false);

            var result = new GoogleCalendarSyncResult(pulledUpdated, pulledDeleted, pushedUploaded, pushedDeleted, completedAt);
            // The awaits above use ConfigureAwait(false), so handlers may run off the UI thread.
            SyncCompleted?.Invoke(this, result);
            return result;
        }
        finally
        {
            IsSyncing = false;
            _syncLock.Release();
        }
    }

    /// <summary>
    /// 로컬 PendingDelete/PendingUpload → Google 으로 전송.
    /// Google 측 404 응답은 "이미 삭제됨" 으로 간주해 정상 동기화 완료로 표시합니다.
    /// </summary>
    private async Task<(int Uploaded, int Deleted)> PushPendingLocalChangesAsync(string accessToken, CancellationToken cancellationToken)
    {
        var uploaded = 0;
        var deleted = 0;

        // The repository decides what counts as pending; the loop acts only on the two
        // combinations tested below and leaves every other item untouched.
        var pending = await _itemRepository.GetPendingSyncItemsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var item in pending)
        {
            // Checked between items, so items already sent keep their new status if cancellation
            // stops the loop partway.
            cancellationToken.ThrowIfCancellationRequested();

            // A pending delete with no ExternalId was never uploaded. It fails this test and also
            // fails the upload test (IsDeleted), so its status is left unchanged.
            if (item.IsDeleted && item.SyncStatus == SyncStatus.PendingDelete && !string.IsNullOrWhiteSpace(item.ExternalId))
            {
                var deleteUrl = $"{PrimaryEventsBaseUrl}/{Uri.EscapeDataString(item.ExternalId)}";
                using var req = CreateAuthedRequest(HttpMethod.Delete, deleteUrl, accessToken);
                using var res = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
                // 404 and 410 mean the remote event is already gone, so the item is marked synced.
                // Any other failure leaves it pending and uncounted.
                if (res.IsSuccessStatusCode || res.StatusCode is HttpStatusCode.NotFound
                    or HttpStatusCode.Gone)
                {
                    await _itemRepository.MarkDeletedSyncedAsync(item.Id, DateTime.UtcNow, cancellationToken).ConfigureAwait(false);
                    deleted++;
                }

                // Keeps a deleted item from reaching the upload branch.
                continue;
            }

            if (!item.IsDeleted && item.SyncStatus == SyncStatus.PendingUpload)
            {
                // Built once and reused for both the PATCH and a fallback POST.
                var payloadJson = BuildGoogleEventPayload(item);
                HttpResponseMessage response;

                if (!string.IsNullOrWhiteSpace(item.ExternalId))
                {
                    // 기존 Event → PATCH(부분 업데이트). 404 면 신규 생성으로 폴백.
                    var updateUrl = $"{PrimaryEventsBaseUrl}/{Uri.EscapeDataString(item.ExternalId)}";
                    using var req = CreateAuthedRequest(HttpMethod.Patch, updateUrl, accessToken, payloadJson);
                    response = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
                    // A 404 or 410 on PATCH means the remote event no longer exists. The failed
                    // response is disposed before the variable is replaced, and the POST creates a
                    // new event whose new id is stored below.
                    if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                    {
                        response.Dispose();
                        using var postReq = CreateAuthedRequest(HttpMethod.Post, PrimaryEventsBaseUrl, accessToken, payloadJson);
                        response = await _httpClient.SendAsync(postReq, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    using var req = CreateAuthedRequest(HttpMethod.Post, PrimaryEventsBaseUrl, accessToken, payloadJson);
                    response = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
                }

                // Takes ownership of whichever response ended up in the variable, so it is
                // disposed exactly once.
                using var res = response;
                // On a non-success status the item keeps its pending status and is not counted.
                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(responseJson);
                    // Takes the id from the response and falls back to the current ExternalId. The
                    // stored etag lets the pull that follows skip this event while it is unchanged
                    // remotely.
                    var externalId = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() : item.ExternalId;
                    var etag = doc.RootElement.TryGetProperty("etag", out var etEl) ? etEl.GetString() : null;
                    // Without any id, the item is not marked synced and stays pending.
                    if (!string.IsNullOrWhiteSpace(externalId))
                    {
                        await _itemRepository.MarkSyncedAsync(item.Id, externalId, etag, DateTime.UtcNow, cancellationToken).ConfigureAwait(false);
                        uploaded++;
                    }
                }
            }
        }

        return (uploaded, deleted);
    }

    private async Task<(int CreatedOrUpdated, int Deleted)> PullRemoteEventsAsync(string accessToken, DateOnly focusMonth, CancellationToken cancellationToken)
    {
        // focusMonth 가 보통 이동한 기간을 잡아 −1개월 ~ +3개월 정도를 조회합니다.
        var monthStart = new DateTimeOffset(focusMonth.Year, focusMonth.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // Both bounds are the first of a month at 00:00 UTC. For focus month M, timeMin is the
        // start of M−1 and timeMax is the start of M+4, which covers M−1 through M+3.
        var timeMin = monthStart.AddMonths(-1);
        var timeMax = monthStart.AddMonths(4);

        // singleEvents expands recurring events into separate instances. showDeleted returns
        // cancelled events, so remote deletions can be mirrored locally.
        var url = $"{PrimaryEventsBaseUrl}?singleEvents=true&showDeleted=true&maxResults=250" +
                  $"&timeMin={Uri.EscapeDataString(timeMin.ToString("O", CultureInfo.InvariantCulture))}" +
                  $"&timeMax={Uri.EscapeDataString(timeMax.ToString("O", CultureInfo.InvariantCulture))}";

        using var req = CreateAuthedRequest(HttpMethod.Get, url, accessToken);
        using var res = await _httpClient.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var json = await res.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A failed fetch throws with the numeric status and aborts the whole SyncAsync before any
        // local change is made.
        if (!res.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google 캘린더 일정 조회 실패 (HTTP {(int)res.StatusCode})");
        }

        var createdOrUpdated = 0;
        var deleted = 0;

        using var doc = JsonDocument.Parse(json);
        // A response without an items array counts as nothing pulled.
        if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return (0, 0);
        }

        foreach (var ev in items.EnumerateArray())
        {
            var externalId = ev.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            // Events without an id cannot be matched to a local item, so they are skipped.
            if (string.IsNullOrWhiteSpace(externalId))
            {
                continue;
            }

            // A missing status is treated as "confirmed".
            var status = ev.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : "confirmed";
            // One repository lookup per event, keyed by the remote id.
            var existing = await _itemRepository.GetByExternalIdAsync(externalId, cancellationToken).ConfigureAwait(false);

            // A cancelled event soft-deletes its local copy only when one exists and is not
            // already deleted; unknown cancelled events are ignored.
            if (string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase))
            {
                // Google 쪽 취소 → 로컬도 소프트 삭제.
                if (existing is not null && !existing.IsDeleted)
                {
                    existing.IsDeleted = true;
                    existing.DeletedAt = DateTime.UtcNow;
                    await _itemRepository.UpsertFromExternalAsync(existing, cancellationToken).ConfigureAwait(false);
                    deleted++;
                }

                continue;
            }

            // etag 비교로 변경 여부 판단 → 불필요한 DB 업데이트 방지.
            var remoteEtag = ev.TryGetProperty("etag", out var etagEl) ? etagEl.GetString() : null;
            // Skips when the local copy is synced and the etags match exactly. A missing remote
            // etag never matches, so such an event is always remapped.
            if (existing is not null && !existing.IsDeleted && existing.SyncStatus == SyncStatus.Synced
                && !string.IsNullOrWhiteSpace(remoteEtag)
                && string.Equals(existing.ExternalEtag, remoteEtag, StringComparison.Ordinal))
            {
                continue;
            }

            // A local deletion still waiting to be pushed is kept; the next push sends it.
            if (existing is not null && existing.SyncStatus == SyncStatus.PendingDelete)
            {
                continue;
            }

            // Push 대기 중인 로컬 변경이 더 최신이면 덮어쓰지 않습니다.
            if (existing is not null && existing.SyncStatus == SyncStatus.PendingUpload)
            {
                // For a local copy with an unsent edit, the remote version is skipped only when
                // the local UpdatedAt is later than the remote "updated" time. If "updated" is
                // missing or unparseable, the remote data is mapped over it and the mapper sets
                // Synced.
                if (ev.TryGetProperty("updated", out var updatedEl) &&
                    DateTime.TryParse(updatedEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var remoteUpdatedUtc) &&
                    existing.UpdatedAt > remoteUpdatedUtc)
                {
                    continue;
                }
            }

            // Null when the event has no id or a start with neither date nor dateTime; such events
            // are skipped.
            var mapped = MapGoogleEventToLocal(ev, existing);
            if (mapped is null)
            {
                continue;
            }

            // Counts inserts and overwrites together.
            await _itemRepository.UpsertFromExternalAsync(mapped, cancellationToken).ConfigureAwait(false);
            createdOrUpdated++;
        }

        return (createdOrUpdated, deleted);
    }

    // ───────────── 정적 매퍼 ─────────────

    /// <summary>
    /// 로컬 <see cref="CalendarItem"/> 을 Google Calendar 의 events.insert / events.patch 요청 본문 형식으로 직렬화합니다.
    /// </summary>
    internal static string BuildGoogleEventPayload(CalendarItem item)
    {
        // 시작일 파싱: yyyy-MM-dd 형식의 로컬 스트링.
        if (!DateOnly.TryParseExact(item.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
        {
            // An unparseable StartDate falls back to today's local date.
            start = DateOnly.FromDateTime(DateTime.Today);
        }

        // EndDate is used only when it parses and is not before the start; otherwise the event
        // ends on its start day.
        var end = !string.IsNullOrWhiteSpace(item.EndDate) && DateOnly.TryParseExact(item.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedEnd) && parsedEnd >= start
            ? parsedEnd
            : start;

        object startObj;
        object endObj;
        // Timed mode needs IsAllDay false and a StartTime parsing as "HH:mm" or "H:mm". A timed
        // item with a bad StartTime is sent as all-day.
        if (!item.IsAllDay && !string.IsNullOrWhiteSpace(item.StartTime) &&
            TimeOnly.TryParseExact(item.StartTime, ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var st))
        {
            // dateTime 모드: 로컬 오프셋을 붙인 ISO-8601.
            var startDto = new DateTimeOffset(start.ToDateTime(st), TimeZoneInfo.Local.GetUtcOffset(start.ToDateTime(st)));

            // 종료 시각이 없거나 시작보다 이르면 시작 + 1시간.
            var endDto = startDto.AddHours(1);
            // The end time is placed on the end date. Example: start D 22:00, no EndDate, EndTime
            // "01:00" gives a candidate of D 01:00, which is earlier, so the end stays 23:00. With
            // EndDate D+1 the candidate D+1 01:00 is kept.
            if (!string.IsNullOrWhiteSpace(item.EndTime) &&
                TimeOnly.TryParseExact(item.EndTime, ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var et))
            {
                // The offset is computed for each instant, so a start and end on opposite sides of
                // a daylight-saving change each get their own offset.
                var candidate = new DateTimeOffset(end.ToDateTime(et), TimeZoneInfo.Local.GetUtcOffset(end.ToDateTime(et)));
                if (candidate > startDto)
                {
                    endDto = candidate;
                }
            }

            startObj = new { dateTime = startDto.ToString("O", CultureInfo.InvariantCulture) };
            endObj = new { dateTime = endDto.ToString("O", CultureInfo.InvariantCulture) };
        }
        else
        {
            // date 모드: YYYY-MM-DD (Google 은 종일 일정의 end 를 배타적 값으로 요구).
            startObj = new { date = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            // Example: an item spanning D to D+1 sends start D and end D+2; a single-day item
            // sends end D+1.
            endObj = new { date = end.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        }

        // Google에는 DSC 고유 속성을 알려진 키만 extendedProperties.private 로 전송합니다.
        var eventPayload = new
        {
            summary = item.Title,
            description = item.Description ?? string.Empty,
            start = startObj,
            end = endObj,
            extendedProperties = new
            {
                @private = new Dictionary<string, string>
                {
                    ["dscItemType"] = item.ItemType.ToString(),
                    ["dscColorHex"] = item.ColorHex,
                    ["dscIsCompleted"] = item.IsCompleted ? "true" : "false",
                },
            },
        };

        // Default serializer options keep member names as written, so "dateTime", "date" and
        // "@private" (emitted as "private") reach the API unchanged.
        return JsonSerializer.Serialize(eventPayload);
    }

    /// <summary>
    /// Google 에서 받은 이벤트를 로컬 <see cref="CalendarItem"/>으로 매핑합니다.
    /// 기존 로컬 객체가 있으면 ID/생성일시를 유지하고 값만 덮어씁니다.
    /// ItemType/ColorHex 는 우리가 Push 했을 때 심어둔 extendedProperties 에서 복원합니다.
    /// </summary>
    internal static CalendarItem? MapGoogleEventToLocal(JsonElement ev, CalendarItem? existing)
    {
        var externalId = ev.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        // Without an id or a start object, no local item can be built.
        if (string.IsNullOrWhiteSpace(externalId) || !ev.TryGetProperty("start", out var startEl))
        {
            return null;
        }

        // ────────── All-day(date) vs timed(dateTime) 분기와 종료일 보정 ──────────
        string startDate;
        string? endDate = null;
        string? startTime = null;
        string? endTime = null;
        bool isAllDay;

        // An all-day start is taken as the raw "yyyy-MM-dd" string, with no time-zone conversion.
        if (startEl.TryGetProperty("date", out var dateEl) && !string.IsNullOrWhiteSpace(dateEl.GetString()))
        {
            // Google 에서 시작한 종일 일정: 시작일/종료일 계산.
            isAllDay = true;
            startDate = dateEl.GetString()!;
            if (ev.TryGetProperty("end", out var endEl) && endEl.TryGetProperty("date", out var endDateEl) &&
                DateOnly.TryParseExact(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startOnly) &&
                DateOnly.TryParseExact(endDateEl.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var endOnly))
            {
                // Example: start D and end D+1 give an actual end of D, which is not later than
                // the start, so EndDate stays null; end D+3 gives EndDate D+2.
                var actualEndOnly = endOnly.AddDays(-1); // Google end 는 배타적: 실제 종료 = end - 1
                if (actualEndOnly > startOnly)
                {
                    endDate = actualEndOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
        }
        else if (startEl.TryGetProperty("dateTime", out var dtEl) &&
                 DateTimeOffset.TryParse(dtEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var startDto))
        {
            isAllDay = false;
            // Converted to this machine's zone, so 23:30+00:00 viewed at +09:00 becomes 08:30 on
            // the following day.
            var localStart = startDto.ToLocalTime();
            startDate = localStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            startTime = localStart.ToString("HH:mm", CultureInfo.InvariantCulture);

            if (ev.TryGetProperty("end", out var endEl) && endEl.TryGetProperty("dateTime", out var endDtEl) &&
                DateTimeOffset.TryParse(endDtEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDto))
            {
                var localEnd = endDto.ToLocalTime();
                endTime = localEnd.ToString("HH:mm", CultureInfo.InvariantCulture);
                // EndDate is set only when the local end falls on a later day; an end at exactly
                // 00:00 the next day still sets it.
                var localEndDate = DateOnly.FromDateTime(localEnd.DateTime);
                var localStartDate = DateOnly.FromDateTime(localStart.DateTime);
                if (localEndDate > localStartDate)
                {
                    endDate = localEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
        }
        else
        {
            // A start with neither form cannot be placed on the calendar.
            return null;
        }

        // Blank or missing titles get a placeholder; other titles are trimmed.
        var title = ev.TryGetProperty("summary", out var titleEl) && !string.IsNullOrWhiteSpace(titleEl.GetString())
            ? titleEl.GetString()!.Trim()
            : "(제목 없음)";
        var description = ev.TryGetProperty("description", out var descEl) ? descEl.GetString() ?? string.Empty : string.Empty;
        var etag = ev.TryGetProperty("etag", out var etagEl) ? etagEl.GetString() : null;

        // 타입/색상/완료: 우리가 Push 했을 때 심어둔 값 추출
        var type = existing?.ItemType ?? CalendarItemType.Schedule;
        // Defaults come from the existing local copy, or from Schedule and a fixed blue for new
        // events.
        var color = existing?.ColorHex ?? "#4D8EFF";
        var completed = existing?.IsCompleted ?? false;

        if (ev.TryGetProperty("colorId", out var colorIdEl))
        {
            var colorId = colorIdEl.GetString();
            // colorId colors only new items; an existing item keeps its color unless the private
            // property below overrides it.
            if (colorId != null && GoogleColorIdMap.TryGetValue(colorId, out var mappedHex) && existing is null)
            {
                color = mappedHex;
            }
        }

        // These values override the defaults, and dscColorHex is applied after colorId, so values
        // written by BuildGoogleEventPayload survive a round trip.
        if (ev.TryGetProperty("extendedProperties", out var extProps)
            && extProps.TryGetProperty("private", out var priv)
            && priv.ValueKind == JsonValueKind.Object)
        {
            // Parsing ignores case; an unknown name keeps the previous type.
            if (priv.TryGetProperty("dscItemType", out var typeEl)
                && Enum.TryParse<CalendarItemType>(typeEl.GetString(), ignoreCase: true, out var parsedType))
            {
                type = parsedType;
            }

            if (priv.TryGetProperty("dscColorHex", out var colorEl) && !string.IsNullOrWhiteSpace(colorEl.GetString()))
            {
                color = colorEl.GetString()!;
            }

            if (priv.TryGetProperty("dscIsCompleted", out var completedEl))
            {
                // Any value other than a case-insensitive "true" means not completed.
                completed = string.Equals(completedEl.GetString(), "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        // The existing instance is changed in place, keeping its Id and creation data; otherwise a
        // fresh item is filled in.
        var mapped = existing ?? new CalendarItem();
        mapped.Title = title;
        mapped.Description = description;
        mapped.ItemType = type;
        mapped.StartDate = startDate;
        mapped.EndDate = endDate;
        mapped.StartTime = startTime;
        mapped.EndTime = endTime;
        mapped.IsAllDay = isAllDay;
        mapped.IsCompleted = completed;
        mapped.ColorHex = color;
        // Clears any soft delete, so an event that is live remotely is restored locally.
        mapped.IsDeleted = false;
        mapped.DeletedAt = null;
        mapped.ExternalId = externalId;
        mapped.ExternalEtag = etag;
        // Marks the copy Synced, which replaces any pending status it had.
        mapped.SyncStatus = SyncStatus.Synced;
        return mapped;
    }

    /// <summary>
    /// The bearer token goes on each request instead of on the client's default headers, because
    /// the client may be the shared static one. A JSON body is attached only when one is given.
    /// </summary>
    private static HttpRequestMessage CreateAuthedRequest(HttpMethod method, string url, string accessToken, string? jsonBody = null)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        return request;
    }
}
