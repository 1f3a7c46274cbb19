/*
 * Holds one 8-pixel-wide bitmap font as a flat byte array and maps characters to glyph slots,
 * either by the character's own code or by its CP437 slot, with '?' as the fallback.
 */
namespace nfo_viewer;

/// <summary>A monospace bitmap font: <see cref="Height"/> bytes per glyph, 256 glyphs, one byte per
/// row, bit 7 leftmost. The width is fixed at 8 px, every font in this renderer.</summary>
internal sealed class BitmapFont
{
    /// <summary>What a render falls back to when a font has no glyph for a character.</summary>
    public const int FallbackGlyph = '?';

    public BitmapFont(string name, int height, byte[] glyphs, bool directIndex)
    {
        // Heights outside 1..32 are refused; the bytes must cover 256 glyphs, and any extra bytes
        // raise GlyphCount.
        if (height is <= 0 or > 32) throw new ArgumentOutOfRangeException(nameof(height));
        if (glyphs.Length < 256 * height) throw new ArgumentException("A font needs at least 256 glyphs.", nameof(glyphs));
        Name = name;
        Height = height;
        Glyphs = glyphs;
        DirectIndex = directIndex;
    }

    public string Name { get; }
    public int Width => 8;
    public int Height { get; }
    public byte[] Glyphs { get; }

    /// <summary>True for the C64/Amiga fonts, whose glyph slots are indexed by value rather than CP437.</summary>
    public bool DirectIndex { get; }

    /// <summary>The number of glyphs this font holds.</summary>
    public int GlyphCount => Glyphs.Length / Height;

    /// <summary>
    /// Glyph g's rows start at g * Height, e.g. in a 16-row font glyph 65 begins at byte 1040.
    /// </summary>
    public byte Row(int glyph, int y) => Glyphs[glyph * Height + y];

    /// <summary>The glyph a character draws as in this font.</summary>
    public int GlyphIndexOf(char ch)
    {
        // With direct indexing, a code at or above GlyphCount, such as U+0100 in a 256-glyph font,
        // draws as '?'.
        int glyph = DirectIndex
            ? (ch < GlyphCount ? ch : FallbackGlyph)
            : Cp437Map.ToGlyph(ch);
        return glyph < GlyphCount ? glyph : FallbackGlyph;
    }
}
