/*
 * Exposes encrypted scene packages as working copies on one shared virtual drive and keeps a
 * per-package session for each, keyed case-insensitively by the package path. GetWorkingCopyAsync
 * reuses a ready session or builds a new one through AddToSharedMountAsync, then returns a
 * VirtualSet whose folder and XML path point into that session's workspace on the drive. When
 * persistence is enabled, a JSON manifest under local application data records the sessions. Later
 * runs can then restore, prime or warm them, and SelectPersistentSessions deduplicates, ranks and
 * caps what is kept. The session dictionary is guarded by a short lock, while _restoreGate runs
 * restore, prime, open, non-persistent release and suspend one at a time. Dispose, ShutdownAsync
 * and SuspendPersistentSessionsAsync empty the dictionary, optionally save the manifest and then
 * release the shared mount.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace evvoVel.Services
{
    /// <summary>
    /// Owns at most one shared RsvsVirtualMountService at a time; every memory-dokan session
    /// registers its workspace folder on that single mount and drive letter.
    /// </summary>
    public sealed class VirtualSetTemporaryWorkspaceManager : IDisposable
    {
        /// <summary>
        /// Upper bound for WaitForSessionReadyAsync when a newly created session is waited on; if
        /// the config file has not stayed readable by then, creation throws and is rolled back.
        /// </summary>
        private static readonly TimeSpan VirtualMountReadyTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The config file must stay readable this long without a single failed check. At the 80 ms
        /// poll interval this means at least four successful checks in a row, for example at 0, 80,
        /// 160 and 240 ms.
        /// </summary>
        private static readonly TimeSpan VirtualMountStableDuration = TimeSpan.FromMilliseconds(240);
        /// <summary>
        /// Cap on manifest entries until ConfigurePersistentSessionRetention replaces it;
        /// SelectPersistentSessions applies it on every manifest read and write.
        /// </summary>
        private const int DefaultPersistentSessionLimit = 3;
        /// <summary>
        /// Static so the static HasPersistedMemorySessions can inspect the manifest without
        /// building an instance; each instance copies it into _rootPath.
        /// </summary>
        private static readonly string PersistentSessionRootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evvoVel",
            "virtual-drive-sessions");
        /// <summary>
        /// The manifest sits inside the session root, so the cleanup paths that delete the root's
        /// subdirectories leave it alone, and it is removed separately with TryDeleteFile.
        /// </summary>
        private static readonly string PersistentSessionManifestPath = Path.Combine(
            PersistentSessionRootPath,
            "manifest.json");
        /// <summary>
        /// Used here only to read a package header during restore; the result is discarded, and an
        /// exception marks the manifest entry as unusable.
        /// </summary>
        private readonly IRsvsPackageService _packageService;
        private readonly string _rootPath;
        private readonly string _manifestPath;
        /// <summary>
        /// Created by the first successful AddToSharedMountAsync and cleared with
        /// _sharedDriveLetter by DetachSharedMount; while it is null, the next memory session
        /// builds a new mount.
        /// </summary>
        private RsvsVirtualMountService? _sharedVirtualMount;
        /// <summary>
        /// Set only together with _sharedVirtualMount. Callers use it before
        /// PreparePreferredDriveLetterAsync so that later sessions land on the letter already in
        /// use.
        /// </summary>
        private char? _sharedDriveLetter;
        /// <summary>
        /// Stays false until SetPersistenceEnabled(true) runs. While false, releasing a working
        /// copy tears it down, and restore, prime and warm-up return straight away.
        /// </summary>
        private bool _persistenceEnabled;
        /// <summary>
        /// Makes the first SetPersistenceEnabled call always take effect, even when it passes false
        /// and _persistenceEnabled is already false, so that an initial false still runs
        /// CleanupPersistedSessions.
        /// </summary>
        private bool _persistenceStateInitialized;
        /// <summary>
        /// Set by Dispose and ShutdownAsync and never reset; restore, prime and warm-up read it as
        /// a stop signal, and GetWorkingCopyAsync throws when it is set.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// One session per encrypted package path, compared ordinal case-insensitively. It is read
        /// and written only inside _sessionSync, and callers copy values out before doing slow
        /// work.
        /// </summary>
        private readonly Dictionary<string, VirtualDriveSession> _sessionsByPackage =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Background deletions started by QueueDirectoryCleanup; each task removes itself when
        /// finished, and Dispose or ShutdownAsync take whatever is still pending.
        /// </summary>
        private readonly HashSet<Task> _pendingCleanupTasks = new();
        /// <summary>
        /// A plain monitor for the dictionary and the cleanup set. It is held only for short
        /// synchronous sections and never across an await.
        /// </summary>
        private readonly object _sessionSync = new();
        /// <summary>
        /// Async mutex with a count of one. Restore, prime, GetWorkingCopyAsync, non-persistent
        /// release and suspend run one at a time under it; warm-up, Dispose and ShutdownAsync do
        /// not take it.
        /// </summary>
        private readonly SemaphoreSlim _restoreGate = new(1, 1);
        private readonly DokanyRuntimeService _dokanyRuntimeService = new();
        private int _persistentSessionLimit = DefaultPersistentSessionLimit;
        /// <summary>
        /// Maps a preferred package path to its rank, 0 being the highest.
        /// ConfigurePersistentSessionRetention replaces it as a whole; paths not listed sort after
        /// every ranked one.
        /// </summary>
        private Dictionary<string, int> _restorePriorityByPackage =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The steps run in order. Purging reads the manifest and deletes the root's subdirectories
        /// before the access rule and the attributes are applied to what remains.
        /// </summary>
        public VirtualSetTemporaryWorkspaceManager(IRsvsPackageService packageService)
        {
            _packageService = packageService;
            _rootPath = PersistentSessionRootPath;
            _manifestPath = PersistentSessionManifestPath;
            Directory.CreateDirectory(_rootPath);
            // Runs before persistence is known, so leftover non-memory sessions and subst mappings
            // into the root are removed on every construction.
            PurgeLegacyPhysicalSessions();
            // Replaces the root's access list with one full-control rule for the current user,
            // which child items inherit.
            ApplyCurrentUserAccess(_rootPath);
            ApplyProtectedAttributes(_rootPath);
        }

        public bool PersistenceEnabled => _persistenceEnabled;

        public Action<string>? DiagnosticLog { get; set; }

        public Action<string>? ProtectedConfigAccessed { get; set; }

        public int ActiveSessionCount
        {
            get
            {
                lock (_sessionSync)
                {
                    return _sessionsByPackage.Count;
                }
            }
        }

        public char? ActiveDriveLetter => _sharedDriveLetter;

        /// <summary>
        /// Builds each path as drive root, workspace folder and "config.xml", for example
        /// R:\RSCache\&lt;hash&gt;\config.xml. Sessions whose IsReady check fails are left out.
        /// IsReady touches the file system while the lock is held.
        /// </summary>
        public IReadOnlyList<string> GetActiveConfigPaths()
        {
            lock (_sessionSync)
            {
                return _sessionsByPackage.Values
                    .Where(session => session.IsReady)
                    .Select(session => Path.Combine(
                        $"{session.DriveLetter}:\\",
                        session.WorkspaceRelativePath,
                        "config.xml"))
                    .ToArray();
            }
        }

        /// <summary>
        /// Counts the manifest entries a restore would still try: after dedup and the cap, only
        /// memory-dokan entries whose package file exists and that are not already active. Any read
        /// or parse error counts as zero.
        /// </summary>
        public int PendingPersistentSessionCount
        {
            get
            {
                if (!_persistenceEnabled || !File.Exists(_manifestPath))
                {
                    return 0;
                }

                try
                {
                    // A manifest containing JSON null deserializes to null and is treated as an
                    // empty list.
                    var persisted = JsonSerializer.Deserialize<List<VirtualDriveSession>>(
                                        File.ReadAllText(_manifestPath))
                                    ?? [];
                    lock (_sessionSync)
                    {
                        return SelectPersistentSessions(persisted)
                            .Count(session =>
                                string.Equals(
                                    session.MountKind,
                                    "memory-dokan",
                                    StringComparison.OrdinalIgnoreCase)
                                && File.Exists(session.PackagePath)
                                && !_sessionsByPackage.ContainsKey(session.PackagePath));
                    }
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads the manifest as a raw JsonDocument, so it needs no instance and no session type.
        /// It returns true as soon as one array element has MountKind "memory-dokan", whatever the
        /// persistence setting and whether or not the package files exist.
        /// </summary>
        public static bool HasPersistedMemorySessions()
        {
            try
            {
                if (!File.Exists(PersistentSessionManifestPath))
                {
                    return false;
                }

                using var document = JsonDocument.Parse(File.ReadAllText(PersistentSessionManifestPath));
                return document.RootElement.ValueKind == JsonValueKind.Array
                       && document.RootElement.EnumerateArray().Any(session =>
                           session.TryGetProperty("MountKind", out var mountKind)
                           && string.Equals(
                               mountKind.GetString(),
                               "memory-dokan",
                               StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignored after disposal, and ignored when the value is unchanged after the first call.
        /// Turning persistence off wipes active and stored sessions; turning it on only prepares
        /// the root.
        /// </summary>
        public void SetPersistenceEnabled(bool enabled)
        {
            if (_disposed)
            {
                return;
            }

            if (_persistenceStateInitialized && _persistenceEnabled == enabled)
            {
                return;
            }

            _persistenceStateInitialized = true;
            _persistenceEnabled = enabled;
            if (!enabled)
            {
                // Drops every active session, disposes the shared mount, and deletes the root's
                // subdirectories and the manifest, so nothing is left to restore.
                CleanupPersistedSessions();
                return;
            }

            // Recreates the root in case it was removed, and marks its contents hidden, system and
            // read-only again.
            Directory.CreateDirectory(_rootPath);
            ApplyProtectedAttributes(_rootPath);
        }

        /// <summary>
        /// The limit is at least 1. Blank paths are dropped, duplicates collapse
        /// case-insensitively, and only the first limit paths get a rank. For example, ["a", "",
        /// "A", "b", "c"] with a limit of 2 gives a→0 and b→1.
        /// </summary>
        public void ConfigurePersistentSessionRetention(
            IEnumerable<string> preferredPackagePaths,
            int maximumSessionCount)
        {
            _persistentSessionLimit = Math.Max(1, maximumSessionCount);
            _restorePriorityByPackage = preferredPackagePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(_persistentSessionLimit)
                .Select((path, index) => new { path, index })
                .ToDictionary(
                    item => item.path,
                    item => item.index,
                    StringComparer.OrdinalIgnoreCase);
        }

        public async Task RestorePersistentSessionsAsync(CancellationToken cancellationToken = default)
        {
            // A cheap check before waiting on the gate; the core method checks the same conditions
            // again once the gate is held.
            if (!_persistenceEnabled || _disposed || !File.Exists(_manifestPath))
            {
                return;
            }

            await _restoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await RestorePersistentSessionsCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _restoreGate.Release();
            }
        }

        /// <summary>
        /// Registers a session for each encrypted package that has no session yet, with the package
        /// load deferred and no readiness wait. It returns how many were added. Duplicate paths
        /// keep the first source in the input order.
        /// </summary>
        public async Task<int> PrimeEncryptedScenesAsync(
            IEnumerable<Models.VirtualSet> sources,
            CancellationToken cancellationToken = default)
        {
            if (!_persistenceEnabled || _disposed)
            {
                return 0;
            }

            // Only packages whose file exists on disk qualify; grouping by path case-insensitively
            // stops two sources for one package from being registered twice.
            var candidates = sources
                .Where(source => source.IsEncryptedPackage
                                 && !string.IsNullOrWhiteSpace(source.EncryptedPackagePath)
                                 && File.Exists(source.EncryptedPackagePath))
                .GroupBy(source => source.EncryptedPackagePath!, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            if (candidates.Count == 0)
            {
                return 0;
            }

            await _restoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because persistence may have been turned off or
                // the manager shut down while this call was queued on the gate.
                if (!_persistenceEnabled || _disposed)
                {
                    return 0;
                }

                var added = 0;
                foreach (var source in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    lock (_sessionSync)
                    {
                        // Packages opened already, or restored earlier, keep their existing
                        // session and are not counted.
                        if (_sessionsByPackage.ContainsKey(source.EncryptedPackagePath!))
                        {
                            continue;
                        }
                    }

                    var driveLetter = _sharedDriveLetter
                                      ?? await PreparePreferredDriveLetterAsync(cancellationToken)
                                          .ConfigureAwait(false);
                    // The folder name is a hash of the full package path, so a package maps to the
                    // same workspace folder on every run. Manifest entries and mount registrations
                    // therefore line up.
                    var workspaceRelativePath = Path.Combine(
                        "RSCache",
                        CreateStableSecureSessionName(source.EncryptedPackagePath!));
                    // RealSessionRoot is empty because memory sessions have no folder on disk;
                    // cleanup on the empty path finds no directory and does nothing.
                    var session = new VirtualDriveSession(
                        source.EncryptedPackagePath!,
                        driveLetter,
                        string.Empty,
                        Path.Combine($"{driveLetter}:\\", workspaceRelativePath),
                        "config.xml",
                        DateTime.UtcNow,
                        workspaceRelativePath,
                        "memory-dokan");
                    // The first candidate may create and mount the shared drive; later candidates
                    // are added to it. An exception here stops the loop, and earlier additions
                    // stay registered but are not saved to the manifest.
                    await AddToSharedMountAsync(
                        source.EncryptedPackagePath!,
                        driveLetter,
                        workspaceRelativePath,
                        deferPackageLoad: true,
                        cancellationToken).ConfigureAwait(false);
                    // Taken from the shared fields after the call, because the mount keeps the
                    // letter it was first created with, whatever letter was requested.
                    session.RsvsVirtualMount = _sharedVirtualMount;
                    session.DriveLetter = _sharedDriveLetter!.Value;
                    session.VirtualWorkspacePath = Path.Combine(
                        $"{session.DriveLetter}:\\",
                        workspaceRelativePath);
                    lock (_sessionSync)
                    {
                        _sessionsByPackage[session.PackagePath] = session;
                    }

                    added++;
                }

                // The warm-up, the Show call and the manifest write happen once per batch, and
                // only when at least one session was added.
                if (added > 0)
                {
                    await Task.Run(CalnerelProcessAccessPolicy.WarmUpRunningProcesses, cancellationToken)
                        .ConfigureAwait(false);
                    if (_sharedDriveLetter.HasValue)
                    {
                        VirtualDriveVisibilityService.Show(_sharedDriveLetter.Value);
                    }

                    SaveManifest();
                }

                return added;
            }
            finally
            {
                _restoreGate.Release();
            }
        }

        /// <summary>
        /// Preloads packages for memory-dokan sessions that already exist, as left by prime or
        /// restore. Sources with no session are skipped. It returns the number of preloads that
        /// reported success and does not take _restoreGate.
        /// </summary>
        public async Task<int> WarmUpEncryptedScenesAsync(
            IEnumerable<Models.VirtualSet> sources,
            CancellationToken cancellationToken = default)
        {
            if (!_persistenceEnabled || _disposed)
            {
                return 0;
            }

            var candidates = sources
                .Where(source => source.IsEncryptedPackage
                                 && !string.IsNullOrWhiteSpace(source.EncryptedPackagePath)
                                 && File.Exists(source.EncryptedPackagePath))
                .GroupBy(source => source.EncryptedPackagePath!, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            if (candidates.Count == 0)
            {
                return 0;
            }

            // Started before the loop and awaited only after it, so the process warm-up overlaps
            // the package preloads; a failure in it surfaces at that final await.
            var processTrustWarmupTask = Task.Run(
                CalnerelProcessAccessPolicy.WarmUpRunningProcesses,
                cancellationToken);

            var warmed = 0;
            foreach (var source in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                VirtualDriveSession? session;
                RsvsVirtualMountService? sharedMount;
                // Copies the session and the mount reference under the lock, so the preload below
                // works on stable locals even if other calls change the fields.
                lock (_sessionSync)
                {
                    _sessionsByPackage.TryGetValue(source.EncryptedPackagePath!, out session);
                    sharedMount = _sharedVirtualMount;
                }

                // Disposal is checked on every pass, because this method holds no gate and a
                // shutdown can start part-way through the loop.
                if (_disposed
                    || session == null
                    || sharedMount == null
                    || !string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var preloaded = await Task.Run(
                    () => sharedMount.PreloadPackage(session.WorkspaceRelativePath),
                    cancellationToken).ConfigureAwait(false);
                if (preloaded)
                {
                    warmed++;
                }
            }

            await processTrustWarmupTask.ConfigureAwait(false);

            return warmed;
        }

        /// <summary>
        /// Expects _restoreGate to be held. Each manifest entry is restored, dropped or kept for
        /// later, and the manifest is then rewritten from the outcome.
        /// </summary>
        private async Task RestorePersistentSessionsCoreAsync(CancellationToken cancellationToken)
        {
            var totalStopwatch = Stopwatch.StartNew();
            if (!_persistenceEnabled || _disposed || !File.Exists(_manifestPath))
            {
                ReportDiagnostic("诊断：持久会话恢复已跳过，清单不存在或持久化未启用。");
                return;
            }

            List<VirtualDriveSession> persisted;
            try
            {
                var manifestStopwatch = Stopwatch.StartNew();
                var json = await File.ReadAllTextAsync(_manifestPath, cancellationToken).ConfigureAwait(false);
                // The manifest entries are deduplicated, ranked and capped before any mount work,
                // so at most _persistentSessionLimit entries are tried.
                persisted = SelectPersistentSessions(
                                JsonSerializer.Deserialize<List<VirtualDriveSession>>(json) ?? [])
                    .ToList();
                ReportDiagnostic(
                    $"诊断：读取持久会话清单 {persisted.Count} 项，耗时 {manifestStopwatch.ElapsedMilliseconds} ms。");
            }
            catch (Exception ex)
            {
                // An unreadable or malformed manifest stops the restore and is left on disk
                // unchanged.
                ReportDiagnostic($"诊断：读取持久会话清单失败，耗时 {totalStopwatch.ElapsedMilliseconds} ms，原因：{ex.Message}");
                return;
            }

            var retainedSessions = new List<VirtualDriveSession>();
            // Once a failure leaves no shared mount at all, the remaining entries are kept in the
            // manifest without being tried, so a later run can attempt them again.
            var sharedMountUnavailable = false;
            foreach (var session in persisted)
            {
                var sessionStopwatch = Stopwatch.StartNew();
                var sceneName = Path.GetFileNameWithoutExtension(session.PackagePath);
                cancellationToken.ThrowIfCancellationRequested();
                if (sharedMountUnavailable)
                {
                    retainedSessions.Add(session);
                    ReportDiagnostic($"诊断：场景“{sceneName}”因共享挂载不可用而保留记录。");
                    continue;
                }

                lock (_sessionSync)
                {
                    // Already active, for example opened through GetWorkingCopyAsync first. Such a
                    // session is written back later from the dictionary, not from this list.
                    if (_sessionsByPackage.ContainsKey(session.PackagePath))
                    {
                        continue;
                    }
                }

                // Entries whose package is gone or whose workspace path fails validation are
                // dropped from the manifest, and any folder of theirs inside the root is deleted.
                if (!IsPersistedSessionUsable(session))
                {
                    TryDeleteOwnedDirectory(session.RealSessionRoot);
                    ReportDiagnostic(
                        $"诊断：场景“{sceneName}”持久会话不可用，耗时 {sessionStopwatch.ElapsedMilliseconds} ms。");
                    continue;
                }

                try
                {
                    var metadataStopwatch = Stopwatch.StartNew();
                    // Reading the header serves only as a check that the package is still
                    // readable; any exception drops the entry.
                    _packageService.ReadMetadata(session.PackagePath);
                    ReportDiagnostic(
                        $"诊断：读取场景“{sceneName}”加密包头，耗时 {metadataStopwatch.ElapsedMilliseconds} ms。");
                }
                catch (Exception ex)
                {
                    TryDeleteOwnedDirectory(session.RealSessionRoot);
                    ReportDiagnostic(
                        $"诊断：读取场景“{sceneName}”加密包头失败，原因：{ex.Message}");
                    continue;
                }

                // Only memory-dokan entries are remounted here. Any other kind is dropped, and its
                // folder inside the root is deleted.
                if (!string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteOwnedDirectory(session.RealSessionRoot);
                    continue;
                }
                try
                {
                    if (!string.IsNullOrWhiteSpace(session.RealSessionRoot))
                    {
                        ApplyProtectedAttributes(session.RealSessionRoot);
                    }

                    await MountRestoredSessionAsync(session, cancellationToken).ConfigureAwait(false);
                    // Registering the package begins its import access; this call ends that
                    // access, leaving restored sessions idle until GetWorkingCopyAsync begins
                    // access again.
                    _sharedVirtualMount?.CompleteImportAccess(session.WorkspaceRelativePath);
                    lock (_sessionSync)
                    {
                        _sessionsByPackage[session.PackagePath] = session;
                    }

                    ReportDiagnostic(
                        $"诊断：恢复场景“{sceneName}”虚拟路径完成，耗时 {sessionStopwatch.ElapsedMilliseconds} ms。");
                }
                catch (Exception ex)
                {
                    TryDeleteOwnedDirectory(session.RealSessionRoot);
                    retainedSessions.Add(session);
                    // A failed entry stays in the manifest. If the failure left no shared mount,
                    // the flag set here makes all later entries be kept without being tried.
                    sharedMountUnavailable = _sharedVirtualMount == null;
                    ReportDiagnostic(
                        $"诊断：恢复场景“{sceneName}”虚拟路径失败，耗时 {sessionStopwatch.ElapsedMilliseconds} ms，原因：{ex.Message}");
                }
            }

            lock (_sessionSync)
            {
                // The manifest written below holds the failed or skipped entries plus every active
                // session, both those restored now and those that existed before.
                retainedSessions.AddRange(_sessionsByPackage.Values);
            }

            // The process warm-up runs once for the whole restore, and only when a shared mount
            // exists.
            if (_sharedVirtualMount != null)
            {
                var processTrustWarmupStopwatch = Stopwatch.StartNew();
                await Task.Run(() => CalnerelProcessAccessPolicy.WarmUpRunningProcesses(ReportDiagnostic), cancellationToken)
                    .ConfigureAwait(false);
                ReportDiagnostic(
                    $"诊断：持久会话统一完成 calneRel 访问预热，耗时 {processTrustWarmupStopwatch.ElapsedMilliseconds} ms。");
            }

            // Keeps the newest entry per package path; SaveManifest then ranks and caps the result
            // again through SelectPersistentSessions.
            SaveManifest(retainedSessions
                .GroupBy(session => session.PackagePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(session => session.CreatedAtUtc).First())
                .ToList());
            if (_sharedDriveLetter.HasValue)
            {
                var showStopwatch = Stopwatch.StartNew();
                VirtualDriveVisibilityService.Show(_sharedDriveLetter.Value);
                ReportDiagnostic(
                    $"诊断：持久会话统一显示安全虚拟盘 {_sharedDriveLetter}:，耗时 {showStopwatch.ElapsedMilliseconds} ms。");
            }

            // The success figure is the whole dictionary count, so it includes sessions that were
            // already active before this restore.
            ReportDiagnostic(
                $"诊断：持久会话恢复总计 {persisted.Count} 项，成功 {_sessionsByPackage.Count} 项，总耗时 {totalStopwatch.ElapsedMilliseconds} ms。");
        }
        /// <summary>
        /// Sources that are not encrypted, or that have no package path, are returned unchanged.
        /// For the others, under the gate, a ready session is reused, or a stale one is replaced by
        /// a newly created session. The result is a new VirtualSet pointing into the session's
        /// virtual workspace.
        /// </summary>
        public async Task<Models.VirtualSet> GetWorkingCopyAsync(
            Models.VirtualSet source,
            CancellationToken cancellationToken = default)
        {
            if (!source.IsEncryptedPackage || string.IsNullOrWhiteSpace(source.EncryptedPackagePath))
            {
                return source;
            }

            await _restoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_disposed)
                {
                    // Throws instead of returning the source, so callers never get a copy that
                    // points at a drive already torn down.
                    throw new ObjectDisposedException(nameof(VirtualSetTemporaryWorkspaceManager));
                }

                VirtualDriveSession? activeSession;
                lock (_sessionSync)
                {
                    _sessionsByPackage.TryGetValue(source.EncryptedPackagePath, out activeSession);
                }

                if (activeSession != null
                    && string.Equals(activeSession.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                {
                    // Refreshing the timestamp makes this session the newest for its package.
                    // SelectPersistentSessions then ranks it first among unranked packages and
                    // keeps it within the cap.
                    activeSession.CreatedAtUtc = DateTime.UtcNow;
                    _sharedVirtualMount?.BeginImportAccess(activeSession.WorkspaceRelativePath);
                }

                if (activeSession == null || !activeSession.IsReady)
                {
                    if (activeSession != null)
                    {
                        lock (_sessionSync)
                        {
                            // The entry is removed only if the dictionary still holds this same
                            // instance, so a session set by another path in the meantime is left
                            // in place.
                            if (_sessionsByPackage.TryGetValue(source.EncryptedPackagePath, out var endedSession)
                                && ReferenceEquals(endedSession, activeSession))
                            {
                                _sessionsByPackage.Remove(source.EncryptedPackagePath);
                            }
                        }

                        // Takes the stale workspace off the shared mount before a new session
                        // registers the same stable folder name again.
                        RemoveSharedWorkspace(activeSession);
                    }

                    // If creation throws, the dictionary no longer holds the stale session and
                    // nothing new is stored; the exception reaches the caller after the gate is
                    // released.
                    activeSession = await CreateVirtualDriveSessionAsync(source, cancellationToken)
                        .ConfigureAwait(false);
                    lock (_sessionSync)
                    {
                        _sessionsByPackage[source.EncryptedPackagePath] = activeSession;
                    }

                    if (_persistenceEnabled)
                    {
                        SaveManifest();
                    }
                }

                // Only sessions with an on-disk folder have their write time touched; memory
                // sessions have an empty root and skip this.
                if (!string.IsNullOrWhiteSpace(activeSession.RealSessionRoot)
                    && Directory.Exists(activeSession.RealSessionRoot))
                {
                    Directory.SetLastWriteTimeUtc(activeSession.RealSessionRoot, DateTime.UtcNow);
                }

                if (string.Equals(activeSession.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                {
                    // A memory session needs the shared mount; if it has gone, for example after a
                    // suspend, the call fails instead of returning a path that cannot be read.
                    var sharedMount = _sharedVirtualMount ??
                                      throw new IOException("加密场景安全虚拟盘尚未就绪。");
                    // Loads the package synchronously before returning, so the caller can read the
                    // config file straight away. CompleteImportAccess is the matching public call
                    // that ends the access begun after it.
                    await Task.Run(() => sharedMount.PreloadPackage(
                            activeSession.WorkspaceRelativePath),
                        cancellationToken).ConfigureAwait(false);
                    _sharedVirtualMount?.BeginImportAccess(activeSession.WorkspaceRelativePath);
                }

                if (_persistenceEnabled)
                {
                    SaveManifest();
                }
                return CreateWorkingCopy(
                    source,
                    activeSession.VirtualWorkspacePath,
                    activeSession.ConfigRelativePath);
            }
            finally
            {
                _restoreGate.Release();
            }
        }

        /// <summary>
        /// Does nothing for unencrypted sources, unknown packages or sessions that are not
        /// memory-dokan. The call on the mount is made while the session lock is held.
        /// </summary>
        public void CompleteImportAccess(Models.VirtualSet source)
        {
            if (!source.IsEncryptedPackage || string.IsNullOrWhiteSpace(source.EncryptedPackagePath))
            {
                return;
            }

            lock (_sessionSync)
            {
                if (_sessionsByPackage.TryGetValue(source.EncryptedPackagePath, out var session)
                    && string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                {
                    _sharedVirtualMount?.CompleteImportAccess(session.WorkspaceRelativePath);
                }
            }
        }

        /// <summary>
        /// With persistence on, the session stays mounted: only its folder time is touched and the
        /// manifest saved. Without persistence, the session is removed under the gate, the mount is
        /// disposed once unused and the folder is deleted in the background.
        /// </summary>
        public async Task ReleaseWorkingCopyAsync(
            Models.VirtualSet source,
            CancellationToken cancellationToken = default)
        {
            if (!source.IsEncryptedPackage || string.IsNullOrWhiteSpace(source.EncryptedPackagePath))
            {
                return;
            }

            var packagePath = source.EncryptedPackagePath;
            VirtualDriveSession? session;
            lock (_sessionSync)
            {
                _sessionsByPackage.TryGetValue(packagePath, out session);
            }

            if (session == null)
            {
                return;
            }

            if (_persistenceEnabled)
            {
                if (!string.IsNullOrWhiteSpace(session.RealSessionRoot)
                    && Directory.Exists(session.RealSessionRoot))
                {
                    Directory.SetLastWriteTimeUtc(session.RealSessionRoot, DateTime.UtcNow);
                }

                SaveManifest();
                return;
            }

            await _restoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_sessionSync)
                {
                    // The entry is removed only if its timestamp still matches the copy taken
                    // above. If GetWorkingCopyAsync refreshed or replaced the session in between,
                    // the dictionary entry stays.
                    if (_sessionsByPackage.TryGetValue(packagePath, out var endedSession)
                        && endedSession.CreatedAtUtc == session.CreatedAtUtc)
                    {
                        _sessionsByPackage.Remove(packagePath);
                    }
                }

                RemoveSharedWorkspace(session);
                // The shared mount and drive letter are released only when no session is left in
                // the dictionary.
                DisposeSharedMountIfUnused();
                SaveManifest();
                // Deletion runs in the background, and its task is tracked so that Dispose and
                // ShutdownAsync can pass it on or wait for it.
                QueueDirectoryCleanup(session.RealSessionRoot);
            }
            finally
            {
                _restoreGate.Release();
            }
        }

        /// <summary>
        /// Unlike Dispose, this leaves the manager usable. Sessions are emptied into the manifest
        /// when persistence is on, and the mount is released, so RestorePersistentSessionsAsync can
        /// bring them back later.
        /// </summary>
        public async Task SuspendPersistentSessionsAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                return;
            }

            await _restoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                List<VirtualDriveSession> sessions;
                lock (_sessionSync)
                {
                    sessions = _sessionsByPackage.Values.ToList();
                    _sessionsByPackage.Clear();
                }

                if (_persistenceEnabled)
                {
                    SaveManifest(sessions);
                }

                DisposeSharedMount();
            }
            finally
            {
                _restoreGate.Release();
            }
        }

        /// <summary>
        /// Runs synchronously and does not wait on _restoreGate. The manifest is saved first, and
        /// the mount is then detached here but disposed on a background task, so Dispose does not
        /// wait for the unmount.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            List<VirtualDriveSession> sessions;
            Task[] pendingCleanupTasks;
            lock (_sessionSync)
            {
                sessions = _sessionsByPackage.Values.ToList();
                _sessionsByPackage.Clear();
                pendingCleanupTasks = _pendingCleanupTasks.ToArray();
                _pendingCleanupTasks.Clear();
            }

            if (_persistenceEnabled)
            {
                SaveManifest(sessions);
            }
            var sharedMount = DetachSharedMount();
            QueueShutdownCleanup(
                sessions,
                pendingCleanupTasks,
                _persistenceEnabled,
                _manifestPath,
                sharedMount);
        }

        /// <summary>
        /// preservePersistentSessions, not _persistenceEnabled, decides whether the manifest is
        /// saved or deleted and whether session folders are removed. Pending background deletions
        /// are awaited at the end.
        /// </summary>
        public async Task ShutdownAsync(
            bool preservePersistentSessions,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            List<VirtualDriveSession> sessions;
            Task[] pendingCleanupTasks;
            lock (_sessionSync)
            {
                sessions = _sessionsByPackage.Values.ToList();
                _sessionsByPackage.Clear();
                pendingCleanupTasks = _pendingCleanupTasks.ToArray();
                _pendingCleanupTasks.Clear();
            }

            if (preservePersistentSessions)
            {
                SaveManifest(sessions);
            }

            // Cancellation is checked only after the manifest write, so a cancelled shutdown still
            // saves the preserved sessions. The manager is already marked disposed and emptied at
            // that point.
            cancellationToken.ThrowIfCancellationRequested();

            DisposeSharedMount();
            if (!preservePersistentSessions)
            {
                foreach (var session in sessions)
                {
                    TryDeleteDirectory(session.RealSessionRoot);
                }
            }

            if (!preservePersistentSessions)
            {
                TryDeleteFile(_manifestPath);
            }

            if (pendingCleanupTasks.Length > 0)
            {
                // Waits for queued folder deletions; the token bounds only this wait, not the
                // deletions themselves.
                await Task.WhenAll(pendingCleanupTasks).WaitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Static, so the background work uses only its arguments and none of the instance fields,
        /// which Dispose has already cleared. Show runs synchronously for each session letter;
        /// mount disposal, deletion and waiting run in a fire-and-forget task that swallows every
        /// exception.
        /// </summary>
        private static void QueueShutdownCleanup(
            IReadOnlyCollection<VirtualDriveSession> sessions,
            IReadOnlyCollection<Task> pendingCleanupTasks,
            bool persistenceEnabled,
            string manifestPath,
            RsvsVirtualMountService? sharedMount)
        {
            foreach (var session in sessions)
            {
                VirtualDriveVisibilityService.Show(session.DriveLetter);
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    sharedMount?.Dispose();
                }
                catch
                {
                }

                foreach (var session in sessions)
                {
                    if (!persistenceEnabled)
                    {
                        TryDeleteDirectory(session.RealSessionRoot);
                    }
                }

                if (!persistenceEnabled)
                {
                    TryDeleteFile(manifestPath);
                }

                try
                {
                    await Task.WhenAll(pendingCleanupTasks).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Builds a memory-dokan session with the package fully loaded, not deferred. It then waits
        /// for the config file to be stably readable, warms up processes and calls Show for the
        /// letter. Any failure is rolled back and rethrown.
        /// </summary>
        private async Task<VirtualDriveSession> CreateVirtualDriveSessionAsync(
            Models.VirtualSet source,
            CancellationToken cancellationToken)
        {
            var driveLetter = _sharedDriveLetter
                              ?? await PreparePreferredDriveLetterAsync(cancellationToken)
                                  .ConfigureAwait(false);
            var workspaceRelativePath = Path.Combine(
                "RSCache",
                CreateStableSecureSessionName(source.EncryptedPackagePath!));
            // Stays empty for memory sessions, so the TryDeleteDirectory call in the rollback
            // finds no directory.
            var realSessionRoot = string.Empty;
            var mappingCreated = false;
            VirtualDriveSession? session = null;
            try
            {
                // Checked before any mount work, so a missing component fails before a drive
                // letter is taken.
                if (!CanUseProtectedMount())
                {
                    throw new IOException(
                        "加密场景需要安全虚拟盘组件才能加载，当前系统未检测到该组件。请先重新运行安装程序后重试。");
                }

                session = new VirtualDriveSession(
                    source.EncryptedPackagePath!,
                    driveLetter,
                    realSessionRoot,
                    Path.Combine($"{driveLetter}:\\", workspaceRelativePath),
                    "config.xml",
                    DateTime.UtcNow,
                    workspaceRelativePath,
                    "memory-dokan");
                await AddToSharedMountAsync(
                    source.EncryptedPackagePath!,
                    driveLetter,
                    workspaceRelativePath,
                    deferPackageLoad: false,
                    cancellationToken).ConfigureAwait(false);
                session.RsvsVirtualMount = _sharedVirtualMount;
                session.DriveLetter = _sharedDriveLetter!.Value;
                session.VirtualWorkspacePath = Path.Combine(
                    $"{session.DriveLetter}:\\",
                    workspaceRelativePath);
                // From here the shared mount holds this workspace, so the rollback must remove it
                // from the mount rather than try a subst unmapping.
                mappingCreated = true;
                await WaitForSessionReadyAsync(session, VirtualMountReadyTimeout, cancellationToken)
                    .ConfigureAwait(false);
                await Task.Run(CalnerelProcessAccessPolicy.WarmUpRunningProcesses, cancellationToken)
                    .ConfigureAwait(false);
                VirtualDriveVisibilityService.Show(driveLetter);
                return session;
            }
            catch
            {
                // The rollback removes the registered workspace and disposes the mount if no other
                // session uses it; this session was never stored, so it does not count. Without a
                // registration, an existing drive root is handed to subst /D. Rollback errors are
                // ignored and the original exception is rethrown.
                if (mappingCreated && session != null)
                {
                    try
                    {
                        RemoveSharedWorkspace(session);
                        DisposeSharedMountIfUnused();
                    }
                    catch
                    {
                    }
                }
                else if (Directory.Exists($"{driveLetter}:\\"))
                {
                    try
                    {
                        await RemoveDriveMappingAsync(
                            driveLetter,
                            cancellationToken: default).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                VirtualDriveVisibilityService.Show(driveLetter);
                TryDeleteDirectory(realSessionRoot);
                throw;
            }
        }

        /// <summary>
        /// The letter is always R. If R is present, DokanMountPointService gets up to two seconds
        /// to release it; if that fails, the call throws instead of picking another letter.
        /// </summary>
        private async Task<char> PreparePreferredDriveLetterAsync(CancellationToken cancellationToken)
        {
            const char preferred = 'R';
            if (!DokanMountPointService.IsDrivePresent(preferred))
            {
                return preferred;
            }

            if (await DokanMountPointService.EnsureReleasedAsync(
                    preferred,
                    TimeSpan.FromSeconds(2),
                    cancellationToken).ConfigureAwait(false))
            {
                return preferred;
            }

            throw new IOException("安全虚拟盘 R: 正在被旧进程占用，请稍候后重试。");
        }

        private bool CanUseProtectedMount()
        {
            return _dokanyRuntimeService.CanUseAcceleratedSecurityMode();
        }

        /// <summary>
        /// The first call creates the mount and stores it with the requested letter only after
        /// Mount succeeds; a failed mount is disposed and the fields stay null. Later calls add the
        /// package to the existing mount and ignore requestedDriveLetter.
        /// </summary>
        private async Task AddToSharedMountAsync(
            string packagePath,
            char requestedDriveLetter,
            string workspaceRelativePath,
            bool deferPackageLoad,
            CancellationToken cancellationToken)
        {
            if (_sharedVirtualMount == null)
            {
                var mount = new RsvsVirtualMountService();
                // Subscribed before Mount runs, so config reads made during the mount itself are
                // already forwarded to ProtectedConfigAccessed.
                mount.ProtectedConfigRead += path => ProtectedConfigAccessed?.Invoke(path);
                try
                {
                    await Task.Run(
                        () => mount.Mount(
                            packagePath,
                            requestedDriveLetter,
                            workspaceRelativePath,
                            deferPackageLoad),
                        cancellationToken).ConfigureAwait(false);
                    _sharedVirtualMount = mount;
                    _sharedDriveLetter = requestedDriveLetter;
                }
                catch
                {
                    mount.Dispose();
                    throw;
                }
            }
            else
            {
                await Task.Run(
                    () => _sharedVirtualMount.AddPackage(
                        packagePath,
                        workspaceRelativePath,
                        deferPackageLoad),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Errors from the mount are swallowed, so a failed removal does not stop the dictionary
        /// and manifest updates that follow. The session's mount reference is always cleared.
        /// </summary>
        private void RemoveSharedWorkspace(VirtualDriveSession session)
        {
            try
            {
                _sharedVirtualMount?.RemovePackage(session.WorkspaceRelativePath);
            }
            catch
            {
            }

            session.RsvsVirtualMount = null;
        }

        private void DisposeSharedMountIfUnused()
        {
            lock (_sessionSync)
            {
                if (_sessionsByPackage.Count > 0)
                {
                    return;
                }
            }

            DisposeSharedMount();
        }

        /// <summary>
        /// Clears both shared fields without disposing anything; the caller owns the returned mount
        /// and must dispose it.
        /// </summary>
        private RsvsVirtualMountService? DetachSharedMount()
        {
            var mount = _sharedVirtualMount;
            _sharedVirtualMount = null;
            _sharedDriveLetter = null;
            return mount;
        }

        /// <summary>
        /// The letter is read before detaching, because DetachSharedMount clears it. Show runs even
        /// if Dispose throws, and the exception still propagates.
        /// </summary>
        private void DisposeSharedMount()
        {
            var driveLetter = _sharedDriveLetter;
            var mount = DetachSharedMount();
            try
            {
                mount?.Dispose();
            }
            finally
            {
                if (driveLetter.HasValue)
                {
                    VirtualDriveVisibilityService.Show(driveLetter.Value);
                }
            }
        }

        /// <summary>
        /// Memory-dokan entries are registered on the shared mount with a deferred load. Any other
        /// kind is remounted from its on-disk folder, through a protected directory mount or
        /// through subst as a fallback, and is checked for readiness.
        /// </summary>
        private async Task MountRestoredSessionAsync(VirtualDriveSession session, CancellationToken cancellationToken)
        {
            var sceneName = Path.GetFileNameWithoutExtension(session.PackagePath);
            // Entries without a stored relative path have it recovered from VirtualWorkspacePath,
            // and the recovered value is written back into the session.
            var relativeWorkspacePath = string.IsNullOrWhiteSpace(session.WorkspaceRelativePath)
                ? GetWorkspaceRelativePath(session)
                : session.WorkspaceRelativePath;
            session.WorkspaceRelativePath = relativeWorkspacePath;
            var dedicatedDriveStopwatch = Stopwatch.StartNew();
            var driveLetter = _sharedDriveLetter
                              ?? await PreparePreferredDriveLetterAsync(cancellationToken).ConfigureAwait(false);
            ReportDiagnostic(
                $"诊断：场景“{sceneName}”准备固定盘符 {driveLetter}:，耗时 {dedicatedDriveStopwatch.ElapsedMilliseconds} ms。");

            if (string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
            {
                if (!CanUseProtectedMount())
                {
                    throw new IOException("恢复加密场景需要安全虚拟盘组件，当前系统未检测到该组件。");
                }

                var sharedMountStopwatch = Stopwatch.StartNew();
                await AddToSharedMountAsync(
                    session.PackagePath,
                    driveLetter,
                    relativeWorkspacePath,
                    deferPackageLoad: true,
                    cancellationToken).ConfigureAwait(false);
                ReportDiagnostic(
                    $"诊断：场景“{sceneName}”注册到 Dokan 共享盘，耗时 {sharedMountStopwatch.ElapsedMilliseconds} ms。");
                session.RsvsVirtualMount = _sharedVirtualMount;
                session.DriveLetter = _sharedDriveLetter!.Value;
                session.VirtualWorkspacePath = Path.Combine(
                    $"{session.DriveLetter}:\\",
                    relativeWorkspacePath);
                return;
            }

            // If the drive already shows this session's config file, the existing mapping is
            // reused without mounting again.
            if (IsDriveReadyForSession(session))
            {
                session.VirtualWorkspacePath = Path.Combine(
                    $"{driveLetter}:\\",
                    relativeWorkspacePath);
                VirtualDriveVisibilityService.Show(driveLetter);
                return;
            }

            // If the letter is taken by another drive, PreparePreferredDriveLetterAsync is asked
            // again; it frees R or throws.
            if (DriveInfo.GetDrives().Any(drive =>
                    char.ToUpperInvariant(drive.Name[0]) == driveLetter)
                || Directory.Exists($"{driveLetter}:\\"))
            {
                driveLetter = await PreparePreferredDriveLetterAsync(cancellationToken)
                    .ConfigureAwait(false);
                session.DriveLetter = driveLetter;
            }

            // A protected mount of the real folder is tried first; on any exception it is disposed
            // and the subst mapping below is used instead.
            if (CanUseProtectedMount() && !string.IsNullOrWhiteSpace(session.RealSessionRoot))
            {
                try
                {
                    session.ProtectedMount = new ProtectedDirectoryMountService();
                    session.ProtectedMount.Mount(session.RealSessionRoot, driveLetter);
                    session.MountKind = "dokan";
                }
                catch
                {
                    session.ProtectedMount?.Dispose();
                    session.ProtectedMount = null;
                }
            }

            if (session.ProtectedMount == null)
            {
                session.MountKind = "subst";
                await MapDriveAsync(driveLetter, session.RealSessionRoot, cancellationToken).ConfigureAwait(false);
            }
            session.VirtualWorkspacePath = Path.Combine($"{driveLetter}:\\", relativeWorkspacePath);
            VirtualDriveVisibilityService.Show(driveLetter);
            // The mount is verified; if the config file cannot be seen, the session is unmounted
            // before throwing, so no mapping is left behind.
            if (!session.IsReady)
            {
                await UnmountSessionAsync(session, cancellationToken).ConfigureAwait(false);
                throw new IOException($"恢复加密场景虚拟盘 {driveLetter}: 失败。");
            }
        }

        /// <summary>
        /// The package file must exist. A memory-dokan entry also needs only a valid relative path.
        /// Any other kind needs its real folder, a workspace inside that folder and the config file
        /// inside the workspace.
        /// </summary>
        private static bool IsPersistedSessionUsable(VirtualDriveSession session)
        {
            if (string.IsNullOrWhiteSpace(session.PackagePath) || !File.Exists(session.PackagePath))
            {
                return false;
            }

            if (string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
            {
                return IsSafeWorkspaceRelativePath(session.WorkspaceRelativePath);
            }

            if (string.IsNullOrWhiteSpace(session.RealSessionRoot) || !Directory.Exists(session.RealSessionRoot))
            {
                return false;
            }

            var workspaceRelativePath = string.IsNullOrWhiteSpace(session.WorkspaceRelativePath)
                ? GetWorkspaceRelativePath(session)
                : session.WorkspaceRelativePath;
            // Resolving before the prefix test catches escapes. For example, root C:\S with a
            // relative path of ..\X resolves to C:\X, which does not start with C:\S\ and is
            // rejected.
            var workspacePath = Path.GetFullPath(Path.Combine(session.RealSessionRoot, workspaceRelativePath));
            var rootPath = Path.GetFullPath(session.RealSessionRoot).TrimEnd(Path.DirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;
            return workspacePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
                   && Directory.Exists(workspacePath)
                   && File.Exists(Path.Combine(workspacePath, session.ConfigRelativePath));
        }

        /// <summary>
        /// Strips the drive prefix and backslashes. For example, letter 'r' and R:\RSCache\AB12\
        /// give RSCache\AB12; a path on another drive gives RSCache\UNKNOWN.
        /// </summary>
        private static string GetWorkspaceRelativePath(VirtualDriveSession session)
        {
            var prefix = $"{char.ToUpperInvariant(session.DriveLetter)}:\\";
            return session.VirtualWorkspacePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? session.VirtualWorkspacePath[prefix.Length..].Trim('\\')
                : Path.Combine("RSCache", "UNKNOWN");
        }

        private static bool IsDriveReadyForSession(VirtualDriveSession session)
        {
            var workspaceRelativePath = string.IsNullOrWhiteSpace(session.WorkspaceRelativePath)
                ? GetWorkspaceRelativePath(session)
                : session.WorkspaceRelativePath;
            return Directory.Exists($"{session.DriveLetter}:\\")
                   && File.Exists(Path.Combine(
                       $"{session.DriveLetter}:\\",
                       workspaceRelativePath,
                       session.ConfigRelativePath));
        }

        /// <summary>
        /// Readiness must hold without a break. Any failed check resets the start time, so ready at
        /// 0 ms, failing at 80 ms and ready again at 160 ms means it must stay ready until at least
        /// 400 ms. It throws once the timeout passes.
        /// </summary>
        private static async Task WaitForSessionReadyAsync(
            VirtualDriveSession session,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var configPath = Path.Combine(session.VirtualWorkspacePath, session.ConfigRelativePath);
            var stopwatch = Stopwatch.StartNew();
            TimeSpan? readySince = null;
            while (stopwatch.Elapsed < timeout)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsSessionFileSystemReady(session, configPath))
                {
                    readySince ??= stopwatch.Elapsed;
                    if (stopwatch.Elapsed - readySince.Value >= VirtualMountStableDuration)
                    {
                        return;
                    }
                }
                else
                {
                    readySince = null;
                }

                await Task.Delay(80, cancellationToken).ConfigureAwait(false);
            }

            throw new IOException($"加密场景虚拟盘尚未稳定就绪，无法读取：{configPath}");
        }

        private static bool IsSessionFileSystemReady(VirtualDriveSession session)
        {
            return IsSessionFileSystemReady(
                session,
                Path.Combine(session.VirtualWorkspacePath, session.ConfigRelativePath));
        }

        /// <summary>
        /// Ready means the session's mount reports mounted, the workspace and config file exist,
        /// and the file opens for reading while allowing others to write or delete it. IO and
        /// access errors count as not ready; other exceptions propagate.
        /// </summary>
        private static bool IsSessionFileSystemReady(VirtualDriveSession session, string configPath)
        {
            if (session.RsvsVirtualMount?.IsMounted != true
                || !Directory.Exists(session.VirtualWorkspacePath)
                || !File.Exists(configPath))
            {
                return false;
            }

            try
            {
                using var stream = new FileStream(
                    configPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                return stream.CanRead;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Forward slashes become backslashes and outer backslashes are trimmed. The result must be
        /// non-blank, not rooted and free of empty, "." or ".." segments. For example, RSCache/AB
        /// passes, while RSCache\..\x, a\\b and C:\x fail.
        /// </summary>
        private static bool IsSafeWorkspaceRelativePath(string path)
        {
            var normalized = path.Replace('/', '\\').Trim('\\');
            return !string.IsNullOrWhiteSpace(normalized)
                   && !Path.IsPathRooted(normalized)
                   && !normalized.Split('\\').Any(part =>
                       part.Length == 0
                       || part == "."
                       || part == "..");
        }

        /// <summary>
        /// Both a zero exit code and a visible drive root are required; the message carries subst's
        /// combined output.
        /// </summary>
        private static async Task MapDriveAsync(char driveLetter, string realSessionRoot, CancellationToken cancellationToken)
        {
            var result = await RunSubstAsync($"{driveLetter}: \"{realSessionRoot}\"", cancellationToken).ConfigureAwait(false);
            if (result.ExitCode != 0 || !Directory.Exists($"{driveLetter}:\\"))
            {
                throw new IOException($"创建虚拟盘 {driveLetter}: 失败：{result.Output}");
            }
        }

        /// <summary>
        /// Tries subst /D up to three times, 40 ms apart, and returns as soon as the drive root has
        /// gone, whatever the exit code. After three failures it throws with the last output.
        /// </summary>
        private static async Task RemoveDriveMappingAsync(char driveLetter, CancellationToken cancellationToken = default)
        {
            var result = new ProcessResult(-1, string.Empty);
            for (var attempt = 0; attempt < 3; attempt++)
            {
                result = await RunSubstAsync($"{driveLetter}: /D", cancellationToken).ConfigureAwait(false);
                if (!Directory.Exists($"{driveLetter}:\\"))
                {
                    return;
                }

                await Task.Delay(40, cancellationToken).ConfigureAwait(false);
            }

            throw new IOException($"Failed to remove virtual drive {driveLetter}: {result.Output}");
        }

        /// <summary>
        /// Standard output is read to the end before standard error. The two texts are joined by a
        /// space, leaving out any that are blank, and returned with the exit code.
        /// </summary>
        private static async Task<ProcessResult> RunSubstAsync(string arguments, CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "subst.exe",
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            var standardOutput = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            var standardError = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var output = string.Join(" ", new[] { standardOutput, standardError }
                .Where(text => !string.IsNullOrWhiteSpace(text))).Trim();
            return new ProcessResult(process.ExitCode, output);
        }

        /// <summary>
        /// Active sessions are discarded without saving and the shared mount is disposed. Show is
        /// called for each letter in the manifest, then every subdirectory of the root and the
        /// manifest are deleted; the root itself remains.
        /// </summary>
        private void CleanupPersistedSessions()
        {
            lock (_sessionSync)
            {
                _sessionsByPackage.Values.ToList();
                _sessionsByPackage.Clear();
            }
            DisposeSharedMount();

            if (File.Exists(_manifestPath))
            {
                try
                {
                    var persisted = JsonSerializer.Deserialize<List<VirtualDriveSession>>(File.ReadAllText(_manifestPath))
                                    ?? [];
                    foreach (var session in persisted)
                    {
                        VirtualDriveVisibilityService.Show(session.DriveLetter);
                    }
                }
                catch
                {
                }
            }

            if (!Directory.Exists(_rootPath))
            {
                return;
            }

            foreach (var directory in Directory.EnumerateDirectories(_rootPath))
            {
                TryDeleteDirectory(directory);
            }

            TryDeleteFile(_manifestPath);
        }

        /// <summary>
        /// Called from the constructor. It removes subst mappings that point into the root, drops
        /// manifest entries that are not memory-dokan together with their folders, rewrites or
        /// deletes the manifest, and deletes every subdirectory. Any exception silently skips the
        /// remaining steps.
        /// </summary>
        private void PurgeLegacyPhysicalSessions()
        {
            try
            {
                RemoveLegacySubstMappings();

                if (File.Exists(_manifestPath))
                {
                    var persisted = JsonSerializer.Deserialize<List<VirtualDriveSession>>(File.ReadAllText(_manifestPath))
                                    ?? [];
                    var memorySessions = persisted
                        .Where(session => string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Contains compares by reference here, because VirtualDriveSession is a class
                    // without custom equality; the entries come from the same list.
                    foreach (var session in persisted.Where(session => !memorySessions.Contains(session)))
                    {
                        VirtualDriveVisibilityService.Show(session.DriveLetter);
                        TryDeleteOwnedDirectory(session.RealSessionRoot);
                    }

                    if (memorySessions.Count == 0)
                    {
                        TryDeleteFile(_manifestPath);
                    }
                    else if (memorySessions.Count != persisted.Count)
                    {
                        // This runs before ConfigurePersistentSessionRetention, so the default cap
                        // of three and an empty priority map apply. Four memory entries would be
                        // trimmed to the three newest.
                        SaveManifest(memorySessions);
                    }
                }

                foreach (var directory in Directory.EnumerateDirectories(_rootPath))
                {
                    TryDeleteDirectory(directory);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Running subst with no arguments lists its mappings, one per line in the form "R:\: =&gt;
        /// target". Only mappings whose target lies inside the session root are removed, with up to
        /// one second of waiting per process.
        /// </summary>
        private void RemoveLegacySubstMappings()
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "subst.exe",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var list = new Process { StartInfo = startInfo };
                list.Start();
                var output = list.StandardOutput.ReadToEnd();
                list.WaitForExit(1000);

                // The trailing separator stops a sibling folder whose name only starts with the
                // root's name from matching; the target also gets one, so a mapping of the root
                // itself matches.
                var sessionRoot = Path.GetFullPath(_rootPath).TrimEnd(Path.DirectorySeparatorChar)
                                  + Path.DirectorySeparatorChar;
                foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var separator = line.IndexOf("=>", StringComparison.Ordinal);
                    if (separator <= 0)
                    {
                        continue;
                    }

                    // From "R:\: => D:\x\" this gives the drive name "R" and the target "D:\x";
                    // any line that does not reduce to one letter and a rooted target is skipped.
                    var driveName = line[..separator].Trim().TrimEnd(':', '\\');
                    var targetPath = line[(separator + 2)..].Trim().TrimEnd('\\');
                    if (driveName.Length != 1
                        || !char.IsLetter(driveName[0])
                        || !Path.IsPathRooted(targetPath))
                    {
                        continue;
                    }

                    var normalizedTarget = Path.GetFullPath(targetPath)
                                           + Path.DirectorySeparatorChar;
                    if (!normalizedTarget.StartsWith(sessionRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var remove = Process.Start(new ProcessStartInfo
                    {
                        FileName = "subst.exe",
                        Arguments = $"{char.ToUpperInvariant(driveName[0])}: /D",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    });
                    remove?.WaitForExit(1000);
                    VirtualDriveVisibilityService.Show(char.ToUpperInvariant(driveName[0]));
                }
            }
            catch
            {
            }
        }

        private void SaveManifest()
        {
            SaveManifest(null);
        }

        /// <summary>
        /// Swallows exceptions from the DiagnosticLog delegate, so a failing logger cannot break
        /// restore.
        /// </summary>
        private void ReportDiagnostic(string message)
        {
            try
            {
                DiagnosticLog?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the override if one is given, otherwise the active sessions, after
        /// SelectPersistentSessions ranks and caps them. An empty list writes an empty JSON array
        /// rather than deleting the file. All failures are swallowed.
        /// </summary>
        private void SaveManifest(IReadOnlyCollection<VirtualDriveSession>? sessionsOverride)
        {
            try
            {
                Directory.CreateDirectory(_rootPath);
                IReadOnlyCollection<VirtualDriveSession> sessions;
                lock (_sessionSync)
                {
                    sessions = SelectPersistentSessions(
                            sessionsOverride ?? _sessionsByPackage.Values.ToList())
                        .ToList();
                }

                var json = JsonSerializer.Serialize(sessions, new JsonSerializerOptions { WriteIndented = true });
                if (File.Exists(_manifestPath))
                {
                    // The read-only attribute set by an earlier save would block the write, so
                    // attributes are reset to Normal first.
                    File.SetAttributes(_manifestPath, FileAttributes.Normal);
                }
                File.WriteAllText(_manifestPath, json);
                File.SetAttributes(_manifestPath, File.GetAttributes(_manifestPath)
                    | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the newest session per package path, case-insensitively. Ranked packages come
        /// first, then newer before older, up to the limit. For example, with a limit of 2 and B
        /// ranked 0, sessions A at 10:00, B at 09:00 and C at 11:00 give B, then C. The result is
        /// lazy, and callers materialise it at once.
        /// </summary>
        private IEnumerable<VirtualDriveSession> SelectPersistentSessions(
            IEnumerable<VirtualDriveSession> sessions)
        {
            return sessions
                .GroupBy(session => session.PackagePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(session => session.CreatedAtUtc).First())
                .OrderBy(session =>
                    _restorePriorityByPackage.TryGetValue(session.PackagePath, out var index)
                        ? index
                        : int.MaxValue)
                .ThenByDescending(session => session.CreatedAtUtc)
                .Take(_persistentSessionLimit);
        }

        /// <summary>
        /// Copies the display and catalogue fields of the source. FolderPath and XmlPath point into
        /// the virtual workspace, and the encrypted package path is kept, so later release and
        /// CompleteImportAccess calls find the session again.
        /// </summary>
        private static Models.VirtualSet CreateWorkingCopy(
            Models.VirtualSet source,
            string workspacePath,
            string configRelativePath)
        {
            var workingCopy = new Models.VirtualSet
            {
                Name = source.Name,
                FolderPath = workspacePath,
                XmlPath = Path.Combine(workspacePath, configRelativePath),
                PreviewImage = source.PreviewImage,
                PreviewImageBytes = source.PreviewImageBytes,
                XrType = source.XrType,
                Resolution = source.Resolution,
                CreatedAt = source.CreatedAt,
                TagSummary = source.TagSummary,
                Category = source.Category,
                IsFavorite = source.IsFavorite,
                IsHot = source.IsHot,
                IsImported = source.IsImported,
                HasAnimationFiles = source.HasAnimationFiles,
                HasBackgroundFiles = source.HasBackgroundFiles,
                LastUsedAt = source.LastUsedAt,
                IsEncryptedPackage = source.IsEncryptedPackage,
                EncryptedPackagePath = source.EncryptedPackagePath,
                EncryptedConfigRelativePath = configRelativePath
            };
            workingCopy.RefreshTags();
            return workingCopy;
        }

        private static string SanitizeName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().ToHashSet();
            var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(safe) ? "scene" : safe;
        }

        /// <summary>
        /// Takes the full path in upper case, encodes it as UTF-8, hashes it with SHA-256 and keeps
        /// the first 8 bytes as 16 upper-case hex characters. Spellings that differ only in case
        /// map to the same name, which matches the dictionary's comparer. The path bytes are zeroed
        /// afterwards.
        /// </summary>
        private static string CreateStableSecureSessionName(string packagePath)
        {
            var normalizedPath = Path.GetFullPath(packagePath).ToUpperInvariant();
            var pathBytes = Encoding.UTF8.GetBytes(normalizedPath);
            try
            {
                var hash = SHA256.HashData(pathBytes);
                return Convert.ToHexString(hash.AsSpan(0, 8));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pathBytes);
            }
        }

        /// <summary>
        /// Turns off inherited rules and drops the copies of them, so the directory ends up with
        /// one full-control rule for the current user, which subfolders and files inherit.
        /// Non-Windows platforms and any failure leave the ACL unchanged.
        /// </summary>
        private static void ApplyCurrentUserAccess(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                var user = WindowsIdentity.GetCurrent().User;
                if (user == null)
                {
                    return;
                }

                var directorySecurity = new DirectorySecurity();
                directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    user,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                new DirectoryInfo(path).SetAccessControl(directorySecurity);
            }
            catch
            {
            }
        }

        private static void CleanupSession(VirtualDriveSession session)
        {
            try
            {
                CleanupSessionAsync(session).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        private static async Task CleanupSessionAsync(
            VirtualDriveSession session,
            CancellationToken cancellationToken = default)
        {
            await UnmountSessionAsync(session, cancellationToken).ConfigureAwait(false);
            TryDeleteDirectory(session.RealSessionRoot);
        }

        /// <summary>
        /// Tears down whichever mount the session holds, in order: the memory mount reference, then
        /// the protected directory mount, then a subst mapping for other kinds. A memory-dokan
        /// session holding neither mount has nothing to tear down. Show is called for the letter in
        /// every case.
        /// </summary>
        private static async Task UnmountSessionAsync(
            VirtualDriveSession session,
            CancellationToken cancellationToken = default)
        {
            try
            {
                if (session.RsvsVirtualMount != null)
                {
                    session.RsvsVirtualMount.Dispose();
                    session.RsvsVirtualMount = null;
                }
                else if (session.ProtectedMount != null)
                {
                    session.ProtectedMount.Dispose();
                    session.ProtectedMount = null;
                }
                else if (!string.Equals(session.MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase))
                {
                    await RemoveDriveMappingAsync(session.DriveLetter, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                VirtualDriveVisibilityService.Show(session.DriveLetter);
            }
        }

        /// <summary>
        /// Adds the hidden, system and read-only attributes to every file, every subdirectory and
        /// then the folder itself; an item that fails is skipped without stopping the rest.
        /// </summary>
        private static void ApplyProtectedAttributes(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }

                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(file, File.GetAttributes(file)
                            | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);
                    }
                    catch
                    {
                    }
                }

                foreach (var directory in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(directory, File.GetAttributes(directory)
                            | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);
                    }
                    catch
                    {
                    }
                }

                File.SetAttributes(path, File.GetAttributes(path)
                    | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Attributes are reset to Normal first, because read-only items set by
        /// ApplyProtectedAttributes would make the recursive delete fail. Any error leaves whatever
        /// remains in place, silently.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }

                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                foreach (var directory in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(directory, FileAttributes.Normal);
                }

                File.SetAttributes(path, FileAttributes.Normal);
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes only folders inside the session root. Both paths are resolved and given a
        /// trailing separator before comparing, so C:\Other, or a sibling whose name only starts
        /// with the root's name, is left alone.
        /// </summary>
        private void TryDeleteOwnedDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var rootPath = Path.GetFullPath(_rootPath).TrimEnd(Path.DirectorySeparatorChar)
                               + Path.DirectorySeparatorChar;
                var targetPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)
                                 + Path.DirectorySeparatorChar;
                if (targetPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteDirectory(path);
                }
            }
            catch
            {
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The task is added under the lock before its continuation is attached, so a fast deletion
        /// still removes itself after being added. The continuation runs synchronously on the
        /// default scheduler.
        /// </summary>
        private void QueueDirectoryCleanup(string path)
        {
            var cleanupTask = Task.Run(() => TryDeleteDirectory(path));
            lock (_sessionSync)
            {
                _pendingCleanupTasks.Add(cleanupTask);
            }

            _ = cleanupTask.ContinueWith(
                completedTask =>
                {
                    lock (_sessionSync)
                    {
                        _pendingCleanupTasks.Remove(completedTask);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private sealed record ProcessResult(int ExitCode, string Output);

        /// <summary>
        /// The form stored in the manifest. Both mount references are excluded from JSON, so
        /// entries read back start with no mount attached until restore attaches one.
        /// </summary>
        private sealed class VirtualDriveSession
        {
            /// <summary>
            /// The defaults, an empty relative path and the "subst" kind, apply to callers that
            /// omit them; the calls in this class pass "memory-dokan" explicitly.
            /// </summary>
            public VirtualDriveSession(
                string packagePath,
                char driveLetter,
                string realSessionRoot,
                string virtualWorkspacePath,
                string configRelativePath,
                DateTime createdAtUtc,
                string workspaceRelativePath = "",
                string mountKind = "subst")
            {
                PackagePath = packagePath;
                DriveLetter = driveLetter;
                RealSessionRoot = realSessionRoot;
                VirtualWorkspacePath = virtualWorkspacePath;
                ConfigRelativePath = configRelativePath;
                CreatedAtUtc = createdAtUtc;
                WorkspaceRelativePath = workspaceRelativePath;
                MountKind = mountKind;
            }

            public string PackagePath { get; set; }

            public char DriveLetter { get; set; }

            public string RealSessionRoot { get; set; }

            public string VirtualWorkspacePath { get; set; }

            public string ConfigRelativePath { get; set; }

            /// <summary>
            /// Serves both as the recency key when manifest entries are chosen and as a version
            /// stamp that ReleaseWorkingCopyAsync compares before removing an entry.
            /// </summary>
            public DateTime CreatedAtUtc { get; set; }

            public string WorkspaceRelativePath { get; set; }

            /// <summary>
            /// Compared case-insensitively. The values set here are "memory-dokan", "dokan" and
            /// "subst", and only "memory-dokan" entries survive a restore.
            /// </summary>
            public string MountKind { get; set; }

            [JsonIgnore] public ProtectedDirectoryMountService? ProtectedMount { get; set; }

            [JsonIgnore] public RsvsVirtualMountService? RsvsVirtualMount { get; set; }

            /// <summary>
            /// A memory-dokan session defers to IsSessionFileSystemReady, which requires its mount
            /// reference. Other kinds need a mounted protected mount or an existing drive root,
            /// plus the workspace and config file. Every call touches the file system.
            /// </summary>
            public bool IsReady
                => string.Equals(MountKind, "memory-dokan", StringComparison.OrdinalIgnoreCase)
                    ? IsSessionFileSystemReady(this)
                    : ((ProtectedMount?.IsMounted == true || Directory.Exists($"{DriveLetter}:\\"))
                       && Directory.Exists(VirtualWorkspacePath)
                       && File.Exists(Path.Combine(VirtualWorkspacePath, ConfigRelativePath)));
        }
    }
}
