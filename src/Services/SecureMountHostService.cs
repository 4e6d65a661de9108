using System.Diagnostics;
using Microsoft.Win32;

namespace evvoVel.Services;

/// <summary>
/// The secure mount host: the program started with <see cref="HostArgument"/> and no window. It
/// remounts the persisted encrypted-scene sessions on the shared secure drive and keeps them
/// mounted while the client is closed, so calneRel keeps its files. The client starts it when it
/// exits (and at logon through the HKCU Run value), and asks it to stop before it mounts the drive
/// itself. The host holds a named mutex while it runs; a named event asks it to stop.
/// </summary>
public static class SecureMountHostService
{
    public const string HostArgument = "--secure-mount-host";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string HostMutexName = @"Local\calneRelVirtualSetManager.SecureMountHost";
    private const string StopEventName = @"Local\calneRelVirtualSetManager.SecureMountHost.Stop";

    public static bool IsHostMode(string[] args) =>
        args.Any(arg => string.Equals(arg, HostArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns 0 once the host was asked to stop, when another host already runs or when there is
    /// nothing to keep mounted; 1 when the host failed. It runs on its own thread, because the
    /// mutex must be released by the thread that owns it.
    /// </summary>
    public static Task<int> RunAsync(string[] args) =>
        Task.Factory.StartNew(RunHost, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Registers the host to start at logon and starts one now unless one runs already. Without
    /// persisted sessions there is nothing to keep, and no host is started.
    /// </summary>
    public static void EnsureStandbyHost()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable) || !VirtualSetTemporaryWorkspaceManager.HasPersistedMemorySessions())
        {
            return;
        }

        using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true))
        {
            key.SetValue(RuntimeEnvironment.SecureMountAutoStartValueName, $"\"{executable}\" {HostArgument}", RegistryValueKind.String);
        }

        if (Mutex.TryOpenExisting(HostMutexName, out var running))
        {
            running.Dispose();
            return;
        }

        using var _ = Process.Start(new ProcessStartInfo(executable, HostArgument)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        });
    }

    /// <summary>
    /// True when no host runs or the running host stopped within the timeout, leaving the drive
    /// free; false when it still runs.
    /// </summary>
    public static bool RequestStopAndWait(TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(HostMutexName, out var hostMutex))
        {
            return true;
        }

        using (hostMutex)
        // Opened or created here, so a host still starting up finds the request already set.
        using (var stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName))
        {
            stopEvent.Set();
            bool stopped;
            try
            {
                stopped = hostMutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // The host ended without releasing it; the mutex is now owned here all the same.
                stopped = true;
            }

            if (stopped)
            {
                hostMutex.ReleaseMutex();
            }

            return stopped;
        }
    }

    public static void UnregisterAutoStart()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(RuntimeEnvironment.SecureMountAutoStartValueName, throwOnMissingValue: false);
    }

    private static int RunHost()
    {
        using var hostMutex = new Mutex(true, HostMutexName, out var ownsMutex);
        if (!ownsMutex)
        {
            return 0;
        }

        try
        {
            using var stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);
            using var workspace = new VirtualSetTemporaryWorkspaceManager(new RsvsPackageService());
            // The client keeps the session manifest only while the licence allows it, and deletes
            // it when the licence ends; the host only remounts what that manifest lists.
            workspace.SetPersistenceEnabled(true);
            workspace.RestorePersistentSessionsAsync().GetAwaiter().GetResult();
            if (workspace.ActiveSessionCount > 0)
            {
                stopEvent.WaitOne();
            }

            workspace.ShutdownAsync(preservePersistentSessions: true).GetAwaiter().GetResult();
            return 0;
        }
        catch
        {
            return 1;
        }
        finally
        {
            hostMutex.ReleaseMutex();
        }
    }
}
