/*
 * Contract for initializing the database and reading DatabaseDiagnostics from it, both
 * cancellable.
 */
namespace DesktopSmartCalendar.Data;

public interface IDatabaseMigrator
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<DatabaseDiagnostics> GetDiagnosticsAsync(CancellationToken cancellationToken = default);
}
