/*
 * Walks a PETSCII byte stream once, keeping a cursor, reverse and character-set flags and a
 * current colour. Each printable byte is placed as a glyph index into a CellGrid, and its readable
 * form goes into a parallel list of text lines at the same position. Control bytes only change
 * that state and draw nothing. Both outputs are trimmed at the end and returned together.
 */
using System.Text;
using nfo_viewer.Images;

namespace nfo_viewer;

/// <summary>
/// Renders PETSCII art (.seq/.prg) to a 40-column grid. PETSCII is not a text encoding at all: some
/// bytes move the cursor, switch reverse video or the character set, or set the colour; the rest are
/// mapped to screen codes — see <see cref="ToScreenCode"/>.
///
/// Glyphs come from the C64 8x8 font. There are no attribute bytes, hence no iCE colours, no font
/// switching and no blinking.
/// </summary>
internal static class PetsciiDecoder
{
    public const int Columns = 40;
    public const int Rows = 25;

    private const int DefaultForeground = 14; // light blue on the classic PETSCII power-on screen

    private const int DefaultBackground = 0;

    public sealed record Result(AnsiRenderModel Model, string[] PlainLines);

    public static Result Decode(byte[] bytes, CancellationToken cancellationToken = default)
    {
        var grid = new CellGrid(Columns);
        // The background stays at palette entry 0 for the whole file; no byte changes it.
        uint background = Palettes.Vic2[DefaultBackground];
        // Held as a palette index and masked to 0..15 when drawn.
        int foreground = DefaultForeground;
        bool reverse = false;
        bool lowerCase = false;
        int column = 0;
        int row = 0;

        // The plain text is built from where the bytes land on the 40-column screen, not from the
        // source bytes around them.
        var text = new List<StringBuilder> { new() };

        foreach (byte code in bytes)
        {
            // Checked once per byte, so a long file can be abandoned between any two bytes.
            cancellationToken.ThrowIfCancellationRequested();
            switch (code)
            {
                case 0x08 or 0x09:
                    continue;
                // Reverse and colour survive the line break; only the cursor moves.
                case 0x0D or 0x8D: // RETURN, RETURN RVS
                    column = 0;
                    row++;
                    continue;
                case 0x12:
                    reverse = true;
                    continue;
                case 0x92:
                    reverse = false;
                    continue;
                case 0x0E:
                    lowerCase = true;
                    continue;
                case 0x8E:
                    lowerCase = false;
                    continue;
                // Home and clear both just move the cursor to 0,0; cells already drawn stay in the
                // grid and text until later output overwrites them.
                case 0x13 or 0x93:
                    column = 0;
                    row = 0;
                    continue;
                case 0x11:
                    // Down has no upper limit here; the row cap is checked only when the next
                    // character is drawn.
                    row++;
                    continue;
                case 0x91:
                    row = Math.Max(0, row - 1);
                    continue;
                case 0x1D:
                    // Right may push the column past 39; wrapping happens only when the next
                    // character is drawn.
                    column++;
                    continue;
                case 0x9D:
                    column = Math.Max(0, column - 1);
                    continue;
            }

            if (ColourOf(code) is { } colour)
            {
                foreground = colour;
                continue;
            }

            // Example: 0x41 gives screen code 1. With reverse on, that becomes 0x81, and with the
            // second set on the glyph is 0x81 + 256 = 385. BitmapFont draws that only if the C64
            // font has that many glyphs, else '?'.
            int screen = ToScreenCode(code);
            // Reverse video is the other half of the character ROM: the screen code XOR 128.
            if (reverse)
            {
                screen ^= 0x80;
            }
            int glyph = screen + (lowerCase ? 256 : 0); // second set of the ROM (lower case)

            // Wrapping is deferred: after a 40th character the column is 40, and a RETURN then
            // moves down one row, not two.
            if (column >= Columns)
            {
                column = 0;
                row++;
            }
            // Decoding stops at the same row limit CellGrid keeps.
            if (row >= AnsiDocumentRenderer.MaxRows)
            {
                break;
            }

            // The cell's char is a glyph index for the direct-index font, not a Unicode character,
            // and every drawn cell paints its background.
            grid.Put(row, column, (char)glyph, Palettes.Vic2[foreground & 0x0F], background, true);
            // Reverse is masked off for the text, so screen code 0x81 reads as 'A'.
            Write(text, column, row, Readable(screen & 0x7F, lowerCase));
            column++;
        }

        // Trailing spaces on each line and trailing empty lines are removed, keeping at least one
        // line.
        var plain = text.Select(sb => sb.ToString().TrimEnd()).ToList();
        while (plain.Count > 1 && plain[^1].Length == 0)
        {
            plain.RemoveAt(plain.Count - 1);
        }
        if (plain.Count == 0)
        {
            plain.Add(string.Empty);
        }

        return new Result(grid.ToModel(), plain.ToArray());
    }

    /// <summary>
    /// Pads the line with spaces up to x, then appends or overwrites. So x = 3 on an empty line
    /// gives three spaces and the character, and a later write at the same spot replaces it.
    /// </summary>
    private static void Write(List<StringBuilder> text, int x, int y, char ch)
    {
        while (text.Count <= y)
        {
            text.Add(new StringBuilder());
        }
        StringBuilder line = text[y];
        while (line.Length < x)
        {
            line.Append(' ');
        }
        if (line.Length == x)
        {
            line.Append(ch);
        }
        else
        {
            line[x] = ch;
        }
    }

    /// <summary>
    /// The screen-code half of PETSCII: the glyph index in the character ROM a C64 displays for a byte.
    /// Only bytes that reach here matter — controls and colour codes are handled first.
    /// </summary>
    public static int ToScreenCode(byte b) => b switch
    {
        >= 0x00 and <= 0x1F => b + 0x80, // 0x80-0x9f
        >= 0x20 and <= 0x3F => b,
        >= 0x40 and <= 0x5F => b - 0x40,
        >= 0x60 and <= 0x7F => b - 0x20,
        >= 0x80 and <= 0x9F => b + 0x40, // 0xc0-0xdf
        >= 0xA0 and <= 0xBF => b - 0x40,
        >= 0xC0 and <= 0xFE => b - 0x80,
        _ => 0x5E // 0xff: π
    };

    /// <summary>PETSCII colour codes, mapped to palette indices.</summary>
    private static int? ColourOf(byte b) => b switch
    {
        0x90 => 0,  // black
        0x05 => 1,  // white
        0x1C => 2,  // red
        0x9F => 3,  // cyan
        0x9C => 4,  // purple
        0x1E => 5,  // green
        0x1F => 6,  // blue
        0x9E => 7,  // yellow
        0x81 => 8,  // orange
        0x95 => 9,  // brown
        0x96 => 10, // light red
        0x97 => 11, // grey 1
        0x98 => 12, // grey 2
        0x99 => 13, // light green
        0x9A => 14, // light blue
        0x9B => 15, // grey 3
        _ => null
    };

    /// <summary>
    /// The readable character for a screen code, for the plain-text copy; <paramref name="shifted"/>
    /// turns the letters to lower case and reads screen codes 65 to 90 as capitals.
    /// </summary>
    private static char Readable(int screen, bool shifted) => screen switch
    {
        0 => '@',
        >= 1 and <= 26 => (char)((shifted ? 0x61 : 0x41) + screen - 1),
        27 => '[',
        28 => '£',
        29 => ']',
        30 => '↑',
        31 => '←',
        >= 32 and <= 63 => (char)screen, // space, punctuation and digits match ASCII
        >= 65 and <= 90 when shifted => (char)(0x41 + screen - 65), // the lower-case set's capitals
        _ => ' '
    };
}
