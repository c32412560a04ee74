/*
 * Monitor work areas and resolved window placements, measured in device-independent units and
 * carried with the monitor's DPI scale.
 */
namespace DesktopSmartCalendar.Services;

public sealed record MonitorWorkArea(
    string DeviceName,
    double LeftDip,
    double TopDip,
    double WidthDip,
    double HeightDip,
    double DpiScale,
    bool IsPrimary)
{
    /// <summary>
    /// Edges are origin plus size: left 1920 with width 1280 gives 3200.
    /// </summary>
    public double RightDip => LeftDip + WidthDip;

    public double BottomDip => TopDip + HeightDip;
}

public sealed record WindowPlacementResult(
    double Left,
    double Top,
    double Width,
    double Height,
    string MonitorDeviceName,
    double DpiScale);
