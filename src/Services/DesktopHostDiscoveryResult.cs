/*
 * Records the desktop window handles found during discovery and works out which one to anchor to.
 */
using System.Windows;

namespace DesktopSmartCalendar.Services;

public sealed record DesktopHostDiscoveryResult(nint ProgmanHandle, nint WorkerWHandle, nint DefViewHostHandle, string StrategyName)
{
    /// <summary>
    /// Order is WorkerW, then DefView host, then Progman; all zero makes IsFound false.
    /// </summary>
    public nint PreferredAnchorHandle => WorkerWHandle != nint.Zero ? WorkerWHandle : DefViewHostHandle != nint.Zero ? DefViewHostHandle : ProgmanHandle;
    public nint TopLevelFallbackAnchorHandle => DefViewHostHandle != nint.Zero ? DefViewHostHandle : ProgmanHandle;
    public bool IsFound => PreferredAnchorHandle != nint.Zero;
}
