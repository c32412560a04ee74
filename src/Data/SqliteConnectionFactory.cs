/*
 * Opens SQLite connections to the file named by the path provider and tunes each one before
 * handing it out. The constructor registers the Dapper date handlers and builds a pooled
 * connection string once. CreateOpenConnectionAsync then ensures the folder exists and opens a
 * connection. It applies the busy timeout, WAL journaling, foreign key enforcement and NORMAL
 * synchronous mode to that connection. The caller owns the returned connection and must dispose
 * it.
 */
using Microsoft.Data.Sqlite;

namespace DesktopSmartCalendar.Data;

/// <summary>
/// Creates fully configured SQLite connections:
/// WAL journal mode, a 5-second busy timeout, enforced foreign keys, and NORMAL synchronous mode.
/// </summary>
public sealed class SqliteConnectionFactory : IDbConnectionFactory
{
    public const int BusyTimeoutMs = 5000;

    private readonly IDatabasePathProvider _pathProvider;
    private readonly string _connectionString;

    public string DatabaseFilePath => _pathProvider.DatabaseFilePath;

    public SqliteConnectionFactory(IDatabasePathProvider pathProvider)
    {
        _pathProvider = pathProvider;

        SqliteDapperConfiguration.EnsureInitialized();

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _pathProvider.DatabaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            DefaultTimeout = BusyTimeoutMs / 1000
        };

        _connectionString = builder.ToString();
    }

    public async Task<SqliteConnection> CreateOpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        _pathProvider.EnsureDirectoryExists();

        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var pragmaCommand = connection.CreateCommand();
            pragmaCommand.CommandText = $"""
                PRAGMA busy_timeout = {BusyTimeoutMs};
                PRAGMA journal_mode = WAL;
                PRAGMA foreign_keys = ON;
                PRAGMA synchronous = NORMAL;
                """;

            await pragmaCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open or configure, so it is
            // released here.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
