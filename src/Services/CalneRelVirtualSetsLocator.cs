/*
 * Static lookups for calneRel's VirtualSets folder and for set folders inside it. A folder counts
 * as a virtual set when it holds config.xml or any other top-level XML file.
 * GetInstalledVirtualSetsRoot probes the disk afresh on each call, including the calls made by the
 * scan-path and resolve helpers.
 */
using evvoVel.Helpers;

namespace evvoVel.Services;

public static class CalneRelVirtualSetsLocator
{
    public const string DefaultLibraryPath = @"D:\evvoVel";

    public static string? GetInstalledVirtualSetsRoot()
    {
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        // Candidates are tried in this order, with 32-bit Program Files first, and the first
        // existing one wins; only after all four fail is the folder beside the located executable
        // tried.
        var known = new[]
        {
            Path.Combine(programFilesX86, "calneRel", "VirtualSets"),
            Path.Combine(programFiles, "calneRel", "VirtualSets"),
            Path.Combine(programFilesX86, "calneRel64", "VirtualSets"),
            Path.Combine(programFiles, "calneRel64", "VirtualSets")
        };

        var found = known.FirstOrDefault(Directory.Exists);
        if (found is not null)
        {
            return found;
        }

        var executable = new CalneRelInstallationLocator().FindExecutable(null);
        var installDirectory = string.IsNullOrWhiteSpace(executable) ? null : Path.GetDirectoryName(executable);
        if (!string.IsNullOrWhiteSpace(installDirectory))
        {
            var sibling = Path.Combine(installDirectory, "VirtualSets");
            if (Directory.Exists(sibling))
            {
                return sibling;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the fixed default library path if it exists, then the installed root, and otherwise
    /// still returns the default path, so the result is never null.
    /// </summary>
    public static string? GetPreferredScanPath()
    {
        if (Directory.Exists(DefaultLibraryPath))
        {
            return DefaultLibraryPath;
        }

        var installedRoot = GetInstalledVirtualSetsRoot();
        return installedRoot ?? DefaultLibraryPath;
    }

    public static string? ResolveInstalledVirtualSetFolder(string virtualSetName, string? folderPathHint = null)
    {
        var installedRoot = GetInstalledVirtualSetsRoot();
        if (installedRoot is null || !Directory.Exists(installedRoot))
        {
            return null;
        }

        // A hint is used only if it exists, is a virtual set and has a last folder name equivalent
        // to the requested name; it need not lie under the installed root.
        if (!string.IsNullOrWhiteSpace(folderPathHint))
        {
            if (Directory.Exists(folderPathHint) && IsVirtualSetFolder(folderPathHint))
            {
                var hintName = Path.GetFileName(folderPathHint.TrimEnd(Path.DirectorySeparatorChar));
                if (VirtualSetNameNormalizer.AreEquivalent(hintName, virtualSetName))
                {
                    return folderPathHint;
                }
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(installedRoot))
        {
            if (VirtualSetNameNormalizer.AreEquivalent(Path.GetFileName(directory), virtualSetName))
            {
                return directory;
            }
        }

        // The ContainsEquivalent pass runs only when no folder matched with AreEquivalent, so an
        // AreEquivalent match wins regardless of enumeration order.
        foreach (var directory in Directory.EnumerateDirectories(installedRoot))
        {
            var folderName = Path.GetFileName(directory);
            if (VirtualSetNameNormalizer.ContainsEquivalent(folderName, virtualSetName))
            {
                return directory;
            }
        }

        return null;
    }

    public static string? GetConfigXmlPath(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            return null;
        }

        var preferred = Path.Combine(folderPath, "config.xml");
        if (File.Exists(preferred))
        {
            return preferred;
        }

        // Without config.xml, the first XML by case-insensitive file name is taken, for example
        // a.xml before B.xml; subfolders are not searched.
        return Directory.GetFiles(folderPath, "*.xml", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    public static bool IsVirtualSetFolder(string folderPath)
    {
        return GetConfigXmlPath(folderPath) is not null;
    }
}
