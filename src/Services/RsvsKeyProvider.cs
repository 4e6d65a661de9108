/*
 * Supplies a 32-byte package key. A provider made by FromPortableKey hands out copies of a key
 * read from a portable file. Otherwise GetKey uses a per-user key kept on disk, encrypted with
 * Windows DPAPI for the current user and fixed entropy. GetKey reads that blob from the current
 * path or the older one, copying an older blob to the current path, and generates and stores a
 * random key if neither exists. ImportKey checks a portable file in the same layout (8 magic
 * bytes, a little-endian Int32 length that must be 32, then the key) and overwrites the stored
 * blob.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace evvoVel.Services;

public sealed class RsvsKeyProvider
{
    private const int KeyLength = 32;
    private static readonly byte[] PortableMagic = Encoding.ASCII.GetBytes("RSVK0001");
    /// <summary>
    /// Protect and Unprotect must receive the same entropy; changing it makes every stored key
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WelriRix.RSVS.PackageKey.v1");

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evvoVel", "security", "package-key.bin");

    // Compatibility path from the pre-rebrand prototype. Existing local test scenes remain readable.
    private static readonly string LegacyKeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelriRix", "security", "package-key.bin");

    /// <summary>
    /// Null for the public constructor, which makes GetKey use the on-disk key.
    /// </summary>
    private readonly byte[]? _providedKey;
    private readonly object _sync = new();

    public RsvsKeyProvider()
    {
    }

    private RsvsKeyProvider(byte[] providedKey)
    {
        // Takes ownership of the array read by FromPortableKey.
        _providedKey = providedKey;
    }

    /// <summary>
    /// Creates a provider bound to the 32-byte key stored in a portable key file.
    /// </summary>
    public static RsvsKeyProvider FromPortableKey(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("密钥路径不能为空。", nameof(sourcePath));

        using var stream = File.OpenRead(sourcePath);
        using var reader = new BinaryReader(stream, Encoding.UTF8, false);
        // ReadBytes returns fewer bytes on a short file, so a truncated header also fails this
        // comparison.
        if (!reader.ReadBytes(PortableMagic.Length).SequenceEqual(PortableMagic))
            throw new InvalidDataException($"不是有效的 RSVS 密钥文件：{sourcePath}");

        // ReadInt32 throws EndOfStreamException if fewer than 4 bytes remain.
        var length = reader.ReadInt32();
        if (length != KeyLength)
            throw new InvalidDataException($"RSVS 密钥长度无效：{sourcePath}");

        var key = reader.ReadBytes(length);
        // A file that ends early yields a short array, which is zeroed before the error is thrown.
        if (key.Length != length)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException($"RSVS 密钥文件损坏：{sourcePath}");
        }

        return new RsvsKeyProvider(key);
    }

    public byte[] GetKey()
    {
        lock (_sync)
        {
            if (_providedKey is not null)
                return _providedKey.ToArray();

            // When neither file exists, existingPath is the older path, the check below fails, and
            // a new key is generated.
            var existingPath = File.Exists(KeyPath) ? KeyPath : LegacyKeyPath;

            if (File.Exists(existingPath))
            {
                var protectedKey = File.ReadAllBytes(existingPath);
                // Unprotect throws CryptographicException if the blob belongs to another Windows
                // user or was made with different entropy.
                var storedKey = ProtectedData.Unprotect(protectedKey, Entropy, DataProtectionScope.CurrentUser);

                if (!File.Exists(KeyPath))
                {
                    var keyDirectory = Path.GetDirectoryName(KeyPath);
                    if (!string.IsNullOrWhiteSpace(keyDirectory))
                        Directory.CreateDirectory(keyDirectory);

                    // The encrypted blob is copied unchanged; it stays readable because the
                    // entropy and scope are the same.
                    File.WriteAllBytes(KeyPath, protectedKey);
                }
                return storedKey;
            }

            var key = RandomNumberGenerator.GetBytes(KeyLength);
            var protectedNewKey = ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);
            var directory = Path.GetDirectoryName(KeyPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // The plaintext key is returned, and only its protected form is written to disk.
            File.WriteAllBytes(KeyPath, protectedNewKey);
            return key;
        }
    }

    /// <summary>
    /// Imports a portable key file and stores the key protected under the current Windows account.
    /// </summary>
    public void ImportKey(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("密钥导入路径不能为空。", nameof(sourcePath));

        // The lock keeps an import from interleaving with a GetKey on this instance that is
        // creating or copying the stored key.
        lock (_sync)
        {
            using var stream = File.OpenRead(sourcePath);
            using var reader = new BinaryReader(stream, Encoding.UTF8, false);
            if (!reader.ReadBytes(PortableMagic.Length).SequenceEqual(PortableMagic))
                throw new InvalidDataException($"不是有效的 RSVS 密钥文件：{sourcePath}");

            var length = reader.ReadInt32();
            if (length != KeyLength)
                throw new InvalidDataException($"RSVS 密钥长度无效：{sourcePath}");

            var key = reader.ReadBytes(length);
            if (key.Length != length)
                throw new InvalidDataException($"RSVS 密钥文件损坏：{sourcePath}");

            try
            {
                var protectedKey = ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);
                var directory = Path.GetDirectoryName(KeyPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // Replaces any stored key; later GetKey calls on providers without a portable key
                // return the imported one.
                File.WriteAllBytes(KeyPath, protectedKey);
            }
            finally
            {
                // Zeroes the plaintext key even when protecting or writing fails.
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}
