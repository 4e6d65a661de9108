/*
 * Imports a virtual set into calneRel's program or preview output. Access checks and an importing
 * flag run first, then a shared gate serializes calneRel work while status notifications drive the
 * UI. If the set already exists, a dialog can cancel the import, switch to the existing set, or
 * force a new copy. A successful import is recorded for analytics and trial counting. The finally
 * block restores the connection light, releases the gate and reselects the scene.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Input;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    private async Task ImportVirtualSetAsync(VirtualSet item, string logPrefix, CalneRelImportTarget target, bool forceNew)
    {
        if (!await EnsureSceneActionAccessAsync(item, true))
        {
            return;
        }

        if (!EnsureCalneRelImportAccess(item, true))
        {
            return;
        }

        // A second request while one import runs returns silently, after the access checks and
        // before any state or toast changes.
        if (IsImporting)
        {
            return;
        }

        SelectedVirtualSet = item;
        IsImporting = true;
        var importTimer = Stopwatch.StartNew();
        ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.InProgress, item.Name, ""));
        AppendLog("INFO", $"导入：{item.Name}");
        // Set only after WaitAsync returns, so finally never calls Release for a gate this call
        // did not take.
        var acquiredOperationGate = false;

        try
        {
            await _calnerelOperationGate.WaitAsync().ConfigureAwait(true);
            acquiredOperationGate = true;

            // The helper has closed the importing toast when it gives false.
            if (!await EnsureCalneRelRunningForImportAsync(item, logPrefix).ConfigureAwait(true))
            {
                return;
            }

            CalneRelStatus.State = CalneRelConnectionState.Connecting;
            // Not awaited: the import goes on without waiting for window activation, which only
            // the application lifetime token cancels.
            _ = _calnerelApi.ActivateImportWindowAsync(_applicationLifetimeCts.Token);

            var importInfo = await _calnerelApi.FindExistingVirtualSetAsync(item);
            if (importInfo is not null)
            {
                var duplicateDecision = DuplicateImportDialog.ShowDialog(System.Windows.Application.Current.MainWindow, item.Name);
                if (duplicateDecision == DuplicateImportDecision.Cancel)
                {
                    AppendLog("INFO", $"取消重复导入：{item.Name}");
                    ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Close, item.Name, ""));
                    return;
                }

                if (duplicateDecision == DuplicateImportDecision.SwitchExisting)
                {
                    // For Program, the switch reuses the program import with forceNew false.
                    // Preview has its own switch call.
                    var switchResult = target == CalneRelImportTarget.Program
                        ? await _calnerelApi.ImportVirtualSetToProgramAsync(item, forceNew: false)
                        : await _calnerelApi.SwitchExistingVirtualSetToPreviewAsync(item);
                    HandleImportResult(item, target, switchResult);
                    NotifyImportFinished(item, switchResult);
                    return;
                }

                // Any other decision keeps importing but forces a new set beside the existing one.
                forceNew = true;
            }

            VirtualSet readyItem = await PrepareImportVirtualSetAsync(item);
            // Measured from the start of the method, so this time includes the access checks, the
            // gate wait and any time spent in the duplicate dialog.
            var prepareMilliseconds = importTimer.ElapsedMilliseconds;
            var result = target == CalneRelImportTarget.Program
                ? await _calnerelApi.ImportVirtualSetToProgramAsync(readyItem, forceNew)
                : await _calnerelApi.ImportVirtualSetToPreviewAsync(readyItem, forceNew);
            if (result.Status == CalneRelImportStatus.Success)
            {
                SceneImportAnalytics.Record(LicenseServerUrl, _accountSession?.Token ?? string.Empty, item.CloudSceneId);
                RecordSuccessfulTrialImport();
            }

            // Rename only after success, with an input key, when the title differs ignoring case.
            // For example, the title "studio a" for the set "Studio A" is left unchanged.
            if (result.Status == CalneRelImportStatus.Success &&
                !string.IsNullOrWhiteSpace(result.InputKey) &&
                !string.Equals(result.InputTitle, item.Name, StringComparison.OrdinalIgnoreCase))
            {
                await RenameImportedInputWithRetryAsync(result.InputKey, item.Name);
            }

            HandleImportResult(item, target, result);
            NotifyImportFinished(item, result);
            AppendLog("INFO", $"导入耗时：准备 {prepareMilliseconds} ms / 总计 {importTimer.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"导入失败：{ex.Message}");
            ImportStatusRequested?.Invoke(new ImportStatusNotification(ImportStatusKind.Failure, item.Name, ex.Message));
        }
        finally
        {
            // Runs on every exit, including the early returns after the gate, so workspace import
            // access is always completed.
            _workspaceManager.CompleteImportAccess(item);
            // A failed or cancelled import after calneRel answered leaves the light on Connecting;
            // calneRel is still there, so it goes back to Connected.
            if (CalneRelStatus.State == CalneRelConnectionState.Connecting)
            {
                CalneRelStatus.State = CalneRelConnectionState.Connected;
            }
            if (acquiredOperationGate)
            {
                _calnerelOperationGate.Release();
            }

            // Points the selection at the list entry with the same folder path, matched
            // case-insensitively, or keeps the original item if none matches.
            SelectedVirtualSet = _allVirtualSets.FirstOrDefault(scene =>
                string.Equals(scene.FolderPath, item.FolderPath, StringComparison.OrdinalIgnoreCase)) ?? item;
            IsImporting = false;
            // Makes commands re-query CanExecute now that IsImporting is false again.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
