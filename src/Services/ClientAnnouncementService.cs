using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// Fetches the client announcement from the licence server (GET <c>api/client/announcements/current</c>)
/// and keeps the last answer in the local data folder. An announcement is handed out only while it
/// is active and meant for the signed-in account's audience.
/// </summary>
public sealed class ClientAnnouncementService
{
    private const string AnnouncementPath = "api/client/announcements/current";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static readonly string DefaultCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeEnvironment.LocalDataDirectoryName,
        "client-announcement.json");

    private readonly string _cachePath;

    public ClientAnnouncementService(string? cachePath = null)
    {
        _cachePath = string.IsNullOrWhiteSpace(cachePath) ? DefaultCachePath : cachePath;
    }

    /// <summary>The cached announcement, or null when none is cached or it is not to be shown now.</summary>
    public ClientAnnouncement? LoadCached(DateTimeOffset? accountCreatedAtUtc)
    {
        try
        {
            return File.Exists(_cachePath)
                ? Visible(JsonSerializer.Deserialize<ClientAnnouncement>(File.ReadAllText(_cachePath), JsonOptions), accountCreatedAtUtc)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the server for the current announcement. The server answers 200 with the announcement
    /// as JSON, or with an empty body, <c>null</c> or 204 when there is none. Every answer is cached;
    /// a failed request (network, non-2xx, unreadable body, an address that is not http) leaves the
    /// cache as it was.
    /// </summary>
    public async Task<ClientAnnouncementRefreshResult> RefreshAsync(string serverUrl, string? accountToken, DateTimeOffset? accountCreatedAtUtc)
    {
        ClientAnnouncement? announcement;
        try
        {
            using var client = new HttpClient
            {
                BaseAddress = new Uri(serverUrl.Trim().TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(10)
            };
            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accountToken);
            }

            using var response = await client.GetAsync(AnnouncementPath);
            if (!response.IsSuccessStatusCode)
            {
                return new ClientAnnouncementRefreshResult(false, null);
            }

            var body = response.StatusCode == HttpStatusCode.NoContent ? string.Empty : await response.Content.ReadAsStringAsync();
            announcement = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<ClientAnnouncement>(body, JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException or NotSupportedException)
        {
            return new ClientAnnouncementRefreshResult(false, null);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(announcement, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The answer is still shown when it cannot be cached.
        }

        return new ClientAnnouncementRefreshResult(true, Visible(announcement, accountCreatedAtUtc));
    }

    private static ClientAnnouncement? Visible(ClientAnnouncement? announcement, DateTimeOffset? accountCreatedAtUtc)
    {
        var now = DateTimeOffset.Now;
        return announcement is not null && announcement.IsActive(now) && announcement.MatchesAudience(now, accountCreatedAtUtc)
            ? announcement
            : null;
    }
}

/// <summary>
/// The outcome of <see cref="ClientAnnouncementService.RefreshAsync"/>. <see cref="Announcement"/>
/// is null when the request failed or when there is nothing to show.
/// </summary>
public sealed record ClientAnnouncementRefreshResult(bool RequestSucceeded, ClientAnnouncement? Announcement);
