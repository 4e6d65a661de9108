/*
 * Builds the list of VirtualSet entries for a scene library by walking a root folder and its
 * category subfolders. It reads three kinds of source: .rsvs package files through the package
 * service, plain scene folders that hold config.xml and thumbnail.jpg, and .oblevik containers
 * opened through OblevikContainerService, where each inner config.xml entry marks one scene. Each
 * entry gets a name, category, preview, resolution, creation time, tags, and flags for animation
 * and background content. An .rsvs whose metadata cannot be read still produces a placeholder
 * entry. The public Scan methods all go through ScanCore, the single-item methods re-read one
 * package or folder, and DiagnosticLog, when set, receives timing and failure messages.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using evvoVel.Helpers;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// Keeps no per-scan state besides the package service, the container service and the optional log
/// callback; every scan call builds a fresh result list.
/// </summary>
public class VirtualSetScannerService : IVirtualSetScannerService
{
    /// <summary>
    /// A plain folder or container scene is listed only if a file with this name sits directly
    /// beside its config.xml.
    /// </summary>
    private const string ThumbnailFileName = "thumbnail.jpg";
    /// <summary>
    /// If a folder has this file and config.xml but no thumbnail.jpg, ScanSceneContainer reports it
    /// through ReportProtectedExport instead of listing it.
    /// </summary>
    private const string SecureThumbnailFileName = "a.tmp";
    /// <summary>
    /// Upper bound on a preview kept in memory: 20 × 1024 × 1024 = 20,971,520 bytes. A separately
    /// read .rsvs preview or a container thumbnail longer than this is dropped, and the entry has
    /// no preview bytes.
    /// </summary>
    private const int MaximumPreviewImageBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Every call site uses ?.Invoke, so leaving this null turns logging off. During the async
    /// scans it is invoked on the thread-pool thread that runs the scan.
    /// </summary>
    public Action<string>? DiagnosticLog { get; set; }

    /// <summary>
    /// Reads .rsvs metadata, preview images, largest-image resolution and content flags. It is
    /// supplied by the caller or created in the constructor.
    /// </summary>
    private readonly IRsvsPackageService _packageService;
    /// <summary>
    /// Name of the folder that marks background images, both on disk (ContainsBackgroundFiles) and
    /// inside container paths (IsBackgroundFile). It is compared case-insensitively.
    /// </summary>
    private const string BackgroundFolderName = "图片";
    /// <summary>
    /// Lets FindVirtualSetXmlPath accept config.xml in any casing, such as CONFIG.XML.
    /// </summary>
    private static readonly StringComparer FileNameComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// A single instance serves every scan made through this object, including scans running at the
    /// same time through the async methods.
    /// </summary>
    private readonly OblevikContainerService _oblevikService = new();

    /// <summary>
    /// A null argument falls back to a new RsvsPackageService, so the class also works without
    /// dependency injection.
    /// </summary>
    public VirtualSetScannerService(IRsvsPackageService? packageService = null)
    {
        _packageService = packageService ?? new RsvsPackageService();
    }

    /// <summary>
    /// Evaluated again on every access, so each scan call that leaves out a path asks the locator
    /// afresh.
    /// </summary>
    public string DefaultLibraryPath => CalneRelVirtualSetsLocator.GetPreferredScanPath();

    /// <summary>
    /// Runs on the calling thread with full resolution loading. .rsvs packages without a stored
    /// resolution may be decrypted to measure their largest image, and folders have all their
    /// images measured.
    /// </summary>
    public IReadOnlyList<VirtualSet> Scan(string? libraryPath = null)
    {
        return ScanCore(libraryPath ?? DefaultLibraryPath);
    }

    /// <summary>
    /// Does the same work as Scan on a thread-pool thread. A token cancelled before the task starts
    /// cancels the task; later checks inside ScanCore throw OperationCanceledException.
    /// </summary>
    public Task<IReadOnlyList<VirtualSet>> ScanAsync(string? libraryPath = null, CancellationToken cancellationToken = default)
    {
        var path = libraryPath ?? DefaultLibraryPath;
        return Task.Run<IReadOnlyList<VirtualSet>>(() => ScanCore(path, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Passes loadFolderResolution false. .rsvs resolution then comes only from metadata or preview
    /// bytes, and folder resolution only from thumbnail.jpg, which skips both the
    /// decrypt-and-measure pass and the all-images pass.
    /// </summary>
    public Task<IReadOnlyList<VirtualSet>> ScanFastAsync(string? libraryPath = null, CancellationToken cancellationToken = default)
    {
        var path = libraryPath ?? DefaultLibraryPath;
        return Task.Run<IReadOnlyList<VirtualSet>>(() => ScanCore(path, cancellationToken, false), cancellationToken);
    }

    /// <summary>
    /// Re-reads one folder with thumbnail-only resolution. The result is null when the folder, its
    /// config.xml or its thumbnail.jpg is missing.
    /// </summary>
    public Task<VirtualSet?> ScanPlainSceneFolderFastAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ScanPlainSceneFolder(folderPath, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Re-reads one .rsvs package under the given category, without decrypting it to measure
    /// resolution.
    /// </summary>
    public Task<VirtualSet?> ScanEncryptedPackageFastAsync(string packagePath, string categoryName, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ScanEncryptedPackageFast(packagePath, categoryName, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Single-package counterpart of the .rsvs loop in ScanSceneContainer. It never calls
    /// GetLargestImageResolution, and its animation and background probes have no try blocks of
    /// their own, so a failing probe sends the whole package to the placeholder branch.
    /// </summary>
    private VirtualSet? ScanEncryptedPackageFast(string packagePath, string categoryName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing file yields null rather than a placeholder entry.
        if (!File.Exists(packagePath))
        {
            return null;
        }
        var fileName = Path.GetFileNameWithoutExtension(packagePath);
        try
        {
            var metadata = _packageService.ReadMetadata(packagePath);
            // The header may carry no preview. A separate preview read is then tried, and a
            // failure there is only logged, so the rest of the metadata still produces a normal
            // entry.
            if (metadata.PreviewImageBytes == null || metadata.PreviewImageBytes.Length <= 0)
            {
                try
                {
                    var preview = _packageService.ReadPreviewImage(packagePath);
                    if (preview != null && preview.Length > 0 && preview.Length <= MaximumPreviewImageBytes)
                    {
                        metadata.PreviewImageBytes = preview;
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog?.Invoke($"诊断：读取“{fileName}”缩略图失败：{ex.Message}");
                }
            }
            // An empty or whitespace metadata name falls back to the file name without its
            // extension, for example "Studio" for "Studio.rsvs".
            var sceneName = string.IsNullOrWhiteSpace(metadata.Name) ? fileName : metadata.Name;
            // The package probes run only when metadata does not already say true; a false or null
            // flag triggers the package's own ContainsAnimationFiles or ContainsBackgroundFiles.
            var hasAnimationFiles = metadata.HasAnimationFiles == true;
            if (!hasAnimationFiles)
            {
                hasAnimationFiles = _packageService.ContainsAnimationFiles(packagePath);
            }
            var hasBackgroundFiles = metadata.HasBackgroundFiles == true;
            if (!hasBackgroundFiles)
            {
                hasBackgroundFiles = _packageService.ContainsBackgroundFiles(packagePath);
            }
            // FolderPath, XmlPath and EncryptedPackagePath all hold the package path because the
            // scene has no folder of its own. A metadata CreatedAt equal to DateTime.MinValue is
            // treated as absent, so the file's creation time is used instead.
            var virtualSet = new VirtualSet
            {
                Name = sceneName,
                FolderPath = packagePath,
                LibraryCategory = categoryName,
                Category = categoryName,
                XmlPath = packagePath,
                PreviewImageBytes = metadata.PreviewImageBytes,
                IsPreviewLoaded = metadata.PreviewImageBytes != null && metadata.PreviewImageBytes.Length > 0,
                TagSummary = string.IsNullOrWhiteSpace(metadata.TagSummary) ? BuildTagSummary(sceneName) : metadata.TagSummary,
                XrType = string.IsNullOrWhiteSpace(metadata.XrType) ? BuildXrType(sceneName) : metadata.XrType,
                CreatedAt = metadata.CreatedAt == DateTime.MinValue ? File.GetCreationTime(packagePath) : metadata.CreatedAt,
                Resolution = ResolveEncryptedPackageMetadataResolution(metadata),
                IsEncryptedPackage = true,
                IsPublisherInstalledPackage = PublisherInstallationRegistry.IsPublisherInstalledPackage(packagePath),
                EncryptedPackagePath = packagePath,
                EncryptedConfigRelativePath = metadata.ConfigRelativePath,
                HasAnimationFiles = hasAnimationFiles,
                HasBackgroundFiles = hasBackgroundFiles
            };
            virtualSet.RefreshTags();
            return virtualSet;
        }
        catch
        {
            // The package may have been deleted while it was being read. In that case null is
            // returned instead of a placeholder for a file that no longer exists.
            if (!File.Exists(packagePath))
            {
                return null;
            }
            // Any other failure produces a placeholder marked unreadable, named after the file
            // with a fixed suffix. Its tags and XR type come from the file name alone, and it has
            // no preview or resolution.
            var protectedSet = new VirtualSet
            {
                Name = $"{fileName}（已加密，需导入密钥）",
                FolderPath = packagePath,
                LibraryCategory = categoryName,
                Category = categoryName,
                XmlPath = packagePath,
                TagSummary = BuildTagSummary(fileName),
                XrType = BuildXrType(fileName),
                CreatedAt = File.GetCreationTime(packagePath),
                IsEncryptedPackage = true,
                IsEncryptedPackageReadable = false,
                EncryptedPackagePath = packagePath
            };
            protectedSet.RefreshTags();
            return protectedSet;
        }
    }

    /// <summary>
    /// Unlike the folder loop in ScanSceneContainer, this leaves both categories empty, measures
    /// resolution from thumbnail.jpg only, and never checks for the a.tmp layout.
    /// </summary>
    private static VirtualSet? ScanPlainSceneFolder(string folderPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(folderPath))
        {
            return null;
        }
        var xmlPath = FindVirtualSetXmlPath(folderPath);
        var previewImagePath = Path.Combine(folderPath, ThumbnailFileName);
        if (xmlPath == null || !File.Exists(previewImagePath))
        {
            return null;
        }
        // Trailing separators are trimmed first, because GetFileName of a path ending in a
        // separator returns an empty name.
        var name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var virtualSet = new VirtualSet
        {
            Name = name,
            FolderPath = folderPath,
            PreviewImage = previewImagePath,
            XmlPath = xmlPath,
            TagSummary = BuildTagSummary(name),
            XrType = BuildXrType(name),
            CreatedAt = GetCreationTimeSafe(folderPath),
            Resolution = SceneResolutionHelper.GetResolutionFromImageFile(previewImagePath),
            HasAnimationFiles = ContainsAnimationFiles(folderPath),
            HasBackgroundFiles = ContainsBackgroundFiles(folderPath)
        };
        virtualSet.RefreshTags();
        return virtualSet;
    }

    /// <summary>
    /// Category names are the top-level subfolders that are not scenes themselves (they have no
    /// config.xml), plus the manifest CategoryName of every readable .oblevik container directly in
    /// the library root.
    /// </summary>
    public IReadOnlyList<string> ScanCategoryNames(string? libraryPath = null)
    {
        var path = libraryPath ?? DefaultLibraryPath;
        if (!Directory.Exists(path))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A folder whose files cannot be listed also counts as a category here, because
            // FindVirtualSetXmlPath returns null for it. ScanCore later skips such a folder when
            // it throws UnauthorizedAccessException.
            var categoryNames = Directory.EnumerateDirectories(path)
                .Where(directory => FindVirtualSetXmlPath(directory) == null)
                .Select(directory => Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Each container is opened only to read its manifest, and the reader is disposed at
            // the end of its try block before the next file is opened.
            foreach (var containerPath in Directory.EnumerateFiles(path, "*.oblevik"))
            {
                try
                {
                    using var reader = _oblevikService.Open(containerPath);
                    if (!string.IsNullOrWhiteSpace(reader.Manifest.CategoryName))
                    {
                        categoryNames.Add(reader.Manifest.CategoryName);
                    }
                }
                catch
                {
                    // 损坏的内置容器不影响媒体库分类扫描。
                }
            }
            // The second Distinct and OrderBy merge both sources. A manifest name that equals a
            // folder name in another casing appears once, in the folder's casing, because folder
            // names were added first.
            return categoryNames.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            // An unreadable or vanished library root gives an empty list instead of an exception.
            return Array.Empty<string>();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Scans the root first. .rsvs files and scene folders directly under it get an empty category,
    /// and root containers take their category from their manifests. Each category name is then
    /// scanned as a subfolder. Names that came only from a container manifest have no such folder,
    /// so both calls return at once for them.
    /// </summary>
    private IReadOnlyList<VirtualSet> ScanCore(string libraryPath, CancellationToken cancellationToken = default, bool loadFolderResolution = true)
    {
        var stopwatch = Stopwatch.StartNew();
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(libraryPath))
        {
            return Array.Empty<VirtualSet>();
        }

        var results = new List<VirtualSet>();
        // Root subfolders without config.xml are skipped here and picked up below as categories,
        // and ScanCategoryNames leaves out the ones with config.xml, so each subfolder goes
        // through only one of the two paths.
        ScanSceneContainer(libraryPath, string.Empty, results, cancellationToken, loadFolderResolution);
        ScanOblevikContainers(libraryPath, results, cancellationToken);
        foreach (var category in ScanCategoryNames(libraryPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var categoryPath = Path.Combine(libraryPath, category);
            try
            {
                ScanSceneContainer(categoryPath, category, results, cancellationToken, loadFolderResolution);
                // Container scenes found inside a category folder take that folder's category
                // rather than their manifest's.
                ScanOblevikContainers(categoryPath, results, cancellationToken, SearchOption.TopDirectoryOnly, category);
            }
            catch (UnauthorizedAccessException)
            {
                // An unreadable category folder is skipped so the other categories are still scanned.
            }
        }

        // Final order is by name, case-insensitive, across all sources; entries are not grouped by
        // category.
        results.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        DiagnosticLog?.Invoke($"诊断：场景扫描核心完成，共 {results.Count} 项，耗时 {stopwatch.ElapsedMilliseconds} ms。");
        return results;
    }

    /// <summary>
    /// Adds one entry for every scene inside each .oblevik file in the folder. A container that
    /// cannot be opened or read is skipped as a whole, while scenes that were already added stay in
    /// the results.
    /// </summary>
    private void ScanOblevikContainers(string libraryPath, ICollection<VirtualSet> results, CancellationToken cancellationToken, SearchOption searchOption = SearchOption.TopDirectoryOnly, string categoryName = "")
    {
        if (!Directory.Exists(libraryPath))
        {
            return;
        }

        foreach (var containerPath in Directory.EnumerateFiles(libraryPath, "*.oblevik", searchOption))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var reader = _oblevikService.Open(containerPath);
                // Each config.xml entry marks one scene, and its parent directory is the scene
                // path. ToList takes a snapshot of the matches before reader.Files is queried
                // again below.
                foreach (var configEntry in reader.Files.Where(file => string.Equals(Path.GetFileName(file.Path), "config.xml", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var scenePath = Path.GetDirectoryName(configEntry.Path) ?? string.Empty;
                    var sceneName = Path.GetFileName(scenePath);
                    // A config.xml at the container root has no scene folder name, so it is
                    // skipped.
                    if (string.IsNullOrWhiteSpace(sceneName))
                    {
                        continue;
                    }

                    // The trailing backslash keeps a scene "A" from claiming the files of a
                    // sibling "AB". Files in nested folders of the scene are included.
                    var prefix = NormalizeRelativePath(scenePath) + "\\";
                    var sceneFiles = reader.Files.Where(file => NormalizeRelativePath(file.Path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                    // The thumbnail must sit directly in the scene folder; one in a subfolder does
                    // not count, and a scene without it is not listed.
                    var thumbnailEntry = sceneFiles.FirstOrDefault(file => string.Equals(Path.GetFileName(file.Path), ThumbnailFileName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(NormalizeRelativePath(Path.GetDirectoryName(file.Path) ?? string.Empty), NormalizeRelativePath(scenePath), StringComparison.OrdinalIgnoreCase));
                    if (thumbnailEntry == null) continue;
                    // The manifest entry is matched by normalized relative path and may be null,
                    // in which case resolution and size are computed from the files.
                    var sceneEntry = reader.Manifest.Scenes.FirstOrDefault(scene => string.Equals(NormalizeRelativePath(scene.RelativePath), NormalizeRelativePath(scenePath), StringComparison.OrdinalIgnoreCase));
                    byte[]? preview = null;
                    // Preview bytes are read only for lengths from 1 up to
                    // MaximumPreviewImageBytes. A short read discards them instead of keeping a
                    // partial image.
                    if (thumbnailEntry != null && thumbnailEntry.Length > 0 && thumbnailEntry.Length <= MaximumPreviewImageBytes)
                    {
                        preview = new byte[(int)thumbnailEntry.Length];
                        if (reader.Read(thumbnailEntry.Path, 0, preview) != preview.Length)
                        {
                            preview = null;
                        }
                    }
                    // FolderPath and XmlPath are composite "container|inner path" strings, for
                    // example "D:\Lib\pack.oblevik|Studio\config.xml". Resolution prefers a
                    // manifest value longer than one character and not "-"; size prefers a
                    // manifest TotalBytes above zero and otherwise sums every entry under the
                    // scene prefix.
                    var virtualSet = new VirtualSet
                    {
                        Name = sceneName,
                        FolderPath = $"{containerPath}|{scenePath}",
                        LibraryCategory = string.IsNullOrWhiteSpace(categoryName) ? reader.Manifest.CategoryName : categoryName,
                        Category = string.IsNullOrWhiteSpace(categoryName) ? reader.Manifest.CategoryName : categoryName,
                        XmlPath = $"{containerPath}|{configEntry.Path}",
                        PreviewImageBytes = preview,
                        IsPreviewLoaded = preview != null && preview.Length > 0,
                        TagSummary = BuildTagSummary(sceneName),
                        XrType = BuildXrType(sceneName),
                        CreatedAt = configEntry.CreationTimeUtc,
                        Resolution = sceneEntry?.Resolution is { Length: > 1 } sceneResolution && sceneEntry.Resolution != "-" ? sceneEntry.Resolution : ResolveOblevikSceneResolution(reader, sceneFiles, preview),
                        IsOblevikPackage = true,
                        OblevikPackagePath = containerPath,
                        OblevikSceneRelativePath = scenePath,
                        SceneSizeBytes = sceneEntry?.TotalBytes > 0 ? sceneEntry.TotalBytes : sceneFiles.Sum(file => file.Length),
                        HasAnimationFiles = sceneFiles.Any(file => IsAnimationFile(file.Path)),
                        HasBackgroundFiles = sceneFiles.Any(file => IsBackgroundFile(file.Path, scenePath))
                    };
                    virtualSet.RefreshTags();
                    results.Add(virtualSet);
                }
            }
            catch
            {
                // 单个内置容器损坏或缺少密钥时继续扫描其他场景。
            }
        }
    }

    /// <summary>
    /// Makes container paths comparable by turning forward slashes into backslashes and removing
    /// leading backslashes, so "/Studio/config.xml" becomes "Studio\config.xml".
    /// </summary>
    private static string NormalizeRelativePath(string path) => path.Replace('/', '\\').TrimStart('\\');
    /// <summary>
    /// Starts from the preview's resolution and replaces it with any image entry of larger pixel
    /// area. Example: a preview of "1920x1080" has area 2,073,600, and an entry measuring 3840x2160
    /// (area 8,294,400) replaces it. An image of equal area does not, so ties keep the earlier
    /// value.
    /// </summary>
    private static string ResolveOblevikSceneResolution(OblevikReader reader, IReadOnlyList<OblevikFileEntry> files, byte[]? fallbackPreview)
    {
        var resolution = SceneResolutionHelper.GetResolutionFromImageBytes(fallbackPreview);
        var resolutionArea = ParseResolutionArea(resolution);
        // Each candidate image of up to 64 MiB is read whole into memory. Empty or larger entries
        // are never read, and an entry whose read comes back short is skipped.
        foreach (var image in files.Where(file => IsImageFile(file.Path) && file.Length > 0 && file.Length <= 64 * 1024 * 1024))
        {
            var bytes = new byte[(int)image.Length];
            if (reader.Read(image.Path, 0, bytes) != bytes.Length)
            {
                continue;
            }
            var candidate = SceneResolutionHelper.GetResolutionFromImageBytes(bytes);
            var candidateArea = ParseResolutionArea(candidate);
            if (candidateArea <= resolutionArea)
            {
                continue;
            }
            resolution = candidate;
            resolutionArea = candidateArea;
        }
        return resolution;
    }
    /// <summary>
    /// Lower-case extensions match the pattern, and other casings match through the
    /// OrdinalIgnoreCase checks, so ".Png" counts too. Only the last extension is tested.
    /// </summary>
    private static bool IsImageFile(string path) => Path.GetExtension(path) is ".png" or ".jpg" or ".jpeg" or ".webp"
        || Path.GetExtension(path).Equals(".PNG", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".JPG", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".JPEG", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".WEBP", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive test of the final extension against a fixed set of video formats. It is
    /// used for disk files and container entries alike.
    /// </summary>
    private static bool IsAnimationFile(string path)
    {
        return Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".mov", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".mxf", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".webm", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".avi", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".wmv", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".mkv", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".m4v", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".ts", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".mts", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".m2ts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the whole folder tree lazily and stops at the first video found. An access or I/O
    /// error at any point, even part-way through the walk, yields false.
    /// </summary>
    private static bool ContainsAnimationFiles(string folderPath)
    {
        try
        {
            return Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
                .Any(IsAnimationFile);
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Finds the first folder anywhere below that is named BackgroundFolderName, then returns true
    /// if that folder or any folder beneath it holds an image. Only that first match is examined;
    /// another folder of the same name elsewhere is not.
    /// </summary>
    private static bool ContainsBackgroundFiles(string folderPath)
    {
        try
        {
            var backgroundFolder = Directory
                .EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories)
                .FirstOrDefault(path => string.Equals(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), BackgroundFolderName, StringComparison.OrdinalIgnoreCase));
            return backgroundFolder != null && Directory.EnumerateFiles(backgroundFolder, "*", SearchOption.AllDirectories)
                .Any(IsImageFile);
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the first run of digits, a non-digit separator and the next run of digits as width and
    /// height. "1920x1080" gives 2,073,600, while "-", an empty string or text without two numbers
    /// gives 0, so such values lose every area comparison.
    /// </summary>
    private static long ParseResolutionArea(string resolution)
    {
        var match = System.Text.RegularExpressions.Regex.Match(resolution, @"(?<w>\d+)\D+(?<h>\d+)");
        return match.Success && long.TryParse(match.Groups["w"].Value, out var width) && long.TryParse(match.Groups["h"].Value, out var height)
            ? width * height
            : 0;
    }

    /// <summary>
    /// Handles one folder level: first the .rsvs packages directly in it, then its immediate
    /// subfolders as plain scenes. Nothing deeper is visited, and every entry is tagged with
    /// categoryName.
    /// </summary>
    private void ScanSceneContainer(string containerPath, string categoryName, ICollection<VirtualSet> results, CancellationToken cancellationToken, bool loadFolderResolution)
    {
        if (!Directory.Exists(containerPath))
        {
            return;
        }

        foreach (var packagePath in Directory.EnumerateFiles(containerPath, "*.rsvs", SearchOption.TopDirectoryOnly))
        {
            var stopwatch = Stopwatch.StartNew();
            cancellationToken.ThrowIfCancellationRequested();
            var fileName = Path.GetFileNameWithoutExtension(packagePath);
            try
            {
                var metadataStopwatch = Stopwatch.StartNew();
                var metadata = _packageService.ReadMetadata(packagePath);
                // A preview read failure is only logged, so the package still gets a normal entry
                // without preview bytes.
                if (metadata.PreviewImageBytes == null || metadata.PreviewImageBytes.Length <= 0)
                {
                    try
                    {
                        var preview = _packageService.ReadPreviewImage(packagePath);
                        if (preview != null && preview.Length > 0 && preview.Length <= MaximumPreviewImageBytes)
                        {
                            metadata.PreviewImageBytes = preview;
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog?.Invoke($"诊断：读取“{fileName}”缩略图失败：{ex.Message}");
                    }
                }
                DiagnosticLog?.Invoke($"诊断：扫描读取“{fileName}”加密包头，耗时 {metadataStopwatch.ElapsedMilliseconds} ms。");
                var sceneName = string.IsNullOrWhiteSpace(metadata.Name) ? Path.GetFileNameWithoutExtension(packagePath) : metadata.Name;
                var resolution = ResolveEncryptedPackageMetadataResolution(metadata);
                // When full loading is on and neither metadata nor preview gives a usable
                // resolution, the package is decrypted to measure its largest image. If that
                // fails, the metadata-based value is restored.
                if (loadFolderResolution && (string.IsNullOrWhiteSpace(resolution) || resolution == "-"))
                {
                    try
                    {
                        var resolutionStopwatch = Stopwatch.StartNew();
                        resolution = _packageService.GetLargestImageResolution(packagePath);
                        DiagnosticLog?.Invoke($"诊断：扫描解密“{fileName}”分辨率，耗时 {resolutionStopwatch.ElapsedMilliseconds} ms。");
                    }
                    catch
                    {
                        resolution = ResolveEncryptedPackageMetadataResolution(metadata);
                    }
                }
                // Each probe runs only when metadata does not already say true. A failing probe
                // falls back to the metadata flag, which is not true on that path, so the flag
                // ends up false and the entry is still kept.
                var hasAnimationFiles = metadata.HasAnimationFiles == true;
                if (!hasAnimationFiles)
                {
                    try
                    {
                        var animationsStopwatch = Stopwatch.StartNew();
                        hasAnimationFiles = _packageService.ContainsAnimationFiles(packagePath);
                        DiagnosticLog?.Invoke($"诊断：扫描解密“{fileName}”动画信息，耗时 {animationsStopwatch.ElapsedMilliseconds} ms。");
                    }
                    catch
                    {
                        hasAnimationFiles = metadata.HasAnimationFiles == true;
                    }
                }
                var hasBackgroundFiles = metadata.HasBackgroundFiles == true;
                if (!hasBackgroundFiles)
                {
                    try
                    {
                        var backgroundStopwatch = Stopwatch.StartNew();
                        hasBackgroundFiles = _packageService.ContainsBackgroundFiles(packagePath);
                        DiagnosticLog?.Invoke($"诊断：扫描解密“{fileName}”图片素材信息，耗时 {backgroundStopwatch.ElapsedMilliseconds} ms。");
                    }
                    catch
                    {
                        hasBackgroundFiles = metadata.HasBackgroundFiles == true;
                    }
                }
                // Resolution is checked once more because GetLargestImageResolution may also
                // return an empty string or "-".
                var virtualSet = new VirtualSet
                {
                    Name = sceneName,
                    FolderPath = packagePath,
                    LibraryCategory = categoryName,
                    Category = categoryName,
                    XmlPath = packagePath,
                    PreviewImageBytes = metadata.PreviewImageBytes,
                    IsPreviewLoaded = metadata.PreviewImageBytes != null && metadata.PreviewImageBytes.Length > 0,
                    TagSummary = string.IsNullOrWhiteSpace(metadata.TagSummary) ? BuildTagSummary(sceneName) : metadata.TagSummary,
                    XrType = string.IsNullOrWhiteSpace(metadata.XrType) ? BuildXrType(sceneName) : metadata.XrType,
                    CreatedAt = metadata.CreatedAt == DateTime.MinValue ? File.GetCreationTime(packagePath) : metadata.CreatedAt,
                    Resolution = string.IsNullOrWhiteSpace(resolution) || resolution == "-" ? ResolveEncryptedPackageMetadataResolution(metadata) : resolution,
                    IsEncryptedPackage = true,
                    IsPublisherInstalledPackage = PublisherInstallationRegistry.IsPublisherInstalledPackage(packagePath),
                    EncryptedPackagePath = packagePath,
                    EncryptedConfigRelativePath = metadata.ConfigRelativePath,
                    HasAnimationFiles = hasAnimationFiles,
                    HasBackgroundFiles = hasBackgroundFiles
                };
                virtualSet.RefreshTags();
                results.Add(virtualSet);
            }
            catch
            {
                // Reached when metadata cannot be read. The package stays listed but is marked
                // unreadable, with no preview, no resolution, and both content flags false.
                var protectedSet = new VirtualSet
                {
                    Name = $"{fileName}（已加密，需导入密钥）",
                    FolderPath = packagePath,
                    LibraryCategory = categoryName,
                    Category = categoryName,
                    XmlPath = packagePath,
                    TagSummary = BuildTagSummary(fileName),
                    XrType = BuildXrType(fileName),
                    CreatedAt = File.GetCreationTime(packagePath),
                    IsEncryptedPackage = true,
                    IsEncryptedPackageReadable = false,
                    EncryptedPackagePath = packagePath,
                    HasAnimationFiles = false,
                    HasBackgroundFiles = false
                };
                protectedSet.RefreshTags();
                results.Add(protectedSet);
                DiagnosticLog?.Invoke($"诊断：扫描加密场景“{fileName}”完成，总耗时 {stopwatch.ElapsedMilliseconds} ms。");
            }
        }

        // Subfolders need both config.xml and thumbnail.jpg to be listed; those without config.xml
        // are left to the category pass in ScanCore.
        foreach (var folderPath in Directory.EnumerateDirectories(containerPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var xmlPath = FindVirtualSetXmlPath(folderPath);
            var previewImagePath = Path.Combine(folderPath, ThumbnailFileName);

            if (xmlPath == null || !File.Exists(previewImagePath))
            {
                // A folder with config.xml and a.tmp but no thumbnail.jpg is reported and then
                // skipped; any other incomplete folder is skipped silently.
                if (xmlPath != null && File.Exists(Path.Combine(folderPath, SecureThumbnailFileName)))
                {
                    ReportProtectedExport(folderPath);
                }

                continue;
            }

            // Full loading measures every image in the folder, while the fast path reads only the
            // dimensions of thumbnail.jpg. CreatedAt becomes DateTime.MinValue if the folder's
            // creation time cannot be read.
            var folderSet = new VirtualSet
            {
                Name = name,
                FolderPath = folderPath,
                LibraryCategory = categoryName,
                Category = categoryName,
                PreviewImage = previewImagePath,
                XmlPath = xmlPath,
                TagSummary = BuildTagSummary(name),
                XrType = BuildXrType(name),
                CreatedAt = GetCreationTimeSafe(folderPath),
                Resolution = loadFolderResolution ? SceneResolutionHelper.GetLargestImageResolution(folderPath) : SceneResolutionHelper.GetResolutionFromImageFile(previewImagePath),
                HasAnimationFiles = ContainsAnimationFiles(folderPath),
                HasBackgroundFiles = ContainsBackgroundFiles(folderPath)
            };
            folderSet.RefreshTags();
            results.Add(folderSet);
        }
    }

    /// <summary>
    /// config.xml beside a.tmp and no thumbnail.jpg is the secure layout of the protected drive,
    /// copied out of it. The signature is the first hashed file name (32 lowercase hex), which
    /// identifies the package.
    /// </summary>
    private static void ReportProtectedExport(string folderPath)
    {
        // Ordinal sorting makes the chosen name independent of enumeration order. Names of any
        // other length, or with upper-case or non-hex characters, are ignored.
        var signature = Directory.EnumerateFiles(folderPath)
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => name is { Length: 32 } && name.All(char.IsAsciiHexDigitLower))
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
        // When no file qualifies, an empty signature is passed instead of null.
        ProtectedDriveSecurityEventMonitor.ReportProtectedExportDetected(folderPath, signature ?? string.Empty);
    }

    /// <summary>
    /// Decides whether a container entry is a background image of the given scene. The path
    /// relative to the scene must have a BackgroundFolderName segment that is not the last one, and
    /// the last segment must be an image. Example: scene "Pack/SceneA" and entry
    /// "Pack/SceneA/sub/&lt;folder&gt;/x.png" give the segments sub, &lt;folder&gt; and x.png; the
    /// index is 1, below 2, so the result is true.
    /// </summary>
    private static bool IsBackgroundFile(string path, string scenePath)
    {
        var relativePath = NormalizeRelativePath(path);
        var relativeScenePath = NormalizeRelativePath(scenePath).TrimEnd('\\');
        // An empty scene path keeps the whole entry path as the relative path. An entry outside
        // the scene yields an empty string, and the method returns false.
        var relativeSceneRelativePath = string.IsNullOrWhiteSpace(relativeScenePath)
            ? relativePath
            : relativePath.StartsWith(relativeScenePath + "\\", StringComparison.OrdinalIgnoreCase)
                ? relativePath[(relativeScenePath.Length + 1)..]
                : string.Empty;
        if (string.IsNullOrWhiteSpace(relativeSceneRelativePath))
        {
            return false;
        }

        var segments = relativeSceneRelativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var imageFolderIndex = Array.FindIndex(segments, segment => string.Equals(segment, BackgroundFolderName, StringComparison.OrdinalIgnoreCase));
        return imageFolderIndex >= 0 && imageFolderIndex < segments.Length - 1 && IsImageFile(segments[^1]);
    }

    /// <summary>
    /// Returns the full path of a file named config.xml, in any casing, directly inside the folder.
    /// It returns null if there is none or the folder cannot be listed.
    /// </summary>
    private static string? FindVirtualSetXmlPath(string folderPath)
    {
        string[] xmlFiles;
        try
        {
            xmlFiles = Directory.GetFiles(folderPath, "*.xml");
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }

        return xmlFiles.FirstOrDefault(f => FileNameComparer.Equals(Path.GetFileName(f), "config.xml"));
    }

    /// <summary>
    /// The metadata resolution wins unless it is empty or "-". Otherwise dimensions are read from
    /// the preview bytes, which the separate preview read may have filled.
    /// </summary>
    private static string ResolveEncryptedPackageMetadataResolution(RsvsPackageMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.Resolution) && metadata.Resolution != "-")
        {
            return metadata.Resolution;
        }
        return SceneResolutionHelper.GetResolutionFromImageBytes(metadata.PreviewImageBytes);
    }

    /// <summary>
    /// Tags come only from substrings of the upper-cased name and are added in a fixed order,
    /// whatever their position in the name, always led by "3D". For example, "Wide_Mid" gives "3D |
    /// MID | WIDE", and a name matching nothing gives "3D | CUSTOM". Because this is substring
    /// matching, "Bright" also adds RIGHT.
    /// </summary>
    private static string BuildTagSummary(string virtualSetName)
    {
        var tags = new List<string> { "3D" };
        var upperName = virtualSetName.ToUpperInvariant();
        if (upperName.Contains("NEWS", StringComparison.Ordinal) ||
            upperName.Contains("NEWSROOM", StringComparison.Ordinal))
        {
            tags.Add("新闻");
        }

        if (upperName.Contains("MID", StringComparison.Ordinal))
        {
            tags.Add("MID");
        }

        if (upperName.Contains("LEFT", StringComparison.Ordinal))
        {
            tags.Add("LEFT");
        }

        if (upperName.Contains("RIGHT", StringComparison.Ordinal))
        {
            tags.Add("RIGHT");
        }

        if (upperName.Contains("WIDE", StringComparison.Ordinal))
        {
            tags.Add("WIDE");
        }

        if (upperName.Contains("INTERVIEW", StringComparison.Ordinal))
        {
            tags.Add("访谈");
        }

        if (upperName.Contains("EVENT", StringComparison.Ordinal) ||
            upperName.Contains("LAUNCH", StringComparison.Ordinal))
        {
            tags.Add("发布会");
        }

        // A count of one means only "3D" is present, so no keyword matched.
        if (tags.Count == 1)
        {
            tags.Add("CUSTOM");
        }

        return string.Join(" | ", tags.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first match wins, in the order MID, LEFT, RIGHT, WIDE, so "Wide_Left" yields "3D LEFT".
    /// A name with no match yields "3D CUSTOM".
    /// </summary>
    private static string BuildXrType(string virtualSetName)
    {
        var upperName = virtualSetName.ToUpperInvariant();
        if (upperName.Contains("MID", StringComparison.Ordinal))
        {
            return "3D MID";
        }

        if (upperName.Contains("LEFT", StringComparison.Ordinal))
        {
            return "3D LEFT";
        }

        if (upperName.Contains("RIGHT", StringComparison.Ordinal))
        {
            return "3D RIGHT";
        }

        if (upperName.Contains("WIDE", StringComparison.Ordinal))
        {
            return "3D WIDE";
        }

        return "3D CUSTOM";
    }

    /// <summary>
    /// Any exception yields DateTime.MinValue instead of failing the folder's entry.
    /// </summary>
    private static DateTime GetCreationTimeSafe(string path)
    {
        try
        {
            return Directory.GetCreationTime(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
