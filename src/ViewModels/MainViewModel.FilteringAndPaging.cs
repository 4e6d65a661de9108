/*
 * Filters, sorts and pages the scene library and also pages the material list. ApplyCurrentFilter
 * narrows _allVirtualSets by navigation, toolbar, sidebar, tag and search state, then sorts the
 * result and memoizes it per filter key. It hands the list to ApplyFilteredVirtualSets, which
 * syncs _filteredVirtualSets and VirtualSets and recomputes page counts. Paging never slices the
 * bound collection; it tracks a current page and asks the view to scroll to an item offset. Manual
 * reordering edits _sceneOrder by folder path, so the filter cache must be invalidated before the
 * list is rebuilt.
 */
using System.Collections;
using System.IO;
using System.Text.Json;
using System.Windows;
using evvoVel.Core;
using evvoVel.Helpers;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels;

/// <summary>
/// 应用主视图模型。
/// </summary>
public partial class MainViewModel : ViewModelBase, IDisposable
{
    private void ApplyCurrentFilter()
    {
        // The key is computed up front so the result can be stored under it even when the cached
        // lookup below is skipped.
        var cacheKey = BuildSceneFilterCacheKey();
        // The all-scenes view never reads from the cache, but its result is still written back at
        // the end.
        if (!IsAllSceneCollectionView &&
            _sceneFilterCache.TryGetValue(cacheKey, out var cachedScenes))
        {
            ApplyFilteredVirtualSets(cachedScenes);
            return;
        }

        IEnumerable<VirtualSet> query = _allVirtualSets;
        // In the library view with the toolbar on its all filter, the user's own scenes are
        // excluded.
        if (SelectedNavigation?.Id == "library" &&
            string.Equals(_selectedSceneToolbarFilter, "全部", StringComparison.OrdinalIgnoreCase))
            query = query.Where(set => !IsMyScene(set));
        if (SelectedNavigation?.Id == "favorites")
            query = query.Where(set => set.IsFavorite);
        else if (SelectedNavigation?.Id == "recent")
        {
            // Recent records match scenes by name, ignoring case, so two scenes sharing a name
            // both count as recent.
            var recentNames = _recentRecords.Select(record => record.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            query = query.Where(set => recentNames.Contains(set.Name));
        }
        if (_showHotOnly)
            query = query.Where(set => set.IsHot);
        if (_showFavoriteOnly)
            query = query.Where(set => set.IsFavorite);
        if (!string.IsNullOrWhiteSpace(_selectedSidebarCategoryFilter))
            query = query.Where(set => MatchesSidebarLabel(set, _selectedSidebarCategoryFilter!));
        if (!string.Equals(SelectedTagFilter, AllTagsText, StringComparison.OrdinalIgnoreCase))
        {
            var normalizedTagFilter = NormalizeDisplayTag(SelectedTagFilter);
            // The dropdown tag filter is a substring match on normalized tags, so a filter of "光"
            // also keeps a scene tagged "灯光".
            query = query.Where(set => set.Tags.Any(tag =>
                NormalizeDisplayTag(tag).Contains(normalizedTagFilter, StringComparison.OrdinalIgnoreCase)));
        }
        // Every selected sidebar tag must be present on the scene as an exact normalized match,
        // ignoring case (AND semantics).
        if (SelectedSidebarTags.Count > 0)
            query = query.Where(set => SelectedSidebarTags.All(selected =>
                set.Tags.Any(tag => string.Equals(NormalizeDisplayTag(tag), NormalizeDisplayTag(selected), StringComparison.OrdinalIgnoreCase))));

        var search = SearchText.Trim();
        if (_selectedSceneToolbarFilter == ToolbarFilterPremiumText)
            query = query.Where(scene => scene.IsPremiumScene && (!_showSelectedPremiumOnly || IsMyPremiumScene(scene)));
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both ASCII and full-width separators split the search, so "城市，夜景" gives two terms,
            // and each term must match.
            var searchTerms = search.Split(
                [' ', '\t', ',', '，', ';', '；', '、'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            query = query.Where(set => searchTerms.All(term => MatchesSceneSearch(set, term)));
        }

        // Keeps only the latest UsedAt per scene name, because a name can appear in several recent
        // records.
        var recentUseTimes = _recentRecords
            .GroupBy(record => record.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Max(record => record.UsedAt), StringComparer.OrdinalIgnoreCase);
        var useRecentUseOrder = IsAllSceneCollectionView && !_showHotOnly && !_showFavoriteOnly;
        // Natural library order needs an existing manual order; with an empty _sceneOrder the
        // recent-use branch is taken instead.
        var useNaturalLibrarySort = IsAllSceneCollectionView &&
                                    !_showHotOnly &&
                                    !_showFavoriteOnly &&
                                    string.Equals(_selectedSceneToolbarFilter, "全部", StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(SelectedSortOption, "Recent", StringComparison.OrdinalIgnoreCase) &&
                                    _sceneOrder.Count > 0;
        // Branches are tried in order: latest first, then the manual library order, then favorites
        // and recent use, then LastUsedAt, then favorites only, and finally the manual order
        // index. In every branch, ties fall back to the name, ignoring case.
        query = string.Equals(_selectedSceneToolbarFilter, ToolbarFilterLatestText, StringComparison.OrdinalIgnoreCase)
            ? query.OrderByDescending(GetSceneLatestTime).ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
            : useNaturalLibrarySort
                ? query.OrderByDescending(set => set.IsFavorite)
                    .ThenBy(GetSceneOrderIndex)
                    .ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
                : useRecentUseOrder
                    ? query.OrderByDescending(set => set.IsFavorite)
                        .ThenByDescending(set => recentUseTimes.ContainsKey(set.Name))
                        .ThenByDescending(set => recentUseTimes.TryGetValue(set.Name, out var usedAt) ? usedAt : DateTime.MinValue)
                        .ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
                    : SelectedNavigation?.Id == "recent" || SelectedSortOption == "Recent"
                        ? query.OrderByDescending(set => set.LastUsedAt ?? DateTime.MinValue)
                            .ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
                        : IsAllSceneCollectionView && SelectedSortOption == "Favorite"
                            ? query.OrderByDescending(set => set.IsFavorite)
                                .ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
                        : query.OrderBy(GetSceneOrderIndex)
                            .ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase);
        // LINQ ordering is stable, so this re-sort only lifts the user's downloaded premium scenes
        // to the top and keeps the order set above within each group.
        if (_selectedSceneToolbarFilter == ToolbarFilterPremiumText)
            query = query.OrderByDescending(scene => scene.IsCloudSceneDownloaded && IsMyPremiumScene(scene));
        var filtered = query.ToList();
        // The cache is simply emptied once it reaches 64 keys, rather than evicting single
        // entries.
        if (_sceneFilterCache.Count >= 64)
            _sceneFilterCache.Clear();
        _sceneFilterCache[cacheKey] = filtered;
        ApplyFilteredVirtualSets(filtered);
    }

    /// <summary>
    /// A term matches if any rule accepts it. Resolution orientation goes first, then text fields,
    /// then premium keywords, then animation or image keywords for scenes that have such files.
    /// </summary>
    private static bool MatchesSceneSearch(VirtualSet scene, string searchTerm)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            // Empty terms never exclude a scene, though the caller's split has already dropped
            // them.
            return true;
        }

        // A non-null result means the term was read as an orientation query. The answer is then
        // decided here and the general text checks below are skipped.
        if (SceneOrientationHelper.MatchesSearch(scene.Resolution, searchTerm) is { } matchesOrientation)
        {
            // If the orientation test fails but the resolution has no readable dimensions, a name
            // or tag hit still counts, so an unparsable resolution does not hide the scene.
            return matchesOrientation ||
                   !SceneOrientationHelper.TryGetDimensions(scene.Resolution, out _, out _) &&
                   (scene.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                    scene.TagSummary.Contains(searchTerm, StringComparison.OrdinalIgnoreCase));
        }

        if (scene.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            scene.TagSummary.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            scene.XrType.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            scene.Category.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            scene.LibraryCategory.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            scene.CloudSceneAccessText.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any term containing one of these premium words matches every premium scene, even when no
        // text field contains it.
        if (scene.IsPremiumScene &&
            (searchTerm.Contains("精品", StringComparison.OrdinalIgnoreCase) ||
             searchTerm.Contains("专业", StringComparison.OrdinalIgnoreCase) ||
             searchTerm.Contains("特供", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A term like "动画" or "video" matches scenes by their file content even if no text field
        // mentions it.
        if (scene.HasAnimationFiles && IsAnimationSearchTerm(searchTerm))
        {
            return true;
        }

        if (scene.HasBackgroundFiles && IsImageSearchTerm(searchTerm))
        {
            return true;
        }

        return IsLightingSearchTerm(searchTerm) &&
               (scene.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                scene.TagSummary.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                scene.Category.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                scene.LibraryCategory.Contains(searchTerm, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAnimationSearchTerm(string searchTerm)
    {
        return ContainsAny(searchTerm, "动画", "动态", MaterialTypeVideoText, "影片", "运动", "animation", "animated", "video", "motion");
    }

    private static bool IsImageSearchTerm(string searchTerm)
    {
        return ContainsAny(searchTerm, MaterialTypeImageText, "图像", "背景", "静态", "image", "picture", "background", "still");
    }

    private static bool IsLightingSearchTerm(string searchTerm)
    {
        return ContainsAny(searchTerm, "灯光", "灯效", "光效", "照明", "lighting", "light", "led");
    }

    /// <summary>
    /// Substring test in both languages, ignoring case, so a term such as "videos" still contains
    /// "video" and counts.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates)
    {
        return candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Equality uses the elements' own Equals, so a list with the same items in the same order is
    /// treated as unchanged.
    /// </summary>
    private void ApplyFilteredVirtualSets(IReadOnlyList<VirtualSet> filtered)
    {
        var hasChanged = !_filteredVirtualSets.SequenceEqual(filtered);
        if (hasChanged)
        {
            _filteredVirtualSets.Clear();
            _filteredVirtualSets.AddRange(filtered);
        }

        // When the list changed, RefreshPagedVirtualSets does the page math and the selection
        // repair itself.
        if (hasChanged)
        {
            RefreshPagedVirtualSets();
        }
        else
        {
            // VirtualSets can drift from _filteredVirtualSets on its own, so it is re-synced here
            // even when the filter result is the same.
            if (!VirtualSets.SequenceEqual(_filteredVirtualSets))
            {
                RefreshPagedVirtualSets();
            }

            // For example, 33 scenes at page size 16 give Ceiling(2.06) = 3 pages. An empty list
            // still reports one page.
            TotalScenePages = Math.Max(1, (int)Math.Ceiling(_filteredVirtualSets.Count / (double)GetSelectedScenePageSize()));
            CurrentScenePage = Math.Clamp(CurrentScenePage, 1, TotalScenePages);
            RefreshScenePageButtons();
        }
        OnPropertyChanged(nameof(HasNoVirtualSets));
        OnPropertyChanged(nameof(ShouldShowBlockingScanOverlay));
        OnPropertyChanged(nameof(VisibleSetCount));
        OnPropertyChanged(nameof(TotalSetCount));
        OnPropertyChanged(nameof(SceneCountText));
        OnPropertyChanged(nameof(CanImportSelectedVirtualSet));
        // Sidebar collections are rebuilt on every call, whether or not the list changed.
        RefreshSidebarCollections();
    }

    /// <summary>
    /// Makes _sceneOrder hold each current folder path exactly once. Stale paths are dropped,
    /// duplicates that differ only in case keep their first spelling, and new paths are appended in
    /// _allVirtualSets order. It returns true only when the list was changed.
    /// </summary>
    private bool NormalizeSceneOrder()
    {
        var availablePaths = _allVirtualSets
            .Select(set => set.FolderPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var normalized = _sceneOrder
            .Where(availablePaths.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: an order of [A, B, a, X] with scenes A, B and C becomes [A, B, C].
        foreach (var path in _allVirtualSets.Select(set => set.FolderPath))
        {
            if (!string.IsNullOrWhiteSpace(path) &&
                !normalized.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                normalized.Add(path);
            }
        }

        var changed = !_sceneOrder.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase);
        if (changed)
        {
            _sceneOrder.Clear();
            _sceneOrder.AddRange(normalized);
        }

        return changed;
    }

    /// <summary>
    /// Linear search per call. Scenes missing from the order get int.MaxValue, so they sort last
    /// and then by name.
    /// </summary>
    private int GetSceneOrderIndex(VirtualSet scene)
    {
        var index = _sceneOrder.FindIndex(path => string.Equals(path, scene.FolderPath, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? int.MaxValue : index;
    }

    private void RefreshPagedVirtualSets()
    {
        var pageSize = GetSelectedScenePageSize();
        TotalScenePages = Math.Max(1, (int)Math.Ceiling(_filteredVirtualSets.Count / (double)pageSize));
        CurrentScenePage = Math.Clamp(CurrentScenePage, 1, TotalScenePages);
        // The whole filtered list is bound, not one page; pages exist only as scroll offsets
        // reported through ScenePageNavigationRequested.
        VirtualSets.ReplaceAll(_filteredVirtualSets);
        // If the selection was filtered out, the first visible scene is selected, or null when
        // nothing is left.
        if (SelectedVirtualSet is null || !_filteredVirtualSets.Contains(SelectedVirtualSet))
        {
            SelectedVirtualSet = _filteredVirtualSets.FirstOrDefault();
        }

        RefreshScenePageButtons();
        OnPropertyChanged(nameof(HasNoVirtualSets));
        OnPropertyChanged(nameof(ShouldShowBlockingScanOverlay));
        OnPropertyChanged(nameof(VisibleSetCount));
    }

    /// <summary>
    /// Material paging reuses the scene page size and the shared page-button refresh.
    /// </summary>
    private void RefreshPagedMaterialAssets()
    {
        var pageSize = GetSelectedScenePageSize();
        _totalMaterialPages = Math.Max(1, (int)Math.Ceiling(_filteredMaterialAssets.Count / (double)pageSize));
        _currentMaterialPage = Math.Clamp(_currentMaterialPage, 1, _totalMaterialPages);
        MaterialAssets.ReplaceAll(_filteredMaterialAssets);
        if (SelectedMaterial is null || !_filteredMaterialAssets.Contains(SelectedMaterial))
        {
            SelectedMaterial = _filteredMaterialAssets.FirstOrDefault();
        }

        RefreshScenePageButtons();
        OnPropertyChanged(nameof(HasNoMaterialAssets));
        OnPropertyChanged(nameof(MaterialAssetCount));
        OnPropertyChanged(nameof(CanImportSelectedMaterial));
    }

    private void GoToScenePage(int page)
    {
        var targetPage = Math.Clamp(page, 1, TotalScenePages);
        CurrentScenePage = targetPage;
        RefreshScenePageButtons();
        // The view receives an item offset, not a page number; page 3 at size 16 scrolls to item
        // 32.
        ScenePageNavigationRequested?.Invoke((targetPage - 1) * GetSelectedScenePageSize());
    }

    /// <summary>
    /// Driven by the view while scrolling. Index 20 at size 16 gives 20 / 16 + 1 = page 2, and the
    /// buttons refresh only when the page actually changes.
    /// </summary>
    public void UpdateCurrentScenePageFromVisibleIndex(int visibleIndex)
    {
        if (visibleIndex < 0 || VirtualSets.Count == 0)
        {
            return;
        }

        var nextPage = Math.Clamp((visibleIndex / GetSelectedScenePageSize()) + 1, 1, TotalScenePages);
        if (nextPage == CurrentScenePage)
        {
            return;
        }

        CurrentScenePage = nextPage;
        RefreshScenePageButtons();
    }

    /// <summary>
    /// Picks encrypted scenes to reopen at startup. Only scenes whose package file exists qualify,
    /// and for duplicate names the one used most recently is kept.
    /// </summary>
    private IReadOnlyList<VirtualSet> GetStartupEncryptedScenes()
    {
        var scenesByName = _allVirtualSets
            .Where(scene =>
                scene.IsEncryptedPackage &&
                !string.IsNullOrWhiteSpace(scene.EncryptedPackagePath) &&
                File.Exists(scene.EncryptedPackagePath))
            .GroupBy(scene => scene.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(scene => scene.LastUsedAt ?? DateTime.MinValue).First(),
                StringComparer.OrdinalIgnoreCase);

        // Walks recent records newest first and skips names with no qualifying scene. Scenes
        // sharing a package path are collapsed to the first one, and the result is capped at
        // StartupEncryptedSceneRestoreLimit.
        return _recentRecords
            .OrderByDescending(record => record.UsedAt)
            .Select(record => scenesByName.GetValueOrDefault(record.Name))
            .Where(scene => scene is not null)
            .Cast<VirtualSet>()
            .GroupBy(scene => scene.EncryptedPackagePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(StartupEncryptedSceneRestoreLimit)
            .ToArray();
    }

    public bool NavigateMaterialPageByWheel(int wheelDelta)
    {
        return true;
    }

    /// <summary>
    /// Same page calculation as the scene version, but it works on the private material page
    /// fields.
    /// </summary>
    public void UpdateCurrentMaterialPageFromVisibleIndex(int visibleIndex)
    {
        if (visibleIndex < 0 || _filteredMaterialAssets.Count == 0)
        {
            return;
        }

        var nextPage = Math.Clamp((visibleIndex / GetSelectedScenePageSize()) + 1, 1, _totalMaterialPages);
        if (nextPage == _currentMaterialPage)
        {
            return;
        }

        _currentMaterialPage = nextPage;
        RefreshScenePageButtons();
    }

    /// <summary>
    /// Dropping a scene onto another moves it just before the target in the persisted manual order.
    /// Both must be distinct scenes in the library and have folder paths.
    /// </summary>
    public void ReorderVirtualSet(VirtualSet source, VirtualSet target)
    {
        if (ReferenceEquals(source, target) ||
            string.IsNullOrWhiteSpace(source.FolderPath) ||
            string.IsNullOrWhiteSpace(target.FolderPath) ||
            !_allVirtualSets.Contains(source) ||
            !_allVirtualSets.Contains(target))
        {
            return;
        }

        // Normalizing first ensures both paths are present once, so the later removal and the
        // lookup work on a consistent list.
        NormalizeSceneOrder();
        _sceneOrder.RemoveAll(path => string.Equals(path, source.FolderPath, StringComparison.OrdinalIgnoreCase));
        // The target index is read after removing the source. With [A, B, C, D], moving D onto B
        // gives [A, D, B, C], and moving A onto C gives [B, A, C, D].
        var targetIndex = _sceneOrder.FindIndex(path => string.Equals(path, target.FolderPath, StringComparison.OrdinalIgnoreCase));
        if (targetIndex < 0)
        {
            return;
        }

        _sceneOrder.Insert(targetIndex, source.FolderPath);
        SaveSettingsSilently();
        // Cached filter results hold the old order, so they must be dropped before re-filtering or
        // the move would not show.
        InvalidateSceneFilterCache();
        ApplyCurrentFilter();
        AppendLog("INFO", $"已调整场景顺序：{source.Name} → {target.Name}");
    }

    /// <summary>
    /// Unparsable text falls back to 16, and parsed values are clamped, so "200" yields 128 and "0"
    /// yields 1.
    /// </summary>
    private int GetSelectedScenePageSize()
    {
        return int.TryParse(SelectedScenePageSize, out var size)
            ? Math.Clamp(size, 1, 128)
            : 16;
    }
}
