/*
 * Decides where the SQLite file lives and creates its folder on demand. The parameterless
 * constructor places calendar.db in a DesktopSmartCalendar folder under the current user's local
 * application data folder. The other constructor accepts any file path and derives the folder from
 * it. Both constructors fix the paths for the object's lifetime.
 */
namespace DesktopSmartCalendar.Data;

/// <summary>
/// Resolves the on-disk location of the SQLite calendar database.
/// The file is placed under the per-user %LocalAppData%\DesktopSmartCalendar directory,
/// which guarantees write access without elevated privileges on any Windows machine.
/// </summary>
public sealed class DatabasePathProvider : IDatabasePathProvider
{
    public const string AppFolderName = "DesktopSmartCalendar";
    public const string DefaultFileName = "calendar.db";

    public string DirectoryPath { get; }
    public string DatabaseFilePath { get; }

    public DatabasePathProvider()
    {
        // The check below throws if this lookup yields a blank result, so neither path is ever
        // built without a root folder.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (string.IsNullOrWhiteSpace(localAppData))
        {
            throw new InvalidOperationException("Unable to resolve %LocalAppData% directory.");
        }

        DirectoryPath = Path.Combine(localAppData, AppFolderName);
        DatabaseFilePath = Path.Combine(DirectoryPath, DefaultFileName);
    }

    /// <summary>
    /// A relative path is resolved against the current working directory; a bare root such as C:\
    /// has no parent folder and is rejected.
    /// </summary>
    public DatabasePathProvider(string customDatabaseFilePath)
    {
        if (string.IsNullOrWhiteSpace(customDatabaseFilePath))
        {
            throw new ArgumentException("Database file path must not be empty.", nameof(customDatabaseFilePath));
        }

        DatabaseFilePath = Path.GetFullPath(customDatabaseFilePath);
        DirectoryPath = Path.GetDirectoryName(DatabaseFilePath)
                        ?? throw new ArgumentException("Could not determine directory for database path.", nameof(customDatabaseFilePath));
    }

    /// <summary>
    /// SqliteConnectionFactory calls this before every open. Directory.CreateDirectory also creates
    /// missing parent folders, so a nested custom path works.
    /// </summary>
    public void EnsureDirectoryExists()
    {
        if (!Directory.Exists(DirectoryPath))
        {
            Directory.CreateDirectory(DirectoryPath);
        }
    }
}
