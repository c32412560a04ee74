/*
 * Lists monitor work areas and picks a monitor and a safe position for a window, working in
 * device-independent pixels.
 */
using System.Collections.Generic;

namespace DesktopSmartCalendar.Services;

public interface IMonitorPlacementService
{
    IReadOnlyList<MonitorWorkArea> GetMonitors();
    MonitorWorkArea GetMonitorForRect(double leftDip, double topDip, double widthDip, double heightDip);
    /// <summary>
    /// Takes the saved monitor name and DPI scale so a restored window can be placed back where it
    /// was.
    /// </summary>
    WindowPlacementResult ResolveSafePlacement(
        double desiredLeft,
        double desiredTop,
        double desiredWidth,
        double desiredHeight,
        string? preferredMonitorDeviceName,
        double savedDpiScale);
}
