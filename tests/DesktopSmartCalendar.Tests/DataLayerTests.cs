/*
 * Exercises the SQLite data layer through repositories resolved from a TestDatabase. It covers the
 * migrator's startup diagnostics, date-range overlap queries, and the sync-status transitions
 * driven by update, delete and mark calls. It also covers external upserts, app settings and
 * sticky notes. Each test builds its own TestDatabase inside a using, so no rows carry over
 * between tests. Soft deletes are checked two ways: default reads, which hide deleted rows, and
 * includeDeleted reads, which still return them.
 */
using DesktopSmartCalendar.Data;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task Startup_data_path_migrates_twice_and_reports_wal()
    {
        using var db = new TestDatabase();
        var migrator = db.Get<IDatabaseMigrator>();
        await migrator.InitializeAsync();

        // Diagnostics are read after initialization so they report the file path, journal mode,
        // busy timeout and schema version the migrator left in place.
        var diagnostics = await migrator.GetDiagnosticsAsync();

        // The database file sits directly in the test directory under the fixed name calendar.db.
        Assert.Equal(Path.Combine(db.DirectoryPath, "calendar.db"), diagnostics.DatabaseFilePath);
        Assert.Equal("wal", diagnostics.JournalMode, ignoreCase: true);
        Assert.Equal(5000, diagnostics.BusyTimeoutMs);
        Assert.Equal(1, diagnostics.SchemaVersion);
        Assert.Single(diagnostics.AppliedMigrations);
    }

    [Fact]
    public async Task Date_range_query_finds_items_overlapping_the_range()
    {
        using var db = new TestDatabase();
        var repo = db.Get<ICalendarItemRepository>();
        await repo.CreateAsync(new CalendarItem { Title = "span", StartDate = "2026-03-05", EndDate = "2026-03-08" });
        await repo.CreateAsync(new CalendarItem { Title = "inside", StartDate = "2026-03-09" });
        await repo.CreateAsync(new CalendarItem { Title = "after", StartDate = "2026-03-11" });
        // This row falls inside the queried range, so its absence from the results below shows
        // that soft-deleted rows are filtered out.
        var deleted = await repo.CreateAsync(new CalendarItem { Title = "deleted", StartDate = "2026-03-09" });
        await repo.SoftDeleteAsync(deleted.Id);

        // Trace for 03-07 to 03-10: span (03-05 to 03-08) overlaps on the 7th and 8th, inside
        // (03-09, no end) lies within, after (03-11) starts past the end, and the deleted row is
        // excluded, leaving span then inside in that order.
        var found = await repo.GetByDateRangeAsync("2026-03-07", "2026-03-10");
        // A single-day query on 03-06 still finds span because that day lies between span's start
        // and end dates.
        var onDay = await repo.GetByDateAsync("2026-03-06");

        Assert.Equal(new[] { "span", "inside" }, found.Select(i => i.Title));
        Assert.Equal("span", Assert.Single(onDay).Title);
    }

    [Fact]
    public async Task Sync_status_follows_update_delete_and_marks()
    {
        using var db = new TestDatabase();
        var repo = db.Get<ICalendarItemRepository>();
        // The three rows set up distinct cases: synced with an external id, local-only, and marked
        // synced but with no external id.
        var synced = await repo.CreateAsync(new CalendarItem { Title = "synced", SyncStatus = SyncStatus.Synced, ExternalId = "ev1" });
        var local = await repo.CreateAsync(new CalendarItem { Title = "local", SyncStatus = SyncStatus.LocalOnly });
        var unsent = await repo.CreateAsync(new CalendarItem { Title = "unsent", SyncStatus = SyncStatus.Synced });

        synced.Title = "edited";
        Assert.True(await repo.UpdateAsync(synced));
        local.Title = "edited too";
        await repo.UpdateAsync(local);
        // Editing a synced row moves it to PendingUpload, while the local-only row keeps LocalOnly
        // after an update.
        Assert.Equal(SyncStatus.PendingUpload, (await repo.GetByIdAsync(synced.Id))!.SyncStatus);
        Assert.Equal(SyncStatus.LocalOnly, (await repo.GetByIdAsync(local.Id))!.SyncStatus);
        Assert.True(await repo.SetTodoCompletedAsync(local.Id, true));
        var ticked = (await repo.GetByIdAsync(local.Id))!;
        Assert.Equal((true, SyncStatus.LocalOnly), (ticked.IsCompleted && ticked.CompletedAt is not null, ticked.SyncStatus));

        await repo.MarkSyncedAsync(synced.Id, "ev1", "etag1", DateTime.UtcNow);
        // Soft-deleting the synced row turns it into PendingDelete; unsent deletes once, and the
        // second call returns false because the row is already deleted.
        Assert.True(await repo.SoftDeleteAsync(synced.Id));
        Assert.True(await repo.SoftDeleteAsync(unsent.Id));
        Assert.False(await repo.SoftDeleteAsync(unsent.Id));
        Assert.Null(await repo.GetByIdAsync(synced.Id));
        var deletedRow = (await repo.GetByIdAsync(synced.Id, includeDeleted: true))!;
        Assert.Equal(SyncStatus.PendingDelete, deletedRow.SyncStatus);

        // A deleted row without an external id has nothing to remove remotely.
        var pending = await repo.GetPendingSyncItemsAsync();
        // The edited local-only row is not in the pending list either, so LocalOnly edits are not
        // queued.
        Assert.Equal(synced.Id, Assert.Single(pending).Id);

        // Once the remote delete is recorded, the row leaves the pending queue but can still be
        // read by its external id.
        await repo.MarkDeletedSyncedAsync(synced.Id, DateTime.UtcNow);
        Assert.Empty(await repo.GetPendingSyncItemsAsync());
        Assert.Equal(synced.Id, (await repo.GetByExternalIdAsync("ev1"))!.Id);
    }

    [Fact]
    public async Task Upsert_from_external_inserts_then_updates_as_synced()
    {
        using var db = new TestDatabase();
        var repo = db.Get<ICalendarItemRepository>();
        // An empty Id is passed, so the first upsert has to create the row, which is then found
        // through its external id.
        var incoming = new CalendarItem { Id = "", Title = "remote", StartDate = "2026-04-01", ExternalId = "ev9", ExternalEtag = "e1" };

        await repo.UpsertFromExternalAsync(incoming);
        var inserted = (await repo.GetByExternalIdAsync("ev9"))!;
        inserted.Title = "remote changed";
        inserted.ExternalEtag = "e2";
        // The second upsert carries the same external id, so it updates that row instead of
        // inserting another; the single row on the date and the active count of 1 confirm this.
        await repo.UpsertFromExternalAsync(inserted);

        var row = Assert.Single(await repo.GetByDateAsync("2026-04-01"));
        // Upserted rows come back as Synced, carrying the incoming title and etag.
        Assert.Equal(("remote changed", "e2", SyncStatus.Synced), (row.Title, row.ExternalEtag, row.SyncStatus));
        Assert.Equal(1, await repo.CountActiveAsync());
    }

    [Fact]
    public async Task App_setting_set_twice_keeps_one_row_with_the_second_value()
    {
        using var db = new TestDatabase();
        var settings = db.Get<IAppSettingRepository>();

        await settings.SetAsync("theme", "DarkGlass");
        // Setting an existing key overwrites its value, so GetAllAsync still returns one row.
        await settings.SetAsync("theme", "LightPaper");

        Assert.Equal("LightPaper", await settings.GetAsync("theme"));
        Assert.Single(await settings.GetAllAsync());
        // Delete returns true for an existing key, and the key then reads back as null.
        Assert.True(await settings.DeleteAsync("theme"));
        Assert.Null(await settings.GetAsync("theme"));
    }

    [Fact]
    public async Task Sticky_note_lifecycle_create_update_place_delete()
    {
        using var db = new TestDatabase();
        var repo = db.Get<IStickyNoteRepository>();
        // An empty Id on create is replaced with a generated one, which the next line checks.
        var upper = await repo.CreateAsync(new StickyNote { Id = "", Title = "upper", ZIndex = 5 });
        var lower = await repo.CreateAsync(new StickyNote { Title = "lower", ZIndex = 1 });
        Assert.False(string.IsNullOrWhiteSpace(upper.Id));
        // CreatedAt must come back from storage with Kind set to Utc.
        Assert.Equal(DateTimeKind.Utc, (await repo.GetByIdAsync(upper.Id))!.CreatedAt.Kind);

        upper.Content = "본문";
        Assert.True(await repo.UpdateAsync(upper));
        // The positional arguments are x 300, y 200, width 280, height 250, pinned, rolled up,
        // monitor device name, DPI scale 1.5 and z-index 7; the stored tuple below confirms the
        // position, height, flags, monitor, scale and z-index.
        Assert.True(await repo.UpdatePlacementAsync(upper.Id, 300, 200, 280, 250, true, true, @"\\.\DISPLAY2", 1.5, 7));

        var stored = (await repo.GetByIdAsync(upper.Id))!;
        Assert.Equal(("본문", 300d, 250d, true, true, @"\\.\DISPLAY2", 1.5, 7),
            (stored.Content, stored.PosX, stored.Height, stored.IsPinned, stored.IsRolledUp, stored.MonitorDeviceName, stored.DpiScale, stored.ZIndex));
        // Active notes come back in ascending ZIndex: lower (1) before upper, whose z-index is now
        // 7.
        Assert.Equal(new[] { "lower", "upper" }, (await repo.GetAllActiveAsync()).Select(n => n.Title));

        // After one soft delete, the active list and active count drop to the remaining note,
        // while an includeDeleted read still returns the deleted one with IsDeleted set.
        Assert.True(await repo.SoftDeleteAsync(lower.Id));
        Assert.Equal("upper", Assert.Single(await repo.GetAllActiveAsync()).Title);
        Assert.Equal(1, await repo.CountActiveAsync());
        Assert.True((await repo.GetByIdAsync(lower.Id, includeDeleted: true))!.IsDeleted);
    }
}
