/*
 * Holds the built-in and custom themes, the accent presets, and the active theme, accent, opacity
 * and font scale. It raises ThemeChanged with the new definition when a theme is applied.
 */
using System;
using System.Collections.Generic;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

public interface IThemeService
{
    IReadOnlyList<ThemeDefinition> Themes { get; }
    IReadOnlyList<ThemeDefinition> CustomThemes { get; }
    IReadOnlyList<ThemeDefinition> AllThemes { get; }
    IReadOnlyList<AccentColorPreset> AccentPresets { get; }
    AppThemeId CurrentThemeId { get; }
    string CurrentThemeKey { get; }
    ThemeDefinition CurrentTheme { get; }
    string CurrentAccentHex { get; }
    double CurrentOpacity { get; }
    double CurrentFontScale { get; }

    event EventHandler<ThemeDefinition>? ThemeChanged;

    ThemeDefinition GetDefinition(AppThemeId themeId);
    /// <summary>
    /// A null or unknown key gives the DarkGlass definition, so the result is never null.
    /// </summary>
    ThemeDefinition GetDefinitionByKey(string? themeKey);
    /// <summary>
    /// Reads the custom skins again, so CustomThemes reflects skin files added or edited since they
    /// were last loaded.
    /// </summary>
    void ReloadCustomSkins();
    void ApplyTheme(AppThemeId themeId, string accentHex, double opacity);
    void ApplyThemeByKey(string themeKey, string accentHex, double opacity);
    void UpdateOpacity(double opacity);
    void ApplyFontScale(double scale);
}
