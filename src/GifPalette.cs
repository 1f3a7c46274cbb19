// Choosing the one palette every GIF frame shares.
//
// A GIF has a single palette, chosen before the first frame is written, so this
// module owns the policy for turning WPF-rendered pixels into 8 bit indices. When
// 256 or fewer distinct colours are present, the palette holds exactly those.
//
// When more than 256 colours appear, the 256 most frequent are kept, ties
// resolved by first appearance. Pixels whose colour missed the table map to
// their nearest entry by squared RGB distance.
//
// Everything here is pure and independent of WPF so it is directly testable.
using System.Runtime.InteropServices;

namespace nfo_viewer;

/// <summary>
/// Build runs once over all the pixels to choose the table. Index then turns each frame's rectangle
/// into bytes for GifEncoder.AddFrame, which needs every index to be below the palette length.
/// </summary>
internal static class GifPalette
{
    /// <summary>A GIF colour table can hold at most this many entries.</summary>
    private const int MaxColours = 256;

    /// <summary>
    /// Builds one palette covering every supplied frame: all distinct colours in
    /// first-appearance order when there are 256 or fewer, otherwise the most
    /// frequent 256, ties broken by first appearance.
    /// </summary>
    public static uint[] Build(IEnumerable<uint[]> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        // counts records how often each colour occurs, and order records each colour once, in the
        // order it was first met.
        var counts = new Dictionary<uint, int>();
        var order = new List<uint>();
        foreach (var frame in frames)
        {
            foreach (uint colour in frame)
            {
                // GetValueRefOrAddDefault finds or inserts the colour with one hash lookup and
                // returns a reference, so count++ updates the stored value directly. existed is
                // false on the first sighting.
                ref int count = ref CollectionsMarshal.GetValueRefOrAddDefault(counts, colour, out bool existed);
                count++;
                if (!existed) order.Add(colour);
            }
        }

        // With no pixels at all this returns an empty array, which both Index and GifEncoder
        // reject.
        if (order.Count <= MaxColours) return [.. order];

        // Example: counts A 5, B 9 and C 5, seen in that order, rank B, A, C, with A beating C
        // because it was seen first. The kept entries are then put back into first-appearance
        // order.
        return order.Select((colour, seen) => (colour, seen))
            .OrderByDescending(entry => counts[entry.colour])
            .ThenBy(entry => entry.seen)
            .Take(MaxColours)
            .OrderBy(entry => entry.seen)
            .Select(entry => entry.colour)
            .ToArray();
    }

    /// <summary>
    /// Maps a rectangle of ARGB pixels to palette indices, row major. Colours not
    /// present in the palette map to the entry with the smallest squared RGB
    /// distance (ties to the lower index).
    /// </summary>
    /// <param name="pixels">Source buffer, row major, <paramref name="stride"/> pixels per row.</param>
    /// <param name="stride">Pixels per full row of <paramref name="pixels"/>.</param>
    public static byte[] Index(uint[] pixels, int stride, int x, int y, int w, int h, uint[] palette)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(palette);
        if (palette.Length is < 1 or > MaxColours)
            throw new ArgumentException("Palette must hold 1..256 colours.", nameof(palette));
        if (stride < 1) throw new ArgumentOutOfRangeException(nameof(stride), stride, "Stride must be at least 1.");
        if (w < 1 || h < 1) throw new ArgumentException("Rectangle must be at least 1x1.");
        // The rectangle must fit inside one row, and the last pixel it touches must lie inside the
        // buffer. For example, stride 10 with x 2, y 1, w 3 and h 2 needs at least (1 + 2 - 1) *
        // 10 + 2 + 3 = 25 pixels.
        if (x < 0 || y < 0 || x + w > stride || (long)(y + h - 1) * stride + x + w > pixels.Length)
            throw new ArgumentException($"Rectangle ({x},{y} {w}x{h}) falls outside the pixel buffer.");

        var lookup = new Dictionary<uint, byte>(palette.Length);
        // TryAdd keeps the first index of a colour that appears twice in the palette.
        for (int entry = 0; entry < palette.Length; entry++) lookup.TryAdd(palette[entry], (byte)entry);

        var indices = new byte[w * h];
        int target = 0;
        for (int row = 0; row < h; row++)
        {
            int src = (y + row) * stride + x;
            for (int col = 0; col < w; col++)
            {
                uint pixel = pixels[src + col];
                // An exact match compares the whole uint, alpha included.
                if (!lookup.TryGetValue(pixel, out byte index))
                {
                    index = Nearest(pixel, palette);
                    // Caches the nearest entry, so each distinct colour that is missing from the
                    // palette is searched only once per call.
                    lookup[pixel] = index;
                }
                indices[target++] = index;
            }
        }
        return indices;
    }

    private static byte Nearest(uint colour, uint[] palette)
    {
        // Alpha is ignored here, and only the red, green and blue bytes count.
        int r = (int)((colour >> 16) & 0xFF);
        int g = (int)((colour >> 8) & 0xFF);
        int b = (int)(colour & 0xFF);

        int best = 0;
        int bestDistance = int.MaxValue;
        for (int entry = 0; entry < palette.Length; entry++)
        {
            int dr = r - (int)((palette[entry] >> 16) & 0xFF);
            int dg = g - (int)((palette[entry] >> 8) & 0xFF);
            int db = b - (int)(palette[entry] & 0xFF);
            // The distance is at most 3 * 255 * 255 = 195075, well inside int.
            int distance = dr * dr + dg * dg + db * db;
            // Strict less-than keeps the lower index on a tie.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = entry;
            }
        }
        return (byte)best;
    }
}
