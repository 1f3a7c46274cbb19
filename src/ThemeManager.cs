/*
 * Lists the colour schemes in menu order and applies one by replacing the brush resources that
 * MainWindow.xaml takes as DynamicResource, so every bound control repaints at once. The native
 * scheme reads the system colours; the others carry colours that fit their names.
 */
using System.Windows;
using System.Windows.Media;

namespace nfo_viewer;

internal static class ThemeManager
{
    private static Color Rgb(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static readonly IReadOnlyList<ThemeInfo> All =
    [
        new("midnight", "ThemeMidnight", Rgb(0x1E1E2E), Rgb(0xD0D0E0), Rgb(0x3A3A55), Rgb(0x2A2A3C), Rgb(0xFFFFFF)),
        new("native", "ThemeWindowsNative", SystemColors.ControlColor, SystemColors.ControlTextColor,
            SystemColors.ActiveBorderColor, SystemColors.WindowColor, SystemColors.WindowTextColor),
        new("turbovision", "ThemeTurboVision", Rgb(0x0000AA), Rgb(0xFFFFFF), Rgb(0x00AAAA), Rgb(0x00AAAA), Rgb(0x000000)),
        new("workbench", "ThemeWorkbench", Rgb(0x0055AA), Rgb(0xFFFFFF), Rgb(0xFF8800), Rgb(0x000022), Rgb(0xFFFFFF)),
        new("amber", "ThemeAmber", Rgb(0x1A1000), Rgb(0xFFB000), Rgb(0x805800), Rgb(0x2A1A00), Rgb(0xFFCC33)),
        new("green", "ThemeGreen", Rgb(0x001A00), Rgb(0x33FF33), Rgb(0x1A801A), Rgb(0x002A00), Rgb(0x66FF66)),
        new("cyberpunk", "ThemeCyberpunk", Rgb(0x0D0221), Rgb(0x00F0FF), Rgb(0xFF2A6D), Rgb(0x1A0B3D), Rgb(0xF5F5F5))
    ];

    public static ThemeInfo Default => All[0];

    /// <summary>The theme with this id, or the default for an unknown or empty one.</summary>
    public static ThemeInfo Resolve(string? id) => All.FirstOrDefault(theme => theme.Id == id) ?? Default;

    public static void Apply(FrameworkElement element, ThemeInfo theme)
    {
        element.Resources["ChromeBg"] = Brush(theme.ChromeBg);
        element.Resources["CtrlText"] = Brush(theme.CtrlText);
        element.Resources["CtrlBorder"] = Brush(theme.CtrlBorder);
        element.Resources["InputBg"] = Brush(theme.InputBg);
        element.Resources["InputText"] = Brush(theme.InputText);
    }

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
