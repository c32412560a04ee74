using System;
using System.Collections.Generic;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class KoreanCalendarService : IKoreanCalendarService
{
    public KoreanCalendarService() { }

    public LunarDateInfo GetLunarDate(DateOnly solarDate) => throw new NotImplementedException();
    public IReadOnlyDictionary<DateOnly, string> GetHolidaysForYear(int year) => throw new NotImplementedException();
    public DayCalendarMetadata GetDayMetadata(DateOnly solarDate) => throw new NotImplementedException();
}
