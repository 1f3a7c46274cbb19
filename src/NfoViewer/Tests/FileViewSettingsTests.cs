/*
 * Checks how FileViewSettings.Validated pulls each field back into range, and how
 * FileViewSettingsStore writes and reads one JSON file per key. xUnit builds a new instance for
 * every test, so each test gets its own store over a fresh temporary directory, and Dispose
 * deletes that directory afterwards. The store creates its directory only when Save runs, so Load
 * tests can start from nothing. The corrupt-file and blocked-folder tests rebuild the store's file
 * name themselves, the uppercase hex SHA-256 of the UTF-8 key plus ".json", so they can plant
 * content exactly where Load or Save will look.
 */
using System.IO;
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class FileViewSettingsTests : IDisposable
{
    private readonly string _directory;
    private readonly FileViewSettingsStore _store;

    public FileViewSettingsTests()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
        // directory name.
        _directory = Path.Combine(Path.GetTempPath(), "nfo-viewer-settings-" + Guid.NewGuid().ToString("N"));
        _store = new FileViewSettingsStore(_directory);
    }

    public void Dispose()
    {
        // Tests that only call Load never create the directory, so it may not exist here.
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    #region Validated

    /// <summary>
    /// 0 and 501 sit just outside the accepted 1..500 range, and null stays null. The int extremes
    /// show that the range pattern decides the result, with no arithmetic involved.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(0)]
    [InlineData(501)]
    [InlineData(int.MaxValue)]
    [InlineData(int.MinValue)]
    public void Validated_WidthOutsideRange_Nulls(int? width)
    {
        var validated = new FileViewSettings { Width = width }.Validated();
        Assert.Null(validated.Width);
    }

    /// <summary>
    /// Both ends of 1..500 are inclusive.
    /// </summary>
    [Theory]
    [InlineData(1, 1)]
    [InlineData(80, 80)]
    [InlineData(500, 500)]
    public void Validated_WidthInRange_PreservesValue(int width, int expected)
    {
        var validated = new FileViewSettings { Width = width }.Validated();
        Assert.Equal(expected, validated.Width);
    }

    /// <summary>
    /// Math.Clamp(ZoomIndex, 0, 4) turns 5 and 99 into 4, turns -1 and int.MinValue into 0, and
    /// passes values inside the range through unchanged.
    /// </summary>
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 0)]
    [InlineData(2, 2)]
    [InlineData(4, 4)]
    [InlineData(5, 4)]
    [InlineData(99, 4)]
    [InlineData(int.MinValue, 0)]
    public void Validated_ZoomIndexClampsIntoZeroThroughFour(int zoom, int expected)
    {
        var validated = new FileViewSettings { ZoomIndex = zoom }.Validated();
        Assert.Equal(expected, validated.ZoomIndex);
    }

    /// <summary>
    /// Finite sizes clamp into 8..36: -50 and 0 rise to 8, and 999 falls to 36.
    /// </summary>
    [Theory]
    [InlineData(-50, 8)]
    [InlineData(0, 8)]
    [InlineData(14, 14)]
    [InlineData(36, 36)]
    [InlineData(999, 36)]
    public void Validated_FontSizeClampsIntoEightThroughThirtySix(double fontSize, double expected)
    {
        var validated = new FileViewSettings { FontSize = fontSize }.Validated();
        Assert.Equal(expected, validated.FontSize);
    }

    /// <summary>
    /// Math.Clamp would leave NaN as NaN, because every comparison with it is false. Validated
    /// therefore tests IsFinite first and falls back to 14.
    /// </summary>
    [Fact]
    public void Validated_NonFiniteFontSizeResetsToFourteen()
    {
        var validated = new FileViewSettings { FontSize = double.NaN }.Validated();
        Assert.Equal(14d, validated.FontSize);
    }

    /// <summary>
    /// Clamping alone would turn positive infinity into 36. The IsFinite check resets it to 14
    /// instead, and this test pins that.
    /// </summary>
    [Fact]
    public void Validated_PositiveInfinityFontSizeResetsToFourteen()
    {
        var validated = new FileViewSettings { FontSize = double.PositiveInfinity }.Validated();
        Assert.Equal(14d, validated.FontSize);
    }

    /// <summary>
    /// The four offset fields share one helper, Positive, so each gets the same three cases: a
    /// value below zero becomes 0, and zero and positive values stay.
    /// </summary>
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    public void Validated_PixelRowClampsNegativeToZero(double pixelRow, double expected)
    {
        var validated = new FileViewSettings { PixelRow = pixelRow }.Validated();
        Assert.Equal(expected, validated.PixelRow);
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    public void Validated_PixelColumnClampsNegativeToZero(double pixelColumn, double expected)
    {
        var validated = new FileViewSettings { PixelColumn = pixelColumn }.Validated();
        Assert.Equal(expected, validated.PixelColumn);
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    public void Validated_TextOffsetClampsNegativeToZero(double textOffset, double expected)
    {
        var validated = new FileViewSettings { TextOffset = textOffset }.Validated();
        Assert.Equal(expected, validated.TextOffset);
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    public void Validated_TextHorizontalOffsetClampsNegativeToZero(double textHorizontalOffset, double expected)
    {
        var validated = new FileViewSettings { TextHorizontalOffset = textHorizontalOffset }.Validated();
        Assert.Equal(expected, validated.TextHorizontalOffset);
    }

    /// <summary>
    /// Every non-finite offset becomes 0, including positive infinity, which Math.Max alone would
    /// keep.
    /// </summary>
    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(double.NegativeInfinity)]
    public void Validated_NonPositivePixelRowResetsToZero(double pixelRow)
    {
        var validated = new FileViewSettings { PixelRow = pixelRow }.Validated();
        Assert.Equal(0d, validated.PixelRow);
    }

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(double.NegativeInfinity)]
    public void Validated_NonPositivePixelColumnResetsToZero(double pixelColumn)
    {
        var validated = new FileViewSettings { PixelColumn = pixelColumn }.Validated();
        Assert.Equal(0d, validated.PixelColumn);
    }

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(double.NegativeInfinity)]
    public void Validated_NonPositiveTextOffsetResetsToZero(double textOffset)
    {
        var validated = new FileViewSettings { TextOffset = textOffset }.Validated();
        Assert.Equal(0d, validated.TextOffset);
    }

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(double.NegativeInfinity)]
    public void Validated_NonPositiveTextHorizontalOffsetResetsToZero(double textHorizontalOffset)
    {
        var validated = new FileViewSettings { TextHorizontalOffset = textHorizontalOffset }.Validated();
        Assert.Equal(0d, validated.TextHorizontalOffset);
    }

    [Fact]
    public void Validated_NullFontBecomesEmptyString()
    {
        // null! gets past the non-null annotation, mimicking a JSON document that holds "Font":
        // null.
        var settings = new FileViewSettings { Font = null! };
        var validated = settings.Validated();
        Assert.Equal(string.Empty, validated.Font);
    }

    /// <summary>
    /// The empty string already passes and is kept as it is.
    /// </summary>
    [Theory]
    [InlineData("Consolas", "Consolas")]
    [InlineData("Courier New", "Courier New")]
    [InlineData("", "")]
    public void Validated_FontPreservesExistingString(string font, string expected)
    {
        var validated = new FileViewSettings { Font = font }.Validated();
        Assert.Equal(expected, validated.Font);
    }

    [Fact]
    public void Validated_PreservesEveryValidFieldAndLeavesNothingElseTouched()
    {
        // Every value here is inside its range, and Validated never touches the nullable bools, so
        // the copy must equal the input field for field.
        var settings = new FileViewSettings
        {
            Font = "Test Font",
            Encoding = default(EncodingMode),
            Width = 132,
            NineSpacing = true,
            LegacyAspect = false,
            PixelView = true,
            ZoomIndex = 3,
            FontSize = 16d,
            FitWidth = true,
            PixelRow = 2d,
            PixelColumn = 1d,
            TextOffset = 0.5d,
            TextHorizontalOffset = 0.25d,
        };
        var validated = settings.Validated();
        Assert.Equal("Test Font", validated.Font);
        Assert.Equal(default(EncodingMode), validated.Encoding);
        Assert.Equal(132, validated.Width);
        Assert.True(validated.NineSpacing);
        Assert.False(validated.LegacyAspect);
        Assert.True(validated.PixelView);
        Assert.Equal(3, validated.ZoomIndex);
        Assert.Equal(16d, validated.FontSize);
        Assert.True(validated.FitWidth);
        Assert.Equal(2d, validated.PixelRow);
        Assert.Equal(1d, validated.PixelColumn);
        Assert.Equal(0.5d, validated.TextOffset);
        Assert.Equal(0.25d, validated.TextHorizontalOffset);
    }

    #endregion Validated

    #region Store — Save then Load roundtrip

    [Fact]
    public void SaveThenLoad_Roundtrips()
    {
        // Save and Load each run Validated, and every value here is in range, so the JSON round
        // trip must return them unchanged, fractional doubles included.
        var settings = new FileViewSettings
        {
            Font = "DOS",
            Encoding = default(EncodingMode),
            Width = 80,
            NineSpacing = true,
            LegacyAspect = true,
            PixelView = false,
            ZoomIndex = 2,
            FontSize = 18d,
            FitWidth = true,
            PixelRow = 0.5d,
            PixelColumn = 0.25d,
            TextOffset = 1d,
            TextHorizontalOffset = 0.75d,
        };
        // The key can be any string, because the store hashes it into the file name.
        _store.Save("artifact-key-1", settings);
        var loaded = _store.Load("artifact-key-1");
        Assert.NotNull(loaded);
        Assert.Equal(settings.Font, loaded.Font);
        Assert.Equal(settings.Encoding, loaded.Encoding);
        Assert.Equal(settings.Width, loaded.Width);
        Assert.Equal(settings.NineSpacing, loaded.NineSpacing);
        Assert.Equal(settings.LegacyAspect, loaded.LegacyAspect);
        Assert.Equal(settings.PixelView, loaded.PixelView);
        Assert.Equal(settings.ZoomIndex, loaded.ZoomIndex);
        Assert.Equal(settings.FontSize, loaded.FontSize);
        Assert.Equal(settings.FitWidth, loaded.FitWidth);
        Assert.Equal(settings.PixelRow, loaded.PixelRow);
        Assert.Equal(settings.PixelColumn, loaded.PixelColumn);
        Assert.Equal(settings.TextOffset, loaded.TextOffset);
        Assert.Equal(settings.TextHorizontalOffset, loaded.TextHorizontalOffset);
    }

    [Fact]
    public void SaveThenLoad_AppliesValidatedOnTheWayOut()
    {
        // Worked case: width 999 becomes null, zoom 999 becomes 4, NaN becomes 14, and -5 becomes
        // 0.
        var hostile = new FileViewSettings
        {
            Width = 999,
            ZoomIndex = 999,
            FontSize = double.NaN,
            PixelRow = -5,
        };
        // Save validates before it serialises, so the file already holds the clamped values.
        // System.Text.Json's default options throw on NaN, and Save would swallow that and write
        // nothing.
        _store.Save("artifact-key-clamp", hostile);
        var loaded = _store.Load("artifact-key-clamp");
        Assert.NotNull(loaded);
        Assert.Null(loaded.Width);
        Assert.Equal(4, loaded.ZoomIndex);
        Assert.Equal(14d, loaded.FontSize);
        Assert.Equal(0d, loaded.PixelRow);
    }

    #endregion Store — Save then Load roundtrip

    #region Store — Load

    [Fact]
    public void Load_Missing_ReturnsNull()
    {
        // Neither the file nor the directory exists, so the File.Exists check fails and Load
        // returns null without throwing.
        Assert.Null(_store.Load("never-saved"));
    }

    [Fact]
    public void Load_CorruptJson_ReturnsNull()
    {
        Directory.CreateDirectory(_directory);
        var key = "corrupt-key";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        // The deserialiser throws on this text, and Load's catch turns that into null.
        File.WriteAllText(Path.Combine(_directory, hash + ".json"), "{ not valid json");
        Assert.Null(_store.Load(key));
    }

    #endregion Store — Load

    #region Store — Save

    [Fact]
    public void Save_ExceptionInFolder_DoesNotThrow()
    {
        Directory.CreateDirectory(_directory);
        var key = "save-throw-key";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        // A directory now sits at the settings file's path, so the final move in Save cannot
        // replace it. The test requires that failure to be swallowed.
        Directory.CreateDirectory(Path.Combine(_directory, hash + ".json"));
        var exception = Record.Exception(() => _store.Save(key, new FileViewSettings { Font = "still fine" }));
        Assert.Null(exception);
    }

    [Fact]
    public void Save_DistinctKeys_WriteDistinctFiles()
    {
        _store.Save("key-a", new FileViewSettings { Font = "Consolas" });
        _store.Save("key-b", new FileViewSettings { Font = "Courier New" });
        var loadedA = _store.Load("key-a");
        var loadedB = _store.Load("key-b");
        Assert.NotNull(loadedA);
        Assert.NotNull(loadedB);
        Assert.Equal("Consolas", loadedA.Font);
        Assert.Equal("Courier New", loadedB.Font);
        // Distinct keys hash to distinct names. The *.json pattern does not match a ".json.tmp"
        // name, so only finished files are counted.
        Assert.Equal(2, Directory.GetFiles(_directory, "*.json").Length);
    }

    [Fact]
    public void Save_SameKey_OverwritesExistingFile()
    {
        _store.Save("same-key", new FileViewSettings { Font = "first" });
        // The second Save moves its temp file over the first with overwrite set, so the later
        // value wins.
        _store.Save("same-key", new FileViewSettings { Font = "second" });
        var loaded = _store.Load("same-key");
        Assert.NotNull(loaded);
        Assert.Equal("second", loaded.Font);
    }

    [Fact]
    public void Save_LeavesNoTempFileBehindAfterSuccess()
    {
        _store.Save("tmp-cleanup-key", new FileViewSettings { Font = "x" });
        // A successful Save renames the temp file onto the final name, so no .tmp name remains.
        Assert.Empty(Directory.GetFiles(_directory, "*.tmp"));
    }

    #endregion Store — Save
}
