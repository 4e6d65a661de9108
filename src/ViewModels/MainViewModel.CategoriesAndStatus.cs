/*
 * Handles how scenes are assigned to sidebar categories and keeps the sidebar, the details
 * dropdown and the category folders in step. It also exposes the bindable state for scanning,
 * notifications, settings pages, navigation, the selected scene and client announcements. A
 * category change always tries the folder move first (TryMoveSceneToCategory). Only after a
 * successful move are the scene's category written, its metadata saved and counts, filters and
 * home collections refreshed. The flags _isSynchronizingLibraryCategories and
 * _isApplyingSceneCategory stop the property-change handlers from reacting to writes made during
 * library sync or while restoring a scene. Two dispatcher timers poll announcements hourly and
 * entitlements every five minutes, and both polls avoid overlapping runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Moves a scene into a real sidebar category and then records that category on the scene.
        /// Non-category items and the pseudo entries "all" and "materials" are ignored, with Id
        /// compared case-insensitively. For example, dropping a scene on a category titled "
        /// Outdoor " moves the folder, then sets Category to the normalized display name of
        /// "Outdoor".
        /// </summary>
        public void AssignSceneToSidebarCategory(VirtualSet scene, SidebarListItem category)
        {
            if (category.Kind != SidebarListItemKind.Category ||
                string.Equals(category.Id, "all", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(category.Id, "materials", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Selecting the scene subscribes OnSelectedVirtualSetPropertyChanged to it, so the
            // Category write below also reaches that handler. The handler moves the folder again
            // only when the scene's LibraryCategory differs from the target's LibraryFolderName.
            SelectedVirtualSet = scene;

            // 引用分类时 Id 可能带有目录标识；对用户展示和写入场景的分类字段必须使用分类名称。
            var selectedCategory = string.IsNullOrWhiteSpace(category.Title)
                ? GetSidebarCategoryFilterLabel(category)
                : category.Title.Trim();
            // When both the title and the filter label are blank there is no name to write, so the
            // scene is left where it is.
            if (string.IsNullOrWhiteSpace(selectedCategory))
            {
                return;
            }

            // The move comes before any metadata change, so on failure scene.Category is never
            // written. Instead RestoreSceneFolderCategory is called, and the error is logged and
            // shown in a dialog.
            if (!TryMoveSceneToCategory(scene, category, out var moveError))
            {
                RestoreSceneFolderCategory(scene);
                AppendLog("ERROR", moveError);
                ShowAppMessageBox(moveError, "移动场景失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            scene.Category = NormalizeSidebarCategoryDisplayName(selectedCategory);
            // These steps run only after a successful move: the metadata is saved first, then
            // counts, the filtered list and the home collections are refreshed from the new value.
            SaveSceneMeta();
            RefreshCategoryCount();
            ApplyCurrentFilter();
            RefreshHomeCollections();
            AppendLog("INFO", $"已将场景“{scene.Name}”移动到分类：{selectedCategory}");
        }

        /// <summary>
        /// Rebuilds CategoryItems, the details-panel dropdown, from the sidebar's real categories
        /// with non-blank titles. Titles are grouped case-insensitively, and each group keeps its
        /// first item's Id and title. For example, sidebar titles "Studio" and "studio" become one
        /// entry named "Studio" if that one comes first.
        /// </summary>
        private void RefreshCategoryItems()
        {
            var selectedCategory = NormalizeSidebarCategoryDisplayName(SelectedScene?.Category);
            var nextItems = SidebarCategories
                .Where(item =>
                    item.Kind == SidebarListItemKind.Category &&
                    item.Id != "all" &&
                    item.Id != "materials" &&
                    !string.IsNullOrWhiteSpace(item.Title))
                // 分类列表以实际显示名称去重；同名目录会像资源管理器一样被合并。
                .GroupBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
                .Select(group => new CategoryItem
                {
                    Id = group.First().Id,
                    Name = group.Key
                })
                .ToList();

            // 右侧详情的分类选项必须和侧边栏列表属于同一个值域。
            // 当场景被设置为当前侧边栏未展示的分类时，下面的回退项会把它显式加入候选列表，
            // 避免下拉框因值不在候选列表中而显示为空。
            if (!string.IsNullOrWhiteSpace(selectedCategory) &&
                !nextItems.Any(item => string.Equals(item.Name, selectedCategory, StringComparison.OrdinalIgnoreCase)))
            {
                // Added only when the selected scene's category matches no listed name, so the
                // dropdown can still show the bound value.
                nextItems.Add(new CategoryItem
                {
                    // 当前分类的临时选项没有独立目录标识。
                    Id = "current",
                    Name = selectedCategory
                });
            }

            // 避免频繁扫描时用新列表重建下拉框，确保点击选项的那一刻仍然可用。
            if (CategoryItems.Count == nextItems.Count &&
                CategoryItems
                    .Select(item => (item.Id, item.Name))
                    .SequenceEqual(nextItems.Select(item => (item.Id, item.Name))))
            {
                return;
            }

            // The same ObservableCollection instance is refilled in place, so bindings to it stay
            // attached.
            CategoryItems.Clear();
            foreach (var item in nextItems)
            {
                CategoryItems.Add(item);
            }
        }

        /// <summary>
        /// Category counts live in the sidebar collections, so refreshing counts means rebuilding
        /// those collections.
        /// </summary>
        private void RefreshCategoryCount()
        {
            RefreshSidebarCollections();
        }

        /// <summary>
        /// The title is recorded at subscription time so a rejected rename can restore it. Each
        /// Subscribe must be paired with UnsubscribeSidebarCategory so the dictionary entry and
        /// handler do not outlive the item.
        /// </summary>
        private void SubscribeSidebarCategory(SidebarListItem item)
        {
            _sidebarCategoryTitles[item] = item.Title;
            item.PropertyChanged += OnSidebarCategoryPropertyChanged;
        }

        private void UnsubscribeSidebarCategory(SidebarListItem item)
        {
            item.PropertyChanged -= OnSidebarCategoryPropertyChanged;
            _sidebarCategoryTitles.Remove(item);
        }

        /// <summary>
        /// Turns a title edit on a sidebar item into a category folder rename. The old title is put
        /// back when the item is "all", when the normalized name is blank, when another category
        /// already has that title (compared case-insensitively), or when the directory rename
        /// fails. For example, renaming "Indoor" to "Outdoor" while "outdoor" exists reverts the
        /// title and logs a warning.
        /// </summary>
        private void OnSidebarCategoryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Title writes made during library category synchronization are ignored, as are
            // changes to any other property.
            if (_isSynchronizingLibraryCategories ||
                sender is not SidebarListItem item ||
                !string.Equals(e.PropertyName, nameof(SidebarListItem.Title), StringComparison.Ordinal))
            {
                return;
            }

            // Without a recorded title, the item's LibraryFolderName is the value to restore.
            var oldTitle = _sidebarCategoryTitles.TryGetValue(item, out var previousTitle)
                ? previousTitle
                : item.LibraryFolderName;
            var requestedTitle = NormalizeCategoryFolderName(item.Title);

            // “全部”没有底层目录，只保留内存中的显示名称。
            if (string.Equals(item.Id, "all", StringComparison.OrdinalIgnoreCase))
            {
                SetSidebarCategoryTitleWithoutSync(item, oldTitle);
                return;
            }

            if (string.IsNullOrWhiteSpace(requestedTitle))
            {
                SetSidebarCategoryTitleWithoutSync(item, oldTitle);
                return;
            }

            // The check uses the normalized name, skips the item itself and only considers
            // Category items.
            var conflict = SidebarCategories.Any(category =>
                !ReferenceEquals(category, item) &&
                category.Kind == SidebarListItemKind.Category &&
                string.Equals(category.Title, requestedTitle, StringComparison.OrdinalIgnoreCase));
            var error = conflict
                ? $"分类“{requestedTitle}”已经存在，不能重命名。"
                : string.Empty;

            // On a conflict the directory rename is never attempted. The logged error is then
            // either the conflict message or whatever TryRenameCategoryDirectory reported, and an
            // empty error is not logged.
            if (conflict || !TryRenameCategoryDirectory(item, requestedTitle, out error))
            {
                SetSidebarCategoryTitleWithoutSync(item, oldTitle);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    AppendLog("WARN", error);
                }
                return;
            }

            // Title, filter label, icon and the recorded title all take the new name, so a later
            // rejected edit reverts to this name rather than the original.
            SetSidebarCategoryTitleWithoutSync(item, requestedTitle);
            item.FilterLabel = requestedTitle;
            item.IconGlyph = GetSidebarCategoryIconGlyph(item.Id, requestedTitle);
            _sidebarCategoryTitles[item] = requestedTitle;

            // The new order is persisted first, then the dropdown, counts and filter are rebuilt
            // from the renamed item before the folder scan is queued.
            SaveSidebarCategoryOrder();
            RefreshCategoryItems();
            RefreshCategoryCount();
            ApplyCurrentFilter();

            // 普通场景目录重命名后需要补齐 .scene / master.json 等缺失索引；
            // 扫描会先完成目录迁移，再根据最新目录名刷新场景分类，避免用旧名称重新创建分类。
            ScheduleFolderChangeScan("分类已重命名");
        }

        #region Bindable Properties

        public ObservableCollection<string> LibraryPaths { get; }
        public ObservableCollection<string> MaterialLibraryPaths { get; }
        public ObservableCollection<string> SortOptions { get; }
        public ObservableCollection<string> ViewSizeOptions { get; }
        public ObservableCollection<string> ImportTargetOptions { get; }
        public ObservableCollection<string> AutoScanIntervalOptions { get; }
        public ObservableCollection<string> LogModeOptions { get; }
        public CalneRelConnectionStatus CalneRelStatus { get; }

        /// <summary>
        /// A change in scanning state re-notifies the dependent empty-state, overlay, progress and
        /// status properties. It also asks WPF to re-query command CanExecute.
        /// </summary>
        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                if (SetProperty(ref _isScanning, value))
                {
                    OnPropertyChanged(nameof(HasNoVirtualSets));
                    OnPropertyChanged(nameof(ShouldShowBlockingScanOverlay));
                    OnPropertyChanged(nameof(IsSceneScanProgressVisible));
                    OnPropertyChanged(nameof(HomeScanStatusText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Progress is visible only while a scan runs and _showSceneScanProgress is set.
        /// </summary>
        public bool IsSceneScanProgressVisible => IsScanning && _showSceneScanProgress;

        public double SceneScanProgress
        {
            get => _sceneScanProgress;
            // Values are clamped into 0..100, so 130 is stored as 100 and -5 as 0.
            private set => SetProperty(ref _sceneScanProgress, Math.Clamp(value, 0, 100));
        }

        public string SceneScanProgressText
        {
            get => _sceneScanProgressText;
            private set => SetProperty(ref _sceneScanProgressText, value);
        }

        public bool IsImporting
        {
            get => _isImporting;
            private set
            {
                if (SetProperty(ref _isImporting, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsNotificationCenterOpen
        {
            get => _isNotificationCenterOpen;
            set => SetProperty(ref _isNotificationCenterOpen, value);
        }

        public int UnreadNotificationCount
        {
            get => _unreadNotificationCount;
            set
            {
                // Negative counts are stored as 0. The badge shows the number up to 9 and "9+"
                // above that, so 3 gives "3" and 12 gives "9+".
                if (SetProperty(ref _unreadNotificationCount, Math.Max(0, value)))
                {
                    OnPropertyChanged(nameof(HasUnreadNotifications));
                    OnPropertyChanged(nameof(NotificationBadgeText));
                }
            }
        }

        public bool HasUnreadNotifications => UnreadNotificationCount > 0;

        public string NotificationBadgeText => UnreadNotificationCount > 9
            ? "9+"
            : UnreadNotificationCount.ToString();

        public string SelectedSystemSettingsSection
        {
            get => _selectedSystemSettingsSection;
            set
            {
                // Null or blank selects the "calnerel" page; other values are trimmed and lower-cased,
                // so " Logs " selects "logs".
                var normalizedValue = string.IsNullOrWhiteSpace(value)
                    ? "calnerel"
                    : value.Trim().ToLowerInvariant();

                // Normalization happens before comparison, so setting "LOGS" while "logs" is
                // selected raises no notifications.
                if (SetProperty(ref _selectedSystemSettingsSection, normalizedValue))
                {
                    OnPropertyChanged(nameof(IsSystemSettingsCalneRelSelected));
                    OnPropertyChanged(nameof(IsSystemSettingsSceneSelected));
                    OnPropertyChanged(nameof(IsSystemSettingsAppearanceSelected));
                    OnPropertyChanged(nameof(IsSystemSettingsLogsSelected));
                    OnPropertyChanged(nameof(IsSystemSettingsLicenseSelected));
                    OnPropertyChanged(nameof(IsSystemSettingsLicenseContentVisible));
                    OnPropertyChanged(nameof(IsSystemSettingsLicenseLoginRequiredVisible));
                }
            }
        }

        public bool IsSystemSettingsCalneRelSelected => SelectedSystemSettingsSection == "calnerel";
        public bool IsSystemSettingsSceneSelected => SelectedSystemSettingsSection == "scene";
        public bool IsSystemSettingsAppearanceSelected => SelectedSystemSettingsSection == "appearance";
        public bool IsSystemSettingsLogsSelected => SelectedSystemSettingsSection == "logs";
        public bool IsSystemSettingsLicenseSelected => SelectedSystemSettingsSection == "license";
        /// <summary>
        /// The license page shows its content or a login prompt depending on IsAccountLoggedIn.
        /// These two flags are re-notified here when the section changes.
        /// </summary>
        public bool IsSystemSettingsLicenseContentVisible => IsSystemSettingsLicenseSelected && IsAccountLoggedIn;
        public bool IsSystemSettingsLicenseLoginRequiredVisible => IsSystemSettingsLicenseSelected && !IsAccountLoggedIn;

        public string SelectedLogMode
        {
            get => _selectedLogMode;
            set
            {
                // The value passes through NormalizeLogMode before comparison. A real change
                // persists the settings and re-filters the displayed logs.
                var normalizedValue = NormalizeLogMode(value);
                if (SetProperty(ref _selectedLogMode, normalizedValue))
                {
                    SaveSettingsSilently();
                    RefreshDisplayedLogs();
                    OnPropertyChanged(nameof(IsLogModeSimpleSelected));
                    OnPropertyChanged(nameof(IsLogModeDebugSelected));
                }
            }
        }

        public bool IsExportingScenePdf
        {
            get => _isExportingScenePdf;
            private set
            {
                if (SetProperty(ref _isExportingScenePdf, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsLogModeSimpleSelected => SelectedLogMode == LogModeSimpleText;
        public bool IsLogModeDebugSelected => SelectedLogMode == LogModeDebugText;

        /// <summary>
        /// The empty-state message shows only when no scan is running. The blocking overlay shows
        /// only during a scan with nothing loaded yet, so the two never appear together.
        /// </summary>
        public bool HasNoVirtualSets => !IsScanning && _filteredVirtualSets.Count == 0 && IsLibraryView;
        public bool ShouldShowBlockingScanOverlay => IsScanning && _allVirtualSets.Count == 0 && IsLibraryView;

        public NavigationItem? SelectedNavigation
        {
            get => _selectedNavigation;
            set
            {
                // Assigning null stores it but runs none of the side effects below.
                if (SetProperty(ref _selectedNavigation, value) && value != null)
                {
                    // React部分实现里，侧边栏“热门”会清除搜索，但不会退出素材库。
                    // 从具体分类返回素材库或热门页时保留热门筛选，避免意外回到全量素材。
                    if (value.Id != "library" || !_preserveHotFilter)
                    {
                        // The hot-only filter survives only a move to "library" while
                        // _preserveHotFilter is set.
                        _showHotOnly = false;
                    }
                    // The favorites filter and the sidebar category filter are kept only for the
                    // "library" and "materials" ids (ordinal match). Any other destination clears
                    // both.
                    var retainsCategoryFilter = string.Equals(value.Id, "library", StringComparison.Ordinal) ||
                                                string.Equals(value.Id, "materials", StringComparison.Ordinal);
                    if (!retainsCategoryFilter)
                    {
                        _showFavoriteOnly = false;
                        _selectedSidebarCategoryFilter = string.Empty;
                    }

                    // Unknown ids, including "library", fall through to "Scene Library".
                    SectionTitle = value.Id switch
                    {
                        "favorites" => "Favorites",
                        "recent" => "Recent",
                        "settings" => "Settings",
                        "license" => "授权管理",
                        "home" => "Home",
                        "materials" => "素材库",
                        _ => "Scene Library"
                    };
                    OnPropertyChanged(nameof(IsSettingsView));
                    OnPropertyChanged(nameof(IsLibraryView));
                    OnPropertyChanged(nameof(IsSceneLibraryView));
                    OnPropertyChanged(nameof(IsMaterialLibraryView));
                    OnPropertyChanged(nameof(IsMaterialAllSelected));
                    OnPropertyChanged(nameof(ActiveSidebarPanelHeight));
                    OnPropertyChanged(nameof(IsHomeView));
                    OnPropertyChanged(nameof(IsLicenseView));
                    OnPropertyChanged(nameof(VisibleSidebarCategories));

                    if (IsHomeView)
                    {
                        RefreshHomeCollections();
                    }
                    else if (IsMaterialLibraryView)
                    {
                        // In the material library, the selection falls back to the "all-materials"
                        // entry when none is selected or the previous one is no longer in
                        // MaterialCategories. The category filter is cleared at the same time.
                        var allMaterialsCategory = MaterialCategories.FirstOrDefault(item => item.Id == "all-materials");
                        if (allMaterialsCategory != null &&
                            (_selectedMaterialCategory == null ||
                             !MaterialCategories.Contains(_selectedMaterialCategory)))
                        {
                            SelectedMaterialCategory = allMaterialsCategory;
                            _selectedMaterialCategoryFilter = string.Empty;
                        }

                        ScheduleMaterialFilterRefresh();
                        RequestMaterialRefreshIfNeeded();
                    }
                    else if (IsLibraryView && !_isBatchingSceneFilterChange)
                    {
                        // This branch, including ApplyCurrentFilter, is skipped entirely while
                        // _isBatchingSceneFilterChange is set.
                        var allCategory = SidebarCategories.FirstOrDefault(item => item.Id == "all");
                        if (allCategory != null &&
                            (_selectedSidebarCategory == null || !SidebarCategories.Contains(_selectedSidebarCategory)))
                        {
                            // Writing the backing field bypasses the SelectedSidebarCategory
                            // setter, so OnSelectSidebarCategory does not run for this fallback.
                            _selectedSidebarCategory = allCategory;
                            // “全部”分类之前可能已经被选中，此时属性不会再次触发点击分类的副作用；
                            // 这里补发通知，确保侧边栏选中态与右侧标题保持一致。
                            OnPropertyChanged(nameof(SelectedSidebarCategory));
                            OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
                        }

                        ApplyCurrentFilter();
                    }

                    AppendLog("INFO", "导航至：" + value.Title);
                }
            }
        }

        public SidebarListItem? SelectedSidebarCategory
        {
            get => _selectedSidebarCategory;
            set
            {
                // Assigning null stores it without notifying IsSidebarCatalogHeaderSelected or
                // running the category-selection side effects.
                if (SetProperty(ref _selectedSidebarCategory, value) && value != null)
                {
                    OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
                    OnSelectSidebarCategory(value);
                }
            }
        }

        public VirtualSet? SelectedVirtualSet
        {
            get => _selectedVirtualSet;
            set
            {
                // 场景过滤集合变化后，DataGrid 会先/后把选中项清成 null。
                // 保留当前有效详情，避免素材库右侧详情和操作按钮在界面刷新时闪回“未选择场景”状态。
                if (value is null &&
                    _selectedVirtualSet != null &&
                    _filteredVirtualSets.Contains(_selectedVirtualSet))
                {
                    return;
                }

                // Without this check, reselecting the same scene would detach its handler below
                // and, if SetProperty then reported no change, never reattach it.
                if (ReferenceEquals(_selectedVirtualSet, value))
                {
                    return;
                }

                if (_selectedVirtualSet != null)
                {
                    // Only the current selection is listened to, so Category edits on previously
                    // selected scenes no longer trigger folder moves.
                    _selectedVirtualSet.PropertyChanged -= OnSelectedVirtualSetPropertyChanged;
                }

                if (SetProperty(ref _selectedVirtualSet, value))
                {
                    if (_selectedVirtualSet != null)
                    {
                        // XRZ场景不再启动时预填“绿幕背景”，但编辑窗口仍要有一个稳定的分类值。
                        EnsureSceneCategory(_selectedVirtualSet);
                        _selectedVirtualSet.PropertyChanged += OnSelectedVirtualSetPropertyChanged;
                    }

                    // The dropdown is rebuilt for the new scene, which may add the "current"
                    // fallback entry for its category.
                    RefreshCategoryItems();
                    OnPropertyChanged(nameof(SelectedScene));
                    OnPropertyChanged(nameof(SelectedVirtualSetName));
                    OnPropertyChanged(nameof(SelectedVirtualSetFolder));
                    OnPropertyChanged(nameof(SelectedVirtualSetConfig));
                    OnPropertyChanged(nameof(SelectedVirtualSetPreview));
                    OnPropertyChanged(nameof(SelectedVirtualSetFavoriteText));
                    OnPropertyChanged(nameof(SelectedVirtualSetHotText));
                    OnPropertyChanged(nameof(SelectedVirtualSetTags));
                    OnPropertyChanged(nameof(SelectedVirtualSetXrType));
                    OnPropertyChanged(nameof(SelectedVirtualSetCreatedAt));
                    OnPropertyChanged(nameof(SelectedVirtualSetConfigStatus));
                    OnPropertyChanged(nameof(SelectedVirtualSetResolution));
                    OnPropertyChanged(nameof(SelectedVirtualSetSceneVersion));
                    RefreshSelectedVirtualSetFileSize(_selectedVirtualSet);
                    OnPropertyChanged(nameof(CanImportSelectedVirtualSet));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        // README 与早期绑定保留 SelectedScene 命名；内部模型仍沿用 VirtualSet。
        public VirtualSet? SelectedScene
        {
            get => SelectedVirtualSet;
        }

        /// <summary>
        /// Reacts to Category edits on the selected scene. The scene's folder is moved only when a
        /// non-"all" sidebar category has the same title (case-insensitive) and the scene's
        /// LibraryCategory is not already that folder. When no title matches, or the scene is
        /// already there, no move happens and the metadata is simply saved and views refreshed.
        /// </summary>
        private void OnSelectedVirtualSetPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isApplyingSceneCategory ||
                sender is not VirtualSet scene ||
                !string.Equals(e.PropertyName, nameof(VirtualSet.Category), StringComparison.Ordinal))
            {
                return;
            }

            var targetCategory = SidebarCategories.FirstOrDefault(item =>
                item.Kind == SidebarListItemKind.Category &&
                !string.Equals(item.Id, "all", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Title, scene.Category, StringComparison.OrdinalIgnoreCase));

            if (targetCategory != null &&
                !string.Equals(scene.LibraryCategory, targetCategory.LibraryFolderName, StringComparison.OrdinalIgnoreCase) &&
                !TryMoveSceneToCategory(scene, targetCategory, out var moveError))
            {
                // The flag makes this handler ignore any Category writes made while restoring. The
                // finally block clears it even if restoring throws.
                _isApplyingSceneCategory = true;
                try
                {
                    RestoreSceneFolderCategory(scene);
                }
                finally
                {
                    _isApplyingSceneCategory = false;
                }

                AppendLog("ERROR", moveError);
                ShowAppMessageBox(moveError, "移动场景失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            SaveSceneMeta();
            ApplyCurrentFilter();
            RefreshHomeCollections();
            RefreshCategoryCount();
        }

        public string SectionTitle
        {
            get => _sectionTitle;
            private set
            {
                if (SetProperty(ref _sectionTitle, value))
                {
                    OnPropertyChanged(nameof(SectionTitleDisplayText));
                }
            }
        }

        public ClientAnnouncement? ClientAnnouncement
        {
            get => _clientAnnouncement;
            private set
            {
                if (SetProperty(ref _clientAnnouncement, value))
                {
                    OnPropertyChanged(nameof(HasClientAnnouncement));
                    OnPropertyChanged(nameof(ClientAnnouncementTitle));
                    OnPropertyChanged(nameof(ClientAnnouncementContent));
                    OnPropertyChanged(nameof(ClientAnnouncementMarqueeText));
                    OnPropertyChanged(nameof(ClientAnnouncementButtonText));
                    OnPropertyChanged(nameof(HasClientAnnouncementButton));
                }
            }
        }

        /// <summary>
        /// Activity is checked against the current time on every read, but bindings are only
        /// notified when ClientAnnouncement itself changes.
        /// </summary>
        public bool HasClientAnnouncement => ClientAnnouncement?.IsActive(DateTimeOffset.Now) == true;
        public string ClientAnnouncementTitle => ClientAnnouncement?.Title ?? string.Empty;
        public string ClientAnnouncementContent => ClientAnnouncement?.Content ?? string.Empty;
        public string ClientAnnouncementButtonText => ClientAnnouncement?.ButtonText ?? string.Empty;

        /// <summary>
        /// With title "A" and content "B" the text is "A · B". Blank content gives just "A", and no
        /// active announcement gives an empty string.
        /// </summary>
        public string ClientAnnouncementMarqueeText =>
            HasClientAnnouncement
                ? string.IsNullOrWhiteSpace(ClientAnnouncementContent)
                    ? ClientAnnouncementTitle
                    : $"{ClientAnnouncementTitle} · {ClientAnnouncementContent}"
                : string.Empty;

        public bool HasClientAnnouncementButton =>
            HasClientAnnouncement && !string.IsNullOrWhiteSpace(ClientAnnouncement?.ButtonText);

        public bool IsAnnouncementPopupOpen
        {
            get => _isAnnouncementPopupOpen;
            set => SetProperty(ref _isAnnouncementPopupOpen, value);
        }

        /// <summary>
        /// Loads the cached announcement for the account's creation time, or builds the
        /// trial-benefit preview when nothing is cached. Because the preview has a fixed Id,
        /// dismissing it once suppresses it on later loads too.
        /// </summary>
        public void LoadCachedAnnouncement()
        {
            var cached = _clientAnnouncementService.LoadCached(GetAccountCreatedAtUtc()) ?? new ClientAnnouncement
            {
                Id="preview-announcement",
                Title=TrialBenefitAnnouncementTitle,
                Content=TrialBenefitAnnouncementContent,
                ButtonText="查看详情",
                ButtonUrl=PricingPageUrl,
                Enabled=true,
                Audience="all"
            };
            ClientAnnouncement = IsAnnouncementSuppressed(cached) ? null : cached;
        }

        /// <summary>
        /// Concurrent callers share the in-flight refresh. For example, a timer tick during a
        /// running request gets the same task back. A task that finished synchronously is not
        /// stored, so the next call starts fresh.
        /// </summary>
        public Task RefreshAnnouncementAsync()
        {
            var running=_announcementRefreshTask;
            if(running!=null&&!running.IsCompleted)return running;
            var task=RefreshAnnouncementCoreAsync();
            _announcementRefreshTask=task.IsCompleted?null:task;
            return task;
        }

        private async Task RefreshAnnouncementCoreAsync()
        {
            var result = await _clientAnnouncementService.RefreshAsync(
                LicenseServerUrl,
                _accountSession?.Token,
                GetAccountCreatedAtUtc());

            // A failed request leaves the current announcement untouched.
            if (!result.RequestSucceeded)
            {
                return;
            }

            // On success a null announcement clears the display, because
            // IsAnnouncementSuppressed(null) is false and null is assigned.
            ClientAnnouncement = IsAnnouncementSuppressed(result.Announcement)
                ? null
                : result.Announcement;
        }

        /// <summary>
        /// Returns null when there is no session or the creation time is default. Non-UTC values
        /// are relabelled as UTC without conversion, so a Local 10:00 becomes 10:00 UTC.
        /// </summary>
        private DateTimeOffset? GetAccountCreatedAtUtc()
        {
            var createdAt = _accountSession?.Account.CreatedAtUtc ?? default;
            if (createdAt == default)
            {
                return null;
            }

            if (createdAt.Kind != DateTimeKind.Utc)
            {
                createdAt = DateTime.SpecifyKind(createdAt, DateTimeKind.Utc);
            }

            return new DateTimeOffset(createdAt);
        }

        private void ConfigureAnnouncementRefreshTimer()
        {
            // The previous timer is stopped before being replaced, so repeated configuration
            // leaves only one timer ticking.
            _announcementRefreshTimer?.Stop();
            _announcementRefreshTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromHours(1)
            };
            // Ticks go through RefreshAnnouncementAsync, so a slow request is shared rather than
            // duplicated.
            _announcementRefreshTimer.Tick += async (_, _) => await RefreshAnnouncementAsync();
            _announcementRefreshTimer.Start();
        }

        private void ConfigureEntitlementRefreshTimer()
        {
            _entitlementRefreshTimer?.Stop();
            _entitlementRefreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5)
            };
            _entitlementRefreshTimer.Tick += async (_, _) => await RefreshEntitlementsForPaymentAsync();
            _entitlementRefreshTimer.Start();
        }

        /// <summary>
        /// Re-syncs entitlements with the license server. Runs are skipped without a valid session
        /// and token, or when the server returns no state. A returned state is applied even when
        /// Success is false, but it is saved with a fresh LastValidatedAtUtc only on success.
        /// </summary>
        public async Task RefreshEntitlementsForPaymentAsync()
        {
            // Interlocked.Exchange sets the flag atomically, so a second call while one runs
            // returns immediately instead of waiting.
            if (Interlocked.Exchange(ref _isRefreshingEntitlements, 1) == 1)
            {
                return;
            }
            try
            {
                var session = _accountSession;
                if (session?.IsValid(DateTime.UtcNow) != true || string.IsNullOrWhiteSpace(session.Token))
                {
                    return;
                }

                var result = await _licenseService.SyncEntitlementsAsync(
                    LicenseServerUrl,
                    session.Token,
                    VersionText);
                if (result.State == null)
                {
                    return;
                }

                _licenseState = result.State;
                if (result.Success)
                {
                    _licenseState.LastValidatedAtUtc = DateTime.UtcNow;
                    _licenseService.Save(_licenseState);
                }
                RefreshLicenseBindings();

                // Device binding is attempted only after a successful sync of a non-trial license
                // that is unbound and whose DeviceAction is "BIND_REQUIRED", compared
                // case-insensitively.
                if (result.Success &&
                    !_licenseState.IsTrial &&
                    !_licenseState.DeviceBound &&
                    string.Equals(_licenseState.DeviceAction, "BIND_REQUIRED", StringComparison.OrdinalIgnoreCase))
                {
                    await EnsureCurrentDeviceBoundAsync(session.Token, 4);
                }
            }
            catch
            {
                // 购买后的诊断轮询不能影响当前授權状态；所有重试仍留在本地授权页。
            }
            finally
            {
                // The flag is cleared in finally, so an exception does not block later refreshes.
                Interlocked.Exchange(ref _isRefreshingEntitlements, 0);
            }
        }

        /// <summary>
        /// Dismissing stores the Id in the persisted settings and in the session field, so the
        /// announcement stays hidden across restarts. HideAnnouncementForSession below sets only
        /// the session field.
        /// </summary>
        public void DismissAnnouncement()
        {
            if (ClientAnnouncement != null)
            {
                _settings.DismissedAnnouncementId = ClientAnnouncement.Id;
                _sessionHiddenAnnouncementId = ClientAnnouncement.Id;
                SaveSettingsSilently();
            }

            IsAnnouncementPopupOpen = false;
            ClientAnnouncement = null;
        }

        public void HideAnnouncementForSession()
        {
            if (ClientAnnouncement != null)
            {
                _sessionHiddenAnnouncementId = ClientAnnouncement.Id;
            }

            IsAnnouncementPopupOpen = false;
            ClientAnnouncement = null;
        }

        /// <summary>
        /// An announcement counts as suppressed if its Id matches the dismissed Id in the settings
        /// or the Id hidden this session, compared case-insensitively. A null announcement or blank
        /// Id is never suppressed.
        /// </summary>
        private bool IsAnnouncementSuppressed(ClientAnnouncement? announcement)
        {
            return IsAnnouncementDismissed(announcement) ||
                   (announcement != null &&
                    !string.IsNullOrWhiteSpace(announcement.Id) &&
                    string.Equals(
                        announcement.Id,
                        _sessionHiddenAnnouncementId,
                        StringComparison.OrdinalIgnoreCase));
        }

        private bool IsAnnouncementDismissed(ClientAnnouncement? announcement)
        {
            return announcement != null &&
                   !string.IsNullOrWhiteSpace(announcement.Id) &&
                   string.Equals(
                       announcement.Id,
                       _settings.DismissedAnnouncementId,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Allows one automatic prompt per local calendar day, comparing "yyyy-MM-dd" strings. For
        /// example, a prompt marked on one date is allowed again once DateTime.Now reaches the next
        /// date.
        /// </summary>
        private bool ShouldShowAutomaticUpdatePrompt()
        {
            return !string.Equals(
                _settings.LastAutomaticUpdatePromptDate,
                DateTime.Now.ToString("yyyy-MM-dd"),
                StringComparison.Ordinal);
        }

        private void MarkAutomaticUpdatePromptShown()
        {
            _settings.LastAutomaticUpdatePromptDate = DateTime.Now.ToString("yyyy-MM-dd");
            SaveSettingsSilently();
        }

        public ICommand OpenVirtualSetCommand { get; }
        public ICommand DownloadCloudSceneCommand { get; }
        public ICommand ClearSceneSearchCommand { get; }
        public ICommand DownloadPendingCloudScenesCommand { get; }
        public ICommand HideDownloadPanelCommand { get; }
        public ICommand ShowDownloadPanelCommand { get; }
        public ICommand ImportSelectedPreviewCommand { get; }
        public ICommand ImportAnimationCommand { get; }
        public ICommand ImportBackgroundCommand { get; }
        public ICommand ImportSelectedProgramCommand { get; }
        public ICommand CopyLogsCommand { get; }
        public ICommand CopyLogEntryCommand { get; }
        public ICommand ClearLogsCommand { get; }
        public ICommand ToggleConsoleCommand { get; }
        public ICommand RefreshLibraryCommand { get; }

        #endregion
    }
}
