/*
 * Places a bound WPF window onto the desktop or back into a normal window, and tracks which mode
 * took effect through CurrentMode and ModeChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DesktopSmartCalendar.Services;

public interface IDesktopHostService : IDisposable
{
    DesktopAttachMode CurrentMode { get; }
    IntPtr AttachedHostHandle { get; }
    string LastStrategyName { get; }
    string ModeDisplayLabel { get; }

    event EventHandler<DesktopAttachMode>? ModeChanged;

    /// <summary>
    /// Must be called first, because the other calls take no window and act on the bound one.
    /// </summary>
    void BindWindow(Window window);
    DesktopAttachMode AttachToDesktop();
    void DetachToNormalWindow();
    void EnsureBottomZOrder();
    /// <summary>
    /// Attaches again after Explorer restarts and returns the resulting mode.
    /// </summary>
    Task<DesktopAttachMode> HandleExplorerRestartAsync(CancellationToken cancellationToken = default);
}
