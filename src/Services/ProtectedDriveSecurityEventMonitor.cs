/*
 * Collects security events about protected scenes in a bounded in-memory queue that a consumer
 * pulls in batches. ReportProtectedExportDetected masks the user profile in the target path and
 * drops repeats of the same target and signature prefix within 30 seconds. It then queues the
 * event and raises ExportDetected. Drain removes events in arrival order and Requeue appends them
 * again, with all state static and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace evvoVel.Services;

internal sealed record ProtectedDriveSecurityEvent(
    string EventType,
    DateTime OccurredAtUtc,
    string ProcessName,
    int ProcessId,
    string Operation,
    string Path,
    int Count,
    string Confidence,
    string ResourceSignature,
    string EventId = "",
    string SceneId = "");

internal static class ProtectedDriveSecurityEventMonitor
{
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(30);
    private static readonly ConcurrentQueue<ProtectedDriveSecurityEvent> Pending = new();
    private static readonly ConcurrentDictionary<string, DateTime> LastReported = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object DuplicateGate = new();

    public static event Action<ProtectedDriveSecurityEvent>? ExportDetected;

    public static void ReportDenied(int processId, string operation, string path)
    {
    }

    public static void ReportProtectedExportDetected(string targetDirectory, string resourceSignature, string sceneId = "")
    {
        var now = DateTime.UtcNow;
        var safeTarget = SanitizeUserPath(targetDirectory);
        // Keeps at most the first 16 characters of the signature, so a 64-character hash becomes
        // its first 16; an empty or whitespace signature becomes empty.
        var signaturePrefix = string.IsNullOrWhiteSpace(resourceSignature) ? string.Empty : resourceSignature[..Math.Min(16, resourceSignature.Length)];
        // Duplicate detection keys on event type, masked target and signature prefix, so the same
        // export to a different folder is still reported.
        if (!TryMarkReported("PROTECTED_SCENE_EXPORT_DETECTED|" + safeTarget + "|" + signaturePrefix, now))
            return;
        var securityEvent = new ProtectedDriveSecurityEvent(
            "PROTECTED_SCENE_EXPORT_DETECTED",
            now,
            "calneRel",
            0,
            "Export",
            safeTarget,
            1,
            "HIGH",
            signaturePrefix,
            Guid.NewGuid().ToString("N"),
            sceneId);
        Enqueue(securityEvent);
        ExportDetected?.Invoke(securityEvent);
    }

    private static void Enqueue(ProtectedDriveSecurityEvent securityEvent)
    {
        Pending.Enqueue(securityEvent);
        // Discards the oldest events once more than 100 are waiting; with 100 queued, the next
        // enqueue removes the earliest one.
        while (Pending.Count > 100 && Pending.TryDequeue(out _)) { }
    }

    private static bool TryMarkReported(string key, DateTime now)
    {
        // The lock makes the check and the update one step, so two simultaneous reports with the
        // same key cannot both pass. Each distinct key keeps its dictionary entry.
        lock (DuplicateGate)
        {
            if (LastReported.TryGetValue(key, out var previous) && now - previous < DuplicateWindow)
                return false;
            LastReported[key] = now;
            return true;
        }
    }

    private static string SanitizeUserPath(string path)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Replaces a leading profile path with a placeholder, so "C:\Users\name\Desktop" becomes
        // "%USERPROFILE%\Desktop"; other paths are returned unchanged.
        return !string.IsNullOrWhiteSpace(userProfile) && path.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path[userProfile.Length..]
            : path;
    }

    public static IReadOnlyList<ProtectedDriveSecurityEvent> Drain(int maximumCount = 20)
    {
        var events = new List<ProtectedDriveSecurityEvent>();
        // Stops at maximumCount or when the queue is empty, so the default call returns between 0
        // and 20 events.
        while (events.Count < maximumCount && Pending.TryDequeue(out var securityEvent))
            events.Add(securityEvent);
        return events;
    }

    public static void Requeue(IEnumerable<ProtectedDriveSecurityEvent> events)
    {
        // Requeued events go to the tail behind any newer ones, and this path does not apply the
        // 100-event trim.
        foreach (var securityEvent in events)
            Pending.Enqueue(securityEvent);
    }

    private static string ResolveProcessName(int processId)
    {
        // Non-positive ids and any lookup failure, such as a process that has exited, give
        // "unknown".
        if (processId <= 0)
            return "unknown";
        try
        {
            using var process = Process.GetProcessById(processId);
            return string.IsNullOrWhiteSpace(process.ProcessName) ? "unknown" : process.ProcessName;
        }
        catch
        {
            return "unknown";
        }
    }
}
