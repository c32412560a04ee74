using System;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class GlobalHotkeyService : IGlobalHotkeyService
{
    public GlobalHotkeyService() { }

    public event EventHandler<GlobalHotkeyAction>? HotkeyPressed;
    public HotkeyRegistrationSummary RegisterDefaultHotkeys() => throw new NotImplementedException();
    public void UnregisterAll() => throw new NotImplementedException();
    public void Dispose() { }
}
