/*
 * Keeps the choices that apply to every file - default font, spacing, aspect, view, CRT, gallery,
 * zoom, baud rate and theme - in one JSON file next to the rest of the app's state. Load answers
 * the defaults when the file is missing, unreadable or malformed; Save writes a temporary file and
 * moves it over the old one, and swallows any failure.
 */
using System.IO;
using System.Text.Json;

namespace nfo_viewer;

/// <summary>Global view preferences; MainWindow saves them whenever the user changes one.</summary>
internal sealed class ViewPreferences
{
    private static string FilePath => AppData.PathFor("preferences.json");

    /// <summary>A BitmapFont name; empty means automatic.</summary>
    public string Font { get; set; } = string.Empty;
    /// <summary>Null follows the file's SAUCE record.</summary>
    public bool? NineSpacing { get; set; }
    public bool? LegacyAspect { get; set; }
    public bool PixelView { get; set; }
    public bool Crt { get; set; }
    public bool Gallery { get; set; }
    /// <summary>Index into MainWindow's pixel zoom levels; 1 is ×1.</summary>
    public int ZoomIndex { get; set; } = 1;
    public int Baud { get; set; } = AnsiPlayer.DefaultBaud;
    /// <summary>A ThemeInfo Id; unknown or empty gives the default theme.</summary>
    public string Theme { get; set; } = string.Empty;

    public static ViewPreferences Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ViewPreferences>(File.ReadAllText(FilePath)) ?? new ViewPreferences()
                : new ViewPreferences();
        }
        catch { return new ViewPreferences(); }
    }

    public void Save()
    {
        try
        {
            AppData.EnsureDirectory();
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch { }
    }
}
