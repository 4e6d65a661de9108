/*
 * Contract for driving a running calneRel instance through its API. It checks that the process and
 * API are up, prepares and activates the import window, and registers a protected virtual set by
 * config path. It also queries the version, video formats and inputs, and renames inputs. For
 * virtual sets, videos and images it imports them or switches to an existing input. Every async
 * call takes an optional cancellation token, and the import calls report their outcome as a
 * CalneRelImportResult.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using evvoVel.Models;

namespace evvoVel.Services
{
    public interface IVMixApiService
    {
        string BaseUrl { get; }

        bool IsProcessRunning();

        Task<bool> IsApiAvailableAsync(CancellationToken cancellationToken = default);

        Task<bool> WarmUpImportUiAsync(CancellationToken cancellationToken = default);

        Task<bool> ActivateImportWindowAsync(CancellationToken cancellationToken = default);

        void RegisterProtectedVirtualSet(string configPath);

        /// <summary>
        /// These version and format queries may return null.
        /// </summary>
        Task<string?> GetVersionAsync(CancellationToken cancellationToken = default);

        Task<string?> GetVideoFormatAsync(CancellationToken cancellationToken = default);

        Task<string?> GetConfiguredVideoFormatAsync(CancellationToken cancellationToken = default);

        Task<IReadOnlyList<CalneRelInputInfo>> GetInputsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns null when no existing input is found for the given virtual set.
        /// </summary>
        Task<CalneRelInputInfo?> FindExistingVirtualSetAsync(VirtualSet virtualSet, CancellationToken cancellationToken = default);

        Task<bool> RenameInputAsync(string inputRef, string name, CancellationToken cancellationToken = default);

        /// <summary>
        /// The preview and program imports take the same arguments, with forceNew defaulting to
        /// false.
        /// </summary>
        Task<CalneRelImportResult> ImportVirtualSetToPreviewAsync(VirtualSet virtualSet, bool forceNew = false, CancellationToken cancellationToken = default);

        Task<CalneRelImportResult> ImportVirtualSetToProgramAsync(VirtualSet virtualSet, bool forceNew = false, CancellationToken cancellationToken = default);

        Task<CalneRelImportResult> ImportVideoAsync(string filePath, string? inputName = null, CancellationToken cancellationToken = default);

        Task<CalneRelImportResult> ImportImageAsync(string filePath, string? inputName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Targets a virtual set that is already present as an input instead of importing it again.
        /// </summary>
        Task<CalneRelImportResult> SwitchExistingVirtualSetToPreviewAsync(VirtualSet virtualSet, CancellationToken cancellationToken = default);
    }
}
