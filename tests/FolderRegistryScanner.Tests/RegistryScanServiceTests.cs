/*
 * Checks RegistryScanService against the in-memory Registry and RegistryKey types of
 * Microsoft.Win32. Each instance creates its own key under HKEY_CURRENT_USER and deletes the whole
 * subtree in Dispose. Each snapshot walks the entire hive, which is shared across tests, but
 * Compare only reports differences, so changes outside the test's key don't show.
 */
using FolderRegistryScanner.Models;
using FolderRegistryScanner.Services;
using Microsoft.Win32;

namespace FolderRegistryScanner.Tests;

/// <summary>Runs on the in-memory registry of stubs/Registry.cs.</summary>
public class RegistryScanServiceTests : IDisposable
{
    private static readonly List<string> Hives = new() { "HKEY_CURRENT_USER" };
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance works under a key name
    /// no other test uses.
    /// </summary>
    private readonly string _keyPath = @"Software\ScanTest" + Guid.NewGuid().ToString("N");
    private readonly RegistryKey _key;
    private readonly RegistryScanService _svc = new();

    public RegistryScanServiceTests() => _key = Registry.CurrentUser.CreateSubKey(_keyPath);

    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(_keyPath);

    private Dictionary<string, string> Snapshot() => _svc.TakeSnapshot(Hives, null, CancellationToken.None);

    [Fact]
    public void SecondScanListsAddedKeyDeletedValueAndChangedValue()
    {
        _key.SetValue("Gone", "old");
        _key.SetValue("Blob", new byte[] { 1, 2 });
        var before = Snapshot();

        _key.CreateSubKey("Added");
        _key.DeleteValue("Gone");
        // BitConverter formatting turns the data into "01-02" and then "01-AB", so the change
        // appears as Modified.
        _key.SetValue("Blob", new byte[] { 1, 0xAB });
        var changes = _svc.Compare(before, Snapshot());

        // ItemPath leaves out the hive, which comes back separately in Hive.
        Assert.All(changes, c => Assert.Equal((ItemType.Registry, "HKEY_CURRENT_USER"), (c.ItemType, c.Hive)));
        Assert.Equal(new HashSet<(ChangeType, string, string, string, string)>
        {
            (ChangeType.Added,    _keyPath + @"\Added", "",     "",      "Key"),
            (ChangeType.Deleted,  _keyPath,             "Gone", "old",   ""),
            (ChangeType.Modified, _keyPath,             "Blob", "01-02", "01-AB"),
        }, changes.Select(c => (c.ChangeType, c.ItemPath, c.ValueName, c.OldValue, c.NewValue)).ToHashSet());
    }

    [Fact]
    public void ValueNamesWithBackslashesAndTheDefaultValueSplitBackExactly()
    {
        var before = Snapshot();
        // The snapshot key holds "\\" and then this name; ToItem splits at the first "\\", which
        // comes straight after the key path, so the name's own backslashes stay intact.
        _key.SetValue(@"\a\\b\", new[] { "x", "y" });
        // The empty name is the default value, and the int is formatted as "7".
        _key.SetValue("", 7);

        // Ordering by value name puts the default value "" first.
        var changes = _svc.Compare(before, Snapshot()).OrderBy(c => c.ValueName).ToList();

        Assert.Equal(new[] { ("", _keyPath, "7"), (@"\a\\b\", _keyPath, "x, y") },
            changes.Select(c => (c.ValueName, c.ItemPath, c.NewValue)));
    }

    [Fact]
    public void ExcludedKeyNamesAndPathFragmentsSkipTheirSubtreesUntilReplaced()
    {
        // "BYNAME" has no backslash, so it matches a key name regardless of case; the other entry
        // is a path fragment whose trailing backslash is trimmed.
        _svc.ApplyExclusions(new ExclusionSettings { RegistryKeyExclusions = { "BYNAME", _keyPath + @"\ByPath\" } });
        var before = Snapshot();
        _key.CreateSubKey(@"ByName\Child").SetValue("v", "1");
        _key.CreateSubKey(@"ByPath\Child").SetValue("v", "1");
        _key.CreateSubKey("Kept");

        // Only Kept is reported, because both excluded subtrees are skipped along with their
        // values.
        Assert.Equal(new[] { _keyPath + @"\Kept" }, _svc.Compare(before, Snapshot()).Select(c => c.ItemPath));

        _svc.ApplyExclusions(new ExclusionSettings());
        // Once the exclusions are replaced, the value appears with the "\\" separator before its
        // name.
        Assert.Contains(@"VAL:HKEY_CURRENT_USER\" + _keyPath + @"\ByName\Child\\v", Snapshot().Keys);
    }

    /// <summary>
    /// Cancels on the first progress report, which the service makes after its 100th key.
    /// </summary>
    private sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<string>
    {
        public void Report(string value) => cts.Cancel();
    }

    [Fact]
    public void CancellingAtTheFirstProgressReportReturnsTheHundredKeysGathered()
    {
        // 250 subkeys make sure the hive holds at least 100 keys, so the report at the 100th key
        // happens.
        for (int i = 0; i < 250; i++) _key.CreateSubKey("k" + i);
        using var cts = new CancellationTokenSource();

        var snapshot = _svc.TakeSnapshot(Hives, new CancelOnReport(cts), cts.Token);

        // The loop checks for cancellation only before popping the next key, so the 100th key
        // finishes and then the scan stops. Values are left out of the count.
        Assert.Equal(100, snapshot.Keys.Count(k => k.StartsWith("KEY:")));
    }
}
