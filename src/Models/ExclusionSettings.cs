using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FolderRegistryScanner.Models;

/// <summary>
/// The folders, files and registry keys that the scanners skip. Load reads them from settings.json
/// next to the program and from the user's own settings.json, in addition to the built-in defaults.
/// </summary>
public class ExclusionSettings
{
    public List<string> FolderExclusions      { get; set; } = new();
    public List<string> FileExclusions        { get; set; } = new();
    public List<string> RegistryKeyExclusions { get; set; } = new();

    /// <summary>settings.json in the program's folder, where Save writes first.</summary>
    public static string TemplatePath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>settings.json in the app-data folder that also holds the theme; Save falls back to it.</summary>
    public static string UserPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvelix Folder Registry Scanner", "settings.json");

    /// <summary>The file the last successful Save wrote.</summary>
    public static string LastSavedPath { get; private set; } = string.Empty;

    public static ExclusionSettings Defaults() => new()
    {
        FolderExclusions = new() { "$Recycle.Bin", "System Volume Information" },
        FileExclusions   = new() { "pagefile.sys", "hiberfil.sys", "swapfile.sys" },
    };

    /// <summary>A copy whose lists are new, so editing it leaves this one untouched.</summary>
    public ExclusionSettings Clone() => new()
    {
        FolderExclusions      = new(FolderExclusions),
        FileExclusions        = new(FileExclusions),
        RegistryKeyExclusions = new(RegistryKeyExclusions),
    };

    /// <summary>
    /// The defaults plus the entries of each settings file that exists and can be read, without
    /// duplicates (case-insensitive). A missing or unreadable file is passed over.
    /// </summary>
    public static ExclusionSettings Load()
    {
        var result = Defaults();
        foreach (var path in new[] { TemplatePath, UserPath })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var saved = JsonSerializer.Deserialize<ExclusionSettings>(File.ReadAllText(path));
                if (saved == null) continue;
                Merge(result.FolderExclusions,      saved.FolderExclusions);
                Merge(result.FileExclusions,        saved.FileExclusions);
                Merge(result.RegistryKeyExclusions, saved.RegistryKeyExclusions);
            }
            catch { }
        }
        return result;
    }

    private static void Merge(List<string> into, List<string>? from)
    {
        foreach (var v in from ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(v) && !into.Contains(v, StringComparer.OrdinalIgnoreCase))
                into.Add(v);
    }

    /// <summary>
    /// Writes the three lists to TemplatePath, or to UserPath when that fails. Returns false only
    /// when neither could be written.
    /// </summary>
    public bool Save()
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        foreach (var path in new[] { TemplatePath, UserPath })
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, json);
                LastSavedPath = path;
                return true;
            }
            catch { }
        }
        return false;
    }
}

/// <summary>
/// One editable row of the settings window. Value raises PropertyChanged, because Browse sets it
/// while a TextBox shows it.
/// </summary>
public class ExclusionItem : INotifyPropertyChanged
{
    private string _value;

    public ExclusionItem() : this(string.Empty) { }
    public ExclusionItem(string value) { _value = value; }

    public string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
