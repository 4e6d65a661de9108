/*
 * Builds the main view model's startup state in one constructor. It takes any injected services
 * and creates defaults for the rest, loads the saved settings and the license and account state,
 * cleans up the library path list and saves it if needed, and copies settings into backing fields
 * with fallbacks and clamps. It then builds the fixed navigation, sidebar, filter and option
 * collections, loads the stored per-scene data, and wires the UI commands. Order matters: settings
 * are loaded before anything reads _settings, and the persistence decision is pushed to the
 * workspace manager and the shared mount registry early. _calnerelApi is created before the code
 * that reads it, and LibraryPaths is cleaned before its change handler is attached.
 */
namespace evvoVel.ViewModels;

using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;
using Forms = System.Windows.Forms;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Every parameter is optional, and a null argument makes the constructor create the default
    /// implementation instead. The workspace manager, the trial import usage service and the
    /// installation locator are always created here and can't be passed in.
    /// </summary>
    public MainViewModel(
        IVirtualSetScannerService? scanner = null,
        IVMixApiService? calnerelApi = null,
        IAppSettingsService? settingsService = null,
        IRecentUsageService? recentUsageService = null,
        ILicenseService? licenseService = null,
        IAccountService? accountService = null)
    {
        // The workspace manager and the default scanner are both given the same _packageService
        // instance.
        _workspaceManager = new VirtualSetTemporaryWorkspaceManager(_packageService);
        _scanner = scanner ?? new VirtualSetScannerService(_packageService);
        _settingsService = settingsService ?? new AppSettingsService();
        _recentUsageService = recentUsageService ?? new RecentUsageService();
        _licenseService = licenseService ?? new LicenseService();
        _accountService = accountService ?? new AccountService();
        _trialImportUsageService = new TrialImportUsageService(null, null);
        _calnerelInstallationLocator = new CalneRelInstallationLocator();
        // Settings are loaded once, and this same object is edited in place and passed back to
        // Save later in the constructor and by the account callbacks.
        _settings = _settingsService.Load();
        // The loaded SceneOrder may be null. It is replaced with an empty list so the loop below
        // and later writes always have a list.
        _settings.SceneOrder ??= new List<string>();
        // Blank entries are skipped when copying into _sceneOrder, but they stay in
        // _settings.SceneOrder itself.
        foreach (var path in _settings.SceneOrder.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            _sceneOrder.Add(path);
        }

        _licenseState = _licenseService.LoadOrCreateTrial();
        _accountSession = _accountService.LoadSession();
        // The `== true` comparison treats a null session as not valid. A local trial that wasn't
        // issued by the server is rebound to the logged-in account's id and creation time when the
        // session is valid, and the result replaces _licenseState.
        if (_accountSession?.IsValid(DateTime.UtcNow) == true &&
            _licenseState.Plan == LicensePlan.Trial &&
            _licenseState.IsServerIssued == false)
        {
            _licenseState = _licenseService.BindTrialToAccount(
                _accountSession.Account.AccountId,
                _accountSession.Account.CreatedAtUtc);
        }
        // This is read after the possible rebind, so the message describes the final license
        // state.
        _activationMessage = LicenseStatusDetailText;
        // Either an active license or a valid account session allows persistence. For example, an
        // expired trial with a valid session gives true, while an expired trial with no session
        // gives false, and both the workspace manager and the mount registry are then told to run
        // without persistence.
        var initialLicenseAccessPermitted = _licenseState.IsActive(DateTime.UtcNow) ||
            _accountSession?.IsValid(DateTime.UtcNow) == true;
        _workspaceManager.SetPersistenceEnabled(initialLicenseAccessPermitted);
        // OblevikMountRegistry.Shared is a static shared instance, so this setting applies to
        // every user of that registry, not just this view model.
        OblevikMountRegistry.Shared.SetPersistenceEnabled(initialLicenseAccessPermitted);
        // These flags record that the persistence decision has been made and which value was
        // applied.
        _licensePersistenceStateInitialized = true;
        _licensePersistenceActive = initialLicenseAccessPermitted;

        // The bundled template path is computed once and used as the fallback when no usable
        // library path is left.
        var bundledTemplatePath = GetBundledTemplateLibraryPath();
        var librarySettingsNeedSave = false;
        // With no stored library paths, the bundled template path becomes the only entry and the
        // settings are marked for saving.
        if (_settings.LibraryPaths.Count == 0)
        {
            _settings.LibraryPaths.Add(bundledTemplatePath);
            librarySettingsNeedSave = true;
        }
        else
        {
            // Blank paths are dropped and duplicates are removed case-insensitively, keeping the
            // first occurrence. For example, ["D:\Sets", "", "d:\sets"] becomes ["D:\Sets"].
            var normalizedLibraryPaths = _settings.LibraryPaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // If every stored path was blank, the cleaned list is empty, so the bundled template
            // path is used instead.
            if (normalizedLibraryPaths.Count == 0)
            {
                normalizedLibraryPaths.Add(bundledTemplatePath);
            }

            // The comparison ignores case, so a list that differs only in letter case is left
            // alone. In the example above, three entries against one differ, so the cleaned list
            // replaces the stored one and a save is requested.
            if (!normalizedLibraryPaths.SequenceEqual(_settings.LibraryPaths, StringComparer.OrdinalIgnoreCase))
            {
                _settings.LibraryPaths = normalizedLibraryPaths;
                librarySettingsNeedSave = true;
            }
        }

        // Settings are written here only when the library list was filled or cleaned, and at most
        // once.
        if (librarySettingsNeedSave)
        {
            _settingsService.Save(_settings);
        }

        // Blank URL settings fall back to built-in defaults held only in the fields; the stored
        // settings keep their blank values.
        _apiAddress = string.IsNullOrWhiteSpace(_settings.CalnerelApiUrl) ? "http://127.0.0.1:8088/api/" : _settings.CalnerelApiUrl;
        _licenseServerUrl = string.IsNullOrWhiteSpace(_settings.LicenseServerUrl) ? "https://api.license-server.example/" : _settings.LicenseServerUrl;
        // The locator's result, searched with the stored path as its input, wins. If the locator
        // finds nothing, the stored path is normalized and used, and it can still end up blank.
        _calnerelExecutablePath = _calnerelInstallationLocator.FindExecutable(_settings.CalnerelExecutablePath) ?? NormalizeExecutablePath(_settings.CalnerelExecutablePath);
        // A blank executable path selects the in-progress detection text, and a found path selects
        // the text that includes that path.
        _calnerelInstallationStatusText = string.IsNullOrWhiteSpace(_calnerelExecutablePath) ? "正在检测 calneRel 安装路径..." : $"已找到 calneRel：{_calnerelExecutablePath}";
        _defaultImportTarget = string.IsNullOrWhiteSpace(_settings.DefaultImportTarget) ? "Preview" : _settings.DefaultImportTarget;
        _autoCloseAddInput = _settings.AutoCloseAddInput;
        _autoSwitchAfterImport = _settings.AutoSwitchAfterImport;
        _darkTheme = _settings.DarkTheme;
        // Only a stored language of "en-US", compared case-insensitively, turns English on. Null
        // or any other value leaves _isEnglish false.
        _isEnglish = string.Equals(_settings.Language, "en-US", StringComparison.OrdinalIgnoreCase);
        _isSidebarLicenseCardVisible = _settings.ShowSidebarLicenseCard;
        _enableFolderWatcher = _settings.EnableFolderWatcher;
        // Full-disk scanning always starts off and is not restored from settings.
        _enableFullDiskVirtualSetScan = false;
        // The stored interval, log mode and thumbnail size pass through helpers that turn them
        // into the option strings offered below.
        _selectedAutoScanInterval = FormatScanInterval(_settings.AutoScanIntervalSeconds);
        _selectedLogMode = NormalizeLogMode(_settings.LogMode);
        _selectedViewSize = NormalizeViewSize(_settings.ThumbnailSize);
        // A blank stored title gets the default title; a non-blank one is trimmed.
        _sidebarCatalogTitle = string.IsNullOrWhiteSpace(_settings.SidebarCatalogTitle) ? "3D场景库" : _settings.SidebarCatalogTitle.Trim();
        _isSidebarCatalogExpanded = _settings.SidebarCatalogExpanded;
        // A non-positive stored height takes the default, and the result is then clamped. For
        // example, 0 becomes 600, 1200 becomes 900, and 100 becomes 240.
        _sceneLibraryPanelHeight = Math.Clamp(_settings.SceneLibraryPanelHeight <= 0 ? 600 : _settings.SceneLibraryPanelHeight, 240, 900);
        // The same pattern applies here with a default of 120 and a range of 72 to 420. For
        // example, 0 becomes 120 and 50 becomes 72.
        _materialLibraryPanelHeight = Math.Clamp(_settings.MaterialLibraryPanelHeight <= 0 ? 120 : _settings.MaterialLibraryPanelHeight, 72, 420);
        _isMaterialLibraryExpanded = _settings.MaterialLibraryExpanded;
        // Tag list height defaults to 220 when not positive and is kept within 120 to 360. For
        // example, 500 becomes 360.
        _sidebarTagsListHeight = Math.Clamp(_settings.SidebarTagsListHeight <= 0 ? 220 : _settings.SidebarTagsListHeight, 120, 360);
        // The default API service is created after the address fields are set and is given
        // AppendLog, so its messages go into the same log as the view model's.
        _calnerelApi = calnerelApi ?? new CalneRelApiService(
            AppendLog,
            ApiAddress);
        // This is a static event, so the subscription keeps this instance reachable until the
        // handler is removed.
        ProtectedDriveSecurityEventMonitor.ExportDetected += OnProtectedExportDetected;
        // Protected scenes are registered with the calneRel API only when their configuration is first
        // accessed, not during scanning. The log shows the name of the folder that holds the
        // configuration file.
        _workspaceManager.ProtectedConfigAccessed = configPath =>
        {
            _calnerelApi.RegisterProtectedVirtualSet(configPath);
            AppendLog(
                "INFO",
                $"已按需登记受保护场景：{Path.GetFileName(Path.GetDirectoryName(configPath))}");
        };

        // The window title is fixed and doesn't come from settings.
        Title = "calneRel Virtual Set Manager";
        VersionText = GetApplicationVersionText();
        // The "library" id here is the one selected by default further down.
        NavigationItems = new ObservableCollection<NavigationItem>
        {
            new() { Id = "home", Title = "Home", IconGlyph = "H" },
            new() { Id = "library", Title = "Library", IconGlyph = "L" },
            new() { Id = "materials", Title = "Materials", IconGlyph = "M" },
            new() { Id = "favorites", Title = "Favorites", IconGlyph = "F" },
            new() { Id = "recent", Title = "Recent", IconGlyph = "R" },
            new() { Id = "settings", Title = "Settings", IconGlyph = "S" }
        };
        // The license page gets a license snapshot and the logged-in flag as they are at this
        // moment. Its login and register actions only write a log entry.
        LicensePageViewModel = new LicenseViewModel(
            BuildLicenseInfo(),
            IsAccountLoggedIn,
            () => AppendLog("INFO", "登录入口已预留。"),
            () => AppendLog("INFO", "注册入口已预留。"),
            OpenPricingPage,
            () => OnOpenLicenseAsync());
        // LicenseServerUrl is passed as a getter, so the account center reads the current value on
        // each call, while the session and license info are passed as values taken now. The last
        // two delegates read the last activation code from settings and store a new one with a
        // silent save.
        AccountCenterViewModel = new AccountCenterViewModel(
            _accountService,
            new RememberedLoginService(),
            new AccountAvatarService(),
            () => LicenseServerUrl,
            _accountSession,
            BuildLicenseInfo(),
            OnAccountSessionChanged,
            () =>
            {
                // Closing from the account center hides both the logged-out user menu and the
                // logged-in account menu.
                IsUserMenuOpen = false;
                IsAccountMenuOpen = false;
            },
            ActivateLicenseFromAccountAsync,
            OpenPricingPage,
            LoadLicenseDevicesFromAccountAsync,
            UnbindLicenseDeviceFromAccountAsync,
            OpenSupportFromAccount,
            OnAccountRegistrationSucceeded,
            ShouldShowAutomaticUpdatePrompt,
            MarkAutomaticUpdatePromptShown,
            () => _settings.LastKnownActivationCode,
            code =>
            {
                _settings.LastKnownActivationCode = code;
                SaveSettingsSilently();
            });
        // These collections start empty and are filled by the load and scan calls.
        VirtualSets = new RangeObservableCollection<VirtualSet>();
        MaterialAssets = new RangeObservableCollection<MaterialAsset>();
        MaterialCategories = new ObservableCollection<SidebarListItem>();
        MaterialTypeFilters = new ObservableCollection<string>
        {
            MaterialTypeAllText,
            MaterialTypeImageText,
            MaterialTypeVideoText
        };
        // Pricing plans are copied from the license service once, at construction.
        PricingPlans = new ObservableCollection<PricingPlan>(_licenseService.PricingPlans);
        HotScenes = new ObservableCollection<VirtualSet>();
        RecentScenes = new ObservableCollection<VirtualSet>();
        HomeTagSummaries = new ObservableCollection<HomeTagSummary>();
        LogEntries = new ObservableCollection<LogEntry>();
        // The first startup log entry is written only after LogEntries exists.
        AppendLog("INFO", "evvoVel 已启动。");
        ImportBundledTemplateKeyIfPresent();
        // Blank tags are dropped and the rest are normalized for display before duplicates are
        // removed case-insensitively. Spellings that normalize to the same text, such as "News"
        // and "news", therefore become one tag.
        AvailableTags = new ObservableCollection<string>(_settings.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(NormalizeDisplayTag)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        SelectedSidebarTags = new ObservableCollection<string>();
        // "all" and "materials" have no FilterLabel; every other entry's FilterLabel equals its
        // Title. Ids and texts don't match by name: "general" shows the virtual conference text
        // and "greenscreen" shows the general text. Anything keyed on a category must use its Id,
        // not its title.
        SidebarCategories = new ObservableCollection<SidebarListItem>
        {
            new()
            {
                Id = "all",
                Title = SidebarCategoryAllText,
                DotBrushKey = "Brush.Selection",
                IconGlyph = "CategoryAll",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "materials",
                Title = ToolbarFilterMaterialsText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "MaterialAll",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "general",
                Title = SidebarCategoryVirtualConferenceText,
                FilterLabel = SidebarCategoryVirtualConferenceText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryVirtualConference",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "conference",
                Title = SidebarCategoryPartyText,
                FilterLabel = SidebarCategoryPartyText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryConference",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "news",
                Title = SidebarCategoryNewsText,
                FilterLabel = SidebarCategoryNewsText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryNews",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "sports",
                Title = SidebarCategorySportsText,
                FilterLabel = SidebarCategorySportsText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategorySports",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "interview",
                Title = SidebarCategoryInterviewText,
                FilterLabel = SidebarCategoryInterviewText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryInterview",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "ecommerce",
                Title = SidebarCategoryEcommerceText,
                FilterLabel = SidebarCategoryEcommerceText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryEcommerce",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "medical",
                Title = SidebarCategoryMedicalText,
                FilterLabel = SidebarCategoryMedicalText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryLiveConnection",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "outdoor",
                Title = SidebarCategoryOutdoorText,
                FilterLabel = SidebarCategoryOutdoorText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryDouyinEducation",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "greenscreen",
                Title = SidebarCategoryGeneralText,
                FilterLabel = SidebarCategoryGeneralText,
                DotBrushKey = "Brush.Selection",
                IconGlyph = "CategoryCampusRecruiting",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "outdoor-special",
                Title = SidebarCategoryOutdoorSpecialText,
                FilterLabel = SidebarCategoryOutdoorSpecialText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryOutdoorSpecial",
                Kind = SidebarListItemKind.Category
            },
            new()
            {
                Id = "premium-course",
                Title = SidebarCategoryPremiumCourseText,
                FilterLabel = SidebarCategoryPremiumCourseText,
                DotBrushKey = "Brush.Accent",
                IconGlyph = "CategoryPremiumCourse",
                Kind = SidebarListItemKind.Category
            }
        };
        // The saved order is applied first, and then every category in the final order is
        // subscribed.
        ApplySidebarCategoryOrder();
        foreach (var category in SidebarCategories)
        {
            SubscribeSidebarCategory(category);
        }

        // The collection is created empty and then filled by RefreshCategoryItems.
        CategoryItems = new ObservableCollection<CategoryItem>();
        RefreshCategoryItems();
        // The "new" and "hot" quick tags use localized text properties, while "favorite" and
        // "recent" have fixed English titles.
        SidebarQuickTags = new ObservableCollection<SidebarListItem>
        {
            new()
            {
                Id = "new",
                Title = QuickTagNewText,
                DotBrushKey = "Brush.Success",
                Kind = SidebarListItemKind.QuickTag
            },
            new()
            {
                Id = "hot",
                Title = QuickTagHotText,
                DotBrushKey = "Brush.Error",
                Kind = SidebarListItemKind.QuickTag
            },
            new()
            {
                Id = "favorite",
                Title = "Favorite",
                DotBrushKey = "Brush.Warning",
                Kind = SidebarListItemKind.QuickTag
            },
            new()
            {
                Id = "recent",
                Title = "Recent",
                DotBrushKey = "Brush.Accent",
                Kind = SidebarListItemKind.QuickTag
            }
        };
        TagFilterOptions = new ObservableCollection<string>();
        // The toolbar filters mix fixed strings with localized properties, and the saved filter
        // order is applied right after.
        SceneToolbarFilters = new ObservableCollection<string>
        {
            "全部",
            ToolbarFilterPremiumText,
            "我的场景",
            ToolbarFilterFavoriteText,
            ToolbarFilterRecentText,
            ToolbarFilterHotText,
            ToolbarFilterLatestText
        };
        ApplySceneToolbarFilterOrder();
        // Page sizes are kept as strings because they are offered as option text.
        ScenePageSizeOptions = new ObservableCollection<string>
        {
            "12",
            "16",
            "24",
            "32"
        };
        ScenePageButtons = new ObservableCollection<ScenePaginationButton>();
        // LibraryPaths is copied from the already cleaned settings list, again skipping blanks.
        LibraryPaths = new ObservableCollection<string>(_settings.LibraryPaths.Where(path => !string.IsNullOrWhiteSpace(path)));
        // A null material path list is treated as empty. The default path is added when nothing
        // usable remains, so MaterialLibraryPaths[0] below always exists.
        MaterialLibraryPaths = new ObservableCollection<string>((_settings.MaterialLibraryPaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path)));
        if (MaterialLibraryPaths.Count == 0)
        {
            MaterialLibraryPaths.Add(DefaultMaterialLibraryPath);
        }

        _newMaterialLibraryPathText = MaterialLibraryPaths[0];
        _myScenesScanPath = NormalizeOptionalPath(_settings.MyScenesScanPath);
        // If no personal scan path is stored, the installed calneRel virtual sets folder is used, and
        // that can also come back empty.
        if (string.IsNullOrWhiteSpace(_myScenesScanPath))
        {
            // The installed-folder fallback is normalized the same way as the stored path.
            _myScenesScanPath = NormalizeOptionalPath(CalneRelVirtualSetsLocator.GetInstalledVirtualSetsRoot());
        }

        // Any library entry equal to the My Scenes path, ignoring case, is removed, which keeps
        // that folder out of the library list; this removal isn't written back to settings here.
        // ToList takes a copy first, because removing from the collection while enumerating it
        // would throw.
        foreach (var personalPath in LibraryPaths
            .Where(path => string.Equals(path, _myScenesScanPath, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            LibraryPaths.Remove(personalPath);
        }

        // If that removal emptied the list, the bundled template path is added back. For example,
        // a library list of [X] with My Scenes set to X becomes [], then [bundled].
        if (LibraryPaths.Count == 0)
        {
            LibraryPaths.Add(GetBundledTemplateLibraryPath());
        }

        // The handler is attached only now, so the startup removals and additions above don't
        // raise it.
        LibraryPaths.CollectionChanged += OnLibraryPathsCollectionChanged;

        // The path text box starts with the first path that isn't the bundled template, then falls
        // back to any first path, and then to the scanner's default.
        _newLibraryPathText = LibraryPaths.FirstOrDefault(path => !IsBundledTemplateLibraryPath(path))
            ?? LibraryPaths.FirstOrDefault()
            ?? _scanner.DefaultLibraryPath;
        SortOptions = new ObservableCollection<string>
        {
            SortNameText,
            "Recent",
            "Favorite"
        };
        ViewSizeOptions = new ObservableCollection<string>
        {
            ViewLargeText,
            ViewMediumText,
            ViewSmallText
        };
        ImportTargetOptions = new ObservableCollection<string>
        {
            "Preview",
            "Program"
        };
        AutoScanIntervalOptions = new ObservableCollection<string>
        {
            "Off",
            "30s",
            "1m",
            "5m"
        };
        LogModeOptions = new ObservableCollection<string>
        {
            LogModeSimpleText,
            LogModeDebugText
        };
        // Stored favorites, tags, metadata, recent, hot and cached scenes are loaded after all
        // collections exist. The tag filter options are rebuilt after the tags are loaded, and the
        // view size is applied last.
        LoadFavorites();
        LoadSceneTags();
        LoadSceneMeta();
        LoadRecent();
        LoadHotScenes();
        LoadSceneCache();
        RefreshTagFilterOptions();
        ApplyViewSize();

        CalneRelStatus = new CalneRelConnectionStatus
        {
            Host = new Uri(_calnerelApi.BaseUrl).Authority
        };

        // The backing fields are written directly, so the property setters don't run during
        // construction. If no "library" item exists, the first navigation item is used.
        _selectedNavigation = NavigationItems.FirstOrDefault(item => item.Id == "library") ?? NavigationItems[0];
        // This is null if no "all" category exists; the list built above contains one.
        _selectedSidebarCategory = SidebarCategories.FirstOrDefault(item => item.Id == "all");

        // Opening a scene is blocked while an import runs. As with the other commands, the
        // can-execute check runs again whenever the UI requeries it.
        OpenVirtualSetCommand = new RelayCommand(
            async parameter => await OnOpenVirtualSetAsync(parameter),
            parameter => parameter is VirtualSet && !IsImporting);
        // A cloud scene is opened only when the download reports success. The command is offered
        // only for cloud scenes not yet downloaded, and only while no import or other download is
        // running.
        DownloadCloudSceneCommand = new RelayCommand(
            async parameter =>
            {
                // A scene the user downloads is opened once it is on disk.
                if (await DownloadCloudSceneAsync(parameter as VirtualSet))
                {
                    await OnOpenVirtualSetAsync(parameter);
                }
            },
            parameter => parameter is VirtualSet cloudScene &&
                cloudScene.IsCloudScene &&
                !cloudScene.IsCloudSceneDownloaded &&
                !IsImporting &&
                !IsDownloadingAnyScene);
        ClearSceneSearchCommand = new RelayCommand(_ =>
        {
            SearchText = string.Empty;
        });
        // Bulk download also waits until the cloud scene prompt is closed.
        DownloadPendingCloudScenesCommand = new RelayCommand(
            async _ => await DownloadAllPendingCloudScenesAsync(),
            _ => HasPendingCloudScenes && !IsImporting && !IsDownloadingAnyScene && !_isCloudScenePromptOpen);
        HideDownloadPanelCommand = new RelayCommand(_ =>
        {
            IsDownloadPanelVisible = false;
        });
        ShowDownloadPanelCommand = new RelayCommand(_ =>
        {
            // The panel can be reopened only while a download is running and there is a scene to
            // show in it.
            IsDownloadPanelVisible = true;
        }, _ => CurrentDownloadPanelScene is not null && IsDownloadingAnyScene);
        // The selected scene goes to Preview asynchronously, while Program import below is
        // synchronous. Both need a selection and no running import.
        ImportSelectedPreviewCommand = new RelayCommand(
            async _ => await OnImportToPreviewAsync(SelectedVirtualSet),
            _ => SelectedVirtualSet is not null && !IsImporting);
        // Animation and background imports also require the scene to have files of that kind and
        // CanImportVirtualSet to allow it.
        ImportAnimationCommand = new RelayCommand(
            async parameter => await OnImportAnimationAsync(parameter),
            parameter => parameter is VirtualSet item && item.HasAnimationFiles && !IsImporting && CanImportVirtualSet(item));
        ImportBackgroundCommand = new RelayCommand(
            async parameter => await OnImportBackgroundAsync(parameter),
            parameter => parameter is VirtualSet item && item.HasBackgroundFiles && !IsImporting && CanImportVirtualSet(item));
        ImportSelectedProgramCommand = new RelayCommand(
            _ => OnImportToProgram(SelectedVirtualSet),
            _ => SelectedVirtualSet is not null && !IsImporting);
        // Copy and clear are available only when the log has entries; a single entry can be copied
        // as a LogEntry or as a string.
        CopyLogsCommand = new RelayCommand(OnCopyLogs, _ => LogEntries.Count > 0);
        CopyLogEntryCommand = new RelayCommand(OnCopyLogEntry, parameter => parameter is LogEntry or string);
        ClearLogsCommand = new RelayCommand(OnClearLogs, _ => LogEntries.Count > 0);
        ToggleConsoleCommand = new RelayCommand(_ => IsConsoleExpanded = !IsConsoleExpanded);
        RefreshLibraryCommand = new RelayCommand(
            async _ => await ScanVirtualSetsAsync("Manual refresh"));
        RefreshCalneRelStatusCommand = new RelayCommand(async _ => await OnRefreshCalneRelStatusCommandAsync());
        DisconnectCalneRelCommand = new RelayCommand(OnDisconnectCalneRel);
        LaunchCalneRelCommand = new RelayCommand(
            async _ => await OnLaunchCalneRelAsync(),
            _ => !IsLaunchingCalneRel);
        // Each of these toggles first closes the license center and the other popups it names,
        // then flips its own flag.
        ToggleNotificationCenterCommand = new RelayCommand(_ =>
        {
            CloseLicenseCenter();
            IsSettingsQuickMenuOpen = false;
            IsHelpMenuOpen = false;
            IsAccountMenuOpen = false;
            IsNotificationCenterOpen = !IsNotificationCenterOpen;
        });
        MarkNotificationsReadCommand = new RelayCommand(_ => UnreadNotificationCount = 0);
        ViewAllNotificationsCommand = new RelayCommand(_ =>
        {
            UnreadNotificationCount = 0;
            IsNotificationCenterOpen = false;
            AppendLog("INFO", "All notifications viewed.");
        });
        ToggleSettingsMenuCommand = new RelayCommand(_ =>
        {
            CloseLicenseCenter();
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsNotificationCenterOpen = false;
            IsHelpMenuOpen = false;
            IsHelpCenterOpen = false;
            IsSettingsQuickMenuOpen = !IsSettingsQuickMenuOpen;
        });
        ToggleHelpMenuCommand = new RelayCommand(_ =>
        {
            CloseLicenseCenter();
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsNotificationCenterOpen = false;
            IsSettingsQuickMenuOpen = false;
            IsHelpMenuOpen = !IsHelpMenuOpen;
        });
        // When logged out, the first click refreshes the license info, opens the account center at
        // its login section inside the user menu, and a second click closes it. When logged in,
        // the user menu is forced closed and the account menu toggles instead.
        ToggleUserMenuCommand = new RelayCommand(_ =>
        {
            CloseLicenseCenter();
            IsNotificationCenterOpen = false;
            IsSettingsQuickMenuOpen = false;
            IsHelpMenuOpen = false;
            if (!IsAccountLoggedIn)
            {
                if (IsUserMenuOpen)
                {
                    IsUserMenuOpen = false;
                    return;
                }

                AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
                AccountCenterViewModel.SelectSection("login");
                IsAccountMenuOpen = false;
                IsUserMenuOpen = true;
                return;
            }

            IsUserMenuOpen = false;
            IsAccountMenuOpen = !IsAccountMenuOpen;
        });
        // Profile, license and tickets sections are offered only to a logged-in account. The
        // feedback tickets command below opens the tickets section without that check.
        OpenAccountProfileCommand = new RelayCommand(
            _ => OpenAccountCenterSection("profile"),
            _ => IsAccountLoggedIn);
        OpenAccountLicenseCommand = new RelayCommand(
            _ => OpenAccountCenterSection("license"),
            _ => IsAccountLoggedIn);
        OpenAccountTicketsCommand = new RelayCommand(
            _ => OpenAccountCenterSection("tickets"),
            _ => IsAccountLoggedIn);
        // Opening the update view also starts an update check.
        OpenSoftwareUpdateCommand = new RelayCommand(async _ => await OpenAndCheckSoftwareUpdateAsync());
        OpenOfficialWebsiteCommand = new RelayCommand(_ => OpenOfficialWebsite());
        LogoutAccountCommand = new RelayCommand(
            async _ => await LogoutAccountAsync(),
            _ => IsAccountLoggedIn);
        SelectSystemSettingsSectionCommand = new RelayCommand(OnSelectSystemSettingsSection);
        ToggleNewGlobalTagPopupCommand = new RelayCommand(_ =>
        {
            IsNewGlobalTagPopupOpen = !IsNewGlobalTagPopupOpen;
        });
        // The new-tag text is cleared on every toggle, both opening and closing, and the popup
        // needs a selected scene.
        ToggleSceneTagPopupCommand = new RelayCommand(_ =>
        {
            NewSceneTagText = string.Empty;
            IsSceneTagPopupOpen = !IsSceneTagPopupOpen;
        }, _ => SelectedVirtualSet is not null);
        AddSidebarCategoryCommand = new RelayCommand(OnAddSidebarCategory);
        // The "all" check is case-sensitive, while "materials" is compared ignoring case. Both
        // fixed categories can be neither deleted nor renamed.
        DeleteSidebarCategoryCommand = new RelayCommand(OnDeleteSidebarCategory, parameter =>
            parameter is SidebarListItem item &&
            item.Id != "all" &&
            !string.Equals(item.Id, "materials", StringComparison.OrdinalIgnoreCase));
        BeginRenameSidebarCatalogCommand = new RelayCommand(_ => BeginRenameSidebarCatalog());
        CommitRenameSidebarCatalogCommand = new RelayCommand(_ => CommitRenameSidebarCatalog(), _ => IsSidebarCatalogEditing);
        CancelRenameSidebarCatalogCommand = new RelayCommand(_ => CancelRenameSidebarCatalog(), _ => IsSidebarCatalogEditing);
        BeginRenameSidebarCategoryCommand = new RelayCommand(OnBeginRenameSidebarCategory, parameter =>
            parameter is SidebarListItem item &&
            item.Id != "all" &&
            !string.Equals(item.Id, "materials", StringComparison.OrdinalIgnoreCase));
        CommitRenameSidebarCategoryCommand = new RelayCommand(OnCommitRenameSidebarCategory, parameter =>
            parameter is SidebarListItem item && item.IsEditing);
        CancelRenameSidebarCategoryCommand = new RelayCommand(OnCancelRenameSidebarCategory, parameter =>
            parameter is SidebarListItem item && item.IsEditing);
        BeginRenameVirtualSetCommand = new RelayCommand(OnBeginRenameVirtualSet, parameter => parameter is VirtualSet);
        CommitRenameVirtualSetCommand = new RelayCommand(
            OnCommitRenameVirtualSet,
            parameter => parameter is VirtualSet virtualSet && virtualSet.IsEditingName);
        CancelRenameVirtualSetCommand = new RelayCommand(
            OnCancelRenameVirtualSet,
            parameter => parameter is VirtualSet virtualSet && virtualSet.IsEditingName);
        ShowSettingsCommand = new RelayCommand(OnShowSettings);
        ShowHelpCommand = new RelayCommand(OnOpenHelpCenter);
        OpenSupportFromLicenseCommand = new RelayCommand(_ => OpenHelpCenter("support"));
        AboutCommand = new RelayCommand(_ => OpenHelpCenter("about"));
        SelectHelpSectionCommand = new RelayCommand(OnSelectHelpSection);
        // Only absolute http or https links are enabled.
        OpenHelpLinkCommand = new RelayCommand(
            OnOpenHelpLink,
            parameter => parameter is string url &&
                Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                uri.Scheme is "http" or "https");
        CloseSettingsDialogCommand = new RelayCommand(_ => IsSettingsMenuOpen = false);
        CloseHelpCenterCommand = new RelayCommand(_ => CloseHelpCenter());
        // The document origin is captured before switching views. A parameter of "agreement", in
        // any case, selects the agreement title, and any other value selects the manual title. The
        // help center stays open underneath, and the privacy dialog is closed so only one document
        // shows.
        OpenUserManualDialogCommand = new RelayCommand(parameter =>
        {
            CaptureHelpDocumentOrigin();
            UserManualDialogTitle = string.Equals(
                parameter as string,
                "agreement",
                StringComparison.OrdinalIgnoreCase)
                    ? "用户协议"
                    : "用户手册";
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsHelpMenuOpen = false;
            IsHelpCenterOpen = true;
            IsPrivacyPolicyDialogOpen = false;
            IsUserManualDialogOpen = true;
        });
        CloseUserManualDialogCommand = new RelayCommand(_ => CloseHelpDocumentDialog(false));
        // This mirrors the manual dialog: the origin is captured and the help center is kept open,
        // but the manual dialog is closed.
        OpenPrivacyPolicyDialogCommand = new RelayCommand(_ =>
        {
            CaptureHelpDocumentOrigin();
            IsUserMenuOpen = false;
            IsAccountMenuOpen = false;
            IsHelpMenuOpen = false;
            IsHelpCenterOpen = true;
            IsUserManualDialogOpen = false;
            IsPrivacyPolicyDialogOpen = true;
        });
        ClosePrivacyPolicyDialogCommand = new RelayCommand(_ => CloseHelpDocumentDialog(isPrivacyPolicy: true));
        // Copying needs a non-blank string parameter.
        CopySupportContactCommand = new RelayCommand(
            OnCopySupportContact,
            parameter => parameter is string text && !string.IsNullOrWhiteSpace(text));
        OpenSupportWechatQrCommand = new RelayCommand(_ => OnOpenSupportWechatQr());
        JoinSupportQqGroupCommand = new RelayCommand(_ => OnJoinSupportQqGroup());
        OpenFeedbackTicketsCommand = new RelayCommand(_ => OpenAccountCenterSection("tickets"));
        SetThemeCommand = new RelayCommand(OnSetTheme);
        SetLanguageCommand = new RelayCommand(OnSetLanguage);
        ToggleSidebarLicenseCardCommand = new RelayCommand(_ =>
        {
            IsSidebarLicenseCardVisible = !IsSidebarLicenseCardVisible;
        });
        RestoreDefaultSettingsCommand = new RelayCommand(OnRestoreDefaultSettings);
        SelectLogModeCommand = new RelayCommand(OnSelectLogMode);
        ToggleSidebarTagCommand = new RelayCommand(OnToggleSidebarTag, parameter => parameter is string);
        SelectSidebarCategoryCommand = new RelayCommand(OnSelectSidebarCategory, parameter => parameter is SidebarListItem);
        SelectMaterialLibraryCommand = new RelayCommand(_ => OnSelectMaterialLibrary());
        ReturnToSceneLibraryCommand = new RelayCommand(_ => OnReturnToSceneLibrary());
        SelectMaterialCategoryCommand = new RelayCommand(OnSelectMaterialCategory, parameter => parameter is SidebarListItem);
        SelectAllMaterialsCommand = new RelayCommand(_ => OnSelectAllMaterials());
        // Manual rescans are blocked while a material scan is running.
        RefreshMaterialLibraryCommand = new RelayCommand(
            async _ => await ScanMaterialAssetsAsync("手动刷新"),
            _ => !IsMaterialScanning);
        // The file's existence is checked each time the command is queried, so a material deleted
        // from disk disables its import.
        ImportMaterialCommand = new RelayCommand(
            async parameter => await OnImportMaterialAsync(parameter),
            parameter => parameter is MaterialAsset asset && File.Exists(asset.FilePath) && !IsImporting);
        ActivateQuickTagCommand = new RelayCommand(OnActivateQuickTag, parameter => parameter is SidebarListItem);
        SelectHomeTagCommand = new RelayCommand(OnSelectHomeTag, parameter => parameter is HomeTagSummary or string);
        ShowMoreHotScenesCommand = new RelayCommand(OnShowMoreHotScenes);
        ShowRecentScenesCommand = new RelayCommand(OnShowRecentScenes);
        OpenSettingsPageCommand = new RelayCommand(OnOpenSettingsPage);
        OpenLicenseManagementCommand = new RelayCommand(OnOpenLicenseManagementPage);
        // These directory commands are disabled when the path is "-" or doesn't exist on disk.
        OpenLibraryDirectoryCommand = new RelayCommand(
            OnOpenLibraryDirectory,
            _ => PrimaryLibraryPath != "-" && Directory.Exists(PrimaryLibraryPath));
        OpenMyScenesDirectoryCommand = new RelayCommand(
            _ => OnOpenDirectory(MyScenesScanPath, "我的场景目录"),
            _ => !string.IsNullOrWhiteSpace(MyScenesScanPath) && Directory.Exists(MyScenesScanPath));
        OpenSystemLibraryDirectoryCommand = new RelayCommand(
            _ => OnOpenDirectory(PrimaryLibraryPath, "场景库目录"),
            _ => PrimaryLibraryPath != "-" && Directory.Exists(PrimaryLibraryPath));
        ApplyMaterialLibraryPathCommand = new RelayCommand(
            OnApplyMaterialLibraryPath,
            _ => !string.IsNullOrWhiteSpace(NewMaterialLibraryPathText));
        OpenMaterialLibraryDirectoryCommand = new RelayCommand(
            _ => OnOpenDirectory(NewMaterialLibraryPathText, "素材库目录"),
            _ => !string.IsNullOrWhiteSpace(NewMaterialLibraryPathText) && Directory.Exists(NewMaterialLibraryPathText));
        OpenLogDirectoryCommand = new RelayCommand(OnOpenLogDirectory);
        OpenLicenseCommand = new RelayCommand(async _ => await OnOpenLicenseAsync());
        // Activation needs non-blank input and no activation already in progress.
        ActivateLicenseCommand = new RelayCommand(
            async _ => await OnActivateLicenseAsync(true),
            _ => !_isActivatingLicense && !string.IsNullOrWhiteSpace(ActivationCodeInput));
        // All three purchase commands share the same guard, so starting one order disables the
        // others until it finishes.
        PurchaseTrialLicenseCommand = new RelayCommand(
            async _ => await OnCreateLicenseOrderAsync(LicensePlan.Trial),
            _ => !IsCreatingLicenseOrder);
        PurchaseMonthlyLicenseCommand = new RelayCommand(
            async _ => await OnCreateLicenseOrderAsync(LicensePlan.Monthly),
            _ => !IsCreatingLicenseOrder);
        PurchaseYearlyLicenseCommand = new RelayCommand(
            async _ => await OnCreateLicenseOrderAsync(LicensePlan.Yearly),
            _ => !IsCreatingLicenseOrder);
        OpenPricingPageCommand = new RelayCommand(_ => OpenPricingPage());
        // Refreshing needs a current order id.
        RefreshLicenseOrderCommand = new RelayCommand(
            async _ => await OnRefreshLicenseOrderAsync(),
            _ => !string.IsNullOrWhiteSpace(CurrentLicenseOrderId));
        ToggleLicenseCenterMaximizeCommand = new RelayCommand(_ =>
        {
            IsLicenseCenterMaximized = !IsLicenseCenterMaximized;
        });
        CloseLicenseDialogCommand = new RelayCommand(_ =>
        {
            CloseLicenseCenter();
        });
        CloseManualPaymentDialogCommand = new RelayCommand(_ =>
        {
            CloseManualPaymentDialog();
        });
        CloseTrialRequestDialogCommand = new RelayCommand(_ => IsTrialRequestDialogOpen = false);
        CloseLicenseActivationSuccessDialogCommand = new RelayCommand(_ =>
            IsLicenseActivationSuccessDialogOpen = false);
        // The recent, hot and favorite toggles take the scene as the parameter. Hot can also fall
        // back to the current selection.
        RemoveRecentSceneCommand = new RelayCommand(
            OnRemoveRecentScene,
            parameter => parameter is VirtualSet);
        ToggleHotSceneCommand = new RelayCommand(
            OnToggleHotScene,
            parameter => parameter is VirtualSet || SelectedVirtualSet is not null);
        ToggleFavoriteCommand = new RelayCommand(
            OnToggleFavorite,
            parameter => parameter is VirtualSet);
        SelectVirtualSetCommand = new RelayCommand(
            OnSelectVirtualSet,
            parameter => parameter is VirtualSet);
        NavigateScenePageCommand = new RelayCommand(OnNavigateScenePage);
        OpenFolderCommand = new RelayCommand(
            OnOpenFolder,
            parameter => parameter is VirtualSet);
        OpenSceneLocationCommand = new RelayCommand(
            OnOpenSceneLocation,
            CanOpenSceneLocation);
        // Setting a category or a tag acts on the selected scene. Adding a tag also needs
        // non-blank tag text.
        SetSelectedSceneCategoryCommand = new RelayCommand(
            OnSetSelectedSceneCategory,
            parameter => SelectedVirtualSet is not null && parameter is CategoryItem);
        AddSceneTagCommand = new RelayCommand(
            OnAddSceneTag,
            _ => SelectedVirtualSet is not null && !string.IsNullOrWhiteSpace(NewSceneTagText));
        RemoveSceneTagCommand = new RelayCommand(
            OnRemoveSceneTag,
            parameter => SelectedVirtualSet is not null && parameter is string);
        TestCalneRelConnectionCommand = new RelayCommand(
            async _ => await OnTestCalneRelConnectionAsync());
        DetectCalneRelInstallationCommand = new RelayCommand(async _ => await DetectCalneRelInstallationAsync(showReminder: true));
        SaveSettingsCommand = new RelayCommand(OnSaveSettings);
        AddLibraryPathCommand = new RelayCommand(
            OnAddLibraryPath,
            _ => !string.IsNullOrWhiteSpace(NewLibraryPathText));
        ApplyLibraryPathCommand = new RelayCommand(OnApplyLibraryPath);
        ApplyMyScenesPathCommand = new RelayCommand(OnApplyMyScenesPath);
        RemoveLibraryPathCommand = new RelayCommand(
            OnRemoveLibraryPath,
            parameter => parameter is string);
        ImportEncryptedPackageCommand = new RelayCommand(async _ => await OnImportEncryptedPackageAsync());
        // Encryption is blocked during imports or scans and needs the primary library folder to
        // exist.
        EncryptLibraryCommand = new RelayCommand(
            async _ => await OnEncryptLibraryAsync(),
            _ => !IsImporting && !IsScanning && Directory.Exists(PrimaryLibraryPath));
        ExportCurrentSceneListPdfCommand = new RelayCommand(
            async _ => await OnExportCurrentSceneListPdfAsync(),
            _ => !IsExportingScenePdf);
        AddGlobalTagCommand = new RelayCommand(OnAddGlobalTag, _ => !string.IsNullOrWhiteSpace(NewGlobalTagText));
        RemoveGlobalTagCommand = new RelayCommand(OnRemoveGlobalTag, parameter => parameter is string);
        // Sidebar categories are synced from the library only after every collection and command
        // exists. Distinct drops repeated items across the three lists so each gets SetLanguage
        // once with the language loaded from settings.
        SynchronizeSidebarCategoriesFromLibrary();
        foreach (var item in SidebarCategories.Concat(MaterialCategories).Concat(SidebarQuickTags).Distinct())
        {
            item.SetLanguage(IsEnglish);
        }
    }

}
