/*
 * Exposes the database file path and creates its directory on request.
 */
namespace DesktopSmartCalendar.Data;

public interface IDatabasePathProvider
{
    string DatabaseFilePath { get; }
    void EnsureDirectoryExists();
}
