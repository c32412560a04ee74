/*
 * Tests the dependency container and parts of the main calendar view model. It checks that core
 * registrations resolve, that theme settings are applied and saved, how multi-day spans take lanes
 * in a week row, and when privacy-mode events fire. Most objects come from a TestDatabase; the
 * span test calls WeekSpanLayoutCalculator and CalendarDayViewModel directly.
 */
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DesktopSmartCalendar.Tests;

/// <summary>
/// MainViewModel as the container builds it for App.OnStartup, over a temporary SQLite file.
/// </summary>
public class MainViewModelTests
{
    [Fact]
    public void Container_resolves_every_core_registration()
    {
        using var db = new TestDatabase();
        // A second container is built over a different file name in the same temp directory, so
        // its registrations are resolved apart from the TestDatabase's own file.
        var services = new ServiceCollection().AddDesktopSmartCalendarCore(Path.Combine(db.DirectoryPath, "other.db"));
        using var provider = services.BuildServiceProvider();

        // The tray is a Windows Forms NotifyIcon, which needs the Windows desktop runtime.
        var failures = new List<string>();
        // Each registered service type is resolved and any exception is collected, so a single
        // assertion lists every broken registration at once.
        foreach (var descriptor in services.Where(d => d.ServiceType != typeof(ISystemTrayService)))
        {
            try { provider.GetRequiredService(descriptor.ServiceType); }
            catch (Exception ex) { failures.Add($"{descriptor.ServiceType.Name}: {ex.GetType().Name} {ex.Message}"); }
        }

        Assert.Empty(failures);
    }

    [Fact]
    public async Task Theme_accent_opacity_and_font_scale_are_applied_and_saved()
    {
        using var db = new TestDatabase();
        var vm = db.Get<MainViewModel>();

        // The key is passed in lower case and comes back as PastelMint, so the lookup ignores
        // case.
        await vm.SelectThemeByKeyAsync("pastelmint");
        await vm.SelectAccentColorAsync("#FF8800");
        // An opacity of 1.5 is clamped to 1.0, which is stored as 1.00.
        await vm.SetCalendarOpacityAsync(1.5);
        // One increase gives the font scale stored below as 1.10.
        await vm.IncreaseFontScaleAsync();

        var theme = db.Get<IThemeService>();
        Assert.Equal(("PastelMint", AppThemeId.PastelMint, "#FF8800", 1.0), (vm.SelectedThemeKey, vm.SelectedThemeId, theme.CurrentAccentHex, theme.CurrentOpacity));
        Assert.Equal(vm.CalendarFontScale, theme.CurrentFontScale);
        var settings = await db.Get<IAppSettingRepository>().GetAllAsync();
        // Settings are stored as strings, with numbers written to two decimals.
        Assert.Equal(("PastelMint", "#FF8800", "1.00", "1.10"),
            (settings[MainViewModel.ThemeSettingKey], settings[MainViewModel.AccentColorSettingKey], settings[MainViewModel.OpacitySettingKey], settings[MainViewModel.FontScaleSettingKey]));
    }

    [Fact]
    public void Week_spans_take_lanes_and_hidden_bars_count_in_their_cells()
    {
        // MainViewModel.LoadMonthAsync builds CalendarWeekViewModel, whose span bars hold a WPF
        // CornerRadius, so the month grid is checked through the parts it joins.
        var weekStart = new DateOnly(2026, 8, 2);
        CalendarItem Schedule(string title, string start, string end) =>
            new() { Title = title, ItemType = CalendarItemType.Schedule, StartDate = start, EndDate = end };
        var items = new List<CalendarItem>
        {
            Schedule("휴가", "2026-07-30", "2026-08-04"),
            Schedule("출장", "2026-08-03", "2026-08-05"),
            Schedule("교육", "2026-08-04", "2026-08-06"),
            Schedule("행사", "2026-08-04", "2026-08-09"),
            new() { Title = "하루", ItemType = CalendarItemType.Schedule, StartDate = "2026-08-04" },
        };

        // Trace with columns 08-02 to 08-08 and 3 visible lanes: 휴가 is cut to columns 0-2 and
        // continues from the previous week, 출장 covers 1-3, 교육 2-4, and 행사 2-6 continuing to next
        // week; 하루 has no end date and gets no segment, leaving four.
        var layout = WeekSpanLayoutCalculator.ComputeWeekSpans(weekStart, items, 3);

        Assert.Equal(4, layout.AllSegments.Count);
        var vacation = layout.AllSegments.Single(s => s.Item.Title == "휴가");
        Assert.Equal((0, 3, 0, true, false), (vacation.StartColumn, vacation.ColumnSpan, vacation.LaneIndex, vacation.ContinuesFromPrevWeek, vacation.ContinuesToNextWeek));
        // On the same start the longer bar takes the lower lane; the fourth lane is hidden.
        var festival = layout.AllSegments.Single(s => s.Item.Title == "행사");
        Assert.Equal((2, 5, 2, true), (festival.StartColumn, festival.ColumnSpan, festival.LaneIndex, festival.ContinuesToNextWeek));
        Assert.Equal(3, layout.AllSegments.Single(s => s.Item.Title == "교육").LaneIndex);
        Assert.Equal(3, layout.VisibleLaneCount);
        // Only 교육's columns 2-4 hold a hidden bar, one each.
        Assert.Equal(new[] { 0, 0, 1, 1, 1, 0, 0 }, layout.OverflowCountByColumn);

        var day = new CalendarDayViewModel(new KoreanCalendarService().GetDayMetadata(new DateOnly(2026, 8, 4)), true, false);
        var cellItems = Enumerable.Range(1, 3).Select(i => new CalendarItemViewModel(new CalendarItem { Title = $"메모{i}", ItemType = CalendarItemType.Memo })).ToList();
        // Column 2's cell gets three memos, its one hidden bar and the three visible lanes; one
        // memo stays visible, and the label counts the two hidden memos plus the hidden bar as 3.
        day.SetItems(cellItems, cellItems, layout.OverflowCountByColumn[2], layout.VisibleLaneCount);
        Assert.Equal(1, day.VisibleItems.Count);
        Assert.Equal("+3건 더보기", day.OverflowLabel);
    }

    [Fact]
    public void Privacy_mode_raises_only_on_a_change()
    {
        var privacy = new PrivacyModeService();
        var raised = new List<bool>();
        privacy.PrivacyModeChanged += (_, on) => raised.Add(on);

        // Setting the current value (off) raises nothing; the toggle raises true, setting true
        // again raises nothing, and setting false raises false.
        privacy.SetPrivacyBlur(false);
        Assert.True(privacy.TogglePrivacyBlur());
        privacy.SetPrivacyBlur(true);
        privacy.SetPrivacyBlur(false);

        Assert.Equal(new[] { true, false }, raised);
        Assert.False(privacy.IsPrivacyBlurEnabled);
    }
}
