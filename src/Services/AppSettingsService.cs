/*
 * Loads and saves settings as indented JSON at a fixed file or at a path passed in. Load matches
 * property names regardless of case. Save creates the folder first and lets its own I/O errors
 * reach the caller.
 */
using System.Text.Json;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// Keeps <see cref="AppSettings"/> as JSON in the program's local data folder. A missing or
/// unreadable file gives the defaults of <see cref="AppSettings"/>.
/// </summary>
public sealed class AppSettingsService : IAppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static readonly string DefaultSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeEnvironment.LocalDataDirectoryName,
        "settings.json");

    private readonly string _settingsPath;

    public AppSettingsService(string? settingsPath = null)
    {
        // A blank string counts as no path and selects the default file.
        _settingsPath = string.IsNullOrWhiteSpace(settingsPath) ? DefaultSettingsPath : settingsPath;
    }

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                // A file holding the JSON literal null deserializes to null, which also gives a
                // fresh AppSettings.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        // Creating the folder first lets the first save succeed where the folder does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
