/*
 * Holds a day's lunar date and holiday details; the lunar record builds Korean labels for that
 * date.
 */
namespace DesktopSmartCalendar.Services;

public sealed record LunarDateInfo(int Year, int Month, int Day, bool IsLeapMonth)
{
    /// <summary>
    /// Leap month 4, day 15 gives 윤4.15; a non-leap month gives 4.15.
    /// </summary>
    public string ShortLabel => IsLeapMonth ? $"윤{Month}.{Day}" : $"{Month}.{Day}";

    public string FullLabel => IsLeapMonth
        ? $"음력 윤{Month}월 {Day}일"
        : $"음력 {Month}월 {Day}일";
}

public sealed record DayCalendarMetadata(
    DateOnly Date,
    LunarDateInfo? LunarDate,
    string? HolidayName,
    bool IsPublicHoliday);
