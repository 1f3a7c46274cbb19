/*
 * Collects decoder output as rows of cells that can be written in any order and overwritten, then
 * compresses each row into runs of equal colours for the render model. Rows are created on demand
 * up to the highest row written, and trailing blank rows are dropped when the grid is finished.
 */
namespace nfo_viewer;

/// <summary>The screen a text decoder writes into: absolute, re-writable cells, finished to an
/// <see cref="AnsiRenderModel"/> of attribute runs.</summary>
internal sealed class CellGrid
{
    /// <summary>
    /// Padding for cells never written: a space in palette colour 7 on 0, with HasBg false so that
    /// IsBlank treats it as empty.
    /// </summary>
    private static readonly Cell Blank = new() { Ch = ' ', Fg = AnsiDocumentRenderer.VgaPalette[7], Bg = AnsiDocumentRenderer.VgaPalette[0] };
    private readonly List<Cell[]> _rows = [];

    /// <summary>
    /// Widths outside 1..500 are clamped, e.g. 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public CellGrid(int width) => Width = Math.Clamp(width, 1, 500);

    public int Width { get; }
    public int RowCount => _rows.Count;
    public bool Truncated { get; private set; }

    public void Put(int row, int col, char ch, uint fg, uint bg, bool hasBg)
    {
        // Writes outside the columns or above row 0 are dropped without notice.
        if (col < 0 || col >= Width || row < 0) return;
        // Untrusted row coordinates must not allocate unbounded rows.
        if (row >= 10_000) { Truncated = true; return; }
        while (_rows.Count <= row) _rows.Add(NewRow());
        _rows[row][col] = new Cell { Ch = ch, Fg = fg, Bg = bg, HasBg = hasBg };
    }

    /// <summary>Finish the grid: trim trailing blank rows, run-encode, hand over to the model.</summary>
    public AnsiRenderModel ToModel()
    {
        int last = _rows.Count;
        while (last > 1 && IsBlank(_rows[last - 1])) last--;
        // There is always at least one row: trimming stops at one row, and an empty grid gets a
        // single blank row.
        var model = new AnsiSegment[Math.Max(last, 1)][];
        for (int r = 0; r < last; r++) model[r] = Flatten(_rows[r]);
        if (last == 0) model[0] = Flatten(NewRow());
        return new AnsiRenderModel(model, Width, Truncated);
    }

    private Cell[] NewRow() { var row = new Cell[Width]; Array.Fill(row, Blank); return row; }

    private bool IsBlank(Cell[] row)
    {
        // A space with an explicit background counts as content, so a coloured bar on the last row
        // survives trimming.
        for (int c = 0; c < Width; c++) if (row[c].Ch != ' ' || row[c].HasBg) return false;
        return true;
    }

    private AnsiSegment[] Flatten(Cell[] row)
    {
        var result = new List<AnsiSegment>();
        int c = 0;
        while (c < Width)
        {
            int start = c;
            var cell = row[c++];
            while (c < Width && SameAttrs(row[c], cell)) c++;
            // Runs break only when colours change, never on characters: three red cells followed
            // by two blue ones give two segments, of 3 and 2 characters.
            var sb = new System.Text.StringBuilder(c - start);
            for (int i = start; i < c; i++) sb.Append(row[i].Ch);
            result.Add(new AnsiSegment(sb.ToString(), cell.Fg, cell.Bg, cell.HasBg));
        }
        return result.ToArray();
    }

    private static bool SameAttrs(Cell a, Cell b) => a.Fg == b.Fg && a.Bg == b.Bg && a.HasBg == b.HasBg;

    private struct Cell { public char Ch; public uint Fg; public uint Bg; public bool HasBg; }
}
