/*
 * Declares a single immutable positional record for note colour choices.
 */
namespace DesktopSmartCalendar.ViewModels;

/// <summary>
/// Equality compares all three strings ordinally, so hex letter case matters.
/// </summary>
public sealed record StickyColorPreset(string BodyHex, string HeaderHex, string Name);
