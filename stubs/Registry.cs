// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), which throws
// PlatformNotSupportedException off Windows: an in-memory tree of keys and values with the
// members that RegistryScanService and the tests call, named as in the real API. Only the test
// project compiles it; the app uses the real registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey ClassesRoot   = new();
    public static readonly RegistryKey CurrentUser   = new();
    public static readonly RegistryKey LocalMachine  = new();
    public static readonly RegistryKey Users         = new();
    public static readonly RegistryKey CurrentConfig = new();
}

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    internal RegistryKey() { }

    /// <summary>The key at a backslash-separated path below this one, or null where a part is missing.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        RegistryKey? key = this;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            if (key == null || !key._subKeys.TryGetValue(part, out key)) return null;
        return key;
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        var key = this;
        foreach (var part in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!key._subKeys.TryGetValue(part, out var child)) key._subKeys[part] = child = new RegistryKey();
            key = child;
        }
        return key;
    }

    public void DeleteSubKeyTree(string subkey)
    {
        var parts = subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var parent = OpenSubKey(string.Join('\\', parts[..^1]));
        if (parent == null || !parent._subKeys.Remove(parts[^1]))
            throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
    }

    public string[] GetSubKeyNames() => _subKeys.Keys.ToArray();
    public string[] GetValueNames() => _values.Keys.ToArray();
    public object? GetValue(string? name) => _values.TryGetValue(name ?? string.Empty, out var v) ? v : null;
    public void SetValue(string? name, object value) => _values[name ?? string.Empty] = value;

    public void DeleteValue(string name)
    {
        if (!_values.Remove(name)) throw new ArgumentException("No value exists with that name.");
    }

    public void Dispose() { }
}
