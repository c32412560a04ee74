using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Imaging;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public static class ColorEmojiRenderer
{
    public static bool TryExtractLeadingEmoji(string text, [NotNullWhen(true)] out string? emoji, out string? remainingText) => throw new NotImplementedException();
    public static BitmapSource? RenderEmoji(string emoji, int size) => throw new NotImplementedException();
}
