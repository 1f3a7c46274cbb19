/*
 * Loads one small file of each format family through ArtDocumentLoader.Decode, the path every
 * open, gallery thumbnail and reload takes, and reads back the cells or pixels the decoders made.
 * Every file is built here byte by byte, so each test states the exact layout it relies on. The
 * routing theory checks the order in which content, SAUCE and extension decide the format.
 */
using System.Text;
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class ArtDocumentLoaderTests
{
    private const uint Black = 0xFF000000, White = 0xFFFFFFFF;
    private const uint VgaRed = 0xFFAA0000, VgaBlue = 0xFF0000AA, VgaBrightRed = 0xFFFF5555;

    #region Routing

    public static TheoryData<byte[], string, string> RoutingCases => new()
    {
        // An escape byte makes an unknown extension ANSI; without one it is plain text.
        { TestArt.Bytes("\x1b[0mhi"), ".txt", "Ansi" },
        { TestArt.Bytes("hi"), ".nfo", "Plain" },
        // Extensions compare without case.
        { TestArt.Bytes("hi"), ".ANS", "Ansi" },
        { TestArt.Bytes("hi"), ".pcb", "PcBoard" },
        // SAUCE character file type 4 is PCBoard whatever the extension says.
        { TestArt.Concat(TestArt.Bytes("hi"), TestArt.Sauce(SauceDataType.Character, 4)), ".txt", "PcBoard" },
        // A content signature beats the extension.
        { TestArt.Bytes("\x18TUNDRA24x"), ".ans", "Tundra" },
        // A Spectrum screen is known by its size, unless the extension names a text format.
        { new byte[6912], ".scr", "SpectrumScreen" },
        { new byte[6912], ".nfo", "Plain" },
        { TestArt.Bytes("A"), ".seq", "Petscii" },
    };

    [Theory]
    [MemberData(nameof(RoutingCases))]
    public void Decode_RoutesByContentThenSauceThenExtension(byte[] bytes, string extension, string expected)
    {
        Assert.Equal(expected, TestArt.Decode(bytes, extension).Format.ToString());
    }

    /// <summary>
    /// PNG and the other modern formats need the decoder App.OnStartup plugs in; without it the
    /// loader refuses them.
    /// </summary>
    [Fact]
    public void Decode_ModernImageWithoutDecoder_Throws()
    {
        var png = TestArt.Bytes("\x89PNG\r\n\x1a\n\0\0\0\0");
        Assert.Throws<NotSupportedException>(() => TestArt.Decode(png, ".ans"));
    }

    #endregion

    #region Text formats

    /// <summary>
    /// SGR 31 colours the first cell; ESC[2;5H moves to row 2, column 5, where bold red on blue
    /// follows. The trailing newline leaves no empty row.
    /// </summary>
    [Fact]
    public void Decode_Ansi_ColoursAndCursorMoves()
    {
        var document = TestArt.Decode(TestArt.Bytes("\x1b[31mA\x1b[2;5H\x1b[1;44mB\r\n"), ".ans");

        Assert.Equal(["A", "    B"], document.PlainLines);
        Assert.Equal("CP437", document.EncodingName);
        var (a, first) = TestArt.Cell(document.Ansi!, 0, 0);
        Assert.Equal(('A', VgaRed, false), (a, first.Foreground, first.HasBackground));
        var (b, second) = TestArt.Cell(document.Ansi!, 1, 4);
        Assert.Equal(('B', VgaBrightRed, VgaBlue), (b, second.Foreground, second.Background));
    }

    /// <summary>
    /// @X takes the background nibble first, in hardware order: 1 is blue, F white, E yellow.
    /// </summary>
    [Fact]
    public void Decode_PcBoard_AtXSetsColours()
    {
        var document = TestArt.Decode(TestArt.Bytes("@X1FHi@X0Eyo"), ".pcb");

        Assert.Equal(RenderMode.PcBoard, document.Mode);
        Assert.Equal(["Hiyo"], document.PlainLines);
        var (_, hi) = TestArt.Cell(document.Ansi!, 0, 0);
        Assert.Equal((White, VgaBlue), (hi.Foreground, hi.Background));
        var (_, yo) = TestArt.Cell(document.Ansi!, 0, 2);
        Assert.Equal((0xFFFFFF55, Black, true), (yo.Foreground, yo.Background, yo.HasBackground));
    }

    /// <summary>
    /// Code 6 sets both colours with its character, a bare byte reuses them, code 1 moves to row 1
    /// column 3, and code 2 changes the foreground alone.
    /// </summary>
    [Fact]
    public void Decode_Tundra_ColourCodesAndMoves()
    {
        var bytes = TestArt.Concat(TestArt.Bytes("\x18TUNDRA24"),
            [0x06, (byte)'T', 0, 0xFF, 0, 0, 0, 0, 0, 0xFF],
            [(byte)'x'],
            [0x01, 0, 0, 0, 1, 0, 0, 0, 3],
            [0x02, (byte)'y', 0, 0, 0xFF, 0]);

        var model = TestArt.Decode(bytes, ".txt").RasterModel!;

        Assert.Equal(["Tx", "   y"], model.ToPlainLines());
        var (_, x) = TestArt.Cell(model, 0, 1);
        Assert.Equal((0xFFFF0000, 0xFF0000FF), (x.Foreground, x.Background));
        var (_, y) = TestArt.Cell(model, 1, 3);
        Assert.Equal((0xFF00FF00, 0xFF0000FF), (y.Foreground, y.Background));
    }

    /// <summary>
    /// The SAUCE file type holds half the width, so 1 gives two columns. Attribute 0x9F has the
    /// blink bit: iCE colours make it bright blue, otherwise it is dropped to plain blue.
    /// </summary>
    [Theory]
    [InlineData(true, 0xFF5555FF)]
    [InlineData(false, VgaBlue)]
    public void Decode_BinaryText_WidthFromSauceAndIceColours(bool ice, uint background)
    {
        var bytes = TestArt.Concat(TestArt.Bytes("A\x9f" + "B\x1e" + "C\x07" + "D\x70"),
            TestArt.Sauce(SauceDataType.BinaryText, 1, flags: ice ? 1 : 0));

        var document = TestArt.Decode(bytes, ".txt");

        Assert.Equal(ArtFormat.BinaryText, document.Format);
        Assert.Equal(["AB", "CD"], document.PlainLines);
        var (_, a) = TestArt.Cell(document.Ansi!, 0, 0);
        Assert.Equal((White, background), (a.Foreground, a.Background));
    }

    /// <summary>
    /// A forced width goes through the renderer even for plain text, which otherwise renders at
    /// its longest line and keeps no ANSI model.
    /// </summary>
    [Fact]
    public void Decode_WidthOverride_WrapsPlainText()
    {
        var natural = TestArt.Decode(TestArt.Bytes("ABCDEF"), ".txt");
        var forced = TestArt.Decode(TestArt.Bytes("ABCDEF"), ".txt", widthOverride: 3);

        Assert.Equal((6, null), (natural.Columns, natural.Ansi));
        Assert.Equal(3, forced.Columns);
        Assert.Equal(["ABC", "DEF"], forced.PlainLines);
    }

    /// <summary>
    /// Red, 'A', reverse on, 'B', reverse off, RETURN, the lower-case set, 'a', 'A': the cells
    /// hold C64 screen codes (reverse adds 128, the second set 256) and draw in the C64 font, where
    /// a reversed glyph's blank top row comes out in the foreground.
    /// </summary>
    [Fact]
    public void Decode_Petscii_ColoursReverseAndFont()
    {
        var document = TestArt.Decode([0x1C, 0x41, 0x12, 0x42, 0x92, 0x0D, 0x0E, 0x41, 0xC1], ".seq");

        Assert.Equal(["AB", "aA"], document.PlainLines);
        Assert.Equal(BitmapFonts.C64Name, document.Font.Name);
        var model = document.RasterModel!;
        Assert.Equal(((char)1, (char)0x82, (char)257),
            (TestArt.Cell(model, 0, 0).Ch, TestArt.Cell(model, 0, 1).Ch, TestArt.Cell(model, 1, 0).Ch));
        var pixels = document.Rasterize(document.RasterOptions, false);
        Assert.Equal((Black, 0xFF68372Bu), (TestArt.Pixel(pixels, 0, 0), TestArt.Pixel(pixels, 8, 0)));
    }

    #endregion

    #region Cell formats with their own palette and font

    /// <summary>
    /// Flags 3: a palette whose entries 1 and 2 are red and green, then an 8-line font whose 'A'
    /// is solid, so the whole first cell paints in its foreground.
    /// </summary>
    [Fact]
    public void Decode_XBinRaw_OwnPaletteAndFont()
    {
        var palette = new byte[48];
        palette[3] = 63;
        palette[7] = 63;
        var font = new byte[256 * 8];
        Array.Fill(font, (byte)0xFF, 0x41 * 8, 8);
        var bytes = TestArt.Concat(TestArt.Bytes("XBIN\x1a\x02\0\x01\0\x08\x03"), palette, font,
            [0x41, 0x21, 0x42, 0x12]);

        var document = TestArt.Decode(bytes, ".ans");

        Assert.Equal(ArtFormat.XBin, document.Format);
        var (_, a) = TestArt.Cell(document.Ansi!, 0, 0);
        Assert.Equal((0xFFFF0000, 0xFF00FF00), (a.Foreground, a.Background));
        Assert.Same(document.EmbeddedFont, document.Font);
        var pixels = document.Rasterize(document.RasterOptions, false);
        Assert.Equal((16, 8, 0xFFFF0000), (pixels.Width, pixels.Height, TestArt.Pixel(pixels, 0, 7)));
    }

    /// <summary>
    /// One run of each kind: both distinct, character repeated, attribute repeated, both
    /// repeated; each descriptor's low six bits hold the run length less one.
    /// </summary>
    [Fact]
    public void Decode_XBinCompressed_EveryRunKind()
    {
        var bytes = TestArt.Concat(TestArt.Bytes("XBIN\x1a\x08\0\x01\0\0\x04"),
            [0x01, (byte)'A', 0x07, (byte)'B', 0x07],
            [0x41, (byte)'C', 0x01, 0x02],
            [0x81, 0x04, (byte)'D', (byte)'E'],
            [0xC1, (byte)'F', 0x1F]);

        var document = TestArt.Decode(bytes, ".xb");

        Assert.Equal(["ABCCDEFF"], document.PlainLines);
        var model = document.Ansi!;
        Assert.Equal((VgaBlue, 0xFF00AA00, VgaRed, VgaRed),
            (TestArt.Cell(model, 0, 2).Segment.Foreground, TestArt.Cell(model, 0, 3).Segment.Foreground,
             TestArt.Cell(model, 0, 4).Segment.Foreground, TestArt.Cell(model, 0, 5).Segment.Foreground));
        Assert.Equal((White, VgaBlue), (TestArt.Cell(model, 0, 7).Segment.Foreground, TestArt.Cell(model, 0, 7).Segment.Background));
    }

    #endregion

    #region Pictures

    /// <summary>
    /// Koala: bitmap at 2, screen at 8002, colour RAM at 9002, background at 10002. The pixel
    /// pairs 00 01 10 11 take the background, the screen's high and low nibbles and colour RAM.
    /// </summary>
    [Fact]
    public void Decode_C64Koala_MulticolourCell()
    {
        var bytes = new byte[10003];
        bytes[1] = 0x60;
        bytes[2] = 0b00_01_10_11;
        bytes[8002] = 0x25;
        bytes[9002] = 0x07;
        bytes[10002] = 0x06;

        var document = TestArt.Decode(bytes, ".koa");

        Assert.Equal((ArtFormat.C64Koala, 320, 200, 16), (document.Format, document.Columns, document.Rows, document.Image!.ColorCount));
        var pixels = document.Image.Pixels;
        Assert.Equal([0xFF352879, 0xFF352879, 0xFF68372B, 0xFF68372B, 0xFF588D43, 0xFF588D43, 0xFFB8C76F, 0xFFB8C76F],
            pixels.Pixels[..8]);
        // The 1.2 pixel aspect stretches the exported raster.
        Assert.Equal(240, document.Rasterize(document.RasterOptions, true).Height);
    }

    /// <summary>
    /// Advanced Art Studio keeps the border colour at 9002 and the background at 9003, so an
    /// empty bitmap paints in the background colour.
    /// </summary>
    [Fact]
    public void Decode_C64AdvancedArtStudio_BackgroundAfterBorder()
    {
        var bytes = new byte[10018];
        bytes[1] = 0x20;
        bytes[9002] = 0x02;
        bytes[9003] = 0x06;

        var document = TestArt.Decode(bytes, ".ocp");

        Assert.Equal((ArtFormat.C64AdvancedArtStudio, 0xFF352879u), (document.Format, TestArt.Pixel(document.Image!.Pixels, 0, 0)));
    }

    /// <summary>
    /// Amica Paint packs with 0xC2, count, value and ends on a zero count. Runs of 255 and 94
    /// zeros fill the rest of the bitmap, so the next literal lands on the first screen byte.
    /// </summary>
    [Fact]
    public void Decode_C64AmicaPaint_UnpacksRuns()
    {
        var bytes = new List<byte> { 0x00, 0x40, 0b00_01_10_11 };
        for (int i = 0; i < 31; i++)
            bytes.AddRange([0xC2, 0xFF, 0x00]);
        bytes.AddRange([0xC2, 94, 0x00, 0x25, 0xC2, 0x00]);

        var document = TestArt.Decode(bytes.ToArray(), ".ami");

        Assert.Equal(ArtFormat.C64AmicaPaint, document.Format);
        var pixels = document.Image!.Pixels;
        Assert.Equal((Black, 0xFF68372Bu, 0xFF588D43u), (TestArt.Pixel(pixels, 0, 0), TestArt.Pixel(pixels, 2, 0), TestArt.Pixel(pixels, 4, 0)));
    }

    private static byte[] Chunk(string id, params byte[] data) =>
        TestArt.Concat(TestArt.Bytes(id), [(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length],
            data, data.Length % 2 == 1 ? [0] : []);

    private static byte[] Ilbm(int planes, int compression, params byte[][] chunks)
    {
        byte[] bmhd = [0, 16, 0, 1, 0, 0, 0, 0, (byte)planes, 0, (byte)compression, 0, 0, 0, 10, 11, 1, 0x40, 0, 0xC8];
        var body = TestArt.Concat(TestArt.Bytes("ILBM"), Chunk("BMHD", bmhd), TestArt.Concat(chunks));
        return TestArt.Concat(Chunk("FORM", body)[..8], body);
    }

    /// <summary>
    /// Two planes of a 16-pixel row, PackBits-packed: a literal run gives plane 0 FF 00 and a
    /// repeat run plane 1 F0 F0, so the four groups of pixels take colours 3, 1, 2 and 0.
    /// </summary>
    [Fact]
    public void Decode_IlbmPackBits_InterleavedPlanes()
    {
        var bytes = Ilbm(2, 1,
            Chunk("CMAP", 0, 0, 0, 0xF0, 0, 0, 0, 0xF0, 0, 0, 0, 0xF0),
            Chunk("BODY", 0x01, 0xFF, 0x00, 0xFF, 0xF0));

        var image = TestArt.Decode(bytes, ".iff").Image!;

        Assert.Equal(("IFF ILBM 2 planes (Amiga)", 1.1), (image.FormatName, image.PixelAspect));
        uint[] expected = [.. Enumerable.Repeat(0xFF0000FFu, 4), .. Enumerable.Repeat(0xFFFF0000u, 4),
            .. Enumerable.Repeat(0xFF00FF00u, 4), .. Enumerable.Repeat(Black, 4)];
        Assert.Equal(expected, image.Pixels.Pixels);
    }

    /// <summary>
    /// HAM6: index 0x01 takes palette entry 1, 0x2A modifies red to A0 and 0x3F green to F0,
    /// each holding the other channels of the pixel before.
    /// </summary>
    [Fact]
    public void Decode_IlbmHam6_HoldsAndModifies()
    {
        var bytes = Ilbm(6, 0,
            Chunk("CAMG", 0, 0, 0x08, 0),
            Chunk("CMAP", 0, 0, 0, 0, 0, 0xF0),
            Chunk("BODY", 0xA0, 0, 0x60, 0, 0x20, 0, 0x60, 0, 0x20, 0, 0x60, 0));

        var image = TestArt.Decode(bytes, ".iff").Image!;

        Assert.Contains("HAM6", image.FormatName);
        Assert.Equal([0xFF0000FF, 0xFFA000FF, 0xFFA0F0FF, Black], image.Pixels.Pixels[..4]);
    }

    /// <summary>
    /// A deep ILBM holds red in planes 0 to 7, green in 8 to 15 and blue in 16 to 23: the top red
    /// bit lights pixel 0 and the top blue bit pixel 1.
    /// </summary>
    [Fact]
    public void Decode_Ilbm24Planes_RedGreenBlue()
    {
        var body = new byte[48];
        body[14] = 0x80;
        body[46] = 0x40;

        var image = TestArt.Decode(Ilbm(24, 0, Chunk("BODY", body)), ".iff").Image!;

        Assert.Equal([0xFF800000, 0xFF000080, Black], image.Pixels.Pixels[..3]);
    }

    /// <summary>
    /// Both Atari formats store 16 palette words and interleaved plane words: Degas after a mode
    /// word, NEOchrome after a 4-byte header with the screen at 128.
    /// </summary>
    [Fact]
    public void Decode_AtariDegasAndNeochrome_PaletteAndPlanes()
    {
        var degas = new byte[32034];
        degas[4] = 0x07;   // palette word 1: ST red 7
        degas[34] = 0x80;  // plane 0 of pixel 0
        var neo = new byte[32128];
        neo[9] = 0x70;     // palette word 2: ST green 7
        neo[130] = 0x80;   // plane 1 of pixel 0

        var degasImage = TestArt.Decode(degas, ".pi1").Image!;
        var neoImage = TestArt.Decode(neo, ".neo").Image!;

        Assert.Equal(("DEGAS (Atari ST)", 0xFFFF0000u, Black), (degasImage.FormatName, degasImage.Pixels.Pixels[0], degasImage.Pixels.Pixels[1]));
        Assert.Equal(("NEOchrome (Atari ST)", 0xFF00FF00u), (neoImage.FormatName, neoImage.Pixels.Pixels[0]));
    }

    /// <summary>
    /// Scanline 1 lives 256 bytes into the bitmap. Attribute 0x47 is bright white ink on black
    /// paper; the Spectrum shows 15 distinct colours.
    /// </summary>
    [Fact]
    public void Decode_SpectrumScreen_InterleavedRowsAndAttributes()
    {
        var bytes = new byte[6912];
        bytes[0] = 0x80;
        bytes[256] = 0x80;
        bytes[6144] = 0x47;

        var image = TestArt.Decode(bytes, ".scr").Image!;

        Assert.Equal(15, image.ColorCount);
        Assert.Equal((White, Black, White, Black),
            (TestArt.Pixel(image.Pixels, 0, 0), TestArt.Pixel(image.Pixels, 1, 0), TestArt.Pixel(image.Pixels, 0, 1), TestArt.Pixel(image.Pixels, 0, 2)));
    }

    #endregion
}
