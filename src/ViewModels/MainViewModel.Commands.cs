/*
 * Declares the commands the view binds to, an event for scene page navigation requests, and the
 * routine that probes the CalneRel connection and fills in CalneRelStatus. The probe first asks
 * whether the API answers. If it does, it reads the version and the video format and marks the
 * state Connected. If it does not and no process is running, it clears the metadata. If the
 * process runs but the API is silent, it reads what it can and reports ApiUnavailable.
 * CalneRelStatus and _lastCalneRelMetadataRefreshUtc are the state shared with the rest of the
 * class.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// These are get-only auto-properties, so each can only be assigned during construction, either
    /// in an initializer or in a constructor of this partial class.
    /// </summary>
    public ICommand RefreshCalneRelStatusCommand { get; }
    public ICommand DisconnectCalneRelCommand { get; }
    public ICommand LaunchCalneRelCommand { get; }
    public ICommand ToggleNotificationCenterCommand { get; }
    public ICommand MarkNotificationsReadCommand { get; }
    public ICommand ViewAllNotificationsCommand { get; }
    public ICommand ToggleSettingsMenuCommand { get; }
    public ICommand ToggleUserMenuCommand { get; }
    public ICommand OpenAccountProfileCommand { get; }
    public ICommand OpenAccountLicenseCommand { get; }
    public ICommand OpenAccountTicketsCommand { get; }
    public ICommand OpenSoftwareUpdateCommand { get; }
    public ICommand OpenOfficialWebsiteCommand { get; }
    public ICommand LogoutAccountCommand { get; }
    public ICommand ToggleHelpMenuCommand { get; }
    public ICommand SelectSystemSettingsSectionCommand { get; }
    public ICommand ToggleNewGlobalTagPopupCommand { get; }
    public ICommand ToggleSceneTagPopupCommand { get; }
    public ICommand AddSidebarCategoryCommand { get; }
    public ICommand DeleteSidebarCategoryCommand { get; }
    public ICommand BeginRenameSidebarCatalogCommand { get; }
    public ICommand CommitRenameSidebarCatalogCommand { get; }
    public ICommand CancelRenameSidebarCatalogCommand { get; }
    public ICommand BeginRenameSidebarCategoryCommand { get; }
    public ICommand CommitRenameSidebarCategoryCommand { get; }
    public ICommand CancelRenameSidebarCategoryCommand { get; }
    public ICommand BeginRenameVirtualSetCommand { get; }
    public ICommand CommitRenameVirtualSetCommand { get; }
    public ICommand CancelRenameVirtualSetCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowHelpCommand { get; }
    public ICommand OpenSupportFromLicenseCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand SelectHelpSectionCommand { get; }
    public ICommand OpenHelpLinkCommand { get; }
    public ICommand CloseSettingsDialogCommand { get; }
    public ICommand CloseHelpCenterCommand { get; }
    public ICommand OpenUserManualDialogCommand { get; }
    public ICommand CloseUserManualDialogCommand { get; }
    public ICommand OpenPrivacyPolicyDialogCommand { get; }
    public ICommand ClosePrivacyPolicyDialogCommand { get; }
    public ICommand CopySupportContactCommand { get; }
    public ICommand OpenSupportWechatQrCommand { get; }
    public ICommand JoinSupportQqGroupCommand { get; }
    public ICommand OpenFeedbackTicketsCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetLanguageCommand { get; }
    public ICommand ToggleSidebarLicenseCardCommand { get; }
    public ICommand RestoreDefaultSettingsCommand { get; }
    public ICommand SelectLogModeCommand { get; }
    public ICommand ToggleSidebarTagCommand { get; }
    public ICommand SelectSidebarCategoryCommand { get; }
    public ICommand SelectMaterialLibraryCommand { get; }
    public ICommand ReturnToSceneLibraryCommand { get; }
    public ICommand SelectMaterialCategoryCommand { get; }
    public ICommand SelectAllMaterialsCommand { get; }
    public ICommand RefreshMaterialLibraryCommand { get; }
    public ICommand ImportMaterialCommand { get; }
    public ICommand ActivateQuickTagCommand { get; }
    public ICommand SelectHomeTagCommand { get; }
    public ICommand ShowMoreHotScenesCommand { get; }
    public ICommand ShowRecentScenesCommand { get; }
    public ICommand OpenSettingsPageCommand { get; }
    public ICommand OpenLicenseManagementCommand { get; }
    public ICommand OpenLibraryDirectoryCommand { get; }
    public ICommand OpenMyScenesDirectoryCommand { get; }
    public ICommand OpenSystemLibraryDirectoryCommand { get; }
    public ICommand OpenMaterialLibraryDirectoryCommand { get; }
    public ICommand OpenLogDirectoryCommand { get; }
    public ICommand OpenLicenseCommand { get; }
    public ICommand ActivateLicenseCommand { get; }
    public ICommand PurchaseTrialLicenseCommand { get; }
    public ICommand PurchaseMonthlyLicenseCommand { get; }
    public ICommand PurchaseYearlyLicenseCommand { get; }
    public ICommand OpenPricingPageCommand { get; }
    public ICommand RefreshLicenseOrderCommand { get; }
    public ICommand ToggleLicenseCenterMaximizeCommand { get; }
    public ICommand CloseLicenseDialogCommand { get; }
    public ICommand CloseManualPaymentDialogCommand { get; }
    public ICommand CloseTrialRequestDialogCommand { get; }
    public ICommand CloseLicenseActivationSuccessDialogCommand { get; }
    public ICommand RemoveRecentSceneCommand { get; }
    public ICommand ToggleHotSceneCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand SelectVirtualSetCommand { get; }
    public ICommand NavigateScenePageCommand { get; }
    /// <summary>
    /// Subscribers receive a single int argument each time the event is raised.
    /// </summary>
    public event Action<int> ScenePageNavigationRequested;
    public ICommand OpenFolderCommand { get; }
    public ICommand OpenSceneLocationCommand { get; }
    public ICommand SetSelectedSceneCategoryCommand { get; }
    public ICommand AddSceneTagCommand { get; }
    public ICommand RemoveSceneTagCommand { get; }
    public ICommand TestCalneRelConnectionCommand { get; }
    public ICommand DetectCalneRelInstallationCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand AddLibraryPathCommand { get; }
    public ICommand ApplyLibraryPathCommand { get; }
    public ICommand ApplyMaterialLibraryPathCommand { get; }
    public ICommand ApplyMyScenesPathCommand { get; }
    public ICommand RemoveLibraryPathCommand { get; }
    public ICommand ImportEncryptedPackageCommand { get; }
    public ICommand ExportCurrentSceneListPdfCommand { get; }
    public ICommand AddGlobalTagCommand { get; }
    public ICommand RemoveGlobalTagCommand { get; }

    /// <summary>
    /// Moves CalneRelStatus through Connecting to one final state: Connected, Disconnected or
    /// ApiUnavailable. When keepConnectingOnFailure is true, a failed check leaves the state
    /// at Connecting, so a caller that keeps retrying never shows a failure in between.
    /// </summary>
    public async Task RefreshCalneRelStatusAsync(CancellationToken cancellationToken = default, bool keepConnectingOnFailure = false)
    {
        // Connecting is set before any await, so the view shows progress while the checks run. If
        // an exception escapes one of the unguarded calls below, the state stays at Connecting.
        CalneRelStatus.State = CalneRelConnectionState.Connecting;
        if (await _calnerelApi.IsApiAvailableAsync(cancellationToken))
        {
            // The warm-up also runs on the path where the process runs but the API is silent. It
            // is skipped only when no process is running.
            StartCalneRelImportUiWarmup();
            try
            {
                // A null version keeps the previous value instead of blanking it. Any exception is
                // swallowed, so a failed version read never stops the connection from being marked
                // Connected.
                CalneRelStatus.Version = await _calnerelApi.GetVersionAsync(cancellationToken) ?? CalneRelStatus.Version;
            }
            catch
            {
            }

            try
            {
                // There are three fallbacks in order: the live format from the API, then the
                // configured format, then the value already shown. For example, if the live read
                // returns null and the configured read returns "1080p50", the status shows
                // "1080p50".
                CalneRelStatus.VideoFormat = await _calnerelApi.GetVideoFormatAsync(cancellationToken)
                    ?? await _calnerelApi.GetConfiguredVideoFormatAsync(cancellationToken)
                    ?? CalneRelStatus.VideoFormat;
            }
            catch
            {
                // The live read threw, so only the configured format is tried. This call sits
                // inside the catch, so an exception from it leaves the method with the state still
                // at Connecting.
                CalneRelStatus.VideoFormat = await _calnerelApi.GetConfiguredVideoFormatAsync(cancellationToken)
                    ?? CalneRelStatus.VideoFormat;
            }

            // This records when the metadata was last read, so other code can tell how fresh
            // Version and VideoFormat are.
            _lastCalneRelMetadataRefreshUtc = DateTime.UtcNow;
            CalneRelStatus.State = CalneRelConnectionState.Connected;
            return;
        }

        // This point is reached only when the API check returned false. The process check
        // separates "not started" from "started but not answering".
        if (!_calnerelApi.IsProcessRunning())
        {
            CalneRelStatus.Version = string.Empty;
            CalneRelStatus.VideoFormat = string.Empty;
            // MinValue resets the refresh time to the earliest possible instant, so the cleared
            // metadata counts as never read.
            _lastCalneRelMetadataRefreshUtc = DateTime.MinValue;
            // With keepConnectingOnFailure, a retrying caller keeps showing Connecting instead of
            // flashing Disconnected between attempts.
            CalneRelStatus.State = keepConnectingOnFailure
                ? CalneRelConnectionState.Connecting
                : CalneRelConnectionState.Disconnected;
            return;
        }

        StartCalneRelImportUiWarmup();
        try
        {
            CalneRelStatus.Version = await _calnerelApi.GetVersionAsync(cancellationToken) ?? CalneRelStatus.Version;
        }
        catch
        {
        }

        // Only the configured format is read here, because the API did not answer the availability
        // check. This call has no try, so an exception propagates with the state left at
        // Connecting.
        CalneRelStatus.VideoFormat = await _calnerelApi.GetConfiguredVideoFormatAsync(cancellationToken)
            ?? CalneRelStatus.VideoFormat;
        // The timestamp is updated even though the API is unavailable, because Version and
        // VideoFormat were just read from the running process.
        _lastCalneRelMetadataRefreshUtc = DateTime.UtcNow;
        // A running process whose API does not answer is reported as ApiUnavailable, unless
        // the caller asked to stay in Connecting.
        CalneRelStatus.State = keepConnectingOnFailure
            ? CalneRelConnectionState.Connecting
            : CalneRelConnectionState.ApiUnavailable;
    }
}
