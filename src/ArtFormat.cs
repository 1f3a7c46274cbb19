/*
 * Lists the formats a file can be shown as. ImageSniffer's own checks produce only AmigaIlbm,
 * ModernImage, SpectrumScreen and Petscii.
 */
namespace nfo_viewer;

/// <summary>
/// The recognized art formats.
/// </summary>
internal enum ArtFormat
{
    Plain,
    Ansi,
    PcBoard,
    Avatar,
    XBin,
    Tundra,
    BinaryText,
    Petscii,
    C64Koala,
    C64ArtStudio,
    C64Doodle,
    C64AdvancedArtStudio,
    C64AmicaPaint,
    C64Fli,
    AmigaIlbm,
    AtariDegas,
    AtariNeo,
    SpectrumScreen,
    ModernImage
}
