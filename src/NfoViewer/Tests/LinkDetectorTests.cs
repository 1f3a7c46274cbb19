/*
 * Checks which parts of a text line LinkDetector turns into links, the rules both the HTML export
 * and the clickable links in the viewer rest on.
 */
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class LinkDetectorTests
{
    /// <summary>
    /// Sentence punctuation and an unbalanced closing bracket are trimmed, a balanced one kept;
    /// www. gets a scheme; an e-mail address needs a dotted domain with a letter TLD.
    /// </summary>
    [Theory]
    [InlineData("see https://example.com/path.", "https://example.com/path")]
    [InlineData("(visit http://example.com/a_(b))", "http://example.com/a_(b)")]
    [InlineData("[ftp://files.example.org]!", "ftp://files.example.org")]
    [InlineData("www.example.com, or", "http://www.example.com")]
    [InlineData("write to john.doe@example.org!", "mailto:john.doe@example.org")]
    [InlineData("https://a.io and www.b.io", "https://a.io|http://www.b.io")]
    [InlineData("build-v1.2.3@x4 www.localhost https://", "")]
    public void Find_LinksAndTheirEnds(string line, string expected)
    {
        Assert.Equal(expected, string.Join("|", LinkDetector.Find(line).Select(link => link.Url)));
    }

    [Fact]
    public void Find_RangeCoversTheTextShown()
    {
        var link = Assert.Single(LinkDetector.Find("mail: .me@host.net"));

        Assert.Equal((7, 11), (link.Start, link.Length));
    }
}
