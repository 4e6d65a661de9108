/*
 * Keeps the sidebar's category list in step with saved settings and with the category folders
 * found under the scene library roots. ApplySidebarCategoryOrder merges saved categories into
 * SidebarCategories and reorders them, and SaveSidebarCategoryOrder writes the current list back.
 * SynchronizeSidebarCategoriesFromLibrary scans the managed library paths, adds or relabels
 * categories for the folders it finds, and removes those with no folder. It saves and refreshes
 * only when something changed. The path helpers normalize library roots and test whether a scene
 * lies under a root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        // 侧边栏分类顺序
        private void ApplySidebarCategoryOrder()
        {
            // Runs first so the materials entry exists before saved entries are merged and sorted.
            // It runs again at the end so that entry always leaves with its fixed title, icon and
            // empty filter fields.
            EnsureMaterialSidebarCategory();

            _settings.DeletedSidebarCategoryIds ??= new List<string>();
            // Built-in ids are stripped from the deleted list before it is read, so the set built
            // next starts from the remaining ids only.
            _settings.DeletedSidebarCategoryIds.RemoveAll(id => IsBuiltInSidebarCategoryId(id));
            var deletedBuiltInIds = _settings.DeletedSidebarCategoryIds
                .Where(IsBuiltInSidebarCategoryId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var hidden in SidebarCategories
                .Where(item => !string.Equals(item.Id, "all", StringComparison.OrdinalIgnoreCase) &&
                               deletedBuiltInIds.Contains(item.Id))
                .ToList())
            {
                SidebarCategories.Remove(hidden);
            }

            // Entries with a blank id are skipped. Deprecated built-in ids are never restored,
            // even if older settings still list them.
            foreach (var saved in _settings.SidebarCategories.Where(item => !string.IsNullOrWhiteSpace(item.Id)))
            {
                if (IsDeprecatedBuiltInSidebarCategoryId(saved.Id) || deletedBuiltInIds.Contains(saved.Id))
                {
                    continue;
                }

                // Ids are matched ignoring case. A saved id with no live entry gets a new category
                // item appended with the accent dot brush.
                var existing = SidebarCategories.FirstOrDefault(item => string.Equals(item.Id, saved.Id, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    existing = new SidebarListItem
                    {
                        Id = saved.Id,
                        DotBrushKey = "Brush.Accent",
                        Kind = SidebarListItemKind.Category
                    };
                    SidebarCategories.Add(existing);
                }

                // A saved title is applied only to custom categories, so built-in and "all" titles
                // cannot be renamed through settings. Custom titles are trimmed.
                var isBuiltInCategory = IsBuiltInSidebarCategoryId(existing.Id);
                if (!isBuiltInCategory &&
                    !string.Equals(existing.Id, "all", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(saved.Title))
                {
                    existing.Title = saved.Title.Trim();
                }

                // The icon is always recomputed from id and title here, so any glyph stored in
                // settings is ignored on load.
                existing.IconGlyph = GetSidebarCategoryIconGlyph(existing.Id, existing.Title);

                if (isBuiltInCategory)
                {
                    // Built-in entries filter and map folders by their own title, and "all" gets
                    // empty strings for both. Custom entries take the saved values, with null
                    // turned into empty.
                    existing.FilterLabel = string.Equals(existing.Id, "all", StringComparison.OrdinalIgnoreCase)
                        ? string.Empty
                        : existing.Title;
                    existing.LibraryFolderName = string.Equals(existing.Id, "all", StringComparison.OrdinalIgnoreCase)
                        ? string.Empty
                        : existing.Title;
                }
                else
                {
                    existing.FilterLabel = saved.FilterLabel ?? string.Empty;
                    existing.LibraryFolderName = saved.LibraryFolderName ?? string.Empty;
                }
            }

            // The explicit order list wins. When it is empty, the order in which categories were
            // saved is used instead.
            var savedOrder = _settings.SidebarCategoryOrder.Count > 0
                ? _settings.SidebarCategoryOrder
                : _settings.SidebarCategories.Select(item => item.Id).ToList();

            if (savedOrder.Count == 0)
            {
                EnsureMaterialSidebarCategory();
                return;
            }

            // Sort keys are, in turn, the position in the saved order (ignoring case), with
            // unlisted ids at int.MaxValue; then "all" before others; then the current position.
            // For example, with saved order [news, all] and current list [all, materials, news],
            // the result is news, all, materials.
            var orderedCategories = SidebarCategories
                .OrderBy(item =>
                {
                    var index = savedOrder.FindIndex(id => string.Equals(id, item.Id, StringComparison.OrdinalIgnoreCase));
                    return index >= 0 ? index : int.MaxValue;
                })
                .ThenBy(item => item.Id == "all" ? 0 : 1)
                .ThenBy(item => SidebarCategories.IndexOf(item))
                .ToList();

            // The collection is cleared and refilled in the sorted order rather than moved item by
            // item. The sort above was fully materialized by ToList before the clear.
            SidebarCategories.Clear();
            foreach (var item in orderedCategories)
            {
                SidebarCategories.Add(item);
            }

            EnsureMaterialSidebarCategory();
        }

        /// <summary>
        /// Finds "materials" ignoring case. A missing entry is created, appended at the end and
        /// subscribed. An existing one has its title, icon and filter fields reset, so saved values
        /// never override them.
        /// </summary>
        private void EnsureMaterialSidebarCategory()
        {
            var materialsCategory = SidebarCategories.FirstOrDefault(item => string.Equals(item.Id, "materials", StringComparison.OrdinalIgnoreCase));

            if (materialsCategory is null)
            {
                materialsCategory = new SidebarListItem
                {
                    Id = "materials",
                    Title = ToolbarFilterMaterialsText,
                    DotBrushKey = "Brush.Accent",
                    IconGlyph = nameof(SidebarCategoryIcon.MaterialAll),
                    Kind = SidebarListItemKind.Category
                };

                SidebarCategories.Add(materialsCategory);
                SubscribeSidebarCategory(materialsCategory);
                return;
            }

            materialsCategory.Title = ToolbarFilterMaterialsText;
            materialsCategory.IconGlyph = nameof(SidebarCategoryIcon.MaterialAll);
            materialsCategory.FilterLabel = string.Empty;
            materialsCategory.LibraryFolderName = string.Empty;
        }

        /// <summary>
        /// The order list keeps every non-blank id whatever its Kind, while the category settings
        /// keep only Category items, with the icon recomputed from id and title. Both are persisted
        /// through SaveSettingsSilently.
        /// </summary>
        private void SaveSidebarCategoryOrder()
        {
            _settings.SidebarCategoryOrder = SidebarCategories
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            _settings.SidebarCategories = SidebarCategories
                .Where(item => item.Kind == SidebarListItemKind.Category)
                .Select(item => new SidebarCategorySetting
                {
                    Id = item.Id,
                    Title = item.Title,
                    IconGlyph = GetSidebarCategoryIconGlyph(item.Id, item.Title),
                    FilterLabel = item.FilterLabel,
                    LibraryFolderName = item.LibraryFolderName
                })
                .ToList();
            SaveSettingsSilently();
        }

        /// <summary>
        /// A string switch compares exactly, so ids here are case-sensitive, unlike the ignore-case
        /// comparisons used when matching ids elsewhere in this file.
        /// </summary>
        private static bool IsBuiltInSidebarCategoryId(string? id) =>
            id switch
            {
                "all" or "materials" or "ecommerce" or "interview" or "greenscreen" or "conference" or "general" or "outdoor" or "medical" or "news" or "sports" or "outdoor-special" or "premium-course" => true,
                _ => false
            };

        /// <summary>
        /// Ids that ApplySidebarCategoryOrder refuses to restore from settings.
        /// </summary>
        private static bool IsDeprecatedBuiltInSidebarCategoryId(string? id) =>
            id is "esports" or "campus";

        /// <summary>
        /// The id is lowercased first, so a known built-in id maps to a fixed glyph regardless of
        /// case. Otherwise the trimmed title is tested against keyword groups in this order, and
        /// the first group that matches wins; CategoryCube is the fallback. For example, a null id
        /// with a title containing SidebarCategoryMedicalText yields CategoryLiveConnection.
        /// </summary>
        private static string GetSidebarCategoryIconGlyph(string? id, string? title)
        {
            var glyph = id?.ToLowerInvariant() switch
            {
                "all" => nameof(SidebarCategoryIcon.CategoryAll),
                "materials" => nameof(SidebarCategoryIcon.MaterialAll),
                "conference" => nameof(SidebarCategoryIcon.CategoryConference),
                "general" => nameof(SidebarCategoryIcon.CategoryVirtualConference),
                "news" => nameof(SidebarCategoryIcon.CategoryNews),
                "sports" => nameof(SidebarCategoryIcon.CategorySports),
                "ecommerce" => nameof(SidebarCategoryIcon.CategoryEcommerce),
                "greenscreen" => nameof(SidebarCategoryIcon.CategoryCampusRecruiting),
                "outdoor" => nameof(SidebarCategoryIcon.CategoryDouyinEducation),
                "outdoor-special" => nameof(SidebarCategoryIcon.CategoryOutdoorSpecial),
                "medical" => nameof(SidebarCategoryIcon.CategoryLiveConnection),
                "interview" => nameof(SidebarCategoryIcon.CategoryInterview),
                "premium-course" => nameof(SidebarCategoryIcon.CategoryPremiumCourse),
                _ => string.Empty
            };

            if (!string.IsNullOrEmpty(glyph))
            {
                return glyph;
            }

            // A null title becomes empty, so every Contains check below fails and the method
            // returns CategoryCube.
            var normalizedTitle = title?.Trim() ?? string.Empty;
            if (normalizedTitle.Contains(SidebarCategoryGeneralText, StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("中式", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategoryCampusRecruiting);
            }

            if (normalizedTitle.Contains(SidebarCategoryMedicalText, StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("连线", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategoryLiveConnection);
            }

            if (normalizedTitle.Contains("抖音", StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("教培", StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("节日", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategoryDouyinEducation);
            }

            if (normalizedTitle.Contains(SidebarCategoryOutdoorSpecialText, StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("户外场景", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategoryOutdoorSpecial);
            }

            if (normalizedTitle.Contains("体育", StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("电竞", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategorySports);
            }

            if (normalizedTitle.Contains("电商", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategoryEcommerce);
            }

            if (normalizedTitle.Contains("访谈", StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("培训", StringComparison.OrdinalIgnoreCase) ||
                normalizedTitle.Contains("企业", StringComparison.OrdinalIgnoreCase))
            {
                return nameof(SidebarCategoryIcon.CategoryInterview);
            }

            return nameof(SidebarCategoryIcon.CategoryCube);
        }

        /// <summary>
        /// Only the first path equal to oldPath (ignoring case) is replaced, in place, so the scene
        /// keeps its position. Nothing changes if oldPath is not in the order.
        /// </summary>
        private void MoveSceneOrderKey(string oldPath, string newPath)
        {
            // 重命名后同步替换排序路径，避免场景顺序回落。
            var index = _sceneOrder.FindIndex(path => string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _sceneOrder[index] = newPath;
            }
        }

        /// <summary>
        /// A blank folder name never matches. Otherwise the title or the mapped folder name may
        /// match, ignoring case. Built-in categories may also match any alias listed in
        /// SidebarLabelAliases under their title.
        /// </summary>
        private static bool IsSidebarCategoryFolderAlias(SidebarListItem item, string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }

            if (string.Equals(item.Title, folderName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.LibraryFolderName, folderName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsBuiltInSidebarCategoryId(item.Id) &&
                   SidebarLabelAliases.TryGetValue(item.Title, out var aliases) &&
                   aliases.Any(alias => string.Equals(alias, folderName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsSidebarCategoryPresentInLibrary(SidebarListItem item, IReadOnlySet<string> categoryNames)
        {
            if (string.Equals(item.Id, "premium-course", StringComparison.OrdinalIgnoreCase))
            {
                // 即使底层没有精确的“精品课程”目录，也必须始终显示。
                return true;
            }

            // An item counts as present when any scanned folder name is one of its aliases, as
            // decided by IsSidebarCategoryFolderAlias.
            return categoryNames.Any(categoryName => IsSidebarCategoryFolderAlias(item, categoryName));
        }

        private static bool IsSceneWithinLibraryRoot(VirtualSet set, string libraryRoot)
        {
            // The encrypted package path takes precedence over the plain folder path. A scene with
            // neither is never inside a root.
            var scenePath = !string.IsNullOrWhiteSpace(set.EncryptedPackagePath)
                ? set.EncryptedPackagePath
                : set.FolderPath;
            if (string.IsNullOrWhiteSpace(scenePath))
            {
                return false;
            }

            // The split happens only when '|' is past the first character. A path that starts with
            // '|' is left whole.
            var compositeSeparatorIndex = scenePath.IndexOf('|');
            if (compositeSeparatorIndex > 0)
            {
                // 加密场景写入路径格式为 “加密包路径|场景标识”；这里只比较包路径。
                scenePath = scenePath[..compositeSeparatorIndex];
            }

            try
            {
                // Both paths are made absolute, and the root loses its trailing separators before
                // exactly one is appended. For example, root "D:\Scenes\" becomes the prefix
                // "D:\Scenes\", so "D:\ScenesOld\a" does not match and neither does the root
                // itself.
                var normalizedScenePath = Path.GetFullPath(scenePath);
                var normalizedLibraryRoot = Path.GetFullPath(libraryRoot).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                var libraryPrefix = normalizedLibraryRoot + Path.DirectorySeparatorChar;

                return normalizedScenePath.StartsWith(libraryPrefix, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private string? GetManagedLibraryPath()
        {
            // Prefers the first non-blank path that is not the bundled template library. Falls
            // back to the first non-blank path, and returns null when none exists.
            return LibraryPaths
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && !IsBundledTemplateLibraryPath(path))
                ?? LibraryPaths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        }

        private IEnumerable<string> GetManagedLibraryPaths()
        {
            // The client edition manages every non-blank path, bundled templates included. Other
            // editions exclude bundled template paths unless that leaves nothing.
            var managedPaths = IsClientEdition
                ? LibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList()
                : LibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path) && !IsBundledTemplateLibraryPath(path)).ToList();

            if (!IsClientEdition && managedPaths.Count == 0)
            {
                managedPaths = LibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
            }

            // Each path is made absolute, and the raw string is kept if that throws. Duplicates
            // are removed ignoring case. The Select and Distinct run lazily each time the result
            // is enumerated.
            return managedPaths
                .Select(path =>
                {
                    try
                    {
                        return Path.GetFullPath(path);
                    }
                    catch
                    {
                        return path;
                    }
                })
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same normalization and de-duplication as the managed paths, with no bundled-template
        /// filtering.
        /// </summary>
        private IEnumerable<string> GetMaterialLibraryPaths()
        {
            return MaterialLibraryPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path =>
                {
                    try
                    {
                        return Path.GetFullPath(path);
                    }
                    catch
                    {
                        return path;
                    }
                })
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private void SynchronizeSidebarCategoriesFromLibrary()
        {
            var categoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scannedAnyLibraryPath = false;
            foreach (var libraryPath in GetManagedLibraryPaths())
            {
                // Roots that do not exist yet are skipped and do not count as scanned.
                if (!Directory.Exists(libraryPath))
                {
                    continue;
                }

                scannedAnyLibraryPath = true;
                foreach (var categoryName in _scanner.ScanCategoryNames(libraryPath))
                {
                    // This one folder name is never turned into a sidebar category.
                    if (string.Equals(categoryName, "我的场景", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    categoryNames.Add(categoryName);
                }
            }

            // Returning here, with no root scanned, leaves the sidebar untouched rather than
            // treating every category as gone.
            if (!scannedAnyLibraryPath)
            {
                // 库根路径还没完成同步时不能误删大屏侧边栏分类。
                return;
            }

            var changed = false;
            // The flag stays set for every sidebar edit below and is cleared in finally, even if
            // an exception escapes.
            _isSynchronizingLibraryCategories = true;
            try
            {
                // Names are processed in case-insensitive alphabetical order, so newly found
                // folders are appended in that order.
                foreach (var categoryName in categoryNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                {
                    // An alias match is tried first. Only then is the id generated from the folder
                    // name tried, so a built-in whose title or alias matches claims the folder.
                    var existing = SidebarCategories.FirstOrDefault(item =>
                        IsSidebarCategoryFolderAlias(item, categoryName)) ??
                                   SidebarCategories.FirstOrDefault(item =>
                                       string.Equals(item.Id, BuildLibraryCategoryId(categoryName), StringComparison.OrdinalIgnoreCase));
                    if (existing is not null)
                    {
                        // Built-in categories map to their own title. Others take the name as
                        // scanned from disk. The ordinal comparison means a change in casing alone
                        // still updates the value and marks a change.
                        var folderName = IsBuiltInSidebarCategoryId(existing.Id) ? existing.Title : categoryName;
                        if (!string.Equals(existing.LibraryFolderName, folderName, StringComparison.Ordinal))
                        {
                            existing.LibraryFolderName = folderName;
                            changed = true;
                        }

                        // 过滤文本紧跟真实磁盘目录名，使侧边栏、底部统计和矩阵中的
                        // 分类完全一致。
                        if (!string.Equals(existing.FilterLabel, folderName, StringComparison.Ordinal))
                        {
                            existing.FilterLabel = folderName;
                            changed = true;
                        }
                    }
                    else
                    {
                        // A new folder becomes a custom category whose title, filter and folder
                        // name are all the folder name, with the icon chosen from the title alone.
                        // It is subscribed before it is added.
                        var newCategory = new SidebarListItem
                        {
                            Id = BuildLibraryCategoryId(categoryName),
                            Title = categoryName,
                            FilterLabel = categoryName,
                            LibraryFolderName = categoryName,
                            DotBrushKey = "Brush.Accent",
                            IconGlyph = GetSidebarCategoryIconGlyph(null, categoryName),
                            Kind = SidebarListItemKind.Category
                        };

                        // 侧边栏的新目录总是显示在固定分类之后。
                        SubscribeSidebarCategory(newCategory);
                        SidebarCategories.Add(newCategory);
                        changed = true;
                        AppendLog("INFO", "已从场景库同步分类：" + categoryName);
                    }
                }

                // 不再被扫描器报告的本地分类从侧边栏移除；“全部场景”是不变的内建分类
                // （不会再出现在扫描结果中），因此得以保留。
                foreach (var removed in SidebarCategories
                             .Where(item => !IsBuiltInSidebarCategoryId(item.Id))
                             .GroupBy(item => item.LibraryFolderName, StringComparer.OrdinalIgnoreCase)
                             .Where(group => categoryNames.All(folder =>
                                 !string.Equals(folder, group.Key, StringComparison.OrdinalIgnoreCase) &&
                                 !group.Any(item => IsSidebarCategoryFolderAlias(item, folder))))
                             .SelectMany(group => group)
                             .ToList())
                {
                    SidebarCategories.Remove(removed);
                    UnsubscribeSidebarCategory(removed);
                    changed = true;
                    if (ReferenceEquals(SelectedSidebarCategory, removed))
                    {
                        SelectedSidebarCategory = SidebarCategories.FirstOrDefault(item => item.IsSelected);
                    }
                }

                // Second pass: any remaining custom category with no matching scanned folder is
                // removed, and a removed selection falls back to "all".
                foreach (var removed in SidebarCategories
                             .Where(item => !IsBuiltInSidebarCategoryId(item.Id))
                             .Where(item => !IsSidebarCategoryPresentInLibrary(item, categoryNames))
                             .ToList())
                {
                    SidebarCategories.Remove(removed);
                    UnsubscribeSidebarCategory(removed);
                    changed = true;
                    if (ReferenceEquals(SelectedSidebarCategory, removed))
                    {
                        SelectedSidebarCategory = SidebarCategories.FirstOrDefault(item => string.Equals(item.Id, "all", StringComparison.OrdinalIgnoreCase));
                    }
                }

                // Third pass: built-in categories go through the same presence check, where only
                // premium-course passes unconditionally. Each removal is logged with its title.
                foreach (var removed in SidebarCategories
                             .Where(item => IsBuiltInSidebarCategoryId(item.Id) && !IsSidebarCategoryPresentInLibrary(item, categoryNames))
                             .ToList())
                {
                    SidebarCategories.Remove(removed);
                    UnsubscribeSidebarCategory(removed);
                    changed = true;
                    if (ReferenceEquals(SelectedSidebarCategory, removed))
                    {
                        SelectedSidebarCategory = SidebarCategories.FirstOrDefault(item => string.Equals(item.Id, "all", StringComparison.OrdinalIgnoreCase));
                    }

                    AppendLog("INFO", "场景库分类目录已移除：" + removed.Title);
                }

                // This returns true whenever the default order is applied, even if the order
                // itself did not change, so the bumped version gets saved.
                changed |= ApplyDefaultSidebarCategoryOrderIfNeeded();
            }
            finally
            {
                _isSynchronizingLibraryCategories = false;
            }

            if (!changed)
            {
                return;
            }

            // Saving and refreshing happen only after a real change, and only once the flag has
            // been cleared.
            SaveSidebarCategoryOrder();
            RefreshCategoryItems();
            RefreshCategoryCount();
        }

        /// <summary>
        /// The default order runs once per DefaultSidebarCategoryOrderVersion, and settings already
        /// at or above that version are left as they are.
        /// </summary>
        private bool ApplyDefaultSidebarCategoryOrderIfNeeded()
        {
            if (_settings.SidebarCategoryOrderVersion >= DefaultSidebarCategoryOrderVersion)
            {
                return false;
            }

            var defaultTitles = new[]
            {
                SidebarCategoryAllText,
                ToolbarFilterMaterialsText,
                SidebarCategoryVirtualConferenceText,
                SidebarCategoryPartyText,
                SidebarCategoryNewsText,
                SidebarCategorySportsText,
                SidebarCategoryInterviewText,
                SidebarCategoryEcommerceText,
                SidebarCategoryMedicalText,
                SidebarCategoryOutdoorText,
                SidebarCategoryGeneralText,
                SidebarCategoryPremiumCourseText,
                SidebarCategoryOutdoorSpecialText
            };
            // The default texts must be distinct ignoring case, since ToDictionary throws on a
            // duplicate key. Categories whose title is not listed sort after all listed ones and
            // keep their relative order.
            var titleOrder = defaultTitles
                .Select((title, index) => new { title, index })
                .ToDictionary(item => item.title, item => item.index, StringComparer.OrdinalIgnoreCase);

            var ordered = SidebarCategories
                .Select((item, index) => new { item, index })
                .OrderBy(entry => titleOrder.TryGetValue(entry.item.Title, out var index) ? index : int.MaxValue)
                .ThenBy(entry => entry.index)
                .Select(entry => entry.item)
                .ToList();

            // SequenceEqual uses the items' equality, so the collection is rebuilt only when at
            // least one position differs.
            if (!SidebarCategories.SequenceEqual(ordered))
            {
                SidebarCategories.Clear();
                foreach (var item in ordered)
                {
                    SidebarCategories.Add(item);
                }
            }

            // The version is recorded even when nothing moved, so later syncs skip this step.
            _settings.SidebarCategoryOrderVersion = DefaultSidebarCategoryOrderVersion;
            return true;
        }

        private void SetSidebarCategoryTitleWithoutSync(SidebarListItem item, string title)
        {
            // The title is assigned while the flag is set, and the flag is cleared in finally even
            // if the setter throws.
            _isSynchronizingLibraryCategories = true;
            try
            {
                item.Title = title;
            }
            finally
            {
                _isSynchronizingLibraryCategories = false;
            }

            // The cached title for this item is updated only after the flag is cleared, and is
            // skipped if the assignment threw.
            _sidebarCategoryTitles[item] = title;
        }
    }
}
