/*
 * Holds one 8-pixel-wide bitmap font as a flat byte array and turns a character into the glyph
 * index to draw. The constructor checks the height and the data length once, so Row and
 * GlyphIndexOf can index the array with no checks of their own while the glyph stays below
 * GlyphCount.
 */
namespace nfo_viewer;

/// <summary>
/// An indexed bitmap font covering all 256 glyph positions of a codepage. One byte per scanline, MSB
/// on the left — 8 columns — with the height varying per font (16 for VGA, 8 for VGA50).
///
/// A font can be <see cref="DirectIndex"/>, meaning glyph N lives at index N regardless of any Unicode
/// character; that is how PETSCII art is drawn, where the raw bytes are screen codes and the glyph table
/// is ordered to match them. All other fonts are selected by Unicode character through CP437.
/// </summary>
internal sealed class BitmapFont
{
    /// <summary>The glyph index drawn for a character the font has no glyph for — a '?'.</summary>
    public const int FallbackGlyph = '?';

    public BitmapFont(string name, int height, byte[] glyphs, bool directIndex)
    {
        // Heights outside 1..32 are rejected before the glyph data is looked at.
        if (height <= 0 || height > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        // The data must fill at least 256 whole glyphs, e.g. 4096 bytes at height 16; longer
        // arrays are kept, which lets a font carry more than 256 glyphs.
        if (glyphs.Length < 256 * height)
        {
            throw new ArgumentException("A font needs at least 256 glyphs.", nameof(glyphs));
        }
        Name = name;
        Height = height;
        Glyphs = glyphs;
        DirectIndex = directIndex;
    }

    /// <summary>The display name offered in View ▸ Character Set and matched against SAUCE TInfoS.</summary>
    public string Name { get; }

    /// <summary>Always 8: one byte per scanline.</summary>
    public int Width => 8;

    public int Height { get; }

    /// <summary>Row-major: byte (glyph * Height + y), bit 7 being the leftmost pixel.</summary>
    public byte[] Glyphs { get; }

    /// <summary>
    /// When true, byte N is drawn as glyph N; when false, the byte is a Unicode character mapped to a
    /// glyph through CP437.
    /// </summary>
    public bool DirectIndex { get; }

    /// <summary>
    /// Integer division, so trailing bytes that do not make a whole glyph are not counted.
    /// </summary>
    public int GlyphCount => Glyphs.Length / Height;

    public byte Row(int glyph, int y) => Glyphs[glyph * Height + y];

    /// <summary>The glyph index a character is drawn with: the byte itself for direct-index fonts, a CP437 lookup otherwise.</summary>
    public int GlyphIndexOf(char ch)
    {
        // Direct-index: character 65 draws glyph 65, and a code at or past GlyphCount gets '?';
        // otherwise the CP437 table decides. The next line's check also covers a CP437 result
        // beyond the font, and '?' itself is always in range because every font has at least 256
        // glyphs.
        int glyph = DirectIndex ? ch < GlyphCount ? ch : FallbackGlyph : Cp437Map.ToGlyph(ch);
        return glyph < GlyphCount ? glyph : FallbackGlyph;
    }
}
