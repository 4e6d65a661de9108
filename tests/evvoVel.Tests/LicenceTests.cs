/*
 * Tests the trial, licence activation, entitlement sync, order, scene-ticket, import-quota and
 * cloud-download code against files in a per-run temp data folder and an in-process LoopbackServer
 * that plays the licence server. A module initializer points XDG_DATA_HOME at that folder before
 * any test runs. The constructor then removes license.json and the guard file, so each test starts
 * with no stored licence. Each test instance owns a fresh RSA key that signs licences and tickets
 * and is also served as the server's public key. Where the server's answer changes mid-test, the
 * handler reads a captured local at request time.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using evvoVel.Models;
using evvoVel.Services;
using WelriRix.SceneAccess;
using Xunit;

namespace evvoVel.Tests;

internal static class LicenceTestLocalData
{
    /// <summary>
    /// The licence services keep their files under LocalApplicationData, read once into static
    /// fields; on Linux that folder follows $XDG_DATA_HOME, pointed here at a temp folder before
    /// any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempLocalData()
    {
        // A value already under the temp path is kept as it is. Anything else, including an unset
        // variable, gets a new temp folder, so tests never touch a real user data folder.
        var current = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (current is null || !current.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
        {
            var folder = Directory.CreateTempSubdirectory("evvoVel-data-").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            // The folder is removed only when the process exits, because the static fields read
            // from it live until then.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
        }
    }
}

public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// Resolved once, after the module initializer has redirected LocalApplicationData, so this
    /// points into the temp folder.
    /// </summary>
    private static readonly string LicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evvoVel", "license.json");

    /// <summary>
    /// Plays the licence server's signing key. It is new for each test, so a licence signed in one
    /// test never verifies against another test's served public key.
    /// </summary>
    private readonly RSA _serverKey = RSA.Create(2048);

    public LicenceTests()
    {
        // xUnit builds a new instance per test, so this clears both stored files before every
        // test. Without it, one test's trial or licence would leak into the next.
        foreach (var path in new[] { LicensePath, LocalLicenseGuard.GuardPath }.Where(File.Exists))
        {
            File.Delete(path);
        }
    }

    public void Dispose() => _serverKey.Dispose();

    [Fact]
    public void A_new_trial_runs_for_the_trial_days_from_now()
    {
        // With no license.json and no guard file present, LoadOrCreateTrial starts a fresh trial.
        var state = new LicenseService().LoadOrCreateTrial();

        Assert.True(state.IsTrial && !state.IsServerIssued && state.Plan == LicensePlan.Trial);
        Assert.True(state.IsActive(DateTime.UtcNow));
        Assert.InRange(DateTime.UtcNow - state.ActivatedAtUtc, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.Equal(state.ActivatedAtUtc.AddDays(LicenseService.TrialDays), state.ExpiresAtUtc);
    }

    [Fact]
    public void Deleting_license_json_keeps_the_trial_dates()
    {
        var first = new LicenseService().LoadOrCreateTrial();
        // The pause makes a second, freshly created trial get a later ActivatedAtUtc, so the
        // equality below can only hold if the dates came from the guard file.
        Thread.Sleep(20);
        File.Delete(LicensePath);

        var again = new LicenseService().LoadOrCreateTrial();

        Assert.Equal((first.ActivatedAtUtc, first.ExpiresAtUtc), (again.ActivatedAtUtc, again.ExpiresAtUtc));
    }

    [Fact]
    public void A_clock_set_back_ends_the_trial()
    {
        // Creates the trial and the guard file first, so the guard entry written next is a later
        // one.
        Assert.True(new LicenseService().LoadOrCreateTrial().IsActive(DateTime.UtcNow));
        // The guard has already seen tomorrow: today's clock reads as set back by a day.
        new LocalLicenseGuard().LoadOrCreate(DateTime.UtcNow.AddDays(1), LicenseService.TrialDays);

        Assert.False(new LicenseService().LoadOrCreateTrial().IsActive(DateTime.UtcNow));
    }

    [Fact]
    public void The_trial_goes_to_the_first_account_only()
    {
        var service = new LicenseService();
        var created = DateTime.UtcNow.AddDays(-1);

        // The first account bound takes the trial with its own creation time, here one day ago.
        var first = service.BindTrialToAccount("acc-1", created);
        var other = service.BindTrialToAccount("acc-2", DateTime.UtcNow);

        Assert.Equal(("acc-1", created), (first.CustomerId, first.ActivatedAtUtc));
        Assert.True(first.IsActive(DateTime.UtcNow));
        Assert.False(other.IsActive(DateTime.UtcNow));
        // The same account written with spaces and in upper case is still treated as the trial's
        // owner.
        Assert.True(service.BindTrialToAccount(" ACC-1 ", created).IsActive(DateTime.UtcNow));
    }

    [Fact]
    public async Task A_licence_signed_with_the_server_key_is_saved_and_checked_again_on_load()
    {
        using var server = StartLicenceServer(Sign(NewLicense()));

        // Activation fetches the public key and posts to the activate endpoint, then verifies the
        // returned licence before saving it.
        var result = await new LicenseService().ActivateAsync("ABCD-1234", server.BaseUrl, "3.0.0.23", "token-1");

        Assert.True(result.Success, result.Message);
        // A new service re-reads license.json from disk, so this also checks the signature on
        // load.
        var loaded = new LicenseService().LoadOrCreateTrial();
        Assert.Equal(("lic-1", LicensePlan.Yearly, true), (loaded.LicenseId, loaded.Plan, loaded.IsActive(DateTime.UtcNow)));
        var activation = server.Requests.Single(r => r.PathAndQuery == "/api/licenses/activate");
        Assert.Equal("Bearer token-1", activation.Headers["Authorization"]);
        // The activation request body carries this machine's hash.
        Assert.Contains(MachineFingerprintService.GetMachineHash(), activation.Body);
    }

    [Fact]
    public async Task A_licence_with_a_changed_field_is_refused()
    {
        var license = Sign(NewLicense());
        // Changing a field after signing makes the canonical text differ from what was signed.
        license.ExpiresAtUtc = license.ExpiresAtUtc.AddYears(5);
        using var server = StartLicenceServer(license);

        var result = await new LicenseService().ActivateAsync("ABCD-1234", server.BaseUrl, "3.0.0.23", "token-1");

        Assert.False(result.Success);
        Assert.Equal("服务端授权签名校验失败。", result.Message);
        // The refused licence is not saved, so loading still yields the trial.
        Assert.True(new LicenseService().LoadOrCreateTrial().IsTrial);
    }

    [Fact]
    public async Task A_stored_licence_edited_on_disk_is_revoked_on_load()
    {
        using var server = StartLicenceServer(Sign(NewLicense()));
        Assert.True((await new LicenseService().ActivateAsync("ABCD-1234", server.BaseUrl, "3", "t")).Success);

        // Edits only the stored file, leaving its signature as it was.
        File.WriteAllText(LicensePath, File.ReadAllText(LicensePath).Replace("\"MaxDevices\": 2", "\"MaxDevices\": 9"));

        var loaded = new LicenseService().LoadOrCreateTrial();
        Assert.Equal("REVOKED", loaded.ServerStatus);
        Assert.False(loaded.IsActive(DateTime.UtcNow));
    }

    [Fact]
    public async Task An_activation_the_server_refuses_keeps_the_trial()
    {
        // The server's own message is expected to be passed through unchanged as the result
        // message.
        using var server = new LoopbackServer(_ => (400, """{"success":false,"message":"激活码无效"}"""));

        var result = await new LicenseService().ActivateAsync("WRONG", server.BaseUrl, "3.0.0.23", "token-1");

        Assert.False(result.Success);
        Assert.Equal("激活码无效", result.Message);
        Assert.True(new LicenseService().LoadOrCreateTrial().IsTrial);
    }

    [Fact]
    public async Task An_offline_code_is_checked_with_the_cached_server_key_and_kept()
    {
        using var server = StartLicenceServer(Sign(NewLicense()));
        Assert.True((await new LicenseService().ActivateAsync("ABCD-1234", server.BaseUrl, "3", "t")).Success);
        // Built like the online licence but marked offline and bound to the short device id rather
        // than the full machine hash.
        var offline = NewLicense();
        offline.LicenseId = "lic-offline";
        offline.IsOfflineAuthorization = true;
        offline.OfflineAuthorizedUntilUtc = DateTime.UtcNow.AddDays(30);
        offline.MachineHash = MachineFingerprintService.BuildShortMachineBinding(MachineFingerprintService.GetShortDeviceId());
        // Sign keeps an existing Signature as a prefix, so this becomes "SHORT:" followed by the
        // Base64 signature.
        offline.Signature = "SHORT:";
        // Base64url form: padding is dropped, '+' becomes '-' and '/' becomes '_'.
        var code = "WRXOFF-" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Sign(offline)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // The code is checked against the key cached by the activation above, not against this
        // server URL.
        var result = await new LicenseService().ActivateAsync(code, "http://127.0.0.1:9/", "3", "t");

        Assert.True(result.Success, result.Message);
        var loaded = new LicenseService().LoadOrCreateTrial();
        Assert.True(loaded.IsOfflineAuthorization && loaded.IsActive(DateTime.UtcNow));
        Assert.Equal("lic-offline", loaded.LicenseId);
        // A malformed code fails, even with an empty server URL.
        Assert.False((await new LicenseService().ActivateAsync("WRXOFF-not*a*code", "", "3", "t")).Success);
    }

    [Fact]
    public async Task Entitlement_sync_keeps_an_active_licence_and_applies_a_revocation()
    {
        var license = Sign(NewLicense());
        var status = "ACTIVE";
        // The catch-all branch answers the entitlement request with a status read from the
        // captured local, so changing `status` below changes the next reply.
        using var server = new LoopbackServer(request => request.PathAndQuery switch
        {
            "/api/licenses/public-key" => (200, JsonSerializer.Serialize(new { publicKeyPem = _serverKey.ExportSubjectPublicKeyInfoPem() })),
            _ => (200, JsonSerializer.Serialize(new
            {
                userId = license.CustomerId, status, plan = "Yearly", startTimeUtc = license.IssuedAtUtc,
                expireTimeUtc = license.ExpiresAtUtc, maxDevices = 2, licenseId = license.LicenseId,
                deviceBound = true, usedDevices = 1, features = license.Features, license
            }))
        });

        var synced = await new LicenseService().SyncEntitlementsAsync(server.BaseUrl, "token-1", "3");
        Assert.True(synced.Success, synced.Message);
        Assert.True(new LicenseService().LoadOrCreateTrial().IsActive(DateTime.UtcNow));

        status = "REVOKED";
        // Same licence, but now reported as REVOKED. The sync fails and the returned state is
        // inactive.
        var revoked = await new LicenseService().SyncEntitlementsAsync(server.BaseUrl, "token-1", "3");
        Assert.False(revoked.Success);
        Assert.False(revoked.State!.IsActive(DateTime.UtcNow));
    }

    [Fact]
    public async Task An_order_gives_its_licence_once_issued()
    {
        var license = Sign(NewLicense());
        var status = LicenseOrderStatus.Pending;
        using var server = new LoopbackServer(request => request.PathAndQuery switch
        {
            "/api/licenses/public-key" => (200, JsonSerializer.Serialize(new { publicKeyPem = _serverKey.ExportSubjectPublicKeyInfoPem() })),
            _ => (200, JsonSerializer.Serialize(new { orderId = "o-1", status, license }))
        });

        // A Pending order yields no licence. Its request is the first one recorded, which the last
        // two asserts inspect.
        Assert.False((await new LicenseService().RefreshOrderAsync("o-1", "order-token", server.BaseUrl)).Success);
        status = LicenseOrderStatus.Issued;
        var issued = await new LicenseService().RefreshOrderAsync("o-1", "order-token", server.BaseUrl);

        Assert.True(issued.Success, issued.Message);
        Assert.Equal("lic-1", new LicenseService().LoadOrCreateTrial().LicenseId);
        Assert.Equal("Bearer order-token", server.Requests[0].Headers["Authorization"]);
        Assert.Equal("/api/licenses/orders/o-1", server.Requests[0].PathAndQuery);
    }

    [Fact]
    public void Scene_access_tickets_pass_only_signed_and_bound_to_this_account_licence_and_machine()
    {
        var now = DateTime.UtcNow;
        var ticket = new SceneAccessTicket
        {
            AccountId = "acc-1", LicenseId = "lic-1", MachineHash = "ab12", Plan = "Monthly",
            IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(10), Active = true,
            Scenes = [new() { SceneId = "s1", PackageNames = ["News A"], Allowed = true }, new() { SceneId = "s2", PackageNames = ["Shared"] }, new() { SceneId = "s3", PackageNames = ["shared"] }]
        };
        var pem = _serverKey.ExportSubjectPublicKeyInfoPem();
        // Signs the JSON of `t`, but can send a different payload under that signature to model
        // tampering. The expected licence id and plan are fixed to match the ticket.
        SceneAccessTicket? Check(SceneAccessTicket t, string account = "acc-1", string machine = "AB12", string? payload = null)
        {
            var json = JsonSerializer.Serialize(t);
            var signed = new SignedSceneAccessTicket { Payload = payload ?? json, Signature = Convert.ToBase64String(_serverKey.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
            // The ticket's machine hash is "ab12" and the default machine is "AB12", so the hash
            // comparison is expected to ignore case.
            return SceneAccessTicketVerifier.Verify(signed, pem, account, "lic-1", machine, "Monthly", now);
        }

        var verified = Check(ticket);
        Assert.NotNull(verified);
        // Package names match ignoring case, so "news a" finds s1.
        Assert.Equal("s1", SceneAccessTicketVerifier.Resolve(verified, "news a")?.SceneId);
        // "Shared" matches both s2 and s3 when case is ignored, and neither is marked Allowed, so
        // no scene is returned.
        Assert.Null(SceneAccessTicketVerifier.Resolve(verified, "Shared"));
        Assert.Null(Check(ticket, account: "acc-2"));
        Assert.Null(Check(ticket, machine: "cd34"));
        // A single added space in the payload breaks the signature.
        Assert.Null(Check(ticket, payload: JsonSerializer.Serialize(ticket).Replace("acc-1", "acc-1 ")));
        // An expiry equal to `now` already counts as expired.
        ticket.ExpiresAtUtc = now;
        Assert.Null(Check(ticket));
        ticket.ExpiresAtUtc = now.AddMinutes(10);
        // A ticket issued six minutes in the future is refused.
        ticket.IssuedAtUtc = now.AddMinutes(6);
        Assert.Null(Check(ticket));
    }

    [Fact]
    public void The_trial_allows_five_imports_a_day_per_account()
    {
        var path = Path.Combine(NewFolder(), "usage.json");
        // 23:00 on one day. Adding two hours below gives 01:00 the next day, so the daily count
        // resets.
        var today = new DateTime(2026, 3, 1, 23, 0, 0);
        var usage = new TrialImportUsageService(path, () => today);

        for (var i = 0; i < 6; i++)
        {
            // The sixth import goes past the limit of 5. The remaining count below is still 0, not
            // negative.
            usage.RecordSuccessfulImport("acc-1", 5);
        }

        // A new service on the same file sees the persisted count, and it finds the account after
        // trimming and ignoring case.
        Assert.Equal(0, new TrialImportUsageService(path, () => today).GetRemainingImportCount(" ACC-1 ", 5));
        Assert.Equal(5, usage.GetRemainingImportCount("acc-2", 5));
        Assert.Equal(5, new TrialImportUsageService(path, () => today.AddHours(2)).GetRemainingImportCount("acc-1", 5));
    }

    [Fact]
    public async Task A_cloud_scene_download_resumes_its_partial_file()
    {
        var file = Path.Combine(NewFolder(), "scene.zip.download");
        File.WriteAllText(file, "hello ");
        // The partial file holds 6 bytes, so a resumed request asks for "bytes=6-" and gets the
        // missing 5 as a 206 response.
        using var server = new LoopbackServer(request => request.Headers["Range"] == "bytes=6-" ? (206, "world") : (200, "hello world"));
        var reports = new List<CloudSceneDownloadProgress>();

        // SyncProgress reports synchronously, so every report is already in the list when the
        // asserts run.
        await new LicenseApiClient().DownloadCloudSceneAsync(server.BaseUrl, "token-1", "s 1", file, new SyncProgress(reports.Add));

        Assert.Equal("hello world", File.ReadAllText(file));
        // The scene id is escaped into the path, so "s 1" becomes s%201. Only one request was
        // made.
        Assert.Equal("/api/cloud-scenes/s%201/download", server.Requests.Single().PathAndQuery);
        // The last report covers the whole file: 6 kept bytes plus 5 downloaded gives 11 of 11.
        Assert.Equal((11L, (long?)11L), (reports[^1].DownloadedBytes, reports[^1].TotalBytes));
    }

    [Fact]
    public async Task A_cloud_catalogue_that_is_not_json_is_a_failed_request()
    {
        var body = "<html>maintenance</html>";
        using var server = new LoopbackServer(_ => (200, body));

        await Assert.ThrowsAsync<HttpRequestException>(() => new LicenseApiClient().GetCloudScenesAsync(server.BaseUrl, "3.0.0.23"));
        // JSON that deserialises to null fails in the same way as HTML.
        body = "null";
        await Assert.ThrowsAsync<HttpRequestException>(() => new LicenseApiClient().GetCloudScenesAsync(server.BaseUrl, "3.0.0.23"));
    }

    /// <summary>
    /// Lives under the redirected LocalApplicationData, so it ends up in the temp folder; a new
    /// GUID per call keeps tests apart.
    /// </summary>
    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "licence-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Issued yesterday, valid for a year and bound to this machine's hash, so it is active now on
    /// this machine.
    /// </summary>
    private static SignedLicense NewLicense() => new()
    {
        LicenseId = "lic-1",
        CustomerId = "acc-1",
        Product = "WelriRix",
        Plan = LicensePlan.Yearly,
        IssuedAtUtc = DateTime.UtcNow.AddDays(-1),
        ExpiresAtUtc = DateTime.UtcNow.AddDays(365),
        MachineHash = MachineFingerprintService.GetMachineHash(),
        MaxDevices = 2,
        Features = ["scenes", "premium"]
    };

    /// <summary>
    /// Signs the verifier's canonical text with SHA-256 and PKCS#1 v1.5 using the test key. Any
    /// field changed after this no longer matches the signature.
    /// </summary>
    private SignedLicense Sign(SignedLicense license)
    {
        var prefix = license.Signature;
        var signature = _serverKey.SignData(
            Encoding.UTF8.GetBytes(SignedLicenseVerifier.BuildCanonicalText(license)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        license.Signature = prefix + Convert.ToBase64String(signature);
        return license;
    }

    /// <summary>
    /// Serves the public key and the activate endpoint. Any other path gets a 404.
    /// </summary>
    private LoopbackServer StartLicenceServer(SignedLicense license) => new(request => request.PathAndQuery switch
    {
        "/api/licenses/public-key" => (200, JsonSerializer.Serialize(new { publicKeyPem = _serverKey.ExportSubjectPublicKeyInfoPem() })),
        "/api/licenses/activate" => (200, JsonSerializer.Serialize(new { success = true, license })),
        _ => (404, "{}")
    });

    /// <summary>
    /// Calls the delegate directly rather than posting through a SynchronizationContext as
    /// Progress&lt;T&gt; does, so no report arrives late.
    /// </summary>
    private sealed class SyncProgress(Action<CloudSceneDownloadProgress> report) : IProgress<CloudSceneDownloadProgress>
    {
        public void Report(CloudSceneDownloadProgress value) => report(value);
    }
}
