using DesktopSmartCalendar.ViewModels;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// 화면에 표시한 월 달력의 인쇄 스냅샷입니다.
/// </summary>
public sealed record CalendarPrintModel(
    int Year,
    int Month,
    IReadOnlyList<CalendarWeekViewModel> Weeks);
