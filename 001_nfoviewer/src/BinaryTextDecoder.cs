/*
 * Turns a raw screen dump into a cell grid by laying glyph and attribute byte pairs left to right,
 * wrapping after every width cells, and colouring each cell from the hardware palette.
 */
using System.Threading;

namespace nfo_viewer;

/// <summary>The raw "binary text" screen format (.bin): the whole file is the video buffer, 2 bytes
/// per cell (CP437 glyph + attribute), with no header. The format stores neither width nor height;
/// the default is 160 columns.</summary>
internal static class BinaryTextDecoder
{
    public const int DefaultWidth = 160;

    public static AnsiRenderModel Decode(byte[] bytes, int width, bool iceColors, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A zero or negative width from the caller falls back to 160 columns.
        if (width <= 0) width = DefaultWidth;
        var grid = new CellGrid(width);
        var palette = AnsiDocumentRenderer.HardwarePalette;

        int row = 0, col = 0;
        // The loop needs both bytes of a pair, so an odd trailing byte is ignored.
        for (int i = 0; i + 1 < bytes.Length; i += 2)
        {
            if ((i & 2047) == 0) cancellationToken.ThrowIfCancellationRequested(); // the whole file is cells: up to MaxFileBytes/2 of them
            byte attr = bytes[i + 1]; // hardware attribute: low nibble fg, high nibble bg
            int fg = attr & 0x0F;
            int bg = attr >> 4;
            // Without iCE colours the top background bit is dropped: attribute 0x9F gives
            // foreground 15 on background 1 rather than 9.
            if (!iceColors && bg > 7) bg -= 8; // blink bit
            grid.Put(row, col, Cp437Map.ToChar(bytes[i]), palette[fg], palette[bg], hasBg: true);
            if (++col == width) { col = 0; row++; }
        }
        return grid.ToModel();
    }
}
