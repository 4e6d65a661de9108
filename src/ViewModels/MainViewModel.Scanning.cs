/*
 * Scans the configured scene folders, and optionally folders found across whole disks, into
 * VirtualSet objects, then merges them with the scenes already held in _allVirtualSets. Folder
 * fingerprints decide which existing objects are kept and whether the UI needs a refresh. A second
 * scan path indexes material assets on a background task. Each scan has a busy flag and a queued
 * flag, so a call that arrives mid-scan only sets the queued flag, and the finally block starts
 * one follow-up run. Progress values and texts are written to bound properties as the scan goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Threading;
using evvoVel.Services;
using evvoVel.Core;
using evvoVel.Models;

namespace evvoVel.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Runs one scene scan and publishes the merged result. If a scan is already running, it
        /// only records that another run is wanted. Errors are logged rather than thrown, and the
        /// finally block always clears the busy state and starts any queued run.
        /// </summary>
        public async Task ScanVirtualSetsAsync(string reason = "启动扫描", bool fast = false)
        {
            if (IsScanning)
            {
                _scanQueued = true;
                // OR-ing means the single follow-up run is fast if any of the calls that queued
                // during this scan asked for a fast scan.
                _queuedScanShouldBeFast |= fast;
                AppendLog("INFO", $"扫描进行中，已排队：{reason}");
                return;
            }

            // The progress overlay is shown only for reasons containing "Manual" or "手动"; other
            // scans still update the progress values.
            _showSceneScanProgress = ShouldShowSceneScanProgress(reason);
            IsScanning = true;
            OnPropertyChanged(nameof(IsSceneScanProgressVisible));
            SceneScanProgress = 0;
            SceneScanProgressText = "正在准备扫描...";
            var scanStartedAt = DateTime.Now;

            AppendLog("INFO", $"开始扫描（{reason}）：{ScanLibraryPath}");

            try
            {
                ImportBundledTemplateKeyIfPresent();
                SynchronizeSidebarCategoriesFromLibrary();
                var scannedSets = new List<VirtualSet>();

                // This is the full set of roots: library paths plus the my-scenes path, with
                // blanks removed and case-insensitive duplicates dropped.
                var scanPaths = LibraryPaths
                    .Append(MyScenesScanPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The reason can narrow the scan. A library-change reason scans only LibraryPaths,
                // and a my-scenes reason scans only the my-scenes path, or nothing if that path is
                // blank.
                var configuredScanPaths = reason switch
                {
                    "3D场景库变化" => LibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    "我的场景变化" when !string.IsNullOrWhiteSpace(MyScenesScanPath) => [MyScenesScanPath],
                    "我的场景变化" => [],
                    _ => scanPaths
                };
                // For a narrowed scan, known non-cloud scenes outside the scanned roots are
                // carried over. Otherwise they would count as removed. Example: with roots A, B
                // and M and a my-scenes reason, configured is [M] (1 < 3), so scenes under A and B
                // are kept.
                if (configuredScanPaths.Count < scanPaths.Count)
                    scannedSets.AddRange(_allVirtualSets.Where(scene => !scene.IsCloudScene && !configuredScanPaths.Any(path => IsPathWithinRoot(scene.FolderPath, path))));
                // A disk-wide search runs only when it is enabled and the reason is a trigger.
                // Otherwise, if it is enabled, the cached folder list from the last search is
                // reused.
                var performFullDiskScan = EnableFullDiskVirtualSetScan && IsFullDiskScanTrigger(reason);
                IReadOnlyList<string> fullDiskScanRoots = Array.Empty<string>();
                if (performFullDiskScan)
                {
                    var fullDiskScanProgress = new Progress<FullDiskScanProgress>(progress =>
                    {
                        SceneScanProgressText = progress.UsedCache
                            ? $"正在使用快速扫描结果，发现 {progress.FoundSceneCount} 个本地场景"
                            : $"正在查找本地场景：已检查 {progress.ScannedDirectoryCount:N0} 个文件夹，发现 {progress.FoundSceneCount} 个";
                        // The directory count is mapped onto a logarithmic 1–12 range. 1 folder
                        // gives 1, 1,000 folders give 1+3×3=10, and 10,000 would give 13 but is
                        // capped at 12.
                        SceneScanProgress = Math.Min(12, 1 + Math.Log10(Math.Max(1, progress.ScannedDirectoryCount)) * 3);
                    });
                    SceneScanProgressText = "正在快速查找各磁盘中的虚拟场景...";
                    SceneScanProgress = 1;
                    fullDiskScanRoots = await FullDiskVirtualSetLocator.FindScanRootsAsync(fullDiskScanProgress, _applicationLifetimeCts.Token);
                }
                else if (EnableFullDiskVirtualSetScan)
                {
                    fullDiskScanRoots = FullDiskVirtualSetLocator.GetCachedSceneFolders();
                }
                // Disk-found roots that contain, or sit inside, a configured path are dropped, so
                // the same scenes are not scanned twice.
                fullDiskScanRoots = fullDiskScanRoots.Where(root => !configuredScanPaths.Any(configuredPath => IsPathWithinRoot(root, configuredPath)
                    || IsPathWithinRoot(configuredPath, root)))
                    .ToArray();
                // Progress units are the configured paths, plus the disk roots only when they will
                // actually be scanned. Max(1) avoids dividing by zero when there are none.
                // Example: 2 paths and 3 roots give 5 units of 20% each.
                var totalScanUnits = Math.Max(1, configuredScanPaths.Count + (performFullDiskScan ? fullDiskScanRoots.Count : 0));
                var completedScanUnits = 0;

                foreach (var path in configuredScanPaths)
                {
                    SceneScanProgressText = $"正在扫描 {completedScanUnits + 1}/{totalScanUnits}：{Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))}";
                    // A missing path is logged and still counted as a finished unit, so progress
                    // can reach 100%.
                    if (!Directory.Exists(path))
                    {
                        AppendLog("ERROR", $"扫描路径不存在：{path}");
                        completedScanUnits++;
                        SceneScanProgress = completedScanUnits * 100.0 / totalScanUnits;
                        SceneScanProgressText = $"已扫描 {completedScanUnits}/{totalScanUnits}，发现 {scannedSets.Count} 个场景";
                        continue;
                    }

                    try
                    {
                        IReadOnlyList<VirtualSet> found = fast
                            ? await _scanner.ScanFastAsync(path)
                            : await _scanner.ScanAsync(path);
                        // The number of .rsvs packages on disk is compared with the readable
                        // encrypted sets the scanner returned, and any shortfall is logged as a
                        // warning.
                        var encryptedPackageCount = CountEncryptedPackages(path);
                        var encryptedReadableCount = found.Count(set => set.IsEncryptedPackage && set.IsEncryptedPackageReadable);
                        if (encryptedPackageCount > encryptedReadableCount)
                        {
                            AppendLog("WARN", $"检测到 {encryptedPackageCount} 个 .rsvs 加密包，当前可读取 {encryptedReadableCount} 个；不可读取的包可能密钥不匹配或文件损坏。");
                        }
                        scannedSets.AddRange(found);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        AppendLog("ERROR", $"扫描权限不足：{path} ({ex.Message})");
                    }
                    finally
                    {
                        completedScanUnits++;
                        SceneScanProgress = completedScanUnits * 100.0 / totalScanUnits;
                        SceneScanProgressText = $"已扫描 {completedScanUnits}/{totalScanUnits}，发现 {scannedSets.Count} 个场景";
                    }
                }

                // Disk-found roots are scanned only when the scanner is a
                // VirtualSetScannerService, using its plain-folder fast scan. A null result (not a
                // scene) is skipped.
                if (performFullDiskScan && _scanner is VirtualSetScannerService plainFolderScanner)
                {
                    foreach (var root in fullDiskScanRoots)
                    {
                        SceneScanProgressText = $"正在扫描 {completedScanUnits + 1}/{totalScanUnits}：{Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar))}";
                        var scene = await plainFolderScanner.ScanPlainSceneFolderFastAsync(root, _applicationLifetimeCts.Token);
                        if (scene is not null) scannedSets.Add(scene);
                        completedScanUnits++;
                        SceneScanProgress = completedScanUnits * 100.0 / totalScanUnits;
                        SceneScanProgressText = $"已扫描 {completedScanUnits}/{totalScanUnits}，发现 {scannedSets.Count} 个场景";
                    }
                }
                else if (EnableFullDiskVirtualSetScan)
                {
                    // Without a fresh disk search, previously known scenes under cached roots are
                    // kept only if their folder still has both config.xml and thumbnail.jpg.
                    var fullDiskPathSet = fullDiskScanRoots.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    scannedSets.AddRange(_allVirtualSets.Where(scene =>
                        fullDiskPathSet.Contains(scene.FolderPath)
                        && Directory.Exists(scene.FolderPath)
                        && File.Exists(Path.Combine(scene.FolderPath, "config.xml"))
                        && File.Exists(Path.Combine(scene.FolderPath, "thumbnail.jpg"))));
                }

                // Deduplication is by folder path and the first entry wins. Carried-over scenes
                // were added first, then configured-path results, then disk-found results.
                var uniqueScannedSets = scannedSets.GroupBy(set => set.FolderPath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();

                AppendCachedCloudScenes(uniqueScannedSets);

                // Same-named scenes in different folders are all kept. The warning lists at most 8
                // of the repeated names.
                var duplicateNameGroups = uniqueScannedSets
                    .Where(set => !string.IsNullOrWhiteSpace(set.Name))
                    .GroupBy(set => set.Name!, StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (duplicateNameGroups.Length > 0)
                {
                    AppendLog("WARN", $"检测到 {duplicateNameGroups.Length} 组同名场景，已按完整路径分别保留：{string.Join("、", duplicateNameGroups.Take(8))}");
                }

                SynchronizeSidebarCategoriesFromLibrary();

                foreach (var set in uniqueScannedSets)
                {
                    // Favorites, hot flags, tags and recent records are looked up by scene name,
                    // so scenes sharing a name share these values.
                    set.IsFavorite = _favoriteNames.Contains(set.Name);
                    set.IsHot = _hotSceneNames.Contains(set.Name);
                    if (_sceneTags.TryGetValue(set.Name, out var tags))
                    {
                        set.SetTags(tags);
                    }

                    ApplySceneConfig(set);
                    // LibraryCategory, if set, replaces the category after the scene config is
                    // applied, and EnsureSceneCategory then runs on the result.
                    if (!string.IsNullOrWhiteSpace(set.LibraryCategory))
                        set.Category = set.LibraryCategory!;
                    EnsureSceneCategory(set);

                    // Plain local scenes under the my-scenes path or a disk-found root are forced
                    // into "我的场景". This overrides the category set above.
                    if (!set.IsEncryptedPackage && !set.IsCloudScene &&
                        (IsMyScenesPath(set.FolderPath) ||
                         fullDiskScanRoots.Any(root => IsPathWithinRoot(set.FolderPath, root))))
                    {
                        set.Category = "我的场景";
                        set.LibraryCategory = "我的场景";
                    }

                    var recent = _recentRecords.FirstOrDefault(record => string.Equals(record.Name, set.Name, StringComparison.OrdinalIgnoreCase));
                    if (recent is not null)
                    {
                        set.LastUsedAt = recent.UsedAt;
                        set.IsImported = true;
                    }
                }

                // This maps the previous scenes by folder path, keeping the first when paths
                // repeat.
                var previousSetMap = _allVirtualSets
                    .GroupBy(set => set.FolderPath, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                // ToDictionary throws on a repeated folder path, so this relies on the grouping
                // above leaving each path once.
                var nextFingerprintMap = uniqueScannedSets.ToDictionary(
                    set => set.FolderPath,
                    BuildVirtualSetFingerprint,
                    StringComparer.OrdinalIgnoreCase);
                var previousPaths = previousSetMap.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var nextPaths = nextFingerprintMap.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var addedCount = nextPaths.Count(path => !previousPaths.Contains(path));
                var removedCount = previousPaths.Count(path => !nextPaths.Contains(path));
                // A changed scene is one whose path existed before but whose stored fingerprint is
                // missing or differs in ordinal comparison.
                var changedCount = nextFingerprintMap.Count(pair =>
                    previousPaths.Contains(pair.Key)
                    && (!_virtualSetFingerprints.TryGetValue(pair.Key, out var oldFingerprint)
                        || !string.Equals(oldFingerprint, pair.Value, StringComparison.Ordinal)));
                // The count check also flags a change when the previous list held repeated paths.
                // Example: 5 entries over 4 distinct paths gives 5 != 4.
                var sceneAssetsChanged = addedCount > 0 || removedCount > 0 || changedCount > 0 || _allVirtualSets.Count != previousSetMap.Count;
                var mergedSets = new List<VirtualSet>();
                foreach (var set in uniqueScannedSets)
                {
                    // Fast scans may leave Resolution blank or "-", so the previous value for the
                    // same folder is reused.
                    if (fast && previousSetMap.TryGetValue(set.FolderPath, out var cachedSet))
                    {
                        if (string.IsNullOrWhiteSpace(set.Resolution) || set.Resolution == "-")
                            set.Resolution = cachedSet.Resolution;
                    }
                    // When the fingerprint is unchanged, the existing object is kept. Only its
                    // asset flags and a missing preview image are refreshed from the new scan.
                    if (previousSetMap.TryGetValue(set.FolderPath, out var oldSet)
                        && _virtualSetFingerprints.TryGetValue(set.FolderPath, out var oldFingerprint)
                        && string.Equals(oldFingerprint, nextFingerprintMap[set.FolderPath], StringComparison.Ordinal))
                    {
                        var previewBytes = oldSet.PreviewImageBytes;
                        // The new preview bytes are copied only when the old object has none, and
                        // RefreshPreviewImage rebuilds the image from them.
                        if (previewBytes is null || previewBytes.Length == 0)
                        {
                            previewBytes = set.PreviewImageBytes;
                            if (previewBytes is not null && previewBytes.Length > 0)
                            {
                                oldSet.PreviewImageBytes = set.PreviewImageBytes;
                                oldSet.RefreshPreviewImage();
                            }
                        }
                        oldSet.HasAnimationFiles = set.HasAnimationFiles;
                        oldSet.HasBackgroundFiles = set.HasBackgroundFiles;
                        oldSet.IsPublisherInstalledPackage = set.IsPublisherInstalledPackage;
                        oldSet.IsVerifiedCloudPackage = set.IsVerifiedCloudPackage;
                        mergedSets.Add(oldSet);
                    }
                    else
                    {
                        mergedSets.Add(set);
                    }
                }

                // The list is replaced only on a change. When nothing changed, the kept objects
                // are the ones already in the list, so the flag updates above still take effect.
                if (sceneAssetsChanged)
                {
                    _allVirtualSets.Clear();
                    _allVirtualSets.AddRange(mergedSets);
                    InvalidateSceneFilterCache();
                }
                // Fingerprints are always replaced, so the next scan compares against this result.
                _virtualSetFingerprints.Clear();
                foreach (var fingerprint in nextFingerprintMap)
                    _virtualSetFingerprints[fingerprint.Key] = fingerprint.Value;

                if (sceneAssetsChanged)
                {
                    ScheduleSceneCacheSave();
                    SyncAvailableTagsFromScenes();
                    RefreshTagFilterOptions();
                    // The filter runs before the selection fallback, so the first item chosen is
                    // from the filtered VirtualSets.
                    ApplyCurrentFilter();
                    RefreshHomeCollections();
                    OnPropertyChanged(nameof(HasPendingCloudScenes));
                    CommandManager.InvalidateRequerySuggested();

                    if (SelectedVirtualSet is null)
                    {
                        SelectedVirtualSet = VirtualSets.FirstOrDefault();
                    }
                }

                AppendLog("INFO", $"扫描完成 {scanStartedAt:HH:mm:ss}，新增 {addedCount} / 删除 {removedCount} / 修改 {changedCount}，当前 {uniqueScannedSets.Count} 个场景。");
                // Encrypted drive preparation is started without awaiting it, so the scan
                // completes without waiting for it.
                _ = StartEncryptedDrivePreparation();
                SceneScanProgress = 100;
                SceneScanProgressText = $"扫描完成，共发现 {uniqueScannedSets.Count} 个场景";
            }
            catch (OperationCanceledException)
            {
                AppendLog("WARN", "扫描已取消。");
            }
            catch (Exception ex)
            {
                AppendLog("ERROR", $"扫描失败：{ex.Message}");
            }
            finally
            {
                // The busy state is cleared before the queued run starts, so the new call is not
                // queued again.
                IsScanning = false;
                _showSceneScanProgress = false;
                OnPropertyChanged(nameof(IsSceneScanProgressVisible));
                OnPropertyChanged(nameof(HasNoVirtualSets));
                OnPropertyChanged(nameof(ShouldShowBlockingScanOverlay));

                if (_scanQueued && !_applicationLifetimeCts.IsCancellationRequested)
                {
                    _scanQueued = false;
                    var fastQueued = _queuedScanShouldBeFast;
                    _queuedScanShouldBeFast = false;
                    // The follow-up is fired without awaiting and uses the queued fast flag; both
                    // queue flags are reset first.
                    _ = ScanVirtualSetsAsync("排队刷新", fastQueued);
                }
                else if (_applicationLifetimeCts.IsCancellationRequested)
                {
                    // At shutdown, any pending request is discarded instead of started.
                    _scanQueued = false;
                    _queuedScanShouldBeFast = false;
                }
            }
        }

        /// <summary>
        /// The check is a case-insensitive substring match, so any reason containing "Manual" or
        /// "手动" qualifies.
        /// </summary>
        private static bool ShouldShowSceneScanProgress(string reason)
        {
            return reason.Contains("Manual", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("手动", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parameters that are not a VirtualSet are ignored. The UI warmup starts before the import
        /// into the preview target is awaited.
        /// </summary>
        private async Task OnImportToPreviewAsync(object? parameter)
        {
            if (parameter is not VirtualSet set)
            {
                return;
            }

            StartCalneRelImportUiWarmup();
            await ImportVirtualSetAsync(set, "导入前", CalneRelImportTarget.Preview, true);
        }

        /// <summary>
        /// Maps section titles to the display language. Titles in either language map to the same
        /// label, and unknown titles pass through unchanged.
        /// </summary>
        public string SectionTitleDisplayText => IsEnglish
            ? SectionTitle switch
            {
                "素材库" => "Materials",
                "Materials" => "Materials",
                "授权管理" => "License management",
                "License management" => "License management",
                "场景库" => "Scene library",
                "Scene Library" => "Scene library",
                "Favorites" => "Favorites",
                "Recent" => "Recent",
                "Settings" => "Settings",
                "Home" => "Home",
                _ => SectionTitle
            }
            : SectionTitle switch
            {
                "Favorites" => ToolbarFilterFavoriteText,
                "Recent" => ToolbarFilterRecentText,
                "Settings" => "设置",
                "Home" => "首页",
                "Materials" => "素材库",
                "License management" => "授权管理",
                "Scene Library" => "场景库",
                _ => SectionTitle
            };

        /// <summary>
        /// Scans material assets off the UI thread and replaces the index only when the result
        /// differs. A call made while busy only sets the queued flag, and the follow-up runs with a
        /// fixed reason.
        /// </summary>
        public async Task ScanMaterialAssetsAsync(string reason = "打开素材库")
        {
            if (IsMaterialScanning)
            {
                _materialScanQueued = true;
                return;
            }

            IsMaterialScanning = true;
            _materialRefreshRequested = true;
            _materialCacheNeedsRefresh = true;
            var scanSucceeded = false;
            try
            {
                // Material roots that do not exist on disk are skipped before scanning.
                var materialLibraryRoots = GetMaterialLibraryPaths()
                    .Where(Directory.Exists)
                    .ToList();
                // The background scan receives a copy of the scene list, so it reads a fixed
                // snapshot while _allVirtualSets may change on this thread.
                var sceneSnapshot = _allVirtualSets.ToList();
                var scannedMaterials = await Task.Run(() => ScanMaterialAssets(materialLibraryRoots, sceneSnapshot));
                // The index is replaced only when the result differs. Bumping the revision and
                // clearing the last filter signature make the next ApplyMaterialFilter rebuild
                // rather than reuse its previous result.
                var materialsChanged = !AreMaterialAssetsEquivalent(_allMaterialAssets, scannedMaterials);
                if (materialsChanged)
                {
                    _allMaterialAssets.Clear();
                    _allMaterialAssets.AddRange(scannedMaterials);
                    _materialFilterDataRevision++;
                    SaveMaterialCache(scannedMaterials);
                    _lastAppliedMaterialFilterSignature = string.Empty;
                    RefreshMaterialCategories();
                    RefreshSidebarCollections();
                    ApplyMaterialFilter();
                }
                // These flags are set even when nothing changed, since a completed scan means the
                // cache is current.
                _materialAssetsLoaded = true;
                _materialCacheNeedsRefresh = false;
                _materialInitialRefreshScheduled = false;
                scanSucceeded = true;
                AppendLog("INFO", $"素材库扫描完成（{reason}）：共发现 {_allMaterialAssets.Count} 个素材，{(materialsChanged ? "已更新索引" : "索引无变化")}.");
            }
            catch (Exception ex)
            {
                AppendLog("ERROR", $"素材库扫描失败：{ex.Message}");
            }
            finally
            {
                IsMaterialScanning = false;
                _materialRefreshRequested = false;
                // After a failed scan, assets still held keep the loaded state. Only an empty
                // index resets it so a later request can retry.
                if (!scanSucceeded && _allMaterialAssets.Count == 0)
                {
                    _materialAssetsLoaded = false;
                }
                if (_materialScanQueued && !_applicationLifetimeCts.IsCancellationRequested)
                {
                    _materialScanQueued = false;
                    // The queued rescan is posted at background priority to the current thread's
                    // dispatcher.
                    Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() => _ = ScanMaterialAssetsAsync("排队刷新")),
                        DispatcherPriority.Background);
                }
                OnPropertyChanged(nameof(HasNoMaterialAssets));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Starts a material refresh only if none is requested, running or already loaded. It loads
        /// the material cache, passing true, unless a cache load is already in progress.
        /// </summary>
        private void RequestMaterialRefreshIfNeeded()
        {
            if (_materialRefreshRequested || IsMaterialScanning || _materialAssetsLoaded)
            {
                return;
            }

            _materialRefreshRequested = true;
            if (!IsMaterialCacheLoading)
            {
                EnsureMaterialCacheLoadedAsync(true);
            }
        }
    }
}
