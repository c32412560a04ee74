/*
 * Tests Google sign-in and calendar sync against GoogleApiStandInHandler, which serves both the
 * OAuth endpoints and the Calendar API to HttpClient. GoogleSetup wires a temp database, an
 * in-memory secret store, a client file, and the auth and sync services. Its browser callback
 * fetches the consent URL through the handler's Authorize method, so interactive sign-in completes
 * with no user. The tests cover restoring a session from stored secrets, pushing and pulling a
 * month's events, two-way sync turned off, a missing client file and a failed pull.
 */
using System.Text.Json.Nodes;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.Stubs;
using DesktopSmartCalendar.ViewModels;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public class GoogleSyncTests
{
    /// <summary>
    /// Every sync call uses this month, and all dates in the tests fall in March 2025.
    /// </summary>
    private static readonly DateOnly Month = new(2025, 3, 1);

    [Fact]
    public async Task Sign_in_through_the_browser_is_stored_and_restored_by_a_new_service()
    {
        using var google = new GoogleSetup();
        var raised = new List<GoogleAccountInfo?>();
        // Each AuthStateChanged argument is recorded, so the test can check that exactly one event
        // carried the signed-in account.
        google.Auth.AuthStateChanged += (_, account) => raised.Add(account);

        // The month provider and refresh callback are fixed values, so the panel runs without a
        // main window.
        var panel = new GoogleAccountViewModel(google.Auth, google.Sync, () => Month, () => Task.CompletedTask);
        var badges = new List<string>();
        // Only ConnectionBadgeText changes are collected; the last one must show the connected
        // state.
        panel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(panel.ConnectionBadgeText)) badges.Add(panel.ConnectionBadgeText); };

        await panel.SignInAsync();

        var account = google.Auth.CurrentAccount!;
        Assert.Equal(("user@example.com", "테스트 사용자"), (account.Email, account.DisplayName));
        Assert.Same(account, Assert.Single(raised));
        Assert.Equal("연결됨 · user@example.com", badges[^1]);
        // The second service shares the first one's secret storage and client file, so
        // InitializeAsync can restore the account the first sign-in stored.
        var restoring = google.NewAuthService();
        Assert.Equal(account, await restoring.InitializeAsync());
        // The new service holds no access token yet, so it goes through the refresh grant.
        Assert.NotEmpty(await restoring.GetValidAccessTokenAsync());

        // Signing out clears the shared storage: the token call then returns an empty string, and
        // yet another service restores no account.
        await restoring.SignOutAsync();
        Assert.False(restoring.IsSignedIn);
        Assert.Equal("", await restoring.GetValidAccessTokenAsync());
        Assert.Null(await google.NewAuthService().InitializeAsync());
    }

    [Fact]
    public async Task Sync_pushes_pending_items_pulls_remote_events_and_mirrors_cancellations()
    {
        using var google = new GoogleSetup();
        await google.SignInAsync();
        var items = google.Db.Get<ICalendarItemRepository>();
        var local = await items.CreateAsync(new CalendarItem { Title = "로컬 일정", StartDate = "2025-03-10" });
        // Google Calendar all-day end dates are exclusive, so this is a one-day event on 03-20.
        var remote = google.Server.InsertEvent(new JsonObject
        {
            ["summary"] = "원격 일정",
            ["start"] = new JsonObject { ["date"] = "2025-03-20" },
            ["end"] = new JsonObject { ["date"] = "2025-03-21" },
        });

        // One sync both uploads the pending local item and pulls the remote one, counting one of
        // each.
        var first = await google.Sync.SyncAsync(Month);

        var pushed = Assert.Single(google.Server.Events, e => (string?)e["summary"] == "로컬 일정");
        var stored = await items.GetByIdAsync(local.Id);
        // After the push, the local row holds the server-assigned id and etag and is Synced.
        Assert.Equal((SyncStatus.Synced, (string?)pushed["id"], (string?)pushed["etag"]), (stored!.SyncStatus, stored.ExternalId, stored.ExternalEtag));
        var month = await items.GetByDateRangeAsync("2025-03-01", "2025-03-31");
        Assert.Contains(month, i => i.Title == "원격 일정" && i.StartDate == "2025-03-20" && i.ExternalId == (string?)remote["id"]);
        Assert.Equal((1, 1), (first.PushedUploaded, first.PulledCreatedOrUpdated));

        // Cancelling the event on the server makes the next pull soft-delete the local copy; the
        // copy is still findable by external id but drops out of range queries.
        google.Server.CancelEvent((string)remote["id"]!);
        var second = await google.Sync.SyncAsync(Month);

        Assert.Equal(1, second.PulledDeleted);
        Assert.True((await items.GetByExternalIdAsync((string)remote["id"]!))!.IsDeleted);
        Assert.DoesNotContain(await items.GetByDateRangeAsync("2025-03-01", "2025-03-31"), i => i.Title == "원격 일정");
    }

    [Fact]
    public async Task With_two_way_sync_off_nothing_is_pushed_and_a_pending_delete_is_kept()
    {
        using var google = new GoogleSetup();
        await google.SignInAsync();
        var items = google.Db.Get<ICalendarItemRepository>();
        var uploaded = await items.CreateAsync(new CalendarItem { Title = "올린 일정", StartDate = "2025-03-12" });
        // This first sync uploads the item and gives it an external id, so its later soft delete
        // becomes PendingDelete instead of vanishing from the queue.
        await google.Sync.SyncAsync(Month);
        // With two-way sync off, the next sync sends nothing: the new item stays PendingUpload and
        // the deleted one stays PendingDelete.
        await google.Sync.SetBidirectionalEnabledAsync(false);
        var local = await items.CreateAsync(new CalendarItem { Title = "로컬 일정", StartDate = "2025-03-10" });
        await items.SoftDeleteAsync(uploaded.Id);

        await google.Sync.SyncAsync(Month);

        Assert.DoesNotContain(google.Server.Events, e => (string?)e["summary"] == "로컬 일정");
        Assert.Equal(SyncStatus.PendingUpload, (await items.GetByIdAsync(local.Id))!.SyncStatus);
        var deleted = (await items.GetByIdAsync(uploaded.Id, includeDeleted: true))!;
        Assert.Equal((true, SyncStatus.PendingDelete), (deleted.IsDeleted, deleted.SyncStatus));
    }

    [Fact]
    public async Task Without_a_client_file_sign_in_fails_and_a_signed_out_sync_stores_no_last_sync_time()
    {
        using var google = new GoogleSetup();
        // Without the client file, sign-in throws; sync also throws because no account is signed
        // in, and no last-sync setting is written.
        File.Delete(google.ClientFilePath);

        var signIn = await Assert.ThrowsAsync<InvalidOperationException>(() => google.Auth.SignInInteractiveAsync());
        Assert.Contains("OAuth 클라이언트 파일이 없습니다", signIn.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => google.Sync.SyncAsync(Month));
        Assert.Null(await google.Db.Get<IAppSettingRepository>().GetAsync(GoogleCalendarSyncService.LastSyncedSettingKey));
    }

    [Fact]
    public async Task A_failed_pull_throws_and_keeps_the_previous_last_sync_time()
    {
        using var google = new GoogleSetup();
        await google.SignInAsync();
        var settings = google.Db.Get<IAppSettingRepository>();
        // A successful sync first stores a last-sync time to compare against.
        await google.Sync.SyncAsync(Month);
        var previous = await settings.GetAsync(GoogleCalendarSyncService.LastSyncedSettingKey);

        // From here the server answers calendar requests with HTTP 503; the sync throws with that
        // status in its message and leaves the stored time unchanged.
        google.Server.IsCalendarUnavailable = true;
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => google.Sync.SyncAsync(Month));

        Assert.Contains("HTTP 503", failure.Message);
        Assert.NotNull(previous);
        Assert.Equal(previous, await settings.GetAsync(GoogleCalendarSyncService.LastSyncedSettingKey));
    }

    /// <summary>
    /// A temp database, the Google stand-in, a client file for it, and auth and sync services
    /// wired to them; the "browser" takes the consent page's redirect to the loopback listener.
    /// </summary>
    private sealed class GoogleSetup : IDisposable
    {
        public TestDatabase Db { get; } = new();
        /// <summary>
        /// The handler gets the same client id and secret that the client file below holds, plus
        /// the account it reports after sign-in.
        /// </summary>
        public GoogleApiStandInHandler Server { get; } = new("test-client.apps.googleusercontent.com", "test-secret", "user@example.com", "테스트 사용자");
        public InMemorySecureStorage Storage { get; } = new();
        public string ClientFilePath { get; }
        public GoogleAuthService Auth { get; }
        public GoogleCalendarSyncService Sync { get; }

        public GoogleSetup()
        {
            ClientFilePath = Path.Combine(Db.DirectoryPath, GoogleAuthService.ClientFileName);
            // The file uses the installed-app layout and points auth_uri and token_uri at the
            // handler, so the auth service sends its OAuth calls there.
            File.WriteAllText(ClientFilePath, new JsonObject
            {
                ["installed"] = new JsonObject
                {
                    ["client_id"] = "test-client.apps.googleusercontent.com",
                    ["client_secret"] = "test-secret",
                    ["auth_uri"] = GoogleApiStandInHandler.AuthUri,
                    ["token_uri"] = GoogleApiStandInHandler.TokenUri,
                    ["redirect_uris"] = new JsonArray("http://localhost"),
                },
            }.ToJsonString());
            Auth = NewAuthService();
            // Sync shares this auth service and the temp database's repositories, and reaches the
            // calendar through its own HttpClient over the same handler.
            Sync = new GoogleCalendarSyncService(Auth, Db.Get<ICalendarItemRepository>(), Db.Get<IAppSettingRepository>(), new HttpClient(Server));
        }

        /// <summary>
        /// Each call builds a fresh auth service over the shared storage and client file; the
        /// browser callback is started on the thread pool and not awaited, so it returns while the
        /// auth service waits for the redirect.
        /// </summary>
        public GoogleAuthService NewAuthService() =>
            new(Storage, new HttpClient(Server), ClientFilePath, url => _ = Task.Run(async () =>
            {
                using var browser = new HttpClient();
                await browser.GetAsync(Server.Authorize(url));
            }));

        /// <summary>
        /// A 20-second cancellation bounds the interactive sign-in, so a redirect that never
        /// arrives fails the test instead of hanging it.
        /// </summary>
        public Task<GoogleAccountInfo> SignInAsync() => Auth.SignInInteractiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);

        public void Dispose() => Db.Dispose();
    }
}
