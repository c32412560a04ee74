/*
 * Splits a leading emoji off a title, and draws an emoji in colour into a square bitmap. WPF draws
 * font glyphs in one brush, so the colour comes from the font's own layers: Segoe UI Emoji's COLR
 * table lists, per emoji glyph, the layer glyphs to stack and each one's CPAL palette colour. The
 * text split is plain string work; everything that touches WPF lives in the nested EmojiBitmaps
 * class, so extracting an emoji never loads WPF.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopSmartCalendar.Services;

public static class ColorEmojiRenderer
{
    /// <summary>
    /// Basic-plane characters that show as emoji without U+FE0F (Unicode Emoji_Presentation), as
    /// inclusive ranges. Text symbols such as ★ or ♥ are not in it, so "★ 회의" stays text.
    /// </summary>
    private static readonly (int First, int Last)[] BmpEmojiPresentation =
    [
        (0x231A, 0x231B), (0x23E9, 0x23EC), (0x23F0, 0x23F0), (0x23F3, 0x23F3), (0x25FD, 0x25FE),
        (0x2614, 0x2615), (0x2648, 0x2653), (0x267F, 0x267F), (0x2693, 0x2693), (0x26A1, 0x26A1),
        (0x26AA, 0x26AB), (0x26BD, 0x26BE), (0x26C4, 0x26C5), (0x26CE, 0x26CE), (0x26D4, 0x26D4),
        (0x26EA, 0x26EA), (0x26F2, 0x26F3), (0x26F5, 0x26F5), (0x26FA, 0x26FA), (0x26FD, 0x26FD),
        (0x2705, 0x2705), (0x270A, 0x270B), (0x2728, 0x2728), (0x274C, 0x274C), (0x274E, 0x274E),
        (0x2753, 0x2755), (0x2757, 0x2757), (0x2795, 0x2797), (0x27B0, 0x27B0), (0x27BF, 0x27BF),
        (0x2B1B, 0x2B1C), (0x2B50, 0x2B50), (0x2B55, 0x2B55),
    ];

    /// <summary>
    /// The first text element (grapheme cluster, so "👨‍👩‍👧" or "🇰🇷" is one) is an emoji when
    /// it carries U+FE0F or a keycap U+20E3, starts in the supplementary emoji blocks
    /// (U+1F000–U+1FAFF), or is a basic-plane emoji-presentation character. "🎉 송년회 " gives
    /// "🎉" and "송년회".
    /// </summary>
    public static bool TryExtractLeadingEmoji(string text, [NotNullWhen(true)] out string? emoji, out string? remainingText)
    {
        emoji = null;
        remainingText = null;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var element = StringInfo.GetNextTextElement(text, 0);
        var first = Rune.GetRuneAt(element, 0).Value;
        var isEmoji = element.Contains('\uFE0F')
            || element.Contains('\u20E3')
            || first is >= 0x1F000 and <= 0x1FAFF
            || BmpEmojiPresentation.Any(r => first >= r.First && first <= r.Last);
        if (!isEmoji)
        {
            return false;
        }

        emoji = element;
        remainingText = text[element.Length..].Trim();
        return true;
    }

    /// <summary>
    /// Returns a frozen size×size bitmap, or null when Segoe UI Emoji is missing or has no glyph
    /// for the emoji.
    /// </summary>
    public static BitmapSource? RenderEmoji(string emoji, int size)
    {
        return EmojiBitmaps.Render(emoji, size);
    }

    /// <summary>
    /// Holds the WPF side: the font, its colour layers and palette, read once, and the drawn
    /// bitmaps, which bindings ask for again on every read.
    /// </summary>
    private static class EmojiBitmaps
    {
        private static readonly object SyncRoot = new();
        private static readonly Dictionary<(string Emoji, int Size), BitmapSource?> Cache = new();
        private static bool _fontLoaded;
        private static GlyphTypeface? _glyphTypeface;
        private static Dictionary<ushort, (ushort GlyphIndex, ushort PaletteIndex)[]> _layers = new();
        private static Color[] _palette = [];

        public static BitmapSource? Render(string emoji, int size)
        {
            lock (SyncRoot)
            {
                if (!Cache.TryGetValue((emoji, size), out var bitmap))
                {
                    bitmap = Draw(emoji, size);
                    Cache[(emoji, size)] = bitmap;
                }

                return bitmap;
            }
        }

        /// <summary>
        /// Base glyphs come from the font's character map, one per code point with the emoji and
        /// text selectors left out; a skin tone or a joined sequence draws its first person. The
        /// glyph's ink box is scaled to fill the bitmap and centred. A glyph without colour layers
        /// is drawn in black.
        /// </summary>
        private static BitmapSource? Draw(string emoji, int size)
        {
            var typeface = LoadFont();
            if (typeface is null)
            {
                return null;
            }

            var firstRune = emoji.EnumerateRunes().FirstOrDefault(r => r.Value is not (0xFE0F or 0xFE0E));
            if (!typeface.CharacterToGlyphMap.TryGetValue(firstRune.Value, out var baseGlyph))
            {
                return null;
            }

            var baseRun = CreateGlyphRun(typeface, baseGlyph, size);
            var ink = baseRun.ComputeInkBoundingBox();
            if (ink.IsEmpty || ink.Width <= 0 || ink.Height <= 0)
            {
                return null;
            }

            var scale = size / Math.Max(ink.Width, ink.Height);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new TranslateTransform((size - (ink.Width * scale)) / 2, (size - (ink.Height * scale)) / 2));
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.PushTransform(new TranslateTransform(-ink.X, -ink.Y));

                if (_layers.TryGetValue(baseGlyph, out var layers))
                {
                    foreach (var (glyphIndex, paletteIndex) in layers)
                    {
                        // Palette index 0xFFFF means the text colour, black here.
                        var color = paletteIndex < _palette.Length ? _palette[paletteIndex] : Colors.Black;
                        var brush = new SolidColorBrush(color);
                        brush.Freeze();
                        dc.DrawGlyphRun(brush, CreateGlyphRun(typeface, glyphIndex, size));
                    }
                }
                else
                {
                    dc.DrawGlyphRun(Brushes.Black, baseRun);
                }
            }

            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static GlyphRun CreateGlyphRun(GlyphTypeface typeface, ushort glyphIndex, double emSize)
        {
            return new GlyphRun(
                typeface,
                0,
                false,
                emSize,
                1.0f,
                [glyphIndex],
                new Point(0, 0),
                [typeface.AdvanceWidths[glyphIndex] * emSize],
                null,
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Reads the font once; a machine without Segoe UI Emoji leaves it null and every render
        /// returns null.
        /// </summary>
        private static GlyphTypeface? LoadFont()
        {
            if (_fontLoaded)
            {
                return _glyphTypeface;
            }

            _fontLoaded = true;
            var typeface = new Typeface(new FontFamily("Segoe UI Emoji"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            if (!typeface.TryGetGlyphTypeface(out var glyphTypeface)
                || !glyphTypeface.FamilyNames.Values.Any(n => n.Contains("Emoji", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            using (var stream = glyphTypeface.GetFontStream())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                ReadColorTables(buffer.ToArray());
            }

            _glyphTypeface = glyphTypeface;
            return _glyphTypeface;
        }

        /// <summary>
        /// Reads COLR version 0 records (base glyph → first layer and layer count; layer → glyph
        /// and palette index) and palette 0 of CPAL (BGRA colour records). All values are
        /// big-endian; the table directory starts at byte 12 with 16-byte entries.
        /// </summary>
        private static void ReadColorTables(byte[] font)
        {
            int colr = -1, cpal = -1;
            var tableCount = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(4));
            for (var i = 0; i < tableCount; i++)
            {
                var entry = 12 + (i * 16);
                var tag = Encoding.ASCII.GetString(font, entry, 4);
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(entry + 8));
                if (tag == "COLR")
                {
                    colr = offset;
                }
                else if (tag == "CPAL")
                {
                    cpal = offset;
                }
            }

            if (colr < 0 || cpal < 0)
            {
                return;
            }

            var baseCount = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(colr + 2));
            var baseRecords = colr + (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(colr + 4));
            var layerRecords = colr + (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(colr + 8));
            for (var i = 0; i < baseCount; i++)
            {
                var record = baseRecords + (i * 6);
                var glyph = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(record));
                var firstLayer = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(record + 2));
                var layerCount = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(record + 4));
                var layers = new (ushort, ushort)[layerCount];
                for (var j = 0; j < layerCount; j++)
                {
                    var layer = layerRecords + ((firstLayer + j) * 4);
                    layers[j] = (BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(layer)), BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(layer + 2)));
                }

                _layers[glyph] = layers;
            }

            var entryCount = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(cpal + 2));
            var colorRecords = cpal + (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(cpal + 8));
            var firstColor = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(cpal + 12));
            _palette = new Color[entryCount];
            for (var i = 0; i < entryCount; i++)
            {
                var color = colorRecords + ((firstColor + i) * 4);
                _palette[i] = Color.FromArgb(font[color + 3], font[color + 2], font[color + 1], font[color]);
            }
        }
    }
}
