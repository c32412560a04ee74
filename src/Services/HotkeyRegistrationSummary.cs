/*
 * Reports which of the three app hotkeys registered successfully.
 */
using System.Net.Http;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using DesktopSmartCalendar.Domain.Models;

namespace DesktopSmartCalendar.Services;

public sealed record HotkeyRegistrationSummary(
    bool NewStickyNoteRegistered,
    bool TodayQuickMemoRegistered,
    bool TogglePrivacyBlurRegistered)
{
    /// <summary>
    /// Counts true flags, giving 0 to 3; only the blur hotkey registered gives 1.
    /// </summary>
    public int RegisteredCount => (NewStickyNoteRegistered ? 1 : 0) + (TodayQuickMemoRegistered ? 1 : 0) + (TogglePrivacyBlurRegistered ? 1 : 0);
}
