/*
 * Expands PackBits data into a new buffer of the requested length. Each control byte either starts
 * a literal run that is copied byte for byte, or names a single value to repeat. The loop stops
 * when the buffer is full or the source runs out, so any unwritten tail stays zero and written
 * reports how many bytes were produced.
 */
using System.Threading;

namespace nfo_viewer.Images;

/// <summary>
/// PackBits run-length decoding, the compression Amiga ILBM bodies use.
/// https://en.wikipedia.org/wiki/PackBits
/// </summary>
internal static class PackBits
{
    /// <summary>Decodes up to <paramref name="length"/> bytes from <paramref name="offset"/>; stops early on truncated input.</summary>
    public static byte[] Unpack(byte[] source, int offset, int length, out int written, CancellationToken cancellationToken = default)
    {
        var output = new byte[length];
        written = 0;

        int position = offset;
        while (written < length && position < source.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            byte control = source[position++];
            if (control == 0x80)
            {
                continue; // no-op
            }

            if (control < 0x80)
            {
                int copy = control + 1; // literals
                for (int i = 0; i < copy && written < length && position < source.Length; i++)
                {
                    output[written++] = source[position++];
                }
            }
            else
            {
                // Example: control 0xFE gives 257 - 254 = 3 copies of the next byte, and 0x81
                // gives 128 copies.
                int repeat = 257 - control; // -127..-1 -> 128..2
                if (position >= source.Length)
                {
                    break;
                }

                byte value = source[position++];
                for (int i = 0; i < repeat && written < length; i++)
                {
                    output[written++] = value;
                }
            }
        }

        return output;
    }
}
