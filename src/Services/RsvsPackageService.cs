/*
 * Packs a scene folder into one encrypted package file. It reads such packages back in several
 * forms: metadata, a preview image, content flags, a plain extraction, a renamed extraction, or an
 * in-memory file set. PackFolderAsync zips the folder in memory and serializes metadata to JSON,
 * then encrypts the two separately with AES-GCM under the key from the injected key provider and
 * writes both behind a fixed marker and length fields. Each reader goes through ReadPackage and
 * Decrypt with the same key and zeroes the key and plaintext buffers in finally blocks.
 * SecureExtractToDirectoryAsync and OpenVirtualPackage replace file names with HMAC-derived names
 * and rewrite the config to match; OpenVirtualPackage also fills the static name-map caches read
 * by the GetSecure...NameMap methods.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using evvoVel.Helpers;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// Encrypted, portable RSVS package format.
/// </summary>
public sealed class RsvsPackageService : IRsvsPackageService
{
    /// <summary>
    /// Package extension; it is also listed among the already-compressed types, so a package found
    /// inside a scene folder is stored without recompression.
    /// </summary>
    public const string PackageExtension = ".rsvs";
    /// <summary>
    /// Eight-byte marker written first by PackFolderAsync and compared byte for byte by ReadPackage
    /// before any length field is trusted.
    /// </summary>
    private static readonly byte[] Magic = "RSVS0001"u8.ToArray();
    /// <summary>
    /// Files with these extensions are stored with NoCompression, because deflating
    /// already-compressed formats costs time for little size gain. The lookup ignores case, so
    /// ".MP4" matches too.
    /// </summary>
    private static readonly HashSet<string> AlreadyCompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".7z", ".aac", ".avi", ".flac", ".gif", ".gz", ".jpeg", ".jpg", ".m4a", ".mkv",
        ".mov", ".mp3", ".mp4", ".mxf", ".ogg", ".pdf", ".png", ".rar", ".rsvs",
        ".webm", ".webp", ".wmv", ".zip"
    };
    /// <summary>
    /// Maps a package's full path to a map from secure file name to the original animation name
    /// without extension. Only OpenVirtualPackage writes it; GetSecureAnimationNameMap reads it. It
    /// is static, so all instances share it, and paths differing only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> SecureAnimationNameMaps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Background-image counterpart of the animation cache, read by GetSecureBackgroundNameMap and
    /// filled at the same moment by OpenVirtualPackage.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> SecureBackgroundNameMaps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every operation calls GetKey on this provider and wipes the returned key array in a finally
    /// block once it is done with it.
    /// </summary>
    private readonly RsvsKeyProvider _keyProvider;

    public RsvsPackageService() : this(new RsvsKeyProvider())
    {
    }

    public RsvsPackageService(RsvsKeyProvider keyProvider)
    {
        // A null provider fails here at construction instead of at the first pack or read.
        _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
    }

    /// <summary>
    /// Needs an existing folder with at least one top-level .xml file. The whole zip payload and
    /// its ciphertext are held in memory together, and the package only appears at packagePath once
    /// the temporary file is fully written.
    /// </summary>
    public async Task PackFolderAsync(string folderPath, string packagePath, CancellationToken cancellationToken = default, bool professionalOnly = false)
    {
        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"场景目录不存在：{folderPath}");
        }

        // FindConfigPath prefers config.xml and otherwise takes any top-level .xml file. Its path
        // relative to the folder is stored so readers can find the same zip entry later.
        var configPath = FindConfigPath(folderPath) ?? throw new InvalidOperationException($"场景目录缺少 config.xml：{folderPath}");
        var previewImagePath = Path.Combine(folderPath, "thumbnail.jpg");

        // Read and calculate metadata
        string directoryName = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Trimming trailing separators first makes GetFileName return the folder's own name and
        // GetParent return its container. Example: "D:/Scenes/News/Studio_LEFT/" gives Name
        // "Studio_LEFT" and CategoryName "News". The preview bytes stay null unless thumbnail.jpg
        // exists at the top level.
        var metadata = new RsvsPackageMetadata
        {
            Name = Path.GetFileName(directoryName),
            CategoryName = Directory.GetParent(directoryName)?.Name ?? string.Empty,
            ConfigRelativePath = Path.GetRelativePath(folderPath, configPath),
            PreviewImageBytes = File.Exists(previewImagePath) ? await File.ReadAllBytesAsync(previewImagePath, cancellationToken).ConfigureAwait(false) : null,
            TagSummary = BuildTagSummary(Path.GetFileName(folderPath)),
            XrType = BuildXrType(Path.GetFileName(folderPath)),
            CreatedAt = Directory.GetCreationTime(folderPath),
            Resolution = SceneResolutionHelper.GetLargestImageResolution(folderPath),
            ProfessionalOnly = professionalOnly
        };
        
        // Sorting ordinal-ignore-case fixes the order of zip entries, so the same folder contents
        // always produce the same entry order.
        var sourceFiles = Directory
            .EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Both flags go into the header, so readers can learn them from metadata alone without
        // decrypting the payload.
        metadata.HasAnimationFiles = sourceFiles.Any(IsAnimationFile);
        metadata.HasBackgroundFiles = sourceFiles.Any(IsBackgroundFile);

        // For inputs up to 256 MiB, the stream is preallocated at the total size plus 256 bytes of
        // headroom per file. Example: 10 files totalling 1,000,000 bytes give 1,002,560. Larger
        // inputs get capacity 0, which means a growable stream.
        var inputLength = sourceFiles.Sum(path => new FileInfo(path).Length);
        var zipCapacity = inputLength <= 256L * 1024 * 1024
            ? checked((int)Math.Min(inputLength + (sourceFiles.Length * 256L), int.MaxValue))
            : 0;
        await using var payloadStream = zipCapacity > 0 ? new MemoryStream(zipCapacity) : new MemoryStream();
        // leaveOpen keeps payloadStream usable after the archive is disposed. Disposing the
        // archive writes the zip's central directory, so the buffer is only read after this block
        // closes.
        using (var archive = new ZipArchive(payloadStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var sourceFile in sourceFiles)
            {
                // Cancellation is checked before each file, and CopyToAsync also observes the
                // token within a file.
                cancellationToken.ThrowIfCancellationRequested();
                // Entry names are relative to the scene root with forward slashes, the form
                // NormalizeEntryPath and FindConfigEntry later compare against.
                var entryName = Path.GetRelativePath(folderPath, sourceFile).Replace('\\', '/');
                var compression = AlreadyCompressedExtensions.Contains(Path.GetExtension(sourceFile))
                    ? CompressionLevel.NoCompression
                    : CompressionLevel.Fastest;
                var entry = archive.CreateEntry(entryName, compression);
                await using var entryStream = entry.Open();
                await using var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                await source.CopyToAsync(entryStream, 1024 * 1024, cancellationToken).ConfigureAwait(false);
            }
        }

        // TryGetBuffer exposes the stream's internal array without copying. That array can be
        // longer than the data, so only Offset up to payloadLength is encrypted and later zeroed.
        if (!payloadStream.TryGetBuffer(out var payloadBuffer) || payloadBuffer.Array is null)
        {
            throw new InvalidOperationException("无法读取待加密的场景数据。");
        }
        // A payload over int.MaxValue bytes throws OverflowException here rather than being
        // truncated.
        var payloadLength = checked((int)payloadStream.Length);
        var metadataBytes = JsonSerializer.SerializeToUtf8Bytes(metadata);

        // Header and payload share this key, but each Encrypt call draws its own random nonce.
        var key = _keyProvider.GetKey();
        try
        {
            var encryptedHeader = Encrypt(metadataBytes, key);
            var encryptedPayload = Encrypt(payloadBuffer.AsSpan(payloadBuffer.Offset, payloadLength), key);
            // The temporary file sits beside the final path, so the closing Move stays on the same
            // volume.
            var temporaryPath = packagePath + ".tmp";
            var packageDirectory = Path.GetDirectoryName(packagePath);
            if (!string.IsNullOrWhiteSpace(packageDirectory))
            {
                Directory.CreateDirectory(packageDirectory);
            }

            // File layout is: marker (8 bytes); header and payload ciphertext lengths as
            // little-endian Int32; header nonce (12) and tag (16); payload nonce (12) and tag
            // (16); then header ciphertext and payload ciphertext. ReadPackage reads the fields in
            // exactly this order, so both must change together.
            await using (var output = File.Create(temporaryPath))
            await using (var writer = new BinaryWriter(output, Encoding.UTF8, false))
            {
                writer.Write(Magic);
                writer.Write(encryptedHeader.CipherText.Length);
                writer.Write(encryptedPayload.CipherText.Length);
                writer.Write(encryptedHeader.Nonce);
                writer.Write(encryptedHeader.Tag);
                writer.Write(encryptedPayload.Nonce);
                writer.Write(encryptedPayload.Tag);
                writer.Write(encryptedHeader.CipherText);
                writer.Write(encryptedPayload.CipherText);
                writer.Flush();
            }

            // The overwrite flag replaces an existing package in one step, and only after the
            // temporary file is complete.
            File.Move(temporaryPath, packagePath, true);
        }
        finally
        {
            // Key, serialized metadata and plaintext zip bytes are wiped whether encryption and
            // writing succeeded or threw.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(metadataBytes);
            CryptographicOperations.ZeroMemory(payloadBuffer.AsSpan(payloadBuffer.Offset, payloadLength));
        }
    }

    public RsvsPackageMetadata ReadMetadata(string packagePath)
    {
        // Passing false skips loading the payload ciphertext, so only the small header is read and
        // decrypted. A wrong key or altered header makes Decrypt throw.
        var (header, _) = ReadPackage(packagePath, false);
        var key = _keyProvider.GetKey();
        try
        {
            var metadataBytes = Decrypt(header, key);
            try
            {
                return JsonSerializer.Deserialize<RsvsPackageMetadata>(metadataBytes)
                       ?? throw new InvalidDataException($"无法读取加密场景元数据：{packagePath}");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(metadataBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Decrypts the whole payload to find the first entry named thumbnail.jpg at any depth. Returns
    /// null if that entry is missing, empty, larger than 20 MiB, or yields fewer bytes than it
    /// declares.
    /// </summary>
    public byte[]? ReadPreviewImage(string packagePath)
    {
        var (_, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? zipBytes = null;
        try
        {
            zipBytes = Decrypt(payload, key);
            using var payloadStream = new MemoryStream(zipBytes, writable: false);
            using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
            var entry = archive.Entries.FirstOrDefault(entry =>
                !string.IsNullOrEmpty(entry.Name) &&
                string.Equals(entry.Name, "thumbnail.jpg", StringComparison.OrdinalIgnoreCase));
            // The 20 MiB ceiling also keeps the checked int cast for the buffer size below from
            // overflowing.
            if (entry is null || entry.Length <= 0 || entry.Length > 20 * 1024 * 1024)
            {
                return null;
            }

            using var entryStream = entry.Open();
            using var ms = new MemoryStream(checked((int)entry.Length));
            entryStream.CopyTo(ms);
            return ms.Length == entry.Length ? ms.ToArray() : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (zipBytes is not null)
            {
                CryptographicOperations.ZeroMemory(zipBytes);
            }
        }
    }

    /// <summary>
    /// Scans the images inside the decrypted zip instead of using the Resolution value stored in
    /// metadata at pack time.
    /// </summary>
    public string GetLargestImageResolution(string packagePath)
    {
        var (_, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? zipBytes = null;
        try
        {
            zipBytes = Decrypt(payload, key);
            using var payloadStream = new MemoryStream(zipBytes, writable: false);
            return SceneResolutionHelper.GetLargestImageResolutionFromZip(payloadStream);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (zipBytes is not null)
            {
                CryptographicOperations.ZeroMemory(zipBytes);
            }
        }
    }

    /// <summary>
    /// Recomputes the animation flag from the payload entries rather than the header; directory
    /// entries, which have an empty Name, are skipped.
    /// </summary>
    public bool ContainsAnimationFiles(string packagePath)
    {
        var (_, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? zipBytes = null;
        try
        {
            zipBytes = Decrypt(payload, key);
            using var payloadStream = new MemoryStream(zipBytes, writable: false);
            using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
            return archive.Entries.Any(entry =>
                !string.IsNullOrEmpty(entry.Name) &&
                IsAnimationFile(entry.FullName));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (zipBytes is not null)
            {
                CryptographicOperations.ZeroMemory(zipBytes);
            }
        }
    }

    /// <summary>
    /// Recomputes the background flag from the payload entries; true when a supported image sits
    /// below a 图片 folder segment.
    /// </summary>
    public bool ContainsBackgroundFiles(string packagePath)
    {
        var (_, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? zipBytes = null;
        try
        {
            zipBytes = Decrypt(payload, key);
            using var payloadStream = new MemoryStream(zipBytes, writable: false);
            using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
            return archive.Entries.Any(entry =>
                !string.IsNullOrEmpty(entry.Name) &&
                IsBackgroundFile(entry.FullName));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (zipBytes is not null)
            {
                CryptographicOperations.ZeroMemory(zipBytes);
            }
        }
    }

    /// <summary>
    /// Returns the cached map when present. Otherwise it opens the package in memory only so
    /// OpenVirtualPackage fills both caches, disposes it at once, and returns an empty map if the
    /// cache still lacks this path.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetSecureAnimationNameMap(string packagePath)
    {
        // The full path is the same cache key OpenVirtualPackage writes, so relative and absolute
        // spellings of one file reach the same entry.
        var fullPath = Path.GetFullPath(packagePath);
        if (SecureAnimationNameMaps.TryGetValue(fullPath, out var names))
        {
            return names;
        }

        using var ignore = OpenVirtualPackage(fullPath);
        return SecureAnimationNameMaps.TryGetValue(fullPath, out names)
            ? names
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On a cache miss this also refreshes the animation cache for the same package, since
    /// OpenVirtualPackage writes both.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetSecureBackgroundNameMap(string packagePath)
    {
        var fullPath = Path.GetFullPath(packagePath);
        if (SecureBackgroundNameMaps.TryGetValue(fullPath, out var names))
        {
            return names;
        }

        using var ignore = OpenVirtualPackage(fullPath);
        return SecureBackgroundNameMaps.TryGetValue(fullPath, out names)
            ? names
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Later operations use whatever key GetKey returns after the provider has imported this file.
    /// </summary>
    public void ImportPortableKey(string sourcePath)
    {
        _keyProvider.ImportKey(sourcePath);
    }

    /// <summary>
    /// Writes files under their original relative paths. The header is decrypted first, so a wrong
    /// key fails before anything is written to disk.
    /// </summary>
    public async Task<RsvsPackageMetadata> ExtractToDirectoryAsync(string packagePath, string destinationPath,
        CancellationToken cancellationToken = default)
    {
        var (header, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? payloadBytes = null;

        try
        {
            var metadataBytes = Decrypt(header, key);
            RsvsPackageMetadata metadata;
            try
            {
                metadata = JsonSerializer.Deserialize<RsvsPackageMetadata>(metadataBytes)
                           ?? throw new InvalidDataException($"无法读取加密场景元数据：{packagePath}");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(metadataBytes);
            }

            payloadBytes = Decrypt(payload, key);
            Directory.CreateDirectory(destinationPath);

            using var payloadStream = new MemoryStream(payloadBytes, writable: false);
            using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every entry path, including directory entries, is resolved and checked to stay
                // inside destinationPath before any folder or file is created.
                var targetPath = GetSafeExtractionPath(destinationPath, entry.FullName);
                // Zip directory entries have an empty Name and only create a folder.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(targetPath);
                    continue;
                }

                var parentDirectory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(parentDirectory))
                {
                    Directory.CreateDirectory(parentDirectory);
                }

                await using var input = entry.Open();
                MakeOverwritable(targetPath);
                await using var output = File.Create(targetPath);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                // Extracted files are marked hidden and read-only. An earlier copy has its
                // attributes reset before File.Create, so a later extraction can overwrite it.
                File.SetAttributes(targetPath, File.GetAttributes(targetPath) | FileAttributes.Hidden | FileAttributes.ReadOnly);
            }

            return metadata;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (payloadBytes is not null)
            {
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
    }

    /// <summary>
    /// Writes every file flat into destinationPath under its HMAC-derived name. The config is
    /// written last as config.xml with its references rewritten, so original file names appear only
    /// where the rewritten config still holds them.
    /// </summary>
    public async Task<RsvsPackageMetadata> SecureExtractToDirectoryAsync(string packagePath, string destinationPath,
        CancellationToken cancellationToken = default)
    {
        var (header, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? payloadBytes = null;

        try
        {
            var metadataBytes = Decrypt(header, key);
            RsvsPackageMetadata metadata;
            try
            {
                metadata = JsonSerializer.Deserialize<RsvsPackageMetadata>(metadataBytes)
                           ?? throw new InvalidDataException($"无法读取加密场景元数据：{packagePath}");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(metadataBytes);
            }

            payloadBytes = Decrypt(payload, key);
            Directory.CreateDirectory(destinationPath);

            using var payloadStream = new MemoryStream(payloadBytes, writable: false);
            using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
            // Directory entries are dropped here, so the name map and the loop below handle files
            // only.
            var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
            var configEntry = FindConfigEntry(entries, metadata.ConfigRelativePath)
                              ?? throw new InvalidDataException($"RSVS 包缺少配置文件：{packagePath}");
            // Hashing the header ciphertext gives a per-package identity. Each pack draws a fresh
            // random nonce, so repacking the same folder gives a different identity and therefore
            // different secure names.
            var packageIdentity = SHA256.HashData(header.CipherText);
            var pathMap = BuildSecureNameMap(entries, configEntry, key, packageIdentity);
            CryptographicOperations.ZeroMemory(packageIdentity);

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The config is skipped here and written after the loop from its rewritten text.
                if (ReferenceEquals(entry, configEntry))
                {
                    continue;
                }

                // pathMap has a key for every file entry, so this indexer cannot miss. Secure
                // names have no directory part, so every target lands directly in destinationPath.
                var targetPath = GetSafeExtractionPath(destinationPath, pathMap[NormalizeEntryPath(entry.FullName)]);
                await using var input = entry.Open();
                MakeOverwritable(targetPath);
                await using var output = File.Create(targetPath);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                File.SetAttributes(targetPath, File.GetAttributes(targetPath) | FileAttributes.Hidden | FileAttributes.ReadOnly);
            }

            // The original config text is read from the zip so each reference to an original path,
            // or to a file name unique in the package, can be replaced by its secure name.
            var configText = await ReadEntryTextAsync(configEntry, cancellationToken).ConfigureAwait(false);
            var rewrittenConfigText = RewriteConfigReferences(configText, pathMap);
            var configPath = Path.Combine(destinationPath, "config.xml");
            MakeOverwritable(configPath);
            await File.WriteAllTextAsync(configPath, rewrittenConfigText, Encoding.UTF8, cancellationToken)
                .ConfigureAwait(false);
            File.SetAttributes(configPath, File.GetAttributes(configPath) | FileAttributes.Hidden | FileAttributes.ReadOnly);

            // A new metadata object is returned so ConfigRelativePath names the rewritten
            // config.xml. CategoryName is not copied and keeps its default.
            return new RsvsPackageMetadata
            {
                Name = metadata.Name,
                ConfigRelativePath = "config.xml",
                PreviewImageBytes = metadata.PreviewImageBytes,
                TagSummary = metadata.TagSummary,
                XrType = metadata.XrType,
                CreatedAt = metadata.CreatedAt,
                Resolution = metadata.Resolution,
                ProfessionalOnly = metadata.ProfessionalOnly,
                HasAnimationFiles = metadata.HasAnimationFiles,
                HasBackgroundFiles = metadata.HasBackgroundFiles
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (payloadBytes is not null)
            {
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
    }

    /// <summary>
    /// Decrypts header and payload and builds an in-memory map from secure names to file bytes,
    /// with the rewritten config stored under "config.xml". It also records this package's
    /// animation and background name maps in the static caches. Memory use is about the decrypted
    /// payload plus a copy of each file.
    /// </summary>
    public RsvsVirtualPackage OpenVirtualPackage(string packagePath)
    {
        var (header, payload) = ReadPackage(packagePath, true);
        var key = _keyProvider.GetKey();
        byte[]? metadataBytes = null;
        byte[]? payloadBytes = null;
        RsvsVirtualPackage? package = null;

        try
        {
            metadataBytes = Decrypt(header, key);
            var metadata = JsonSerializer.Deserialize<RsvsPackageMetadata>(metadataBytes)
                           ?? throw new InvalidDataException($"无法读取加密场景元数据：{packagePath}");
            payloadBytes = Decrypt(payload, key);
            using var payloadStream = new MemoryStream(payloadBytes, writable: false);
            using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
            var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
            var configEntry = FindConfigEntry(entries, metadata.ConfigRelativePath)
                              ?? throw new InvalidDataException($"RSVS 包缺少配置文件：{packagePath}");

            // Uses the same identity and name map as SecureExtractToDirectoryAsync, so both paths
            // give a package the same secure names.
            var packageIdentity = SHA256.HashData(header.CipherText);
            var pathMap = BuildSecureNameMap(entries, configEntry, key, packageIdentity);
            CryptographicOperations.ZeroMemory(packageIdentity);
            // Keys are secure names compared ignoring case, in line with the case-insensitive name
            // map.
            var virtualFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var animationNames = BuildSecureAnimationNameMap(entries, pathMap);
            var backgroundNames = BuildSecureBackgroundNameMap(entries, pathMap);
            foreach (var entry in entries)
            {
                var normalizedPath = NormalizeEntryPath(entry.FullName);
                byte[] content;
                // The config is rewritten before storing, so references inside it match the secure
                // keys of this dictionary.
                if (ReferenceEquals(entry, configEntry))
                {
                    using var input = entry.Open();
                    using var reader = new StreamReader(input, Encoding.UTF8, true);
                    var configText = RewriteConfigReferences(reader.ReadToEnd(), pathMap);
                    content = Encoding.UTF8.GetBytes(configText);
                }
                else
                {
                    using var input = entry.Open();
                    // Preallocates from the entry's declared uncompressed length, capped to int
                    // range. A length of zero or less starts an empty growable stream.
                    using var copy = new MemoryStream(entry.Length > 0 ? checked((int)Math.Min(entry.Length, int.MaxValue)) : 0);
                    input.CopyTo(copy);
                    content = copy.ToArray();
                }

                virtualFiles[pathMap[normalizedPath]] = content;
            }

            // Both caches are written only after every entry has been read. A failure partway
            // through leaves this path's cached maps as they were.
            SecureAnimationNameMaps[Path.GetFullPath(packagePath)] = animationNames;
            SecureBackgroundNameMaps[Path.GetFullPath(packagePath)] = backgroundNames;
            package = new RsvsVirtualPackage(metadata, virtualFiles);
            return package;
        }
        catch
        {
            package?.Dispose();
            throw;
        }
        finally
        {
            if (metadataBytes is not null)
            {
                CryptographicOperations.ZeroMemory(metadataBytes);
            }

            if (payloadBytes is not null)
            {
                CryptographicOperations.ZeroMemory(payloadBytes);
            }

            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Checks the marker and both lengths, then reads nonces and tags before the ciphertexts, in
    /// the order PackFolderAsync wrote them. The payload ciphertext is left unread when
    /// includePayload is false.
    /// </summary>
    private static PackageParts ReadPackage(string packagePath, bool includePayload)
    {
        using var fileStream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var reader = new BinaryReader(fileStream, Encoding.UTF8, false);
        if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException($"不是有效的 RSVS 加密包：{packagePath}");
        }
        var headerCipherLength = reader.ReadInt32();
        var payloadCipherLength = reader.ReadInt32();
        // The two length fields are followed by 56 bytes of nonces and tags; what remains must
        // hold both ciphertexts. Example: a 200-byte header and 5,000-byte payload give a
        // 5,272-byte file, and 5,272 − 16 − 56 = 5,200, exactly enough.
        var remainingLength = fileStream.Length - fileStream.Position - (12 + 16 + 12 + 16);
        // The header is capped at 16 MiB. The sum is computed as long so two large Int32 lengths
        // cannot overflow the comparison.
        if (headerCipherLength <= 0 || headerCipherLength > 16 * 1024 * 1024 || payloadCipherLength <= 0 || remainingLength < 0 || (long)headerCipherLength + payloadCipherLength > remainingLength)
        {
            throw new InvalidDataException($"RSVS 加密包长度无效：{packagePath}");
        }

        // CipherText starts empty and is filled through `with` afterwards, because both
        // ciphertexts come after both nonce/tag pairs in the file.
        var header = new EncryptedPart(reader.ReadBytes(12), reader.ReadBytes(16), []);
        var payload = new EncryptedPart(reader.ReadBytes(12), reader.ReadBytes(16), []);
        header = header with { CipherText = reader.ReadBytes(headerCipherLength) };
        payload = payload with { CipherText = includePayload ? reader.ReadBytes(payloadCipherLength) : [] };
        return new PackageParts(header, payload);
    }

    /// <summary>
    /// AES-GCM with a new random 12-byte nonce per call and a 16-byte tag. The ciphertext has
    /// exactly the plaintext's length, which is why the header length field equals the metadata
    /// JSON length.
    /// </summary>
    private static EncryptedPart Encrypt(ReadOnlySpan<byte> plainText, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipherText = new byte[plainText.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Encrypt(nonce, plainText, cipherText, tag);
        return new EncryptedPart(nonce, tag, cipherText);
    }

    /// <summary>
    /// The tag is verified before any output is returned. A wrong key or any change to nonce, tag
    /// or ciphertext makes AesGcm.Decrypt throw a CryptographicException.
    /// </summary>
    private static byte[] Decrypt(EncryptedPart part, byte[] key)
    {
        var plainText = new byte[part.CipherText.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(part.Nonce, part.CipherText, part.Tag, plainText);
        return plainText;
    }

    /// <summary>
    /// A file left by an earlier extraction is hidden and read-only; its attributes are reset so it
    /// can be overwritten.
    /// </summary>
    private static void MakeOverwritable(string path)
    {
        if (File.Exists(path))
        {
            File.SetAttributes(path, FileAttributes.Normal);
        }
    }

    /// <summary>
    /// Resolves entryPath against destinationPath and throws if the result leaves the destination,
    /// for example through "../". The trailing separator added to the root stops a sibling such as
    /// "C:\out2\x" from passing as inside "C:\out".
    /// </summary>
    private static string GetSafeExtractionPath(string destinationPath, string entryPath)
    {
        var destinationRoot = Path.GetFullPath(destinationPath);
        var normalizedRoot = Path.EndsInDirectorySeparator(destinationRoot)
            ? destinationRoot
            : destinationRoot + Path.DirectorySeparatorChar;
        var targetPath = Path.GetFullPath(Path.Combine(destinationPath, entryPath.Replace('/', Path.DirectorySeparatorChar)));
        if (!targetPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"RSVS 包含不安全路径：{entryPath}");
        }

        return targetPath;
    }

    /// <summary>
    /// Falls back in three steps: the entry matching the stored relative path, then any entry named
    /// config.xml at any depth, then the first .xml entry. It returns null only when the payload
    /// has no .xml file at all.
    /// </summary>
    private static ZipArchiveEntry? FindConfigEntry(IReadOnlyList<ZipArchiveEntry> entries, string configRelativePath)
    {
        var normalizedConfig = NormalizeEntryPath(configRelativePath);
        return entries.FirstOrDefault(entry => string.Equals(NormalizeEntryPath(entry.FullName), normalizedConfig, StringComparison.OrdinalIgnoreCase))
               ?? entries.FirstOrDefault(entry => string.Equals(entry.Name, "config.xml", StringComparison.OrdinalIgnoreCase))
               ?? entries.FirstOrDefault(entry => string.Equals(Path.GetExtension(entry.Name), ".xml", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps each normalized source path to a flat secure name. The config entry becomes
    /// "config.xml", the first thumbnail.jpg becomes "a.tmp", and every other file gets an HMAC
    /// name. The used set keeps names distinct: a second thumbnail.jpg collides with "a.tmp" and
    /// retries as an HMAC name with index 1.
    /// </summary>
    private static Dictionary<string, string> BuildSecureNameMap(IReadOnlyList<ZipArchiveEntry> entries,
        ZipArchiveEntry configEntry, byte[] key, byte[] packageIdentity)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keyed with the package key, so the same path maps to different names under different
        // keys.
        using var hmac = new HMACSHA256(key);
        var identityHex = Convert.ToHexString(packageIdentity);
        foreach (var entry in entries)
        {
            var sourcePath = NormalizeEntryPath(entry.FullName);
            if (ReferenceEquals(entry, configEntry))
            {
                result[sourcePath] = "config.xml";
                used.Add("config.xml");
                continue;
            }

            var extension = Path.GetExtension(entry.Name);
            var reservedName = string.Equals(entry.Name, "thumbnail.jpg", StringComparison.OrdinalIgnoreCase)
                ? "a.tmp"
                : null;
            var candidate = reservedName ?? CreateStableSecureName(hmac, identityHex, sourcePath, extension, 0);
            var collisionIndex = 0;
            while (!used.Add(candidate))
            {
                collisionIndex++;
                candidate = CreateStableSecureName(hmac, identityHex, sourcePath, extension, collisionIndex);
            }

            result[sourcePath] = candidate;
        }

        return result;
    }

    private static IReadOnlyDictionary<string, string> BuildSecureAnimationNameMap(IReadOnlyList<ZipArchiveEntry> entries, IReadOnlyDictionary<string, string> pathMap)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries.Where(item => IsAnimationFile(item.FullName)))
        {
            var sourcePath = NormalizeEntryPath(entry.FullName);
            if (pathMap.TryGetValue(sourcePath, out var secureRelativePath))
            {
                result[Path.GetFileName(secureRelativePath)] = Path.GetFileNameWithoutExtension(entry.Name);
            }
        }

        return result;
    }

    private static IReadOnlyDictionary<string, string> BuildSecureBackgroundNameMap(IReadOnlyList<ZipArchiveEntry> entries, IReadOnlyDictionary<string, string> pathMap)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries.Where(item => IsBackgroundFile(item.FullName)))
        {
            var sourcePath = NormalizeEntryPath(entry.FullName);
            if (pathMap.TryGetValue(sourcePath, out var secureRelativePath))
            {
                result[Path.GetFileName(secureRelativePath)] = Path.GetFileNameWithoutExtension(entry.Name);
            }
        }

        return result;
    }

    /// <summary>
    /// Hashes "identity\nPATH\nindex" with the path upper-cased, so paths differing only in case
    /// get the same name, matching the case-insensitive maps. The first 16 digest bytes become 32
    /// lower-case hex characters plus the normalized extension; "Img/Bg.PNG" gives a 32-character
    /// hex name ending in ".png".
    /// </summary>
    private static string CreateStableSecureName(HMACSHA256 hmac, string packageIdentity, string sourcePath,
        string extension, int collisionIndex)
    {
        var message = Encoding.UTF8.GetBytes($"{packageIdentity}\n{sourcePath.ToUpperInvariant()}\n{collisionIndex}");
        try
        {
            var digest = hmac.ComputeHash(message);
            try
            {
                return Convert.ToHexString(new ReadOnlySpan<byte>(digest, 0, 16)).ToLowerInvariant() + NormalizeExtension(extension);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(digest);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(message);
        }
    }

    /// <summary>
    /// Replaces, in one regex pass, each occurrence of a source path in forward- or back-slash
    /// form, and each file name unique in the package, with its secure name. The config's own
    /// mapping is left out.
    /// </summary>
    private static string RewriteConfigReferences(string configText, IReadOnlyDictionary<string, string> pathMap)
    {
        // Counts file names across all paths. A name found in two folders, such as "a/bg.png" and
        // "b/bg.png", is ambiguous, so only the full paths are replaced for it.
        var fileNameCounts = pathMap.Keys
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(name => name!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (sourcePath, secureRelativePath) in pathMap
                     .Where(pair => !string.Equals(pair.Value, "config.xml", StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(pair => pair.Key.Length))
        {
            // TryAdd keeps the first value for a key and never throws on repeats. A root file such
            // as "bg.png" produces the same key for its path, its back-slash form and its bare
            // name.
            replacements.TryAdd(sourcePath, secureRelativePath);
            replacements.TryAdd(sourcePath.Replace('/', '\\'), secureRelativePath);
            var fileName = Path.GetFileName(sourcePath);
            if (!string.IsNullOrWhiteSpace(fileName) && fileNameCounts.TryGetValue(fileName, out var count) && count == 1)
            {
                replacements.TryAdd(fileName, secureRelativePath);
            }
        }

        // An empty alternation would match at every position, and looking up "" in replacements
        // would then throw, so unchanged text is returned instead.
        if (replacements.Count == 0)
        {
            return configText;
        }

        // Longest keys come first because the regex takes the first alternative that matches at a
        // position. "img/bg.png" must be tried before "bg.png" so the whole path is replaced.
        var pattern = string.Join("|", replacements.Keys
            .OrderByDescending(value => value.Length)
            .Select(System.Text.RegularExpressions.Regex.Escape));
        // IgnoreCase pairs with the case-insensitive replacements dictionary, so a match in any
        // casing finds its entry.
        return System.Text.RegularExpressions.Regex.Replace(
            configText,
            pattern,
            match => replacements[match.Value],
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    private static async Task<string> ReadEntryTextAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        await using var input = entry.Open();
        using var reader = new StreamReader(input, Encoding.UTF8, true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Switches to forward slashes and drops leading slashes, so "\img\a.png" becomes "img/a.png";
    /// every map key uses this form.
    /// </summary>
    private static string NormalizeEntryPath(string path) => path.Replace('\\', '/').TrimStart('/');

    private static string NormalizeExtension(string extension)
    {
        // Path.GetExtension includes the dot. ".PNG" becomes ".png", while an empty extension or
        // one longer than 12 characters becomes ".bin".
        return !string.IsNullOrWhiteSpace(extension) && extension.Length <= 12 ? extension.ToLowerInvariant() : ".bin";
    }

    /// <summary>
    /// A plain suffix test on the whole path, ignoring case. The list differs from
    /// AlreadyCompressedExtensions: it adds .m4v, .ts, .mts and .m2ts and leaves out the audio and
    /// image types.
    /// </summary>
    private static bool IsAnimationFile(string path)
    {
        return path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".mxf", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".avi", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".mts", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".m2ts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when a segment before the last equals 图片 (case-insensitive) and the extension is
    /// one of four image types. The extension pattern is case-sensitive, so "scene/图片/bg.png" is
    /// true and "scene/图片/bg.PNG" is false. A path ending at the 图片 folder itself is false.
    /// </summary>
    private static bool IsBackgroundFile(string path)
    {
        var segments = NormalizeEntryPath(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var backgroundIndex = System.Array.FindIndex(segments, segment => string.Equals(segment, "图片", StringComparison.OrdinalIgnoreCase));
        if (backgroundIndex < 0 || backgroundIndex >= segments.Length - 1)
        {
            return false;
        }

        var extension = Path.GetExtension(segments[^1]);
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp";
    }

    /// <summary>
    /// OrderByDescending on a bool puts config.xml, which is true, first. Otherwise the first .xml
    /// file from enumeration wins, in an order the file system decides. Returns null when no
    /// top-level .xml file exists.
    /// </summary>
    private static string? FindConfigPath(string folderPath)
    {
        return Directory.EnumerateFiles(folderPath, "*.xml", SearchOption.TopDirectoryOnly)
            .OrderByDescending(path => string.Equals(Path.GetFileName(path), "config.xml", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
    }

    /// <summary>
    /// Always starts with "3D", adds each position word found, then the category labels, and
    /// appends "CUSTOM" if nothing matched. "news_left_wide" gives "3D | LEFT | WIDE | 新闻", and
    /// "studio" gives "3D | CUSTOM".
    /// </summary>
    private static string BuildTagSummary(string name)
    {
        var tags = new List<string> { "3D" };
        var upper = name.ToUpperInvariant();

        foreach (var tag in new[] { "MID", "LEFT", "RIGHT", "WIDE" })
        {
            if (upper.Contains(tag, StringComparison.Ordinal))
            {
                tags.Add(tag);
            }
        }

        if (upper.Contains("NEWS", StringComparison.Ordinal) || upper.Contains("NEWSROOM", StringComparison.Ordinal))
        {
            tags.Add("新闻");
        }

        if (upper.Contains("INTERVIEW", StringComparison.Ordinal))
        {
            tags.Add("访谈");
        }

        if (upper.Contains("EVENT", StringComparison.Ordinal) || upper.Contains("LAUNCH", StringComparison.Ordinal))
        {
            tags.Add("发布会");
        }

        if (tags.Count == 1)
        {
            tags.Add("CUSTOM");
        }

        return string.Join(" | ", tags.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes only the first position word in the fixed order MID, LEFT, RIGHT, WIDE, so "WIDE_LEFT"
    /// yields "3D LEFT" and a name with none yields "3D CUSTOM".
    /// </summary>
    private static string BuildXrType(string name)
    {
        var upper = name.ToUpperInvariant();
        var position = new[] { "MID", "LEFT", "RIGHT", "WIDE" }
            .FirstOrDefault(tag => upper.Contains(tag, StringComparison.Ordinal));
        return position is null ? "3D CUSTOM" : $"3D {position}";
    }

    /// <summary>
    /// One AES-GCM part as stored in the package: a 12-byte nonce, a 16-byte tag and a ciphertext.
    /// </summary>
    private sealed record EncryptedPart(byte[] Nonce, byte[] Tag, byte[] CipherText);
    /// <summary>
    /// The header and payload parts returned by ReadPackage; the payload's CipherText is empty when
    /// it was not read.
    /// </summary>
    private sealed record PackageParts(EncryptedPart Header, EncryptedPart Payload);
}
