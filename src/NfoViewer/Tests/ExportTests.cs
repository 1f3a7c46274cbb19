/*
 * Checks the two exporters that write files of their own: the animated GIF, parsed back block by
 * block, and the HTML page, read as text.
 */
using System.Text;
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class ExportTests
{
    /// <summary>
    /// The file is a GIF89a of 10 columns × 2 rows of 8 × 16 cells. It holds as many image blocks
    /// as Export reports: a full blank screen first, the 1 × 1 hold frame with its 3-second delay
    /// last.
    /// </summary>
    [Fact]
    public void GifExport_FramesMatchTheCountAndEndOnTheHold()
    {
        using var stream = new MemoryStream();

        int frames = GifExporter.Export(stream, "\x1b[31mHello\r\nWorld", 10, false, RenderMode.Ansi,
            new RasterOptions(BitmapFonts.Default), 1200);

        byte[] gif = stream.ToArray();
        Assert.Equal("GIF89a", Encoding.ASCII.GetString(gif, 0, 6));
        Assert.Equal((80, 32), (gif[6] | gif[7] << 8, gif[8] | gif[9] << 8));
        var blocks = new List<(int Width, int Height, int Delay)>();
        int delay = 0;
        int at = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
        while (gif[at] != 0x3B)
        {
            if (gif[at] == 0x21)
            {
                if (gif[at + 1] == 0xF9)
                    delay = gif[at + 4] | gif[at + 5] << 8;
                at += 2;
            }
            else
            {
                Assert.Equal(0x2C, gif[at]);
                blocks.Add((gif[at + 5] | gif[at + 6] << 8, gif[at + 7] | gif[at + 8] << 8, delay));
                at += 11;
            }
            while (gif[at] != 0)
                at += gif[at] + 1;
            at++;
        }

        Assert.Equal(frames, blocks.Count);
        Assert.True(frames > 3);
        Assert.Equal((80, 32), (blocks[0].Width, blocks[0].Height));
        Assert.Equal((1, 1, GifExporter.HoldLastCentiseconds), blocks[^1]);
    }

    /// <summary>
    /// Coloured text becomes a span with both colours, markup characters are escaped in text, title
    /// and link, and the URL's trailing full stop stays outside the anchor.
    /// </summary>
    [Fact]
    public void HtmlExport_ColouredSpansEscapedTextAndLinks()
    {
        var document = TestArt.Decode(TestArt.Bytes("\x1b[31;44m<b>&\x1b[0m see https://x.org/a?b=1&c=2."), ".ans");

        string html = HtmlExporter.Build(document.RasterModel!, "t<1>");

        Assert.Contains("<title>t&lt;1&gt;</title>", html);
        Assert.Contains("<span style=\"color:#aa0000;background:#0000aa\">&lt;b&gt;&amp;</span>", html);
        Assert.Contains("<a href=\"https://x.org/a?b=1&amp;c=2\" target=\"_blank\" rel=\"noopener\"><span style=\"color:#aaaaaa\">https://x.org/a?b=1&amp;c=2</span></a><span style=\"color:#aaaaaa\">.</span>", html);
    }
}
