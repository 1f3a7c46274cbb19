/*
 * Pairs decoded pixels with their pixel aspect, format name, color count and optional palette.
 */
namespace nfo_viewer.Images;

/// <summary>
/// A decoded picture.
/// </summary>
internal sealed record RasterImage(
    PixelBuffer Pixels,
    double PixelAspect,
    string FormatName,
    int ColorCount,
    uint[]? Palette = null)
{
    public int Width => Pixels.Width;

    public int Height => Pixels.Height;
}
