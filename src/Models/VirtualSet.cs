/*
 * Represents one library scene as a bindable item for the view. Each notifying setter stores its
 * value through SetProperty and, when the value changed, raises change notifications for the
 * computed display properties that read it, such as status labels, glyphs, progress width and
 * orientation text. Cloud download fields are normalized on write (progress clamped to 0–100, byte
 * counts and speed floored at 0, non-positive totals turned into null) before the labels format
 * them. Tags are held twice, as the TagSummary string and the Tags collection, and RefreshTags or
 * SetTags keeps the two in step. VirtualSetCacheRecord holds a flat set of the persisted fields
 * without the view-state ones.
 */
using System.Collections.ObjectModel;
using System.IO;
using evvoVel.Core;
using evvoVel.Helpers;

namespace evvoVel.Models;

public class VirtualSet : ViewModelBase
{
    private bool _isFavorite;
    private bool _isImported;
    private bool _isPreviewLoaded;
    private bool _isHot;
    private bool _hasAnimationFiles;
    private bool _hasBackgroundFiles;
    private bool _isPremiumScene;
    private double _cloudSceneDownloadProgress;
    private long _cloudSceneDownloadedBytes;
    private long? _cloudSceneDownloadTotalBytes;
    private double _cloudSceneDownloadSpeedBytesPerSecond;
    /// <summary>
    /// Defaults to true, so a scene that is never marked as cloud reads as downloaded;
    /// IsCloudScenePendingDownload also requires IsCloudScene, so local scenes are never pending.
    /// </summary>
    private bool _isCloudSceneDownloaded = true;
    /// <summary>
    /// The derived flags recognize only "downloading" and "error", in any letter case; every other
    /// value, including this default, falls through to the downloaded or size-based label.
    /// </summary>
    private string _cloudSceneDownloadStatus = "idle";
    private string _cloudSceneDownloadError = string.Empty;
    private DateTime? _lastUsedAt;
    private string _tagSummary = string.Empty;
    private string _category = string.Empty;
    private string _resolution = "-";
    private string _name = string.Empty;
    private bool _isEditingName;
    /// <summary>
    /// EditingName is a separate buffer, so changing it leaves Name untouched.
    /// </summary>
    private string _editingName = string.Empty;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsEditingName
    {
        get => _isEditingName;
        set => SetProperty(ref _isEditingName, value);
    }

    public string EditingName
    {
        get => _editingName;
        set => SetProperty(ref _editingName, value);
    }

    /// <summary>
    /// Plain auto-properties like this one raise no change notification when assigned.
    /// </summary>
    public string FolderPath { get; set; } = string.Empty;
    public bool IsCloudScene { get; set; }
    public bool IsCloudSceneDownloaded
    {
        get => _isCloudSceneDownloaded;
        set
        {
            // Status text, pending flag and download labels read this flag, so they are re-raised
            // only when it actually changes.
            if (SetProperty(ref _isCloudSceneDownloaded, value))
            {
                OnPropertyChanged(nameof(CloudSceneStatusText));
                OnPropertyChanged(nameof(IsCloudScenePendingDownload));
                OnPropertyChanged(nameof(CloudSceneDownloadButtonText));
                OnPropertyChanged(nameof(CloudSceneDownloadStatusText));
            }
        }
    }
    public string CloudSceneId { get; set; }
    public string CloudSceneFileName { get; set; }
    public string CloudSceneSha256 { get; set; } = string.Empty;
    public long CloudSceneSize { get; set; }
    public bool IsPremiumScene
    {
        get => _isPremiumScene;
        set
        {
            if (SetProperty(ref _isPremiumScene, value))
            {
                OnPropertyChanged(nameof(CloudSceneAccessText));
            }
        }
    }

    public string CloudSceneAccessText => IsPremiumScene
        ? "专业版精品场景"
        : "通用场景";

    public string CloudSceneStatusText => IsCloudScene
        ? IsCloudSceneDownloaded
            ? "已下载"
            : "云端场景 · 点击下载"
        : string.Empty;

    public bool IsCloudScenePendingDownload => IsCloudScene && !IsCloudSceneDownloaded;

    public string CloudSceneDownloadStatus
    {
        get => _cloudSceneDownloadStatus;
        set
        {
            if (SetProperty(ref _cloudSceneDownloadStatus, value))
            {
                OnPropertyChanged(nameof(IsCloudSceneDownloading));
                OnPropertyChanged(nameof(IsCloudSceneDownloadError));
                OnPropertyChanged(nameof(CloudSceneDownloadButtonText));
                OnPropertyChanged(nameof(CloudSceneDownloadStatusText));
            }
        }
    }

    public double CloudSceneDownloadProgress
    {
        get => _cloudSceneDownloadProgress;
        set
        {
            // SetProperty compares the clamped value, so 120 is stored as 100, and a second
            // assignment of 120 raises nothing.
            if (SetProperty(ref _cloudSceneDownloadProgress, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(CloudSceneProgressBarWidth));
            }
        }
    }

    public long CloudSceneDownloadedBytes
    {
        get => _cloudSceneDownloadedBytes;
        set
        {
            // Negative counts are stored as 0.
            if (SetProperty(ref _cloudSceneDownloadedBytes, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(CloudSceneDownloadedText));
            }
        }
    }

    public long? CloudSceneDownloadTotalBytes
    {
        get => _cloudSceneDownloadTotalBytes;
        set
        {
            // Null, zero or negative totals become null, so CloudSceneDownloadedText shows only
            // the downloaded amount with no " / " suffix.
            var normalized = value.HasValue && value.Value > 0 ? value : null;
            if (SetProperty(ref _cloudSceneDownloadTotalBytes, normalized))
            {
                OnPropertyChanged(nameof(CloudSceneDownloadedText));
            }
        }
    }

    public double CloudSceneDownloadSpeedBytesPerSecond
    {
        get => _cloudSceneDownloadSpeedBytesPerSecond;
        set
        {
            if (SetProperty(ref _cloudSceneDownloadSpeedBytesPerSecond, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(CloudSceneDownloadSpeedText));
            }
        }
    }

    public string CloudSceneDownloadError
    {
        get => _cloudSceneDownloadError;
        // Null is stored as an empty string, so readers never get null from this property.
        set => SetProperty(ref _cloudSceneDownloadError, value ?? string.Empty);
    }

    /// <summary>
    /// Comparison ignores case, so "Downloading" also counts.
    /// </summary>
    public bool IsCloudSceneDownloading => string.Equals(CloudSceneDownloadStatus, "downloading", StringComparison.OrdinalIgnoreCase);
    public bool IsCloudSceneDownloadError => string.Equals(CloudSceneDownloadStatus, "error", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Precedence is downloading, then error, then downloaded, then the size-based label from
    /// BuildDownloadText; an error status therefore wins even when IsCloudSceneDownloaded is true.
    /// </summary>
    public string CloudSceneDownloadButtonText =>
        IsCloudSceneDownloading
            ? "下载中"
            : IsCloudSceneDownloadError
                ? "重新下载"
                : IsCloudSceneDownloaded
                    ? "已下载"
                    : BuildDownloadText();
    public string CloudSceneDownloadStatusText => IsCloudSceneDownloading ? "下载中" : CloudSceneDownloadButtonText;
    /// <summary>
    /// Maps 0–100 percent onto a fixed 150-unit bar; 40 percent gives a width of 60.
    /// </summary>
    public double CloudSceneProgressBarWidth => 150d * CloudSceneDownloadProgress / 100d;
    /// <summary>
    /// Example: 1536 bytes downloaded of 1048576 total gives "1.5 KB / 1.0 MB"; with no total, only
    /// "1.5 KB".
    /// </summary>
    public string CloudSceneDownloadedText =>
        FormatTransferSize(CloudSceneDownloadedBytes) +
        (CloudSceneDownloadTotalBytes is > 0 ? " / " + FormatTransferSize(CloudSceneDownloadTotalBytes.Value) : string.Empty);
    public string CloudSceneDownloadSpeedText => FormatTransferSize(CloudSceneDownloadSpeedBytesPerSecond) + "/s";

    /// <summary>
    /// Divides CloudSceneSize by 1024 until it is under 1024 or reaches TB, printing up to two
    /// decimals with trailing zeros dropped and no space. For example, 1572864 bytes becomes 1536
    /// KB and then 1.5, so "1.5MB" is appended to the download label. A size of zero or less yields
    /// the bare label.
    /// </summary>
    private string BuildDownloadText()
    {
        if (CloudSceneSize <= 0)
        {
            return "下载";
        }

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var value = (double)CloudSceneSize;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"下载 {value:0.##}{units[unitIndex]}";
    }

    /// <summary>
    /// Unlike BuildDownloadText, values under 1024 print as whole bytes (negatives as 0 B), and
    /// larger values start at KB with exactly one decimal and a space, e.g. 1536 gives "1.5 KB";
    /// anything beyond the TB step stays in TB.
    /// </summary>
    private static string FormatTransferSize(double bytes)
    {
        if (bytes < 1024)
        {
            return $"{Math.Max(0, bytes):0} B";
        }

        string[] units = ["KB", "MB", "GB", "TB"];
        var value = bytes / 1024;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.0} {units[unitIndex]}";
    }

    public string PreviewImage { get; set; }
    public byte[]? PreviewImageBytes { get; set; }

    /// <summary>
    /// Non-empty bytes take priority over the PreviewImage path, and an empty array falls back to
    /// the path.
    /// </summary>
    public object? PreviewImageSource => PreviewImageBytes is { Length: > 0 } ? PreviewImageBytes : PreviewImage;
    /// <summary>
    /// Stays null until IsPreviewLoaded is set, so items not yet flagged hand no image to the view.
    /// </summary>
    public object? LazyPreviewImage => IsPreviewLoaded ? PreviewImageSource : null;

    /// <summary>
    /// PreviewImage and PreviewImageBytes are plain auto-properties with no notification, so call
    /// this after changing either one to re-raise PreviewImageSource and LazyPreviewImage.
    /// </summary>
    public void RefreshPreviewImage()
    {
        OnPropertyChanged(nameof(PreviewImageSource));
        OnPropertyChanged(nameof(LazyPreviewImage));
    }

    public string XmlPath { get; set; } = string.Empty;
    public bool IsEncryptedPackage { get; set; }
    public bool IsPublisherInstalledPackage { get; set; }
    public bool IsVerifiedCloudPackage { get; set; }
    public string EncryptedPackagePath { get; set; }
    public bool IsEncryptedPackageReadable { get; set; } = true;
    public string EncryptedConfigRelativePath { get; set; } = "config.xml";
    public bool IsOblevikPackage { get; set; }
    public string OblevikPackagePath { get; set; }
    public string OblevikSceneRelativePath { get; set; } = string.Empty;
    public long SceneSizeBytes { get; set; }
    public string XrType { get; set; } = "3D";
    public string LibraryCategory { get; set; } = string.Empty;

    public string Category
    {
        get => _category;
        set
        {
            // Input is trimmed; text containing a type name like "CategoryItem" or
            // "evvoVel.Models" (as an object's ToString output would) is stored as empty.
            var normalized = value?.Trim() ?? string.Empty;
            if (normalized.Contains("CategoryItem", StringComparison.Ordinal) ||
                normalized.Contains("evvoVel.Models", StringComparison.Ordinal))
            {
                normalized = string.Empty;
            }

            SetProperty(ref _category, normalized);
        }
    }

    public string Resolution
    {
        get => _resolution;
        set
        {
            // Null or blank input becomes "-", anything else is trimmed, and the orientation
            // properties are re-raised only on an actual change.
            if (SetProperty(ref _resolution, string.IsNullOrWhiteSpace(value) ? "-" : value.Trim()))
            {
                OnPropertyChanged(nameof(IsPortrait));
                OnPropertyChanged(nameof(OrientationText));
            }
        }
    }

    /// <summary>
    /// False whenever TryGetDimensions cannot read the resolution text, including the "-"
    /// placeholder.
    /// </summary>
    public bool IsPortrait =>
        SceneOrientationHelper.TryGetDimensions(Resolution, out var width, out var height) &&
        height > width;

    /// <summary>
    /// Four outcomes: unrecognized when parsing fails, then portrait, landscape, or square when
    /// width equals height.
    /// </summary>
    public string OrientationText =>
        !SceneOrientationHelper.TryGetDimensions(Resolution, out var width, out var height)
            ? "未识别"
            : height > width
                ? "竖屏"
                : width > height
                    ? "横屏"
                    : "方形";

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (SetProperty(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(FavoriteGlyph));
            }
        }
    }

    public bool IsImported
    {
        get => _isImported;
        set => SetProperty(ref _isImported, value);
    }

    public bool IsPreviewLoaded
    {
        get => _isPreviewLoaded;
        set
        {
            if (SetProperty(ref _isPreviewLoaded, value))
            {
                OnPropertyChanged(nameof(LazyPreviewImage));
            }
        }
    }

    private bool _isCloudHot;
    /// <summary>
    /// IsHot's getter reads this flag, so a change here must re-raise IsHot and HotGlyph as well.
    /// </summary>
    public bool IsCloudHot
    {
        get => _isCloudHot;
        set
        {
            if (SetProperty(ref _isCloudHot, value))
            {
                OnPropertyChanged(nameof(IsHot));
                OnPropertyChanged(nameof(HotGlyph));
            }
        }
    }

    public bool IsHot
    {
        // Reads true if either the local or the cloud flag is set, but the setter stores only the
        // local flag; while IsCloudHot is true, setting IsHot to false still reads back true.
        get => _isHot || _isCloudHot;
        set
        {
            if (SetProperty(ref _isHot, value))
            {
                OnPropertyChanged(nameof(HotGlyph));
            }
        }
    }

    public bool HasAnimationFiles
    {
        get => _hasAnimationFiles;
        set => SetProperty(ref _hasAnimationFiles, value);
    }

    public bool HasBackgroundFiles
    {
        get => _hasBackgroundFiles;
        set => SetProperty(ref _hasBackgroundFiles, value);
    }

    /// <summary>
    /// DateTime.MinValue marks an unknown creation time, and CreatedAtText shows "-" for it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.MinValue;
    public DateTime? LastUsedAt
    {
        get => _lastUsedAt;
        set
        {
            if (SetProperty(ref _lastUsedAt, value))
            {
                OnPropertyChanged(nameof(LastUsedText));
                OnPropertyChanged(nameof(RelativeLastUsedText));
            }
        }
    }

    public ObservableCollection<string> Tags { get; set; } = new();
    public string TagSummary
    {
        get => _tagSummary;
        set => SetProperty(ref _tagSummary, value);
    }

    public string FavoriteGlyph => IsFavorite ? "★" : "☆";
    public string HotGlyph => IsHot ? "HOT" : string.Empty;
    public string CreatedAtText => CreatedAt == DateTime.MinValue ? "-" : CreatedAt.ToString("yyyy-MM-dd HH:mm");
    public string LastUsedText => LastUsedAt.HasValue ? LastUsedAt.Value.ToString("yyyy-MM-dd HH:mm") : "-";
    /// <summary>
    /// Compares against local DateTime.Now and DateTime.Today, so the result changes as time passes
    /// even when LastUsedAt does not.
    /// </summary>
    public string RelativeLastUsedText
    {
        get
        {
            if (!LastUsedAt.HasValue)
            {
                return "-";
            }

            // A LastUsedAt in the future gives a negative span, which lands in the first branch.
            var elapsed = DateTime.Now - LastUsedAt.Value;
            if (elapsed.TotalMinutes < 1)
            {
                return "刚刚";
            }

            if (elapsed.TotalHours < 1)
            {
                // Minutes and hours are truncated, so 59.9 minutes shows 59, and 90 minutes falls
                // to the hours branch as 1.
                return $"{Math.Max(1, (int)elapsed.TotalMinutes)}分钟前";
            }

            if (elapsed.TotalDays < 1)
            {
                return $"{Math.Max(1, (int)elapsed.TotalHours)}小时前";
            }

            // The yesterday label needs 24–48 hours elapsed and yesterday's calendar date. A use
            // at 23:00 two days back, read at 06:00, is 31 hours on the wrong date, so the days
            // branch reports 1. A use yesterday at 23:00, read at 10:00, is 11 hours and takes the
            // hours branch.
            if (elapsed.TotalDays < 2 && LastUsedAt.Value.Date == DateTime.Today.AddDays(-1))
            {
                return "昨天";
            }

            if (elapsed.TotalDays < 7)
            {
                return $"{Math.Max(1, (int)elapsed.TotalDays)}天前";
            }

            // From seven days on, only month and day are shown, without the year.
            return LastUsedAt.Value.ToString("MM-dd");
        }
    }

    /// <summary>
    /// Nothing re-raises the relative text as the clock advances, so call this to re-evaluate it.
    /// </summary>
    public void RefreshRelativeLastUsedText()
    {
        OnPropertyChanged(nameof(RelativeLastUsedText));
    }

    /// <summary>
    /// Falls back to "config.xml" when XmlPath is blank, whether or not such a file exists.
    /// </summary>
    public string ConfigFileName =>
        !string.IsNullOrWhiteSpace(XmlPath)
            ? Path.GetFileName(XmlPath)
            : "config.xml";
    /// <summary>
    /// Oblevik takes precedence over encrypted; a plain folder is valid only if XmlPath exists
    /// and is named config.xml case-insensitively. Each read hits the file system.
    /// </summary>
    public bool IsConfigValid =>
        IsOblevikPackage
            ? !string.IsNullOrWhiteSpace(OblevikPackagePath) &&
                File.Exists(OblevikPackagePath)
            : IsEncryptedPackage
                ? !string.IsNullOrWhiteSpace(EncryptedPackagePath) &&
                    File.Exists(EncryptedPackagePath)
            : !string.IsNullOrWhiteSpace(XmlPath) &&
                File.Exists(XmlPath) &&
                string.Equals(Path.GetFileName(XmlPath), "config.xml", StringComparison.OrdinalIgnoreCase);
    public string ConfigStatusText => IsConfigValid ? "Valid" : "Missing";

    /// <summary>
    /// Rebuilds Tags from TagSummary. Assigning TagSummary alone leaves Tags unchanged, so call
    /// this, or use SetTags, after assigning it.
    /// </summary>
    public void RefreshTags()
    {
        Tags.Clear();
        foreach (var tag in SplitTags(TagSummary))
        {
            Tags.Add(tag);
        }

        // Raises a change for the Tags property itself on top of the collection's own
        // notifications.
        OnPropertyChanged(nameof(Tags));
    }

    /// <summary>
    /// Trims each tag, drops blanks and removes case-insensitive duplicates, keeping the first
    /// spelling, then joins with " | ". For example, ["a", " A ", "b", ""] gives "a | b".
    /// </summary>
    public void SetTags(IEnumerable<string> tags)
    {
        var normalized = tags
            .Select(tag => tag.Trim())
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        TagSummary = string.Join(" | ", normalized);
        // Tags are re-split from the joined text with SplitTags, so a tag containing a space or
        // comma becomes several entries in Tags; "red car" becomes "red" and "car", while
        // TagSummary keeps "red car".
        RefreshTags();
    }

    /// <summary>
    /// Lazily splits on pipe, comma, semicolon, space, the full-width comma and the enumeration
    /// mark, trimming each part and skipping empties. Null or blank input yields nothing, and
    /// duplicates are not removed here.
    /// </summary>
    public static IEnumerable<string> SplitTags(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (var part in value.Split(['|', ',', ';', '、', '，', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!string.IsNullOrWhiteSpace(part))
            {
                yield return part;
            }
        }
    }
}

/// <summary>
/// Flat persisted counterpart of VirtualSet's scan and cloud fields. It has no favorite, local hot,
/// last-used, preview-loaded or name-editing state, and adds PreviewCachePath and Fingerprint,
/// which VirtualSet lacks.
/// </summary>
public sealed class VirtualSetCacheRecord
{
    public bool IsCloudScene { get; set; }
    public string CloudSceneId { get; set; }
    public string CloudSceneFileName { get; set; }
    public string CloudSceneSha256 { get; set; } = string.Empty;
    public long CloudSceneSize { get; set; }
    public bool IsPremiumScene { get; set; }
    /// <summary>
    /// Defaults to true like the VirtualSet field, so a record deserialized without this value
    /// reads as downloaded.
    /// </summary>
    public bool IsCloudSceneDownloaded { get; set; } = true;
    public bool IsCloudHot { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string PreviewImage { get; set; }
    public string PreviewCachePath { get; set; }
    /// <summary>
    /// Skipped by System.Text.Json, so preview bytes are never written with the record and are null
    /// after deserialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[]? PreviewImageBytes { get; set; }
    public string XmlPath { get; set; } = string.Empty;
    public bool IsEncryptedPackage { get; set; }
    public bool IsPublisherInstalledPackage { get; set; }
    public bool IsVerifiedCloudPackage { get; set; }
    public string EncryptedPackagePath { get; set; }
    public string EncryptedConfigRelativePath { get; set; } = "config.xml";
    public bool IsEncryptedPackageReadable { get; set; } = true;
    public bool IsOblevikPackage { get; set; }
    public string OblevikPackagePath { get; set; }
    public string OblevikSceneRelativePath { get; set; } = string.Empty;
    public string XrType { get; set; } = "3D";
    public string LibraryCategory { get; set; } = string.Empty;
    public bool HasAnimationFiles { get; set; }
    public bool HasBackgroundFiles { get; set; }
    public long SceneSizeBytes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.MinValue;
    public string TagSummary { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Resolution { get; set; } = "-";
    public string Fingerprint { get; set; } = string.Empty;
}
