/*
 * Lists the library root's category folders with counts of plain scene folders and existing .rsvs
 * packages, lets the user pick categories in a dialog, then packs each plain scene folder of the
 * chosen categories into a package beside it. When the user asks for it, each packed folder is
 * then moved into a backup tree next to the library root. Each folder's failure is counted and
 * logged without stopping the run, and a rescan follows at the end.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Views;

namespace evvoVel.ViewModels;

/// <summary>
/// Encrypting library categories: each plain scene folder of a chosen category is packed into an
/// .rsvs package beside it, and the folder is optionally moved to a backup folder.
/// </summary>
public partial class MainViewModel : ViewModelBase, IDisposable
{
    public ICommand EncryptLibraryCommand { get; }

    private static IEnumerable<string> GetPlainSceneFolders(string categoryFolder) =>
        Directory.EnumerateDirectories(categoryFolder).Where(IsPlainSceneDirectory);

    private async Task OnEncryptLibraryAsync()
    {
        var root = PrimaryLibraryPath;
        // A category is offered when it has pending folders or existing packages, so a fully
        // packed category still appears; one with neither is dropped.
        var categories = Directory.EnumerateDirectories(root)
            .Select(folder => new EncryptLibraryCategoryInfo(
                Path.GetFileName(folder),
                GetPlainSceneFolders(folder).Count(),
                Directory.EnumerateFiles(folder, "*.rsvs").Count()))
            .Where(category => category.PendingCount + category.ExistingCount > 0)
            .ToList();
        if (categories.Count == 0)
        {
            ShowAppMessageBox("场景库中没有可加密的场景分类。", "加密场景库", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (EncryptLibraryDialog.ShowDialog(Application.Current?.MainWindow, categories) is not { } selection)
        {
            return;
        }

        // The backup root is a sibling of the library root: for D:\Lib\ the trailing separator is
        // trimmed, giving the parent D:\ as its base. When there is no parent, the root itself is
        // used.
        var backupRoot = Path.Combine(Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) ?? root, "场景备份");
        var packed = 0;
        var failed = 0;
        // Paired with EndManagedLibraryMutation in finally, so the folder watcher does not rescan
        // while packages are half written.
        BeginManagedLibraryMutation();
        try
        {
            foreach (var category in selection.CategoryNames)
            {
                // ToList takes the folder list up front, because folders are moved away while the
                // loop runs.
                foreach (var folder in GetPlainSceneFolders(Path.Combine(root, category)).ToList())
                {
                    var packagePath = folder + ".rsvs";
                    try
                    {
                        // A throw here skips the move, so the original folder stays. Cancellation
                        // is not among the caught types, so it ends the whole run, and the finally
                        // still closes the bracket.
                        await _packageService.PackFolderAsync(folder, packagePath, _applicationLifetimeCts.Token);
                        if (selection.MoveOriginalToBackup)
                        {
                            var backupPath = Path.Combine(backupRoot, category, Path.GetFileName(folder));
                            // The category folder under the backup root is created on first use.
                            Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                            Directory.Move(folder, backupPath);
                        }

                        packed++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or CryptographicException)
                    {
                        failed++;
                        AppendLog("ERROR", $"加密场景失败：{Path.GetFileName(folder)}（{BuildEncryptedPackageFailureMessage(ex)}）");
                    }
                }
            }
        }
        finally
        {
            EndManagedLibraryMutation();
        }

        AppendLog("INFO", $"场景库加密完成：成功 {packed} / 失败 {failed}");
        await ScanVirtualSetsAsync("加密场景库后刷新");
    }
}
