/*
 * Exports the filtered scene list to PDF, resolves and maintains the scene and material library
 * path lists, and handles tag and log commands. The bundled template library is kept at the front
 * of LibraryPaths. The path comparison helpers all resolve full paths and compare
 * case-insensitively. Most path-changing handlers follow one order: create and normalize the
 * directory, update the collection, save settings, reconfigure the folder watcher, then start a
 * rescan without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Writes the currently filtered scenes to a PDF file that the user picks, and reports the
    /// result through the log and a message box.
    /// </summary>
    private async Task OnExportCurrentSceneListPdfAsync()
    {
        // Stops the pending search debounce and applies the filter now, so the export matches the
        // current search text rather than a stale filtered list.
        _searchFilterTimer?.Stop();
        ApplyCurrentFilter();

        // Falls back to the catalog title when no category is selected or its title is blank, e.g.
        // catalog "A" with no category gives the title "A - A".
        var categoryTitle = !string.IsNullOrWhiteSpace(SelectedSidebarCategory?.Title)
            ? SelectedSidebarCategory!.Title
            : SidebarCatalogTitle;
        var title = $"{SidebarCatalogTitle} - {categoryTitle}";
        // The default name is the sanitized category plus a local timestamp, e.g. category "室内/白"
        // becomes "室内_白_场景列表_<yyyyMMdd_HHmm>.pdf" because '/' is replaced.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出当前场景列表为 PDF",
            Filter = "PDF 文件 (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"{SanitizeFileName(categoryTitle)}_场景列表_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
        };

        // ShowDialog returns bool?, and both cancel (false) and null leave without exporting or
        // setting the busy flag.
        if (dialog.ShowDialog(Application.Current.MainWindow) != true)
        {
            return;
        }

        // Takes the snapshot on the calling thread before the background work, so later filter
        // changes do not affect the export. Non-empty preview bytes are copied into new arrays,
        // and empty or null bytes become null.
        var scenes = _filteredVirtualSets
            .Select(scene => new ScenePdfExportItem(
                scene.Name,
                scene.PreviewImage,
                scene.PreviewImageBytes is { Length: > 0 } bytes ? bytes.ToArray() : null))
            .ToList();

        // Set only after the dialog and the snapshot, and reset in finally so a failed export
        // still clears the busy state.
        IsExportingScenePdf = true;
        try
        {
            // Export runs on a thread-pool thread. After the await, the code resumes on the
            // calling context, so the log and message box calls run there.
            await Task.Run(() => ScenePdfExportService.Export(dialog.FileName, title, scenes));
            AppendLog("INFO", $"已导出场景列表 PDF：{dialog.FileName}（{scenes.Count} 个场景）");
            ShowAppMessageBox($"PDF 导出完成，共包含 {scenes.Count} 个场景。\n\n{dialog.FileName}", "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // The exception is logged and shown but not rethrown, so callers of this async method
            // never observe it.
            AppendLog("ERROR", "导出场景列表 PDF 失败：" + exception.Message);
            ShowAppMessageBox("无法生成 PDF：" + exception.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsExportingScenePdf = false;
        }
    }

    /// <summary>
    /// Persists settings first, then recreates the API client, so the client is built after the
    /// save has happened.
    /// </summary>
    private void OnSaveSettings(object? parameter)
    {
        SaveSettingsSilently();
        RecreateCalneRelApi();
        AppendLog("INFO", "设置已保存。");
    }

    /// <summary>
    /// Routes dialogs through the themed dialog owned by the main window, which may be null. The
    /// optional texts override the default button captions.
    /// </summary>
    private static MessageBoxResult ShowAppMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string? primaryButtonText = null, string? secondaryButtonText = null)
    {
        return Views.ThemedMessageBoxDialog.Show(Application.Current?.MainWindow, messageBoxText, caption, button, icon, primaryButtonText, secondaryButtonText);
    }

    private static Task<MessageBoxResult> ShowAppMessageBoxAsync(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string? primaryButtonText = null, string? secondaryButtonText = null)
    {
        return Views.ThemedMessageBoxDialog.ShowAsync(Application.Current?.MainWindow, messageBoxText, caption, button, icon, primaryButtonText, secondaryButtonText);
    }

    /// <summary>
    /// Prefers a folder named BundledTemplateDirectoryName beside the application folder, but only
    /// if it exists. Otherwise it returns the in-app location, even if that is missing. Example:
    /// app in C:\App\bin\ checks C:\App\&lt;name&gt;, otherwise returns C:\App\bin\&lt;name&gt;.
    /// </summary>
    private static string GetBundledTemplateLibraryPath()
    {
        var legacyPath = GetLegacyBundledTemplateLibraryPath();

        // The trailing separator is trimmed because GetParent("C:\App\bin\") returns C:\App\bin
        // itself instead of C:\App.
        var appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parentDirectory = Directory.GetParent(appDirectory);
        if (parentDirectory is not null)
        {
            var siblingPath = Path.Combine(parentDirectory.FullName, BundledTemplateDirectoryName);
            if (Directory.Exists(siblingPath))
            {
                return Path.GetFullPath(siblingPath);
            }
        }

        return legacyPath;
    }

    private static string GetLegacyBundledTemplateLibraryPath()
    {
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, BundledTemplateDirectoryName));
    }

    /// <summary>
    /// True when the path resolves to either the current bundled location or the in-app one,
    /// case-insensitively. Blank paths, or paths where GetFullPath throws, give false.
    /// </summary>
    private static bool IsBundledTemplateLibraryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            return string.Equals(fullPath, GetBundledTemplateLibraryPath(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fullPath, GetLegacyBundledTemplateLibraryPath(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the first entry that matches either bundled location to index 0 and rewrites it as the
    /// current resolved path, or inserts one if none matches. Example: ["D:\Lib", legacy] becomes
    /// [template, "D:\Lib"]. The count grows only on insert.
    /// </summary>
    private static void AddBundledTemplateLibraryPath(IList<string> libraryPaths)
    {
        var templatePath = GetBundledTemplateLibraryPath();
        // Failures to create the folders are ignored, so the path is still placed in the list even
        // when it could not be created.
        try
        {
            Directory.CreateDirectory(templatePath);
            Directory.CreateDirectory(Path.Combine(templatePath, "我的场景"));
        }
        catch
        {
        }

        var bundledIndex = -1;
        for (var index = 0; index < libraryPaths.Count; index++)
        {
            if (IsBundledTemplateLibraryPath(libraryPaths[index]))
            {
                bundledIndex = index;
                break;
            }
        }

        // Overwriting in place replaces a stale legacy entry with the current path without
        // shifting the other entries.
        if (bundledIndex == 0)
        {
            libraryPaths[0] = templatePath;
            return;
        }

        if (bundledIndex > 0)
        {
            libraryPaths.RemoveAt(bundledIndex);
        }

        libraryPaths.Insert(0, templatePath);
    }

    private void EnsureBundledTemplateLibraryPath()
    {
        var oldCount = LibraryPaths.Count;
        AddBundledTemplateLibraryPath(LibraryPaths);
        // Notifications are raised only when the count changed, meaning an insert happened. A move
        // or an in-place rewrite raises nothing here.
        if (LibraryPaths.Count != oldCount)
        {
            OnPropertyChanged(nameof(ScanLibraryPath));
            OnPropertyChanged(nameof(PrimaryLibraryPath));
        }
    }

    /// <summary>
    /// Imports a key file found in the bundled template folder, then deletes it so later starts
    /// skip the import. If the import throws, the file is kept and a warning is logged.
    /// </summary>
    private void ImportBundledTemplateKeyIfPresent()
    {
        var keyPath = Path.Combine(GetBundledTemplateLibraryPath(), BundledTemplateKeyFileName);
        if (!File.Exists(keyPath))
        {
            return;
        }

        try
        {
            _packageService.ImportPortableKey(keyPath);
            AppendLog("INFO", "已加载内置场景模板密钥。");
            try
            {
                // Clears attributes such as ReadOnly first, because File.Delete fails on read-only
                // files.
                File.SetAttributes(keyPath, FileAttributes.Normal);
                File.Delete(keyPath);
            }
            catch
            {
                // 尝试删除明文 key（若失败则静默忽略）
            }
        }
        catch (Exception exception)
        {
            AppendLog("WARN", "内置场景模板密钥加载失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Picks the first existing non-bundled library, then any existing library, then the trimmed
    /// NewLibraryPathText, then the scanner default. CreateDirectory exceptions propagate to the
    /// caller.
    /// </summary>
    private string EnsurePrimaryLibraryPath()
    {
        var path = LibraryPaths.FirstOrDefault(item => !IsBundledTemplateLibraryPath(item) && Directory.Exists(item))
                   ?? LibraryPaths.FirstOrDefault(Directory.Exists);

        if (string.IsNullOrWhiteSpace(path))
        {
            path = string.IsNullOrWhiteSpace(NewLibraryPathText)
                ? _scanner.DefaultLibraryPath
                : NewLibraryPathText.Trim();
        }

        Directory.CreateDirectory(path);

        // The duplicate check compares raw strings case-insensitively without normalizing. A new
        // path is added, saved and watched.
        if (!LibraryPaths.Any(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase)))
        {
            LibraryPaths.Add(path);
            SaveSettingsSilently();
            ConfigureFolderWatcher();
        }

        return path;
    }

    /// <summary>
    /// Returns the primary library path for importing scene templates. An access-denied error from
    /// CreateDirectory here is rethrown with install guidance and keeps the original as the inner
    /// exception.
    /// </summary>
    private string EnsureSceneTemplatesImportPath()
    {
        var targetPath = EnsurePrimaryLibraryPath();

        try
        {
            Directory.CreateDirectory(targetPath);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new UnauthorizedAccessException(
                $"无法写入素材目录：{targetPath}\n请使用管理员权限运行素材安装程序，或将素材安装到受支持的安装目录。",
                exception);
        }

        // Raised on every successful call, because EnsurePrimaryLibraryPath may have added a path.
        OnPropertyChanged(nameof(ScanLibraryPath));
        OnPropertyChanged(nameof(PrimaryLibraryPath));
        return targetPath;
    }

    private void OnAddLibraryPath(object? parameter)
    {
        var path = NewLibraryPathText.Trim();

        // Empty input acts as a reset: the list becomes just the bundled path, the text box shows
        // it, and a rescan starts.
        if (string.IsNullOrWhiteSpace(path))
        {
            LibraryPaths.Clear();
            LibraryPaths.Add(GetBundledTemplateLibraryPath());
            NewLibraryPathText = GetBundledTemplateLibraryPath();
            SaveSettingsSilently();
            ConfigureFolderWatcher();
            AppendLog("INFO", "已清除自定义场景库路径，恢复为系统场景库。 ");
            _ = ScanVirtualSetsAsync("场景库路径已清除");
            return;
        }

        try
        {
            // Creates the directory, then normalizes it, so relative input becomes absolute. On
            // failure, an error box is shown and the list is left unchanged.
            Directory.CreateDirectory(path);
            path = Path.GetFullPath(path);
        }
        catch (Exception exception)
        {
            ShowAppMessageBox("无法创建或访问场景库目录：" + exception.Message, "新增场景库路径", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // An already-listed path (case-insensitive) only echoes the normalized path back into the
        // text box. Nothing is saved and no rescan starts.
        if (LibraryPaths.Any(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase)))
        {
            NewLibraryPathText = path;
            return;
        }

        LibraryPaths.Add(path);
        NewLibraryPathText = string.Empty;
        SaveSettingsSilently();
        ConfigureFolderWatcher();
        _ = ScanVirtualSetsAsync("启动扫描");
    }

    /// <summary>
    /// Finds a free file name in libraryPath. A blank name becomes "scene.rsvs", and GetFileName
    /// strips any directory part. If "a.rsvs" exists, it tries "a (2).rsvs", then "a (3).rsvs". For
    /// "a" it tries "a" first, then "a (2).rsvs".
    /// </summary>
    private static string GetAvailablePackagePath(string libraryPath, string fileName)
    {
        var safeFileName = string.IsNullOrWhiteSpace(fileName) ? "scene.rsvs" : Path.GetFileName(fileName);
        var baseName = Path.GetFileNameWithoutExtension(safeFileName);
        var extension = Path.GetExtension(safeFileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".rsvs";
        }

        var targetPath = Path.Combine(libraryPath, safeFileName);
        var index = 2;
        while (File.Exists(targetPath))
        {
            targetPath = Path.Combine(libraryPath, $"{baseName} ({index++}){extension}");
        }

        return targetPath;
    }

    /// <summary>
    /// Compares fully resolved paths case-insensitively. Any resolution error yields false instead
    /// of throwing.
    /// </summary>
    private static bool IsSamePath(string leftPath, string rightPath)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(leftPath),
                Path.GetFullPath(rightPath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string BuildEncryptedPackageFailureMessage(Exception exception)
    {
        // Cryptographic failures map to a fixed hint about a missing key exported from the old
        // computer, and other exceptions pass their own message through.
        return exception switch
        {
            System.Security.Cryptography.CryptographicException => "无法解密，可能缺少旧电脑导出的密钥。",
            InvalidDataException => exception.Message,
            _ => exception.Message
        };
    }

    private static int CountEncryptedPackages(string libraryPath)
    {
        try
        {
            // Counts only top-level .rsvs files. A missing or unreadable directory returns 0.
            return Directory.EnumerateFiles(libraryPath, "*.rsvs", SearchOption.TopDirectoryOnly).Count();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Replaces each invalid character with '_' instead of dropping it, e.g. "a:b" becomes "a_b".
    /// Null, or a result that is all whitespace, falls back to "scene".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safeName = new string((name ?? string.Empty)
            .Select(character => invalid.Contains(character) ? '_' : character)
            .ToArray());

        return string.IsNullOrWhiteSpace(safeName) ? "scene" : safeName;
    }

    /// <summary>
    /// Replaces the whole library list with one path. For blank text, CreateDirectory("") throws
    /// ArgumentException, so the error box is shown.
    /// </summary>
    private void OnApplyLibraryPath(object? parameter)
    {
        var path = NewLibraryPathText.Trim();

        try
        {
            Directory.CreateDirectory(path);
            path = Path.GetFullPath(path);
        }
        catch (Exception exception)
        {
            ShowAppMessageBox("无法创建或访问场景库目录：" + exception.Message, "应用场景库路径", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Lets code that checks this flag ignore the Clear and Add. The flag is reset in finally
        // even if either call throws.
        _suppressLibraryPathCollectionChanged = true;
        try
        {
            LibraryPaths.Clear();
            LibraryPaths.Add(path);
        }
        finally
        {
            _suppressLibraryPathCollectionChanged = false;
        }

        NewLibraryPathText = path;
        OnPropertyChanged(nameof(ScanLibraryPath));
        OnPropertyChanged(nameof(PrimaryLibraryPath));
        SaveSettingsSilently();
        ConfigureFolderWatcher();
        AppendLog("INFO", "已切换场景库路径：" + path);

        // 按用户行为语义：更换本地场景库路径 = 旧路径下本地场景不应再属于新路径。
        ResetLocalScenesForLibraryPathChange();

        // The rescan runs after the reset, so only scenes under the new path come back.
        _ = ScanVirtualSetsAsync("场景库路径已更新");
    }

    /// <summary>
    /// Keeps only cloud scenes, clears fingerprints along with the dropped local scenes, and
    /// selects the first cloud scene or null. The filter cache is invalidated before the filter is
    /// applied, and tags are synced before the tag options are rebuilt.
    /// </summary>
    private void ResetLocalScenesForLibraryPathChange()
    {
        var cloudScenes = _allVirtualSets.Where(scene => scene.IsCloudScene).ToList();
        _allVirtualSets.Clear();
        _allVirtualSets.AddRange(cloudScenes);
        _virtualSetFingerprints.Clear();
        SelectedVirtualSet = cloudScenes.FirstOrDefault();
        InvalidateSceneFilterCache();
        SyncAvailableTagsFromScenes();
        RefreshTagFilterOptions();
        ApplyCurrentFilter();
        RefreshHomeCollections();
        OnPropertyChanged(nameof(HasPendingCloudScenes));
        OnPropertyChanged(nameof(HasNoVirtualSets));
        OnPropertyChanged(nameof(ShouldShowBlockingScanOverlay));
        ScheduleSceneCacheSave();
    }

    /// <summary>
    /// Switching the material library replaces the list with one path and resets the four load
    /// flags, so materials count as not loaded and needing a cache refresh before the watcher is
    /// reconfigured and the scan starts.
    /// </summary>
    private void OnApplyMaterialLibraryPath(object? parameter)
    {
        var path = NewMaterialLibraryPathText.Trim();

        try
        {
            Directory.CreateDirectory(path);
            path = Path.GetFullPath(path);
        }
        catch (Exception exception)
        {
            ShowAppMessageBox("无法创建或访问素材库目录：" + exception.Message, "应用素材库路径", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MaterialLibraryPaths.Clear();
        MaterialLibraryPaths.Add(path);
        NewMaterialLibraryPathText = path;
        _materialAssetsLoaded = false;
        _materialRefreshRequested = false;
        _materialCacheNeedsRefresh = true;
        _materialInitialRefreshScheduled = false;
        OnPropertyChanged(nameof(MaterialLibraryPathDisplay));
        SaveSettingsSilently();
        AppendLog("INFO", "已切换素材库路径：" + path);
        ConfigureMaterialLibraryWatcher();
        _ = ScanMaterialAssetsAsync("素材库路径已更新");
    }

    private void OnApplyMyScenesPath(object? parameter)
    {
        var path = MyScenesScanPath.Trim();
        var previousPath = NormalizeOptionalPath(MyScenesScanPath);

        if (string.IsNullOrWhiteSpace(path))
        {
            foreach (var item in LibraryPaths.Where(item => string.Equals(item, previousPath, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                LibraryPaths.Remove(item);
            }

            // Re-adds the bundled path so the library list is not left empty after removal.
            if (LibraryPaths.Count == 0)
            {
                LibraryPaths.Add(GetBundledTemplateLibraryPath());
            }

            MyScenesScanPath = string.Empty;
            SaveSettingsSilently();
            ConfigureFolderWatcher();
            AppendLog("INFO", "已清除我的场景扫描路径；原文件未删除。 ");
            _ = ScanVirtualSetsAsync("我的场景路径已清除");
            return;
        }

        try
        {
            // Creates and normalizes the directory before storing it. On failure, MyScenesScanPath
            // keeps its old value.
            Directory.CreateDirectory(path);
            path = Path.GetFullPath(path);
        }
        catch (Exception exception)
        {
            ShowAppMessageBox("无法创建或访问场景库目录：" + exception.Message, "应用场景库路径", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MyScenesScanPath = path;
        SaveSettingsSilently();
        ConfigureFolderWatcher();
        AppendLog("INFO", $"已更新我的场景扫描路径：{path}（不计入全部场景）");
        _ = ScanVirtualSetsAsync("我的场景路径已更新");
    }

    /// <summary>
    /// Returns the trimmed full path, or an empty string for blank or unresolvable input. Callers
    /// treat the empty result as no path.
    /// </summary>
    private static string NormalizeOptionalPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return string.Empty;
        }
    }

    private bool IsMyScenesPath(string path)
    {
        var normalizedMyScenes = NormalizeOptionalPath(MyScenesScanPath);
        var normalizedPath = NormalizeOptionalPath(path);
        if (string.IsNullOrWhiteSpace(normalizedMyScenes) || string.IsNullOrWhiteSpace(normalizedPath))
        {
            return false;
        }

        return IsPathWithinRoot(normalizedPath, normalizedMyScenes);
    }

    /// <summary>
    /// A path is inside a root when it equals the root or starts with root plus one separator. So
    /// C:\Scenes\a is inside C:\Scenes, but C:\Scenes2 is not. Trimming first avoids a doubled
    /// separator.
    /// </summary>
    private static bool IsPathWithinRoot(string path, string root)
    {
        var normalizedPath = NormalizeOptionalPath(path);
        var normalizedRoot = NormalizeOptionalPath(root);
        if (string.IsNullOrWhiteSpace(normalizedPath) || string.IsNullOrWhiteSpace(normalizedRoot))
        {
            return false;
        }

        return normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.StartsWith(normalizedRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The client edition ignores the parameter and resets to the bundled path only. Otherwise the
    /// given string is removed, and the bundled path is re-added if the list becomes empty.
    /// </summary>
    private void OnRemoveLibraryPath(object? parameter)
    {
        if (IsClientEdition)
        {
            ResetClientLibraryPath();
            return;
        }

        if (parameter is not string path)
        {
            return;
        }

        LibraryPaths.Remove(path);
        if (LibraryPaths.Count == 0)
        {
            LibraryPaths.Add(GetBundledTemplateLibraryPath());
        }

        SaveSettingsSilently();
        ConfigureFolderWatcher();
        _ = ScanVirtualSetsAsync("启动扫描");
    }

    /// <summary>
    /// Unlike OnRemoveLibraryPath, this does not start a rescan. Folder-creation failures are
    /// ignored.
    /// </summary>
    private void ResetClientLibraryPath()
    {
        var templatePath = GetBundledTemplateLibraryPath();
        try
        {
            Directory.CreateDirectory(templatePath);
            Directory.CreateDirectory(Path.Combine(templatePath, "我的场景"));
        }
        catch
        {
        }

        LibraryPaths.Clear();
        LibraryPaths.Add(templatePath);
        NewLibraryPathText = templatePath;
        OnPropertyChanged(nameof(ScanLibraryPath));
        OnPropertyChanged(nameof(PrimaryLibraryPath));
        SaveSettingsSilently();
        ConfigureFolderWatcher();
    }

    private void OnAddGlobalTag(object? parameter)
    {
        var tag = NormalizeDisplayTag(NewGlobalTagText.Trim());
        // The duplicate check runs on the normalized tag, case-insensitively. A duplicate only
        // closes the popup and keeps the typed text.
        if (AvailableTags.Any(item => string.Equals(item, tag, StringComparison.OrdinalIgnoreCase)))
        {
            IsNewGlobalTagPopupOpen = false;
            return;
        }

        AvailableTags.Add(tag);
        NewGlobalTagText = string.Empty;
        IsNewGlobalTagPopupOpen = false;
        RefreshTagFilterOptions();
        RefreshHomeCollections();
        SaveSettingsSilently();
        AppendLog("INFO", "已新增场景标签：" + tag);
    }

    private void OnRemoveGlobalTag(object? parameter)
    {
        if (parameter is not string tag)
        {
            return;
        }

        AvailableTags.Remove(tag);
        // Removing the active filter tag falls back to AllTagsText, so the filter does not point
        // at a removed tag.
        if (string.Equals(SelectedTagFilter, tag, StringComparison.OrdinalIgnoreCase))
        {
            SelectedTagFilter = AllTagsText;
        }

        RefreshTagFilterOptions();
        RefreshHomeCollections();
        SaveSettingsSilently();
    }

    private void OnCopyLogs(object? parameter)
    {
        // Clipboard.SetText can throw when another process holds the clipboard. The failure is
        // logged instead of thrown.
        try
        {
            Clipboard.SetText(LogText);
            AppendLog("INFO", "日志已复制到剪贴板。");
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "复制日志失败：" + ex.Message);
        }
    }

    private void OnCopyLogEntry(object? parameter)
    {
        try
        {
            // Accepts a LogEntry or a raw string. Other types or blank text return without copying
            // or logging.
            var text = parameter switch
            {
                LogEntry entry => entry.DisplayText,
                string value => value,
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Clipboard.SetText(text);
            AppendLog("INFO", "已复制单行日志。");
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", "复制单行日志失败：" + ex.Message);
        }
    }

    private void OnClearLogs(object? parameter)
    {
        // Clears both the backing list and the visible collection, then logs, so the new log
        // starts with this entry.
        _allLogEntries.Clear();
        LogEntries.Clear();
        AppendLog("INFO", "日志已清空。");
    }
}
