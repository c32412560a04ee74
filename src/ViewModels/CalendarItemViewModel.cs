/*
 * Wraps a CalendarItem entity for binding. Its fields are copied once at construction: Id and the
 * date range stay fixed, and the editable fields become observable properties. Each observable
 * property also raises change notifications for the computed labels that read it. Display text,
 * tooltip and icon flags are recomputed on every read from Title, StartTime, IsAllDay and
 * ItemType. ColorEmojiRenderer splits a leading emoji off the title and renders it as a bitmap,
 * and that result decides whether an icon or a colour dot is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class CalendarItemViewModel : ObservableObject
{
    public CalendarItemViewModel(CalendarItem entity)
    {
        Id = entity.Id;
        StartDate = entity.StartDate;
        EndDate = entity.EndDate;
        _title = entity.Title;
        _description = entity.Description;
        _itemType = entity.ItemType;
        _startTime = entity.StartTime;
        _endTime = entity.EndTime;
        _isAllDay = entity.IsAllDay;
        _isCompleted = entity.IsCompleted;
        // A blank or whitespace colour falls back to a fixed default hex, so ColorHex always
        // starts non-empty.
        _colorHex = string.IsNullOrWhiteSpace(entity.ColorHex) ? "#3B82F6" : entity.ColorHex!;
        SortOrder = entity.SortOrder;
    }

    public string Id { get; }

    public string StartDate { get; }

    public string EndDate { get; }

    public int SortOrder { get; set; }

    public bool IsTodo => ItemType == CalendarItemType.Todo;

    public bool IsSchedule => ItemType == CalendarItemType.Schedule;

    public bool IsMemo => ItemType == CalendarItemType.Memo;

    public bool IsImportantMemo => ItemType == CalendarItemType.ImportantMemo;

    /// <summary>
    /// Any enum value not listed falls back to the same label as Memo.
    /// </summary>
    public string TypeLabel => ItemType switch
    {
        CalendarItemType.Schedule => "일정",
        CalendarItemType.Memo => "메모",
        CalendarItemType.Todo => "체크할일",
        CalendarItemType.ImportantMemo => "중요 메모",
        _ => "메모"
    };

    /// <summary>
    /// This is null for all-day items or items without a start time, so a bound view can hide the
    /// time.
    /// </summary>
    public string? TimeLabel => IsAllDay || string.IsNullOrWhiteSpace(StartTime)
        ? null
        : StartTime;

    /// <summary>
    /// This is null for single-day items, where EndDate is blank or ordinally equal to StartDate;
    /// otherwise it reads "StartDate ~ EndDate".
    /// </summary>
    public string? DateRangeLabel => string.IsNullOrWhiteSpace(EndDate) || string.Equals(EndDate, StartDate, StringComparison.Ordinal)
        ? null
        : $"{StartDate} ~ {EndDate}";

    public string DisplayText => IsAllDay || string.IsNullOrWhiteSpace(StartTime)
        ? Title
        : $"{StartTime} {Title}";

    public string SingleLineDisplayText => TextSummaryHelper.SummarizeSingleLine(DisplayText);

    /// <summary>
    /// Every text, icon and tooltip property below reads Title, so each one is listed here. A new
    /// derived property that reads Title must be added to this list, or the view will not refresh
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [NotifyPropertyChangedFor(nameof(SingleLineDisplayText))]
    [NotifyPropertyChangedFor(nameof(LeadingIcon))]
    [NotifyPropertyChangedFor(nameof(HasLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(LeadingIconImage))]
    [NotifyPropertyChangedFor(nameof(ShowLeadingIconImage))]
    [NotifyPropertyChangedFor(nameof(ShowNonTodoLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(ShowTodoLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(ShowColorDot))]
    [NotifyPropertyChangedFor(nameof(DisplayTextWithoutLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(SingleLineDisplayTextWithoutLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(TooltipText))]
    private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TooltipText))]
    private string? _description;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTodo))]
    [NotifyPropertyChangedFor(nameof(IsSchedule))]
    [NotifyPropertyChangedFor(nameof(IsMemo))]
    [NotifyPropertyChangedFor(nameof(IsImportantMemo))]
    [NotifyPropertyChangedFor(nameof(ShowNonTodoLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(ShowTodoLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(ShowColorDot))]
    [NotifyPropertyChangedFor(nameof(TypeLabel))]
    private CalendarItemType _itemType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [NotifyPropertyChangedFor(nameof(SingleLineDisplayText))]
    [NotifyPropertyChangedFor(nameof(DisplayTextWithoutLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(SingleLineDisplayTextWithoutLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(TimeLabel))]
    [NotifyPropertyChangedFor(nameof(TooltipText))]
    private string? _startTime;

    /// <summary>
    /// EndTime, IsCompleted and ColorHex feed no computed property in this class, so they notify
    /// only themselves.
    /// </summary>
    [ObservableProperty]
    private string? _endTime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [NotifyPropertyChangedFor(nameof(SingleLineDisplayText))]
    [NotifyPropertyChangedFor(nameof(DisplayTextWithoutLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(SingleLineDisplayTextWithoutLeadingIcon))]
    [NotifyPropertyChangedFor(nameof(TimeLabel))]
    [NotifyPropertyChangedFor(nameof(TooltipText))]
    private bool _isAllDay;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private string? _colorHex;

    /// <summary>
    /// The emoji is re-extracted from Title on every read; LeadingIconImage likewise calls
    /// RenderEmoji at size 48 on each read.
    /// </summary>
    public string? LeadingIcon => ColorEmojiRenderer.TryExtractLeadingEmoji(Title, out var emoji, out _) ? emoji : null;

    public bool HasLeadingIcon => !string.IsNullOrEmpty(LeadingIcon);

    public BitmapSource? LeadingIconImage => HasLeadingIcon
        ? ColorEmojiRenderer.RenderEmoji(LeadingIcon!, 48)
        : null;

    /// <summary>
    /// This is false whenever extraction found no emoji, and also when rendering returns null.
    /// </summary>
    public bool ShowLeadingIconImage => LeadingIconImage is not null;

    public bool ShowNonTodoLeadingIcon => !IsTodo && ShowLeadingIconImage;

    public bool ShowTodoLeadingIcon => IsTodo && ShowLeadingIconImage;

    public bool ShowColorDot => !IsTodo && !ShowLeadingIconImage;

    public string DisplayTextWithoutLeadingIcon
    {
        get
        {
            // The emoji is stripped only when its image is actually shown. If rendering fails, the
            // emoji stays in the text instead of vanishing.
            var displayTitle = ShowLeadingIconImage && ColorEmojiRenderer.TryExtractLeadingEmoji(Title, out _, out var remainingTitle)
                ? remainingTitle
                : Title;

            return IsAllDay || string.IsNullOrWhiteSpace(StartTime)
                ? displayTitle
                : $"{StartTime} {displayTitle}";
        }
    }

    public string SingleLineDisplayTextWithoutLeadingIcon => TextSummaryHelper.SummarizeSingleLine(DisplayTextWithoutLeadingIcon);

    public string TooltipText
    {
        get
        {
            // The tooltip stacks display text, then the date range for multi-day items, then a
            // non-blank description, one per line.
            var lines = new List<string> { DisplayText };

            if (!string.IsNullOrWhiteSpace(DateRangeLabel))
            {
                lines.Add(DateRangeLabel!);
            }

            if (!string.IsNullOrWhiteSpace(Description))
            {
                lines.Add(Description!);
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
