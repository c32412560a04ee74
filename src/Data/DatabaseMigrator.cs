using Dapper;
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Data;

/// <summary>
/// Applies versioned schema migrations on startup.
/// New migrations must be appended to <see cref="Migrations"/> with monotonically increasing versions.
/// </summary>
public sealed class DatabaseMigrator : IDatabaseMigrator
{
    /// <summary>
    /// Supplies every connection; each public call opens its own and disposes it before returning,
    /// so no connection is held between calls.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Each Version must be unique, because it becomes the primary key of schema_migrations. The
    /// last entry must carry the highest version, since LatestVersion reads the final element. A
    /// step's Sql runs once per database file, so editing a step that a database has already
    /// recorded never reaches that database. The CREATE ... IF NOT EXISTS forms let the step run
    /// over tables that already exist.
    /// </summary>
    private static readonly IReadOnlyList<MigrationStep> Migrations = new[]
    {
        new MigrationStep(
            Version: 1,
            Description: "Initial schema: calendar_items, sticky_notes, app_settings with Soft Delete and Sync metadata",
            Sql: """
                CREATE TABLE IF NOT EXISTS calendar_items (
                    id TEXT PRIMARY KEY NOT NULL,
                    title TEXT NOT NULL,
                    description TEXT NOT NULL DEFAULT '',
                    item_type INTEGER NOT NULL DEFAULT 0,
                    start_date TEXT NOT NULL,
                    end_date TEXT NULL,
                    start_time TEXT NULL,
                    end_time TEXT NULL,
                    is_all_day INTEGER NOT NULL DEFAULT 1,
                    is_completed INTEGER NOT NULL DEFAULT 0,
                    completed_at TEXT NULL,
                    color_hex TEXT NOT NULL DEFAULT '#4A90E2',
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    is_deleted INTEGER NOT NULL DEFAULT 0,
                    deleted_at TEXT NULL,
                    sync_status INTEGER NOT NULL DEFAULT 1,
                    external_id TEXT NULL,
                    external_etag TEXT NULL,
                    last_synced_at TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_calendar_items_date_active
                    ON calendar_items (start_date, is_deleted, sort_order);

                CREATE INDEX IF NOT EXISTS idx_calendar_items_sync
                    ON calendar_items (sync_status, is_deleted);

                CREATE INDEX IF NOT EXISTS idx_calendar_items_external
                    ON calendar_items (external_id);

                CREATE TABLE IF NOT EXISTS sticky_notes (
                    id TEXT PRIMARY KEY NOT NULL,
                    title TEXT NOT NULL DEFAULT '',
                    content TEXT NOT NULL DEFAULT '',
                    color_hex TEXT NOT NULL DEFAULT '#FFF59D',
                    opacity REAL NOT NULL DEFAULT 0.95,
                    pos_x REAL NOT NULL DEFAULT 120.0,
                    pos_y REAL NOT NULL DEFAULT 120.0,
                    width REAL NOT NULL DEFAULT 260.0,
                    height REAL NOT NULL DEFAULT 240.0,
                    is_pinned INTEGER NOT NULL DEFAULT 0,
                    is_rolled_up INTEGER NOT NULL DEFAULT 0,
                    monitor_device_name TEXT NULL,
                    dpi_scale REAL NOT NULL DEFAULT 1.0,
                    z_index INTEGER NOT NULL DEFAULT 0,
                    is_deleted INTEGER NOT NULL DEFAULT 0,
                    deleted_at TEXT NULL,
                    sync_status INTEGER NOT NULL DEFAULT 0,
                    external_id TEXT NULL,
                    external_etag TEXT NULL,
                    last_synced_at TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_sticky_notes_active
                    ON sticky_notes (is_deleted, z_index);

                CREATE INDEX IF NOT EXISTS idx_sticky_notes_sync
                    ON sticky_notes (sync_status, is_deleted);

                CREATE TABLE IF NOT EXISTS app_settings (
                    key TEXT PRIMARY KEY NOT NULL,
                    value TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                """)
    };

    public DatabaseMigrator(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Version of the final list entry, which is 1 while the list holds only its first step; the ^1
    /// index relies on Migrations never being empty.
    /// </summary>
    public int LatestVersion => Migrations[^1].Version;

    /// <summary>
    /// Idempotent migration entry point. Bootstraps the schema_migrations table and
    /// applies any pending migrations in version order using a transaction.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory
            .CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // Creating the ledger first lets the following SELECT succeed on a brand-new, empty
        // database file, where it yields no rows and every step runs.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            CREATE TABLE IF NOT EXISTS schema_migrations (
                version INTEGER PRIMARY KEY NOT NULL,
                description TEXT NOT NULL,
                applied_at TEXT NOT NULL
            );
            """,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Set of recorded versions, e.g. {1} after the first successful start, so the check in the
        // loop is a plain membership lookup.
        var appliedVersions = (await connection.QueryAsync<int>(new CommandDefinition(
            "SELECT version FROM schema_migrations ORDER BY version ASC;",
            cancellationToken: cancellationToken))
            .ConfigureAwait(false)).ToHashSet();

        // Sorting here keeps execution in ascending version order even if the array is declared
        // out of order.
        foreach (var migration in Migrations.OrderBy(static m => m.Version))
        {
            // Skipping recorded versions makes repeated calls harmless: with {1} stored, a second
            // startup runs nothing beyond the bootstrap and the SELECT.
            if (appliedVersions.Contains(migration.Version))
            {
                continue;
            }

            // One transaction per step, so a failure in a later step leaves earlier steps
            // committed and recorded and undoes only the failing one.
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // The step's Sql may hold several statements; all of them run inside this step's
                // transaction.
                await connection.ExecuteAsync(new CommandDefinition(
                    migration.Sql,
                    transaction: transaction,
                    cancellationToken: cancellationToken))
                    .ConfigureAwait(false);

                // The ledger row is written in the same transaction as the schema change, so a
                // step is never recorded without its tables, nor committed without its row.
                // AppliedAt is a UTC DateTime, stored as round-trip text once the
                // SqliteDapperConfiguration handlers are registered.
                await connection.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO schema_migrations (version, description, applied_at)
                    VALUES (@Version, @Description, @AppliedAt);
                    """,
                    new
                    {
                        migration.Version,
                        migration.Description,
                        AppliedAt = DateTime.UtcNow
                    },
                    transaction: transaction,
                    cancellationToken: cancellationToken))
                    .ConfigureAwait(false);

                // user_version mirrors the highest applied step in the database header; the value
                // is interpolated from the step's integer Version.
                await connection.ExecuteAsync(new CommandDefinition(
                    $"PRAGMA user_version = {migration.Version};",
                    transaction: transaction,
                    cancellationToken: cancellationToken))
                    .ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Rolling back undoes the step's SQL, ledger row and user_version change together.
                // Rethrowing leaves the loop, so later steps are not attempted and the caller sees
                // the original exception.
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
    }

    public async Task<DatabaseDiagnostics> GetDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory
            .CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        // A null result from the journal_mode query is reported as "unknown".
        var journalMode = await connection.ExecuteScalarAsync<string>(new CommandDefinition(
            "PRAGMA journal_mode;",
            cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // busy_timeout is a per-connection setting, so this reads back what the factory applied
        // when opening, e.g. 5000 with SqliteConnectionFactory.
        var busyTimeout = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "PRAGMA busy_timeout;",
            cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // user_version is kept in the database file, so it reflects the last step InitializeAsync
        // committed, or 0 if none ran.
        var userVersion = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "PRAGMA user_version;",
            cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // Snake_case columns such as applied_at rely on the underscore name matching enabled in
        // SqliteDapperConfiguration.
        var migrations = (await connection.QueryAsync<SchemaMigration>(new CommandDefinition(
            "SELECT version, description, applied_at FROM schema_migrations ORDER BY version ASC;",
            cancellationToken: cancellationToken))
            .ConfigureAwait(false)).ToList();

        return new DatabaseDiagnostics(
            DatabaseFilePath: _connectionFactory.DatabaseFilePath,
            JournalMode: journalMode ?? "unknown",
            BusyTimeoutMs: busyTimeout,
            SchemaVersion: userVersion,
            AppliedMigrations: migrations);
    }

    /// <summary>
    /// Version, description and SQL text for one schema step; Version and Description are copied
    /// into that step's ledger row.
    /// </summary>
    private sealed record MigrationStep(int Version, string Description, string Sql);
}
