/*
 * Actions bound to global hotkeys; the values start at 1, so zero matches no member.
 */
namespace DesktopSmartCalendar.Services;

public enum GlobalHotkeyAction
{
    NewStickyNote = 1,
    TodayQuickMemo = 2,
    TogglePrivacyBlur = 3
}
