/*
 * Declares the option enums for text art: the escape dialect to render, the character encoding
 * with an automatic choice, and the SAUCE aspect hint.
 */
namespace nfo_viewer;

/// <summary>Rendering mode for text art.</summary>
internal enum RenderMode
{
    Ansi,
    PcBoard,
    Avatar
}

/// <summary>Text encoding used to decode a file.</summary>
internal enum EncodingMode
{
    Auto,
    Utf8,
    Cp437
}

/// <summary>SAUCE aspect-ratio hint.</summary>
internal enum SauceAspect
{
    Unspecified,
    Legacy,
    Square
}
