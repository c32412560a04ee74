/*
 * Wraps the tray icon and its menu. Each menu choice is raised as an event for the app to handle,
 * and the Update methods keep the menu in step with the app's state.
 */
using System;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

public interface ISystemTrayService : IDisposable
{
    event EventHandler? ShowCalendarRequested;
    event EventHandler? NewStickyNoteRequested;
    event EventHandler? TodayQuickMemoRequested;
    event EventHandler? TogglePrivacyBlurRequested;
    event EventHandler? ToggleDesktopPinRequested;
    event EventHandler? ToggleAutoStartRequested;
    event EventHandler? BringNotesToFrontRequested;
    event EventHandler<AppThemeId>? ThemeSelected;
    /// <summary>
    /// ThemeSelected carries a built-in AppThemeId, while ThemeKeySelected carries a theme key
    /// string that matches IThemeService.ApplyThemeByKey.
    /// </summary>
    event EventHandler<string>? ThemeKeySelected;
    event EventHandler<string>? AccentColorSelected;
    event EventHandler? OpenAiSkinGeneratorRequested;
    event EventHandler? OpenGoogleAccountRequested;
    event EventHandler? SyncGoogleCalendarRequested;
    event EventHandler? ExitRequested;

    void Initialize();
    void UpdatePrivacyBlurState(bool isEnabled);
    void UpdateDesktopPinState(DesktopAttachMode mode);
    void UpdateAutoStartState(bool isEnabled);
    void UpdateThemeState(string themeKey, string accentHex);
    /// <summary>
    /// Takes the same active key and accent as UpdateThemeState, so the rebuilt menu can mark the
    /// current choice.
    /// </summary>
    void RefreshThemeMenu(string activeThemeKey, string activeAccentHex);
    void UpdateGoogleAccountState(GoogleAccountInfo? account);
    /// <summary>
    /// Shows a tray notification with the given title and message.
    /// </summary>
    void ShowNotification(string title, string message);
}
