/*
 * Checks that exclusion settings survive a Save and Load round trip, that Save falls back from
 * TemplatePath to UserPath, and how Load merges files into the defaults. TemplatePath and
 * LastSavedPath are shared statics, so the constructor clears any template file and Dispose
 * removes whatever a test left there. UserPath is worked out again on each access, so it follows
 * the XDG_CONFIG_HOME value the constructor sets.
 */
using FolderRegistryScanner.Models;
using FolderRegistryScanner.Services;

namespace FolderRegistryScanner.Tests;

/// <summary>
/// TemplatePath is settings.json beside the test assembly; UserPath is moved into a temp folder
/// through XDG_CONFIG_HOME, where .NET finds the application-data folder off Windows.
/// </summary>
public class ExclusionSettingsTests : IDisposable
{
    private readonly string _config = Directory.CreateTempSubdirectory("config").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the caller's value;
    /// Dispose puts it back, and null removes the variable.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ExclusionSettingsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        // A template left behind by another test would be merged into every Load.
        File.Delete(ExclusionSettings.TemplatePath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        // The fallback test leaves an empty directory at TemplatePath, and File.Delete can't
        // remove a directory, so it goes first.
        if (Directory.Exists(ExclusionSettings.TemplatePath)) Directory.Delete(ExclusionSettings.TemplatePath);
        File.Delete(ExclusionSettings.TemplatePath);
        Directory.Delete(_config, true);
    }

    private static void WriteUserFile(string json)
    {
        // The temp config folder starts empty, so the app-data subfolder has to exist before the
        // write.
        Directory.CreateDirectory(Path.GetDirectoryName(ExclusionSettings.UserPath)!);
        File.WriteAllText(ExclusionSettings.UserPath, json);
    }

    [Fact]
    public void SavedExclusionsLoadAgainAndApplyToAScan()
    {
        // A folder beside the test assembly can be written, so Save is expected to stop at the
        // template.
        Assert.True(new ExclusionSettings { FolderExclusions = { "skipme" }, FileExclusions = { ".tmp" } }.Save());
        Assert.Equal(ExclusionSettings.TemplatePath, ExclusionSettings.LastSavedPath);

        var root = Directory.CreateDirectory(Path.Combine(_config, "scan")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "skipme"));
        File.WriteAllText(Path.Combine(root, "skipme", "a.txt"), "x");
        File.WriteAllText(Path.Combine(root, "b.tmp"), "x");
        File.WriteAllText(Path.Combine(root, "c.txt"), "x");
        var svc = new FileScanService();
        svc.ApplyExclusions(ExclusionSettings.Load());

        // Only the root entry and c.txt remain: skipme is dropped with its a.txt, and b.tmp is
        // dropped by its extension.
        Assert.Equal(new HashSet<string> { "DIR:" + root, Path.Combine(root, "c.txt") },
            svc.TakeSnapshot(root, null, CancellationToken.None).Keys.ToHashSet());
    }

    [Fact]
    public void SaveFallsBackToUserPathAndFailsWhenNeitherCanBeWritten()
    {
        // With a directory at this path, File.WriteAllText throws there, and Save moves on to
        // UserPath.
        Directory.CreateDirectory(ExclusionSettings.TemplatePath);
        Assert.True(new ExclusionSettings { RegistryKeyExclusions = { "Run" } }.Save());
        Assert.Equal(ExclusionSettings.UserPath, ExclusionSettings.LastSavedPath);
        // File.Exists is false for the directory, so only the user file is merged; the defaults
        // hold no registry keys, which leaves exactly "Run".
        Assert.Equal(new[] { "Run" }, ExclusionSettings.Load().RegistryKeyExclusions);

        var userFolder = Path.GetDirectoryName(ExclusionSettings.UserPath)!;
        Directory.Delete(userFolder, true);
        // CreateDirectory throws on a file, so UserPath fails as well, and Save returns false.
        File.WriteAllText(userFolder, "a file where the folder should be");
        Assert.False(new ExclusionSettings().Save());
    }

    [Fact]
    public void LoadAddsBothFilesToTheDefaultsWithoutDuplicatesAndPassesOverAnUnreadableFile()
    {
        // "$RECYCLE.BIN" matches a default regardless of case and is dropped; "build" is new.
        File.WriteAllText(ExclusionSettings.TemplatePath, """{ "FolderExclusions": ["$RECYCLE.BIN", "build"] }""");
        WriteUserFile("""{ "FolderExclusions": ["BUILD", "obj"], "FileExclusions": ["HIBERFIL.SYS"] }""");

        var loaded = ExclusionSettings.Load();
        // The order is the defaults first, then new template entries, then new user entries;
        // "BUILD" and "HIBERFIL.SYS" are duplicates.
        Assert.Equal(new[] { "$Recycle.Bin", "System Volume Information", "build", "obj" }, loaded.FolderExclusions);
        Assert.Equal(ExclusionSettings.Defaults().FileExclusions, loaded.FileExclusions);
        Assert.Empty(loaded.RegistryKeyExclusions);

        // Deserialize throws on this text and the error is caught, so only the template still adds
        // "build".
        WriteUserFile("not json");
        Assert.Equal(new[] { "$Recycle.Bin", "System Volume Information", "build" }, ExclusionSettings.Load().FolderExclusions);
    }
}
