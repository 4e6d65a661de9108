/*
 * Defines the data shapes shared by the app: license and entitlement records exchanged with a
 * license server or kept locally, plus view-model items bound to the WPF UI for materials, sidebar
 * entries and pagination. The license types are mostly plain property bags; the one with behaviour
 * is LicenseState, which decides from its own fields whether a license is active and whether the
 * app must fall back to offline read-only mode. The view-model types derive from ViewModelBase
 * and, when SetProperty reports a change, also raise notifications for computed properties that
 * read the changed field, so bound text and icons refresh together.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using evvoVel.Core;
using evvoVel.Services;

namespace evvoVel.Models;

/// <summary>
/// Snapshot of premium scene entitlements: the plan, its period, usage counters, and the scene id
/// lists selected or downloaded under it.
/// </summary>
public sealed class PremiumEntitlements
{
    public bool Enabled { get; set; }

    public bool Active { get; set; }

    public LicensePlan Plan { get; set; }

    public DateTime? PeriodStartsAtUtc { get; set; }

    public DateTime? PeriodEndsAtUtc { get; set; }

    public int Used { get; set; }

    public int Remaining { get; set; }

    /// <summary>
    /// Defaults to 2 when a payload or caller leaves it unset.
    /// </summary>
    public int Limit { get; set; } = 2;

    public string[] SelectedSceneIds { get; set; } = Array.Empty<string>();

    public string[] DownloadHistorySceneIds { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Outcome of a premium scene selection, carrying the updated entitlements; Entitlements starts as
/// an empty instance rather than null.
/// </summary>
public sealed class PremiumSelectionResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public PremiumEntitlements Entitlements { get; set; } = new();
}

/// <summary>
/// Outcome of binding a license to this device, including the device counts and a code string for
/// the caller to inspect.
/// </summary>
public sealed class LicenseDeviceBindingResult
{
    public bool Success { get; set; }

    public bool DeviceBound { get; set; }

    public string Message { get; set; } = string.Empty;

    public int UsedDevices { get; set; }

    public bool RequiresRefresh { get; set; }

    public string Code { get; set; } = string.Empty;

    public int MaxDevices { get; set; } = 1;

    public string LicenseId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;
}

/// <summary>
/// Locally held license record. Properties marked JsonIgnore are neither written nor read by
/// System.Text.Json, so they exist only for the lifetime of the in-memory instance.
/// </summary>
public sealed class LicenseState
{
    public string LicenseId { get; set; } = string.Empty;

    public string CustomerId { get; set; } = string.Empty;

    public LicensePlan Plan { get; set; }

    /// <summary>
    /// ActivatedAtUtc and ExpiresAtUtc are computed when the object is constructed, so a fresh
    /// instance describes a trial running from now for LicenseService.TrialDays days; deserialized
    /// values replace these defaults.
    /// </summary>
    public DateTime ActivatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime ExpiresAtUtc { get; set; } = DateTime.UtcNow.AddDays(LicenseService.TrialDays);

    public string ActivationCodeHash { get; set; } = string.Empty;

    public string ActivationCode { get; set; } = string.Empty;

    /// <summary>
    /// Starts true, matching the trial expiry default above.
    /// </summary>
    public bool IsTrial { get; set; } = true;

    public string MachineHash { get; set; } = string.Empty;

    public int MaxDevices { get; set; } = 1;

    public string[] Features { get; set; } = Array.Empty<string>();

    public string Signature { get; set; } = string.Empty;

    public string SigningPublicKeyPem { get; set; } = string.Empty;

    public string ServerStatus { get; set; } = string.Empty;

    public string DeviceAction { get; set; } = "NONE";

    public bool IsServerIssued { get; set; }

    public bool IsRevoked { get; set; }

    public DateTime? RevokedAtUtc { get; set; }

    public bool IsOfflineAuthorization { get; set; }

    public DateTime? OfflineAuthorizedUntilUtc { get; set; }

    public int DailyImportLimit { get; set; }

    public int RemainingImportsToday { get; set; }

    public bool DeviceBound { get; set; }

    public int UsedDevices { get; set; }

    public DateTime LastValidatedAtUtc { get; set; }

    /// <summary>
    /// Fixed at zero and never serialized, so the grace check in IsOfflineReadOnly gives no slack:
    /// a license validated at 10:00 counts as stale at 10:00:01.
    /// </summary>
    [JsonIgnore]
    public int OfflineValidationGraceDays => 0;

    /// <summary>
    /// Not serialized, so a reloaded instance starts with false and the flag must be set again in
    /// memory.
    /// </summary>
    [JsonIgnore]
    public bool ClockRollbackDetected { get; set; }

    /// <summary>
    /// Requires not revoked and an expiry strictly after utcNow (equal counts as expired); a
    /// server-issued license must also be bound to this device, while a locally issued one skips
    /// the binding check.
    /// </summary>
    public bool IsActive(DateTime utcNow)
    {
        return !IsRevoked && ExpiresAtUtc > utcNow && (!IsServerIssued || DeviceBound);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match decides. A detected clock rollback forces
    /// read-only ahead of everything else. Offline authorization is judged only by its end date,
    /// and it is tested before IsTrial, so an offline-authorized trial can still be writable. A
    /// missing end date, or one before utcNow, means read-only; an end date equal to utcNow does
    /// not. Any other trial is read-only, and a paid license falls back to the last-validation
    /// check.
    /// </summary>
    public bool IsOfflineReadOnly(DateTime utcNow)
    {
        if (ClockRollbackDetected)
        {
            return true;
        }

        if (IsOfflineAuthorization)
        {
            return OfflineAuthorizedUntilUtc is null || OfflineAuthorizedUntilUtc.Value < utcNow;
        }

        if (IsTrial)
        {
            return true;
        }

        return LastValidatedAtUtc.AddDays(OfflineValidationGraceDays) < utcNow;
    }
}

/// <summary>
/// Server reply to a license validation request; License is null when the server sends none.
/// </summary>
public sealed class LicenseValidateApiResponse
{
    public bool Valid { get; set; }

    public string Message { get; set; } = string.Empty;

    public SignedLicense? License { get; set; }
}

/// <summary>
/// Flattened license summary for display, with the plan as text (defaulting to "Trial") instead of
/// the enum.
/// </summary>
public sealed class LicenseInfo
{
    public string LicenseId { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string Plan { get; set; } = "Trial";

    public string ServerStatus { get; set; } = string.Empty;

    public bool DeviceBound { get; set; }

    public DateTime ExpireDate { get; set; }

    public string DeviceAction { get; set; } = "NONE";

    public string CurrentDeviceId { get; set; } = string.Empty;

    public string CurrentDeviceName { get; set; } = string.Empty;

    public int DeviceCount { get; set; }

    public int MaxDevice { get; set; }

    public DateTime ActivatedAt { get; set; }
}

/// <summary>
/// Metadata for a scene package. Unset fields fall back to placeholders: config.xml as the config
/// path, "3D", "-" for resolution and DateTime.MinValue for creation time.
/// </summary>
public sealed class RsvsPackageMetadata
{
    public string Name { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string ConfigRelativePath { get; set; } = "config.xml";

    public string TagSummary { get; set; } = string.Empty;

    public string XrType { get; set; } = "3D";

    public DateTime CreatedAt { get; set; } = DateTime.MinValue;

    public string Resolution { get; set; } = "-";

    public byte[]? PreviewImageBytes { get; set; }

    public bool ProfessionalOnly { get; set; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from a confirmed false.
    /// </summary>
    public bool? HasAnimationFiles { get; set; }

    public bool? HasBackgroundFiles { get; set; }
}

/// <summary>
/// Bindable item for one image or video file in the material library, with display strings derived
/// from its file data.
/// </summary>
public sealed class MaterialAsset : ViewModelBase
{
    private string _resolutionDisplayText = "-";
    private string _category = string.Empty;
    private string _filePath = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Null is stored as an empty string; a change also refreshes FileUri and ImagePreviewPath,
    /// which are computed from this path.
    /// </summary>
    public string FilePath
    {
        get => _filePath;
        set
        {
            if (SetProperty(ref _filePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(FileUri));
                OnPropertyChanged(nameof(ImagePreviewPath));
            }
        }
    }

    /// <summary>
    /// Null for empty or relative paths; an absolute Windows path such as C:\media\a.png parses as
    /// a file URI.
    /// </summary>
    public Uri? FileUri => Uri.TryCreate(FilePath, UriKind.Absolute, out var uri) ? uri : null;

    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value ?? string.Empty);
    }

    public bool IsVideo { get; init; }

    public bool IsImage => !IsVideo;

    public long FileSizeBytes { get; init; }

    public DateTime LastWriteTimeUtc { get; init; }

    private string? _videoThumbnailPath;
    /// <summary>
    /// HasVideoThumbnail follows this value, and a whitespace-only path counts as no thumbnail.
    /// </summary>
    public string? VideoThumbnailPath
    {
        get => _videoThumbnailPath;
        set
        {
            if (SetProperty(ref _videoThumbnailPath, value))
            {
                HasVideoThumbnail = !string.IsNullOrWhiteSpace(value);
            }
        }
    }
    private bool _hasVideoThumbnail;
    public bool HasVideoThumbnail
    {
        get => _hasVideoThumbnail;
        private set => SetProperty(ref _hasVideoThumbnail, value);
    }

    private string? _imageThumbnailPath;
    /// <summary>
    /// Updates HasImageThumbnail and ImagePreviewPath, which both read this value.
    /// </summary>
    public string? ImageThumbnailPath
    {
        get => _imageThumbnailPath;
        set
        {
            if (SetProperty(ref _imageThumbnailPath, value))
            {
                HasImageThumbnail = !string.IsNullOrWhiteSpace(value);
                OnPropertyChanged(nameof(ImagePreviewPath));
            }
        }
    }
    private bool _hasImageThumbnail;
    public bool HasImageThumbnail
    {
        get => _hasImageThumbnail;
        private set => SetProperty(ref _hasImageThumbnail, value);
    }

    public string ResolutionDisplayText
    {
        get => _resolutionDisplayText;
        // Blank input is stored as "-", so the getter never returns an empty string.
        set => SetProperty(ref _resolutionDisplayText, string.IsNullOrWhiteSpace(value) ? "-" : value);
    }

    /// <summary>
    /// The default DateTime shows as "-"; other values are converted from UTC to local time before
    /// formatting.
    /// </summary>
    public string LastWriteTimeDisplayText => LastWriteTimeUtc == default ? "-" : LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Images use the thumbnail when it is non-null and the original file otherwise; videos get an
    /// empty string. An empty, non-null thumbnail path is returned as is, because ?? only replaces
    /// null.
    /// </summary>
    public string ImagePreviewPath => IsImage ? ImageThumbnailPath ?? FilePath : string.Empty;

    public string TypeDisplayText => IsVideo ? "视频" : "图片";

    /// <summary>
    /// Leading dots and spaces are stripped and the rest upper-cased, so ".mp4" becomes "MP4"; with
    /// no extension the Chinese type label is shown.
    /// </summary>
    public string ExtensionDisplayText
    {
        get
        {
            var normalized = Extension.Trim().TrimStart('.');
            return string.IsNullOrWhiteSpace(normalized)
                ? TypeDisplayText
                : normalized.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Negative sizes are clamped to zero, and the value is divided by 1024 until below 1024 or the
    /// unit reaches GB. For 1536 bytes this gives "1.5 KB" and for 500 bytes "500 B"; 5 TB stops at
    /// GB and shows "5120.0 GB".
    /// </summary>
    public string FileSizeDisplayText
    {
        get
        {
            var value = (double)Math.Max(0L, FileSizeBytes);
            string[] units = ["B", "KB", "MB", "GB"];
            var unitIndex = 0;

            while (value >= 1024d && unitIndex < units.Length - 1)
            {
                value /= 1024d;
                unitIndex++;
            }

            return unitIndex == 0
                ? $"{value:0} {units[unitIndex]}"
                : $"{value:0.0} {units[unitIndex]}";
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private bool _isVideoPreviewReady;
    public bool IsVideoPreviewReady
    {
        get => _isVideoPreviewReady;
        set => SetProperty(ref _isVideoPreviewReady, value);
    }

    private bool _isVideoPreviewPlaying;
    public bool IsVideoPreviewPlaying
    {
        get => _isVideoPreviewPlaying;
        set => SetProperty(ref _isVideoPreviewPlaying, value);
    }

    public string Extension { get; init; } = string.Empty;

    public string SourceSceneName { get; init; } = string.Empty;
}

/// <summary>
/// One entry in a page selector; PageNumber is nullable alongside IsEllipsis. Only IsCurrent raises
/// change notifications, so the other properties must be set before the button is bound.
/// </summary>
public sealed class ScenePaginationButton : ViewModelBase
{
    private bool _isCurrent;

    public int? PageNumber { get; set; }

    public string Text { get; set; } = string.Empty;

    public bool IsEllipsis { get; set; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }
}

/// <summary>
/// Bindable sidebar entry for scene categories and material filters, with a Chinese title that can
/// be shown in English and a count that can split local and cloud totals.
/// </summary>
public sealed class SidebarListItem : ViewModelBase
{
    /// <summary>
    /// Glyph keys stored in IconGlyph and resolved to geometry by SidebarIconGeometryProvider.
    /// </summary>
    public const string CategoryAllIconGlyph = "CategoryAll";
    public const string CategoryCubeIconGlyph = "CategoryCube";
    public const string CategoryConferenceIconGlyph = "CategoryConference";
    public const string CategoryVirtualConferenceIconGlyph = "CategoryVirtualConference";
    public const string CategoryNewsIconGlyph = "CategoryNews";
    public const string CategorySportsIconGlyph = "CategorySports";
    public const string CategoryEcommerceIconGlyph = "CategoryEcommerce";
    public const string CategoryOutdoorIconGlyph = "CategoryOutdoor";
    public const string CategoryEsportsIconGlyph = "CategoryEsports";
    public const string CategoryMedicalIconGlyph = "CategoryMedical";
    public const string CategoryCampusIconGlyph = "CategoryCampus";
    public const string CategoryInterviewIconGlyph = "CategoryInterview";
    public const string CategoryChineseStyleIconGlyph = "CategoryChineseStyle";
    public const string CategoryLiveConnectionIconGlyph = "CategoryLiveConnection";
    public const string CategoryFestivalIconGlyph = "CategoryFestival";
    public const string CategoryDouyinEducationIconGlyph = "CategoryDouyinEducation";
    public const string CategoryCampusRecruitingIconGlyph = "CategoryCampusRecruiting";
    public const string CategoryOutdoorSpecialIconGlyph = "CategoryOutdoorSpecial";
    public const string CategoryPremiumCourseIconGlyph = "CategoryPremiumCourse";
    public const string CategoryFavoriteIconGlyph = "CategoryFavorite";
    public const string MaterialAllIconGlyph = "MaterialAll";
    public const string MaterialBackgroundIconGlyph = "MaterialBackground";
    public const string MaterialVideoIconGlyph = "MaterialVideo";
    public const string MaterialFolderIconGlyph = "MaterialFolder";

    private int _count;
    private int _localCount;
    private int _cloudCount;
    private bool _isDragOver;
    private bool _isEditing;
    private bool _isEnglish;

    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        set
        {
            if (SetProperty(ref _title, value))
            {
                OnPropertyChanged(nameof(DisplayTitle));
            }
        }
    }

    /// <summary>
    /// DisplayTitle and CountText both depend on the language, so both are notified on change.
    /// </summary>
    public bool IsEnglish
    {
        get => _isEnglish;
        set
        {
            if (SetProperty(ref _isEnglish, value))
            {
                OnPropertyChanged(nameof(DisplayTitle));
                OnPropertyChanged(nameof(CountText));
            }
        }
    }

    public string DisplayTitle => IsEnglish ? GetEnglishTitle(Title) : Title;

    public void SetLanguage(bool isEnglish)
    {
        IsEnglish = isEnglish;
    }

    /// <summary>
    /// The title is trimmed only for matching; titles with no mapping are returned unchanged,
    /// untrimmed and still in Chinese.
    /// </summary>
    private static string GetEnglishTitle(string title)
    {
        return title.Trim() switch
        {
            "全部场景" => "All scenes",
            "虚拟发布会" => "Virtual conference",
            "党建政务" => "Party & government",
            "新闻演播" => "News studio",
            "体育电竞" => "Sports & esports",
            "电商直播" => "E-commerce live",
            "直播连线" => "Live connection",
            "企业访谈" => "Business interview",
            "抖音热门" => "Popular live",
            "校园招聘" => "Campus recruitment",
            "户外特殊" => "Outdoor special",
            "精品课程" => "Premium courses",
            "我的场景" => "My scenes",
            "我的收藏" => "Favorites",
            "最近使用" => "Recent",
            "热门推荐" => "Popular",
            "最新场景" => "Latest scenes",
            "直播素材" => "Live materials",
            "素材库" => "Materials",
            "全部" => "All",
            "全部类型" => "All types",
            "图片" => "Images",
            "视频" => "Videos",
            "标签" => "Tags",
            "绿幕素材" => "Green screen",
            _ => title
        };
    }

    /// <summary>
    /// New items show the cube icon until another glyph is assigned.
    /// </summary>
    private string _iconGlyph = CategoryCubeIconGlyph;
    public string IconGlyph
    {
        get => _iconGlyph;
        set
        {
            if (SetProperty(ref _iconGlyph, value))
            {
                OnPropertyChanged(nameof(IconGeometry));
            }
        }
    }

    public string Id { get; set; } = string.Empty;

    public SidebarListItemKind Kind { get; set; }

    /// <summary>
    /// Recomputed on every read; the IconGlyph setter raises its notification.
    /// </summary>
    public System.Windows.Media.Geometry? IconGeometry => SidebarIconGeometryProvider.Get(IconGlyph);

    public string DotBrushKey { get; set; } = "Brush.Accent";

    /// <summary>
    /// Count, LocalCount and CloudCount each notify CountText, which reads all three.
    /// </summary>
    public int Count
    {
        get => _count;
        set
        {
            if (SetProperty(ref _count, value))
            {
                OnPropertyChanged(nameof(CountText));
            }
        }
    }

    public int LocalCount
    {
        get => _localCount;
        set
        {
            if (SetProperty(ref _localCount, value))
            {
                OnPropertyChanged(nameof(CountText));
            }
        }
    }

    public int CloudCount
    {
        get => _cloudCount;
        set
        {
            if (SetProperty(ref _cloudCount, value))
            {
                OnPropertyChanged(nameof(CountText));
            }
        }
    }

    public bool IsDragOver
    {
        get => _isDragOver;
        set => SetProperty(ref _isDragOver, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private string _editingTitle = string.Empty;
    public string EditingTitle
    {
        get => _editingTitle;
        set => SetProperty(ref _editingTitle, value);
    }

    /// <summary>
    /// A positive CloudCount switches to the split form and ignores Count: LocalCount 3 and
    /// CloudCount 5 give "3+5 cloud" in English or "3+5云" otherwise. With CloudCount 0 or below,
    /// Count alone is shown, for example "12".
    /// </summary>
    public string CountText => CloudCount > 0
        ? (IsEnglish ? $"{LocalCount}+{CloudCount} cloud" : $"{LocalCount}+{CloudCount}云")
        : Count.ToString();

    public string FilterLabel { get; set; } = string.Empty;

    public string LibraryFolderName { get; set; } = string.Empty;
}

/// <summary>
/// Usage record for a recently used virtual set; UsedAt defaults to local time, unlike the UTC
/// timestamps in the license types, and UseCount starts at 1.
/// </summary>
public sealed class RecentVirtualSetRecord
{
    public string Name { get; set; } = string.Empty;

    public DateTime UsedAt { get; set; } = DateTime.Now;

    public int UseCount { get; set; } = 1;
}
/// <summary>
/// Server reply describing a user's entitlement and license. DeviceAction and AccountStatus fall
/// back to "NONE" and "ACTIVE" when the payload omits them.
/// </summary>
public sealed class LicenseEntitlementApiResponse
{
    public string UserId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// The converter makes Plan read and write as the enum member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LicensePlan Plan { get; set; }

    public DateTime? StartTimeUtc { get; set; }

    public DateTime? ExpireTimeUtc { get; set; }

    public int DailyImportLimit { get; set; }

    public int RemainingImportsToday { get; set; }

    public int MaxDevices { get; set; } = 1;

    public string? LicenseId { get; set; }

    public bool DeviceBound { get; set; }

    public int UsedDevices { get; set; }

    public string[] Features { get; set; } = Array.Empty<string>();

    public SignedLicense? License { get; set; }

    public string Message { get; set; } = string.Empty;

    public string DeviceAction { get; set; } = "NONE";

    public string CurrentDeviceName { get; set; } = string.Empty;

    public bool ForceLogout { get; set; }

    public bool ForceExit { get; set; }

    public bool CloseCalnerel { get; set; }

    public string ActivationCode { get; set; } = string.Empty;

    public string AccountStatus { get; set; } = "ACTIVE";
}
