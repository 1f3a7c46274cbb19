/*
 * Picks the ArtFormat for a file in a fixed order. It tries the XBin and Tundra content signatures
 * first, then image sniffing, then the SAUCE data and file types, then the file extension. Last,
 * it checks whether any ESC byte appears.
 */
using nfo_viewer.Images;

namespace nfo_viewer;

/// <summary>Decides which <see cref="ArtFormat"/> a document is, by bytes first, filename second.</summary>
internal static class FormatSniffer
{
    public static ArtFormat Detect(byte[] bytes, string extension, SauceRecord? sauce)
    {
        if (XBinDecoder.IsXBin(bytes)) return ArtFormat.XBin;
        if (TundraDecoder.IsTundra(bytes)) return ArtFormat.Tundra;

        if (ImageSniffer.Detect(bytes, extension) is { } image) return image;

        if (sauce is not null)
        {
            switch (sauce.DataType)
            {
                case 6: return ArtFormat.XBin;           // XBin
                case 5: return ArtFormat.BinaryText;     // BinaryText
                case 1:                                  // Character
                    if (sauce.FileType == 4) return ArtFormat.PcBoard;
                    if (sauce.FileType == 5) return ArtFormat.Avatar;
                    // Character records with any other file type fall through to the extension
                    // check.
                    break;
            }
        }

        // The comparison ignores case, so ".ANS" matches ".ans". An unknown extension such as
        // ".txt" gives Plain unless the bytes contain 0x1B.
        return extension.ToLowerInvariant() switch
        {
            ".xb" => ArtFormat.XBin,
            ".tnd" => ArtFormat.Tundra,
            ".bin" => ArtFormat.BinaryText,
            ".pcb" => ArtFormat.PcBoard,
            ".avt" => ArtFormat.Avatar,
            ".ans" or ".asc" or ".ice" or ".ansi" => ArtFormat.Ansi,
            _ => Array.IndexOf(bytes, (byte)0x1B) < 0 ? ArtFormat.Plain : ArtFormat.Ansi,
        };
    }
}
