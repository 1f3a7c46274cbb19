/*
 * Collects coloured characters at row and column positions, growing rows as needed, then turns
 * them into rows of segments for the renderer. Put can be called in any order. ToModel reads the
 * rows as they stand and leaves them unchanged, so calling it before the last Put gives a partial
 * picture.
 */
namespace nfo_viewer;

/// <summary>
/// A grid of character cells, each with a character, a foreground, a background and a flag saying
/// whether the background is painted. Flattened row by row into segments of shared attributes.
/// </summary>
internal sealed class CellGrid
{
    /// <summary>
    /// A space with no painted background; IsBlank treats exactly this kind of cell as empty,
    /// whatever its colours.
    /// </summary>
    private static readonly Cell Blank = new()
    {
        Ch = ' ',
        Fg = AnsiDocumentRenderer.VgaPalette[7],
        Bg = AnsiDocumentRenderer.VgaPalette[0],
        HasBg = false
    };

    private readonly List<Cell[]> _rows = [];

    public CellGrid(int width)
    {
        // Widths are forced into 1..500, e.g. 0 becomes 1 and 800 becomes 500.
        Width = Math.Clamp(width, 1, AnsiDocumentRenderer.MaxWidth);
    }

    public int Width { get; }
    public int RowCount => _rows.Count;
    public bool Truncated { get; private set; }

    public void Put(int row, int col, char ch, uint fg, uint bg, bool hasBg)
    {
        // Cells outside the width are dropped, not wrapped; callers do their own wrapping.
        if (col < 0 || col >= Width || row < 0)
        {
            return;
        }
        // Rows 0..9999 are kept; anything further down only marks the grid as truncated.
        if (row >= AnsiDocumentRenderer.MaxRows)
        {
            Truncated = true;
            return;
        }
        // Skipped rows are filled with blank rows, so writing row 5 first still leaves rows 0..4
        // present.
        while (_rows.Count <= row)
        {
            _rows.Add(NewRow());
        }
        _rows[row][col] = new Cell { Ch = ch, Fg = fg, Bg = bg, HasBg = hasBg };
    }

    public AnsiRenderModel ToModel()
    {
        // Drop a trailing run of blank rows so a file that ends with newlines does not reserve an empty
        // strip, while keeping at least one row.
        int count = _rows.Count;
        while (count > 1 && IsBlank(_rows[count - 1]))
        {
            count--;
        }

        // With no Put at all, count is 0 and one blank row of Width spaces is still returned.
        var rows = new AnsiSegment[Math.Max(count, 1)][];
        for (int i = 0; i < count; i++)
        {
            rows[i] = Flatten(_rows[i]);
        }
        if (count == 0)
        {
            rows[0] = Flatten(NewRow());
        }
        return new AnsiRenderModel(rows, Width, Truncated);
    }

    private Cell[] NewRow()
    {
        var row = new Cell[Width];
        Array.Fill(row, Blank);
        return row;
    }

    /// <summary>
    /// A space with a coloured foreground but no background still counts as blank.
    /// </summary>
    private bool IsBlank(Cell[] row)
    {
        for (int c = 0; c < Width; c++)
        {
            if (row[c].Ch != ' ' || row[c].HasBg)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Run-length encodes a row into segments sharing one foreground, background and background flag.</summary>
    private AnsiSegment[] Flatten(Cell[] row)
    {
        var segments = new List<AnsiSegment>();
        int col = 0;
        while (col < Width)
        {
            int start = col;
            Cell first = row[col];
            col++;
            // Only colours and the flag are compared, not characters. If all the cells of "AB "
            // share attributes, the row is one segment "AB "; if the space has another background,
            // it becomes two segments, "AB" and " ".
            while (col < Width && SameAttrs(row[col], first))
            {
                col++;
            }
            var textBuilder = new System.Text.StringBuilder(col - start);
            for (int c = start; c < col; c++)
            {
                textBuilder.Append(row[c].Ch);
            }
            segments.Add(new AnsiSegment(textBuilder.ToString(), first.Fg, first.Bg, first.HasBg));
        }
        return [.. segments];
    }

    private static bool SameAttrs(Cell a, Cell b) => a.Fg == b.Fg && a.Bg == b.Bg && a.HasBg == b.HasBg;

    private struct Cell
    {
        public char Ch;
        public uint Fg;
        public uint Bg;
        public bool HasBg;
    }
}
