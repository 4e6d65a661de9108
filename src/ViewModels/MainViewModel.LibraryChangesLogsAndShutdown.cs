/*
 * Keeps the scene library in step with disk changes, feeds the log view, releases resources at
 * exit and works out premium-scene quota state for the main view model. Library watcher events go
 * through ScheduleFolderChangeScan into one lazily created DispatcherTimer that runs
 * ScanVirtualSetsAsync. ApplyLightweightSceneUpdate instead merges a single rebuilt scene into
 * _allVirtualSets and refreshes fingerprints, filters and the cache. AppendLog writes each entry
 * to the log file first, then on the dispatcher thread into a capped in-memory list, from which
 * LogEntries is filtered by the selected log mode. Dispose and the two exit methods share one
 * workspace shutdown task created under a lock, so that shutdown starts only once.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using DokanNet.Native;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;

using WpfClipboard = System.Windows.Clipboard;
using DrawingPoint = System.Drawing.Point;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Merges one freshly built scene without a full scan. It reapplies user state (favorite, hot,
    /// tags, config, category, recent use), then either replaces the existing entry that matches by
    /// folder or package path, or appends the scene.
    /// </summary>
    private void ApplyLightweightSceneUpdate(VirtualSet scene)
    {
        scene.IsFavorite = _favoriteNames.Contains(scene.Name);
        scene.IsHot = _hotSceneNames.Contains(scene.Name);
        if (_sceneTags.TryGetValue(scene.Name, out var tags))
        {
            scene.SetTags(tags);
        }

        ApplySceneConfig(scene);
        // Scenes under the my-scenes path get the fixed category on both Category and
        // LibraryCategory; every other scene goes through EnsureSceneCategory.
        if (IsMyScenesPath(scene.FolderPath))
        {
            scene.Category = "我的场景";
            scene.LibraryCategory = "我的场景";
        }
        else
        {
            EnsureSceneCategory(scene);
        }

        // Recent records are matched by name, ignoring case; a hit copies the last-used time and
        // marks the scene as imported.
        var recentRecord = _recentRecords.FirstOrDefault(record =>
            string.Equals(record.Name, scene.Name, StringComparison.OrdinalIgnoreCase));
        if (recentRecord is not null)
        {
            scene.LastUsedAt = recentRecord.UsedAt;
            scene.IsImported = true;
        }

        // The whitespace check on the new scene's package path keeps an empty path from matching
        // every other scene that also has no package.
        var matchingScene = _allVirtualSets.FirstOrDefault(item =>
            string.Equals(item.FolderPath, scene.FolderPath, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(scene.EncryptedPackagePath) && string.Equals(item.EncryptedPackagePath, scene.EncryptedPackagePath, StringComparison.OrdinalIgnoreCase)));
        // An unmatched encrypted package is paired with a cloud scene by file stem. For example,
        // package "abc.rsvs" has stem "abc", which matches cloud id "abc" or a cloud file named
        // "abc" with any extension.
        if (matchingScene is null && scene.IsEncryptedPackage)
        {
            var packageStem = Path.GetFileNameWithoutExtension(scene.EncryptedPackagePath);
            matchingScene = _allVirtualSets.FirstOrDefault(item => item.IsCloudScene &&
                (string.Equals(item.CloudSceneId, packageStem, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Path.GetFileNameWithoutExtension(item.CloudSceneFileName), packageStem, StringComparison.OrdinalIgnoreCase)));
        }
        if (matchingScene is not null)
        {
            // The old fingerprint is keyed by the old entry's folder path, which can differ from
            // the new scene's path. It is removed here, and the fingerprint is stored again under
            // the new path after the merge.
            _virtualSetFingerprints.Remove(matchingScene.FolderPath);
            scene.IsCloudScene = matchingScene.IsCloudScene;
            // A matched cloud entry now has a local counterpart, so the merged scene counts as
            // downloaded even if the old flag was false.
            scene.IsCloudSceneDownloaded = matchingScene.IsCloudScene || matchingScene.IsCloudSceneDownloaded;
            scene.CloudSceneId = matchingScene.CloudSceneId;
            scene.CloudSceneFileName = matchingScene.CloudSceneFileName;
            scene.CloudSceneSize = matchingScene.CloudSceneSize;
            scene.CloudSceneSha256 = matchingScene.CloudSceneSha256;
            scene.IsPremiumScene = matchingScene.IsPremiumScene;
            scene.IsCloudHot = matchingScene.IsCloudHot;
            scene.IsVerifiedCloudPackage = matchingScene.IsVerifiedCloudPackage;
            // Replacing in place keeps the list position. Redirecting the selection stops the UI
            // from holding the discarded instance.
            var index = _allVirtualSets.IndexOf(matchingScene);
            _allVirtualSets[index] = scene;
            if (ReferenceEquals(SelectedVirtualSet, matchingScene))
            {
                SelectedVirtualSet = scene;
            }
        }
        else
        {
            _allVirtualSets.Add(scene);
        }

        _virtualSetFingerprints[scene.FolderPath] = BuildVirtualSetFingerprint(scene);

        // The filter cache must be invalidated before ApplyCurrentFilter, or the filter would run
        // against the stale result set.
        InvalidateSceneFilterCache();
        ApplyCurrentFilter();
        RefreshCategoryCount();
        ScheduleSceneCacheSave();
        OnPropertyChanged(nameof(HasNoVirtualSets));
        OnPropertyChanged(nameof(HasPendingCloudScenes));
    }

    /// <summary>
    /// FileSystemWatcher raises this off the UI thread when it fails, for example when its buffer
    /// overflows and events are lost. The handler moves to the dispatcher and asks for a full
    /// rescan. Nothing runs when Application.Current is null.
    /// </summary>
    private void OnLibraryWatcherError(object sender, ErrorEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            AppendLog("WARN", "场景库监听事件过多，正在立即补充刷新：" + e.GetException().Message);
            ScheduleFolderChangeScan("监听恢复刷新");
        });
    }

    /// <summary>
    /// The timer is created once and reused. Because it is a DispatcherTimer, its Tick runs on the
    /// dispatcher thread.
    /// </summary>
    private void EnsureFolderChangeScanTimer()
    {
        if (_folderChangeScanTimer is not null)
        {
            return;
        }

        _folderChangeScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        // Stopping first makes each scheduled burst fire once. The reason is read and cleared
        // before the await, so events during the scan start a fresh cycle with their own reason.
        _folderChangeScanTimer.Tick += async (_, _) =>
        {
            _folderChangeScanTimer!.Stop();
            var reason = string.IsNullOrWhiteSpace(_pendingFolderChangeReason) ? "文件夹变化" : _pendingFolderChangeReason;
            _pendingFolderChangeReason = string.Empty;
            await ScanVirtualSetsAsync(reason);
        };
    }

    /// <summary>
    /// The last reason wins, and the timer starts only when idle, so the 1.5 s window counts from
    /// the first event. For example, with events at 0 s, 1 s and 2 s, the scan fires at 1.5 s with
    /// the 1 s reason. The 2 s event starts a new cycle that fires at 3.5 s.
    /// </summary>
    private void ScheduleFolderChangeScan(string reason)
    {
        EnsureFolderChangeScanTimer();
        _pendingFolderChangeReason = reason;
        if (!_folderChangeScanTimer!.IsEnabled)
        {
            _folderChangeScanTimer.Start();
        }
    }

    /// <summary>
    /// 软件自身创建/复制/覆盖场景文件时会抑制全库监听。这里增加可累计、可重入的区间保护，
    /// 避免并发缓存任务覆盖全局抑制截止时间。
    /// </summary>
    private void SuppressLibraryWatcher(TimeSpan duration)
    {
        // The deadline only ever moves later. If it is already now+5 s, a 3 s request leaves it
        // unchanged.
        var until = DateTime.UtcNow.Add(duration);
        if (until > _suppressLibraryWatcherUntilUtc) _suppressLibraryWatcherUntilUtc = until;
    }

    private void BeginManagedLibraryMutation()
    {
        // Interlocked keeps the count correct when mutations overlap on different threads; calls
        // must be paired with EndManagedLibraryMutation.
        Interlocked.Increment(ref _managedLibraryMutationCount);
    }

    private void EndManagedLibraryMutation()
    {
        // After the count drops, suppression is extended by 3 s to cover watcher events that the
        // finished writes raise late.
        Interlocked.Decrement(ref _managedLibraryMutationCount);
        SuppressLibraryWatcher(TimeSpan.FromSeconds(3));
    }

    /// <summary>把内部 FileSystemWatcher 标识转成日志可读原因，避免“我的场景”和“3D 场景库”混杂。</summary>
    private string GetLibraryChangeReason(object? sender)
    {
        // The watcher's Path is compared ignoring case. My-scenes is checked first, so a path that
        // is also a library path reports the my-scenes reason. Non-watcher senders and unknown
        // paths fall back to the generic reason.
        if (sender is FileSystemWatcher watcher)
        {
            if (!string.IsNullOrWhiteSpace(MyScenesScanPath) &&
                string.Equals(watcher.Path, MyScenesScanPath, StringComparison.OrdinalIgnoreCase))
            {
                    return "我的场景变化";
            }
            if (LibraryPaths.Any(path => string.Equals(path, watcher.Path, StringComparison.OrdinalIgnoreCase)))
            {
                return "3D场景库变化";
            }
        }

        return "文件夹变化";
    }


    /// <summary>
    /// This is a substring test. "手动刷新" counts as a full-disk trigger, but none of the watcher or
    /// recovery reasons built in this code contain a marker, so watcher-driven scans return false.
    /// </summary>
    private static bool IsFullDiskScanTrigger(string reason) =>
        reason.Contains("启动", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("全盘", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("自动扫描", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("手动", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("Manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The locator drops its cached folders under the path. Scenes whose folder equals one of the
    /// returned paths, ignoring case, are then removed. Both early returns skip the refresh and the
    /// save when nothing changed.
    /// </summary>
    private void RemoveDeletedFullDiskScenes(string path)
    {
        var removedPaths = FullDiskVirtualSetLocator.RemoveCachedSceneFoldersUnder(path);
        if (removedPaths.Count == 0)
        {
            return;
        }

        var removed = _allVirtualSets.RemoveAll(scene => removedPaths.Any(removedPath =>
            string.Equals(scene.FolderPath, removedPath, StringComparison.OrdinalIgnoreCase)));
        if (removed == 0)
        {
            return;
        }

        InvalidateSceneFilterCache();
        SyncAvailableTagsFromScenes();
        RefreshTagFilterOptions();
        ApplyCurrentFilter();
        RefreshHomeCollections();
        RefreshCategoryCount();
        // The cache is saved at once here, not through the scheduled save used by the lightweight
        // update.
        SaveSceneCache();
        if (SelectedVirtualSet is not null && !_allVirtualSets.Contains(SelectedVirtualSet))
        {
            // The fallback takes the first visible, filtered scene, or null when the filter shows
            // none.
            SelectedVirtualSet = VirtualSets.FirstOrDefault();
        }
        OnPropertyChanged(nameof(HasNoVirtualSets));
        AppendLog("INFO", $"已增量移除 {removed} 个已删除的全盘场景，无需重新扫描磁盘。");
    }

    /// <summary>
    /// A deleted or renamed path can no longer be checked on disk, so a path without an extension
    /// is treated as a directory. A deleted "Lib\SceneA" returns true, while a deleted
    /// "Lib\notes.txt" returns false.
    /// </summary>
    private static bool ShouldRefreshForLibraryChange(string path, WatcherChangeTypes changeType)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var isDirectory = Directory.Exists(path) ||
                          ((changeType == WatcherChangeTypes.Deleted || changeType == WatcherChangeTypes.Renamed) &&
                           string.IsNullOrWhiteSpace(Path.GetExtension(path)));
        if (isDirectory)
        {
            return true;
        }

        // Any other file counts only if it is config.xml, thumbnail.jpg or one of the three
        // package/key extensions, ignoring case.
        var fileName = Path.GetFileName(path);
        return string.Equals(fileName, "config.xml", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(fileName, "thumbnail.jpg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(Path.GetExtension(path), ".rsvs", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(Path.GetExtension(path), ".oblevik", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(Path.GetExtension(path), ".rsvkey", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The old client is disposed before the new one is built from the current ApiAddress. Clearing
    /// the warm-up task lets it run again against the new client, and the status fields are reset
    /// until it reports again.
    /// </summary>
    private void RecreateCalneRelApi()
    {
        if (_calnerelApi is IDisposable disposable)
        {
            disposable.Dispose();
        }

        _calnerelApi = new CalneRelApiService(AppendLog, ApiAddress);
        _calnerelImportUiWarmupTask = null;
        // Authority keeps only host and port, such as "host:8080". new Uri throws if BaseUrl is
        // not an absolute URI.
        CalneRelStatus.Host = new Uri(_calnerelApi.BaseUrl).Authority;
        CalneRelStatus.Version = string.Empty;
        CalneRelStatus.VideoFormat = string.Empty;
    }

    /// <summary>
    /// Builds a comparison string from identity, cloud metadata and the timestamps and sizes of the
    /// backing files. The leading constant tag means strings built with a different layout never
    /// compare equal. Encrypted packages skip the content and thumbnail files, and cloud scenes
    /// skip the thumbnail.
    /// </summary>
    private static string BuildVirtualSetFingerprint(VirtualSet set)
    {
        var encryptedFile = set.EncryptedPackagePath;
        var contentFile = set.IsEncryptedPackage ? null : set.XmlPath;
        var thumbnailFile = set.IsEncryptedPackage || set.IsCloudScene ? null : Path.Combine(set.FolderPath, "thumbnail.jpg");
        return string.Join("|", "stable-v3", set.Name, set.FolderPath, set.LibraryCategory,
            set.IsEncryptedPackage, set.EncryptedConfigRelativePath, set.IsCloudScene,
            set.CloudSceneId, set.CloudSceneSha256, set.CloudSceneSize,
            NativeTimestamp(encryptedFile), NativeSize(encryptedFile),
            NativeTimestamp(contentFile), NativeSize(contentFile),
            NativeTimestamp(thumbnailFile), NativeSize(thumbnailFile),
            set.HasAnimationFiles, set.HasBackgroundFiles);
    }

    /// <summary>
    /// Any label other than the three listed, including "Off", yields 0 seconds.
    /// </summary>
    private static int ParseScanInterval(string value)
    {
        return value switch
        {
            "30s" => 30,
            "1m" => 60,
            "5m" => 300,
            _ => 0
        };
    }

    /// <summary>
    /// This is the inverse of ParseScanInterval. An unlisted value round-trips to off, for example
    /// 45 → "Off" → 0.
    /// </summary>
    private static string FormatScanInterval(int seconds)
    {
        return seconds switch
        {
            30 => "30s",
            60 => "1m",
            300 => "5m",
            _ => "Off"
        };
    }

    /// <summary>
    /// The replacement ignores case, so "xr studio" becomes "3D studio".
    /// </summary>
    private static string NormalizeDisplayTag(string tag) => tag.Replace("XR", "3D", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or any unknown value falls back to the medium view size.
    /// </summary>
    private static string NormalizeViewSize(string? value)
    {
        return value switch
        {
            ViewLargeText => ViewLargeText,
            ViewSmallText => ViewSmallText,
            _ => ViewMediumText
        };
    }

    /// <summary>
    /// English, Chinese or the display constant select debug mode; anything else, null included,
    /// selects simple mode.
    /// </summary>
    private static string NormalizeLogMode(string? value)
    {
        return string.Equals(value, "Debug", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "调试", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, LogModeDebugText, StringComparison.OrdinalIgnoreCase)
            ? LogModeDebugText
            : LogModeSimpleText;
    }

    /// <summary>
    /// The file write happens synchronously on the caller's thread. The UI part runs inline on the
    /// dispatcher thread and is queued at Background priority from other threads. With no
    /// Application, only the file write happens.
    /// </summary>
    private void AppendLog(string level, string message)
    {
        var rawEntry = new LogEntry { Level = level, Message = message };
        _logFileService.Write(rawEntry);

        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
        {
            AppendLogCore();
            return;
        }

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(AppendLogCore, DispatcherPriority.Background);

        void AppendLogCore()
        {
            // The oldest entry is dropped before adding, so the raw list never exceeds
            // MaxLogEntriesInMemory.
            if (_allLogEntries.Count >= MaxLogEntriesInMemory)
            {
                _allLogEntries.RemoveAt(0);
            }
            _allLogEntries.Add(rawEntry);
            var visibleEntry = CreateVisibleLogEntry(rawEntry);
            if (visibleEntry is not null) LogEntries.Add(visibleEntry);
            // The visible list gets only entries that survive filtering, so it is trimmed
            // separately after the add.
            if (LogEntries.Count > MaxLogEntriesInMemory) LogEntries.RemoveAt(0);
            OnPropertyChanged(nameof(LogText));
            // Commands whose CanExecute depends on the log are re-evaluated.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public void AppendUiDiagnostic(string message) => AppendLog("WARN", message);

    /// <summary>
    /// Rebuilds the visible list from the full raw history under the current mode, so switching
    /// modes can reveal or hide earlier entries.
    /// </summary>
    private void RefreshDisplayedLogs()
    {
        LogEntries.Clear();
        foreach (var entry in _allLogEntries.Select(CreateVisibleLogEntry).OfType<LogEntry>())
        {
            LogEntries.Add(entry);
        }
        OnPropertyChanged(nameof(LogText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Debug mode returns the raw object itself. Simple mode returns a new entry with a simplified
    /// message, or null to hide the entry.
    /// </summary>
    private LogEntry? CreateVisibleLogEntry(LogEntry rawEntry)
    {
        if (SelectedLogMode == LogModeDebugText)
        {
            return rawEntry;
        }

        var friendlyMessage = SimplifyLogMessage(rawEntry.Level, rawEntry.Message);
        if (friendlyMessage is null)
        {
            return null;
        }

        return new LogEntry
        {
            Timestamp = rawEntry.Timestamp,
            Level = rawEntry.Level,
            Message = friendlyMessage
        };
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. Errors are always shown, and unmatched
    /// non-error messages return null and stay hidden. For example, "已从本地缓存载入 12 个场景" becomes "已加载
    /// 12 个场景".
    /// </summary>
    private static string? SimplifyLogMessage(string level, string message)
    {
        if (string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase))
        {
            return "错误提示：" + StripSensitiveDetails(message);
        }

        if ((message.Contains("RS Virtual Hub", StringComparison.OrdinalIgnoreCase)
            || message.Contains("evvoVel", StringComparison.OrdinalIgnoreCase))
            && (message.Contains("启动", StringComparison.OrdinalIgnoreCase)))
        {
            return "系统启动成功";
        }

        if (TryExtractCount(message, "已从本地缓存载入 ", " 个场景", out var cachedCount))
        {
            return $"已加载 {cachedCount} 个场景";
        }

        if (TryExtractCount(message, "当前 ", " 个场景", out var currentCount))
        {
            return $"已加载 {currentCount} 个场景";
        }

        if (TryGetAfterPrefix(message, "已选择场景：", out var selectedSceneName)
            || TryGetAfterPrefix(message, "已选中场景：", out selectedSceneName))
        {
            return "已选择场景：" + selectedSceneName;
        }

        if (TryGetAfterPrefix(message, "导入：", out var importingPath))
        {
            return "正在导入到 calneRel：" + importingPath;
        }

        if (string.Equals(level, "SUCCESS", StringComparison.OrdinalIgnoreCase)
            && message.Contains("导入", StringComparison.OrdinalIgnoreCase))
        {
            // The name is the text after the last full-width comma, or else after the last
            // full-width colon. "导入完成，SceneA" gives "导入成功：SceneA". With neither separator, Split
            // returns the whole message as the name.
            var importedName = message.Contains('，')
                ? message.Split('，', StringSplitOptions.None).LastOrDefault()?.Trim()
                : message.Split('：', StringSplitOptions.None).LastOrDefault()?.Trim();
            return string.IsNullOrWhiteSpace(importedName) ? "导入成功" : $"导入成功：{importedName}";
        }

        return null;
    }

    /// <summary>
    /// The prefix test ignores case. The remainder is trimmed and passed through
    /// StripSensitiveDetails, and a blank remainder returns false.
    /// </summary>
    private static bool TryGetAfterPrefix(string message, string prefix, out string value)
    {
        value = string.Empty;
        if (!message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        value = StripSensitiveDetails(message[prefix.Length..].Trim());
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Trace for "当前 7 个场景": start moves past "当前 ", end finds " 个场景", the slice "7" is all digits,
    /// so the result is true with count "7".
    /// </summary>
    private static bool TryExtractCount(string message, string left, string right, out string count)
    {
        count = string.Empty;
        var start = message.IndexOf(left, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return false;
        }

        start += left.Length;
        var end = message.IndexOf(right, start, StringComparison.OrdinalIgnoreCase);
        if (end <= start)
        {
            return false;
        }

        count = message[start..end].Trim();
        return count.All(char.IsDigit);
    }

    /// <summary>
    /// If any marker appears anywhere, ignoring case, the whole message is replaced by a fixed
    /// notice rather than redacted in part.
    /// </summary>
    private static string StripSensitiveDetails(string message)
    {
        if (new[] { "AutomationId", "ControlType", "txtFilename", "RSCache", "AppData", "Session", "GUID", "Found ", "Virtual Set path", "Input Select" }
            .Any(marker => message.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return "内部诊断信息已省略";
        }

        return message;
    }


    /// <summary>
    /// Unsubscribing the static event comes first, because that handler would otherwise keep this
    /// instance reachable and fire after disposal. Watchers and timers stop before the workspace
    /// shutdown so no new scans start during it. The log service is disposed near the end so the
    /// warnings above can still be written.
    /// </summary>
    public void Dispose()
    {
        evvoVel.Services.ProtectedDriveSecurityEventMonitor.ExportDetected -= OnProtectedExportDetected;
        _selectedSceneSizeCancellation?.Cancel();
        _licenseOrderPollingCts?.Cancel();
        _licenseOrderPollingCts?.Dispose();
        CancelDownloadPanelHide();
        LibraryPaths.CollectionChanged -= OnLibraryPathsCollectionChanged;
        foreach (var watcher in _libraryWatchers)
        {
            watcher.Dispose();
        }
        _libraryWatchers.Clear();
        foreach (var watcher in _materialLibraryWatchers)
        {
            watcher.Dispose();
        }
        _materialLibraryWatchers.Clear();
        _folderChangeScanTimer?.Stop();
        _lightweightSceneChangeTimer?.Stop();
        _materialChangeScanTimer?.Stop();
        _autoScanTimer?.Stop();
        _cloudSceneRefreshTimer?.Stop();
        _relativeTimeTimer?.Stop();
        _calnerelStatusTimer?.Stop();
        _clientHeartbeatTimer?.Stop();
        _announcementRefreshTimer?.Stop();
        StopLicenseNoticeAutoCloseTimer();
        try
        {
            var shutdown = StartWorkspaceShutdown();
            // The wait is capped at 2 s. On timeout, exit continues while shutdown keeps running
            // in the background. Exceptions from the shutdown are logged as warnings instead of
            // escaping Dispose.
            if (!shutdown.Wait(TimeSpan.FromSeconds(2)))
            {
                AppendLog("WARN", "退出时安全虚拟盘仍在释放，程序将继续完成退出。");
            }
            else
            {
                shutdown.GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "退出时释放加密场景虚拟盘失败：" + ex.Message);
        }
        if (_calnerelApi is IDisposable disposable)
        {
            disposable.Dispose();
        }
        _logFileService.Dispose();
        // The lifetime token source is disposed only after StartWorkspaceShutdown has cancelled
        // it.
        _applicationLifetimeCts.Dispose();
    }

    /// <summary>
    /// WaitAsync lets the caller stop waiting; cancelling ends the wait, not the shared shutdown
    /// task. Afterwards the drive letter captured when shutdown started is released with a 1 s
    /// timeout, and the elapsed milliseconds are logged.
    /// </summary>
    public async Task ShutdownEncryptedDriveForExitAsync(CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        await StartWorkspaceShutdown().WaitAsync(cancellationToken).ConfigureAwait(false);
        if (_workspaceShutdownDriveLetter is char letter)
        {
            await DokanMountPointService.EnsureReleasedAsync(letter, TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
        AppendLog("INFO", $"安全虚拟盘退出释放完成，耗时 {sw.ElapsedMilliseconds} ms。");
    }

    /// <summary>
    /// Does not wait for the shutdown task. It uses the captured letter, then the active letter,
    /// then 'R' as the last fallback.
    /// </summary>
    public Task ForceReleaseEncryptedDriveForExitAsync(CancellationToken cancellationToken = default) =>
        DokanMountPointService.EnsureReleasedAsync(_workspaceShutdownDriveLetter ?? _workspaceManager.ActiveDriveLetter ?? 'R',
            TimeSpan.FromSeconds(1), cancellationToken);

    /// <summary>
    /// The lock makes create-once atomic, so every caller gets the same task. The drive letter is
    /// captured only on the first call, before shutdown can clear it. Task.Run keeps the shutdown
    /// work off the caller's thread.
    /// </summary>
    private Task StartWorkspaceShutdown()
    {
        lock (_workspaceShutdownSync)
        {
            _applicationLifetimeCts.Cancel();
            _workspaceShutdownDriveLetter ??= _workspaceManager.ActiveDriveLetter;
            return _workspaceShutdownTask ??=
                Task.Run(() => _workspaceManager.ShutdownAsync(_workspaceManager.PersistenceEnabled));
        }
    }

    /// <summary>
    /// Each read of this property builds a new command instance.
    /// </summary>
    public ICommand ToggleSelectedPremiumCommand => new RelayCommand(_ => ToggleSelectedPremium(), null);

    /// <summary>
    /// The label names the mode that a click switches to.
    /// </summary>
    public string SelectedPremiumLinkText => _showSelectedPremiumOnly ? "全部精品" : "我的精品";

    public ICommand ShowAllScenesCommand => new RelayCommand(_ => SelectedSceneToolbarFilter = "全部", null);

    public bool IsPremiumQuotaVisible => !string.IsNullOrEmpty(PremiumQuotaText);

    public event EventHandler? PremiumQuotaNoticeRequested;

    private void ToggleSelectedPremium()
    {
        if (!EnsureAccountLogin())
        {
            return;
        }

        // The toggled value is computed up front and assigned after the navigation, category, tag,
        // search and toolbar setters. Whatever those setters do to the flag, the toggled value is
        // the one that remains.
        var showSelectedOnly = !_showSelectedPremiumOnly;
        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
        SelectedSidebarCategory = SidebarCategories.FirstOrDefault(item => item.Id == "all");
        SelectedSidebarTags.Clear();
        SearchText = string.Empty;
        SelectedSceneToolbarFilter = ToolbarFilterPremiumText;
        _showSelectedPremiumOnly = showSelectedOnly;
        OnPropertyChanged(nameof(SelectedPremiumLinkText));
        InvalidateSceneFilterCache();
        ApplyCurrentFilter();
        PremiumQuotaNoticeRequested?.Invoke(this, EventArgs.Empty);
        // The quota refresh is started but not awaited here.
        RefreshPremiumQuotaAsync();
    }

    /// <summary>
    /// Text appears only when the cached entitlements belong to the signed-in account, are enabled
    /// and active, both entitlement and license are monthly, and the premium toolbar filter is
    /// active. For example, Used 3, Limit 5 and Remaining 2 give "已选 3／5，剩余 2 套". Used above Limit
    /// switches to the text that keeps past selections.
    /// </summary>
    public string PremiumQuotaText
    {
        get
        {
            if (_premiumAccountId != _accountSession?.Account.AccountId)
            {
                return string.Empty;
            }

            var entitlements = _premiumEntitlements;
            if (entitlements is null || !entitlements.Enabled || !entitlements.Active ||
                entitlements.Plan != LicensePlan.Monthly || _licenseState.Plan != LicensePlan.Monthly ||
                SelectedSceneToolbarFilter != ToolbarFilterPremiumText)
            {
                return string.Empty;
            }

            if (!entitlements.PeriodStartsAtUtc.HasValue)
            {
                return "当前选择周期待核实，请联系客服；历史已选场景仍按有效授权核实。";
            }

            return entitlements.Used <= entitlements.Limit
                ? $"本期精品场景：已选 {entitlements.Used}／{entitlements.Limit}，剩余 {entitlements.Remaining} 套"
                : $"本期已选 {entitlements.Used} 套，剩余 {entitlements.Remaining} 套（历史已选保留）";
        }
    }

    /// <summary>
    /// Guidance appears only when the quota text is visible and the period start is known, and it
    /// is prefixed with a separator.
    /// </summary>
    public string PremiumQuotaGuidance
    {
        get
        {
            if (!IsPremiumQuotaVisible)
            {
                return string.Empty;
            }

            var entitlements = _premiumEntitlements;
            if (entitlements is null || !entitlements.PeriodStartsAtUtc.HasValue)
            {
                return string.Empty;
            }

            return " · " + FormatPremiumQuotaGuidance(entitlements.Used, entitlements.Remaining);
        }
    }

    /// <summary>
    /// Remaining ≤ 0 gives the all-chosen text. Otherwise used 0 gives the first-pick prompt, and
    /// anything else, such as used 2 with remaining 3, gives the pick-another prompt.
    /// </summary>
    private static string FormatPremiumQuotaGuidance(int used, int remaining)
    {
        if (remaining <= 0)
        {
            return "心仪场景已就位，授权有效期内可重复使用。";
        }

        return used == 0 ? "先预览，挑选让你心动的场景。" : "再选一套，为下一次精彩呈现做好准备。";
    }

    /// <summary>
    /// The entitlement's selected ids are compared ignoring case, and a null scene id is treated as
    /// empty. Without that match, the scene needs the premium flag and must pass the access check.
    /// </summary>
    private bool IsSelectedPremiumScene(VirtualSet scene)
    {
        if (_accountSession is null)
        {
            return false;
        }

        var sceneId = scene.CloudSceneId ?? string.Empty;
        if (_premiumAccountId == _accountSession.Account.AccountId &&
            _premiumEntitlements?.SelectedSceneIds.Contains(sceneId, StringComparer.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        return scene.IsPremiumScene && SceneAccessService.CanAccessScene(sceneId);
    }

    /// <summary>
    /// Non-yearly plans defer to the selection rules. Yearly plans count a local download record,
    /// or a downloaded scene that appears in the account's download history. Any exception counts
    /// as not mine.
    /// </summary>
    private bool IsMyPremiumScene(VirtualSet scene)
    {
        if (!scene.IsPremiumScene || _accountSession is null)
        {
            return false;
        }

        if (_licenseState.Plan != LicensePlan.Yearly)
        {
            return IsSelectedPremiumScene(scene);
        }

        try
        {
            var sceneId = scene.CloudSceneId ?? string.Empty;
            if (_premiumDownloads.Contains(_accountSession.Account.AccountId, sceneId))
            {
                return true;
            }

            return scene.IsCloudSceneDownloaded &&
                   _premiumAccountId == _accountSession.Account.AccountId &&
                   _premiumEntitlements?.DownloadHistorySceneIds.Contains(sceneId, StringComparer.OrdinalIgnoreCase) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only a downloaded premium scene for the signed-in account is recorded. When Add reports
    /// true, the scene is also favorited and saved. Filters refresh even if the scene was already
    /// recorded, and failures are logged rather than thrown.
    /// </summary>
    private void RecordPremiumDownload(VirtualSet scene, string accountId)
    {
        if (!scene.IsPremiumScene || !scene.IsCloudSceneDownloaded || _accountSession?.Account.AccountId != accountId)
        {
            return;
        }

        try
        {
            if (_premiumDownloads.Add(accountId, scene.CloudSceneId ?? string.Empty))
            {
                scene.IsFavorite = true;
                _favoriteNames.Add(scene.Name);
                SaveFavorites();
            }
            InvalidateSceneFilterCache();
            RefreshHomeCollections();
            ApplyCurrentFilter();
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "精品下载成功，但本地收藏记录保存失败：" + ex.Message);
        }
    }
}
