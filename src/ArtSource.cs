/*
 * Names a piece of art either as a plain file or as a member of a zip archive, and reads it within
 * fixed caps on size and entry count. ListArchive and ListSiblings build the sorted list of a
 * source's neighbours, while Key and CollectionKey give case-folded identities for one item and
 * for its container. Read opens the file or archive afresh on every call and passes the bytes
 * through ReadBounded, so an early check against declared lengths is always followed by a check
 * during the real read. Cancellation is polled before reading and between chunks.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace nfo_viewer;

/// <summary>A piece of ASCII/ANSI art: a file on disk, or a member of a .zip archive.</summary>
internal sealed record ArtSource(string FilePath, string? EntryName = null)
{
    /// <summary>
    /// The default per-item cap for Read; its maxBytes parameter lets a caller choose another.
    /// </summary>
    public const long MaxFileBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Compared with the archive file's length on disk by both ListArchive and Read, before the zip
    /// is opened.
    /// </summary>
    public const long MaxArchiveBytes = 512L * 1024 * 1024;
    public const int MaxArchiveEntries = 10_000;

    /// <summary>
    /// Builds a semicolon-separated wildcard filter from extension lists, e.g. a group [".txt"] and
    /// a group [".png"] give "*.txt;*.png".
    /// </summary>
    public static string Patterns(params IEnumerable<string>[] groups) =>
        string.Join(";", groups.SelectMany(g => g).Select(e => "*" + e));

    /// <summary>
    /// Limit carries the cap that was exceeded; the message gives it in whole megabytes, 50 for
    /// MaxFileBytes.
    /// </summary>
    public sealed class TooLargeException(long limit)
        : IOException($"{(limit == MaxArchiveBytes ? "archive" : "file")} is larger than {limit / (1024 * 1024)} MB.")
        { public long Limit { get; } = limit; }

    public sealed class TooManyEntriesException() : IOException;

    /// <summary>Reads the whole stream and fails once it passes <paramref name="maxBytes"/>. The cap
    /// lives in the read loop because a compressed entry can expand far beyond its declared size.</summary>
    internal static byte[] ReadBounded(Stream stream, long maxBytes, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81_920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before the write, so the buffer never holds more than maxBytes: a stream of
            // exactly maxBytes passes, and one byte more throws.
            if (buffer.Length + read > maxBytes) throw new TooLargeException(maxBytes);
            buffer.Write(chunk, 0, read);
        }
        // Catches a cancellation requested during the final read, which the in-loop check never
        // sees once Read returns 0.
        cancellationToken.ThrowIfCancellationRequested();
        return buffer.ToArray();
    }

    /// <summary>ANSI/ASCII/PETSCII plus the binary screen formats the text decoder handles.</summary>
    public static readonly string[] TextExtensions =
        [".txt", ".nfo", ".ans", ".asc", ".diz", ".utf8", ".ice", ".ansi",
         ".xb", ".pcb", ".tnd", ".bin", ".avt", ".seq"];

    /// <summary>Picture formats: the C64/Amiga/Atari suite and the common image files.</summary>
    public static readonly string[] PictureExtensions =
        [".koa", ".kla", ".art", ".aas", ".ocp", ".dd", ".jj", ".ami", ".fli",
         ".bml", ".iff", ".ilbm", ".lbm", ".pi1", ".pi2", ".pi3", ".pc1", ".pc2", ".pc3",
         ".neo", ".scr", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff"];

    /// <summary>
    /// Case-insensitive, so ".NFO" and ".nfo" both match; IsSupported and both listing methods test
    /// against this set.
    /// </summary>
    public static readonly HashSet<string> Extensions =
        new(TextExtensions.Concat(PictureExtensions), StringComparer.OrdinalIgnoreCase);

    /// <summary>The file name, of the file itself or of the archive entry.</summary>
    public string Name => EntryName == null
        ? Path.GetFileName(FilePath)
        : Path.GetFileName(EntryName.Replace('\\', '/'));

    public string DisplayName => EntryName == null
        ? FilePath
        : Path.GetFileName(FilePath) + " / " + EntryName;

    public string Extension => Path.GetExtension(Name).ToLowerInvariant();

    /// <summary>
    /// Identity of one item: the full path upper-cased so paths that differ only in case compare
    /// equal, then a newline and the entry name, which is empty for a plain file.
    /// </summary>
    public string Key => Path.GetFullPath(FilePath).ToUpperInvariant() + "\n" + EntryName;

    /// <summary>
    /// Identity of the container: the archive for a zip member, the parent folder for a plain file;
    /// the prefix keeps a folder and a zip with the same path apart.
    /// </summary>
    public string CollectionKey => EntryName != null
        ? "zip:" + Path.GetFullPath(FilePath).ToUpperInvariant()
        : "folder:" + Path.GetDirectoryName(Path.GetFullPath(FilePath))!.ToUpperInvariant();

    /// <summary>
    /// Path.GetFileName and GetDirectoryName can yield null, for example at a drive root, and that
    /// case becomes an empty name.
    /// </summary>
    public string CollectionName => (EntryName == null
        ? Path.GetFileName(Path.GetDirectoryName(FilePath))
        : Path.GetFileName(FilePath)) ?? string.Empty;

    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path)) || IsArchive(path);
    public static bool IsArchive(string path) => string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>The art entries of a zip archive, sorted by name; a repeated name is kept once.</summary>
    public static List<ArtSource> ListArchive(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Normalised so that every listed entry shares one FilePath, and therefore one Key prefix
        // and one CollectionKey.
        path = Path.GetFullPath(path);
        if (new FileInfo(path).Length > MaxArchiveBytes) throw new TooLargeException(MaxArchiveBytes);
        using var zip = ZipFile.OpenRead(path);
        // The count comes from the archive's directory, so an oversized archive is refused before
        // any entry is examined.
        if (zip.Entries.Count > MaxArchiveEntries) throw new TooManyEntriesException();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<ArtSource>();
        foreach (var entry in zip.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A directory entry has an empty Name.
            if (entry.Name.Length == 0 || !Extensions.Contains(Path.GetExtension(entry.FullName))) continue;
            // The comparison is ordinal: names that differ only in case are both kept, while an
            // exact repeat keeps only its first occurrence in archive order.
            if (seen.Add(entry.FullName)) found.Add(new ArtSource(path, entry.FullName));
        }
        // Sorted case-insensitively on the full entry path, so files in the same folder inside the
        // archive stay together.
        return found.OrderBy(e => e.EntryName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every art entry in this source's own container: a zip's contents, or the other
    /// files in a plain file's folder.</summary>
    public List<ArtSource> ListSiblings(CancellationToken cancellationToken = default) =>
        EntryName != null
            ? ListArchive(FilePath, cancellationToken)
            : Directory.EnumerateFiles(Path.GetDirectoryName(FilePath)!)
                .Where(f => Extensions.Contains(Path.GetExtension(f)))
                .Select(f => { cancellationToken.ThrowIfCancellationRequested(); return new ArtSource(f); })
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Loads the whole item into memory, at most maxBytes bytes; for a zip member the archive is
    /// reopened on every call.
    /// </summary>
    public byte[] Read(CancellationToken cancellationToken = default, long maxBytes = MaxFileBytes)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (EntryName == null)
        {
            // Rejects a large file before reading any byte; ReadBounded still enforces the cap if
            // the file grows after this check.
            if (new FileInfo(FilePath).Length > maxBytes) throw new TooLargeException(maxBytes);
            using var file = File.OpenRead(FilePath);
            return ReadBounded(file, maxBytes, cancellationToken);
        }
        // The archive itself can balloon when opened; mirror the file cap.
        if (new FileInfo(FilePath).Length > MaxArchiveBytes) throw new TooLargeException(MaxArchiveBytes);
        using var zip = ZipFile.OpenRead(FilePath);
        // An entry that has gone since listing raises FileNotFoundException carrying the display
        // name.
        var entry = zip.GetEntry(EntryName) ?? throw new FileNotFoundException(DisplayName);
        // Uses the entry's declared uncompressed size to fail early; the bounded read below is the
        // limit that actually binds.
        if (entry.Length > maxBytes) throw new TooLargeException(maxBytes);
        using var stream = entry.Open();
        // Entry.Length is attacker-controlled; a deflate bomb declares a small size and streams more.
        return ReadBounded(stream, maxBytes, cancellationToken);
    }
}
