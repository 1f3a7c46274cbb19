/*
 * Converts between CP437 bytes and Unicode in both directions. ToChar turns a screen byte into a
 * printable character, and ToGlyph looks a character up in a 65,536-entry table built once when
 * the type loads. The table is filled from the same strings ToChar reads, so a character from
 * ToChar returns to its own byte unless a later assignment overwrote that slot. HighHalf must hold
 * 128 characters and ControlGraphics 31 for ToChar's indexing to stay in range.
 */
namespace nfo_viewer;

/// <summary>
/// Unicode-to-CP437 for drawing text through a bitmap font that only carries the 256 glyphs.
/// Characters with no CP437 slot draw as <see cref="Fallback"/>.
/// </summary>
internal static class Cp437Map
{
    /// <summary>Anything with no CP437 slot (CJK, emoji) draws as this.</summary>
    public const int Fallback = (int)'?';

    // CP437's high half, bytes $80..$FF (hardware data, not prose).
    private const string HighHalf = "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜ¢£¥₧ƒáíóúñÑªº¿⌐¬½¼¡«»░▒▓│┤╡╢╖╕╣║╗╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡÷≈°∙·√ⁿ²■\u00A0";

    /// <summary>The CP437 control-graphics at $01..$1F.</summary>
    private const string ControlGraphics = "☺☻♥♦♣♠•◘○◙♂♀♪♫☼►◄↕‼¶§▬↨↑↓→←∟↔▲▼";

    private const char House = '⌂';

    /// <summary>
    /// Any char is a valid index into the table, so the lookup cannot fail; unmapped characters
    /// give '?'.
    /// </summary>
    public static int ToGlyph(char ch) => Table[ch];

    /// <summary>The glyph a CP437 byte draws in the hardware font, control graphics at their slots.</summary>
    public static char ToChar(byte b) => b switch
    {
        >= 128 => HighHalf[b - 128],
        >= 1 and <= 31 => ControlGraphics[b - 1],
        127 => House,
        _ => (char)b,
    };

    private static ushort[] BuildTable()
    {
        var t = new ushort[65536];
        // Every slot starts as '?', and each later pass overwrites earlier ones.
        Array.Fill(t, (ushort)Fallback);
        for (int i = 0; i < 128; i++) t[i] = (ushort)i;
        for (int i = 0; i < ControlGraphics.Length; i++) t[ControlGraphics[i]] = (ushort)(i + 1);
        t[House] = 127;
        for (int i = 0; i < HighHalf.Length; i++) t[HighHalf[i]] = (ushort)(128 + i);

        // Look-alikes that have no slot of their own in the tables above.
        t['\u03B2'] = 0xE1; // GREEK SMALL LETTER BETA
        t['\u03BC'] = 0xE6; // GREEK SMALL LETTER MU
        t['\u2126'] = 0xEA; // OHM SIGN
        t['\u2215'] = (ushort)'/'; // DIVISION SLASH
        // Hyphens and dashes.
        t['‐'] = (ushort)'-';
        t['‑'] = (ushort)'-';
        t['–'] = (ushort)'-';
        // The em dash goes to CP437 slot 0xC4 instead of '-', while the shorter dashes above fold
        // to the ASCII hyphen.
        t['—'] = 0xC4;
        // Curly quotes and the ellipsis fold to their ASCII twins: CP437 has no slot for them.
        t['\u2018'] = t['\u2019'] = (ushort)'\'';
        t['\u201C'] = t['\u201D'] = (ushort)'"';
        t['…'] = (ushort)'.';
        return t;
    }

    private static readonly ushort[] Table = BuildTable();
}
