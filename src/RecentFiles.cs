/*
 * Keeps the recently opened paths, newest first, one per line in a text file next to the rest of
 * the app's state. A path opened again moves to the top instead of standing twice; paths are
 * compared without regard to case. A missing or unreadable file reads as an empty list, and a
 * failed write is ignored.
 */
using System.IO;

namespace nfo_viewer;

internal static class RecentFiles
{
    private const int MaxEntries = 10;

    private static string FilePath => AppData.PathFor("recent.txt");

    public static List<string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? File.ReadLines(FilePath).Where(line => line.Length > 0).Take(MaxEntries).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    public static void Add(string path)
    {
        var entries = Load();
        entries.RemoveAll(entry => string.Equals(entry, path, StringComparison.OrdinalIgnoreCase));
        entries.Insert(0, path);
        Write(entries.Take(MaxEntries));
    }

    public static void Clear() => Write([]);

    private static void Write(IEnumerable<string> entries)
    {
        try
        {
            AppData.EnsureDirectory();
            File.WriteAllLines(FilePath, entries);
        }
        catch { }
    }
}
