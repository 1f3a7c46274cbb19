/*
 * Decodes Amiga IFF pictures into ARGB pixel buffers. Decode walks the chunks after the 12-byte
 * FORM header, collecting BMHD, CMAP and CAMG until BODY is reached. It then derives HAM and
 * half-brite from CAMG and the plane count. ExpandPalette sizes the colour table, and ReadBody
 * unpacks the body (with PackBits when compression is 1) into one colour index per pixel. Paint
 * then turns those indices into colours through the palette, a held HAM colour, or directly for 24
 * planes.
 */
using System.IO;
using System.Text;

namespace nfo_viewer.Images;

// An Amiga picture: an IFF FORM `ILBM` of interleaved bitplanes (or `PBM ` of chunky bytes),
// usually PackBits-packed, with the palette in CMAP and the screen mode in CAMG — which is how
// hold-and-modify (HAM) and extra-half-brite are said.
internal static class IlbmDecoder
{
    private const uint CamgHam = 0x0800;     // hold-and-modify
    private const uint CamgHalfBrite = 0x0080;

    public static RasterImage Decode(byte[] bytes, CancellationToken cancellationToken = default)
    {
        // Bytes 8–11 hold the FORM type; anything other than `PBM ` is read as interleaved
        // bitplanes.
        bool chunky = Id(bytes, 8) == "PBM ";
        Header? header = null;
        uint[]? palette = null;
        uint camg = 0;
        int body = -1;

        int offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = Id(bytes, offset);
            // Sizes beyond int.MaxValue are clamped before the cast to int.
            int size = (int)Math.Min(int.MaxValue, BigEndian32(bytes, offset + 4));
            int data = offset + 8;
            if (size < 0)
                break;

            switch (id)
            {
                // Read only when 20 bytes are present: width at 0, height at 2, planes at 8,
                // masking at 9, compression at 10, and x/y aspect at 14 and 15.
                case "BMHD" when data + 20 <= bytes.Length:
                    header = new Header(BigEndian16(bytes, data), BigEndian16(bytes, data + 2),
                        bytes[data + 8], bytes[data + 9], bytes[data + 10], bytes[data + 14], bytes[data + 15]);
                    break;
                case "CMAP":
                    // A CMAP that runs past the end of the file is cut to the bytes actually
                    // present.
                    palette = ReadPalette(bytes, data, Math.Min(size, Math.Max(0, bytes.Length - data)));
                    break;
                case "CAMG" when data + 4 <= bytes.Length:
                    camg = BigEndian32(bytes, data);
                    break;
                case "BODY":
                    body = data;
                    break;
            }
            // Because the loop stops here, any chunk placed after BODY is never read.
            if (body >= 0)
                break;              // everything the picture needs precedes the body
            // An odd size skips one pad byte: a 7-byte chunk at 12 puts the next chunk at 12 + 8 +
            // 7 + 1 = 28.
            // A size reaching past the end stops at the end instead of wrapping the offset.
            offset = (int)Math.Min(bytes.Length, (long)data + size + (size & 1));  // chunks are word-aligned
        }

        if (header is null)
            throw new InvalidDataException("ILBM file has no BMHD chunk.");
        // With no BODY, the body offset becomes the end of the data, leaving nothing to read.
        body = body >= 0 ? body : bytes.Length;

        int width = Math.Max(1, header.Width);
        int height = Math.Max(1, header.Height);
        // Checked before any pixel buffer is allocated; the product is taken in long so that two
        // 16-bit sizes cannot overflow.
        if ((long)width * height > PixelRasterizer.MaxPixels)
            throw new PixelRasterizer.TooLargeException((long)width * height);

        // Other plane counts ignore these CAMG bits, and half-brite yields to HAM.
        bool ham = (camg & CamgHam) != 0 && header.Planes is 6 or 8;
        bool halfBrite = (camg & CamgHalfBrite) != 0 && header.Planes == 6 && !ham;
        var colours = ExpandPalette(palette, header.Planes, halfBrite);
        var indices = ReadBody(bytes, body, header, chunky, cancellationToken);
        var pixels = Paint(indices, header, width, height, colours, ham, cancellationToken);

        // The aspect is y over x: 10:11 gives 1.1, and a zero in either falls back to 1.
        double aspect = header.XAspect > 0 && header.YAspect > 0 ? (double)header.YAspect / header.XAspect : 1;
        return new RasterImage(pixels, aspect, Describe(header.Planes, ham, halfBrite, chunky),
            ColourCount(header.Planes, ham), ham ? null : colours);
    }

    /// <summary>
    /// A 5-plane ILBM reads "IFF ILBM 5 planes (Amiga)".
    /// </summary>
    private static string Describe(int planes, bool ham, bool halfBrite, bool chunky) =>
        $"IFF {(chunky ? "PBM" : "ILBM")} {(ham ? (planes == 8 ? "HAM8" : "HAM6") : halfBrite ? "EHB" : planes < 24 ? $"{planes} planes" : "24-bit")} (Amiga)";

    /// <summary>
    /// Below 24 planes the count is 2^planes, so 5 planes gives 32. HAM6 gives 16³ = 4096, HAM8
    /// gives 64³ = 262144, and 24 planes or more report 0.
    /// </summary>
    private static int ColourCount(int planes, bool ham) =>
        !ham ? (planes < 24 ? 1 << planes : 0) : (planes == 8 ? 262144 : 4096);

    // CMAP is eight bits per channel; when every low nibble is zero the palette came from 4-bit
    // hardware, so the high nibble is copied down to span the full range.
    private static uint[] ReadPalette(byte[] bytes, int offset, int size)
    {
        // A trailing partial triple is dropped; an empty CMAP returns an empty table, which
        // ExpandPalette pads with black.
        int count = size / 3;
        if (count == 0)
            return [];
        bool exact = true;
        for (int i = 0; i < count * 3 && exact; i++)
            if ((bytes[offset + i] & 0x0F) != 0)
                exact = false;

        var colours = new uint[count];
        for (int i = 0; i < count; i++)
        {
            byte r = bytes[offset + i * 3], g = bytes[offset + i * 3 + 1], b = bytes[offset + i * 3 + 2];
            if (exact)
            {
                // 0xA0 becomes 0xAA, so 0xF0 reaches the full 0xFF.
                r = (byte)((r & 0xF0) | (r >> 4));
                g = (byte)((g & 0xF0) | (g >> 4));
                b = (byte)((b & 0xF0) | (b >> 4));
            }
            colours[i] = 0xFF000000u | (uint)r << 16 | (uint)g << 8 | b;
        }
        return colours;
    }

    // Half-bright is the palette's bottom half at 50%; HAM has no palette lookup at all (the low
    // bits are the modifier), so it keeps the plain table and is rendered by `Paint` instead.
    private static uint[] ExpandPalette(uint[]? palette, int planes, bool halfBrite)
    {
        palette ??= [];
        // The table holds at least 2 entries and never fewer than the CMAP has. Below 24 planes it
        // holds 2^planes entries, capped at 256, and missing entries stay opaque black. For
        // example, EHB with 32 CMAP entries gives 64.
        int size = Math.Max(planes >= 24 ? palette.Length : 1 << Math.Min(planes, 8), Math.Max(palette.Length, 2));
        var colours = new uint[size];
        Array.Fill(colours, 0xFF000000u);
        Array.Copy(palette, colours, Math.Min(palette.Length, colours.Length));
        if (!halfBrite)
            return colours;
        // Entry i copies entry i − 32 with each channel halved, so 0xFF8040 becomes 0x7F4020.
        for (int i = 32; i < Math.Min(64, colours.Length); i++)
        {
            uint c = colours[i - 32];
            colours[i] = 0xFF000000u | ((c >> 16 & 0xFF) >> 1) << 16 | ((c >> 8 & 0xFF) >> 1) << 8 | ((c & 0xFF) >> 1);
        }
        return colours;
    }

    // Per row, planes are stored word-aligned, bit 7 the leftmost pixel, plane 0 first, followed
    // by the mask plane if there is one; PBM rows hold one byte per pixel.
    private static int[] ReadBody(byte[] bytes, int offset, Header header, bool chunky, CancellationToken cancellationToken)
    {
        int width = Math.Max(1, header.Width);
        int height = Math.Max(1, header.Height);
        int planes = Math.Max(1, header.Planes);
        // A 320-wide ILBM row is ((320 + 15) / 16) * 2 = 40 bytes per plane; a PBM row is padded
        // to an even byte count.
        int stride = chunky ? width + (width & 1) : ((width + 15) / 16) * 2;
        int rowPlanes = chunky ? 1 : planes + (header.Masking == 1 ? 1 : 0);  // + mask plane
        int rowSize = stride * rowPlanes;

        // Compressed bodies are unpacked to rowSize * height bytes indexed from 0; uncompressed
        // ones are read in place from the file.
        byte[] data = header.Compression == 1
            ? PackBits.Unpack(bytes, offset, rowSize * height, out _, cancellationToken)
            : bytes;
        int start = header.Compression == 1 ? 0 : offset;

        var indices = new int[width * height];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int row = start + y * rowSize;
            int pixelRow = y * width;
            if (chunky)
            {
                for (int x = 0; x < width; x++)
                    indices[pixelRow + x] = At(data, row + x);
                continue;
            }
            // Only the first `planes` planes are read, so the mask plane is skipped. Plane p sets
            // bit p of the index.
            for (int plane = 0; plane < planes; plane++)
            {
                int planeOffset = row + plane * stride;
                int bit = 1 << plane;
                for (int x = 0; x < width; x++)
                    if ((At(data, planeOffset + (x >> 3)) & (0x80 >> (x & 7))) != 0)
                        indices[pixelRow + x] |= bit;
            }
        }
        return indices;
    }

    private static PixelBuffer Paint(int[] indices, Header header, int width, int height, uint[] palette,
        bool ham, CancellationToken cancellationToken)
    {
        var buffer = new PixelBuffer(width, height);
        var pixels = buffer.Pixels;
        // 24-plane pictures store the colour itself in the index.
        bool direct = header.Planes >= 24;
        // The shift scales data bits up to 8-bit channels: the HAM6 value 0xF becomes 0xF0, and
        // the HAM8 value 0x3F becomes 0xFC.
        int dataBits = header.Planes == 8 ? 6 : 4;  // HAM6 is 4 data bits, HAM8 6
        int dataMask = (1 << dataBits) - 1;
        int shift = 8 - dataBits;

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int row = y * width;
            // The held colour restarts at palette entry 0 on every row, so HAM changes never carry
            // across lines.
            uint current = palette.Length > 0 ? palette[0] : 0xFF000000u;
            for (int x = 0; x < width; x++)
            {
                int index = indices[row + x];
                // Plane p is bit p, so planes 0–7 form red, 8–15 green and 16–23 blue.
                if (direct)
                    pixels[row + x] = 0xFF000000u | (uint)(index & 0xFF) << 16 | (uint)(index & 0xFF00) | (uint)(index >> 16 & 0xFF);
                else if (!ham)
                    pixels[row + x] = palette[index & (palette.Length - 1)];
                else
                {
                    // hold-and-modify: the top two bits pick a palette entry or which of blue, red
                    // or green to change; the data bits are that channel's new value.
                    int control = index >> dataBits;
                    // Control 1 sets blue, 2 red and 3 green. For example, HAM6 index 0x2A is
                    // control 2 with data 0xA, so red becomes 0xA0 while green and blue are held.
                    uint value = (uint)((index & dataMask) << shift);
                    current = control switch
                    {
                        0 => palette[index & dataMask & (palette.Length - 1)],
                        1 => (current & 0xFFFFFF00u) | value,
                        2 => (current & 0xFF00FFFFu) | (value << 16),
                        _ => (current & 0xFFFF00FFu) | (value << 8)
                    };
                    pixels[row + x] = current;
                }
            }
        }
        return buffer;
    }

    private static string Id(byte[] bytes, int offset) =>
        offset + 4 > bytes.Length ? string.Empty : Encoding.ASCII.GetString(bytes, offset, 4);

    /// <summary>
    /// Missing bytes read as zero through At, so a chunk header cut short gives a smaller value
    /// instead of throwing.
    /// </summary>
    private static uint BigEndian32(byte[] bytes, int offset) =>
        (uint)At(bytes, offset) << 24 | (uint)At(bytes, offset + 1) << 16 | (uint)At(bytes, offset + 2) << 8 | At(bytes, offset + 3);

    private static int BigEndian16(byte[] bytes, int offset) => At(bytes, offset) << 8 | At(bytes, offset + 1);

    private static byte At(byte[] bytes, int index) => index >= 0 && index < bytes.Length ? bytes[index] : (byte)0;

    /// <summary>
    /// Width and height come from 16-bit fields and the rest from single bytes, in the order of the
    /// BMHD call in Decode.
    /// </summary>
    private sealed record Header(int Width, int Height, int Planes, int Masking, int Compression, int XAspect, int YAspect);
}
