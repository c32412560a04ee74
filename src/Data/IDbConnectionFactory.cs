/*
 * Hands out already-opened SQLite connections and exposes the database file path.
 */
using Microsoft.Data.Sqlite;

namespace DesktopSmartCalendar.Data;

public interface IDbConnectionFactory
{
    string DatabaseFilePath { get; }
    Task<SqliteConnection> CreateOpenConnectionAsync(CancellationToken cancellationToken = default);
}
