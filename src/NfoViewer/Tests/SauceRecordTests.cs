/*
 * Checks the SAUCE record through the loader, the way every open reads it: the record and its
 * comment block are cut off before decoding, and the fields and flag bits drive the width, the
 * font, the letter spacing and the aspect. Files without a whole record load with no SAUCE.
 */
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class SauceRecordTests
{
    /// <summary>
    /// Flags 0b01101: iCE colours, 9-pixel letters (bits 1-2 = 10) and the legacy aspect (bits
    /// 3-4 = 01). The font name carries a code-page suffix, which still selects IBM VGA50.
    /// </summary>
    [Fact]
    public void Decode_AnsiWithSauceAndComments_RecordDrivesTheDocument()
    {
        var content = TestArt.Bytes("\x1b[1;31mHELLO");
        var bytes = TestArt.Concat(content, TestArt.Sauce(SauceDataType.Character, 1, tinfo1: 40, tinfo2: 25,
            flags: 0b01101, font: "IBM VGA50 437", title: "Title", author: "Author", group: "Group",
            date: "20261218", comments: ["first line", "second"]));

        var document = TestArt.Decode(bytes, ".ans");
        var sauce = document.Sauce!;

        Assert.Equal((40, "\x1b[1;31mHELLO"), (document.Columns, document.Text));
        Assert.Equal(["HELLO"], document.PlainLines);
        Assert.Equal(content.Length, sauce.SauceOffset);
        Assert.Equal(("Title", "Author", "Group", "20261218", 25), (sauce.Title, sauce.Author, sauce.Group, sauce.Date, sauce.TInfo2));
        Assert.Equal(["first line", "second"], sauce.Comments);
        Assert.Equal("Title — Author / Group", sauce.Summary);
        Assert.Equal((true, 9, SauceAspect.Legacy), (sauce.IceColors, sauce.LetterSpacing, sauce.AspectRatio));
        Assert.Equal(("IBM VGA50", 9, true), (document.Font.Name, document.RasterOptions.CellWidth, document.RasterOptions.LegacyAspect));
    }

    public static TheoryData<byte[]> FilesWithoutRecord => new()
    {
        TestArt.Bytes("plain text"),
        // Shorter than a record.
        TestArt.Bytes("SAUCE00"),
        // A record cut short: its last 128 bytes no longer start with "SAUCE".
        TestArt.Concat(TestArt.Bytes(new string('x', 200)), TestArt.Sauce(SauceDataType.Character, 1)[..100]),
    };

    [Theory]
    [MemberData(nameof(FilesWithoutRecord))]
    public void Decode_NoWholeRecord_HasNoSauce(byte[] bytes)
    {
        Assert.Null(TestArt.Decode(bytes, ".txt").Sauce);
    }
}
