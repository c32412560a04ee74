using System.Windows;
using System.Windows.Documents;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class CalendarPrintService : ICalendarPrintService
{
    public CalendarPrintService() { }

    public bool PrintMonth(CalendarPrintModel model) => throw new NotImplementedException();
    public FrameworkElement BuildPrintableVisual(CalendarPrintModel model, double pageWidth, double pageHeight) => throw new NotImplementedException();
    public FixedDocument BuildFixedDocument(CalendarPrintModel model, double pageWidth, double pageHeight) => throw new NotImplementedException();
}
