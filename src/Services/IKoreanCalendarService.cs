/*
 * Supplies Korean lunar dates, yearly holiday strings keyed by solar date, and combined per-day
 * metadata.
 */
using System;
using System.Collections.Generic;

namespace DesktopSmartCalendar.Services;

public interface IKoreanCalendarService
{
    LunarDateInfo GetLunarDate(DateOnly solarDate);
    IReadOnlyDictionary<DateOnly, string> GetHolidaysForYear(int year);
    DayCalendarMetadata GetDayMetadata(DateOnly solarDate);
}
