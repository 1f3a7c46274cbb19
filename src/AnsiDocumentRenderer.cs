/*
 * Turns a text stream into a grid of coloured cells, one fixed-width array per row. Step reads one
 * character at a time and either acts on it or hands it to WriteChar. It acts on control
 * characters, ESC sequences (through HandleEscape, HandleCsiSequence, HandleCsi and ApplySgr), and
 * PCBoard or Avatar codes when the mode selects them. WriteChar stamps the current attribute into
 * _rows at the cursor. The cursor, saved cursor, attribute fields and dirty range are shared by
 * every handler and are all reset by Begin, which must run before Advance. BuildModel runs the
 * whole cycle: Begin, an unlimited Advance, trimming, then Snapshot. Snapshot and RowSegments
 * flatten rows into runs of equal colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nfo_viewer;

/// <summary>
/// One instance holds one parse at a time, because every call to Begin discards the previous rows
/// and state.
/// </summary>
internal sealed class AnsiDocumentRenderer
{
    /// <summary>
    /// The cursor row is clamped below this cap. Output past it keeps overwriting the last row and
    /// sets _truncated.
    /// </summary>
    public const int MaxRows = 10000;
    /// <summary>
    /// Begin clamps any requested width to this, so a width of 1000 becomes 500.
    /// </summary>
    public const int MaxWidth = 500;
    /// <summary>
    /// ANSI SGR order: indices 0-7 are the colours of SGR 30-37 and 40-47, and index + 8 is the
    /// bright variant that bold and iCE blink select.
    /// </summary>
    internal static readonly uint[] VgaPalette =
    [
        0xFF000000, 0xFFaa0000, 0xFF00aa00, 0xFFaa5500,
        0xFF0000aa, 0xFFaa00aa, 0xFF00aaaa, 0xFFaaaaaa,
        0xFF555555, 0xFFff5555, 0xFF55ff55, 0xFFffff55,
        0xFF5555ff, 0xFFff55ff, 0xFF55ffff, 0xFFffffff
    ];

    // VgaPalette in hardware video attribute order (bit 0 blue, bit 1 green, bit 2 red, bit 3 bright),
    // for decoding attribute nibbles of binary screen dumps.
    internal static readonly uint[] HardwarePalette =
        Enumerable.Range(0, 16).Select(i => VgaPalette[FromAttributeIndex(i)]).ToArray();

    // Default attribute on a fresh screen: light grey on black, like a DOS text mode.
    private const int DefaultFgIndex = 7;
    private const int DefaultBgIndex = 0;

    /// <summary>
    /// Every row array holds exactly _width cells. EnsureRow grows the list lazily, so only rows up
    /// to the furthest cursor row exist.
    /// </summary>
    private readonly List<Cell[]> _rows = [];

    private int _width;

    /// <summary>
    /// _cursorCol may equal _width right after the last column is written. The wrap is deferred
    /// until WriteChar gets the next character.
    /// </summary>
    private int _cursorRow, _cursorCol;
    /// <summary>
    /// Shared by ESC 7/8 and CSI s/u, so either pair can restore a position saved by the other.
    /// </summary>
    private int _savedRow, _savedCol;
    private bool _truncated;

    // Current SGR attribute state. `_fgIndex`/`_bgIndex` are 0-15 palette indices; an index of -1 means
    // the colour came from a 256/true-color SGR parameter and `_fgDirect`/`_bgDirect` hold its ARGB value.
    // Keeping the index lets `if (_bold && _fgIndex < 8)` map bold to the bright palette entry.
    private int _fgIndex = DefaultFgIndex, _bgIndex = DefaultBgIndex;
    private uint _fgDirect = VgaPalette[DefaultFgIndex], _bgDirect = VgaPalette[DefaultBgIndex];
    /// <summary>
    /// _hasBg false marks a cell as using the default background. TrimTrailingEmptyRows treats such
    /// cells as empty. _blink also selects the bright background when iCE colours are on.
    /// </summary>
    private bool _hasBg, _bold, _blink, _reverse;
    private bool _iceColors;

    /// <summary>
    /// Parses the whole text and returns the flattened model, with trailing blank rows trimmed.
    /// </summary>
    public AnsiRenderModel BuildModel(string ansiText, int width = 80, bool iceColors = false, RenderMode mode = RenderMode.Ansi, System.Threading.CancellationToken cancellationToken = default)
    {
        // Begin must come first, since it clears the rows and state that Advance writes into.
        Begin(ansiText, width, iceColors, mode);
        // With int.MaxValue as the budget, Advance sets its limit to the text length, so this
        // parses to the end or until a SUB.
        Advance(int.MaxValue, cancellationToken);
        // Trimming happens before Snapshot, so blank rows left by a trailing newline never reach
        // the model.
        TrimTrailingEmptyRows();
        return Snapshot();
    }

    // The parse state behind `BuildModel`. `Begin`/`Advance` let it be
    // advanced in slices, so a large file can be parsed piece by piece.

    private string _text = string.Empty;
    /// <summary>
    /// Index of the next character Step will read. Step returns it as the index just past what it
    /// consumed.
    /// </summary>
    private int _pos;
    /// <summary>
    /// Set only by a SUB character. It stops Advance even when text remains after it.
    /// </summary>
    private bool _eof;
    private RenderMode _mode;

    public void Begin(string text, int width = 80, bool iceColors = false, RenderMode mode = RenderMode.Ansi)
    {
        _text = text;
        _pos = 0;
        _eof = false;
        _mode = mode;
        // Zero or a negative width falls back to 80. Anything else is clamped to 1..MaxWidth.
        _width = width <= 0 ? 80 : Math.Clamp(width, 1, MaxWidth);
        _iceColors = iceColors;
        _cursorRow = _cursorCol = _savedRow = _savedCol = 0;
        _truncated = false;
        // From greater than To is the empty dirty range that TakeDirtyRows reports as (0, 0).
        _dirtyFrom = int.MaxValue;
        _dirtyTo = 0;
        Reset();
        _rows.Clear();
        PeakRowCount = 0;
        // Guarantees at least row 0 exists, so an empty text still yields one blank row, and sets
        // PeakRowCount to 1.
        EnsureRow(0);
    }

    /// <summary>
    /// Parses at most 'budget' UTF-16 chars from where it last stopped (an escape sequence or
    /// multi-char command may run past it), returning whether more remains.
    /// </summary>
    /// <param name="cancellationToken">Checked between chunks of work so a superseded parse can stop.</param>
    public bool Advance(int budget, System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Comparing the budget with the remaining length avoids the overflow that _pos + budget
        // would cause. For example, _pos 10 with budget int.MaxValue yields _text.Length.
        int until = budget >= _text.Length - _pos ? _text.Length : _pos + budget;
        int steps = 0;
        while (_pos < until && !_eof)
        {
            // The post-increment makes the check run on the first step and then on every 1024th
            // step.
            if (((steps++) & 0x3FF) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            // A sequence can end past 'until'. The loop then exits, because _pos is no longer
            // below it.
            _pos = Step(_pos);
        }
        return !IsFinished;
    }

    public bool IsFinished => _eof || _pos >= _text.Length;
    public int Position => _pos;
    public int Length => _text.Length;
    public int CursorRow => _cursorRow;
    public int CursorColumn => _cursorCol;
    public int RowCount => _rows.Count;
    /// <summary>
    /// The highest row + 1 ever requested through EnsureRow. Trimming does not lower it, so it can
    /// exceed RowCount.
    /// </summary>
    public int PeakRowCount { get; private set; }
    public int Width => _width;
    public bool Truncated => _truncated;

    /// <summary>
    /// Dirty row range, row-exclusive; cleared by the call.
    /// </summary>
    public (int From, int To) TakeDirtyRows()
    {
        // The range is row-exclusive. For example, MarkDirty(3) then MarkDirty(5) yields (3, 6).
        var dirty = _dirtyTo > _dirtyFrom ? (_dirtyFrom, _dirtyTo) : (0, 0);
        _dirtyFrom = int.MaxValue;
        _dirtyTo = 0;
        return dirty;
    }

    /// <summary>Flattened read of one already-parsed row, without copying every row the way
    /// `Snapshot()` does.</summary>
    public AnsiSegment[] RowSegments(int row) => FlattenRow(_rows[row]);

    /// <summary>The attribute-flattened state as of now. Every row is copied
    /// into fresh segment arrays, so the snapshot never aliases `_rows`.</summary>
    public AnsiRenderModel Snapshot()
    {
        var rows = new AnsiSegment[_rows.Count][];
        for (int r = 0; r < _rows.Count; r++)
            rows[r] = FlattenRow(_rows[r]);
        return new AnsiRenderModel(rows, _width, _truncated, PeakRowCount);
    }

    /// <summary>
    /// Only widens the range, keeping _dirtyTo one past the highest row touched.
    /// </summary>
    private void MarkDirty(int row)
    {
        if (row < _dirtyFrom) _dirtyFrom = row;
        if (row + 1 > _dirtyTo) _dirtyTo = row + 1;
    }

    /// <summary>A plain-text projection of `BuildModel`'s model.</summary>
    public string[] RenderTextOnly(string ansiText, int width = 80) =>
        BuildModel(ansiText, width).ToPlainLines();

    /// <summary>
    /// Groups maximal runs of cells with equal colours, ignoring the characters. Each segment takes
    /// its first cell's colours, and the segment texts together are always _width long. For
    /// example, "AB" in red followed by "CD" in grey yields two segments.
    /// </summary>
    private AnsiSegment[] FlattenRow(Cell[] row)
    {
        var segments = new List<AnsiSegment>();
        int col = 0;
        while (col < _width)
        {
            int start = col;
            Cell first = row[col];
            col++;
            while (col < _width && SameAttrs(row[col], first)) col++;
            var sb = new StringBuilder(col - start);
            for (int j = start; j < col; j++) sb.Append(row[j].Ch);
            segments.Add(new AnsiSegment(sb.ToString(), first.Fg, first.Bg, first.HasBg));
        }

        return [.. segments];
    }

    /// <summary>
    /// Returns the index of the next character to read. Every branch consumes at least one
    /// character, so Advance always makes progress.
    /// </summary>
    private int Step(int i)
    {
        var s = _text; var c = s[i];
        switch (c)
        {
            case '\0':
            case '\u0007': // NUL / BEL — no output
                return i + 1;
            case '\x1A': // SUB (0x1a) — treated as EOF for DOS text; stops processing so padding garbage after it isn't rendered
                _eof = true;
                return i + 1;
            case '\x1b':
                // HandleEscape returns the index of the last character it consumed, hence the + 1.
                return HandleEscape(s, i) + 1;
            case '\r':
                _cursorCol = 0;
                return i + 1;
            case '\n':
                _cursorCol = 0;
                AdvanceRow();
                return i + 1;
            case '\t':
            {
                // The next multiple of 8: column 3 gets 5 spaces in the current attribute to reach
                // 8, and column 8 goes on to 16. At column _width nothing is written.
                int stop = (_cursorCol / 8 + 1) * 8;
                while (_cursorCol < stop && _cursorCol < _width) WriteChar(' ');
                return i + 1;
            }
            case '\b':
                // Moves the cursor back without erasing the cell under it.
                if (_cursorCol > 0) _cursorCol--;
                return i + 1;
        }

        // PCBoard @X..@/@CLS@/@POS:n@ and Avatar ^Y../^L are dialect
        // escapes, not text - only these run modes take the branches.
        if (_mode == RenderMode.PcBoard && c == '@')
        {
            int consumed = HandlePcBoard(s, i);
            // HandlePcBoard returns i unchanged when no code matches, so the '@' falls through and
            // prints as text.
            if (consumed > i) return consumed;
        }
        else if (_mode == RenderMode.Avatar)
        {
            if (c == 0x16) return HandleAvatarCommand(s, i);
            if (c == 0x19) return HandleAvatarRepeat(s, i);
            if (c == 0x0C) // ^L clears and homes, like ESC [2J [H
            {
                // Resetting first makes the cleared cells take the default attribute rather than
                // the current colour.
                Reset();
                EraseDisplay(2);
                return i + 1;
            }
        }

        WriteChar(c);
        return i + 1;
    }

    // PCBoard's @ code family: "@X<bg><fg>" sets two hardware-
    // order attribute nibbles (bit 3 is blink here, not bright - the bg
    // only takes the low three bits), "@CLS@" clears the screen, and
    // "@POS:<n>@" sets a 1-based column without moving the row.
    private int HandlePcBoard(string s, int i)
    {
        // Both digits must be hex. In "@X1F" the background nibble is 1 and the foreground nibble
        // is F. FromAttributeIndex maps these to ANSI indices 4 and 15.
        if (i + 3 < s.Length && s[i + 1] == 'X'
            && TryHex(s[i + 2], out int bg) && TryHex(s[i + 3], out int fg))
        {
            // The foreground nibble already carries brightness, so a leftover bold would wrongly
            // brighten indices 0-7.
            _bold = false;
            _fgIndex = FromAttributeIndex(fg);
            _bgIndex = FromAttributeIndex(bg & 7);
            _blink = bg >= 8;
            _hasBg = true; // "@X00" is a black background, not the DOS-default background
            return i + 4;
        }

        // Near the end of the text a shorter tail compares unequal, so a partial "@CL" prints as
        // text.
        if (string.CompareOrdinal(s, i, "@CLS@", 0, 5) == 0)
        {
            EraseDisplay(2);
            return i + 5;
        }

        if (string.CompareOrdinal(s, i, "@POS:", 0, 5) == 0)
        {
            // Reads decimal digits after "@POS:". "@POS:12@" gives n = 12, and column 11 after the
            // clamp.
            int j = i + 5, n = 0;
            while (j < s.Length && char.IsAsciiDigit(s[j])) n = n * 10 + (s[j++] - '0');
            // Needs at least one digit and a closing '@'. Otherwise the code falls through and the
            // '@' prints as text.
            if (j < s.Length && s[j] == '@' && j > i + 5)
            {
                _cursorCol = Math.Clamp(n - 1, 0, _width - 1);
                return j + 1;
            }
        }

        return i;
    }

    /// <summary>
    /// Hardware order (IBM VGA DAC index): bit 0 blue, 1 green, 2 red, 3 bright.
    /// The ANSI order puts red at bit 0 and blue at bit 2; this swaps those two bits.
    /// </summary>
    public static int FromAttributeIndex(int hardware) =>
        (hardware & 8) | (hardware & 1) << 2 | (hardware & 2) | (hardware & 4) >> 2;

    private static bool TryHex(char c, out int value)
    {
        // Accepts upper- and lowercase hex, and gives -1 for anything else so that TryHex returns
        // false.
        value = c is >= '0' and <= '9' ? c - '0'
              : c is >= 'A' and <= 'F' ? c - 'A' + 10
              : c is >= 'a' and <= 'f' ? c - 'a' + 10
              : -1;
        return value >= 0;
    }

    // Avatar is binary - every 0x16/0x19 byte is either a command
    // or a truncated tail the caller just stops on.
    private int HandleAvatarCommand(string s, int i)
    {
        // Unlike HandleEscape, these Avatar handlers return the index after the command. A
        // truncated command returns s.Length, which ends the parse.
        if (i + 1 >= s.Length) return s.Length;
        switch (s[i + 1])
        {
            case '\x01': // set color
                if (i + 2 >= s.Length) return s.Length;
                // The character's code is the attribute byte: bits 0-3 foreground, bits 4-6
                // background, bit 7 blink. For example, 0x1F gives foreground 15 and background 1,
                // which maps to ANSI index 4.
                char attr = s[i + 2];
                _bold = false;
                _fgIndex = FromAttributeIndex(attr & 15);
                _bgIndex = FromAttributeIndex((attr >> 4) & 7);
                _blink = (attr & 128) != 0;
                _hasBg = true;
                return i + 3;
            case '\x02': _blink = true; return i + 2;   // blink on
            case '\x03': _cursorRow = Math.Max(0, _cursorRow - 1); return i + 2; // up
            case '\x04': _cursorRow = ClampRow(_cursorRow + 1); return i + 2;    // down
            case '\x05': _cursorCol = Math.Max(0, _cursorCol - 1); return i + 2; // left
            case '\x06': _cursorCol = Math.Min(_width - 1, _cursorCol + 1); return i + 2; // right
            // Clears from the cursor to the end of the row, in the current attribute.
            case '\x07': EraseLine(0); return i + 2;
            case '\x08': // goto xy; row and column are 1-based
                if (i + 3 >= s.Length) return s.Length;
                // Raw character codes are 1-based positions, so code 1 gives row 0. Code 0 gives
                // -1, which the clamp lifts to 0.
                _cursorRow = ClampRow(s[i + 2] - 1);
                _cursorCol = Math.Clamp(s[i + 3] - 1, 0, _width - 1);
                return i + 4;
            default: return i + 2; // unknown command - skip its code byte
        }
    }

    // Repeats 'ch' the given number of times.
    private int HandleAvatarRepeat(string s, int i)
    {
        // The count is the third character's code, so "^Y x \x05" writes five x's and a count of 0
        // writes nothing. WriteChar wraps rows as usual.
        if (i + 2 >= s.Length) return s.Length;
        char ch = s[i + 1];
        int count = s[i + 2];
        for (int k = 0; k < count; k++) WriteChar(ch);
        return i + 3;
    }

    private int HandleEscape(string s, int esc)
    {
        int i = esc + 1;
        // A lone ESC at the end returns s.Length. Step then lands one past the end, and IsFinished
        // becomes true.
        if (i >= s.Length) return s.Length;
        switch (s[i])
        {
            // HandleCsiSequence starts just after '[' and, like every case here, returns the last
            // consumed index.
            case '[': return HandleCsiSequence(s, i + 1);
            // DCS, SOS, OSC, PM, APC - all '<introducer> ... ST' and
            // nothing this displayer shows, so the payload is skipped.
            case 'P': case 'X': case ']': case '^': case '_':
                return SkipStringSequence(s, i + 1);
            case ' ': case '#': case '%': case '(': case ')':
            case '*': case '+': case '-': case '.': case '/':
                // single-intermediate escapes for charset/line-size selection this displayer doesn't
                // have - consume the ESC, the intermediate and the byte after it.
                return Math.Min(i + 1, s.Length);
            case '7': _savedRow = _cursorRow; _savedCol = _cursorCol; return i;  // DECSC
            case '8': _cursorRow = _savedRow; _cursorCol = _savedCol; return i;  // DECRC
            case 'D': AdvanceRow(); return i;                                    // IND
            case 'E': _cursorCol = 0; AdvanceRow(); return i;                    // NEL
            case 'M': _cursorRow = Math.Max(0, _cursorRow - 1); return i;        // RI
            // RIS resets attributes and homes the cursor but leaves the existing cells as drawn.
            case 'c': Reset(); _cursorRow = _cursorCol = 0; return i;            // RIS
            default: return i; // some other 2-char escape - swallowed, not printed literally
        }
    }

    private int HandleCsiSequence(string s, int from)
    {
        int end = from;
        while (end < s.Length && s[end] >= 0x20 && s[end] <= 0x3F) end++;

        // An unterminated sequence consumes the rest of the text.
        if (end >= s.Length) return s.Length;
        // A control character where the final byte should be abandons the sequence. Returning end
        // - 1 makes Step read that control character next and act on it.
        if (s[end] < 0x20) return end - 1;

        // Passes only the parameter text, without the '[' or the final byte.
        HandleCsi(s[from..end], s[end]);
        return end;
    }

    /// <summary>
    /// Past an OSC/DCS/… string (BEL- or ST-terminated); an unterminated one
    /// eats the rest of the file.
    /// </summary>
    private static int SkipStringSequence(string s, int from)
    {
        for (int i = from; i < s.Length; i++)
        {
            if (s[i] == '\x07') return i;                          // BEL terminator
            if (s[i] == '\x1A') return i - 1;                      // SUB (DOS EOF) mid-string - stop skipping, the Step loop's own case '\x1A' handles it next
            if (s[i] == '\x1b')
            {
                if (i + 1 < s.Length && s[i + 1] == '\\') return i + 1;      // ST (ESC \) terminator
                return i - 1;                                      // ESC + some other byte - not a valid string
            }
        }

        return s.Length;
    }

    /// <summary>
    /// On the last allowed row the cursor stays put and _truncated is set, so further lines
    /// overwrite that row.
    /// </summary>
    private void AdvanceRow()
    {
        if (_cursorRow >= MaxRows - 1)
        {
            _truncated = true;
            _cursorRow = MaxRows - 1;
            return;
        }

        _cursorRow++;
    }

    private void WriteChar(char c)
    {
        if (_cursorCol >= _width)
        {
            // DOS terminals close a row that fills all 80 columns - printing a
            // trailing newline then adds its own row.
            _cursorCol = 0;
            AdvanceRow();
        }

        // Creates any missing rows up to the cursor. After "ESC[20H" the next character
        // materialises rows 0-19.
        EnsureRow(_cursorRow);
        _rows[_cursorRow][_cursorCol] = CurrentCell(c);
        MarkDirty(_cursorRow);
        // May leave the column at _width. The wrap check at the top of the next WriteChar moves it
        // to the next row.
        _cursorCol++;
    }

    private Cell CurrentCell(char ch)
    {
        // Bold brightens only palette indices 0-7 (SGR 1;31 turns index 1 into 9). Direct
        // 256-colour and true-colour values (index -1) are left unchanged.
        var fg = _fgIndex >= 0 ? VgaPalette[_bold && _fgIndex < 8 ? _fgIndex + 8 : _fgIndex] : _fgDirect;
        bool hasBg = _hasBg;
        // With iCE colours, blink selects the bright background instead. Background 4 plus blink
        // gives palette entry 12.
        var bgArgb = _bgIndex >= 0
            ? VgaPalette[_iceColors && _blink && _bgIndex < 8 ? _bgIndex + 8 : _bgIndex]
            : _bgDirect;
        // Reverse swaps the two colours and forces HasBg, so the swapped-in background is always
        // drawn.
        if (_reverse) (fg, bgArgb, hasBg) = (bgArgb, fg, true);
        return new Cell { Ch = ch, Fg = fg, Bg = bgArgb, HasBg = hasBg };
    }

    private void EnsureRow(int row)
    {
        // An index past the cap folds onto the last row and flags truncation.
        if (row >= MaxRows)
        {
            _truncated = true;
            row = MaxRows - 1;
        }

        PeakRowCount = Math.Max(PeakRowCount, row + 1);
        while (_rows.Count <= row)
        {
            var r = new Cell[_width];
            // Fresh cells are spaces in the default colours, with HasBg left false by the struct
            // default, so trimming treats them as empty.
            for (int j = 0; j < _width; j++) { r[j].Ch = ' '; r[j].Fg = VgaPalette[DefaultFgIndex]; r[j].Bg = VgaPalette[DefaultBgIndex]; }
            _rows.Add(r);
            MarkDirty(_rows.Count - 1);
        }
    }

    private void HandleCsi(string parameters, char final)
    {
        // Private-mode sequences such as "ESC[?25h" have no effect here.
        if (parameters.Length > 0 && parameters[0] is '<' or '=' or '>' or '?') return; // private-mode sequences - swallowed
        var args = ParseArgs(parameters);
        // A missing or zero first argument counts as 1, so "ESC[0A" still moves up one row.
        int n = args.Length > 0 && args[0] > 0 ? args[0] : 1;

        switch (final)
        {
            case 'H': case 'f':
            {
                // Row and column are 1-based, with 0 or missing treated as 1. "ESC[;5H" parses to
                // [0,5] and homes to row 0, column 4.
                int r = args.Length > 0 && args[0] > 0 ? args[0] : 1;
                int c = args.Length > 1 && args[1] > 0 ? args[1] : 1;
                _cursorRow = ClampRow(r - 1);
                _cursorCol = Math.Clamp(c - 1, 0, _width - 1);
                break;
            }
            case 'A': _cursorRow = Math.Max(0, _cursorRow - n); break;
            case 'B': _cursorRow = ClampRow(_cursorRow + n); break;
            case 'C': _cursorCol = Math.Min(_width - 1, _cursorCol + n); break;
            case 'D': _cursorCol = Math.Max(0, _cursorCol - n); break;
            case 'E': _cursorRow = ClampRow(_cursorRow + n); _cursorCol = 0; break;
            case 'F': _cursorRow = Math.Max(0, _cursorRow - n); _cursorCol = 0; break;
            case 'G': case '`': _cursorCol = Math.Clamp(n - 1, 0, _width - 1); break;
            case 'd': _cursorRow = ClampRow(n - 1); break;
            case 'm': ApplySgr(args); break;
            // Erase/insert/delete character extensions ('X', '@', 'P') as DOS ANSI.SYS-style art uses them.
            case 'X': EraseChars(n); break;
            case '@': InsertChars(n); break;
            case 'P': DeleteChars(n); break;
            case 's': _savedRow = _cursorRow; _savedCol = _cursorCol; break;
            case 'u': _cursorRow = _savedRow; _cursorCol = _savedCol; break;
            // J and K take the raw argument, defaulting to 0. An unknown mode only ensures the
            // cursor row exists.
            case 'J': EraseDisplay(args.Length > 0 ? args[0] : 0); break;
            case 'K': EraseLine(args.Length > 0 ? args[0] : 0); break;
        }
    }

    private static int ClampRow(int row) => Math.Clamp(row, 0, MaxRows - 1);

    // Clears only rows that already exist: rows past the end of _rows are blank
    // anyway, so a clear never materializes rows up to MaxRows.
    private void EraseDisplay(int mode)
    {
        EnsureRow(_cursorRow);
        switch (mode)
        {
            case 0: // cursor to end of screen
                // Erase modes follow ED/EL: 0 runs from the cursor on, and 1 runs up to and
                // including the cursor column.
                for (int j = _cursorCol; j < _width; j++) ClearCell(_cursorRow, j);
                for (int i = _cursorRow + 1; i < _rows.Count; i++)
                    for (int j = 0; j < _width; j++) ClearCell(i, j);
                break;
            case 1: // start of screen to cursor
                for (int i = 0; i < _cursorRow; i++)
                    for (int j = 0; j < _width; j++) ClearCell(i, j);
                for (int j = 0; j <= _cursorCol && j < _width; j++) ClearCell(_cursorRow, j);
                break;
            case 2: // entire screen
                for (int i = 0; i < _rows.Count; i++)
                    for (int j = 0; j < _width; j++) ClearCell(i, j);
                // Only mode 2 homes the cursor, matching the ^L and @CLS@ callers that rely on it.
                _cursorRow = _cursorCol = 0;
                break;
        }
    }

    private void EraseLine(int mode)
    {
        EnsureRow(_cursorRow);
        switch (mode)
        {
            case 0:
                for (int j = _cursorCol; j < _width; j++) ClearCell(_cursorRow, j);
                break;
            case 1:
                for (int j = 0; j <= _cursorCol && j < _width; j++) ClearCell(_cursorRow, j);
                break;
            case 2:
                for (int j = 0; j < _width; j++) ClearCell(_cursorRow, j);
                break;
        }
    }

    private void EraseChars(int count)
    {
        EnsureRow(_cursorRow);
        // Stops at the row end. With width 80, cursor 78 and count 5, only columns 78 and 79 are
        // cleared.
        int last = Math.Min(_width, _cursorCol + count);
        for (int j = _cursorCol; j < last; j++) ClearCell(_cursorRow, j);
    }

    // Shifts the rest of the row right by count, filling the opened gap with the
    // current attribute (matches Ansi.sys: inserted characters take the cursor's attributes, not the
    // defaults, when insert follows a colour change).
    private void InsertChars(int count)
    {
        EnsureRow(_cursorRow);
        var row = _rows[_cursorRow];
        // The count is capped at the cells left in the row. With col 10 and count 3, cells 10..76
        // move to 13..79, and 77..79 fall off the end.
        count = Math.Min(count, _width - _cursorCol);
        // Copying right to left reads each source cell before the shift overwrites it.
        for (int j = _width - 1; j >= _cursorCol + count; j--)
            row[j] = row[j - count];
        for (int j = _cursorCol; j < _cursorCol + count; j++)
            row[j] = CurrentCell(' ');
        MarkDirty(_cursorRow);
    }

    private void DeleteChars(int count)
    {
        EnsureRow(_cursorRow);
        var row = _rows[_cursorRow];
        count = Math.Min(count, _width - _cursorCol);
        // Copying left to right pulls cells 13..79 into 10..76 for col 10 and count 3. The last 3
        // columns are then refilled.
        for (int j = _cursorCol; j < _width - count; j++)
            row[j] = row[j + count];
        for (int j = _width - count; j < _width; j++)
            row[j] = CurrentCell(' ');
        MarkDirty(_cursorRow);
    }

    private void ClearCell(int r, int c)
    {
        // Erased cells take the current attribute, as CurrentCell(' ') gives it.
        _rows[r][c] = CurrentCell(' ');
        MarkDirty(r);
    }

    private static int[] ParseArgs(string s)
    {
        if (string.IsNullOrEmpty(s)) return [];
        // Colons split like semicolons, so "38:2:255:0:0" reads the same as "38;2;255;0;0".
        var parts = s.Split(';', ':');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // Empty or non-numeric parts become 0, so "1;;31" gives [1, 0, 31].
            result[i] = string.IsNullOrEmpty(parts[i]) ? 0 : int.TryParse(parts[i], out var n) ? n : 0;
        }
        return result;
    }

    private void ApplySgr(int[] args)
    {
        // A bare "ESC[m" means reset, like SGR 0.
        if (args.Length == 0)
        {
            Reset();
            return;
        }

        int i = 0;
        while (i < args.Length)
        {
            int code = args[i];
            switch (code)
            {
                case 0: Reset(); i++; break;
                case 1: _bold = true; i++; break;
                case 5: case 6: _blink = true; i++; break;
                case 7: _reverse = true; i++; break;
                case 22: _bold = false; i++; break;
                case 25: _blink = false; i++; break;
                case 27: _reverse = false; i++; break;
                case 38:
                    // The 256-colour form "38;5;n" consumes three arguments. Index -1 tells
                    // CurrentCell to use _fgDirect.
                    if (i + 2 < args.Length && args[i + 1] == 5)
                    {
                        _fgIndex = -1;
                        _fgDirect = GetXterm256Color(args[i + 2]);
                        i += 3;
                    }
                    else if (i + 4 < args.Length && args[i + 1] == 2)
                    {
                        _fgIndex = -1;
                        _fgDirect = Pack(args[i + 2], args[i + 3], args[i + 4]);
                        i += 5;
                    }
                    else
                    {
                        // A malformed 38 consumes only itself, and the arguments after it are read
                        // as ordinary codes.
                        i++;
                    }
                    break;
                // Only the index is restored. _fgDirect goes unused while the index is 0 or above.
                case 39: _fgIndex = DefaultFgIndex; i++; break;
                case 48:
                    if (i + 2 < args.Length && args[i + 1] == 5)
                    {
                        _bgIndex = -1;
                        _bgDirect = GetXterm256Color(args[i + 2]);
                        _hasBg = true;
                        i += 3;
                    }
                    else if (i + 4 < args.Length && args[i + 1] == 2)
                    {
                        _bgIndex = -1;
                        _bgDirect = Pack(args[i + 2], args[i + 3], args[i + 4]);
                        _hasBg = true;
                        i += 5;
                    }
                    else
                    {
                        i++;
                    }
                    break;
                // Clearing _hasBg makes later cells count as default background again.
                case 49: _bgIndex = DefaultBgIndex; _hasBg = false; i++; break;
                default:
                {
                    // 30-37 select indices 0-7, and the aixterm 90-97 codes select the bright
                    // indices 8-15 directly.
                    if (code is >= 30 and <= 37)
                        _fgIndex = code - 30;
                    else if (code is >= 90 and <= 97)
                        _fgIndex = code - 90 + 8;
                    else if (code is >= 40 and <= 47)
                    {
                        _bgIndex = code - 40;
                        _hasBg = true;
                    }
                    else if (code is >= 100 and <= 107)
                    {
                        _bgIndex = code - 100 + 8;
                        _hasBg = true;
                    }
                    i++;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Touches only attributes, never the cursor or any cells.
    /// </summary>
    private void Reset()
    {
        _fgIndex = DefaultFgIndex;
        _bgIndex = DefaultBgIndex;
        _fgDirect = VgaPalette[DefaultFgIndex];
        _bgDirect = VgaPalette[DefaultBgIndex];
        _hasBg = _bold = _blink = _reverse = false;
    }

    /// <summary>
    /// Always opaque, with each component clamped to 0-255. (300, -5, 16) packs as 255, 0, 16.
    /// </summary>
    private static uint Pack(int r, int g, int b)
        => 0xFF000000u | ((uint)Clamp8(r) << 16) | ((uint)Clamp8(g) << 8) | Clamp8(b);

    private static byte Clamp8(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

    /// <summary>
    /// 0-15 reuse the palette. 16-231 form a 6×6×6 cube: 196 gives offset 180, which is r = 5, g =
    /// 0, b = 0. 232-255 form a grey ramp from 8 to 238. Values out of range fall back to the
    /// default foreground.
    /// </summary>
    private static uint GetXterm256Color(int n) => n switch
    {
        < 0 => VgaPalette[DefaultFgIndex],
        <= 15 => VgaPalette[n],
        <= 231 => Pack(CubeComponent((n - 16) / 36), CubeComponent((n - 16) / 6 % 6), CubeComponent((n - 16) % 6)),
        <= 255 => Pack(8 + (n - 232) * 10, 8 + (n - 232) * 10, 8 + (n - 232) * 10),
        _ => VgaPalette[DefaultFgIndex],
    };

    /// <summary>
    /// Maps cube steps 0..5 to 0, 95, 135, 175, 215 and 255.
    /// </summary>
    private static byte CubeComponent(int x) => x == 0 ? (byte)0 : (byte)(55 + x * 40);

    /// <summary>
    /// The character is ignored on purpose, so runs break only on colour changes.
    /// </summary>
    private static bool SameAttrs(Cell a, Cell b) =>
        a.Fg == b.Fg && a.Bg == b.Bg && a.HasBg == b.HasBg;

    public static uint DefaultBackground => VgaPalette[DefaultBgIndex];

    /// <summary>
    /// Removes trailing rows that hold only spaces without a background
    /// (a trailing "\n\x1b[0m" would otherwise leave one behind), keeping at least one row.
    /// </summary>
    private void TrimTrailingEmptyRows()
    {
        // Always leaves at least one row, even when every row is blank.
        while (_rows.Count > 1)
        {
            var last = _rows[^1];
            bool empty = true;
            for (int c = 0; c < _width; c++)
            {
                // A row survives if any cell holds a non-space or has a background. Erased cells
                // can carry a background from CurrentCell.
                if (last[c].Ch != ' ' || last[c].HasBg)
                {
                    empty = false;
                    break;
                }
            }
            if (!empty) break;
            _rows.RemoveAt(_rows.Count - 1);
        }
    }

    /// <summary>
    /// int.MaxValue paired with 0 is the empty range, which MarkDirty widens and TakeDirtyRows
    /// restores.
    /// </summary>
    private int _dirtyFrom = int.MaxValue;
    private int _dirtyTo;

    /// <summary>
    /// A value type, so writes such as row[j] = ... replace the cell inside its row array in place.
    /// </summary>
    private struct Cell
    {
        public char Ch;
        public uint Fg;
        public uint Bg;
        public bool HasBg;
    }
}
