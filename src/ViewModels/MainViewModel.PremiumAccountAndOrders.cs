/*
 * Controls access to premium cloud scenes, downloads queued cloud scenes, and runs the
 * account-center actions for license activation, device lists, purchase orders and payment
 * polling. A scene check goes through the scene-access service, the account session and the stored
 * license state, and may end in a prompt that opens the pricing page. Batch downloads show a
 * shared progress panel, and a cancellable timer hides that panel a short time after the batch
 * ends. Creating an order opens an external checkout and then polls once per second until the
 * order is issued, a paid entitlement appears, the order expires, or CurrentLicenseOrderId
 * changes. _licenseState, _accountSession and the current-order fields are shared by all of these
 * paths, so logout and new orders first cancel any polling that is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using System.Text.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Threading;
using evvoVel.Views;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Returns true only when the scene may be downloaded, and shows a message or upgrade prompt on
    /// every false path. If the signed-in account is limited to a granted scene list, that list
    /// decides alone. Otherwise free scenes pass, and premium scenes need a login, an individual
    /// grant, an unrestricted usable yearly plan, or the monthly confirmation.
    /// </summary>
    private async Task<bool> EnsurePremiumSceneDownloadAccessAsync(VirtualSet scene, bool importing = false)
    {
        // This check comes before IsPremiumScene, so a restricted account is refused even free
        // scenes that are not on its list. A scene with a blank CloudSceneId can never match that
        // list.
        if (_accountSession != null && SceneAccessService.IsRestrictedToGrantedScenes())
        {
            // The grant list is force-refreshed first, so a grant added on the server counts
            // without restarting the app.
            await SceneAccessService.RefreshAsync(_licenseServerUrl, _accountSession, true);
            if (!string.IsNullOrWhiteSpace(scene.CloudSceneId) && SceneAccessService.CanAccessScene(scene.CloudSceneId))
            {
                return true;
            }

            ShowAppMessageBox(
                "此场景不在当前账号的指定授权清单中，请联系客服。",
                "场景权限",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        if (!scene.IsPremiumScene)
        {
            return true;
        }

        if (!EnsureAccountLogin())
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(scene.CloudSceneId) && SceneAccessService.CanAccessScene(scene.CloudSceneId))
        {
            return true;
        }

        // A usable yearly plan skips the entitlement refresh, which avoids a server round trip in
        // the common case. Every other plan is refreshed before the checks below read it.
        if (_licenseState.Plan != LicensePlan.Yearly || !HasUsableLicense)
        {
            await RefreshEntitlementsForPaymentAsync();
        }

        // The restriction is checked again here, after the possible refresh, so a yearly plan
        // cannot bypass a granted-scene limit.
        if (_licenseState.Plan == LicensePlan.Yearly && HasUsableLicense && !SceneAccessService.IsRestrictedToGrantedScenes())
        {
            return true;
        }

        if (_licenseState.Plan == LicensePlan.Monthly && HasUsableLicense)
        {
            // Monthly plans defer to the confirmation dialog, and its answer is returned unchanged
            // with the importing flag passed through.
            return await ConfirmMonthlyPremiumAsync(scene, importing);
        }

        // Trial, lapsed or missing licenses reach this point, as does a yearly plan on a
        // restricted account.
        await ShowPremiumSceneUpgradePromptAsync(scene);
        return false;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Only the primary (Yes) button leads
    /// anywhere, opening the pricing page without waiting for it.
    /// </summary>
    private Task ShowPremiumSceneUpgradePromptAsync(VirtualSet scene)
    {
        var result = ShowAppMessageBox(
            $"“{scene.Name}”为精品场景，当前账号暂不具备使用权限。\n\n" +
            "启航版每个已付费的 30 天周期默认可新增选择 2 套；专业版在授权有效期内开放精品场景，不受选择套数限制。",
            "专业版精品场景",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            primaryButtonText: "查看专业版",
            secondaryButtonText: "暂不升级");

        if (result == MessageBoxResult.Yes)
        {
            OpenPricingPage();
        }

        return Task.CompletedTask;
    }

    private async Task<MessageBoxResult> ShowCloudScenePromptAsync(IReadOnlyList<VirtualSet> scenes)
    {
        // Re-entry guard: a second caller while the prompt is open gets No, the same as a declined
        // prompt, rather than a second dialog.
        if (_isCloudScenePromptOpen)
        {
            return MessageBoxResult.No;
        }

        // Up to six distinct non-blank categories, compared case-insensitively and kept in
        // first-seen order. For example "News", "news" and "Sports" give "分类：News、Sports".
        var categories = scenes
            .Select(item => item.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToArray();
        var categoryText = categories.Length == 0
            ? string.Empty
            : "分类：" + string.Join("、", categories);

        _isCloudScenePromptOpen = true;
        // Requery is forced both when the flag is set and when it is cleared, so any command state
        // that depends on an open prompt refreshes at once.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            return await ThemedMessageBoxDialog.ShowCloudSceneAsync(
                Application.Current?.MainWindow,
                $"检测到 {scenes.Count} 个待下载场景，下载后即可体验专业虚拟制作",
                "客官又有新场景啦~",
                categoryText,
                "—— 示例工作室小助手~",
                "立即下载",
                "稍后再说");
        }
        finally
        {
            _isCloudScenePromptOpen = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Downloads the scenes one at a time and in order. A failed scene does not stop the loop, and
    /// the totals are reported in a single dialog at the end.
    /// </summary>
    private async Task DownloadPendingCloudScenesAsync(IReadOnlyList<VirtualSet> pendingScenes)
    {
        var succeeded = 0;
        _downloadQueueActive = true;
        OnPropertyChanged(nameof(IsDownloadingAnyScene));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var position = 0;
            foreach (var scene in pendingScenes)
            {
                position++;
                // The panel shows the queue position, while ActivationMessage counts from
                // successes. With three scenes where the first fails, the second scene shows "2/3"
                // on the panel and "(1/3)" in the message.
                BeginDownloadPanel(scene, $"{position}/{pendingScenes.Count}");
                ActivationMessage = $"正在下载云端场景（{succeeded + 1}/{pendingScenes.Count}）：{scene.Name}";
                if (await DownloadCloudSceneAsync(scene, false, false))
                {
                    succeeded += 1;
                    FinalizeDownloadedCloudScene(scene);
                }
            }

            // An empty list gives 0 successes and 0 failures, so the success wording is shown with
            // a count of 0.
            var failed = pendingScenes.Count - succeeded;
            ShowAppMessageBox(
                failed == 0
                    ? $"已下载 {succeeded} 个云端场景，并更新到对应的本地分类。"
                    : $"云端场景下载完成。\n\n成功：{succeeded}\n失败：{failed}\n\n失败项目可在对应分类中再次点击下载。",
                "云端场景更新完成",
                MessageBoxButton.OK,
                failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            _downloadQueueActive = false;
            // The queue text is left at "N/N" even if some scenes failed. For an empty list it is
            // cleared.
            DownloadQueueText = pendingScenes.Count > 0 ? $"{pendingScenes.Count}/{pendingScenes.Count}" : string.Empty;
            OnPropertyChanged(nameof(IsDownloadingAnyScene));
            CommandManager.InvalidateRequerySuggested();
            ScheduleDownloadPanelHide();
        }
    }

    /// <summary>
    /// Any pending hide is cancelled first, so a timer left over from an earlier batch cannot close
    /// the panel while this download runs.
    /// </summary>
    private void BeginDownloadPanel(VirtualSet scene, string queueText)
    {
        CancelDownloadPanelHide();
        CurrentDownloadPanelScene = scene;
        DownloadQueueText = queueText;
        IsDownloadPanelVisible = true;
    }

    /// <summary>
    /// Only one hide timer is live at a time. The new CancellationTokenSource belongs to the
    /// started task, which disposes it, and the task is deliberately not awaited.
    /// </summary>
    private void ScheduleDownloadPanelHide()
    {
        CancelDownloadPanelHide();

        var cancellation = new CancellationTokenSource();
        _downloadPanelHideCts = cancellation;
        _ = HideDownloadPanelAfterDelayAsync(cancellation);
    }

    private async Task HideDownloadPanelAfterDelayAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2.5), cancellation.Token);
            // This covers a cancel that arrives just after the 2.5-second delay completes, so a
            // new download that has already started keeps the panel open.
            if (!cancellation.IsCancellationRequested)
            {
                IsDownloadPanelVisible = false;
            }
        }
        catch (OperationCanceledException)
        {
            // 用户已重新触发下载，旧的隐藏任务应安静取消。
        }
        finally
        {
            // The field is cleared only if it still holds this source. A newer timer that replaced
            // it stays reachable for cancellation.
            if (ReferenceEquals(_downloadPanelHideCts, cancellation))
            {
                _downloadPanelHideCts = null;
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The field is detached before Cancel, and the source is not disposed here because the hide
    /// task's finally block disposes it.
    /// </summary>
    private void CancelDownloadPanelHide()
    {
        var cancellation = _downloadPanelHideCts;
        _downloadPanelHideCts = null;
        cancellation?.Cancel();
    }

    /// <summary>
    /// Closes the other menus and panels, points the account center at the "software" section with
    /// fresh license info, and opens the user menu before the update check is awaited, so the check
    /// runs with its section visible.
    /// </summary>
    private async Task OpenAndCheckSoftwareUpdateAsync()
    {
        CloseLicenseCenter();
        IsAccountMenuOpen = false;
        IsSettingsQuickMenuOpen = false;
        IsSettingsMenuOpen = false;
        IsHelpMenuOpen = false;
        IsHelpCenterOpen = false;
        AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
        AccountCenterViewModel.SelectSection("software");
        IsUserMenuOpen = true;
        await AccountCenterViewModel.CheckForUpdatesNowAsync();
    }

    private void OpenAccountCenterSection(string section)
    {
        // While logged out, any requested section is replaced by the login section.
        if (!IsAccountLoggedIn)
        {
            section = "login";
        }

        CloseLicenseCenter();
        IsAccountMenuOpen = false;
        IsSettingsQuickMenuOpen = false;
        IsSettingsMenuOpen = false;
        IsHelpMenuOpen = false;
        IsHelpCenterOpen = false;
        AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
        AccountCenterViewModel.SelectSection(section);
        IsUserMenuOpen = true;
    }

    /// <summary>
    /// With a pending order, the user must confirm, and declining aborts the logout. Confirming
    /// keeps the order on the server, stops local polling and forgets the order details locally.
    /// </summary>
    private async Task LogoutAccountAsync()
    {
        if (HasLicenseOrder)
        {
            var switchResult = ShowAppMessageBox(
                $"当前账号有待处理订单：{CurrentLicenseOrderId}。\n\n退出后订单仍会归属于当前账号，付款完成后请重新登录此账号查看授权。是否继续退出？",
                "待支付订单提醒",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (switchResult != MessageBoxResult.Yes)
            {
                return;
            }

            _licenseOrderPollingCts?.Cancel();
            _licenseOrderPollingCts?.Dispose();
            _licenseOrderPollingCts = null;
            // The message is built before CurrentLicenseOrderId is cleared so that it still
            // contains the order id. Clearing the id also makes a running poll loop exit at its
            // next id comparison.
            LicenseOrderMessage = $"订单 {CurrentLicenseOrderId} 已保留。付款后请重新登录当前账号，系统会自动同步授权。";
            ActivationMessage = LicenseOrderMessage;
            CurrentLicenseOrderId = string.Empty;
            CurrentLicenseOrderPayUrl = string.Empty;
            _currentLicenseOrderAccessToken = string.Empty;
            OnPropertyChanged(nameof(HasLicenseOrder));
        }

        IsAccountMenuOpen = false;
        await AccountCenterViewModel.LogoutAsync();
    }

    /// <summary>
    /// Does nothing without a session. A failed refresh only logs a warning and keeps the existing
    /// session, while a successful one updates the account center first and then the main session
    /// state.
    /// </summary>
    private async Task RefreshAccountSessionAsync()
    {
        if (_accountSession == null)
        {
            return;
        }

        var refresh = await _accountService.RefreshProfileAsync(LicenseServerUrl, _accountSession);
        if (!refresh.Success || refresh.Session == null)
        {
            AppendLog("WARN", refresh.Message);
            return;
        }

        AccountCenterViewModel.UpdateSession(refresh.Session);
        OnAccountSessionChanged(refresh.Session);
    }

    private void OnSelectSystemSettingsSection(object? parameter)
    {
        // Parameters that are not strings are ignored.
        if (parameter is string section)
        {
            SelectedSystemSettingsSection = section;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void OnOpenLibraryDirectory(object? _)
    {
        OnOpenDirectory(PrimaryLibraryPath, "场景库目录");
    }

    private void OnOpenDirectory(string path, string directoryDescription)
    {
        // A "-" value is treated the same as an empty path, and only existing directories are
        // handed to the shell.
        if (string.IsNullOrWhiteSpace(path) || path == "-" || !Directory.Exists(path))
        {
            AppendLog("ERROR", directoryDescription + "不存在，无法打开。");
            return;
        }

        try
        {
            // Shell execution lets the system's default handler open the folder. A launch failure
            // is logged, not thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            AppendLog("INFO", "打开" + directoryDescription + "：" + path);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "打开" + directoryDescription + "失败：" + ex.Message);
        }
    }

    private void OnOpenLogDirectory(object? _)
    {
        var directoryPath = LogDirectoryPath;
        try
        {
            // EnsureReady runs inside the try, so a failure to prepare the log directory is logged
            // the same way as a failed launch.
            _logFileService.EnsureReady();
            Process.Start(new ProcessStartInfo
            {
                FileName = directoryPath,
                UseShellExecute = true
            });
            AppendLog("INFO", "打开日志目录：" + directoryPath);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "打开日志目录失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Opens the license dialog at once with the cached status text. For a server-issued license
    /// with an id, it then revalidates online and updates the dialog message with the result.
    /// </summary>
    private async Task OnOpenLicenseAsync()
    {
        IsHelpMenuOpen = false;
        IsHelpCenterOpen = false;
        IsNotificationCenterOpen = false;
        IsSettingsQuickMenuOpen = false;
        IsSettingsMenuOpen = false;
        IsLicenseCenterMaximized = false;
        ActivationMessage = LicenseStatusDetailText;
        IsLicenseDialogOpen = true;
        AppendLog("INFO", "打开授权管理。");

        if (_licenseState.IsServerIssued && !string.IsNullOrWhiteSpace(_licenseState.LicenseId))
        {
            ActivationMessage = "正在校验服务端授权状态...";
            // A logged-in user gets a full entitlement sync with the session token, and otherwise
            // only the current license is validated. The null-forgiving operator relies on the
            // logged-in state having a session.
            var validation = IsAccountLoggedIn
                ? await _licenseService.SyncEntitlementsAsync(LicenseServerUrl, _accountSession!.Token, VersionText)
                : await _licenseService.ValidateCurrentAsync(LicenseServerUrl, VersionText);

            if (validation.State != null)
            {
                // A returned state is adopted even when validation failed, but only a successful
                // result stamps LastValidatedAtUtc and is saved to disk.
                _licenseState = validation.State;
                if (validation.Success)
                {
                    _licenseState.LastValidatedAtUtc = DateTime.UtcNow;
                    _licenseService.Save(_licenseState);
                }
                RefreshLicenseBindings();
                // Binding is attempted only when a successful server response asks for
                // BIND_REQUIRED, compared case-insensitively, and the session has not expired.
                if (validation.Success && validation.State is { IsServerIssued: true } &&
                    string.Equals(validation.State.DeviceAction, "BIND_REQUIRED", StringComparison.OrdinalIgnoreCase) &&
                    _accountSession?.IsValid(DateTime.UtcNow) == true)
                {
                    await EnsureCurrentDeviceBoundAsync(_accountSession.Token, 4);
                }
            }
            ActivationMessage = validation.Message;
            AppendLog(validation.Success ? "INFO" : "WARN", validation.Message);
        }
    }

    private void OpenOfficialWebsite()
    {
        // On failure, a plain message box shows the URL together with the launch error so the user
        // can open it by hand.
        if (TryOpenExternalUrl(OfficialWebsiteUrl, out var error))
        {
            return;
        }

        MessageBox.Show(
            $"无法打开官方网站，请在浏览器中访问：\n{OfficialWebsiteUrl}\n\n{error}",
            "打开官方网站失败",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Lets synchronous callers such as the upgrade prompt start the async flow without awaiting
    /// it.
    /// </summary>
    private void OpenPricingPage()
    {
        _ = OpenPricingPageAsync();
    }

    private async Task OpenPricingPageAsync()
    {
        if (IsAccountLoggedIn && _accountSession != null)
        {
            // The session is refreshed first so that the token appended below is current.
            await RefreshAccountSessionAsync();
        }

        var pricingUrl = PricingPageUrl;
        // The token is URL-escaped and joined with "&", not "?". The outcome is reported only
        // through LicenseOrderMessage.
        if (IsAccountLoggedIn && !string.IsNullOrWhiteSpace(_accountSession?.Token))
        {
            pricingUrl += "&accountToken=" + Uri.EscapeDataString(_accountSession.Token);
        }

        if (TryOpenExternalUrl(pricingUrl, out var error))
        {
            LicenseOrderMessage = "已打开官网价格方案。";
            return;
        }

        LicenseOrderMessage = $"无法打开价格页面：{error}";
    }

    /// <summary>
    /// Accepts only absolute http or https URLs, so relative paths and other schemes such as file
    /// are rejected before anything is launched. On a shell launch failure it retries through
    /// explorer.exe with the URL quoted. If both attempts fail, the two error messages are joined
    /// with "；".
    /// </summary>
    private static bool TryOpenExternalUrl(string url, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            errorMessage = "网址格式无效。";
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{uri.AbsoluteUri}\"",
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception fallbackEx)
            {
                errorMessage = $"{ex.Message}；{fallbackEx.Message}";
                return false;
            }
        }
    }

    /// <summary>
    /// Returns a success flag with a user-facing message instead of throwing. The
    /// _isActivatingLicense flag turns a concurrent call into an immediate failure instead of a
    /// second activation request.
    /// </summary>
    private async Task<(bool Success, string Message)> OnActivateLicenseAsync(bool showNotice = true)
    {
        if (_isActivatingLicense)
        {
            return (false, "授权正在激活，请稍候。");
        }

        _isActivatingLicense = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            ActivationMessage = "正在连接授权服务器...";
            // The activation code is trimmed before it is sent. A missing session sends an empty
            // token instead of null.
            var result = await _licenseService.ActivateAsync(ActivationCodeInput.Trim(), LicenseServerUrl, VersionText, _accountSession?.Token ?? string.Empty);
            // A blank server message is replaced by a generic success or failure text that matches
            // result.Success.
            var message = string.IsNullOrWhiteSpace(result.Message)
                ? result.Success ? "授权激活成功。" : "激活失败，请检查激活码后重试。"
                : result.Message;
            ActivationMessage = message;
            if (!result.Success || result.State == null)
            {
                AppendLog("WARN", "授权激活失败：" + ActivationMessage);
                return (false, message);
            }

            // On success the input is cleared and settings are saved before the bindings are
            // refreshed. The cloud-scene refresh is started without await, so activation returns
            // before it finishes.
            _licenseState = result.State;
            ActivationCodeInput = string.Empty;
            SaveSettingsSilently();
            RefreshLicenseBindings();
            RefreshCloudScenesAfterActivationAsync();
            ActivationMessage = message;
            AppendLog("SUCCESS", ActivationMessage);
            if (showNotice)
            {
                ShowLicenseNotice("授权已激活", "当前授权信息已同步到软件，可继续使用完整功能。", message, false, true);
            }
            return (true, message);
        }
        catch (Exception ex)
        {
            ActivationMessage = "激活失败：" + ex.Message;
            AppendLog("ERROR", ActivationMessage);
            return (false, ActivationMessage);
        }
        finally
        {
            _isActivatingLicense = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// A rooted path counts as protected when it contains an "\RSCache\" or
    /// "\virtual-drive-sessions\" segment in any letter case, after "/" is turned into "\". For
    /// example "C:/a/rscache/b" matches, while "C:\a\RSCacheOld\b" and a path that ends in
    /// "\RSCache" do not.
    /// </summary>
    private static bool IsProtectedVirtualWorkspacePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
        {
            return false;
        }

        var normalized = path.Replace('/', '\\');
        return normalized.Contains(@"\RSCache\", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains(@"\virtual-drive-sessions\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reuses the main activation path by writing the code into the shared input field, with the
    /// notice suppressed. The account center's license view is refreshed whether activation
    /// succeeded or failed.
    /// </summary>
    private async Task<(bool Success, string Message)> ActivateLicenseFromAccountAsync(string activationCode)
    {
        ActivationCodeInput = activationCode;
        var result = await OnActivateLicenseAsync(false);
        AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
        return result;
    }

    /// <summary>
    /// A logged-out user gets a failure. An inactive license gets a success with no device list,
    /// and a local or offline license gets one synthesized entry for this machine that cannot be
    /// unbound. Only server-issued licenses are fetched online.
    /// </summary>
    private async Task<LicenseDeviceListResponse> LoadLicenseDevicesFromAccountAsync()
    {
        if (!IsAccountLoggedIn)
        {
            return new LicenseDeviceListResponse { Success = false, Message = "请先登录后查看授权设备。" };
        }

        if (!_licenseState.IsActive(DateTime.UtcNow))
        {
            return new LicenseDeviceListResponse { Success = true, Message = "当前账号暂无已授权设备。" };
        }

        if (!_licenseState.IsServerIssued || string.IsNullOrWhiteSpace(_licenseState.LicenseId))
        {
            return new LicenseDeviceListResponse
            {
                Success = true,
                Message = "当前为本地试用或离线授权，暂不支持自助解绑；如需帮助请联系官方客服。",
                ActivationCode = _licenseState.ActivationCode,
                Devices = new List<LicenseDeviceInfo> { BuildCurrentLicenseDevice(canUnbind: false) }
            };
        }

        try
        {
            var response = await _licenseService.GetDevicesAsync(LicenseServerUrl, _accountSession?.Token ?? string.Empty, _licenseState.LicenseId);
            var devices = response.Devices ?? new List<LicenseDeviceInfo>();
            // Entries the server marks as the current device are overwritten with this machine's
            // name, type and short fingerprint id, so the local device is always labelled
            // consistently.
            foreach (var item in devices.Where(item => item.IsCurrentDevice))
            {
                item.DeviceName = Environment.MachineName;
                item.DeviceType = "calneRel Virtual Set Manager";
                item.DeviceId = MachineFingerprintService.GetShortDeviceId();
            }

            response.Devices = devices;
            // The server's activation code is used when present, and otherwise the locally stored
            // code fills the gap.
            if (string.IsNullOrWhiteSpace(response.ActivationCode))
            {
                response.ActivationCode = _licenseState.ActivationCode;
            }
            return response;
        }
        catch (Exception ex)
        {
            return new LicenseDeviceListResponse
            {
                Success = false,
                Message = "无法连接授权服务器，请检查网络后重试：" + ex.Message,
                ActivationCode = _licenseState.ActivationCode
            };
        }
    }

    /// <summary>
    /// Unbinding is only offered for server-issued licenses. The local state changes only when the
    /// unbound device is this one and its license id matches the current license, compared
    /// case-insensitively.
    /// </summary>
    private async Task<(bool Success, string Message)> UnbindLicenseDeviceFromAccountAsync(string licenseId, string bindingId, bool isCurrentDevice)
    {
        if (!_licenseState.IsServerIssued || string.IsNullOrWhiteSpace(_licenseState.LicenseId))
        {
            return (false, "离线授权暂不支持自助解绑，请联系官方客服。");
        }

        try
        {
            var response = await _licenseService.UnbindDeviceAsync(LicenseServerUrl, _accountSession?.Token ?? string.Empty, licenseId, bindingId);
            if (!response.Success)
            {
                return (false, response.Message);
            }

            if (isCurrentDevice && string.Equals(licenseId, _licenseState.LicenseId, StringComparison.OrdinalIgnoreCase))
            {
                // This device is marked as needing binding again while the license itself stays
                // ACTIVE. UsedDevices is clamped so that a negative server count such as -1
                // becomes 0.
                _licenseState.DeviceBound = false;
                _licenseState.DeviceAction = "BIND_REQUIRED";
                _licenseState.ServerStatus = "ACTIVE";
                _licenseState.UsedDevices = Math.Max(0, response.UsedDevices);
                RefreshLicenseBindings();
            }

            return (true, string.IsNullOrWhiteSpace(response.Message) ? "设备授权已解除。" : response.Message);
        }
        catch (Exception ex)
        {
            return (false, "解除设备授权失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Describes this machine as a device of the current license, using the activation time as the
    /// authorization time and the current UTC time as last use.
    /// </summary>
    private LicenseDeviceInfo BuildCurrentLicenseDevice(bool canUnbind)
    {
        return new LicenseDeviceInfo
        {
            LicenseId = _licenseState.LicenseId,
            DeviceName = Environment.MachineName,
            DeviceType = "calneRel Virtual Set Manager",
            DeviceId = MachineFingerprintService.GetShortDeviceId(),
            AuthorizedAtUtc = _licenseState.ActivatedAtUtc,
            LastUsedAtUtc = DateTime.UtcNow,
            IsCurrentDevice = true,
            CanUnbind = canUnbind
        };
    }

    private void OpenSupportFromAccount()
    {
        // The restore flag is set before the account menus close and the support section of the
        // help center opens, with false passed to OpenHelpCenter.
        _restoreAccountCenterAfterHelpCenter = true;
        IsUserMenuOpen = false;
        IsAccountMenuOpen = false;
        IsSettingsQuickMenuOpen = false;
        IsHelpMenuOpen = false;
        OpenHelpCenter("support", false);
    }

    /// <summary>
    /// Creates a server order for the plan. A trial order shows the request dialog, while a paid
    /// order opens checkout and then polls for the result inside this same call, so the returned
    /// task runs until polling ends.
    /// </summary>
    private async Task OnCreateLicenseOrderAsync(LicensePlan plan)
    {
        if (IsCreatingLicenseOrder)
        {
            return;
        }

        // Any earlier order's polling is stopped and disposed before a new order replaces it.
        _licenseOrderPollingCts?.Cancel();
        _licenseOrderPollingCts?.Dispose();
        _licenseOrderPollingCts = null;

        SetCreatingLicenseOrder(plan);
        // The version is bumped together with closing the dialog, the same pairing
        // CloseManualPaymentDialog uses.
        _manualPaymentDialogVersion++;
        IsManualPaymentDialogOpen = false;
        LicenseOrderMessage = "正在创建后台订单，请稍候...";
        ActivationMessage = LicenseOrderMessage;

        try
        {
            // A missing or expired session is thrown into the catch below, so it takes the same
            // failure path and clears the same order fields as a server error.
            if (_accountSession?.IsValid(DateTime.UtcNow) != true)
            {
                throw new InvalidOperationException("请先登录账号，再创建购买订单。");
            }

            var buyerLabel = _accountSession.Account.AccountId;
            var order = await _licenseService.CreateOrderAsync(plan, buyerLabel, LicenseServerUrl, VersionText, _accountSession.Token);
            CurrentLicenseOrderId = order.OrderId;
            CurrentLicenseOrderPayUrl = order.PayUrl;
            _currentLicenseOrderAccessToken = order.AccessToken;

            if (plan == LicensePlan.Trial)
            {
                IsManualPaymentDialogOpen = false;
                LicenseOrderMessage = "试用申请已提交。审核通过后，请点击“刷新订单”领取试用授权。";
                ActivationMessage = LicenseOrderMessage;
                AppendLog("INFO", $"试用订单已创建：{order.OrderId} / {order.Plan}");
                IsTrialRequestDialogOpen = true;
                return;
            }

            LicenseOrderMessage = $"订单已创建：{order.OrderId}，金额 ¥{order.Amount:0.##}。正在打开支付宝收银台...";
            ActivationMessage = LicenseOrderMessage;
            AppendLog("INFO", $"授权订单已创建：{order.OrderId} / {order.Plan} / ¥{order.Amount:0.##}");
            // If checkout cannot be opened, the order id and pay URL stay set so the order can be
            // refreshed later, but no polling starts.
            if (!OpenPaymentCheckout(order.PayUrl))
            {
                LicenseOrderMessage = $"订单已创建，但无法自动打开收银台。请检查系统默认浏览器后点击刷新订单。";
                ActivationMessage = LicenseOrderMessage;
                return;
            }

            LicenseOrderMessage = "支付宝收银台已打开，支付成功后软件会自动领取专业授权。";
            ActivationMessage = LicenseOrderMessage;
            // Busy state is cleared before polling so the purchase buttons are usable again during
            // the long wait. The finally call later is then a no-op.
            SetCreatingLicenseOrder(null);
            _licenseOrderPollingCts = new CancellationTokenSource();
            await PollLicenseOrderAsync(order.OrderId, order.AccessToken, order.ExpiresAtUtc, _licenseOrderPollingCts.Token);
        }
        catch (Exception ex)
        {
            // Any partially set order data is discarded, and the notice tells the user not to pay
            // because no order record exists.
            CurrentLicenseOrderId = string.Empty;
            CurrentLicenseOrderPayUrl = string.Empty;
            _currentLicenseOrderAccessToken = string.Empty;
            IsManualPaymentDialogOpen = false;
            LicenseOrderMessage = "创建后台订单失败，未生成订单记录，请不要付款。请先启动授权后台并确认授权服务器地址，然后再点击购买。原因：" + ex.Message;
            ActivationMessage = LicenseOrderMessage;
            AppendLog("ERROR", LicenseOrderMessage);
            ShowLicenseNotice("订单创建失败", "后台订单没有创建成功，所以不会弹出付款二维码。", "请先确认授权后台已启动，再重新点击购买；后台出现订单后才能收款和签发激活码。", true, true);
        }
        finally
        {
            SetCreatingLicenseOrder(null);
        }
    }

    /// <summary>
    /// Uses the same http/https check as TryOpenExternalUrl but has no explorer fallback, and any
    /// launch error just gives false.
    /// </summary>
    private static bool OpenPaymentCheckout(string payUrl)
    {
        if (!Uri.TryCreate(payUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks once per second until expiry or cancellation, and stops early when
    /// CurrentLicenseOrderId no longer matches this order, for example after logout or a newer
    /// order. An expiry time already in the past skips the loop and goes straight to the timeout
    /// message.
    /// </summary>
    private async Task PollLicenseOrderAsync(string orderId, string accessToken, DateTime expiresAtUtc, CancellationToken cancellationToken)
    {
        try
        {
            while (DateTime.UtcNow < expiresAtUtc && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                if (!string.Equals(CurrentLicenseOrderId, orderId, StringComparison.Ordinal))
                {
                    return;
                }

                // An issued order is applied and ends polling. Otherwise the account's
                // entitlements are synced as a second path to detect payment.
                var result = await _licenseService.RefreshOrderAsync(orderId, accessToken, LicenseServerUrl, cancellationToken);
                if (result.Success && result.State != null)
                {
                    await ApplyIssuedOrderAsync(result);
                    return;
                }

                if (_accountSession?.IsValid(DateTime.UtcNow) == true)
                {
                    var entitlements = await _licenseService.SyncEntitlementsAsync(LicenseServerUrl, _accountSession.Token, VersionText, cancellationToken);
                    // Any non-trial entitlement is treated as the paid result: it is saved, this
                    // device is bound, and the pending order is cleared.
                    if (entitlements.Success && entitlements.State is { IsTrial: false } paidState)
                    {
                        _licenseState = paidState;
                        _licenseState.LastValidatedAtUtc = DateTime.UtcNow;
                        _licenseService.Save(_licenseState);
                        RefreshLicenseBindings();
                        await EnsureCurrentDeviceBoundAsync(_accountSession.Token, 4, cancellationToken);
                        CurrentLicenseOrderId = string.Empty;
                        CurrentLicenseOrderPayUrl = string.Empty;
                        _currentLicenseOrderAccessToken = string.Empty;
                        LicenseOrderMessage = "支付成功，权益已开通并已同步当前设备。";
                        ActivationMessage = LicenseOrderMessage;
                        AppendLog("SUCCESS", LicenseOrderMessage);
                        return;
                    }
                }
            }

            // The timeout message is shown only if this order is still the current one, so a newer
            // order's status is not overwritten.
            if (string.Equals(CurrentLicenseOrderId, orderId, StringComparison.Ordinal))
            {
                LicenseOrderMessage = "订单等待已结束。若已完成付款，请点击“刷新订单”领取授权。";
                ActivationMessage = LicenseOrderMessage;
            }
        }
        catch (OperationCanceledException)
        {
            // 新订单或退出登录时会取消轮询。
        }
    }

    /// <summary>
    /// Property notifications for the per-plan buttons fire only when the plan changes.
    /// IsCreatingLicenseOrder is set on every call and is true for any non-null plan.
    /// </summary>
    private void SetCreatingLicenseOrder(LicensePlan? plan)
    {
        if (_creatingLicenseOrderPlan != plan)
        {
            _creatingLicenseOrderPlan = plan;
            OnPropertyChanged(nameof(IsCreatingTrialLicenseOrder));
            OnPropertyChanged(nameof(IsCreatingMonthlyLicenseOrder));
            OnPropertyChanged(nameof(IsCreatingYearlyLicenseOrder));
            OnPropertyChanged(nameof(PurchaseTrialButtonText));
            OnPropertyChanged(nameof(PurchaseMonthlyButtonText));
            OnPropertyChanged(nameof(PurchaseYearlyButtonText));
        }

        IsCreatingLicenseOrder = plan.HasValue;
    }

    private void CloseManualPaymentDialog()
    {
        _manualPaymentDialogVersion++;
        IsManualPaymentDialogOpen = false;
    }

    private static decimal GetManualPaymentAmount(LicensePlan plan)
    {
        // Yearly gives 799. Every other plan, trial included, gives 199.
        return plan == LicensePlan.Yearly ? 799m : 199m;
    }

    /// <summary>
    /// The reference uses the local time to the second, so two calls for the same plan within one
    /// second produce the same reference.
    /// </summary>
    private static string BuildManualPaymentReference(LicensePlan plan)
    {
        var prefix = plan == LicensePlan.Yearly ? "Y" : "M";
        return $"PAY-{prefix}-{DateTime.Now:yyyyMMddHHmmss}";
    }
}
