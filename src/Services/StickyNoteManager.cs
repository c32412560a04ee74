/*
 * Opens and tracks the sticky note windows. RestoreAllNotesAsync reopens every active note at a
 * safe placement, CreateNewNoteAsync stores and opens a new one on the primary work area, and
 * FlushAndCloseAllAsync saves and closes them all at exit. The open notes are kept as view models
 * keyed by note id, so their bounds for snapping and the active count need no window; the windows
 * themselves are found through Application.Current.Windows only on the paths that show, raise or
 * close them. A note opens in the current theme's sticky palette unless its colour was picked from
 * the presets, and every open note takes the new palette when the theme changes.
 * All members are used on the UI thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.ViewModels;
using DesktopSmartCalendar.Views;

namespace DesktopSmartCalendar.Services;

public sealed class StickyNoteManager : IStickyNoteManager
{
    /// <summary>Distance between the origins of notes created one after another.</summary>
    private const double CascadeStepDip = 28;

    private readonly IStickyNoteRepository _repository;
    private readonly IPrivacyModeService _privacyModeService;
    private readonly IMonitorPlacementService _monitorPlacementService;
    private readonly IThemeService _themeService;
    private readonly Dictionary<string, StickyNoteViewModel> _openNotes = new();

    public StickyNoteManager(
        IStickyNoteRepository repository,
        IPrivacyModeService privacyModeService,
        IMonitorPlacementService monitorPlacementService,
        IThemeService themeService)
    {
        _repository = repository;
        _privacyModeService = privacyModeService;
        _monitorPlacementService = monitorPlacementService;
        _themeService = themeService;
        _themeService.ThemeChanged += OnThemeChanged;
    }

    public int ActiveNoteCount => _openNotes.Count;

    public event EventHandler<int>? ActiveNoteCountChanged;

    /// <summary>
    /// Each stored placement goes through ResolveSafePlacement with its saved monitor and DPI, so
    /// a note saved on a monitor that is gone reopens on a visible one.
    /// </summary>
    public async Task RestoreAllNotesAsync()
    {
        var notes = await _repository.GetAllActiveAsync().ConfigureAwait(true);
        foreach (var note in notes)
        {
            var placement = _monitorPlacementService.ResolveSafePlacement(
                note.PosX,
                note.PosY,
                note.Width,
                note.Height,
                note.MonitorDeviceName,
                note.DpiScale);
            note.PosX = placement.Left;
            note.PosY = placement.Top;
            note.Width = placement.Width;
            note.Height = placement.Height;
            note.MonitorDeviceName = placement.MonitorDeviceName;
            note.DpiScale = placement.DpiScale;
            OpenWindow(note);
        }
    }

    /// <summary>
    /// The new note starts near the primary work area's top-left corner, one cascade step further
    /// for each note already open, and wraps after ten steps.
    /// </summary>
    public async Task<StickyNote> CreateNewNoteAsync(string? initialTitle = null, string? initialContent = null)
    {
        var monitors = _monitorPlacementService.GetMonitors();
        var primary = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors[0];
        var note = new StickyNote
        {
            Title = initialTitle ?? string.Empty,
            Content = initialContent ?? string.Empty,
        };

        var cascade = CascadeStepDip * (_openNotes.Count % 10);
        var placement = _monitorPlacementService.ResolveSafePlacement(
            primary.LeftDip + 80 + cascade,
            primary.TopDip + 80 + cascade,
            note.Width,
            note.Height,
            primary.DeviceName,
            primary.DpiScale);
        note.PosX = placement.Left;
        note.PosY = placement.Top;
        note.MonitorDeviceName = placement.MonitorDeviceName;
        note.DpiScale = placement.DpiScale;

        // ConfigureAwait(true) keeps the window creation below on the UI thread.
        await _repository.CreateAsync(note).ConfigureAwait(true);
        OpenWindow(note);
        return note;
    }

    /// <summary>
    /// Taken from the view models, which hold each note's last captured position; a rolled-up note
    /// counts only its header strip.
    /// </summary>
    public IReadOnlyList<SnapRect> GetOtherNoteBounds(string excludeNoteId)
    {
        return _openNotes.Values
            .Where(n => n.Id != excludeNoteId)
            .Select(n => new SnapRect(
                n.PosX,
                n.PosY,
                n.ExpandedWidth,
                n.IsRolledUp ? StickyNoteViewModel.RolledUpHeight : n.ExpandedHeight))
            .ToList();
    }

    /// <summary>
    /// Activating each window raises it above other apps without touching Topmost, which stays
    /// bound to the note's pin.
    /// </summary>
    public void BringAllToFront()
    {
        foreach (var window in Application.Current.Windows.OfType<StickyNoteWindow>())
        {
            window.Activate();
        }
    }

    /// <summary>
    /// Every note is saved before any window closes; closing then disposes each view model.
    /// </summary>
    public async Task FlushAndCloseAllAsync()
    {
        foreach (var viewModel in _openNotes.Values.ToList())
        {
            await viewModel.FlushSaveAsync().ConfigureAwait(true);
        }

        foreach (var window in Application.Current.Windows.OfType<StickyNoteWindow>().ToList())
        {
            window.Close();
        }
    }

    private void OpenWindow(StickyNote note)
    {
        var viewModel = new StickyNoteViewModel(note, _repository, _privacyModeService);
        // A note whose colour was picked from the presets opens in that colour; others follow the theme.
        if (!StickyNoteViewModel.ColorPresets.Any(p => p.BodyHex.Equals(viewModel.ColorHex, StringComparison.OrdinalIgnoreCase)))
        {
            viewModel.ApplyThemePalette(_themeService.CurrentTheme);
        }

        var window = new StickyNoteWindow(viewModel, _monitorPlacementService, GetOtherNoteBounds);
        // A delete closes the window too, so this one handler covers deletes and closes.
        window.Closed += (_, _) =>
        {
            _openNotes.Remove(viewModel.Id);
            ActiveNoteCountChanged?.Invoke(this, _openNotes.Count);
        };

        _openNotes[viewModel.Id] = viewModel;
        window.Show();
        ActiveNoteCountChanged?.Invoke(this, _openNotes.Count);
    }

    private void OnThemeChanged(object? sender, ThemeDefinition theme)
    {
        foreach (var viewModel in _openNotes.Values)
        {
            viewModel.ApplyThemePalette(theme);
        }
    }
}
