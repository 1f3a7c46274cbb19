/*
 * Recognises Tundra Draw files by their nine-byte magic and decodes them into a character grid.
 * IsTundra only compares the magic, and Decode starts reading at the byte after it. Decode walks
 * the bytes once, keeping a cursor and two running colours. Each code-led record either moves the
 * cursor or sets colours, and every record except a move puts one character into a CellGrid, which
 * becomes the model at the end. A record cut short by the end of the data ends decoding with
 * whatever has been drawn so far.
 */
using System;
using System.Threading;

namespace nfo_viewer
{
    /// <summary>
    /// Decodes Tundra Draw files, which are recognised by their 9-byte magic.
    /// </summary>
    /// <remarks>
    /// After the magic the file is a stream of characters, some of them preceded by a code:
    /// <list type="bullet">
    /// <item><description><c>1</c> move — followed by a 4-byte row and a 4-byte column, both big-endian</description></item>
    /// <item><description><c>2</c> foreground — followed by the character and a 4-byte colour</description></item>
    /// <item><description><c>4</c> background — followed by the character and a 4-byte colour</description></item>
    /// <item><description><c>6</c> both — followed by the character, a 4-byte foreground and a 4-byte background</description></item>
    /// </list>
    /// Of each 4-byte colour the last three bytes are red, green and blue. The last colour set
    /// carries forward as the "current" colour for subsequent characters.
    /// </remarks>
    static class TundraDecoder
    {
        /// <summary>
        /// Used by Decode when it is given a width of zero or less.
        /// </summary>
        public const int DefaultWidth = 80;

        /// <summary>The magic that opens every Tundra Draw file.</summary>
        static readonly byte[] Header =
            { 0x18, (byte)'T', (byte)'U', (byte)'N', (byte)'D', (byte)'R', (byte)'A', (byte)'2', (byte)'4' };

        const int HeaderLength = 9;

        /// <summary>Move the cursor to a position given by two 4-byte big-endian values.</summary>
        const byte CodePosition = 0x01;

        /// <summary>
        /// Each colour code is followed by the character at offset 1 and its colour record or
        /// records from offset 2; ReadRgb reads only the last three bytes of each record.
        /// </summary>
        const byte CodeForeground = 0x02;
        const byte CodeBackground = 0x04;
        const byte CodeBoth = 0x06;

        /// <summary>
        /// Opaque black with 0xFF alpha; ReadRgb ORs this in, so every decoded colour is opaque.
        /// </summary>
        const uint Black = 0xFF000000u;

        public static bool IsTundra(byte[] bytes)
        {
            // Shorter data cannot hold the magic, and the loop would otherwise index past its end.
            if (bytes.Length < HeaderLength)
                return false;
            for (int i = 0; i < HeaderLength; i++)
                if (bytes[i] != Header[i])
                    return false;
            return true;
        }

        public static AnsiRenderModel Decode(byte[] bytes, int width, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (width <= 0)
                width = DefaultWidth;

            var grid = new CellGrid(width);

            // Tundra Draw starts with both colours black.
            uint foreground = Black;
            uint background = Black;
            int row = 0, col = 0;

            // Decode does not check the magic itself; it skips the first nine bytes whatever they
            // are.
            int at = HeaderLength;
            while (at < bytes.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A character past the right edge wraps to the next row.
                if (col == width)
                {
                    col = 0;
                    row++;
                }

                byte code = bytes[at];
                switch (code)
                {
                    case CodePosition:
                    {
                        // A move record is nine bytes: the code and two four-byte values, so at +
                        // 8 must be inside the data. E.g. 01 00 00 00 05 00 00 00 0A moves to row
                        // 5, column 10 when the width is above 10.
                        if (at + 8 >= bytes.Length)
                            return grid.ToModel();
                        // Rows are capped at 10000 and columns at width - 1, so a huge value can
                        // neither go negative in the int cast nor put the cursor past the right
                        // edge.
                        row = ClampRow(ReadU32BE(bytes, at + 1));
                        col = Math.Min(ClampCol(ReadU32BE(bytes, at + 5)), width - 1);
                        at += 9;
                        continue;
                    }

                    case CodeForeground:
                    {
                        // Six bytes: code, character and a four-byte colour. E.g. 02 41 00 FF 80
                        // 00 draws character 0x41 in 0xFFFF8000.
                        if (at + 5 >= bytes.Length)
                            return grid.ToModel();
                        byte ch = bytes[at + 1];
                        // The colour's first byte, at at + 2, is skipped; only bytes at + 3 to at
                        // + 5 are read.
                        foreground = ReadRgb(bytes, at + 3);
                        at += 6;
                        grid.Put(row, col, Cp437Map.ToChar(ch), foreground, background, true);
                        col++;
                        continue;
                    }

                    case CodeBackground:
                    {
                        if (at + 5 >= bytes.Length)
                            return grid.ToModel();
                        byte ch = bytes[at + 1];
                        background = ReadRgb(bytes, at + 3);
                        at += 6;
                        grid.Put(row, col, Cp437Map.ToChar(ch), foreground, background, true);
                        col++;
                        continue;
                    }

                    case CodeBoth:
                    {
                        // Ten bytes: code, character, then the foreground record at at + 2 and the
                        // background record at at + 6, each read from its second byte on.
                        if (at + 9 >= bytes.Length)
                            return grid.ToModel();
                        byte ch = bytes[at + 1];
                        foreground = ReadRgb(bytes, at + 3);
                        background = ReadRgb(bytes, at + 7);
                        at += 10;
                        grid.Put(row, col, Cp437Map.ToChar(ch), foreground, background, true);
                        col++;
                        continue;
                    }
                }

                // Any other byte is a character drawn in the current colours.
                // Codes 3 and 5 have no case of their own, so they are drawn as characters too.
                at++;
                grid.Put(row, col, Cp437Map.ToChar(code), foreground, background, true);
                col++;
            }

            return grid.ToModel();
        }

        /// <summary>Reads three bytes of red, green and blue as an opaque colour.</summary>
        static uint ReadRgb(byte[] bytes, int offset) =>
            Black | ((uint)bytes[offset] << 16) | ((uint)bytes[offset + 1] << 8) | bytes[offset + 2];

        /// <summary>
        /// Shifts in four bytes, most significant first, so 00 00 01 02 gives 258.
        /// </summary>
        static uint ReadU32BE(byte[] bytes, int offset) =>
            ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) |
            ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];

        static int ClampRow(uint value) => (int)Math.Min(value, AnsiDocumentRenderer.MaxRows);
        /// <summary>
        /// uint.MaxValue &gt;&gt; 2 still fits in an int, so the cast stays positive; Decode then
        /// narrows the column further to width - 1.
        /// </summary>
        static int ClampCol(uint value) => (int)Math.Min(value, uint.MaxValue >> 2);
    }
}
