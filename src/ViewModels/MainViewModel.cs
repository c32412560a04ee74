/*
 * Backs the calendar's main screen: it loads a month into a fixed grid of weeks and days, applies
 * and saves display preferences, and reacts to events from the privacy, sticky-note, desktop-host
 * and account services. LoadMonthAsync is the central path: it reads all items covering the
 * visible grid, spreads them across dates, asks the week span calculator for multi-day bars, and
 * rebuilds Days and Weeks together so both collections always hold the same day objects. Most
 * commands end by reloading the month or by calling UpdateStatusMessage. Preferences are stored as
 * strings under the setting keys below, and theme, accent, opacity and font scale are pushed to
 * the theme service whenever they change. InitializeAsync must run before the grid is used, and
 * Dispose detaches the service event handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DesktopSmartCalendar.Data;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Keys for the app settings store; numeric values under them are written as two-decimal
    /// invariant-culture strings, so "0.82" reads back the same under any locale.
    /// </summary>
    public const string OpacitySettingKey = "calendar.opacity";
    public const string DesktopPinnedSettingKey = "calendar.desktop_pinned";
    public const string FontScaleSettingKey = "calendar.font_scale";
    public const string ThemeSettingKey = "calendar.theme";
    public const string AccentColorSettingKey = "calendar.accent_color";

    public const double MinCalendarOpacity = 0.20;
    public const double MaxCalendarOpacity = 1.00;
    public const double DefaultCalendarOpacity = 0.82;
    public const double MinFontScale = 0.80;
    public const double MaxFontScale = 1.40;
    public const double DefaultFontScale = 1.0;
    public const double FontScaleStep = 0.10;

    public static IReadOnlyList<int> PickerMonths { get; } = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];

    private readonly IDatabaseMigrator _migrator;
    private readonly ICalendarItemRepository _calendarItemRepository;
    private readonly IStickyNoteRepository _stickyNoteRepository;
    private readonly IAppSettingRepository _appSettingRepository;
    private readonly IKoreanCalendarService _koreanCalendarService;
    private readonly IQuickEditorDialogService _quickEditorDialogService;
    private readonly IStickyNoteManager _stickyNoteManager;
    private readonly IPrivacyModeService _privacyModeService;
    private readonly IDesktopHostService _desktopHostService;
    private readonly IThemeService _themeService;
    private readonly IStartupShortcutService _startupShortcutService;
    private readonly ICalendarPrintService? _calendarPrintService;
    private readonly IGoogleAuthService? _googleAuthService;
    private readonly IGoogleCalendarSyncService? _googleCalendarSyncService;
    private readonly Func<DateOnly> _todayProvider;
    /// <summary>
    /// Guards _opacityDebounceCts, which the debounced save swaps out and Dispose cancels.
    /// </summary>
    private readonly object _opacitySaveLock = new();
    private CancellationTokenSource? _opacityDebounceCts;
    /// <summary>
    /// Set around assignments to CalendarOpacity that come from code rather than the user, so
    /// OnCalendarOpacityChanged skips its debounced write; callers that need a stored value write
    /// it themselves.
    /// </summary>
    private bool _suppressOpacitySave;
    private bool _disposed;

    public ObservableCollection<CalendarDayViewModel> Days { get; } = [];
    public ObservableCollection<CalendarWeekViewModel> Weeks { get; } = [];
    public IReadOnlyList<ThemeDefinition> AvailableThemes => _themeService.Themes;
    public IReadOnlyList<AccentColorPreset> AvailableAccentPresets => _themeService.AccentPresets;

    [ObservableProperty]
    private int _weekRowCount = 5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentMonthLabel))]
    private int _currentYear;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentMonthLabel))]
    private int _currentMonth;

    [ObservableProperty]
    private int _pickerYear;

    [ObservableProperty]
    private bool _isMonthPickerOpen;

    [ObservableProperty]
    private bool _isThemePickerOpen;

    [ObservableProperty]
    private CalendarDayViewModel? _selectedDay;

    [ObservableProperty]
    private int _monthItemCount;

    [ObservableProperty]
    private int _activeStickyNoteCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrivacyButtonText))]
    private bool _isPrivacyBlurEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CalendarOpacityLabel))]
    private double _calendarOpacity = DefaultCalendarOpacity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CalendarFontScaleLabel))]
    [NotifyPropertyChangedFor(nameof(CanDecreaseFontScale))]
    [NotifyPropertyChangedFor(nameof(CanIncreaseFontScale))]
    private double _calendarFontScale = DefaultFontScale;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedThemeName))]
    private AppThemeId _selectedThemeId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedThemeName))]
    private string _selectedThemeKey = "DarkGlass";

    [ObservableProperty]
    private string _selectedAccentHex = "#4D8EFF";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoStartButtonText))]
    private bool _isAutoStartEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDesktopPinned))]
    [NotifyPropertyChangedFor(nameof(DesktopPinButtonText))]
    [NotifyPropertyChangedFor(nameof(DesktopModeBadge))]
    private DesktopAttachMode _desktopAttachMode;

    [ObservableProperty]
    private string _statusMessage = "로딩 중...";

    [ObservableProperty]
    private string _databaseSummary = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GoogleButtonText))]
    [NotifyPropertyChangedFor(nameof(GoogleButtonTooltip))]
    private bool _isGoogleSignedIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GoogleButtonTooltip))]
    private string _googleAccountEmail = string.Empty;

    public event EventHandler? OpenGoogleAccountRequested;
    
    public MainViewModel(
        IDatabaseMigrator migrator,
        ICalendarItemRepository calendarItemRepository,
        IStickyNoteRepository stickyNoteRepository,
        IAppSettingRepository appSettingRepository,
        IKoreanCalendarService koreanCalendarService,
        IQuickEditorDialogService quickEditorDialogService,
        IStickyNoteManager stickyNoteManager,
        IPrivacyModeService privacyModeService,
        IDesktopHostService desktopHostService,
        Func<DateOnly>? todayProvider = null,
        IThemeService? themeService = null,
        IStartupShortcutService? startupShortcutService = null,
        ICalendarPrintService? calendarPrintService = null,
        IGoogleAuthService? googleAuthService = null,
        IGoogleCalendarSyncService? googleCalendarSyncService = null)
    {
        _migrator = migrator;
        _calendarItemRepository = calendarItemRepository;
        _stickyNoteRepository = stickyNoteRepository;
        _appSettingRepository = appSettingRepository;
        _koreanCalendarService = koreanCalendarService;
        _quickEditorDialogService = quickEditorDialogService;
        _stickyNoteManager = stickyNoteManager;
        _privacyModeService = privacyModeService;
        _desktopHostService = desktopHostService;
        _themeService = themeService ?? new ThemeService();
        _startupShortcutService = startupShortcutService ?? new StartupShortcutService();
        _calendarPrintService = calendarPrintService;
        _googleAuthService = googleAuthService;
        _googleCalendarSyncService = googleCalendarSyncService;
        // Defaults to the system date; a supplied provider lets "today" be fixed, and every today
        // check below goes through it.
        _todayProvider = todayProvider ?? (() => DateOnly.FromDateTime(DateTime.Today));

        // Backing fields are assigned directly, so no change notifications or
        // OnCalendarOpacityChanged run while the object is still being built.
        var today = _todayProvider();
        _currentYear = today.Year;
        _currentMonth = today.Month;
        _pickerYear = today.Year;
        _isPrivacyBlurEnabled = _privacyModeService.IsPrivacyBlurEnabled;
        _desktopAttachMode = _desktopHostService.CurrentMode;

        _privacyModeService.PrivacyModeChanged += OnPrivacyModeChanged;
        _stickyNoteManager.ActiveNoteCountChanged += OnActiveNoteCountChanged;
        _desktopHostService.ModeChanged += OnDesktopModeChanged;

        // The account service is optional; without it the account state stays signed out and no
        // handler is attached.
        if (_googleAuthService is not null)
        {
            _googleAuthService.AuthStateChanged += OnGoogleAuthStateChanged;
            UpdateGoogleAuthState(_googleAuthService.CurrentAccount);
        }
    }

    public string CurrentMonthLabel => $"{CurrentYear}년 {CurrentMonth}월";

    public string PrivacyButtonText => IsPrivacyBlurEnabled ? "🔒 블러 ON" : "👁 프라이버시";

    public string CalendarOpacityLabel => $"{Math.Round(CalendarOpacity * 100)}%";

    public string CalendarFontScaleLabel => $"{Math.Round(CalendarFontScale * 100)}%";

    /// <summary>
    /// The 0.001 margin absorbs floating-point drift, so a scale of 0.8 counts as the minimum and
    /// disables the decrease button.
    /// </summary>
    public bool CanDecreaseFontScale => CalendarFontScale > MinFontScale + 0.001;

    public bool CanIncreaseFontScale => CalendarFontScale < MaxFontScale - 0.001;

    public string SelectedThemeName => _themeService.GetDefinitionByKey(SelectedThemeKey).DisplayName;

    public string AutoStartButtonText => IsAutoStartEnabled ? "자동실행 ON" : "자동실행";

    public bool IsDesktopPinned => DesktopAttachMode is DesktopAttachMode.WorkerWAttached or DesktopAttachMode.BottomMostFallback;

    public string DesktopModeBadge => _desktopHostService.ModeDisplayLabel;

    public string DesktopPinButtonText => IsDesktopPinned ? "📌 고정 해제" : "📌 바탕화면 고정";

    public string GoogleButtonText => IsGoogleSignedIn ? "☁ 동기화" : "☁ Google";

    public string GoogleButtonTooltip => IsGoogleSignedIn
        ? $"Google 캘린더 연결됨 ({GoogleAccountEmail}) · 클릭하여 동기화 및 계정 관리"
        : "Google 계정 로그인 및 캘린더 동기화 설정";

    public async Task InitializeAsync()
    {
        await _migrator.GetDiagnosticsAsync().ConfigureAwait(true);
        // Example: an assembly version of 2.3.1 gives "Smart Calendar V2.3.1"; see
        // FormatAppVersionLabel.
        DatabaseSummary = FormatAppVersionLabel();

        _themeService.ReloadCustomSkins();

        // The theme is resolved first because it supplies the default accent and opacity used when
        // those settings are absent.
        var themeKeyValue = await _appSettingRepository.GetAsync(ThemeSettingKey).ConfigureAwait(true);
        var themeDef = _themeService.GetDefinitionByKey(themeKeyValue);
        // The stored key is replaced by the resolved definition's key, so SelectedThemeKey always
        // names a theme the service knows.
        SelectedThemeKey = themeDef.Key;
        SelectedThemeId = themeDef.Id;

        var accentHexValue = await _appSettingRepository.GetAsync(AccentColorSettingKey).ConfigureAwait(true);
        SelectedAccentHex = !string.IsNullOrWhiteSpace(accentHexValue)
            ? accentHexValue
            : themeDef.DefaultAccentHex;

        var savedOpacity = await _appSettingRepository.GetAsync(OpacitySettingKey).ConfigureAwait(true);
        if (double.TryParse(savedOpacity, NumberStyles.Float, CultureInfo.InvariantCulture, out var opacityValue))
        {
            // The flag stops the value just read from being written straight back through the
            // debounced save.
            _suppressOpacitySave = true;
            CalendarOpacity = Math.Clamp(opacityValue, MinCalendarOpacity, MaxCalendarOpacity);
            _suppressOpacitySave = false;
        }
        else
        {
            _suppressOpacitySave = true;
            CalendarOpacity = themeDef.DefaultOpacity;
            _suppressOpacitySave = false;
        }

        // Applied only once accent and opacity are both known, so the theme is drawn with the
        // final values in a single call.
        _themeService.ApplyThemeByKey(SelectedThemeKey, SelectedAccentHex, CalendarOpacity);

        var savedFontScale = await _appSettingRepository.GetAsync(FontScaleSettingKey).ConfigureAwait(true);
        if (double.TryParse(savedFontScale, NumberStyles.Float, CultureInfo.InvariantCulture, out var fontScaleValue))
        {
            CalendarFontScale = NormalizeFontScale(fontScaleValue);
        }
        else
        {
            CalendarFontScale = DefaultFontScale;
        }

        _themeService.ApplyFontScale(CalendarFontScale);
        IsAutoStartEnabled = _startupShortcutService.IsAutoStartEnabled();
        await LoadMonthAsync(CurrentYear, CurrentMonth).ConfigureAwait(true);
    }

    public async Task ApplySavedDesktopPinPreferenceAsync()
    {
        var savedPin = await _appSettingRepository.GetAsync(DesktopPinnedSettingKey).ConfigureAwait(true);
        // A missing setting counts as pinned, so a first run starts attached to the desktop; any
        // other stored value except "true" (case-insensitive) leaves it as a normal window.
        var shouldPin = savedPin is null || savedPin.Equals("true", StringComparison.OrdinalIgnoreCase);

        if (shouldPin)
        {
            DesktopAttachMode = _desktopHostService.AttachToDesktop();
        }
        else
        {
            _desktopHostService.DetachToNormalWindow();
            DesktopAttachMode = _desktopHostService.CurrentMode;
        }

        // DesktopModeBadge reads the service's label directly; raising it here refreshes the badge
        // even when the attach mode value did not change and so raised no notification itself.
        OnPropertyChanged(nameof(DesktopModeBadge));
        UpdateStatusMessage();
    }

    [RelayCommand]
    public async Task ToggleDesktopPinAsync()
    {
        if (IsDesktopPinned)
        {
            _desktopHostService.DetachToNormalWindow();
            await _appSettingRepository.SetAsync(DesktopPinnedSettingKey, "false").ConfigureAwait(true);
        }
        else
        {
            _desktopHostService.AttachToDesktop();
            await _appSettingRepository.SetAsync(DesktopPinnedSettingKey, "true").ConfigureAwait(true);
        }

        // The mode is read back from the service rather than assumed, so the flags reflect what
        // the host actually managed to do.
        DesktopAttachMode = _desktopHostService.CurrentMode;
        OnPropertyChanged(nameof(DesktopModeBadge));
        UpdateStatusMessage();
    }

    public void EnsureBottomZOrder()
    {
        _desktopHostService.EnsureBottomZOrder();
    }

    public async Task SetCalendarOpacityAsync(double opacity)
    {
        // Out-of-range input is clamped first, e.g. 1.5 becomes 1.00 and 0.05 becomes 0.20.
        var clampedOpacity = Math.Clamp(opacity, MinCalendarOpacity, MaxCalendarOpacity);
        // The debounced save is suppressed because this method writes the value itself right
        // after.
        _suppressOpacitySave = true;
        CalendarOpacity = clampedOpacity;
        _suppressOpacitySave = false;
        _themeService.UpdateOpacity(clampedOpacity);
        await _appSettingRepository.SetAsync(
            OpacitySettingKey,
            clampedOpacity.ToString("F2", CultureInfo.InvariantCulture)).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task DecreaseFontScaleAsync()
    {
        await SetFontScaleAsync(CalendarFontScale - FontScaleStep).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task IncreaseFontScaleAsync()
    {
        await SetFontScaleAsync(CalendarFontScale + FontScaleStep).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task ResetFontScaleAsync()
    {
        await SetFontScaleAsync(DefaultFontScale).ConfigureAwait(true);
    }

    public async Task SetFontScaleAsync(double scale)
    {
        // Steps and resets all go through normalization, so repeated increases stop at 1.40
        // instead of drifting past it.
        var normalizedScale = NormalizeFontScale(scale);
        CalendarFontScale = normalizedScale;
        _themeService.ApplyFontScale(normalizedScale);

        await _appSettingRepository.SetAsync(
            FontScaleSettingKey,
            normalizedScale.ToString("F2", CultureInfo.InvariantCulture)).ConfigureAwait(true);

        UpdateStatusMessage();
    }

    [RelayCommand]
    public void ToggleAutoStart()
    {
        try
        {
            var desiredState = !IsAutoStartEnabled;
            // The stored state comes from the service's return value, so the button shows what was
            // really applied; if the call throws, IsAutoStartEnabled keeps its old value.
            IsAutoStartEnabled = _startupShortcutService.SetAutoStartEnabled(desiredState);
            UpdateStatusMessage();
        }
        catch (Exception ex)
        {
            StatusMessage = $"자동 실행 설정 실패: {ex.Message}";
        }
    }

    [RelayCommand]
    public void ToggleThemePicker()
    {
        IsThemePickerOpen = !IsThemePickerOpen;
    }

    [RelayCommand]
    public async Task SelectThemeAsync(AppThemeId themeId)
    {
        // The enum member's name is used as the theme key.
        await SelectThemeByKeyAsync(themeId.ToString()).ConfigureAwait(true);
    }

    public async Task SelectThemeByKeyAsync(string themeKey)
    {
        var def = _themeService.GetDefinitionByKey(themeKey);
        SelectedThemeKey = def.Key;
        SelectedThemeId = def.Id;
        // Picking a theme discards the current accent and opacity in favour of the theme's
        // defaults, and all three values are persisted below.
        SelectedAccentHex = def.DefaultAccentHex;

        // Suppressed because the opacity is written directly after the other two settings.
        _suppressOpacitySave = true;
        CalendarOpacity = def.DefaultOpacity;
        _suppressOpacitySave = false;

        _themeService.ApplyThemeByKey(SelectedThemeKey, SelectedAccentHex, CalendarOpacity);

        await _appSettingRepository.SetAsync(ThemeSettingKey, SelectedThemeKey).ConfigureAwait(true);
        await _appSettingRepository.SetAsync(AccentColorSettingKey, SelectedAccentHex).ConfigureAwait(true);
        await _appSettingRepository.SetAsync(
            OpacitySettingKey,
            CalendarOpacity.ToString("F2", CultureInfo.InvariantCulture)).ConfigureAwait(true);

        UpdateStatusMessage();
    }

    [RelayCommand]
    public async Task SelectAccentColorAsync(string accentHex)
    {
        // Blank input is ignored; any other string is passed to the theme service and stored as
        // given.
        if (string.IsNullOrWhiteSpace(accentHex))
        {
            return;
        }

        SelectedAccentHex = accentHex;
        _themeService.ApplyThemeByKey(SelectedThemeKey, SelectedAccentHex, CalendarOpacity);
        await _appSettingRepository.SetAsync(AccentColorSettingKey, SelectedAccentHex).ConfigureAwait(true);
        UpdateStatusMessage();
    }

    [RelayCommand]
    public void OpenGoogleAccount()
    {
        OpenGoogleAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task SyncGoogleCalendarSilentAsync()
    {
        // Returns quietly when there is no account service, no signed-in account, no sync service,
        // or a sync is already running, so callers can fire this without checks.
        if (_googleAuthService is null || !_googleAuthService.IsSignedIn || _googleCalendarSyncService is null || _googleCalendarSyncService.IsSyncing)
        {
            return;
        }

        try
        {
            // Only the month currently on screen is synced, identified by its first day.
            var month = new DateOnly(CurrentYear, CurrentMonth, 1);
            var syncResult = await _googleCalendarSyncService.SyncAsync(month).ConfigureAwait(true);
            // The grid is reloaded only when the sync reports local changes; if a load is already
            // running the reload is dropped by LoadMonthAsync's busy guard.
            if (syncResult.HasLocalDataChanges)
            {
                await LoadMonthAsync(CurrentYear, CurrentMonth).ConfigureAwait(true);
            }
        }
        catch { }
    }

    public void UpdateGoogleAuthState(GoogleAccountInfo? account)
    {
        IsGoogleSignedIn = account is not null;
        GoogleAccountEmail = account?.Email ?? string.Empty;
    }

    private void OnGoogleAuthStateChanged(object? sender, GoogleAccountInfo? account)
    {
        UpdateGoogleAuthState(account);
    }



    [RelayCommand]
    public void PrintCurrentMonth()
    {
        if (_calendarPrintService is null)
        {
            StatusMessage = "인쇄 서비스를 사용할 수 없습니다.";
            return;
        }

        try
        {
            _calendarPrintService.PrintMonth(BuildPrintModel());
            UpdateStatusMessage();
        }
        catch (Exception ex)
        {
            StatusMessage = $"인쇄 오류: {ex.Message}";
        }
    }

    public CalendarPrintModel BuildPrintModel()
    {
        // The spread copies the list of week objects but not the weeks themselves, so later
        // reloads do not alter the model's list.
        return new CalendarPrintModel(CurrentYear, CurrentMonth, [.. Weeks]);
    }

    [RelayCommand]
    public void ToggleMonthPicker()
    {
        if (!IsMonthPickerOpen)
        {
            // The picker year is reset to the displayed year only when opening, so browsing years
            // while the picker is open is kept until it closes.
            PickerYear = CurrentYear;
        }

        IsMonthPickerOpen = !IsMonthPickerOpen;
    }

    [RelayCommand]
    private void PickerPreviousYear()
    {
        // Year browsing is limited to 1900 through 2100.
        if (PickerYear > 1900)
        {
            PickerYear--;
        }
    }

    [RelayCommand]
    private void PickerNextYear()
    {
        if (PickerYear < 2100)
        {
            PickerYear++;
        }
    }

    [RelayCommand]
    public async Task SelectPickerMonthAsync(int month)
    {
        // The picker closes even for an invalid month; only 1 to 12 triggers a load.
        IsMonthPickerOpen = false;

        if (month is >= 1 and <= 12)
        {
            await LoadMonthAsync(PickerYear, month).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    public async Task PreviousMonthAsync()
    {
        // AddMonths handles the year change, so January steps back to December of the previous
        // year.
        var previous = new DateOnly(CurrentYear, CurrentMonth, 1).AddMonths(-1);
        await LoadMonthAsync(previous.Year, previous.Month).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task NextMonthAsync()
    {
        var next = new DateOnly(CurrentYear, CurrentMonth, 1).AddMonths(1);
        await LoadMonthAsync(next.Year, next.Month).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task GoToTodayAsync()
    {
        var today = _todayProvider();
        await LoadMonthAsync(today.Year, today.Month).ConfigureAwait(true);
        // Selection happens after the load so it targets a day object in the rebuilt grid; if no
        // day is flagged as today, the selection is cleared.
        SelectDay(Days.FirstOrDefault(d => d.IsToday));
    }

    [RelayCommand]
    public async Task RefreshMonthAsync()
    {
        await LoadMonthAsync(CurrentYear, CurrentMonth).ConfigureAwait(true);
    }

    [RelayCommand]
    public void SelectDay(CalendarDayViewModel? day)
    {
        // The previous day's flag is cleared first so at most one day in the grid has IsSelected
        // set.
        if (SelectedDay is not null)
        {
            SelectedDay.IsSelected = false;
        }

        SelectedDay = day;

        if (SelectedDay is not null)
        {
            SelectedDay.IsSelected = true;
        }
    }

    [RelayCommand]
    public async Task OpenQuickEditorAsync(CalendarDayViewModel? day)
    {
        // Falls back from the given day to the selected day and then to today's cell; with none of
        // these, nothing opens.
        var target = day ?? SelectedDay ?? Days.FirstOrDefault(d => d.IsToday);
        if (target is null)
        {
            return;
        }

        await OpenQuickEditorForDateAsync(target.Date).ConfigureAwait(true);
    }

    public async Task OpenQuickEditorForDateAsync(DateOnly date)
    {
        // The date is selected only when it lies in the current grid; the editor opens either way.
        var dayToSelect = Days.FirstOrDefault(d => d.Date == date);
        if (dayToSelect is not null)
        {
            SelectDay(dayToSelect);
        }

        var saved = await _quickEditorDialogService.ShowQuickEditorAsync(date).ConfigureAwait(true);
        if (saved)
        {
            // A reload builds new day objects, so the date is selected again afterwards; the sync
            // then runs without being awaited.
            await LoadMonthAsync(CurrentYear, CurrentMonth).ConfigureAwait(true);
            SelectDay(Days.FirstOrDefault(d => d.Date == date));
            _ = SyncGoogleCalendarSilentAsync();
        }
    }

    [RelayCommand]
    public async Task OpenTodayQuickMemoAsync()
    {
        var today = _todayProvider();
        // Today's month is loaded first so today's cell exists in Days and can be selected by
        // OpenQuickEditorForDateAsync.
        if (CurrentYear != today.Year || CurrentMonth != today.Month)
        {
            await LoadMonthAsync(today.Year, today.Month).ConfigureAwait(true);
        }

        await OpenQuickEditorForDateAsync(today).ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task CreateStickyNoteAsync()
    {
        await _stickyNoteManager.CreateNewNoteAsync().ConfigureAwait(true);
        // The count is read back from the repository after creation rather than incremented
        // locally.
        ActiveStickyNoteCount = await _stickyNoteRepository.CountActiveAsync().ConfigureAwait(true);
        UpdateStatusMessage();
    }

    [RelayCommand]
    public void TogglePrivacyBlur()
    {
        // No state is changed here; the service raises PrivacyModeChanged, which updates the flag
        // and the status text.
        _privacyModeService.TogglePrivacyBlur();
    }

    [RelayCommand]
    public async Task ToggleTodoItemAsync(CalendarItemViewModel? item)
    {
        // Null items and items that are not to-dos are ignored.
        if (item is null || !item.IsTodo)
        {
            return;
        }

        var nextState = !item.IsCompleted;
        var result = await _calendarItemRepository.SetTodoCompletedAsync(item.Id, nextState).ConfigureAwait(true);
        // If the repository reports no update, the screen keeps the old state.
        if (!result)
        {
            return;
        }

        // LoadMonthAsync creates a separate item object for each day a to-do covers, so every copy
        // with the same Id is updated to keep all cells consistent.
        foreach (var day in Days)
        {
            foreach (var dayItem in day.AllItems.Where(i => i.Id == item.Id))
            {
                dayItem.IsCompleted = nextState;
            }
        }

        item.IsCompleted = nextState;
        StatusMessage = nextState
            ? $"완료 처리됨: {TextSummaryHelper.SummarizeSingleLine(item.Title, 32)}"
            : $"완료 해제됨: {TextSummaryHelper.SummarizeSingleLine(item.Title, 32)}";
    }

    public async Task LoadMonthAsync(int year, int month)
    {
        // A call made while a load is running is dropped, not queued, so the grid keeps showing
        // the first request's month.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;

            CurrentYear = year;
            CurrentMonth = month;

            var today = _todayProvider();

            var firstDayOfMonth = new DateOnly(year, month, 1);
            var daysInMonth = DateTime.DaysInMonth(year, month);

            // The grid starts on Sunday, since DayOfWeek counts Sunday as 0. Example: a 31-day
            // month starting on Wednesday needs 3 + 31 = 34 slots, so 5 rows; one starting on
            // Friday needs 5 + 31 = 36, so 6 rows. A 28-day month starting on Sunday still gets 5
            // rows.
            var firstDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
            var requiredSlots = firstDayOfWeek + daysInMonth;
            var rowCount = requiredSlots <= 35 ? 5 : 6;
            WeekRowCount = rowCount;

            // The grid covers the whole range shown, including leading and trailing days of
            // neighbouring months, e.g. 35 days from the Sunday on or before the 1st when there
            // are 5 rows.
            var gridStart = firstDayOfMonth.AddDays(-firstDayOfWeek);
            var gridEnd = gridStart.AddDays((rowCount * 7) - 1);

            var startIso = gridStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var endIso = gridEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // One query fetches items for the full grid range, and the same list feeds both the
            // per-date map and each week's span layout.
            var monthItems = await _calendarItemRepository
                .GetByDateRangeAsync(startIso, endIso)
                .ConfigureAwait(true);

            var itemsByDate = BuildItemsByDateMap(monthItems, gridStart, gridEnd);
            // Captured before the collections are cleared so the same date can be selected again
            // in the rebuilt grid.
            var previousSelectedDate = SelectedDay?.Date;

            Days.Clear();
            Weeks.Clear();

            for (var row = 0; row < rowCount; row++)
            {
                var weekStart = gridStart.AddDays(row * 7);
                var weekVm = new CalendarWeekViewModel(weekStart);

                var spanLayout = WeekSpanLayoutCalculator.ComputeWeekSpans(weekStart, monthItems, WeekSpanLayoutCalculator.DefaultMaxVisibleLanes);
                weekVm.SetSpanBars(spanLayout.VisibleSegments.Select(seg => new WeekSpanBarViewModel(seg)), spanLayout.VisibleLaneCount);

                // Ids of every item the calculator laid out as a segment in this week, visible or
                // not.
                var multiDayScheduleIdsInWeek = spanLayout.AllSegments
                    .Select(s => s.Item.Id)
                    .ToHashSet(StringComparer.Ordinal);

                for (var col = 0; col < 7; col++)
                {
                    var targetDate = weekStart.AddDays(col);
                    var metadata = _koreanCalendarService.GetDayMetadata(targetDate);
                    var isCurrentMonth = targetDate.Year == year && targetDate.Month == month;
                    var isToday = targetDate == today;

                    var dayVm = new CalendarDayViewModel(metadata, isCurrentMonth, isToday);

                    if (itemsByDate.TryGetValue(targetDate, out var dayItems))
                    {
                        var allItemVms = dayItems.Select(entity => new CalendarItemViewModel(entity)).ToList();
                        // nonSpanItemVms leaves out items that this week lays out as segments,
                        // while allItemVms keeps every item for the day.
                        var nonSpanItemVms = allItemVms
                            .Where(vm => !multiDayScheduleIdsInWeek.Contains(vm.Id))
                            .ToList();
                        dayVm.SetItems(allItemVms, nonSpanItemVms, spanLayout.OverflowCountByColumn[col], spanLayout.VisibleLaneCount);
                    }
                    else if (spanLayout.OverflowCountByColumn[col] > 0)
                    {
                        dayVm.SetItems([], [], spanLayout.OverflowCountByColumn[col], spanLayout.VisibleLaneCount);
                    }

                    weekVm.Days.Add(dayVm);
                    Days.Add(dayVm);
                }

                Weeks.Add(weekVm);
            }

            // When the previous date is not in the new grid, as after changing month,
            // FirstOrDefault returns null and the selection is cleared; the next load then falls
            // back to today or the month's first day.
            if (previousSelectedDate.HasValue)
            {
                SelectDay(Days.FirstOrDefault(d => d.Date == previousSelectedDate.Value));
            }
            else
            {
                SelectDay(Days.FirstOrDefault(d => d.IsToday) ?? Days.FirstOrDefault(d => d.IsCurrentMonth));
            }

            MonthItemCount = monthItems.Count;
            // The sticky note count is refreshed on every load so the status line matches the
            // repository.
            ActiveStickyNoteCount = await _stickyNoteRepository.CountActiveAsync().ConfigureAwait(true);
            UpdateStatusMessage();
        }
        finally
        {
            // Reset in finally so an exception during a load does not block all later loads.
            IsBusy = false;
        }
    }

    private static string FormatAppVersionLabel()
    {
        var version = typeof(MainViewModel).Assembly.GetName().Version;
        // The build part is shown only when above zero: 1.2.3 gives "V1.2.3" and 1.2.0 gives
        // "V1.2". Without version information a fixed label is used.
        return version is null
            ? "Smart Calendar V1.0.1"
            : version.Build > 0
                ? $"Smart Calendar V{version.Major}.{version.Minor}.{version.Build}"
                : $"Smart Calendar V{version.Major}.{version.Minor}";
    }

    /// <summary>
    /// Clamps, snaps to the 0.10 step, then rounds to two decimals. Example: 1.17 stays 1.17 after
    /// clamping, 11.7 rounds to 12, 12 × 0.10 gives 1.2000000000000002, and the final rounding
    /// yields 1.2. An input of 0.5 clamps to 0.8.
    /// </summary>
    private static double NormalizeFontScale(double value)
    {
        var clamped = Math.Clamp(value, MinFontScale, MaxFontScale);
        var snapped = Math.Round(clamped / FontScaleStep) * FontScaleStep;
        return Math.Clamp(Math.Round(snapped, 2), MinFontScale, MaxFontScale);
    }

    /// <summary>
    /// Debounces writes: each call cancels the pending one, so a burst of changes stores only the
    /// last value once it has been stable for 300 ms.
    /// </summary>
    private void ScheduleOpacitySave(double opacity)
    {
        CancellationToken token;
        lock (_opacitySaveLock)
        {
            // Cancelling before disposing ends the earlier task's delay; that task then exits
            // through the OperationCanceledException handler.
            _opacityDebounceCts?.Cancel();
            _opacityDebounceCts?.Dispose();
            _opacityDebounceCts = new CancellationTokenSource();
            token = _opacityDebounceCts.Token;
        }

        // Runs off the UI thread and captures only the value and token, so the write does not
        // touch view-model state.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, token).ConfigureAwait(false);
                if (!token.IsCancellationRequested)
                {
                    await _appSettingRepository.SetAsync(
                        OpacitySettingKey,
                        opacity.ToString("F2", CultureInfo.InvariantCulture),
                        token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Called by the generated setter after each change. An out-of-range value is replaced by its
    /// clamped value, which re-enters this method with that value; the return keeps the theme
    /// update and save from running twice.
    /// </summary>
    partial void OnCalendarOpacityChanged(double value)
    {
        var clamped = Math.Clamp(value, MinCalendarOpacity, MaxCalendarOpacity);
        if (Math.Abs(clamped - value) > 0.0001)
        {
            CalendarOpacity = clamped;
            return;
        }

        // The theme service is updated on every change, including suppressed ones; only the save
        // depends on the flag.
        _themeService.UpdateOpacity(clamped);

        if (!_suppressOpacitySave)
        {
            ScheduleOpacitySave(clamped);
        }
    }

    private void UpdateStatusMessage()
    {
        // While privacy blur is on, the blur message replaces the month label and the counts.
        StatusMessage = IsPrivacyBlurEnabled
            ? "🔒 프라이버시 블러 모드 활성화됨 (Ctrl+Alt+B로 해제)"
            : $"{CurrentMonthLabel} · 일정/할일 {MonthItemCount}건 · 포스트잇 {ActiveStickyNoteCount}건";
    }

    /// <summary>
    /// Service events may arrive on another thread, so the handlers below marshal their property
    /// updates through RunOnUiThread.
    /// </summary>
    private void OnPrivacyModeChanged(object? sender, bool isBlurred)
    {
        RunOnUiThread(() =>
        {
            IsPrivacyBlurEnabled = isBlurred;
            UpdateStatusMessage();
        });
    }

    private void OnActiveNoteCountChanged(object? sender, int count)
    {
        RunOnUiThread(() =>
        {
            ActiveStickyNoteCount = count;
            UpdateStatusMessage();
        });
    }

    private void OnDesktopModeChanged(object? sender, DesktopAttachMode mode)
    {
        RunOnUiThread(() =>
        {
            DesktopAttachMode = mode;
            OnPropertyChanged(nameof(DesktopModeBadge));
            UpdateStatusMessage();
        });
    }

    private static void RunOnUiThread(Action action)
    {
        // Invoke is synchronous, so the handler returns only after the update has run. With no
        // application dispatcher, or when already on the UI thread, the action runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(action);
            return;
        }

        action();
    }

    /// <summary>
    /// Maps each date in the grid to the items covering it. Items whose start date does not parse
    /// are skipped. A missing, unparseable or earlier end date makes the item a single day. Ranges
    /// are clipped to the grid: an item running from day 5 to day 9 of a grid that ends on day 7 is
    /// listed under days 5, 6 and 7 only.
    /// </summary>
    private static Dictionary<DateOnly, List<CalendarItem>> BuildItemsByDateMap(
        IReadOnlyList<CalendarItem> items,
        DateOnly gridStart,
        DateOnly gridEnd)
    {
        var map = new Dictionary<DateOnly, List<CalendarItem>>();

        foreach (var item in items)
        {
            if (!DateOnly.TryParseExact(item.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                continue;

            var effectiveEnd = start;
            if (!string.IsNullOrWhiteSpace(item.EndDate)
                && DateOnly.TryParseExact(item.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
                && end >= start)
            {
                effectiveEnd = end;
            }

            // Clipping keeps the loop bounded by the grid, however long the item's range is.
            var rangeStart = start < gridStart ? gridStart : start;
            var rangeEnd = effectiveEnd > gridEnd ? gridEnd : effectiveEnd;

            for (var date = rangeStart; date <= rangeEnd; date = date.AddDays(1))
            {
                if (!map.TryGetValue(date, out var list))
                {
                    list = [];
                    map[date] = list;
                }

                // An item appears in the list of every date it covers, which is why the same Id
                // can show up in several cells.
                list.Add(item);
            }
        }

        return map;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Detaching the handlers keeps the longer-lived services from holding this instance and
        // calling into it after disposal.
        _privacyModeService.PrivacyModeChanged -= OnPrivacyModeChanged;
        _stickyNoteManager.ActiveNoteCountChanged -= OnActiveNoteCountChanged;
        _desktopHostService.ModeChanged -= OnDesktopModeChanged;

        if (_googleAuthService is not null)
        {
            _googleAuthService.AuthStateChanged -= OnGoogleAuthStateChanged;
        }

        // Taken under the same lock as ScheduleOpacitySave, so a save scheduled at the same moment
        // cannot leave a live token source behind.
        lock (_opacitySaveLock)
        {
            _opacityDebounceCts?.Cancel();
            _opacityDebounceCts?.Dispose();
            _opacityDebounceCts = null;
        }
    }
}
