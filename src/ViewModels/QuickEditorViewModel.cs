/*
 * Backs the quick editor for one date, holding the entry form, the four icon slots and the list of
 * entries that is shown for that date. LoadAsync reads any stored icon slots through the optional
 * setting repository, then fills Items with the entries the date query returns plus any entry this
 * session created or edited. SaveAsync validates the form, either updates the entry being edited
 * or creates a new one, resets the form and reloads the list. Paired change handlers keep the item
 * type and the important-memo checkbox in step, and StartTime and SelectedTodoTime, with flags
 * that stop each pair from feeding back into itself. HasChanges records whether any save,
 * completion toggle or delete succeeded during the session.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class QuickEditorViewModel : ViewModelBase
{
    public const string NoTimeLabel = "시간 없음";
    /// <summary>
    /// Setting key under which the slot icons are stored as a JSON array of strings, one entry per
    /// slot in slot order.
    /// </summary>
    public const string CustomIconsSettingKey = "quick_editor.custom_icons";

    /// <summary>
    /// Indexed by (int)DayOfWeek, which counts from Sunday as 0, so the array has to stay in that
    /// order.
    /// </summary>
    private static readonly string[] KoreanDayNames = new[] { "일", "월", "화", "수", "목", "금", "토" };

    /// <summary>기본 등록 아이콘 슬롯(4개) 초기값.</summary>
    public static IReadOnlyList<string> DefaultIcons { get; } = ["⭐", "📌", "💼", "🎂"];

    /// <summary>사전 추천 이모티콘 팔레트.</summary>
    public static IReadOnlyList<string> RecommendedIcons { get; } =
    [
        "⭐", "📌", "💼", "🎂", "🔥", "🚨", "🚒", "🌲", "☕", "🚗", "❤️", "💡", "✈️", "💊", "🎉", "📝", "💰", "🏃",
    ];

    /// <summary>메모/리마인더 색상 팔레트. HEX ↔ Brush 변환은 뷰(컨버터)에서 수행한다.</summary>
    public static IReadOnlyList<string> ColorPalette { get; } =
    [
        "#F59E0B", "#4D8EFF", "#34D399", "#EF4444", "#A78BFA", "#94A3B8",
    ];

    /// <summary>
    /// Built once when the type is first used: the no-time label, then two entries per hour from
    /// 00:00 to 23:30, so 49 entries in all.
    /// </summary>
    public static IReadOnlyList<string> TodoTimeOptions { get; } = BuildTodoTimeOptions();

    private readonly ICalendarItemRepository _calendarItemRepository;
    private readonly IKoreanCalendarService _koreanCalendarService;
    /// <summary>
    /// Optional; when it is null the icon slots are never loaded or saved and keep the defaults.
    /// </summary>
    private readonly IAppSettingRepository? _appSettingRepository;
    /// <summary>
    /// IDs saved (created or edited) in this session, so LoadAsync can add them back even when the
    /// date query does not return them; a delete removes the ID again.
    /// </summary>
    private readonly HashSet<string> _sessionCreatedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Set while one of the StartTime and SelectedTodoTime handlers writes the other, so the second
    /// handler returns at once instead of writing back.
    /// </summary>
    private bool _syncingTime;
    /// <summary>
    /// Does the same job for the SelectedItemType and IsImportantMemoChecked handlers.
    /// </summary>
    private bool _syncingImportant;

    /// <summary>
    /// Relaxed escaping changes only how the stored JSON text looks; deserializing it gives back
    /// the same icon strings.
    /// </summary>
    private static readonly JsonSerializerOptions IconJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public QuickEditorViewModel(
        DateOnly selectedDate,
        ICalendarItemRepository calendarItemRepository,
        IKoreanCalendarService koreanCalendarService,
        IAppSettingRepository? appSettingRepository = null)
    {
        SelectedDate = selectedDate;
        _calendarItemRepository = calendarItemRepository;
        _koreanCalendarService = koreanCalendarService;
        _appSettingRepository = appSettingRepository;

        // Creates one slot per default icon, so there are four slots, each holding its own index;
        // no other code here adds or removes slots.
        foreach (var (icon, index) in DefaultIcons.Select((icon, index) => (icon, index)))
        {
            IconSlots.Add(new QuickEditorIconSlotViewModel(index, icon));
        }

        // Both ends of the range start at midnight of the selected date, which is the same value
        // ResetForm restores.
        var dateTime = selectedDate.ToDateTime(TimeOnly.MinValue);
        ScheduleStartDate = dateTime;
        ScheduleEndDate = dateTime;

        var koreanDayName = KoreanDayNames[(int)selectedDate.DayOfWeek];
        DateHeaderText = $"{selectedDate.Year}년 {selectedDate.Month}월 {selectedDate.Day}일 ({koreanDayName})";

        var metadata = _koreanCalendarService.GetDayMetadata(selectedDate);
        // The holiday name is added only when the day is a public holiday and the name is not
        // blank; otherwise only the lunar label is shown.
        SubHeaderText = metadata.IsPublicHoliday && !string.IsNullOrWhiteSpace(metadata.HolidayName)
            ? $"{metadata.LunarDate.FullLabel}  ·  {metadata.HolidayName}"
            : metadata.LunarDate.FullLabel;
    }

    public DateOnly SelectedDate { get; }

    public string DateHeaderText { get; }

    public string SubHeaderText { get; }

    /// <summary>이 에디터 세션에서 추가/수정/삭제 사실이 1건이라도 발생했는지(변경 감지 onClose 트리거).</summary>
    public bool HasChanges { get; private set; }

    /// <summary>독립 항목(아이콘 핀/커스텀 아이콘) 편집 상태 — 전역 추가와 격리된 행별 상태이므로 폼 초기화에 영향받지 않는다.</summary>
    [ObservableProperty]
    public partial int EditingIconSlotIndex { get; set; } = -1;

    [ObservableProperty]
    public partial string CustomIconInput { get; set; } = string.Empty;

    public ObservableCollection<CalendarItemViewModel> Items { get; } = new();

    public ObservableCollection<QuickEditorIconSlotViewModel> IconSlots { get; } = new();

    /// <summary>
    /// Computed from the private _selectedIconIndex field, so it raises no change notification by
    /// itself; every method that changes the index or a slot icon calls OnPropertyChanged for it by
    /// hand.
    /// </summary>
    public string? SelectedIcon
        => _selectedIconIndex >= 0 && _selectedIconIndex < IconSlots.Count
            ? IconSlots[_selectedIconIndex].Icon
            : null;

    /// <summary>수정 모드 여부. 목록에서 항목을 골라 편집 중인 상태에서만 true.</summary>
    public bool IsEditMode => !string.IsNullOrWhiteSpace(EditingItemId);

    /// <summary>버튼 라벨: "항목 추가" / "수정 저장".</summary>
    public string SaveButtonText => IsEditMode ? "수정 저장" : "항목 추가";

    /// <summary>[EditingItemId]가 바뀌면 [IsEditMode]/[SaveButtonText]도 함께 갱신한다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditMode), nameof(SaveButtonText))]
    public partial string? EditingItemId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMemoSelected), nameof(IsScheduleSelected), nameof(IsTodoSelected), nameof(IsImportantMemoSelected), nameof(ShowDateRangePicker))]
    public partial CalendarItemType SelectedItemType { get; set; } = CalendarItemType.Memo;

    [ObservableProperty]
    public partial bool IsImportantMemoChecked { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Description { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string StartTime { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EndTime { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SelectedTodoTime { get; set; } = NoTimeLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleStartDateLabel))]
    public partial DateTime ScheduleStartDate { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEndDateLabel))]
    public partial DateTime ScheduleEndDate { get; set; }

    [ObservableProperty]
    public partial string SelectedColorHex { get; set; } = "#F59E0B";

    [ObservableProperty]
    public partial string? ValidationError { get; set; }

    [ObservableProperty]
    public partial string? FeedbackMessage { get; set; }

    /// <summary>
    /// -1 means no slot is selected; otherwise it is an index into IconSlots.
    /// </summary>
    private int _selectedIconIndex = -1;

    /// <summary>
    /// True for both memo kinds, so the checkbox handler and ResetForm treat Memo and ImportantMemo
    /// as one tab.
    /// </summary>
    public bool IsMemoSelected => SelectedItemType is CalendarItemType.Memo or CalendarItemType.ImportantMemo;
    public bool IsScheduleSelected => SelectedItemType is CalendarItemType.Schedule;
    public bool IsTodoSelected => SelectedItemType is CalendarItemType.Todo;
    public bool IsImportantMemoSelected => SelectedItemType is CalendarItemType.ImportantMemo;
    /// <summary>
    /// Only schedules and to-dos use the date range; SaveAsync stores memos on SelectedDate no
    /// matter what the pickers hold.
    /// </summary>
    public bool ShowDateRangePicker => IsScheduleSelected || IsTodoSelected;
    public string ScheduleStartDateLabel => ScheduleStartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string ScheduleEndDateLabel => ScheduleEndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Custom icons are loaded first, so the slots are final before the list appears; IsBusy is
    /// cleared in finally even when the repository throws.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;

            await LoadCustomIconsAsync();

            var isoDate = SelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var persistedItems = await _calendarItemRepository.GetByDateAsync(isoDate);
            var entities = persistedItems.ToList();

            // 이 세션에서 생성/수정한 항목이 날짜 조회 결과에 없으면 ID로 다시 불러와 목록에 포함한다.
            var existingIds = entities.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
            // For each session ID that the date query did not return, the entry is read back by
            // ID; an ID that no longer resolves is skipped without an error.
            foreach (var sessionId in _sessionCreatedIds)
            {
                if (existingIds.Contains(sessionId))
                {
                    continue;
                }

                var reloaded = await _calendarItemRepository.GetByIdAsync(sessionId, false);
                if (reloaded is not null)
                {
                    entities.Add(reloaded);
                }
            }

            // The list is rebuilt from scratch, so row view models do not survive a reload and the
            // SortOrder values come only from the entities.
            Items.Clear();
            foreach (var entity in entities)
            {
                Items.Add(new CalendarItemViewModel(entity));
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SelectItemType(CalendarItemType itemType)
    {
        FeedbackMessage = null;
        // Memo stands for the memo tab as a whole; with the checkbox ticked it becomes
        // ImportantMemo. Choosing Schedule first clears the checkbox through
        // OnSelectedItemTypeChanged, so going back to Memo afterwards gives a plain Memo.
        if (itemType == CalendarItemType.Memo)
        {
            // '메모' 유형은 '중요 메모' 체크박스에 의해서만 기록 메모와 중요 메모를 구분한다.
            SelectedItemType = IsImportantMemoChecked ? CalendarItemType.ImportantMemo : CalendarItemType.Memo;
        }
        else
        {
            SelectedItemType = itemType;
        }

        // Only new entries get the per-type default colour; these are the first four ColorPalette
        // entries in order. In edit mode the entry's own colour is kept.
        if (!IsEditMode)
        {
            SelectedColorHex = SelectedItemType switch
            {
                CalendarItemType.Memo => "#F59E0B",
                CalendarItemType.Schedule => "#4D8EFF",
                CalendarItemType.Todo => "#34D399",
                CalendarItemType.ImportantMemo => "#EF4444",
                _ => "#F59E0B",
            };
        }
    }

    [RelayCommand]
    private void SelectColor(string colorHex)
    {
        // A blank argument leaves the current colour unchanged.
        if (!string.IsNullOrWhiteSpace(colorHex))
        {
            SelectedColorHex = colorHex;
        }
    }

    [RelayCommand]
    public void ToggleIconSlot(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= IconSlots.Count)
        {
            return;
        }

        // 단일 선택(라디오): 이미 선택된 슬롯을 다시 누르면 선택을 해제(-1)한다.
        _selectedIconIndex = _selectedIconIndex == slotIndex ? -1 : slotIndex;
        // Works as a single choice: with slot 2 selected, pressing 2 sets the index to -1 and
        // clears every flag, and pressing 0 then selects only slot 0.
        for (var index = 0; index < IconSlots.Count; index++)
        {
            IconSlots[index].IsSelected = index == _selectedIconIndex;
        }

        OnPropertyChanged(nameof(SelectedIcon));
    }

    /// <summary>슬롯에 이모티콘 1개를 저장한다(선택 여부와 무관 — 저장 자체는 다른 슬롯·등록값에 영향 주지 않음).</summary>
    public async Task ReplaceIconSlotAsync(int slotIndex, string rawIcon)
    {
        if (slotIndex < 0 || slotIndex >= IconSlots.Count)
        {
            return;
        }

        // Only the first text element of the input is kept, so a longer string becomes a
        // single-icon slot.
        var normalized = NormalizeSingleEmoji(rawIcon);
        if (string.IsNullOrEmpty(normalized))
        {
            return; // 빈 입력은 무시(기존 슬롯 값 유지)
        }

        IconSlots[slotIndex].Icon = normalized;
        // A slot that is not selected does not affect SelectedIcon, so no notification is needed
        // for it.
        if (_selectedIconIndex == slotIndex)
        {
            OnPropertyChanged(nameof(SelectedIcon));
        }

        // Stores all four slots again, not only the one that changed.
        await SaveCustomIconsAsync();
    }

    /// <summary>아이콘 슬롯·미리보기를 기본 4개(⭐ 📌 💼 🎂)로 되돌리고 곧장 저장한다.</summary>
    public async Task ResetDefaultIconsAsync()
    {
        // Resets the slot icons but not the selection, so a selected slot stays selected and
        // SelectedIcon now returns its default icon.
        for (var index = 0; index < DefaultIcons.Count && index < IconSlots.Count; index++)
        {
            IconSlots[index].Icon = DefaultIcons[index];
        }

        OnPropertyChanged(nameof(SelectedIcon));
        await SaveCustomIconsAsync();
    }

    private async Task LoadCustomIconsAsync()
    {
        if (_appSettingRepository is null)
        {
            return;
        }

        try
        {
            // Any failure from here on, such as malformed JSON, is caught, and the slots keep
            // their current icons.
            var json = await _appSettingRepository.GetAsync(CustomIconsSettingKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                // 저장된 값이 없으면 기본 4개(⭐📌💼🎂)를 유지한다.
                return;
            }

            // Deserialization finishes before any slot is touched, so a parse error cannot leave
            // the slots half updated.
            var saved = JsonSerializer.Deserialize<string[]>(json);
            if (saved is null || saved.Length == 0)
            {
                return;
            }

            for (var index = 0; index < IconSlots.Count; index++)
            {
                // Each slot takes its saved entry if that entry is usable and its default
                // otherwise; for example, a saved array of one icon and one blank string sets slot
                // 0 from the array and slots 1 to 3 to their defaults. Entries past the fourth are
                // ignored.
                var candidate = index < saved.Length ? NormalizeSingleEmoji(saved[index]) : string.Empty;
                IconSlots[index].Icon = string.IsNullOrEmpty(candidate) ? DefaultIcons[index] : candidate;
            }

            OnPropertyChanged(nameof(SelectedIcon));
        }
        catch
        {
            // 설정 로딩 실패 시에도 기본 아이콘 상태를 유지한다.
        }
    }

    private async Task SaveCustomIconsAsync()
    {
        if (_appSettingRepository is null)
        {
            return;
        }

        try
        {
            // Stores the icons in slot order, matching the index-based read in
            // LoadCustomIconsAsync.
            var json = JsonSerializer.Serialize(IconSlots.Select(s => s.Icon).ToArray(), IconJsonOptions);
            await _appSettingRepository.SetAsync(CustomIconsSettingKey, json);
        }
        catch
        {
            // 저장 실패는 무시한다.
        }
    }

    /// <summary>입력값에서 첫 grapheme cluster만 반환한다(없으면 빈 문자열).</summary>
    internal static string NormalizeSingleEmoji(string? raw)
    {
        // Leading and trailing whitespace is removed first, so "  ⭐📌" gives "⭐".
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return string.Empty;
        }

        var enumerator = StringInfo.GetTextElementEnumerator(trimmed);
        if (!enumerator.MoveNext())
        {
            return string.Empty;
        }

        return enumerator.GetTextElement(); // 추가 조각(변형 선택자, ZWJ 결합 등)은 grapheme cluster로 묶이므로 이 클러스터 전체를 아이콘으로 저장한다.
    }

    partial void OnSelectedItemTypeChanged(CalendarItemType value)
    {
        if (_syncingImportant)
        {
            return;
        }

        _syncingImportant = true;
        try
        {
            IsImportantMemoChecked = value == CalendarItemType.ImportantMemo;
        }
        finally
        {
            _syncingImportant = false;
        }
    }

    partial void OnIsImportantMemoCheckedChanged(bool value)
    {
        if (_syncingImportant)
        {
            return;
        }

        _syncingImportant = true;
        try
        {
            // 메모 유형이 선택된 상태에서만 Memo/ImportantMemo를 전환한다.
            if (IsMemoSelected)
            {
                // This assignment runs OnSelectedItemTypeChanged, which returns early because the
                // flag is set; the properties listed in NotifyPropertyChangedFor still raise their
                // notifications.
                SelectedItemType = value ? CalendarItemType.ImportantMemo : CalendarItemType.Memo;
                // The colour follows the checkbox only while it still equals the previous memo
                // type's default, so a colour the user picked is kept.
                if (value && string.Equals(SelectedColorHex, "#F59E0B", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedColorHex = "#EF4444";
                }
                else if (!value && string.Equals(SelectedColorHex, "#EF4444", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedColorHex = "#F59E0B";
                }
            }
        }
        finally
        {
            _syncingImportant = false;
        }
    }

    partial void OnTitleChanged(string value)
    {
        // Messages are cleared only when the title is not blank, so the blank Title that ResetForm
        // sets leaves the save feedback visible.
        if (!string.IsNullOrWhiteSpace(value))
        {
            ValidationError = null;
            FeedbackMessage = null;
        }
    }

    partial void OnStartTimeChanged(string value)
    {
        if (_syncingTime)
        {
            return;
        }

        _syncingTime = true;
        try
        {
            // Example: StartTime "09:30" sets SelectedTodoTime "09:30", and a blank StartTime sets
            // the no-time label; the reverse handler then returns because of the flag.
            SelectedTodoTime = string.IsNullOrWhiteSpace(value) ? NoTimeLabel : value.Trim();
        }
        finally
        {
            _syncingTime = false;
        }
    }

    partial void OnSelectedTodoTimeChanged(string value)
    {
        if (_syncingTime)
        {
            return;
        }

        _syncingTime = true;
        try
        {
            var trimmed = value?.Trim() ?? string.Empty;
            // Both a blank value and the no-time label give an empty StartTime, which
            // NormalizeTime later reads as "no time".
            StartTime = string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, NoTimeLabel, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : trimmed;
        }
        finally
        {
            _syncingTime = false;
        }
    }

    partial void OnScheduleStartDateChanged(DateTime value)
    {
        // Only the date parts are compared. Moving the start from day 15 to day 17 while the end
        // is on day 15 pulls the end forward to day 17; an end that is already later stays as it
        // is.
        if (ScheduleEndDate.Date < value.Date)
        {
            ScheduleEndDate = value.Date;
        }
    }

    [RelayCommand]
    private void ClearTodoTime() { SelectedTodoTime = NoTimeLabel; }

    /// <summary>목록 행의 이름을 클릭해 기존 항목을 폼에 불러와 수정 모드로 들어간다.</summary>
    [RelayCommand]
    private void BeginEdit(CalendarItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        ValidationError = null;
        FeedbackMessage = null;
        EditingItemId = item.Id;
        // Setting the type also sets the checkbox through OnSelectedItemTypeChanged, and the later
        // ColorHex assignment replaces any colour the type change may have caused.
        SelectedItemType = item.ItemType;

        // 제목(+설명이 있으면 줄바꿈으로 이어 붙임). 단일 Title 칸으로 되돌리되 Description도 유실시키지 않는다.
        Title = string.IsNullOrWhiteSpace(item.Description)
            ? item.Title
            : $"{item.Title}\n{item.Description}";
        // The description is now part of Title, so the next save stores the combined text as the
        // title and an empty description.
        Description = string.Empty;

        // Only a to-do loads its time; setting StartTime also updates SelectedTodoTime, so the
        // time picker shows it.
        StartTime = item.ItemType == CalendarItemType.Todo ? (item.StartTime ?? string.Empty) : string.Empty;
        EndTime = string.Empty;
        SelectedColorHex = item.ColorHex;

        // EndDate가 있는 다일 항목이 단일 종료일로만 잘리지 않도록 범위를 함께 복원한다.
        if (DateOnly.TryParseExact(item.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startDate))
        {
            // The start is set before the end because changing the start can move the end; the end
            // is then overwritten with the entry's own value.
            ScheduleStartDate = startDate.ToDateTime(TimeOnly.MinValue);
        }
        else
        {
            ScheduleStartDate = SelectedDate.ToDateTime(TimeOnly.MinValue);
        }

        if (!string.IsNullOrWhiteSpace(item.EndDate)
            && DateOnly.TryParseExact(item.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate))
        {
            ScheduleEndDate = endDate.ToDateTime(TimeOnly.MinValue);
        }
        else
        {
            // With no end date, or one that cannot be parsed, the entry is treated as a single day
            // on its start date.
            ScheduleEndDate = ScheduleStartDate;
        }
    }

    [RelayCommand]
    private void CancelEdit() { ResetForm(); }

    /// <summary>항목 추가 → DB 저장, 수정 → DB UPDATE. 어느 쪽이든 저장 후 입력창을 초기화하고 목록을 다시 불러온다. [EditingItemId]로 둘 중 하나를 분기한다.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        ValidationError = null;
        FeedbackMessage = null;

        // Checks run in order (blank title, then to-do time, then date range) and stop at the
        // first error, which is placed in ValidationError.
        var trimmedTitle = Title.Trim();
        if (string.IsNullOrWhiteSpace(trimmedTitle))
        {
            ValidationError = "내용을 입력해 주세요.";
            return;
        }

        // 아이콘이 선택되어 있으면 제목 앞에 붙여 달력 셀에 표시되도록 한다.
        if (!string.IsNullOrWhiteSpace(SelectedIcon) && !trimmedTitle.StartsWith(SelectedIcon, StringComparison.Ordinal))
        {
            // Example: icon ⭐ and title "Meeting" give "⭐ Meeting". A title that already starts
            // with the icon, as after editing an entry saved with it, does not get it twice.
            trimmedTitle = $"{SelectedIcon} {trimmedTitle}";
        }

        // For the memo tab the checkbox decides between Memo and ImportantMemo, whatever
        // SelectedItemType holds at that moment.
        var effectiveItemType = IsMemoSelected
            ? (IsImportantMemoChecked ? CalendarItemType.ImportantMemo : CalendarItemType.Memo)
            : SelectedItemType;
        string? normalizedStart = null;
        string? normalizedEnd = null;
        if (effectiveItemType == CalendarItemType.Todo)
        {
            // 프리셋 시간(`TodoTimeOptions`)만 고를 수 있어 형식 불일치는 발생하지 않지만, [StartTime]이 외부에서 직접 설정될 수도 있어 검증을 유지한다.
            normalizedStart = NormalizeTime(StartTime, out var startValid);
            if (!startValid)
            {
                ValidationError = "시간은 HH:mm 형식(예: 09:30) 또는 '시간 없음'으로 선택해 주세요.";
                return;
            }
        }

        // A range whose start and end fall on the same day is stored with a null EndDate; only a
        // later end day is stored, for example day 10 to day 12 gives both dates.
        var supportsDateRange = effectiveItemType is CalendarItemType.Schedule or CalendarItemType.Todo;
        string startDateIso;
        string? endDateIso = null;
        if (supportsDateRange)
        {
            var start = DateOnly.FromDateTime(ScheduleStartDate);
            var end = DateOnly.FromDateTime(ScheduleEndDate);
            if (end < start)
            {
                ValidationError = "종료일은 시작일보다 빠를 수 없습니다.";
                return;
            }

            startDateIso = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            endDateIso = end > start ? end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        }
        else
        {
            startDateIso = SelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // Every entry without a normalized start time is stored as all-day, which covers all memos
        // and schedules because only to-dos get a time.
        var isAllDay = string.IsNullOrWhiteSpace(normalizedStart);

        // Captured now because ResetForm later clears EditingItemId and the feedback message still
        // has to tell an edit from an add.
        var wasEditMode = IsEditMode;
        try
        {
            IsBusy = true;
            DesktopSmartCalendar.Domain.Entities.CalendarItem entity;

            if (wasEditMode && EditingItemId is not null)
            {
                // 수정: 기존 행을 DB에서 UPDATE하고 _sessionCreatedIds에도 추가해 LoadAsync에서 사라지지 않게 한다.
                // 기존 항목을 조회해 CreatedAt/SortOrder/IsCompleted/AlertEnabled 등 폼에 노출하지 않는 필드를 유지한다.
                var existing = await _calendarItemRepository.GetByIdAsync(EditingItemId, false);
                // The entry may have been deleted since it was loaded into the form; the form
                // keeps its contents so the user still has the text.
                if (existing is null)
                {
                    ValidationError = "수정할 항목을 찾을 수 없습니다.";
                    return;
                }

                existing.Title = trimmedTitle;
                existing.Description = Description.Trim();
                existing.ItemType = effectiveItemType;
                existing.StartDate = startDateIso;
                existing.EndDate = endDateIso;
                existing.StartTime = normalizedStart;
                existing.EndTime = normalizedEnd;
                existing.IsAllDay = isAllDay;
                existing.ColorHex = SelectedColorHex;
                await _calendarItemRepository.UpdateAsync(existing);
                // Added so LoadAsync keeps showing the edited entry even if its new dates no
                // longer match the date query.
                _sessionCreatedIds.Add(existing.Id);
            }
            else
            {
                // Places the new entry after the loaded ones: with SortOrder values 0 and 3 the
                // next is 4, and an empty list gives 0.
                var nextSortOrder = Items.Count == 0 ? 0 : Items.Max(i => i.SortOrder) + 1;
                entity = new DesktopSmartCalendar.Domain.Entities.CalendarItem
                {
                    Title = trimmedTitle,
                    Description = Description.Trim(),
                    ItemType = effectiveItemType,
                    StartDate = startDateIso,
                    EndDate = endDateIso,
                    StartTime = normalizedStart,
                    EndTime = normalizedEnd,
                    IsAllDay = isAllDay,
                    ColorHex = SelectedColorHex,
                    SortOrder = nextSortOrder,
                };
                await _calendarItemRepository.CreateAsync(entity);
                _sessionCreatedIds.Add(entity.Id);
            }

            HasChanges = true;
            // Built before ResetForm and LoadAsync, from the values that were just saved.
            var savedRangeText = endDateIso is null ? startDateIso : $"{startDateIso} ~ {endDateIso}";
            ResetForm();
            await LoadAsync();

            // Set last, after the reset and reload, so it is what the user sees once saving ends.
            FeedbackMessage = wasEditMode ? $"✓ 수정되었습니다 ({savedRangeText})" : $"✓ 등록되었습니다 ({savedRangeText})";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ToggleTodoAsync(CalendarItemViewModel? item)
    {
        // Non-to-do rows are ignored.
        if (item is null || !item.IsTodo)
        {
            return;
        }

        var nextCompleted = !item.IsCompleted;
        // The row and HasChanges change only when the repository reports success, so a failed
        // write leaves the checkbox showing the stored state.
        if (await _calendarItemRepository.SetTodoCompletedAsync(item.Id, nextCompleted))
        {
            item.IsCompleted = nextCompleted;
            HasChanges = true;
        }
    }

    /// <summary>등록 항목 행 인라인 삭제 버튼. 소프트 삭제 후 이 세션의 목록에서 제거한다.</summary>
    [RelayCommand]
    public async Task DeleteItemAsync(CalendarItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        if (await _calendarItemRepository.SoftDeleteAsync(item.Id))
        {
            HasChanges = true;
            // Removing the ID stops LoadAsync from reading the deleted entry back by ID.
            _sessionCreatedIds.Remove(item.Id);
            Items.Remove(item);
            // If the entry open in the form is deleted, the form is cleared so a later save cannot
            // target the deleted ID.
            if (EditingItemId == item.Id)
            {
                ResetForm();
            }
        }
    }

    private void ResetForm()
    {
        ValidationError = null;
        EditingItemId = null;
        Title = string.Empty;
        Description = string.Empty;
        StartTime = string.Empty;
        EndTime = string.Empty;
        // Setting SelectedTodoTime to the label also empties StartTime through the sync handler.
        SelectedTodoTime = NoTimeLabel;
        _selectedIconIndex = -1;
        foreach (var slot in IconSlots)
        {
            slot.IsSelected = false;
        }

        OnPropertyChanged(nameof(SelectedIcon));

        // Only the memo tab goes back to a plain Memo with its default colour; a schedule or to-do
        // keeps its type and colour for the next entry.
        if (IsMemoSelected)
        {
            IsImportantMemoChecked = false;
            SelectedItemType = CalendarItemType.Memo;
            SelectedColorHex = "#F59E0B";
        }

        var dateTime = SelectedDate.ToDateTime(TimeOnly.MinValue);
        ScheduleStartDate = dateTime;
        ScheduleEndDate = dateTime;
    }

    private static string? NormalizeTime(string? raw, out bool isValid)
    {
        // Returns null with isValid true for blank input and for the no-time label, which
        // SaveAsync then treats as an all-day entry.
        if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw.Trim(), NoTimeLabel, StringComparison.OrdinalIgnoreCase))
        {
            isValid = true;
            return null;
        }

        // Accepts one- or two-digit hours and always gives two: "9:05" becomes "09:05", while
        // "25:00" and "9.30" fail and set isValid to false.
        if (TimeOnly.TryParseExact(raw.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            isValid = true;
            return parsed.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        isValid = false;
        return null;
    }

    private static IReadOnlyList<string> BuildTodoTimeOptions()
    {
        // The no-time label comes first, so it is the first entry in the time list.
        var options = new List<string> { NoTimeLabel };
        for (var hour = 0; hour < 24; hour++)
        {
            options.Add($"{hour:00}:00");
            options.Add($"{hour:00}:30");
        }

        return options;
    }
}
