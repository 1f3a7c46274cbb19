/*
 * Remembers where the main window was left: its normal bounds and whether it was maximised, as a
 * small JSON file next to the rest of the app's state. Load answers null when there is no usable
 * file, and IsOnScreen lets the window refuse a placement that no monitor shows any more.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace nfo_viewer;

internal readonly record struct WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized)
{
    private static string FilePath => AppData.PathFor("window.json");

    public static WindowPlacement? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(FilePath)) : null;
        }
        catch { return null; }
    }

    public void Save()
    {
        try
        {
            AppData.EnsureDirectory();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }

    /// <summary>A positive, finite size whose rectangle overlaps the virtual screen.</summary>
    public bool IsOnScreen() =>
        double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Width) && double.IsFinite(Height)
        && Width > 0 && Height > 0
        && Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
        && Left + Width > SystemParameters.VirtualScreenLeft
        && Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight
        && Top + Height > SystemParameters.VirtualScreenTop;
}
