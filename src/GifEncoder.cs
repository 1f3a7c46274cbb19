// GIF89a export with full frame control.
//
// System.Windows.Media.Imaging.GifBitmapEncoder is the only GIF encoder in the
// WPF stack, and it cannot express what an ANSI encoder needs:
//
//   * frames must share one GLOBAL palette, else every frame flashes;
//   * each frame needs its own graphic control extension carrying its delay;
//   * every frame must be its own rectangle at an offset, with disposal method 1
//     (leave in place), so only changed rows are stored and the finished
//     artwork remains on screen;
//   * every index written must be in the palette; the table is rounded up to a
//     power of two and its unused tail entries are padded with black.
//
// This is a straightforward single-threaded LZW encoder: variable-width codes up
// to 12 bits, and a clear code once the 4096-entry table is full.
using System.IO;

namespace nfo_viewer;

/// <summary>
/// The constructor writes the whole header and global colour table, so the stream receives the
/// header first, then each AddFrame frame, then the trailer from Finish or Dispose. The encoder
/// only writes and flushes and never seeks.
/// </summary>
internal sealed class GifEncoder : IDisposable
{
    /// <summary>
    /// A GIF code is at most 12 bits, so the LZW table holds 4096 codes, clear and end codes
    /// included.
    /// </summary>
    private const int MaxCodes = 4096;
    private const int MaxCodeBits = 12;

    private readonly Stream _output;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// This is the count the caller supplied, not the padded table size, and AddFrame rejects any
    /// index at or beyond it.
    /// </summary>
    private readonly int _paletteSize;
    private readonly int _minCodeSize;
    /// <summary>
    /// _finished stops frames after the trailer, and _disposed additionally rejects any use after
    /// Dispose.
    /// </summary>
    private bool _finished;
    private bool _disposed;

    public GifEncoder(Stream output, int width, int height, IReadOnlyList<uint> palette, int loopCount = 0)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(palette);
        if (width is < 1 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be 1..65535.");
        if (height is < 1 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be 1..65535.");
        if (palette.Count is < 1 or > 256) throw new ArgumentException("Palette must hold 1..256 colours.", nameof(palette));
        if (loopCount is < 0 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(loopCount), loopCount, "Loop count must be 0..65535.");

        _output = output;
        _width = width;
        _height = height;
        _paletteSize = palette.Count;

        // The colour table must be a power of two, and its field gives the size in
        // the low three bits, so 2..256 only.
        int tableSize = 2;
        int sizeBits = 0;
        // Example: 16 colours double the table 2, 4, 8, 16, with sizeBits ending at 3, the field
        // value for a 2^(3+1) table, and the minimum code size becomes 4. One or two colours keep
        // a 2-entry table, sizeBits 0 and minimum code size 2.
        while (tableSize < palette.Count) { tableSize <<= 1; sizeBits++; }

        // The minimum code size is never less than two, whatever the table says.
        _minCodeSize = Math.Max(2, sizeBits + 1);

        // The palette goes out before any frame, so it cannot change afterwards.
        WriteHeader(tableSize, sizeBits, palette, loopCount);
    }

    /// <summary>Number of frames written so far.</summary>
    public int FrameCount { get; private set; }

    /// <summary>
    /// Adds one frame: a rectangle of indices into the global palette, displayed
    /// for <paramref name="delayCentiseconds"/>.
    /// </summary>
    public void AddFrame(int x, int y, int w, int h, byte[] indices, int delayCentiseconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) throw new InvalidOperationException("The GIF has already been finished.");
        ArgumentNullException.ThrowIfNull(indices);
        if (w < 1 || h < 1) throw new ArgumentException("Frame rectangle must be at least 1x1.");
        if (x < 0 || y < 0 || x + w > _width || y + h > _height)
            throw new ArgumentException($"Frame rectangle ({x},{y} {w}x{h}) falls outside the {_width}x{_height} screen.");
        if (indices.Length != w * h)
            throw new ArgumentException($"Expected {w * h} indices for a {w}x{h} frame, got {indices.Length}.", nameof(indices));
        if (delayCentiseconds is < 0 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(delayCentiseconds), delayCentiseconds, "Delay must be 0..65535.");
        // Every argument and index is checked before anything is written, so a rejected frame
        // leaves the stream untouched.
        foreach (var index in indices)
        {
            if (index >= _paletteSize) throw new ArgumentException($"Index {index} is outside the {_paletteSize}-colour palette.", nameof(indices));
        }

        // Graphic control extension: disposal method 1 (leave in place), no transparency.
        _output.WriteByte(0x21);
        // 0x21 introduces an extension, 0xF9 labels it as graphic control, and 4 is the length of
        // its data block.
        _output.WriteByte(0xF9);
        _output.WriteByte(4);
        // The disposal method sits in bits 2 to 4 of the packed byte, so 1 << 2 means method 1
        // with the transparency flag clear.
        _output.WriteByte(1 << 2);
        // The delay is in hundredths of a second, so 7 means about 70 ms.
        WriteU16(delayCentiseconds);
        _output.WriteByte(0);    // transparent index (unused)
        _output.WriteByte(0);    // block terminator

        _output.WriteByte(0x2C); // image separator
        WriteU16(x);
        WriteU16(y);
        WriteU16(w);
        WriteU16(h);
        _output.WriteByte(0);    // no local table, not interlaced

        // LZW data for exactly w x h indices follows the image descriptor.
        WriteImageData(indices);
        FrameCount++;
    }

    public void Finish()
    {
        // Repeat calls write nothing, so an explicit Finish followed by Dispose yields one
        // trailer.
        if (_finished) return;
        _finished = true;
        _output.WriteByte(0x3B); // trailer
        _output.Flush();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Because Dispose calls Finish, disposing without an explicit Finish still writes the
        // trailer.
        Finish();
        _disposed = true;
    }

    private void WriteHeader(int tableSize, int sizeBits, IReadOnlyList<uint> palette, int loopCount)
    {
        _output.Write("GIF89a"u8);
        WriteU16(_width);
        WriteU16(_height);
        // In the packed byte, 0x80 flags a global table, 7 in bits 4 to 6 is the colour
        // resolution, and sizeBits in the low three bits gives the table size.
        _output.WriteByte((byte)(0x80 | (7 << 4) | sizeBits)); // global table, 8-bit colour
        _output.WriteByte(0);                                   // background
        _output.WriteByte(0);                                   // no aspect

        // Writes tableSize entries, not palette.Count, so the table length matches the size field.
        for (int index = 0; index < tableSize; index++)
        {
            uint colour = index < palette.Count ? palette[index] : 0;
            // Red comes from bits 16 to 23, green from bits 8 to 15 and blue from bits 0 to 7; the
            // top byte is dropped.
            _output.WriteByte((byte)(colour >> 16));
            _output.WriteByte((byte)(colour >> 8));
            _output.WriteByte((byte)colour);
        }

        // NETSCAPE2.0 loop extension: 0 repeats forever.
        _output.WriteByte(0x21);
        // 0xFF marks an application extension, and 11 is the length of the identifier that
        // follows.
        _output.WriteByte(0xFF);
        _output.WriteByte(11);
        _output.Write("NETSCAPE2.0"u8);
        // One 3-byte sub-block holds the value 1 and the 16-bit loop count, and a zero byte then
        // ends the extension.
        _output.WriteByte(3);
        _output.WriteByte(1);
        WriteU16(loopCount);
        _output.WriteByte(0);
    }

    /// <summary>
    /// Writes little-endian, as every 16-bit GIF field is stored: 300 is written as 0x2C and then
    /// 0x01.
    /// </summary>
    private void WriteU16(int value)
    {
        _output.WriteByte((byte)value);
        _output.WriteByte((byte)(value >> 8));
    }

    /// <summary>
    /// Packs variable-width codes least significant bit first and cuts the resulting bytes into
    /// sub-blocks of at most 255 bytes, each preceded by its length.
    /// </summary>
    private sealed class SubBlockBitWriter(Stream output)
    {
        private const int MaxBlock = 255;
        private int _blockLength;
        private uint _accumulator;
        private int _accumulatedBits;
        private readonly byte[] _block = new byte[MaxBlock];
        public void Write(int code, int bitCount)
        {
            // New bits go above the ones still waiting. At most 7 bits wait between calls, so a
            // 12-bit code fits in the 32-bit accumulator.
            _accumulator |= (uint)code << _accumulatedBits;
            _accumulatedBits += bitCount;
            while (_accumulatedBits >= 8)
            {
                Put((byte)_accumulator);
                _accumulator >>= 8;
                _accumulatedBits -= 8;
            }
        }
        public void Finish()
        {
            // A partial last byte goes out with zero bits above its data.
            if (_accumulatedBits > 0) Put((byte)_accumulator);
            _accumulator = 0;
            _accumulatedBits = 0;
            if (_blockLength > 0) FlushBlock();
            // A zero-length block ends the image data.
            output.WriteByte(0); // block terminator
        }
        private void Put(byte value)
        {
            _block[_blockLength++] = value;
            // A block of 255 bytes goes out at once, because its single length byte cannot express
            // more.
            if (_blockLength == MaxBlock) FlushBlock();
        }
        private void FlushBlock()
        {
            output.WriteByte((byte)_blockLength);
            output.Write(_block, 0, _blockLength);
            _blockLength = 0;
        }
    }
    private void WriteImageData(byte[] indices)
    {
        // Decoders read the minimum code size first, and codes start one bit wider than it.
        _output.WriteByte((byte)_minCodeSize);

        var bits = new SubBlockBitWriter(_output);

        // Example: with minimum code size 4, the clear code is 16, the end code is 17, new strings
        // start at 18, and codes begin at 5 bits.
        int clearCode = 1 << _minCodeSize;
        int endCode = clearCode + 1;
        int codeSize = _minCodeSize + 1;
        int nextCode = endCode + 1;

        // Maps a string, keyed by its prefix code and next pixel, to the code assigned to it.
        var table = new Dictionary<int, int>(MaxCodes);

        // A leading clear code puts the decoder in its initial state.
        bits.Write(clearCode, codeSize);
        // AddFrame guarantees at least one index, so indices[0] exists.
        int current = indices[0];

        for (int i = 1; i < indices.Length; i++)
        {
            int pixel = indices[i];
            // Prefix codes stay below 4096 and pixels below 256, so shifting by 8 gives each pair
            // its own key.
            int key = (current << 8) | pixel;

            if (table.TryGetValue(key, out int extended))
            {
                current = extended;
                continue;
            }

            // The current string cannot be extended by this pixel, so its code is emitted at the
            // current width.
            bits.Write(current, codeSize);

            if (nextCode < MaxCodes)
            {
                // Before code nextCode is assigned, the code width grows by one bit once nextCode
                // reaches 2^codeSize, capped at 12 bits. For example, with 5-bit codes, assigning
                // code 32 raises the width to 6 for the codes written after it.
                if (nextCode >= (1 << codeSize) && codeSize < MaxCodeBits) codeSize++;
                table[key] = nextCode++;
            }
            else
            {
                // Once all 4096 codes are assigned, a clear code is written at the current width.
                // The table, width and next code then reset, and the next string starts from this
                // pixel.
                bits.Write(clearCode, codeSize);
                table.Clear();
                codeSize = _minCodeSize + 1;
                nextCode = endCode + 1;
            }

            current = pixel;
        }

        // Emits the string still pending, then the end code.
        bits.Write(current, codeSize);
        bits.Write(endCode, codeSize);
        bits.Finish();
    }
}
