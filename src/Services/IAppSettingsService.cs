using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>Persists user settings as local JSON.</summary>
public interface IAppSettingsService
{
    /// <summary>
    /// Returns the stored user settings.
    /// </summary>
    AppSettings Load();
    /// <summary>
    /// Writes the whole settings object as local JSON.
    /// </summary>
    void Save(AppSettings settings);
}
