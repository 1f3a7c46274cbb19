/*
 * Decodes a headerless grid of character/attribute byte pairs, filled row by row in the given
 * width. Each character byte goes through Cp437Map and each attribute nibble through
 * HardwarePalette into a CellGrid. The grid then becomes the model.
 */
namespace nfo_viewer;

/// <summary>
/// A .BIN is a fixed grid of character/attribute byte pairs. The low attribute
/// nibble is the foreground and the high nibble the background, whose top bit
/// is blink unless ICE colours make it a bright background.
/// </summary>
internal static class BinaryTextDecoder
{
    /// <summary>
    /// Used whenever the caller passes zero or a negative width.
    /// </summary>
    public const int DefaultWidth = 160;

    public static AnsiRenderModel Decode(
        byte[] bytes,
        int width,
        bool iceColors,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Cancellation is checked periodically; a caller that never signals
        // still decodes the whole file.
        cancellationToken.ThrowIfCancellationRequested();
        if (width <= 0) width = DefaultWidth;
        var grid = new CellGrid(width);
        var palette = AnsiDocumentRenderer.HardwarePalette;
        int row = 0, col = 0;
        // A trailing odd byte has no attribute and is ignored.
        for (int k = 0; k + 1 < bytes.Length; k += 2)
        {
            // k advances by 2, so this checks once every 1024 pairs.
            if ((k & 0x7FF) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            int attr = bytes[k + 1];
            int fg = attr & 0x0F, bg = attr >> 4;
            // Without iCE colours the blink bit is dropped. Attribute 0x9E gives foreground 14 and
            // background 9 - 8 = 1.
            if (!iceColors && bg > 7) bg -= 8;
            // Every cell is marked as having a background, so trimming never treats a row as
            // empty.
            grid.Put(row, col, Cp437Map.ToChar(bytes[k]), palette[fg], palette[bg], true);
            if (++col == width) { col = 0; row++; }
        }

        return grid.ToModel();
    }
}
