/*
 * Keeps scene-library category folders on disk in step with the sidebar, and handles the scene
 * toolbar and sidebar commands. Category rename, delete and scene moves work across every managed
 * library path, and they update the in-memory scenes in _allVirtualSets so their category fields
 * match the directories. The toolbar filter order is rebuilt from saved settings merged with the
 * defaults, then applied to SceneToolbarFilters in place with inserts and moves. The sidebar,
 * theme, language and material handlers write selection fields, raise change notifications and
 * switch SelectedNavigation. They then re-filter or schedule a refresh, sharing _settings,
 * SidebarCategories, MaterialCategories and the selection fields.
 */
using Forms = System.Windows.Forms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml.Linq;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPoint = System.Windows.Point;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Renames the category's folder in every managed library that has it. All destinations are
    /// checked before any folder is moved, so a name clash in any one library stops the whole
    /// rename. Returns false with errorMessage set on a clash, when there is no library path, or
    /// when an exception occurs.
    /// </summary>
    private bool TryRenameCategoryDirectory(SidebarListItem item, string requestedTitle, out string errorMessage)
    {
        errorMessage = string.Empty;
        // Uses the stored folder name when there is one; otherwise it uses the title recorded for
        // this item in _sidebarCategoryTitles, falling back to item.Title.
        var folderName = string.IsNullOrWhiteSpace(item.LibraryFolderName)
            ? _sidebarCategoryTitles.GetValueOrDefault(item, item.Title)
            : item.LibraryFolderName;
        // Equal ignoring case, e.g. "Studio" to "studio": no directory is touched, and only the
        // stored folder name takes the requested casing.
        if (string.Equals(folderName, requestedTitle, StringComparison.OrdinalIgnoreCase))
        {
            item.LibraryFolderName = requestedTitle;
            return true;
        }

        // Source/destination pairs are collected first so the clash check below covers every
        // library before the first Directory.Move runs.
        var changes = new List<(string Source, string Destination)>();
        foreach (var libraryPath in GetManagedLibraryPaths())
        {
            var source = Path.Combine(libraryPath, folderName);
            if (!Directory.Exists(source))
            {
                // A library without this category folder is skipped rather than treated as an
                // error.
                continue;
            }

            var destination = Path.Combine(libraryPath, requestedTitle);
            // Either a directory or a plain file with the new name blocks the rename.
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                errorMessage = $"分类“{requestedTitle}”已经存在，不能重命名。";
                return false;
            }

            changes.Add((source, destination));
        }

        try
        {
            if (changes.Count == 0)
            {
                // No library holds the old folder, so the category is created as a new empty
                // folder under the primary managed library instead.
                var libraryPath = GetManagedLibraryPath();
                if (string.IsNullOrWhiteSpace(libraryPath))
                {
                    errorMessage = "没有可用的场景库路径，不能重命名分类。";
                    return false;
                }

                Directory.CreateDirectory(Path.Combine(libraryPath, requestedTitle));
            }
            else
            {
                foreach (var change in changes)
                {
                    Directory.Move(change.Source, change.Destination);
                }
            }

            // Scenes are matched on the folder name in use before this rename, and their
            // category fields follow the new name.
            item.LibraryFolderName = requestedTitle;
            // Matching ignores case, so scenes whose LibraryCategory differs from the old folder
            // name only in casing are updated too.
            foreach (var scene in _allVirtualSets.Where(scene =>
                         string.Equals(scene.LibraryCategory, folderName, StringComparison.OrdinalIgnoreCase)))
            {
                scene.LibraryCategory = requestedTitle;
                scene.Category = requestedTitle;
            }

            AppendLog("INFO", $"分类目录已重命名：{folderName} -> {requestedTitle}");
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = $"重命名分类目录失败：{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Deletes the category's folder in every managed library, and only when each of those folders
    /// is empty. Without a stored folder name it uses the normalized title, not the
    /// _sidebarCategoryTitles lookup used by rename.
    /// </summary>
    private bool TryDeleteCategoryDirectories(SidebarListItem item, out string errorMessage)
    {
        errorMessage = string.Empty;
        var folderName = string.IsNullOrWhiteSpace(item.LibraryFolderName)
            ? NormalizeCategoryFolderName(item.Title)
            : item.LibraryFolderName;
        // Folders that do not exist are filtered out; if none exist, nothing is deleted and the
        // method returns true.
        var categoryDirectories = GetManagedLibraryPaths()
            .Select(path => Path.Combine(path, folderName))
            .Where(Directory.Exists)
            .ToList();

        try
        {
            // Emptiness is checked in all libraries before any delete, so one non-empty folder
            // anywhere keeps every copy. The non-recursive Delete below also throws on a non-empty
            // folder.
            if (categoryDirectories.Any(path => Directory.EnumerateFileSystemEntries(path).Any()))
            {
                errorMessage = $"分类“{item.Title}”中还有场景。请先移动或移除这些场景，再删除分类。";
                return false;
            }

            foreach (var path in categoryDirectories)
            {
                Directory.Delete(path, false);
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = $"删除分类目录失败：{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Appends " (n)" from 2 upward to the base name until no directory or file with that name
    /// exists under libraryPath and no sidebar category has that title. Example: "New" and "New
    /// (2)" taken gives "New (3)"; the suffix is always added to the base name, never stacked.
    /// </summary>
    private string GetAvailableCategoryName(string libraryPath, string baseName)
    {
        var candidate = baseName;
        var index = 2;
        while (Directory.Exists(Path.Combine(libraryPath, candidate)) ||
               File.Exists(Path.Combine(libraryPath, candidate)) ||
               SidebarCategories.Any(item => string.Equals(item.Title, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{baseName} ({index++})";
        }
        return candidate;
    }

    /// <summary>
    /// The base id is "folder-" plus the first 12 hex digits, lowercased, of the SHA-256 of the
    /// upper-cased name in UTF-8. Names that differ only in case therefore share a base id. If a
    /// sidebar item already has that id (compared ignoring case), "-2", "-3" and so on are
    /// appended.
    /// </summary>
    private string BuildLibraryCategoryId(string categoryName)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(categoryName.ToUpperInvariant()))).Substring(0, 12).ToLowerInvariant();
        var id = $"folder-{hash}";
        var index = 2;
        while (SidebarCategories.Any(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            id = $"folder-{hash}-{index++}";
        }
        return id;
    }

    /// <summary>
    /// Trims whitespace, then trailing dots and spaces, e.g. " Outdoor.. " becomes "Outdoor".
    /// Returns an empty string for blank input, "." or "..", or any character invalid in a file
    /// name, so "a/b" gives "". Callers read empty as "no usable folder name".
    /// </summary>
    private static string NormalizeCategoryFolderName(string? value)
    {
        var trimmed = value?.Trim().TrimEnd('.', ' ') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed is "." or ".." ||
            trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return string.Empty;
        }

        return trimmed;
    }

    private void RestoreSceneFolderCategory(VirtualSet scene)
    {
        // The previous flag value is saved and put back in finally, so a nested call does not
        // clear the flag early and an exception cannot leave it set.
        var previousState = _isApplyingSceneCategory;
        _isApplyingSceneCategory = true;
        try
        {
            // Package scenes keep their stored library category; other scenes derive it from their
            // folder path. Only a non-blank result overwrites LibraryCategory.
            var category = scene.IsOblevikPackage ? scene.LibraryCategory : GetLightweightSceneCategory(scene.FolderPath);
            if (!string.IsNullOrWhiteSpace(category))
            {
                scene.LibraryCategory = category;
            }

            // The display category follows the library category; when that is blank, it falls back
            // to the saved category.
            scene.Category = string.IsNullOrWhiteSpace(scene.LibraryCategory)
                ? TryGetSavedSceneCategory(scene)
                : scene.LibraryCategory;
        }
        finally
        {
            _isApplyingSceneCategory = previousState;
        }
    }

    /// <summary>
    /// Moves a scene's package file or folder into the category folder of the library that
    /// currently owns the scene, then updates the scene's path fields. Clashes are checked before
    /// any move. On failure it returns false with a message and leaves the scene's fields
    /// unchanged.
    /// </summary>
    private bool TryMoveSceneToCategory(VirtualSet scene, SidebarListItem category, out string errorMessage)
    {
        errorMessage = string.Empty;
        var folderName = string.IsNullOrWhiteSpace(category.LibraryFolderName)
            ? NormalizeCategoryFolderName(category.Title)
            : category.LibraryFolderName;
        if (scene.IsCloudScene && (!scene.IsCloudSceneDownloaded || scene.FolderPath.StartsWith("cloud://", StringComparison.OrdinalIgnoreCase)))
        {
            category.LibraryFolderName = folderName;
            scene.LibraryCategory = folderName;
            return true;
        }

        // The owning library is the longest managed path that prefixes the scene path; scenes
        // outside every managed library use the primary library path.
        var currentLibraryPath = GetOwningLibraryPath(scene.FolderPath) ?? GetManagedLibraryPath();
        if (string.IsNullOrWhiteSpace(currentLibraryPath) || string.IsNullOrWhiteSpace(folderName))
        {
            errorMessage = "场景库路径或分类目录名称无效。";
            return false;
        }

        try
        {
            var destinationRoot = Path.Combine(currentLibraryPath, folderName);
            Directory.CreateDirectory(destinationRoot);
            category.LibraryFolderName = folderName;

            // Package scenes are single files. The sidebar config is found by swapping the
            // extension, so "a.oblevik" pairs with "a.scene.json".
            if (scene.IsEncryptedPackage || File.Exists(scene.FolderPath))
            {
                var sourceOblevik = !string.IsNullOrWhiteSpace(scene.EncryptedPackagePath) ? scene.EncryptedPackagePath : scene.FolderPath;
                var destinationOblevik = Path.Combine(destinationRoot, Path.GetFileName(sourceOblevik));
                // A scene already in this category is not moved, but its LibraryCategory is still
                // set and a rescan is still scheduled.
                if (!IsSamePath(sourceOblevik, destinationOblevik))
                {
                    if (File.Exists(destinationOblevik))
                    {
                        errorMessage = $"分类中已存在同名场景文件：{Path.GetFileName(destinationOblevik)}";
                        return false;
                    }

                    var sourceConfig = Path.ChangeExtension(sourceOblevik, ".scene.json");
                    var destinationConfig = Path.ChangeExtension(destinationOblevik, ".scene.json");
                    // A config clash only matters when the source actually has a config file; both
                    // clash checks return before any file is moved.
                    if (File.Exists(sourceConfig) && File.Exists(destinationConfig))
                    {
                        errorMessage = $"分类中已存在同名场景配置：{Path.GetFileName(destinationConfig)}";
                        return false;
                    }

                    // The package moves first; the config follows only if it exists, so a package
                    // without a config moves alone.
                    File.Move(sourceOblevik, destinationOblevik);
                    if (File.Exists(sourceConfig))
                    {
                        File.Move(sourceConfig, destinationConfig);
                    }

                    // After a package move, the folder, XML and encrypted-package paths all point
                    // to the moved file.
                    scene.FolderPath = destinationOblevik;
                    scene.XmlPath = destinationOblevik;
                    scene.EncryptedPackagePath = destinationOblevik;
                }
            }
            else if (Directory.Exists(scene.FolderPath))
            {
                var destination = Path.Combine(destinationRoot, Path.GetFileName(scene.FolderPath));
                if (!IsSamePath(scene.FolderPath, destination))
                {
                    if (Directory.Exists(destination) || File.Exists(destination))
                    {
                        errorMessage = $"分类中已存在同名场景：{Path.GetFileName(destination)}";
                        return false;
                    }

                    // XmlPath and PreviewImage are re-rooted by file name alone, so
                    // "…\Old\Scene1\thumb.jpg" becomes "…\New\Scene1\thumb.jpg". This assumes both
                    // files sit directly in the scene folder.
                    Directory.Move(scene.FolderPath, destination);
                    scene.FolderPath = destination;
                    if (!string.IsNullOrWhiteSpace(scene.XmlPath))
                    {
                        scene.XmlPath = Path.Combine(destination, Path.GetFileName(scene.XmlPath));
                    }

                    if (!string.IsNullOrWhiteSpace(scene.PreviewImage))
                    {
                        scene.PreviewImage = Path.Combine(destination, Path.GetFileName(scene.PreviewImage));
                    }
                }
            }
            else
            {
                errorMessage = $"场景文件不存在：{scene.FolderPath}";
                return false;
            }

            scene.LibraryCategory = folderName;
            // The disk layout has just changed, so a folder rescan is queued to bring the library
            // list up to date.
            ScheduleFolderChangeScan("场景分类目录已更新");
            return true;
        }
        catch (Exception ex)
        {
            // A move usually fails because another process holds the files open. The message tells
            // the user that calneRel inputs using the scene must be removed, not just switched away
            // from.
            errorMessage = "移动场景到分类目录失败，原场景未被强制删除。\n" +
                           "如果该场景已导入 calneRel，请在不影响直播时先移除对应输入及关联背景、动画，再重试；" +
                           "仅切换到其他画面不会释放素材。若仍失败，请检查目录写入权限。\n\n" +
                           $"详细信息：{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns the managed library whose root contains scenePath, or null when none does. A
    /// separator is appended before the prefix test, so a root "X\Lib" does not match
    /// "X\Library\a". When libraries nest, the longest, most specific root wins.
    /// </summary>
    private string? GetOwningLibraryPath(string scenePath)
    {
        string? owningPath = null;
        foreach (var path in GetManagedLibraryPaths())
        {
            var root = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!scenePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (owningPath == null || path.Length > owningPath.Length)
            {
                owningPath = path;
            }
        }

        return owningPath;
    }

    /// <summary>
    /// Builds the toolbar order: "全部" and the premium filter first, then saved entries in saved
    /// order, then any defaults still missing. It then reshapes SceneToolbarFilters in place to
    /// that order, keeping the current selection.
    /// </summary>
    private void ApplySceneToolbarFilterOrder()
    {
        var defaults = new[] { "全部", ToolbarFilterPremiumText, "我的场景", ToolbarFilterFavoriteText, ToolbarFilterRecentText, ToolbarFilterHotText, ToolbarFilterLatestText, ToolbarFilterMaterialsText };
        var saved = _settings.SceneToolbarFilterOrder;
        // If any saved entry is one of the old English labels, the whole saved order is dropped
        // and the defaults are used.
        if (saved.Any(IsLegacyEnglishSceneToolbarFilter))
        {
            saved = new List<string>();
        }

        var ordered = new List<string>
        {
            "全部",
            ToolbarFilterPremiumText
        };
        foreach (var filter in saved)
        {
            var normalized = NormalizeSceneToolbarFilter(filter);
            // "全部" and the premium filter are already placed, so they are skipped here. Names not
            // among the defaults are dropped, and duplicates after normalization are kept once.
            if (!IsFixedSceneToolbarFilter(normalized) && defaults.Contains(normalized) && !ordered.Contains(normalized))
            {
                ordered.Add(normalized);
            }
        }

        foreach (var filter in defaults)
        {
            if (!ordered.Contains(filter))
            {
                ordered.Add(filter);
            }
        }

        var selected = _selectedSceneToolbarFilter;
        // Each ordered filter is inserted or moved to its target index. After the loop, indexes 0
        // to n-1 hold the ordered list, so any leftover items sit at the end and are trimmed
        // below.
        for (var target = 0; target < ordered.Count; target++)
        {
            var filter = ordered[target];
            var current = SceneToolbarFilters.IndexOf(filter);
            if (current < 0)
            {
                SceneToolbarFilters.Insert(target, filter);
            }
            else if (current != target)
            {
                SceneToolbarFilters.Move(current, target);
            }
        }
        while (SceneToolbarFilters.Count > ordered.Count)
        {
            SceneToolbarFilters.RemoveAt(SceneToolbarFilters.Count - 1);
        }

        // If the collection changes replaced the selection during the moves, the earlier value is
        // written back and the change is announced.
        if (!string.IsNullOrWhiteSpace(selected) &&
            !string.Equals(_selectedSceneToolbarFilter, selected, StringComparison.Ordinal))
        {
            _selectedSceneToolbarFilter = selected;
            OnPropertyChanged(nameof(SelectedSceneToolbarFilter));
        }
    }

    /// <summary>
    /// Only "全部" is treated as fixed when reading the saved order; the premium filter is protected
    /// by being placed first instead.
    /// </summary>
    private static bool IsFixedSceneToolbarFilter(string filter) =>
        string.Equals(filter, "全部", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps short, full and English labels to one canonical label each; the first matching arm
    /// wins. Null or blank input becomes "全部", and any other text is returned trimmed.
    /// </summary>
    private static string NormalizeSceneToolbarFilter(string? filter) =>
        filter switch
        {
            ToolbarFilterPremiumText or "精品" => ToolbarFilterPremiumText,
            "我的" or "我的场景" => "我的场景",
            "最新" or ToolbarFilterLatestText => ToolbarFilterLatestText,
            ToolbarFilterMaterialsText or "素材库" => ToolbarFilterMaterialsText,
            "热门" or ToolbarFilterHotText => ToolbarFilterHotText,
            "收藏" or ToolbarFilterFavoriteText => ToolbarFilterFavoriteText,
            "最近" or ToolbarFilterRecentText => ToolbarFilterRecentText,
            AllTagsText => "全部",
            "My Scenes" => "我的场景",
            "Latest" => ToolbarFilterLatestText,
            "Materials" => ToolbarFilterMaterialsText,
            QuickTagHotText => ToolbarFilterHotText,
            "Favorite" => ToolbarFilterFavoriteText,
            "Recent" => ToolbarFilterRecentText,
            _ => string.IsNullOrWhiteSpace(filter) ? "全部" : filter.Trim()
        };

    /// <summary>
    /// Any one of these labels in the saved order marks the whole order as legacy.
    /// </summary>
    private static bool IsLegacyEnglishSceneToolbarFilter(string filter) =>
        filter is AllTagsText or "My Scenes" or "Latest" or QuickTagHotText or "Favorite" or "Recent";

    /// <summary>
    /// Without Ctrl, clicking the only selected tag clears the selection, and clicking any other
    /// tag replaces it. With Ctrl, the tag is toggled in or out of the current set. Example: [A],
    /// click A gives []; click B gives [B]; Ctrl+A gives [B, A]; Ctrl+B gives [A].
    /// </summary>
    private void OnToggleSidebarTag(object? parameter)
    {
        if (parameter is not string tag || string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        tag = NormalizeDisplayTag(tag);
        var addToSelection = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Read before any state changes: outside the library view the scenes refresh by navigating
        // to the library, while inside it the filter is re-applied directly.
        var refreshMainScenes = !IsLibraryView;

        // The hot, favorite and category filters are cleared through their fields, so tag
        // filtering always starts from an unrestricted list.
        _showHotOnly = false;
        _showFavoriteOnly = false;
        _selectedSidebarCategoryFilter = string.Empty;

        if (!addToSelection)
        {
            // Tags are matched ignoring case, so clicking "Outdoor" while "outdoor" is the only
            // selected tag clears it.
            if (SelectedSidebarTags.Count == 1 && string.Equals(SelectedSidebarTags[0], tag, StringComparison.OrdinalIgnoreCase))
            {
                SelectedSidebarTags.Clear();
                if (refreshMainScenes)
                {
                    // Falls back to the current navigation item if no "library" item exists.
                    SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
                }
                else
                {
                    ApplyCurrentFilter();
                }
                AppendLog("INFO", "已清除场景标签筛选。");
                return;
            }

            SelectedSidebarTags.Clear();
        }

        // Ignoring case means a toggle removes the stored spelling of the tag rather than adding a
        // second copy.
        var selectedTag = SelectedSidebarTags.FirstOrDefault(item => string.Equals(item, tag, StringComparison.OrdinalIgnoreCase));
        if (selectedTag is null)
        {
            SelectedSidebarTags.Add(tag);
        }
        else
        {
            SelectedSidebarTags.Remove(selectedTag);
        }

        OnPropertyChanged(nameof(SelectedSidebarTags));
        if (refreshMainScenes)
        {
            SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
        }
        else
        {
            ApplyCurrentFilter();
        }
        AppendLog("INFO", SelectedSidebarTags.Count == 0 ? "已清除场景标签筛选。" : $"左侧标签筛选：{string.Join(", ", SelectedSidebarTags)}");
    }

    /// <summary>
    /// Only "light" and "dark" (ignoring case) change the theme; null or any other value is
    /// ignored.
    /// </summary>
    private void OnSetTheme(object? parameter)
    {
        var theme = parameter?.ToString();
        if (string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase))
        {
            DarkTheme = false;
        }
        else if (string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase))
        {
            DarkTheme = true;
        }
    }

    /// <summary>
    /// Anything other than "en-US", including null, sets IsEnglish to false.
    /// </summary>
    private void OnSetLanguage(object? parameter)
        => IsEnglish = string.Equals(parameter?.ToString(), "en-US", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes backing fields directly instead of going through the property setters. All
    /// notifications are raised afterwards, including derived ones such as ActiveSidebarPanelHeight
    /// and the log-mode flags. Emptying the saved toolbar orders makes ApplySceneToolbarFilterOrder
    /// fall back to the defaults.
    /// </summary>
    private void OnRestoreDefaultSettings(object? parameter)
    {
        _defaultImportTarget = "Preview";
        _autoCloseAddInput = true;
        _autoSwitchAfterImport = true;
        _darkTheme = false;
        _isEnglish = false;
        _isSidebarLicenseCardVisible = true;
        _enableFolderWatcher = true;
        _enableFullDiskVirtualSetScan = false;
        _selectedAutoScanInterval = "Off";
        _selectedViewSize = ViewMediumText;
        _selectedLogMode = LogModeSimpleText;
        _sidebarCatalogTitle = "3D场景库";
        _isSidebarCatalogExpanded = false;
        _isMaterialLibraryExpanded = false;
        _sceneLibraryPanelHeight = 300d;
        _materialLibraryPanelHeight = 120d;
        _sidebarTagsListHeight = 220d;
        _selectedSortOption = "Recent";
        _selectedScenePageSize = "16";
        _settings.SkipCloseConfirmation = false;
        _settings.PreferredCloseAction = CloseSoftwareAction.MinimizeToTray;
        _settings.SceneToolbarFilterOrder = new List<string>();
        _settings.MaterialToolbarCategoryOrder = new List<string>();

        OnPropertyChanged(nameof(DefaultImportTarget));
        OnPropertyChanged(nameof(AutoCloseAddInput));
        OnPropertyChanged(nameof(AutoSwitchAfterImport));
        OnPropertyChanged(nameof(DarkTheme));
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(IsSidebarLicenseCardVisible));
        RaiseLanguageProperties();
        OnPropertyChanged(nameof(ThemeToggleText));
        OnPropertyChanged(nameof(EnableFolderWatcher));
        OnPropertyChanged(nameof(EnableFullDiskVirtualSetScan));
        OnPropertyChanged(nameof(SelectedAutoScanInterval));
        OnPropertyChanged(nameof(SelectedViewSize));
        OnPropertyChanged(nameof(SelectedLogMode));
        OnPropertyChanged(nameof(IsLogModeSimpleSelected));
        OnPropertyChanged(nameof(IsLogModeDebugSelected));
        OnPropertyChanged(nameof(SidebarCatalogTitle));
        OnPropertyChanged(nameof(IsSidebarCatalogExpanded));
        OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
        OnPropertyChanged(nameof(IsMaterialLibraryExpanded));
        OnPropertyChanged(nameof(SceneLibraryPanelHeight));
        OnPropertyChanged(nameof(MaterialLibraryPanelHeight));
        OnPropertyChanged(nameof(ActiveSidebarPanelHeight));
        OnPropertyChanged(nameof(SidebarTagsListHeight));
        OnPropertyChanged(nameof(SelectedSortOption));
        OnPropertyChanged(nameof(SelectedScenePageSize));
        OnPropertyChanged(nameof(AskBeforeClosing));
        OnPropertyChanged(nameof(SkipCloseConfirmation));
        OnPropertyChanged(nameof(PreferredCloseAction));

        // These run after the notifications so each one reads the reset values.
        // ApplySceneToolbarFilterOrder runs after the saved order was emptied, and saving comes
        // last so the stored settings include every reset.
        ApplyViewSize();
        ConfigureFolderWatcher();
        ConfigureAutoScanTimer();
        RefreshDisplayedLogs();
        ApplySceneToolbarFilterOrder();
        ResetToDefaultSceneLibraryView();
        SaveSettingsSilently();
        AppendLog("INFO", "已恢复程序默认设置，场景库和授权数据未受影响。");
    }

    private void OnSelectLogMode(object? parameter)
    {
        SelectedLogMode = NormalizeLogMode(parameter?.ToString());
    }

    /// <summary>
    /// Makes sure material data is loaded, selects the "materials" sidebar root and the
    /// "all-materials" category with the type filter reset, then navigates to the materials view.
    /// </summary>
    private void OnSelectMaterialLibrary()
    {
        LoadMaterialCacheForMaterialView();
        if (MaterialCategories.Count == 0)
        {
            RefreshMaterialCategories();
        }

        var categoriesRoot = SidebarCategories.FirstOrDefault(item => item.Id == "materials");
        if (categoriesRoot is not null && !ReferenceEquals(_selectedSidebarCategory, categoriesRoot))
        {
            _selectedSidebarCategory = categoriesRoot;
            OnPropertyChanged(nameof(SelectedSidebarCategory));
            OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
        }

        var allMaterials = MaterialCategories.FirstOrDefault(item => string.Equals(item.Id, "all-materials", StringComparison.OrdinalIgnoreCase));
        if (allMaterials is not null)
        {
            SelectedMaterialCategory = allMaterials;
            // Sets the filter from the all-materials item itself, whereas OnSelectAllMaterials
            // sets an empty filter.
            _selectedMaterialCategoryFilter = GetMaterialCategoryFilter(allMaterials);
            if (!string.Equals(_selectedMaterialTypeFilter, MaterialTypeAllText, StringComparison.OrdinalIgnoreCase))
            {
                _selectedMaterialTypeFilter = MaterialTypeAllText;
                OnPropertyChanged(nameof(SelectedMaterialTypeFilter));
            }
        }

        var wasMaterialView = IsMaterialLibraryView;
        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "materials") ?? SelectedNavigation;
        IsMaterialToolbarMenuOpen = false;
        // A filter refresh is scheduled here only when the materials view was already showing
        // before the navigation change.
        if (wasMaterialView)
        {
            ScheduleMaterialFilterRefresh();
        }
        RequestMaterialRefreshIfNeeded();
    }

    /// <summary>
    /// Like OnSelectMaterialLibrary, except that it stops early when there is no "all-materials"
    /// category. It also clears the category filter to empty and resets the type filter through its
    /// property setter.
    /// </summary>
    private void OnSelectAllMaterials()
    {
        LoadMaterialCacheForMaterialView();
        if (MaterialCategories.Count == 0)
        {
            RefreshMaterialCategories();
        }

        var allMaterials = MaterialCategories.FirstOrDefault(item => string.Equals(item.Id, "all-materials", StringComparison.OrdinalIgnoreCase));
        if (allMaterials is null)
        {
            return;
        }

        var categoriesRoot = SidebarCategories.FirstOrDefault(item => item.Id == "materials");
        if (categoriesRoot is not null && !ReferenceEquals(_selectedSidebarCategory, categoriesRoot))
        {
            _selectedSidebarCategory = categoriesRoot;
            OnPropertyChanged(nameof(SelectedSidebarCategory));
            OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
        }

        SelectedMaterialCategory = allMaterials;
        _selectedMaterialCategoryFilter = string.Empty;
        SelectedMaterialTypeFilter = MaterialTypeAllText;
        var wasMaterialView = IsMaterialLibraryView;
        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "materials") ?? SelectedNavigation;
        IsMaterialToolbarMenuOpen = false;
        if (wasMaterialView)
        {
            ScheduleMaterialFilterRefresh();
        }
        RequestMaterialRefreshIfNeeded();
    }

    private void OnReturnToSceneLibrary()
    {
        ResetToDefaultSceneLibraryView();
        AppendLog("INFO", "已返回 3D 场景库");
    }

    private void OnSelectMaterialCategory(object? parameter)
    {
        // Ignores anything that is not an item of MaterialCategories.
        if (parameter is not SidebarListItem category || !MaterialCategories.Contains(category))
        {
            return;
        }

        var filter = GetMaterialCategoryFilter(category);
        // Selecting the already active category with the same filter in the materials view only
        // closes the toolbar menu.
        if (ReferenceEquals(_selectedMaterialCategory, category) &&
            string.Equals(_selectedMaterialCategoryFilter, filter, StringComparison.OrdinalIgnoreCase) &&
            IsMaterialLibraryView)
        {
            IsMaterialToolbarMenuOpen = false;
            return;
        }

        SelectedMaterialCategory = category;
        _selectedMaterialCategoryFilter = filter;
        if (string.Equals(category.Id, "all-materials", StringComparison.OrdinalIgnoreCase))
        {
            SelectedMaterialTypeFilter = MaterialTypeAllText;
        }
        IsMaterialToolbarMenuOpen = false;

        SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "materials") ?? SelectedNavigation;
        ScheduleMaterialFilterRefresh();
        RequestMaterialRefreshIfNeeded();
        AppendLog("INFO", $"素材分类：{category.Title}");
    }

    /// <summary>
    /// Dispatches by context: the "materials" root opens the material library. In the materials
    /// view, a non-material item returns to the scene library with the toolbar set to "全部" and the
    /// category selection unchanged. In the materials view, a material item selects that category;
    /// otherwise the item is applied as a scene category.
    /// </summary>
    private void OnSelectSidebarCategory(object? parameter)
    {
        if (parameter is not SidebarListItem category)
        {
            return;
        }

        if (string.Equals(category.Id, "materials", StringComparison.OrdinalIgnoreCase))
        {
            OnSelectMaterialLibrary();
            return;
        }

        if (IsMaterialLibraryView && !MaterialCategories.Contains(category))
        {
            if (!string.Equals(_selectedSceneToolbarFilter, "全部", StringComparison.OrdinalIgnoreCase))
            {
                _selectedSceneToolbarFilter = "全部";
                OnPropertyChanged(nameof(SelectedSceneToolbarFilter));
            }

            SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
            return;
        }

        if (IsMaterialLibraryView)
        {
            OnSelectMaterialCategory(category);
            return;
        }

        if (!ReferenceEquals(_selectedSidebarCategory, category))
        {
            _selectedSidebarCategory = category;
            OnPropertyChanged(nameof(SelectedSidebarCategory));
            OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
        }

        // The flag stays true while the fields and setters below run and is cleared in finally
        // even on an exception; filtering is then applied once afterwards.
        _isBatchingSceneFilterChange = true;
        try
        {
            _showHotOnly = false;
            _showFavoriteOnly = false;
            _preserveHotFilter = false;
            // The "all" item means no category filter; any other item filters by its label.
            _selectedSidebarCategoryFilter = category.Id == "all"
                ? string.Empty
                : GetSidebarCategoryFilterLabel(category);
            SelectedSidebarTags.Clear();
            SelectedTagFilter = AllTagsText;
            if (!string.Equals(_selectedSceneToolbarFilter, "全部", StringComparison.OrdinalIgnoreCase))
            {
                _selectedSceneToolbarFilter = "全部";
                OnPropertyChanged(nameof(SelectedSceneToolbarFilter));
            }
            SelectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? SelectedNavigation;
        }
        finally
        {
            _isBatchingSceneFilterChange = false;
        }

        // The result set changed, so paging restarts at page 1 and ScenePageNavigationRequested is
        // raised with 0.
        CurrentScenePage = 1;
        ApplyCurrentFilter();
        ScenePageNavigationRequested?.Invoke(0);
        AppendLog("INFO", category.Id == "all" ? "左侧分类：全部场景" : $"左侧分类：{category.Title}");
    }
}
