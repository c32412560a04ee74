/*
 * Checks KoreanCalendarService's lunar labels, its 2025 public holiday table, and the day metadata
 * that CalendarDayViewModel turns into red-day and lunar labels. It also checks
 * ColorEmojiRenderer's splitting of a leading emoji from a title. xUnit builds a new class
 * instance for each test, so each test gets its own service.
 */
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using Xunit;

namespace DesktopSmartCalendar.Tests;

/// <summary>
/// Expected dates were checked against .NET's KoreanLunisolarCalendar: 2025 has a leap 6th month
/// (윤6월 from 2025-07-25), 설날 2025-01-29, 부처님오신날 2025-05-05 and 추석 2025-10-06.
/// </summary>
public class KoreanCalendarServiceTests
{
    private readonly KoreanCalendarService _service = new();

    [Theory]
    [InlineData(2026, 12, 4, "10.26", "음력 10월 26일")]
    [InlineData(2025, 8, 10, "윤6.17", "음력 윤6월 17일")]
    [InlineData(2025, 9, 22, "8.1", "음력 8월 1일")]
    public void Lunar_labels_use_printed_month_numbers_and_mark_the_leap_month(int year, int month, int day, string shortLabel, string fullLabel)
    {
        // The short label leaves out 음력 and the month and day words, and a leap month takes the 윤
        // prefix in both forms, as the 2025-08-10 case shows.
        var lunar = _service.GetLunarDate(new DateOnly(year, month, day));

        Assert.Equal(shortLabel, lunar.ShortLabel);
        Assert.Equal(fullLabel, lunar.FullLabel);
    }

    [Fact]
    public void Holidays_of_2025_put_lunar_holidays_on_their_solar_dates()
    {
        var holidays = _service.GetHolidaysForYear(2025);

        // 설날 and 추석 each cover three solar days: the day before, the day itself and the day after.
        Assert.All(new[] { 28, 29, 30 }, d => Assert.Equal("설날", holidays[new DateOnly(2025, 1, d)]));
        Assert.All(new[] { 5, 6, 7 }, d => Assert.Equal("추석", holidays[new DateOnly(2025, 10, d)]));
        // When a fixed and a lunar holiday fall on the same date, the names share one entry,
        // joined with a middle dot.
        Assert.Equal("어린이날·부처님오신날", holidays[new DateOnly(2025, 5, 5)]);
        Assert.Equal("한글날", holidays[new DateOnly(2025, 10, 9)]);
        // 8 fixed days and 7 lunar days, one of them shared.
        Assert.Equal(14, holidays.Count);
    }

    [Fact]
    public void Day_cells_get_holiday_and_lunar_labels_from_the_metadata()
    {
        // 2025-08-15 is a fixed holiday inside the leap 6th month, so its cell is red and labelled
        // 윤6.22.
        var holiday = new CalendarDayViewModel(_service.GetDayMetadata(new DateOnly(2025, 8, 15)), isCurrentMonth: true, isToday: false);
        var plainMetadata = _service.GetDayMetadata(new DateOnly(2025, 9, 22));
        var plain = new CalendarDayViewModel(plainMetadata, isCurrentMonth: true, isToday: false);

        Assert.Equal("광복절", holiday.HolidayName);
        Assert.True(holiday.IsRedDay);
        Assert.Equal("윤6.22", holiday.LunarLabel);
        // A date with no holiday has a null HolidayName, and its cell is not red.
        Assert.Null(plainMetadata.HolidayName);
        Assert.False(plain.IsRedDay);
        Assert.Equal("8.1", plain.LunarLabel);
    }

    [Theory]
    [InlineData("🎉 송년회 ", "🎉", "송년회")]
    [InlineData("🇰🇷광복절", "🇰🇷", "광복절")]
    [InlineData("★ 회의", null, null)]
    [InlineData("회의 🎉", null, null)]
    public void Leading_emoji_is_split_off_the_title(string title, string? emoji, string? rest)
    {
        // Only an emoji at the very start counts, including a two-symbol flag and with or without
        // a following space; a leading star symbol or a later emoji gives false with both outputs
        // null.
        var found = ColorEmojiRenderer.TryExtractLeadingEmoji(title, out var leading, out var remaining);

        Assert.Equal(emoji is not null, found);
        Assert.Equal(emoji, leading);
        Assert.Equal(rest, remaining);
    }
}
