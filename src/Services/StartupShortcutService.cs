/*
 * Turns auto-start at Windows sign-in on or off through a shortcut in the user's Startup folder.
 * The shortcut is written and read through the WScript.Shell COM object; its presence alone means
 * auto-start is on.
 */
namespace DesktopSmartCalendar.Services;

public sealed class StartupShortcutService : IStartupShortcutService
{
    /// <summary>
    /// The executable the shortcut starts; null only when the process path is unknown.
    /// </summary>
    private readonly string? _targetPath;

    /// <summary>
    /// Defaults are DesktopSmartCalendar.lnk in the user's Startup folder and the running
    /// executable.
    /// </summary>
    public StartupShortcutService(string? shortcutFilePath = null, string? targetPath = null)
    {
        ShortcutFilePath = shortcutFilePath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "DesktopSmartCalendar.lnk");
        _targetPath = targetPath ?? Environment.ProcessPath;
    }

    public string ShortcutFilePath { get; }

    public bool IsAutoStartEnabled() => File.Exists(ShortcutFilePath);

    /// <summary>
    /// Creates (or overwrites) the shortcut, or deletes it, and returns the state read back from
    /// disk.
    /// </summary>
    public bool SetAutoStartEnabled(bool enabled)
    {
        if (enabled)
        {
            var shortcut = OpenShortcut();
            shortcut.TargetPath = _targetPath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(_targetPath);
            shortcut.Save();
        }
        else
        {
            File.Delete(ShortcutFilePath);
        }

        return IsAutoStartEnabled();
    }

    /// <summary>
    /// A missing shortcut reads as an empty target.
    /// </summary>
    public string GetRegisteredTargetPath() => (string)OpenShortcut().TargetPath;

    /// <summary>
    /// WScript.Shell's CreateShortcut loads the file when it exists and otherwise gives an empty
    /// shortcut that Save writes to that path.
    /// </summary>
    private dynamic OpenShortcut()
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        return shell.CreateShortcut(ShortcutFilePath);
    }
}
