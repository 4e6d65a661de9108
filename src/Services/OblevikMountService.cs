/*
 * Mounts one package at a folder through Dokan and removes it again. Mount opens the container,
 * wraps its reader in an OblevikFileSystem, and builds a write-protected, current-session Dokan
 * instance. It then waits up to five seconds for the file system to run, and on any failure it
 * calls Dispose to undo partial work before rethrowing. Unmount, which Dispose also calls,
 * releases the mount point, instance, file system and Dokan in turn. It deletes the mount folder
 * only when Mount created that folder, and it leaves the object ready to mount again.
 */
using DokanNet;
using DokanNet.Logging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace evvoVel.Services;

public sealed class OblevikMountService : IDisposable
{
    private Dokan? _dokan;
    private DokanInstance? _instance;
    private OblevikFileSystem? _fileSystem;
    private bool _ownsMountDirectory;

    public string? MountPoint { get; private set; }
    /// <summary>
    /// False before Mount, after Unmount, or once the instance has been disposed.
    /// </summary>
    public bool IsMounted => _instance is { IsDisposed: false };

    public string Mount(string containerPath, string? preferredMountPoint = null)
    {
        if (IsMounted)
            throw new InvalidOperationException("A scene library is already mounted.");

        string mountPoint = preferredMountPoint ?? CreateHiddenMountPoint(containerPath);

        // Only a folder generated here is marked as owned, so a caller-supplied mount point is
        // never deleted by Unmount.
        _ownsMountDirectory = preferredMountPoint is null;
        var reader = new OblevikContainerService().Open(containerPath);
        _fileSystem = new OblevikFileSystem(reader);
        try
        {
            var logger = new NullLogger();
            _dokan = new Dokan(logger);
            _instance = new DokanInstanceBuilder(_dokan)
                .ConfigureLogger(() => logger)
                .ConfigureOptions(options =>
                {
                    options.Options = DokanOptions.CurrentSession | DokanOptions.WriteProtection;
                    options.MountPoint = mountPoint;
                })
                .Build(_fileSystem);
            MountPoint = mountPoint;

            // Polls IsFileSystemRunning; a timeout throws into the catch below, which tears
            // everything down.
            if (!SpinWait.SpinUntil(() => _instance.IsFileSystemRunning(), TimeSpan.FromSeconds(5)))
                throw new IOException($"The secure scene library did not become ready at {mountPoint}.");

            return mountPoint;
        }
        catch
        {
            // Resets every field and removes any generated folder before the original exception is
            // rethrown.
            Dispose();
            throw;
        }
    }

    public void Unmount()
    {
        // Captured before MountPoint is cleared so that the owned folder can still be deleted
        // afterwards.
        var mountDirectory = MountPoint;
        if (!string.IsNullOrWhiteSpace(MountPoint))
            _dokan?.RemoveMountPoint(MountPoint);
        _instance?.Dispose();
        _instance = null;
        _fileSystem?.Dispose();
        _fileSystem = null;
        _dokan?.Dispose();
        _dokan = null;
        MountPoint = null;
        if (_ownsMountDirectory && !string.IsNullOrWhiteSpace(mountDirectory))
        {
            // The delete is not recursive, so it fails and is ignored if the folder still has
            // contents.
            try { Directory.Delete(mountDirectory, false); }
            catch { /* A leftover empty mount directory is harmless. */ }
        }
        _ownsMountDirectory = false;
    }

    public void Dispose() => Unmount();

    private static string CreateHiddenMountPoint(string containerPath)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RSM");
        Directory.CreateDirectory(root);
        File.SetAttributes(root, File.GetAttributes(root) | FileAttributes.Hidden | FileAttributes.System);
        // Upper-casing the full path maps different spellings of one package to the same folder.
        var normalized = Path.GetFullPath(containerPath).ToUpperInvariant();
        // Keeps the first 8 hex characters, i.e. the first 4 hash bytes, so a given package path
        // always gets the same folder name.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).AsSpan(0, 8).ToString();
        var mountPoint = Path.Combine(root, id);
        Directory.CreateDirectory(mountPoint);
        File.SetAttributes(mountPoint, File.GetAttributes(mountPoint) | FileAttributes.Hidden | FileAttributes.System);
        return mountPoint;
    }
}
