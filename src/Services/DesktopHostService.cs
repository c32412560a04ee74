using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class DesktopHostService : IDesktopHostService
{
    public DesktopHostService(IWin32DesktopInterop interop) { }

    public DesktopAttachMode CurrentMode => throw new NotImplementedException();
    public IntPtr AttachedHostHandle => throw new NotImplementedException();
    public string LastStrategyName => throw new NotImplementedException();
    public string ModeDisplayLabel => throw new NotImplementedException();
    public event EventHandler<DesktopAttachMode>? ModeChanged;
    public void BindWindow(Window window) => throw new NotImplementedException();
    public DesktopAttachMode AttachToDesktop() => throw new NotImplementedException();
    public void DetachToNormalWindow() => throw new NotImplementedException();
    public void EnsureBottomZOrder() => throw new NotImplementedException();
    public Task<DesktopAttachMode> HandleExplorerRestartAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void Dispose() { }
}
