/*
 * Holds a parsed screen as rows of colour runs, together with its width, a truncation flag and the
 * row count the file is believed to need. ToPlainLines joins each row's runs and drops the
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nfo_viewer;

/// <summary>
/// Colours are ARGB values. HasBackground false means the cells used the default background.
/// </summary>
internal sealed record AnsiSegment(string Text, uint Foreground, uint Background, bool HasBackground);

internal sealed class AnsiRenderModel
{
    public AnsiRenderModel(
        IReadOnlyList<AnsiSegment[]> rows,
        int width,
        bool truncated,
        int? playbackRows = null)
    {
        // The row list is kept as passed in, without copying.
        Rows = rows;
        Width = width;
        Truncated = truncated;

        // A truncated render breaks off at 'MaxRows', so 'rows.Count'
        // understates the file's real size; the parser's row count is
        // used when it is larger.
        PlaybackRows = Math.Max(rows.Count, playbackRows ?? rows.Count);
    }

    public IReadOnlyList<AnsiSegment[]> Rows { get; }
    public int Width { get; }
    public bool Truncated { get; }
    public int RowCount => Rows.Count;

    /// <summary>
    /// Rows the *file* is believed to need, which since the cap can be
    /// more than <see cref="RowCount"/>. Only the parser knows the number,
    /// so it arrives here.
    /// </summary>
    public int PlaybackRows { get; }

    // One plain-text line per row, with trailing whitespace trimmed.
    public string[] ToPlainLines()
    {
        var lines = new string[Rows.Count];
        var sb = new StringBuilder(Width);
        for (int r = 0; r < Rows.Count; r++)
        {
            sb.Clear();
            foreach (var segment in Rows[r])
                sb.Append(segment.Text);
            // Blank cells are spaces, so an all-blank row becomes an empty string.
            lines[r] = sb.ToString().TrimEnd();
        }

        return lines;
    }
}
