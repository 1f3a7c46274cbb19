// Animated GIF export.
//
// Pure orchestration: this module decides WHAT the frames contain and WHEN they
// appear, and hands everything else - the flood decode, the rasterisation, the
// palette reduction, the byte stream - to modules that own those problems
// outright.
//
// The file is replayed as it would have arrived over a serial line at a given
// baud rate. One text character is ten bits on the line, so each frame at Fps
// advances the decoder by
//
//   cells per frame  = baud / 10 / Fps
//
// and only the rows that changed are written, as a strip at their offset. The
// frame count is capped at MaxFrames; whatever is still undecoded then is drawn
// in one final frame.
//
// The last frame is held for three seconds. Looping GIFs restart instantly,
// so without it viewers never see the finished artwork.
using System.IO;

namespace nfo_viewer;

/// <summary>
/// Export works in two passes over the text. One full decode fixes the palette and the screen size.
/// A second renderer then replays the text a few cells at a time, and each batch of changed rows
/// becomes one strip frame. A blank full frame opens the GIF and a 1x1 hold frame closes it.
/// </summary>
internal static class GifExporter
{
    /// <summary>Playback frame rate.</summary>
    public const int Fps = 15;

    /// <summary>Hard cap on frame count.</summary>
    public const int MaxFrames = 900;

    /// <summary>Delay on the final frame, in centiseconds.</summary>
    public const int HoldLastCentiseconds = 300;

    /// <summary>
    /// Animates the file as it would have appeared over a line at
    /// <paramref name="baud"/>, writing it to <paramref name="output"/> as a
    /// looping GIF.
    /// </summary>
    /// <returns>Number of frames written, including the short end hold.</returns>
    public static int Export(Stream output, string text, int width, bool iceColors, RenderMode mode, RasterOptions options, int baud, CancellationToken cancellationToken = default)
    {
        // Pacing divides the baud rate, so zero or negative values are refused.
        if (baud <= 0) throw new ArgumentOutOfRangeException(nameof(baud));

        // The whole file, decoded up front: the GIF needs every colour before the
        // palette is fixed in the header.
        var flood = new AnsiDocumentRenderer().BuildModel(text, width, iceColors, mode, cancellationToken);

        // The capture is rasterised without the legacy aspect; the stretch is
        // applied to the stored frames instead.
        var capture = options with { LegacyAspect = false };

        // Renders the whole decoded document once, which supplies its colours and its pixel width.
        var artwork = PixelRasterizer.Render(flood, capture, default);

        // One table for every frame: the colours of the rendered artwork plus the
        // VGA palette.
        var palette = GifPalette.Build([artwork.Pixels, AnsiDocumentRenderer.VgaPalette]);

        int cellHeight = capture.CellHeight;
        // Math.Max(1, ...) keeps at least one row, so an empty file still gives a screen of
        // nonzero height, as GifEncoder requires.
        int artworkHeight = cellHeight * Math.Max(1, flood.PlaybackRows);

        // GIF pixels are square, so the legacy aspect is stored as stretched frames.
        int displayHeight = options.LegacyAspect ? (int)Math.Round(artworkHeight * RasterOptions.LegacyAspectFactor) : artworkHeight;

        // Refuse screens too large to hold in memory or to fit a GIF's 16-bit height.
        long worstFrame = (long)artwork.Width * displayHeight;
        // worstFrame is computed in long, so a wide and tall screen cannot overflow before the
        // comparison.
        if (worstFrame > PixelRasterizer.MaxPixels || displayHeight > 0xFFFF)
            throw new PixelRasterizer.TooLargeException(worstFrame);

        // buffer holds the artwork at capture scale and receives every row rendered during the
        // replay.
        var buffer = new PixelBuffer(artwork.Width, artworkHeight);
        Array.Fill(buffer.Pixels, 0xFF000000u);               // black screen

        // Without the legacy aspect, display is buffer itself, so rows rendered into buffer are
        // already in place for AddRows.
        var display = options.LegacyAspect ? new PixelBuffer(buffer.Width, displayHeight) : buffer;
        if (!ReferenceEquals(display, buffer)) Array.Fill(display.Pixels, 0xFF000000u);

        // Whole character rows on screen, equal to Math.Max(1, PlaybackRows).
        int screenRows = buffer.Height / cellHeight;
        // 100 / 15 rounds to 7 centiseconds per frame, so the floor of 2 does not take effect at
        // this frame rate.
        int frameDelay = Math.Max(2, (int)Math.Round(100.0 / Fps));

        // If an exception escapes, Dispose still writes the trailer. On success, the explicit
        // Finish below makes Dispose do nothing.
        using var gif = new GifEncoder(output, display.Width, display.Height, palette);

        // Writes artwork rows [from, to) as one frame, stretched to the display
        // when the legacy aspect is on.
        void AddRows(int from, int to, int frameDelay)
        {
            int dy = from * cellHeight;
            int end = to * cellHeight;
            if (options.LegacyAspect)
            {
                // Example with 16-pixel cells and rows [2, 3): artwork pixels 32 to 47 become
                // display rows 44 (ceil 43.2) up to 65 (ceil 64.8), exclusive. Each display row y
                // copies artwork row (int)(y / 1.35), which runs from 32 through 47.
                dy = Math.Min(display.Height, (int)Math.Ceiling(dy * RasterOptions.LegacyAspectFactor));
                end = Math.Min(display.Height, (int)Math.Ceiling(end * RasterOptions.LegacyAspectFactor));
                for (int y = dy; y < end; y++)
                {
                    // Math.Min keeps the source row inside the buffer near the bottom edge.
                    int source = Math.Min(buffer.Height - 1, (int)(y / RasterOptions.LegacyAspectFactor));
                    Array.Copy(buffer.Pixels, source * buffer.Width, display.Pixels, y * display.Width, display.Width);
                }
            }
            // Skips the frame when clamping to the display height has left an empty strip.
            if (end > dy)
            {
                gif.AddFrame(0, dy, display.Width, end - dy,
                    GifPalette.Index(display.Pixels, display.Width, 0, dy, display.Width, end - dy, palette),
                    frameDelay);
            }
        }

        // ── the blank screen ───────────────────────────────────────────────
        gif.AddFrame(0, 0, display.Width, display.Height,
            GifPalette.Index(display.Pixels, display.Width, 0, 0, display.Width, display.Height, palette),
            frameDelay);
        // Counts the blank frame just written.
        int frames = 1;

        // A second renderer replays the text incrementally, while flood keeps the fully decoded
        // result used for the palette.
        var replay = new AnsiDocumentRenderer();
        replay.Begin(text, width, iceColors, mode);
        replay.TakeDirtyRows();              // discard what Begin marked dirty

        int replayWidth = replay.Width;

        // ── pace ───────────────────────────────────────────────────────────
        // One text character is ten bits, so each frame advances baud / 10 / Fps
        // cells. The fraction the cast truncates away is carried forward, so slow
        // rates keep their pace.
        double cellsPerDelay = baud / 10.0 / Fps;
        // carried holds the fraction of a cell not yet spent. At 2000 baud the rate is 13.33 cells
        // per frame, so three frames advance 13, 13 and 14 cells, 40 in all.
        double carried = 0;
        int held = 0;                         // delay of skipped frames, carried to the next

        // The loop ends when the replay finishes, when frames reach MaxFrames, or after MaxFrames
        // - 1 passes. The pass limit bounds the loop even when most passes are skipped frames.
        for (int guard = 0; !replay.IsFinished && frames < MaxFrames && guard++ < MaxFrames - 1; )
        {
            double cells = cellsPerDelay + carried;
            int budget = (int)cells;   // below one cell, the frame advances nothing and is held
            carried = cells - budget;

            replay.Advance(budget, cancellationToken);
            var (from, to) = replay.TakeDirtyRows();
            // Rows beyond the screen height or the renderer's row count are not drawn.
            to = Math.Min(to, Math.Min(screenRows, replay.RowCount));

            // Nothing visible changed: skip the frame but keep its delay, so the
            // next visible frame carries the accrued duration.
            if (to <= from)
            {
                held += frameDelay;
                continue;
            }

            // Draw each changed row straight into the frame buffer.
            for (int r = from; r < to; r++)
                PixelRasterizer.RenderRow(replay.RowSegments(r), replayWidth, r, capture, buffer);

            // The frame carries its own delay plus any delay held from skipped frames before it.
            AddRows(from, to, frameDelay + held);
            held = 0;
            frames++;
        }

        // When the frame cap is hit, whatever remains is decoded and drawn in one
        // final frame.
        if (!replay.IsFinished)
        {
            // A budget of int.MaxValue decodes everything left in one step.
            replay.Advance(int.MaxValue, cancellationToken);
            // Every screen row is redrawn from the snapshot, so this final frame covers the whole
            // screen.
            PixelRasterizer.RenderRows(replay.Snapshot(), 0, screenRows, capture, buffer, default);
            AddRows(0, screenRows, frameDelay + held);
            frames++;
        }

        // A 1x1 frame repainting the corner pixel carries the hold on the finished
        // artwork before the loop restarts.
        gif.AddFrame(0, 0, 1, 1,
            GifPalette.Index(display.Pixels, display.Width, 0, 0, 1, 1, palette),
            HoldLastCentiseconds);
        gif.Finish();

        // Adds the 1x1 hold frame to the count.
        return frames + 1;
    }
}
