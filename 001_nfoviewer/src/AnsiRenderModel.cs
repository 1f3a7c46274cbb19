/*
 * Holds rendered artwork as rows of colored text runs, along with the column width, a truncation
 * flag and the number of rows a full playback covers. ToPlainLines joins each row's runs and trims
 * trailing whitespace.
 */
using System.Collections.Generic;
using System.Text;

namespace nfo_viewer;

/// <summary>
/// Colors are packed ARGB; when HasBackground is false, the flow document ignores Background.
/// </summary>
internal sealed record AnsiSegment(string Text, uint Foreground, uint Background, bool HasBackground);

internal sealed class AnsiRenderModel
{
    public AnsiRenderModel(IReadOnlyList<AnsiSegment[]> rows, int width, bool truncated,
                           int? playbackRows = null)
    {
        Rows = rows;
        Width = width;
        Truncated = truncated;
        // Playback may walk more rows than the model holds; never fewer.
        PlaybackRows = System.Math.Max(rows.Count, playbackRows ?? rows.Count);
    }

    public IReadOnlyList<AnsiSegment[]> Rows { get; }

    public int Width { get; }

    public bool Truncated { get; }

    public int RowCount => Rows.Count;

    /// <summary>Rows a full playback walks - the whole artwork.</summary>
    public int PlaybackRows { get; }

    public string[] ToPlainLines()
    {
        var lines = new string[Rows.Count];
        var builder = new StringBuilder(Width);
        for (var row = 0; row < Rows.Count; row++)
        {
            builder.Clear();
            foreach (var segment in Rows[row])
                builder.Append(segment.Text);
            lines[row] = builder.ToString().TrimEnd();
        }

        return lines;
    }
}
