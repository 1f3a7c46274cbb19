/*
 * Allocates one uint per pixel for width times height; the checked product throws
 * OverflowException rather than wrapping when the size is too large.
 */
namespace nfo_viewer;

/// <summary>
/// An 0xAARRGGBB pixel grid, the output the bitmap decoders share.
/// </summary>
internal sealed class PixelBuffer
{
    public PixelBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new uint[checked(width * height)];
    }

    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }

    /// <summary>Bytes per row, four bytes per pixel.</summary>
    public int Stride => Width * 4;
}
