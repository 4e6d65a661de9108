/*
 * Keeps the scene library's saved state in step with the in-memory scene list. Hot scene names and
 * recent use are loaded from and saved to JSON, and the whole scene list is cached in a JSON file
 * so the last run's scenes show at start-up. Loading that cache merges favourites, hot names, tags
 * and recent use into each rebuilt scene, so those must be loaded before it for the marks to
 * appear. Cache writes pass through one gate and a temporary file, while each scene's category and
 * tags also live in a per-scene sidecar file. Toggling a favourite or hot mark updates its name
 * set, saves it and refreshes filters and home collections.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using evvoVel.Core;
using evvoVel.Models;

namespace evvoVel.ViewModels;

/// <summary>
/// The scene library's own records: the scene cache, hot scenes, recent use, each scene's sidecar
/// config, favourites and tag lists.
/// </summary>
public partial class MainViewModel : ViewModelBase, IDisposable
{
    private const int MaxLogEntriesInMemory = 2000;
    /// <summary>
    /// One shared options instance for the indented writes of hot scenes, the scene cache and
    /// sidecar configs.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>The field initialisers hold the Chinese default texts; the language switch re-reads the properties.</summary>
    private static string LocalizeTextValue(string text) => text;

    /// <summary>
    /// Last-write time in UTC ticks of an existing file; a blank path or missing file gives 0.
    /// FileInfo reports Exists as false for a directory, so a folder path also gives 0.
    /// </summary>
    private static long NativeTimestamp(string? path) =>
        !string.IsNullOrWhiteSpace(path) && new FileInfo(path) is { Exists: true } file ? file.LastWriteTimeUtc.Ticks : 0;

    /// <summary>
    /// Same rules as NativeTimestamp, but gives the file length in bytes.
    /// </summary>
    private static long NativeSize(string? path) =>
        !string.IsNullOrWhiteSpace(path) && new FileInfo(path) is { Exists: true } file ? file.Length : 0;

    private void LoadRecent()
    {
        // Cleared first, so loading again replaces the records instead of duplicating them.
        _recentRecords.Clear();
        _recentRecords.AddRange(_recentUsageService.Load());
    }

    private void LoadHotScenes()
    {
        try
        {
            // A missing file leaves the current names untouched, while an unreadable or malformed
            // file clears them in the catch.
            if (!File.Exists(HotScenesFilePath))
            {
                return;
            }

            var records = JsonSerializer.Deserialize<List<HotSceneRecord>>(File.ReadAllText(HotScenesFilePath)) ?? [];
            _hotSceneNames.Clear();
            // Records with a blank name are skipped.
            foreach (var record in records.Where(record => !string.IsNullOrWhiteSpace(record.Name)))
            {
                _hotSceneNames.Add(record.Name);
            }
        }
        catch
        {
            _hotSceneNames.Clear();
        }
    }

    private void SaveHotScenes()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Sorted, so the file keeps a stable order from one save to the next.
            var records = _hotSceneNames.OrderBy(name => name).Select(name => new HotSceneRecord { Name = name }).ToList();
            File.WriteAllText(HotScenesFilePath, JsonSerializer.Serialize(records, IndentedJson));
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"保存热门场景失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Shows the scenes of the last run at once; a missing or unreadable cache leaves the list empty
    /// and the start-up scan fills it.
    /// </summary>
    private void LoadSceneCache()
    {
        try
        {
            if (!File.Exists(SceneCacheFilePath))
            {
                return;
            }

            var records = JsonSerializer.Deserialize<List<VirtualSetCacheRecord>>(File.ReadAllText(SceneCacheFilePath)) ?? [];
            // Records without a folder path are skipped.
            foreach (var record in records.Where(record => !string.IsNullOrWhiteSpace(record.FolderPath)))
            {
                var set = FromCacheRecord(record);
                set.IsFavorite = _favoriteNames.Contains(set.Name);
                set.IsHot = _hotSceneNames.Contains(set.Name);
                if (_sceneTags.TryGetValue(set.Name, out var tags))
                {
                    set.SetTags(tags);
                }

                // Recent use is matched by name, ignoring case; a match carries over the last-used
                // time and marks the scene as imported.
                var recent = _recentRecords.FirstOrDefault(item => string.Equals(item.Name, set.Name, StringComparison.OrdinalIgnoreCase));
                if (recent is not null)
                {
                    set.LastUsedAt = recent.UsedAt;
                    set.IsImported = true;
                }

                _allVirtualSets.Add(set);
                // An empty fingerprint is left out of the map, and ToCacheRecord writes an empty
                // string back for such a folder.
                if (!string.IsNullOrWhiteSpace(record.Fingerprint))
                {
                    _virtualSetFingerprints[set.FolderPath] = record.Fingerprint;
                }
            }

            // An empty cache counts as not loaded, the same as a missing file.
            _sceneCacheLoaded = _allVirtualSets.Count > 0;
            InvalidateSceneFilterCache();
            ApplyCurrentFilter();
            RefreshHomeCollections();
        }
        catch (Exception ex)
        {
            // A failure part-way clears the partial list and fingerprints, so the scan starts from
            // nothing rather than from half a cache.
            _allVirtualSets.Clear();
            _virtualSetFingerprints.Clear();
            AppendLog("WARN", $"场景缓存读取失败，将重新扫描：{ex.Message}");
        }
    }

    /// <summary>
    /// Synchronous: the caller waits for the gate and the whole write.
    /// </summary>
    private void SaveSceneCache() => WriteSceneCache(_allVirtualSets.Select(ToCacheRecord).ToList());

    /// <summary>The records are taken on the calling thread; the file is written in the background.</summary>
    private void ScheduleSceneCacheSave()
    {
        // The snapshot is taken here, so the background write never enumerates _allVirtualSets
        // while it is changing. The task is not awaited; WriteSceneCache logs its own errors.
        var records = _allVirtualSets.Select(ToCacheRecord).ToList();
        _ = Task.Run(() => WriteSceneCache(records));
    }

    /// <summary>One writer at a time, so a background save and a direct save never interleave.</summary>
    private void WriteSceneCache(List<VirtualSetCacheRecord> records)
    {
        // Blocks the calling thread until any other write finishes; for SaveSceneCache that can be
        // the UI thread.
        _sceneCacheSaveGate.Wait();
        try
        {
            Directory.CreateDirectory(DataDirectory);
            foreach (var record in records.Where(record => record.PreviewImageBytes is { Length: > 0 }))
            {
                // Package previews live only inside the package, so a copy is kept beside the cache,
                // named by its content so a replaced package never shows an old preview.
                Directory.CreateDirectory(ScenePreviewCacheDirectory);
                // The file name is the first 16 hex characters of the SHA-256 of the bytes. Equal
                // bytes give one file, which is written only once and then reused.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(record.PreviewImageBytes));
                // Set on the record itself, so the path is serialised into the cache and
                // FromCacheRecord can fall back to it.
                record.PreviewCachePath = Path.Combine(ScenePreviewCacheDirectory, hash[..16] + ".jpg");
                if (!File.Exists(record.PreviewCachePath))
                {
                    File.WriteAllBytes(record.PreviewCachePath, record.PreviewImageBytes!);
                }
            }

            // Written to a .tmp file and then moved over the cache with overwrite, so an
            // interrupted write does not leave a truncated cache.
            var temporaryPath = SceneCacheFilePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(records, IndentedJson));
            File.Move(temporaryPath, SceneCacheFilePath, true);
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"保存场景缓存失败：{ex.Message}");
        }
        finally
        {
            _sceneCacheSaveGate.Release();
        }
    }

    /// <summary>
    /// PreviewCachePath is not set here; WriteSceneCache fills it for records that carry preview
    /// bytes.
    /// </summary>
    private VirtualSetCacheRecord ToCacheRecord(VirtualSet set) => new()
    {
        IsCloudScene = set.IsCloudScene,
        CloudSceneId = set.CloudSceneId,
        CloudSceneFileName = set.CloudSceneFileName,
        CloudSceneSha256 = set.CloudSceneSha256,
        CloudSceneSize = set.CloudSceneSize,
        IsPremiumScene = set.IsPremiumScene,
        IsCloudSceneDownloaded = set.IsCloudSceneDownloaded,
        IsCloudHot = set.IsCloudHot,
        Name = set.Name,
        FolderPath = set.FolderPath,
        PreviewImage = set.PreviewImage,
        PreviewImageBytes = set.PreviewImageBytes,
        XmlPath = set.XmlPath,
        IsEncryptedPackage = set.IsEncryptedPackage,
        IsPublisherInstalledPackage = set.IsPublisherInstalledPackage,
        IsVerifiedCloudPackage = set.IsVerifiedCloudPackage,
        EncryptedPackagePath = set.EncryptedPackagePath,
        EncryptedConfigRelativePath = set.EncryptedConfigRelativePath,
        IsEncryptedPackageReadable = set.IsEncryptedPackageReadable,
        IsOblevikPackage = set.IsOblevikPackage,
        OblevikPackagePath = set.OblevikPackagePath,
        OblevikSceneRelativePath = set.OblevikSceneRelativePath,
        XrType = set.XrType,
        LibraryCategory = set.LibraryCategory,
        HasAnimationFiles = set.HasAnimationFiles,
        HasBackgroundFiles = set.HasBackgroundFiles,
        SceneSizeBytes = set.SceneSizeBytes,
        CreatedAt = set.CreatedAt,
        TagSummary = set.TagSummary,
        Category = set.Category,
        Resolution = set.Resolution,
        Fingerprint = _virtualSetFingerprints.GetValueOrDefault(set.FolderPath, string.Empty)
    };

    private static VirtualSet FromCacheRecord(VirtualSetCacheRecord record)
    {
        // A record without a preview path falls back to its cached preview copy while that file
        // still exists.
        var set = new VirtualSet
        {
            IsCloudScene = record.IsCloudScene,
            CloudSceneId = record.CloudSceneId,
            CloudSceneFileName = record.CloudSceneFileName,
            CloudSceneSha256 = record.CloudSceneSha256,
            CloudSceneSize = record.CloudSceneSize,
            IsPremiumScene = record.IsPremiumScene,
            IsCloudSceneDownloaded = record.IsCloudSceneDownloaded,
            IsCloudHot = record.IsCloudHot,
            Name = record.Name,
            FolderPath = record.FolderPath,
            PreviewImage = string.IsNullOrWhiteSpace(record.PreviewImage) && File.Exists(record.PreviewCachePath)
                ? record.PreviewCachePath
                : record.PreviewImage,
            XmlPath = record.XmlPath,
            IsEncryptedPackage = record.IsEncryptedPackage,
            IsPublisherInstalledPackage = record.IsPublisherInstalledPackage,
            IsVerifiedCloudPackage = record.IsVerifiedCloudPackage,
            EncryptedPackagePath = record.EncryptedPackagePath,
            EncryptedConfigRelativePath = record.EncryptedConfigRelativePath,
            IsEncryptedPackageReadable = record.IsEncryptedPackageReadable,
            IsOblevikPackage = record.IsOblevikPackage,
            OblevikPackagePath = record.OblevikPackagePath,
            OblevikSceneRelativePath = record.OblevikSceneRelativePath,
            XrType = record.XrType,
            LibraryCategory = record.LibraryCategory,
            HasAnimationFiles = record.HasAnimationFiles,
            HasBackgroundFiles = record.HasBackgroundFiles,
            SceneSizeBytes = record.SceneSizeBytes,
            CreatedAt = record.CreatedAt,
            TagSummary = record.TagSummary,
            Category = record.Category,
            Resolution = record.Resolution
        };
        set.RefreshTags();
        return set;
    }

    /// <summary>
    /// A package keeps its config in a "name.scene.json" sidecar beside it (it moves with the
    /// package); a scene folder keeps ".scene.json" inside. Cloud placeholders and container
    /// entries have no place of their own.
    /// </summary>
    private static string? GetSceneConfigPath(VirtualSet set)
    {
        // The extension is swapped, so D:\Lib\A\scene.rsvs gives D:\Lib\A\scene.scene.json.
        if (set.IsEncryptedPackage && !string.IsNullOrWhiteSpace(set.EncryptedPackagePath))
        {
            return Path.ChangeExtension(set.EncryptedPackagePath, ".scene.json");
        }

        if (string.IsNullOrWhiteSpace(set.FolderPath) || set.IsOblevikPackage || set.FolderPath.Contains('|') ||
            set.FolderPath.StartsWith("cloud://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A FolderPath that names a file gets a sidecar beside it; anything else is treated as a
        // folder, even one that does not exist.
        return File.Exists(set.FolderPath)
            ? Path.ChangeExtension(set.FolderPath, ".scene.json")
            : Path.Combine(set.FolderPath, ".scene.json");
    }

    private void ApplySceneConfig(VirtualSet set)
    {
        var path = GetSceneConfigPath(set);
        if (path is null || !File.Exists(path))
        {
            return;
        }

        try
        {
            var config = JsonSerializer.Deserialize<SceneMetaRecord>(File.ReadAllText(path));
            // Only a non-blank category replaces the scene's own.
            if (!string.IsNullOrWhiteSpace(config?.Category))
            {
                set.Category = config.Category;
            }

            // Sidecar tags apply only when the scene has none, so tags already set win over the
            // file.
            if (config?.Tags.Count > 0 && set.Tags.Count == 0)
            {
                set.SetTags(config.Tags);
            }
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"读取场景配置失败：{Path.GetFileName(path)}（{ex.Message}）");
        }
    }

    private void SaveSceneConfig(VirtualSet set)
    {
        var path = GetSceneConfigPath(set);
        // Nothing is written when the sidecar's directory is missing; no folder is created for it.
        if (path is null || !Directory.Exists(Path.GetDirectoryName(path)))
        {
            return;
        }

        try
        {
            // Tags are copied into a new list, so the record does not share the scene's
            // collection.
            var config = new SceneMetaRecord { Name = set.Name, FolderPath = set.FolderPath, Category = set.Category, Tags = set.Tags.ToList() };
            File.WriteAllText(path, JsonSerializer.Serialize(config, IndentedJson));
        }
        catch (Exception ex)
        {
            AppendLog("WARN", $"保存场景配置失败：{set.Name}（{ex.Message}）");
        }
    }

    private string? TryGetSavedSceneCategory(VirtualSet set)
    {
        // A category saved by folder path takes precedence over one saved by name.
        if (!string.IsNullOrWhiteSpace(set.FolderPath) && _sceneCategoriesByPath.TryGetValue(set.FolderPath, out var byPath))
        {
            return byPath;
        }

        return !string.IsNullOrWhiteSpace(set.Name) && _sceneCategoriesByName.TryGetValue(set.Name, out var byName) ? byName : null;
    }

    /// <summary>The first sidebar category whose label the scene's folder, name or tags carry.</summary>
    private string? InferSceneCategory(VirtualSet set)
    {
        // The "all" and "materials" entries are skipped, FilterLabel is preferred over Title, and
        // the first match in sidebar order wins.
        return SidebarCategories
            .Where(item => item.Kind == SidebarListItemKind.Category && item.Id is not "all" and not "materials")
            .Select(item => string.IsNullOrWhiteSpace(item.FilterLabel) ? item.Title : item.FilterLabel)
            .FirstOrDefault(label => !string.IsNullOrWhiteSpace(label) && MatchesSidebarLabel(set, label));
    }

    private void SyncAvailableTagsFromScenes()
    {
        // Only new tags are appended, compared ignoring case; existing entries are never removed
        // here.
        foreach (var tag in _allVirtualSets.SelectMany(set => set.Tags).Select(NormalizeDisplayTag)
                     .Where(tag => !string.IsNullOrWhiteSpace(tag)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (!AvailableTags.Any(item => string.Equals(item, tag, StringComparison.OrdinalIgnoreCase)))
            {
                AvailableTags.Add(tag);
            }
        }
    }

    private void RefreshTagFilterOptions()
    {
        TagFilterOptions.Clear();
        TagFilterOptions.Add(AllTagsText);
        // Deduplicated ignoring case and sorted by the current culture, after the all-tags entry.
        foreach (var tag in AvailableTags.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(tag => tag, StringComparer.CurrentCulture))
        {
            TagFilterOptions.Add(tag);
        }

        // A filter on a tag that no longer exists falls back to all tags.
        if (!TagFilterOptions.Contains(_selectedTagFilter, StringComparer.OrdinalIgnoreCase))
        {
            _selectedTagFilter = AllTagsText;
            OnPropertyChanged(nameof(SelectedTagFilter));
        }
    }

    private void ResetToDefaultSceneLibraryView()
    {
        _showSelectedPremiumOnly = false;
        SetProperty(ref _selectedSceneToolbarFilter, ToolbarFilterAllText, nameof(SelectedSceneToolbarFilter));
        InvalidateSceneFilterCache();
        ApplySceneToolbarFilter(ToolbarFilterAllText);
    }

    private void MarkRecentlyUsed(VirtualSet item)
    {
        var now = DateTime.Now;
        var record = _recentRecords.FirstOrDefault(record => string.Equals(record.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        // Matched by name, ignoring case: an existing record gets the new time and a higher use
        // count, and an unknown name gets a new record.
        if (record is null)
        {
            _recentRecords.Add(new RecentVirtualSetRecord { Name = item.Name, UsedAt = now });
        }
        else
        {
            record.UsedAt = now;
            record.UseCount++;
        }

        // Saved at once on every use.
        _recentUsageService.Save(_recentRecords);
        // Every listed scene with the same name is marked, plus the item passed in, which may not
        // be in the list; a listed item is just set twice.
        foreach (var scene in _allVirtualSets.Where(scene => string.Equals(scene.Name, item.Name, StringComparison.OrdinalIgnoreCase)).Append(item))
        {
            scene.LastUsedAt = now;
            scene.IsImported = true;
        }

        InvalidateSceneFilterCache();
        RefreshHomeCollections();
    }

    private void OnSelectVirtualSet(object? parameter)
    {
        if (parameter is VirtualSet set)
        {
            SelectedVirtualSet = set;
        }
    }

    private void OnToggleFavorite(object? parameter)
    {
        if (parameter is not VirtualSet set)
        {
            return;
        }

        // Favourites are kept by name, so on the next load every scene with this name is marked.
        set.IsFavorite = !set.IsFavorite;
        if (set.IsFavorite)
        {
            _favoriteNames.Add(set.Name);
        }
        else
        {
            _favoriteNames.Remove(set.Name);
        }

        SaveFavorites();
        RefreshSceneMarks(set);
        AppendLog("INFO", (set.IsFavorite ? "已收藏：" : "已取消收藏：") + set.Name);
    }

    private void OnToggleHotScene(object? parameter)
    {
        // Falls back to the selected scene when no scene is passed.
        if ((parameter as VirtualSet ?? SelectedVirtualSet) is not { } set)
        {
            return;
        }

        // Only the local mark is toggled; a cloud hot mark stays shown.
        if (!_hotSceneNames.Remove(set.Name))
        {
            // Remove returns false when the name was absent, so a name is added only when it was
            // not there and removed when it was.
            _hotSceneNames.Add(set.Name);
        }

        // IsHot is read back from the set rather than flipped, so it always matches what
        // SaveHotScenes writes.
        set.IsHot = _hotSceneNames.Contains(set.Name);
        SaveHotScenes();
        RefreshSceneMarks(set);
        AppendLog("INFO", (set.IsHot ? "已设为热门：" : "已取消热门：") + set.Name);
    }

    private void RefreshSceneMarks(VirtualSet set)
    {
        InvalidateSceneFilterCache();
        ApplyCurrentFilter();
        RefreshHomeCollections();
        // The favourite and hot texts are raised only when the toggled scene is the selected
        // instance itself.
        if (ReferenceEquals(set, SelectedVirtualSet))
        {
            OnPropertyChanged(nameof(SelectedVirtualSetFavoriteText));
            OnPropertyChanged(nameof(SelectedVirtualSetHotText));
        }

        // Makes WPF query every command's CanExecute again, so commands that depend on these marks
        // update.
        CommandManager.InvalidateRequerySuggested();
    }
}
