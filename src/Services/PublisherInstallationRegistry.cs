using System.IO;

namespace evvoVel.Services;

/// <summary>
/// Tells the packages the installer put in place from those the user added. The installer puts
/// the publisher's scene packages in SceneTemplates, inside the install directory or beside it;
/// the uninstaller keeps that folder.
/// </summary>
public static class PublisherInstallationRegistry
{
    private const string SceneTemplatesDirectoryName = "SceneTemplates";

    public static bool IsPublisherInstalledPackage(string packagePath)
    {
        var appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(packagePath);
        return new[] { appDirectory, Path.GetDirectoryName(appDirectory) }
            .Where(directory => !string.IsNullOrEmpty(directory))
            .Select(directory => Path.Combine(directory!, SceneTemplatesDirectoryName) + Path.DirectorySeparatorChar)
            .Any(root => fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }
}
