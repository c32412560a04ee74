/*
 * Reads and writes string settings in the app_settings table, one row per key. Each method opens
 * its own connection from the injected factory, runs one Dapper command and disposes the
 * connection on return, so no state is held between calls and the methods can be called in any
 * order.
 */
using Dapper;
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Data.Repositories;

public sealed class AppSettingRepository : IAppSettingRepository
{
    private readonly IDbConnectionFactory _connectionFactory;

    public AppSettingRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns null both when no row has the key and when the stored value is null; LIMIT 1 keeps
    /// QuerySingleOrDefaultAsync from throwing on a second matching row.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql = "SELECT value FROM app_settings WHERE key = @Key LIMIT 1;";

        return await connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                sql,
                new { Key = key },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql = "SELECT key, value, updated_at FROM app_settings ORDER BY key ASC;";

        var rows = await connection.QueryAsync<AppSetting>(new CommandDefinition(
                sql,
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // Keys are compared ignoring case here, so two rows whose keys differ only in case make
        // ToDictionary throw an ArgumentException. The updated_at column is read into AppSetting
        // but left out of the result.
        return rows.ToDictionary(
            r => r.Key,
            r => r.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Upsert: inserts a new row or, on a key conflict, overwrites value and updated_at, so two
    /// calls with the same key leave one row holding the second value. ON CONFLICT(key) needs a
    /// primary key or unique constraint on key in the schema.
    /// </summary>
    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql =
@"INSERT INTO app_settings (key, value, updated_at)
VALUES (@Key, @Value, @UpdatedAt)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    updated_at = excluded.updated_at;";

        await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new
                {
                    Key = key,
                    Value = value,
                    UpdatedAt = DateTime.UtcNow
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);

        const string sql = "DELETE FROM app_settings WHERE key = @Key;";

        var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new { Key = key },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // False only means no row had the key, so deleting a missing setting is not an error.
        return affected > 0;
    }
}
