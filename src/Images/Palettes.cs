/*
 * Holds the fixed VIC-II and Spectrum color tables used by the decoders, and turns Atari palette
 * words into opaque colors. LooksLikeSte decides which of FromAtariWord's two channel scalings a
 * caller should use, by looking for any set STe low bit across the palette.
 */
using System.Collections.Generic;

namespace nfo_viewer.Images;

/// <summary>
/// Fixed platform palettes and color conversion helpers, all stored as
/// 0xAARRGGBB ints to match <see cref="PixelBuffer"/>.
/// </summary>
internal static class Palettes
{
    /// <summary>
    /// The 16 VIC-II colors.
    /// </summary>
    public static readonly uint[] Vic2 =
    [
        0xFF000000, 0xFFFFFFFF, 0xFF68372B, 0xFF70A4B2, 0xFF6F3D86, 0xFF588D43, 0xFF352879, 0xFFB8C76F,
        0xFF6F4F25, 0xFF433900, 0xFF9A6759, 0xFF444444, 0xFF6C6C6C, 0xFF9AD284, 0xFF6C5EB5, 0xFF959595
    ];

    /// <summary>
    /// ZX Spectrum 16: normal (0xD7) and bright (0xFF) levels on active
    /// channels, in ULA palette order
    /// (black, blue, red, magenta, green, cyan, yellow, white).
    /// </summary>
    public static readonly uint[] Spectrum =
    [
        0xFF000000, 0xFF0000D7, 0xFFD70000, 0xFFD700D7, 0xFF00D700, 0xFF00D7D7, 0xFFD7D700, 0xFFD7D7D7,
        0xFF000000, 0xFF0000FF, 0xFFFF0000, 0xFFFF00FF, 0xFF00FF00, 0xFF00FFFF, 0xFFFFFF00, 0xFFFFFFFF
    ];

    /// <summary>
    /// An Atari ST/STe palette word: one nibble each for red, green and blue.
    /// On the STe, bit 3 of a nibble is the channel's LSB and bits 2-0 its upper
    /// bits (0..15); the ST uses bits 2-0 only (0..7).
    /// </summary>
    public static uint FromAtariWord(ushort word, bool ste)
    {
        // STe example: nibble 0xF rebuilds 0b1111 = 15, and 15*17 = 255. ST example: nibble 0x7
        // gives 7*255/7 = 255 and nibble 0x3 gives 109, with bit 3 ignored.
        int Channel(int nibble) => ste ? ((nibble & 0b0111) << 1 | (nibble >> 3 & 1)) * 17 : (nibble & 0b0111) * 255 / 7;

        int r = Channel((word >> 8) & 0xF);
        int g = Channel((word >> 4) & 0xF);
        int b = Channel(word & 0xF);
        return (uint)(0xFF000000 | r << 16 | g << 8 | b);
    }

    /// <summary>
    /// True when any word sets an STe LSB bit (3, 7 or 11), which a plain ST
    /// palette leaves clear.
    /// </summary>
    public static bool LooksLikeSte(IReadOnlyList<ushort> words)
    {
        foreach (ushort word in words)
        {
            // One word with bit 3, 7 or 11 set is enough. An empty or all-zero list returns false
            // and is treated as plain ST.
            if (((word >> 3) & 1) != 0 || ((word >> 7) & 1) != 0 || ((word >> 11) & 1) != 0)
            {
                return true;
            }
        }

        return false;
    }
}
