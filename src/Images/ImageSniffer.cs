/*
 * Classifies a loaded file by running a fixed series of checks in order: container signatures
 * first, then the Atari and C64 decoders' own identification, then the exact Spectrum screen size,
 * then the extension alone. A signature match wins over any extension, so a PNG renamed to .iff
 * still decodes as a modern image. The Spectrum size test runs only after the Atari and C64 checks
 * have declined the file. A null result sends the file down the text path.
 */
using System;
using System.Linq;
using System.Text;

namespace nfo_viewer.Images;

/// <summary>
/// Picks the decoder for an opened file. Container signatures decide first
/// (ILBM, PNG, JPEG, ...); bare pixel dumps have none, so the candidate formats
/// are fingerprinted by exact size and extension. Everything else stays
/// <c>null</c> and takes the usual cell-grid text path.
/// </summary>
internal static class ImageSniffer
{
    // A 6912-byte dump with one of these extensions is a headerless cell grid
    // (XBin, XB, ICE, ...), not a ZX Spectrum screen.
    private static readonly string[] CellArtExtensions = [".txt", ".nfo", ".ans", ".asc", ".diz", ".utf8", ".ice", ".ansi", ".xb", ".pcb", ".tnd", ".bin", ".avt"];

    public static ArtFormat? Detect(byte[] bytes, string extension)
    {
        // Lowercased once, so every extension comparison below, including the CellArtExtensions
        // lookup, is case-insensitive.
        extension = extension.ToLowerInvariant();

        if (IsIlbm(bytes))
        {
            return ArtFormat.AmigaIlbm;
        }

        if (IsModern(bytes))
        {
            return ArtFormat.ModernImage;
        }

        if (AtariDecoder.Identify(bytes, extension) is { } atari)
        {
            return atari;
        }

        if (C64Decoder.Identify(bytes, extension) is { } c64)
        {
            return c64;
        }

        // For example, a 6912-byte file named art.SCR becomes a Spectrum screen. The same bytes
        // named art.xb skip this branch and, matching no case in the switch below, return null.
        if (bytes.Length == SpectrumDecoder.FileSize && !CellArtExtensions.Contains(extension))
        {
            return ArtFormat.SpectrumScreen;
        }

        // SEQ has no header and no distinct size, so only an explicit .seq
        // extension selects the PETSCII decoder.
        if (extension == ".seq")
        {
            return ArtFormat.Petscii;
        }

        return extension switch
        {
            ".iff" or ".lbm" or ".ilbm" => ArtFormat.AmigaIlbm,
            ".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".tiff" => ArtFormat.ModernImage,
            _ => null
        };
    }

    private static bool IsIlbm(byte[] bytes)
    {
        // Twelve bytes cover FORM at offset 0, a 4-byte size at offset 4 that is never checked,
        // and the form type at offset 8.
        if (bytes.Length < 12 || Ascii(bytes, 0, 4) != "FORM")
        {
            return false;
        }

        string form = Ascii(bytes, 8, 4);
        return form is "ILBM" or "PBM ";
    }

    private static bool IsModern(byte[] bytes)
    {
        if (bytes.Length < 8)
        {
            return false;
        }

        if (bytes[0] == 0x89 && Ascii(bytes, 1, 3) == "PNG")
        {
            return true;
        }

        if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return true;
        }

        if (Ascii(bytes, 0, 4) == "GIF8")
        {
            return true;
        }

        if (bytes[0] == (byte)'B' && bytes[1] == (byte)'M')
        {
            return true;
        }

        string head = Ascii(bytes, 0, 4);
        return head is "II*\0" or "MM\0*";
    }

    private static string Ascii(byte[] bytes, int offset, int length)
    {
        // Returns an empty string instead of throwing when the span runs past the end, so callers
        // can compare the result without their own length checks.
        return offset + length > bytes.Length ? string.Empty : Encoding.ASCII.GetString(bytes, offset, length);
    }
}
