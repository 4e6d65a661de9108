/*
 * Plain settings objects whose defaults are set in their initializers. A fresh AppSettings has a
 * default for each property, and every list starts empty rather than null, except Tags, which
 * starts with six preset tag names. SidebarCategorySetting describes one user-editable sidebar
 * category, and CategoryItem is a separate id-and-name pair.
 */
namespace evvoVel.Models;

public sealed class AppSettings
{
    public string CalnerelApiUrl { get; set; } = "http://127.0.0.1:8088/api/";

    public string CalnerelExecutablePath { get; set; } = string.Empty;

    public List<string> LibraryPaths { get; set; } = [];

    public List<string> MaterialLibraryPaths { get; set; } = [];

    public string MyScenesScanPath { get; set; } = string.Empty;

    public List<string> Tags { get; set; } = ["新闻", "3D", "发布会", "访谈", "电商", "户外"];

    /// <summary>
    /// DefaultImportTarget and ThumbnailSize are stored as plain text, so nothing here limits them
    /// to a fixed set of values.
    /// </summary>
    public string DefaultImportTarget { get; set; } = "Preview";

    public bool AutoCloseAddInput { get; set; } = true;

    public bool AutoSwitchAfterImport { get; set; } = true;

    public string ThumbnailSize { get; set; } = "Medium";

    public string Language { get; set; } = "zh-CN";

    public bool ShowSidebarLicenseCard { get; set; } = true;

    public bool EnableFolderWatcher { get; set; } = true;

    public bool EnableFullDiskVirtualSetScan { get; set; }

    public bool DarkTheme { get; set; }

    public int AutoScanIntervalSeconds { get; set; }

    public double SidebarTagsListHeight { get; set; } = 220;

    public bool SidebarCatalogExpanded { get; set; }

    public string SidebarCatalogTitle { get; set; } = "3D场景库";

    public double SceneLibraryPanelHeight { get; set; } = 300;

    public double MaterialLibraryPanelHeight { get; set; } = 120;

    public bool MaterialLibraryExpanded { get; set; }

    public List<string> SceneOrder { get; set; } = [];

    public List<string> SidebarCategoryOrder { get; set; } = [];

    /// <summary>
    /// Version number kept beside SidebarCategoryOrder; it defaults to 0, so settings saved without
    /// it read as version 0.
    /// </summary>
    public int SidebarCategoryOrderVersion { get; set; }

    public bool FirstRunSetupCompleted { get; set; }

    public List<SidebarCategorySetting> SidebarCategories { get; set; } = [];

    public List<string> DeletedSidebarCategoryIds { get; set; } = [];

    public List<string> SceneToolbarFilterOrder { get; set; } = [];

    public List<string> MaterialToolbarCategoryOrder { get; set; } = [];

    /// <summary>
    /// Stored as the text name of the Simple member of CalneRelMirrorLogMode rather than as the
    /// enum value, so the saved setting stays readable and does not depend on the enum's numbering.
    /// </summary>
    public string LogMode { get; set; } = nameof(Helpers.CalneRelMirrorLogMode.Simple);

    public bool SkipCloseConfirmation { get; set; }

    public CloseSoftwareAction PreferredCloseAction { get; set; }

    /// <summary>
    /// Starts at 1, so a new settings object already carries version 1 for the close-confirmation
    /// preference.
    /// </summary>
    public int CloseConfirmationPreferenceVersion { get; set; } = 1;

    public string LicenseServerUrl { get; set; } = "https://api.scene-license.example/";

    /// <summary>
    /// 用户最近一次手动保存的联系昵称，仅用于授权页面预填，不作为授权凭据。
    /// </summary>
    public string UserNickname { get; set; } = string.Empty;

    /// <summary>
    /// 用户最近一次手动保存的联系方式，仅用于授权页面预填，不作为授权凭据。
    /// </summary>
    public string UserContact { get; set; } = string.Empty;

    /// <summary>
    /// 用户最近一次手动关闭的公告 ID，只做本地提示去重。
    /// </summary>
    public string DismissedAnnouncementId { get; set; } = string.Empty;

    /// <summary>
    /// 最近一次自动弹出更新页的日期。
    /// </summary>
    public string LastAutomaticUpdatePromptDate { get; set; } = string.Empty;

    /// <summary>
    /// Like LastAutomaticUpdatePromptDate, this is a date kept as a string, and it is empty until a
    /// prompt date is stored.
    /// </summary>
    public string LastCloudScenePromptDate { get; set; } = string.Empty;

    /// <summary>
    /// 最近一次成功激活的激活码。
    /// </summary>
    public string LastKnownActivationCode { get; set; } = string.Empty;
}

public sealed class SidebarCategorySetting
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string IconGlyph { get; set; } = string.Empty;

    public string FilterLabel { get; set; } = string.Empty;

    public string LibraryFolderName { get; set; } = string.Empty;
}

public sealed class CategoryItem
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Returning Name lets a control or formatter that shows the item as text display its name
    /// instead of the type name.
    /// </summary>
    public override string ToString() => Name;
}
