/*
 * Supplies the view model's display text: the window title, version strings and a bilingual set of
 * read-only labels that each pick an English or Chinese string from IsEnglish on every read. The
 * text properties store nothing, so a bound view shows a new language only after change
 * notifications, which the IsEnglish setter triggers through RaiseLanguageProperties once the
 * setting is saved. Two persisted flags, IsEnglish and IsSidebarLicenseCardVisible, save settings
 * and raise notifications for their dependent properties only when their value actually changes. A
 * few labels also read search text, login state or license state, so their output depends on more
 * than the language.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Fixed at construction and not routed through IsEnglish, so switching language leaves the
    /// title unchanged; the private setter means only this class can replace it.
    /// </summary>
    public string Title { get; private set; } = "calneRel 虚拟场景管理器独立版";

    public string VersionText { get; private set; } =
        RuntimeEnvironment.IsCustomerR5Build
            ? (typeof(MainViewModel).Assembly.GetName().Version?.ToString() ?? AppInfo.Version)
            : AppInfo.Version;

    public string TopVersionText
        => $"{(RuntimeEnvironment.IsCustomerR5Build ? typeof(MainViewModel).Assembly.GetName().Version?.ToString() : VersionText)}-{_licenseState.Plan switch { LicensePlan.Monthly => "Monthly", LicensePlan.Yearly => "Professional", _ => "Trial" }}";

    /// <summary>
    /// Drives every localized property below. Its setter is private, so the language can only be
    /// changed from inside this class.
    /// </summary>
    public bool IsEnglish
    {
        get => _isEnglish;
        private set
        {
            // The persistence and refresh steps run only when SetProperty reports a changed value,
            // so assigning the current language again neither rewrites settings nor re-raises the
            // language properties.
            if (SetProperty(ref _isEnglish, value))
            {
                // The settings are saved before the UI refresh, so the chosen language is already
                // stored by the time views re-read their labels.
                SaveSettingsSilently();
                // Needed because the labels here are plain computed getters; without this call,
                // bound text would keep showing the old language until something else caused a
                // re-read.
                RaiseLanguageProperties();
            }
        }
    }

    /// <summary>
    /// Persisted UI preference for showing the license card in the sidebar; unlike IsEnglish, it
    /// can be set from outside the class, for example by a two-way binding.
    /// </summary>
    public bool IsSidebarLicenseCardVisible
    {
        get => _isSidebarLicenseCardVisible;
        set
        {
            // As with IsEnglish, the save and notification happen only on an actual change of
            // value.
            if (SetProperty(ref _isSidebarLicenseCardVisible, value))
            {
                SaveSettingsSilently();
                // The tooltip is derived from this flag, so it has to be announced here; otherwise
                // its text would still describe the previous visibility state.
                OnPropertyChanged(nameof(LicenseCardToggleToolTip));
            }
        }
    }

    /// <summary>
    /// Chooses among four strings from two flags: the visibility decides between the hide and show
    /// wording, and the language decides which translation is used.
    /// </summary>
    public string LicenseCardToggleToolTip
        => IsSidebarLicenseCardVisible
            ? (IsEnglish ? "Click to hide the license card" : "点击隐藏授权管理卡片")
            : (IsEnglish ? "Click to show the license card" : "点击显示授权管理卡片");

    /// <summary>
    /// From here on, each label is evaluated fresh on every get from IsEnglish alone unless noted
    /// otherwise. A new label follows the same pattern and appears in the new language only if
    /// RaiseLanguageProperties also announces it.
    /// </summary>
    public string AppearanceTitleText => IsEnglish ? "Appearance" : "软件外观";
    public string ConsoleThemeText => IsEnglish ? "Console theme" : "控制台主题";
    public string DarkThemeText => IsEnglish ? "Dark theme" : "深色主题";
    public string LightThemeText => IsEnglish ? "Light theme" : "浅色主题";
    public string LanguageText => IsEnglish ? "Language" : "语言";
    public string ChineseLanguageText => IsEnglish ? "Chinese" : "中文";
    public string EnglishLanguageText => IsEnglish ? "English" : "英文";
    public string RestoreDefaultSettingsText => IsEnglish ? "Restore default settings" : "恢复默认设置";
    public string RestoreDefaultDescriptionText => IsEnglish
        ? "Restore default functions without deleting your scene library, license or account data."
        : "恢复程序默认功能，不会删除场景库、授权信息或账户数据。";
    public string RestoreDefaultText => IsEnglish ? "Restore" : "恢复默认";
    public string CloseReminderText => IsEnglish ? "Show confirmation when closing" : "关闭软件时显示提醒";
    public string CloseReminderDescriptionText => IsEnglish
        ? "When enabled, closing the window lets you minimize to the tray or exit completely."
        : "开启后，点击关闭按钮时可以选择最小化到托盘或完全退出软件。";
    public string LogSettingsTitleText => IsEnglish ? "Log settings" : "日志设置";
    public string LogModeText => IsEnglish ? "Log mode" : "日志模式";
    /// <summary>
    /// The Chinese branches here reuse LogModeSimpleText and LogModeDebugText from elsewhere in the
    /// class, so the Chinese wording for the log modes is maintained there rather than in this
    /// pair.
    /// </summary>
    public string SimpleLogModeText => IsEnglish ? "Simple mode" : LogModeSimpleText;
    public string DebugLogModeText => IsEnglish ? "Debug mode" : LogModeDebugText;
    public string LogPathText => IsEnglish ? "Log path" : "日志路径";
    public string SystemSettingsText => IsEnglish ? "System settings" : "系统设置";
    /// <summary>
    /// Menu entries that alias their section titles, so renaming a section title renames its menu
    /// item as well.
    /// </summary>
    public string AppearanceMenuText => AppearanceTitleText;
    public string LogsMenuText => LogSettingsTitleText;
    public string CloseSettingsText => IsEnglish ? "Close settings" : "关闭设置";
    public string CalneRelConnectionText => IsEnglish ? "calneRel connection" : "vMix连接";
    public string SceneSettingsText => IsEnglish ? "Scene settings" : "场景设置";
    public string LicenseManagementText => IsEnglish ? "License management" : "授权管理";
    public string CalneRelConnectionSettingsText => IsEnglish ? "calneRel connection settings" : "calneRel 连接设置";
    public string ApiAddressText => IsEnglish ? "IP address / API address" : "IP 地址 / API 地址";
    public string CalneRelLaunchPathText => IsEnglish ? "calneRel launch path" : "calneRel 启动路径";
    public string RedetectText => IsEnglish ? "Detect again" : "重新检测";
    public string LaunchCalneRelText => IsEnglish ? "Launch calneRel" : "启动 calneRel";
    public string SceneLibraryScanPathText => IsEnglish ? "Scene library scan path" : "场景库扫描路径";
    public string ApplyText => IsEnglish ? "Apply" : "应用";
    public string OpenSystemSceneFolderText => IsEnglish ? "Open scene library" : "打开场景库";
    public string MaterialLibraryPathText => IsEnglish ? "Material library path" : "素材库路径";
    public string OpenMaterialFolderText => IsEnglish ? "Open material library folder" : "打开素材库文件夹";
    public string MyScenesLibraryText => IsEnglish ? "My scenes library" : "我的场景库";
    public string MyScenesDescriptionText => IsEnglish
        ? "Enter a calneRel VirtualSets folder and apply it. Scenes are added to My Scenes without moving or deleting the original files."
        : "输入 calneRel VirtualSets 文件夹后点击应用，场景会自动归入“我的场景”；不会移动或删除原文件。";
    public string OpenMyScenesFolderText => IsEnglish ? "Open my scenes folder" : "打开我的场景文件夹";
    public string AutoScanIntervalText => IsEnglish ? "Automatic scan interval" : "自动扫描间隔";
    public string EnableFolderWatcherText => IsEnglish ? "Enable folder monitoring" : "开启文件夹监听";
    public string EnableFullDiskVirtualSetScanText => IsEnglish ? "Scan all drives for scenes" : "全盘扫描场景";
    public string OpenLogFolderText => IsEnglish ? "Open log folder" : "打开日志文件夹";
    public string OpenText => IsEnglish ? "Open" : "打开";
    public string CopyLogsText => IsEnglish ? "Copy logs" : "复制日志";
    public string ClearLogsText => IsEnglish ? "Clear logs" : "清空日志";
    public string LicenseInfoText => IsEnglish ? "License information" : "授权信息";
    public string ManageLicenseText => IsEnglish ? "Manage license" : "管理授权";
    public string LoginToViewLicenseText => IsEnglish ? "Log in to view license information" : "登录后查看授权信息";
    public string LoginAccountDescriptionText => IsEnglish ? "Log in to view your plan, expiration date and bound device." : "登录账号后，可查看当前版本权益、授权到期时间和已绑定设备。";
    public string LoginNowText => IsEnglish ? "Log in now" : "立即登录";
    public string TopSettingsText => IsEnglish ? "Settings" : "设置";
    public string TopHelpText => IsEnglish ? "Help" : "帮助";
    public string HelpAboutText => IsEnglish ? "About" : "关于";
    public string SystemInfoText => IsEnglish ? "System information" : "系统信息";
    public string CalneRelVersionLabelText => IsEnglish ? "calneRel version" : "calneRel 版本";
    public string ConnectionAddressText => IsEnglish ? "Connection address" : "连接地址";
    public string ScanStatusLabelText => IsEnglish ? "Scan status" : "扫描状态";
    public string SceneLibraryLabelText => IsEnglish ? "Scene library" : "场景库";
    public string LogPathLabelText => IsEnglish ? "Log path" : "日志路径";
    public string RescanText => IsEnglish ? "Rescan" : "重新扫描";
    public string CurrentLicenseText => IsEnglish ? "Current license" : "当前授权";
    public string LicenseSummaryText => IsEnglish ? "License status, expiration and current device" : "授权状态、到期时间与当前设备";
    public string UpgradeOrActivateText => IsEnglish ? "Upgrade or activate" : "升级或激活";
    public string PricingDescriptionText => IsEnglish ? "View online plans or enter an existing activation code." : "查看网页价格方案，或输入已有激活码。";
    public string UpgradePlanText => IsEnglish ? "Upgrade plan" : "升级方案";
    public string ExistingActivationCodeText => IsEnglish ? "Existing activation code" : "已有激活码";
    public string ActivateLicenseText => IsEnglish ? "Activate license" : "激活授权";
    public string RefreshLicenseText => IsEnglish ? "Refresh license" : "刷新授权";
    public string ClaimPaidLicenseText => IsEnglish ? "Claim paid license" : "领取已付款授权";
    public string ContactSupportText => IsEnglish ? "Contact support" : "联系客服";
    public string HelpAndSupportText => IsEnglish ? "Get help and support" : "获取帮助与支持";
    public string NotificationText => IsEnglish ? "Notifications" : "通知";
    public string LoginText => IsEnglish ? "Log in" : "登录";
    public string UpdateText => IsEnglish ? "Update" : "更新";
    public string SettingsDescriptionText => IsEnglish ? "System and application settings" : "系统与软件配置";
    public string HelpDescriptionText => IsEnglish ? "Tutorials, documents and support" : "教程、文档与支持";
    public string VideoTutorialText => IsEnglish ? "Video tutorials" : "视频教程";
    public string SupportText => IsEnglish ? "Technical support" : "技术支持";
    public string UserManualTextLabel => IsEnglish ? "User manual" : "用户手册";
    public string PrivacyPolicyText => IsEnglish ? "Privacy policy" : "隐私政策";
    public string AboutSoftwareText => IsEnglish ? "About" : "关于软件";
    public string MaterialsText => IsEnglish ? "Materials" : "素材库";
    public string SceneLibraryText => IsEnglish ? "Scene library" : "场景库";
    public string TagsText => IsEnglish ? "Tags" : "标签";
    public string SceneSearchPlaceholderText => IsEnglish ? "Search names, portrait, animation, images..." : "搜索名称、竖屏、动画、图片...";
    public string ClearSearchText => IsEnglish ? "Clear search" : "清除搜索";
    public string MaterialSearchPlaceholderText => IsEnglish ? "Search materials..." : "搜索素材...";
    public string MaterialSearchToolTipText => IsEnglish ? "Search material names, categories or source scenes" : "搜索素材名称、分类或来源场景";
    /// <summary>
    /// In English this returns AllTagsText rather than a literal, so the "all" filter label follows
    /// whatever that property produces.
    /// </summary>
    public string AllText => IsEnglish ? AllTagsText : "全部";
    public string BackText => IsEnglish ? "Back" : "返回";
    public string PreviousPageText => IsEnglish ? "Previous" : "上一页";
    public string NextPageText => IsEnglish ? "Next" : "下一页";
    public string PerPageText => IsEnglish ? "Per page" : "每页显示";
    public string LoadingMaterialCacheText => IsEnglish ? "Loading material cache..." : "正在加载素材缓存...";
    public string NoMaterialsText => IsEnglish ? "No materials" : "暂无素材";
    public string MaterialEmptyDescriptionText => IsEnglish ? "Images and videos will appear here" : "图片目录和视频文件将在这里显示";
    public string ScanningText => IsEnglish ? "Scanning..." : "扫描中...";
    public string NoVirtualScenesText => IsEnglish ? "No virtual scenes found" : "未发现虚拟场景";
    public string SceneFolderHintText => IsEnglish ? "Make sure the scene folder contains folders with config.xml" : "请确认场景目录中存在包含 config.xml 的场景文件夹";
    /// <summary>
    /// A null, empty or whitespace-only search counts as no search and yields the generic no-scenes
    /// title. Otherwise the trimmed term is quoted; for example, SearchText "  news " in English
    /// gives No results for “news”. Because the result also depends on SearchText, a change of
    /// language alone does not fully determine it.
    /// </summary>
    public string SceneEmptyTitleText => string.IsNullOrWhiteSpace(SearchText)
        ? NoVirtualScenesText
        : (IsEnglish ? $"No results for “{SearchText.Trim()}”" : $"未找到与“{SearchText.Trim()}”匹配的场景");
    /// <summary>
    /// Picks one of three messages. With no search, a logged-in user gets the config.xml folder
    /// hint and a logged-out user gets a prompt to log in or register for cloud scenes. With a
    /// search term, search tips are shown whatever the login state.
    /// </summary>
    public string SceneEmptyDescriptionText => string.IsNullOrWhiteSpace(SearchText)
        ? (IsAccountLoggedIn
            ? SceneFolderHintText
            : (IsEnglish ? "Log in or register to browse and download cloud scenes." : "登录或注册后，即可浏览并下载云端场景。"))
        : (IsEnglish ? "Try a name, category or tag. Search animation, images or lighting to find matching scenes." : "可尝试名称、分类或标签；输入“动画”“图片”或“灯光”可筛选带对应素材的场景。");
    /// <summary>
    /// These labels end with a colon and a space, so the caller appends the value directly after
    /// them without adding its own separator.
    /// </summary>
    public string AboutVersionLabelText => IsEnglish ? "Version: " : "版本：";
    public string AboutReleaseDateLabelText => IsEnglish ? "Release date: " : "发布时间：";
    public string AboutCopyrightLabelText => IsEnglish ? "Copyright: " : "版权：";
    public string LicenseExpiresLabelText => IsEnglish ? "Expiration: " : "到期时间：";
    /// <summary>
    /// Holds only the words, with no placeholder for the count, so the number of days must be
    /// placed by whatever combines it with this text; the English and Chinese word orders differ.
    /// </summary>
    public string LicenseDaysText => IsEnglish ? "days remaining" : "剩余天";
    public string LicenseExpiredText => IsEnglish ? "Expired" : "已过期";
    public string LicenseActiveText => IsEnglish ? "Active" : "已激活";
    public string LicenseTrialActiveText => IsEnglish ? "Trial active" : "试用中";
    public string HelpCenterText => IsEnglish ? "Help center" : "帮助中心";
    public string CloseText => IsEnglish ? "Close" : "关闭";
    public string AboutDescriptionText => IsEnglish ? "calneRel Virtual Set Manager is a professional virtual studio management platform for calneRel users. It simplifies collecting, importing and managing virtual scene materials." : "calneRel Virtual Set Manager 是一款专为 calneRel 用户打造的专业虚拟演播室管理平台，致力于简化虚拟场景素材的收集、导入管理、场景设置等工作流程，帮助您轻松创建高质量的虚拟演播室。";
    public string AutomationManagementText => IsEnglish ? "Automation" : "自动化管理";
    public string AutomationDescriptionText => IsEnglish ? "Simplify importing, publishing and scene switching to improve efficiency" : "简化导入、发布和场景切换流程，提高工作效率";
    public string MultiPlatformText => IsEnglish ? "Multi-platform compatibility" : "多平台兼容";
    public string MultiPlatformDescriptionText => IsEnglish ? "Works with all calneRel versions and supports calneRel 26 and later" : "完美兼容 calneRel 各版本，支持 calneRel 26 及以上版本";
    public string StableReliabilityText => IsEnglish ? "Stable and reliable" : "稳定可靠";
    public string StableReliabilityDescriptionText => IsEnglish ? "Thoroughly tested for stable operation and data safety" : "经过严格测试，确保稳定运行与数据安全";
    public string ContinuousUpdatesText => IsEnglish ? "Continuous updates" : "持续更新";
    public string ContinuousUpdatesDescriptionText => IsEnglish ? "Regular updates and continuous experience improvements" : "定期更新功能，持续优化用户体验";
    /// <summary>
    /// Built from VersionText, not TopVersionText, so the About view shows the bare version without
    /// the license plan suffix.
    /// </summary>
    public string CurrentVersionText => IsEnglish ? $"Current version {VersionText}" : $"当前版本 {VersionText}";
    /// <summary>
    /// A fixed text for each language, not derived from the assembly or from VersionText, so it has
    /// to be edited by hand to match a release.
    /// </summary>
    public string ReleaseDateText => IsEnglish ? "October 27, 2026" : "2026年10月27日";
    public string CopyrightLabelText => IsEnglish ? "Copyright: " : "版权：";
    public string SceneCategoryLabelText => IsEnglish ? "Scene category" : "场景分类";
    public string ResolutionLabelText => IsEnglish ? "Resolution" : "分辨率";
    public string FileSizeLabelText => IsEnglish ? "File size" : "文件大小";
    public string UpdatedLabelText => IsEnglish ? "Updated" : "更新时间";
    /// <summary>
    /// Labels for actions shown in the scene and material detail views; each one depends only on
    /// the language.
    /// </summary>
    public string ImportToCalneRelText => IsEnglish ? "Import to calneRel" : "导入到 calneRel";
    public string PreviewLargeText => IsEnglish ? "Preview" : "预览大图";
    public string ImportAnimationText => IsEnglish ? "Import animation" : "导入动画";
    public string MarkHotText => IsEnglish ? "Mark as popular" : "标记热门";
    public string DownloadSceneText => IsEnglish ? "Download scene" : "下载场景";
    public string ImportBackgroundText => IsEnglish ? "Import background" : "导入背景";
    public string MaterialInfoText => IsEnglish ? "Material information" : "素材信息";
    public string VideoMaterialText => IsEnglish ? "Video" : "视频素材";
    public string LicenseManagementCardText => IsEnglish ? "License management" : "授权管理";
    public string CopyrightText => IsEnglish ? "© 2026 Beldeza Imaging All Rights Reserved." : "© 2026 Beldeza Imaging All Rights Reserved.";
    /// <summary>
    /// Labels for scene library path management and for saving settings.
    /// </summary>
    public string SceneLibraryManagementText => IsEnglish ? "Scene library management" : "场景库管理";
    public string AddPathText => IsEnglish ? "Add path" : "新增路径";
    public string ImportSceneLibraryText => IsEnglish ? "Import scene library" : "导入场景库";
    public string SaveSettingsText => IsEnglish ? "Save settings" : "保存设置";
    public string QuickStartDescriptionText => IsEnglish ? "View quick starts and professional workflows" : "查看快速上手与专业流程";
    public string FeedbackText => IsEnglish ? "Feedback and suggestions" : "反馈与建议";
    public string FeedbackDescriptionText => IsEnglish ? "We continuously improve the product experience." : "致力于持续改进产品体验！";
    public string ContactUsText => IsEnglish ? "Contact us" : "联系我们";
    /// <summary>
    /// Labels for the support schedule and availability shown in the contact section.
    /// </summary>
    public string ServiceHoursText => IsEnglish ? "Service hours" : "服务时间";
    public string WorkdaySupportText => IsEnglish ? "Weekday support" : "工作日支持";
    public string HolidaySupportText => IsEnglish ? "Holiday support" : "节假日支持";
    public string OnlineServiceText => IsEnglish ? "Online service available" : "在线服务中";
    public string OfficialWebsiteText => IsEnglish ? "Official website" : "官方网站";
    public string CheckForUpdatesText => IsEnglish ? "Check for updates" : "检查更新";
    public string WatchQuickStartText => IsEnglish ? "Watch quick starts and professional workflows" : "观看快速上手与专业流程";
    /// <summary>
    /// The help-topic entries below come in pairs, a title followed by its description text;
    /// changing one side of a pair without the other leaves the help card's heading and text out of
    /// step.
    /// </summary>
    public string HelpSceneQuickStartText => IsEnglish ? "Scene library quick start" : "场景库快速上手";
    public string HelpSceneQuickStartDescriptionText => IsEnglish ? "Learn categories, search, tag filters and scene preview." : "了解分类、搜索、标签筛选和场景预览流程。";
    /// <summary>
    /// Same English wording as ImportToCalneRelText, but kept as a separate property, so the help
    /// card title can be changed without touching the import action button.
    /// </summary>
    public string HelpImportCalneRelText => IsEnglish ? "Import to calneRel" : "导入到 calneRel";
    public string HelpImportCalneRelDescriptionText => IsEnglish ? "Learn how to import virtual scenes to Preview or Program." : "演示如何将虚拟场景导入 Preview 或 Program。";
    public string HelpSceneMigrationText => IsEnglish ? "Scene library migration" : "场景库迁移";
    public string HelpSceneMigrationDescriptionText => IsEnglish ? "Learn scene library import and template management." : "学习场景库导入与模板管理。";
    /// <summary>
    /// The last help topic covers path, connection, scan and import problems; like the other
    /// topics, it changes only with IsEnglish.
    /// </summary>
    public string HelpTroubleshootingText => IsEnglish ? "Troubleshooting" : "常见问题处理";
    public string HelpTroubleshootingDescriptionText => IsEnglish ? "Troubleshoot path, connection, scan and import issues." : "排查路径、连接、扫描和导入异常。";
}
