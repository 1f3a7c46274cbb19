/*
 * Recognises XBin files by their five-byte magic and decodes them into a character grid, together
 * with any font the file carries. Decode reads the header fields, then the optional palette and
 * the optional font in that order, advancing a single offset past each. Where the character data
 * starts therefore depends on the flags. The data goes to DecodeRaw or DecodeCompressed, and both
 * feed character-and-attribute pairs into one Painter. The Painter owns the cursor and the grid
 * and reports when the declared height is filled, which stops both loops. A malformed header or a
 * missing palette or font throws InvalidDataException, while data that ends early leaves the rest
 * of the grid unpainted.
 */
using System;
using System.IO;
using System.Threading;

/// <summary>
/// Decoder for <c>.xb</c> — the Extended BIN format.
/// </summary>
/// <remarks>
/// <para>
/// An XBin is an 11-byte header (a 5-byte <c>XBIN\x1A</c> magic, a little-endian width and
/// height, a font size in scanlines and a flags byte), then optionally a 48-byte palette and
/// optionally a font, then the character data. The flags decide what follows:
/// </para>
/// <list type="bullet">
/// <item><term>bit 0</term><description>a <i>custom palette</i></description></item>
/// <item><term>bit 1</term><description>a <i>custom font</i> of font-size x 256 glyphs</description></item>
/// <item><term>bit 2</term><description>the data is <i>compressed</i> (RLE)</description></item>
/// <item><term>bit 3</term><description>no blink — bit 7 of each attribute is a
/// background intensity rather than a blink flag, giving 16 background colours</description></item>
/// <item><term>bit 4</term><description>512 characters — the font holds two banks of 256 glyphs,
/// of which only the first is used</description></item>
/// </list>
/// </remarks>
namespace nfo_viewer
{
    /// <summary>A decoded text-mode picture and, when the file brings one, its own font.</summary>
    internal sealed record DecodedArt(AnsiRenderModel Model, BitmapFont? EmbeddedFont);

    /// <summary>
    /// Stateless entry points; all per-file state lives in the Painter that Decode creates.
    /// </summary>
    internal static class XBinDecoder
    {
        /// <summary>The five-byte magic that opens every XBin.</summary>
        public const string Magic = "XBIN\x1A";

        /// <summary>
        /// The magic plus the width, height, font size and flags bytes; Decode refuses anything
        /// shorter.
        /// </summary>
        const int HeaderLength = 11;

        /// <summary>Sixteen palette entries of three 6-bit RGB components each.</summary>
        const int PaletteLength = 48;

        /// <summary>The font height used when the header gives <c>0</c>.</summary>
        const int DefaultFontSize = 16;

        /// <summary>The largest font height accepted; anything bigger is refused.</summary>
        const int MaxFontSize = 32;

        const int FlagPalette = 0x01;
        const int FlagFont = 0x02;
        const int FlagCompressed = 0x04;
        const int FlagNonBlink = 0x08;
        const int Flag512Chars = 0x10;

        public static bool IsXBin(byte[] bytes)
        {
            // Compares each byte with the char code of the magic, so only five bytes are needed
            // here; Decode separately requires the full eleven-byte header.
            if (bytes.Length < Magic.Length)
                return false;
            for (int i = 0; i < Magic.Length; i++)
                if (bytes[i] != Magic[i])
                    return false;
            return true;
        }

        public static DecodedArt Decode(byte[] bytes, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (bytes.Length < HeaderLength || !IsXBin(bytes))
                throw new InvalidDataException("Not an XBin file.");

            // ----- header -------------------------------------------------- //
            int width = bytes[5] | (bytes[6] << 8);
            // Both dimensions are little-endian words, so bytes 50 00 give 80. A zero height is
            // accepted: the Painter is full from the start, so the grid stays empty.
            int height = bytes[7] | (bytes[8] << 8);
            int fontSize = bytes[9];
            int flags = bytes[10];

            // Painter wraps only when its column equals the width, so with a width of zero the
            // cursor would never leave the first row.
            if (width == 0)
                throw new InvalidDataException("XBin header declares a zero width.");

            // A zero font size means the default height.
            if (fontSize == 0)
                fontSize = DefaultFontSize;
            // The check runs after the zero default, so stored values 1 to 32 pass and 33 to 255
            // throw.
            if (fontSize > MaxFontSize)
                throw new InvalidDataException($"XBin font size {fontSize} is out of range.");

            int at = HeaderLength;

            // ----- palette ------------------------------------------------- //
            // Without a palette of its own the file is drawn in the hardware palette.
            uint[] palette = AnsiDocumentRenderer.HardwarePalette;
            // The palette, font and data follow in this fixed order, so each part's offset depends
            // on the flags before it.
            if ((flags & FlagPalette) != 0)
            {
                if (at + PaletteLength > bytes.Length)
                    throw new InvalidDataException("XBin header declares a palette the file does not contain.");
                palette = ReadPalette(bytes, at);
                at += PaletteLength;
            }

            // ----- font ---------------------------------------------------- //
            BitmapFont? embeddedFont = null;
            if ((flags & FlagFont) != 0)
            {
                // With the 512-character flag the font holds 512 glyphs, so twice the bytes are
                // skipped. E.g. a 16-line font takes 4096 bytes, or 8192 with 512 characters.
                int glyphCount = (flags & Flag512Chars) != 0 ? 512 : 256;
                int fontLength = glyphCount * fontSize;
                if (at + fontLength > bytes.Length)
                    throw new InvalidDataException("XBin header declares a font the file does not contain.");

                // One byte per glyph scan line for 256 glyphs: 4096 bytes for a 16-line font. Only
                // the first bank is copied.
                var pixels = new byte[256 * fontSize];
                Array.Copy(bytes, at, pixels, 0, pixels.Length);
                embeddedFont = new BitmapFont("XBin", fontSize, pixels, false);
                at += fontLength;
            }

            // ----- data ---------------------------------------------------- //
            bool nonBlink = (flags & FlagNonBlink) != 0;
            var painter = new Painter(width, height, palette, nonBlink);

            if ((flags & FlagCompressed) != 0)
                DecodeCompressed(bytes, at, painter, cancellationToken);
            else
                DecodeRaw(bytes, at, painter, cancellationToken);

            return new DecodedArt(painter.Grid.ToModel(), embeddedFont);
        }

        /// <summary>Uncompressed data is two bytes per cell, until the picture is full or the file ends.</summary>
        static void DecodeRaw(byte[] bytes, int offset, Painter painter, CancellationToken cancellationToken)
        {
            // Each cell needs both bytes of its pair, so a lone trailing byte is ignored. The loop
            // also stops once the declared height is filled.
            for (; offset + 1 < bytes.Length && !painter.Full; offset += 2)
            {
                cancellationToken.ThrowIfCancellationRequested();
                painter.Paint(bytes[offset], bytes[offset + 1]);
            }
        }

        /// <summary>
        /// RLE: each run starts with a byte whose top two bits give the kind of run and whose
        /// low six bits give its length less one.
        /// </summary>
        static void DecodeCompressed(byte[] bytes, int offset, Painter painter, CancellationToken cancellationToken)
        {
            while (offset < bytes.Length && !painter.Full)
            {
                cancellationToken.ThrowIfCancellationRequested();

                byte descriptor = bytes[offset++];
                // E.g. descriptor 0xC2 is type 0xC0 with a count of 3.
                int type = descriptor & 0xC0;
                // Run lengths go from 1 to 64, since the six bits store one less than the length.
                int count = (descriptor & 0x3F) + 1;

                // Both are reset to -1 for each run, so a repeated value is read once at the run's
                // first cell and reused for the rest of the run.
                int ch = -1, attr = -1;
                for (int i = 0; i < count && !painter.Full; i++)
                {
                    switch (type)
                    {
                        case 0x00: // both distinct
                            // Every cell of this run reads its own character and attribute.
                            if (offset + 2 > bytes.Length)
                                return;
                            ch = bytes[offset];
                            attr = bytes[offset + 1];
                            offset += 2;
                            break;

                        case 0x40: // character repeated
                            // Only the first cell reads the character; after that each cell reads
                            // its own attribute.
                            if (ch < 0)
                            {
                                if (offset >= bytes.Length)
                                    return;
                                ch = bytes[offset++];
                            }
                            // A run that runs out of data ends decoding, leaving the remaining
                            // cells blank.
                            if (offset >= bytes.Length)
                                return;
                            attr = bytes[offset++];
                            break;

                        case 0x80: // attribute repeated
                            if (attr < 0)
                            {
                                if (offset >= bytes.Length)
                                    return;
                                attr = bytes[offset++];
                            }
                            if (offset >= bytes.Length)
                                return;
                            ch = bytes[offset++];
                            break;

                        default: // 0xC0: both repeated
                            if (ch < 0)
                            {
                                // E.g. C2 41 07 reads character 0x41 with attribute 7 once and
                                // paints it three times, using three bytes in all.
                                if (offset + 2 > bytes.Length)
                                    return;
                                ch = bytes[offset];
                                attr = bytes[offset + 1];
                                offset += 2;
                            }
                            // else: both already held, nothing to read
                            break;
                    }

                    // Every path that reaches here has set both values, so neither is still -1.
                    painter.Paint((byte)ch, (byte)attr);
                }
            }
        }

        /// <summary>
        /// XBin stores each component in six bits, so it is widened to eight by shifting in the
        /// top two bits.
        /// </summary>
        static uint[] ReadPalette(byte[] bytes, int offset)
        {
            // E.g. 63 becomes 252 | 3 = 255 and 42 becomes 168 | 2 = 170, so the six-bit range
            // spreads over 0 to 255. The mask keeps the result within a byte if a stored value is
            // above 63.
            int Expand(byte v) => ((v << 2) | (v >> 4)) & 0xFF;

            var palette = new uint[16];
            for (int i = 0; i < 16; i++)
            {
                int r = Expand(bytes[offset + i * 3]);
                int g = Expand(bytes[offset + i * 3 + 1]);
                int b = Expand(bytes[offset + i * 3 + 2]);
                // Packs the colour as 0xFFRRGGBB with full alpha.
                palette[i] = (uint)(0xFF000000 | (r << 16) | (g << 8) | b);
            }
            return palette;
        }

        /// <summary>Places one character-and-attribute pair and advances the cursor, wrapping at the width.</summary>
        sealed class Painter
        {
            readonly int _width;
            readonly int _height;
            readonly uint[] _palette;
            readonly bool _nonBlink;

            /// <summary>
            /// The cursor, which only Paint advances: left to right, then one row down.
            /// </summary>
            int _row, _col;

            public Painter(int width, int height, uint[] palette, bool nonBlink)
            {
                _width = width;
                _height = height;
                _palette = palette;
                _nonBlink = nonBlink;
                Grid = new CellGrid(width);
            }

            public CellGrid Grid { get; }

            /// <summary>
            /// True once the cursor has moved below the last declared row; both data loops stop on
            /// it.
            /// </summary>
            public bool Full => _row >= _height;

            public void Paint(byte ch, byte attr)
            {
                // The low nibble picks the foreground and the high nibble the background. E.g.
                // 0x9E gives foreground 14 and background 9, or background 1 when blink is on.
                int foreground = attr & 0x0F;
                int background = attr >> 4;
                if (!_nonBlink && background >= 8)
                    background -= 8; // the high bit is blink, not intensity

                // XBin characters are an ordinary 256-glyph IBM PC set.
                Grid.Put(_row, _col, Cp437Map.ToChar(ch), _palette[foreground], _palette[background], true);

                if (++_col == _width)
                {
                    _col = 0;
                    _row++;
                }
            }
        }
    }
}
