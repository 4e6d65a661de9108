/*
 * Declares the package operations that callers rely on. These cover packing a folder into a
 * package file, and reading a package's metadata, preview image, largest image resolution, content
 * flags and secure name maps. They also cover importing a portable key, extracting a package to a
 * directory, and opening it as a virtual package. Every read takes the package path as its
 * argument.
 */
using System.Threading;
using System.Threading.Tasks;

namespace evvoVel.Services
{
    public interface IRsvsPackageService
    {
        /// <summary>
        /// professionalOnly is optional and stays false unless a caller sets it, as does the
        /// cancellation token.
        /// </summary>
        Task PackFolderAsync(string folderPath, string packagePath, CancellationToken cancellationToken = default, bool professionalOnly = false);

        Models.RsvsPackageMetadata ReadMetadata(string packagePath);

        byte[] ReadPreviewImage(string packagePath);

        string GetLargestImageResolution(string packagePath);
        
        bool ContainsAnimationFiles(string packagePath);
        
        bool ContainsBackgroundFiles(string packagePath);
        System.Collections.Generic.IReadOnlyDictionary<string, string> GetSecureAnimationNameMap(string packagePath);
        System.Collections.Generic.IReadOnlyDictionary<string, string> GetSecureBackgroundNameMap(string packagePath);

        void ImportPortableKey(string sourcePath);

        /// <summary>
        /// Both extraction variants take the same arguments and hand back the package metadata as
        /// the task result.
        /// </summary>
        Task<Models.RsvsPackageMetadata> ExtractToDirectoryAsync(string packagePath, string destinationPath, CancellationToken cancellationToken = default);
        
        Task<Models.RsvsPackageMetadata> SecureExtractToDirectoryAsync(string packagePath, string destinationPath, CancellationToken cancellationToken = default);
        
        RsvsVirtualPackage OpenVirtualPackage(string packagePath);
    }
}
