/*
 * Command handlers and CanExecute checks for the main window, together with small types and file
 * helpers used by its import and export work. Each handler forwards to a method of the same
 * partial class. Async work runs through async void wrappers, so a command's synchronous Execute
 * can start the task without awaiting it. Most CanExecute checks read view-model state such as
 * busy flags, text inputs or whether a directory exists.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Defaults are empty strings and empty lists, so an instance that never receives these values
    /// holds no null collections. ExportedAt is left at DateTime's default.
    /// </summary>
    private sealed class MigrationPackageManifest
    {
        public string AppName { get; init; } = string.Empty;
        public string AppVersion { get; init; } = string.Empty;
        public DateTime ExportedAt { get; init; }
        public List<string> LibraryPaths { get; init; } = new();
        public List<string> Categories { get; init; } = new();
        public List<MigrationPackageManifestItem> Items { get; init; } = new();
    }

    /// <summary>
    /// One entry of the manifest's Items list, pairing a scene name with a package file name and a
    /// source kind.
    /// </summary>
    private sealed class MigrationPackageManifestItem
    {
        public string SceneName { get; init; } = string.Empty;
        public string PackageFileName { get; init; } = string.Empty;
        public string SourceKind { get; init; } = string.Empty;
    }

    /// <summary>
    /// Mutable counters, so a result can be filled in step by step while scenes are processed.
    /// </summary>
    private sealed class SceneLibraryImportResult
    {
        public int Imported { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public int ActivatedKeys { get; set; }
    }

    /// <summary>
    /// Pulling scenes is blocked while a material scan runs, and the same import runs as the
    /// import-material action.
    /// </summary>
    private bool CanPullScenes(object parameter) => !IsMaterialScanning;
    private async void OnPullScenes(object parameter) => await OnImportMaterialAsync(parameter);

    /// <summary>
    /// The parameter must be a MaterialAsset whose file still exists on disk. A null or missing
    /// path makes File.Exists false, so the command stays disabled.
    /// </summary>
    private bool CanLoadMaterial(object parameter) => parameter is MaterialAsset asset && File.Exists(asset.FilePath) && !IsImporting;

    /// <summary>
    /// "-" stands for no configured library path and is rejected before the disk is checked.
    /// </summary>
    private bool CanOpenLibraryDir(object _) => PrimaryLibraryPath != "-" && Directory.Exists(PrimaryLibraryPath);
    private void OnOpenMyScenesDir(object _) => OnOpenDirectory(MyScenesScanPath, "我的场景目录");
    private bool CanOpenMyScenesDir(object _) => !string.IsNullOrWhiteSpace(MyScenesScanPath) && Directory.Exists(MyScenesScanPath);
    private void OnOpenSceneLibraryDir(object _) => OnOpenDirectory(PrimaryLibraryPath, "场景库目录");
    private bool CanOpenSceneLibraryDir(object _) => PrimaryLibraryPath != "-" && Directory.Exists(PrimaryLibraryPath);
    /// <summary>
    /// Only a non-blank path is required here. Unlike the target-dir check below, it does not test
    /// that the directory exists.
    /// </summary>
    private bool CanOpenMaterialLibraryDir(object _) => !string.IsNullOrWhiteSpace(NewMaterialLibraryPathText);
    private void OnOpenMaterialLibraryDir(object _) => OnOpenDirectory(NewMaterialLibraryPathText, "素材库目录");
    private bool CanOpenMaterialLibraryTargetDir(object _) => !string.IsNullOrWhiteSpace(NewMaterialLibraryPathText) && Directory.Exists(NewMaterialLibraryPathText);
    private async void OnOpenLicenseCenter(object _) => await OnOpenLicenseAsync();
    private async void OnActivateLicense(object _) => await OnActivateLicenseAsync(true);
    private bool CanActivateLicense(object _) => !_isActivatingLicense && !string.IsNullOrWhiteSpace(ActivationCodeInput);
    private async void OnCreateTrialOrder(object _) => await OnCreateLicenseOrderAsync(LicensePlan.Trial);
    /// <summary>
    /// All three order commands share the IsCreatingLicenseOrder gate, so while one order is being
    /// created, every plan button is disabled.
    /// </summary>
    private bool CanCreateTrialOrder(object _) => !IsCreatingLicenseOrder;
    private async void OnCreateMonthlyOrder(object _) => await OnCreateLicenseOrderAsync(LicensePlan.Monthly);
    private bool CanCreateMonthlyOrder(object _) => !IsCreatingLicenseOrder;
    private async void OnCreateYearlyOrder(object _) => await OnCreateLicenseOrderAsync(LicensePlan.Yearly);
    private bool CanCreateYearlyOrder(object _) => !IsCreatingLicenseOrder;
    private void OnOpenRenewalPricing(object _) => OpenPricingPage();
    private async void OnRefreshOrder(object _) => await OnRefreshLicenseOrderAsync();
    /// <summary>
    /// Refreshing requires an existing order id, so it stays disabled until an order has been
    /// created.
    /// </summary>
    private bool CanRefreshOrder(object _) => !string.IsNullOrWhiteSpace(CurrentLicenseOrderId);
    private void OnToggleLicenseCenter(object _) => IsLicenseCenterMaximized = !IsLicenseCenterMaximized;
    private void OnCloseLicenseCenter(object _) => CloseLicenseCenter();
    private void OnCloseManualDialog(object _) => CloseManualPaymentDialog();
    private void OnCloseTrialRequestDialog(object _) => IsTrialRequestDialogOpen = false;
    private void OnCloseLicenseActivationSuccessDialog(object _) => IsLicenseActivationSuccessDialogOpen = false;

    /// <summary>
    /// An explicit VirtualSet parameter is accepted even when nothing is selected. Without one, the
    /// current selection is used.
    /// </summary>
    private bool CanAddSceneTag(object parameter) => (parameter is VirtualSet) || SelectedVirtualSet != null;
    private bool CanRemoveSceneTag(object parameter) => SelectedVirtualSet != null && parameter is CategoryItem;
    private bool CanAddCurrentSceneTag(object _) => SelectedVirtualSet != null && !string.IsNullOrWhiteSpace(NewSceneTagText);
    /// <summary>
    /// The string parameter is the tag to add, and a scene must be selected to receive it.
    /// </summary>
    private bool CanAddGlobalTag(object parameter) => SelectedVirtualSet != null && parameter is string;

    private async void OnTestCalneRelConnection(object _) => await OnTestCalneRelConnectionAsync();
    private async void OnRefreshCalneRelStatus(object _) => await DetectCalneRelInstallationAsync(true);
    private bool CanAddLibraryPath(object _) => !string.IsNullOrWhiteSpace(NewLibraryPathText);
    private async void OnImportEncryptedPackage(object _) => await OnImportEncryptedPackageAsync();
    private async void OnExportCurrentScenePdf(object _) => await OnExportCurrentSceneListPdfAsync();
    private bool CanExportCurrentScenePdf(object _) => !IsExportingScenePdf;
    private bool CanAddGlobalTagText(object _) => !string.IsNullOrWhiteSpace(NewGlobalTagText);

    /// <summary>
    /// Returns the last-write time in UTC ticks, or 0 for a blank or missing path. Real timestamps
    /// give large tick counts, so 0 marks "no usable file".
    /// </summary>
    internal static long GetFileTicksSafe(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return 0L;
            }

            return File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Returns the byte length, or 0 for a blank, missing or unreadable path. An existing empty
    /// file also gives 0, so 0 alone cannot tell empty from missing.
    /// </summary>
    internal static long GetFileLengthSafe(string? path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch
        {
            return 0L;
        }
    }
}
