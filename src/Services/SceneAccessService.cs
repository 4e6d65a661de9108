/*
 * Decides whether the local license and a signed scene-access ticket allow reading scene packages
 * and scenes. RefreshAsync fetches a ticket over the network behind a single-entry gate and
 * verifies it against the license's signing key, account, license id, machine hash and plan. It
 * then writes the signed form to a local file and replaces the cached state. The query methods
 * take StateLock and call ReloadState, which reloads the license and session and re-verifies the
 * ticket file at most once every two seconds. Invalidate forces both the next reload and the next
 * network refresh.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelriRix.SceneAccess;
using evvoVel.Models;

namespace evvoVel.Services;

public static class SceneAccessService
{
    /// <summary>
    /// The ticket file lives under the per-user local application data folder, in the directory
    /// named by RuntimeEnvironment.LocalDataDirectoryName.
    /// </summary>
    private static readonly string TicketPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RuntimeEnvironment.LocalDataDirectoryName, "scene-access-ticket.json");
    /// <summary>
    /// Serializes RefreshAsync so only one network fetch and ticket-file write runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    private static readonly object StateLock = new();
    /// <summary>
    /// Keyed by path without regard to case; the stored length and write time let a changed file be
    /// detected and read again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime UtcUpdated, string Name, bool ProfessionalOnly)> PackageNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ReloadState does nothing until this time passes; MinValue forces the next query to reload
    /// from disk.
    /// </summary>
    private static DateTime _nextStateRead;
    private static DateTime _lastRefresh;
    private static string _lastToken = string.Empty;
    private static LicenseState? _license;
    private static SceneAccessTicket? _ticket;
    /// <summary>
    /// Set to 30 seconds after a successful trial refresh, so live trial access lapses unless
    /// RefreshAsync succeeds again within that window.
    /// </summary>
    private static DateTime _trialOnlineUntilUtc;

    public static bool HasLiveTrialAccess
    {
        get
        {
            lock (StateLock)
            {
                // Every condition is checked against state that was just reloaded, including a
                // refresh within the last 30 seconds.
                ReloadState();
                return _license?.IsTrial == true
                    && !_license.ClockRollbackDetected
                    && _license.IsActive(DateTime.UtcNow)
                    && _ticket is { Active: true } && _ticket.ExpiresAtUtc > DateTime.UtcNow
                    && _trialOnlineUntilUtc > DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Callers must hold StateLock. The `!= false` test also rejects a null license, because
    /// null?.ClockRollbackDetected gives null.
    /// </summary>
    private static bool HasReadValidation(DateTime now)
    {
        if (_license?.ClockRollbackDetected != false)
        {
            return false;
        }
        // Offline authorizations need only to not be in read-only mode. Online ones need a ticket
        // issued within the last minute: a ticket issued at 10:00:00 passes at 10:00:59 and fails
        // at 10:01:00.
        return _license.IsOfflineAuthorization
            ? !_license.IsOfflineReadOnly(now)
            : _ticket is { Active: true } && _ticket.IssuedAtUtc.AddMinutes(1) > now;
    }

    public static async Task<bool> RefreshAsync(string serverUrl, AccountSession session, bool forceRefresh = false)
    {
        // An invalid session returns before the gate is taken, so nothing needs to be released.
        if (session == null || !session.IsValid(DateTime.UtcNow)) return false;
        await RefreshGate.WaitAsync();
        try
        {
            var license = new LicenseService().LoadOrCreateTrial();
            // For offline authorizations, a cached ticket that matches this token, license id,
            // plan and account, is still active and unexpired, and was fetched under five minutes
            // ago is reused without a network call.
            if (license.IsOfflineAuthorization
                && !forceRefresh
                && string.Equals(_lastToken, session.Token, StringComparison.Ordinal)
                && _lastRefresh > DateTime.UtcNow.AddMinutes(-5)
                && _ticket?.LicenseId == license.LicenseId
                && _ticket.Plan == license.Plan.ToString()
                && string.Equals(_ticket.AccountId, session.Account.AccountId, StringComparison.Ordinal)
                && _ticket.Active
                && _ticket.ExpiresAtUtc > DateTime.UtcNow)
            {
                return true;
            }

            var api = new LicenseApiClient();
            // The license id is sent only for offline authorizations.
            var signed = await api.GetSceneAccessAsync(
                serverUrl,
                session.Token,
                license.IsOfflineAuthorization ? license.LicenseId : null);
            // Re-read local state after the network call so a concurrent offline
            // renewal/update cannot be overwritten by a stale prefetch.
            license = new LicenseService().LoadOrCreateTrial();
            var ticket = SceneAccessTicketVerifier.Verify(
                signed,
                license.SigningPublicKeyPem,
                session.Account.AccountId,
                license.LicenseId,
                MachineFingerprintService.GetMachineHash(),
                license.Plan.ToString(),
                DateTime.UtcNow);
            // A ticket that fails verification ends the trial window. The previously cached ticket
            // is left as it is.
            if (ticket == null)
            {
                lock (StateLock)
                {
                    _trialOnlineUntilUtc = DateTime.MinValue;
                }

                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(TicketPath)!);
            // Writing to a uniquely named temporary file and then moving it over the target means
            // ReloadState never reads a half-written ticket. The signed form is stored, so every
            // reload verifies it again.
            var temporary = TicketPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(signed));
                File.Move(temporary, TicketPath, overwrite: true);
            }
            finally
            {
                // Removes the temporary file only when the write or move failed before the file
                // was moved.
                if (File.Exists(temporary)) File.Delete(temporary);
            }

            lock (StateLock)
            {
                _license = license;
                _ticket = ticket;
                _trialOnlineUntilUtc = license.IsTrial && ticket.Active
                    ? DateTime.UtcNow.AddSeconds(30)
                    : DateTime.MinValue;
                // Resetting the read time makes the next query reload the license and ticket from
                // disk at once.
                _nextStateRead = DateTime.MinValue;
            }

            _lastToken = session.Token;
            _lastRefresh = DateTime.UtcNow;
            // A verified but inactive ticket is still stored, but the call reports false.
            return ticket.Active;
        }
        catch
        {
            // Any failure, including network, verification or file errors, closes the trial window
            // and reports false.
            lock (StateLock)
            {
                _trialOnlineUntilUtc = DateTime.MinValue;
            }

            return false;
        }
        finally
        {
            // Released on every path after the gate was entered, including the early return from
            // the offline shortcut.
            RefreshGate.Release();
        }
    }

    public static string? ReadPackageName(string path)
    {
        return ReadPackageIdentity(path).Name;
    }

    public static bool IsProfessionalOnlyPackage(string path)
    {
        return ReadPackageIdentity(path).ProfessionalOnly;
    }

    /// <summary>
    /// Reuses the cached entry only when both the file length and the last write time match;
    /// otherwise it reads the package metadata and stores it. FileInfo.Length throws for a missing
    /// file, so callers see that exception.
    /// </summary>
    private static (long Length, DateTime UtcUpdated, string Name, bool ProfessionalOnly) ReadPackageIdentity(string path)
    {
        var info = new FileInfo(path);
        if (PackageNames.TryGetValue(path, out var cached)
            && cached.Length == info.Length
            && cached.UtcUpdated == info.LastWriteTimeUtc)
        {
            return cached;
        }

        var metadata = new RsvsPackageService().ReadMetadata(path);
        var value = (info.Length, info.LastWriteTimeUtc, metadata.Name, metadata.ProfessionalOnly);
        PackageNames[path] = value;
        return value;
    }

    public static bool CanReadProfessionalOnlyPackage()
    {
        lock (StateLock)
        {
            ReloadState();
            var now = DateTime.UtcNow;
            // Requires a yearly plan, an active license, read validation, and an active, unexpired
            // ticket that is not restricted to granted scenes.
            return _license?.Plan == LicensePlan.Yearly
                && _license.IsActive(now)
                && HasReadValidation(now)
                && _ticket is { Active: true, RestrictedToGrantedScenes: false }
                && _ticket.ExpiresAtUtc > now;
        }
    }

    public static SceneAccessEntry? ResolvePackage(string packageName)
    {
        lock (StateLock)
        {
            ReloadState();
            // Returns null when no verified ticket is loaded.
            return _ticket == null ? null : SceneAccessTicketVerifier.Resolve(_ticket, packageName);
        }
    }

    public static bool CanReadPackage(string packageName)
    {
        lock (StateLock)
        {
            ReloadState();
            var now = DateTime.UtcNow;
            if (_license?.IsActive(now) != true || !HasReadValidation(now))
            {
                return false;
            }

            // A yearly plan skips the per-package check unless the ticket is restricted. A null
            // ticket also passes this test, so an offline yearly authorization without a ticket
            // can read any package.
            if (_license.Plan == LicensePlan.Yearly && _ticket?.RestrictedToGrantedScenes != true)
            {
                return true;
            }

            // Other plans need an active, unexpired ticket that resolves this package name as
            // allowed.
            return _ticket is { Active: true } && _ticket.ExpiresAtUtc > now
                && SceneAccessTicketVerifier.Resolve(_ticket, packageName) is { Allowed: true };
        }
    }

    public static bool CanAccessScene(string sceneId)
    {
        lock (StateLock)
        {
            ReloadState();
            var now = DateTime.UtcNow;
            // Scenes match by exact id in the ticket's scene list. Unlike packages, a yearly plan
            // gets no shortcut here.
            return _license?.IsActive(now) == true && HasReadValidation(now) && _ticket is { Active: true } && _ticket.ExpiresAtUtc > now
                && _ticket.Scenes.Any(scene => scene.SceneId == sceneId && scene.Allowed);
        }
    }

    public static bool IsRestrictedToGrantedScenes()
    {
        lock (StateLock)
        {
            ReloadState();
            return _ticket?.RestrictedToGrantedScenes == true;
        }
    }

    public static void Invalidate()
    {
        lock (StateLock)
        {
            // Setting _lastRefresh to MinValue defeats the five-minute reuse in RefreshAsync. The
            // license and the last token are kept.
            _nextStateRead = DateTime.MinValue;
            _lastRefresh = DateTime.MinValue;
            _ticket = null;
            _trialOnlineUntilUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Callers must hold StateLock. The next read time is moved forward before any work, so a
    /// failing load is not retried for two seconds.
    /// </summary>
    private static void ReloadState()
    {
        if (DateTime.UtcNow < _nextStateRead) return;
        _nextStateRead = DateTime.UtcNow.AddSeconds(2);
        try
        {
            _license = new LicenseService().LoadOrCreateTrial();
            var session = new AccountService().LoadSession();
            _ticket = null;
            // When no session exists or its account differs from the license customer, the license
            // is dropped, and every access check then fails.
            if (session == null || !string.Equals(session.Account.AccountId, _license.CustomerId, StringComparison.Ordinal))
            {
                _license = null;
                return;
            }
            if (File.Exists(TicketPath))
            {
                var signed = JsonSerializer.Deserialize<SignedSceneAccessTicket>(File.ReadAllText(TicketPath));
                // When no ticket file exists, or it deserializes to null, _ticket stays null.
                if (signed != null)
                    _ticket = SceneAccessTicketVerifier.Verify(signed, _license.SigningPublicKeyPem, session.Account.AccountId, _license.LicenseId, MachineFingerprintService.GetMachineHash(), _license.Plan.ToString(), DateTime.UtcNow);
            }
        }
        catch
        {
            // A read, parse or verification failure clears both values, which denies access until
            // a later reload succeeds.
            _license = null;
            _ticket = null;
        }
    }
}
