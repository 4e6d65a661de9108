/*
 * Mounts an RSVS package as a write-protected Dokan drive for the current session, then forwards
 * package operations to the RsvsVirtualFileSystem built at mount time. Mount must succeed before
 * AddPackage or PreloadPackage, which throw otherwise. RemovePackage and the import-access calls
 * do nothing when no file system exists. Every workspace path goes through NormalizeWorkspace
 * first. Unmount, also reached through Dispose or a failed Mount, releases the Dokan instance,
 * file system and Dokan object and clears MountPoint, so the service can mount again.
 */
using DokanNet;
using DokanNet.Logging;
using DokanNet.Native;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// 通过 Dokan 将 RSVS 场景包挂载到一个写保护的共享虚拟盘。
/// </summary>
public sealed class RsvsVirtualMountService : IDisposable
{
    private Dokan? _dokan;
    private DokanInstance? _instance;
    private RsvsVirtualFileSystem? _fileSystem;

    public string? MountPoint { get; private set; }
    /// <summary>
    /// False once Unmount has nulled the instance, so this also turns false after a failed Mount.
    /// </summary>
    public bool IsMounted => _instance is not null && !_instance.IsDisposed;
    /// <summary>
    /// Raised with the absolute path on the mounted drive when the file system reports a read
    /// through the callback passed in Mount.
    /// </summary>
    public event Action<string>? ProtectedConfigRead;

    public void AddPackage(
        string packagePath,
        string workspaceRelativePath,
        bool deferPackageLoad = false)
    {
        if (_fileSystem is null || !IsMounted)
        {
            throw new InvalidOperationException("RSVS 共享虚拟盘尚未挂载。");
        }
        _fileSystem.AddPackage(packagePath, NormalizeWorkspace(workspaceRelativePath), deferPackageLoad);
    }

    public bool PreloadPackage(string workspaceRelativePath)
    {
        if (_fileSystem is null || !IsMounted)
        {
            throw new InvalidOperationException("RSVS 共享虚拟盘尚未挂载。");
        }

        return _fileSystem.PreloadPackage(NormalizeWorkspace(workspaceRelativePath));
    }

    public void RemovePackage(string workspaceRelativePath)
    {
        _fileSystem?.RemovePackage(NormalizeWorkspace(workspaceRelativePath));
    }

    public void BeginImportAccess(string workspaceRelativePath)
    {
        _fileSystem?.SetImportAccess(NormalizeWorkspace(workspaceRelativePath), true);
    }

    public void CompleteImportAccess(string workspaceRelativePath)
    {
        _fileSystem?.SetImportAccess(NormalizeWorkspace(workspaceRelativePath), false);
    }

    public string Mount(
        string packagePath,
        char driveLetter,
        string workspaceRelativePath,
        bool deferPackageLoad = false)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("RSVS secure mounts are only available on Windows.");
        }
        if (IsMounted)
        {
            throw new InvalidOperationException("An RSVS virtual package is already mounted.");
        }
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException("RSVS 加密场景包不存在。", packagePath);
        }

        string normalizedWorkspace = NormalizeWorkspace(workspaceRelativePath);
        _fileSystem = new RsvsVirtualFileSystem(
            packagePath,
            normalizedWorkspace,
            deferPackageLoad,
            relativePath =>
            {
                // MountPoint is read when the callback runs, not captured, so reports before it is
                // set or after Unmount clears it are dropped; with "R:\" and "cfg\a.json" the
                // event gets "R:\cfg\a.json".
                string? mount = MountPoint;
                if (!string.IsNullOrWhiteSpace(mount))
                {
                    ProtectedConfigRead?.Invoke(Path.Combine(mount, relativePath));
                }
            });
        // A driveLetter of 'r' gives "R:\".
        string mountPoint = $"{char.ToUpperInvariant(driveLetter)}:\\";
        try
        {
            NullLogger logger = new();
            _dokan = new Dokan(logger);
            _instance = new DokanInstanceBuilder(_dokan)
                .ConfigureLogger(() => logger)
                .ConfigureOptions(options =>
                {
                    options.Options =
                        DokanOptions.WriteProtection |
                        DokanOptions.CurrentSession;
                    options.MountPoint = mountPoint;
                })
                .Build(_fileSystem);
            MountPoint = mountPoint;
            // Build can return before the drive is serving requests, so this polls for up to five
            // seconds; a timeout throws and the catch below tears everything down.
            if (!SpinWait.SpinUntil(() => _instance.IsFileSystemRunning(), TimeSpan.FromSeconds(5)))
            {
                throw new IOException($"RSVS 安全虚拟盘 {mountPoint} 未能启动。");
            }
            return mountPoint;
        }
        catch
        {
            // Unmount releases whatever was created before the failure and resets MountPoint, so
            // IsMounted is false when the exception reaches the caller.
            Dispose();
            throw;
        }
    }

    public void Unmount()
    {
        // The letter is taken before teardown because MountPoint is cleared at the end.
        char? driveLetter = string.IsNullOrWhiteSpace(MountPoint)
            ? null
            : char.ToUpperInvariant(MountPoint[0]);
        try
        {
            if (!string.IsNullOrWhiteSpace(MountPoint))
            {
                _dokan?.RemoveMountPoint(MountPoint);
            }
        }
        catch
        {
            // 卸载失败时仍继续释放剩余资源。
        }

        if (driveLetter is not null)
        {
            char letter = driveLetter.Value;
            // Waits at most 750 ms for the drive letter to vanish; the result is ignored, so
            // release continues even if the drive is still listed.
            SpinWait.SpinUntil(() => !DokanMountPointService.IsDrivePresent(letter), TimeSpan.FromMilliseconds(750));
        }

        // The instance is released before the file system it was built on, and the Dokan object
        // last.
        _instance?.Dispose();
        _instance = null;
        _fileSystem?.Dispose();
        _fileSystem = null;
        _dokan?.Dispose();
        _dokan = null;
        MountPoint = null;
    }

    public void Dispose()
    {
        Unmount();
    }

    private static string NormalizeWorkspace(string workspaceRelativePath)
    {
        string normalized = workspaceRelativePath.Replace('/', '\\').Trim('\\');
        // Also rejects names that merely contain "..", such as "a..b"; "/scenes/demo/" passes as
        // "scenes\demo".
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("虚拟工作目录无效。", nameof(workspaceRelativePath));
        }
        return normalized;
    }
}
