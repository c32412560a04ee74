/*
 * Holds the display state for one calendar date. The constructor copies the date, holiday and
 * lunar data from the metadata once. SetItems then fills the two item collections. It puts
 * everything on the date into AllItems and copies into VisibleItems only as many cell items as fit
 * under the span-bar lanes. It also records how many items stay hidden. The overflow and memo
 * properties are computed, so SetItems raises their change notifications itself after each refill.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class CalendarDayViewModel : ObservableObject
{
    /// <summary>
    /// Total lanes in one cell, shared by span bars, the visible items and the overflow label.
    /// </summary>
    public const int MaxVisibleItems = 6;

    /// <summary>
    /// Hidden counts are kept separately for cell items and span bars, and OverflowCount adds them
    /// together.
    /// </summary>
    private int _hiddenCellItemCount;
    private int _hiddenSpanBarCount;

    public DateOnly Date { get; }
    public int DayNumber => Date.Day;
    public bool IsCurrentMonth { get; }
    public bool IsToday { get; }
    public bool IsSunday => Date.DayOfWeek == DayOfWeek.Sunday;
    public bool IsSaturday => Date.DayOfWeek == DayOfWeek.Saturday;
    public bool IsHoliday { get; }
    public bool IsRedDay => IsSunday || IsHoliday;
    public string LunarLabel { get; }
    public string LunarFullLabel { get; }
    public string HolidayName { get; }
    public bool HasHoliday => !string.IsNullOrWhiteSpace(HolidayName);
    /// <summary>
    /// Scans AllItems rather than VisibleItems, so a memo pushed out by overflow still flags the
    /// day.
    /// </summary>
    public bool HasImportantMemo => AllItems.Any(i => i.ItemType == CalendarItemType.ImportantMemo);
    public int OverflowCount => _hiddenCellItemCount + _hiddenSpanBarCount;
    public bool HasOverflow => OverflowCount > 0;
    public string OverflowLabel => $"+{OverflowCount}건 더보기";

    [ObservableProperty] private bool _isSelected;

    public ObservableCollection<CalendarItemViewModel> AllItems { get; } = new();
    public ObservableCollection<CalendarItemViewModel> VisibleItems { get; } = new();

    public CalendarDayViewModel(DayCalendarMetadata metadata, bool isCurrentMonth, bool isToday)
    {
        Date = metadata.Date;
        IsCurrentMonth = isCurrentMonth;
        IsToday = isToday;
        IsHoliday = metadata.IsPublicHoliday;
        HolidayName = metadata.HolidayName;
        LunarLabel = metadata.LunarDate.ShortLabel;
        LunarFullLabel = metadata.LunarDate.FullLabel;
    }

    public void SetItems(IEnumerable<CalendarItemViewModel> items)
    {
        // Backward-compatible simple path with no multi-day span bars.
        var list = items.ToList();
        // Passing the same list twice with zero lanes gives the cell the full MaxVisibleItems
        // budget, less the overflow label's lane when items are hidden.
        SetItems(list, list, hiddenSpanCount: 0, occupiedSpanLanes: 0);
    }

    /// <summary>
    /// Sets the items for this cell.
    /// - <paramref name="allItemsOnDate"/>: everything occurring on this date (overlays + single-day items), used for total counts.
    /// - <paramref name="cellItems"/>: non-span items to render inside this cell, in priority order.
    /// - <paramref name="hiddenSpanCount"/>: number of multi-day span bars in the same week row that do not fit above this cell.
    /// - <paramref name="occupiedSpanLanes"/>: number of span-bar lanes occupied in this row, used to size the visible area.
    /// </summary>
    public void SetItems(
        IEnumerable<CalendarItemViewModel> allItemsOnDate,
        IEnumerable<CalendarItemViewModel> cellItems,
        int hiddenSpanCount,
        int occupiedSpanLanes)
    {
        AllItems.Clear();
        VisibleItems.Clear();

        foreach (var item in allItemsOnDate)
            AllItems.Add(item);

        var cellList = cellItems.ToList();

        // Total visible area is MaxVisibleItems; span bars occupy lanes at the top, so non-span
        // items can only use what's left.
        int visibleBudget;
        if (occupiedSpanLanes <= 0)
        {
            // The overflow label takes one of the cell's lanes when something is hidden.
            visibleBudget = (cellList.Count > MaxVisibleItems || hiddenSpanCount > 0)
                ? MaxVisibleItems - 1
                : MaxVisibleItems;
        }
        else
        {
            // For example, 2 occupied lanes give max(1, 6-1-2) = 3. With 5 cell items, the budget
            // drops to 2 and 3 items stay hidden. The Math.Max floors keep at least one item
            // visible however many lanes are taken.
            var remainingLanes = Math.Max(1, MaxVisibleItems - 1 - occupiedSpanLanes);
            // Reserve one extra slot for the overflow label only when something is actually hidden.
            visibleBudget = (cellList.Count > remainingLanes || hiddenSpanCount > 0)
                ? Math.Max(1, remainingLanes - 1)
                : remainingLanes;
        }

        foreach (var item in cellList)
        {
            // Items past the budget are dropped in the order given, so the caller's ordering
            // decides which ones show.
            if (VisibleItems.Count >= visibleBudget)
                break;

            VisibleItems.Add(item);
        }

        _hiddenCellItemCount = Math.Max(0, cellList.Count - VisibleItems.Count);
        _hiddenSpanBarCount = Math.Max(0, hiddenSpanCount);

        // These properties have no backing fields, so bindings refresh only through these explicit
        // notifications.
        OnPropertyChanged(nameof(HasImportantMemo));
        OnPropertyChanged(nameof(OverflowCount));
        OnPropertyChanged(nameof(HasOverflow));
        OnPropertyChanged(nameof(OverflowLabel));
    }
}
