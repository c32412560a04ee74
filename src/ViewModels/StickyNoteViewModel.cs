/*
 * Holds the editable state of one desktop sticky note and writes it back through the repository as
 * a full snapshot. The constructor loads the state once from a StickyNote entity. Text, geometry
 * and opacity changes go through ScheduleSave, which restarts a 350 ms timer on a background task
 * so that a burst of edits ends in a single write. Pin, roll-up and color commands call
 * FlushSaveAsync at once and cancel any pending timer. Display colors are derived properties that
 * switch between the note's own preset pairing and a theme palette pushed in by ApplyThemePalette.
 * After DeleteAsync or Dispose every save path returns early, and Dispose must be called to detach
 * from the privacy-mode event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class StickyNoteViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fields are assigned directly rather than through the generated properties, so no change
    /// hooks or saves run while loading. Stored values are normalized on the way in: an entity
    /// Opacity of 0.1 becomes 0.3, a Width of 150 becomes 210, and a DpiScale of 0 becomes 1.0.
    /// </summary>
    public StickyNoteViewModel(StickyNote entity, IStickyNoteRepository repository, IPrivacyModeService privacyModeService)
    {
        _repository = repository;
        _privacyModeService = privacyModeService;
        Id = entity.Id;

        _isSuppressingSave = true;
        _title = entity.Title;
        _content = entity.Content;
        _colorHex = string.IsNullOrWhiteSpace(entity.ColorHex) ? "#FFF59D" : entity.ColorHex;
        _opacity = Math.Clamp(entity.Opacity, 0.3, 1.0);
        _posX = entity.PosX;
        _posY = entity.PosY;
        _expandedWidth = Math.Max(210, entity.Width);
        _expandedHeight = Math.Max(160, entity.Height);
        _isPinned = entity.IsPinned;
        _isRolledUp = entity.IsRolledUp;
        _monitorDeviceName = entity.MonitorDeviceName;
        _dpiScale = entity.DpiScale > 0 ? entity.DpiScale : 1.0;
        _zIndex = entity.ZIndex;
        _isPrivacyBlurred = _privacyModeService.IsPrivacyBlurEnabled;
        _isSuppressingSave = false;

        // The service keeps a reference to this handler until Dispose removes it.
        _privacyModeService.PrivacyModeChanged += OnPrivacyModeChanged;
    }

    /// <summary>Raised after the sticky has been removed so the UI can close its window.</summary>
    public event EventHandler? DeleteRequested;

    /// <summary>Fires after roll-up toggles so the hosting window can resize to the collapsed header height.</summary>
    public event EventHandler? RollUpChanged;

    public string Id { get; }

    /// <summary>Height when rolled up — keeps the title strip visible.</summary>
    public const double RolledUpHeight = 36;

    /// <summary>Header tone paired with the current body color in <see cref="ColorPresets"/>.</summary>
    public string HeaderColorHex =>
        ColorPresets.FirstOrDefault(p => p.BodyHex.Equals(ColorHex, StringComparison.OrdinalIgnoreCase))
            ?.HeaderHex ?? "#F1D442";

    /// <summary>Body fill shown in XAML (theme palette or the note's own color).</summary>
    public string DisplayBodyColorHex => UseThemePalette ? ThemeBodyColorHex : ColorHex;

    /// <summary>Header strip color shown in XAML.</summary>
    public string DisplayHeaderColorHex => UseThemePalette ? ThemeHeaderColorHex : HeaderColorHex;

    public string DisplayTextColorHex => UseThemePalette ? ThemeTextColorHex : "#1F2430";

    /// <summary>Ink for the header text — luminance-based contrast against the theme header.</summary>
    public string DisplayHeaderTextColorHex =>
        !UseThemePalette ? "#0F172A" : ComputeContrastInkHex(ThemeHeaderColorHex);

    public string DisplayBorderColorHex => UseThemePalette ? ThemeBorderColorHex : "#401F2430";

    public string OpacityPercentLabel => $"{Math.Round(Opacity * 100)}%";

    /// <summary>
    /// Guards every replacement of _debounceCts, because ScheduleSave runs on the caller's thread
    /// while the debounced task that calls FlushSaveAsync, and CancelPendingDebounce inside it,
    /// runs on the thread pool.
    /// </summary>
    private readonly object _saveLock = new();

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _content = string.Empty;

    /// <summary>
    /// A change here raises notifications for every derived color, including HeaderColorHex, which
    /// looks up ColorHex in ColorPresets ignoring case; a value not in the list gets the fallback
    /// header tone. Setting it does not schedule a save by itself, so SelectColorAsync flushes
    /// after setting it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayBodyColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayHeaderColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayTextColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayHeaderTextColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayBorderColorHex))]
    private string _colorHex = "#FFF59D";

    /// <summary>
    /// Not part of the saved snapshot, so a reloaded note starts with it false until
    /// ApplyThemePalette runs again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayBodyColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayHeaderColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayTextColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayHeaderTextColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayBorderColorHex))]
    private bool _useThemePalette;

    /// <summary>
    /// OnOpacityChanged pulls out-of-range values back into 0.3 to 1.0; the default 0.96 shows as
    /// "96%" in OpacityPercentLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpacityPercentLabel))]
    private double _opacity = 0.96;


    /// <summary>
    /// Position, size, monitor, DPI and z-order have no change hooks, so they reach storage only
    /// through UpdateGeometry's scheduled save or another flush.
    /// </summary>
    [ObservableProperty]
    private double _posX;

    [ObservableProperty]
    private double _posY;

    [ObservableProperty]
    private double _expandedWidth = 320;

    [ObservableProperty]
    private double _expandedHeight = 260;

    [ObservableProperty]
    private bool _isPinned;

    /// <summary>
    /// While rolled up the window shows RolledUpHeight, but ExpandedHeight keeps the last expanded
    /// height so unrolling can restore it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RollUpGlyph))]
    private bool _isRolledUp;

    [ObservableProperty]
    private string _monitorDeviceName = string.Empty;

    [ObservableProperty]
    private double _dpiScale = 1;

    [ObservableProperty]
    private int _zIndex;

    /// <summary>
    /// The settings panel, privacy blur and theme colors below are view state only; FlushSaveAsync
    /// never writes them.
    /// </summary>
    [ObservableProperty]
    private bool _isSettingsOpen;

    [ObservableProperty]
    private bool _isPrivacyBlurred;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayBodyColorHex))]
    private string _themeBodyColorHex = "#F6E05E";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayHeaderColorHex))]
    [NotifyPropertyChangedFor(nameof(DisplayHeaderTextColorHex))]
    private string _themeHeaderColorHex = "#F1D442";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTextColorHex))]
    private string _themeTextColorHex = "#1F2430";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayBorderColorHex))]
    private string _themeBorderColorHex = "#401F2430";

    public string RollUpGlyph => IsRolledUp ? "▾" : "▴";

    /// <summary>Pastel body paired with a header tone for each sticky color.</summary>
    public static IReadOnlyList<StickyColorPreset> ColorPresets { get; } =
    [
        new("#F6E05E", "#F1D442", "노랑"),
        new("#C8E6C9", "#9EE2A8", "민트"),
        new("#BBDEFB", "#93C5FD", "하늘"),
        new("#FFE0B2", "#FDBA74", "피치"),
        new("#E1BEE7", "#D8B4FE", "라벤더"),
        new("#F8BBD0", "#F9A8D4", "로즈"),
    ];

    /// <summary>
    /// Sets the four theme colors first and enables the palette last; each setter raises its own
    /// display notifications, so bindings may see theme colors before the switch takes effect.
    /// </summary>
    public void ApplyThemePalette(ThemeDefinition theme) {
        ThemeBodyColorHex = theme.StickyBodyHex;
        ThemeHeaderColorHex = theme.StickyHeaderHex;
        ThemeTextColorHex = theme.StickyTextHex;
        ThemeBorderColorHex = theme.StickyBorderHex;
        UseThemePalette = true;
    }

    /// <summary>Picks readable ink against the header fill.</summary>
    private static string ComputeContrastInkHex(string bgHex) {
        try {
            // ConvertFromString throws on text it cannot parse, and the catch turns that into dark
            // ink; the alpha channel plays no part in the luminance.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex);
            double luminance =
                0.299 * color.R +
                0.587 * color.G +
                0.114 * color.B;
            double normalized = luminance / 255.0;
            // Example with the default header #F1D442: 0.299×241 + 0.587×212 + 0.114×66 ≈ 204,
            // normalized ≈ 0.80, which is at least 0.56, so dark ink is returned.
            return normalized >= 0.56 ? "#0F172A" : "#FFFFFF";
        }
        catch {
            return "#0F172A";
        }
    }

    [RelayCommand]
    private async Task TogglePinAsync()
    {
        // Pin changes save immediately instead of waiting for the debounce.
        IsPinned = !IsPinned;
        await FlushSaveAsync();
    }

    [RelayCommand]
    private async Task ToggleRollUpAsync()
    {
        // Rolling up closes the settings panel, and the event fires before the save so the host
        // window resizes without waiting for the repository.
        IsRolledUp = !IsRolledUp;
        if (IsRolledUp)
        {
            IsSettingsOpen = false;
        }
        RollUpChanged?.Invoke(this, EventArgs.Empty);
        await FlushSaveAsync();
    }

    [RelayCommand]
    private void ToggleSettings()
    {
        // A rolled-up note is unrolled first so the panel can show; this command saves nothing, so
        // the roll-up change waits for the next save.
        if (IsRolledUp)
        {
            IsRolledUp = false;
            RollUpChanged?.Invoke(this, EventArgs.Empty);
        }
        IsSettingsOpen = !IsSettingsOpen;
    }

    [RelayCommand]
    private async Task SelectColorAsync(string bodyHex)
    {
        // A blank argument leaves both color and palette untouched.
        if (string.IsNullOrWhiteSpace(bodyHex))
        {
            return;
        }

        // Leaving theme mode makes the chosen color the one displayed.
        UseThemePalette = false;
        ColorHex = bodyHex;
        await FlushSaveAsync();
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        if (_isDeleted)
        {
            return;
        }

        // The flag is set before the await, so a second call made during the soft delete returns
        // early, and every later FlushSaveAsync or ScheduleSave returns at once.
        _isDeleted = true;
        CancelPendingDebounce();
        // ConfigureAwait(true) resumes on the caller's context, so DeleteRequested is raised
        // there, which is the UI thread when the command runs from the view.
        await _repository.SoftDeleteAsync(Id).ConfigureAwait(true);
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Called after drag/resize — schedules a debounced save.</summary>
    public void UpdateGeometry(double posX, double posY, double width, double height, string monitorDeviceName, double dpiScale)
    {
        _isSuppressingSave = true;
        // Values are rounded to one decimal and held to the constructor's minimums; a width of
        // 180.46 becomes 210, and 350.26 becomes 350.3.
        PosX = Math.Round(posX, 1);
        PosY = Math.Round(posY, 1);
        ExpandedWidth = Math.Round(Math.Max(210, width), 1);

        // The height is skipped while rolled up so the collapsed window height never replaces the
        // expanded one.
        if (!IsRolledUp)
        {
            ExpandedHeight = Math.Round(Math.Max(160, height), 1);
        }

        MonitorDeviceName = monitorDeviceName;
        DpiScale = dpiScale > 0 ? dpiScale : 1.0;
        _isSuppressingSave = false;
        // One debounced save covers all the geometry fields set above.
        ScheduleSave();
    }

    public async Task FlushSaveAsync()
    {
        if (_isDeleted || _disposed)
        {
            return;
        }

        // The pending debounced save is dropped because this snapshot already carries its changes.
        CancelPendingDebounce();

        // Copies the current values at call time and clamps Opacity again; theme, settings and
        // blur state are left out.
        var snapshot = new StickyNote
        {
            Id = Id,
            Title = Title ?? string.Empty,
            Content = Content ?? string.Empty,
            ColorHex = ColorHex,
            Opacity = Math.Clamp(Opacity, 0.3, 1.0),
            PosX = PosX,
            PosY = PosY,
            Width = ExpandedWidth,
            Height = ExpandedHeight,
            IsPinned = IsPinned,
            IsRolledUp = IsRolledUp,
            MonitorDeviceName = MonitorDeviceName,
            DpiScale = DpiScale,
            ZIndex = ZIndex,
        };

        // ConfigureAwait(false) means code after an awaited FlushSaveAsync may continue on a
        // thread-pool thread.
        await _repository.UpdateAsync(snapshot).ConfigureAwait(false);
    }

    /// <summary>
    /// Each call cancels and disposes the previous token source, so only the last change within 350
    /// ms is saved. Typing one key every 100 ms writes once, 350 ms after the last key.
    /// </summary>
    private void ScheduleSave()
    {
        if (_isSuppressingSave || _isDeleted || _disposed)
        {
            return;
        }

        CancellationToken token;
        lock (_saveLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            // The token is taken inside the lock, so the task below keeps its own token even if
            // the source is replaced later.
            token = _debounceCts.Token;
        }

        _ = Task.Run(async () => {
            try {
                await Task.Delay(350, token).ConfigureAwait(false);
                // A cancel that lands right after the delay completes is still caught here, and
                // the flush is skipped.
                if (!token.IsCancellationRequested) {
                    await FlushSaveAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) {
                /* normal */
            }
        });
    }

    /// <summary>
    /// Setting the source to null lets the next ScheduleSave start fresh and makes repeated calls
    /// harmless.
    /// </summary>
    private void CancelPendingDebounce() {
        lock (_saveLock) {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }

    private void OnPrivacyModeChanged(object? sender, bool isBlurred)
    {
        // Application.Current is null when no WPF application is running; the value is then set
        // directly on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke runs synchronously on the UI thread; the cast selects the Func overload
            // because the assignment lambda yields a bool.
            dispatcher.Invoke((Func<bool>)(() => IsPrivacyBlurred = isBlurred));
            return;
        }
        IsPrivacyBlurred = isBlurred;
    }

    /// <summary>
    /// Repeated calls are ignored. Debounced changes still waiting are cancelled rather than
    /// written, so a caller who wants them kept must await FlushSaveAsync first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _privacyModeService.PrivacyModeChanged -= OnPrivacyModeChanged;
        CancelPendingDebounce();
    }

    private bool _isDeleted;
    private bool _disposed;
    private CancellationTokenSource? _debounceCts;
    private readonly IStickyNoteRepository _repository;
    private readonly IPrivacyModeService _privacyModeService;
    private bool _isSuppressingSave;
    /// <summary>
    /// Each title or content edit restarts the 350 ms timer.
    /// </summary>
    partial void OnTitleChanged(string value) => ScheduleSave();
    partial void OnContentChanged(string value) => ScheduleSave();

    /// <summary>
    /// Assigning the clamped value re-enters this hook with an in-range value, which then schedules
    /// the save. The early return keeps it to one save per change: setting 1.2 stores 1.0 and
    /// schedules once, and the 0.0001 tolerance ignores floating-point noise.
    /// </summary>
    partial void OnOpacityChanged(double value)
    {
        double clamped = Math.Clamp(value, 0.3, 1.0);
        if (Math.Abs(clamped - value) > 0.0001)
        {
            Opacity = clamped;
            return;
        }
        ScheduleSave();
    }
}
