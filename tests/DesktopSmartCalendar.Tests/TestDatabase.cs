/*
 * Gives each test its own app container and a migrated SQLite file in a fresh temp folder, which
 * is removed again on Dispose.
 */
using DesktopSmartCalendar.Data;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopSmartCalendar.Tests;

/// <summary>
/// The app's own container over a temporary SQLite file, migrated, as App.OnStartup builds it.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string DirectoryPath { get; } = Path.Combine(Path.GetTempPath(), "dsc-tests-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Provider { get; }

    public TestDatabase()
    {
        var services = new ServiceCollection();
        services.AddDesktopSmartCalendarCore(Path.Combine(DirectoryPath, "calendar.db"));
        Provider = services.BuildServiceProvider();
        // Constructors cannot await, so migration is waited on synchronously before any test uses
        // the provider.
        Provider.GetRequiredService<IDatabaseMigrator>().InitializeAsync().GetAwaiter().GetResult();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public void Dispose()
    {
        Provider.Dispose();
        // Pooled connections would keep the file open, so clearing them lets the folder be
        // deleted; an IOException there is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DirectoryPath, recursive: true); } catch (IOException) { }
    }
}
