/*
 * Turns a rendered ANSI model into one self-contained HTML page string. Build writes the head, the
 * escaped title and the embedded stylesheet, then passes each row to AppendRow inside a single pre
 * element. AppendRow joins the row's segments into plain text, trims uncoloured trailing spaces,
 * and asks LinkDetector for link ranges in what is left. It then merges characters that share
 * colours and link membership into pieces. Each piece becomes a styled span, and anchor tags open
 * and close only when the link index changes. All text and URLs pass through AppendEscaped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nfo_viewer;

internal static class HtmlExporter
{
    /// <summary>
    /// Every span sets its own colour, so the black page background only shows where a piece has no
    /// background of its own.
    /// </summary>
    private const string Css = """
        html,body{margin:0;padding:0;background:#000;color:#aaa}
        body{padding:16px}
        pre{margin:0;font-family:"Px437 IBM VGA 9x16","Perfect DOS VGA 437","Cascadia Mono",Consolas,"Lucida Console",monospace;font-size:16px;line-height:1;white-space:pre}
        a{color:inherit;text-decoration:underline}
        a:hover{text-decoration:none}
        """;

    /// <summary>Render an ANSI model as a standalone HTML page: a
    /// black &lt;pre&gt; of per-run colour spans, with URLs turned into links.</summary>
    public static string Build(AnsiRenderModel model, string title)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Initial capacity allows about width plus 64 characters of markup per row, plus 512 for
        // the head. For example, 25 rows at width 80 give 25×144+512 = 4112. The builder still
        // grows past this if needed.
        var sb = new StringBuilder(model.RowCount * (model.Width + 64) + 512);
        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        sb.Append("<title>");
        // A null title becomes an empty one, and it is escaped so markup characters in it cannot
        // break the head.
        AppendEscaped(sb, (title ?? string.Empty).AsSpan());
        sb.Append("</title>\n");
        sb.Append("<style>\n").Append(Css).Append("\n</style>\n</head>\n<body>\n<pre>");
        for (int r = 0; r < model.Rows.Count; r++)
        {
            // Newlines go only between rows, so there is no trailing blank line, and a row trimmed
            // to nothing still keeps its place vertically.
            if (r > 0) sb.Append('\n');
            AppendRow(sb, model.Rows[r]);
        }
        sb.Append("</pre>\n</body>\n</html>\n");
        return sb.ToString();
    }

    private static void AppendRow(StringBuilder sb, AnsiSegment[] row)
    {
        var raw = new StringBuilder();
        foreach (AnsiSegment s in row) raw.Append(s.Text);

        // Per-char owning segment, for resolving colours once the row is trimmed.
        var owner = new int[raw.Length];
        // col is the running offset into the joined text, so owner ends up the same length as raw.
        int col = 0;
        for (int si = 0; si < row.Length; si++)
        {
            for (int k = 0; k < row[si].Text.Length; k++) owner[col + k] = si;
            col += row[si].Text.Length;
        }

        // Trim trailing spaces that carry no background colour; coloured
        // spaces are kept so their background still paints.
        int end = raw.Length;
        while (end > 0 && raw[end - 1] == ' ' && !row[owner[end - 1]].HasBackground) end--;
        // A row with nothing left after trimming writes no markup; the separating newline from
        // Build still keeps the line.
        if (end == 0) return;

        string line = raw.ToString(0, end);
        IReadOnlyList<LinkRange> links = LinkDetector.Find(line);
        // Holds the link index for each character, or -1 for none. Find never returns overlapping
        // ranges, so each character gets at most one link.
        var linkIndex = new int[end];
        Array.Fill(linkIndex, -1);
        for (int li = 0; li < links.Count; li++)
            for (int k = links[li].Start; k < links[li].Start + links[li].Length; k++)
                linkIndex[k] = li;

        // Group consecutive chars sharing attributes AND link membership into spans.
        var pieces = new List<Piece>();
        int startCol = 0;
        // The loop runs to i == end so the last run is flushed. For example, if "abcd" is all one
        // colour and a link covers "cd", the pieces are [0,2) without a link and [2,4) with link
        // 0.
        for (int i = 1; i <= end; i++)
        {
            if (i == end
                || linkIndex[i] != linkIndex[startCol]
                || !SameAttributes(row[owner[i]], row[owner[startCol]]))
            {
                AnsiSegment seg = row[owner[startCol]];
                pieces.Add(new Piece(startCol, i - startCol,
                    seg.Foreground, seg.Background, seg.HasBackground, linkIndex[startCol]));
                startCol = i;
            }
        }

        // The index of the anchor that is open right now. Neighbouring pieces with the same link
        // share one anchor even when their colours differ.
        int openLink = -1;
        foreach (Piece p in pieces)
        {
            if (p.Link != openLink)
            {
                if (openLink >= 0) sb.Append("</a>");
                if (p.Link >= 0)
                {
                    sb.Append("<a href=\"");
                    // The URL is escaped for a double-quoted attribute, so a quote in it cannot
                    // end the href.
                    AppendEscaped(sb, links[p.Link].Url.AsSpan());
                    sb.Append("\" target=\"_blank\" rel=\"noopener\">");
                }
                openLink = p.Link;
            }

            sb.Append("<span style=\"color:");
            AppendHexColor(sb, p.Foreground);
            if (p.HasBackground)
            {
                sb.Append(";background:");
                AppendHexColor(sb, p.Background);
            }
            sb.Append("\">");
            AppendEscaped(sb, line.AsSpan(p.Start, p.Length));
            sb.Append("</span>");
        }
        // Closes an anchor still open at the end of the row. Links are found per row, so every
        // row's anchors balance.
        if (openLink >= 0) sb.Append("</a>");
    }

    // Only foreground and background decide the emitted span style.
    private static bool SameAttributes(AnsiSegment a, AnsiSegment b)
        => a.Foreground == b.Foreground
           && a.HasBackground == b.HasBackground
           && (!a.HasBackground || a.Background == b.Background);

    /// <summary>
    /// Writes the low 24 bits as six lower-case hex digits and drops alpha; 0xFFAA5500 becomes
    /// #aa5500.
    /// </summary>
    private static void AppendHexColor(StringBuilder sb, uint argb)
    {
        sb.Append('#');
        sb.Append((argb & 0xFFFFFFu).ToString("x6"));
    }

    /// <summary>
    /// Escapes all five markup-significant characters, so the result is valid both as element text
    /// and inside quoted attributes.
    /// </summary>
    private static void AppendEscaped(StringBuilder sb, ReadOnlySpan<char> text)
    {
        foreach (char c in text)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;"); break;
                default: sb.Append(c); break;
            }
        }
    }

    /// <summary>
    /// Start and Length index into the trimmed line, and Link is an index into the row's link list
    /// or -1.
    /// </summary>
    private readonly record struct Piece(int Start, int Length, uint Foreground, uint Background, bool HasBackground, int Link);
}
