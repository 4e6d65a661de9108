using System.Text.Json;

namespace evvoVel.Services;

/// <summary>
/// Remembers, per account, the premium cloud scenes downloaded on this computer. Kept as JSON
/// (<c>{ accountId: [cloudSceneId, ...] }</c>) in the local data folder; scene ids are compared
/// ignoring case.
/// </summary>
public sealed class PremiumDownloadHistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string DefaultHistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeEnvironment.LocalDataDirectoryName,
        "premium-downloads.json");

    private readonly string _historyPath;
    private readonly object _sync = new();
    private Dictionary<string, List<string>>? _history;

    public PremiumDownloadHistoryService(string? historyPath = null)
    {
        _historyPath = string.IsNullOrWhiteSpace(historyPath) ? DefaultHistoryPath : historyPath;
    }

    public bool Contains(string accountId, string cloudSceneId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(cloudSceneId))
        {
            return false;
        }

        lock (_sync)
        {
            return Load().TryGetValue(accountId, out var sceneIds)
                   && sceneIds.Contains(cloudSceneId, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Records the download; true only when the scene was not yet recorded for the account.</summary>
    public bool Add(string accountId, string cloudSceneId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(cloudSceneId))
        {
            return false;
        }

        lock (_sync)
        {
            var history = Load();
            if (!history.TryGetValue(accountId, out var sceneIds))
            {
                sceneIds = [];
                history[accountId] = sceneIds;
            }

            if (sceneIds.Contains(cloudSceneId, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            sceneIds.Add(cloudSceneId);
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            File.WriteAllText(_historyPath, JsonSerializer.Serialize(history, JsonOptions));
            return true;
        }
    }

    private Dictionary<string, List<string>> Load()
    {
        if (_history is not null)
        {
            return _history;
        }

        try
        {
            _history = File.Exists(_historyPath)
                ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_historyPath), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _history = null;
        }

        return _history ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
    }
}
