using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Data;

/// <summary>
/// Diagnostic snapshot of the underlying SQLite database.
/// </summary>
public sealed record DatabaseDiagnostics(
    string DatabaseFilePath,
    string JournalMode,
    int BusyTimeoutMs,
    int SchemaVersion,
    IReadOnlyList<SchemaMigration> AppliedMigrations);
