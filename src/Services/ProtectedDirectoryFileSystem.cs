/*
 * Exposes a directory on disk as a read-only Dokan volume that answers only to processes the
 * access policy approves. CreateFile, ReadFile, GetFileInformation and FindFiles each check the
 * calling process id first. They then map the Dokan path onto the root through Resolve, which
 * returns null for paths that land outside it. Every write, delete, move, attribute, time and
 * security change is refused. Listings and metadata come from two helpers that mark entries
 * read-only, hidden and system, and the only state is the root path normalised in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using DokanNet;
using FileAccess = DokanNet.FileAccess;
using NtStatus = DokanNet.NtStatus;

namespace evvoVel.Services;

public sealed class ProtectedDirectoryFileSystem : IDokanOperations
{
    /// <summary>
    /// A CreateFile request carrying any of these bits is refused, so no handle is ever opened with
    /// write, append, attribute-change or delete rights.
    /// </summary>
    private const FileAccess WriteAccess = FileAccess.GenericWrite | FileAccess.WriteData | FileAccess.AppendData | FileAccess.WriteAttributes | FileAccess.WriteExtendedAttributes | FileAccess.Delete;
    private readonly string _rootPath;

    public ProtectedDirectoryFileSystem(string rootPath)
    {
        // Normalises to an absolute path ending in exactly one separator, so "D:\Scenes" and
        // "D:\Scenes\\" both become "D:\Scenes\". Resolve depends on this trailing separator so
        // that a sibling such as "D:\ScenesX" fails its prefix test.
        _rootPath = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
    {
        // Refuses up front unless the caller is approved, asks for no write-type rights and opens
        // an existing item. Create, CreateNew, OpenOrCreate, Truncate and Append all get
        // AccessDenied rather than a not-found status.
        if (!IsAllowedProcess(info) || (access & WriteAccess) != 0 || mode != FileMode.Open)
            return DokanResult.AccessDenied;

        var path = Resolve(fileName);
        if (path is null)
            return DokanResult.AccessDenied;
        // Directories are tested first and flagged through info.IsDirectory; no per-handle state
        // is kept, since every other operation resolves the name again.
        if (Directory.Exists(path))
        {
            info.IsDirectory = true;
            return DokanResult.Success;
        }
        if (File.Exists(path))
            return DokanResult.Success;
        // A missing item whose parent directory exists gives FileNotFound, otherwise PathNotFound,
        // following the usual Windows distinction.
        return Directory.Exists(Path.GetDirectoryName(path)) ? DokanResult.FileNotFound : DokanResult.PathNotFound;
    }

    public void Cleanup(string fileName, IDokanFileInfo info) { }
    public void CloseFile(string fileName, IDokanFileInfo info) { }

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        // The out count must be assigned before any early return, so it starts at zero.
        bytesRead = 0;
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        var path = Resolve(fileName);
        // Out-of-root paths and directories both report FileNotFound here, whereas CreateFile
        // reports AccessDenied for an out-of-root path.
        if (path is null || !File.Exists(path))
            return DokanResult.FileNotFound;

        try
        {
            // A fresh stream is opened for every read request. The wide FileShare lets it open
            // while other handles hold the source file for writing or deletion, and the 64 KiB
            // buffer with SequentialScan suits consecutive chunk reads.
            using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            // Negative offsets and reads at or past the end succeed with zero bytes, which the
            // caller treats as end of file; a 1000-byte file read at offset 1000 returns Success
            // with bytesRead 0.
            if (offset < 0 || offset >= stream.Length)
                return DokanResult.Success;
            stream.Position = offset;
            // One Read call may return fewer bytes than the buffer holds, and that count is passed
            // back as it is.
            bytesRead = stream.Read(buffer, 0, buffer.Length);
            return DokanResult.Success;
        }
        catch (FileNotFoundException) { return DokanResult.FileNotFound; }
        catch (DirectoryNotFoundException) { return DokanResult.PathNotFound; }
        catch (UnauthorizedAccessException) { return DokanResult.AccessDenied; }
        catch (IOException) { return DokanResult.Error; }
    }

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        fileInfo = default;
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        var path = Resolve(fileName);
        if (path is null)
            return DokanResult.AccessDenied;

        try
        {
            if (Directory.Exists(path))
            {
                // The separator is trimmed because Path.GetFileName of a path ending in one is
                // empty; for the root this gives the root folder's own name.
                fileInfo = ToDirectoryInformation(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)));
                return DokanResult.Success;
            }
            if (File.Exists(path))
            {
                fileInfo = ToFileInformation(new FileInfo(path));
                return DokanResult.Success;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return DokanResult.AccessDenied;
        }
        return Directory.Exists(Path.GetDirectoryName(path)) ? DokanResult.FileNotFound : DokanResult.PathNotFound;
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = Array.Empty<FileInformation>();
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        var path = Resolve(fileName);
        if (path is null)
            return DokanResult.AccessDenied;
        // A path that names a file rather than a directory also gets PathNotFound.
        if (!Directory.Exists(path))
            return DokanResult.PathNotFound;

        try
        {
            // Each entry is probed with Directory.Exists to pick the helper, and entries are
            // sorted by name ignoring case. The list is fully built inside the try, so enumeration
            // errors are caught here rather than later.
            files = Directory.EnumerateFileSystemEntries(path)
                .Select(path => Directory.Exists(path) ? ToDirectoryInformation(Path.GetFileName(path)) : ToFileInformation(new FileInfo(path)))
                .OrderBy(entry => entry.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return DokanResult.Success;
        }
        catch (UnauthorizedAccessException) { return DokanResult.AccessDenied; }
        catch (DirectoryNotFoundException) { return DokanResult.PathNotFound; }
    }

    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        // Filtering runs over the complete listing; on failure the status and the empty list from
        // FindFiles pass through unchanged.
        var status = FindFiles(fileName, out files, info);
        if (status == DokanResult.Success)
            files = OblevikFileSystem.FilterByPattern(files, searchPattern);
        return status;
    }

    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        // The out values are preset so that a refused or failed call still returns a total of 1
        // byte rather than 0.
        freeBytesAvailable = 0;
        totalNumberOfFreeBytes = 0;
        totalNumberOfBytes = 1;
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        try
        {
            // Reports the space of the physical drive that holds the root, such as "C:\" for a
            // root under C:. Any exception maps to Error.
            var drive = new DriveInfo(Path.GetPathRoot(_rootPath)!);
            freeBytesAvailable = drive.AvailableFreeSpace;
            totalNumberOfFreeBytes = drive.TotalFreeSpace;
            totalNumberOfBytes = Math.Max(1, drive.TotalSize);
            return DokanResult.Success;
        }
        catch
        {
            return DokanResult.Error;
        }
    }

    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel = "RS Secure Scene";
        fileSystemName = "RSSECURE";
        maximumComponentLength = 255;
        // The out values are assigned before the process check, so a refused caller still receives
        // them along with AccessDenied.
        features = FileSystemFeatures.ReadOnlyVolume | FileSystemFeatures.UnicodeOnDisk | FileSystemFeatures.CasePreservedNames;
        return IsAllowedProcess(info) ? DokanResult.Success : DokanResult.AccessDenied;
    }

    /// <summary>
    /// The remaining operations either refuse changes or do nothing. Flush, lock and unlock report
    /// success because nothing is ever written, and security descriptors and alternate streams
    /// report NotImplemented.
    /// </summary>
    public NtStatus WriteFile(string n, byte[] b, out int w, long o, IDokanFileInfo i) { w = 0; return DokanResult.AccessDenied; }
    public NtStatus FlushFileBuffers(string n, IDokanFileInfo i) => DokanResult.Success;
    public NtStatus SetFileAttributes(string n, FileAttributes a, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus SetFileTime(string n, DateTime? c, DateTime? a, DateTime? w, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus DeleteFile(string n, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus DeleteDirectory(string n, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus MoveFile(string o, string n, bool r, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus SetEndOfFile(string n, long l, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus SetAllocationSize(string n, long l, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus LockFile(string n, long o, long l, IDokanFileInfo i) => DokanResult.Success;
    public NtStatus UnlockFile(string n, long o, long l, IDokanFileInfo i) => DokanResult.Success;
    public NtStatus GetFileSecurity(string n, out System.Security.AccessControl.FileSystemSecurity s, AccessControlSections a, IDokanFileInfo i) { s = null!; return DokanResult.NotImplemented; }
    public NtStatus SetFileSecurity(string n, System.Security.AccessControl.FileSystemSecurity s, AccessControlSections a, IDokanFileInfo i) => DokanResult.AccessDenied;
    public NtStatus Mounted(string m, IDokanFileInfo i) => DokanResult.Success;
    public NtStatus Unmounted(IDokanFileInfo i) => DokanResult.Success;
    public NtStatus FindStreams(string n, out IList<FileInformation> s, IDokanFileInfo i) { s = Array.Empty<FileInformation>(); return DokanResult.NotImplemented; }

    /// <summary>
    /// Turns a Dokan path such as "\maps\a.bin" into a full path under the root, or null if the
    /// normalised result leaves it. Forward slashes become backslashes and outer backslashes are
    /// trimmed, so "\" or "" maps to the root without its trailing separator. GetFullPath collapses
    /// ".." before the test, so "\..\other" resolves outside the root and yields null.
    /// </summary>
    private string? Resolve(string path)
    {
        var relative = path.Replace('/', '\\').Trim('\\');
        var fullPath = string.IsNullOrWhiteSpace(relative)
            ? _rootPath.TrimEnd(Path.DirectorySeparatorChar)
            : Path.GetFullPath(Path.Combine(_rootPath, relative));
        // A path is accepted when it equals the root without its separator or starts with the root
        // including it, ignoring case in both tests.
        return fullPath.Equals(_rootPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(_rootPath, StringComparison.OrdinalIgnoreCase)
                ? fullPath
                : null;
    }

    /// <summary>
    /// Passes the process id that Dokan reports for the caller to the policy check used by every
    /// data-returning entry point.
    /// </summary>
    private static bool IsAllowedProcess(IDokanFileInfo info) => CalnerelProcessAccessPolicy.IsTrusted(info.ProcessId);

    /// <summary>
    /// Directory entries are stamped with the current UTC time for all three timestamps instead of
    /// real ones, and are flagged read-only, hidden and system.
    /// </summary>
    private static FileInformation ToDirectoryInformation(string name) => new()
    {
        FileName = name,
        Attributes = FileAttributes.Directory | FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System,
        CreationTime = DateTime.UtcNow,
        LastWriteTime = DateTime.UtcNow,
        LastAccessTime = DateTime.UtcNow
    };

    /// <summary>
    /// Keeps the file's own attributes, length and UTC times, but always adds read-only, hidden and
    /// system.
    /// </summary>
    private static FileInformation ToFileInformation(FileInfo file) => new()
    {
        FileName = file.Name,
        Length = file.Length,
        Attributes = file.Attributes | FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System,
        CreationTime = file.CreationTimeUtc,
        LastWriteTime = file.LastWriteTimeUtc,
        LastAccessTime = file.LastAccessTimeUtc
    };
}
