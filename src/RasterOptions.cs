/*
 * Bundles the font, letter spacing and aspect flag that set a cell's size. Cells widen only with a
 * spacing of exactly 9 on a font indexed through CP437: IBM VGA with 9 gives 9, Topaz with 9 gives
 * 8, and the height always follows the font.
 */
namespace nfo_viewer;

/// <summary>
/// The options every bitmap decoder shares. Palette and iCE-colour matte are not among them: those vary
/// per document rather than per open, so they live on the decoders.
/// </summary>
internal sealed record RasterOptions(BitmapFont Font, int LetterSpacing = 8, bool LegacyAspect = false)
{
    /// <summary>The vertical stretch applied when <see cref="LegacyAspect"/> is on.</summary>
    public const double LegacyAspectFactor = 1.35;

    /// <summary>
    /// Cell width in nominal pixels: 8, bar the 9-dot letter spacing, which applies to every font except
    /// the direct-index ones.
    /// </summary>
    public int CellWidth => Font.DirectIndex || LetterSpacing != 9 ? 8 : 9;

    public int CellHeight => Font.Height;
}
