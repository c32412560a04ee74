using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// The full set of color values that define one application theme.
///
/// <para>
/// All hex values are authored as <c>#RRGGBB</c> (or <c>#AARRGGBB</c> where a
/// translucent value is needed); alpha and opacities are composed separately.
/// </para>
/// </summary>
public sealed record ThemeDefinition(
    AppThemeId Id,
    string Key,
    string DisplayName,
    string Subtitle,          // one-line character tag shown under the name in the picker
    double DefaultOpacity,

    // ── Accent ──────────────────────────────────────────────────────────────
    string DefaultAccentHex,  // the theme's own signature accent

    // ── Glass surfaces ──────────────────────────────────────────────────────
    // Base hue for the two glass families; only the alpha is opacity-driven.
    string WindowGlassBaseHex,      // behind the title bar + day cells ("shell")
    string GridBodyBaseHex,         // day-number cells
    double GridBodyOpacityFactor,
    string GridHeaderBaseHex,       // calendar title bar + today badge
    double GridHeaderOpacityFactor,

    string ModalBgHex,              // glass base for modal / settings / form windows
    string PopoverBgHex,            // glass base for popovers / flyouts

    // ── Solid UI surfaces ───────────────────────────────────────────────────
    string SurfaceElevatedHex,      // segmented track / card wells
    string SurfaceHighHex,          // input fill, list rows
    string SurfaceHighestHex,       // ComboBox popup items, active borders
    string InputBgHex,              // edit-data number inputs
    string SegmentedBgHex,          // month-stepper segmented control
    string PillBgHex,               // change-account emphasis pill (translucent accent tint)

    // ── Interaction ─────────────────────────────────────────────────────────
    string CellHoverHex,            // day-cell hover + restore badge tint
    string SelectedCellBgHex,       // selected day-cell wash
    string TodoDoneBgHex,           // completed todo card

    // ── Hairlines (white-alpha for dark themes, black-alpha for light) ──────
    string HairlineSubtleHex,
    string HairlineDefaultHex,
    string HairlineModalHex,
    string GridLineHex,             // day-cell merged outline

    // ── Ink ─────────────────────────────────────────────────────────────────
    string TextPrimaryHex,
    string TextSecondaryHex,
    string TextMutedHex,
    string SundayHex,
    string SaturdayHex,

    // ── Feature accents ─────────────────────────────────────────────────────
    string ImportantRingHex,        // Sunday Anniversary / Saturday Special
    string ImportantRingFillHex,
    string PrivacyScrimHex,
    string PrivacyCardBgHex,
    string SliderTrackHex,
    string SliderThumbRingHex,
    string ErrorTextHex,

    bool IsLightTheme,

    // ── Sticky notes ─────────────────────────────────────────────────────────
    string StickyBodyHex = "#F6E05E",
    string StickyHeaderHex = "#F1D442",
    string StickyTextHex = "#1F2430",
    string StickyBorderHex = "#401F2430",

    // ── Custom themes ────────────────────────────────────────────────────────
    // True for user-created themes. Built-ins leave this false.
    bool IsCustom = false,

    // Optional sky/top photo.
    string? TopImageFileName = null,

    // Optional meadow/bottom photo.
    string? BottomImageFileName = null,

    // Opacity for top and bottom photos (0.0–1.0).
    double HeaderFooterImageOpacity = 0.35,

    // Optional full-app background photo.
    string? BackgroundImageFileName = null,

    // Opacity for the full-app background photo.
    double BackgroundImageOpacity = 0.90);
