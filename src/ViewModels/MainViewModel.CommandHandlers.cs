/*
 * Command handlers for the main view model. They act on the selected VirtualSet: opening its
 * folder or containing location, setting its category, adding and removing tags, and renaming it
 * on disk. They also manage sidebar categories and the external calneRel program, covering
 * locating its executable, launching it and polling its HTTP API. Scene edits follow one order:
 * change the model, move or update the in-memory dictionaries and sets, save them, then invalidate
 * the filter cache and reapply filters. The connection commands share `_calnerelOperationGate`,
 * and the help center, settings, account and notification panels close one another through shared
 * Is...Open flags and the captured help-document origin fields.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DokanNet;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    private void OnOpenFolder(object? parameter)
    {
        // Ignores anything that is not a VirtualSet with a non-blank FolderPath.
        if (parameter is not VirtualSet item || string.IsNullOrWhiteSpace(item.FolderPath))
        {
            return;
        }

        try
        {
            // Encrypted or Oblevik packages and protected virtual-workspace paths open the desktop
            // instead. This way the physical cache path is neither shown in the file browser nor
            // written to the log.
            var openDesktop = item.IsEncryptedPackage || item.IsOblevikPackage || IsProtectedVirtualWorkspacePath(item.FolderPath);
            var target = openDesktop ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : item.FolderPath;
            // UseShellExecute lets the shell open a directory path in the default file browser. A
            // start failure is caught and logged rather than thrown to the UI.
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
            AppendLog("INFO", openDesktop ? "受保护场景已打开桌面，未显示物理缓存路径。" : "打开文件夹：" + target);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "打开文件夹失败：" + ex.Message);
        }
    }

    /// <summary>
    /// CanExecute side of OnOpenSceneLocation. It runs the same resolution, including file-system
    /// checks, each time the command state is queried.
    /// </summary>
    private static bool CanOpenSceneLocation(object? parameter)
    {
        return parameter is VirtualSet item && TryResolveSceneLocation(item, out _);
    }

    private void OnOpenSceneLocation(object? parameter)
    {
        if (parameter is not VirtualSet item || !TryResolveSceneLocation(item, out var location))
            return;

        try
        {
            // The location is wrapped in quotes so a path with spaces reaches explorer.exe as one
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + location + "\"",
                UseShellExecute = true
            });
            AppendLog("INFO", "已打开场景所在文件夹：" + location);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "打开场景位置失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Resolves the folder to show for a scene. For a file it is the containing directory, and for
    /// a directory it is the parent, so the scene itself appears inside the opened window. Returns
    /// false with an empty location when nothing on disk matches.
    /// </summary>
    private static bool TryResolveSceneLocation(VirtualSet item, out string location)
    {
        location = string.Empty;
        // A cloud scene that has not been downloaded has nothing local to show.
        if (item.IsCloudScene && !item.IsCloudSceneDownloaded)
            return false;

        // Encrypted package first, then Oblevik package, then plain folder; this order decides
        // which path wins when several flags are set.
        var candidate = item.IsEncryptedPackage
            ? item.EncryptedPackagePath
            : item.IsOblevikPackage
                ? item.OblevikPackagePath
                : item.FolderPath;
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        // Everything from the first '|' on is cut off before the path is tested. For example,
        // "D:\Sets\a.pkg|x" becomes "D:\Sets\a.pkg".
        var separatorIndex = candidate.IndexOf('|');
        if (separatorIndex >= 0)
            candidate = candidate.Substring(0, separatorIndex);

        if (File.Exists(candidate))
        {
            var fileDirectory = Path.GetDirectoryName(Path.GetFullPath(candidate));
            if (!string.IsNullOrWhiteSpace(fileDirectory) && Directory.Exists(fileDirectory))
            {
                location = fileDirectory;
                return true;
            }
        }

        // Protected virtual-workspace directories are never revealed. For them the method falls
        // through and returns false, which also disables the command.
        if (Directory.Exists(candidate) && !IsProtectedVirtualWorkspacePath(candidate))
        {
            var parentDirectory = Directory.GetParent(Path.GetFullPath(candidate))?.FullName;
            if (!string.IsNullOrWhiteSpace(parentDirectory) && Directory.Exists(parentDirectory))
            {
                location = parentDirectory;
                return true;
            }
        }

        return false;
    }

    private void OnSetSelectedSceneCategory(object? parameter)
    {
        // Needs a selected scene and a CategoryItem with a non-blank name; otherwise nothing
        // changes.
        if (SelectedVirtualSet == null || parameter is not CategoryItem category || string.IsNullOrWhiteSpace(category.Name))
        {
            return;
        }

        // The stored category is the normalized display name, while the log line below shows the
        // raw name.
        SelectedVirtualSet.Category = NormalizeSidebarCategoryDisplayName(category.Name);
        SaveSceneMeta();
        RefreshCategoryCount();
        // The filter cache is invalidated before the filter is reapplied, so the reapplied filter
        // sees the new category.
        InvalidateSceneFilterCache();
        ApplyCurrentFilter();
        RefreshHomeCollections();
        AppendLog("INFO", $"已将场景“{SelectedVirtualSet.Name}”移动到分类：{category.Name}");
    }

    private void OnAddSceneTag(object? _)
    {
        if (SelectedVirtualSet == null || string.IsNullOrWhiteSpace(NewSceneTagText))
        {
            return;
        }

        // The new tag is normalized and compared case-insensitively with each normalized existing
        // tag. A duplicate only clears the input and closes the popup, and nothing is saved.
        var tag = NormalizeDisplayTag(NewSceneTagText.Trim());
        if (SelectedVirtualSet.Tags.Any(item => string.Equals(NormalizeDisplayTag(item), tag, StringComparison.OrdinalIgnoreCase)))
        {
            NewSceneTagText = string.Empty;
            IsSceneTagPopupOpen = false;
            return;
        }

        var updatedTags = SelectedVirtualSet.Tags.Concat(new[] { tag });
        SelectedVirtualSet.SetTags(updatedTags);
        // _sceneTags is keyed by scene name and receives a separate list copy. It has to be
        // rewritten whenever Tags changes, and a rename moves this key as well.
        _sceneTags[SelectedVirtualSet.Name] = SelectedVirtualSet.Tags.ToList();
        InvalidateSceneFilterCache();
        SaveSceneTags();
        SaveSceneMeta();
        // Rebuilding the available tags and the tag filter options lets a new tag appear in the
        // filter list at once.
        SyncAvailableTagsFromScenes();
        RefreshTagFilterOptions();
        NewSceneTagText = string.Empty;
        IsSceneTagPopupOpen = false;
        ApplyCurrentFilter();
        RefreshHomeCollections();
        AppendLog("INFO", "已新增场景标签：" + tag);
    }

    private void OnRemoveSceneTag(object? parameter)
    {
        if (SelectedVirtualSet == null || parameter is not string tag)
        {
            return;
        }

        // Removal compares the passed string case-insensitively with each stored tag as it is. The
        // full save and refresh sequence runs even when no tag matched.
        SelectedVirtualSet.SetTags(
            SelectedVirtualSet.Tags.Where(item => !string.Equals(item, tag, StringComparison.OrdinalIgnoreCase)));
        _sceneTags[SelectedVirtualSet.Name] = SelectedVirtualSet.Tags.ToList();
        InvalidateSceneFilterCache();
        SaveSceneTags();
        SaveSceneMeta();
        SyncAvailableTagsFromScenes();
        RefreshTagFilterOptions();
        ApplyCurrentFilter();
        RefreshHomeCollections();
        AppendLog("INFO", "已删除标签：" + tag);
    }

    private async Task OnTestCalneRelConnectionAsync()
    {
        // WaitAsync(0) does not queue: if another calneRel operation holds the gate, this click is
        // dropped instead of waiting behind it.
        if (!await _calnerelOperationGate.WaitAsync(0).ConfigureAwait(true))
            return;
        try
        {
            // The API client is recreated before each test, and the refresh then fills
            // CalneRelStatus, whose status text and host go into the log.
            RecreateCalneRelApi();
            await RefreshCalneRelStatusAsync();
            AppendLog("INFO", $"calneRel 连接测试：{CalneRelStatus.StatusText} ({CalneRelStatus.Host})");
        }
        finally
        {
            // Release sits in finally so a failed refresh cannot leave the gate held, which would
            // make every later test or refresh return at once.
            _calnerelOperationGate.Release();
        }
    }

    /// <summary>
    /// Looks for the executable on a worker thread, starting from the normalized configured path,
    /// and returns whether it was found. On success, CalneRelExecutablePath is written only when it
    /// differs ignoring case.
    /// </summary>
    public async Task<bool> DetectCalneRelInstallationAsync(bool showReminder = false)
    {
        var configuredPath = NormalizeExecutablePath(CalneRelExecutablePath);
        var detected = await Task.Run(() => _calnerelInstallationLocator.FindExecutable(configuredPath)).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(detected))
        {
            if (!string.Equals(CalneRelExecutablePath, detected, StringComparison.OrdinalIgnoreCase))
                CalneRelExecutablePath = detected;
            CalneRelInstallationStatusText = "已找到 calneRel：" + detected;
            AppendLog("INFO", "已识别 calneRel 安装路径：" + detected);
            return true;
        }

        // When nothing is found, the connection status is also reset: state Disconnected, and
        // version and video format cleared.
        CalneRelInstallationStatusText = "未找到 calneRel.exe，请先安装 calneRel 后再导入场景。";
        CalneRelStatus.State = CalneRelConnectionState.Disconnected;
        CalneRelStatus.Version = string.Empty;
        CalneRelStatus.VideoFormat = string.Empty;

        // The warning box is shown only when the caller asks for it and at most once while
        // _calnerelInstallationNoticeShown stays true. The flag is set before the dialog opens.
        if (showReminder && !_calnerelInstallationNoticeShown)
        {
            _calnerelInstallationNoticeShown = true;
            ShowAppMessageBox("当前电脑未检测到 calneRel.exe。\n\n请先安装 calneRel，安装完成后点击“重新检测 calneRel”。未安装 calneRel 前，场景浏览和收藏仍可使用，但无法导入到 calneRel。", "需要安装 calneRel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return false;
    }

    private async Task OnRefreshCalneRelStatusCommandAsync()
    {
        // Same gate pattern as the connection test: a click while another gated operation runs is
        // ignored.
        if (!await _calnerelOperationGate.WaitAsync(0).ConfigureAwait(true))
            return;
        try
        {
            RecreateCalneRelApi();
            await RefreshCalneRelStatusAsync();
            AppendLog("INFO", $"刷新 calneRel 状态：{CalneRelStatus.StatusText}，版本 {CalneRelStatus.VersionText}，地址 {CalneRelStatus.Host}");
        }
        finally
        {
            _calnerelOperationGate.Release();
        }
    }

    private void OnDisconnectCalneRel(object? _)
    {
        // Only the displayed state changes. No process is stopped, and the API client and the
        // video format are left as they are.
        CalneRelStatus.State = CalneRelConnectionState.Disconnected;
        CalneRelStatus.Version = string.Empty;
        AppendLog("INFO", "已断开 calneRel 状态连接。");
    }

    private async Task<bool> OnLaunchCalneRelAsync()
    {
        var configuredPath = NormalizeExecutablePath(CalneRelExecutablePath);
        // Unlike DetectCalneRelInstallationAsync, the lookup here runs on the calling thread.
        var executablePath = _calnerelInstallationLocator.FindExecutable(configuredPath);
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            // When the executable is missing, detection runs again with the reminder enabled so
            // the user can see the install warning, and the launch reports false.
            await DetectCalneRelInstallationAsync(true).ConfigureAwait(true);
            AppendLog("ERROR", "未找到 calneRel.exe，无法启动 calneRel。");
            return false;
        }

        if (!string.Equals(CalneRelExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase))
            CalneRelExecutablePath = executablePath;

        // IsLaunchingCalneRel stays true for the whole start-and-wait sequence, and the finally
        // block clears it on every exit path.
        IsLaunchingCalneRel = true;
        AppendLog("INFO", "正在启动 calneRel：" + executablePath);

        try
        {
            // If calneRel is already running, no second process is started; the method only waits for
            // the HTTP API.
            if (!_calnerelApi.IsProcessRunning())
            {
                // Process.Start runs on a worker thread, with the executable's own folder as the
                // working directory.
                await Task.Run(() => Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath),
                    UseShellExecute = true
                }));
            }
            else
            {
                AppendLog("INFO", "已检测到 calneRel 进程，正在等待 HTTP API 就绪。");
            }

            // The return value is the API connection state after waiting, not whether a process
            // started. A program that starts but whose API is not ready by the deadline yields
            // false and a warning.
            var connected = await WaitForCalneRelConnectionAfterLaunchAsync();
            if (connected)
                AppendLog("INFO", "calneRel 已连接：" + CalneRelStatus.VersionText + " / " + CalneRelStatus.VideoFormatText);
            else
                AppendLog("WARN", "calneRel 已启动，但 API 尚未就绪：" + CalneRelStatus.Host);
            AppendLog("INFO", "已启动 calneRel：" + executablePath);
            return connected;
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "启动 calneRel 失败：" + ex.Message);
            return false;
        }
        finally
        {
            IsLaunchingCalneRel = false;
        }
    }

    /// <summary>
    /// Polls the API until it reports Connected or CalneRelLaunchConnectionTimeout has passed. An
    /// exception from any probe sets the state back to Connecting, and polling continues.
    /// </summary>
    private async Task<bool> WaitForCalneRelConnectionAfterLaunchAsync()
    {
        RecreateCalneRelApi();
        CalneRelStatus.State = CalneRelConnectionState.Connecting;
        var deadline = DateTimeOffset.UtcNow + CalneRelLaunchConnectionTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            try
            {
                // Each attempt gets its own CalneRelLaunchApiProbeTimeout token, so a single hung
                // request cannot consume the whole deadline. The using statement disposes the
                // source every loop.
                using var probeCancellation = new CancellationTokenSource(CalneRelLaunchApiProbeTimeout);
                await RefreshCalneRelStatusAsync(probeCancellation.Token, true);
                if (CalneRelStatus.State == CalneRelConnectionState.Connected)
                    return true;
            }
            catch
            {
                CalneRelStatus.State = CalneRelConnectionState.Connecting;
            }

            // The last sleep is shortened to the time left. For example, with 1 s remaining and a
            // 2 s poll interval, it waits 1 s, so the loop does not run past the deadline.
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
                break;
            await Task.Delay(remaining < CalneRelLaunchPollInterval ? remaining : CalneRelLaunchPollInterval);
        }
        // After the deadline, one final refresh runs without the probe timeout, and its state
        // decides the result.
        await RefreshCalneRelStatusAsync();
        return CalneRelStatus.State == CalneRelConnectionState.Connected;
    }

    /// <summary>
    /// Blank input gives an empty string. Otherwise the path is trimmed and environment variables
    /// are expanded, then matching outer pairs of quotes or colons are stripped repeatedly,
    /// trimming after each pass. For example, ` ""C:\App\x.exe"" ` becomes C:\App\x.exe, while a
    /// string with a quote at only one end is left as is.
    /// </summary>
    private static string NormalizeExecutablePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        var normalized = Environment.ExpandEnvironmentVariables(path.Trim());
        while (normalized.Length >= 2 &&
               ((normalized[0] == '"' && normalized[normalized.Length - 1] == '"') ||
                (normalized[0] == ':' && normalized[normalized.Length - 1] == ':')))
            normalized = normalized.Substring(1, normalized.Length - 2).Trim();
        return normalized;
    }

    private void OnAbout(object? _)
    {
        // Both the help and settings menus are closed before the message box is shown.
        IsHelpMenuOpen = false;
        IsSettingsMenuOpen = false;
        ShowAppMessageBox("evvoVel\n3D Virtual Production Console\n\n用于管理 calneRel Virtual Set 场景库。", "关于 evvoVel", MessageBoxButton.OK, MessageBoxImage.Information);
        AppendLog("INFO", "打开关于信息。");
    }

    private void OnShowHelp(object? _)
    {
        IsHelpMenuOpen = false;
        ShowAppMessageBox("帮助\n\n1. 在场景库中选择场景。\n2. 点击“导入到 calneRel”导入到 Preview。\n3. 可使用左侧标签、搜索框和筛选菜单定位场景。", "帮助", MessageBoxButton.OK, MessageBoxImage.Information);
        AppendLog("INFO", "打开帮助菜单。");
    }

    private void OnOpenHelpCenter(object? parameter)
    {
        // Acts as a toggle only when called without a parameter: with null and the help center
        // open, it closes the help center. Otherwise it opens on the given section, defaulting to
        // "videos".
        if (parameter is null && IsHelpCenterOpen)
        {
            CloseHelpCenter();
            AppendLog("INFO", "已关闭帮助中心页面。");
            return;
        }
        OpenHelpCenter(parameter as string ?? "videos");
        AppendLog("INFO", "打开帮助中心页面。");
    }

    private void OnSelectHelpSection(object? parameter)
    {
        // Selects the section, defaulting to "support", and forces the help center open. Any open
        // document dialog and its saved origin are dropped.
        SelectedHelpSection = parameter as string ?? "support";
        CloseHelpDocumentDialogs();
        ResetHelpDocumentOrigin();
        IsHelpCenterOpen = true;
    }

    private void OnOpenHelpLink(object? parameter)
    {
        // Non-string parameters are ignored. On failure the URL and the error text are shown, so
        // the user can open the link by hand.
        if (parameter is not string url) return;
        if (!TryOpenExternalUrl(url, out var error))
            ShowAppMessageBox($"无法打开链接，请在浏览器中访问：\n{url}\n\n{error}", "视频教程", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Opening the help center closes the license center and the settings, user, account,
    /// quick-settings and notification menus. Any open document dialog and its saved origin are
    /// cleared as well.
    /// </summary>
    private void OpenHelpCenter(string section, bool closeLicenseCenter = true)
    {
        CloseLicenseCenter();
        IsSettingsMenuOpen = false;
        IsUserMenuOpen = false;
        IsAccountMenuOpen = false;
        SelectedHelpSection = section;
        IsHelpMenuOpen = false;
        IsSettingsQuickMenuOpen = false;
        IsNotificationCenterOpen = false;
        CloseHelpDocumentDialogs();
        ResetHelpDocumentOrigin();
        IsHelpCenterOpen = true;
    }

    private void CloseHelpCenter()
    {
        CloseHelpDocumentDialogs();
        IsHelpCenterOpen = false;
        // The account-center restore flag is read and cleared before use, so the user menu is
        // reopened on the tickets section only once.
        var restoreAccount = _restoreAccountCenterAfterHelpCenter;
        _restoreAccountCenterAfterHelpCenter = false;
        if (restoreAccount)
        {
            AccountCenterViewModel.SelectSection("tickets");
            IsUserMenuOpen = true;
        }
        // _restoreAccountCenterAfterHelpDocument is still set at this point, because
        // ResetHelpDocumentOrigin only clears it at the end.
        if (_restoreAccountCenterAfterHelpDocument)
            IsUserMenuOpen = true;
        ResetHelpDocumentOrigin();
    }

    private void CloseHelpDocumentDialogs()
    {
        IsUserManualDialogOpen = false;
        IsPrivacyPolicyDialogOpen = false;
    }

    private void CloseHelpDocumentDialog(bool isPrivacyPolicy)
    {
        if (isPrivacyPolicy)
            IsPrivacyPolicyDialogOpen = false;
        else
            IsUserManualDialogOpen = false;
        // After one document dialog closes, the view recorded by CaptureHelpDocumentOrigin is
        // restored.
        RestoreViewAfterHelpDocument();
    }

    /// <summary>
    /// Records where a help document was opened from. The account center takes priority, so the
    /// help-center flag is set only when the user menu is closed. Without this call, the restore
    /// step finds both flags false and just closes the help center.
    /// </summary>
    private void CaptureHelpDocumentOrigin()
    {
        _restoreAccountCenterAfterHelpDocument = IsUserMenuOpen;
        _restoreHelpCenterAfterHelpDocument = IsHelpCenterOpen && !IsUserMenuOpen;
        _helpSectionBeforeDocument = SelectedHelpSection;
    }

    private void RestoreViewAfterHelpDocument()
    {
        // The saved values are copied to locals first, because ResetHelpDocumentOrigin overwrites
        // them, including replacing _helpSectionBeforeDocument with the current section.
        var restoreAccount = _restoreAccountCenterAfterHelpDocument;
        var restoreHelpCenter = _restoreHelpCenterAfterHelpDocument;
        var section = _helpSectionBeforeDocument;
        ResetHelpDocumentOrigin();
        if (restoreAccount)
        {
            IsHelpCenterOpen = false;
            IsUserMenuOpen = true;
        }
        else if (restoreHelpCenter)
        {
            SelectedHelpSection = section;
            IsHelpCenterOpen = true;
        }
        else
        {
            IsHelpCenterOpen = false;
        }
    }

    private void ResetHelpDocumentOrigin()
    {
        // Clears both restore flags and snapshots the current section as the fallback origin.
        _restoreAccountCenterAfterHelpDocument = false;
        _restoreHelpCenterAfterHelpDocument = false;
        _helpSectionBeforeDocument = SelectedHelpSection;
    }

    private static string NormalizeHelpSection(string? value)
    {
        // Maps free text to one of three section keys, ignoring case and outer spaces. " Video "
        // gives "videos", "about" gives "about", and anything else, including null, gives
        // "support".
        return value?.Trim().ToLowerInvariant() switch
        {
            "videos" or "video" => "videos",
            "about" => "about",
            _ => "support"
        };
    }

    private void OnCopySupportContact(object? parameter)
    {
        // Blank or non-string parameters do nothing. The text is trimmed before it is copied and
        // logged.
        if (parameter is not string value || string.IsNullOrWhiteSpace(value)) return;
        System.Windows.Clipboard.SetText(value.Trim());
        AppendLog("SUCCESS", $"已复制：{value.Trim()}");
    }

    private void OnOpenSupportWechatQr()
    {
        try
        {
            var window = new SupportQrWindow();
            var owner = System.Windows.Application.Current?.MainWindow;
            // WPF rejects an Owner window that has not been shown, so the owner is set only when
            // the main window is visible. The dialog is modal either way.
            if (owner is { IsVisible: true }) window.Owner = owner;
            window.ShowDialog();
            AppendLog("INFO", "已打开微信客服二维码。");
        }
        catch (Exception ex)
        {
            // Any failure to build or show the window falls back to a message box that gives the
            // support account as text.
            AppendLog("ERROR", "打开微信客服二维码失败：" + ex.Message);
            ShowAppMessageBox("微信二维码暂时无法显示，请复制微信号 support_demo01 添加客服。", "技术支持", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnJoinSupportQqGroup()
    {
        try
        {
            // The join page opens in the default browser through the shell. If that fails, the
            // group number is copied to the clipboard and the user is told so.
            Process.Start(new ProcessStartInfo("https://qm.qq.com/cgi-bin/qm/qr?_wv=1027&group_code=100000000") { UseShellExecute = true });
            AppendLog("INFO", "已打开 QQ 群 100000000 加群页面。");
        }
        catch (Exception ex)
        {
            System.Windows.Clipboard.SetText("100000000");
            AppendLog("ERROR", "打开 QQ 群加群页面失败：" + ex.Message);
            ShowAppMessageBox("无法自动打开加群页面，群号 100000000 已复制。", "官方 QQ 群", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnShowSettings(object? parameter)
    {
        CloseLicenseCenter();
        // 打开某个设置 Section 视为用户主动查看设置，关闭帮助中心视图
        IsHelpCenterOpen = false;
        CloseHelpDocumentDialogs();
        ResetHelpDocumentOrigin();
        IsUserMenuOpen = false;
        IsAccountMenuOpen = false;
        IsNotificationCenterOpen = false;
        IsHelpMenuOpen = false;
        IsSettingsQuickMenuOpen = false;

        // A non-blank string parameter selects that settings section. Otherwise the previously
        // selected section stays.
        if (parameter is string section && !string.IsNullOrWhiteSpace(section))
        {
            SelectedSystemSettingsSection = section;
        }

        IsSettingsMenuOpen = true;
        // Asks WPF to re-evaluate CanExecute for all commands now that the open panels have
        // changed.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        AppendLog("INFO", "打开设置菜单。");
    }

    private void OnAddSidebarCategory(object? _)
    {
        // Without a managed library root, no category can be created.
        var root = GetManagedLibraryPath();
        if (string.IsNullOrWhiteSpace(root))
        {
            AppendLog("ERROR", "没有可用的场景库路径，无法新建分类。");
            return;
        }

        string categoryName;
        SidebarListItem category;
        try
        {
            // The library root is created first in case it does not exist yet. Any directory error
            // is logged and stops the method before the sidebar changes.
            Directory.CreateDirectory(root);
            categoryName = GetAvailableCategoryName(root, "新建分类");
            Directory.CreateDirectory(Path.Combine(root, categoryName));
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"新建分类目录失败：{ex.Message}");
            return;
        }

        // The id, title, filter label and folder name all come from the directory name that was
        // actually created.
        category = new SidebarListItem
        {
            Id = BuildLibraryCategoryId(categoryName),
            Title = categoryName,
            FilterLabel = categoryName,
            LibraryFolderName = categoryName,
            DotBrushKey = "Brush.Accent",
            IconGlyph = "CategoryCube",
            Kind = SidebarListItemKind.Category
        };

        // The item is subscribed before it is added to SidebarCategories. Deletion removes it from
        // the list and unsubscribes it.
        SubscribeSidebarCategory(category);
        SidebarCategories.Add(category);
        SelectedSidebarCategory = category;
        SaveSidebarCategoryOrder();
        RefreshCategoryItems();
        AppendLog("INFO", $"已新建分类目录：{Path.Combine(root, categoryName)}");
    }

    private void OnBeginRenameSidebarCategory(object? parameter)
    {
        // The "all" entry (exact match) and "materials" (any case) cannot be renamed.
        if (parameter is not SidebarListItem category ||
            category.Id == "all" ||
            string.Equals(category.Id, "materials", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Any other category still in edit mode is closed with its edit text reset, so at most one
        // category is edited at a time.
        foreach (var item in SidebarCategories.Where(item => item.IsEditing && !ReferenceEquals(item, category)))
        {
            item.IsEditing = false;
            item.EditingTitle = item.Title;
        }

        category.EditingTitle = category.Title;
        category.IsEditing = true;
    }

    private void BeginRenameSidebarCatalog()
    {
        SidebarCatalogEditingTitle = SidebarCatalogTitle;
        IsSidebarCatalogEditing = true;
    }

    private void CommitRenameSidebarCatalog()
    {
        // Edit mode is always left here. A blank title is rejected and the previous title kept,
        // and the edit text is reset either way.
        if (!IsSidebarCatalogEditing)
            return;

        var nextTitle = SidebarCatalogEditingTitle.Trim();
        IsSidebarCatalogEditing = false;
        if (!string.IsNullOrWhiteSpace(nextTitle))
            SidebarCatalogTitle = nextTitle;
        SidebarCatalogEditingTitle = SidebarCatalogTitle;
    }

    private void CancelRenameSidebarCatalog()
    {
        SidebarCatalogEditingTitle = SidebarCatalogTitle;
        IsSidebarCatalogEditing = false;
    }

    private void OnCommitRenameSidebarCategory(object? parameter)
    {
        if (parameter is not SidebarListItem category || !category.IsEditing)
        {
            return;
        }

        // The edited title is normalized as a folder name, and a blank or unchanged result leaves
        // Title as it was. Only Title changes; no directory is renamed in this method.
        var nextName = NormalizeCategoryFolderName(category.EditingTitle);
        category.IsEditing = false;
        if (!string.IsNullOrWhiteSpace(nextName) && !string.Equals(nextName, category.Title, StringComparison.Ordinal))
        {
            category.Title = nextName;
        }

        category.EditingTitle = category.Title;
    }

    private static void OnCancelRenameSidebarCategory(object? parameter)
    {
        if (parameter is not SidebarListItem category || !category.IsEditing)
        {
            return;
        }

        category.EditingTitle = category.Title;
        category.IsEditing = false;
    }

    private void OnBeginRenameVirtualSet(object? parameter)
    {
        if (parameter is not VirtualSet virtualSet)
            return;

        // Only one scene is in name-edit mode at a time. Others are reset before this one is
        // selected and opened for editing.
        foreach (var other in _allVirtualSets.Where(scene => scene.IsEditingName && !ReferenceEquals(scene, virtualSet)))
        {
            other.IsEditingName = false;
            other.EditingName = other.Name;
        }

        SelectedVirtualSet = virtualSet;
        virtualSet.EditingName = virtualSet.Name;
        virtualSet.IsEditingName = true;
    }

    /// <summary>
    /// Renames the scene on disk, then moves every name-keyed or path-keyed entry to the new key
    /// and saves all stores. A blank or unchanged normalized name just ends editing.
    /// </summary>
    private void OnCommitRenameVirtualSet(object? parameter)
    {
        if (parameter is not VirtualSet virtualSet || !virtualSet.IsEditingName)
            return;

        var newName = NormalizeCategoryFolderName(virtualSet.EditingName);
        virtualSet.IsEditingName = false;
        if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, virtualSet.Name, StringComparison.Ordinal))
        {
            virtualSet.EditingName = virtualSet.Name;
            return;
        }

        var oldName = virtualSet.Name;
        var oldPath = virtualSet.FolderPath;
        try
        {
            string newPath;
            if (Directory.Exists(oldPath))
            {
                // A folder scene is moved within its parent folder. XmlPath and PreviewImage are
                // rebased only when they lie under the old folder.
                var parent = Directory.GetParent(oldPath)?.FullName;
                if (string.IsNullOrWhiteSpace(parent))
                    throw new IOException("无法确定场景所在目录。");
                newPath = Path.Combine(parent, newName);
                if (Directory.Exists(newPath) || File.Exists(newPath))
                    throw new IOException($"同一分类下已经存在名为“{newName}”的场景。");
                Directory.Move(oldPath, newPath);
                virtualSet.XmlPath = RebaseSceneChildPath(virtualSet.XmlPath, oldPath, newPath);
                virtualSet.PreviewImage = RebaseSceneChildPath(virtualSet.PreviewImage, oldPath, newPath);
            }
            else if (File.Exists(oldPath))
            {
                // A package file keeps its extension: renaming "a.pkg" to "b" gives "b.pkg" in the
                // same folder. The side file "a.scene.json" is moved to "b.scene.json" only when
                // the target does not exist yet.
                var packageExtension = Path.GetExtension(oldPath);
                newPath = Path.Combine(Path.GetDirectoryName(oldPath)!, newName + packageExtension);
                if (File.Exists(newPath) || Directory.Exists(newPath))
                    throw new IOException($"同一分类下已经存在名为“{newName}”的场景。");
                File.Move(oldPath, newPath);
                var oldMetaPath = Path.ChangeExtension(oldPath, ".scene.json");
                var newMetaPath = Path.ChangeExtension(newPath, ".scene.json");
                if (File.Exists(oldMetaPath) && !File.Exists(newMetaPath))
                    File.Move(oldMetaPath, newMetaPath);
                virtualSet.XmlPath = newPath;
                virtualSet.EncryptedPackagePath = newPath;
            }
            else
            {
                throw new IOException("场景文件或目录不存在，无法重命名。");
            }

            // These updates run only after the move step returned without throwing.
            virtualSet.FolderPath = newPath;
            virtualSet.Name = newName;
            virtualSet.EditingName = newName;
            // Path-keyed stores move by old path and name-keyed stores by old name. A store
            // without the old key is left untouched.
            MoveSceneOrderKey(oldPath, newPath);
            MoveDictionaryValue(_sceneCategoriesByPath, oldPath, newPath);
            MoveDictionaryValue(_sceneTags, oldName, newName);
            MoveDictionaryValue(_sceneCategoriesByName, oldName, newName);
            MoveSetValue(_favoriteNames, oldName, newName);
            MoveSetValue(_hotSceneNames, oldName, newName);
            SaveFavorites();
            SaveSceneTags();
            SaveSceneMeta();
            SaveHotScenes();
            SaveSceneCache();
            SaveSettingsSilently();
            OnPropertyChanged(nameof(SelectedVirtualSetName));
            OnPropertyChanged(nameof(SelectedVirtualSetFolder));
            ApplyCurrentFilter();
            ScheduleFolderChangeScan("场景已重命名");
            AppendLog("INFO", $"场景已重命名：{oldName} -> {newName}");
        }
        catch (Exception ex)
        {
            // Edit mode was already left above. Here the edit text is reset to the current name,
            // and the error is shown and logged.
            virtualSet.EditingName = virtualSet.Name;
            ShowAppMessageBox(ex.Message, "无法重命名场景", MessageBoxButton.OK, MessageBoxImage.Warning);
            AppendLog("WARN", "重命名场景失败：" + ex.Message);
        }
    }

    private static void OnCancelRenameVirtualSet(object? parameter)
    {
        if (parameter is VirtualSet virtualSet && virtualSet.IsEditingName)
        {
            virtualSet.EditingName = virtualSet.Name;
            virtualSet.IsEditingName = false;
        }
    }

    /// <summary>
    /// Replaces a case-insensitive old-root prefix with the new root. For example, with oldRoot
    /// C:\S\a and newRoot C:\S\b, C:\S\a\scene.xml becomes C:\S\b\scene.xml. Other paths are
    /// returned unchanged, and null becomes empty.
    /// </summary>
    private static string RebaseSceneChildPath(string? path, string oldRoot, string newRoot)
    {
        if (!string.IsNullOrWhiteSpace(path) && path.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase))
            return newRoot + path[oldRoot.Length..];
        return path ?? string.Empty;
    }

    private static void MoveDictionaryValue<T>(IDictionary<string, T> dictionary, string oldKey, string newKey)
    {
        // The value moves only when the old key existed, and it overwrites any value already
        // stored under the new key.
        if (dictionary.Remove(oldKey, out var value))
            dictionary[newKey] = value;
    }

    private static void MoveSetValue(ISet<string> values, string oldValue, string newValue)
    {
        // The new value is added only when the old one was present.
        if (values.Remove(oldValue))
            values.Add(newValue);
    }

    private void OnDeleteSidebarCategory(object? parameter)
    {
        if (parameter is not SidebarListItem category ||
            category.Id == "all" ||
            string.Equals(category.Id, "materials", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The category directories must be deleted before the sidebar entry is removed. On failure
        // the error is logged and shown, and nothing else changes.
        if (!TryDeleteCategoryDirectories(category, out var error))
        {
            AppendLog("WARN", error);
            ShowAppMessageBox(error, "无法删除分类", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SidebarCategories.Remove(category);
        UnsubscribeSidebarCategory(category);
        // The deleted-id list is created on first use. Built-in ids are added once each, compared
        // ignoring case.
        _settings.DeletedSidebarCategoryIds ??= new List<string>();
        if (IsBuiltInSidebarCategoryId(category.Id) &&
            !_settings.DeletedSidebarCategoryIds.Contains(category.Id, StringComparer.OrdinalIgnoreCase))
        {
            _settings.DeletedSidebarCategoryIds.Add(category.Id);
        }

        SaveSidebarCategoryOrder();
        RefreshCategoryItems();
        // If the deleted category was selected, selection falls back to the "all" entry, or to
        // null when there is no such entry.
        if (ReferenceEquals(SelectedSidebarCategory, category))
        {
            SelectedSidebarCategory = SidebarCategories.FirstOrDefault(category => category.Id == "all");
        }

        AppendLog("INFO", "已删除空分类目录：" + category.Title);
    }
}
