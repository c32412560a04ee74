/*
 * Persists calendar entries in the calendar_items table, with a per-row sync_status that tracks
 * exchange with an external calendar service. UpdateAsync and SetTodoCompletedAsync move rows that
 * are not LocalOnly to PendingUpload, SoftDeleteAsync sets PendingDelete and RestoreAsync sets
 * PendingUpload. GetPendingSyncItemsAsync returns those rows, and MarkSyncedAsync or
 * MarkDeletedSyncedAsync set them back to Synced. Remote data comes in through
 * GetByExternalIdAsync and UpsertFromExternalAsync, which writes rows straight as Synced. Every
 * method opens and disposes its own connection, so calls share no connection or transaction.
 */
using Dapper;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Data.Repositories;

public sealed class CalendarItemRepository : ICalendarItemRepository
{
    /// <summary>
    /// Supplies a new open connection per call; the repository never keeps one.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;

    public CalendarItemRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Fills in the caller's object and returns that same instance: a blank Id gets a new
    /// hyphenated GUID, both timestamps share one UTC instant, the row is forced to not deleted,
    /// and a completed item without CompletedAt is stamped now. SyncStatus and the external fields
    /// are written as the caller set them.
    /// </summary>
    public async Task<CalendarItem> CreateAsync(CalendarItem item, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(item.Id))
        {
            item.Id = Guid.NewGuid().ToString("D");
        }

        item.CreatedAt = now;
        item.UpdatedAt = now;
        item.IsDeleted = false;
        item.DeletedAt = null;

        if (item.IsCompleted && item.CompletedAt is null)
        {
            item.CompletedAt = now;
        }

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"INSERT INTO calendar_items (
    id, title, description, item_type,
    start_date, end_date, start_time, end_time,
    is_all_day, is_completed, completed_at, color_hex, sort_order,
    is_deleted, deleted_at,
    sync_status, external_id, external_etag, last_synced_at,
    created_at, updated_at
)
VALUES (
    @Id, @Title, @Description, @ItemType,
    @StartDate, @EndDate, @StartTime, @EndTime,
    @IsAllDay, @IsCompleted, @CompletedAt, @ColorHex, @SortOrder,
    @IsDeleted, @DeletedAt,
    @SyncStatus, @ExternalId, @ExternalEtag, @LastSyncedAt,
    @CreatedAt, @UpdatedAt
);";

        // Dapper binds each @Name to the item property of that name, so renaming a property means
        // renaming it in this SQL as well.
        await connection.ExecuteAsync(new CommandDefinition(sql, item, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return item;
    }

    /// <summary>
    /// With includeDeleted false a soft-deleted row is treated as absent and null is returned.
    /// </summary>
    public async Task<CalendarItem?> GetByIdAsync(string id, bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        var sql = includeDeleted
            ? "SELECT * FROM calendar_items WHERE id = @Id LIMIT 1;"
            : "SELECT * FROM calendar_items WHERE id = @Id AND is_deleted = 0 LIMIT 1;";

        return await connection.QuerySingleOrDefaultAsync<CalendarItem>(new CommandDefinition(
                sql,
                new { Id = id },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A single day is the range from that day to itself, so multi-day entries covering the day are
    /// included.
    /// </summary>
    public async Task<IReadOnlyList<CalendarItem>> GetByDateAsync(string dateIso, CancellationToken cancellationToken = default)
    {
        return await GetByDateRangeAsync(dateIso, dateIso, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CalendarItem>> GetByDateRangeAsync(string startDateIso, string endDateIso, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Overlap test done by text comparison, which orders correctly only while dates are stored
        // and passed in one fixed-width ISO form. An entry from day 5 to day 8 matches a query for
        // days 7 to 10 because 5 <= 10 and 8 >= 7; a null end_date makes the entry last only its
        // start day.
        const string sql =
@"SELECT *
FROM calendar_items
WHERE is_deleted = 0
  AND start_date <= @EndDate
  AND COALESCE(end_date, start_date) >= @StartDate
ORDER BY start_date ASC, sort_order ASC, created_at ASC;";

        var rows = await connection.QueryAsync<CalendarItem>(new CommandDefinition(
                sql,
                new { StartDate = startDateIso, EndDate = endDateIso },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return rows.AsList();
    }

    /// <summary>
    /// Mutates the passed item even when no row ends up updated. CompletedAt is kept while
    /// completed, stamped now when first completed and cleared when not completed; any status but
    /// LocalOnly becomes PendingUpload, so a Synced item re-enters the pending list.
    /// </summary>
    public async Task<bool> UpdateAsync(CalendarItem item, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        item.UpdatedAt = now;

        item.CompletedAt = item.IsCompleted ? item.CompletedAt ?? now : null;

        if (item.SyncStatus != SyncStatus.LocalOnly)
        {
            item.SyncStatus = SyncStatus.PendingUpload;
        }

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Leaves id, created_at and the deletion columns untouched and matches only non-deleted
        // rows, so editing a soft-deleted item returns false until RestoreAsync is called.
        const string sql =
@"UPDATE calendar_items
SET title = @Title,
    description = @Description,
    item_type = @ItemType,
    start_date = @StartDate,
    end_date = @EndDate,
    start_time = @StartTime,
    end_time = @EndTime,
    is_all_day = @IsAllDay,
    is_completed = @IsCompleted,
    completed_at = @CompletedAt,
    color_hex = @ColorHex,
    sort_order = @SortOrder,
    sync_status = @SyncStatus,
    external_id = @ExternalId,
    external_etag = @ExternalEtag,
    last_synced_at = @LastSyncedAt,
    updated_at = @UpdatedAt
WHERE id = @Id AND is_deleted = 0;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                item,
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return affected > 0;
    }

    /// <summary>
    /// Changes completion without loading the item. Each call with true stamps completed_at with
    /// now, so repeating it moves the time forward; false clears it. The CASE keeps LocalOnly rows
    /// local and marks every other row PendingUpload, matching UpdateAsync.
    /// </summary>
    public async Task<bool> SetTodoCompletedAsync(string id, bool isCompleted, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"UPDATE calendar_items
SET is_completed = @IsCompleted,
    completed_at = @CompletedAt,
    sync_status = CASE WHEN sync_status = @LocalOnly THEN @LocalOnly ELSE @PendingUpload END,
    updated_at = @UpdatedAt
WHERE id = @Id AND is_deleted = 0;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    IsCompleted = isCompleted,
                    CompletedAt = isCompleted ? now : (DateTime?)null,
                    LocalOnly = (int)SyncStatus.LocalOnly,
                    PendingUpload = (int)SyncStatus.PendingUpload,
                    UpdatedAt = now
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return affected > 0;
    }

    /// <summary>
    /// Keeps the row and flags it deleted, with deleted_at and updated_at set to the same instant,
    /// and sets PendingDelete even for LocalOnly rows. A second call on the same id returns false.
    /// </summary>
    public async Task<bool> SoftDeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"UPDATE calendar_items
SET is_deleted = 1,
    deleted_at = @Now,
    sync_status = @PendingDelete,
    updated_at = @Now
WHERE id = @Id AND is_deleted = 0;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    Now = now,
                    PendingDelete = (int)SyncStatus.PendingDelete
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return affected > 0;
    }

    /// <summary>
    /// Only a soft-deleted row can be restored, and it becomes PendingUpload whatever its earlier
    /// status, LocalOnly included.
    /// </summary>
    public async Task<bool> RestoreAsync(string id, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"UPDATE calendar_items
SET is_deleted = 0,
    deleted_at = NULL,
    sync_status = @PendingUpload,
    updated_at = @Now
WHERE id = @Id AND is_deleted = 1;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    Now = now,
                    PendingUpload = (int)SyncStatus.PendingUpload
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return affected > 0;
    }

    public async Task<int> CountActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql = "SELECT COUNT(1) FROM calendar_items WHERE is_deleted = 0;";

        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CalendarItem>> GetPendingSyncItemsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Non-deleted rows awaiting upload plus deleted rows awaiting removal on the service,
        // oldest change first. A deleted row with a null or empty external_id is left out and
        // stays PendingDelete.
        const string sql =
@"SELECT *
FROM calendar_items
WHERE (is_deleted = 0 AND sync_status = @PendingUpload)
   OR (is_deleted = 1 AND sync_status = @PendingDelete AND external_id IS NOT NULL AND external_id <> '')
ORDER BY updated_at ASC;";

        var rows = await connection.QueryAsync<CalendarItem>(new CommandDefinition(
                sql,
                new
                {
                    PendingUpload = (int)SyncStatus.PendingUpload,
                    PendingDelete = (int)SyncStatus.PendingDelete
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return rows.AsList();
    }

    /// <summary>
    /// Searches deleted rows too, so a remote change can be matched to a locally deleted entry;
    /// with no ORDER BY, duplicates of one external_id yield an arbitrary one.
    /// </summary>
    public async Task<CalendarItem?> GetByExternalIdAsync(string externalId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql = "SELECT * FROM calendar_items WHERE external_id = @ExternalId LIMIT 1;";

        return await connection.QuerySingleOrDefaultAsync<CalendarItem>(new CommandDefinition(
                sql,
                new { ExternalId = externalId },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes remote data as already synced, matching by local Id rather than external_id: to
    /// update an existing row the caller must set Id to that row's Id, while a blank Id gets a
    /// fresh GUID, the update matches nothing and a new row is inserted. Update and insert are
    /// separate commands with no transaction.
    /// </summary>
    public async Task UpsertFromExternalAsync(CalendarItem item, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(item.Id))
        {
            item.Id = Guid.NewGuid().ToString("D");
        }

        item.SyncStatus = SyncStatus.Synced;
        item.LastSyncedAt = now;
        item.UpdatedAt = now;

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Leaves completed_at, sort_order and created_at as stored locally and copies is_deleted
        // and deleted_at from the incoming item, so a remote deletion soft-deletes the row.
        const string updateSql =
@"UPDATE calendar_items
SET title = @Title,
    description = @Description,
    item_type = @ItemType,
    start_date = @StartDate,
    end_date = @EndDate,
    start_time = @StartTime,
    end_time = @EndTime,
    is_all_day = @IsAllDay,
    is_completed = @IsCompleted,
    color_hex = @ColorHex,
    is_deleted = @IsDeleted,
    deleted_at = @DeletedAt,
    sync_status = @SyncStatus,
    external_id = @ExternalId,
    external_etag = @ExternalEtag,
    last_synced_at = @LastSyncedAt,
    updated_at = @UpdatedAt
WHERE id = @Id;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                updateSql,
                item,
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // No row has this Id yet; a CreatedAt still at DateTime default is replaced by now.
        if (affected == 0)
        {
            item.CreatedAt = item.CreatedAt == default ? now : item.CreatedAt;

            const string insertSql =
@"INSERT INTO calendar_items (
    id, title, description, item_type,
    start_date, end_date, start_time, end_time,
    is_all_day, is_completed, completed_at, color_hex, sort_order,
    is_deleted, deleted_at,
    sync_status, external_id, external_etag, last_synced_at,
    created_at, updated_at
)
VALUES (
    @Id, @Title, @Description, @ItemType,
    @StartDate, @EndDate, @StartTime, @EndTime,
    @IsAllDay, @IsCompleted, @CompletedAt, @ColorHex, @SortOrder,
    @IsDeleted, @DeletedAt,
    @SyncStatus, @ExternalId, @ExternalEtag, @LastSyncedAt,
    @CreatedAt, @UpdatedAt
);";

            await connection.ExecuteAsync(new CommandDefinition(insertSql, item, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a successful upload: sets Synced and overwrites external_id and external_etag, a
    /// null clearing them. Deleted rows match too, and updated_at is left unchanged.
    /// </summary>
    public async Task<bool> MarkSyncedAsync(string id, string? externalId, string? externalEtag, DateTime syncedAtUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"UPDATE calendar_items
SET sync_status = @Synced,
    external_id = @ExternalId,
    external_etag = @ExternalEtag,
    last_synced_at = @SyncedAtUtc
WHERE id = @Id;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    Synced = (int)SyncStatus.Synced,
                    ExternalId = externalId,
                    ExternalEtag = externalEtag,
                    SyncedAtUtc = syncedAtUtc
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return affected > 0;
    }

    /// <summary>
    /// The row stays soft-deleted with status Synced, which drops it from GetPendingSyncItemsAsync,
    /// and keeps its external_id so GetByExternalIdAsync can still find it.
    /// </summary>
    public async Task<bool> MarkDeletedSyncedAsync(string id, DateTime syncedAtUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"UPDATE calendar_items
SET sync_status = @Synced,
    last_synced_at = @SyncedAtUtc
WHERE id = @Id;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    Synced = (int)SyncStatus.Synced,
                    SyncedAtUtc = syncedAtUtc
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        return affected > 0;
    }
}
