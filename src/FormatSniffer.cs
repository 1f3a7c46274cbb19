/*
 * Chooses the decoder for a file by checking content signatures, then the SAUCE record's data and
 * file types, then the lower-cased extension, and finally whether the bytes contain an escape. The
 * first rule that matches wins, so a signature overrides both SAUCE and the extension.
 */
using nfo_viewer.Images;

namespace nfo_viewer;

/// <summary>
/// IsImage relies on enum order: C64Koala and every ArtFormat value declared after it count as images.
/// </summary>
internal static class ArtFormats
{
    public static bool IsImage(this ArtFormat format) => format >= ArtFormat.C64Koala;
}

/// <summary>
/// Which decoder a file should be routed to, identified from its own bytes rather than just its
/// extension, since SAUCE records and file suffixes both lie.
/// </summary>
internal static class FormatSniffer
{
    /// <summary>
    /// Leading magic signatures take priority — they are unambiguous — then SAUCE's DataType, then the
    /// extension as a last resort. Anything else is plain text unless it holds an escape character.
    /// </summary>
    public static ArtFormat Detect(byte[] bytes, string extension, SauceRecord? sauce)
    {
        // XBin is checked before Tundra and before image signatures; a file passing several tests
        // takes the first.
        if (XBinDecoder.IsXBin(bytes))
        {
            return ArtFormat.XBin;
        }
        if (TundraDecoder.IsTundra(bytes))
        {
            return ArtFormat.Tundra;
        }
        if (ImageSniffer.Detect(bytes, extension) is { } image)
        {
            return image;
        }

        if (sauce is not null)
        {
            switch (sauce.DataType)
            {
                case SauceDataType.BinaryText:
                    return ArtFormat.BinaryText;
                case SauceDataType.XBin:
                    return ArtFormat.XBin;
                case SauceDataType.Character:
                    // Only Character data with file type 4 or 5 is decided here; other character
                    // types and any other data type fall through to the extension.
                    if (sauce.FileType == 4)
                    {
                        return ArtFormat.PcBoard;
                    }
                    if (sauce.FileType == 5)
                    {
                        return ArtFormat.Avatar;
                    }
                    break;
            }
        }

        // Extensions include the leading dot. For example, ".nfo" with no 0x1B byte is Plain, and
        // with one it is Ansi.
        switch (extension.ToLowerInvariant())
        {
            case ".xb":
                return ArtFormat.XBin;
            case ".tnd":
                return ArtFormat.Tundra;
            case ".bin":
                return ArtFormat.BinaryText;
            case ".pcb":
                return ArtFormat.PcBoard;
            case ".avt":
                return ArtFormat.Avatar;
            case ".ans" or ".asc" or ".ice" or ".ansi":
                return ArtFormat.Ansi;
            default:
                // No known extension and no magic: without even one escape character in the body it is
                // treated as plain text.
                return Array.IndexOf(bytes, (byte)0x1B) < 0 ? ArtFormat.Plain : ArtFormat.Ansi;
        }
    }
}
