/*
 * Serves decrypted packages as a read-only Dokan drive. Packages sit in a map from a normalized
 * workspace path to a PackageEntry, guarded by _sync. Each entry decrypts its package lazily under
 * its own lock, and an entry is disposed outside _sync once it has been removed or replaced. Every
 * callback first checks the calling process. Resolve then classifies the path as a directory, a
 * file directly inside a workspace, or missing, and TryLoad turns load failures into
 * DokanResult.Error. Writes, deletes, moves, resizing and changes to attributes, times or security
 * are refused.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using DokanNet;
using FileAccess = DokanNet.FileAccess;
using static evvoVel.Services.OblevikFileSystem;

namespace evvoVel.Services;

/// <summary>
/// Read-only Dokan file system over the decrypted packages of the shared secure drive. Each
/// package appears under its workspace folder (e.g. <c>RSCache\&lt;16 hex&gt;</c>) in its secure
/// layout, as <see cref="RsvsPackageService.OpenVirtualPackage"/> gives it: flat files named
/// config.xml, a.tmp and hashed names, served from memory. Only this process and trusted calneRel
/// processes are answered; another process may open a package's config.xml only while its import
/// access is open.
/// </summary>
public sealed class RsvsVirtualFileSystem : IDokanOperations, IDisposable
{
    /// <summary>
    /// Matched case-insensitively by IsConfig and also used to build the path handed to the
    /// config-read listener.
    /// </summary>
    private const string ConfigFileName = "config.xml";

    private readonly IRsvsPackageService _packageService;
    /// <summary>
    /// Called with "workspace\config.xml" after the first successful read of that file per entry;
    /// its exceptions are swallowed in ReadFile.
    /// </summary>
    private readonly Action<string> _onProtectedConfigRead;
    /// <summary>
    /// Guards only the dictionary; decryption and disposal run outside it, so a slow package load
    /// does not block lookups for other workspaces.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keys are normalized workspace paths compared case-insensitively; adding the same workspace
    /// again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, PackageEntry> _packages = new(StringComparer.OrdinalIgnoreCase);

    public RsvsVirtualFileSystem(
        string packagePath,
        string workspaceRelativePath,
        bool deferPackageLoad,
        Action<string> onProtectedConfigRead,
        IRsvsPackageService? packageService = null)
    {
        _packageService = packageService ?? new RsvsPackageService();
        _onProtectedConfigRead = onProtectedConfigRead;
        // With deferPackageLoad false, a damaged package or wrong key makes the constructor throw.
        AddPackage(packagePath, workspaceRelativePath, deferPackageLoad);
    }

    /// <summary>
    /// A deferred package is decrypted on its first use or by <see cref="PreloadPackage"/>;
    /// otherwise it is decrypted here and a damaged package or wrong key throws.
    /// </summary>
    public void AddPackage(string packagePath, string workspaceRelativePath, bool deferPackageLoad)
    {
        // The package file's write time is taken once here and later used as every timestamp of
        // its files; the entry is built and possibly decrypted before _sync is taken.
        var entry = new PackageEntry(Normalize(workspaceRelativePath), packagePath, File.GetLastWriteTimeUtc(packagePath));
        if (!deferPackageLoad)
        {
            entry.Load(_packageService);
        }

        PackageEntry? replaced;
        lock (_sync)
        {
            // A replaced entry is disposed after the lock is released; a callback still holding it
            // gets ObjectDisposedException from Load, which TryLoad maps to null.
            _packages.TryGetValue(entry.Workspace, out replaced);
            _packages[entry.Workspace] = entry;
        }

        replaced?.Dispose();
    }

    /// <summary>
    /// True once the package of that workspace is decrypted in memory; false for an unknown
    /// workspace or a package that cannot be read.
    /// </summary>
    public bool PreloadPackage(string workspaceRelativePath)
    {
        var entry = FindEntry(Normalize(workspaceRelativePath));
        // Any failure caught by TryLoad shows up here as false rather than an exception.
        return entry is not null && TryLoad(entry) is not null;
    }

    public void RemovePackage(string workspaceRelativePath)
    {
        PackageEntry? entry;
        lock (_sync)
        {
            // Removed under the lock but disposed outside it, which wipes the plaintext.
            if (!_packages.Remove(Normalize(workspaceRelativePath), out entry))
            {
                return;
            }
        }

        entry.Dispose();
    }

    public void SetImportAccess(string workspaceRelativePath, bool allowed)
    {
        var entry = FindEntry(Normalize(workspaceRelativePath));
        if (entry is not null)
        {
            // Read afresh by MayOpen on every open and read, so turning it off also stops later
            // reads by other processes through handles they already hold.
            entry.ImportAccess = allowed;
        }
    }

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options,
        FileAttributes attributes, IDokanFileInfo info)
    {
        // Only plain opens of existing items pass; any write access bit or a mode such as Create
        // or Truncate is denied before the path is even resolved.
        if (!IsAllowedProcess(info) || (access & WriteAccess) != 0 || mode != FileMode.Open)
            return DokanResult.AccessDenied;

        var node = Resolve(Normalize(fileName));
        switch (node.Kind)
        {
            case NodeKind.Directory:
                info.IsDirectory = true;
                return DokanResult.Success;
            case NodeKind.File:
                // The config.xml gate runs before TryLoad, so a refused open never decrypts a
                // deferred package.
                if (!MayOpen(node, info))
                    return DokanResult.AccessDenied;
                var package = TryLoad(node.Entry!);
                if (package is null)
                    return DokanResult.Error;
                // Resolve marks any direct child of a workspace as a file, so whether the name
                // really exists is decided here against the package's contents.
                return package.Files.ContainsKey(node.Name) ? DokanResult.Success : DokanResult.FileNotFound;
            default:
                // A missing name gives FileNotFound when its folder exists and PathNotFound
                // otherwise, e.g. "RSCache\x\y" when no workspace lies under "RSCache\x".
                return node.ParentExists ? DokanResult.FileNotFound : DokanResult.PathNotFound;
        }
    }

    /// <summary>
    /// No per-handle state is kept, so there is nothing to release here or in CloseFile.
    /// </summary>
    public void Cleanup(string fileName, IDokanFileInfo info)
    {
    }

    public void CloseFile(string fileName, IDokanFileInfo info)
    {
    }

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        bytesRead = 0;
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        // The checks of CreateFile are repeated, because Dokan may route a read apart from the
        // open that allowed it.
        var node = Resolve(Normalize(fileName));
        if (node.Kind != NodeKind.File)
            return DokanResult.FileNotFound;
        if (!MayOpen(node, info))
            return DokanResult.AccessDenied;

        var package = TryLoad(node.Entry!);
        if (package is null)
            return DokanResult.Error;
        // Only a name absent from the package turns a failed TryRead into FileNotFound; otherwise
        // Success is returned with whatever bytesRead TryRead set.
        if (!package.TryRead(node.Name, offset, buffer, out bytesRead) && !package.Files.ContainsKey(node.Name))
            return DokanResult.FileNotFound;

        // The short-circuit keeps ordinary files from using up the one-shot flag; reads by this
        // process count as well, and a replacing entry starts with a fresh flag.
        if (IsConfig(node.Name) && node.Entry!.MarkConfigRead())
        {
            try
            {
                _onProtectedConfigRead(node.Entry.Workspace + @"\" + ConfigFileName);
            }
            catch
            {
                // A failing listener must not fail the read that calneRel is waiting for.
            }
        }

        return DokanResult.Success;
    }

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        // No MayOpen check here, so allowed processes see config.xml's size and times even without
        // import access; a deferred package is decrypted to learn that size.
        fileInfo = default;
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        var path = Normalize(fileName);
        var node = Resolve(path);
        switch (node.Kind)
        {
            case NodeKind.Directory:
                // Uses the last path segment as the name, e.g. "RSCache\abc" gives "abc"; for the
                // root LastIndexOf is -1, so the name is "".
                fileInfo = DirectoryInformation(path[(path.LastIndexOf('\\') + 1)..]);
                return DokanResult.Success;
            case NodeKind.File:
                var package = TryLoad(node.Entry!);
                if (package is null)
                    return DokanResult.Error;
                if (!package.Files.TryGetValue(node.Name, out var content))
                    return DokanResult.FileNotFound;
                fileInfo = FileInformation(node.Name, content.LongLength, node.Entry!.LastWriteTimeUtc);
                return DokanResult.Success;
            default:
                return node.ParentExists ? DokanResult.FileNotFound : DokanResult.PathNotFound;
        }
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = Array.Empty<FileInformation>();
        if (!IsAllowedProcess(info))
            return DokanResult.AccessDenied;

        var directory = Normalize(fileName);
        if (Resolve(directory).Kind != NodeKind.Directory)
            return DokanResult.PathNotFound;

        var entries = new Dictionary<string, FileInformation>(StringComparer.OrdinalIgnoreCase);
        // For the root the prefix is empty, so every workspace counts as lying below it; for
        // "RSCache" it is "RSCache\".
        var prefix = directory.Length == 0 ? "" : directory + @"\";
        foreach (var entry in Snapshot())
        {
            // Listing a workspace decrypts its package, and one unreadable package fails the whole
            // listing with Error.
            if (string.Equals(entry.Workspace, directory, StringComparison.OrdinalIgnoreCase))
            {
                var package = TryLoad(entry);
                if (package is null)
                    return DokanResult.Error;
                foreach (var (name, content) in package.Files)
                    entries[name] = FileInformation(name, content.LongLength, entry.LastWriteTimeUtc);
            }
            else if (entry.Workspace.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only the next folder on the way down to the workspace is a child of this one.
                var name = entry.Workspace[prefix.Length..].Split('\\')[0];
                // Keying by name merges folders shared by several workspaces, e.g. "RSCache\a" and
                // "RSCache\b" listed from the root give a single "RSCache".
                entries[name] = DirectoryInformation(name);
            }
        }

        files = entries.Values.OrderBy(x => x.FileName, StringComparer.OrdinalIgnoreCase).ToList();
        return DokanResult.Success;
    }

    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files,
        IDokanFileInfo info)
    {
        // The pattern is applied after the full listing; on failure the empty list from FindFiles
        // is returned unfiltered.
        var result = FindFiles(fileName, out files, info);
        if (result == DokanResult.Success)
            files = FilterByPattern(files, searchPattern);
        return result;
    }

    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
        out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        freeBytesAvailable = totalNumberOfFreeBytes = 0;
        // Only decrypted packages count, so a deferred package adds nothing until loaded; Max
        // keeps the reported size at least 1 byte. The out values are set whether or not the
        // caller is allowed.
        totalNumberOfBytes = Math.Max(1, Snapshot().Sum(entry => entry.LoadedLength));
        return IsAllowedProcess(info) ? DokanResult.Success : DokanResult.AccessDenied;
    }

    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName,
        out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel = "RS Secure Scene";
        fileSystemName = "RSSECURE";
        maximumComponentLength = 255;
        // The volume declares itself read-only, matching the refusals in CreateFile and the
        // mutating callbacks below.
        features = FileSystemFeatures.ReadOnlyVolume | FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        return IsAllowedProcess(info) ? DokanResult.Success : DokanResult.AccessDenied;
    }

    /// <summary>
    /// Nothing can be written, so flush and lock calls simply succeed while every change is
    /// refused.
    /// </summary>
    public NtStatus WriteFile(string n, byte[] b, out int w, long o, IDokanFileInfo i)
    { w = 0; return DokanResult.AccessDenied; }

    public NtStatus FlushFileBuffers(string n, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus SetFileAttributes(string n, FileAttributes a, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus SetFileTime(string n, DateTime? c, DateTime? a, DateTime? w, IDokanFileInfo i) =>
        DokanResult.AccessDenied;

    public NtStatus DeleteFile(string n, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus DeleteDirectory(string n, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus MoveFile(string o, string n, bool r, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus SetEndOfFile(string n, long l, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus SetAllocationSize(string n, long l, IDokanFileInfo i) => DokanResult.AccessDenied;

    public NtStatus LockFile(string n, long o, long l, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus UnlockFile(string n, long o, long l, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus GetFileSecurity(string n, out FileSystemSecurity s, AccessControlSections a, IDokanFileInfo i)
    { s = null!; return DokanResult.NotImplemented; }

    public NtStatus SetFileSecurity(string n, FileSystemSecurity s, AccessControlSections a, IDokanFileInfo i) =>
        DokanResult.AccessDenied;

    public NtStatus Mounted(string m, IDokanFileInfo i) => DokanResult.Success;

    public NtStatus Unmounted(IDokanFileInfo i) => DokanResult.Success;

    public NtStatus FindStreams(string n, out IList<FileInformation> s, IDokanFileInfo i)
    { s = Array.Empty<FileInformation>(); return DokanResult.NotImplemented; }

    /// <summary>
    /// Entries are cleared under the lock and wiped outside it; a callback still holding one then
    /// fails in TryLoad and returns Error.
    /// </summary>
    public void Dispose()
    {
        PackageEntry[] entries;
        lock (_sync)
        {
            entries = _packages.Values.ToArray();
            _packages.Clear();
        }

        foreach (var entry in entries)
            entry.Dispose();
    }

    /// <summary>
    /// The policy admits this process too: the workspace manager probes config.xml through the
    /// drive to know that a mount is ready.
    /// </summary>
    private static bool IsAllowedProcess(IDokanFileInfo info) => CalnerelProcessAccessPolicy.IsTrusted(info.ProcessId);

    /// <summary>
    /// Only config.xml is gated: this process may always open it, and other allowed processes only
    /// while the entry's ImportAccess is true. Entry is set for every File node.
    /// </summary>
    private static bool MayOpen(Node node, IDokanFileInfo info) =>
        !IsConfig(node.Name) || node.Entry!.ImportAccess || info.ProcessId == Environment.ProcessId;

    private static bool IsConfig(string name) => string.Equals(name, ConfigFileName, StringComparison.OrdinalIgnoreCase);

    private PackageEntry? FindEntry(string workspace)
    {
        lock (_sync)
        {
            return _packages.GetValueOrDefault(workspace);
        }
    }

    /// <summary>
    /// The copy lets callers iterate and decrypt without holding _sync while packages are added or
    /// removed.
    /// </summary>
    private PackageEntry[] Snapshot()
    {
        lock (_sync)
        {
            return _packages.Values.ToArray();
        }
    }

    /// <summary>
    /// File errors, damaged data, a wrong key and an entry disposed mid-use all become null; any
    /// other exception propagates.
    /// </summary>
    private RsvsVirtualPackage? TryLoad(PackageEntry entry)
    {
        try
        {
            return entry.Load(_packageService);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The root, every folder on the way to a workspace and the workspace itself are directories;
    /// a name directly inside a workspace is a file of that package.
    /// </summary>
    private Node Resolve(string path)
    {
        // The empty normalized path is the root.
        if (path.Length == 0)
            return new Node(NodeKind.Directory, null, "", true);

        var entries = Snapshot();
        foreach (var entry in entries)
        {
            // The trailing backslash keeps "RSCache\ab" from matching the workspace "RSCache\abc";
            // folders are checked before files, so a path that is itself a workspace or lies above
            // one is always a directory.
            if (string.Equals(entry.Workspace, path, StringComparison.OrdinalIgnoreCase) ||
                entry.Workspace.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase))
                return new Node(NodeKind.Directory, null, "", true);
        }

        // Split by hand: the drive's paths use backslashes whatever the platform.
        var separator = path.LastIndexOf('\\');
        // E.g. "RSCache\abc\config.xml" gives parent "RSCache\abc" and name "config.xml"; a path
        // with no backslash has the root "" as its parent.
        var parent = separator < 0 ? "" : path[..separator];
        var name = path[(separator + 1)..];
        foreach (var entry in entries)
        {
            // Only a direct child of a workspace becomes a file; "RSCache\abc\x\y" finds no
            // workspace "RSCache\abc\x", falls through and ends as PathNotFound.
            if (string.Equals(entry.Workspace, parent, StringComparison.OrdinalIgnoreCase))
                return new Node(NodeKind.File, entry, name, true);
        }

        // The parent counts as existing when it is the root or a folder above some workspace; a
        // parent that is itself a workspace has already returned above.
        var parentExists = parent.Length == 0 || entries.Any(entry =>
            entry.Workspace.StartsWith(parent + @"\", StringComparison.OrdinalIgnoreCase));
        return new Node(NodeKind.Missing, null, name, parentExists);
    }

    /// <summary>
    /// Every file is shown read-only, hidden and system, with all three times taken from the
    /// package file's write time.
    /// </summary>
    private static FileInformation FileInformation(string name, long length, DateTime lastWriteTimeUtc) => new()
    {
        FileName = name, Length = length,
        Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System,
        CreationTime = lastWriteTimeUtc, LastAccessTime = lastWriteTimeUtc, LastWriteTime = lastWriteTimeUtc
    };

    private enum NodeKind { Missing, Directory, File }

    /// <summary>
    /// Entry is set only for File nodes, and Name is the leaf name.
    /// </summary>
    private readonly record struct Node(NodeKind Kind, PackageEntry? Entry, string Name, bool ParentExists);

    /// <summary>
    /// One package on the drive; its plaintext lives only in the loaded package and is wiped when
    /// the entry is removed.
    /// </summary>
    private sealed class PackageEntry : IDisposable
    {
        /// <summary>
        /// Serializes Load and Dispose, so a package is decrypted at most once per entry and never
        /// handed out after it has been wiped.
        /// </summary>
        private readonly object _gate = new();
        private readonly string _packagePath;
        private RsvsVirtualPackage? _package;
        private bool _disposed;
        /// <summary>
        /// An int so that Interlocked.Exchange can flip it from 0 to 1 atomically.
        /// </summary>
        private int _configRead;

        public PackageEntry(string workspace, string packagePath, DateTime lastWriteTimeUtc)
        {
            Workspace = workspace;
            _packagePath = packagePath;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public string Workspace { get; }
        public DateTime LastWriteTimeUtc { get; }
        public bool ImportAccess { get; set; }

        public long LoadedLength
        {
            get
            {
                lock (_gate)
                {
                    // Zero until the package is loaded and again after disposal.
                    return _package?.Files.Values.Sum(content => content.LongLength) ?? 0;
                }
            }
        }

        public RsvsVirtualPackage Load(IRsvsPackageService packageService)
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // The first caller decrypts while holding _gate and concurrent callers wait for
                // the same instance; if OpenVirtualPackage throws, _package stays null and the
                // next call tries again.
                return _package ??= packageService.OpenVirtualPackage(_packagePath);
            }
        }

        /// <summary>
        /// True only for the first call, so the first read of config.xml is reported once.
        /// </summary>
        public bool MarkConfigRead() => Interlocked.Exchange(ref _configRead, 1) == 0;

        public void Dispose()
        {
            lock (_gate)
            {
                // The flag is set inside the same lock, so a Load waiting on _gate throws instead
                // of decrypting again; calling Dispose twice is harmless.
                _disposed = true;
                _package?.Dispose();
                _package = null;
            }
        }
    }
}
