using DesktopSmartCalendar.Data;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task Startup_data_path_migrates_twice_and_reports_wal()
    {
        using var db = new TestDatabase();
        var migrator = db.Get<IDatabaseMigrator>();
        await migrator.InitializeAsync();

        var diagnostics = await migrator.GetDiagnosticsAsync();

        Assert.Equal(Path.Combine(db.DirectoryPath, "calendar.db"), diagnostics.DatabaseFilePath);
        Assert.Equal("wal", diagnostics.JournalMode, ignoreCase: true);
        Assert.Equal(5000, diagnostics.BusyTimeoutMs);
        Assert.Equal(1, diagnostics.SchemaVersion);
    }
}
