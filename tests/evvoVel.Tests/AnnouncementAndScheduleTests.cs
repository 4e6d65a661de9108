/*
 * Checks client services against files in a fresh temporary folder and a LoopbackServer whose
 * reply comes from a lambda. The announcement tests change the variables or the object that lambda
 * reads between requests, so one server can succeed, fail or return changed content. They check
 * three things: the cache written by RefreshAsync survives failed refreshes, an empty answer
 * clears the cache, and visibility depends on the announcement's fields and a given moment. The
 * last three tests cover the heartbeat gate, the click counter and the premium download history.
 */
using System.Text.Json;
using evvoVel.Models;
using evvoVel.Services;
using Xunit;

namespace evvoVel.Tests;

public sealed class AnnouncementAndScheduleTests : IDisposable
{
    /// <summary>
    /// Each test gets a new instance, so each one gets its own folder, and Dispose deletes that
    /// folder recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("evvoVel-announce-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task A_refreshed_announcement_is_cached_and_a_failed_refresh_keeps_the_cache()
    {
        var status = 200;
        var body = JsonSerializer.Serialize(new { id = "a1", title = "公告", enabled = true, audience = "all" });
        using var server = new LoopbackServer(_ => (status, body));
        var service = new ClientAnnouncementService(Path.Combine(_dir, "announcement.json"));

        var result = await service.RefreshAsync(server.BaseUrl, "token-1", null);
        Assert.True(result.RequestSucceeded);
        Assert.Equal("a1", result.Announcement!.Id);
        var request = Assert.Single(server.Requests);
        Assert.Equal("/api/client/announcements/current", request.PathAndQuery);
        Assert.Equal("Bearer token-1", request.Headers["Authorization"]);

        // The lambda captures status, so this change makes the server answer the next request with
        // 500.
        status = 500;
        Assert.False((await service.RefreshAsync(server.BaseUrl, null, null)).RequestSucceeded);
        Assert.Equal("a1", service.LoadCached(null)?.Id);

        (status, body) = (200, "");
        Assert.True((await service.RefreshAsync(server.BaseUrl, null, null)).RequestSucceeded);
        Assert.Null(service.LoadCached(null));
    }

    [Fact]
    public async Task A_server_address_without_a_scheme_is_a_failed_refresh_that_keeps_the_cache()
    {
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(new { id = "a1", title = "公告", enabled = true, audience = "all" })));
        var service = new ClientAnnouncementService(Path.Combine(_dir, "announcement.json"));
        await service.RefreshAsync(server.BaseUrl, null, null);

        var result = await service.RefreshAsync(server.BaseUrl.Replace("http://127.0.0.1", "localhost"), null, null);

        Assert.Equal((false, null), (result.RequestSucceeded, result.Announcement));
        Assert.Equal("a1", service.LoadCached(null)?.Id);
    }

    [Fact]
    public async Task An_announcement_is_shown_only_while_enabled_published_unexpired_and_to_its_audience()
    {
        var now = DateTimeOffset.Now;
        var announcement = new ClientAnnouncement { Id = "n1", Title = "新用户", Audience = "newUser", NewUserDays = 7 };
        using var server = new LoopbackServer(_ => (200, JsonSerializer.Serialize(announcement)));
        var service = new ClientAnnouncementService(Path.Combine(_dir, "announcement.json"));

        // NewUserDays is 7. With the moment two days back (2 < 7) the announcement is shown. Eight
        // days back (8 > 7) or no moment at all gives null.
        Assert.NotNull((await service.RefreshAsync(server.BaseUrl, null, now.AddDays(-2))).Announcement);
        Assert.Null(service.LoadCached(now.AddDays(-8)));
        Assert.Null(service.LoadCached(null));

        announcement.Audience = "all";
        // All three actions change the one object the server serializes on every request, so their
        // effects add up. The first disables the announcement. The second re-enables it but
        // publishes it an hour ahead. The third clears the publish time but sets an expiry a
        // minute ago.
        foreach (var hidden in new Action[]
                 {
                     () => announcement.Enabled = false,
                     () => (announcement.Enabled, announcement.PublishedAt) = (true, now.AddHours(1)),
                     () => (announcement.PublishedAt, announcement.ExpiresAt) = (null, now.AddMinutes(-1)),
                 })
        {
            hidden();
            var result = await service.RefreshAsync(server.BaseUrl, null, null);
            Assert.True(result.RequestSucceeded);
            Assert.Null(result.Announcement);
        }
    }

    [Fact]
    public void A_second_heartbeat_is_refused_until_the_first_completes()
    {
        var schedule = new ClientHeartbeatSchedule();
        // Until Complete is called, TryBegin refuses every caller, whatever token is passed.
        Assert.True(schedule.TryBegin("token"));
        Assert.False(schedule.TryBegin("token"));
        Assert.False(schedule.TryBegin("other"));
        schedule.Complete();
        Assert.True(schedule.TryBegin("other"));
    }

    [Fact]
    public void Only_three_quick_clicks_in_a_row_ask_for_the_batch_download()
    {
        var clicks = new CloudSyncClickTracker();
        // Timestamps are in milliseconds. The 2 000 ms gap before 4 000 restarts the run, and 4
        // 000, 5 000 and 6 000, each 1 000 ms apart, make the third quick click, which returns
        // true.
        Assert.False(clicks.RegisterClick(1_000));
        Assert.False(clicks.RegisterClick(2_000));
        Assert.False(clicks.RegisterClick(4_000));
        Assert.False(clicks.RegisterClick(5_000));
        Assert.True(clicks.RegisterClick(6_000));
        clicks.Reset();
        Assert.False(clicks.RegisterClick(6_500));
    }

    [Fact]
    public void A_premium_download_is_recorded_once_per_account_and_kept_on_disk()
    {
        var path = Path.Combine(_dir, "premium.json");
        // Each lookup below uses a new service on the same file, so it reads what Add wrote there.
        // Scene names match without regard to case, and a different account does not match.
        Assert.True(new PremiumDownloadHistoryService(path).Add("acc-1", "Scene-A"));

        var reloaded = new PremiumDownloadHistoryService(path);
        Assert.True(reloaded.Contains("acc-1", "scene-a"));
        Assert.False(reloaded.Contains("acc-2", "Scene-A"));
        Assert.False(reloaded.Add("acc-1", "SCENE-A"));
    }
}
