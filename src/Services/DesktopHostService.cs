/*
 * Pins the bound calendar window to the desktop. It goes into the WorkerW behind the desktop icons
 * when the shell offers one; otherwise it stays a top-level tool window pushed to the bottom of the
 * z-order. Detaching makes it a normal window again. When Explorer restarts, the "TaskbarCreated"
 * message reaches the bound window and a pinned window is attached again to the new desktop.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DesktopSmartCalendar.Services;

public sealed class DesktopHostService : IDesktopHostService
{
    /// <summary>
    /// Explorer broadcasts TaskbarCreated before its desktop windows are all in place, so discovery
    /// waits this long.
    /// </summary>
    private static readonly TimeSpan ExplorerRestartDelay = TimeSpan.FromSeconds(1);

    private readonly IWin32DesktopInterop _interop;
    private IntPtr _windowHandle;
    private int _taskbarCreatedMessage;
    /// <summary>
    /// Set by BindWindow; removes the message hook from the window's HwndSource.
    /// </summary>
    private Action? _removeMessageHook;

    public DesktopHostService(IWin32DesktopInterop interop)
    {
        _interop = interop;
    }

    public DesktopAttachMode CurrentMode { get; private set; } = DesktopAttachMode.NormalWindow;
    public IntPtr AttachedHostHandle { get; private set; }
    public string LastStrategyName { get; private set; } = string.Empty;

    public string ModeDisplayLabel => CurrentMode switch
    {
        DesktopAttachMode.WorkerWAttached => "바탕화면 고정 (WorkerW)",
        DesktopAttachMode.BottomMostFallback => "바탕화면 고정 (바닥 창)",
        _ => "일반 창"
    };

    public event EventHandler<DesktopAttachMode>? ModeChanged;

    /// <summary>
    /// EnsureHandle creates the window's handle even before Show, so binding works on a window
    /// that is not yet visible.
    /// </summary>
    public void BindWindow(Window window)
    {
        _windowHandle = new WindowInteropHelper(window).EnsureHandle();
        _taskbarCreatedMessage = (int)RegisterWindowMessage("TaskbarCreated");
        var source = HwndSource.FromHwnd(_windowHandle);
        HwndSourceHook hook = WndProc;
        source.AddHook(hook);
        _removeMessageHook = () => source.RemoveHook(hook);
    }

    public DesktopAttachMode AttachToDesktop()
    {
        var discovery = _interop.DiscoverDesktopHost();
        LastStrategyName = discovery.StrategyName;
        if (discovery.WorkerWHandle != IntPtr.Zero && _interop.AttachWindowToDesktopHost(_windowHandle, discovery.WorkerWHandle))
        {
            AttachedHostHandle = discovery.WorkerWHandle;
            SetMode(DesktopAttachMode.WorkerWAttached);
            return CurrentMode;
        }

        // A window still inside a WorkerW (re-attach after a restart that found none) comes out
        // first, so the fallback acts on a top-level window.
        if (CurrentMode == DesktopAttachMode.WorkerWAttached)
        {
            _interop.DetachWindowFromDesktopHost(_windowHandle);
        }

        AttachedHostHandle = IntPtr.Zero;
        _interop.SetToolWindowStyle(_windowHandle, true);
        _interop.SendWindowToBottom(_windowHandle);
        SetMode(DesktopAttachMode.BottomMostFallback);
        return CurrentMode;
    }

    public void DetachToNormalWindow()
    {
        if (CurrentMode == DesktopAttachMode.WorkerWAttached)
        {
            _interop.DetachWindowFromDesktopHost(_windowHandle);
        }

        _interop.SetToolWindowStyle(_windowHandle, false);
        AttachedHostHandle = IntPtr.Zero;
        SetMode(DesktopAttachMode.NormalWindow);
    }

    /// <summary>
    /// A WorkerW child already lies behind the icons and needs nothing, unless its host has gone
    /// with an Explorer restart, when it is attached again; the fallback window is pushed down
    /// again.
    /// </summary>
    public void EnsureBottomZOrder()
    {
        switch (CurrentMode)
        {
            case DesktopAttachMode.WorkerWAttached when !_interop.IsWindowHandleValid(AttachedHostHandle):
                AttachToDesktop();
                break;
            case DesktopAttachMode.BottomMostFallback:
                _interop.SendWindowToBottom(_windowHandle);
                break;
        }
    }

    /// <summary>
    /// Resumes on the UI thread, where the window is reparented and ModeChanged raised.
    /// </summary>
    public async Task<DesktopAttachMode> HandleExplorerRestartAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(ExplorerRestartDelay, cancellationToken).ConfigureAwait(true);
        return AttachToDesktop();
    }

    public void Dispose()
    {
        _removeMessageHook?.Invoke();
        _removeMessageHook = null;
    }

    /// <summary>
    /// ModeChanged is raised only when the mode really changes.
    /// </summary>
    private void SetMode(DesktopAttachMode mode)
    {
        if (CurrentMode == mode)
        {
            return;
        }

        CurrentMode = mode;
        ModeChanged?.Invoke(this, mode);
    }

    /// <summary>
    /// Only a pinned window is attached again after Explorer restarts; a normal window stays as it
    /// is.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == _taskbarCreatedMessage && CurrentMode != DesktopAttachMode.NormalWindow)
        {
            _ = HandleExplorerRestartAsync();
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);
}
