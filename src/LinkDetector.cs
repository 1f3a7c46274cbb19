using System;
using System.Collections.Generic;

namespace nfo_viewer;

/// <summary>A URL or e-mail address detected in a plain-text line.</summary>
internal readonly record struct LinkRange(int Start, int Length, string Url);

/// <summary>URL/e-mail detection over plain text lines.</summary>
internal static class LinkDetector
{
    // Ordered so a longer scheme is tried before a shorter one it starts with.
    private static readonly string[] Schemes = { "https://", "http://", "ftp://", "ircs://", "irc://" };
    private const string WwwPrefix = "www.";

    /// <summary>
    /// Characters allowed in a URL besides ASCII letters and digits. Whitespace, double quotes,
    /// angle brackets and non-ASCII characters end the scan.
    /// </summary>
    private const string UrlPunctuation = "-._~:/?#[]@!$&'()*+,;=%";
    /// <summary>
    /// Sentence punctuation that TrimUrlEnd strips from the end of a candidate.
    /// </summary>
    private const string TrailingPunctuation = ".,;:!?'\"";
    private const string EmailLocalPunctuation = "._%+-";

    public static IReadOnlyList<LinkRange> Find(string line)
    {
        // Null or empty input gives the shared empty array.
        if (string.IsNullOrEmpty(line)) return Array.Empty<LinkRange>();

        var hits = new List<LinkRange>();
        int i = 0;
        while (i < line.Length)
        {
            bool atBoundary = i == 0 || !char.IsAsciiLetterOrDigit(line[i - 1]);

            if (atBoundary && TryMatchScheme(line, i, out int schemeLength))
            {
                int end = TrimUrlEnd(line, i, ScanUrl(line, i + schemeLength));
                // At least one character must survive after the scheme. A bare scheme with nothing
                // usable falls through to the other checks at the same position.
                if (end > i + schemeLength)
                {
                    hits.Add(new LinkRange(i, end - i, line.Substring(i, end - i)));
                    i = end;
                    continue;
                }
            }

            if (atBoundary && StartsWithIgnoreCase(line, i, WwwPrefix))
            {
                int end = TrimUrlEnd(line, i, ScanUrl(line, i + WwwPrefix.Length));
                if (end > i + WwwPrefix.Length && HostHasDot(line, i + WwwPrefix.Length, end))
                {
                    string url = line.Substring(i, end - i);
                    hits.Add(new LinkRange(i, end - i, "http://" + url));
                    i = end;
                    continue;
                }
            }

            // An '@' can only start an address when the preceding character is
            // outside the local part; otherwise the mid-address scan would re-match
            // a dotted suffix and emit a second, overlapping mailto link.
            if (i == 0 || !IsEmailLocalChar(line[i - 1]))
            {
                // emailStart can lie past i, because TryMatchEmail skips leading local
                // punctuation.
                if (TryMatchEmail(line, i, out int emailStart, out int emailEnd))
                {
                    string address = line.Substring(emailStart, emailEnd - emailStart);
                    hits.Add(new LinkRange(emailStart, emailEnd - emailStart, "mailto:" + address));
                    i = emailEnd;
                    continue;
                }
            }

            // With no match here, move on one character; a failed URL candidate is rescanned from
            // the next position.
            i++;
        }
        return hits;
    }

    private static bool TryMatchScheme(string line, int index, out int length)
    {
        foreach (string scheme in Schemes)
        {
            if (StartsWithIgnoreCase(line, index, scheme))
            {
                length = scheme.Length;
                return true;
            }
        }
        length = 0;
        return false;
    }

    /// <summary>
    /// The length check comes first, so a prefix running past the end of the line returns false
    /// instead of comparing out of range.
    /// </summary>
    private static bool StartsWithIgnoreCase(string line, int index, string prefix)
        => index + prefix.Length <= line.Length
           && string.Compare(line, index, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// Returns the index of the first character that cannot be part of a URL, or the line length.
    /// </summary>
    private static int ScanUrl(string line, int start)
    {
        int i = start;
        while (i < line.Length && IsUrlChar(line[i])) i++;
        return i;
    }

    private static bool IsUrlChar(char c)
        => char.IsAsciiLetterOrDigit(c) || UrlPunctuation.Contains(c);

    // Drop sentence punctuation and unbalanced closing brackets (so
    // "(https://example.com)" keeps no trailing ')'); a closing bracket that
    // matches an opening one inside the URL is preserved.
    private static int TrimUrlEnd(string line, int start, int end)
    {
        // Loops so stacked endings are all removed; a candidate ending in "x)." first loses '.',
        // then ')' if that bracket is unbalanced.
        while (end > start)
        {
            char last = line[end - 1];
            if (TrailingPunctuation.Contains(last)) { end--; continue; }
            // Counts over the whole candidate, including the final bracket. Depth is -1 for "a)",
            // so the bracket is dropped, and 0 for "(a)", so it is kept.
            if (last == ')' && !IsBalanced(line, start, end, '(', ')')) { end--; continue; }
            if (last == ']' && !IsBalanced(line, start, end, '[', ']')) { end--; continue; }
            break;
        }
        return end;
    }

    private static bool IsBalanced(string line, int start, int end, char open, char close)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (line[i] == open) depth++;
            else if (line[i] == close) depth--;
        }
        // Only the net count matters, not whether openers come before closers.
        return depth >= 0;
    }

    /// <summary>
    /// Stops at the first path, query, fragment or port separator, so a dot appearing only in the
    /// path does not count.
    /// </summary>
    private static bool HostHasDot(string line, int hostStart, int end)
    {
        for (int i = hostStart; i < end; i++)
        {
            char c = line[i];
            if (c == '/' || c == '?' || c == '#' || c == ':') break;
            if (c == '.') return true;
        }
        return false;
    }

    private static bool IsEmailLocalChar(char c)
        => char.IsAsciiLetterOrDigit(c) || EmailLocalPunctuation.Contains(c);

    private static bool IsEmailDomainChar(char c)
        => char.IsAsciiLetterOrDigit(c) || c == '.' || c == '-';

    /// <summary>
    /// Skips leading local punctuation, so ".name@" starts at 'n'. It needs at least one local
    /// character and an '@' right after it, then scans the domain. Callers use start and end only
    /// when it returns true.
    /// </summary>
    private static bool TryMatchEmail(string line, int index, out int start, out int end)
    {
        start = index;
        end = index;
        while (start < line.Length && IsEmailLocalChar(line[start]) && !char.IsAsciiLetterOrDigit(line[start])) start++;
        int at = start;
        while (at < line.Length && IsEmailLocalChar(line[at])) at++;
        if (at == start || at >= line.Length || line[at] != '@') return false;

        int domainStart = at + 1;
        int stop = domainStart;
        while (stop < line.Length && IsEmailDomainChar(line[stop])) stop++;
        while (stop > domainStart && (line[stop - 1] == '.' || line[stop - 1] == '-')) stop--;

        if (!IsValidDomain(line, domainStart, stop)) return false;
        end = stop;
        return true;
    }

    /// <summary>Requires a dot (except trailing) and a two-letter-or-longer
    /// alphabetic TLD, so version suffixes like "-v1.2.3" are not e-mail links.</summary>
    private static bool IsValidDomain(string line, int start, int end)
    {
        // The shortest domain accepted has four characters, such as "a.bc".
        if (end - start < 4) return false;
        if (line[start] == '.' || line[start] == '-') return false;
        int lastDot = -1;
        for (int i = start; i < end; i++)
        {
            if (line[i] == '.')
            {
                // Rejects empty labels: a dot at the very start or two dots in a row.
                if (i == start || line[i - 1] == '.') return false;
                lastDot = i;
            }
        }
        if (lastDot < 0) return false;
        // The last label must be at least two letters; in "v1.2.3" it is "3", so the match fails.
        if (end - lastDot - 1 < 2) return false;
        for (int i = lastDot + 1; i < end; i++)
            if (!char.IsAsciiLetter(line[i])) return false;
        return true;
    }
}
