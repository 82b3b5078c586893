/*
 * Checks FileScanService snapshots and comparisons on a temporary folder that belongs to each test
 * instance and is removed in Dispose. Write creates one-byte files, so sizes show as "1 B".
 * Snapshots key folders as "DIR:" plus the path and files by their full path.
 */
using FolderRegistryScanner.Models;
using FolderRegistryScanner.Services;

namespace FolderRegistryScanner.Tests;

public class FileScanServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets an empty folder of its own.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("scan").FullName;
    private readonly FileScanService _svc = new();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any missing parent folders and returns the full path used as the snapshot key.
    /// </summary>
    private string Write(string relativePath)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    private Dictionary<string, (long size, DateTime modified)> Snapshot() => _svc.TakeSnapshot(_root, null, CancellationToken.None);

    [Fact]
    public void SecondScanListsAddedDeletedAndModifiedEntries()
    {
        var kept = Write("kept.txt");
        var gone = Write("gone.txt");
        var before = Snapshot();

        // Appending four bytes takes the file from 1 to 5 bytes, so it should be reported as
        // Modified "1 B" to "5 B".
        File.AppendAllText(kept, "more");
        File.Delete(gone);
        // The new folder is expected as an Added Folder with "Directory", next to its file.
        var added = Write(Path.Combine("new", "added.txt"));
        var changes = _svc.Compare(before, Snapshot());

        Assert.Equal(new HashSet<(ChangeType, ItemType, string, string, string)>
        {
            (ChangeType.Added,    ItemType.File,   added,                      "",    "1 B"),
            (ChangeType.Added,    ItemType.Folder, Path.Combine(_root, "new"), "",    "Directory"),
            (ChangeType.Deleted,  ItemType.File,   gone,                       "1 B", ""),
            (ChangeType.Modified, ItemType.File,   kept,                       "1 B", "5 B"),
        }, changes.Select(c => (c.ChangeType, c.ItemType, c.ItemPath, c.OldValue, c.NewValue)).ToHashSet());
    }

    [Fact]
    public void ExcludedFolderNamesFileNamesAndExtensionsAreLeftOutUntilReplaced()
    {
        Write(Path.Combine("skipme", "inner.txt"));
        Write("secret.dat");
        Write("trace.LOG");
        var kept = Write("kept.txt");

        // "SKIPME" is matched regardless of case and the blank entry is ignored; ".log" matches
        // trace.LOG by extension.
        _svc.ApplyExclusions(new ExclusionSettings { FolderExclusions = { "SKIPME", " " }, FileExclusions = { "secret.dat", ".log" } });
        Assert.Equal(new HashSet<string> { "DIR:" + _root, kept }, Snapshot().Keys.ToHashSet());

        _svc.ApplyExclusions(new ExclusionSettings());
        // An empty ExclusionSettings has no defaults, so all six entries come back: the root,
        // skipme, inner.txt, secret.dat, trace.LOG and kept.txt.
        Assert.Equal(6, Snapshot().Count);
    }

    [Fact]
    public void BlankOrMissingRootGivesAnEmptySnapshot()
    {
        // Blank, whitespace-only and missing roots all give no entries.
        Assert.Empty(_svc.TakeSnapshot("", null, CancellationToken.None));
        Assert.Empty(_svc.TakeSnapshot("   ", null, CancellationToken.None));
        Assert.Empty(_svc.TakeSnapshot(Path.Combine(_root, "missing"), null, CancellationToken.None));
    }
}
