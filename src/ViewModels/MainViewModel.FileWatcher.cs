/*
 * Keeps the in-memory scene list and the material cache in step with disk and with the cloud scene
 * catalog, reacting to FileSystemWatcher events, timers and background tasks. Watcher callbacks
 * arrive off the UI thread, so each handler posts its work to the dispatcher at Background
 * priority, and shared lists and timers are touched there. Bursts of material or scene-library
 * events are debounced by DispatcherTimers (500 ms and 900 ms) that restart on every event.
 * Library events first try targeted handling: deletions remove or revert the affected scenes, and
 * created or changed scene files are rescanned one by one. Only when neither applies is a folder
 * scan scheduled, or queued behind a running scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Schedules a delayed background validation of the material cache after startup. It runs
        /// only when assets are loaded, the cache is flagged stale, and no such refresh has been
        /// scheduled yet.
        /// </summary>
        private void ScheduleInitialMaterialCacheRefresh()
        {
            if (!_materialAssetsLoaded
                || !_materialCacheNeedsRefresh
                || _materialInitialRefreshScheduled)
            {
                return;
            }

            // Set before the task starts so repeat calls return early; nothing in this method
            // clears it again.
            _materialInitialRefreshScheduled = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The 10 second wait uses the lifetime token, so shutdown during the wait
                    // throws OperationCanceledException, which the empty catch below absorbs.
                    await Task.Delay(TimeSpan.FromSeconds(10), _applicationLifetimeCts.Token);
                    if (_applicationLifetimeCts.IsCancellationRequested)
                    {
                        return;
                    }

                    // The scan touches UI-bound state, so it is queued on the dispatcher at
                    // Background priority rather than run on the pool thread.
                    await Application.Current.Dispatcher.InvokeAsync(
                        () => ScanMaterialAssetsAsync("启动后台校验"),
                        DispatcherPriority.Background);
                }
                catch (OperationCanceledException)
                {
                }
            }, _applicationLifetimeCts.Token);
        }

        /// <summary>
        /// Lazily creates the single material debounce timer. Tick stops the timer first, so each
        /// burst of events produces one scan.
        /// </summary>
        private void EnsureMaterialChangeScanTimer()
        {
            if (_materialChangeScanTimer != null)
            {
                return;
            }

            _materialChangeScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _materialChangeScanTimer.Tick += async (_, _) =>
            {
                _materialChangeScanTimer.Stop();
                // A blank pending reason falls back to the generic directory-change text. The
                // field is then cleared so the next burst starts fresh; only the last reason
                // recorded before a tick is logged.
                var reason = string.IsNullOrWhiteSpace(_pendingMaterialScanReason)
                    ? "素材目录变化"
                    : _pendingMaterialScanReason;
                _pendingMaterialScanReason = string.Empty;
                await ScanMaterialAssetsAsync(reason);
            };
        }

        /// <summary>
        /// Marks the cache stale and overwrites any earlier pending reason, then restarts the 500
        /// ms timer. For example, events at 0, 300 and 600 ms give a single scan at about 1100 ms.
        /// </summary>
        private void ScheduleMaterialDirectoryScan(string reason)
        {
            _materialCacheNeedsRefresh = true;
            _pendingMaterialScanReason = reason;
            EnsureMaterialChangeScanTimer();

            // 任一素材变化/监控恢复事件都要继续等待 500ms 静默后，在 UI 线程重扫磁盘。
            _materialChangeScanTimer.Stop();
            _materialChangeScanTimer.Start();
        }

        /// <summary>
        /// FileSystemWatcher raises events on a pool thread, so the work is marshalled to the
        /// dispatcher; when Application.Current is null the event is dropped.
        /// </summary>
        private void OnMaterialFolderChanged(object sender, FileSystemEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ScheduleMaterialDirectoryScan("素材目录变化");
            }), DispatcherPriority.Background);
        }

        private void OnMaterialFolderRenamed(object sender, RenamedEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ScheduleMaterialDirectoryScan("素材目录变化");
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// A watcher error can mean events were lost, so a scan is scheduled with the recovery
        /// reason instead of the change reason.
        /// </summary>
        private void OnMaterialWatcherError(object sender, ErrorEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ScheduleMaterialDirectoryScan("素材监控恢复刷新");
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Only stops and discards any existing cloud refresh timer; no new timer is created here.
        /// </summary>
        private void ConfigureCloudSceneRefreshTimer()
        {
            _cloudSceneRefreshTimer?.Stop();
            _cloudSceneRefreshTimer = null;
        }
        /// <summary>
        /// Background cloud sync is skipped without a valid session, or while an import or any
        /// scene download is running.
        /// </summary>
        private async Task RefreshCloudScenesInBackgroundAsync()
        {
            if (_accountSession?.IsValid(DateTime.UtcNow) != true
                || IsImporting
                || IsDownloadingAnyScene)
            {
                return;
            }

            // WaitAsync(0) tests the gate without waiting, so an overlapping call returns at once
            // instead of queueing a second request.
            if (!await _cloudSceneRefreshGate.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Any failure, including the OperationCanceledException thrown on account switch,
                // is logged as a warning and leaves the current list untouched.
                await RefreshCloudSceneListOnlyAsync();
            }
            catch (Exception ex)
            {
                // 网络失败不影响本地浏览；保留当前内存列表和界面。
                AppendLog("WARN", "后台同步场景失败，保留当前列表：" + ex.Message);
            }
            finally
            {
                // Reached only after the gate was acquired, because the failed acquire returned
                // before the try.
                _cloudSceneRefreshGate.Release();
            }
        }

        /// <summary>
        /// Fetches the cloud catalog and merges it into the scene list as placeholders without
        /// rescanning local folders; forceNetworkRefresh bypasses the cooldown check.
        /// </summary>
        private async Task RefreshCloudSceneListOnlyAsync(bool forceNetworkRefresh = false)
        {
            // The session is captured before the await so its token can be compared afterwards to
            // detect an account switch.
            var session = _accountSession;
            if (session?.IsValid(DateTime.UtcNow) != true)
            {
                return;
            }

            // 用户已刚刚确认过账号或完成云端预刷新时，不再连续提交第二次 cloud-scenes 请求。
            // 这会把服务器队列与客户端 HTTP 处理压力翻倍，是登录后晚到请求的主要来源之一。
            if (!forceNetworkRefresh
                && DateTime.UtcNow - _lastCloudSceneCatalogRefreshAtUtc < AutomaticCloudSceneRefreshCooldown)
            {
                AppendLog("INFO", "云端场景刚刚已同步，跳过重复刷新。 ");
                return;
            }

            // CancellationToken.None means shutdown does not cut this request short.
            var cloudScenes = await _licenseApiClient.GetCloudScenesAsync(
                _licenseServerUrl,
                VersionText,
                CancellationToken.None);
            // If another account signed in during the request, the result belongs to the old
            // account; throwing aborts before the list is modified.
            if (_accountSession?.Token != session.Token)
            {
                throw new OperationCanceledException("账号已切换，请重新同步场景。");
            }
            // Stamped only after a successful fetch, including an unchanged result, so a failed
            // request does not start the cooldown.
            _lastCloudSceneCatalogRefreshAtUtc = DateTime.UtcNow;
            if (IsCloudSceneCatalogCurrent(cloudScenes))
            {
                AppendLog("INFO", "云端场景清单无变化，保留当前界面。 ");
                return;
            }

            // The merge works on a copy and the shared list is replaced in one Clear/AddRange step
            // after the await completes.
            var refreshedScenes = _allVirtualSets.ToList();
            await AddCloudScenePlaceholdersAsync(refreshedScenes, true, cloudScenes);
            _allVirtualSets.Clear();
            _allVirtualSets.AddRange(refreshedScenes);

            // The filter cache must be cleared before the filter is reapplied, or views would keep
            // showing stale filtered results. Selection-derived properties are raised because the
            // selected card's data may have changed.
            InvalidateSceneFilterCache();
            ApplyCurrentFilter();
            RefreshHomeCollections();
            ScheduleSceneCacheSave();
            OnPropertyChanged(nameof(HasPendingCloudScenes));
            RefreshSelectedVirtualSetFileSize(SelectedVirtualSet);
            OnPropertyChanged(nameof(SelectedVirtualSetName));
            OnPropertyChanged(nameof(SelectedVirtualSetPreview));
            OnPropertyChanged(nameof(SelectedVirtualSetHotText));
            OnPropertyChanged(nameof(CanImportSelectedVirtualSet));
            // Makes WPF re-query CanExecute for commands such as import, which depend on the
            // updated scenes.
            CommandManager.InvalidateRequerySuggested();
            AppendLog("INFO", "云端场景清单已更新，本地场景未重新扫描。");
        }
        /// <summary>
        /// Returns true only when every cloud entry matches exactly one local cloud card with
        /// identical metadata; any difference means a merge is needed.
        /// </summary>
        private bool IsCloudSceneCatalogCurrent(IReadOnlyList<CloudSceneInfo> cloudScenes)
        {
            var localCloudGroups = _allVirtualSets
                .Where(scene => scene.IsCloudScene && !string.IsNullOrWhiteSpace(scene.CloudSceneId))
                .GroupBy(scene => scene.CloudSceneId, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A count mismatch or a duplicate id fails at once. For example, cards "A" and "a"
            // share one group of size 2 because ids compare case-insensitively, so the result is
            // false.
            if (localCloudGroups.Length != cloudScenes.Count || localCloudGroups.Any(group => group.Count() != 1))
            {
                return false;
            }

            // Single cannot throw here, because the check above guarantees each group has exactly
            // one scene.
            var localByCloudId = localCloudGroups.ToDictionary(
                group => group.Key,
                group => group.Single(),
                StringComparer.OrdinalIgnoreCase);
            foreach (var cloudScene in cloudScenes)
            {
                if (!localByCloudId.TryGetValue(cloudScene.Id, out var localScene))
                {
                    return false;
                }

                // The expected file name drops any directory part; a blank name falls back to the
                // trimmed id, e.g. id " s1 " gives "s1.rsvs".
                var fileName = Path.GetFileName(cloudScene.FileName);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = cloudScene.Id.Trim() + ".rsvs";
                }
                // A category that normalizes to blank falls back to the default uncategorized
                // text, and both Category and LibraryCategory must equal it.
                var category = NormalizeCategoryFolderName(cloudScene.Category);
                if (string.IsNullOrWhiteSpace(category))
                {
                    category = "未分类";
                }
                var expectedPreview = ResolveCloudSceneAssetUrl(cloudScene.PreviewUrl, cloudScene.Sha256);

                // Name and category compare case-sensitively, while file name and hash ignore
                // case, and a null cloud hash compares as empty. The preview URL is checked only
                // for cards that are not downloaded.
                var sameMetadata = string.Equals(localScene.Name, cloudScene.Name, StringComparison.Ordinal)
                    && string.Equals(localScene.Category, category, StringComparison.Ordinal)
                    && string.Equals(localScene.LibraryCategory, category, StringComparison.Ordinal)
                    && string.Equals(localScene.CloudSceneFileName, fileName, StringComparison.OrdinalIgnoreCase)
                    && localScene.CloudSceneSize == cloudScene.Size
                    && string.Equals(localScene.CloudSceneSha256, cloudScene.Sha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    && localScene.IsPremiumScene == cloudScene.IsPremiumScene
                    && localScene.IsCloudHot == cloudScene.IsHot
                    && (localScene.IsCloudSceneDownloaded
                        || string.Equals(localScene.PreviewImage, expectedPreview, StringComparison.Ordinal));
                if (!sameMetadata)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Events are ignored while the app itself is changing the library (counter above zero) or
        /// until the suppression time passes. This keeps the app's own writes from triggering
        /// rescans; Volatile.Read is used because this runs on the watcher thread.
        /// </summary>
        private void OnLibraryFolderChanged(object sender, FileSystemEventArgs e)
        {
            if (Volatile.Read(ref _managedLibraryMutationCount) > 0
                || DateTime.UtcNow < _suppressLibraryWatcherUntilUtc)
            {
                return;
            }

            // The relevance filter runs on the watcher thread, so irrelevant events never reach
            // the dispatcher.
            if (!ShouldRefreshForLibraryChange(e.FullPath, e.ChangeType))
            {
                return;
            }

            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                AppendLog("INFO", $"检测到场景库变化：{e.ChangeType} {Path.GetFileName(e.FullPath)}");
                // Handling runs in a fixed order: full-disk removal, then deletion sync, then
                // lightweight refresh, then a scan. The first step that handles the event returns.
                if (EnableFullDiskVirtualSetScan
                    && e.ChangeType is WatcherChangeTypes.Deleted or WatcherChangeTypes.Renamed)
                {
                    RemoveDeletedFullDiskScenes(e.FullPath);
                }

                if (e.ChangeType == WatcherChangeTypes.Deleted
                    && SynchronizeDeletedLocalScenes(e.FullPath))
                {
                    return;
                }

                if (ScheduleLightweightSceneRefresh(e.FullPath, e.ChangeType))
                {
                    return;
                }

                // While a scan runs, only a queued fast rescan is recorded instead of starting a
                // second scan; a later event overwrites the reason.
                if (IsScanning)
                {
                    _scanQueued = true;
                    _queuedScanShouldBeFast = true;
                    _pendingFolderChangeReason = "扫描期间检测到场景库变化";
                    return;
                }

                ScheduleFolderChangeScan(GetLibraryChangeReason(sender));
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Both paths are tested, because a rename can move a relevant file into or out of the
        /// library's naming.
        /// </summary>
        private void OnLibraryFolderRenamed(object sender, RenamedEventArgs e)
        {
            if (Volatile.Read(ref _managedLibraryMutationCount) > 0
                || DateTime.UtcNow < _suppressLibraryWatcherUntilUtc)
            {
                return;
            }

            if (!ShouldRefreshForLibraryChange(e.FullPath, e.ChangeType)
                && !ShouldRefreshForLibraryChange(e.OldFullPath, e.ChangeType))
            {
                return;
            }

            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                AppendLog("INFO", $"检测到场景库重命名：{Path.GetFileName(e.OldFullPath)} -> {Path.GetFileName(e.FullPath)}");
                if (EnableFullDiskVirtualSetScan)
                {
                    RemoveDeletedFullDiskScenes(e.OldFullPath);
                    RemoveDeletedFullDiskScenes(e.FullPath);
                }

                // The old path is handled as a deletion and the new one as a creation. The sync
                // result is ignored so that the new path is still processed.
                SynchronizeDeletedLocalScenes(e.OldFullPath);
                if (ScheduleLightweightSceneRefresh(e.FullPath, WatcherChangeTypes.Created))
                {
                    return;
                }

                if (IsScanning)
                {
                    _scanQueued = true;
                    _queuedScanShouldBeFast = true;
                    _pendingFolderChangeReason = "扫描期间检测到场景库重命名";
                    return;
                }

                ScheduleFolderChangeScan(GetLibraryChangeReason(sender));
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Maps a deleted path to a scene path: a .rsvs file maps to itself, config.xml or
        /// thumbnail.jpg to its folder, an extensionless path to itself, and anything else to
        /// nothing. Returns true when any scene was affected, which lets the caller skip the scan.
        /// </summary>
        private bool SynchronizeDeletedLocalScenes(string deletedPath)
        {
            var deletedName = Path.GetFileName(deletedPath);
            var extension = Path.GetExtension(deletedPath);
            string? scenePath;

            if (string.Equals(extension, ".rsvs", StringComparison.OrdinalIgnoreCase))
            {
                scenePath = deletedPath;
            }
            else if (string.Equals(deletedName, "config.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(deletedName, "thumbnail.jpg", StringComparison.OrdinalIgnoreCase))
            {
                // For example, deleting Lib\Cat\SceneA\config.xml affects the scene at
                // Lib\Cat\SceneA.
                scenePath = Path.GetDirectoryName(deletedPath);
            }
            else if (string.IsNullOrWhiteSpace(extension))
            {
                // 文件夹删除发生后 Directory.Exists 必然为 false，无法可靠证明它原本是目录。
                // 只有本地场景已拥有相同精确路径时才接受无扩展活动，避免把 .oblevik/logs 误认为场景。
                scenePath = deletedPath;
            }
            else
            {
                scenePath = null;
            }

            if (string.IsNullOrWhiteSpace(scenePath))
            {
                return false;
            }

            // .oblevik packages are never matched here. Plain local scenes also match when the
            // deleted path is an ancestor folder; encrypted and cloud scenes need an exact path
            // match.
            var affected = _allVirtualSets
                .Where(scene => !scene.IsOblevikPackage
                    && (string.Equals(scene.FolderPath, scenePath, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(scene.EncryptedPackagePath, scenePath, StringComparison.OrdinalIgnoreCase)
                        || (!scene.IsEncryptedPackage
                            && !scene.IsCloudScene
                            && IsPathWithinRoot(scene.FolderPath, scenePath))))
                .ToList();
            if (affected.Count == 0)
            {
                return false;
            }

            var removedLocalCount = 0;
            var restoredCloudCount = 0;
            foreach (var scene in affected)
            {
                // The fingerprint is dropped for every affected scene, so no stale entry remains
                // for that path.
                _virtualSetFingerprints.Remove(scene.FolderPath);
                if (scene.IsCloudScene && !string.IsNullOrWhiteSpace(scene.CloudSceneId))
                {
                    // 已登录的云端卡片保持存在：本地文件被移走/删除后，把状态恢复到
                    // “未下载”，原来的右键下载菜单和下载图标会自然重新出现。
                    // 这不是新建本地场景，因此不会把云端状态误导成“本地场景”。
                    scene.FolderPath = "cloud://" + scene.CloudSceneId;
                    scene.EncryptedPackagePath = null;
                    scene.IsEncryptedPackage = false;
                    scene.IsCloudSceneDownloaded = false;
                    scene.IsVerifiedCloudPackage = false;
                    scene.CloudSceneDownloadStatus = "idle";
                    restoredCloudCount++;
                    continue;
                }

                _allVirtualSets.Remove(scene);
                removedLocalCount++;
            }

            // The selection is cleared only when the selected scene was removed; a reverted cloud
            // card stays in the list and remains selected.
            if (SelectedVirtualSet != null && !_allVirtualSets.Contains(SelectedVirtualSet))
            {
                SelectedVirtualSet = null;
            }

            // The filter cache is cleared before the filter and collections are rebuilt, and the
            // cache save keeps the stored scene list in step with the removals.
            InvalidateSceneFilterCache();
            ApplyCurrentFilter();
            RefreshHomeCollections();
            RefreshCategoryCount();
            ScheduleSceneCacheSave();
            OnPropertyChanged(nameof(HasNoVirtualSets));
            OnPropertyChanged(nameof(HasPendingCloudScenes));
            AppendLog("INFO", $"已同步删除 {removedLocalCount} 个本地场景，{restoredCloudCount} 个云端场景已恢复为未下载状态，不执行场景库扫描。");
            return true;
        }

        /// <summary>
        /// Handles only Created and Changed events; deletions and renames are dealt with elsewhere.
        /// Paths map as for deletions, except that a new directory is accepted only when it exists
        /// on disk. Returns true when the path was queued.
        /// </summary>
        private bool ScheduleLightweightSceneRefresh(string changedPath, WatcherChangeTypes changeType)
        {
            if (changeType != WatcherChangeTypes.Created && changeType != WatcherChangeTypes.Changed)
            {
                return false;
            }

            var extension = Path.GetExtension(changedPath);
            var fileName = Path.GetFileName(changedPath);
            string? lightweightPath = null;

            if (string.Equals(extension, ".rsvs", StringComparison.OrdinalIgnoreCase))
            {
                lightweightPath = changedPath;
            }
            else if (string.Equals(fileName, "config.xml", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "thumbnail.jpg", StringComparison.OrdinalIgnoreCase))
            {
                lightweightPath = Path.GetDirectoryName(changedPath);
            }
            else if (changeType == WatcherChangeTypes.Created && Directory.Exists(changedPath))
            {
                lightweightPath = changedPath;
            }

            if (string.IsNullOrWhiteSpace(lightweightPath))
            {
                return false;
            }

            // Each queued path restarts the 900 ms timer, so events at 0, 400 and 800 ms are
            // handled together in one tick at about 1700 ms.
            _pendingLightweightScenePaths.Add(lightweightPath);
            EnsureLightweightSceneChangeTimer();
            _lightweightSceneChangeTimer!.Stop();
            _lightweightSceneChangeTimer.Start();
            return true;
        }

        private void EnsureLightweightSceneChangeTimer()
        {
            if (_lightweightSceneChangeTimer != null)
            {
                return;
            }

            // Background priority keeps the refresh behind input and rendering work on the
            // dispatcher.
            _lightweightSceneChangeTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            _lightweightSceneChangeTimer.Tick += async (_, _) =>
            {
                _lightweightSceneChangeTimer.Stop();
                // The pending paths are copied and then cleared, so paths added during the await
                // go to the next tick instead of being lost.
                var paths = _pendingLightweightScenePaths.ToArray();
                _pendingLightweightScenePaths.Clear();
                // Stability waiting is on because a watcher event can arrive while a package is
                // still being written.
                await RefreshLocalScenePathsAsync(paths, waitForStableFiles: true, "文件变化轻量同步");
            };
        }

        /// <summary>
        /// Polling fallback: finds scene paths under the library roots and the my-scenes path that
        /// are not yet in the list, and refreshes only those. It shares the lightweight gate and is
        /// skipped when a refresh is already running.
        /// </summary>
        private async Task RefreshMissingLocalScenesAsync(string reason)
        {
            if (!await _lightweightSceneRefreshGate.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Roots are filtered to existing directories and de-duplicated case-insensitively,
                // so a root listed twice is enumerated once.
                var roots = LibraryPaths
                    .Append(MyScenesScanPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Both folder paths and package paths count as known, so a scene already known by
                // either is not added again.
                var knownPaths = _allVirtualSets
                    .SelectMany(scene => new[] { scene.FolderPath, scene.EncryptedPackagePath })
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Disk enumeration runs on the thread pool; the known-path filter runs after the
                // await returns.
                var missingPaths = (await Task.Run(
                        () => DiscoverLocalScenePaths(roots, _applicationLifetimeCts.Token),
                        _applicationLifetimeCts.Token))
                    .Where(path => !knownPaths.Contains(path))
                    .ToArray();
                if (missingPaths.Length == 0)
                {
                    return;
                }

                // The Core method is called directly because this method already holds the gate;
                // the public wrapper would fail to acquire it and requeue the paths.
                await RefreshLocalScenePathsCoreAsync(missingPaths, waitForStableFiles: false, reason);
            }
            catch (OperationCanceledException) when (_applicationLifetimeCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                AppendLog("WARN", "本地场景轻量校验失败：" + ex.Message);
            }
            finally
            {
                _lightweightSceneRefreshGate.Release();
            }
        }

        /// <summary>
        /// When the gate is busy, the paths are re-queued on the lightweight timer and retried
        /// after 900 ms instead of being dropped.
        /// </summary>
        private async Task RefreshLocalScenePathsAsync(
            IReadOnlyCollection<string> paths,
            bool waitForStableFiles,
            string reason)
        {
            if (paths.Count == 0)
            {
                return;
            }

            if (!await _lightweightSceneRefreshGate.WaitAsync(0))
            {
                foreach (var path in paths)
                {
                    _pendingLightweightScenePaths.Add(path);
                }

                EnsureLightweightSceneChangeTimer();
                _lightweightSceneChangeTimer!.Stop();
                _lightweightSceneChangeTimer.Start();
                return;
            }

            try
            {
                await RefreshLocalScenePathsCoreAsync(paths, waitForStableFiles, reason);
            }
            finally
            {
                _lightweightSceneRefreshGate.Release();
            }
        }

        /// <summary>
        /// Paths are de-duplicated case-insensitively. .rsvs files go through the fast package
        /// scan, after an optional stability wait; existing folders go through the plain-folder
        /// scan; anything else is skipped. Shutdown stops the loop quietly between paths.
        /// </summary>
        private async Task RefreshLocalScenePathsCoreAsync(
            IReadOnlyCollection<string> paths,
            bool waitForStableFiles,
            string reason)
        {
            var updatedCount = 0;
            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (_applicationLifetimeCts.IsCancellationRequested)
                {
                    return;
                }

                VirtualSet? scene = null;
                if (string.Equals(Path.GetExtension(path), ".rsvs", StringComparison.OrdinalIgnoreCase))
                {
                    if (waitForStableFiles
                        && !await WaitForStableSceneFileAsync(path))
                    {
                        continue;
                    }

                    scene = await _scanner.ScanEncryptedPackageFastAsync(
                        path,
                        GetLightweightSceneCategory(path),
                        _applicationLifetimeCts.Token);
                }
                else if (Directory.Exists(path))
                {
                    scene = await _scanner.ScanPlainSceneFolderFastAsync(path, _applicationLifetimeCts.Token);
                }

                if (scene != null)
                {
                    ApplyLightweightSceneUpdate(scene);
                    updatedCount++;
                }
            }

            // A log line is written only when at least one scene was updated.
            if (updatedCount > 0)
            {
                AppendLog("INFO", $"{reason}完成：更新 {updatedCount} 个场景，未执行场景库扫描。");
            }
        }

        /// <summary>
        /// Static, so it runs on the pool without touching view model state. For each root it
        /// collects packages and complete scene folders at the root level, and at most one
        /// container level below it. For example, Root\Cat\SceneA is found, but Root\Cat\Sub\SceneB
        /// is not.
        /// </summary>
        private static IReadOnlyList<string> DiscoverLocalScenePaths(
            IReadOnlyCollection<string> roots,
            CancellationToken cancellationToken)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 直接放在扫描根目录或“我的场景”第一层下的 .rsvs 是独立场景；
                // 这里仅枚举直接子目录名称，绝不读取 config.xml 或缩略图，避免校验阶段再次
                // 发生完整 500 场景解析。FileSystemWatcher 漏报时，该常数级轮询会补回新文件。
                try
                {

                    AddSceneContainerPaths(root, result, cancellationToken);
                    foreach (var childDirectory in Directory.EnumerateDirectories(root))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (IsCompletePlainSceneDirectory(childDirectory))
                        {
                            result.Add(childDirectory);
                        }
                        else
                        {
                            AddSceneContainerPaths(childDirectory, result, cancellationToken);
                        }
                    }
                }
                catch (IOException)
                {
                    // An IO or access error skips the rest of that root; paths already added from
                    // it stay in the result.
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Looks only one level deep: .rsvs files directly inside, plus child folders that hold
        /// both scene files.
        /// </summary>
        private static void AddSceneContainerPaths(string containerPath, ISet<string> result, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(containerPath))
            {
                return;
            }

            foreach (var packagePath in Directory.EnumerateFiles(containerPath, "*.rsvs", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(packagePath);
            }

            foreach (var scenePath in Directory.EnumerateDirectories(containerPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsCompletePlainSceneDirectory(scenePath))
                {
                    result.Add(scenePath);
                }
            }
        }

        /// <summary>
        /// Both files are required, so a folder mid-copy with only config.xml is not treated as a
        /// scene yet.
        /// </summary>
        private static bool IsCompletePlainSceneDirectory(string directory)
        {
            return File.Exists(Path.Combine(directory, "config.xml"))
                && File.Exists(Path.Combine(directory, "thumbnail.jpg"));
        }

        /// <summary>
        /// Polls up to 5 times at 300 ms intervals. The file counts as stable when its length is
        /// non-zero and both length and write time match the previous read; e.g. lengths 0, 1024,
        /// 2048, 2048 succeed on the fourth read. If it never settles, the result is whether the
        /// file still exists.
        /// </summary>
        private static async Task<bool> WaitForStableSceneFileAsync(string path)
        {
            // The -1 sentinels never equal real values, so the first read can only record a
            // baseline.
            long previousLength = -1;
            long previousWriteTime = -1;
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return false;
                    }

                    var info = new FileInfo(path);
                    if (info.Length > 0
                        && info.Length == previousLength
                        && info.LastWriteTimeUtc.Ticks == previousWriteTime)
                    {
                        return true;
                    }

                    previousLength = info.Length;
                    previousWriteTime = info.LastWriteTimeUtc.Ticks;
                }
                catch (IOException)
                {
                    // 文件仍由录制/导出程序写入，稍后再试。
                }
                catch (UnauthorizedAccessException)
                {
                    // 新机器账户刚获得目录权限时可能短暂拒绝访问，重试比直接失败更可靠。
                }

                await Task.Delay(300);
            }

            return File.Exists(path);
        }

        /// <summary>
        /// My-scenes paths get the fixed category; other paths use the longest matching library
        /// root, so nested roots resolve to the innermost one. For example, root D:\Lib and path
        /// D:\Lib\Outdoor\a.rsvs give parts Outdoor and a.rsvs, so the category is Outdoor,
        /// normalized.
        /// </summary>
        private string GetLightweightSceneCategory(string path)
        {
            if (IsMyScenesPath(path))
            {
                return "我的场景";
            }

            var rootPath = LibraryPaths
                .Where(candidate => IsPathWithinRoot(path, candidate))
                .OrderByDescending(candidate => candidate.Length)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                return string.Empty;
            }

            var relativePath = Path.GetRelativePath(rootPath, path);
            var parts = relativePath.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            // A path directly in the root, such as D:\Lib\a.rsvs, has one part and gets no
            // category.
            if (parts.Length <= 1)
            {
                return string.Empty;
            }

            // 包类型文件夹会在重新扫描时进一步识别为套餐/量贩包；这里先给直接
            // 刷新的场景一个保守分类，避免库变化监控覆盖真实扫描结果。
            return NormalizeSidebarCategoryDisplayName(parts[0]);
        }
    }
}
