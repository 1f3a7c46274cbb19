/*
 * Saves artwork as PNG. It rasterizes the model into a PixelBuffer through PixelRasterizer, wraps
 * the pixels in a frozen Bgra32 BitmapSource and encodes one frame to a file. The rasterizer's
 * size failure is rethrown as this class's TooLargeException, so callers catch a single type
 * whichever path they use.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace nfo_viewer;

/// <summary>
/// PNG export. Painting goes through PixelRasterizer - the same cells and the
/// same bitmap font the preview paints - so each cell comes out crisp rather
/// than interpolated.
/// </summary>
internal static class AnsiImageExporter
{
    public const long MaxPixels = PixelRasterizer.MaxPixels; // ~160 MB: a guard, not a real ceiling

    private const double Dpi = 96.0;

    public sealed class TooLargeException : Exception
    {
        public TooLargeException(long pixels) : base($"Artwork would be {pixels} pixels.")
        {
            Pixels = pixels;
        }

        public long Pixels { get; }
    }

    public static void SavePng(AnsiRenderModel model, string path, RasterOptions? options = null)
    {
        Write(Render(model, options), path);
    }

    /// <summary>Saves an already-painted buffer.</summary>
    public static void SavePng(PixelBuffer buffer, string path)
    {
        Write(ToBitmap(buffer), path);
    }

    private static void Write(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any existing file; the using declaration closes the stream after
        // Save returns.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    public static BitmapSource Render(AnsiRenderModel model, RasterOptions? options = null)
    {
        // With no options, the default bitmap font is used.
        options ??= new RasterOptions(BitmapFonts.Default);
        PixelBuffer pixels;
        try
        {
            pixels = PixelRasterizer.Render(model, options);
        }
        catch (PixelRasterizer.TooLargeException exc)
        {
            throw new TooLargeException(exc.Pixels);
        }

        return ToBitmap(pixels);
    }

    /// <summary>Wraps a painted buffer in a frozen 96 DPI bitmap.</summary>
    public static BitmapSource ToBitmap(PixelBuffer buffer)
    {
        var bitmap = BitmapSource.Create(
            buffer.Width, buffer.Height, Dpi, Dpi, PixelFormats.Bgra32, null,
            buffer.Pixels, buffer.Stride);
        // Freezing makes the bitmap immutable, so it can be used from threads other than the one
        // that created it.
        bitmap.Freeze();
        return bitmap;
    }
}
