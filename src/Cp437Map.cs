/*
 * Converts between Unicode characters and CP437 glyph indices in both directions. ToChar maps a
 * raw byte to the character CP437 shows for it. ToGlyph reverses that through a 65536-entry table
 * built at type initialisation from the same strings, so a byte read with ToChar and looked up
 * with ToGlyph lands on the same glyph.
 */
namespace nfo_viewer;

/// <summary>
/// Unicode to CP437 glyph-index lookup. Fonts that are not direct-index are laid out in CP437 order, so
/// mapping a character is one array lookup and every such font shares the same idea of "this letter".
/// </summary>
internal static class Cp437Map
{
    public const int Fallback = '?';

    // CP437 0x80..0xFF, in order.
    private const string HighHalf = "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜ¢£¥₧ƒáíóúñÑªº¿⌐¬½¼¡«»░▒▓│┤╡╢╖╕╣║╗╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡÷≈°∙·√ⁿ²■\u00A0";

    // The pictures CP437 shows for 0x01..0x1F.
    private const string ControlGraphics = "☺☻♥♦♣♠•◘○◙♂♀♪♫☼►◄↕‼¶§▬↨↑↓→←∟↔▲▼";
    private const char House = '⌂'; // 0x7F

    /// <summary>
    /// Every char value is a valid index, so this never throws; characters with no mapping return
    /// '?'.
    /// </summary>
    public static int ToGlyph(char ch) => Table[ch];

    /// <summary>The Unicode character a raw byte stands for when it is read as CP437.</summary>
    public static char ToChar(byte b) => b switch
    {
        >= 0x80 => HighHalf[b - 0x80],
        >= 0x01 and <= 0x1F => ControlGraphics[b - 0x01],
        0x7F => House,
        _ => (char)b
    };

    /// <summary>
    /// Unicode→glyph lookup, built once. Besides the CP437 repertoire itself, a few look-alikes are
    /// redirected: β, μ and the ohm sign to their CP437 cells, hyphens, dashes and the division slash
    /// toward - / ─ / /, and curly quotes and the ellipsis toward ' " and .
    /// </summary>
    private static ushort[] BuildTable()
    {
        var table = new ushort[65536];
        Array.Fill(table, (ushort)Fallback);

        // Later writes win: the identity range comes first, then the control pictures, the house
        // and the high half, then the look-alikes. So U+0001 and ☺ both reach glyph 1.
        for (int i = 0; i < 128; i++)
        {
            table[i] = (ushort)i; // U+0000..007F -> itself
        }
        for (int i = 0; i < ControlGraphics.Length; i++)
        {
            table[ControlGraphics[i]] = (ushort)(0x01 + i);
        }
        table[House] = 0x7F;
        for (int i = 0; i < HighHalf.Length; i++)
        {
            table[HighHalf[i]] = (ushort)(0x80 + i);
        }

        // These overrides run last; e.g. the em dash goes to 0xC4, the cell whose HighHalf
        // character is ─.
        table['\u03B2'] = 0xE1; // β -> ß
        table['\u03BC'] = 0xE6; // μ -> µ
        table['\u2126'] = 0xEA; // Ω ohm sign -> Ω
        table['\u2215'] = '/'; // ∕ division slash
        table['\u2010'] = '-'; // ‐ hyphen
        table['\u2011'] = '-'; // ‑ non-breaking hyphen
        table['\u2013'] = '-'; // – en dash
        table['\u2014'] = 0xC4; // — em dash
        table['\u2018'] = '\''; // ‘ curly single opening quote
        table['\u2019'] = '\''; // ’ curly single closing quote
        table['\u201C'] = '"'; // “ curly double opening quote
        table['\u201D'] = '"'; // ” curly double closing quote
        table['\u2026'] = '.'; // … ellipsis
        return table;
    }

    private static readonly ushort[] Table = BuildTable();
}
