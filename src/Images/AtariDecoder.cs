/*
 * Recognises and decodes Atari ST Degas and NEOchrome pictures into pixel images. Identify guesses
 * the format from the first word, the length and the file extension. Decode sends AtariNeo to one
 * path and any other format to the Degas path. Both paths pick a screen mode from a header word
 * and read a 16-entry palette. They then hand the screen bytes to Paint, which gathers each scan
 * line's bit-planes and maps every pixel's plane bits through the palette. All byte access goes
 * through At, which gives zero out of range, so truncated data decodes with a zero-filled
 * remainder instead of throwing.
 */
using System;

namespace nfo_viewer.Images
{
    /// <summary>
    /// Decodes Atari ST "Degas" (<c>.pi1/.pi2/.pi3/.pc1/.pc2/.pc3</c>) and "NEOchrome"
    /// (<c>.neo</c>) raster art.
    /// </summary>
    /// <remarks>
    /// Both are the same bitplane screen dump — 32,000 bytes of plane-ordered pixel data plus a
    /// 32-byte palette — differing only in their header, so they share one decoder.
    /// </remarks>
    static class AtariDecoder
    {
        /// <summary>Bytes in one screen of any Atari ST screen mode.</summary>
        public const int ScreenBytes = 320 * 200 * 4 / 8;

        /// <summary>The uncompressed length of a Degas image: a two-byte mode word, the palette and the screen.</summary>
        public const int DegasFileSize = 2 + ScreenBytes + 32;

        /// <summary>A NEOchrome file is always 128 header bytes plus the screen.</summary>
        public const int NeoFileSize = 128 + ScreenBytes;

        /// <summary>
        /// Indexed by the mode word, which both decoders clamp to 2. Every mode fills exactly
        /// ScreenBytes: 320 x 4 / 8 x 200, 640 x 2 / 8 x 200 and 640 x 1 / 8 x 400 each come to
        /// 32,000.
        /// </summary>
        static readonly Mode[] Modes =
        {
            // Aspect is the pixel aspect used when the raster is shown.
            new(320, 200, 4, 1.2), // low resolution,    16 colours
            new(640, 200, 2, 2.4), // medium resolution, 4 colours
            new(640, 400, 1, 1.2)  // high resolution,   2 colours
        };

        /// <summary>
        /// Recognises a Degas or NEOchrome file.
        /// </summary>
        /// <remarks>
        /// Degas files carry no signature, so they are recognised by their mode word together
        /// with their length or their extension. NEOchrome files are recognised by their length,
        /// a zero flag word and a valid mode word, or failing that by their extension.
        /// </remarks>
        public static ArtFormat? Identify(byte[] bytes, string extension)
        {
            // Shorter data cannot hold a mode word and a 32-byte palette.
            if (bytes.Length < 2 + 32)
                return null;

            // Built from two bytes, so the value is 0 to 65535 and the bit-15 test below sees the
            // top bit of the word.
            int mode = BigEndian(bytes, 0);

            // Compressed Degas: a mode word of 0/1/2 with bit 15 set.
            if ((mode & 0x8000) != 0 && (mode & 0x7FFF) <= 2 && IsDegasExtension(extension))
                return ArtFormat.AtariDegas;

            // Degas is tried before NEOchrome. A file with a Degas extension and a mode word of 0
            // to 2 is therefore Degas even at NEOchrome's length.
            if (mode <= 2)
            {
                if (bytes.Length == DegasFileSize || IsDegasExtension(extension))
                    return ArtFormat.AtariDegas;
            }

            // NEOchrome's first word must be zero and its second word, the screen mode, 0 to 2.
            if (bytes.Length == NeoFileSize && mode == 0 && BigEndian(bytes, 2) <= 2)
                return ArtFormat.AtariNeo;

            // A NEOchrome file with a screen-mode word that is wrong but whose extension is not.
            if (extension == ".neo" && bytes.Length >= NeoFileSize)
                return ArtFormat.AtariNeo;

            return null;
        }

        /// <summary>
        /// Matched exactly, dot included and case-sensitive.
        /// </summary>
        static bool IsDegasExtension(string extension) =>
            extension is ".pi1" or ".pi2" or ".pi3" or ".pc1" or ".pc2" or ".pc3";

        // ------------------------------------------------------------------ //
        // Decoding
        // ------------------------------------------------------------------ //

        public static RasterImage Decode(byte[] bytes, ArtFormat format, System.Threading.CancellationToken cancellationToken = default) =>
            format == ArtFormat.AtariNeo
                ? DecodeNeo(bytes, cancellationToken)
                : DecodeDegas(bytes, cancellationToken);

        static RasterImage DecodeNeo(byte[] bytes, System.Threading.CancellationToken cancellationToken)
        {
            // A mode word above 2 falls back to high resolution instead of indexing past the
            // table.
            var mode = Modes[Math.Min(2, BigEndian(bytes, 2))];
            // The palette starts after the two header words; the screen starts at byte 128.
            uint[] palette = ReadPalette(bytes, offset: 4, colours: mode.Colours);

            // NEOchrome stores the screen uncompressed, with its planes interleaved word by word.
            PixelBuffer pixels = Paint(bytes, 128, mode, palette, planeMajor: false, cancellationToken);

            return new RasterImage(pixels, mode.Aspect, "NEOchrome (Atari ST)", mode.Colours, palette);
        }

        static RasterImage DecodeDegas(byte[] bytes, System.Threading.CancellationToken cancellationToken)
        {
            // Bit 15 marks a compressed screen and the low fifteen bits give the mode, so 0x8001
            // is compressed medium resolution.
            int word = BigEndian(bytes, 0);
            bool compressed = (word & 0x8000) != 0;
            var mode = Modes[Math.Min(2, word & 0x7FFF)];

            uint[] palette = ReadPalette(bytes, offset: 2, colours: mode.Colours);

            byte[] screen;
            int screenOffset;
            bool planeMajor;

            if (compressed)
            {
                // The compressed screen follows the mode word and the palette.
                screen = PackBits.Unpack(bytes, 2 + 32, ScreenBytes, out _, cancellationToken);
                // Unpack is asked for one full screen starting at byte 34, after the mode word and
                // palette. Painting starts at the first byte of the unpacked array, and Unpack's
                // second output is not used.
                screenOffset = 0;
                planeMajor = true; // the decompressed screen holds each plane's row whole
            }
            else
            {
                screen = bytes;
                // Uncompressed, the screen is read in place after the mode word and palette.
                screenOffset = 2 + 32;
                planeMajor = false; // interleaved: a word of each plane in turn
            }

            PixelBuffer pixels = Paint(screen, screenOffset, mode, palette, planeMajor, cancellationToken);

            return new RasterImage(pixels, mode.Aspect,
                compressed ? "DEGAS Elite (Atari ST)" : "DEGAS (Atari ST)", mode.Colours, palette);
        }

        /// <summary>The 16 entries of the Atari ST hardware palette, trimmed to the mode's count.</summary>
        static uint[] ReadPalette(byte[] bytes, int offset, int colours)
        {
            // All 16 words are read whatever the mode, so LooksLikeSte sees the full hardware set.
            var stWords = new ushort[16];
            for (int i = 0; i < 16; i++)
                stWords[i] = (ushort)BigEndian(bytes, offset + (i * 2));

            bool ste = Palettes.LooksLikeSte(stWords);

            // Sized to the mode's colour count: 16, 4 or 2, always a power of two as Paint's mask
            // needs. i & 15 keeps the index within the 16 words.
            var palette = new uint[Math.Max(colours, 2)];
            for (int i = 0; i < palette.Length; i++)
                palette[i] = Palettes.FromAtariWord(stWords[i & 15], ste);
            return palette;
        }

        /// <summary>
        /// Turns the bit-planes of a screen into pixels.
        /// </summary>
        /// <remarks>
        /// Each scan line is <c>BytesPerPlaneRow x Planes</c> bytes. A pixel takes one bit from
        /// each plane, plane 0 giving the lowest bit of the colour index.
        /// </remarks>
        static PixelBuffer Paint(byte[] data, int offset, Mode mode, uint[] palette, bool planeMajor,
                                 System.Threading.CancellationToken cancellationToken)
        {
            var pixels = new PixelBuffer(mode.Width, mode.Height);
            uint[] buffer = pixels.Pixels;

            var planeRow = new byte[mode.Planes][];
            for (int plane = 0; plane < mode.Planes; plane++)
                planeRow[plane] = new byte[mode.BytesPerPlaneRow];

            for (int y = 0; y < mode.Height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each line is 160 bytes in low and medium resolution and 80 in high, so
                // low-resolution line y starts at offset + 160 x y.
                int lineOffset = offset + (y * mode.BytesPerLine);

                GatherPlanes(data, lineOffset, mode, planeMajor, planeRow);

                // Pixels are stored row by row, pixel (x, y) at y x Width + x.
                int rowBase = y * mode.Width;
                for (int x = 0; x < mode.Width; x++)
                {
                    int colour = 0;
                    // Bit 7 of each byte is the leftmost of its eight pixels: x = 9 reads byte 1
                    // with mask 0x40.
                    int mask = 0x80 >> (x & 7);
                    int index = x >> 3;
                    for (int plane = 0; plane < mode.Planes; plane++)
                    {
                        // E.g. in low resolution, bits set in planes 0 and 2 give colour index 5.
                        if ((planeRow[plane][index] & mask) != 0)
                            colour |= 1 << plane;
                    }
                    // Every palette length is a power of two, so this mask keeps the index in
                    // range.
                    buffer[rowBase + x] = palette[colour & (palette.Length - 1)];
                }
            }

            return pixels;
        }

        /// <summary>Copies one scan line's bytes of each bit-plane into <paramref name="planeRow"/>.</summary>
        static void GatherPlanes(byte[] data, int lineOffset, Mode mode, bool planeMajor, byte[][] planeRow)
        {
            for (int p = 0; p < mode.Planes; p++)
            {
                byte[] row = planeRow[p];
                if (planeMajor)
                {
                    // each plane's row follows the previous plane's whole
                    for (int i = 0; i < mode.BytesPerPlaneRow; i++)
                        row[i] = At(data, lineOffset + (p * mode.BytesPerPlaneRow) + i);
                }
                else
                {
                    for (int i = 0; i < mode.BytesPerPlaneRow; i += 2)
                    {
                        // Interleaved lines store a two-byte word from each plane in turn. In low
                        // resolution, plane p's bytes i and i + 1 therefore sit at i x 4 + p x 2:
                        // plane 1's first word is at bytes 2 and 3, its second at 10 and 11.
                        int word = lineOffset + (i * mode.Planes) + (p * 2);
                        row[i] = At(data, word);
                        // Every mode's plane row has an even byte count, so this guard always
                        // holds for the modes in the table.
                        if (i + 1 < mode.BytesPerPlaneRow)
                            row[i + 1] = At(data, word + 1);
                    }
                }
            }
        }

        // ------------------------------------------------------------------ //
        // Byte helpers (big-endian throughout, as the Atari is a 68000)
        // ------------------------------------------------------------------ //

        static int BigEndian(byte[] bytes, int offset) =>
            (At(bytes, offset) << 8) | At(bytes, offset + 1);

        /// <summary>Reads a byte, giving zero past either end of the data.</summary>
        static byte At(byte[] bytes, int index) => index < 0 || index >= bytes.Length ? (byte)0 : bytes[index];

        /// <summary>
        /// Every mode's width is a multiple of 8, so BytesPerPlaneRow divides evenly.
        /// </summary>
        sealed record Mode(int Width, int Height, int Planes, double Aspect)
        {
            /// <summary>One screen line stores this many bytes of a single bit-plane.</summary>
            public int BytesPerPlaneRow => Width / 8;

            /// <summary>One scan line is every plane's row back to back.</summary>
            public int BytesPerLine => BytesPerPlaneRow * Planes;

            /// <summary>
            /// Two to the power of the plane count: 16, 4 or 2.
            /// </summary>
            public int Colours => 1 << Planes;
        }
    }
}
