/*
 * Checks the file-backed services and the update check. AppSettingsService and RecentUsageService
 * write JSON into a temporary folder for each test and read it back, and ApplicationLogFileService
 * writes log files named by day. SoftwareUpdateService fetches a manifest from a LoopbackServer
 * and compares its versions with a fixed current version of 3.0.0.23.
 */
using System.Text.Json;
using evvoVel.Models;
using evvoVel.Services;
using Xunit;

namespace evvoVel.Tests;

public sealed class SettingsAndUpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evvoVel-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Settings_are_saved_and_loaded_again_and_an_unreadable_file_gives_the_defaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        var service = new AppSettingsService(path);
        var settings = service.Load();
        settings.DarkTheme = true;
        settings.LibraryPaths = ["D:/Scenes"];
        settings.PreferredCloseAction = CloseSoftwareAction.ExitApplication;
        service.Save(settings);

        var loaded = new AppSettingsService(path).Load();
        Assert.True(loaded.DarkTheme);
        Assert.Equal(["D:/Scenes"], loaded.LibraryPaths);
        Assert.Equal(CloseSoftwareAction.ExitApplication, loaded.PreferredCloseAction);

        // A corrupt file is not an error: Load returns the defaults, so the dark theme is off
        // again.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(new AppSettings().LicenseServerUrl, service.Load().LicenseServerUrl);
        Assert.False(service.Load().DarkTheme);
    }

    [Fact]
    public void Recent_scenes_and_log_lines_are_kept_on_disk()
    {
        var recentPath = Path.Combine(_dir, "recent.json");
        new RecentUsageService(recentPath).Save([new RecentVirtualSetRecord { Name = "News", UseCount = 3 }]);
        Assert.Equal(3, Assert.Single(new RecentUsageService(recentPath).Load()).UseCount);

        var logs = Path.Combine(_dir, "Logs");
        var log = new ApplicationLogFileService(logs);
        var at = new DateTime(2025, 5, 1, 9, 30, 0);
        log.Write(new LogEntry { Timestamp = at, Level = "INFO", Message = "导入完成" });
        // After Dispose the second Write adds nothing, so only the first line is on disk. The file
        // name carries the day of the entry's timestamp as year, month and day digits.
        log.Dispose();
        log.Write(new LogEntry { Timestamp = at, Level = "INFO", Message = "after dispose" });
        Assert.Equal(["[2025-05-01 09:30:00.000] INFO: 导入完成"], File.ReadAllLines(Path.Combine(logs, "app-20250501.log")));
    }

    /// <summary>
    /// Builds a manifest in which each argument can be changed to test one rule; the defaults
    /// describe a newer, optional installer.
    /// </summary>
    private static object Manifest(string product = "calneRel Virtual Set Manager", string version = "3.1.0.0",
        string minimum = "3.0.0.0", string host = "download.vsm-updates.example") => new
    {
        product,
        platform = "windows-x64",
        version,
        minimumSupportedVersion = minimum,
        mandatory = false,
        downloadUrl = $"https://{host}/setup.exe",
        size = 1024,
        sha256 = new string('a', 64),
    };

    private static async Task<SoftwareUpdateCheckResult?> CheckAsync(object manifest)
    {
        // The server answers every request with status 200 and the serialized manifest, whatever
        // was asked.
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(manifest)));
        var service = new SoftwareUpdateService(server.BaseUrl + "updates/windows/latest.json", () => new Version(3, 0, 0, 23));
        var result = await service.CheckAsync();
        // Exactly one request is made, and it goes to the path in the manifest URL given to the
        // service.
        Assert.Equal("/updates/windows/latest.json", Assert.Single(server.Requests).PathAndQuery);
        return result;
    }

    [Fact]
    public async Task An_update_is_offered_only_when_newer_and_is_mandatory_below_the_minimum_version()
    {
        var newer = await CheckAsync(Manifest());
        Assert.Equal(new Version(3, 1, 0, 0), newer!.LatestVersion);
        Assert.False(newer.IsMandatory);

        Assert.Null(await CheckAsync(Manifest(version: "3.0.0.23")));
        Assert.True((await CheckAsync(Manifest(minimum: "3.0.1.0")))!.IsMandatory);
    }

    [Fact]
    public async Task A_manifest_for_another_product_or_with_an_installer_off_the_allowed_hosts_is_refused()
    {
        // A different product name and an installer host outside the allowed ones both throw
        // InvalidDataException instead of returning null.
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(Manifest(product: "Other Product")));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(Manifest(host: "download.evil.example")));
    }
}
