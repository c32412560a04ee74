/*
 * Registers the app's default global hotkeys and raises HotkeyPressed with the matching action.
 */
using System;

namespace DesktopSmartCalendar.Services;

public interface IGlobalHotkeyService : IDisposable
{
    event EventHandler<GlobalHotkeyAction>? HotkeyPressed;

    HotkeyRegistrationSummary RegisterDefaultHotkeys();
    void UnregisterAll();
}
