/*
 * Decodes an image through WIC and keeps only the first frame. The frame is refused if its pixel
 * count exceeds a fixed cap; otherwise it is converted to Bgra32 straight into a PixelBuffer. Any
 * transparency is then flattened onto black, so every pixel returned is opaque. The description
 * comes from the decoder type WIC picked, with the extension as the fallback.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace nfo_viewer.Images;

/// <summary>
/// PNG, JPEG, GIF, BMP and TIFF through WIC, converted to a truecolor raster.
/// </summary>
internal static class ModernImageDecoder
{
    public static RasterImage Decode(byte[] bytes, string extension)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        // OnLoad caching reads all the pixel data during creation, so the stream can be disposed
        // when this method returns.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidDataException("Image file has no frames.");
        }

        BitmapFrame frame = decoder.Frames[0];

        // WIC happily decodes a 100k x 100k PNG; refuse it before allocating.
        long pixels = (long)frame.PixelWidth * frame.PixelHeight;
        // The dimensions are multiplied as long values, so 100000 x 100000 gives 10^10 and is
        // refused, where an int product would wrap.
        if (pixels > PixelRasterizer.MaxPixels)
        {
            throw new PixelRasterizer.TooLargeException(pixels);
        }

        // The renderer works in 0xAARRGGBB ints; WIC hands back packed bytes.
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        var buffer = new PixelBuffer(converted.PixelWidth, converted.PixelHeight);
        converted.CopyPixels(Int32Rect.Empty, buffer.Pixels, buffer.Stride, 0);

        // PNG/GIF/TIFF may carry alpha; composite onto an opaque black matte.
        // Straight (non-premultiplied) packing, so each channel scales by alpha/255.
        Flatten(buffer);

        return new RasterImage(buffer, 1.0, Describe(decoder, extension), 0);
    }

    /// <summary>Source-over against black.</summary>
    private static void Flatten(PixelBuffer buffer)
    {
        uint[] pixels = buffer.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            // Example: 0x80FF0000 has alpha 128, so red becomes 255*128/255 = 128 and the result
            // is 0xFF800000. Alpha 0 always ends as opaque black.
            uint a = pixels[i] >> 24;
            if (a == 0xFF)
            {
                continue;
            }

            uint r = (pixels[i] >> 16 & 0xFF) * a / 255;
            uint g = (pixels[i] >> 8 & 0xFF) * a / 255;
            uint b = (pixels[i] & 0xFF) * a / 255;
            pixels[i] = 0xFF000000u | r << 16 | g << 8 | b;
        }
    }

    private static string Describe(BitmapDecoder decoder, string extension) => decoder switch
    {
        PngBitmapDecoder => "PNG image",
        JpegBitmapDecoder => "JPEG image",
        GifBitmapDecoder => "GIF image",
        BmpBitmapDecoder => "BMP image",
        TiffBitmapDecoder => "TIFF image",
        _ => extension.TrimStart('.').ToUpperInvariant() + " image"
    };
}
