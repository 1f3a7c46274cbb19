/*
 * Shared helpers for the tests that build art files byte by byte. Decode goes through
 * ArtDocumentLoader.Decode, the program's own load path, after registering the code-page encodings
 * the same way App.OnStartup does. Sauce builds the bytes a SAUCE-aware editor appends: an EOF
 * byte, an optional comment block and the 128-byte record. Cell reads one cell back out of a model.
 */
using System.Text;
using nfo_viewer;

namespace NfoViewer.Tests;

internal static class TestArt
{
    static TestArt() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static ArtDocument Decode(byte[] bytes, string extension, EncodingMode encoding = EncodingMode.Auto,
        int? widthOverride = null) => ArtDocumentLoader.Decode(bytes, extension, encoding, widthOverride);

    /// <summary>Each character of the string becomes the byte of its code, 0 to 255.</summary>
    public static byte[] Bytes(string text) => Encoding.Latin1.GetBytes(text);

    public static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    public static byte[] Sauce(SauceDataType dataType, int fileType, int tinfo1 = 0, int tinfo2 = 0, int flags = 0,
        string font = "", string title = "", string author = "", string group = "", string date = "",
        params string[] comments)
    {
        var record = new byte[128];
        void Put(int offset, string text) => Bytes(text).CopyTo(record, offset);
        Put(0, "SAUCE00");
        Put(7, title.PadRight(35));
        Put(42, author.PadRight(20));
        Put(62, group.PadRight(20));
        Put(82, date.PadRight(8));
        record[94] = (byte)dataType;
        record[95] = (byte)fileType;
        BitConverter.GetBytes((ushort)tinfo1).CopyTo(record, 96);
        BitConverter.GetBytes((ushort)tinfo2).CopyTo(record, 98);
        record[104] = (byte)comments.Length;
        record[105] = (byte)flags;
        Put(106, font);
        var block = comments.Length == 0 ? [] : Bytes("COMNT" + string.Concat(comments.Select(c => c.PadRight(64))));
        return Concat([0x1A], block, record);
    }

    /// <summary>The character and segment of one model cell.</summary>
    public static (char Ch, AnsiSegment Segment) Cell(AnsiRenderModel model, int row, int column)
    {
        foreach (var segment in model.Rows[row])
        {
            if (column < segment.Text.Length)
                return (segment.Text[column], segment);
            column -= segment.Text.Length;
        }
        throw new ArgumentOutOfRangeException(nameof(column));
    }

    public static uint Pixel(PixelBuffer buffer, int x, int y) => buffer.Pixels[y * buffer.Width + x];
}
