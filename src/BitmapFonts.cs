/*
 * Keeps the fixed list of shipped character sets, loads them all from embedded resources on first
 * use, and finds one by menu name or by the font name in a SAUCE record. Every lookup goes through
 * the same lazily built array, so the first access to All, Default, ByName or FromSauceName reads
 * every resource. A missing or too-short resource throws at that point.
 */
using System.IO;

namespace nfo_viewer;

/// <summary>
/// The character-set catalogue. Order here is the order of the View ▸ Character Set menu; index 0 is
/// the default and, like the "None" palette, is never suggested from SAUCE.
/// </summary>
internal static class BitmapFonts
{
    /// <summary>The PETSCII set, named so <see cref="PetsciiDecoder"/> can find it.</summary>
    public const string C64Name = "C64 PETSCII";

    /// <summary>
    /// Height must match the resource's layout, since BitmapFont divides the byte count by it.
    /// </summary>
    private sealed record Entry(string Name, string Resource, int Height, bool DirectIndex);

    private static readonly Entry[] Catalog =
    [
        new("IBM VGA", "ibm_vga_8x16.bin", 16, false),
        new("IBM VGA50", "ibm_vga_8x8.bin", 8, false),

        new("Amiga Topaz 1", "amiga_topaz_500.bin", 16, DirectIndex: true),
        new("Amiga Topaz 1+", "amiga_topaz_500_plus.bin", 16, DirectIndex: true),
        new("Amiga Topaz 2", "amiga_topaz_1200.bin", 16, DirectIndex: true),
        new("Amiga Topaz 2+", "amiga_topaz_1200_plus.bin", 16, DirectIndex: true),
        new("Amiga MicroKnight", "amiga_microknight.bin", 16, DirectIndex: true),
        new("Amiga MicroKnight+", "amiga_microknight_plus.bin", 16, DirectIndex: true),
        new("Amiga mOsOul", "amiga_mosoul.bin", 16, DirectIndex: true),
        new("Amiga P0T-NOoDLE", "amiga_pot_noodle.bin", 16, DirectIndex: true),

        new(C64Name, "c64_petscii.bin", 8, DirectIndex: true)
    ];

    private static readonly Lazy<BitmapFont[]> Loaded = new(() =>
        Catalog.Select(e => new BitmapFont(e.Name, e.Height, ReadResource(e.Resource), e.DirectIndex)).ToArray());

    /// <summary>Every shipped character set, default first.</summary>
    public static IReadOnlyList<BitmapFont> All => Loaded.Value;

    public static BitmapFont Default => Loaded.Value[0];

    /// <summary>
    /// Case-insensitive, returning the first match in catalogue order, or null.
    /// </summary>
    public static BitmapFont? ByName(string name) =>
        Loaded.Value.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps a SAUCE TInfoS font name to a shipped set. SAUCE names are variable-length strings written by
    /// old tools, so besides the exact names the de-facto "IBM VGA" / "IBM VGA50" spellings with a codepage
    /// suffix ("IBM VGA 437", "IBM VGA50 866", …) are accepted. Other names return null.
    /// </summary>
    public static BitmapFont? FromSauceName(string? sauceName)
    {
        if (string.IsNullOrWhiteSpace(sauceName))
        {
            return null;
        }
        // Surrounding blanks are trimmed, so a padded record still matches an exact name first.
        string name = sauceName.Trim();
        if (ByName(name) is { } exact)
        {
            return exact;
        }
        // 9 is the length of "IBM VGA50": "IBM VGA50 866" leaves " 866", which trims to three
        // digits and selects IBM VGA50. This test must come first, because "IBM VGA501" would
        // otherwise pass the next test as IBM VGA with suffix "501".
        if (name.StartsWith("IBM VGA50", StringComparison.OrdinalIgnoreCase) &&
            IsCodePageSuffix(name[9..]))
        {
            return ByName("IBM VGA50");
        }
        // 7 is the length of "IBM VGA", so "IBM VGA 437" leaves "437" and selects IBM VGA, while
        // "IBM VGA 12345" has too many digits and yields null.
        if (name.StartsWith("IBM VGA", StringComparison.OrdinalIgnoreCase) &&
            IsCodePageSuffix(name[7..]))
        {
            return ByName("IBM VGA");
        }
        return null;
    }

    /// <summary>
    /// Accepts an empty remainder or one to four ASCII digits after trimming.
    /// </summary>
    private static bool IsCodePageSuffix(string rest) =>
        (rest = rest.Trim()).Length == 0 || (rest.Length <= 4 && rest.All(char.IsAsciiDigit));

    /// <summary>
    /// Resources are named "Fonts." plus the catalogue file name; the whole stream is copied into a
    /// new array.
    /// </summary>
    private static byte[] ReadResource(string file)
    {
        var assembly = typeof(BitmapFonts).Assembly;
        using Stream stream = assembly.GetManifestResourceStream("Fonts." + file)
            ?? throw new InvalidOperationException($"Missing embedded font resource Fonts.{file}");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
