/*
 * Builds and keeps the in-memory list of image and video materials found under the configured
 * library folders, and saves it as a JSON cache so later launches can show materials before a full
 * scan. EnsureMaterialCacheLoadedAsync lets callers share one load task. It reads the cache off
 * the UI thread, then either starts a scan or schedules a refresh. Loaded assets go to
 * RefreshMaterialCategories, which builds the sidebar items, a sorted asset list per filter key,
 * and the toolbar order. Each asset's category is the first folder under its library root that is
 * not a generic image or video folder name. A separate delayed warm-up swaps scene preview images
 * for optimized thumbnails and schedules the scene cache to be saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using evvoVel.Core;
using evvoVel.Helpers;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Walks every file under each root recursively and keeps only supported background or
    /// animation extensions. Results are keyed by full path, ignoring case, so a file reached
    /// through two overlapping roots appears once, and the last root visited decides its category.
    /// </summary>
    private static IReadOnlyList<MaterialAsset> ScanMaterialAssets(IReadOnlyList<string> materialLibraryRoots, IReadOnlyList<VirtualSet> scenes)
    {
        var assetsByPath = new Dictionary<string, MaterialAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (string materialLibraryPath in materialLibraryRoots)
        {
            IEnumerable<string> files;
            try
            {
                // EnumerateFiles is lazy, so a missing or inaccessible root throws here and is
                // skipped entirely. Errors raised while iterating surface in the outer try below
                // instead.
                files = Directory.EnumerateFiles(materialLibraryPath, "*", SearchOption.AllDirectories);
            }
            catch
            {
                continue;
            }

            // An exception during iteration abandons the rest of this root but keeps every asset
            // already collected from it and from earlier roots.
            try
            {
                foreach (string file in files)
                {
                    string extension = Path.GetExtension(file);
                    bool isBackground = SupportedBackgroundExtensions.Contains(extension);
                    bool isVideo = SupportedAnimationExtensions.Contains(extension);
                    if (!isBackground && !isVideo) continue;
                    // Files named thumbnail.jpg are excluded even though their extension is
                    // supported.
                    if (string.Equals(Path.GetFileName(file), "thumbnail.jpg", StringComparison.OrdinalIgnoreCase))
                        continue;

                    FileInfo info;
                    // A file can vanish or become unreadable between enumeration and this check;
                    // such files are dropped silently.
                    try
                    {
                        info = new FileInfo(file);
                        if (!info.Exists) continue;
                    }
                    catch
                    {
                        continue;
                    }

                    string fullPath = info.FullName;
                    string category = GetFallbackMaterialCategory(materialLibraryPath, fullPath);

                    // Both thumbnail lookups use the path, size, write time and original-case
                    // extension, while the stored Extension is upper-cased. Resolution is read
                    // from the file only for backgrounds; anything else gets "-".
                    assetsByPath[fullPath] = new MaterialAsset
                    {
                        Name = Path.GetFileNameWithoutExtension(fullPath),
                        FilePath = fullPath,
                        Category = string.IsNullOrWhiteSpace(category) ? UnclassifiedMaterialText : category,
                        SourceSceneName = string.Empty,
                        Extension = extension.ToUpperInvariant(),
                        FileSizeBytes = info.Length,
                        LastWriteTimeUtc = info.LastWriteTimeUtc,
                        VideoThumbnailPath = isVideo
                            ? MaterialThumbnailCacheService.GetExistingThumbnailPath(fullPath, info.Length, info.LastWriteTimeUtc, extension)
                            : null,
                        ImageThumbnailPath = isBackground
                            ? MaterialThumbnailCacheService.GetExistingThumbnailPath(fullPath, info.Length, info.LastWriteTimeUtc, extension)
                            : null,
                        ResolutionDisplayText = isBackground
                            ? SceneResolutionHelper.GetResolutionFromImageFile(fullPath)
                            : "-",
                        IsVideo = isVideo
                    };
                }
            }
            catch
            {
            }
        }

        // Sorting by name and then full path gives a fixed order, so two scans of unchanged
        // folders produce the same sequence.
        return assetsByPath.Values
            .OrderBy(asset => asset.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(asset => asset.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Concurrent callers await the same _materialCacheLoadTask, so only one cache read runs at a
    /// time. The first caller sets IsMaterialCacheLoading and takes a snapshot of the library roots
    /// that the load will filter against.
    /// </summary>
    private async Task EnsureMaterialCacheLoadedAsync(bool scanWhenMissing)
    {
        // Once assets are loaded this returns immediately and schedules no further refresh.
        if (_materialAssetsLoaded) return;

        Task? loadTask = _materialCacheLoadTask;
        if (loadTask is null)
        {
            IsMaterialCacheLoading = true;
            string[] roots = GetMaterialLibraryPaths().ToArray();
            loadTask = LoadMaterialCacheAsync(roots);
            _materialCacheLoadTask = loadTask;
        }

        try
        {
            await loadTask;
            // A scan runs only when the caller asked for one, the cache produced nothing, and no
            // scan is already running. Otherwise, a successful load only schedules a refresh to
            // pick up changes made since the cache was written.
            if (scanWhenMissing && !_materialAssetsLoaded && !IsMaterialScanning)
            {
                _materialRefreshRequested = true;
                await ScanMaterialAssetsAsync("首次打开素材库");
            }
            else if (_materialAssetsLoaded)
            {
                ScheduleInitialMaterialCacheRefresh();
            }
        }
        finally
        {
            // Several callers may await the same task. Only the first to finish finds it still
            // current and clears it along with the loading flag.
            if (ReferenceEquals(_materialCacheLoadTask, loadTask))
            {
                _materialCacheLoadTask = null;
                IsMaterialCacheLoading = false;
            }
        }
    }

    /// <summary>
    /// Reads the cache on a thread-pool thread, then publishes the results after the await. A
    /// missing or empty cache leaves _materialAssetsLoaded false, which lets
    /// EnsureMaterialCacheLoadedAsync decide whether to scan.
    /// </summary>
    private async Task LoadMaterialCacheAsync(IReadOnlyList<string> materialRoots)
    {
        try
        {
            IReadOnlyList<MaterialAsset> cached = await Task.Run(() => ReadMaterialCache(materialRoots), _applicationLifetimeCts.Token);
            if (cached.Count == 0)
            {
                _materialAssetsLoaded = false;
                _materialCacheNeedsRefresh = true;
                return;
            }

            _allMaterialAssets.Clear();
            _allMaterialAssets.AddRange(cached);
            // Bumping the revision and blanking the last applied signature mark the filter state
            // as stale before ApplyMaterialFilter runs over the new list.
            _materialFilterDataRevision++;
            _lastAppliedMaterialFilterSignature = string.Empty;
            RefreshMaterialCategories();
            ApplyMaterialFilter();
            _materialAssetsLoaded = true;
            _materialRefreshRequested = false;
            // Even a successful load is flagged for refresh, because the cached list cannot
            // include files added after it was written.
            _materialCacheNeedsRefresh = true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled load leaves _materialCacheNeedsRefresh as it was; any other failure
            // marks the cache as needing a rebuild.
            _materialAssetsLoaded = false;
        }
        catch
        {
            _materialAssetsLoaded = false;
            _materialCacheNeedsRefresh = true;
        }
    }

    /// <summary>
    /// Runs off the UI thread and touches only the cache file and the assets it creates. Entries
    /// whose file is gone, or that lie outside every current root, are dropped, so removing a root
    /// also hides its cached materials. Read and deserialization errors propagate to
    /// LoadMaterialCacheAsync.
    /// </summary>
    private static IReadOnlyList<MaterialAsset> ReadMaterialCache(IReadOnlyList<string> materialRoots)
    {
        if (!File.Exists(MaterialCacheFilePath))
            return Array.Empty<MaterialAsset>();

        List<MaterialAsset>? cached = JsonSerializer.Deserialize<List<MaterialAsset>>(File.ReadAllText(MaterialCacheFilePath));
        if (cached is null || cached.Count == 0)
            return Array.Empty<MaterialAsset>();

        var result = new List<MaterialAsset>(cached.Count);
        foreach (MaterialAsset asset in cached)
        {
            if (!File.Exists(asset.FilePath))
                continue;

            if (!materialRoots.Any(root => IsPathWithinDirectory(root, asset.FilePath)))
                continue;

            // Cached thumbnail paths are recomputed rather than reused, from the stored size,
            // write time and the upper-cased extension saved by the scan.
            if (asset.IsVideo)
                asset.VideoThumbnailPath = MaterialThumbnailCacheService.GetExistingThumbnailPath(
                    asset.FilePath, asset.FileSizeBytes, asset.LastWriteTimeUtc, asset.Extension);
            else
                asset.ImageThumbnailPath = MaterialThumbnailCacheService.GetExistingThumbnailPath(
                    asset.FilePath, asset.FileSizeBytes, asset.LastWriteTimeUtc, asset.Extension);

            result.Add(asset);
        }
        return result;
    }

    public void WarmMaterialCacheAfterStartup()
    {
        // Fire-and-forget: fills the list from the cache but never scans if the cache is empty.
        _ = EnsureMaterialCacheLoadedAsync(scanWhenMissing: false);
    }

    public void WarmSceneThumbnailCacheAfterStartup()
    {
        // The interlocked flag lets only one warm-up run at a time; a second call returns at once
        // until the finally block resets the flag.
        if (Interlocked.Exchange(ref _isWarmingSceneThumbnailCache, 1) == 1)
            return;

        _ = WarmSceneThumbnailCacheAfterStartupAsync();
    }

    private async Task WarmSceneThumbnailCacheAfterStartupAsync()
    {
        try
        {
            // The three-second delay pushes thumbnail work past startup, and cancellation during
            // the wait ends quietly through the catch below.
            await Task.Delay(TimeSpan.FromSeconds(3), _applicationLifetimeCts.Token);

            string[] previewPaths = _allVirtualSets
                .Select(scene => scene.PreviewImage)
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (previewPaths.Length == 0) return;

            // EnsureOptimized runs on the thread pool once per distinct existing preview. Only
            // results that are non-blank and differ from the original are kept, so previews that
            // are already optimized cause no update.
            Dictionary<string, string> optimizedPaths = await Task.Run(() =>
                previewPaths
                    .Select(path => new { Original = path, Optimized = SceneThumbnailCache.EnsureOptimized(path) })
                    .Where(item => !string.IsNullOrWhiteSpace(item.Optimized) && !string.Equals(item.Original, item.Optimized, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(item => item.Original, item => item.Optimized, StringComparer.OrdinalIgnoreCase),
                _applicationLifetimeCts.Token);

            if (optimizedPaths.Count == 0) return;
            // Scene properties change on the dispatcher at Background priority. Every scene that
            // shares an original path gets the same optimized path, and the scene cache save is
            // then scheduled so the new paths persist.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (VirtualSet scene in _allVirtualSets)
                {
                    if (string.IsNullOrWhiteSpace(scene.PreviewImage)) continue;
                    if (!optimizedPaths.TryGetValue(scene.PreviewImage, out string? optimized)) continue;
                    scene.PreviewImage = optimized;
                    scene.RefreshPreviewImage();
                }

                ScheduleSceneCacheSave();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (OperationCanceledException) when (_applicationLifetimeCts.IsCancellationRequested)
        {
            // Application is closing.
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "后台优化场景缩略图失败：" + ex.Message);
        }
        finally
        {
            // Resetting the flag in finally allows a later call to warm the cache again even after
            // a failure or cancellation.
            Interlocked.Exchange(ref _isWarmingSceneThumbnailCache, 0);
        }
    }

    private void LoadMaterialCacheForMaterialView()
    {
        // The load may scan when no cache exists. The notification below fires at once, before the
        // load completes.
        _ = EnsureMaterialCacheLoadedAsync(scanWhenMissing: true);
        OnPropertyChanged(nameof(HasNoMaterialAssets));
    }

    private static void SaveMaterialCache(IReadOnlyList<MaterialAsset> assets)
    {
        // Writing to a uniquely named temporary file and then moving it over the cache means a
        // failed write leaves the existing cache file untouched.
        string temporaryPath = $"{MaterialCacheFilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(assets));
            File.Move(temporaryPath, MaterialCacheFilePath, overwrite: true);
        }
        catch
        {
            // Material cache is only a startup optimization; scanning can rebuild it if this write fails.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    public void PersistMaterialCache()
    {
        // An empty list is never saved, so an existing cache is not replaced by an empty one.
        if (_allMaterialAssets.Count > 0)
            SaveMaterialCache(_allMaterialAssets);
    }

    /// <summary>
    /// Compares two lists position by position on path, size, write time, kind, category and
    /// resolution. Name and thumbnail paths are ignored. Both lists must be in the same order, such
    /// as the order ScanMaterialAssets returns, or a mere reordering counts as a difference.
    /// </summary>
    private static bool AreMaterialAssetsEquivalent(IReadOnlyList<MaterialAsset> existing, IReadOnlyList<MaterialAsset> replacement)
    {
        if (existing.Count != replacement.Count) return false;
        for (int index = 0; index < existing.Count; index++)
        {
            MaterialAsset oldAsset = existing[index];
            MaterialAsset newAsset = replacement[index];
            if (!string.Equals(oldAsset.FilePath, newAsset.FilePath, StringComparison.OrdinalIgnoreCase)
                || oldAsset.FileSizeBytes != newAsset.FileSizeBytes
                || oldAsset.LastWriteTimeUtc != newAsset.LastWriteTimeUtc
                || oldAsset.IsVideo != newAsset.IsVideo
                || !string.Equals(oldAsset.Category, newAsset.Category, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(oldAsset.ResolutionDisplayText, newAsset.ResolutionDisplayText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// For root Lib and file Lib\Nature\clip.mp4, the folder parts are ["Nature"], so the result is
    /// "Nature". A file directly in the root, or under generic folders only, yields
    /// UnclassifiedMaterialText, and so does a path that cannot be made relative.
    /// </summary>
    private static string GetFallbackMaterialCategory(string libraryRoot, string filePath)
    {
        try
        {
            string relativePath = Path.GetRelativePath(libraryRoot, filePath);
            string[] parts = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // The last part is the file name, so it is dropped; for a single-part path this takes
            // zero elements.
            string[] folderParts = parts.Take(parts.Length - 1).ToArray();
            foreach (string part in folderParts)
            {
                // Generic type folders, including the two literal folder names, are skipped so
                // that a nested subfolder becomes the category instead.
                if (!string.Equals(part, MaterialTypeImageText, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(part, "背景素材", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(part, MaterialTypeVideoText, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(part, "视频素材", StringComparison.OrdinalIgnoreCase))
                {
                    return part;
                }
            }
            return UnclassifiedMaterialText;
        }
        catch
        {
            return UnclassifiedMaterialText;
        }
    }

    /// <summary>
    /// When the asset lies under a current root, the derived category is written back into
    /// asset.Category, and that stored value later serves as the fallback if the roots change.
    /// Otherwise the trimmed stored category is used, then UnclassifiedMaterialText.
    /// </summary>
    private string GetMaterialAssetCategory(MaterialAsset asset)
    {
        foreach (string materialLibraryPath in GetMaterialLibraryPaths())
        {
            if (IsPathWithinDirectory(materialLibraryPath, asset.FilePath))
            {
                string category = GetFallbackMaterialCategory(materialLibraryPath, asset.FilePath);
                asset.Category = category;
                return category;
            }
        }

        string? value = asset.Category?.Trim();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        return UnclassifiedMaterialText;
    }

    /// <summary>
    /// Matches the same four generic names that GetFallbackMaterialCategory skips and
    /// RefreshMaterialCategories filters out.
    /// </summary>
    private static bool IsGenericMaterialCategory(string category)
    {
        return string.Equals(category, MaterialTypeImageText, StringComparison.OrdinalIgnoreCase)
               || string.Equals(category, "背景素材", StringComparison.OrdinalIgnoreCase)
               || string.Equals(category, MaterialTypeVideoText, StringComparison.OrdinalIgnoreCase)
               || string.Equals(category, "视频素材", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both paths are resolved with GetFullPath; a blank or malformed path yields false.
    /// </summary>
    private static bool IsPathWithinDirectory(string directoryPath, string filePath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            // Appending a separator to the directory stops a sibling such as Lib2 from matching
            // the root Lib, and trimming first avoids a doubled separator.
            string normalizedDirectory = Path.GetFullPath(directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the sidebar as "all", image, one item per folder category, unclassified when
    /// present, and video, then reorders them through ApplyMaterialToolbarCategoryOrder. The
    /// previous selection is restored by Id, or the first item is used if that Id is gone.
    /// </summary>
    private void RefreshMaterialCategories()
    {
        MaterialCategories.Clear();
        MaterialCategories.Add(new SidebarListItem
        {
            Id = "all-materials",
            Title = "全部",
            DotBrushKey = "Brush.Selection",
            IconGlyph = "CategoryAll",
            Count = _allMaterialAssets.Count,
            Kind = SidebarListItemKind.Category
        });
        MaterialCategories.Add(new SidebarListItem
        {
            Id = "material:background",
            Title = MaterialTypeImageText,
            FilterLabel = MaterialTypeImageText,
            DotBrushKey = "Brush.Accent",
            IconGlyph = "MaterialBackground",
            Count = _allMaterialAssets.Count(asset => asset.IsImage),
            Kind = SidebarListItemKind.Category
        });

        // GetMaterialAssetCategory also writes asset.Category, so this pass refreshes stored
        // categories as a side effect.
        var categoryNames = _allMaterialAssets
            .Select(GetMaterialAssetCategory)
            .Where(category => !string.IsNullOrWhiteSpace(category)
                                 && !string.Equals(category, UnclassifiedMaterialText, StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(category, MaterialTypeImageText, StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(category, "背景素材", StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(category, MaterialTypeVideoText, StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(category, "视频素材", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase);
        foreach (string category in categoryNames)
        {
            MaterialCategories.Add(new SidebarListItem
            {
                Id = $"material:folder:{category}",
                Title = category,
                FilterLabel = category,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "MaterialFolder",
                Count = _allMaterialAssets.Count(asset => string.Equals(GetMaterialAssetCategory(asset), category, StringComparison.OrdinalIgnoreCase)),
                Kind = SidebarListItemKind.Category
            });
        }

        // The unclassified item is added only when at least one asset falls into it.
        if (_allMaterialAssets.Any(asset => string.Equals(GetMaterialAssetCategory(asset), UnclassifiedMaterialText, StringComparison.OrdinalIgnoreCase)))
        {
            MaterialCategories.Add(new SidebarListItem
            {
                Id = "material:folder:unclassified",
                Title = UnclassifiedMaterialText,
                FilterLabel = UnclassifiedMaterialText,
                DotBrushKey = "Brush.TextMuted",
                IconGlyph = "MaterialFolder",
                Count = _allMaterialAssets.Count(asset => string.Equals(GetMaterialAssetCategory(asset), UnclassifiedMaterialText, StringComparison.OrdinalIgnoreCase)),
                Kind = SidebarListItemKind.Category
            });
        }

        // This FilterLabel is a literal folder name, but GetMaterialCategoryFilter maps this Id to
        // MaterialTypeVideoText, so the label is not the filter key.
        MaterialCategories.Add(new SidebarListItem
        {
            Id = "material:video",
            Title = MaterialTypeVideoText,
            FilterLabel = "视频素材",
            DotBrushKey = "Brush.Accent",
            IconGlyph = "MaterialVideo",
            Count = _allMaterialAssets.Count(asset => asset.IsVideo),
            Kind = SidebarListItemKind.Category
        });

        // The toolbar list omits the "all" item. Its selection field is set directly and announced
        // by hand instead of through a property setter.
        RebuildMaterialFilterIndex();
        ApplyMaterialToolbarCategoryOrder();
        _materialToolbarCategories.Clear();
        foreach (SidebarListItem item in MaterialCategories.Where(item => item.Id != "all-materials"))
            _materialToolbarCategories.Add(item);
        SidebarListItem? selection = MaterialCategories.FirstOrDefault(item => string.Equals(item.Id, _selectedMaterialCategory?.Id, StringComparison.OrdinalIgnoreCase))
                                     ?? MaterialCategories.FirstOrDefault();
        SelectedMaterialCategory = selection;
        _selectedMaterialToolbarCategory = selection is not null && selection.Id != "all-materials" ? selection : null;
        OnPropertyChanged(nameof(SelectedMaterialToolbarCategory));
        _selectedMaterialCategoryFilter = GetMaterialCategoryFilter(selection);
        foreach (SidebarListItem item in MaterialCategories)
            item.SetLanguage(IsEnglish);
        OnPropertyChanged(nameof(VisibleSidebarCategories));
    }

    /// <summary>
    /// The keys match what GetMaterialCategoryFilter returns: the empty string for all assets, the
    /// image and video type texts, and every category name.
    /// </summary>
    private void RebuildMaterialFilterIndex()
    {
        _materialFilterIndex.Clear();
        _materialFilterIndex[string.Empty] = SortMaterialAssets(_allMaterialAssets);
        _materialFilterIndex[MaterialTypeImageText] = SortMaterialAssets(_allMaterialAssets.Where(asset => asset.IsImage));
        _materialFilterIndex[MaterialTypeVideoText] = SortMaterialAssets(_allMaterialAssets.Where(asset => asset.IsVideo));

        foreach (string category in _allMaterialAssets
                     .Select(GetMaterialAssetCategory)
                     .Where(category => !string.IsNullOrWhiteSpace(category))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _materialFilterIndex[category!] = SortMaterialAssets(
                _allMaterialAssets.Where(asset => string.Equals(GetMaterialAssetCategory(asset), category, StringComparison.OrdinalIgnoreCase)));
        }
    }

    private static IReadOnlyList<MaterialAsset> SortMaterialAssets(IEnumerable<MaterialAsset> assets)
        => assets.OrderBy(asset => asset.IsVideo)
            .ThenBy(asset => asset.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(asset => asset.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Only the image and video items move: the saved order decides which comes first after "all",
    /// and a missing one is appended in fixed order. Every other item follows, sorted by title, so
    /// unclassified no longer stays last. Example: a saved list of [material:video] gives all,
    /// video, background, then the folders.
    /// </summary>
    private void ApplyMaterialToolbarCategoryOrder()
    {
        string[] fixedIds = new[] { "all-materials", "material:background", "material:video" };
        List<string> savedOrder = _settings.MaterialToolbarCategoryOrder ?? new List<string>();
        var orderedIds = new List<string> { "all-materials" };
        foreach (string id in savedOrder)
        {
            if ((id == "material:background" || id == "material:video") &&
                !orderedIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                orderedIds.Add(id);
        }
        foreach (string id in fixedIds)
        {
            if (!orderedIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                orderedIds.Add(id);
        }
        foreach (SidebarListItem item in MaterialCategories
                     .Where(item => !orderedIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase))
                     .OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase))
        {
            orderedIds.Add(item.Id);
        }

        Dictionary<string, SidebarListItem> byId = MaterialCategories.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        MaterialCategories.Clear();
        foreach (string id in orderedIds)
        {
            // Ids without a matching item, such as a type with no sidebar entry, are skipped.
            if (byId.TryGetValue(id, out SidebarListItem? item))
                MaterialCategories.Add(item);
        }
    }

    private static bool IsMovableMaterialToolbarCategory(SidebarListItem? category)
    {
        string? id = category?.Id;
        return id is "material:background" or "material:video";
    }

    private static bool IsFixedMaterialToolbarCategory(SidebarListItem? category)
    {
        return category?.Id == "all-materials";
    }

    private static string GetMaterialCategoryFilter(SidebarListItem? category)
    {
        // A null item or the "all" item maps to the empty string, which selects the full list in
        // _materialFilterIndex. A folder item returns its FilterLabel; for example, the "Nature"
        // item returns "Nature".
        return category?.Id switch
        {
            "material:background" => MaterialTypeImageText,
            "material:video" => MaterialTypeVideoText,
            { } id when id.StartsWith("material:folder:", StringComparison.OrdinalIgnoreCase) => category!.FilterLabel,
            _ => string.Empty
        };
    }
}
