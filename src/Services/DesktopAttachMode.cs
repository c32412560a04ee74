/*
 * How the calendar window is placed: as an ordinary window, attached to the desktop WorkerW host,
 * or kept at the bottom.
 */
namespace DesktopSmartCalendar.Services;

public enum DesktopAttachMode
{
    NormalWindow,
    WorkerWAttached,
    BottomMostFallback
}
