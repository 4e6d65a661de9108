/*
 * Gates scene opening, import and download behind network, license and premium-quota checks, and
 * binds the window's commands to their handlers and enable conditions.
 * EnsureSceneActionAccessAsync first calls EnsureSceneNetworkAccessAsync. It then either applies
 * the premium download rule or checks the package against SceneAccessService, falling back to
 * EnsurePremiumSceneDownloadAccessAsync when a package is not yet readable.
 * ConfirmMonthlyPremiumAsync and RefreshPremiumQuotaAsync snapshot _accountSession and drop
 * results if its token changed while awaiting, and server results go through SetPremiumState so
 * the quota text, filter cache and visible list refresh together. The rest are static paths and
 * timings under the local application data folder, plus thin command wrappers and CanExecute
 * predicates, many of which block actions while an import or download runs.
 */
using System.Windows;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Returns true only when the scene may be used for the requested action. The importing
        /// flag is passed on to the premium download check.
        /// </summary>
        private async Task<bool> EnsureSceneActionAccessAsync(
            VirtualSet scene,
            bool importing)
        {
            // Network and license validity come first. If they fail, no later branch runs, so a
            // user who declines the retry prompt stops here.
            if (!await EnsureSceneNetworkAccessAsync())
            {
                return false;
            }

            // Unencrypted scenes, and cloud scenes not yet on disk, have no local package to
            // inspect, so only the premium download rule decides them. For example, a cloud scene
            // with IsCloudSceneDownloaded false takes this branch even when IsEncryptedPackage is
            // true.
            if (!scene.IsEncryptedPackage ||
                (scene.IsCloudScene && !scene.IsCloudSceneDownloaded))
            {
                var monthlyAllowed = await EnsurePremiumSceneDownloadAccessAsync(scene, importing);
                if (!monthlyAllowed)
                {
                    return false;
                }

                return true;
            }

            // Encrypted packages need a signed-in session, because each SceneAccessService refresh
            // below is given _accountSession.
            if (!EnsureAccountLogin() || _accountSession is null)
            {
                return false;
            }

            // A blank EncryptedPackagePath falls back to the scene folder, so the package checks
            // receive FolderPath in that case.
            var packagePath = string.IsNullOrWhiteSpace(scene.EncryptedPackagePath)
                ? scene.FolderPath
                : scene.EncryptedPackagePath;
            // Professional-only packages ignore per-scene grants. After the cached check fails,
            // one non-forced refresh is tried, and access then also requires a yearly plan with a
            // usable license.
            if (SceneAccessService.IsProfessionalOnlyPackage(packagePath))
            {
                if (SceneAccessService.CanReadProfessionalOnlyPackage())
                {
                    return true;
                }

                await SceneAccessService.RefreshAsync(_licenseServerUrl, _accountSession, forceRefresh: false);
                if (_licenseState.Plan == LicensePlan.Yearly &&
                    HasUsableLicense &&
                    SceneAccessService.CanReadProfessionalOnlyPackage())
                {
                    return true;
                }

                ShowAppMessageBox(
                    "此安装包场景仅限有效专业版授权使用，启航版精品名额不适用。请升级专业版。",
                    "场景权限",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // A yearly, usable license opens any encrypted package unless the access service
            // reports that access is restricted to granted scenes. In that case control falls
            // through to the per-package checks.
            if (_licenseState.Plan == LicensePlan.Yearly &&
                HasUsableLicense &&
                !SceneAccessService.IsRestrictedToGrantedScenes())
            {
                return true;
            }

            try
            {
                var readablePackagePath = packagePath;
                // The package name is read on the thread pool so the calling thread is not held
                // while the read runs. The name, not the path, is what the later CanReadPackage
                // and ResolvePackage calls use.
                var readablePackageName = await Task.Run(
                    () => SceneAccessService.ReadPackageName(readablePackagePath));
                if (SceneAccessService.CanReadPackage(readablePackageName))
                {
                    return true;
                }

                // A cached miss gets one non-forced refresh before the package is resolved.
                await SceneAccessService.RefreshAsync(_licenseServerUrl, _accountSession, forceRefresh: false);
                var access = SceneAccessService.ResolvePackage(readablePackageName);
                // A null resolution means the access service has no record for this package. The
                // user is offered the support section of the help center, and the action is
                // refused either way.
                if (access is null)
                {
                    var support = ShowAppMessageBox(
                        $"当前场景暂时无法使用，请联系官方客服协助核实。\n\n场景名称：{scene.Name}\n联系时请提供场景名称和此提示截图，以便快速处理。",
                        "场景使用提示",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information,
                        "联系客服",
                        "关闭");
                    if (support == MessageBoxResult.Yes)
                    {
                        OpenHelpCenter("support", true);
                    }
                    return false;
                }

                // The resolved cloud id and premium flag are written back onto the scene so the
                // premium download check that follows sees this package's cloud identity and
                // premium status.
                scene.CloudSceneId = access.SceneId;
                scene.IsPremiumScene = access.Premium;
                // The server's Allowed flag is not enough by itself; the local readability check
                // must also pass.
                if (access.Allowed && SceneAccessService.CanReadPackage(readablePackageName))
                {
                    return true;
                }

                // Both unreadable cases, allowed and disallowed, go through
                // EnsurePremiumSceneDownloadAccessAsync, and its refusal ends the action.
                var premiumAllowed = await EnsurePremiumSceneDownloadAccessAsync(scene, importing);
                if (!premiumAllowed)
                {
                    return false;
                }

                // Cached grants may predate a selection just made, so a forced refresh runs only
                // while the package is still unreadable. Readability is then checked once more
                // before the user is told to retry.
                if (!SceneAccessService.CanReadPackage(readablePackageName))
                {
                    await SceneAccessService.RefreshAsync(_licenseServerUrl, _accountSession, forceRefresh: true);
                }

                if (SceneAccessService.CanReadPackage(readablePackageName))
                {
                    return true;
                }

                ShowAppMessageBox(
                    "场景读取权限尚未确认，请联网重试。已保存的选择不会重复占用名额。",
                    "场景权限",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }
            catch (Exception exception)
            {
                // Any exception from reading the name, refreshing or resolving is logged as a
                // warning and treated as a denial, without a dialog.
                AppendLog("WARN", "场景权限核实失败：" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true when valid offline authorization exists or a forced server refresh
        /// succeeds. Otherwise it loops on a three-way prompt: Yes retries, No opens account
        /// support, and Cancel gives up.
        /// </summary>
        private async Task<bool> EnsureSceneNetworkAccessAsync()
        {
            if (!EnsureAccountLogin() || _accountSession is null)
            {
                return false;
            }

            // Only online licenses whose recorded expiry has passed take this path.
            if (!_licenseState.IsOfflineAuthorization && _licenseState.ExpiresAtUtc <= DateTime.UtcNow)
            {
                // 已付费但云端有效时间尚未轮询到时，导入/下载前必须先向服务器确认，避免误提示续费。
                try
                {
                    // A sync failure is only logged, and the expiry is then tested again on
                    // whatever state remains.
                    await SyncCloudEntitlementsAsync(_accountSession);
                }
                catch (Exception exception)
                {
                    AppendLog("WARN", "导入前同步到期授权失败：" + exception.Message);
                }

                if (_licenseState.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    // If the expiry is still in the past after syncing, EnsureUsableLicense
                    // decides and the network loop is skipped.
                    return EnsureUsableLicense();
                }
            }

            while (true)
            {
                // Offline authorization counts only while it is active and not read-only; in that
                // case no server call is made.
                if (_licenseState.IsOfflineAuthorization &&
                    _licenseState.IsActive(DateTime.UtcNow) &&
                    !_licenseState.IsOfflineReadOnly(DateTime.UtcNow))
                {
                    return true;
                }

                // A forced refresh runs on every pass, including each retry, so the retry button
                // contacts the server again.
                if (await SceneAccessService.RefreshAsync(_licenseServerUrl, _accountSession, forceRefresh: true))
                {
                    return true;
                }

                // Expiry is re-tested on every pass. An online license found expired after a
                // failed refresh therefore gets EnsureUsableLicense's decision instead of the
                // network prompt.
                if (!_licenseState.IsOfflineAuthorization &&
                    _licenseState.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    return EnsureUsableLicense();
                }

                // offlineExpired picks the dialog text. An offline license with a cutoff value
                // shows that time in local format, and every other case gets the generic
                // connection message.
                var offlineExpired = _licenseState.IsOfflineAuthorization &&
                    _licenseState.OfflineAuthorizedUntilUtc.HasValue;
                var message = offlineExpired
                    ? $"离线使用权限已于 {_licenseState.OfflineAuthorizedUntilUtc!.Value.ToLocalTime():yyyy年MM月dd日 HH时mm分} 到期。请恢复网络服务器，或联系管理员调整离线有效时间。"
                    : "暂时无法连接网络服务器，请检查网络后重试。\n如需在无网络环境中使用，请联系管理员开通离线使用权限并确认有效时间。";
                var choice = ShowAppMessageBox(
                    message,
                    offlineExpired ? "离线使用权限已到期" : "当前操作需要联网",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Information,
                    "重新验证",
                    "联系管理员");
                // Yes restarts the loop. No opens support and then, like Cancel or a closed
                // dialog, ends with false.
                if (choice == MessageBoxResult.Yes)
                {
                    continue;
                }

                if (choice == MessageBoxResult.No)
                {
                    OpenSupportFromAccount();
                }

                return false;
            }
        }

        /// <summary>
        /// Decides whether a premium scene may be fetched under the current plan and, on a monthly
        /// plan, lets the user spend one quota slot on it. It snapshots the session and re-checks
        /// the token after each await, so a logout or account switch mid-call discards the result.
        /// It also holds _premiumSelectionGate for the whole body.
        /// </summary>
        private async Task<bool> ConfirmMonthlyPremiumAsync(VirtualSet scene, bool importing)
        {
            if (!EnsureAccountLogin() || _accountSession is null)
            {
                return false;
            }

            // The gate is tried with a zero timeout, so a second selection started while one is
            // running returns false at once instead of queuing. The Release in finally is reached
            // only after this wait succeeded.
            if (!await _premiumSelectionGate.WaitAsync(0))
            {
                return false;
            }

            var session = _accountSession;
            try
            {
                // Selection is keyed by the cloud id, so a scene without one is refused before any
                // server call.
                if (string.IsNullOrWhiteSpace(scene.CloudSceneId))
                {
                    ShowAppMessageBox(
                        "无法核实该场景的云端身份，请先刷新云端场景列表。",
                        ToolbarFilterPremiumText,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return false;
                }

                var access = await _licenseApiClient.GetPremiumEntitlementsAsync(_licenseServerUrl, session.Token);
                // A token mismatch means the session changed during the request, so the stale
                // entitlements are not applied.
                if (_accountSession?.Token != session.Token)
                {
                    return false;
                }

                SetPremiumState(access, session.Account.AccountId);
                // A yearly plan needs no quota. Anything other than an enabled, active monthly
                // plan gets the upgrade prompt.
                if (access.Active && access.Plan == LicensePlan.Yearly)
                {
                    return true;
                }

                if (!access.Enabled || !access.Active || access.Plan != LicensePlan.Monthly)
                {
                    await ShowPremiumSceneUpgradePromptAsync(scene);
                    return false;
                }

                if (IsSelectedPremiumScene(scene))
                {
                    return true; // 已加入云端名单的场景可以在整个授权期内重复下载或修复本地文件。
                }

                // Without a period start there is no cycle to charge, so the user is told to
                // contact support and nothing is selected.
                if (!access.PeriodStartsAtUtc.HasValue)
                {
                    ShowAppMessageBox(
                        "当前授权尚无已登记的精品选择周期，请联系客服核实。不会占用名额。",
                        ToolbarFilterPremiumText,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return false;
                }

                // With zero remaining, no new pick is allowed. Yes clears _showSelectedPremiumOnly
                // before ToggleSelectedPremium so the toggle starts from the unfiltered state. No
                // opens pricing.
                if (access.Remaining == 0)
                {
                    var choice = await ShowAppMessageBoxAsync(
                        "本期精品场景额度已用完，已选场景在授权有效期内仍可重复下载和使用。\n\n升级专业版，即可畅享全部精品场景，无需逐套选择，不受每期额度限制。",
                        "精品场景额度提醒",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Information,
                        "我的精品",
                        "升级专业版");
                    if (choice == MessageBoxResult.Yes)
                    {
                        _showSelectedPremiumOnly = false;
                        ToggleSelectedPremium();
                    }
                    if (choice == MessageBoxResult.No)
                    {
                        OpenPricingPage();
                    }
                    return false;
                }

                // The prompt shows the counts after this pick. For example, Used 2, Limit 5 and
                // Remaining 3 display 3/5 selected with 2 left.
                var confirmed = await ShowAppMessageBoxAsync(
                    $"{scene.Name}\n\n本次选择将占用本期 1 个精品场景名额，确认后已选 {access.Used + 1}／{access.Limit}，剩余 {access.Remaining - 1} 套。\n\n授权有效期内可重复下载和使用。选定后不可自行更换，每个已付费的 30 天周期可新增选择 {access.Limit} 套。",
                    "确认选择此精品场景？",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    importing ? "确认选择并导入" : "确认选择并下载",
                    "取消");
                // The token is checked again after the dialog because the session can change while
                // it is open.
                if (confirmed != MessageBoxResult.Yes || _accountSession?.Token != session.Token)
                {
                    return false;
                }

                // The request uses the session token captured at the start, not the current field.
                var selection = await _licenseApiClient.SelectPremiumSceneAsync(
                    _licenseServerUrl,
                    session.Token,
                    scene.CloudSceneId);
                if (_accountSession?.Token != session.Token)
                {
                    return false;
                }

                // Entitlements returned with the selection are applied even when it failed, so the
                // displayed quota follows the server's answer.
                SetPremiumState(selection.Entitlements, session.Account.AccountId);
                if (selection.Success)
                {
                    // Avoid leaving a previously restricted package locked until the ordinary polling interval elapses.
                    await SceneAccessService.RefreshAsync(_licenseServerUrl, session, forceRefresh: true);
                }
                // For an import of a scene already downloaded, the download is recorded against
                // the account only after a successful selection.
                if (selection.Success && importing && scene.IsCloudSceneDownloaded)
                {
                    RecordPremiumDownload(scene, session.Account.AccountId);
                }
                // A failed selection shows the server's own message text.
                if (!selection.Success)
                {
                    ShowAppMessageBox(
                        selection.Message,
                        ToolbarFilterPremiumText,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return selection.Success;
            }
            catch (Exception exception)
            {
                // A failed request leaves the outcome unknown. It is logged, the user is asked to
                // retry, and false is returned; the finally still releases the gate.
                AppendLog("WARN", "精品场景选择结果未确认：" + exception.Message);
                ShowAppMessageBox(
                    "网络请求未完成，暂时无法确认选择结果。请重试，系统会重新核实记录；同一套场景不会重复占用名额。",
                    "请重试",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }
            finally
            {
                _premiumSelectionGate.Release();
            }
        }

        /// <summary>
        /// Refreshes the quota without any prompts. On failure, entitlements cached for a different
        /// account are cleared while those of the same account are kept. It then raises the same
        /// notifications as SetPremiumState, so the UI re-evaluates.
        /// </summary>
        private async Task RefreshPremiumQuotaAsync()
        {
            if (_accountSession is null)
            {
                return;
            }

            var session = _accountSession;
            try
            {
                var access = await _licenseApiClient.GetPremiumEntitlementsAsync(_licenseServerUrl, session.Token);
                if (_accountSession?.Token != session.Token)
                {
                    return;
                }

                SetPremiumState(access, session.Account.AccountId);
            }
            catch (Exception exception)
            {
                // After a session change neither the result nor the error belongs to the current
                // user, so nothing is touched.
                if (_accountSession?.Token != session.Token)
                {
                    return;
                }

                if (!string.Equals(_premiumAccountId, session.Account.AccountId, StringComparison.Ordinal))
                {
                    _premiumEntitlements = null;
                }
                OnPropertyChanged(nameof(PremiumQuotaText));
                OnPropertyChanged(nameof(PremiumQuotaGuidance));
                OnPropertyChanged(nameof(IsPremiumQuotaVisible));
                InvalidateSceneFilterCache();
                ApplyCurrentFilter();
                AppendLog("WARN", "精品名额暂未获取，下载或导入前会重新核实：" + exception.Message);
            }
        }

        /// <summary>
        /// Stores entitlements together with the account they belong to. RefreshPremiumQuotaAsync
        /// compares that account id when deciding whether cached entitlements survive a failed
        /// refresh. The filter cache is invalidated before the filter is re-applied, so the list is
        /// rebuilt rather than served from cached results.
        /// </summary>
        private void SetPremiumState(PremiumEntitlements access, string accountId)
        {
            _premiumEntitlements = access;
            _premiumAccountId = accountId;
            OnPropertyChanged(nameof(PremiumQuotaText));
            OnPropertyChanged(nameof(PremiumQuotaGuidance));
            OnPropertyChanged(nameof(IsPremiumQuotaVisible));
            InvalidateSceneFilterCache();
            ApplyCurrentFilter();
        }

        /// <summary>
        /// Shows the export warning through the application dispatcher with BeginInvoke, so the
        /// caller is not blocked while the dialog is open.
        /// </summary>
        private void OnProtectedExportDetected(ProtectedDriveSecurityEvent securityEvent)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Nothing is shown when there is no application or it is shutting down. The flag stays
            // 0, so a later event can still warn.
            if (dispatcher is null || dispatcher.HasShutdownStarted)
            {
                return;
            }
            // CompareExchange moves _exportWarningVisible from 0 to 1 atomically, and any event
            // arriving while it is 1 is dropped. The reset sits in the dialog's finally, so an
            // exception from the dialog still clears the flag.
            if (Interlocked.CompareExchange(ref _exportWarningVisible, 1, 0) != 0)
            {
                return; // 避免连续复制时反复弹窗。
            }

            _ = dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var choice = Views.ThemedMessageBoxDialog.Show(
                        System.Windows.Application.Current?.MainWindow,
                        "请立即停止未经授权的导出、提取、复制或传播。未经许可，不得分享、上传网盘、转售或重新打包向第三方提供受保护场景及素材。\n\n违规一经核实，平台将视情况限制下载、暂停授权或封禁账号；涉及版权侵权的，相关权利人保留依法追究法律责任的权利。\n\n如有异议，请联系官方客服申请人工核实。",
                        "违规提醒：检测到受保护场景疑似导出",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        "我已知悉，停止相关操作",
                        "联系官方客服");
                    if (choice == MessageBoxResult.No)
                    {
                        OpenSupportFromAccount();
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _exportWarningVisible, 0);
                }
            });
        }

        /// <summary>
        /// Maps a sidebar label, matched case-insensitively, to the alternative labels it also
        /// covers. English keys map back to the Chinese labels, and one alias can sit under several
        /// keys; for example, "Conference" appears under three.
        /// </summary>
        private static readonly Dictionary<string, string[]> SidebarLabelAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["校园招聘"] = new[] { "校园招聘", "中式场景", "Chinese", "Chinese Style", "通用场景", "General", "General Scenes", "Green Screen" },
            ["党建政务"] = new[] { "党建政务", "党建演播厅", "Party", "Meeting", "Conference", "Conference Studio" },
            ["虚拟发布会"] = new[] { "虚拟发布会", "Conference", "Virtual Conference", "Virtual Interview" },
            ["新闻演播"] = new[] { "新闻演播", "新闻演播室", "News", "News Studio" },
            ["体育电竞"] = new[] { "体育电竞", "体育演播室", "电竞直播", "Sports", "Sports Studio", "E-Sports", "ESports" },
            ["电商直播"] = new[] { "电商直播", "E-Commerce", "Ecommerce" },
            ["抖音热门"] = new[] { "抖音热门", "抖音教培", "节日场景", "Douyin Education", "Festival" },
            ["户外特殊"] = new[] { "户外特殊", "户外场景", "Outdoor", "Special Outdoor" },
            ["直播连线"] = new[] { "直播连线", "医疗培训", "Medical", "Live Connection" },
            ["企业访谈"] = new[] { "企业访谈", "培训访谈", "节目访谈", "校园课堂", "Interview", "Virtual Interview", "Campus", "Education", "Classroom" },
            ["精品课程"] = new[] { "精品课程", "精品课", "课程", "Premium Courses", "Courses" },
            ["News"] = new[] { "新闻演播", "News", "News Studio" },
            ["Sports"] = new[] { "体育电竞", "Sports", "Sports Studio" },
            ["Weather"] = new[] { "虚拟发布会", "Weather", "Virtual Conference" },
            ["Tech"] = new[] { "党建政务", "Tech", "Conference" },
            ["Education"] = new[] { "企业访谈", "Education", "Classroom" },
            ["General"] = new[] { "校园招聘", "General", "General Scenes" },
            ["New"] = new[] { "New", "New" }
        };

        /// <summary>
        /// Root for the per-user data files below, under the local application data folder, so each
        /// Windows user gets separate files.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evvoVel");
        /// <summary>
        /// Extension sets compare case-insensitively, so ".MP4" and ".mp4" both match. Entries
        /// include the leading dot, as Path.GetExtension returns it.
        /// </summary>
        private static readonly HashSet<string> SupportedAnimationExtensions =
            new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".mxf", ".webm", ".avi", ".wmv", ".mkv", ".m4v", ".ts", ".mts", ".m2ts" };
        private static readonly HashSet<string> SupportedBackgroundExtensions =
            new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp" };
        private static readonly string FavoritesFilePath = Path.Combine(DataDirectory, "favorites.json");
        private static readonly string SceneTagsFilePath = Path.Combine(DataDirectory, "scene-tags.json");
        private static readonly string SceneMetaFilePath = Path.Combine(DataDirectory, "scene-meta.json");
        private static readonly string SceneCacheFilePath = Path.Combine(DataDirectory, "scene-cache.json");
        private static readonly string ScenePreviewCacheDirectory = Path.Combine(DataDirectory, "scene-previews");
        /// <summary>
        /// The thumbnail cache is a single static instance shared by every MainViewModel and rooted
        /// at the same data directory.
        /// </summary>
        private static readonly SceneThumbnailCacheService SceneThumbnailCache = new(DataDirectory);
        private static readonly string MaterialCacheFilePath = Path.Combine(DataDirectory, "material-index.json");
        private static readonly string HotScenesFilePath = Path.Combine(DataDirectory, "hot-scenes.json");
        /// <summary>
        /// Launch timing values: 20 seconds for the connection, 900 ms per API probe and 450 ms
        /// between polls.
        /// </summary>
        private static readonly TimeSpan CalneRelLaunchConnectionTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan CalneRelLaunchApiProbeTimeout = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan CalneRelLaunchPollInterval = TimeSpan.FromMilliseconds(450);
        private static readonly TimeSpan[] CalneRelImportRecoveryDelays =
        {
            TimeSpan.FromMilliseconds(120)
        };
        private static readonly TimeSpan AutomaticCloudSceneRefreshCooldown = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Registers the config as a protected set with _calnerelApi, then logs the name of the
        /// folder holding the config rather than the file name. For example, SetA\scene.json logs
        /// SetA.
        /// </summary>
        private void RegisterSceneConfigForActive(string configPath)
        {
            _calnerelApi.RegisterProtectedVirtualSet(configPath);
            AppendLog("INFO", "已按需登记受保护场景：" + Path.GetFileName(Path.GetDirectoryName(configPath)));
        }

        private void OpenLoginDialog()
        {
            AppendLog("INFO", "登录入口已预留。");
        }

        private void OpenRegisterDialog()
        {
            AppendLog("INFO", "注册入口已预留。");
        }

        private void OpenLicenseCenter()
        {
            OnOpenLicenseAsync();
        }

        private string GetLicenseServerUrl()
        {
            return LicenseServerUrl;
        }

        private void CloseAccountMenus()
        {
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
        }

        private string GetSavedActivationCode()
        {
            return _settings.LastKnownActivationCode;
        }

        /// <summary>
        /// The code is persisted at once through SaveSettingsSilently, so no separate save step is
        /// needed.
        /// </summary>
        private void SaveKnownActivationCode(string code)
        {
            _settings.LastKnownActivationCode = code;
            SaveSettingsSilently();
        }

        /// <summary>
        /// A command's execute callback cannot return a Task, so this wrapper is async void and
        /// awaits the real work.
        /// </summary>
        private async void OpenVirtualSetCommandImpl(object? parameter)
        {
            await OnOpenVirtualSetAsync(parameter);
        }

        private bool CanOpenVirtualSet(object? parameter)
        {
            return parameter is VirtualSet && !IsImporting;
        }

        private async void DownloadCloudSceneCommandImpl(object? parameter)
        {
            await DownloadCloudSceneAsync(parameter as VirtualSet);
        }

        /// <summary>
        /// Enabled only for cloud scenes not yet downloaded, and only while no import and no other
        /// download is running.
        /// </summary>
        private bool CanDownloadCloudScene(object? parameter)
        {
            return parameter is VirtualSet set &&
                set.IsCloudScene &&
                !set.IsCloudSceneDownloaded &&
                !IsImporting &&
                !IsDownloadingAnyScene;
        }

        private void ClearSearchCommandImpl(object? parameter)
        {
            SearchText = string.Empty;
        }

        private async void DownloadAllPendingCloudScenesCommandImpl(object? parameter)
        {
            await DownloadAllPendingCloudScenesAsync();
        }

        private bool CanDownloadAllPendingCloudScenes(object? parameter)
        {
            // Also disabled while the cloud scene prompt is open, so a batch download cannot start
            // behind that dialog.
            return HasPendingCloudScenes && !IsImporting && !IsDownloadingAnyScene && !_isCloudScenePromptOpen;
        }

        private void HideDownloadPanelCommandImpl(object? parameter)
        {
            IsDownloadPanelVisible = false;
        }

        private void ShowDownloadPanelCommandImpl(object? parameter)
        {
            IsDownloadPanelVisible = true;
        }

        private bool CanShowDownloadPanel(object? parameter)
        {
            // The panel can be reopened only while a download runs and a scene is set for it.
            return CurrentDownloadPanelScene is not null && IsDownloadingAnyScene;
        }

        private async void ImportSelectedCommandImpl(object? parameter)
        {
            await OnImportToPreviewAsync(SelectedVirtualSet);
        }

        private bool CanOpenImportSelected(object? parameter)
        {
            return SelectedVirtualSet is not null && !IsImporting;
        }

        private async void OpenImportAnimationCommandImpl(object? parameter)
        {
            await OnImportAnimationAsync(parameter);
        }

        /// <summary>
        /// Requires animation files and a pass from CanImportVirtualSet with false as its flag; the
        /// background check below follows the same pattern.
        /// </summary>
        private bool CanOpenImportAnimation(object? parameter)
        {
            return parameter is VirtualSet set &&
                set.HasAnimationFiles &&
                !IsImporting &&
                CanImportVirtualSet(set, false);
        }

        private async void OpenImportBackgroundCommandImpl(object? parameter)
        {
            await OnImportBackgroundAsync(parameter);
        }

        private bool CanOpenImportBackground(object? parameter)
        {
            return parameter is VirtualSet set &&
                set.HasBackgroundFiles &&
                !IsImporting &&
                CanImportVirtualSet(set, false);
        }

        private void ImportToProgramCommandImpl(object? parameter)
        {
            OnImportToProgram(SelectedVirtualSet);
        }

        private bool CanImportToProgram(object? parameter)
        {
            return SelectedVirtualSet is not null && !IsImporting;
        }

        private bool CanClearConsole(object? parameter)
        {
            return LogEntries.Count > 0;
        }

        private bool CanCopyConsole(object? parameter)
        {
            return LogEntries.Count > 0;
        }

        private void ToggleConsoleCommandImpl(object? parameter)
        {
            IsConsoleExpanded = !IsConsoleExpanded;
        }

        private async void RefreshScenesCommandImpl(object? parameter)
        {
            await ScanVirtualSetsAsync("Manual refresh");
        }

        private async void RefreshCalneRelStatusCommandImpl(object? parameter)
        {
            await OnRefreshCalneRelStatusCommandAsync();
        }

        private async void LaunchCalneRelCommandImpl(object? parameter)
        {
            await OnLaunchCalneRelAsync();
        }

        private bool CanLaunchCalneRelCommandImpl(object? parameter)
        {
            return !IsLaunchingCalneRel;
        }

        /// <summary>
        /// Each menu toggle first closes the license center and the sibling popups it names, then
        /// flips only its own flag. The lists differ: this one leaves the user menu and help center
        /// alone.
        /// </summary>
        private void ToggleNotificationCenterCommandImpl(object? parameter)
        {
            CloseLicenseCenter();
            IsSettingsQuickMenuOpen = false;
            IsHelpMenuOpen = false;
            IsAccountMenuOpen = false;
            IsNotificationCenterOpen = !IsNotificationCenterOpen;
        }

        private void ClearNotificationsCommandImpl(object? parameter)
        {
            // Clearing only zeroes the unread count; viewing all also closes the center and logs.
            UnreadNotificationCount = 0;
        }

        private void ViewAllNotificationsCommandImpl(object? parameter)
        {
            UnreadNotificationCount = 0;
            IsNotificationCenterOpen = false;
            AppendLog("INFO", "All notifications viewed.");
        }

        private void ToggleSettingsQuickMenuCommandImpl(object? parameter)
        {
            CloseLicenseCenter();
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsNotificationCenterOpen = false;
            IsHelpMenuOpen = false;
            IsHelpCenterOpen = false;
            IsSettingsQuickMenuOpen = !IsSettingsQuickMenuOpen;
        }

        private void ToggleHelpMenuCommandImpl(object? parameter)
        {
            CloseLicenseCenter();
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsNotificationCenterOpen = false;
            IsSettingsQuickMenuOpen = false;
            IsHelpMenuOpen = !IsHelpMenuOpen;
        }

        /// <summary>
        /// When signed out, the click toggles the user menu, and opening it first refreshes the
        /// account center's license info and selects its login section. When signed in, the user
        /// menu is closed and the account menu toggles.
        /// </summary>
        private void ToggleAccountMenuCommandImpl(object? parameter)
        {
            CloseLicenseCenter();
            IsNotificationCenterOpen = false;
            IsSettingsQuickMenuOpen = false;
            IsHelpMenuOpen = false;
            if (!IsAccountLoggedIn)
            {
                if (IsUserMenuOpen)
                {
                    IsUserMenuOpen = false;
                }
                else
                {
                    AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
                    AccountCenterViewModel.SelectSection("login");
                    IsAccountMenuOpen = false;
                    IsUserMenuOpen = true;
                }
                return;
            }

            IsUserMenuOpen = false;
            IsAccountMenuOpen = !IsAccountMenuOpen;
        }

        private void OpenProfileCommandImpl(object? parameter)
        {
            OpenAccountCenterSection("profile");
        }

        private bool CanOpenProfile(object? parameter)
        {
            return IsAccountLoggedIn;
        }

        private void OpenLicenseCommandImpl(object? parameter)
        {
            OpenAccountCenterSection("license");
        }

        private bool CanOpenLicense(object? parameter)
        {
            return IsAccountLoggedIn;
        }

        /// <summary>
        /// The security command opens the tickets section, the same one
        /// OpenSupportTicketsCommandImpl opens.
        /// </summary>
        private void OpenSecurityCommandImpl(object? parameter)
        {
            OpenAccountCenterSection("tickets");
        }

        private bool CanOpenSecurity(object? parameter)
        {
            return IsAccountLoggedIn;
        }

        private async void CheckUpdatesCommandImpl(object? parameter)
        {
            await OpenAndCheckSoftwareUpdateAsync();
        }

        private void OpenWebsiteCommandImpl(object? parameter)
        {
            OpenOfficialWebsite();
        }

        private async void LogoutCommandImpl(object? parameter)
        {
            await LogoutAccountAsync();
        }

        private bool CanLogout(object? parameter)
        {
            return IsAccountLoggedIn;
        }

        private void ToggleNewGlobalTagPopupCommandImpl(object? parameter)
        {
            IsNewGlobalTagPopupOpen = !IsNewGlobalTagPopupOpen;
        }

        /// <summary>
        /// The tag text is cleared on both open and close, so a reopened popup starts empty.
        /// </summary>
        private void ToggleSceneTagPopupCommandImpl(object? parameter)
        {
            NewSceneTagText = string.Empty;
            IsSceneTagPopupOpen = !IsSceneTagPopupOpen;
        }

        private bool CanRenameSidebarCatalog(object? parameter)
        {
            return SelectedVirtualSet is not null;
        }

        private void BeginRenameSidebarCatalogCommandImpl(object? parameter)
        {
            BeginRenameSidebarCatalog();
        }

        private void CommitRenameSidebarCatalogCommandImpl(object? parameter)
        {
            CommitRenameSidebarCatalog();
        }

        private bool CanCommitRenameSidebarCatalog(object? parameter)
        {
            return IsSidebarCatalogEditing;
        }

        private void CancelRenameSidebarCatalogCommandImpl(object? parameter)
        {
            CancelRenameSidebarCatalog();
        }

        private bool CanCancelRenameSidebarCatalog(object? parameter)
        {
            return IsSidebarCatalogEditing;
        }

        /// <summary>
        /// Support passes false as the second argument to OpenHelpCenter, while About and the
        /// access-denied path in EnsureSceneActionAccessAsync pass true.
        /// </summary>
        private void OpenSupportCommandImpl(object? parameter)
        {
            OpenHelpCenter("support", false);
        }

        private void OpenAboutCommandImpl(object? parameter)
        {
            OpenHelpCenter("about", true);
        }

        private void CloseSettingsMenuCommandImpl(object? parameter)
        {
            IsSettingsMenuOpen = false;
        }

        private void CloseHelpCenterCommandImpl(object? parameter)
        {
            CloseHelpCenter();
        }

        /// <summary>
        /// A parameter equal to "agreement" in any letter case gives the agreement title; anything
        /// else, including null, gives the manual title. CaptureHelpDocumentOrigin runs before any
        /// menu flag changes, and the privacy dialog is closed so only one document dialog is open.
        /// </summary>
        private void OpenUserManualCommandImpl(object? parameter)
        {
            CaptureHelpDocumentOrigin();
            UserManualDialogTitle =
                string.Equals(parameter as string, "agreement", StringComparison.OrdinalIgnoreCase)
                    ? "用户协议"
                    : "用户手册";
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsHelpMenuOpen = false;
            IsHelpCenterOpen = true;
            IsPrivacyPolicyDialogOpen = false;
            IsUserManualDialogOpen = true;
        }

        private void CloseUserManualCommandImpl(object? parameter)
        {
            CloseHelpDocumentDialog(isPrivacyPolicy: false);
        }

        /// <summary>
        /// Mirrors the manual command but closes the manual dialog; each close command tells
        /// CloseHelpDocumentDialog which dialog it closes.
        /// </summary>
        private void OpenPrivacyPolicyCommandImpl(object? parameter)
        {
            CaptureHelpDocumentOrigin();
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsHelpMenuOpen = false;
            IsHelpCenterOpen = true;
            IsUserManualDialogOpen = false;
            IsPrivacyPolicyDialogOpen = true;
        }

        private void ClosePrivacyPolicyCommandImpl(object? parameter)
        {
            CloseHelpDocumentDialog(isPrivacyPolicy: true);
        }

        private void OpenSupportWechatQrCommandImpl(object? parameter)
        {
            OnOpenSupportWechatQr();
        }

        private void JoinSupportQqGroupCommandImpl(object? parameter)
        {
            OnJoinSupportQqGroup();
        }

        private void OpenSupportTicketsCommandImpl(object? parameter)
        {
            OpenAccountCenterSection("tickets");
        }

        private void ToggleSidebarLicenseCardCommandImpl(object? parameter)
        {
            IsSidebarLicenseCardVisible = !IsSidebarLicenseCardVisible;
        }

        private void SelectMaterialLibraryCommandImpl(object? parameter)
        {
            OnSelectMaterialLibrary();
        }

        private void ReturnToSceneLibraryCommandImpl(object? parameter)
        {
            OnReturnToSceneLibrary();
        }

        private void SelectAllMaterialsCommandImpl(object? parameter)
        {
            OnSelectAllMaterials();
        }

        /// <summary>
        /// The material refresh passes a Chinese label as its scan reason, while the scene refresh
        /// passes "Manual refresh".
        /// </summary>
        private async void RefreshMaterialsCommandImpl(object? parameter)
        {
            await ScanMaterialAssetsAsync("手动刷新");
        }
    }
}
