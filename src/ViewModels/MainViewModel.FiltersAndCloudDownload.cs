/*
 * Filters the material library and downloads cloud scenes into the managed scene library. Material
 * filtering skips work when a signature of its inputs is unchanged, and
 * ScheduleMaterialFilterRefresh merges bursts of requests into one background-priority pass.
 * Material import and cloud download both check the account login first. Import holds the shared
 * calneRel gate while it talks to calneRel. A cloud download goes to a ".download" file, is
 * checked against its SHA-256 when one is known, and is then either moved into place or unpacked
 * as a zip. After that, package metadata is read back onto the VirtualSet and the scene is
 * optionally added to the library and the current filter is re-run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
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
    /// Bumping the revision changes every later cache key, so an entry built before the data
    /// changed can no longer match, even apart from the Clear below.
    /// </summary>
    private void InvalidateSceneFilterCache()
    {
        _sceneFilterDataRevision++;
        _sceneFilterCache.Clear();
    }

    /// <summary>
    /// Builds one key from every input that affects the scene filter result, joined with a control
    /// separator so neighbouring values cannot run together.
    /// </summary>
    private string BuildSceneFilterCacheKey()
    {
        // The tags are sorted case-insensitively, so selecting {"b","A"} or {"a","B"} in any order
        // gives the same "A,b"-style segment and hits the same cache entry.
        string orderedTags = string.Join(",", SelectedSidebarTags.OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase));
        string order = string.Join(",", _sceneOrder);
        return string.Join("\u001f",
            _sceneFilterDataRevision,
            SelectedNavigation?.Id ?? string.Empty,
            _selectedSceneToolbarFilter,
            _selectedSidebarCategoryFilter,
            SelectedTagFilter,
            orderedTags,
            SearchText.Trim(),
            _selectedSortOption,
            _showHotOnly,
            _showFavoriteOnly,
            _preserveHotFilter,
            order);
    }

    /// <summary>
    /// Rebuilds the filtered and paged material list from the category index, the type filter and
    /// the search text, then keeps or replaces the selection and raises the count properties.
    /// </summary>
    private void ApplyMaterialFilter()
    {
        // When the material view is not shown and nothing has been scanned, there is nothing to
        // filter and nothing on screen to update.
        if (!IsMaterialLibraryView && _allMaterialAssets.Count == 0)
        {
            return;
        }

        string categoryKey = _selectedMaterialCategoryFilter ?? string.Empty;
        // The signature includes the data revision, so a rescan forces a re-filter even when the
        // category, type and search text are unchanged.
        string signature = $"{_materialFilterDataRevision}\u001f{categoryKey}\u001f{SelectedMaterialTypeFilter}\u001f{MaterialSearchText.Trim()}";
        if (string.Equals(_lastAppliedMaterialFilterSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        _lastAppliedMaterialFilterSignature = signature;
        // A category found in the prebuilt index is used directly; a key that is not indexed falls
        // back to every asset.
        IEnumerable<MaterialAsset> source = _materialFilterIndex.TryGetValue(categoryKey, out IReadOnlyList<MaterialAsset>? categoryAssets)
            ? categoryAssets
            : _allMaterialAssets;
        if (string.Equals(SelectedMaterialTypeFilter, MaterialTypeImageText, StringComparison.OrdinalIgnoreCase))
        {
            source = source.Where(asset => asset.IsImage);
        }
        else if (string.Equals(SelectedMaterialTypeFilter, MaterialTypeVideoText, StringComparison.OrdinalIgnoreCase))
        {
            source = source.Where(asset => asset.IsVideo);
        }

        string search = MaterialSearchText.Trim();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search matches a substring, ignoring case, in the name, category, source scene
            // name or extension. For example, "mp4" matches every asset whose extension contains
            // it.
            source = source.Where(asset =>
                asset.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                asset.Category.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                asset.SourceSceneName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                asset.Extension.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // The query is materialised once so that the copy below, the Contains check and
        // FirstOrDefault do not each re-run the filter chain.
        List<MaterialAsset> filtered = source.ToList();

        _filteredMaterialAssets.Clear();
        _filteredMaterialAssets.AddRange(filtered);
        // Paging restarts at page 1 because the old page number may lie past the end of the new
        // result set.
        _currentMaterialPage = 1;
        RefreshPagedMaterialAssets();
        // The current selection is kept only if it survived the filter; otherwise the first result
        // becomes selected, or null when the list is empty.
        if (SelectedMaterial == null || !filtered.Contains(SelectedMaterial))
        {
            SelectedMaterial = filtered.FirstOrDefault();
        }
        OnPropertyChanged(nameof(MaterialAssetCount));
        OnPropertyChanged(nameof(MaterialCountText));
        OnPropertyChanged(nameof(TotalMaterialAssetCount));
        OnPropertyChanged(nameof(HasNoMaterialAssets));
        OnPropertyChanged(nameof(CanImportSelectedMaterial));
        // Import commands depend on the selection and the counts, so WPF is asked to re-query
        // CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Merges rapid filter requests. Only one callback is queued at a time. Each call bumps the
    /// generation, and a callback that finds a newer generation requeues instead of filtering.
    /// Example: calls 1, 2 and 3 arrive quickly, and the callback captured for generation 1 sees 3.
    /// It requeues as generation 4, and that callback filters once input has stopped.
    /// </summary>
    private void ScheduleMaterialFilterRefresh()
    {
        int generation = ++_materialFilterGeneration;
        if (_materialFilterRefreshPending)
        {
            return;
        }

        _materialFilterRefreshPending = true;
        // The work is queued on the calling thread's dispatcher at Background priority, so pending
        // input and rendering run first.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
            new Action(() =>
            {
                if (generation != _materialFilterGeneration)
                {
                    _materialFilterRefreshPending = false;
                    // The pending flag must be cleared before rescheduling, or the early return
                    // above would drop the new request.
                    ScheduleMaterialFilterRefresh();
                    return;
                }

                _materialFilterRefreshPending = false;
                ApplyMaterialFilter();
                // After a real refresh, listeners are told to go back to the first page position.
                ScenePageNavigationRequested?.Invoke(0);
            }));
    }

    /// <summary>
    /// Imports one material image or video into calneRel. The parameter comes first, then the
    /// current selection. Files outside the material library roots, of unsupported types, or inside
    /// any scene folder are refused.
    /// </summary>
    private async Task OnImportMaterialAsync(object? parameter)
    {
        MaterialAsset? asset = parameter as MaterialAsset ?? SelectedMaterial;
        if (asset == null || !File.Exists(asset.FilePath) || IsImporting)
        {
            return;
        }
        if (!EnsureAccountLogin())
        {
            return;
        }

        string extension = Path.GetExtension(asset.FilePath);
        // The file must lie under one of the material library roots and have a supported
        // background or animation extension.
        bool isLiveMaterial = GetMaterialLibraryPaths().Any(root => IsPathWithinDirectory(root, asset.FilePath));
        bool isLiveMaterialType = SupportedBackgroundExtensions.Contains(extension) || SupportedAnimationExtensions.Contains(extension);
        // A file inside any known scene folder is rejected even if a material root also contains
        // it.
        bool isSceneFile = _allVirtualSets.Any(scene => IsPathWithinDirectory(scene.FolderPath, asset.FilePath));
        if (!isLiveMaterial || !isLiveMaterialType || isSceneFile)
        {
            ShowAppMessageBox("请从独立的直播素材库选择图片或视频；场景目录中的文件仍需按场景授权导入。", "无法导入素材", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This temporary owner only carries a name and folder for the calneRel launch check and the
        // recently-used list; it is never added to the scene library.
        var materialOwner = new VirtualSet
        {
            Name = asset.Name,
            FolderPath = Path.GetDirectoryName(asset.FilePath) ?? string.Empty
        };

        bool calnerelOperationEntered = false;
        try
        {
            IsImporting = true;
            SelectedMaterial = asset;
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.InProgress, asset.Name, ""));
            // The gate serialises every calneRel operation. The flag is set only after the wait
            // succeeds, so finally never releases a slot this call did not take.
            await _calnerelOperationGate.WaitAsync().ConfigureAwait(true);
            calnerelOperationEntered = true;
            // Returning here still runs finally, so the gate is released and IsImporting is
            // cleared.
            if (!await EnsureCalneRelRunningForImportAsync(materialOwner, "导入素材"))
            {
                return;
            }

            string inputName = Path.GetFileNameWithoutExtension(asset.FilePath);
            // IsVideo picks the video import call; everything else goes through the image import.
            CalneRelImportResult result = asset.IsVideo
                ? await _calnerelApi.ImportVideoAsync(asset.FilePath, inputName)
                : await _calnerelApi.ImportImageAsync(asset.FilePath, inputName);
            if (result.Status == CalneRelImportStatus.Success)
            {
                // A successful import proves calneRel answered, so the connection state is set to
                // Connected.
                CalneRelStatus.State = CalneRelConnectionState.Connected;
                MarkRecentlyUsed(materialOwner);
                AppendLog("SUCCESS", result.Message);
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Success, asset.Name, "已无感导入" + asset.TypeDisplayText + "：" + asset.Name));
            }
            else
            {
                AppendLog("WARN", result.Message);
                ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, asset.Name, result.Message));
            }
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"导入素材失败：{ex.Message}");
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, asset.Name, ex.Message));
        }
        finally
        {
            if (calnerelOperationEntered)
            {
                _calnerelOperationGate.Release();
            }
            IsImporting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Downloads one cloud scene into the library category folder and updates the scene's download
    /// fields as it goes. It returns true when the scene ends up on disk, and false for rejected
    /// input, failed access checks or any caught error. refreshLibrary controls adding the scene to
    /// the library; manageDownloadPanel controls the download panel.
    /// </summary>
    private async Task<bool> DownloadCloudSceneAsync(VirtualSet scene, bool refreshLibrary = true, bool manageDownloadPanel = true)
    {
        if (scene == null || !scene.IsCloudScene || scene.IsCloudSceneDownloaded)
        {
            return false;
        }
        if (!EnsureAccountLogin() || _accountSession == null)
        {
            return false;
        }
        // The account id is read before any await, so RecordPremiumDownload credits the account
        // that started the download.
        string downloadAccountId = _accountSession.Account.AccountId;
        if (!await EnsurePremiumSceneDownloadAccessAsync(scene, false))
        {
            return false;
        }

        string root = GetManagedLibraryPath() ?? GetBundledTemplateLibraryPath();
        // LibraryCategory is preferred over Category; an empty normalised result falls back to a
        // fixed uncategorised folder.
        string downloadCategory = NormalizeCategoryFolderName(string.IsNullOrWhiteSpace(scene.LibraryCategory) ? scene.Category : scene.LibraryCategory);
        if (string.IsNullOrWhiteSpace(downloadCategory))
        {
            downloadCategory = "未分类";
        }
        string categoryPath = Path.Combine(root, downloadCategory);
        Directory.CreateDirectory(categoryPath);
        // GetFileName strips any directory part from the server-supplied name, so the file stays
        // inside categoryPath. An empty name becomes the cloud id, or else the scene name, plus
        // ".rsvs".
        string fileName = Path.GetFileName(scene.CloudSceneFileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = (scene.CloudSceneId ?? scene.Name).Trim() + ".rsvs";
        }

        string destination = Path.Combine(categoryPath, fileName);
        // An existing destination is reused without downloading when no hash is known or its hash
        // matches. The stale ".scene.json" sidecar next to it is removed.
        if (File.Exists(destination) && (string.IsNullOrWhiteSpace(scene.CloudSceneSha256) || string.Equals(await ComputeSha256Async(destination), scene.CloudSceneSha256, StringComparison.OrdinalIgnoreCase)))
        {
            TryDeleteFile(Path.ChangeExtension(destination, ".scene.json"));
            scene.CloudSceneDownloadStatus = "completed";
            scene.CloudSceneDownloadProgress = 100;
            scene.IsCloudSceneDownloaded = true;
            scene.FolderPath = destination;
            scene.EncryptedPackagePath = destination;
            scene.IsEncryptedPackage = true;
            scene.Category = downloadCategory;
            scene.LibraryCategory = downloadCategory;
            RefreshDownloadedEncryptedSceneMetadata(scene);
            RecordPremiumDownload(scene, downloadAccountId);
            if (refreshLibrary) FinalizeDownloadedCloudScene(scene);
            return true;
        }

        // Bytes go to a ".download" file first, so a half-written file never sits at the final
        // path.
        string temporaryDestination = destination + ".download";
        var discardTemporaryDownload = false;
        try
        {
            if (manageDownloadPanel) BeginDownloadPanel(scene, string.Empty);
            scene.CloudSceneDownloadStatus = "downloading";
            scene.CloudSceneDownloadProgress = 0;
            scene.CloudSceneDownloadedBytes = 0;
            scene.CloudSceneDownloadTotalBytes = null;
            scene.CloudSceneDownloadSpeedBytesPerSecond = 0;
            scene.CloudSceneDownloadError = string.Empty;
            IsCloudSceneDownloading = true;
            CloudSceneDownloadProgress = 0;
            // A leftover ".download" file from an earlier attempt is only reported in the status
            // text as already-completed size.
            long existingLength = File.Exists(temporaryDestination) ? new FileInfo(temporaryDestination).Length : 0;
            CloudSceneDownloadStatusText = existingLength > 0 ? $"继续下载：{scene.Name}（已完成 {FormatDownloadSize(existingLength)}）" : "正在下载：" + scene.Name;
            ActivationMessage = CloudSceneDownloadStatusText;
            long progressStartedAt = Stopwatch.GetTimestamp();
            // MinValue marks that no UI update has happened yet, so the first progress report is
            // always shown.
            TimeSpan lastUiUpdateAt = TimeSpan.MinValue;
            // Progress<T> runs its callback on the synchronisation context captured here, so these
            // property updates reach the UI thread when the download starts from it.
            Progress<CloudSceneDownloadProgress> progress = new(value =>
            {
                // Percentage is 0 when the total is unknown. For example, 5 MB of 20 MB gives 25,
                // and overshoot is clamped to 100.
                double percentage = value.TotalBytes is > 0 ? Math.Clamp(value.DownloadedBytes * 100d / value.TotalBytes.Value, 0, 100) : 0;
                TimeSpan elapsedNow = Stopwatch.GetElapsedTime(progressStartedAt);

                // Reports arriving under 100 ms after the last shown one are dropped, but a 100%
                // report always gets through.
                if (lastUiUpdateAt != TimeSpan.MinValue &&
                    elapsedNow - lastUiUpdateAt < TimeSpan.FromMilliseconds(100) &&
                    percentage < 100)
                {
                    return;
                }

                lastUiUpdateAt = elapsedNow;
                scene.CloudSceneDownloadProgress = percentage;
                scene.CloudSceneDownloadedBytes = value.DownloadedBytes;
                scene.CloudSceneDownloadTotalBytes = value.TotalBytes;
                scene.CloudSceneDownloadSpeedBytesPerSecond = value.BytesPerSecond;
                CloudSceneDownloadProgress = percentage;
                string total = value.TotalBytes is > 0 ? " / " + FormatDownloadSize(value.TotalBytes.Value) : "";
                CloudSceneDownloadStatusText = $"正在下载：{scene.Name}  {FormatDownloadSize(value.DownloadedBytes)}{total}  {FormatDownloadSize(value.BytesPerSecond)}/秒";
                ActivationMessage = CloudSceneDownloadStatusText;
            });
            await _licenseApiClient.DownloadCloudSceneAsync(_licenseServerUrl, _accountSession.Token, scene.CloudSceneId ?? scene.Name, temporaryDestination, progress);
            long downloadedBytes = new FileInfo(temporaryDestination).Length;
            scene.CloudSceneDownloadedBytes = downloadedBytes;
            // When the server never reported a total, the catalogue size is used, or else the size
            // on disk.
            scene.CloudSceneDownloadTotalBytes ??= scene.CloudSceneSize > 0 ? scene.CloudSceneSize : downloadedBytes;
            scene.CloudSceneDownloadSpeedBytesPerSecond = 0;
            bool verified = false;
            if (!string.IsNullOrWhiteSpace(scene.CloudSceneSha256))
            {
                if (!string.Equals(await ComputeSha256Async(temporaryDestination), scene.CloudSceneSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Only a hash mismatch marks the partial file for deletion; other failures
                    // leave it in place.
                    discardTemporaryDownload = true;
                    throw new InvalidDataException("云端场景校验失败，文件可能已损坏，请重试下载。");
                }
                verified = true;
            }

            // A zip is unpacked as a library archive instead of being moved, and the resulting
            // .rsvs is looked up afterwards.
            if (string.Equals(Path.GetExtension(fileName), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Archive import runs inside the managed-library mutation bracket, and finally
                // ends the bracket even when the import throws.
                BeginManagedLibraryMutation();
                SceneLibraryImportResult importResult;
                try
                {
                    importResult = await ImportSceneLibraryArchiveAsync(temporaryDestination, root, categoryPath);
                }
                finally
                {
                    EndManagedLibraryMutation();
                }
                // An archive that yields neither scenes nor activated keys counts as a failure.
                if (importResult.Imported == 0 && importResult.ActivatedKeys == 0)
                {
                    throw new InvalidDataException("云端场景包中没有可导入的场景或安全组件。");
                }
                File.Delete(temporaryDestination);
                scene.CloudSceneDownloadStatus = "completed";
                scene.CloudSceneDownloadProgress = 100;
                scene.IsCloudSceneDownloaded = true;
                string importedPackagePath = FindLocalCloudPackagePath(categoryPath, scene.Name, fileName);
                if (string.IsNullOrWhiteSpace(importedPackagePath))
                {
                    throw new InvalidDataException("云端场景包已下载，但未找到导入后的 .rsvs 文件。");
                }
                scene.FolderPath = importedPackagePath;
                scene.EncryptedPackagePath = importedPackagePath;
                scene.IsEncryptedPackage = true;
                // On the zip path the package is marked unverified whether or not the download
                // hash matched.
                scene.IsVerifiedCloudPackage = false;
                scene.Category = downloadCategory;
                scene.LibraryCategory = downloadCategory;
                RefreshDownloadedEncryptedSceneMetadata(scene);
                RefreshSelectedVirtualSetFileSize(SelectedVirtualSet);
                CommandManager.InvalidateRequerySuggested();
                RecordPremiumDownload(scene, downloadAccountId);
                if (refreshLibrary) FinalizeDownloadedCloudScene(scene);
                return true;
            }

            BeginManagedLibraryMutation();
            try
            {
                // The move overwrites any existing destination, such as a file that failed the
                // hash check earlier, and is bracketed as a library mutation.
                File.Move(temporaryDestination, destination, true);
            }
            finally
            {
                EndManagedLibraryMutation();
            }
            TryDeleteFile(Path.ChangeExtension(destination, ".scene.json"));
            scene.CloudSceneDownloadStatus = "completed";
            scene.CloudSceneDownloadProgress = 100;
            scene.IsCloudSceneDownloaded = true;
            scene.FolderPath = destination;
            scene.EncryptedPackagePath = destination;
            scene.IsEncryptedPackage = true;
            // verified is true only when a hash was supplied and matched.
            scene.IsVerifiedCloudPackage = verified;
            scene.Category = downloadCategory;
            scene.LibraryCategory = downloadCategory;
            RefreshDownloadedEncryptedSceneMetadata(scene);
            RefreshSelectedVirtualSetFileSize(SelectedVirtualSet);
            CommandManager.InvalidateRequerySuggested();
            RecordPremiumDownload(scene, downloadAccountId);
            if (refreshLibrary) FinalizeDownloadedCloudScene(scene);
            return true;
        }
        catch (Exception ex)
        {
            // Deletion errors here are swallowed so the original exception message is the one
            // reported.
            if (discardTemporaryDownload) try { if (File.Exists(temporaryDestination)) File.Delete(temporaryDestination); } catch { }
            ActivationMessage = "场景下载失败：" + ex.Message;
            scene.CloudSceneDownloadStatus = "error";
            scene.CloudSceneDownloadError = ex.Message;
            AppendLog("ERROR", ActivationMessage);
            return false;
        }
        finally
        {
            // The shared download indicators are reset on every path. The panel is hidden only
            // when this call owns it and no download queue is running.
            IsCloudSceneDownloading = false;
            CloudSceneDownloadProgress = 0;
            CloudSceneDownloadStatusText = string.Empty;
            if (manageDownloadPanel && !_downloadQueueActive) ScheduleDownloadPanelHide();
        }
    }

    /// <summary>
    /// Copies config path, content flags and resolution from the package onto the scene; read
    /// errors are logged as warnings.
    /// </summary>
    private void RefreshDownloadedEncryptedSceneMetadata(VirtualSet scene)
    {
        if (string.IsNullOrWhiteSpace(scene.EncryptedPackagePath) || !File.Exists(scene.EncryptedPackagePath))
        {
            return;
        }

        try
        {
            RsvsPackageMetadata metadata = _packageService.ReadMetadata(scene.EncryptedPackagePath);
            // An empty config path in the metadata defaults to "config.xml".
            scene.EncryptedConfigRelativePath = string.IsNullOrWhiteSpace(metadata.ConfigRelativePath)
                ? "config.xml"
                : metadata.ConfigRelativePath;
            // A metadata flag of true is trusted; false or missing triggers a scan of the package
            // contents.
            scene.HasAnimationFiles = metadata.HasAnimationFiles == true ||
                (metadata.HasAnimationFiles != true && _packageService.ContainsAnimationFiles(scene.EncryptedPackagePath));
            scene.HasBackgroundFiles = metadata.HasBackgroundFiles == true ||
                (metadata.HasBackgroundFiles != true && _packageService.ContainsBackgroundFiles(scene.EncryptedPackagePath));
            // A "-" resolution is treated as unknown and leaves the current value unchanged.
            if (!string.IsNullOrWhiteSpace(metadata.Resolution) && metadata.Resolution != "-")
            {
                scene.Resolution = metadata.Resolution;
            }
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"刷新下载场景元数据失败：{scene.Name}（{ex.Message}）");
        }
    }

    /// <summary>
    /// Marks the scene downloaded, points it at its package, adds it to the library if it is not
    /// already there, then re-filters and saves the scene cache.
    /// </summary>
    private void FinalizeDownloadedCloudScene(VirtualSet scene)
    {
        scene.IsCloudSceneDownloaded = true;
        scene.CloudSceneDownloadStatus = "completed";
        scene.CloudSceneDownloadProgress = 100;
        scene.CloudSceneDownloadError = string.Empty;
        if (!string.IsNullOrWhiteSpace(scene.EncryptedPackagePath))
        {
            scene.FolderPath = scene.EncryptedPackagePath;
            scene.IsEncryptedPackage = true;
            RefreshDownloadedEncryptedSceneMetadata(scene);
        }
        // The Contains check keeps repeated finalisation from adding the same scene twice.
        if (!_allVirtualSets.Contains(scene))
        {
            _allVirtualSets.Add(scene);
        }
        EnsureSceneCategory(scene);
        ApplyCurrentFilter();
        ScheduleSceneCacheSave();
        RefreshSelectedVirtualSetFileSize(SelectedVirtualSet);
        OnPropertyChanged(nameof(CanImportSelectedVirtualSet));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// HasNoMaterialAssets depends on the scanning state, so it is raised too, and commands are
    /// re-queried.
    /// </summary>
    public bool IsMaterialScanning
    {
        get => _isMaterialScanning;
        private set
        {
            if (SetProperty(ref _isMaterialScanning, value))
            {
                OnPropertyChanged(nameof(HasNoMaterialAssets));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Sizes of 1 MiB and above show in MB, smaller ones in KB with one decimal. For example, 1536
    /// gives "1.5 KB", 3145728 gives "3.0 MB", and negatives show as "0.0 KB".
    /// </summary>
    private static string FormatDownloadSize(double bytes)
    {
        return bytes >= 1024d * 1024d ? $"{bytes / 1024d / 1024d:0.0} MB" : $"{Math.Max(0, bytes) / 1024d:0.0} KB";
    }
}
