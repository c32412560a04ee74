/*
 * Persists floating notes in the sticky_notes table. UpdatePlacementAsync writes only geometry and
 * window state, so dragging a note never rewrites its text; SoftDeleteAsync keeps the row and flags
 * it deleted. Every method opens and disposes its own connection, like CalendarItemRepository.
 */
using Dapper;
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Data.Repositories;

public sealed class StickyNoteRepository : IStickyNoteRepository
{
    /// <summary>
    /// Only the factory is kept; each method opens a fresh connection and disposes it with await
    /// using when it returns or throws.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;

    public StickyNoteRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// A blank Id gets a new hyphenated GUID, both timestamps share one UTC instant and the row is
    /// forced to not deleted; the caller's instance is returned.
    /// </summary>
    public async Task<StickyNote> CreateAsync(StickyNote note, CancellationToken cancellationToken = default)
    {
        // One captured instant keeps CreatedAt and UpdatedAt exactly equal instead of differing by
        // a few ticks.
        var now = DateTime.UtcNow;

        // Whitespace such as "   " counts as blank and is replaced; any other Id from the caller
        // is kept unchanged.
        if (string.IsNullOrWhiteSpace(note.Id))
        {
            // Format "D" gives 36 characters: 32 hex digits in 8-4-4-4-12 groups, with no braces.
            note.Id = Guid.NewGuid().ToString("D");
        }

        note.CreatedAt = now;
        note.UpdatedAt = now;
        // Forcing these means a note passed in with deleted flags is still stored active, so
        // GetAllActiveAsync will return it.
        note.IsDeleted = false;
        note.DeletedAt = null;

        // ConfigureAwait(false) lets the rest of the method continue off the caller's
        // synchronization context, such as the UI thread.
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Dapper binds each @Name to the same-named property of note; the sync fields are inserted
        // as they stand on the note.
        const string sql =
@"INSERT INTO sticky_notes (
    id, title, content, color_hex, opacity,
    pos_x, pos_y, width, height,
    is_pinned, is_rolled_up, monitor_device_name, dpi_scale, z_index,
    is_deleted, deleted_at,
    sync_status, external_id, external_etag, last_synced_at,
    created_at, updated_at
)
VALUES (
    @Id, @Title, @Content, @ColorHex, @Opacity,
    @PosX, @PosY, @Width, @Height,
    @IsPinned, @IsRolledUp, @MonitorDeviceName, @DpiScale, @ZIndex,
    @IsDeleted, @DeletedAt,
    @SyncStatus, @ExternalId, @ExternalEtag, @LastSyncedAt,
    @CreatedAt, @UpdatedAt
);";

        // CommandDefinition carries the token so cancellation reaches the command; the
        // affected-row count is not checked.
        await connection.ExecuteAsync(new CommandDefinition(sql, note, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // The returned object is the caller's own note, now holding the Id and timestamps set
        // above.
        return note;
    }

    public async Task<StickyNote?> GetByIdAsync(string id, bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // With the default false, a soft-deleted id returns null just like an unknown one.
        var sql = includeDeleted
            ? "SELECT * FROM sticky_notes WHERE id = @Id LIMIT 1;"
            : "SELECT * FROM sticky_notes WHERE id = @Id AND is_deleted = 0 LIMIT 1;";

        // QuerySingleOrDefaultAsync returns null when no row matches, and LIMIT 1 keeps it from
        // ever seeing a second row.
        return await connection.QuerySingleOrDefaultAsync<StickyNote>(new CommandDefinition(
                sql,
                new { Id = id },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lowest z_index first, so windows opened in this order stack the highest on top.
    /// </summary>
    public async Task<IReadOnlyList<StickyNote>> GetAllActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Notes sharing a z_index fall back to created_at ascending, which keeps their order
        // stable between loads.
        const string sql = "SELECT * FROM sticky_notes WHERE is_deleted = 0 ORDER BY z_index ASC, created_at ASC;";

        var rows = await connection.QueryAsync<StickyNote>(new CommandDefinition(sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // An empty table gives an empty list rather than null.
        return rows.AsList();
    }

    public async Task<bool> UpdateAsync(StickyNote note, CancellationToken cancellationToken = default)
    {
        // UpdatedAt is set on the caller's object before the write, so it holds the new time even
        // when no row matches.
        note.UpdatedAt = DateTime.UtcNow;

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Every column except id, is_deleted, deleted_at and created_at is rewritten from note, so
        // stale placement fields on the object replace what UpdatePlacementAsync saved.
        const string sql =
@"UPDATE sticky_notes
SET title = @Title,
    content = @Content,
    color_hex = @ColorHex,
    opacity = @Opacity,
    pos_x = @PosX,
    pos_y = @PosY,
    width = @Width,
    height = @Height,
    is_pinned = @IsPinned,
    is_rolled_up = @IsRolledUp,
    monitor_device_name = @MonitorDeviceName,
    dpi_scale = @DpiScale,
    z_index = @ZIndex,
    sync_status = @SyncStatus,
    external_id = @ExternalId,
    external_etag = @ExternalEtag,
    last_synced_at = @LastSyncedAt,
    updated_at = @UpdatedAt
WHERE id = @Id AND is_deleted = 0;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(sql, note, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // False when the id is unknown or the note is soft-deleted.
        return affected > 0;
    }

    /// <summary>
    /// Opacity, colour and sync columns also stay as they are; only the placement fields and
    /// updated_at change.
    /// </summary>
    public async Task<bool> UpdatePlacementAsync(string id, double posX, double posY, double width, double height, bool isPinned, bool isRolledUp, string? monitorDeviceName, double dpiScale, int zIndex, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"UPDATE sticky_notes
SET pos_x = @PosX,
    pos_y = @PosY,
    width = @Width,
    height = @Height,
    is_pinned = @IsPinned,
    is_rolled_up = @IsRolledUp,
    monitor_device_name = @MonitorDeviceName,
    dpi_scale = @DpiScale,
    z_index = @ZIndex,
    updated_at = @UpdatedAt
WHERE id = @Id AND is_deleted = 0;";

        // The anonymous object's property names must match the @ parameters; UpdatedAt is taken at
        // call time because no entity is passed.
        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    PosX = posX,
                    PosY = posY,
                    Width = width,
                    Height = height,
                    IsPinned = isPinned,
                    IsRolledUp = isRolledUp,
                    MonitorDeviceName = monitorDeviceName,
                    DpiScale = dpiScale,
                    ZIndex = zIndex,
                    UpdatedAt = DateTime.UtcNow
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // False when the id is unknown or the note is soft-deleted.
        return affected > 0;
    }

    public async Task<bool> SoftDeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // One instant is shared so deleted_at and updated_at carry the same value.
        var now = DateTime.UtcNow;

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // The is_deleted = 0 guard makes a repeated delete a no-op that returns false and leaves
        // the first deleted_at in place.
        const string sql =
@"UPDATE sticky_notes
SET is_deleted = 1,
    deleted_at = @Now,
    updated_at = @Now
WHERE id = @Id AND is_deleted = 0;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new { Id = id, Now = now },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // True only for the call that actually flipped the flag.
        return affected > 0;
    }

    public async Task<int> CountActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Soft-deleted rows are excluded, so the count matches what GetAllActiveAsync returns.
        const string sql = "SELECT COUNT(1) FROM sticky_notes WHERE is_deleted = 0;";

        // ExecuteScalarAsync<int> converts SQLite's 64-bit integer result to int.
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }
}
