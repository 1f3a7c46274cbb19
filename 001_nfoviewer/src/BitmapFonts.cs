/*
 * Lists the bitmap fonts the renderer offers, loading every embedded font resource together on
 * first use and caching the result. Lookup is by case-insensitive name. FromSauceName also accepts
 * IBM VGA names followed by a code-page number and maps them onto the base VGA fonts. Because all
 * fonts are built in one pass, one missing resource fails the whole load with
 * InvalidOperationException.
 */
using System.IO;
using System.Linq;

namespace nfo_viewer;

/// <summary>The monospace bitmap fonts an ANSI render can draw in. Each is 256 glyphs, 8 px wide,
/// one byte per row. The fonts are embedded resources.</summary>
internal static class BitmapFonts
{
    /// <summary>The name of the C64 PETSCII font.</summary>
    public const string C64Name = "C64 PETSCII";

    /// <summary>
    /// Order matters: the first entry becomes Default and ByName returns the first match. The IBM
    /// fonts map characters through CP437, while the Amiga and C64 fonts index directly.
    /// </summary>
    private static readonly Entry[] Catalog =
    [
        new("IBM VGA", "ibm_vga_8x16.bin", 16, false),
        // The same glyphs at 8 px tall, for the 50-line text mode.
        new("IBM VGA50", "ibm_vga_8x8.bin", 8, false),

        new("Amiga Topaz 1", "amiga_topaz_500.bin", 16, true),
        new("Amiga Topaz 1+", "amiga_topaz_500_plus.bin", 16, true),
        new("Amiga Topaz 2", "amiga_topaz_1200.bin", 16, true),
        new("Amiga Topaz 2+", "amiga_topaz_1200_plus.bin", 16, true),
        new("Amiga MicroKnight", "amiga_microknight.bin", 16, true),
        new("Amiga MicroKnight+", "amiga_microknight_plus.bin", 16, true),
        new("Amiga mOsOul", "amiga_mosoul.bin", 16, true),
        new("Amiga P0T-NOoDLE", "amiga_pot_noodle.bin", 16, true),

        new(C64Name, "c64_petscii.bin", 8, true),
    ];

    /// <summary>
    /// Lazy delays reading resources until a font is first needed; in its default mode the factory
    /// runs once even across threads, and a failure is cached and rethrown on every later access.
    /// </summary>
    private static readonly System.Lazy<BitmapFont[]> Loaded = new(() =>
        Catalog.Select(e => new BitmapFont(e.Name, e.Height, ReadResource(e.Resource), e.DirectIndex)).ToArray());

    /// <summary>Every font the renderer draws, the IBM VGA text mode first.</summary>
    public static IReadOnlyList<BitmapFont> All => Loaded.Value;

    /// <summary>The IBM VGA text mode font.</summary>
    public static BitmapFont Default => Loaded.Value[0];

    public static BitmapFont? ByName(string name) =>
        Loaded.Value.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The font a SAUCE record names in its TInfoS field. Returns null when the name isn't
    /// one this renderer has bitmaps for, so the caller keeps its default.</summary>
    public static BitmapFont? FromSauceName(string? sauceName)
    {
        if (string.IsNullOrWhiteSpace(sauceName)) return null;
        var name = sauceName.Trim();
        // An exact name is tried first, so a stored "IBM VGA50" never reaches the prefix checks.
        if (ByName(name) is { } exact) return exact;
        // Code-page variants such as "IBM VGA 437" map to the base font.
        if (name.StartsWith("IBM VGA50", StringComparison.OrdinalIgnoreCase) && IsCodePageSuffix(name[9..]))
            return ByName("IBM VGA50");
        // Reached only after the VGA50 test, because "IBM VGA50 437" would otherwise leave the
        // rest "50 437", which fails the code-page test.
        if (name.StartsWith("IBM VGA", StringComparison.OrdinalIgnoreCase) && IsCodePageSuffix(name[7..]))
            return ByName("IBM VGA");
        return null;
    }

    private static bool IsCodePageSuffix(string rest)
    {
        rest = rest.Trim();
        // Accepts an empty rest or up to four digits after trimming, such as " 437" or "850";
        // "437x" and "12345" are refused.
        return rest.Length == 0 || (rest.Length <= 4 && rest.All(char.IsAsciiDigit));
    }

    private static byte[] ReadResource(string file)
    {
        // The resource name is "Fonts." plus the catalog's file name; a missing resource throws
        // rather than giving a font with no glyphs.
        using var stream = typeof(BitmapFonts).Assembly.GetManifestResourceStream("Fonts." + file)
            ?? throw new InvalidOperationException("Missing embedded font resource Fonts." + file);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private sealed record Entry(string Name, string Resource, int Height, bool DirectIndex);
}
