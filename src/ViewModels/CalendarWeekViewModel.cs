/*
 * Holds one week row: its start date, its day view models and the multi-day bars drawn across it.
 * SetSpanBars replaces the bars and the lane count together, and HasSpanBars is derived from that
 * count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class CalendarWeekViewModel : ObservableObject
{
    public CalendarWeekViewModel(DateOnly weekStart)
    {
        WeekStart = weekStart;
    }

    public DateOnly WeekStart { get; }

    public ObservableCollection<CalendarDayViewModel> Days { get; } = [];

    public ObservableCollection<WeekSpanBarViewModel> VisibleSpanBars { get; } = [];

    [ObservableProperty]
    public partial int VisibleLaneCount { get; set; }

    public bool HasSpanBars => VisibleLaneCount > 0;

    public void SetSpanBars(IEnumerable<WeekSpanBarViewModel> bars, int visibleLaneCount)
    {
        // Clearing first keeps bars from the previous layout from lingering.
        VisibleSpanBars.Clear();
        foreach (var bar in bars)
        {
            VisibleSpanBars.Add(bar);
        }

        VisibleLaneCount = visibleLaneCount;
        // HasSpanBars is a plain computed property, so it must be raised by hand once the lane
        // count is set.
        OnPropertyChanged(nameof(HasSpanBars));
    }
}
