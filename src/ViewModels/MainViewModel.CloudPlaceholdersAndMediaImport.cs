/*
 * Merges the account's cloud scene catalog into a scene list, moves cloud packages found elsewhere
 * under a library root into their category folder, and imports a scene's animation or background
 * files into calneRel. AddCloudScenePlaceholdersAsync works from a catalog that is either passed
 * in or fetched, plus an index of local package files. It drops entries whose ids left the
 * catalog. For each catalog entry it then updates the scene owning a local package, refreshes an
 * existing placeholder, or adds a new one. The two import methods share one shape: guards and
 * authorization, the IsImporting flag, the _calnerelOperationGate semaphore, per-file import calls
 * counted as successes or failures, and a finally block that releases access and the gate and
 * reselects the scene by folder path.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using System.Threading.Channels;
using System.Drawing;
using System.Windows.Controls;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    // ==========================================
    // 业务逻辑处理
    // ==========================================
    private async Task AddCloudScenePlaceholdersAsync(List<VirtualSet> scenes, bool throwOnFailure = false, IReadOnlyList<CloudSceneInfo>? fetchedCloudScenes = null)
    {
        // With no session, or one that is no longer valid at the current UTC time, nothing is
        // requested. Cloud entries already in _allVirtualSets are copied into scenes unless an
        // entry with the same id (compared case-insensitively) is already there, so previously
        // known cloud scenes stay listed.
        if (_accountSession?.IsValid(DateTime.UtcNow) != true)
        {
            foreach (VirtualSet cached in _allVirtualSets.Where(item => item.IsCloudScene && !string.IsNullOrWhiteSpace(item.CloudSceneId)))
            {
                if (!scenes.Any(item => string.Equals(item.CloudSceneId, cached.CloudSceneId, StringComparison.OrdinalIgnoreCase)))
                    scenes.Add(cached);
            }
            OnPropertyChanged(nameof(HasPendingCloudScenes));
            return;
        }

        // Any failure in fetching or merging is logged as a warning and rethrown only when
        // throwOnFailure is true. Otherwise scenes keeps whatever changes were made before the
        // failure.
        try
        {
            // VirtualSets 页签不是独立的业务域，它消费当前账号的可用场景集合。
            // Catalog 由会话层保存；这里仅在用户主动同步或会话首次建立时请求云端。
            string cloudSessionToken = _accountSession.Token;
            // A catalog supplied by the caller is used as is, and no request is made.
            IReadOnlyList<CloudSceneInfo> cloudScenes = fetchedCloudScenes ??
                await _licenseApiClient.GetCloudScenesAsync(_licenseServerUrl, VersionText);
            string? root = GetManagedLibraryPath() ?? GetBundledTemplateLibraryPath();
            // Maps package file name to full path, case-insensitively. After a fresh fetch, the
            // disk under the managed or bundled library root is scanned on a worker thread. With a
            // supplied catalog, the index comes from package paths already in scenes; when two
            // scenes share a file name, such as a.rsvs in two folders, the first scene's path is
            // kept.
            Dictionary<string, string> cachedFilesByName = fetchedCloudScenes == null
                ? await Task.Run(() => BuildLocalPackageFileNameIndex(root))
                : scenes
                    .Where(scene => !string.IsNullOrWhiteSpace(scene.EncryptedPackagePath))
                    .GroupBy(scene => Path.GetFileName(scene.EncryptedPackagePath!), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First().EncryptedPackagePath!,
                        StringComparer.OrdinalIgnoreCase);
            // This exception is caught by the handler below like any other failure, so it surfaces
            // only when throwOnFailure is true.
            if (_accountSession?.Token != cloudSessionToken)
                throw new OperationCanceledException("账号已切换，请重新同步场景。");

            // Ids are compared case-insensitively here, matching every other id comparison in this
            // method.
            var cloudSceneIds = new HashSet<string>(cloudScenes.Select(scene => scene.Id), StringComparer.OrdinalIgnoreCase);
            // 账号切换后旧目录立即失效；清理旧账号占位，避免旧授权继续被访问。
            List<VirtualSet> staleCloudScenes = scenes
                .Where(item => item.IsCloudScene && !string.IsNullOrWhiteSpace(item.CloudSceneId) && !cloudSceneIds.Contains(item.CloudSceneId!))
                .ToList();
            // The stale entries were copied to a separate list first, so scenes is not modified
            // while it is being enumerated.
            foreach (VirtualSet staleCloudScene in staleCloudScenes)
                scenes.Remove(staleCloudScene);
            if (staleCloudScenes.Count > 0)
                AppendLog("INFO", $"已清理 {staleCloudScenes.Count} 个已从云端移除的场景占位。");

            foreach (CloudSceneInfo cloud in cloudScenes)
            {
                // Only the file-name part of FileName is kept. When it is empty, the trimmed id
                // plus .rsvs is used, so an id of " s1 " gives s1.rsvs.
                string cloudFileName = Path.GetFileName(cloud.FileName);
                if (string.IsNullOrWhiteSpace(cloudFileName))
                    cloudFileName = cloud.Id.Trim() + ".rsvs";
                // An empty normalized category falls back to a fixed default folder name.
                string folderName = NormalizeCategoryFolderName(cloud.Category);
                if (string.IsNullOrWhiteSpace(folderName))
                    folderName = "未分类";

                // 本地已有包才显示下载进度；否则哪怕之前执行过删除操作，也要把云端场景恢复为未下载占位。
                VirtualSet? existingCloudPackageInCollection = scenes.FirstOrDefault(item =>
                    item.IsCloudScene && string.Equals(item.CloudSceneId, cloud.Id, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(item.EncryptedPackagePath) &&
                    File.Exists(item.EncryptedPackagePath));
                // The local package is looked up in two steps: first a cloud entry with this id
                // whose package file still exists on disk, then the file-name index keyed by
                // GetCloudPackageFileName.
                string? localPath = existingCloudPackageInCollection?.EncryptedPackagePath;

                if (string.IsNullOrWhiteSpace(localPath))
                    cachedFilesByName.TryGetValue(GetCloudPackageFileName(cloudFileName), out localPath);

                // Each catalog entry takes one of three branches: a local package was found, an
                // existing placeholder matches, or a new placeholder is added.
                if (!string.IsNullOrWhiteSpace(localPath))
                {
                    // This matches by package path, not by id, so a local template holding that
                    // path becomes the cloud entry. If no scene holds the path, nothing is added
                    // and the loop moves on.
                    VirtualSet? existingTemplate = scenes.FirstOrDefault(item => string.Equals(item.EncryptedPackagePath, localPath, StringComparison.OrdinalIgnoreCase));
                    if (existingTemplate != null)
                    {
                        // The previous state is read from _allVirtualSets because
                        // existingTemplate's fields are overwritten just below.
                        VirtualSet? existingCloud = _allVirtualSets.FirstOrDefault(item => item.IsCloudScene && string.Equals(item.CloudSceneId, cloud.Id, StringComparison.OrdinalIgnoreCase));
                        // A new version needs three things: the previous entry was downloaded,
                        // both hashes are non-empty, and the hashes differ. A missing hash on
                        // either side therefore never marks an update.
                        bool hasNewCloudVersion = existingCloud?.IsCloudSceneDownloaded == true &&
                            !string.IsNullOrWhiteSpace(existingCloud.CloudSceneSha256) &&
                            !string.IsNullOrWhiteSpace(cloud.Sha256) &&
                            !string.Equals(existingCloud.CloudSceneSha256, cloud.Sha256, StringComparison.OrdinalIgnoreCase);

                        existingTemplate.Name = cloud.Name;
                        existingTemplate.CloudSceneId = cloud.Id;
                        existingTemplate.CloudSceneFileName = cloudFileName;
                        existingTemplate.CloudSceneSize = cloud.Size;
                        existingTemplate.CloudSceneSha256 = cloud.Sha256 ?? string.Empty;
                        existingTemplate.IsPremiumScene = cloud.IsPremiumScene;
                        existingTemplate.IsCloudHot = cloud.IsHot;
                        existingTemplate.IsCloudScene = true;
                        // Verification survives only if it was already set and the previously
                        // known hash equals the catalog hash. Any hash change, or no previous
                        // cloud entry, clears it.
                        existingTemplate.IsVerifiedCloudPackage =
                            existingTemplate.IsVerifiedCloudPackage &&
                            existingCloud != null &&
                            string.Equals(existingCloud.CloudSceneSha256, cloud.Sha256, StringComparison.OrdinalIgnoreCase);
                        // When a newer version exists, the package is shown as not downloaded and
                        // its status is reset to idle, so it can be downloaded again.
                        existingTemplate.IsCloudSceneDownloaded = !hasNewCloudVersion;
                        if (hasNewCloudVersion)
                            existingTemplate.CloudSceneDownloadStatus = "idle";
                        existingTemplate.SceneSizeBytes = cloud.Size;
                        // The catalog hash is used as the URL version token, so a new hash
                        // produces a new preview URL. If the URL cannot be resolved, the old
                        // preview is kept.
                        string resolvedPreview = ResolveCloudSceneAssetUrl(cloud.PreviewUrl, cloud.Sha256)
                            ?? existingTemplate.PreviewImage;
                        if (!string.Equals(existingTemplate.PreviewImage, resolvedPreview, StringComparison.Ordinal))
                        {
                            // 云端背景发布后 bundle 结构不变，需在曾经读取 404 后主动重读缩略图。
                            existingTemplate.PreviewImage = resolvedPreview;
                            // The cached bytes are cleared before the refresh so the image is
                            // reloaded from the new URL instead of the old bytes.
                            existingTemplate.PreviewImageBytes = null;
                            existingTemplate.RefreshPreviewImage();
                        }
                        existingTemplate.Category = folderName;
                        existingTemplate.LibraryCategory = folderName;
                        // For a downloaded cloud scene, both FolderPath and EncryptedPackagePath
                        // point at the package file itself.
                        existingTemplate.FolderPath = localPath;
                        existingTemplate.EncryptedPackagePath = localPath;
                        existingTemplate.IsEncryptedPackage = true;
                        // This runs after all catalog fields are set, so the metadata read from
                        // the package applies on top of them.
                        RefreshDownloadedEncryptedSceneMetadata(existingTemplate);
                    }
                    continue;
                }

                // 维护已打开/过滤集合中的云端占位：清理资料也不会删除这些内存对象，
                // 必须生成“未下载”状态的新对象，才能把云端目录重新展示出来。
                VirtualSet? cloudScene = scenes.FirstOrDefault(item =>
                    item.IsCloudScene && string.Equals(item.CloudSceneId, cloud.Id, StringComparison.OrdinalIgnoreCase));
                if (cloudScene != null)
                {
                    cloudScene.Name = cloud.Name;
                    cloudScene.FolderPath = "cloud://" + cloud.Id;
                    cloudScene.CloudSceneId = cloud.Id;
                    cloudScene.CloudSceneFileName = cloudFileName;
                    cloudScene.CloudSceneSize = cloud.Size;
                    cloudScene.CloudSceneSha256 = cloud.Sha256 ?? string.Empty;
                    cloudScene.IsPremiumScene = cloud.IsPremiumScene;
                    cloudScene.IsCloudHot = cloud.IsHot;
                    cloudScene.IsCloudScene = true;
                    cloudScene.IsCloudSceneDownloaded = false;
                    cloudScene.SceneSizeBytes = cloud.Size;
                    // Unlike the package branch there is no fallback here, so a catalog entry
                    // without a preview clears the placeholder's image.
                    string updatedPreview = ResolveCloudSceneAssetUrl(cloud.PreviewUrl, cloud.Sha256);
                    if (!string.Equals(cloudScene.PreviewImage, updatedPreview, StringComparison.Ordinal))
                    {
                        cloudScene.PreviewImage = updatedPreview;
                        cloudScene.PreviewImageBytes = null;
                        cloudScene.RefreshPreviewImage();
                    }
                    cloudScene.Category = folderName;
                    cloudScene.LibraryCategory = folderName;
                    continue;
                }

                // A catalog id that is not yet in the list becomes a new not-downloaded
                // placeholder, stamped with the current UTC time.
                scenes.Add(new VirtualSet
                {
                    Name = cloud.Name,
                    Category = folderName,
                    LibraryCategory = folderName,
                    FolderPath = "cloud://" + cloud.Id,
                    CloudSceneId = cloud.Id,
                    CloudSceneFileName = cloudFileName,
                    CloudSceneSize = cloud.Size,
                    CloudSceneSha256 = cloud.Sha256 ?? string.Empty,
                    IsPremiumScene = cloud.IsPremiumScene,
                    IsCloudHot = cloud.IsHot,
                    IsCloudScene = true,
                    IsCloudSceneDownloaded = false,
                    SceneSizeBytes = cloud.Size,
                    PreviewImage = ResolveCloudSceneAssetUrl(cloud.PreviewUrl, cloud.Sha256),
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "云端场景加载失败：" + ex.Message);
            if (throwOnFailure)
                throw;
        }
    }

    /// <summary>
    /// Recursively searches categoryPath for a .rsvs file, returning the first in enumeration order
    /// whose file name equals the cloud base name plus .rsvs or whose package metadata name equals
    /// sceneName, ignoring case. Returns null if the folder is missing or enumeration cannot start.
    /// </summary>
    private string? FindLocalCloudPackagePath(string categoryPath, string sceneName, string cloudFileName)
    {
        if (!Directory.Exists(categoryPath))
            return null;

        var cloudBaseName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The base name is derived like this: abc.bundle.zip gives abc.bundle, the .bundle suffix
        // is stripped to abc, and the result is abc.rsvs. A plain abc.rsvs also gives abc.rsvs.
        string internalBaseName = Path.GetFileNameWithoutExtension(cloudFileName);
        if (!string.IsNullOrWhiteSpace(internalBaseName))
        {
            if (internalBaseName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                internalBaseName = internalBaseName[..^".bundle".Length];
            cloudBaseName.Add(internalBaseName + ".rsvs");
        }

        IEnumerable<string>? files = null;
        try { files = Directory.EnumerateFiles(categoryPath, "*.rsvs", SearchOption.AllDirectories); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }

        foreach (string file in files)
        {
            if (cloudBaseName.Contains(Path.GetFileName(file)))
                return file;
            // The cheap file-name check runs first. Metadata errors on one package are swallowed
            // so one unreadable file does not stop the search.
            try
            {
                if (string.Equals(_packageService.ReadMetadata(file).Name, sceneName, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Uses the same matching as FindLocalCloudPackagePath but skips expectedPath, and any I/O or
    /// permission error during enumeration returns null. Directory.Exists returns false for a null
    /// root, so a null libraryRoot gives null.
    /// </summary>
    private string? FindCloudPackageUnderRoot(string? libraryRoot, string sceneName, string cloudFileName, string expectedPath)
    {
        if (!Directory.Exists(libraryRoot))
            return null;

        string internalBaseName = Path.GetFileNameWithoutExtension(cloudFileName);
        if (internalBaseName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
            internalBaseName = internalBaseName[..^".bundle".Length];
        // When the base name is empty, only metadata-name matching can find a candidate.
        string fileName = string.IsNullOrWhiteSpace(internalBaseName) ? string.Empty : internalBaseName + ".rsvs";

        try
        {
            foreach (string candidate in Directory.EnumerateFiles(libraryRoot!, "*.rsvs", SearchOption.AllDirectories))
            {
                // A file already at the target location is never returned as something to move.
                if (IsSamePath(candidate, expectedPath))
                    continue;
                if (!string.IsNullOrWhiteSpace(fileName) && string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
                    return candidate;
                try
                {
                    if (string.Equals(_packageService.ReadMetadata(candidate).Name, sceneName, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
                catch { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// For each catalog entry with a category, works out root/category/base.rsvs. If that file is
    /// missing, it finds the package elsewhere under the root and moves it there. Entries without a
    /// category stay where they are. libraryRoot must be non-null, because Path.Combine throws on
    /// null.
    /// </summary>
    private void NormalizeCloudSceneLocations(string? libraryRoot, IReadOnlyList<CloudSceneInfo> cloudScenes)
    {
        foreach (CloudSceneInfo cloud in cloudScenes)
        {
            string folderName = NormalizeCategoryFolderName(cloud.Category);
            if (string.IsNullOrWhiteSpace(folderName))
                continue;

            string cloudFileName = Path.GetFileName(cloud.FileName);
            if (string.IsNullOrWhiteSpace(cloudFileName))
                cloudFileName = cloud.Id.Trim() + ".rsvs";
            string expectedFolder = Path.Combine(libraryRoot!, folderName);
            // The name is derived like this: x.bundle.zip gives x.rsvs, and x.rsvs.zip gives
            // x.rsvs, because the .rsvs check stops a second extension from being added.
            string expectedFileName = Path.GetFileNameWithoutExtension(cloudFileName);
            if (expectedFileName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                expectedFileName = expectedFileName[..^".bundle".Length];
            if (!expectedFileName.EndsWith(".rsvs", StringComparison.OrdinalIgnoreCase))
                expectedFileName += ".rsvs";
            string expectedPath = Path.Combine(expectedFolder, expectedFileName);
            if (File.Exists(expectedPath))
                continue;

            string? currentPath = FindCloudPackageUnderRoot(libraryRoot, cloud.Name, cloudFileName, expectedPath);
            if (string.IsNullOrWhiteSpace(currentPath))
                continue;

            try
            {
                Directory.CreateDirectory(expectedFolder);
                // File.Move does not overwrite, and the target was confirmed absent above. The
                // .scene.json sidecar follows only when no sidecar exists at the destination;
                // otherwise it stays at the old location.
                File.Move(currentPath, expectedPath);
                string currentSidecar = Path.ChangeExtension(currentPath, ".scene.json");
                string expectedSidecar = Path.ChangeExtension(expectedPath, ".scene.json");
                if (File.Exists(currentSidecar) && !File.Exists(expectedSidecar))
                    File.Move(currentSidecar, expectedSidecar);
                AppendLog("INFO", "已将云端场景归位到分类：" + folderName + "/" + cloudFileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppendLog("WARN", $"云端场景归位失败：{cloudFileName}（{ex.Message}）");
            }
        }
    }

    /// <summary>
    /// Hashes the whole file and returns uppercase hex. Comparisons elsewhere in this file use
    /// OrdinalIgnoreCase, so letter case does not matter.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Best-effort delete: any exception is swallowed, so callers never fail on cleanup.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // 替换失败的临时文件不改变现有本地场景，留给下次清理。
        }
    }

    /// <summary>
    /// An absolute URL is used as is. A relative one is resolved against the license server URL
    /// with a trailing slash added, so a base ending in /api plus img/p.png gives .../api/img/p.png
    /// rather than replacing the api segment. new Uri throws if the server URL is not absolute.
    /// </summary>
    private string? ResolveCloudSceneAssetUrl(string? assetUrl, string? versionToken = null)
    {
        if (string.IsNullOrWhiteSpace(assetUrl))
            return null;
        Uri? resolved = Uri.TryCreate(assetUrl, UriKind.Absolute, out Uri? absoluteUri)
            ? absoluteUri
            : Uri.TryCreate(new Uri(_licenseServerUrl.TrimEnd('/') + "/"), assetUrl, out Uri? relative) ? relative : null;
        if (resolved == null || string.IsNullOrWhiteSpace(versionToken))
            return resolved?.AbsoluteUri;

        // Image 控件按 URI 缓存远程资源；服务器文件名不随发布版本变化，需由客户端生成每次变化的访问版本。
        string separator = string.IsNullOrEmpty(resolved.Query) ? "?" : "&";
        return resolved.AbsoluteUri + separator + "rvhPreviewVersion=" + Uri.EscapeDataString(versionToken);
    }

    /// <summary>
    /// Returns silently when there is no scene, it has no animation files, import access is
    /// refused, or an import is already running. IsImporting makes a second command invocation stop
    /// here.
    /// </summary>
    private async Task OnImportAnimationAsync(object? parameter)
    {
        VirtualSet? item = parameter as VirtualSet ?? SelectedVirtualSet;
        if (item == null || !item.HasAnimationFiles || !EnsureCalneRelImportAccess(item, false) || IsImporting)
        {
            return;
        }

        // 导入动作会验证云端授权，但场景卡片仍保持当前独立状态。
        if (!await EnsureSceneActionAccessAsync(item, true))
            return;

        // The gate is acquired only inside the try, so whether to release it in finally cannot be
        // decided without this flag.
        bool calnerelOperationEntered = false;
        var importStopwatch = Stopwatch.StartNew();
        int successfulImports = 0;
        int failedImports = 0;
        try
        {
            // IsImporting is set before waiting on the gate so that other commands see the busy
            // state during the wait.
            IsImporting = true;
            SelectedVirtualSet = item;
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.InProgress, item.Name, ""));
            // The gate serialises all calneRel operations. The flag makes sure the finally block
            // releases it only if it was actually acquired, even if the wait throws.
            await _calnerelOperationGate.WaitAsync();
            calnerelOperationEntered = true;

            // Returning inside the try still runs the finally block, which completes import access
            // and releases the gate.
            if (!await EnsureCalneRelRunningForImportAsync(item, "导入动画"))
                return;

            // Files are searched in the folder of the prepared scene returned here, not in the
            // original item's folder.
            VirtualSet importItem = await PrepareImportVirtualSetAsync(item);
            IReadOnlyList<string> animationFiles = FindAnimationFiles(importItem.FolderPath);
            if (animationFiles.Count == 0)
            {
                string noFilesMsg = "当前场景没有找到可导入的动画文件（支持 .mp4、.mov、.mxf、.webm）。";
                AppendLog("WARN", noFilesMsg);
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, noFilesMsg));
                ShowAppMessageBox(noFilesMsg, "导入动画", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // For encrypted packages, a file-name-to-display-name map is read on a worker thread.
            // Files missing from the map use their name without extension.
            IReadOnlyDictionary<string, string>? secureAnimationNameMap = null;
            if (item.IsEncryptedPackage && !string.IsNullOrWhiteSpace(item.EncryptedPackagePath))
                secureAnimationNameMap = await Task.Run(() => _packageService.GetSecureAnimationNameMap(item.EncryptedPackagePath));

            foreach (string animationFile in animationFiles)
            {
                string displayName = secureAnimationNameMap != null &&
                    secureAnimationNameMap.TryGetValue(Path.GetFileName(animationFile), out string? aliasName)
                        ? aliasName
                        : Path.GetFileNameWithoutExtension(animationFile);
                // Files are imported one at a time in list order, and a failed file does not stop
                // the loop.
                CalneRelImportResult result = await _calnerelApi.ImportVideoAsync(animationFile, displayName);
                if (result.Status == CalneRelImportStatus.Success)
                {
                    successfulImports++;
                    // Any successful call shows that calneRel is reachable, so the connection state is
                    // set to Connected.
                    CalneRelStatus.State = CalneRelConnectionState.Connected;
                    AppendLog("SUCCESS", result.Message);
                }
                else
                {
                    failedImports++;
                    AppendLog("WARN", result.Message);
                }
            }

            // The import counts as a success if at least one file imported. With 3 files and 2
            // successes, the message reports 2 and a warning notes 1 failure. The single-file
            // message applies only when the list has exactly one file.
            if (successfulImports > 0)
            {
                MarkRecentlyUsed(item);
                string message = animationFiles.Count == 1
                    ? "已无感导入动画：" + Path.GetFileName(animationFiles[0])
                    : $"已无感导入 {successfulImports} 个动画文件。";
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Success, item.Name, message));
                if (failedImports > 0)
                    AppendLog("WARN", $"动画导入完成，但有 {failedImports} 个文件失败。请检查 calneRel HTTP API 日志。");
            }
            else
            {
                string failMsg = "动画导入失败，请确认 calneRel 已启用 Web Controller（端口 8088）。";
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, failMsg));
            }

            AppendLog("INFO", $"导入动画耗时：{importStopwatch.ElapsedMilliseconds} ms");
        }
        catch (OperationCanceledException)
        {
            AppendLog("WARN", "动画导入已取消。");
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, "动画导入已取消。"));
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "导入动画失败：" + ex.Message);
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, ex.Message));
        }
        finally
        {
            // This runs on every exit after the guards, including the early returns inside the
            // try.
            _workspaceManager.CompleteImportAccess(item);
            if (calnerelOperationEntered)
                _calnerelOperationGate.Release();
            // 云端替换可能会替换场景对象；操作完成后按路径刷新当前选中项，避免停留在被替换的确认对象上。
            SelectedVirtualSet = _allVirtualSets.FirstOrDefault(scene => string.Equals(scene.FolderPath, item.FolderPath, StringComparison.OrdinalIgnoreCase)) ?? item;
            IsImporting = false;
            // Makes WPF re-query CanExecute so that commands gated on IsImporting become available
            // again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Mirrors OnImportAnimationAsync for images. The name map is fetched before the file search
    /// because FindBackgroundFiles takes it as input, and each file goes through ImportImageAsync.
    /// </summary>
    private async Task OnImportBackgroundAsync(object? parameter)
    {
        VirtualSet? item = parameter as VirtualSet ?? SelectedVirtualSet;
        if (item == null || !item.HasBackgroundFiles || !EnsureCalneRelImportAccess(item, false) || IsImporting)
        {
            return;
        }

        // 导入动作会验证云端授权，但场景卡片仍保持当前独立状态。
        if (!await EnsureSceneActionAccessAsync(item, true))
            return;

        bool calnerelOperationEntered = false;
        var importStopwatch = Stopwatch.StartNew();
        int successfulImports = 0;
        int failedImports = 0;
        try
        {
            IsImporting = true;
            SelectedVirtualSet = item;
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.InProgress, item.Name, ""));
            // This serialises the import with other calneRel operations. The flag on the next line
            // records acquisition so finally releases the gate only if it was actually taken.
            await _calnerelOperationGate.WaitAsync();
            calnerelOperationEntered = true;

            if (!await EnsureCalneRelRunningForImportAsync(item, "导入背景"))
                return;

            VirtualSet importItem = await PrepareImportVirtualSetAsync(item);

            IReadOnlyDictionary<string, string>? secureBackgroundNameMap = null;
            if (item.IsEncryptedPackage && !string.IsNullOrWhiteSpace(item.EncryptedPackagePath))
                secureBackgroundNameMap = await Task.Run(() => _packageService.GetSecureBackgroundNameMap(item.EncryptedPackagePath));

            // The secure name map is passed in so the file search can take encrypted packages'
            // names into account.
            IReadOnlyList<string> backgroundFiles = FindBackgroundFiles(importItem.FolderPath, secureBackgroundNameMap);
            if (backgroundFiles.Count == 0)
            {
                string noFilesMsg = "当前场景的“图片”文件夹中没有找到可导入的图片（支持 .png、.jpg、.jpeg、.webp）。";
                AppendLog("WARN", noFilesMsg);
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, noFilesMsg));
                ShowAppMessageBox(noFilesMsg, "导入背景", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (string backgroundFile in backgroundFiles)
            {
                string displayName = secureBackgroundNameMap != null &&
                    secureBackgroundNameMap.TryGetValue(Path.GetFileName(backgroundFile), out string? aliasName)
                        ? aliasName
                        : Path.GetFileNameWithoutExtension(backgroundFile);
                // As with animations, files are imported one at a time, and each failure is
                // counted and logged without stopping the loop.
                CalneRelImportResult result = await _calnerelApi.ImportImageAsync(backgroundFile, displayName);
                if (result.Status == CalneRelImportStatus.Success)
                {
                    successfulImports++;
                    CalneRelStatus.State = CalneRelConnectionState.Connected;
                    AppendLog("SUCCESS", result.Message);
                }
                else
                {
                    failedImports++;
                    AppendLog("WARN", result.Message);
                }
            }

            // At least one imported image counts as success. The single-file message names the
            // file only when the list had exactly one entry.
            if (successfulImports > 0)
            {
                MarkRecentlyUsed(item);
                string message = backgroundFiles.Count == 1
                    ? "已无感导入背景：" + Path.GetFileName(backgroundFiles[0])
                    : $"已无感导入 {successfulImports} 个背景图片。";
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Success, item.Name, message));
                if (failedImports > 0)
                    AppendLog("WARN", $"背景导入完成，但有 {failedImports} 个文件失败。请检查 calneRel HTTP API 日志。");
            }
            else
            {
                string failMsg = "背景导入失败，请确认 calneRel 已启用 Web Controller（端口 8088）。";
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, failMsg));
            }

            AppendLog("INFO", $"导入背景耗时：{importStopwatch.ElapsedMilliseconds} ms");
        }
        catch (OperationCanceledException)
        {
            AppendLog("WARN", "背景导入已取消。");
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, "背景导入已取消。"));
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "导入背景失败：" + ex.Message);
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, ex.Message));
        }
        finally
        {
            // Import access completes on every exit after the guards, before the gate is released.
            _workspaceManager.CompleteImportAccess(item);
            if (calnerelOperationEntered)
                _calnerelOperationGate.Release();
            // 云端替换可能会替换场景对象；操作完成后按路径刷新当前选中项，避免停留在被替换的确认对象上。
            SelectedVirtualSet = _allVirtualSets.FirstOrDefault(scene => string.Equals(scene.FolderPath, item.FolderPath, StringComparison.OrdinalIgnoreCase)) ?? item;
            IsImporting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
