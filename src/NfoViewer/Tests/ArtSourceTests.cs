/*
 * Checks how sources are listed and read from zip archives and folders, in a fresh temporary
 * directory per test that Dispose removes.
 */
using System.IO.Compression;
using nfo_viewer;
using Xunit;

namespace NfoViewer.Tests;

public class ArtSourceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("nfo-viewer-sources-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string Zip(params string[] entries)
    {
        string path = Path.Combine(_directory, "art.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string name in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(name.EndsWith('/') ? string.Empty : "content of " + name);
        }
        return path;
    }

    /// <summary>
    /// Only art entries are listed, folders and other files left out, sorted without regard to
    /// case; a listed entry reads its own bytes, and its siblings are the archive's list.
    /// </summary>
    [Fact]
    public void ListArchive_ArtEntriesSortedAndReadable()
    {
        string path = Zip("b.ANS", "readme.exe", "sub/", "sub/c.xb", "A.nfo");

        var entries = ArtSource.ListArchive(path);

        Assert.Equal(["A.nfo", "b.ANS", "sub/c.xb"], entries.Select(e => e.EntryName));
        Assert.Equal("content of b.ANS", System.Text.Encoding.ASCII.GetString(entries[1].Read()));
        Assert.Equal(entries, entries[2].ListSiblings());
    }

    /// <summary>A plain file and an archive entry above the byte cap both refuse to load.</summary>
    [Fact]
    public void Read_PastTheCap_Throws()
    {
        string file = Path.Combine(_directory, "big.nfo");
        File.WriteAllText(file, "0123456789");
        var entry = ArtSource.ListArchive(Zip("big.nfo"))[0];

        Assert.Equal(4, Assert.Throws<ArtSource.TooLargeException>(() => new ArtSource(file).Read(maxBytes: 4)).Limit);
        Assert.Equal(4, Assert.Throws<ArtSource.TooLargeException>(() => entry.Read(maxBytes: 4)).Limit);
    }

    [Fact]
    public void ListSiblings_FolderArtFilesSorted()
    {
        foreach (string name in new[] { "c.txt", "a.ANS", "skip.doc" })
            File.WriteAllText(Path.Combine(_directory, name), name);

        var siblings = new ArtSource(Path.Combine(_directory, "c.txt")).ListSiblings();

        Assert.Equal(["a.ANS", "c.txt"], siblings.Select(s => s.Name));
    }
}
