/*
 * Contract for finding virtual sets under a library folder, either synchronously, asynchronously
 * or by a faster async pass. It also scans a single encrypted package or plain scene folder and
 * lists category names.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using evvoVel.Models;

namespace evvoVel.Services
{
    public interface IVirtualSetScannerService
    {
        string DefaultLibraryPath { get; }

        IReadOnlyList<VirtualSet> Scan(string libraryPath = null);

        Task<IReadOnlyList<VirtualSet>> ScanAsync(string libraryPath = null, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<VirtualSet>> ScanFastAsync(string libraryPath = null, CancellationToken cancellationToken = default);

        Task<VirtualSet> ScanEncryptedPackageFastAsync(string packagePath, string categoryName, CancellationToken cancellationToken = default);

        Task<VirtualSet> ScanPlainSceneFolderFastAsync(string folderPath, CancellationToken cancellationToken = default);

        IReadOnlyList<string> ScanCategoryNames(string libraryPath = null);
    }
}
