using System.Collections.Concurrent;
using System.Diagnostics;

namespace evvoVel.Services;

/// <summary>
/// Decides which processes may read protected files on the secure drives: the calneRel host,
/// recognised by its process name, and this program's own process, which prepares the import. Looking a process up by id is slow, and Dokan asks on
/// every callback, so trusted processes are remembered until they exit.
/// </summary>
public static class CalnerelProcessAccessPolicy
{
    internal static readonly string[] TrustedProcessNames = { "calneRel64", "calneRel" };

    /// <summary>
    /// The kept Process object holds the process handle, so its id cannot be handed to another
    /// process while the entry exists; an exited process drops out on its next lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Process> TrustedProcesses = new();

    public static bool IsTrusted(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }

        if (processId == Environment.ProcessId)
        {
            return true;
        }

        if (TrustedProcesses.TryGetValue(processId, out var known))
        {
            if (IsRunning(known))
            {
                return true;
            }

            Forget(processId, known);
        }

        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch
        {
            return false;
        }

        bool trusted;
        try
        {
            trusted = IsTrustedName(process.ProcessName);
        }
        catch
        {
            trusted = false;
        }

        if (!trusted || !TrustedProcesses.TryAdd(processId, process))
        {
            process.Dispose();
        }

        return trusted;
    }

    public static void WarmUpRunningProcesses()
    {
        WarmUpRunningProcesses(_ => { });
    }

    /// <summary>
    /// Records the calneRel processes already running, so their first reads of a new mount do
    /// not wait for a process lookup.
    /// </summary>
    public static void WarmUpRunningProcesses(Action<string> diagnostic)
    {
        var count = 0;
        foreach (var name in TrustedProcessNames)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(name);
            }
            catch
            {
                continue;
            }

            foreach (var process in processes)
            {
                count++;
                if (!TrustedProcesses.TryAdd(process.Id, process))
                {
                    process.Dispose();
                }
            }
        }

        diagnostic($"诊断：calneRel 访问预热完成，发现 {count} 个运行中的进程。");
    }

    private static bool IsTrustedName(string processName) =>
        TrustedProcessNames.Any(name => string.Equals(name, processName, StringComparison.OrdinalIgnoreCase));

    private static bool IsRunning(Process process)
    {
        try
        {
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static void Forget(int processId, Process process)
    {
        if (TrustedProcesses.TryRemove(new KeyValuePair<int, Process>(processId, process)))
        {
            process.Dispose();
        }
    }
}
