/*
 * Serves the contents of an OblevikReader as a read-only Dokan file system. The constructor builds
 * two case-insensitive lookups from the reader's entries: one of normalized file paths and one of
 * every ancestor directory. CreateFile, GetFileInformation and FindFiles answer from these two
 * lookups alone, and ReadFile is the only call that goes back to the reader for bytes. Those calls
 * and the volume queries first check the requesting process id and return AccessDenied when the
 * policy rejects it. Every write, delete, move, attribute, time and security-changing call returns
 * AccessDenied, while lock, flush and mount notifications simply report success.
 */
using DokanNet;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using FileAccess = DokanNet.FileAccess;

namespace evvoVel.Services;

public sealed class OblevikFileSystem : IDokanOperations, IDisposable
{
    /// <summary>
    /// If a CreateFile request carries any one of these bits, it is refused.
    /// </summary>
    internal const FileAccess WriteAccess =
        FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete |
        FileAccess.WriteExtendedAttributes | FileAccess.WriteAttributes | FileAccess.GenericWrite;

    private readonly OblevikReader _reader;
    /// <summary>
    /// Keyed by normalized path; when the reader lists the same path twice in different case or
    /// slash style, the later entry wins.
    /// </summary>
    private readonly Dictionary<string, OblevikFileEntry> _files;
    /// <summary>
    /// Seeded with "" because Normalize trims the root "\" down to the empty string.
    /// </summary>
    private readonly HashSet<string> _directories = new(StringComparer.OrdinalIgnoreCase) { "" };

    public OblevikFileSystem(OblevikReader reader)
    {
        _reader = reader;
        // Example: "Set/a.bin" and "set\A.BIN" both normalize to one key, and group.Last() keeps
        // the second entry.
        _files = reader.Files.GroupBy(file => Normalize(file.Path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        foreach (var path in _files.Keys)
        {
            // For "scenes\x\y.bin" the loop adds "scenes\x" and then "scenes", and it stops when
            // GetDirectoryName returns "" for the root, which is already present.
            for (var parent = Path.GetDirectoryName(path); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                _directories.Add(Normalize(parent));
        }
    }

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options,
        FileAttributes attributes, IDokanFileInfo info)
    {
        // The caller is checked first, so a rejected process gets AccessDenied rather than a
        // status that reveals whether the path exists.
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        var path = Normalize(fileName);
        // Any mode other than Open is refused even for an existing file, so OpenOrCreate or Create
        // fails.
        if ((access & WriteAccess) != 0 || mode != FileMode.Open)
            return DokanResult.AccessDenied;

        if (_directories.Contains(path))
        {
            // Tells Dokan that this handle refers to a directory.
            info.IsDirectory = true;
            return DokanResult.Success;
        }

        if (!_files.ContainsKey(path))
            return ParentExists(path) ? DokanResult.FileNotFound : DokanResult.PathNotFound;

        // No per-handle state is created, so every later call resolves the name again and Cleanup
        // and CloseFile have nothing to release.
        return DokanResult.Success;
    }

    public void Cleanup(string fileName, IDokanFileInfo info)
    {
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
    }

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        if (!IsAllowedProcess(info))
        {
            bytesRead = 0;
            return DokanResult.AccessDenied;
        }

        var path = Normalize(fileName);
        if (!_files.ContainsKey(path))
        {
            bytesRead = 0;
            return DokanResult.FileNotFound;
        }

        try
        {
            // The reader fills the buffer from the offset, and its returned count becomes
            // bytesRead.
            bytesRead = _reader.Read(path, offset, buffer);
            return DokanResult.Success;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A cryptographic failure inside the reader becomes a generic Error with zero bytes.
            // Other exceptions are not caught here.
            bytesRead = 0;
            return DokanResult.Error;
        }
    }

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        if (!IsAllowedProcess(info))
        {
            fileInfo = default;
            return DokanResult.AccessDenied;
        }

        var path = Normalize(fileName);
        if (_files.TryGetValue(path, out var file))
        {
            // Path.GetFileName keeps only the last segment, so "a\b.bin" is reported as "b.bin".
            fileInfo = ToInformation(file, Path.GetFileName(path));
            return DokanResult.Success;
        }

        if (_directories.Contains(path))
        {
            fileInfo = DirectoryInformation(Path.GetFileName(path));
            return DokanResult.Success;
        }

        fileInfo = default;
        // Uses the same FileNotFound/PathNotFound split as CreateFile.
        return ParentExists(path) ? DokanResult.FileNotFound : DokanResult.PathNotFound;
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        if (!IsAllowedProcess(info))
        {
            files = Array.Empty<FileInformation>();
            return DokanResult.AccessDenied;
        }

        var directory = Normalize(fileName);
        if (!_directories.Contains(directory))
        {
            files = Array.Empty<FileInformation>();
            return DokanResult.PathNotFound;
        }

        // For the root the prefix is "", so every entry is a candidate. For "a" it is "a\", which
        // keeps "ab" from matching.
        var prefix = directory.Length == 0 ? "" : directory + @"\";
        var entries = new Dictionary<string, FileInformation>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in _directories.Where(d => d.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            var name = child[prefix.Length..];
            // Only immediate children pass: with prefix "a\", "a\b" yields "b" while "a\b\c" is
            // skipped. The empty-name check drops the root itself when listing the root.
            if (name.Length > 0 && !name.Contains('\\'))
                entries[name] = DirectoryInformation(name);
        }

        // Files are added after directories, so a file whose name equals a subdirectory's replaces
        // that entry.
        foreach (var file in _files.Where(f => f.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            var name = file.Key[prefix.Length..];
            if (name.Length > 0 && !name.Contains('\\'))
                entries[name] = ToInformation(file.Value, name);
        }

        files = entries.Values.OrderBy(x => x.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        return DokanResult.Success;
    }

    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files,
        IDokanFileInfo info)
    {
        // FindFiles does the access and existence checks, and the pattern filters only a
        // successful listing.
        var result = FindFiles(fileName, out files, info);
        if (result == DokanResult.Success)
            files = FilterByPattern(files, searchPattern);
        return result;
    }

    /// <summary>
    /// A null or empty pattern returns the list unchanged. Otherwise Dokan's wildcard matcher is
    /// applied with case ignored.
    /// </summary>
    internal static IList<FileInformation> FilterByPattern(IList<FileInformation> files, string searchPattern) =>
        string.IsNullOrEmpty(searchPattern)
            ? files
            : files.Where(x => DokanHelper.DokanIsNameInExpression(searchPattern, x.FileName, true)).ToList();

    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
        out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        // The out values are set before the access check because every return path must assign
        // them. The volume reports no free space, and its size is the sum of entry lengths, with a
        // minimum of 1 for an empty package.
        freeBytesAvailable = totalNumberOfFreeBytes = 0;
        totalNumberOfBytes = Math.Max(1, _reader.Files.Sum(x => x.Length));
        return IsAllowedProcess(info) ? DokanResult.Success : DokanResult.AccessDenied;
    }

    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName,
        out uint maximumComponentLength, IDokanFileInfo info)
    {
        // Falls back to a fixed label when the manifest has no usable category name.
        volumeLabel = string.IsNullOrWhiteSpace(_reader.Manifest.CategoryName) ? "RS Scene Library" : _reader.Manifest.CategoryName;
        fileSystemName = "OBLEVIK";
        maximumComponentLength = 255;
        features = FileSystemFeatures.ReadOnlyVolume | FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        return IsAllowedProcess(info) ? DokanResult.Success : DokanResult.AccessDenied;
    }

    public NtStatus WriteFile(string n, byte[] b, out int w, long o, IDokanFileInfo i)
    { w = 0; return DokanResult.AccessDenied; }

    /// <summary>
    /// Nothing is buffered, so a flush has nothing to do.
    /// </summary>
    public NtStatus FlushFileBuffers(string n, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus SetFileAttributes(string n, FileAttributes a, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus SetFileTime(string n, DateTime? c, DateTime? a, DateTime? w, IDokanFileInfo i) =>
        DokanResult.AccessDenied;

    public NtStatus DeleteFile(string n, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus DeleteDirectory(string n, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus MoveFile(string o, string n, bool r, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus SetEndOfFile(string n, long l, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus SetAllocationSize(string n, long l, IDokanFileInfo i) => DokanResult.AccessDenied;

    /// <summary>
    /// Lock ranges are not tracked; both lock calls just report success.
    /// </summary>
    public NtStatus LockFile(string n, long o, long l, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus UnlockFile(string n, long o, long l, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus GetFileSecurity(string n, out FileSystemSecurity s, AccessControlSections a, IDokanFileInfo i)
    { s = null; return DokanResult.NotImplemented; }

    public NtStatus SetFileSecurity(string n, FileSystemSecurity s, AccessControlSections a, IDokanFileInfo i) =>
        DokanResult.AccessDenied;

    public NtStatus Mounted(string m, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus Unmounted(IDokanFileInfo i) => DokanResult.Success;

    public NtStatus FindStreams(string n, out IList<FileInformation> s, IDokanFileInfo i)
    { s = Array.Empty<FileInformation>(); return DokanResult.NotImplemented; }

    /// <summary>
    /// The file system owns the reader passed to its constructor and disposes it here.
    /// </summary>
    public void Dispose() => _reader.Dispose();

    /// <summary>
    /// GetDirectoryName of a top-level name such as "x" is "", the root, which is always present. A
    /// null result is mapped to "" as well.
    /// </summary>
    private bool ParentExists(string path) =>
        _directories.Contains(Normalize(Path.GetDirectoryName(path) ?? ""));

    private static bool IsAllowedProcess(IDokanFileInfo info) => CalnerelProcessAccessPolicy.IsTrusted(info.ProcessId);

    /// <summary>
    /// Converts forward slashes and trims leading and trailing separators, e.g. "/a/b/" becomes
    /// "a\b".
    /// </summary>
    internal static string Normalize(string path) => path.Replace('/', '\\').Trim('\\');

    /// <summary>
    /// Directories have no stored timestamps, so each call reports the current UTC time.
    /// </summary>
    internal static FileInformation DirectoryInformation(string name) => new()
    {
        FileName = name, Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory,
        CreationTime = DateTime.UtcNow, LastAccessTime = DateTime.UtcNow, LastWriteTime = DateTime.UtcNow
    };

    /// <summary>
    /// Strips any Directory bit stored with the entry and adds ReadOnly, Hidden and System.
    /// Last-access time is reported as the last-write time.
    /// </summary>
    private static FileInformation ToInformation(OblevikFileEntry file, string name) => new()
    {
        FileName = name, Length = file.Length,
        Attributes = (file.Attributes & ~FileAttributes.Directory) | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly,
        CreationTime = file.CreationTimeUtc, LastAccessTime = file.LastWriteTimeUtc, LastWriteTime = file.LastWriteTimeUtc
    };
}
