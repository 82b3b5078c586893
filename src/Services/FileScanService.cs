/*
 * Records a snapshot of every non-excluded file and folder under a root, mapping each path to its
 * size and last-write time (UTC), and diffs two such snapshots into added, deleted and modified
 * items. ApplyExclusions fills the pattern buckets that TakeSnapshot consults, so it has to run
 * first for exclusions to take effect. TakeSnapshot walks directories depth-first, pruning
 * excluded ones, then reads each directory's files in parallel. Folder entries share the
 * dictionary with files under a "DIR:" key prefix, which Compare uses to tell them apart and
 * strips when reporting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FolderRegistryScanner.Models;

namespace FolderRegistryScanner.Services
{
    public class FileScanService
    {
        // Pre-split into separate pattern-type buckets for zero-overhead lookups
        private HashSet<string> _dirNames  = new(StringComparer.OrdinalIgnoreCase);
        private List<string>    _dirPaths  = new();
        private HashSet<string> _fileNames = new(StringComparer.OrdinalIgnoreCase);
        private List<string>    _filePaths = new();
        private List<string>    _fileExts  = new();

        public void ApplyExclusions(ExclusionSettings settings)
        {
            // Fresh collections replace the old ones rather than adding to them, so each call
            // discards the patterns from any earlier call.
            _dirNames  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _dirPaths  = new List<string>();
            _fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _filePaths = new List<string>();
            _fileExts  = new List<string>();

            foreach (var raw in settings?.FolderExclusions ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var p = raw.Trim();
                // A folder pattern with a backslash becomes a substring match on the full path,
                // with its trailing backslash removed, so "obj\" matches anything under
                // "C:\src\obj". A pattern without one must equal a folder's name exactly.
                if (p.Contains('\\')) _dirPaths.Add(p.TrimEnd('\\'));
                else _dirNames.Add(p);
            }
            foreach (var raw in settings?.FileExclusions ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var p = raw.Trim();
                // The order of tests matters: a pattern starting with "." is always an extension,
                // even if it also contains a backslash; ".log" matches any path ending in ".log".
                if (p.StartsWith('.'))                    _fileExts.Add(p);
                else if (p.Contains('\\'))                _filePaths.Add(p);
                else _fileNames.Add(p);
            }
        }

        // Fast O(1) name check + O(n) substring list only for path-pattern exclusions
        private bool IsExcludedDir(string fullPath)
        {
            // For a drive root such as "C:\", GetFileName returns an empty string, so only path
            // patterns can exclude it.
            var name = Path.GetFileName(fullPath);
            if (!string.IsNullOrEmpty(name) && _dirNames.Contains(name)) return true;
            foreach (var p in _dirPaths)
                if (fullPath.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private bool IsExcludedFile(string fullPath)
        {
            var name = Path.GetFileName(fullPath);
            if (!string.IsNullOrEmpty(name) && _fileNames.Contains(name)) return true;
            foreach (var p in _filePaths)
                if (fullPath.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (var ext in _fileExts)
                if (fullPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public Dictionary<string, (long size, DateTime modified)> TakeSnapshot(
            string rootPath, IProgress<string>? progress, CancellationToken ct)
        {
            var snapshot = new ConcurrentDictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);

            // A blank or nonexistent root yields an empty snapshot rather than an exception.
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
                return new Dictionary<string, (long, DateTime)>(snapshot, StringComparer.OrdinalIgnoreCase);

            // DFS to collect all directories (with exclusion pruning)
            var allDirs = new List<string>();
            var stack   = new Stack<string>();
            // The root is added without an exclusion check, so it is always scanned.
            allDirs.Add(rootPath);

            // Enumeration errors, such as access denied, are swallowed so that one unreadable
            // folder is skipped instead of ending the scan.
            try { foreach (var sub in Directory.EnumerateDirectories(rootPath)) stack.Push(sub); } catch { }

            while (stack.Count > 0)
            {
                // Cancelling ends the walk early, and the same token is passed to the parallel
                // scan below.
                if (ct.IsCancellationRequested) break;
                var dir = stack.Pop();
                // An excluded folder is dropped before its children are pushed, which prunes its
                // whole subtree.
                if (IsExcludedDir(dir)) continue;
                allDirs.Add(dir);
                try { foreach (var sub in Directory.EnumerateDirectories(dir)) stack.Push(sub); } catch { }
            }

            // Scan all directories in parallel
            int progressCount = 0;
            // Each directory is handled on its own, and all writes go to the concurrent
            // dictionary, so the workers need no lock.
            Parallel.ForEach(allDirs,
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct },
                dir =>
                {
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        var di = new DirectoryInfo(dir);
                        // The "DIR:" prefix and zero size keep folder keys from colliding with
                        // file paths.
                        snapshot["DIR:" + dir] = (0, di.LastWriteTimeUtc);
                        // The interlocked counter keeps the count exact across threads; a report
                        // fires on the 100th, 200th and later directories processed, in whatever
                        // order they finish.
                        if (Interlocked.Increment(ref progressCount) % 100 == 0)
                            progress?.Report(dir);

                        foreach (var filePath in Directory.EnumerateFiles(dir))
                        {
                            if (ct.IsCancellationRequested) return;
                            if (IsExcludedFile(filePath)) continue;
                            // A file that disappears or can't be read between enumeration and
                            // FileInfo is left out silently.
                            try { var fi = new FileInfo(filePath); snapshot[filePath] = (fi.Length, fi.LastWriteTimeUtc); }
                            catch { }
                        }
                    }
                    catch { }
                });

            // The result is copied into a plain dictionary with the same case-insensitive
            // comparer, so lookups in Compare ignore case.
            return new Dictionary<string, (long, DateTime)>(snapshot, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs three passes. Keys found only in after are Added, keys found only in before are
        /// Deleted, and file keys present in both whose size or timestamp differ are Modified.
        /// Result order is not fixed because the passes run in parallel into a bag.
        /// </summary>
        public List<ScanItem> Compare(
            Dictionary<string, (long size, DateTime modified)> before,
            Dictionary<string, (long size, DateTime modified)> after)
        {
            var results = new ConcurrentBag<ScanItem>();

            Parallel.ForEach(after, kv =>
            {
                if (!before.ContainsKey(kv.Key))
                {
                    // Substring(4) removes the four-character "DIR:" prefix.
                    bool isDir = kv.Key.StartsWith("DIR:");
                    results.Add(new ScanItem
                    {
                        ItemType   = isDir ? ItemType.Folder : ItemType.File,
                        ChangeType = ChangeType.Added,
                        ItemPath   = isDir ? kv.Key.Substring(4) : kv.Key,
                        OldValue   = string.Empty,
                        NewValue   = isDir ? "Directory" : FormatSize(kv.Value.size)
                    });
                }
            });

            Parallel.ForEach(before, kv =>
            {
                if (!after.ContainsKey(kv.Key))
                {
                    bool isDir = kv.Key.StartsWith("DIR:");
                    results.Add(new ScanItem
                    {
                        ItemType   = isDir ? ItemType.Folder : ItemType.File,
                        ChangeType = ChangeType.Deleted,
                        ItemPath   = isDir ? kv.Key.Substring(4) : kv.Key,
                        OldValue   = isDir ? "Directory" : FormatSize(kv.Value.size),
                        NewValue   = string.Empty
                    });
                }
            });

            Parallel.ForEach(after, kv =>
            {
                // Folders present in both snapshots are never reported as modified, even though
                // their timestamps are recorded.
                if (before.TryGetValue(kv.Key, out var prev) && !kv.Key.StartsWith("DIR:"))
                {
                    // A changed timestamp alone is enough, so a Modified item can show the same
                    // old and new size text.
                    if (kv.Value.size != prev.size || kv.Value.modified != prev.modified)
                        results.Add(new ScanItem
                        {
                            ItemType   = ItemType.File,
                            ChangeType = ChangeType.Modified,
                            ItemPath   = kv.Key,
                            OldValue   = FormatSize(prev.size),
                            NewValue   = FormatSize(kv.Value.size)
                        });
                }
            });

            return results.ToList();
        }

        /// <summary>
        /// Uses 1024-based units: 1536 gives "1.5 KB", and 5368709120 gives "5.0 GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F1} GB";
        }
    }
}
