using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace evvoVel.Services;

/// <summary>
/// Read access to one opened .oblevik container. The archive stays open until Dispose; reads are
/// serialised because every entry shares the one file stream.
/// </summary>
public sealed class OblevikReader : IDisposable
{
    private const string ManifestEntryName = "manifest.json";
    private readonly ZipArchive _archive;
    private readonly Dictionary<string, ZipArchiveEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private ZipArchiveEntry? _openEntry;
    private Stream? _openStream;
    private long _openPosition;

    internal OblevikReader(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            _archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var manifestEntry = _archive.GetEntry(ManifestEntryName)
                ?? throw new InvalidDataException($"OBLEVIK 容器缺少索引：{path}");
            using (var manifestStream = manifestEntry.Open())
            {
                Manifest = JsonSerializer.Deserialize<OblevikManifest>(manifestStream)
                    ?? throw new InvalidDataException($"OBLEVIK 容器索引无效：{path}");
            }
        }
        catch
        {
            _archive?.Dispose();
            stream.Dispose();
            throw;
        }

        // Folder entries (empty Name) and the manifest itself are not files of the container. ZIP
        // keeps one time per entry, so it serves as both creation and write time; the low byte of
        // the external attributes holds the DOS attributes of archives made on Windows.
        var files = new List<OblevikFileEntry>();
        foreach (var entry in _archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name) && entry.FullName != ManifestEntryName))
        {
            _entries[Normalize(entry.FullName)] = entry;
            files.Add(new OblevikFileEntry
            {
                Path = entry.FullName,
                Length = entry.Length,
                Attributes = (FileAttributes)(entry.ExternalAttributes & 0x27) | FileAttributes.ReadOnly,
                CreationTimeUtc = entry.LastWriteTime.UtcDateTime,
                LastWriteTimeUtc = entry.LastWriteTime.UtcDateTime
            });
        }
        Files = files;
    }

    public IReadOnlyList<OblevikFileEntry> Files { get; }

    public OblevikManifest Manifest { get; }

    /// <summary>
    /// Fills the buffer from the file's byte at offset on and returns the count read, which is
    /// short only at the end of the file. The path is the entry's stored path or its backslash form.
    /// </summary>
    public int Read(string path, long offset, byte[] buffer)
    {
        if (!_entries.TryGetValue(Normalize(path), out var entry))
        {
            throw new FileNotFoundException($"OBLEVIK 容器中没有该文件：{path}");
        }

        lock (_sync)
        {
            // The open entry stream is kept for the next read, so sequential reads of a compressed
            // entry go on from where the last one ended; it is reopened for another entry, or
            // when a compressed entry is read from an earlier offset.
            if (_openEntry != entry || _openStream is null || (!_openStream.CanSeek && offset < _openPosition))
            {
                _openStream?.Dispose();
                _openStream = entry.Open();
                _openEntry = entry;
                _openPosition = 0;
            }

            var stream = _openStream;
            if (stream.CanSeek)
            {
                stream.Seek(offset, SeekOrigin.Begin);
            }
            else if (_openPosition < offset)
            {
                // Compressed entries cannot seek, so the bytes before offset are read and dropped.
                var skip = new byte[81920];
                while (_openPosition < offset)
                {
                    var skipped = stream.Read(skip, 0, (int)Math.Min(skip.Length, offset - _openPosition));
                    if (skipped == 0)
                    {
                        return 0;
                    }
                    _openPosition += skipped;
                }
            }

            var total = 0;
            int read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            _openPosition = offset + total;
            return total;
        }
    }

    public void Dispose()
    {
        _openStream?.Dispose();
        _archive.Dispose();
    }

    private static string Normalize(string path) => path.Replace('/', '\\').Trim('\\');
}
