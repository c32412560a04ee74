/*
 * Built-in theme identifiers; custom skins are chosen by string key instead.
 */
namespace DesktopSmartCalendar.Domain.Enums;

public enum AppThemeId
{
    DarkGlass,
    LightPaper,
    PastelMint,
    HighContrast
}
