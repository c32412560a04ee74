/*
 * Converts solar dates to Korean lunar dates with .NET's KoreanLunisolarCalendar, builds a year's
 * statutory public holidays keyed by solar date (fixed solar days plus 설날, 부처님오신날 and 추석
 * from the lunar calendar), and combines both into the metadata of one day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DesktopSmartCalendar.Services;

public sealed class KoreanCalendarService : IKoreanCalendarService
{
    /// <summary>
    /// Holidays on fixed solar dates, as (month, day, name).
    /// </summary>
    private static readonly (int Month, int Day, string Name)[] FixedHolidays =
    [
        (1, 1, "신정"),
        (3, 1, "삼일절"),
        (5, 5, "어린이날"),
        (6, 6, "현충일"),
        (8, 15, "광복절"),
        (10, 3, "개천절"),
        (10, 9, "한글날"),
        (12, 25, "기독탄신일"),
    ];

    private readonly KoreanLunisolarCalendar _lunarCalendar = new();

    public KoreanCalendarService() { }

    /// <summary>
    /// The calendar numbers the months of a leap year 1 to 13 with the leap month in its own slot:
    /// in 2025 (윤6월) slot 7 is 윤6 and slot 8 is month 7. The label shows the printed month
    /// number and marks the leap month.
    /// </summary>
    public LunarDateInfo GetLunarDate(DateOnly solarDate)
    {
        var date = solarDate.ToDateTime(TimeOnly.MinValue);
        var year = _lunarCalendar.GetYear(date);
        var monthSlot = _lunarCalendar.GetMonth(date);
        var day = _lunarCalendar.GetDayOfMonth(date);
        var leapSlot = _lunarCalendar.GetLeapMonth(year);

        var isLeapMonth = leapSlot != 0 && monthSlot == leapSlot;
        var month = leapSlot != 0 && monthSlot >= leapSlot ? monthSlot - 1 : monthSlot;
        return new LunarDateInfo(year, month, day, isLeapMonth);
    }

    /// <summary>
    /// 설날 and 추석 also cover the day before and the day after. Two holidays on one date (e.g.
    /// 어린이날 and 부처님오신날 on 2025-05-05) share the entry, names joined with "·".
    /// </summary>
    public IReadOnlyDictionary<DateOnly, string> GetHolidaysForYear(int year)
    {
        var holidays = new Dictionary<DateOnly, string>();

        foreach (var (month, day, name) in FixedHolidays)
        {
            AddHoliday(holidays, new DateOnly(year, month, day), name);
        }

        var seollal = FromLunar(year, 1, 1);
        AddHoliday(holidays, seollal.AddDays(-1), "설날");
        AddHoliday(holidays, seollal, "설날");
        AddHoliday(holidays, seollal.AddDays(1), "설날");

        AddHoliday(holidays, FromLunar(year, 4, 8), "부처님오신날");

        var chuseok = FromLunar(year, 8, 15);
        AddHoliday(holidays, chuseok.AddDays(-1), "추석");
        AddHoliday(holidays, chuseok, "추석");
        AddHoliday(holidays, chuseok.AddDays(1), "추석");

        return holidays;
    }

    public DayCalendarMetadata GetDayMetadata(DateOnly solarDate)
    {
        var holidayName = GetHolidaysForYear(solarDate.Year).TryGetValue(solarDate, out var name) ? name : null;
        return new DayCalendarMetadata(solarDate, GetLunarDate(solarDate), holidayName, holidayName is not null);
    }

    /// <summary>
    /// Maps a printed (non-leap) lunar month to the calendar's month slot: months at or after the
    /// leap slot move up by one.
    /// </summary>
    private DateOnly FromLunar(int lunarYear, int lunarMonth, int lunarDay)
    {
        var leapSlot = _lunarCalendar.GetLeapMonth(lunarYear);
        var monthSlot = leapSlot != 0 && lunarMonth >= leapSlot ? lunarMonth + 1 : lunarMonth;
        return DateOnly.FromDateTime(_lunarCalendar.ToDateTime(lunarYear, monthSlot, lunarDay, 0, 0, 0, 0));
    }

    private static void AddHoliday(Dictionary<DateOnly, string> holidays, DateOnly date, string name)
    {
        holidays[date] = holidays.TryGetValue(date, out var existing) ? $"{existing}·{name}" : name;
    }
}
