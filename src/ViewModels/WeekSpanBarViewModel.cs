/*
 * Turns one bar segment into fixed display values for a grid cell: a title with an optional
 * continuation arrow, an optional colour emoji image plus the remaining text, a tooltip with the
 * date range, a fallback colour, corner radii and a contrasting text brush. Everything is set once
 * in the constructor, so the values never change and no change notifications are needed.
 */
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

/// <summary>
/// 週間 / 月間カレンダー上の「1 行分の期間項目バー」。
/// 日をまたぐ場合は週・月ビュー側で区間ごとに行を分割して表示する (カレンダー仕様に従う)。
/// ビュー側は <see cref="StartColumn"/> / <see cref="ColumnSpan"/> を Grid.Column /
/// Grid.ColumnSpan に直接バインドして描画する。
/// </summary>
public sealed class WeekSpanBarViewModel
{
    public string ItemId { get; }
    public DateOnly StartDate { get; }
    public DateOnly EndDate { get; }
    public string Title { get; }

    /// <summary>
    /// 表示用のタイトル。バー描画用なので 1 行 + 切詰めに留め、継続表示マーカーを付ける。
    /// </summary>
    public string DisplayTitle { get; }

    /// <summary>
    /// 先頭に Emoji があり、色付きアイコン画像を生成できた場合、その
    /// <see cref="System.Windows.Media.Imaging.BitmapSource"/>。
    /// null の場合は <see cref="ShowLeadingIconImage"/> = false。
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? LeadingIconImage { get; }

    public bool ShowLeadingIconImage => LeadingIconImage is not null;

    /// <summary>
    /// 先頭 Emoji を画像で描画する場合の、Emoji とその後の空白を取り除いた本文部分。
    /// 画像がない場合は <see cref="DisplayTitle"/> と同じ。
    /// </summary>
    public string DisplayTitleWithoutLeadingIcon { get; }
    public string TooltipText { get; }
    public string ColorHex { get; }

    public int StartColumn { get; }
    public int ColumnSpan { get; }
    public int LaneIndex { get; }

    public bool ContinuesFromPrevWeek { get; }
    public bool ContinuesToNextWeek { get; }

    public System.Windows.CornerRadius BarCornerRadius { get; }
    public System.Windows.Media.SolidColorBrush ForegroundBrush { get; }

    public WeekSpanBarViewModel(
        DesktopSmartCalendar.Services.WeekSpanBarSegment segment)
    {
        ItemId = segment.Item.Id;
        StartDate = segment.StartDate;
        EndDate = segment.EndDate;
        Title = segment.Item.Title;
        var summarized = TextSummaryHelper.SummarizeSingleLine(segment.Item.Title);
        // Only continuation from the previous week adds the arrow prefix; continuation into the
        // next week shows in the corners only.
        DisplayTitle = segment.ContinuesFromPrevWeek ? $"◀ {summarized}" : summarized;

        // Emoji 先頭なら色付きラスタライズして BitmapSource を入れる。描画できなかったら null
        // (その場合は DisplayTitle がそのまま使われる)。
        if (ColorEmojiRenderer.TryExtractLeadingEmoji(segment.Item.Title, out var leadingEmoji, out _))
        {
            // A null result leaves LeadingIconImage unset, so the plain DisplayTitle is used.
            LeadingIconImage = ColorEmojiRenderer.RenderEmoji(leadingEmoji!, 48);
        }

        // Extraction runs again here only for the body text, and only after an image exists, so
        // the text and the icon always agree.
        if (LeadingIconImage is not null
            && ColorEmojiRenderer.TryExtractLeadingEmoji(segment.Item.Title, out _, out var bodyText))
        {
            var bodySummarized = TextSummaryHelper.SummarizeSingleLine(bodyText!);
            // Uses the same arrow prefix as DisplayTitle, so the two titles match apart from the
            // icon.
            DisplayTitleWithoutLeadingIcon = segment.ContinuesFromPrevWeek ? $"◀ {bodySummarized}" : bodySummarized;
        }
        else
        {
            DisplayTitleWithoutLeadingIcon = DisplayTitle;
        }

        // The tooltip shows the summarised title, then a newline and both dates in yyyy-MM-dd
        // form.
        TooltipText = $"{summarized}\n{segment.StartDate:yyyy-MM-dd} ~ {segment.EndDate:yyyy-MM-dd}";
        // A null, empty or whitespace colour falls back to the default blue.
        ColorHex = string.IsNullOrWhiteSpace(segment.Item.ColorHex)
            ? "#4D8EFF"
            : segment.Item.ColorHex;

        StartColumn = segment.StartColumn;
        ColumnSpan = segment.ColumnSpan;
        LaneIndex = segment.LaneIndex;
        ContinuesFromPrevWeek = segment.ContinuesFromPrevWeek;
        ContinuesToNextWeek = segment.ContinuesToNextWeek;

        // Sides that continue into another week get square corners so the pieces look joined, and
        // closed ends get radius 5.
        var leftCorner = ContinuesFromPrevWeek ? 0d : 5d;
        var rightCorner = ContinuesToNextWeek ? 0d : 5d;
        // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so each side's value
        // is passed twice.
        BarCornerRadius = new System.Windows.CornerRadius(
            leftCorner, rightCorner, rightCorner, leftCorner);

        ForegroundBrush = ComputeReadableForeground(ColorHex);
    }

    private static System.Windows.Media.SolidColorBrush ComputeReadableForeground(string hex)
    {
        try
        {
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            // Weighted luminance from 0 to 1: for #4D8EFF, (0.299·77 + 0.587·142 + 0.114·255)/255
            // ≈ 0.53, which is below 0.62, so the text is white.
            double brightness = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
            var brush = new System.Windows.Media.SolidColorBrush(brightness >= 0.62
                ? System.Windows.Media.Color.FromRgb(0x0B, 0x12, 0x20)
                : System.Windows.Media.Colors.White);
            // Freezing makes the brush read-only, so it can be shared across threads.
            brush.Freeze();
            return brush;
        }
        catch
        {
            // An unparseable colour string makes the conversion throw, and white text is returned
            // instead.
            return System.Windows.Media.Brushes.White;
        }
    }
}
