/*
 * Prints one calendar month from a CalendarPrintModel, or builds the month as a visual or a fixed
 * document sized to the given page width and height.
 */
using System.Windows;
using System.Windows.Documents;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

public interface ICalendarPrintService
{
    bool PrintMonth(CalendarPrintModel model);
    FrameworkElement BuildPrintableVisual(CalendarPrintModel model, double pageWidth, double pageHeight);
    FixedDocument BuildFixedDocument(CalendarPrintModel model, double pageWidth, double pageHeight);
}
