/*
 * Registers Ctrl+Alt+N, Ctrl+Alt+T and Ctrl+Alt+B system-wide on a message-only window and raises
 * HotkeyPressed with the matching action when WM_HOTKEY arrives. Each hotkey id is its
 * GlobalHotkeyAction value, so the id in the message maps straight back to the action.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DesktopSmartCalendar.Services;

public sealed class GlobalHotkeyService : IGlobalHotkeyService
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    /// <summary>
    /// Holding the keys down gives one press, not a stream of auto-repeats.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    /// <summary>
    /// HWND_MESSAGE: the parent that makes a window message-only (never shown, no broadcasts).
    /// </summary>
    private static readonly IntPtr HwndMessage = new(-3);

    private readonly List<int> _registeredIds = [];
    /// <summary>
    /// The HwndSource of the message-only window, held as IDisposable; created by
    /// RegisterDefaultHotkeys and released by Dispose.
    /// </summary>
    private IDisposable? _messageWindow;
    private IntPtr _messageWindowHandle;

    public event EventHandler<GlobalHotkeyAction>? HotkeyPressed;

    /// <summary>
    /// Each hotkey registers on its own; one already taken by another program leaves the others
    /// working, and the summary tells which succeeded.
    /// </summary>
    public HotkeyRegistrationSummary RegisterDefaultHotkeys()
    {
        var source = new HwndSource(0, 0, 0, 0, 0, "DesktopSmartCalendar.Hotkeys", HwndMessage);
        source.AddHook(WndProc);
        _messageWindow = source;
        _messageWindowHandle = source.Handle;

        return new HotkeyRegistrationSummary(
            Register(GlobalHotkeyAction.NewStickyNote, 'N'),
            Register(GlobalHotkeyAction.TodayQuickMemo, 'T'),
            Register(GlobalHotkeyAction.TogglePrivacyBlur, 'B'));
    }

    public void UnregisterAll()
    {
        foreach (var id in _registeredIds)
        {
            UnregisterHotKey(_messageWindowHandle, id);
        }

        _registeredIds.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        _messageWindow?.Dispose();
        _messageWindow = null;
    }

    private bool Register(GlobalHotkeyAction action, char key)
    {
        var registered = RegisterHotKey(_messageWindowHandle, (int)action, ModControl | ModAlt | ModNoRepeat, key);
        if (registered)
        {
            _registeredIds.Add((int)action);
        }

        return registered;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            HotkeyPressed?.Invoke(this, (GlobalHotkeyAction)wParam.ToInt32());
            handled = true;
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
