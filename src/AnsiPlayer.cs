/*
 * Replays text at a simulated serial-line speed. Each 30 fps DispatcherTimer tick gives
 * AnsiDocumentRenderer a byte budget, then repaints only the rows the renderer reports as changed
 * into a PixelBuffer and copies that band into a WriteableBitmap. Start must come first: it resets
 * the renderer, sizes the buffer and bitmap from the width and the given row count, and starts the
 * clock. Pause, Resume and TogglePause only gate the timer, while Stop, SkipToEnd and reaching the
 * end of the text clear IsActive. Frame fires after every repaint, and Finished fires when
 * playback completes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace nfo_viewer;

/// <summary>
/// Baud-metered playback: the single clock that feeds AnsiDocumentRenderer and
/// pushes only the rows it said were dirty into a WriteableBitmap.
///
/// Cell geometry, fonts, and every style decision stay in the renderer and
/// rasterizer; this class owns time, buffering, and the bitmap.
/// </summary>
internal sealed class AnsiPlayer
{
    public const int DefaultBaud = 9600;
    public static readonly int[] BaudRates = { 300, 1200, 2400, 9600, 14400, 28800, 57600, 115200 };

    private const int Fps = 30;

    private readonly AnsiDocumentRenderer _renderer = new();
    private readonly DispatcherTimer _timer;

    private PixelBuffer? _buffer;
    private RasterOptions? _options;
    private int _width;
    /// <summary>
    /// Fractional bytes carried between ticks, so a rate that does not divide evenly by the frame
    /// rate still averages out over time.
    /// </summary>
    private double _carry;

    public int Baud { get; set; } = DefaultBaud;

    public AnsiPlayer()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / Fps)
        };
        _timer.Tick += (_, _) => Tick();
    }

    public WriteableBitmap? Bitmap { get; private set; }

    public bool IsActive { get; private set; }

    public bool IsPlaying => IsActive && _timer.IsEnabled;

    public int CursorRow => _renderer.CursorRow;

    public double Progress =>
        _renderer.Length == 0 ? 1.0 : (double)_renderer.Position / _renderer.Length;

    public event Action? Frame;

    public event Action? Finished;

    public void Start(string text, int width, bool iceColors, RenderMode mode, int rows, RasterOptions options)
    {
        Stop();
        _renderer.Begin(text, width, iceColors, mode);
        // Clears any dirty range left by Begin; the buffer is filled with black just below, so
        // ticks only need to paint the rows they change.
        _renderer.TakeDirtyRows();
        _options = options;
        _width = _renderer.Width;

        // The height comes from the rows argument, with a minimum of one row, not from the
        // renderer; rows past it are dropped in Repaint.
        var w = options.CellWidth * _width;
        var h = options.CellHeight * Math.Max(1, rows);
        if ((long)w * h > AnsiImageExporter.MaxPixels)
            throw new PixelRasterizer.TooLargeException((long)w * h);

        _buffer = new PixelBuffer(w, h);
        // 0xFF000000 is opaque black with alpha in the top byte; it is pushed once so the bitmap
        // starts as a blank screen.
        Array.Fill(_buffer.Pixels, 0xFF000000u);
        Bitmap = new WriteableBitmap(w, h, 96.0, 96.0, PixelFormats.Bgra32, null);
        Bitmap.WritePixels(new Int32Rect(0, 0, w, h), _buffer.Pixels, _buffer.Stride, 0);

        _carry = 0;
        IsActive = true;
        _timer.Start();
    }

    public void Pause() => _timer.Stop();

    public void Resume()
    {
        if (IsActive) _timer.Start();
    }

    public void TogglePause()
    {
        if (_timer.IsEnabled) Pause();
        else Resume();
    }

    public void Stop()
    {
        _timer.Stop();
        IsActive = false;
    }

    /// <summary>Jump to the finished artwork in one step.</summary>
    public void SkipToEnd()
    {
        if (!IsActive) return;
        // A budget of int.MaxValue lets the renderer consume everything that remains in one call.
        _renderer.Advance(int.MaxValue);
        Repaint(_renderer.TakeDirtyRows());
        Frame?.Invoke();
        Complete();
    }

    private void Tick()
    {
        if (!IsActive || _buffer == null) return;

        // Example: 9600 baud gives 9600 / 10 / 30 = 32 bytes per tick, and 300 baud gives exactly
        // 1.
        var bytes = Baud / 10.0 / Fps + _carry; // 8N1 is 10 bits per byte
        var whole = (int)bytes;
        _carry = bytes - whole;
        // A tick always advances at least one byte, so playback cannot stall at very low rates.
        if (whole < 1) whole = 1;

        // Advance returns false once the text is exhausted; the final rows are still painted
        // before Complete runs.
        var more = _renderer.Advance(whole);
        Repaint(_renderer.TakeDirtyRows());
        Frame?.Invoke();

        if (!more) Complete();
    }

    private void Complete()
    {
        _timer.Stop();
        IsActive = false;
        Finished?.Invoke();
    }

    /// <summary>
    /// Paints the dirty rows into the buffer and pushes them up as one
    /// contiguous region - the bitmap moves only what changed this tick.
    /// </summary>
    private void Repaint((int From, int To) dirty)
    {
        if (_buffer == null || Bitmap == null || _options == null || dirty.To <= dirty.From)
            return;

        var cellHeight = _options.CellHeight;
        var visibleRows = _buffer.Height / cellHeight;
        // Rows beyond the bitmap height or beyond what the renderer holds are skipped, so content
        // past the rows given to Start is tracked but never painted.
        var last = Math.Min(dirty.To, Math.Min(visibleRows, _renderer.RowCount));
        if (last <= dirty.From) return;

        for (var row = dirty.From; row < last; row++)
            PixelRasterizer.RenderRow(_renderer.RowSegments(row), _width, row, _options, _buffer);

        var y = dirty.From * cellHeight;
        var height = (last - dirty.From) * cellHeight;
        // The rect selects the changed band within the buffer array, and (0, y) places it at the
        // same position in the bitmap.
        Bitmap.WritePixels(new Int32Rect(0, y, _buffer.Width, height), _buffer.Pixels, _buffer.Stride, 0, y);
    }
}
