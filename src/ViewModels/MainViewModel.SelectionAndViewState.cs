/*
 * Exposes the selected scene's details, the view-mode flags, grid card sizing, filter and search
 * state, and saved preferences as bindable properties. Most setters go through SetProperty and,
 * only when the value really changed, raise notices for derived properties, re-run filtering or
 * paging, or save settings. The selected scene's size is taken from cheap known values first, and
 * otherwise summed on a worker thread. Each new request cancels the previous one, so only the
 * latest selection can write the result. Scene and material card sizes are derived from the last
 * measured viewport widths and one shared zoom factor, which lets zoom and view-size changes
 * re-run both layouts without a new measurement. Search typing is debounced by a
 * background-priority timer before the filter runs.
 */
using System.Windows.Controls.Primitives;
using evvoVel.Models;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using evvoVel.Services;
using evvoVel.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.CompilerServices;
namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    public string LicenseServerUrl
    {
        get => _licenseServerUrl;
        set => SetProperty(ref _licenseServerUrl, value);
    }

    /// <summary>
    /// All library paths joined with "; "; an empty list gives an empty string.
    /// </summary>
    public string ScanLibraryPath => string.Join("; ", LibraryPaths);

    public string LogDirectoryPath => Path.Combine(DataDirectory, "Logs");

    /// <summary>
    /// Rebuilt from every log entry on each read, one entry per line.
    /// </summary>
    public string LogText => string.Join(Environment.NewLine, LogEntries.Select(entry => entry.DisplayText));
    public string SelectedVirtualSetName => SelectedVirtualSet?.Name ?? "No scene selected";
    /// <summary>
    /// Encrypted and the other protected package kind never expose their real folder path; the
    /// placeholder text is shown instead.
    /// </summary>
    public string SelectedVirtualSetFolder =>
        SelectedVirtualSet == null
            ? "No scene selected"
            : SelectedVirtualSet.IsEncryptedPackage || SelectedVirtualSet.IsOblevikPackage
                ? "受保护场景（路径已隐藏）"
                : SelectedVirtualSet.FolderPath;
    /// <summary>
    /// Same hiding rule as the folder text, applied to the XML config path, with "-" when nothing
    /// is selected.
    /// </summary>
    public string SelectedVirtualSetConfig =>
        SelectedVirtualSet == null
            ? "-"
            : SelectedVirtualSet.IsEncryptedPackage || SelectedVirtualSet.IsOblevikPackage
                ? "受保护配置（路径已隐藏）"
                : SelectedVirtualSet.XmlPath;
    public string SelectedVirtualSetPreview => SelectedVirtualSet?.PreviewImage ?? "No preview";
    public string SelectedVirtualSetFavoriteText => SelectedVirtualSet?.IsFavorite == true ? "Favorited" : "Favorite";
    public string SelectedVirtualSetHotText => SelectedVirtualSet?.IsHot == true ? QuickTagHotText : "Mark Hot";
    /// <summary>
    /// A blank or whitespace-only summary shows "-"; the null-forgiving operator holds because a
    /// non-blank summary implies a selected scene.
    /// </summary>
    public string SelectedVirtualSetTags =>
        string.IsNullOrWhiteSpace(SelectedVirtualSet?.TagSummary)
            ? "-"
            : SelectedVirtualSet!.TagSummary;
    public string SelectedVirtualSetXrType => SelectedVirtualSet?.XrType ?? "-";
    public string SelectedVirtualSetCreatedAt => SelectedVirtualSet?.CreatedAtText ?? "-";
    public string SelectedVirtualSetConfigStatus => SelectedVirtualSet?.ConfigStatusText ?? "Missing";
    public string SelectedVirtualSetResolution => SelectedVirtualSet?.Resolution ?? "-";
    public string SelectedVirtualSetSceneVersion => "v2.3";

    public string SelectedVirtualSetFileSize
    {
        get => _selectedVirtualSetFileSize;
        private set => SetProperty(ref _selectedVirtualSetFileSize, value);
    }

    /// <summary>
    /// Cancels any earlier size calculation before starting, so a slow sum for a previous selection
    /// cannot finish last and win. A known size is shown at once, and the folder is summed on the
    /// thread pool only when that gives "-" for a non-null scene.
    /// </summary>
    private async void RefreshSelectedVirtualSetFileSize(VirtualSet? scene)
    {
        _selectedSceneSizeCancellation?.Cancel();
        var sizeCancellation = new CancellationTokenSource();
        _selectedSceneSizeCancellation = sizeCancellation;
        var cancellationToken = sizeCancellation.Token;

        try
        {
            // "-" here means no cheap size is known, which is the only case that goes on to the
            // expensive sum.
            SelectedVirtualSetFileSize = GetKnownVirtualSetFileSize(scene);
            if (scene == null || SelectedVirtualSetFileSize != "-")
            {
                return;
            }

            // The token goes both to Task.Run and into the summing loop. A cancel before start
            // skips the work, and a cancel during it throws OperationCanceledException, which the
            // empty catch below absorbs.
            var sizeBytes = await Task.Run(() => CalculateVirtualSetFileSize(scene, cancellationToken), cancellationToken);
            // The result is dropped if this run was cancelled or the selection has moved to
            // another scene meanwhile; a total of 0 bytes shows as "-".
            if (!cancellationToken.IsCancellationRequested && ReferenceEquals(SelectedVirtualSet, scene))
            {
                SelectedVirtualSetFileSize = sizeBytes > 0 ? FormatBytes(sizeBytes) : "-";
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the shared field only if it still holds this run's source; a newer call may
            // already have replaced it, and clearing that would lose the handle needed to cancel
            // the newer run.
            if (ReferenceEquals(_selectedSceneSizeCancellation, sizeCancellation))
            {
                _selectedSceneSizeCancellation = null;
            }

            sizeCancellation.Dispose();
        }
    }

    /// <summary>
    /// Tries cheap sources in order: the stored byte count, the encrypted package file's length,
    /// then a folder total cached by an earlier sum. Any exception, such as the package file
    /// vanishing between the Exists check and the length read, is swallowed and yields "-", which
    /// tells the caller to compute instead.
    /// </summary>
    private string GetKnownVirtualSetFileSize(VirtualSet? scene)
    {
        try
        {
            if (scene == null)
            {
                return "-";
            }

            if (scene.SceneSizeBytes > 0)
            {
                return FormatBytes(scene.SceneSizeBytes);
            }

            if (!string.IsNullOrWhiteSpace(scene.EncryptedPackagePath) && File.Exists(scene.EncryptedPackagePath))
            {
                return FormatBytes(new FileInfo(scene.EncryptedPackagePath).Length);
            }

            // Entries appear here only after CalculateVirtualSetFileSize found a positive total
            // for that folder path.
            if (!string.IsNullOrWhiteSpace(scene.FolderPath) &&
                _sceneSizeCache.TryGetValue(scene.FolderPath, out var cachedSize))
            {
                return FormatBytes(cachedSize);
            }
        }
        catch
        {
        }

        return "-";
    }

    /// <summary>
    /// Sums every file under the folder. Unreadable files and folders are skipped rather than
    /// failing the total. If the folder is missing or the sum is 0, the XML file's length is used
    /// instead. Returns 0 when neither gives a size.
    /// </summary>
    private long CalculateVirtualSetFileSize(VirtualSet scene, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(scene.FolderPath) && Directory.Exists(scene.FolderPath))
        {
            long bytes = 0;
            // AttributesToSkip = 0 also counts hidden and system files, which the default options
            // would skip; IgnoreInaccessible skips folders that cannot be opened instead of
            // throwing.
            foreach (var file in Directory.EnumerateFiles(scene.FolderPath, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                // Checked per file so cancelling stops a large folder walk promptly; the exception
                // reaches the awaiting caller.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    bytes += new FileInfo(file).Length;
                }
                catch
                {
                }
            }

            if (bytes > 0)
            {
                // Only positive totals are cached, so an empty folder is summed again on its next
                // selection.
                _sceneSizeCache[scene.FolderPath] = bytes;
                return bytes;
            }
        }

        if (!string.IsNullOrWhiteSpace(scene.XmlPath) && File.Exists(scene.XmlPath))
        {
            return new FileInfo(scene.XmlPath).Length;
        }

        return 0;
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or GB is reached. Bytes print with no decimals
    /// and larger units with one. For example, 1536 gives "1.5 KB", 2 TiB stays in GB as "2048.0
    /// GB", and negative input is clamped to "0 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = Math.Max(0, bytes);
        int unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0 ? $"{value:0} {units[unitIndex]}" : $"{value:0.0} {units[unitIndex]}";
    }
    public bool IsHomeView => SelectedNavigation?.Id == "home";
    public bool IsSettingsView => SelectedNavigation?.Id == "settings";
    /// <summary>
    /// The library view covers four navigation ids, including materials; the scene library view
    /// below excludes only the materials one.
    /// </summary>
    public bool IsLibraryView => SelectedNavigation?.Id is "library" or "favorites" or "recent" or "materials";
    public bool IsSceneLibraryView => IsLibraryView && !IsMaterialLibraryView;
    public bool IsMaterialLibraryView => SelectedNavigation?.Id == "materials";
    /// <summary>
    /// True only in the material view with the all-materials category, matched case-insensitively.
    /// </summary>
    public bool IsMaterialAllSelected => IsMaterialLibraryView && string.Equals(SelectedMaterialCategory?.Id, "all-materials", StringComparison.OrdinalIgnoreCase);

    public bool IsMaterialToolbarMenuOpen
    {
        get => _isMaterialToolbarMenuOpen;
        set => SetProperty(ref _isMaterialToolbarMenuOpen, value);
    }
    public bool IsLicenseView => SelectedNavigation?.Id == "license";
    public int VisibleSetCount => _filteredVirtualSets.Count;
    public int MaterialAssetCount => _filteredMaterialAssets.Count;
    public string MaterialCountText => IsEnglish
        ? $"{MaterialAssetCount} materials"
        : $"共 {MaterialAssetCount} 个素材";
    public string MaterialTypeAllDisplayText => IsEnglish ? "All types" : MaterialTypeAllText;
    public string MaterialTypeImageDisplayText => IsEnglish ? "Images" : MaterialTypeImageText;
    public string MaterialTypeVideoDisplayText => IsEnglish ? "Videos" : MaterialTypeVideoText;
    public int TotalMaterialAssetCount => _allMaterialAssets.Count;
    /// <summary>
    /// Picks the video or image thumbnail per asset and drops nulls, blanks and files missing on
    /// disk, checking the disk once per asset. It returns an array snapshot, so later changes to
    /// the asset list do not affect the caller.
    /// </summary>
    public IReadOnlyList<string> GetMaterialThumbnailPathsForPreload() =>
        _allMaterialAssets
            .Select(asset => asset.IsVideo ? asset.VideoThumbnailPath : asset.ImageThumbnailPath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .ToArray();
    /// <summary>
    /// The empty state stays hidden while a scan or cache load is running, so a "no materials"
    /// message does not show mid-load.
    /// </summary>
    public bool HasNoMaterialAssets => !IsMaterialScanning && !IsMaterialCacheLoading && _filteredMaterialAssets.Count == 0;

    public bool IsMaterialCacheLoading
    {
        get => _isMaterialCacheLoading;
        private set
        {
            // HasNoMaterialAssets reads this flag, so it is re-notified with it.
            if (SetProperty(ref _isMaterialCacheLoading, value))
            {
                OnPropertyChanged(nameof(HasNoMaterialAssets));
            }
        }
    }
    /// <summary>
    /// Excludes scenes for which IsMyScene is true, while the hot and favorite counts below count
    /// over all scenes.
    /// </summary>
    public int TotalSetCount => _allVirtualSets.Count(set => !IsMyScene(set));
    public string SceneCountText => IsEnglish
        ? $"{TotalSetCount} scenes"
        : $"共 {TotalSetCount} 个场景";
    public int HotSceneCount => _allVirtualSets.Count(set => set.IsHot);
    /// <summary>
    /// Counts distinct scene names, case-insensitively, used within seven days of local now. For
    /// example, "Studio" today and "studio" yesterday count as 1.
    /// </summary>
    public int RecentSevenDayCount => _recentRecords
        .Where(record => record.UsedAt >= DateTime.Now.AddDays(-7))
        .Select(record => record.Name)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();
    public int FavoriteSceneCount => _allVirtualSets.Count(set => set.IsFavorite);
    /// <summary>
    /// Prefers the first non-blank path that is not the bundled template library, then any
    /// non-blank path, then "-".
    /// </summary>
    public string PrimaryLibraryPath => LibraryPaths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && !IsBundledTemplateLibraryPath(path)) ?? LibraryPaths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path)) ?? "-";
    public string SystemLibraryPath => GetBundledTemplateLibraryPath();
    public string HomeScanStatusText => IsScanning ? "Scanning" : "Ready";

    public int CurrentScenePage
    {
        get => _currentScenePage;
        private set => SetProperty(ref _currentScenePage, value);
    }

    public int TotalScenePages
    {
        get => _totalScenePages;
        private set => SetProperty(ref _totalScenePages, value);
    }

    public double CardWidth
    {
        get => _cardWidth;
        private set
        {
            // SceneCardSlotWidth is derived from this width, so it is notified too.
            if (SetProperty(ref _cardWidth, value))
            {
                OnPropertyChanged(nameof(SceneCardSlotWidth));
            }
        }
    }

    public bool IsCloudSceneDownloading
    {
        get => _isCloudSceneDownloading;
        private set
        {
            // IsDownloadingAnyScene depends on this flag, and the requery makes commands re-check
            // CanExecute.
            if (SetProperty(ref _isCloudSceneDownloading, value))
            {
                OnPropertyChanged(nameof(IsDownloadingAnyScene));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public double CloudSceneDownloadProgress
    {
        get => _cloudSceneDownloadProgress;
        private set => SetProperty(ref _cloudSceneDownloadProgress, value);
    }

    public string CloudSceneDownloadStatusText
    {
        get => _cloudSceneDownloadStatusText;
        private set => SetProperty(ref _cloudSceneDownloadStatusText, value);
    }

    public VirtualSet? CurrentDownloadPanelScene
    {
        get => _currentDownloadPanelScene;
        private set
        {
            if (SetProperty(ref _currentDownloadPanelScene, value))
            {
                // Commands whose availability depends on the panel's scene re-check CanExecute.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsDownloadPanelVisible
    {
        get => _isDownloadPanelVisible;
        private set => SetProperty(ref _isDownloadPanelVisible, value);
    }

    public string DownloadQueueText
    {
        get => _downloadQueueText;
        private set => SetProperty(ref _downloadQueueText, value);
    }

    /// <summary>
    /// True while a single cloud download runs or the download queue is active.
    /// </summary>
    public bool IsDownloadingAnyScene => IsCloudSceneDownloading || _downloadQueueActive;

    /// <summary>
    /// True only for a logged-in account with at least one cloud scene not yet downloaded.
    /// </summary>
    public bool HasPendingCloudScenes => IsAccountLoggedIn &&
                                         _allVirtualSets.Any(item => item.IsCloudScene && !item.IsCloudSceneDownloaded);

    public double CardThumbnailHeight
    {
        get => _cardThumbnailHeight;
        private set
        {
            if (SetProperty(ref _cardThumbnailHeight, value))
            {
                // SceneCardSlotHeight derives from this value; MaterialCardSlotHeight is
                // re-notified alongside it.
                OnPropertyChanged(nameof(SceneCardSlotHeight));
                OnPropertyChanged(nameof(MaterialCardSlotHeight));
            }
        }
    }

    /// <summary>
    /// Slots add the 14-pixel per-column gap also used in the layout math, plus 58 pixels of height
    /// below the thumbnail.
    /// </summary>
    public double SceneCardSlotWidth => CardWidth + 14;
    public double SceneCardSlotHeight => CardThumbnailHeight + 58;
    public double MaterialCardSlotWidth => _materialCardWidth + 14;
    public double MaterialCardSlotHeight => _materialCardThumbnailHeight + 58;
    public double MaterialCardWidth => _materialCardWidth;
    public double MaterialCardThumbnailHeight => _materialCardThumbnailHeight;

    public int SceneGridColumns
    {
        get => _sceneGridColumns;
        private set => SetProperty(ref _sceneGridColumns, value);
    }

    /// <summary>
    /// Columns come from 4 / zoom, rounded and clamped to 2–6; within the zoom range of 0.72–1.45
    /// this gives 6 down to 3 columns. Each card gets an equal share of the width after a 14-pixel
    /// gap per column, with a minimum of 168 even if the row then needs more width than the
    /// viewport. Example: width 1000 at zoom 1.0 gives 4 columns, (1000-56)/4 = 236 wide, and 236 ×
    /// 0.5625 = 132.75, rounded to 133 high.
    /// </summary>
    public void UpdateViewportLayout(double viewportWidth)
    {
        // Non-positive widths, such as from a view that is not yet measured, are ignored and keep
        // the last stored width.
        if (viewportWidth <= 0)
        {
            return;
        }

        // Stored so zoom and view-size changes can re-run the layout without a new measurement.
        _lastViewportWidth = viewportWidth;

        int columns = Math.Clamp((int)Math.Round(4 / _cardZoomFactor, MidpointRounding.AwayFromZero), 2, 6);
        double cardWidth = (viewportWidth - 14 * columns) / columns;
        cardWidth = Math.Max(168, cardWidth);
        SceneGridColumns = columns;

        double stableCardWidth = Math.Floor(cardWidth);
        // Keep the site-like 16:9 thumbnail while avoiding odd pixel heights.
        double stableThumbnailHeight = Math.Round(stableCardWidth * 0.5625, 0);
        // Changes under half a pixel are skipped, avoiding notices and relayout on tiny resize
        // jitter; SceneGridColumns has already been set above.
        if (Math.Abs(CardWidth - stableCardWidth) < 0.5 &&
            Math.Abs(CardThumbnailHeight - stableThumbnailHeight) < 0.5)
        {
            return;
        }
        CardWidth = stableCardWidth;
        CardThumbnailHeight = stableThumbnailHeight;
    }

    /// <summary>
    /// Unlike the scene layout, the column count is also capped by how many 182-pixel slots (168
    /// card plus 14 gap) fit, floor((width+14)/182), with at least one. Example: width 700 at zoom
    /// 1.0 wants 4 columns, but only floor(714/182) = 3 fit, so the card is (700-42)/3 = 219 wide
    /// and 123 high.
    /// </summary>
    public void UpdateMaterialViewportLayout(double viewportWidth)
    {
        if (viewportWidth <= 0)
        {
            return;
        }

        _lastMaterialViewportWidth = viewportWidth;

        int zoomedColumns = Math.Clamp((int)Math.Round(4 / _cardZoomFactor, MidpointRounding.AwayFromZero), 2, 6);
        int availableColumns = Math.Max(1, (int)Math.Floor((viewportWidth + 14) / 182));
        int columns = Math.Min(zoomedColumns, availableColumns);
        double cardWidth = Math.Max(168, (viewportWidth - 14 * columns) / columns);
        double stableCardWidth = Math.Floor(cardWidth);
        double stableThumbnailHeight = Math.Round(stableCardWidth * 0.5625, 0);

        if (MaterialGridColumns == columns &&
            Math.Abs(_materialCardWidth - stableCardWidth) < 0.5 &&
            Math.Abs(_materialCardThumbnailHeight - stableThumbnailHeight) < 0.5)
        {
            return;
        }

        // Width and height are plain fields with no setters of their own, so every dependent
        // notice is raised by hand.
        MaterialGridColumns = columns;
        _materialCardWidth = stableCardWidth;
        _materialCardThumbnailHeight = stableThumbnailHeight;
        OnPropertyChanged(nameof(MaterialCardWidth));
        OnPropertyChanged(nameof(MaterialCardThumbnailHeight));
        OnPropertyChanged(nameof(MaterialCardSlotWidth));
        OnPropertyChanged(nameof(MaterialCardSlotHeight));
    }

    /// <summary>
    /// Each wheel event moves the zoom by 0.08 in the direction of its sign, and a delta of zero
    /// counts as zooming out; the result is clamped to 0.72–1.45. A higher zoom means fewer, larger
    /// columns. Both layouts return early if their width was never recorded.
    /// </summary>
    public void AdjustCardZoom(int wheelDelta)
    {
        var delta = wheelDelta > 0 ? 0.08 : -0.08;
        _cardZoomFactor = Math.Clamp(_cardZoomFactor + delta, 0.72, 1.45);
        UpdateViewportLayout(_lastViewportWidth);
        UpdateMaterialViewportLayout(_lastMaterialViewportWidth);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The empty-state texts update at once, while the filtering itself is deferred by the
            // debounce timer.
            if (SetProperty(ref _searchText, value))
            {
                OnPropertyChanged(nameof(SceneEmptyTitleText));
                OnPropertyChanged(nameof(SceneEmptyDescriptionText));
                ScheduleSearchFilter();
            }
        }
    }

    /// <summary>
    /// The timer is created once. Stopping and restarting it resets the 150 ms interval, so steady
    /// typing postpones filtering until a pause. Removing the handler before adding it keeps
    /// exactly one subscription however often this runs.
    /// </summary>
    private void ScheduleSearchFilter()
    {
        _searchFilterTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };

        _searchFilterTimer.Stop();
        _searchFilterTimer.Tick -= OnSearchFilterTimerTick;
        _searchFilterTimer.Tick += OnSearchFilterTimerTick;
        _searchFilterTimer.Start();
    }

    private void OnSearchFilterTimerTick(object? sender, EventArgs e)
    {
        // Stopped so the timer fires once per pause rather than every 150 ms.
        _searchFilterTimer?.Stop();
        CurrentScenePage = 1;
        ApplyCurrentFilter();
        ScenePageNavigationRequested?.Invoke(0);
    }

    public string SelectedTagFilter
    {
        get => _selectedTagFilter;
        set
        {
            // Blank values fall back to AllTagsText, and the page resets even when the filter pass
            // is deferred by batching.
            if (SetProperty(ref _selectedTagFilter, string.IsNullOrWhiteSpace(value) ? AllTagsText : value))
            {
                CurrentScenePage = 1;
                // Batch filter updates (PriceFilter first, then TagFilter) only run one filter pass.
                if (!_isBatchingSceneFilterChange)
                {
                    ApplyCurrentFilter();
                }
            }
        }
    }

    public string SelectedSortOption
    {
        get => _selectedSortOption;
        set
        {
            if (SetProperty(ref _selectedSortOption, string.IsNullOrWhiteSpace(value) ? SortNameText : value))
            {
                // When the latest-items toolbar filter is active and the sort moves away from
                // "Recent", the toolbar filter is reset through the field. This bypasses its
                // setter, so no toolbar filtering or premium refresh runs; only the change notice
                // is raised.
                if (string.Equals(_selectedSceneToolbarFilter, ToolbarFilterLatestText, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(_selectedSortOption, "Recent", StringComparison.OrdinalIgnoreCase))
                {
                    _selectedSceneToolbarFilter = "全部";
                    OnPropertyChanged(nameof(SelectedSceneToolbarFilter));
                }

                CurrentScenePage = 1;
                ApplyCurrentFilter();
            }
        }
    }

    public string SelectedSceneToolbarFilter
    {
        get => _selectedSceneToolbarFilter;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "全部" : value;
            // Picking the materials entry stores it and switches to the material library even if
            // the value is unchanged, returning before any scene filtering.
            if (string.Equals(normalized, ToolbarFilterMaterialsText, StringComparison.OrdinalIgnoreCase))
            {
                SetProperty(ref _selectedSceneToolbarFilter, normalized);
                OnSelectMaterialLibrary();
                return;
            }

            if (SetProperty(ref _selectedSceneToolbarFilter, normalized))
            {
                // The premium-only flag and the filter cache are cleared before the new toolbar
                // filter applies, and the premium link and quota texts are re-notified.
                _showSelectedPremiumOnly = false;
                InvalidateSceneFilterCache();
                ApplySceneToolbarFilter(normalized);
                OnPropertyChanged(nameof(SelectedPremiumLinkText));
                OnPropertyChanged(nameof(PremiumQuotaText));
                OnPropertyChanged(nameof(PremiumQuotaGuidance));
                OnPropertyChanged(nameof(IsPremiumQuotaVisible));
                if (normalized == ToolbarFilterPremiumText)
                {
                    // The quota is refreshed only for the premium filter, and the call is not
                    // awaited.
                    RefreshPremiumQuotaAsync();
                }
            }
        }
    }

    public string SelectedScenePageSize
    {
        get => _selectedScenePageSize;
        set
        {
            // Values not in the options fall back to "16". Only the paging of the active view,
            // material or scene, is refreshed.
            var normalized = ScenePageSizeOptions.Contains(value) ? value : "16";
            if (SetProperty(ref _selectedScenePageSize, normalized))
            {
                CurrentScenePage = 1;
                if (IsMaterialLibraryView)
                {
                    _currentMaterialPage = 1;
                    RefreshPagedMaterialAssets();
                }
                else
                {
                    RefreshPagedVirtualSets();
                }
            }
        }
    }

    public string SelectedViewSize
    {
        get => _selectedViewSize;
        set
        {
            var normalized = NormalizeViewSize(value);
            if (SetProperty(ref _selectedViewSize, normalized))
            {
                ApplyViewSize();

                // Each layout re-runs only if its viewport has been measured, since zero would be
                // ignored anyway.
                if (_lastViewportWidth > 0)
                {
                    UpdateViewportLayout(_lastViewportWidth);
                }

                if (_lastMaterialViewportWidth > 0)
                {
                    UpdateMaterialViewportLayout(_lastMaterialViewportWidth);
                }

                // The chosen size is written into the settings object before saving.
                _settings.ThumbnailSize = _selectedViewSize;
                SaveSettingsSilently();

                SaveSettingsSilently();
            }
        }
    }

    public string NewSceneTagText
    {
        get => _newSceneTagText;
        set
        {
            // The requery lets commands whose CanExecute reads this text re-check as it is typed.
            if (SetProperty(ref _newSceneTagText, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string NewGlobalTagText
    {
        get => _newGlobalTagText;
        set
        {
            if (SetProperty(ref _newGlobalTagText, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string NewLibraryPathText
    {
        get => _newLibraryPathText;
        set
        {
            if (SetProperty(ref _newLibraryPathText, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public int MaterialGridColumns
    {
        get => _materialGridColumns;
        private set => SetProperty(ref _materialGridColumns, value);
    }

    public string NewMaterialLibraryPathText
    {
        get => _newMaterialLibraryPathText;
        set
        {
            if (SetProperty(ref _newMaterialLibraryPathText, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }




    public string ApiAddress
    {
        get => _apiAddress;
        set => SetProperty(ref _apiAddress, value);
    }

    public string CalneRelExecutablePath
    {
        get => _calnerelExecutablePath;
        set
        {
            // The path is normalized before comparing, so inputs that normalize to the same path
            // cause no save.
            var normalized = NormalizeExecutablePath(value);
            if (SetProperty(ref _calnerelExecutablePath, normalized))
            {
                SaveSettingsSilently();
            }
        }
    }

    public string MyScenesScanPath
    {
        get => _myScenesScanPath;
        set
        {
            if (SetProperty(ref _myScenesScanPath, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string CalneRelInstallationStatusText
    {
        get => _calnerelInstallationStatusText;
        private set => SetProperty(ref _calnerelInstallationStatusText, value);
    }



    public string DefaultImportTarget
    {
        get => _defaultImportTarget;
        set => SetProperty(ref _defaultImportTarget, value);
    }

    public bool AutoCloseAddInput
    {
        get => _autoCloseAddInput;
        set => SetProperty(ref _autoCloseAddInput, value);
    }

    public bool AutoSwitchAfterImport
    {
        get => _autoSwitchAfterImport;
        set => SetProperty(ref _autoSwitchAfterImport, value);
    }

    public bool DarkTheme
    {
        get => _darkTheme;
        set
        {
            if (SetProperty(ref _darkTheme, value))
            {
                // Saved first, then the toggle text is updated and the change is logged.
                SaveSettingsSilently();
                OnPropertyChanged(nameof(ThemeToggleText));
                AppendLog("INFO", value ? "已切换为深色主题。" : "已切换为浅色主题。");
            }
        }
    }

    public string ThemeToggleText => DarkTheme ? "深色" : "浅色";

    public bool EnableFolderWatcher
    {
        get => _enableFolderWatcher;
        set
        {
            if (SetProperty(ref _enableFolderWatcher, value))
            {
                SaveSettingsSilently();
                // Both the scene folder watcher and the material library watcher are reconfigured
                // from the new flag.
                ConfigureFolderWatcher();
                ConfigureMaterialLibraryWatcher();
                AppendLog("INFO", value ? "已开启文件夹监控。" : "已关闭文件夹监控。");
            }
        }
    }

    public bool EnableFullDiskVirtualSetScan
    {
        get => _enableFullDiskVirtualSetScan;
        set
        {
            if (SetProperty(ref _enableFullDiskVirtualSetScan, value))
            {
                SaveSettingsSilently();
                AppendLog("INFO", value
                    ? "已开启全盘虚拟集自动扫描。"
                    : "已关闭全盘虚拟集自动扫描；原文件不会删除。");
                // Either direction triggers a rescan, and the call is not awaited.
                ScanVirtualSetsAsync(value ? "开启全盘虚拟集自动扫描" : "关闭全盘虚拟集自动扫描", true);
            }
        }
    }

    public string SelectedAutoScanInterval
    {
        get => _selectedAutoScanInterval;
        set
        {
            // Blank values fall back to "Off"; the timer is reconfigured after the new interval is
            // saved.
            var next = string.IsNullOrWhiteSpace(value) ? "Off" : value;
            if (SetProperty(ref _selectedAutoScanInterval, next))
            {
                SaveSettingsSilently();
                ConfigureAutoScanTimer();
                AppendLog("INFO", $"自动扫描间隔：{next}");
            }
        }
    }

    public bool IsConsoleExpanded
    {
        get => _isConsoleExpanded;
        set
        {
            if (SetProperty(ref _isConsoleExpanded, value))
            {
                OnPropertyChanged(nameof(ConsoleToggleText));
            }
        }
    }

    public string ConsoleToggleText => IsConsoleExpanded ? "隐藏日志" : "显示日志";

    public bool IsLaunchingCalneRel
    {
        get => _isLaunchingCalneRel;
        private set
        {
            if (SetProperty(ref _isLaunchingCalneRel, value))
            {
                OnPropertyChanged(nameof(LaunchCalneRelButtonText));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string LaunchCalneRelButtonText => IsLaunchingCalneRel ? "正在启动..." : "启动 calneRel";

    public bool SkipCloseConfirmation => _settings.SkipCloseConfirmation;

    public bool AskBeforeClosing
    {
        // Stored as the inverse flag SkipCloseConfirmation, which this property flips.
        get => !_settings.SkipCloseConfirmation;
        set
        {
            var skipConfirmation = !value;
            // No change means no notice, save or log.
            if (_settings.SkipCloseConfirmation == skipConfirmation)
            {
                return;
            }

            _settings.SkipCloseConfirmation = skipConfirmation;
            // Both names read the same flag, so both are notified.
            OnPropertyChanged(nameof(AskBeforeClosing));
            OnPropertyChanged(nameof(SkipCloseConfirmation));
            SaveSettingsSilently();
            AppendLog("INFO", value ? "已开启关闭软件时询问。" : "已关闭关闭软件时询问。");
        }
    }

    /// <summary>
    /// Read directly from settings; nothing here raises a change notice for it.
    /// </summary>
    public CloseSoftwareAction PreferredCloseAction => _settings.PreferredCloseAction;
}
