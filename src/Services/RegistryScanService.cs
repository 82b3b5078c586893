using System;
using System.Collections.Generic;
using System.Threading;
using FolderRegistryScanner.Models;
using Microsoft.Win32;

namespace FolderRegistryScanner.Services
{
    /// <summary>
    /// Snapshot keys are "KEY:" plus the hive and key path (HKEY_CURRENT_USER\Software\X), or "VAL:"
    /// plus that path, two backslashes and the value name. Key names never hold a backslash, so the
    /// first pair of backslashes ends the key path, whatever the value name holds. Keys compare
    /// case-insensitively, as the registry does.
    /// </summary>
    public class RegistryScanService
    {
        private const string ValueSeparator = @"\\";

        private HashSet<string> _keyNames = new(StringComparer.OrdinalIgnoreCase);
        private List<string>    _keyPaths = new();

        /// <summary>
        /// Same rule as FileScanService's folders: an entry with a backslash is a path fragment,
        /// any other is a key name. A later call replaces earlier exclusions.
        /// </summary>
        public void ApplyExclusions(ExclusionSettings settings)
        {
            _keyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _keyPaths = new List<string>();

            foreach (var raw in settings?.RegistryKeyExclusions ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var p = raw.Trim();
                if (p.Contains('\\')) _keyPaths.Add(p.TrimEnd('\\'));
                else _keyNames.Add(p);
            }
        }

        private bool IsExcludedKey(string path, string fullPath)
        {
            if (_keyNames.Contains(path.Substring(path.LastIndexOf('\\') + 1))) return true;
            foreach (var p in _keyPaths)
                if (fullPath.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static RegistryKey? RootOf(string hive) => hive switch
        {
            "HKEY_CLASSES_ROOT"   => Registry.ClassesRoot,
            "HKEY_CURRENT_USER"   => Registry.CurrentUser,
            "HKEY_LOCAL_MACHINE"  => Registry.LocalMachine,
            "HKEY_USERS"          => Registry.Users,
            "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
            _ => null
        };

        /// <summary>
        /// Walks each hive depth-first. A key that can't be opened or read is skipped silently; on
        /// cancellation it returns whatever was gathered so far.
        /// </summary>
        public Dictionary<string, string> TakeSnapshot(
            List<string> hives, IProgress<string>? progress, CancellationToken ct)
        {
            var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int keyCount = 0;

            foreach (var hive in hives)
            {
                var root = RootOf(hive);
                if (root == null) continue;

                // Paths below the hive; the hive itself ("") is never excluded, as FileScanService
                // always scans its root.
                var stack = new Stack<string>();
                stack.Push(string.Empty);
                while (stack.Count > 0)
                {
                    if (ct.IsCancellationRequested) return snapshot;
                    var path = stack.Pop();
                    var full = path.Length == 0 ? hive : hive + "\\" + path;
                    // Pruning here skips the whole subtree, since its children are never pushed.
                    if (path.Length > 0 && IsExcludedKey(path, full)) continue;

                    try
                    {
                        var key = path.Length == 0 ? root : root.OpenSubKey(path);
                        if (key == null) continue;
                        try
                        {
                            snapshot["KEY:" + full] = "Key";
                            if (++keyCount % 100 == 0) progress?.Report(full);
                            foreach (var sub in key.GetSubKeyNames())
                                stack.Push(path.Length == 0 ? sub : path + "\\" + sub);
                            foreach (var name in key.GetValueNames())
                                snapshot["VAL:" + full + ValueSeparator + name] = FormatData(key.GetValue(name));
                        }
                        finally { if (key != root) key.Dispose(); }
                    }
                    catch { }
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Added and Deleted keys and values, and values whose data differs as Modified.
        /// </summary>
        public List<ScanItem> Compare(Dictionary<string, string> before, Dictionary<string, string> after)
        {
            var results = new List<ScanItem>();
            foreach (var kv in after)
                if (!before.ContainsKey(kv.Key))
                    results.Add(ToItem(kv.Key, ChangeType.Added, string.Empty, kv.Value));
            foreach (var kv in before)
                if (!after.ContainsKey(kv.Key))
                    results.Add(ToItem(kv.Key, ChangeType.Deleted, kv.Value, string.Empty));
            // Key entries always hold "Key", so only values can differ here.
            foreach (var kv in after)
                if (before.TryGetValue(kv.Key, out var old) && old != kv.Value)
                    results.Add(ToItem(kv.Key, ChangeType.Modified, old, kv.Value));
            return results;
        }

        /// <summary>Splits a snapshot key back into hive, key path and value name.</summary>
        private static ScanItem ToItem(string entry, ChangeType change, string oldValue, string newValue)
        {
            var path = entry.Substring(4);
            var valueName = string.Empty;
            if (entry.StartsWith("VAL:"))
            {
                int sep = path.IndexOf(ValueSeparator, StringComparison.Ordinal);
                valueName = path.Substring(sep + ValueSeparator.Length);
                path = path.Substring(0, sep);
            }
            int slash = path.IndexOf('\\');
            return new ScanItem
            {
                ItemType   = ItemType.Registry,
                ChangeType = change,
                Hive       = slash < 0 ? path : path.Substring(0, slash),
                ItemPath   = slash < 0 ? string.Empty : path.Substring(slash + 1),
                ValueName  = valueName,
                OldValue   = oldValue,
                NewValue   = newValue
            };
        }

        /// <summary>
        /// Binary data as hex and multi-strings joined, so that a change inside either shows.
        /// </summary>
        private static string FormatData(object? data) => data switch
        {
            byte[] bytes     => BitConverter.ToString(bytes),
            string[] strings => string.Join(", ", strings),
            null             => string.Empty,
            _                => data.ToString() ?? string.Empty
        };
    }
}
