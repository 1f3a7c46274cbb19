/*
 * Makes small previews. Render paints only the top of a cell model, as many rows as a thumbnail
 * at most twice as tall as it is wide can show, so a very long file costs no more than a short
 * one. Downsample then shrinks by a whole factor, each output pixel the average of its block.
 */
namespace nfo_viewer;

internal static class Thumbnails
{
    public static PixelBuffer Render(AnsiRenderModel model, RasterOptions options, int targetWidth)
    {
        // The same factor ArtDocument.Thumbnail uses for pictures: the ceiling of width over target.
        int pixelWidth = options.CellWidth * Math.Max(1, model.Width);
        int factor = Math.Max(1, (int)Math.Ceiling((double)pixelWidth / targetWidth));
        // Source pixels needed for a thumbnail twice as tall as its width, in rows of the
        // displayed (possibly stretched) height.
        double rowHeight = options.CellHeight * (options.LegacyAspect ? RasterOptions.LegacyAspectFactor : 1);
        int rows = Math.Max(1, (int)(2.0 * (pixelWidth / factor) * factor / rowHeight));
        var top = rows < model.RowCount
            ? new AnsiRenderModel(model.Rows.Take(rows).ToArray(), model.Width, model.Truncated)
            : model;
        return Downsample(PixelRasterizer.Render(top, options), factor);
    }

    /// <summary>Shrinks by a whole factor; factor 1 returns the input itself.</summary>
    public static PixelBuffer Downsample(PixelBuffer pixels, int factor)
    {
        if (factor <= 1)
        {
            return pixels;
        }

        var result = new PixelBuffer(Math.Max(1, pixels.Width / factor), Math.Max(1, pixels.Height / factor));
        for (int y = 0; y < result.Height; y++)
        {
            for (int x = 0; x < result.Width; x++)
            {
                // A block that runs past the source edge, possible only for the 1 × 1 minimum,
                // averages the pixels it has.
                long r = 0, g = 0, b = 0;
                int count = 0;
                for (int sy = y * factor; sy < Math.Min(pixels.Height, (y + 1) * factor); sy++)
                {
                    for (int sx = x * factor; sx < Math.Min(pixels.Width, (x + 1) * factor); sx++)
                    {
                        uint p = pixels.Pixels[sy * pixels.Width + sx];
                        r += (p >> 16) & 0xFF;
                        g += (p >> 8) & 0xFF;
                        b += p & 0xFF;
                        count++;
                    }
                }
                result.Pixels[y * result.Width + x] = 0xFF000000u | (uint)(r / count) << 16 | (uint)(g / count) << 8 | (uint)(b / count);
            }
        }
        return result;
    }
}
