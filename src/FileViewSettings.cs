/*
 * Keeps one immutable set of display settings per shown file and stores it as a small JSON file.
 * Validated returns a copy with every ranged field forced into its accepted range. The store
 * applies Validated both before writing and after reading, so Load only ever hands back validated
 * values or null. Save writes to a temporary file and then moves it over the final name. Both
 * store operations swallow every exception: Load answers null and Save does nothing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace nfo_viewer;

/// <summary>Per-file render settings, remembered across runs keyed by what was shown.</summary>
internal sealed record FileViewSettings
{
    public string Font { get; init; } = string.Empty;
    public EncodingMode Encoding { get; init; }
    public int? Width { get; init; }
    public bool? NineSpacing { get; init; }
    public bool? LegacyAspect { get; init; }
    public bool PixelView { get; init; }
    /// <summary>
    /// JSON properties that are missing keep these initialisers, so a file that lacks ZoomIndex or
    /// FontSize loads them as 1 and 14.
    /// </summary>
    public int ZoomIndex { get; init; } = 1;
    public double FontSize { get; init; } = 14;
    public bool FitWidth { get; init; }
    public double PixelRow { get; init; }
    public double PixelColumn { get; init; }
    public double TextOffset { get; init; }
    public double TextHorizontalOffset { get; init; }

    /// <summary>
    /// Only fields with a range or a defined set of values are rewritten, and the bools pass
    /// through as they are. For example, Width 501 becomes null and FontSize 40 becomes 36.
    /// </summary>
    public FileViewSettings Validated() => this with
    {
        Font = Font ?? string.Empty,
        Encoding = Enum.IsDefined(Encoding) ? Encoding : default,
        Width = Width is >= 1 and <= AnsiDocumentRenderer.MaxWidth ? Width : null,
        ZoomIndex = Math.Clamp(ZoomIndex, 0, 4),
        FontSize = double.IsFinite(FontSize) ? Math.Clamp(FontSize, 8, 36) : 14,
        PixelRow = Positive(PixelRow),
        PixelColumn = Positive(PixelColumn),
        TextOffset = Positive(TextOffset),
        TextHorizontalOffset = Positive(TextHorizontalOffset),
    };

    /// <summary>
    /// NaN, both infinities and negative values all give 0, so -2.5 becomes 0 and 1.5 stays 1.5.
    /// </summary>
    private static double Positive(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;
}

/// <summary>Stores one settings file per key, named by the SHA-256 hash of the key.</summary>
internal sealed class FileViewSettingsStore(string? directory = null)
{
    private readonly string _directory = directory ?? AppData.PathFor("documents");

    /// <summary>
    /// The hex name is 64 uppercase characters, so any key, whatever characters it holds, maps to
    /// one flat file name inside the directory.
    /// </summary>
    private string PathFor(string key) => System.IO.Path.Combine(
        _directory,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".json");

    public FileViewSettings? Load(string key)
    {
        try
        {
            var path = PathFor(key);
            // Files larger than 16 KiB are ignored instead of read.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
            // A JSON literal null deserialises to null, which the ?. operator passes straight
            // through.
            return JsonSerializer.Deserialize<FileViewSettings>(File.ReadAllText(path))?.Validated();
        }
        catch { return null; }
    }

    public void Save(string key, FileViewSettings settings)
    {
        try
        {
            // The directory is created here, on the first save, not in the constructor.
            Directory.CreateDirectory(_directory);
            var path = PathFor(key);
            var temp = path + ".tmp";
            // Values are validated before serialising, so NaN and other out-of-range values never
            // reach the serialiser.
            File.WriteAllText(temp, JsonSerializer.Serialize(settings.Validated()));
            File.Move(temp, path, overwrite: true);
        }
        catch { }
    }
}
