/*
 * Holds one decoded bitmap together with its pixel aspect, format name, colour count and optional
 * palette, and exposes the buffer's dimensions.
 */
namespace nfo_viewer;

/// <summary>A decoded bitmap image — retro-computer artwork or a modern image format.</summary>
internal sealed record RasterImage(PixelBuffer Pixels, double PixelAspect, string FormatName, int ColorCount, uint[]? Palette = null)
{
    public int Width => Pixels.Width;
    public int Height => Pixels.Height;
}
