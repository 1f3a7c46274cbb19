/*
 * Renders a headerless Spectrum screen one scanline at a time. Each row's bitmap offset comes from
 * the interleaved BitmapAddress formula, and its attribute row comes from the 8-pixel cell row.
 * Every set bit takes the cell's ink color and every clear bit its paper color. Reads past the end
 * yield zero, so the missing part of a short file draws as black.
 */
using System;
using System.Threading;

namespace nfo_viewer.Images;

/// <summary>
/// ZX Spectrum 48K SCR: a 6 KB bitmap plus a 768-byte attribute plane, where
/// every 8x8 cell carries ink, paper, BRIGHT and FLASH. There is no header;
/// ImageSniffer recognizes the file by its exact <see cref="FileSize"/>.
/// https://worldofspectrum.org/faq/reference/screenmemorylayout.htm
/// </summary>
internal static class SpectrumDecoder
{
    public const int Width = 256;
    public const int Height = 192;
    public const int BitmapBytes = Width * Height / 8;
    public const int AttributeBytes = Width / 8 * Height / 8;
    public const int FileSize = BitmapBytes + AttributeBytes;
    public const double Aspect = 1.0;

    public static RasterImage Decode(byte[] bytes, CancellationToken cancellationToken = default)
    {
        var buffer = new PixelBuffer(Width, Height);
        uint[] pixels = buffer.Pixels;

        for (int y = 0; y < Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Example: y=65 gives 0x800 + 0x100 + 0 = 2304, the sum of its third, pixel-row and
            // cell-row parts.
            int bitmapRow = BitmapAddress(y);
            // Each attribute row serves eight scanlines of 32 cells, so y=100 reads its attributes
            // from BitmapBytes + 12*32.
            int attributeRow = BitmapBytes + (y >> 3) * 32;

            for (int cx = 0; cx < Width / 8; cx++)
            {
                byte cell = At(bytes, bitmapRow + cx);
                byte attribute = At(bytes, attributeRow + cx);

                // Bit 6 is BRIGHT and moves both indices into the bright half of the palette. Bits
                // 0-2 are ink and bits 3-5 are paper. Example: 0x47 gives ink 7+8 = 15 and paper
                // 0+8 = 8.
                int brightOffset = (attribute & 0b_0100_0000) != 0 ? 8 : 0;
                uint ink = Palettes.Spectrum[(attribute & 0b111) + brightOffset];
                uint paper = Palettes.Spectrum[((attribute >> 3) & 0b111) + brightOffset];

                int pixel = y * Width + cx * 8;
                for (int x = 0; x < 8; x++)
                {
                    pixels[pixel + x] = (cell & (0x80 >> x)) != 0 ? ink : paper;
                }
            }
        }

        return new RasterImage(buffer, Aspect, "ZX Spectrum screen", ColorCount: 15, Palettes.Spectrum);
    }

    /// <summary>
    /// Byte offset of scanline <paramref name="y"/> in the bitmap plane: the
    /// screen third, then the pixel row within the cell, then the cell row.
    /// https://justsolve.archiveteam.org/wiki/ZX_Spectrum_screen_format
    /// </summary>
    public static int BitmapAddress(int y) => (y & 0xC0) << 5 | (y & 0b_111) << 8 | (y & 0b_0011_1000) << 2;

    private static byte At(byte[] bytes, int index) => index < 0 || index >= bytes.Length ? (byte)0 : bytes[index];
}
