

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class StartupShortcutService : IStartupShortcutService
{
    public StartupShortcutService(string? shortcutFilePath = null, string? targetPath = null) { }

    public string ShortcutFilePath => throw new NotImplementedException();
    public bool IsAutoStartEnabled() => throw new NotImplementedException();
    public bool SetAutoStartEnabled(bool enabled) => throw new NotImplementedException();
    public string GetRegisteredTargetPath() => throw new NotImplementedException();
}
