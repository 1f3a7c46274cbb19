/*
 * Reads the 128-byte SAUCE record that art tools append to a file, and the optional comment block
 * before it. Parse looks only at the last 128 bytes; text fields are read byte by byte as CP437
 * and trimmed of their space or NUL padding, and numbers are little-endian. SauceOffset marks
 * where the artwork itself ends, so the loader can hand the decoders the content alone.
 */
namespace nfo_viewer;

/// <summary>The SAUCE DataType byte: what kind of content the file holds.</summary>
internal enum SauceDataType
{
    None,
    Character,
    Bitmap,
    Vector,
    Audio,
    BinaryText,
    XBin,
    Archive,
    Executable
}

/// <summary>
/// One parsed SAUCE record. The TFlags byte is exposed as <see cref="IceColors"/>,
/// <see cref="LetterSpacing"/> and <see cref="AspectRatio"/>.
/// </summary>
internal sealed class SauceRecord
{
    private const int RecordLength = 128;
    private const int CommentLineLength = 64;

    public string Title { get; private init; } = string.Empty;
    public string Author { get; private init; } = string.Empty;
    public string Group { get; private init; } = string.Empty;

    /// <summary>CCYYMMDD, as stored.</summary>
    public string Date { get; private init; } = string.Empty;

    public SauceDataType DataType { get; private init; }
    public int FileType { get; private init; }
    public int TInfo1 { get; private init; }
    public int TInfo2 { get; private init; }

    /// <summary>TInfoS: the font name, matched by <see cref="BitmapFonts.FromSauceName"/>.</summary>
    public string FontName { get; private init; } = string.Empty;

    public string[] Comments { get; private init; } = [];

    /// <summary>Where the content ends: the comment block, the record, or the EOF byte before either.</summary>
    public int SauceOffset { get; private init; }

    public bool IceColors { get; private init; }

    /// <summary>8 or 9 pixels when the file asks for one, else 0.</summary>
    public int LetterSpacing { get; private init; }

    public SauceAspect AspectRatio { get; private init; }

    /// <summary>
    /// The column count the record gives: TInfo1 for character and XBin data, and twice the file
    /// type for BinaryText, which stores half the width there. Null when there is none.
    /// </summary>
    public int? RenderWidth => DataType switch
    {
        SauceDataType.Character or SauceDataType.XBin when TInfo1 > 0 => TInfo1,
        SauceDataType.BinaryText when FileType > 0 => FileType * 2,
        _ => null
    };

    /// <summary>The title, then author and group where set: "Title — Author / Group".</summary>
    public string Summary
    {
        get
        {
            string credits = string.Join(" / ", new[] { Author, Group }.Where(s => s.Length > 0));
            return Title.Length > 0 && credits.Length > 0 ? $"{Title} — {credits}" : Title + credits;
        }
    }

    /// <summary>
    /// Null when the file is shorter than a record or its last 128 bytes do not start with "SAUCE".
    /// </summary>
    public static SauceRecord? Parse(byte[] bytes)
    {
        int start = bytes.Length - RecordLength;
        if (start < 0 || !StartsWith(bytes, start, "SAUCE"))
        {
            return null;
        }

        // The comment block counts only when its "COMNT" header stands exactly where the line
        // count says; otherwise the content runs up to the record.
        int lines = bytes[start + 104];
        int commentStart = start - 5 - lines * CommentLineLength;
        bool hasComments = lines > 0 && commentStart >= 0 && StartsWith(bytes, commentStart, "COMNT");
        int offset = hasComments ? commentStart : start;
        if (offset > 0 && bytes[offset - 1] == 0x1A)
        {
            offset--;
        }

        int flags = bytes[start + 105];
        return new SauceRecord
        {
            Title = Text(bytes, start + 7, 35),
            Author = Text(bytes, start + 42, 20),
            Group = Text(bytes, start + 62, 20),
            Date = Text(bytes, start + 82, 8),
            DataType = (SauceDataType)bytes[start + 94],
            FileType = bytes[start + 95],
            TInfo1 = bytes[start + 96] | (bytes[start + 97] << 8),
            TInfo2 = bytes[start + 98] | (bytes[start + 99] << 8),
            FontName = Text(bytes, start + 106, 22),
            Comments = hasComments
                ? Enumerable.Range(0, lines).Select(i => Text(bytes, commentStart + 5 + i * CommentLineLength, CommentLineLength)).ToArray()
                : [],
            SauceOffset = offset,
            IceColors = (flags & 1) != 0,
            // Bits 1-2: 01 asks for 8-pixel letters, 10 for 9; bits 3-4: 01 legacy, 10 square.
            LetterSpacing = ((flags >> 1) & 3) switch { 1 => 8, 2 => 9, _ => 0 },
            AspectRatio = ((flags >> 3) & 3) switch { 1 => SauceAspect.Legacy, 2 => SauceAspect.Square, _ => SauceAspect.Unspecified }
        };
    }

    private static bool StartsWith(byte[] bytes, int offset, string magic)
    {
        for (int i = 0; i < magic.Length; i++)
        {
            if (bytes[offset + i] != magic[i])
            {
                return false;
            }
        }
        return true;
    }

    private static string Text(byte[] bytes, int offset, int length)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            chars[i] = Cp437Map.ToChar(bytes[offset + i]);
        }
        return new string(chars).TrimEnd(' ', '\0');
    }
}
