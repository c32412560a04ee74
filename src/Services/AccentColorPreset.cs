/*
 * Named accent colour preset that pairs a display name with a hex string.
 */
namespace DesktopSmartCalendar.Services;

public sealed record AccentColorPreset(string Name, string Hex);
