/*
 * Paints a cell model into a pixel buffer, one bitmap-font glyph per cell. A set glyph bit takes
 * the segment's foreground and a clear one its background, or the renderer's default background
 * when the segment has none. In 9-pixel cells the ninth column repeats the eighth for the CP437
 * line-drawing glyphs, as VGA text mode does, and is background for every other glyph. Sizes are
 * checked against the pixel cap before any buffer is allocated.
 */
namespace nfo_viewer;

/// <summary>
/// The one place cells become pixels: the pixel view, PNG export, playback, GIF export and
/// thumbnails all paint through it, so every output shows the same glyphs.
/// </summary>
internal static class PixelRasterizer
{
    /// <summary>The largest buffer painted, about 160 MB of ARGB pixels.</summary>
    public const long MaxPixels = 40_000_000;

    /// <summary>Thrown instead of allocating a buffer past <see cref="MaxPixels"/>.</summary>
    public sealed class TooLargeException(long pixels) : Exception($"Artwork would be {pixels} pixels.")
    {
        public long Pixels { get; } = pixels;
    }

    public static PixelBuffer Render(AnsiRenderModel model, RasterOptions options, CancellationToken cancellationToken = default)
    {
        int width = options.CellWidth * Math.Max(1, model.Width);
        int rows = Math.Max(1, model.RowCount);
        long height = (long)options.CellHeight * rows;
        if (width * height > MaxPixels)
        {
            throw new TooLargeException(width * height);
        }

        var buffer = new PixelBuffer(width, (int)height);
        // A model without rows still gets its one row of painted cells.
        if (model.RowCount == 0)
        {
            Array.Fill(buffer.Pixels, AnsiDocumentRenderer.DefaultBackground);
        }
        RenderRows(model, 0, model.RowCount, options, buffer, cancellationToken);
        return options.LegacyAspect ? Stretch(buffer, RasterOptions.LegacyAspectFactor) : buffer;
    }

    /// <summary>Paints the model rows from <paramref name="from"/> up to, not including, <paramref name="to"/>.</summary>
    public static void RenderRows(AnsiRenderModel model, int from, int to, RasterOptions options, PixelBuffer buffer,
        CancellationToken cancellationToken)
    {
        for (int row = Math.Max(0, from); row < Math.Min(to, model.RowCount); row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RenderRow(model.Rows[row], model.Width, row, options, buffer);
        }
    }

    /// <summary>Paints one model row at y = row × CellHeight.</summary>
    public static void RenderRow(AnsiSegment[] segments, int width, int row, RasterOptions options, PixelBuffer buffer)
    {
        int cellWidth = options.CellWidth;
        int top = row * options.CellHeight;
        // Rows and columns outside the buffer are skipped rather than written out of range.
        int columns = Math.Min(width, buffer.Width / cellWidth);
        if (top < 0 || top + options.CellHeight > buffer.Height)
        {
            return;
        }

        int column = 0;
        foreach (var segment in segments)
        {
            uint background = segment.HasBackground ? segment.Background : AnsiDocumentRenderer.DefaultBackground;
            foreach (char ch in segment.Text)
            {
                if (column >= columns)
                {
                    return;
                }
                PaintCell(options, buffer, top, column * cellWidth, ch, segment.Foreground, background);
                column++;
            }
        }
    }

    /// <summary>
    /// Same width, height × aspect rounded; display row y shows source row y ÷ aspect, the mapping
    /// GifExporter uses for its frames.
    /// </summary>
    public static PixelBuffer Stretch(PixelBuffer pixels, double aspect)
    {
        int height = Math.Max(1, (int)Math.Round(pixels.Height * aspect));
        if ((long)pixels.Width * height > MaxPixels)
        {
            throw new TooLargeException((long)pixels.Width * height);
        }

        var result = new PixelBuffer(pixels.Width, height);
        for (int y = 0; y < height; y++)
        {
            int source = Math.Min(pixels.Height - 1, (int)(y / aspect));
            Array.Copy(pixels.Pixels, source * pixels.Width, result.Pixels, y * result.Width, result.Width);
        }
        return result;
    }

    private static void PaintCell(RasterOptions options, PixelBuffer buffer, int top, int left, char ch, uint foreground, uint background)
    {
        var font = options.Font;
        int glyph = font.GlyphIndexOf(ch);
        // Only CP437 fonts get 9-pixel cells, so the glyph index is a CP437 slot here.
        bool lineDrawing = glyph is >= 0xC0 and <= 0xDF;
        uint[] pixels = buffer.Pixels;
        for (int y = 0; y < font.Height; y++)
        {
            byte bits = font.Row(glyph, y);
            int offset = (top + y) * buffer.Width + left;
            for (int x = 0; x < 8; x++)
            {
                pixels[offset + x] = (bits & (0x80 >> x)) != 0 ? foreground : background;
            }
            if (options.CellWidth == 9)
            {
                pixels[offset + 8] = lineDrawing && (bits & 1) != 0 ? foreground : background;
            }
        }
    }
}
