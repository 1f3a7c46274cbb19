/*
 * Turns rows of colored segments, or plain lines, into a one-paragraph FlowDocument where each row
 * is a series of Inlines ended by a LineBreak. Build and BuildPlain share NewDocument for font and
 * padding and send every row through AddRow. AddRow asks LinkDetector for link ranges over the
 * joined row text and splits segments into Runs at those range edges. Runs inside one range are
 * grouped under a single Hyperlink. Brushes come from a shared, thread-safe cache keyed by ARGB
 * value, and link clicks go to the static LinkActivated callback, which the host sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace nfo_viewer;

/// <summary>
/// Converts a render model to a selectable/copyable WPF FlowDocument. Each
/// terminal row becomes one line. Colors resolve through a frozen-brush cache.
///
/// The preferred stack favours the classic DOS VGA fonts, then common
/// console fallbacks so characters missing from CP437 remain visible.
/// </summary>
internal static class AnsiFlowDocument
{
    public const string PreferredFontStack =
        "Px437 IBM VGA 9x16, Perfect DOS VGA 437, Cascadia Mono, Consolas, Lucida Console";

    /// <summary>
    /// Keyed by the packed ARGB value, so each distinct color allocates one brush that every
    /// document reuses; nothing here ever removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, SolidColorBrush> BrushCache = new();

    /// <summary>Invoked with the target URL when a hyperlink is clicked.</summary>
    public static Action<string>? LinkActivated { get; set; }

    public static SolidColorBrush GetBrush(uint argb)
        => BrushCache.GetOrAdd(argb, value =>
        {
            var brush = new SolidColorBrush(ToColor(value));
            // A frozen brush is immutable and usable from any thread, which is what lets one
            // cached instance be shared by every Run.
            brush.Freeze();
            return brush;
        });

    /// <summary>
    /// Unpacks 0xAARRGGBB: for example, 0xFF1020C0 gives A=255, R=0x10, G=0x20, B=0xC0, since each
    /// byte cast keeps only the low eight bits after the shift.
    /// </summary>
    public static Color ToColor(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static FlowDocument Build(AnsiRenderModel model, bool links = true)
    {
        var doc = NewDocument();
        // One paragraph holds every row; BlockLineHeight with a fixed 18 keeps row spacing uniform
        // whichever fallback font draws a glyph.
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0),
            LineHeight = 18,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Background = GetBrush(AnsiDocumentRenderer.DefaultBackground)
        };
        doc.Blocks.Add(paragraph);

        for (var row = 0; row < model.Rows.Count; row++)
        {
            AddRow(paragraph, model.Rows[row], links);
            // No break after the last row, so the document does not end with an empty line.
            if (row < model.Rows.Count - 1)
                paragraph.Inlines.Add(new LineBreak());
        }

        return doc;
    }

    /// <summary>A document of plain monospace text.</summary>
    public static FlowDocument BuildPlain(string[] lines, bool links = true)
    {
        var doc = NewDocument();
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        doc.Blocks.Add(paragraph);
        for (var i = 0; i < lines.Length; i++)
        {
            // Each line becomes one segment with zero colors and no background; inheritForeground
            // leaves the Run without its own Foreground so it takes the document's.
            AddRow(paragraph, new[] { new AnsiSegment(lines[i], 0, 0, false) }, links, inheritForeground: true);
            if (i < lines.Length - 1)
                paragraph.Inlines.Add(new LineBreak());
        }

        return doc;
    }

    private static FlowDocument NewDocument() => new()
    {
        PagePadding = new Thickness(0),
        FontFamily = new FontFamily(PreferredFontStack),
        FontSize = 14
    };

    /// <summary>
    /// Emits one terminal row. Text that LinkDetector recognises as a link is
    /// wrapped in a Hyperlink; each segment keeps its own colors.
    /// </summary>
    private static void AddRow(Paragraph para, AnsiSegment[] segments, bool links, bool inheritForeground = false)
    {
        // Ranges are found on the concatenated row text, so their offsets are row positions and a
        // single range may span several segments.
        var found = !links
            ? Array.Empty<LinkRange>()
            : LinkDetector.Find(string.Concat(segments.Select(s => s.Text)));

        // The common case, and all of links off: no regions means no grouping
        // state at all - one Run per segment.
        if (found.Count == 0)
        {
            foreach (var segment in segments)
                para.Inlines.Add(MakeRun(segment, segment.Text, inheritForeground));
            return;
        }

        // offset is the row position of the current segment's first character; regionIndex walks
        // the ranges in a single forward pass, so they must be sorted and non-overlapping; current
        // is the open Hyperlink for the active range.
        var offset = 0;
        var regionIndex = 0;
        Hyperlink? current = null;
        foreach (var segment in segments)
        {
            var position = 0;
            while (position < segment.Text.Length)
            {
                var index = offset + position;
                // Skip every range that ends at or before this position; leaving a range also
                // drops its Hyperlink, so the next range opens a fresh one.
                while (regionIndex < found.Count && found[regionIndex].Start + found[regionIndex].Length <= index)
                {
                    regionIndex++;
                    current = null;
                }

                // Inside a range the next cut is the range's end; before a range it is the range's
                // start; with no ranges left, the rest of the segment is taken. Example: a range
                // at 4 with length 6 over a segment covering 0..7 gives a plain chunk 0..4, then a
                // linked chunk 4..7, and the next segment keeps adding to the same Hyperlink until
                // position 10.
                var inLink = regionIndex < found.Count && found[regionIndex].Start <= index;
                var boundary = regionIndex >= found.Count
                    ? int.MaxValue
                    : inLink ? found[regionIndex].Start + found[regionIndex].Length : found[regionIndex].Start;

                // Clamp to this segment: one Run must carry one color pair, and
                // this loop already emits a Run per chunk inside the link.
                var take = Math.Min(segment.Text.Length - position, boundary - index);
                var text = segment.Text.Substring(position, take);
                if (inLink)
                {
                    // Only the first chunk of a range creates the Hyperlink; later chunks, even
                    // from other segments, are added to it.
                    if (current is null)
                    {
                        current = MakeHyperlink(found[regionIndex].Url);
                        para.Inlines.Add(current);
                    }

                    current.Inlines.Add(MakeRun(segment, text, inheritForeground));
                }
                else
                {
                    para.Inlines.Add(MakeRun(segment, text, inheritForeground));
                }

                position += take;
            }

            offset += segment.Text.Length;
        }
    }

    private static Run MakeRun(AnsiSegment segment, string text, bool inheritForeground)
    {
        var run = new Run(text);
        if (!inheritForeground)
            run.Foreground = GetBrush(segment.Foreground);
        // Segments without a background leave the Run unset, so the paragraph background shows
        // through.
        if (segment.HasBackground)
            run.Background = GetBrush(segment.Background);
        return run;
    }

    private static Hyperlink MakeHyperlink(string url)
    {
        // A URL that does not parse as absolute leaves NavigateUri null, yet clicks still pass the
        // raw text to LinkActivated.
        var link = new Hyperlink
        {
            NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null,
            ToolTip = url,
            Cursor = Cursors.Hand,
            // Keep the text's own color and no underline; only the pointer goes hand. Without the
            // theme's link style, runs with no color of their own take the document's.
            TextDecorations = null,
            OverridesDefaultStyle = true
        };
        link.Click += (_, _) => LinkActivated?.Invoke(url);
        return link;
    }
}
