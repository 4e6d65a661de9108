using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>Persists recent virtual set usage as local JSON.</summary>
public interface IRecentUsageService
{
    /// <summary>Loads usage history.</summary>
    IReadOnlyList<RecentVirtualSetRecord> Load();

    /// <summary>Saves usage history.</summary>
    void Save(IEnumerable<RecentVirtualSetRecord> records);
}
