/*
 * Manages the lifetime of a single Dokan mount of a protected directory on a drive letter. Mount
 * creates the file system and starts a write-protected, current-session instance, then waits up to
 * five seconds for it to run. Unmount removes the mount point and releases the instance and the
 * Dokan object, and Dispose simply calls it. A second Mount while one is active throws.
 */
using System;
using System.IO;
using System.Threading;
using DokanNet;
using DokanNet.Logging;
using NtStatus = DokanNet.NtStatus;

namespace evvoVel.Services;

public sealed class ProtectedDirectoryMountService : IDisposable
{
    private Dokan? _dokan;
    private DokanInstance? _instance;
    private ProtectedDirectoryFileSystem? _fileSystem;

    public string? MountPoint { get; private set; }
    public bool IsMounted => _instance is not null && !_instance.IsDisposed;

    public string Mount(string sourceRoot, char driveLetter)
    {
        if (IsMounted)
            throw new InvalidOperationException("The protected directory is already mounted.");
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Dokan secure mounts are only available on Windows.");

        // A drive letter of 'q' gives "Q:\".
        var mountPoint = $"{char.ToUpperInvariant(driveLetter)}:\\";
        _fileSystem = new ProtectedDirectoryFileSystem(sourceRoot);

        try
        {
            var logger = new NullLogger();
            _dokan = new Dokan(logger);
            var builder = new DokanInstanceBuilder(_dokan)
                .ConfigureLogger(() => logger)
                .ConfigureOptions(options =>
                {
                    options.Options = DokanOptions.WriteProtection | DokanOptions.CurrentSession;
                    options.MountPoint = mountPoint;
                });
            _instance = builder.Build(_fileSystem);
            MountPoint = mountPoint;
            // Polls until the instance reports running or five seconds pass. On timeout the
            // IOException drops into the catch, which tears down the mount and rethrows.
            if (!SpinWait.SpinUntil(() => _instance.IsFileSystemRunning(), TimeSpan.FromSeconds(5)))
                throw new IOException($"安全虚拟盘 {mountPoint} 未能启动。");
            return mountPoint;
        }
        catch
        {
            // Any failure after the file system is created rolls back through Unmount, so the
            // service returns to an unmounted state and Mount can be tried again.
            Dispose();
            throw;
        }
    }

    public void Unmount()
    {
        var mountPoint = MountPoint;
        // Errors from removing the mount point are swallowed so that the instance and the Dokan
        // object are still disposed.
        try
        {
            if (!string.IsNullOrWhiteSpace(mountPoint))
                _dokan?.RemoveMountPoint(mountPoint);
        }
        catch
        {
        }

        // Each field is nulled after release, so a repeated call only passes through the null
        // checks.
        _instance?.Dispose();
        _instance = null;
        _fileSystem = null;
        _dokan?.Dispose();
        _dokan = null;
        MountPoint = null;
    }

    public void Dispose() => Unmount();
}
