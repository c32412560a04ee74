/*
 * Turns auto-start on or off through a shortcut file and reports the shortcut's target path.
 */
namespace DesktopSmartCalendar.Services;

public interface IStartupShortcutService
{
    string ShortcutFilePath { get; }

    bool IsAutoStartEnabled();
    bool SetAutoStartEnabled(bool enabled);
    string GetRegisteredTargetPath();
}
