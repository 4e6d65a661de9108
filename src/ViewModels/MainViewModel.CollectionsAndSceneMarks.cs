/*
 * Builds the collections the home page, sidebar and pager bind to, using the loaded scene sets,
 * recent-use records and tags. It also loads and saves favorites, scene tags and category metadata
 * as indented JSON under the data directory. RefreshHomeCollections fills the hot, recent and
 * tag-summary lists, then calls RefreshSidebarCollections to recount categories and quick tags.
 * Sidebar matching goes through MatchesSidebarLabel, which expands a label into aliases and tests
 * each against a set's library category, category, tags, name and XR type. Load methods recover
 * from read or parse errors by clearing in-memory state, while save methods log their failures.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using DokanNet;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using MenuItem = System.Windows.Controls.MenuItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using TextBox = System.Windows.Controls.TextBox;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Rebuilds every pager button from scratch. It uses the material page counters while the
    /// material library view is active and the scene counters otherwise, so the same bar serves
    /// both views.
    /// </summary>
    private void RefreshScenePageButtons()
    {
        ScenePageButtons.Clear();
        var currentPage = IsMaterialLibraryView ? _currentMaterialPage : CurrentScenePage;
        var totalPages = IsMaterialLibraryView ? _totalMaterialPages : TotalScenePages;
        var pages = BuildVisibleScenePages(currentPage, totalPages);
        foreach (var page in pages)
        {
            // A null from BuildVisibleScenePages marks a gap, so it becomes an ellipsis button
            // with no page number.
            if (page == null)
            {
                ScenePageButtons.Add(new ScenePaginationButton { Text = "...", IsEllipsis = true });
                continue;
            }

            ScenePageButtons.Add(new ScenePaginationButton
            {
                Text = page.Value.ToString(),
                PageNumber = page.Value,
                IsCurrent = page.Value == currentPage
            });
        }
    }

    /// <summary>
    /// Returns at most seven entries, with null marking a skipped run of pages. Examples: 5 total
    /// pages gives 1..5. With 20 total, page 3 gives 1,2,3,4,5,null,20. Page 18 (at or after 20-3)
    /// gives 1,null,16,17,18,19,20. Page 10 gives 1,null,9,10,11,null,20. Zero total pages yields
    /// an empty sequence and therefore no buttons.
    /// </summary>
    private static IEnumerable<int?> BuildVisibleScenePages(int currentPage, int totalPages)
    {
        if (totalPages <= 7)
        {
            return Enumerable.Range(1, totalPages).Select(page => (int?)page);
        }

        if (currentPage <= 4)
        {
            return Enumerable.Range(1, 5).Select(page => (int?)page)
                .Concat(new int?[] { null, totalPages });
        }

        if (currentPage >= totalPages - 3)
        {
            return new int?[] { 1, null }.Concat(
                Enumerable.Range(totalPages - 4, 5).Select(page => (int?)page));
        }

        return new int?[]
        {
            1, null, currentPage - 1, currentPage, currentPage + 1, null, totalPages
        };
    }

    private void RefreshHomeCollections()
    {
        HotScenes.Clear();
        // Hot scenes are ranked by hot flag, then favorite, then use count, then last use
        // (never-used sets sort as oldest), then name. Only the top eight are kept.
        foreach (var set in _allVirtualSets
            .OrderByDescending(set => set.IsHot)
            .ThenByDescending(set => set.IsFavorite)
            .ThenByDescending(set => GetUseCount(set.Name))
            .ThenByDescending(set => set.LastUsedAt ?? DateTime.MinValue)
            .ThenBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
            .Take(8))
        {
            HotScenes.Add(set);
        }

        // Recent records carry only a name, so each case-insensitive name is mapped to one
        // representative set. That set is the most recently used one, then a favorite, then the
        // first by folder path. Sets with blank names are left out.
        var byName = _allVirtualSets
            .Where(set => !string.IsNullOrWhiteSpace(set.Name))
            .GroupBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(set => set.LastUsedAt ?? DateTime.MinValue)
                    .ThenByDescending(set => set.IsFavorite)
                    .ThenBy(set => set.FolderPath, StringComparer.OrdinalIgnoreCase)
                    .First(),
                StringComparer.OrdinalIgnoreCase);

        RecentScenes.Clear();
        // Newest records come first. OfType drops records whose name no longer matches a loaded
        // set. DistinctBy on folder path stops two records that resolve to the same set from
        // showing it twice.
        foreach (var set in _recentRecords
            .OrderByDescending(record => record.UsedAt)
            .Select(record => byName.TryGetValue(record.Name, out var item) ? item : null)
            .OfType<VirtualSet>()
            .DistinctBy(set => set.FolderPath, StringComparer.OrdinalIgnoreCase)
            .Take(8))
        {
            RecentScenes.Add(set);
        }

        RefreshRecentRelativeTimes();

        HomeTagSummaries.Clear();
        // Tags are normalized and de-duplicated case-insensitively. Each summary counts the sets
        // having at least one tag that normalizes to the same value. The eight largest counts are
        // kept, with ties broken by name.
        foreach (var item in AvailableTags
            .Select(NormalizeDisplayTag)
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(tag => new HomeTagSummary
            {
                Name = tag,
                SceneCount = _allVirtualSets.Count(set => set.Tags.Any(item => string.Equals(NormalizeDisplayTag(item), tag, StringComparison.OrdinalIgnoreCase)))
            })
            .OrderByDescending(item => item.SceneCount)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Take(8))
        {
            HomeTagSummaries.Add(item);
        }

        // Home metrics are computed properties, so they are re-announced here before the sidebar
        // counts are refreshed from the same data.
        NotifyHomeMetricsChanged();
        RefreshSidebarCollections();
    }

    private void RefreshSidebarCollections()
    {
        foreach (var item in SidebarCategories)
        {
            // The materials entry counts only loaded material assets, so its whole count is
            // treated as local with no cloud share.
            if (item.Id == "materials")
            {
                item.Count = _allMaterialAssets.Count;
                item.LocalCount = item.Count;
                item.CloudCount = 0;
            }
            else
            {
                // "all" counts every set except the user's own scenes. Other categories match
                // through their filter label and its aliases.
                var matchedScenes = item.Id == "all"
                    ? _allVirtualSets.Where(set => !IsMyScene(set)).ToList()
                    : _allVirtualSets.Where(set => MatchesSidebarLabel(set, GetSidebarCategoryFilterLabel(item))).ToList();
                item.Count = matchedScenes.Count;
                // Only cloud scenes not yet downloaded count as cloud, so downloaded cloud scenes
                // fall into the local count.
                item.CloudCount = matchedScenes.Count(set => set.IsCloudScene && !set.IsCloudSceneDownloaded);
                item.LocalCount = item.Count - item.CloudCount;
            }
        }

        foreach (var item in SidebarQuickTags)
        {
            // "recent" counts distinct names in the records, including names with no loaded set,
            // so it can exceed what RecentScenes shows. Unknown ids get zero.
            item.Count = item.Id switch
            {
                "new" => CountQuickTagMatches(QuickTagNewText),
                "hot" => _allVirtualSets.Count(set => set.IsHot),
                "favorite" => _allVirtualSets.Count(set => set.IsFavorite),
                "recent" => _recentRecords.Select(record => record.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                _ => 0
            };
        }
    }

    /// <summary>
    /// Counts sets whose category, library category, tags, name or XR type match the label or one
    /// of its aliases.
    /// </summary>
    private int CountCategoryMatches(string categoryName)
    {
        return _allVirtualSets.Count(set =>
            MatchesSidebarLabel(set, categoryName));
    }

    private int CountQuickTagMatches(string label)
    {
        return _allVirtualSets.Count(set =>
            MatchesSidebarLabel(set, label));
    }

    /// <summary>
    /// True only on the library navigation, with the toolbar filter at "全部" and either no sidebar
    /// category or the "all" category selected.
    /// </summary>
    private bool IsAllSceneCollectionView =>
        SelectedNavigation?.Id == "library" &&
        string.Equals(_selectedSceneToolbarFilter, "全部", StringComparison.OrdinalIgnoreCase) &&
        (_selectedSidebarCategory == null || string.Equals(_selectedSidebarCategory.Id, "all", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Encrypted packages and cloud scenes never count as the user's own. Otherwise a set qualifies
    /// by living under the my-scenes path or by having "我的场景" as its category or library category.
    /// </summary>
    private bool IsMyScene(VirtualSet set)
    {
        return !set.IsEncryptedPackage &&
               !set.IsCloudScene &&
               (IsMyScenesPath(set.FolderPath) ||
                string.Equals(set.Category, "我的场景", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(set.LibraryCategory, "我的场景", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the later of last use and creation time. A set never used falls back to CreatedAt
    /// because a null LastUsedAt is treated as DateTime.MinValue.
    /// </summary>
    private static DateTime GetSceneLatestTime(VirtualSet set)
    {
        var latestUsedAt = set.LastUsedAt ?? DateTime.MinValue;
        return latestUsedAt > set.CreatedAt ? latestUsedAt : set.CreatedAt;
    }

    /// <summary>
    /// The library folder name takes priority over the filter label, which takes priority over the
    /// title. Each fallback applies only when the earlier value is blank.
    /// </summary>
    private static string GetSidebarCategoryFilterLabel(SidebarListItem item)
    {
        return string.IsNullOrWhiteSpace(item.LibraryFolderName)
            ? (string.IsNullOrWhiteSpace(item.FilterLabel) ? item.Title : item.FilterLabel)
            : item.LibraryFolderName;
    }

    /// <summary>
    /// A blank label matches nothing. When the alias table has the label, only its listed aliases
    /// are tried, and the label itself is tried only if it is among them. Otherwise the label alone
    /// is tried.
    /// </summary>
    private static bool MatchesSidebarLabel(VirtualSet set, string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        var aliases = SidebarLabelAliases.TryGetValue(label, out var values)
            ? values
            : [label];

        return aliases.Any(alias => MatchesSidebarLabelAlias(set, alias));
    }

    /// <summary>
    /// Returns the alias-table key whose aliases include a value that normalizes to the same text.
    /// The first such key in dictionary enumeration order wins. Unmatched categories come back
    /// trimmed, and blank input becomes an empty string.
    /// </summary>
    private static string NormalizeSidebarCategoryDisplayName(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return string.Empty;
        }

        var normalizedCategory = NormalizeDisplayTag(category);
        foreach (var (canonical, aliases) in SidebarLabelAliases)
        {
            if (aliases.Any(alias => string.Equals(NormalizeDisplayTag(alias), normalizedCategory, StringComparison.OrdinalIgnoreCase)))
            {
                return canonical;
            }
        }

        return category.Trim();
    }

    /// <summary>
    /// A non-blank library category decides the result alone, by exact normalized equality, with no
    /// fallback to category or tags.
    /// </summary>
    private static bool MatchesSidebarLabelAlias(VirtualSet set, string label)
    {
        var normalized = NormalizeDisplayTag(label);
        var category = NormalizeDisplayTag(set.Category);

        if (!string.IsNullOrWhiteSpace(set.LibraryCategory))
        {
            return string.Equals(NormalizeDisplayTag(set.LibraryCategory), normalized, StringComparison.OrdinalIgnoreCase);
        }

        // Category matching also accepts containment in either direction. For example, category
        // "Indoor Office" matches label "Office", and label "Office" also matches category "Office
        // A".
        if (!string.IsNullOrWhiteSpace(category) &&
            (string.Equals(category, normalized, StringComparison.OrdinalIgnoreCase) ||
             category.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
             normalized.Contains(category, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Tags follow the same two-way containment rule, and blank tags are skipped. The last
        // resort checks name and XR type against the raw, unnormalized label, one way only.
        return set.Tags.Any(tag =>
        {
            var value = NormalizeDisplayTag(tag);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase) ||
                   value.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains(value, StringComparison.OrdinalIgnoreCase);
        }) ||
               set.Name.Contains(label, StringComparison.OrdinalIgnoreCase) ||
               set.XrType.Contains(label, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the use count of the first case-insensitive name match in the recent records, or
    /// zero when none exists.
    /// </summary>
    private int GetUseCount(string name)
    {
        return _recentRecords.FirstOrDefault(record => string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))?.UseCount ?? 0;
    }

    private void NotifyHomeMetricsChanged()
    {
        OnPropertyChanged(nameof(TotalSetCount));
        OnPropertyChanged(nameof(HotSceneCount));
        OnPropertyChanged(nameof(RecentSevenDayCount));
        OnPropertyChanged(nameof(FavoriteSceneCount));
        OnPropertyChanged(nameof(PrimaryLibraryPath));
        OnPropertyChanged(nameof(HomeScanStatusText));
    }

    private void ApplyViewSize()
    {
        // The large size gives 282x158 and the small size gives 196x110. Any other value falls
        // back to 246x138.
        var (width, height) = SelectedViewSize switch
        {
            ViewLargeText => (282.0, 158.0),
            ViewSmallText => (196.0, 110.0),
            _ => (246.0, 138.0)
        };

        CardWidth = width;
        CardThumbnailHeight = height;

        // A width of zero means the viewport has not been measured yet, so re-layout waits until a
        // width is recorded.
        if (_lastViewportWidth > 0)
        {
            UpdateViewportLayout(_lastViewportWidth);
        }

        if (_lastMaterialViewportWidth > 0)
        {
            UpdateMaterialViewportLayout(_lastMaterialViewportWidth);
        }
    }

    /// <summary>
    /// A missing file leaves the current favorites unchanged. A JSON null becomes an empty list and
    /// clears them. Blank names are dropped, and any read or parse error empties the set.
    /// </summary>
    private void LoadFavorites()
    {
        try
        {
            if (!File.Exists(FavoritesFilePath))
            {
                return;
            }

            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FavoritesFilePath)) ?? [];
            _favoriteNames.Clear();
            foreach (var item in list.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                _favoriteNames.Add(item);
            }
        }
        catch
        {
            _favoriteNames.Clear();
        }
    }

    private void SaveFavorites()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Names are sorted before writing so the file content does not depend on set iteration
            // order.
            var json = JsonSerializer.Serialize(_favoriteNames.OrderBy(name => name).ToList(), new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(FavoritesFilePath, json);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"保存收藏失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Replaces the tag map wholesale with the file's lists as stored, without normalizing them. A
    /// missing file leaves the map as is.
    /// </summary>
    private void LoadSceneTags()
    {
        try
        {
            if (!File.Exists(SceneTagsFilePath))
            {
                return;
            }

            var map = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(SceneTagsFilePath))
                      ?? [];
            _sceneTags.Clear();
            foreach (var pair in map)
            {
                _sceneTags[pair.Key] = pair.Value;
            }
        }
        catch
        {
            _sceneTags.Clear();
        }
    }

    /// <summary>
    /// Writes the whole tag map. Failures are logged rather than thrown, so callers continue with
    /// unsaved tags in memory.
    /// </summary>
    private void SaveSceneTags()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            var json = JsonSerializer.Serialize(_sceneTags, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(SceneTagsFilePath, json);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"保存标签失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Builds two category lookups, one by scene name and one by folder path. Records with a blank
    /// category are skipped, and for duplicate keys the last record wins. On failure only these two
    /// maps are cleared, and tag entries already written stay in place.
    /// </summary>
    private void LoadSceneMeta()
    {
        try
        {
            if (!File.Exists(SceneMetaFilePath))
            {
                return;
            }

            var records = JsonSerializer.Deserialize<List<SceneMetaRecord>>(File.ReadAllText(SceneMetaFilePath)) ?? [];
            _sceneCategoriesByName.Clear();
            _sceneCategoriesByPath.Clear();

            foreach (var record in records.Where(record => !string.IsNullOrWhiteSpace(record.Category)))
            {
                if (!string.IsNullOrWhiteSpace(record.Name))
                {
                    _sceneCategoriesByName[record.Name] = record.Category.Trim();
                }

                if (!string.IsNullOrWhiteSpace(record.FolderPath))
                {
                    _sceneCategoriesByPath[record.FolderPath] = record.Category.Trim();
                }
            }

            // Tags from the metadata are trimmed, normalized and de-duplicated. They overwrite any
            // existing tag-map entry for the same name.
            foreach (var record in records.Where(record => record.Tags.Count > 0 && !string.IsNullOrWhiteSpace(record.Name)))
            {
                _sceneTags[record.Name] = record.Tags
                    .Select(tag => NormalizeDisplayTag(tag.Trim()))
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        catch
        {
            _sceneCategoriesByName.Clear();
            _sceneCategoriesByPath.Clear();
        }
    }

    /// <summary>
    /// Both category maps are cleared and then refilled inside the Select, so they end up matching
    /// exactly the sets being written. A set is written when it has a category or any tag.
    /// </summary>
    private void SaveSceneMeta()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            _sceneCategoriesByName.Clear();
            _sceneCategoriesByPath.Clear();
            var records = _allVirtualSets
                .Where(set => !string.IsNullOrWhiteSpace(set.Category) || set.Tags.Count > 0)
                .Select(set =>
                {
                    var category = set.Category.Trim();
                    if (!string.IsNullOrWhiteSpace(category) && !string.IsNullOrWhiteSpace(set.Name))
                    {
                        _sceneCategoriesByName[set.Name] = category;
                    }

                    if (!string.IsNullOrWhiteSpace(category) && !string.IsNullOrWhiteSpace(set.FolderPath))
                    {
                        _sceneCategoriesByPath[set.FolderPath] = category;
                    }

                    return new SceneMetaRecord
                    {
                        Name = set.Name,
                        FolderPath = set.FolderPath,
                        Category = category,
                        Tags = set.Tags.ToList()
                    };
                })
                .ToList();

            var json = JsonSerializer.Serialize(records, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(SceneMetaFilePath, json);
            // After the metadata file, the selected scene's config and the scene cache are saved.
            // An exception at any step skips the remaining ones and is logged.
            if (SelectedVirtualSet != null)
            {
                SaveSceneConfig(SelectedVirtualSet);
            }
            SaveSceneCache();
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"保存场景分类失败：{ex.Message}");
        }
    }

    /// <summary>
    /// An existing category is only rewritten to its canonical name, and only when it differs by
    /// ordinal comparison. Otherwise a saved category is tried first, then an inferred one. If
    /// neither exists, the set is left unchanged.
    /// </summary>
    private void EnsureSceneCategory(VirtualSet set)
    {
        if (!string.IsNullOrWhiteSpace(set.Category))
        {
            var normalized = NormalizeSidebarCategoryDisplayName(set.Category);
            if (!string.Equals(set.Category, normalized, StringComparison.Ordinal))
            {
                set.Category = normalized;
            }
            return;
        }

        var category = TryGetSavedSceneCategory(set);
        if (string.IsNullOrWhiteSpace(category))
        {
            category = InferSceneCategory(set);
        }

        if (string.IsNullOrWhiteSpace(category))
        {
            return;
        }

        // The flag is true only while this assignment runs, and finally resets it even if the
        // Category setter throws.
        _isApplyingSceneCategory = true;
        try
        {
            set.Category = NormalizeSidebarCategoryDisplayName(category);
        }
        finally
        {
            _isApplyingSceneCategory = false;
        }
    }
}
