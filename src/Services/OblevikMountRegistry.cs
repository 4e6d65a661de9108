using System.IO;
using System.Text.Json;

namespace evvoVel.Services;

/// <summary>
/// Process-wide set of mounted packages keyed by package path, with an optional JSON list of paths
/// used to remount them in the next session.
/// </summary>
public sealed class OblevikMountRegistry : IDisposable
{
    public static OblevikMountRegistry Shared { get; } = new();

    private readonly object _sync = new();
    private readonly Dictionary<string, OblevikMountService> _mounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _suspended = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _manifestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evvoVel", "oblevik-mounts.json");
    private bool _persistenceEnabled;
    private bool _persistenceStateInitialized;

    public void SetPersistenceEnabled(bool enabled)
    {
        lock (_sync)
        {
            // The first call always applies its value even if it matches the default, so
            // persistence being off on first call still clears old mounts and the manifest.
            if (_persistenceStateInitialized && _persistenceEnabled == enabled)
                return;

            _persistenceStateInitialized = true;
            _persistenceEnabled = enabled;
            if (!enabled)
            {
                UnmountAllLocked();
                TryDeleteManifest();
            }
        }
    }

    public void RestorePersistedMounts()
    {
        lock (_sync)
        {
            if (!_persistenceEnabled || !File.Exists(_manifestPath))
                return;

            List<string> paths;
            try
            {
                // An unreadable or malformed manifest is ignored and nothing is restored.
                paths = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_manifestPath)) ?? [];
            }
            catch
            {
                return;
            }

            foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(path) || _mounts.ContainsKey(path))
                    continue;

                try
                {
                    var mount = new OblevikMountService();
                    mount.Mount(path);
                    _mounts[path] = mount;
                }
                catch
                {
                    // One stale manifest entry must not prevent the application from restoring the remaining mounts.
                }
            }

            // Rewriting after restore drops entries whose package was missing or failed to mount.
            _suspended.Clear();
            SaveManifestLocked();
        }
    }

    public string ResolveScenePath(Models.VirtualSet scene)
    {
        if (!scene.IsOblevikPackage || string.IsNullOrWhiteSpace(scene.OblevikPackagePath))
            return scene.FolderPath;

        lock (_sync)
        {
            // A mount whose Dokan instance has stopped is disposed and replaced, so resolving a
            // scene path also recovers dropped drives.
            if (!_mounts.TryGetValue(scene.OblevikPackagePath, out var mount) || !mount.IsMounted)
            {
                mount?.Dispose();
                mount = new OblevikMountService();
                mount.Mount(scene.OblevikPackagePath);
                _mounts[scene.OblevikPackagePath] = mount;
                if (_persistenceEnabled)
                    SaveManifestLocked();
            }

            return Path.Combine(mount.MountPoint!, scene.OblevikSceneRelativePath);
        }
    }

    /// <summary>Temporarily releases the virtual drives while keeping the persisted mount manifest intact. Packages are
    /// remounted on demand when a scene path is resolved again.</summary>
    public void SuspendMounts()
    {
        // The manifest is saved before clearing so suspended packages can still be restored later.
        List<OblevikMountService> mounts;
        lock (_sync)
        {
            if (_persistenceEnabled)
                SaveManifestLocked();
            mounts = _mounts.Values.ToList();
            _suspended.UnionWith(_mounts.Keys);
            _mounts.Clear();
        }

        foreach (var mount in mounts)
        {
            try { mount.Dispose(); }
            catch { /* Dokan may already be shutting down during application exit. */ }
        }
    }

    public void Dispose()
    {
        List<OblevikMountService> mounts;
        lock (_sync)
        {
            if (_persistenceEnabled)
                SaveManifestLocked();
            mounts = _mounts.Values.ToList();
            _mounts.Clear();
        }

        // Unmounting runs in the background so the caller never blocks on Dokan during shutdown;
        // the manifest was already written under the lock.
        _ = Task.Run(() =>
        {
            foreach (var mount in mounts)
            {
                try { mount.Dispose(); }
                catch { /* Shutdown must never wait on a stale Dokan instance. */ }
            }
        });
    }

    private void UnmountAllLocked()
    {
        foreach (var mount in _mounts.Values)
        {
            try { mount.Dispose(); }
            catch { /* A mount may already be gone after an operating-system shutdown. */ }
        }
        _mounts.Clear();
        _suspended.Clear();
    }

    private void SaveManifestLocked()
    {
        try
        {
            var directory = Path.GetDirectoryName(_manifestPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // Only package paths of mounted and suspended packages are stored, so the manifest never
            // lists mount points or keys.
            File.WriteAllText(_manifestPath, JsonSerializer.Serialize(_mounts.Keys.Union(_suspended, StringComparer.OrdinalIgnoreCase).ToList()));
        }
        catch
        {
            // Mounting should continue even if this non-essential recovery list cannot be updated.
        }
    }

    private void TryDeleteManifest()
    {
        try
        {
            if (File.Exists(_manifestPath))
                File.Delete(_manifestPath);
        }
        catch
        {
            // Disabling persistence should not fail because the OS temporarily holds the manifest open.
        }
    }
}
