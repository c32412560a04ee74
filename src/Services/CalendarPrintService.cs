/*
 * Builds a light, printable month page from a CalendarPrintModel: the "YYYY년 M월" title, the 일–토
 * weekday row, and one row per week with seven day cells (day number, lunar label, holiday name and
 * the day's items as single lines) and the week's multi-day bars across their columns. The page can
 * be wrapped in a one-page FixedDocument, or printed through the print dialog on A4 landscape.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DesktopSmartCalendar.ViewModels;

namespace DesktopSmartCalendar.Services;

public sealed class CalendarPrintService : ICalendarPrintService
{
    private const double PageMargin = 32;
    private const double TitleHeight = 44;
    private const double WeekdayHeaderHeight = 24;
    private const double CellHeaderHeight = 20;
    private const double BarHeight = 15;
    private const double ItemLineHeight = 14;

    private static readonly string[] WeekdayNames = ["일", "월", "화", "수", "목", "금", "토"];
    private static readonly Brush RedBrush = Frozen(Color.FromRgb(0xD3, 0x2F, 0x2F));
    private static readonly Brush BlueBrush = Frozen(Color.FromRgb(0x1E, 0x5B, 0xC6));
    private static readonly Brush TextBrush = Frozen(Color.FromRgb(0x1F, 0x23, 0x2B));
    private static readonly Brush MutedBrush = Frozen(Color.FromRgb(0x80, 0x86, 0x90));
    private static readonly Brush LineBrush = Frozen(Color.FromRgb(0xC8, 0xCC, 0xD2));
    private static readonly Brush HeaderBgBrush = Frozen(Color.FromRgb(0xF1, 0xF3, 0xF6));

    public CalendarPrintService() { }

    /// <summary>
    /// Opens the print dialog preset to A4 landscape and prints one page at the printable area the
    /// dialog reports for the chosen printer. Returns false when the dialog is cancelled.
    /// </summary>
    public bool PrintMonth(CalendarPrintModel model)
    {
        var dialog = new PrintDialog();
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;

        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        var document = BuildFixedDocument(model, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(document.DocumentPaginator, $"{model.Year}년 {model.Month}월 달력");
        return true;
    }

    /// <summary>
    /// Builds the page at the given size in DIPs (A4 landscape is 1122.52 × 793.7). Row heights
    /// are fixed from that size, so each cell knows how many item lines fit under its bars; items
    /// beyond that end in a "+N건" line.
    /// </summary>
    public FrameworkElement BuildPrintableVisual(CalendarPrintModel model, double pageWidth, double pageHeight)
    {
        var root = new Grid
        {
            Width = pageWidth,
            Height = pageHeight,
            Background = Brushes.White,
        };
        TextElement.SetFontFamily(root, new FontFamily("Malgun Gothic"));
        TextElement.SetForeground(root, TextBrush);

        var page = new Grid { Margin = new Thickness(PageMargin) };
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TitleHeight) });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(WeekdayHeaderHeight) });
        root.Children.Add(page);

        var title = new TextBlock
        {
            Text = $"{model.Year}년 {model.Month}월",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Top,
        };
        page.Children.Add(title);

        var weekdayRow = CreateSevenColumnGrid();
        Grid.SetRow(weekdayRow, 1);
        for (var col = 0; col < 7; col++)
        {
            var header = new Border
            {
                Background = HeaderBgBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(col == 0 ? 1 : 0, 1, 1, 1),
                Child = new TextBlock
                {
                    Text = WeekdayNames[col],
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = col == 0 ? RedBrush : col == 6 ? BlueBrush : TextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(header, col);
            weekdayRow.Children.Add(header);
        }

        page.Children.Add(weekdayRow);

        var rowHeight = (pageHeight - (2 * PageMargin) - TitleHeight - WeekdayHeaderHeight) / model.Weeks.Count;
        for (var row = 0; row < model.Weeks.Count; row++)
        {
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
            var weekGrid = BuildWeekRow(model.Weeks[row], rowHeight);
            Grid.SetRow(weekGrid, row + 2);
            page.Children.Add(weekGrid);
        }

        return root;
    }

    /// <summary>
    /// Puts the printable page on a FixedPage of the same size, laid out, as the only page.
    /// </summary>
    public FixedDocument BuildFixedDocument(CalendarPrintModel model, double pageWidth, double pageHeight)
    {
        var pageSize = new Size(pageWidth, pageHeight);
        var fixedPage = new FixedPage
        {
            Width = pageWidth,
            Height = pageHeight,
            Background = Brushes.White,
        };
        fixedPage.Children.Add(BuildPrintableVisual(model, pageWidth, pageHeight));
        fixedPage.Measure(pageSize);
        fixedPage.Arrange(new Rect(pageSize));
        fixedPage.UpdateLayout();

        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = pageSize;
        document.Pages.Add(new PageContent { Child = fixedPage });
        return document;
    }

    /// <summary>
    /// One week: the cell borders and headers span the whole row, bar lanes sit under the headers
    /// and the item lines fill the rest. Items drawn as a bar in this week are left out of the
    /// cells.
    /// </summary>
    private static Grid BuildWeekRow(CalendarWeekViewModel week, double rowHeight)
    {
        var laneCount = week.VisibleLaneCount;
        var grid = CreateSevenColumnGrid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CellHeaderHeight) });
        for (var lane = 0; lane < laneCount; lane++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(BarHeight + 2) });
        }

        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var itemRow = laneCount + 1;
        var itemCapacity = Math.Max(1, (int)((rowHeight - CellHeaderHeight - (laneCount * (BarHeight + 2)) - 4) / ItemLineHeight));
        var barItemIds = week.VisibleSpanBars.Select(b => b.ItemId).ToHashSet(StringComparer.Ordinal);

        for (var col = 0; col < week.Days.Count; col++)
        {
            var day = week.Days[col];
            var cellBorder = new Border
            {
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(col == 0 ? 1 : 0, 0, 1, 1),
            };
            Grid.SetColumn(cellBorder, col);
            Grid.SetRowSpan(cellBorder, itemRow + 1);
            grid.Children.Add(cellBorder);

            var header = BuildDayHeader(day);
            Grid.SetColumn(header, col);
            grid.Children.Add(header);

            var items = BuildItemLines(day.AllItems.Where(i => !barItemIds.Contains(i.Id)).ToList(), itemCapacity);
            items.Opacity = day.IsCurrentMonth ? 1.0 : 0.45;
            Grid.SetColumn(items, col);
            Grid.SetRow(items, itemRow);
            grid.Children.Add(items);
        }

        foreach (var bar in week.VisibleSpanBars)
        {
            var barBorder = new Border
            {
                Background = Frozen(ParseColor(bar.ColorHex)),
                CornerRadius = bar.BarCornerRadius,
                Height = BarHeight,
                Margin = new Thickness(bar.ContinuesFromPrevWeek ? 0 : 3, 1, bar.ContinuesToNextWeek ? 0 : 3, 1),
                Child = new TextBlock
                {
                    Text = bar.DisplayTitle,
                    FontSize = 10,
                    Foreground = bar.ForegroundBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetRow(barBorder, bar.LaneIndex + 1);
            Grid.SetColumn(barBorder, bar.StartColumn);
            Grid.SetColumnSpan(barBorder, bar.ColumnSpan);
            grid.Children.Add(barBorder);
        }

        return grid;
    }

    /// <summary>
    /// Day number (red on Sundays and holidays, blue on Saturdays), the holiday name beside it and
    /// the lunar label on the right; days of other months are dimmed.
    /// </summary>
    private static DockPanel BuildDayHeader(CalendarDayViewModel day)
    {
        var dayBrush = day.IsRedDay ? RedBrush : day.IsSaturday ? BlueBrush : TextBrush;
        var header = new DockPanel
        {
            Margin = new Thickness(5, 2, 5, 0),
            Opacity = day.IsCurrentMonth ? 1.0 : 0.4,
        };

        var lunar = new TextBlock
        {
            Text = day.LunarLabel,
            FontSize = 9,
            Foreground = MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(lunar, Dock.Right);
        header.Children.Add(lunar);

        var number = new TextBlock
        {
            Text = day.DayNumber.ToString(),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = dayBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(number, Dock.Left);
        header.Children.Add(number);

        header.Children.Add(new TextBlock
        {
            Text = day.HasHoliday ? day.HolidayName : string.Empty,
            FontSize = 9,
            Foreground = RedBrush,
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return header;
    }

    /// <summary>
    /// One line per item: a to-do starts with ☑ when done and ☐ when not, other items with a dot in
    /// their colour. When more items than lines exist, the last line reads "+N건".
    /// </summary>
    private static StackPanel BuildItemLines(IReadOnlyList<CalendarItemViewModel> items, int capacity)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 1, 4, 0) };
        var shown = items.Count > capacity ? capacity - 1 : items.Count;

        for (var i = 0; i < shown; i++)
        {
            var item = items[i];
            var line = new TextBlock
            {
                FontSize = 10,
                Height = ItemLineHeight,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            line.Inlines.Add(item.IsTodo
                ? new Run(item.IsCompleted ? "☑ " : "☐ ")
                : new Run("● ") { Foreground = Frozen(ParseColor(item.ColorHex)) });
            line.Inlines.Add(new Run(item.SingleLineDisplayText));
            panel.Children.Add(line);
        }

        if (shown < items.Count)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"+{items.Count - shown}건",
                FontSize = 9,
                Height = ItemLineHeight,
                Foreground = MutedBrush,
            });
        }

        return panel;
    }

    private static Grid CreateSevenColumnGrid()
    {
        var grid = new Grid();
        for (var col = 0; col < 7; col++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        return grid;
    }

    /// <summary>
    /// An unreadable colour string prints grey.
    /// </summary>
    private static Color ParseColor(string? hex)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return Colors.Gray;
        }
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
