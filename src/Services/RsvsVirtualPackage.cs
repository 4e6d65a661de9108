/*
 * Keeps decrypted package files in memory, keyed by backslash path with no leading or trailing
 * separators, and copies byte ranges out of them on request. Dispose zeroes every buffer with
 * CryptographicOperations.ZeroMemory and empties the dictionary, after which TryRead returns
 * false.
 */
using System.Security.Cryptography;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// 内存解包后的 RSVS 场景包。
/// </summary>
public sealed class RsvsVirtualPackage : IDisposable
{
    private readonly Dictionary<string, byte[]> _files;
    private bool _disposed;

    internal RsvsVirtualPackage(
        RsvsPackageMetadata metadata,
        Dictionary<string, byte[]> files)
    {
        Metadata = metadata;
        // Stored by reference, so the zeroing in Dispose reaches any other holder of this
        // dictionary.
        _files = files;
    }

    public RsvsPackageMetadata Metadata { get; }
    /// <summary>
    /// Exposes the live buffers, which Dispose zeroes.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Files => _files;

    /// <summary>
    /// 从内存包中读取指定文件自给定偏移起的内容。
    /// </summary>
    public bool TryRead(string path, long offset, Span<byte> destination, out int bytesRead)
    {
        bytesRead = 0;
        if (_disposed || offset < 0 || destination.Length == 0)
        {
            return false;
        }

        string normalizedPath = Normalize(path);
        if (!_files.TryGetValue(normalizedPath, out byte[]? plaintext))
        {
            return false;
        }

        // An offset at or past the end is a successful zero-byte read, unlike a missing file,
        // which returns false.
        if (offset >= plaintext.Length)
        {
            return true;
        }

        // Offset is below the array length here, so both casts keep their value; a 10-byte file
        // read at offset 4 into 16 bytes copies 6.
        int count = (int)Math.Min(destination.Length, plaintext.Length - offset);
        plaintext.AsSpan((int)offset, count).CopyTo(destination);
        bytesRead = count;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        foreach (byte[] plaintext in _files.Values)
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
        _files.Clear();
    }

    private static string Normalize(string path)
    {
        // "/a/b.txt" and "a\b.txt" both become "a\b.txt" and find the same entry.
        return path.Replace('/', '\\').Trim('\\');
    }
}
