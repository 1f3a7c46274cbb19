/*
 * Checks the pixel view and PNG export path, ArtDocument.Rasterize, and the gallery's
 * ArtDocument.Thumbnail: glyph bits in the cell colours, the VGA ninth column, the legacy aspect
 * stretch, the size cap, thumbnails of long files and pictures, and the embedded fonts themselves.
 */
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class PixelRasterizerTests
{
    private const uint Black = 0xFF000000, Grey = 0xFFAAAAAA;

    /// <summary>
    /// Every pixel of the first cell is the font's bit for 'A' in red on blue; the unwritten
    /// second cell is the default black background.
    /// </summary>
    [Fact]
    public void Rasterize_AnsiLine_PaintsGlyphBitsInCellColours()
    {
        var document = TestArt.Decode(TestArt.Bytes("\x1b[31;44mA"), ".ans");
        var font = document.Font;
        int glyph = font.GlyphIndexOf('A');

        var pixels = document.Rasterize(document.RasterOptions, false);

        Assert.Equal((640, 16), (pixels.Width, pixels.Height));
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                bool set = (font.Row(glyph, y) & (0x80 >> x)) != 0;
                Assert.Equal(set ? 0xFFAA0000 : 0xFF0000AA, TestArt.Pixel(pixels, x, y));
                Assert.Equal(Black, TestArt.Pixel(pixels, 8 + x, y));
            }
        }
        Assert.Contains(0xFFAA0000, pixels.Pixels);
    }

    /// <summary>
    /// In 9-pixel cells the line-drawing '─' (0xC4) carries its eighth column into the ninth, while
    /// the shade '▓' (0xB2), outside 0xC0-0xDF, leaves the ninth column as background. (The two
    /// bytes also read as UTF-8 'Ĳ', hence the forced CP437.)
    /// </summary>
    [Fact]
    public void Rasterize_NinePixelCells_RepeatOnlyLineDrawing()
    {
        var document = TestArt.Decode([0xC4, 0xB2], ".ans", EncodingMode.Cp437);

        var pixels = document.Rasterize(new RasterOptions(BitmapFonts.Default, 9), false);

        Assert.Equal(720, pixels.Width);
        var rows = Enumerable.Range(0, 16);
        Assert.All(rows, y => Assert.Equal(TestArt.Pixel(pixels, 7, y), TestArt.Pixel(pixels, 8, y)));
        Assert.Contains(rows, y => TestArt.Pixel(pixels, 8, y) == Grey);
        Assert.Contains(rows, y => TestArt.Pixel(pixels, 16, y) == Grey);
        Assert.All(rows, y => Assert.Equal(Black, TestArt.Pixel(pixels, 17, y)));
    }

    /// <summary>
    /// 16 rows become round(16 × 1.35) = 22; display row y repeats source row y ÷ 1.35, so row 21
    /// shows row 15 and row 1 shows row 0.
    /// </summary>
    [Fact]
    public void Rasterize_LegacyAspect_StretchesHeight()
    {
        var document = TestArt.Decode(TestArt.Bytes("A"), ".ans");
        var plain = document.Rasterize(document.RasterOptions, false);

        var stretched = document.Rasterize(document.RasterOptions with { LegacyAspect = true }, false);

        Assert.Equal((640, 22), (stretched.Width, stretched.Height));
        Assert.Equal(plain.Pixels[(15 * 640)..(16 * 640)], stretched.Pixels[(21 * 640)..(22 * 640)]);
        Assert.Equal(plain.Pixels[..640], stretched.Pixels[640..1280]);
    }

    /// <summary>500 columns × 10,000 rows of 8 × 16 cells is 640 million pixels, past the cap.</summary>
    [Fact]
    public void Rasterize_PastThePixelCap_Throws()
    {
        var document = TestArt.Decode(TestArt.Bytes("\x1b[10000Hx"), ".ans", widthOverride: 500);

        var error = Assert.Throws<PixelRasterizer.TooLargeException>(() => document.Rasterize(document.RasterOptions, false));
        Assert.Equal(640_000_000, error.Pixels);
    }

    /// <summary>
    /// A 2,000-row file still gets a thumbnail: only its top is painted, at most the target width
    /// and no taller than twice its own width.
    /// </summary>
    [Fact]
    public void Thumbnail_LongFile_ShowsTheTopOnly()
    {
        var document = TestArt.Decode(TestArt.Bytes("\x1b[2000Hx"), ".ans");

        var thumbnail = document.Thumbnail(document.RasterOptions, 168);

        Assert.Equal(2000, document.Rows);
        Assert.InRange(thumbnail.Width, 1, 168);
        Assert.InRange(thumbnail.Height, thumbnail.Width, 2 * thumbnail.Width);
    }

    /// <summary>
    /// A 256-pixel picture at target 128 halves; the top-left output pixel averages one white
    /// and three black pixels.
    /// </summary>
    [Fact]
    public void Thumbnail_Picture_AveragesEachBlock()
    {
        var bytes = new byte[6912];
        bytes[0] = 0x80;
        bytes[6144] = 0x47;
        var document = TestArt.Decode(bytes, ".scr");

        var thumbnail = document.Thumbnail(document.RasterOptions, 128);

        Assert.Equal((128, 96), (thumbnail.Width, thumbnail.Height));
        Assert.Equal((0xFF3F3F3Fu, Black), (TestArt.Pixel(thumbnail, 0, 0), TestArt.Pixel(thumbnail, 1, 0)));
    }

    [Fact]
    public void BitmapFonts_EveryFontLoadsWithItsGlyphs()
    {
        var fonts = BitmapFonts.All;

        Assert.Equal(11, fonts.Count);
        Assert.All(fonts, font => Assert.Equal(
            font.Name == BitmapFonts.C64Name ? (8, 512) : font.Name == "IBM VGA50" ? (8, 256) : (16, 256),
            (font.Height, font.GlyphCount)));
    }
}
