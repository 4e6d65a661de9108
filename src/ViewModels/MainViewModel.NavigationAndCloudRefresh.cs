/*
 * Drives scene-library navigation (toolbar filters, quick tags, home tags, paging) and the
 * account-change and cloud-refresh flow of the main view model. The navigation handlers reset the
 * shared filter fields (_showHotOnly, _showFavoriteOnly, _selectedSidebarCategoryFilter,
 * SelectedSidebarTags, SelectedTagFilter) and then call ApplyCurrentFilter, often also asking the
 * view to scroll through ScenePageNavigationRequested. A session change clears premium state,
 * updates settings and the trial binding, then starts entitlement sync and cloud scene refresh
 * without awaiting them. The startup, post-login and post-activation refreshes each wait on
 * _cloudSceneRefreshGate, so they run one at a time. SyncCloudEntitlementsAsync takes no gate
 * itself and runs inside those holders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Merges bursts of calls into one refresh at Background priority. Each call bumps the
    /// generation, but only a call made while nothing is pending queues a callback. For example,
    /// three quick calls give generations 1, 2 and 3, and only the first queues. The callback sees
    /// 1 != 3, so it requeues, capturing generation 4. That second callback refreshes once, unless
    /// newer calls arrive before it runs.
    /// </summary>
    private void ScheduleSceneFilterRefresh()
    {
        var generation = ++_sceneFilterGeneration;
        if (_sceneFilterRefreshPending)
        {
            return;
        }

        _sceneFilterRefreshPending = true;
        // Dispatcher.CurrentDispatcher is the dispatcher of the calling thread, so the callback
        // runs on whichever thread scheduled it.
        Dispatcher.CurrentDispatcher.BeginInvoke(() =>
        {
            if (generation != _sceneFilterGeneration)
            {
                _sceneFilterRefreshPending = false;
                ScheduleSceneFilterRefresh();
                return;
            }

            _sceneFilterRefreshPending = false;
            // A new filter result always restarts at page 1, and the view is asked to scroll to
            // offset 0.
            CurrentScenePage = 1;
            ApplyCurrentFilter();
            ScenePageNavigationRequested?.Invoke(0);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Resets every other filter to its neutral state and then applies just the chosen toolbar
    /// filter. The batching flag stays raised while the fields change and is lowered in finally
    /// even if a step throws. The single refresh happens after the try block. Backing fields are
    /// written directly, and change notifications are raised by hand only when a value actually
    /// differs.
    /// </summary>
    private void ApplySceneToolbarFilter(string filter)
    {
        _isBatchingSceneFilterChange = true;
        try
        {
            _showHotOnly = false;
            _showFavoriteOnly = false;
            _selectedSidebarCategoryFilter = string.Empty;
            SelectedSidebarTags.Clear();
            if (!string.Equals(_selectedTagFilter, AllTagsText, StringComparison.OrdinalIgnoreCase))
            {
                _selectedTagFilter = AllTagsText;
                OnPropertyChanged(nameof(SelectedTagFilter));
            }

            // The "all" catalog is selected only if it exists and is not already the selected
            // instance, so it is compared by reference.
            var allCatalog = SidebarCategories.FirstOrDefault(item => item.Id == "all");
            if (allCatalog != null && !ReferenceEquals(_selectedSidebarCategory, allCatalog))
            {
                _selectedSidebarCategory = allCatalog;
                OnPropertyChanged(nameof(SelectedSidebarCategory));
                OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
            }

            // The "latest" filter also forces the sort option to "Recent". Other filters keep the
            // current sort.
            if (string.Equals(filter, ToolbarFilterLatestText, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_selectedSortOption, "Recent", StringComparison.OrdinalIgnoreCase))
            {
                _selectedSortOption = "Recent";
                OnPropertyChanged(nameof(SelectedSortOption));
            }

            // Only the recent filter targets the "recent" navigation item; every other filter
            // targets "library". If the item id is not found, the current navigation is kept.
            var targetNavigationId = string.Equals(filter, ToolbarFilterRecentText, StringComparison.OrdinalIgnoreCase)
                ? "recent"
                : "library";
            SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == targetNavigationId) ?? SelectedNavigation;

            // Filters matched by no case, such as the latest or recent ones, leave all filters
            // cleared. The category cases copy the filter text itself into the category filter.
            switch (filter)
            {
                case "我的场景":
                    _selectedSidebarCategoryFilter = "我的场景";
                    break;
                case ToolbarFilterHotText:
                    _showHotOnly = true;
                    break;
                case ToolbarFilterFavoriteText:
                    _showFavoriteOnly = true;
                    break;
                case ToolbarFilterNewsText:
                case ToolbarFilterTechText:
                case ToolbarFilterSportsText:
                case ToolbarFilterWeatherText:
                case ToolbarFilterGeneralText:
                case ToolbarFilterEducationText:
                    _selectedSidebarCategoryFilter = filter;
                    break;
            }
        }
        finally
        {
            _isBatchingSceneFilterChange = false;
        }

        // These steps run once, after batching ends, so one filter pass covers all the field
        // changes above.
        CurrentScenePage = 1;
        ApplyCurrentFilter();
        ScenePageNavigationRequested?.Invoke(0);
        AppendLog("INFO", $"场景库筛选：{filter}");
    }

    /// <summary>
    /// In material-library view, paging uses the material counters. "prev" and "next" step by one,
    /// and a non-ellipsis button jumps to its page. Ellipsis buttons and unknown parameters keep
    /// the current page.
    /// </summary>
    private void OnNavigateScenePage(object? parameter)
    {
        if (IsMaterialLibraryView)
        {
            var materialPage = parameter switch
            {
                string stringDirection when stringDirection.Equals("prev", StringComparison.OrdinalIgnoreCase) => _currentMaterialPage - 1,
                string stringDirection when stringDirection.Equals("next", StringComparison.OrdinalIgnoreCase) => _currentMaterialPage + 1,
                ScenePaginationButton { IsEllipsis: false, PageNumber: { } pageNumber } => pageNumber,
                ScenePaginationButton => _currentMaterialPage,
                _ => _currentMaterialPage
            };
            // Math.Clamp needs _totalMaterialPages to be at least 1. For example, "next" on page 5
            // of 5 gives 6, which clamps back to 5.
            _currentMaterialPage = Math.Clamp(materialPage, 1, _totalMaterialPages);
            RefreshPagedMaterialAssets();
            // The scroll target is the first item index of the page: page 4 with a page size of 24
            // gives (4 - 1) * 24 = 72.
            ScenePageNavigationRequested?.Invoke((_currentMaterialPage - 1) * GetSelectedScenePageSize());
            return;
        }

        // Scene paging also accepts a raw int page. Range handling is left to GoToScenePage.
        var page = parameter switch
        {
            ScenePaginationButton { IsEllipsis: false, PageNumber: { } pageNumber } => pageNumber,
            string stringDirection when stringDirection.Equals("prev", StringComparison.OrdinalIgnoreCase) => CurrentScenePage - 1,
            string stringDirection when stringDirection.Equals("next", StringComparison.OrdinalIgnoreCase) => CurrentScenePage + 1,
            int pageValue => pageValue,
            _ => CurrentScenePage
        };

        GoToScenePage(page);
    }

    /// <summary>
    /// Parameters that are not a SidebarListItem, and unknown ids, are ignored. Unlike the toolbar
    /// path, these branches set SelectedTagFilter through its property and do not reset the page or
    /// raise a scroll request.
    /// </summary>
    private void OnActivateQuickTag(object? parameter)
    {
        if (parameter is not SidebarListItem item)
        {
            return;
        }

        switch (item.Id)
        {
            case "new":
                _showHotOnly = false;
                _showFavoriteOnly = false;
                // "new" is expressed as a category filter equal to QuickTagNewText, not as a
                // separate flag.
                _selectedSidebarCategoryFilter = QuickTagNewText;
                SelectedSidebarTags.Clear();
                SelectedTagFilter = AllTagsText;
                SelectedNavigation = NavigationItems.FirstOrDefault(navigationItem => navigationItem.Id == "library") ?? SelectedNavigation;
                ApplyCurrentFilter();
                AppendLog("INFO", "快捷标签：新建");
                break;
            case "hot":
                OnShowMoreHotScenes(null);
                break;
            case "favorite":
                _showHotOnly = false;
                _showFavoriteOnly = false;
                _selectedSidebarCategoryFilter = string.Empty;
                SelectedSidebarTags.Clear();
                SelectedTagFilter = AllTagsText;
                SelectedNavigation = NavigationItems.FirstOrDefault(navigationItem => navigationItem.Id == "favorites") ?? SelectedNavigation;
                ApplyCurrentFilter();
                AppendLog("INFO", "快捷标签：收藏");
                break;
            case "recent":
                _showHotOnly = false;
                _showFavoriteOnly = false;
                _selectedSidebarCategoryFilter = string.Empty;
                SelectedSidebarTags.Clear();
                SelectedTagFilter = AllTagsText;
                SelectedNavigation = NavigationItems.FirstOrDefault(navigationItem => navigationItem.Id == "recent") ?? SelectedNavigation;
                ApplyCurrentFilter();
                AppendLog("INFO", "快捷标签：最近使用");
                break;
        }
    }

    /// <summary>
    /// Accepts either a HomeTagSummary or a plain string. A tag that is blank after
    /// NormalizeDisplayTag does nothing, so no filters are cleared.
    /// </summary>
    private void OnSelectHomeTag(object? parameter)
    {
        var tagName = parameter switch
        {
            HomeTagSummary summary => summary.Name,
            string value => value,
            _ => string.Empty
        };
        tagName = NormalizeDisplayTag(tagName);

        if (string.IsNullOrWhiteSpace(tagName))
        {
            return;
        }

        _showHotOnly = false;
        _showFavoriteOnly = false;
        _selectedSidebarCategoryFilter = string.Empty;
        SelectedSidebarTags.Clear();
        // The sidebar tag set is cleared first, so the library shows exactly this one tag.
        SelectedSidebarTags.Add(tagName);
        SelectedTagFilter = AllTagsText;
        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
        ApplyCurrentFilter();
        AppendLog("INFO", $"首页标签快速访问：{tagName}");
    }

    /// <summary>
    /// _preserveHotFilter is raised only around the SelectedNavigation assignment and lowered right
    /// after. _showHotOnly is set beforehand, so it is already true while that setter runs.
    /// </summary>
    private void OnShowMoreHotScenes(object? _)
    {
        _showHotOnly = true;
        _showFavoriteOnly = false;
        _preserveHotFilter = true;
        _selectedSidebarCategoryFilter = string.Empty;
        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
        _preserveHotFilter = false;
        SectionTitle = "Hot Scenes";
        SelectedSidebarTags.Clear();
        SelectedTagFilter = AllTagsText;
        ApplyCurrentFilter();
        AppendLog("INFO", "已切换到热门场景筛选。");
    }

    /// <summary>
    /// This handler switches navigation only. It leaves tags untouched and calls ApplyCurrentFilter
    /// nowhere in this method.
    /// </summary>
    private void OnShowRecentScenes(object? _)
    {
        _showHotOnly = false;
        _showFavoriteOnly = false;
        _selectedSidebarCategoryFilter = string.Empty;
        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "recent") ?? SelectedNavigation;
        AppendLog("INFO", "已切换到最近使用。");
    }

    private void OnOpenSettingsPage(object? _)
    {
        CloseLicenseCenter();
        IsUserMenuOpen = false;
        IsAccountMenuOpen = false;
        OnShowSettings(null);
    }

    /// <summary>
    /// Closes every other popup first so that only the user menu is left open, showing the account
    /// center.
    /// </summary>
    private void OnOpenLicenseManagementPage(object? _)
    {
        CloseLicenseCenter();
        IsNotificationCenterOpen = false;
        IsSettingsQuickMenuOpen = false;
        IsSettingsMenuOpen = false;
        IsHelpMenuOpen = false;
        IsHelpCenterOpen = false;
        IsAccountMenuOpen = false;
        AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
        // Logged-out users land on the login section instead of the license section.
        AccountCenterViewModel.SelectSection(IsAccountLoggedIn ? "license" : "login");
        IsUserMenuOpen = true;
        AppendLog("INFO", IsAccountLoggedIn ? "已打开授权管理。" : "请先登录后管理授权。");
    }

    /// <summary>
    /// Premium caches, scene access and the filter cache are cleared before the new session is
    /// stored, so nothing from the previous account carries over. A null session means logout and
    /// skips the settings, trial and cloud steps.
    /// </summary>
    private void OnAccountSessionChanged(AccountSession? session)
    {
        evvoVel.Services.SceneAccessService.Invalidate();
        _premiumEntitlements = null;
        _premiumAccountId = string.Empty;
        _showSelectedPremiumOnly = false;
        OnPropertyChanged(nameof(PremiumQuotaText));
        OnPropertyChanged(nameof(PremiumQuotaGuidance));
        OnPropertyChanged(nameof(IsPremiumQuotaVisible));
        InvalidateSceneFilterCache();
        _accountSession = session;
        IsAccountMenuOpen = false;
        RefreshAnnouncementAsync();
        var shouldRefreshLicensePages = false;
        if (session != null)
        {
            _settings.UserNickname = session.Account.UserName;
            // Email is preferred as the contact; phone is used only when email is blank.
            _settings.UserContact = !string.IsNullOrWhiteSpace(session.Account.Email)
                ? session.Account.Email
                : session.Account.Phone;
            SaveSettingsSilently();

            // 登录成功后，如果本地还是未由服务端签发的免费试用，
            // 将试用绑定到当前账号。
            if (_licenseState.Plan == LicensePlan.Trial && !_licenseState.IsServerIssued)
            {
                _licenseState = _licenseService.BindTrialToAccount(session.Account.AccountId, session.Account.CreatedAtUtc);
                shouldRefreshLicensePages = true;
            }

            // Both tasks are discarded rather than awaited, so this handler returns before the
            // heartbeat and cloud refresh finish.
            _ = SendClientHeartbeatAsync();
            _ = RefreshCloudScenesAfterLoginAsync(session);
        }

        OnPropertyChanged(nameof(IsAccountLoggedIn));
        OnPropertyChanged(nameof(HasPendingCloudScenes));
        OnPropertyChanged(nameof(IsSystemSettingsLicenseContentVisible));
        OnPropertyChanged(nameof(IsSystemSettingsLicenseLoginRequiredVisible));
        OnPropertyChanged(nameof(AccountHeaderText));
        OnPropertyChanged(nameof(AccountHeaderAvatarText));
        OnPropertyChanged(nameof(AccountHeaderToolTip));
        OnPropertyChanged(nameof(AccountPlanGlowTier));
        OnPropertyChanged(nameof(SceneEmptyTitleText));
        OnPropertyChanged(nameof(SceneEmptyDescriptionText));
        OnPropertyChanged(nameof(TopVersionText));
        OnPropertyChanged(nameof(HomeLicensePlanDisplayText));
        OnPropertyChanged(nameof(HomeLicenseStatusDisplayText));
        OnPropertyChanged(nameof(UserDisplayName));
        OnPropertyChanged(nameof(UserContactDisplayText));
        OnPropertyChanged(nameof(UserAvatarText));
        OnPropertyChanged(nameof(HasPaidImportAccess));
        OnPropertyChanged(nameof(CanImportSelectedVirtualSet));
        // License bindings are refreshed only when the trial was rebound above.
        // UpdateLicensePageViewModel runs on every session change.
        UpdateLicensePageViewModel();
        if (shouldRefreshLicensePages)
            RefreshLicenseBindings();

        if (!IsAccountLoggedIn)
        {
            _ = SuspendEncryptedSceneSessionsAsync();
        }

        // Tells WPF to re-query CanExecute on all commands, because many depend on login state.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Pulls the server entitlements into _licenseState, updates status messages from the latest
    /// order, and then handles the device action the server reports. Sessions that are expired or
    /// have a blank token are skipped. Exceptions from the license service calls propagate to the
    /// caller.
    /// </summary>
    private async Task SyncCloudEntitlementsAsync(AccountSession session)
    {
        if (!session.IsValid(DateTime.UtcNow) || string.IsNullOrWhiteSpace(session.Token))
        {
            return;
        }

        var result = await _licenseService.SyncEntitlementsAsync(LicenseServerUrl, session.Token, VersionText);
        if (result.State == null)
        {
            AppendLog("WARN", result.Message);
            return;
        }

        // A returned state is adopted even when Success is false. It is stamped and saved to disk
        // only on success.
        _licenseState = result.State;
        if (result.Success)
        {
            _licenseState.LastValidatedAtUtc = DateTime.UtcNow;
            _licenseService.Save(_licenseState);
        }

        RefreshLicenseBindings();
        AppendLog(result.Success ? "INFO" : "WARN", $"云端权益同步：{result.Message}");

        if (result.Success && result.State.IsServerIssued)
        {
            LicenseOrderMessage = $"已同步云端权益，授权有效期至 {result.State.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}。";
            ActivationMessage = LicenseOrderMessage;
        }

        // 最近订单只用于更新状态消息；查询失败只记录警告，不影响后续的设备绑定和云端场景刷新。
        try
        {
            // Only the first order in the returned list is used.
            var latestOrder = (await _accountService.ListAccountOrdersAsync(LicenseServerUrl, session))
                .FirstOrDefault();
            if (latestOrder != null)
            {
                var statusText = latestOrder.Status switch
                {
                    LicenseOrderStatus.Pending => "待支付",
                    LicenseOrderStatus.Paid => "签发中",
                    LicenseOrderStatus.Issued => "已开通",
                    LicenseOrderStatus.Closed => "已关闭",
                    LicenseOrderStatus.Refunded => "已退款",
                    LicenseOrderStatus.Failed => "失败",
                    _ => "处理中"
                };
                LicenseOrderMessage = $"最近订单：{statusText} · ¥{latestOrder.Amount:0.00} · {latestOrder.CreatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
                ActivationMessage = LicenseOrderMessage;
            }
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"最近订单同步失败，不影响云端场景刷新：{ex.Message}");
        }

        // An ACTIVE license that needs binding triggers a bind and then a second sync, so
        // _licenseState reflects the new device.
        if (string.Equals(result.State.ServerStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase)
            && string.Equals(result.State.DeviceAction, "BIND_REQUIRED", StringComparison.OrdinalIgnoreCase))
        {
            var bindResult = await _licenseService.BindDeviceAsync(LicenseServerUrl, session.Token);
            AppendLog(bindResult.Success ? "INFO" : "WARN", $"自动绑定当前设备：{bindResult.Message}");

            var refreshed = await _licenseService.SyncEntitlementsAsync(LicenseServerUrl, session.Token, VersionText);
            if (refreshed.State != null)
            {
                _licenseState = refreshed.State;
                RefreshLicenseBindings();

                // This check reads the first sync result, not the refreshed one. It also uses the
                // stored _accountSession rather than the session parameter.
                if (result.Success && result.State != null)
                {
                    var issued = result.State.IsServerIssued;
                    var bindRequired = string.Equals(result.State.DeviceAction, "BIND_REQUIRED", StringComparison.OrdinalIgnoreCase);
                    if (issued && bindRequired && _accountSession?.IsValid(DateTime.UtcNow) == true)
                    {
                        await EnsureCurrentDeviceBoundAsync(_accountSession.Token, 4);
                    }
                }
            }
        }
        else if (string.Equals(result.State.ServerStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(result.State.DeviceAction, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
        {
            ShowAppMessageBox(
                $"当前授权设备数量已达到上限（{result.State.MaxDevices} 台）。\n\n如需在本机使用专业功能，请先在设备管理中解除旧设备授权。",
                "设备授权数量已达上限",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

    }

    /// <summary>
    /// Entitlement failures are logged and do not stop the scene refresh. With a cache loaded, a
    /// rescan happens only when ShouldRefreshCachedLocalScenes says so; otherwise only the cloud
    /// list is refreshed. Without a cache, a full scan runs. Only HTTP and cancellation errors are
    /// caught here. Other exceptions propagate after finally releases the gate.
    /// </summary>
    public async Task RefreshCloudScenesForStartupAsync()
    {
        await _cloudSceneRefreshGate.WaitAsync();
        try
        {
            if (_sceneCacheLoaded)
            {
                AppendLog("INFO", "已优先显示本地场景缓存，云端同步将在后台继续。 ");
            }

            if (_accountSession?.IsValid(DateTime.UtcNow) == true)
            {
                try
                {
                    await SyncCloudEntitlementsAsync(_accountSession);
                }
                catch (Exception ex)
                {
                    AppendLog("WARN", $"云端权益同步失败，继续刷新云端场景：{ex.Message}");
                }
            }

            if (_sceneCacheLoaded)
            {
                AppendLog("INFO", "已有本地场景缓存，启动时跳过磁盘扫描。");

                // 缓存与磁盘上的场景不一致时需要补扫，
                // 否则用户会停留在错误的缓存内容上，直到手动点击更新。
                if (ShouldRefreshCachedLocalScenes())
                {
                    AppendLog("INFO", "检测到本地场景缓存不完整，正在快速补充扫描场景库。");
                    await ScanVirtualSetsAsync("缓存不完整补充扫描");
                    return;
                }

                await RefreshCloudSceneListOnlyAsync();
                return;
            }

            await ScanVirtualSetsAsync("首次启动扫描");
        }
        catch (HttpRequestException ex)
        {
            AppendLog("WARN", $"启动云端目录暂不可用，保留当前场景列表；联网后可点击更新重试：{ex.Message}");
        }
        catch (OperationCanceledException)
        {
            AppendLog("INFO", "启动云端同步已取消，保留当前场景列表。");
        }
        finally
        {
            _cloudSceneRefreshGate.Release();
        }
    }

    private bool ShouldRefreshCachedLocalScenes()
    {
        var cachedScenes = _allVirtualSets
            .Where(scene => !string.IsNullOrWhiteSpace(scene.FolderPath)
                && !scene.FolderPath.StartsWith("cloud://", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (cachedScenes.Length == 0)
        {
            // A cache with no local scenes is always treated as incomplete.
            return true;
        }

        // Because && binds tighter than ||, this is true for an encrypted scene that has a package
        // path but no preview, or for any scene whose package file or folder is missing.
        if (cachedScenes.Any(scene =>
            scene.IsEncryptedPackage && string.IsNullOrWhiteSpace(scene.PreviewImage) && !string.IsNullOrWhiteSpace(scene.EncryptedPackagePath)
            || (scene.IsEncryptedPackage ? !File.Exists(scene.EncryptedPackagePath) : !Directory.Exists(scene.FolderPath))))
        {
            return true;
        }

        return HasConfiguredLibraryScenePathChanges(cachedScenes);
    }

    /// <summary>
    /// Compares the set of cached scene paths with the set found on disk now. Any scene added or
    /// removed makes the sets unequal and returns true.
    /// </summary>
    private bool HasConfiguredLibraryScenePathChanges(IReadOnlyCollection<VirtualSet> cachedScenes)
    {
        try
        {
            // Paths containing '|' are left out of the cached set. Both sets are normalized with
            // Path.GetFullPath and compared case-insensitively.
            var cachedPaths = cachedScenes
                .Select(scene => scene.FolderPath)
                .Where(path => !string.IsNullOrWhiteSpace(path) && !path.Contains('|'))
                .Select(Path.GetFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var currentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // MyScenesScanPath is scanned alongside the library roots. Blank, missing and
            // duplicate roots are skipped.
            foreach (var root in LibraryPaths.Append(MyScenesScanPath).Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                AddSceneCandidatePaths(root, currentPaths);
            }

            return !cachedPaths.SetEquals(currentPaths);
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"检查场景库缓存完整性失败，将执行快速扫描：{ex.Message}");
            // 检查失败时宁可扫描一次，也不能误停在过期缓存上。
            return true;
        }
    }

    /// <summary>
    /// Looks at most two levels deep. A plain scene folder is added and not descended into.
    /// Example: root/A/ holding config.xml and thumbnail.jpg adds A. root/G/B.rsvs adds the file.
    /// root/G/C/ holding both files adds C, but root/G/D/E/ is never examined.
    /// </summary>
    private static void AddSceneCandidatePaths(string root, ISet<string> paths)
    {
        foreach (var file in Directory.EnumerateFiles(root, "*.rsvs", SearchOption.TopDirectoryOnly))
        {
            paths.Add(Path.GetFullPath(file));
        }

        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            if (IsPlainSceneDirectory(directory))
            {
                paths.Add(Path.GetFullPath(directory));
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(directory, "*.rsvs", SearchOption.TopDirectoryOnly))
            {
                paths.Add(Path.GetFullPath(file));
            }
            foreach (var child in Directory.EnumerateDirectories(directory).Where(IsPlainSceneDirectory))
            {
                paths.Add(Path.GetFullPath(child));
            }
        }
    }

    /// <summary>
    /// A folder counts as a scene only when both config.xml and thumbnail.jpg sit directly inside
    /// it.
    /// </summary>
    private static bool IsPlainSceneDirectory(string path)
    {
        return File.Exists(Path.Combine(path, "config.xml")) && File.Exists(Path.Combine(path, "thumbnail.jpg"));
    }

    /// <summary>
    /// Entitlement errors are logged and swallowed. Errors from the cloud list refresh propagate,
    /// and finally still releases the gate.
    /// </summary>
    private async Task RefreshCloudScenesAfterLoginAsync(AccountSession session)
    {
        await _cloudSceneRefreshGate.WaitAsync();
        try
        {
            try
            {
                await SyncCloudEntitlementsAsync(session);
            }
            catch (Exception ex)
            {
                AppendLog("WARN", $"云端权益同步失败，继续刷新云端场景：{ex.Message}");
            }
            await RefreshCloudSceneListOnlyAsync();
        }
        finally
        {
            _cloudSceneRefreshGate.Release();
        }
    }

    /// <summary>
    /// Any refresh failure is logged and swallowed.
    /// </summary>
    private async Task RefreshCloudScenesAfterActivationAsync()
    {
        await _cloudSceneRefreshGate.WaitAsync();
        try
        {
            await RefreshCloudSceneListOnlyAsync();
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"激活后刷新云端场景失败：{ex.Message}");
        }
        finally
        {
            _cloudSceneRefreshGate.Release();
        }
    }

    /// <summary>
    /// Pending scenes are cloud scenes not yet downloaded, sorted by category and then name,
    /// case-insensitively.
    /// </summary>
    private async Task DownloadAllPendingCloudScenesAsync()
    {
        var pendingScenes = _allVirtualSets
            .Where(item => item.IsCloudScene && !item.IsCloudSceneDownloaded)
            .OrderBy(item => item.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (pendingScenes.Count == 0)
        {
            return;
        }

        // 高级云端场景需要年度授权。先向服务端刷新一次权益，避免本地权益缓存误报。
        if (pendingScenes.Any(scene => scene.IsPremiumScene))
        {
            // Entitlements are refreshed from the server at most once, and only when premium
            // scenes are pending and the local license is not a usable yearly plan.
            if (_licenseState.Plan != LicensePlan.Yearly || !HasUsableLicense)
            {
                await RefreshEntitlementsForPaymentAsync();
            }
        }

        // Without a usable yearly license, premium scenes are kept only if IsSelectedPremiumScene
        // accepts them.
        var downloadableScenes = _licenseState.Plan == LicensePlan.Yearly && HasUsableLicense
            ? pendingScenes
            : pendingScenes.Where(scene => !scene.IsPremiumScene || IsSelectedPremiumScene(scene)).ToList();

        if (downloadableScenes.Count == 0)
        {
            // First cannot fail here. An empty downloadable list means every pending scene was
            // premium and unselected, and the pending list is known to be non-empty.
            await ShowPremiumSceneUpgradePromptAsync(pendingScenes.First(scene => scene.IsPremiumScene));
            return;
        }

        // Downloads start only when the user answers Yes.
        var choice = await ShowCloudScenePromptAsync(downloadableScenes);
        if (choice != MessageBoxResult.Yes)
        {
            return;
        }

        await DownloadPendingCloudScenesAsync(downloadableScenes);
    }
}
