/*
 * Runs the manual cloud scene sync for the main view model, offers batch download of pending cloud
 * scenes after rapid repeat clicks, and declares the fields that hold the view model's state. The
 * sync command calls SyncCloudScenesManuallyAsync. That method takes a one-slot gate, then syncs
 * entitlements, refreshes the cloud catalog from the network, refreshes the premium quota and
 * re-checks scene access. If a batch click arrived during a successful run, it hands off to
 * OfferPendingCloudDownloadAsync. Four flags and a click tracker coordinate these steps and drive
 * the command's can-execute state. GetApplicationVersionText reduces the assembly's version
 * metadata to display text.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Forms;
using evvoVel.Controls;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// True only between taking the refresh gate and the finally block of a manual sync. While it
    /// is set, a new click is recorded and the method returns without starting a second run.
    /// </summary>
    private bool _isCloudSceneSyncing;
    /// <summary>
    /// Remembers that a batch click arrived while a sync was running. It is cleared when a run
    /// starts and when the batch offer begins, so only clicks made during the current run count.
    /// </summary>
    private bool _cloudBatchRequested;
    /// <summary>
    /// Set while the batch download offer is active. The command's can-execute predicate reads it,
    /// so the sync button stays disabled until the offer finishes.
    /// </summary>
    private bool _handlingCloudBatchPrompt;
    /// <summary>
    /// Set only after every step of a manual sync finishes without throwing. It is reset at the
    /// start of each run, so a failed or interrupted run never leads to a batch offer.
    /// </summary>
    private bool _lastCloudSyncSucceeded;
    /// <summary>
    /// Receives a timestamp for each click. Its RegisterClick result decides whether the click
    /// counts as a batch click, and it is reset around each batch offer.
    /// </summary>
    private readonly CloudSyncClickTracker _cloudSyncClicks = new();
    private const int StartupEncryptedSceneRestoreLimit = 3;
    public const string OfficialWebsiteUrl = "https://www.scenehub.example/";
    public const string PricingPageUrl = "https://www.scenehub.example/#pricing";

    /// <summary>
    /// The label changes while a sync runs. PropertyChanged for it is raised when the run starts
    /// and again in the finally block, so the label always returns to its idle text.
    /// </summary>
    public string CloudSceneSyncButtonText => _isCloudSceneSyncing ? "更新中…" : "更新";
    /// <summary>
    /// A new RelayCommand is built on each read of this property. Its can-execute check blocks the
    /// sync while a batch offer, an import or a scene download is in progress.
    /// CommandManager.InvalidateRequerySuggested is what prompts WPF to re-evaluate that check.
    /// </summary>
    public ICommand SyncCloudScenesCommand => new RelayCommand(async _ =>
    {
        await SyncCloudScenesManuallyAsync().ConfigureAwait(true);
    }, _ => !_handlingCloudBatchPrompt && !IsImporting && !IsDownloadingAnyScene);

    /// <summary>
    /// A batch click after a successful sync skips the network and goes straight to the download
    /// offer. Any other click starts a full sync, unless one is already running, in which case the
    /// click is recorded. Failures go to the log and a warning box, and the scenes already shown
    /// are kept.
    /// </summary>
    private async Task SyncCloudScenesManuallyAsync()
    {
        // EnsureAccountLogin runs first, so a call without a login does nothing at all, including
        // recording the click.
        if (!EnsureAccountLogin() || _handlingCloudBatchPrompt)
        {
            return;
        }
        // The click is recorded before the running-sync check. This lets clicks made during a sync
        // count toward a batch request. Environment.TickCount64 is a millisecond count that does
        // not jump when the wall clock changes.
        var isBatchClick = _cloudSyncClicks.RegisterClick(Environment.TickCount64);
        if (_isCloudSceneSyncing)
        {
            // The flag is combined with |= so a batch click is not lost when a later single click
            // arrives during the same run. The flag is checked only after the finally block.
            _cloudBatchRequested |= isBatchClick;
            return;
        }
        // The download offer needs a batch click and a last run that succeeded. After a failed
        // run, even a batch click starts a new sync instead of offering downloads.
        if (isBatchClick && _lastCloudSyncSucceeded)
        {
            await OfferPendingCloudDownloadAsync().ConfigureAwait(true);
            return;
        }
        // WaitAsync(0) does not wait. It returns false at once if the gate is held, and the user
        // is then told to try again. Every early return happens before the try block, so the gate
        // is released only on the path that actually took it.
        if (!await _cloudSceneRefreshGate.WaitAsync(0).ConfigureAwait(true))
        {
            ShowAppMessageBox("场景库正在同步，请稍后再试。", "同步场景", MessageBoxButton.OK, MessageBoxImage.Information, null, null);
            return;
        }
        _isCloudSceneSyncing = true;
        // Success is cleared before any work starts, so an exception in any later step leaves it
        // false.
        _lastCloudSyncSucceeded = false;
        _cloudBatchRequested = false;
        OnPropertyChanged(nameof(CloudSceneSyncButtonText));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // The session is captured once, so its token can be compared after each await to
            // detect that the account changed mid-sync.
            var session = _accountSession;
            if (session is not null)
            {
                try
                {
                    // Entitlement sync failures only add a warning to the log, and the catalog
                    // sync still goes ahead.
                    await SyncCloudEntitlementsAsync(session).ConfigureAwait(true);
                }
                catch (Exception entitlementException)
                {
                    AppendLog("WARN", "授权信息同步暂未完成，继续同步场景目录：" + entitlementException.Message);
                }
                // The check uses an ordinal token compare. If the account changed during the
                // entitlement await, the OperationCanceledException is caught by the outer catch
                // below, which logs it and shows the failure box.
                if (!string.Equals(_accountSession?.Token, session.Token, StringComparison.Ordinal))
                {
                    throw new OperationCanceledException("账号已切换，请重新同步场景。");
                }
            }
            // forceNetworkRefresh asks for a fresh catalog from the network as part of the manual
            // sync.
            await RefreshCloudSceneListOnlyAsync(forceNetworkRefresh: true).ConfigureAwait(true);
            await RefreshPremiumQuotaAsync().ConfigureAwait(true);
            if (session is not null)
            {
                // Scene access is refreshed only if the same account is still signed in. When the
                // token has changed, this step is skipped without an error and the run still
                // counts as successful.
                if (string.Equals(_accountSession?.Token, session.Token, StringComparison.Ordinal))
                {
                    try
                    {
                        // A failure here does not fail the sync. It is logged as a warning, and
                        // the log text says access will be verified again before use.
                        await SceneAccessService.RefreshAsync(_licenseServerUrl, session, forceRefresh: true).ConfigureAwait(true);
                    }
                    catch (Exception accessException)
                    {
                        AppendLog("WARN", "场景读取权益暂未同步完成，使用前会再次核实：" + accessException.Message);
                    }
                }
            }
            // Reached only if no step threw, so only a successful run can lead to a batch offer.
            _lastCloudSyncSucceeded = true;
            AppendLog("SUCCESS", "云端场景同步完成，未自动下载场景文件。");
            ActivationMessage = "云端场景同步完成。连续点击同步可查看批量下载提示。";
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "同步云端场景失败：" + ex.Message);
            ShowAppMessageBox("同步失败，已保留当前场景，请稍后重试。", "同步场景", MessageBoxButton.OK, MessageBoxImage.Warning, null, null);
        }
        finally
        {
            // The gate is released first, then the syncing flag is cleared and the UI is
            // refreshed. This runs on success and failure alike, so the button label and
            // can-execute state always reset.
            _cloudSceneRefreshGate.Release();
            _isCloudSceneSyncing = false;
            OnPropertyChanged(nameof(CloudSceneSyncButtonText));
            CommandManager.InvalidateRequerySuggested();
        }
        // This check runs after the finally block, so the sync state is already reset before the
        // offer. A batch click during a run that failed never triggers a download.
        if (_cloudBatchRequested && _lastCloudSyncSucceeded)
        {
            await OfferPendingCloudDownloadAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns without doing anything while another offer, an import or a scene download is active.
    /// Otherwise it sets the prompt flag, which disables the sync command, and downloads pending
    /// cloud scenes only when HasPendingCloudScenes is true.
    /// </summary>
    private async Task OfferPendingCloudDownloadAsync()
    {
        if (_handlingCloudBatchPrompt || IsImporting || IsDownloadingAnyScene)
        {
            return;
        }
        _handlingCloudBatchPrompt = true;
        _cloudBatchRequested = false;
        // The click tracker is reset before the offer, and again in the finally block, so clicks
        // from before or during the download cannot combine with a later click into a new batch.
        _cloudSyncClicks.Reset();
        CommandManager.InvalidateRequerySuggested();
        try
        {
            if (HasPendingCloudScenes)
            {
                await DownloadAllPendingCloudScenesAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            // The finally block clears the prompt flag and re-queries commands even if the
            // download throws, so the sync button cannot stay disabled.
            _handlingCloudBatchPrompt = false;
            _cloudSyncClicks.Reset();
            CommandManager.InvalidateRequerySuggested();
        }
    }
    /// <summary>
    /// These values are the initial and "all" settings of the tag, sort and view-size fields
    /// declared below. They are fixed strings, not localized text.
    /// </summary>
    private const string AllTagsText = "All";
    private const string SortNameText = "Name";
    private const string SortRecentText = "Recent";
    private const string SortFavoriteText = "Favorite";
    private const string ViewLargeText = "Large";
    private const string ViewMediumText = "Medium";
    private const string ViewSmallText = "Small";
    /// <summary>
    /// These are the sidebar category labels. SidebarCategoryAllText is also the starting value of
    /// _selectedSidebarCategoryFilter.
    /// </summary>
    private const string SidebarCategoryAllText = "全部场景";
    private const string SidebarCategoryGeneralText = "校园招聘";
    private const string SidebarCategoryPartyText = "党建政务";
    private const string SidebarCategoryVirtualConferenceText = "虚拟发布会";
    private const string SidebarCategoryNewsText = "新闻演播";
    private const string SidebarCategorySportsText = "体育电竞";
    private const string SidebarCategoryEcommerceText = "电商直播";
    private const string SidebarCategoryOutdoorText = "抖音热门";
    private const string SidebarCategoryOutdoorSpecialText = "户外特殊";
    private const string SidebarCategoryMedicalText = "直播连线";
    private const string SidebarCategoryInterviewText = "企业访谈";
    private const string SidebarCategoryPremiumCourseText = "精品课程";
    private const string QuickTagNewText = "New";
    private const string QuickTagHotText = "Hot";
    private const string QuickTagFavoriteText = "Favorite";
    private const string QuickTagRecentText = "Recent";
    /// <summary>
    /// These are the toolbar filter labels. ToolbarFilterAllText is the starting value of
    /// _selectedSceneToolbarFilter.
    /// </summary>
    private const string ToolbarFilterAllText = "全部";
    private const string ToolbarFilterMyScenesText = "我的场景";
    private const string ToolbarFilterLatestText = "最新场景";
    private const string ToolbarFilterMaterialsText = "直播素材";
    private const string ToolbarFilterHotText = "热门推荐";
    private const string ToolbarFilterFavoriteText = "我的收藏";
    private const string ToolbarFilterRecentText = "最近使用";
    private const string ToolbarFilterNewsText = "News";
    private const string ToolbarFilterSportsText = "Sports";
    private const string ToolbarFilterWeatherText = "Weather";
    private const string ToolbarFilterTechText = "Tech";
    private const string ToolbarFilterEducationText = "Education";
    private const string ToolbarFilterGeneralText = "General";
    private const string ToolbarFilterPremiumText = "精品场景";
    /// <summary>
    /// The "all" entries for material category and material type are the starting values of the two
    /// material filter fields.
    /// </summary>
    private const string MaterialCategoryAllText = "全部";
    private const string MaterialTypeAllText = "全部类型";
    private const string MaterialTypeImageText = "图片";
    private const string MaterialTypeVideoText = "视频";
    private const string UnclassifiedMaterialText = "未分类素材";
    /// <summary>
    /// This fixed absolute path on the D: drive is the built-in default for the material library
    /// location.
    /// </summary>
    private const string DefaultMaterialLibraryPath = @"D:\Program Files\calneRel Virtual Set Manager\Material";
    private const string LogModeSimpleText = "简洁模式";
    private const string LogModeDebugText = "调试模式";
    private const string BundledTemplateDirectoryName = "SceneTemplates";
    private const string MyScenesDirectoryName = "我的场景";
    private const string BundledTemplateKeyFileName = "evvoVel.rsvkey";
    private const int DefaultSidebarCategoryOrderVersion = 6;
    private const bool PromptBeforeReusingExistingVirtualSet = false;
    private const int TrialDailyImportLimit = 5;

    private readonly IVirtualSetScannerService _scanner;
    private readonly IRsvsPackageService _packageService = new RsvsPackageService();
    private readonly VirtualSetTemporaryWorkspaceManager _workspaceManager;
    private readonly IAppSettingsService _settingsService;
    private readonly IRecentUsageService _recentUsageService;
    private readonly ILicenseService _licenseService;
    private readonly LicenseApiClient _licenseApiClient = new();
    private readonly ClientAnnouncementService _clientAnnouncementService = new();
    private readonly IAccountService _accountService;
    private readonly TrialImportUsageService _trialImportUsageService;
    private readonly CalneRelInstallationLocator _calnerelInstallationLocator;
    private readonly PremiumDownloadHistoryService _premiumDownloads = new();
    /// <summary>
    /// Each SemaphoreSlim here is created with one slot and a maximum of one, so at most one caller
    /// holds a given gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _premiumSelectionGate = new(1, 1);
    private readonly ApplicationLogFileService _logFileService = new();
    private readonly List<VirtualSet> _allVirtualSets = [];
    private readonly List<VirtualSet> _filteredVirtualSets = [];
    /// <summary>
    /// The filter result caches use ordinal, case-sensitive keys.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<VirtualSet>> _sceneFilterCache = new(StringComparer.Ordinal);
    private readonly List<string> _sceneOrder = [];
    private readonly List<MaterialAsset> _allMaterialAssets = [];
    private readonly List<MaterialAsset> _filteredMaterialAssets = [];
    private readonly Dictionary<string, IReadOnlyList<MaterialAsset>> _materialFilterIndex = new(StringComparer.Ordinal);
    private readonly ObservableCollection<SidebarListItem> _materialToolbarCategories = [];
    /// <summary>
    /// Favorites, tags and category maps use case-insensitive keys, so scene names and paths that
    /// differ only in letter case share one entry.
    /// </summary>
    private readonly HashSet<string> _favoriteNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _sceneTags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _sceneCategoriesByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _sceneCategoriesByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RecentVirtualSetRecord> _recentRecords = [];
    private readonly List<LogEntry> _allLogEntries = [];
    private readonly AppSettings _settings = new();
    private LicenseState _licenseState = new();
    private AccountSession _accountSession = new();
    private readonly HashSet<string> _hotSceneNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _calnerelOperationGate = new(1, 1);
    private readonly SemaphoreSlim _cloudSceneRefreshGate = new(1, 1);
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real refresh time.
    /// </summary>
    private DateTime _lastCloudSceneCatalogRefreshAtUtc = DateTime.MinValue;

    private IVMixApiService _calnerelApi;
    private NavigationItem _selectedNavigation;
    private VirtualSet _selectedVirtualSet;
    private MaterialAsset _selectedMaterial;
    private SidebarListItem _selectedMaterialCategory;
    private SidebarListItem _selectedMaterialToolbarCategory;
    /// <summary>
    /// LocalizeTextValue is called from field initializers, so it runs before any constructor body.
    /// </summary>
    private string _sectionTitle = LocalizeTextValue("主库");
    private bool _isScanning;
    private bool _sceneCacheLoaded;
    private int _isWarmingSceneThumbnailCache;
    private double _sceneScanProgress;
    private string _sceneScanProgressText = LocalizeTextValue("正在准备...");
    private bool _isCloudScenePromptOpen;
    private bool _isImporting;
    private bool _isExportingScenePdf;
    private string _searchText = string.Empty;
    private string _selectedTagFilter = AllTagsText;
    private string _selectedSidebarCategoryFilter = SidebarCategoryAllText;
    private string _selectedSortOption = SortNameText;
    private string _selectedViewSize = "Small";
    private string _selectedSceneToolbarFilter = ToolbarFilterAllText;
    private string _selectedScenePageSize = "18";
    private string _materialSearchText = string.Empty;
    private string _selectedMaterialTypeFilter = MaterialTypeAllText;
    private string _selectedMaterialCategoryFilter = MaterialCategoryAllText;
    private string? _lastAppliedMaterialFilterSignature;
    private bool _isMaterialScanning;
    private bool _materialAssetsLoaded;
    private bool _isMaterialCacheLoading;
    private bool _materialRefreshRequested;
    private bool _materialCacheNeedsRefresh;
    private bool _materialInitialRefreshScheduled;
    private bool _materialScanQueued;
    private bool _materialFilterRefreshPending;
    private int _materialFilterGeneration;
    private int _sceneFilterGeneration;
    private int _materialFilterDataRevision;
    private int _sceneFilterDataRevision;
    private bool _isMaterialToolbarMenuOpen;
    private Task? _materialCacheLoadTask;
    private int _currentScenePage;
    private int _totalScenePages;
    private int _currentMaterialPage;
    private int _totalMaterialPages;
    private SidebarListItem _selectedSidebarCategory;

    private string _newSceneTagText = string.Empty;
    private string _newGlobalTagText = string.Empty;
    private string _newLibraryPathText = string.Empty;
    private string _newMaterialLibraryPathText = string.Empty;
    private string _myScenesScanPath = string.Empty;
    private string _calnerelExecutablePath = string.Empty;
    private string _calnerelInstallationStatusText = "正在检测 calneRel 安装状态...";
    private bool _calnerelInstallationNoticeShown;
    private string _apiAddress = "http://127.0.0.1:8088/API/";
    private string _licenseServerUrl = "http://127.0.0.1:16889";
    private string _defaultImportTarget = "Overlay 1";
    private bool _showSelectedPremiumOnly;
    private bool _autoCloseAddInput = true;
    private bool _autoSwitchAfterImport;
    private bool _darkTheme;
    private bool _isEnglish;
    private bool _isSidebarLicenseCardVisible = true;
    private bool _enableFolderWatcher;
    private bool _enableFullDiskVirtualSetScan;
    private bool _isConsoleExpanded = true;
    private bool _isLaunchingCalneRel;
    private bool _isSettingsMenuOpen;
    private bool _isSettingsQuickMenuOpen;
    private bool _isUserMenuOpen;
    private bool _isAccountMenuOpen;
    private bool _isLicenseDialogOpen;
    private bool _isLicenseCenterMaximized;
    private bool _isHelpMenuOpen;
    private bool _isHelpCenterOpen;
    private bool _isUserManualDialogOpen;
    private bool _isPrivacyPolicyDialogOpen;
    private bool _restoreAccountCenterAfterHelpCenter;
    private bool _restoreAccountCenterAfterHelpDocument;
    private bool _restoreHelpCenterAfterHelpDocument;
    /// <summary>
    /// The help section and dialog title fields hold starting values used before any user choice.
    /// </summary>
    private string _helpSectionBeforeDocument = "QuickStart";
    private string _userManualDialogTitle = LocalizeTextValue("用户手册");
    private bool _isNotificationCenterOpen;
    private ClientAnnouncement? _clientAnnouncement;
    private string? _sessionHiddenAnnouncementId;
    private bool _isAnnouncementPopupOpen;
    private bool _isNewGlobalTagPopupOpen;
    private bool _isSceneTagPopupOpen;
    private bool _isSidebarCatalogExpanded = true;
    private bool _isMaterialLibraryExpanded = true;
    private double _sceneLibraryPanelHeight;
    private double _materialLibraryPanelHeight;
    private string _selectedSystemSettingsSection = "General";
    private string _selectedHelpSection = "QuickStart";
    private int _unreadNotificationCount;
    private string _sidebarCatalogTitle = LocalizeTextValue("场景目录");
    private bool _isSidebarCatalogEditing;
    private string _sidebarCatalogEditingTitle = LocalizeTextValue("场景目录");
    private string _selectedLogMode = LocalizeTextValue(LogModeSimpleText);
    private string _selectedAutoScanInterval = "1 天";
    private string _activationCodeInput = string.Empty;
    private string _activationMessage;
    private bool _isActivatingLicense;
    private bool _isCloudSceneDownloading;
    private double _cloudSceneDownloadProgress;
    private string _cloudSceneDownloadStatusText = string.Empty;
    private VirtualSet _currentDownloadPanelScene;
    private bool _isDownloadPanelVisible;
    private string _downloadQueueText = string.Empty;
    private bool _downloadQueueActive;
    private CancellationTokenSource? _downloadPanelHideCts;
    private string _offlineActivationDeviceIdInput = string.Empty;
    private string _offlineActivationCodeOutput = string.Empty;
    private string _offlineActivationMessage = string.Empty;
    private string _licenseOrderMessage = string.Empty;
    private string? _currentLicenseOrderId;
    private string? _currentLicenseOrderPayUrl;
    private string? _currentLicenseOrderAccessToken;
    private CancellationTokenSource? _licenseOrderPollingCts;
    private bool _isManualPaymentDialogOpen;
    private bool _isTrialRequestDialogOpen;
    private bool _isLicenseActivationSuccessDialogOpen;
    private string _licenseNoticeTitle = string.Empty;
    private string _licenseNoticeSubtitle = string.Empty;
    private string _licenseActivationSuccessMessage = string.Empty;
    private string _licenseNoticeIconText = string.Empty;
    private string _licenseNoticeAccentBrush = string.Empty;
    private string _licenseNoticeIconBackground = string.Empty;
    private string _licenseNoticeIconBorderBrush = string.Empty;
    private bool _isLicenseNoticeDetailVisible;
    private LicensePlan _manualPaymentPlan;
    private string _manualPaymentPlanName = string.Empty;
    private string _manualPaymentAmountText = string.Empty;
    private string _manualPaymentOrderId = string.Empty;
    private bool _isCreatingLicenseOrder;
    private LicensePlan? _creatingLicenseOrderPlan;
    private int _manualPaymentDialogVersion;
    private double _sidebarTagsListHeight;
    private double _cardWidth;
    private double _cardThumbnailHeight;
    private double _cardZoomFactor;
    private double _lastViewportWidth;
    private double _materialCardWidth;
    private double _materialCardThumbnailHeight;
    private double _lastMaterialViewportWidth;
    private int _sceneGridColumns;
    private int _materialGridColumns;
    private bool _scanQueued;
    private bool _queuedScanShouldBeFast;
    private bool _showSceneScanProgress;
    private bool _showHotOnly;
    private bool _showFavoriteOnly;
    private bool _preserveHotFilter;
    private bool _isApplyingSceneCategory;
    private bool _isSynchronizingLibraryCategories;
    private bool _suppressLibraryPathCollectionChanged;
    private readonly Dictionary<SidebarListItem, string> _sidebarCategoryTitles = [];
    private readonly List<FileSystemWatcher> _libraryWatchers = [];
    private readonly List<FileSystemWatcher> _materialLibraryWatchers = [];
    private DispatcherTimer _materialChangeScanTimer;
    private string _pendingMaterialScanReason = string.Empty;
    private DispatcherTimer _folderChangeScanTimer;
    private DispatcherTimer _lightweightSceneChangeTimer;
    /// <summary>
    /// This set collects scene paths that changed, without duplicates. Paths that differ only in
    /// letter case count as one entry.
    /// </summary>
    private readonly HashSet<string> _pendingLightweightScenePaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _lightweightSceneRefreshGate = new(1, 1);
    private DispatcherTimer _searchFilterTimer;
    private bool _sceneFilterRefreshPending;
    private bool _isBatchingSceneFilterChange;
    private string _pendingFolderChangeReason = string.Empty;
    private DispatcherTimer _autoScanTimer;
    private DispatcherTimer _cloudSceneRefreshTimer;
    private DispatcherTimer _relativeTimeTimer;
    private DispatcherTimer _calnerelStatusTimer;
    private DispatcherTimer _clientHeartbeatTimer;
    private readonly ClientHeartbeatSchedule _clientHeartbeatSchedule = new();
    private int _forcedAccountExitStarted;
    private DispatcherTimer _announcementRefreshTimer;
    private Task? _announcementRefreshTask;
    private const int LicenseNoticeAutoCloseSeconds = 60;
    private const string TrialBenefitAnnouncementTitle =
        "限时福利｜新用户可领取试用权益，月付版与专业版限时优惠中；场景库、素材库持续更新，支持一键导入 calneRel。";
    private const string TrialBenefitAnnouncementContent =
        "欢迎使用 calneRel Virtual Set Manager。当前福利及适用范围以官网最新公告为准。";
    private DispatcherTimer? _licenseNoticeAutoCloseTimer;
    private int _licenseNoticeAutoCloseRemainingSeconds;
    private DispatcherTimer _entitlementRefreshTimer;
    private int _isRefreshingEntitlements;
    private DateTime _lastHeartbeatFailureLogUtc;
    private string? _lastHeartbeatFailureMessage;
    /// <summary>
    /// A new GUID is created for each view model instance. The "N" format gives 32 hex digits with
    /// no hyphens.
    /// </summary>
    private readonly string _clientInstanceId = Guid.NewGuid().ToString("N");
    private bool _isSyncingCalneRelStatus;
    private Task _calnerelImportUiWarmupTask = Task.CompletedTask;
    private DateTime _lastCalneRelMetadataRefreshUtc = DateTime.MinValue;
    private bool _licensePersistenceStateInitialized;
    private bool _licensePersistenceActive;
    private readonly object _encryptedRestoreSync = new();
    private Task? _encryptedRestoreTask;
    private readonly object _encryptedDrivePreparationSync = new();
    private Task? _encryptedDrivePreparationTask;
    private Task? _encryptedSceneWarmupTask;
    private bool _encryptedSceneWarmupQueued;
    /// <summary>
    /// One cancellation source exists per view model instance. It is readonly, so it is never
    /// replaced during the object's lifetime.
    /// </summary>
    private readonly CancellationTokenSource _applicationLifetimeCts = new();
    private readonly object _workspaceShutdownSync = new();
    private Task? _workspaceShutdownTask;
    private char? _workspaceShutdownDriveLetter;
    private readonly Dictionary<string, string> _virtualSetFingerprints = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _sceneCacheSaveGate = new(1, 1);
    /// <summary>
    /// This is a ConcurrentDictionary, so threads can read and write it at the same time. Keys are
    /// case-insensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _sceneSizeCache = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource _selectedSceneSizeCancellation;
    private string _selectedVirtualSetFileSize = LocalizeTextValue("计算中...");
    /// <summary>
    /// Starts at DateTime.MinValue, a time that has always already passed.
    /// </summary>
    private DateTime _suppressLibraryWatcherUntilUtc = DateTime.MinValue;
    private int _managedLibraryMutationCount;
    private int _exportWarningVisible;
    private PremiumEntitlements _premiumEntitlements;
    private string _premiumAccountId = string.Empty;

    /// <summary>
    /// Raised with an ImportStatusNotification for subscribers such as the view.
    /// </summary>
    public event Action<ImportStatusNotification>? ImportStatusRequested;
    public event Action? ForcedApplicationExitRequested;


    private static string GetApplicationVersionText()
    {
        var assembly = typeof(MainViewModel).Assembly;
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Split with a count of 2 splits at the first '+' only, and element 0 always exists.
            return informational.Split('+', 2)[0];
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    }
}
