/*
 * Works out the magnetic snap of a sticky note being dragged, in device-independent pixels. Each
 * axis is handled on its own: of all edge pairs within the threshold, the nearest one moves the
 * note so the two edges meet, and an axis with no edge that close keeps the proposed position.
 * Monitor work areas pull the note's edges to their own same-side edges; other notes pull them to
 * their opposite edges (side by side) and to their same-side edges (lined up). The class keeps no
 * state, so every call builds its result only from its arguments.
 */
using System.Collections.Generic;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// A note's rectangle in DIPs: origin plus size.
/// </summary>
public sealed record SnapRect(double Left, double Top, double Width, double Height);

/// <summary>
/// SnappedX and SnappedY tell which axes moved; Left and Top are the proposed values on an axis
/// that did not snap.
/// </summary>
public sealed record SnapResult(bool SnappedX, bool SnappedY, double Left, double Top);

public static class MagneticSnapCalculator
{
    public static SnapResult CalculateSnap(SnapRect proposed, IReadOnlyList<SnapRect> otherNotes, IReadOnlyList<MonitorWorkArea> monitors, double thresholdDip)
    {
        double? left = null;
        double? top = null;
        var bestDistanceX = double.MaxValue;
        var bestDistanceY = double.MaxValue;
        var right = proposed.Left + proposed.Width;
        var bottom = proposed.Top + proposed.Height;

        foreach (var monitor in monitors)
        {
            // Same-side edges only, so a note is kept inside a work area rather than pushed out.
            Consider(proposed.Left, monitor.LeftDip, 0, ref bestDistanceX, ref left);
            Consider(right, monitor.RightDip, proposed.Width, ref bestDistanceX, ref left);
            Consider(proposed.Top, monitor.TopDip, 0, ref bestDistanceY, ref top);
            Consider(bottom, monitor.BottomDip, proposed.Height, ref bestDistanceY, ref top);
        }

        foreach (var note in otherNotes)
        {
            var noteRight = note.Left + note.Width;
            var noteBottom = note.Top + note.Height;

            Consider(proposed.Left, noteRight, 0, ref bestDistanceX, ref left);
            Consider(right, note.Left, proposed.Width, ref bestDistanceX, ref left);
            Consider(proposed.Left, note.Left, 0, ref bestDistanceX, ref left);
            Consider(right, noteRight, proposed.Width, ref bestDistanceX, ref left);

            Consider(proposed.Top, noteBottom, 0, ref bestDistanceY, ref top);
            Consider(bottom, note.Top, proposed.Height, ref bestDistanceY, ref top);
            Consider(proposed.Top, note.Top, 0, ref bestDistanceY, ref top);
            Consider(bottom, noteBottom, proposed.Height, ref bestDistanceY, ref top);
        }

        return new SnapResult(left.HasValue, top.HasValue, left ?? proposed.Left, top ?? proposed.Top);

        // edgeOffset is the distance from the note's origin to the edge being tested, so the
        // snapped origin puts that edge exactly on the target.
        void Consider(double edge, double target, double edgeOffset, ref double bestDistance, ref double? snappedOrigin)
        {
            var distance = Math.Abs(edge - target);
            if (distance <= thresholdDip && distance < bestDistance)
            {
                bestDistance = distance;
                snappedOrigin = target - edgeOffset;
            }
        }
    }
}
