/*
 * Checks how text files become strings on load: CP437 by default, UTF-8 when the bytes or the
 * choice say so, and Avatar's binary commands kept as numbers while everything else is CP437.
 */
using System.Text;
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class TextDecoderTests
{
    private const string Box = "╔═╗\r\n║A║\r\n╚═╝";

    [Fact]
    public void Decode_Cp437Nfo_BoxDrawingReadsAsUnicode()
    {
        byte[] bytes = [0xC9, 0xCD, 0xBB, 0x0D, 0x0A, 0xBA, 0x41, 0xBA, 0x0D, 0x0A, 0xC8, 0xCD, 0xBC];

        var document = TestArt.Decode(bytes, ".nfo");

        Assert.Equal("CP437", document.EncodingName);
        Assert.Equal(["╔═╗", "║A║", "╚═╝"], document.PlainLines);
    }

    /// <summary>
    /// Auto picks UTF-8 for valid multi-byte text, a byte-order mark (which it drops) or a .utf8
    /// name; a forced CP437 reads the same UTF-8 bytes one by one.
    /// </summary>
    public static TheoryData<byte[], string, string, string, string> Cases => new()
    {
        { Encoding.UTF8.GetBytes(Box), ".nfo", "Auto", "UTF-8", "╔═╗" },
        { Encoding.UTF8.GetBytes(Box), ".nfo", "Cp437", "CP437", "ΓòöΓòÉΓòù" },
        { [0xEF, 0xBB, 0xBF, 0x41, 0x42], ".nfo", "Auto", "UTF-8", "AB" },
        { TestArt.Bytes("AB"), ".utf8", "Auto", "UTF-8", "AB" },
        { TestArt.Bytes("AB\xe9"), ".nfo", "Auto", "CP437", "ABΘ" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Decode_PicksEncoding(byte[] bytes, string extension, string mode, string name, string firstLine)
    {
        var document = TestArt.Decode(bytes, extension, Enum.Parse<EncodingMode>(mode));

        Assert.Equal((name, firstLine), (document.EncodingName, document.PlainLines[0]));
    }

    /// <summary>
    /// ^V^A 0x9F sets white on blue (the blink bit without iCE colours is dropped), and ^Y repeats
    /// the CP437 full block 0x85 = 133 times: 79 fill the first row after 'X', 54 wrap onto the
    /// second. Read as CP437, both numbers would have been other characters.
    /// </summary>
    [Fact]
    public void Decode_Avatar_CommandBytesStayNumbers()
    {
        var document = TestArt.Decode([0x16, 0x01, 0x9F, (byte)'X', 0x19, 0xDB, 0x85], ".avt");

        Assert.Equal(["X" + new string('█', 79), new string('█', 54)], document.PlainLines);
        var (_, cell) = TestArt.Cell(document.Ansi!, 1, 53);
        Assert.Equal((0xFFFFFFFF, 0xFF0000AA), (cell.Foreground, cell.Background));
    }
}
