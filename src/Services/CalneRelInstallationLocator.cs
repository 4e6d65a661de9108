namespace evvoVel.Services;

/// <summary>
/// Finds the calneRel executable: the configured path when it exists, otherwise the usual install
/// folders under Program Files.
/// </summary>
public sealed class CalneRelInstallationLocator
{
    private static readonly string[] ExecutableNames = ["calneRel64.exe", "calneRel.exe"];

    public string? FindExecutable(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }

        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        // The same folders, in the same order, as CalneRelVirtualSetsLocator checks for VirtualSets.
        var folders = new[]
        {
            Path.Combine(programFilesX86, "calneRel"),
            Path.Combine(programFiles, "calneRel"),
            Path.Combine(programFilesX86, "calneRel64"),
            Path.Combine(programFiles, "calneRel64")
        };

        return folders
            .SelectMany(folder => ExecutableNames.Select(name => Path.Combine(folder, name)))
            .FirstOrDefault(File.Exists);
    }
}
