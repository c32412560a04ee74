namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed record SnapRect(double Left, double Top, double Width, double Height);

public sealed record SnapResult(bool SnappedX, bool SnappedY, double Left, double Top);

public static class MagneticSnapCalculator
{
    public static SnapResult CalculateSnap(SnapRect proposed, IReadOnlyList<SnapRect> otherNotes, IReadOnlyList<MonitorWorkArea> monitors, double thresholdDip) => throw new NotImplementedException();
}
