/*
 * Finds folders on fixed and removable drives that hold both config.xml and thumbnail.jpg, and
 * keeps the list in memory for 30 minutes and in a JSON file under local application data for 12
 * hours. FindScanRootsAsync runs the lookup on a thread-pool task. It returns the unexpired memory
 * list, else a fresh enough file list, else walks every eligible drive depth-first and stores the
 * result in both caches. The other public methods read, trim or clear that same list without
 * scanning, trying memory first and then the file. The shared static fields are touched only under
 * CacheSync, but the drive walk runs outside the lock, so two concurrent calls can each scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace evvoVel.Services
{
    public static class FullDiskVirtualSetLocator
    {
        /// <summary>
        /// Guards _cachedRoots and _cacheExpiresAtUtc so readers never see one updated without the
        /// other.
        /// </summary>
        private static readonly object CacheSync = new();
        private static readonly TimeSpan MemoryCacheLifetime = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan PersistentCacheLifetime = TimeSpan.FromHours(12);
        private static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evvoVel",
            "full-disk-scene-index.json");

        /// <summary>
        /// Matched case-insensitively against the last path segment at any depth, so a folder named
        /// "windows" deep inside a data tree is skipped too.
        /// </summary>
        private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "$Recycle.Bin",
            "System Volume Information",
            "Windows",
            "Recovery"
        };

        /// <summary>
        /// Null means no list is loaded, and the getters then fall back to the file; a non-null
        /// list is used by the getters even after it expires.
        /// </summary>
        private static IReadOnlyList<string> _cachedRoots;
        /// <summary>
        /// MinValue makes the expiry test in FindScanRoots fail until a list is stored.
        /// </summary>
        private static DateTime _cacheExpiresAtUtc = DateTime.MinValue;

        public static Task<IReadOnlyList<string>> FindScanRootsAsync(
            IProgress<FullDiskScanProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // The token only stops a task that has not started; once running, the walk polls it
            // and throws OperationCanceledException.
            return Task.Run(() => FindScanRoots(progress, cancellationToken), cancellationToken);
        }

        public static IReadOnlyList<string> GetCachedSceneParentDirectories()
        {
            lock (CacheSync)
            {
                // A list read from the file here is returned but not kept in _cachedRoots, so each
                // call with an empty memory cache reads the file again.
                var roots = _cachedRoots ?? TryReadPersistentCache();

                if (roots == null)
                {
                    return Array.Empty<string>();
                }

                // Yields distinct, existing parent folders, so D:\Scenes\A and D:\Scenes\B give
                // one entry, D:\Scenes; a drive root has no parent and is dropped.
                return roots
                    .Select(path => Directory.GetParent(path)?.FullName)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => path!)
                    .Where(Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        public static IReadOnlyList<string> GetCachedSceneFolders()
        {
            lock (CacheSync)
            {
                var roots = _cachedRoots ?? TryReadPersistentCache();
                // Returns a copy, so callers cannot change the cached array.
                return roots?.ToArray() ?? Array.Empty<string>();
            }
        }

        public static void InvalidateCache()
        {
            lock (CacheSync)
            {
                _cachedRoots = null;
                _cacheExpiresAtUtc = DateTime.MinValue;

                try
                {
                    // A missing file does not throw; any other failure is ignored and the file
                    // stays on disk.
                    File.Delete(CacheFilePath);
                }
                catch
                {
                }
            }
        }

        public static IReadOnlyList<string> RemoveCachedSceneFoldersUnder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return Array.Empty<string>();
            }

            lock (CacheSync)
            {
                var roots = _cachedRoots ?? TryReadPersistentCache();
                if (roots == null)
                {
                    return Array.Empty<string>();
                }

                // Trailing separators are removed so "D:\Scenes\" and "D:\Scenes" compare equal.
                var normalized = Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                // Matches the folder itself or anything below it; appending the separator keeps
                // "D:\ScenesOld" from matching "D:\Scenes".
                var removed = roots
                    .Where(root =>
                           string.Equals(
                               root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                               normalized,
                               StringComparison.OrdinalIgnoreCase)
                           || root.StartsWith(
                               normalized + Path.DirectorySeparatorChar,
                               StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // Nothing matched, so neither cache is rewritten.
                if (removed.Length == 0)
                {
                    return Array.Empty<string>();
                }

                _cachedRoots = roots
                    .Except(removed, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Trimming restarts the 30-minute memory timer, and the rewritten file gets a new
                // CreatedAtUtc, restarting its 12-hour age as well.
                _cacheExpiresAtUtc = DateTime.UtcNow + MemoryCacheLifetime;
                TryWritePersistentCache(_cachedRoots);

                return removed;
            }
        }

        private static IReadOnlyList<string> FindScanRoots(
            IProgress<FullDiskScanProgress> progress,
            CancellationToken cancellationToken)
        {
            lock (CacheSync)
            {
                // A live memory list is checked again so folders deleted since the scan drop out;
                // the report shows zero scanned and UsedCache true.
                if (_cachedRoots != null && DateTime.UtcNow < _cacheExpiresAtUtc)
                {
                    var validCachedRoots = FilterValidSceneFolders(_cachedRoots);
                    _cachedRoots = validCachedRoots;
                    progress?.Report(new FullDiskScanProgress(0, string.Empty, validCachedRoots.Count, true));
                    return validCachedRoots;
                }
            }

            // Read outside the lock; entries coming from the file were already filtered by
            // FilterValidSceneFolders.
            var persistentCachedRoots = TryReadPersistentCache();
            if (persistentCachedRoots != null)
            {
                lock (CacheSync)
                {
                    _cachedRoots = persistentCachedRoots;
                    _cacheExpiresAtUtc = DateTime.UtcNow + MemoryCacheLifetime;
                }

                progress?.Report(new FullDiskScanProgress(0, string.Empty, persistentCachedRoots.Count, true));
                return persistentCachedRoots;
            }

            // Case-insensitive set, so one folder reached twice under different casing is kept
            // once.
            var scanRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scannedDirectoryCount = 0;

            foreach (var drive in DriveInfo.GetDrives().Where(IsScannableDrive))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The counter is passed by ref so progress counts keep rising across all drives
                // instead of restarting per drive.
                DiscoverDrive(
                    drive.RootDirectory.FullName,
                    scanRoots,
                    ref scannedDirectoryCount,
                    progress,
                    cancellationToken);
            }

            // Sorted so callers get a stable order regardless of drive walk order.
            var result = scanRoots.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();

            lock (CacheSync)
            {
                _cachedRoots = result;
                _cacheExpiresAtUtc = DateTime.UtcNow + MemoryCacheLifetime;
            }

            // Written after the memory update; a write failure is ignored and only the memory list
            // remains.
            TryWritePersistentCache(result);

            progress?.Report(new FullDiskScanProgress(scannedDirectoryCount, string.Empty, result.Length, false));
            return result;
        }

        private static IReadOnlyList<string> TryReadPersistentCache()
        {
            try
            {
                if (!File.Exists(CacheFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(CacheFilePath);
                var cache = JsonSerializer.Deserialize<FullDiskScanCache>(json);
                // Age is measured from CreatedAtUtc; an old, unreadable or malformed file yields
                // null, and FindScanRoots then does a full scan.
                if (cache == null || DateTime.UtcNow - cache.CreatedAtUtc > PersistentCacheLifetime)
                {
                    return null;
                }

                return FilterValidSceneFolders(cache.SceneFolders);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps a path only while the folder and both marker files still exist, then removes
        /// duplicates and sorts.
        /// </summary>
        private static IReadOnlyList<string> FilterValidSceneFolders(IEnumerable<string> paths)
        {
            return paths
                .Where(path =>
                       Directory.Exists(path)
                       && File.Exists(Path.Combine(path, "config.xml"))
                       && File.Exists(Path.Combine(path, "thumbnail.jpg")))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static void TryWritePersistentCache(IReadOnlyCollection<string> roots)
        {
            try
            {
                var directory = Path.GetDirectoryName(CacheFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Stamps the current time, which TryReadPersistentCache later compares with
                // PersistentCacheLifetime.
                var cache = new FullDiskScanCache(DateTime.UtcNow, roots.ToArray());
                File.WriteAllText(CacheFilePath, JsonSerializer.Serialize(cache));
            }
            catch
            {
            }
        }

        private static bool IsScannableDrive(DriveInfo drive)
        {
            try
            {
                // Only ready fixed or removable drives qualify, excluding the drive named R:;
                // errors from reading drive properties count as not scannable.
                return drive.IsReady
                       && drive.DriveType is DriveType.Fixed or DriveType.Removable
                       && !string.Equals(drive.Name.TrimEnd('\\'), "R:", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void DiscoverDrive(
            string driveRoot,
            ISet<string> scanRoots,
            ref int scannedDirectoryCount,
            IProgress<FullDiskScanProgress> progress,
            CancellationToken cancellationToken)
        {
            // An explicit stack walks deep trees without recursion; subfolders pushed last are
            // visited first.
            var pending = new Stack<string>();
            pending.Push(driveRoot);

            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var current = pending.Pop();
                if (ShouldSkipDirectory(current))
                {
                    continue;
                }

                try
                {
                    scannedDirectoryCount++;

                    // Reports on the first directory and then every 200th, for example 1, 200,
                    // 400, to limit progress traffic.
                    if (scannedDirectoryCount == 1 || scannedDirectoryCount % 200 == 0)
                    {
                        progress?.Report(new FullDiskScanProgress(scannedDirectoryCount, current, scanRoots.Count, false));
                    }

                    // Once a folder qualifies, its subfolders are not searched, so nested scene
                    // folders under it are never listed.
                    if (File.Exists(Path.Combine(current, "config.xml"))
                        && File.Exists(Path.Combine(current, "thumbnail.jpg")))
                    {
                        scanRoots.Add(current);
                        continue;
                    }

                    // Inaccessible entries and reparse points are skipped during enumeration, so
                    // junctions and links are not followed into loops.
                    var enumerationOptions = new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                        ReturnSpecialDirectories = false
                    };

                    foreach (var directory in Directory.EnumerateDirectories(current, "*", enumerationOptions))
                    {
                        pending.Push(directory);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static bool ShouldSkipDirectory(string path)
        {
            try
            {
                // For a drive root such as C:\ this gives an empty name, which matches no excluded
                // entry, so roots are always walked.
                var directoryName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
                if (ExcludedDirectoryNames.Contains(directoryName))
                {
                    return true;
                }

                // Catches a reparse point passed in as the start path; any error reading the name
                // or attributes skips the folder.
                var attributes = File.GetAttributes(path);
                return attributes.HasFlag(FileAttributes.ReparsePoint);
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Sent to IProgress callers; UsedCache true means the list came from a cache and
    /// ScannedDirectoryCount is zero.
    /// </summary>
    public sealed record FullDiskScanProgress(
        int ScannedDirectoryCount,
        string CurrentPath,
        int FoundSceneCount,
        bool UsedCache);

    /// <summary>
    /// Shape of the JSON file; SceneFolders holds the list as it was when CreatedAtUtc was stamped.
    /// </summary>
    internal sealed record FullDiskScanCache(DateTime CreatedAtUtc, string[] SceneFolders);
}
