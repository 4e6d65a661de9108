using System.IO;
using System.Windows;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views.Dialog;

namespace evvoVel.ViewModels;

/// <summary>
/// The steps around an import into calneRel: opening a scene, making sure calneRel runs, the
/// working copy, the result and the files a scene carries.
/// </summary>
public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>A cloud scene not yet on disk is downloaded; any other goes to the default target.</summary>
    private async Task OnOpenVirtualSetAsync(object? parameter)
    {
        if (parameter is not VirtualSet set)
        {
            return;
        }

        if (set.IsCloudScenePendingDownload)
        {
            await DownloadCloudSceneAsync(set);
            return;
        }

        if (string.Equals(DefaultImportTarget, "Program", StringComparison.OrdinalIgnoreCase))
        {
            OnImportToProgram(set);
            return;
        }

        await OnImportToPreviewAsync(set);
    }

    private async void OnImportToProgram(VirtualSet? item)
    {
        if (item is null)
        {
            return;
        }

        StartCalneRelImportUiWarmup();
        await ImportVirtualSetAsync(item, "导入到输出", CalneRelImportTarget.Program, true);
    }

    /// <summary>
    /// True when calneRel's API answers; otherwise the not-running dialog offers to start it, and
    /// the import goes on only when that start connected.
    /// </summary>
    private async Task<bool> EnsureCalneRelRunningForImportAsync(VirtualSet item, string logPrefix)
    {
        if (await _calnerelApi.IsApiAvailableAsync(_applicationLifetimeCts.Token))
        {
            return true;
        }

        AppendLog("WARN", $"{logPrefix}：calneRel 未运行或 Web Controller 不可用（{item.Name}）。");
        CalneRelStatus.State = CalneRelConnectionState.Disconnected;
        var result = DialogService.Show<CalnerelNotRunningDialog>(Application.Current?.MainWindow!, OnLaunchCalneRelAsync);
        if (!result.Started)
        {
            // The import stops here, so the "importing" toast is closed.
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Close, item.Name, ""));
        }
        return result.Started;
    }

    /// <summary>
    /// Protected packages are imported from their working copy on the secure drive, and container
    /// scenes from their mounted volume; plain folders are used as they are.
    /// </summary>
    private async Task<VirtualSet> PrepareImportVirtualSetAsync(VirtualSet item)
    {
        if (item.IsOblevikPackage)
        {
            var folder = await Task.Run(() => OblevikMountRegistry.Shared.ResolveScenePath(item));
            return new VirtualSet
            {
                Name = item.Name,
                FolderPath = folder,
                XmlPath = Path.Combine(folder, "config.xml"),
                Resolution = item.Resolution,
                Category = item.Category,
                HasAnimationFiles = item.HasAnimationFiles,
                HasBackgroundFiles = item.HasBackgroundFiles
            };
        }

        return await _workspaceManager.GetWorkingCopyAsync(item, _applicationLifetimeCts.Token);
    }

    private void HandleImportResult(VirtualSet item, CalneRelImportTarget target, CalneRelImportResult result)
    {
        if (result.Status == CalneRelImportStatus.Success)
        {
            CalneRelStatus.State = CalneRelConnectionState.Connected;
            MarkRecentlyUsed(item);
            AppendLog("SUCCESS", string.IsNullOrWhiteSpace(result.Message) ? $"已导入到 {target}：{item.Name}" : result.Message);
            return;
        }

        if (result.Status is CalneRelImportStatus.CalneRelNotRunning or CalneRelImportStatus.WebControllerUnavailable)
        {
            CalneRelStatus.State = CalneRelConnectionState.Disconnected;
        }

        AppendLog("ERROR", $"导入失败（{result.Status}）：{result.Message}");
    }

    private void NotifyImportFinished(VirtualSet item, CalneRelImportResult result)
    {
        var succeeded = result.Status == CalneRelImportStatus.Success;
        var message = !string.IsNullOrWhiteSpace(result.Message)
            ? result.Message
            : succeeded ? "已导入 calneRel。" : "导入失败。";
        ImportStatusRequested?.Invoke(new ImportStatusNotification(
            succeeded ? ImportStatusKind.Success : ImportStatusKind.Failure,
            item.Name,
            message));
    }

    /// <summary>The new input is renamed to the scene's name, retried once per recovery delay.</summary>
    private async Task RenameImportedInputWithRetryAsync(string inputKey, string name)
    {
        foreach (var delay in CalneRelImportRecoveryDelays.Prepend(TimeSpan.Zero))
        {
            await Task.Delay(delay);
            if (await _calnerelApi.RenameInputAsync(inputKey, name, _applicationLifetimeCts.Token))
            {
                return;
            }
        }

        AppendLog("WARN", $"输入已导入，但重命名为“{name}”失败。");
    }

    private IReadOnlyList<string> FindAnimationFiles(string folderPath)
    {
        return Directory.Exists(folderPath)
            ? Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
                .Where(path => SupportedAnimationExtensions.Contains(Path.GetExtension(path)))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
    }

    /// <summary>
    /// Backgrounds are the images in a scene's "图片" folder; a protected package's flattened
    /// layout names them in its background map instead.
    /// </summary>
    private IReadOnlyList<string> FindBackgroundFiles(string folderPath, IReadOnlyDictionary<string, string>? secureBackgroundNameMap)
    {
        if (!Directory.Exists(folderPath))
        {
            return [];
        }

        return Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .Where(path => SupportedBackgroundExtensions.Contains(Path.GetExtension(path)))
            .Where(path => secureBackgroundNameMap is not null
                ? secureBackgroundNameMap.ContainsKey(Path.GetFileName(path))
                : Path.GetRelativePath(folderPath, path).Split('\\', '/').Contains("图片"))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Without a login the protected drive and the container volumes are let go.</summary>
    private async Task SuspendEncryptedSceneSessionsAsync()
    {
        try
        {
            await _workspaceManager.SuspendPersistentSessionsAsync(_applicationLifetimeCts.Token);
            OblevikMountRegistry.Shared.SuspendMounts();
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"释放加密场景会话失败：{ex.Message}");
        }
    }
}
