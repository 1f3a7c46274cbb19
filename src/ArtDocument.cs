/*
 * Turns an art file's bytes into one immutable document that rendering, rasterizing and thumbnails
 * read from. The loader parses the SAUCE record, cuts it off the content and sniffs the format
 * from content, extension and SAUCE. It then hands off to an image decoder, the PETSCII decoder,
 * one of the binary cell decoders, or text decoding followed by the ANSI renderer. Every branch
 * fills the same record, whose derived properties pick the font, cell width and aspect used later.
 * Image documents carry a RasterImage and no cell model, and every other branch sets RasterModel,
 * so members test Image before touching the model.
 */
using System.IO;

namespace nfo_viewer;

/// <summary>The product of decoding one art file — a complete interpretation, built once on load.</summary>
internal sealed record ArtDocument(
    AnsiRenderModel? Ansi,
    AnsiRenderModel? RasterModel,
    string[] PlainLines,
    SauceRecord? Sauce,
    string EncodingName,
    long FileSize,
    int Columns,
    int Rows,
    bool Truncated,
    string? Text,
    RenderMode Mode,
    BitmapFont? EmbeddedFont,
    ArtFormat Format,
    RasterImage? Image = null)
{
    /// <summary>The font the text rendering uses — the format's own; then SAUCE's; then the default.</summary>
    public BitmapFont Font => EmbeddedFont ?? BitmapFonts.FromSauceName(Sauce?.FontName) ?? BitmapFonts.Default;

    /// <summary>How the text should be rasterized — 8- or 9-pixel cells from the font, aspect per the SAUCE ratio.</summary>
    public RasterOptions RasterOptions => new(Font,
        Sauce?.LetterSpacing == 9 ? 9 : 8,
        LegacyAspect: Sauce?.AspectRatio == SauceAspect.Legacy);

    /// <summary>True when the artwork is a raster image rather than cell art.</summary>
    public bool IsImage => Image != null;

    /// <summary>The artwork's pixel width — the raster's for images, cells × font width otherwise.</summary>
    public int PixelWidth => Image?.Width ?? RasterOptions.CellWidth * Math.Max(1, RasterModel!.Width);

    /// <summary>Width ÷ height as the artwork wants to be shown — for text 1.35 with a legacy SAUCE aspect and 1
    /// otherwise; for images the image's own pixel aspect.</summary>
    public double DisplayAspect => Image?.PixelAspect ?? (Sauce?.AspectRatio == SauceAspect.Legacy ? RasterOptions.LegacyAspectFactor : 1);

    /// <summary>The artwork as a pixel buffer. For image artwork the decoded raster (stretched
    /// by the aspect ratio, when asked); for cell art the model rasterized with <paramref name="options" />.</summary>
    public PixelBuffer Rasterize(RasterOptions options, bool bakeAspect, CancellationToken cancellationToken = default)
    {
        // Every non-image path in the loader supplies RasterModel, which is why the null-forgiving
        // access is used here.
        if (Image == null)
            return PixelRasterizer.Render(RasterModel!, options, cancellationToken);

        // Stretching happens only when asked and the aspect differs from 1 by more than 0.001, so
        // square-pixel images return the decoded buffer itself.
        return bakeAspect && Math.Abs(Image.PixelAspect - 1) > 0.001
            ? PixelRasterizer.Stretch(Image.Pixels, Image.PixelAspect)
            : Image.Pixels;
    }

    /// <summary>A thumbnail of the artwork, no wider than <paramref name="targetWidth" /> — for image artwork a
    /// whole-pixel downsample of the raster, otherwise the model rendered as a thumbnail.</summary>
    public PixelBuffer Thumbnail(RasterOptions options, int targetWidth)
    {
        if (Image == null)
            return Thumbnails.Render(RasterModel!, options, targetWidth);

        // Thumbnails start from the aspect-stretched raster so their proportions match what is
        // displayed.
        var pixels = Rasterize(options, true);
        // The factor is the ceiling of width over target, at least 1: a 1000-pixel raster with
        // target 300 gives ceiling(3.33) = 4, and a raster already narrower than the target keeps
        // factor 1.
        var factor = Math.Max(1, (int)Math.Ceiling((double)pixels.Width / targetWidth));
        return Thumbnails.Downsample(pixels, factor);
    }
}

/// <summary>Decodes art files. The general entry point — it sniffs the format rather than
/// trusting the extension, reads the SAUCE record, and produces an <see cref="ArtDocument" />.</summary>
internal static class ArtDocumentLoader
{
    /// <summary>Decodes modern image formats; while unset, such files are not supported.</summary>
    public static Func<byte[], string, RasterImage>? ExternalImageDecoder;

    /// <summary>Decodes already-loaded artwork bytes. The file name's extension serves as a hint.</summary>
    public static ArtDocument Decode(byte[] bytes, string extension, EncodingMode encoding = EncodingMode.Auto,
        int? widthOverride = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The record is parsed from the whole file, but decoders see only the bytes before
        // SauceOffset. An offset of 0 or one past the array's length leaves all bytes in place.
        var sauce = SauceRecord.Parse(bytes);
        var content = sauce is { SauceOffset: > 0 } && sauce.SauceOffset <= bytes.Length
            ? bytes[..sauce.SauceOffset]
            : bytes;

        // The format is sniffed from the trimmed content, with the extension and SAUCE as further
        // evidence.
        var format = FormatSniffer.Detect(content, extension, sauce);
        // Image decoding gets both arrays because the external decoder is handed the full file
        // bytes, SAUCE included.
        if (ArtFormats.IsImage(format))
            return DecodeImage(bytes, content, extension, sauce, format, cancellationToken);
        if (format == ArtFormat.Petscii)
            return DecodePetscii(content, bytes.Length, sauce, cancellationToken);

        var iceColors = sauce?.IceColors ?? false;
        // Width falls back from the override to the SAUCE width to 80 columns; binary text uses
        // 160 instead at its own call.
        var width = widthOverride ?? sauce?.RenderWidth ?? 80;

        AnsiRenderModel? model = null;
        BitmapFont? cellFont = null;
        switch (format)
        {
            case ArtFormat.XBin:
            {
                var decoded = XBinDecoder.Decode(content, cancellationToken);
                model = decoded.Model;
                cellFont = decoded.EmbeddedFont;
                break;
            }
            case ArtFormat.Tundra:
                model = TundraDecoder.Decode(content, width, cancellationToken);
                break;
            case ArtFormat.BinaryText:
                model = BinaryTextDecoder.Decode(content, widthOverride ?? sauce?.RenderWidth ?? BinaryTextDecoder.DefaultWidth, iceColors, cancellationToken);
                break;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A model at this point came from one of the three binary cell formats, so the format name
        // stands in as the encoding name and there is no decoded text.
        if (model != null)
            return new ArtDocument(model, model, model.ToPlainLines(), sauce, format.ToString(), bytes.Length,
                model.Width, model.RowCount, model.Truncated, null, RenderMode.Ansi, cellFont, format);

        // The remaining formats decode to text, which the ANSI renderer turns into a pixel model.
        var decodeResult = format == ArtFormat.Avatar
            ? TextDecoder.DecodeAvatar(content)
            : TextDecoder.DecodeWithInfo(content, extension, encoding);
        var text = decodeResult.Text;
        if (format != ArtFormat.Avatar)
        {
            // Text stops at the first Ctrl-Z (0x1A) character; Avatar text is left whole.
            var eof = text.IndexOf('\u001A');
            if (eof >= 0)
                text = text[..eof];
        }

        // PcBoard and Avatar get their own renderer modes; every other text format is interpreted
        // as ANSI.
        var mode = format switch
        {
            ArtFormat.PcBoard => RenderMode.PcBoard,
            ArtFormat.Avatar => RenderMode.Avatar,
            _ => RenderMode.Ansi,
        };

        // Code-driven formats, and any text given a width override, go through the ANSI renderer at that width.
        if (format != ArtFormat.Plain || widthOverride != null)
        {
            // The same model serves as both the on-screen and the raster model.
            model = new AnsiDocumentRenderer().BuildModel(text, width, iceColors, mode, cancellationToken);
            return new ArtDocument(model, model, model.ToPlainLines(), sauce, decodeResult.EncodingName, bytes.Length,
                model.Width, model.RowCount, model.Truncated, text, mode, null, format);
        }

        // Plain text: scan the lines cheaply and render once, at the width of the longest line (capped).
        var plainLines = new List<string>();
        var plainTruncated = false;
        using (var reader = new StringReader(text))
        {
            while (reader.ReadLine() is { } line)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reading stops at 10,000 lines and the document is marked truncated.
                if (plainLines.Count == AnsiDocumentRenderer.MaxRows)
                {
                    plainTruncated = true;
                    break;
                }
                plainLines.Add(line);
            }
        }

        // Empty text still yields one empty line, so the Max below has an element and the renderer
        // gets a row.
        if (plainLines.Count == 0)
            plainLines.Add(string.Empty);

        // The model is built at the longest line's width, capped at 500, while Columns reports the
        // uncapped width: an 800-character line renders at 500 but reports 800.
        var longestWidth = Math.Max(1, plainLines.Max(l => l.Length));
        model = new AnsiDocumentRenderer().BuildModel(
            string.Join('\n', plainLines), Math.Min(longestWidth, AnsiDocumentRenderer.MaxWidth), iceColors, mode, cancellationToken);

        // Ansi is null here, so plain text has only a raster model; Truncated merges the line cap
        // with the renderer's own truncation.
        return new ArtDocument(null, model, plainLines.ToArray(), sauce, decodeResult.EncodingName, bytes.Length,
            longestWidth, plainLines.Count, plainTruncated || model.Truncated, text, mode, null, format);
    }

    private static ArtDocument DecodePetscii(byte[] content, long fileSize, SauceRecord? sauce, CancellationToken cancellationToken)
    {
        // Model and plain lines both come from the PETSCII decoder rather than from the ANSI
        // renderer.
        var result = PetsciiDecoder.Decode(content, cancellationToken);
        // PETSCII artwork is drawn in the C64 PETSCII font.
        var font = BitmapFonts.ByName(BitmapFonts.C64Name)!;
        return new ArtDocument(null, result.Model, result.PlainLines, sauce, "PETSCII", fileSize,
            result.Model.Width, result.Model.RowCount, result.Model.Truncated, null,
            RenderMode.Ansi, font, ArtFormat.Petscii);
    }

    private static ArtDocument DecodeImage(byte[] bytes, byte[] content, string extension, SauceRecord? sauce,
        ArtFormat format, CancellationToken cancellationToken)
    {
        // Any image format not listed falls through to the C64 decoder. ModernImage throws
        // NotSupportedException when no external decoder is registered.
        var image = format switch
        {
            ArtFormat.AmigaIlbm => Images.IlbmDecoder.Decode(content, cancellationToken),
            ArtFormat.AtariDegas or ArtFormat.AtariNeo => Images.AtariDecoder.Decode(content, format, cancellationToken),
            ArtFormat.SpectrumScreen => Images.SpectrumDecoder.Decode(content, cancellationToken),
            ArtFormat.ModernImage => (ExternalImageDecoder
                                     ?? throw new NotSupportedException("No image codec is registered for this format."))(bytes, extension),
            _ => Images.C64Decoder.Decode(content, format, cancellationToken),
        };

        // Columns and Rows hold the image's pixel dimensions, and there are no plain lines or cell
        // model.
        return new ArtDocument(null, null, [], sauce, image.FormatName, bytes.Length,
            image.Width, image.Height, false, null, RenderMode.Ansi, null, format, image);
    }
}
