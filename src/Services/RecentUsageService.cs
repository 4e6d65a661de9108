using System.Text.Json;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// Keeps the recently used virtual sets as JSON beside the settings file. A missing or unreadable
/// file gives an empty history.
/// </summary>
public sealed class RecentUsageService : IRecentUsageService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static readonly string DefaultRecentPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeEnvironment.LocalDataDirectoryName,
        "recent-virtual-sets.json");

    private readonly string _recentPath;

    public RecentUsageService(string? recentPath = null)
    {
        _recentPath = string.IsNullOrWhiteSpace(recentPath) ? DefaultRecentPath : recentPath;
    }

    public IReadOnlyList<RecentVirtualSetRecord> Load()
    {
        try
        {
            if (File.Exists(_recentPath))
            {
                // A file that holds JSON null deserializes to null; that too gives an empty
                // history.
                return JsonSerializer.Deserialize<List<RecentVirtualSetRecord>>(File.ReadAllText(_recentPath), JsonOptions) ?? [];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return [];
    }

    public void Save(IEnumerable<RecentVirtualSetRecord> records)
    {
        // Load never creates the folder, so Save makes it first. Otherwise the first save on a new
        // profile fails.
        Directory.CreateDirectory(Path.GetDirectoryName(_recentPath)!);
        File.WriteAllText(_recentPath, JsonSerializer.Serialize(records.ToList(), JsonOptions));
    }
}
