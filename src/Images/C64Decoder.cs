/*
 * Turns Commodore 64 paint-program files into 320×200 pixel images. Identify reads the
 * little-endian load address from the first two bytes and matches it, together with the exact file
 * size, against a table of layouts; if none matches it tries the packed Amica Paint check. Decode
 * picks a layout the same way and hands the raw bytes to Paint. Amica files are first unpacked
 * into a Koala-shaped buffer and painted through a copied layout. Offsets that fall outside the
 * data read as zero.
 */
namespace nfo_viewer.Images;

// Commodore 64 pictures share one shape: a fixed 320×200 cell layout of VIC-II memory — a bitmap,
// a screen (and, in multicolour work, a colour RAM), and one shared background — described by
// nothing at all, so size and load address are all that identifies the family. Multicolour cells are
// 160 wide (and the picture stretched to square pixels); the rest are plain 320 hires.
internal static class C64Decoder {
    /// <summary>
    /// 40×25 cells of 8×8 pixels, so cell = row * 40 + col, and the bitmap holds 8 bytes per cell,
    /// 8000 in all.
    /// </summary>
    public const int Columns = 40;
    public const int CharRows = 25;
    public const int Width = 320, Height = 200;
    public const double Aspect = 1.2;

    /// <summary>
    /// Offsets count from the start of the file, including the two-byte load address, so Koala's
    /// bitmap starts at 2. A value of -1 marks a part the format lacks. With no colour RAM, %11
    /// pixels use colour 0; with no background byte, VIC-II colour 0 is used.
    /// </summary>
    private sealed record Layout(ArtFormat Format, string Name, int FileSize, int LoadAddress,
        int Bitmap, int Screen, int Colour, int Background, bool Multicolour,
        int ScreenCount = 1, int ScreenStride = 1000);

    /// <summary>
    /// Order matters: Identify returns the first match, and Decode falls back to the first entry of
    /// a format. Doodle is listed twice so that both load addresses are accepted.
    /// </summary>
    private static readonly Layout[] Layouts = [
        new(ArtFormat.C64Koala,        "Koala Painter (C64)",          10003, 24576, 2, 8002,  9002, 10002, true),
        new(ArtFormat.C64ArtStudio,    "Art Studio (C64)",              9009,  8192, 2, 8002,    -1,    -1, false),
        new(ArtFormat.C64Doodle,       "Doodle (C64)",                  9218,  7168, 1026, 2,    -1,    -1, false),
        new(ArtFormat.C64Doodle,       "Doodle (C64)",                  9218, 23552, 1026, 2,    -1,    -1, false),
        new(ArtFormat.C64AdvancedArtStudio, "Advanced Art Studio (C64)", 10018, 8192, 2, 8002, 9018, 9003, true),
        new(ArtFormat.C64Fli,          "FLI (C64)",                    17474, 15104, 9474, 1282, 258,  -1,  true, 8, 1024)
    ];

    public static ArtFormat? Identify(byte[] bytes, string extension)
    {
        if (bytes.Length < 4)
            return null;
        // Little-endian: bytes 00 60 give 0x6000 = 24576, Koala's load address.
        var load = bytes[0] | (bytes[1] << 8);
        foreach (var layout in Layouts)
            if (bytes.Length == layout.FileSize && load == layout.LoadAddress)
                return layout.Format;
        return IsAmica(bytes, load, extension) ? ArtFormat.C64AmicaPaint : null;
    }

    private const byte AmicaEscape = 0xC2;     // Amica Paint's own run-length escape byte
    private const int AmicaLoadAddress = 0x4000;

    // Amica Paint is packed, so its size says nothing; it loads at $4000, and the escape followed
    // by a zero count marks it. Without that, an `.ami` extension decides.
    private static bool IsAmica(byte[] bytes, int load, string extension)
    {
        if (load != AmicaLoadAddress)
            return false;
        // Starts past the load address; the first escape followed by a zero count is enough.
        for (int i = 2; i + 1 < bytes.Length; i++)
            if (bytes[i] == AmicaEscape && bytes[i + 1] == 0)
                return true;
        return extension is ".ami" or ".ami2";
    }

    public static RasterImage Decode(byte[] bytes, ArtFormat format, CancellationToken cancellationToken = default)
    {
        if (format == ArtFormat.C64AmicaPaint)
            return DecodeAmica(bytes, cancellationToken);
        // A file shorter than two bytes gets -1, which matches no layout, so the fallback below is
        // used.
        var load = bytes.Length >= 2 ? bytes[0] | (bytes[1] << 8) : -1;
        // An exact size-and-address match is preferred, which is what separates the two Doodle
        // entries. Otherwise the first layout of the format is used, and short data paints as
        // zeros. First throws if no layout has this format.
        var layout = Layouts.FirstOrDefault(l => l.Format == format && bytes.Length == l.FileSize && load == l.LoadAddress)
            ?? Layouts.First(l => l.Format == format);
        return Paint(bytes, layout, cancellationToken);
    }

    // Amica Paint unpacks to a multicolour bitmap, screen, colour RAM and background.
    // 0xC2 is the escape: it is followed by a repeat count and the byte to repeat.
    private static RasterImage DecodeAmica(byte[] bytes, CancellationToken cancellationToken)
    {
        // 10001 bytes: 8000 bitmap, 1000 screen, 1000 colour RAM and one background byte.
        // Unpacking stops once the buffer is full, and anything never reached stays zero.
        var data = new byte[8000 + 1000 + 1000 + 1]; // bitmap, screen, colour RAM, background
        int n = 0;
        for (int i = 2; i < bytes.Length && n < data.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (bytes[i] != AmicaEscape)
            {
                data[n++] = bytes[i];
                continue;
            }
            // a zero count or a cut-off run ends the stream.
            if (i + 1 >= bytes.Length || bytes[i + 1] == 0 || i + 2 >= bytes.Length)
                break;
            // A count of 5 and a value of 0x11 write five 0x11 bytes; runs are clipped at the end
            // of the buffer.
            byte count = bytes[++i], value = bytes[++i];
            for (int c = 0; c < count && n < data.Length; c++)
                data[n++] = value;
        }
        // the standard MC Koala geometry, under Amica's own name - and none of its load address.
        var layout = Layouts.First(l => l.Format == ArtFormat.C64Koala) with
        {
            Format = ArtFormat.C64AmicaPaint, Name = "Amica Paint (C64)",
            Bitmap = 0, Screen = 8000, Colour = 9000, Background = 10000
        };
        // The copy keeps Multicolour true and ScreenCount 1 from the Koala entry, so Paint treats
        // it as an ordinary multicolour picture.
        return Paint(data, layout, cancellationToken);
    }

    private static RasterImage Paint(byte[] data, Layout layout, CancellationToken cancellationToken)
    {
        var pixels = new PixelBuffer(Width, Height);
        // The shared background is read once. Its low nibble selects the colour, and a missing or
        // out-of-range offset gives colour 0.
        uint background = layout.Background >= 0 && layout.Background < data.Length
            ? Palettes.Vic2[data[layout.Background] & 0x0F] : Palettes.Vic2[0];
        for (int y = 0; y < Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = y / 8;
            var line = y % 8;
            // FLI keeps one screen per pixel line of a cell, laid back to back `ScreenStride` apart;
            // every other layout has a single screen.
            var screen = layout.Screen + layout.ScreenStride * (layout.ScreenCount > 1 ? line : 0);
            for (int col = 0; col < Columns; col++)
            {
                var cell = row * Columns + col;
                // A cell's 8 bitmap bytes are consecutive, one per line: y = 13, col = 2 gives
                // cell 42 and byte Bitmap + 341.
                var bits = ByteAt(data, layout.Bitmap + cell * 8 + line);
                var screenByte = ByteAt(data, screen + cell);
                var colour = layout.Colour >= 0 ? ByteAt(data, layout.Colour + cell) : (byte)0;
                int offset = y * Width + col * 8;
                if (layout.Multicolour)
                    PaintMulticolourCell(pixels.Pixels, offset, bits, screenByte, colour, background);
                else
                    PaintHiresCell(pixels.Pixels, offset, bits, screenByte);
            }
        }

        return new RasterImage(pixels, Aspect, layout.Name, ColorCount: 16, Palettes.Vic2);
    }

    // Hires VIC-II: one bit per pixel — set pixels take the cell's foreground (screen high
    // nibble), clear ones its background (low nibble).
    private static void PaintHiresCell(uint[] pixels, int offset, byte bits, byte screen)
    {
        var foreground = Palettes.Vic2[(screen >> 4) & 0x0F];
        var background = Palettes.Vic2[screen & 0x0F];
        // x = 0 tests bit 7, so the most significant bit is the leftmost pixel.
        for (int x = 0; x < 8; x++)
            pixels[offset + x] = (bits & (0x80 >> x)) != 0 ? foreground : background;
    }

    // Multicolour VIC-II: two bits per pixel, twice as wide — %00 the shared background, %01 the
    // cell's screen high nibble, %10 its low nibble, %11 the colour RAM nibble.
    private static void PaintMulticolourCell(uint[] pixels, int offset, byte bits, byte screen, byte colour, uint background)
    {
        for (int x = 0; x < 4; x++)
        {
            // Pairs are read from the top: 0b10_01_11_00 gives the values 2, 1, 3, 0 from left to
            // right.
            var value = (bits >> (6 - x * 2)) & 3;
            uint pixel = value switch
            {
                0 => background,
                1 => Palettes.Vic2[(screen >> 4) & 0x0F],
                2 => Palettes.Vic2[screen & 0x0F],
                _ => Palettes.Vic2[colour & 0x0F]
            };
            // Each two-bit pixel fills two output pixels, so a multicolour cell still spans the 8
            // pixels that Paint's offset assumes.
            pixels[offset + x * 2] = pixel;
            pixels[offset + x * 2 + 1] = pixel;
        }
    }

    private static byte ByteAt(byte[] data, int index) => index >= 0 && index < data.Length ? data[index] : (byte)0;
}
