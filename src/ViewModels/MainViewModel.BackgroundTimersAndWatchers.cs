/*
 * Keeps the view model's background work running: it saves settings quietly, starts and restarts
 * the timers and file watchers, and runs the client heartbeat with its license and account checks.
 * StartBackgroundRefresh is the entry point. It sets up every watcher and timer and starts the
 * one-time tasks that restore encrypted drives and refresh the account session. Each Configure
 * method stops and replaces what it set up before, so calling it again with new settings is how a
 * change takes effect. The shared cancellation source for the application's lifetime ends the
 * long-running tasks. The flags and gates used here let a heartbeat or status sync start only
 * while no other one is in progress, and let a frozen-account exit start only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using evvoVel.Models;
using evvoVel.Core;
using evvoVel.Services;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Copies the current UI state into the settings object and persists it. Any failure, from a
    /// property or from Save, is logged and never reaches the caller, so it can run after every
    /// small change.
    /// </summary>
    private void SaveSettingsSilently()
    {
        try
        {
            _settings.CalnerelApiUrl = ApiAddress;
            _settings.CalnerelExecutablePath = CalneRelExecutablePath;
            _settings.LicenseServerUrl = LicenseServerUrl;
            // Blank entries are dropped and duplicates that differ only by case are merged, so
            // "D:\Scenes" and "d:\scenes" are stored once. Tags and scene order below are cleaned
            // the same way.
            _settings.LibraryPaths = LibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _settings.MaterialLibraryPaths = MaterialLibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _settings.MyScenesScanPath = MyScenesScanPath;
            // This flag is always written as false, whatever the current in-memory value is.
            _settings.EnableFullDiskVirtualSetScan = false;
            _settings.Tags = AvailableTags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _settings.DefaultImportTarget = DefaultImportTarget;
            _settings.AutoCloseAddInput = AutoCloseAddInput;
            _settings.AutoSwitchAfterImport = AutoSwitchAfterImport;
            _settings.ThumbnailSize = SelectedViewSize;
            _settings.DarkTheme = DarkTheme;
            // Any language other than English is stored as "zh-CN".
            _settings.Language = IsEnglish ? "en-US" : "zh-CN";
            _settings.ShowSidebarLicenseCard = IsSidebarLicenseCardVisible;
            _settings.EnableFolderWatcher = EnableFolderWatcher;
            _settings.AutoScanIntervalSeconds = ParseScanInterval(SelectedAutoScanInterval);
            _settings.SidebarTagsListHeight = SidebarTagsListHeight;
            _settings.SidebarCatalogTitle = SidebarCatalogTitle;
            _settings.SidebarCatalogExpanded = IsSidebarCatalogExpanded;
            _settings.SceneLibraryPanelHeight = SceneLibraryPanelHeight;
            _settings.MaterialLibraryPanelHeight = MaterialLibraryPanelHeight;
            _settings.MaterialLibraryExpanded = IsMaterialLibraryExpanded;
            _settings.SceneOrder = _sceneOrder.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The order list keeps the id of every sidebar item of any kind, while the category
            // list on the next line keeps only items whose Kind is Category.
            _settings.SidebarCategoryOrder = SidebarCategories.Select(item => item.Id).Where(id => !string.IsNullOrWhiteSpace(id)) .ToList();
            _settings.SidebarCategories = SidebarCategories.Where(item => item.Kind == SidebarListItemKind.Category).Select(item => new SidebarCategorySetting { Id = item.Id, Title = item.Title, IconGlyph = GetSidebarCategoryIconGlyph(item.Id, item.Title), FilterLabel = item.FilterLabel, LibraryFolderName = item.LibraryFolderName }).ToList();
            _settings.SceneToolbarFilterOrder = SceneToolbarFilters.ToList();
            _settings.MaterialToolbarCategoryOrder = MaterialCategories.Where(IsMovableMaterialToolbarCategory).Select(item => item.Id).ToList();
            // Any log mode other than the debug text is stored as "Simple".
            _settings.LogMode = SelectedLogMode == LogModeDebugText ? "Debug" : "Simple";
            _settingsService.Save(_settings);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"保存设置失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Starts all background work in order. The folder watcher is set up before the encrypted
    /// restore and the missing-scene check. The encrypted restore and the delayed account refresh
    /// are started without being awaited.
    /// </summary>
    public void StartBackgroundRefresh()
    {
        ConfigureFolderWatcher();
        // Started in the background so the UI thread is not blocked. The same cached task is later
        // awaited by StartEncryptedDrivePreparation.
        _ = StartEncryptedSceneRestore();
        RefreshMissingLocalScenesAsync("启动轻量校验");
        ConfigureMaterialLibraryWatcher();
        ConfigureAutoScanTimer();
        ConfigureCloudSceneRefreshTimer();
        ConfigureRelativeTimeTimer();
        ConfigureCalneRelStatusTimer();
        ConfigureClientHeartbeatTimer();
        ConfigureAnnouncementRefreshTimer();
        ConfigureEntitlementRefreshTimer();
        _ = RefreshAccountSessionAfterStartupAsync();
    }

    /// <summary>The protected sessions and container volumes kept from the last run are mounted once.</summary>
    private Task StartEncryptedSceneRestore()
    {
        // The lock together with ??= creates the task at most once. Every later caller, including
        // drive preparation, gets the same task back.
        lock (_encryptedRestoreSync)
        {
            return _encryptedRestoreTask ??= Task.Run(async () =>
            {
                try
                {
                    // Sessions are restored before mounts. Cancellation at shutdown is swallowed
                    // quietly, while other failures only log a warning.
                    await _workspaceManager.RestorePersistentSessionsAsync(_applicationLifetimeCts.Token);
                    OblevikMountRegistry.Shared.RestorePersistedMounts();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    AppendLog("WARN", "恢复加密场景安全虚拟盘失败：" + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// After a scan, the most recently used protected scenes are put on the secure drive ahead of
    /// their import, once per run.
    /// </summary>
    private Task StartEncryptedDrivePreparation()
    {
        // The task is cached under its own lock, so a second scan in the same run returns the
        // first preparation instead of starting a new one.
        lock (_encryptedDrivePreparationSync)
        {
            if (_encryptedDrivePreparationTask is { } started)
            {
                return started;
            }

            // Candidates are read on the calling thread before Task.Run, so the background work
            // sees that snapshot.
            var candidates = GetStartupEncryptedScenes();
            return _encryptedDrivePreparationTask = Task.Run(async () =>
            {
                try
                {
                    // Waits for the restore first so that priming never overlaps with re-mounting
                    // the previous run's volumes.
                    await StartEncryptedSceneRestore();
                    await _workspaceManager.PrimeEncryptedScenesAsync(candidates, _applicationLifetimeCts.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    AppendLog("WARN", "预备加密场景安全虚拟盘失败：" + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// Waits 12 seconds after startup before refreshing the account session. If the application
    /// closes during that wait, the cancellation ends the method quietly.
    /// </summary>
    private async Task RefreshAccountSessionAfterStartupAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(12), _applicationLifetimeCts.Token);
            await RefreshAccountSessionAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Merges cloud scenes from the previous list into a fresh scan result. A local scene at the
    /// same folder path (case-insensitive) gains the cloud metadata. Otherwise the cached scene is
    /// added unless a scene with the same cloud id is already present.
    /// </summary>
    private void AppendCachedCloudScenes(List<VirtualSet> scenes)
    {
        foreach (VirtualSet cachedCloudScene in _allVirtualSets.Where(item => item.IsCloudScene))
        {
            VirtualSet? existing = scenes.FirstOrDefault(item => string.Equals(item.FolderPath, cachedCloudScene.FolderPath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Metadata is copied only onto a local entry that is not yet marked as cloud. An
                // entry already marked keeps its own values.
                if (!existing.IsCloudScene)
                {
                    existing.IsCloudScene = true;
                    existing.CloudSceneId = cachedCloudScene.CloudSceneId;
                    existing.CloudSceneFileName = cachedCloudScene.CloudSceneFileName;
                    existing.CloudSceneSize = cachedCloudScene.CloudSceneSize;
                    existing.CloudSceneSha256 = cachedCloudScene.CloudSceneSha256;
                    existing.IsPremiumScene = cachedCloudScene.IsPremiumScene;
                    existing.IsCloudHot = cachedCloudScene.IsCloudHot;
                    existing.IsCloudSceneDownloaded = cachedCloudScene.IsCloudSceneDownloaded;
                }

                continue;
            }

            // By this point no scene shares the folder path. So with a blank cloud id the path
            // check finds nothing and the cached scene is always added; with an id, only an id
            // match keeps it out.
            bool alreadyPresent = string.IsNullOrWhiteSpace(cachedCloudScene.CloudSceneId)
                ? scenes.Any(item => string.Equals(item.FolderPath, cachedCloudScene.FolderPath, StringComparison.OrdinalIgnoreCase))
                : scenes.Any(item => string.Equals(item.CloudSceneId, cachedCloudScene.CloudSceneId, StringComparison.OrdinalIgnoreCase));
            if (!alreadyPresent)
            {
                scenes.Add(cachedCloudScene);
            }
        }
    }

    /// <summary>
    /// Maps each .rsvs file name to its full path under root, searching all subfolders. A missing
    /// root gives an empty index.
    /// </summary>
    private static Dictionary<string, string> BuildLocalPackageFileNameIndex(string root)
    {
        Dictionary<string, string> index = new(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root))
        {
            return index;
        }

        try
        {
            foreach (string package in Directory.EnumerateFiles(root, "*.rsvs", SearchOption.AllDirectories))
            {
                // TryAdd keeps the first path found for a file name, so later files with the same
                // name in other folders are ignored.
                index.TryAdd(Path.GetFileName(package), package);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return index;
    }

    /// <summary>
    /// Turns a cloud file name into the matching local package name. For example,
    /// "Forest.bundle.zip" loses ".zip", then ".bundle", and gives "Forest.rsvs"; "Forest.zip"
    /// gives "Forest.rsvs" as well.
    /// </summary>
    private static string GetCloudPackageFileName(string cloudFileName)
    {
        string packageName = Path.GetFileNameWithoutExtension(cloudFileName);
        if (packageName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
        {
            packageName = packageName[..^".bundle".Length];
        }

        return packageName + ".rsvs";
    }

    private void ConfigureClientHeartbeatTimer()
    {
        // Stops the old timer before replacing it, so reconfiguring never leaves two heartbeat
        // timers ticking.
        _clientHeartbeatTimer?.Stop();
        _clientHeartbeatTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = ClientHeartbeatSchedule.Interval
        };
        _clientHeartbeatTimer.Tick += async (_, _) => await SendClientHeartbeatAsync();
        _clientHeartbeatTimer.Start();
    }

    /// <summary>
    /// Sends one heartbeat for the current session and acts on the returned entitlement. It also
    /// reports security events that are waiting to be sent.
    /// </summary>
    private async Task SendClientHeartbeatAsync()
    {
        AccountSession? session = _accountSession;
        // Skips the heartbeat when there is no valid session or token, when a forced exit has
        // already begun, or when the schedule refuses to begin one for this token. Because this
        // return comes before the try, Complete in the finally runs only for a heartbeat that
        // actually began.
        if (session?.IsValid(DateTime.UtcNow) != true || string.IsNullOrWhiteSpace(session.Token)
            || Volatile.Read(ref _forcedAccountExitStarted) != 0
            || !_clientHeartbeatSchedule.TryBegin(session.Token))
        {
            return;
        }

        // Restarting the timer resets its countdown, so the next tick comes a full interval after
        // this send rather than soon after it.
        if (_clientHeartbeatTimer?.IsEnabled == true)
        {
            _clientHeartbeatTimer.Stop();
            _clientHeartbeatTimer.Start();
        }

        try
        {
            LicenseEntitlementApiResponse? entitlement = await _licenseApiClient.SendClientHeartbeatAsync(
                LicenseServerUrl,
                session.Token,
                MachineFingerprintService.GetMachineHash(),
                GetApplicationVersionText(),
                _clientInstanceId,
                _licenseState.IsOfflineAuthorization ? _licenseState.LicenseId : null);
            // If the user logged out or switched accounts while the request was running, the reply
            // belongs to the old token and is discarded.
            if (!string.Equals(_accountSession?.Token, session.Token, StringComparison.Ordinal))
            {
                return;
            }

            if (entitlement != null)
            {
                // A forced logout, a forced exit or a FROZEN status (case-insensitive) starts the
                // shutdown path instead of applying the entitlement.
                if (entitlement.ForceLogout || entitlement.ForceExit || string.Equals(entitlement.AccountStatus, "FROZEN", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleFrozenAccountAsync(entitlement);
                    return;
                }

                ApplyHeartbeatEntitlement(entitlement);
            }

            // Reporting runs only after a heartbeat succeeded, and it uses the token captured at
            // the start.
            await ReportProtectedDriveSecurityEventsAsync(session.Token);
        }
        catch (Exception ex)
        {
            DateTime now = DateTime.UtcNow;
            // Log throttling: the same error message is logged at most once every 5 minutes, but a
            // new message is logged at once.
            if (!string.Equals(_lastHeartbeatFailureMessage, ex.Message, StringComparison.Ordinal)
                || now - _lastHeartbeatFailureLogUtc >= TimeSpan.FromMinutes(5))
            {
                _lastHeartbeatFailureMessage = ex.Message;
                _lastHeartbeatFailureLogUtc = now;
                AppendLog("DEBUG", $"客户端在线心跳暂未同步：{ex.Message}");
            }
        }
        finally
        {
            _clientHeartbeatSchedule.Complete();
        }
    }

    /// <summary>
    /// Drains queued security events, passing 20 to Drain, and keeps only the scene-export events.
    /// It returns early when none remain.
    /// </summary>
    private async Task ReportProtectedDriveSecurityEventsAsync(string accountToken)
    {
        var events = ProtectedDriveSecurityEventMonitor.Drain(20)
            .Where(item => string.Equals(item.EventType, "PROTECTED_SCENE_EXPORT_DETECTED", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (events.Count == 0)
        {
            return;
        }

        try
        {
            await _licenseApiClient.ReportProtectedDriveSecurityEventsAsync(
                LicenseServerUrl,
                accountToken,
                MachineFingerprintService.GetMachineHash(),
                GetApplicationVersionText(),
                events);
            AppendLog("WARN", $"已向后台上报 {events.Count} 条疑似场景导出记录。");
        }
        catch
        {
            // When the report fails, the filtered events are put back in the queue so a later
            // heartbeat can send them again.
            ProtectedDriveSecurityEventMonitor.Requeue(events);
        }
    }

    private async Task HandleFrozenAccountAsync(LicenseEntitlementApiResponse entitlement)
    {
        // The atomic exchange lets only the first caller go on. The heartbeat also reads this flag
        // and stops sending once it is set.
        if (Interlocked.Exchange(ref _forcedAccountExitStarted, 1) != 0)
        {
            return;
        }

        _clientHeartbeatTimer?.Stop();
        AppendLog("WARN", string.IsNullOrWhiteSpace(entitlement.Message) ? "当前账号已被冻结，正在安全退出客户端。" : entitlement.Message);
        // Closing calneRel first, when the server asks for it, comes before logout and before the
        // encrypted drive is shut down.
        if (entitlement.CloseCalnerel)
        {
            await CloseCalnerelForFrozenAccountAsync();
        }

        await AccountCenterViewModel.LogoutAsync();
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // A clean shutdown gets 4 seconds. If it fails, a forced release gets 2 seconds, and
            // errors from that step are ignored so the exit still goes ahead.
            await ShutdownEncryptedDriveForExitAsync(cancellation.Token);
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "冻结退出时释放安全虚拟盘失败：" + ex.Message);
            try
            {
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ForceReleaseEncryptedDriveForExitAsync(cancellation.Token);
            }
            catch
            {
            }
        }

        // Exit is signalled through the event, which may have no subscriber. Whoever handles it
        // decides how the application closes.
        ForcedApplicationExitRequested?.Invoke();
    }

    /// <summary>
    /// For every process with either name, it asks the main window to close, waits up to 3 seconds,
    /// then kills the whole process tree if the process is still running. An exception for one
    /// process is logged, and the loop moves on to the next process.
    /// </summary>
    private async Task CloseCalnerelForFrozenAccountAsync()
    {
        foreach (string processName in new[] { "calneRel64", "calneRel" })
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        if (!process.HasExited && process.CloseMainWindow())
                        {
                            // WaitAsync with a timeout throws when the time runs out. That
                            // exception goes to the catch below.
                            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
                        }

                        if (!process.HasExited)
                        {
                            process.Kill(entireProcessTree: true);
                            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2));
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog("WARN", "冻结账号时关闭 calneRel 失败：" + ex.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates the stored license from a heartbeat entitlement, using the status text
    /// case-insensitively. It saves and rebinds only when something is worth recording.
    /// </summary>
    private void ApplyHeartbeatEntitlement(LicenseEntitlementApiResponse entitlement)
    {
        DateTime now = DateTime.UtcNow;
        string status = entitlement.Status;
        // Revocation counts only when it names the license held here. The state is saved once;
        // later REVOKED replies change nothing.
        if (string.Equals(status, "REVOKED", StringComparison.OrdinalIgnoreCase)
            && string.Equals(entitlement.LicenseId, _licenseState.LicenseId, StringComparison.OrdinalIgnoreCase))
        {
            if (!_licenseState.IsRevoked)
            {
                _licenseState.IsRevoked = true;
                _licenseState.RevokedAtUtc = now;
                _licenseState.ServerStatus = "REVOKED";
                _licenseState.LastValidatedAtUtc = now;
                _licenseService.Save(_licenseState);
                RefreshLicenseBindings();
                AppendLog("WARN", "授权已被服务端撤销，当前账号不可继续使用。");
            }

            return;
        }

        if (string.Equals(status, "EXPIRED", StringComparison.OrdinalIgnoreCase))
        {
            // For EXPIRED, only the validation time is refreshed, and at most once an hour.
            if ((now - _licenseState.LastValidatedAtUtc).TotalHours >= 1)
            {
                _licenseState.LastValidatedAtUtc = now;
                _licenseService.Save(_licenseState);
                RefreshLicenseBindings();
            }

            return;
        }

        if (string.Equals(status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            if (_accountSession != null)
            {
                SceneAccessService.RefreshAsync(LicenseServerUrl, _accountSession, true);
            }

            // Example: if the license was last validated at 10:00 and nothing about the device
            // changed, a heartbeat at 10:40 saves nothing, while one at 11:00 saves.
            bool needsRefresh = (now - _licenseState.LastValidatedAtUtc).TotalHours >= 1;
            // Device changes count only for a server-issued license whose id matches the
            // entitlement. Then a difference in action, used count or binding forces a save
            // straight away.
            bool deviceChanged = _licenseState.IsServerIssued
                && string.Equals(entitlement.LicenseId, _licenseState.LicenseId, StringComparison.OrdinalIgnoreCase)
                && (_licenseState.DeviceAction != entitlement.DeviceAction
                    || _licenseState.UsedDevices != entitlement.UsedDevices
                    || _licenseState.DeviceBound != entitlement.DeviceBound);
            if (needsRefresh || deviceChanged)
            {
                _licenseState.LastValidatedAtUtc = now;
                if (_licenseState.IsServerIssued
                    && string.Equals(entitlement.LicenseId, _licenseState.LicenseId, StringComparison.OrdinalIgnoreCase))
                {
                    _licenseState.DeviceAction = entitlement.DeviceAction;
                    _licenseState.UsedDevices = entitlement.UsedDevices;
                    _licenseState.DeviceBound = entitlement.DeviceBound;
                }

                _licenseService.Save(_licenseState);
                RefreshLicenseBindings();
            }
        }
    }

    /// <summary>
    /// Updates the relative "last used" text of recent scenes once right away and then every
    /// minute.
    /// </summary>
    private void ConfigureRelativeTimeTimer()
    {
        _relativeTimeTimer?.Stop();
        _relativeTimeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _relativeTimeTimer.Tick += (_, _) => RefreshRecentRelativeTimes();
        _relativeTimeTimer.Start();
        RefreshRecentRelativeTimes();
    }

    /// <summary>
    /// The first status check comes 12 seconds after start, and later checks every 5 seconds. The
    /// firstTick flag is captured by the handler, so the interval changes only once for each timer
    /// created here.
    /// </summary>
    private void ConfigureCalneRelStatusTimer()
    {
        _calnerelStatusTimer?.Stop();
        _calnerelStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        bool firstTick = true;
        _calnerelStatusTimer.Tick += async (_, _) =>
        {
            if (firstTick)
            {
                firstTick = false;
                _calnerelStatusTimer.Interval = TimeSpan.FromSeconds(5);
            }
            await SyncCalneRelStatusAsync();
        };
        _calnerelStatusTimer.Start();
    }

    private async Task SyncCalneRelStatusAsync()
    {
        // Because of short-circuiting, the gate is only tried when no sync, launch or import is
        // running. WaitAsync(0) never blocks, so a busy gate just skips this tick. The finally
        // releases the gate only on paths that acquired it.
        if (_isSyncingCalneRelStatus || IsLaunchingCalneRel || IsImporting || !await _calnerelOperationGate.WaitAsync(0))
        {
            return;
        }

        _isSyncingCalneRelStatus = true;
        try
        {
            ApplyLicensePersistenceState(_licenseState.IsActive(DateTime.UtcNow));
            // When the process is not running, the status is reset to disconnected. The
            // assignments run only when something actually differs from that state.
            if (!_calnerelApi.IsProcessRunning())
            {
                if (CalneRelStatus.State != CalneRelConnectionState.Disconnected
                    || !string.IsNullOrWhiteSpace(CalneRelStatus.Version)
                    || !string.IsNullOrWhiteSpace(CalneRelStatus.VideoFormat))
                {
                    CalneRelStatus.State = CalneRelConnectionState.Disconnected;
                    CalneRelStatus.Version = string.Empty;
                    CalneRelStatus.VideoFormat = string.Empty;
                }

                return;
            }

            StartCalneRelImportUiWarmup();

            using CancellationTokenSource probeCancellation = new(TimeSpan.FromMilliseconds(1200));
            if (CalneRelStatus.State == CalneRelConnectionState.Connected)
            {
                // A full refresh is needed when version or video format is missing, or when the
                // metadata is more than 30 seconds old. Otherwise a cheap availability probe is
                // enough.
                bool needsApiProof = string.IsNullOrWhiteSpace(CalneRelStatus.Version) || string.IsNullOrWhiteSpace(CalneRelStatus.VideoFormat)
                    || DateTime.UtcNow - _lastCalneRelMetadataRefreshUtc > TimeSpan.FromSeconds(30);
                if (needsApiProof)
                {
                    await RefreshCalneRelStatusAsync(probeCancellation.Token);
                    return;
                }

                if (!await _calnerelApi.IsApiAvailableAsync(probeCancellation.Token))
                {
                    // After a failed probe the API client is rebuilt. The refresh gets a fresh
                    // 1200 ms, since the first budget may already be used up.
                    RecreateCalneRelApi();
                    using CancellationTokenSource recoveryCancellation = new(TimeSpan.FromMilliseconds(1200));
                    await RefreshCalneRelStatusAsync(recoveryCancellation.Token);
                }
            }
            else
            {
                await RefreshCalneRelStatusAsync(probeCancellation.Token);
            }
        }
        catch
        {
            // Errors are swallowed. The status is reset only if the process has actually gone
            // away, so a transient error does not show a running process as disconnected.
            if (!_calnerelApi.IsProcessRunning())
            {
                CalneRelStatus.State = CalneRelConnectionState.Disconnected;
                CalneRelStatus.Version = string.Empty;
                CalneRelStatus.VideoFormat = string.Empty;
                _lastCalneRelMetadataRefreshUtc = DateTime.MinValue;
            }
        }
        finally
        {
            _isSyncingCalneRelStatus = false;
            _ = _calnerelOperationGate.Release();
        }
    }

    /// <summary>
    /// Starts a single warmup of the import UI in the background. A non-null task field blocks
    /// repeats, and clearing it after a failure allows the next status sync to try again.
    /// </summary>
    private void StartCalneRelImportUiWarmup()
    {
        if (_applicationLifetimeCts.IsCancellationRequested || !_calnerelApi.IsProcessRunning() || _calnerelImportUiWarmupTask != null)
        {
            return;
        }

        _calnerelImportUiWarmupTask = Task.Run(async () =>
        {
            try
            {
                // Waits 1.2 seconds before warming up, and shutdown can cancel that wait.
                await Task.Delay(TimeSpan.FromMilliseconds(1200), _applicationLifetimeCts.Token).ConfigureAwait(false);
                await WarmUpCalneRelImportUiCoreAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_applicationLifetimeCts.IsCancellationRequested)
            {
            }
        }, _applicationLifetimeCts.Token);
    }

    private async Task WarmUpCalneRelImportUiCoreAsync()
    {
        Stopwatch timer = Stopwatch.StartNew();
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_applicationLifetimeCts.Token);
            // The linked source ends the warmup after 8 seconds or when the application closes,
            // whichever comes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            if (await _calnerelApi.WarmUpImportUiAsync(timeout.Token).ConfigureAwait(false))
            {
                AppendLog("INFO", $"calneRel 无感导入入口已预热，耗时 {timer.ElapsedMilliseconds} ms。");
            }
            else
            {
                // When the API reports that warmup did not succeed, the field is cleared so a
                // later status sync can retry.
                _calnerelImportUiWarmupTask = null;
            }
        }
        catch (OperationCanceledException) when (_applicationLifetimeCts.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            _calnerelImportUiWarmupTask = null;
            AppendLog("WARN", "calneRel 无感导入入口预热超时，将在首次导入时自动重试。");
        }
        catch (Exception ex)
        {
            _calnerelImportUiWarmupTask = null;
            AppendLog("WARN", $"calneRel 无感导入入口预热失败：{ex.Message}");
        }
    }

    private void RefreshRecentRelativeTimes()
    {
        foreach (VirtualSet scene in RecentScenes)
        {
            scene.RefreshRelativeLastUsedText();
        }
    }

    #region 本地场景库文件夹监控

    /// <summary>
    /// Tears down all library watchers and pending change state, then builds one recursive watcher
    /// per existing, distinct path. The paths are the library paths, the My Scenes path and, when
    /// the full-disk scan is on, the cached scene parent directories.
    /// </summary>
    private void ConfigureFolderWatcher()
    {
        _folderChangeScanTimer?.Stop();
        _lightweightSceneChangeTimer?.Stop();
        // Clearing pending paths and the reason stops changes queued for the old watchers from
        // triggering scans after reconfiguring.
        _pendingLightweightScenePaths.Clear();
        _pendingFolderChangeReason = string.Empty;
        foreach (FileSystemWatcher watcher in _libraryWatchers)
        {
            watcher.Dispose();
        }

        _libraryWatchers.Clear();
        if (!EnableFolderWatcher)
        {
            return;
        }

        IEnumerable<string> requestedPaths = LibraryPaths.Append(MyScenesScanPath);
        IReadOnlyList<string> sceneParentDirectories = EnableFullDiskVirtualSetScan
            ? FullDiskVirtualSetLocator.GetCachedSceneParentDirectories()
            : Array.Empty<string>();
        foreach (string path in requestedPaths
            .Concat(sceneParentDirectories)
            .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            try
            {
                FileSystemWatcher watcher = new(path)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.DirectoryName
                        | NotifyFilters.Size
                        | NotifyFilters.LastWrite
                        | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };
                watcher.Created += OnLibraryFolderChanged;
                watcher.Deleted += OnLibraryFolderChanged;
                watcher.Changed += OnLibraryFolderChanged;
                watcher.Renamed += OnLibraryFolderRenamed;
                watcher.Error += OnLibraryWatcherError;
                // A watcher that fails to start is logged and skipped, and the rest are still
                // created.
                _libraryWatchers.Add(watcher);
                AppendLog("INFO", $"文件夹监控已启动：{path}");
            }
            catch (Exception ex)
            {
                AppendLog("ERROR", $"文件夹监控启动失败：{path} ({ex.Message})");
            }
        }

        // The folder-change timer is set up only when at least one watcher is running.
        if (_libraryWatchers.Count > 0)
        {
            EnsureFolderChangeScanTimer();
        }
    }
    #endregion

    #region 切换场景库时的自动扫描

    private void OnLibraryPathsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The suppression flag lets bulk updates of the path list skip this handler.
        if (_suppressLibraryPathCollectionChanged)
        {
            return;
        }

        OnPropertyChanged(nameof(ScanLibraryPath));
        OnPropertyChanged(nameof(PrimaryLibraryPath));
        // Settings are saved before the watchers are rebuilt and the scan starts, so the new path
        // list is stored even if the scan fails. The scan is not awaited.
        SaveSettingsSilently();
        ConfigureFolderWatcher();
        ScanVirtualSetsAsync("场景库扫描路径数量已变化");
    }

    #endregion

    #region 自动扫描计时器

    private void ConfigureAutoScanTimer()
    {
        _autoScanTimer?.Stop();
        _autoScanTimer = null;
        // A parsed interval of zero or less turns auto-scan off, leaving the timer null.
        int intervalSeconds = ParseScanInterval(SelectedAutoScanInterval);
        if (intervalSeconds <= 0)
        {
            return;
        }

        _autoScanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(intervalSeconds) };
        _autoScanTimer.Tick += async (_, _) => await ScanVirtualSetsAsync("自动扫描");
        _autoScanTimer.Start();
    }

    #endregion


    /// <summary>
    /// Rebuilds material library watchers the same way as the scene library watchers. The only
    /// differences are that size changes are not watched and successful starts are not logged.
    /// </summary>
    private void ConfigureMaterialLibraryWatcher()
    {
        foreach (FileSystemWatcher watcher in _materialLibraryWatchers)
        {
            watcher.Dispose();
        }

        _materialLibraryWatchers.Clear();
        // The pending material change timer is stopped, so changes seen by the old watchers do not
        // fire after they are disposed.
        _materialChangeScanTimer?.Stop();
        if (!EnableFolderWatcher)
        {
            return;
        }

        var paths = GetMaterialLibraryPaths()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (string path in paths)
        {
            try
            {
                FileSystemWatcher watcher = new(path)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.DirectoryName
                        | NotifyFilters.LastWrite
                        | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };
                watcher.Created += OnMaterialFolderChanged;
                watcher.Deleted += OnMaterialFolderChanged;
                watcher.Changed += OnMaterialFolderChanged;
                watcher.Renamed += OnMaterialFolderRenamed;
                watcher.Error += OnMaterialWatcherError;
                _materialLibraryWatchers.Add(watcher);
            }
            catch (Exception ex)
            {
                AppendLog("WARN", $"素材库监控启动失败：{path} ({ex.Message})");
            }
        }
    }
}
