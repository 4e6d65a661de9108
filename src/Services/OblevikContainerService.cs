using System.IO;

namespace evvoVel.Services;

/// <summary>
/// Opens .oblevik category containers. A container is a ZIP archive: the root entry
/// manifest.json describes the category and its scenes, and every other file entry is a file of
/// the container, stored under its path relative to the container root.
/// </summary>
public sealed class OblevikContainerService
{
    /// <summary>
    /// Throws when the file is not a ZIP archive or has no readable manifest; callers catch.
    /// </summary>
    public OblevikReader Open(string path) => new(path);
}

/// <summary>
/// The manifest.json entry of a container, in System.Text.Json's default form (PascalCase names).
/// </summary>
public sealed class OblevikManifest
{
    public string CategoryName { get; set; } = string.Empty;

    public List<OblevikManifestScene> Scenes { get; set; } = new();
}

public sealed class OblevikManifestScene
{
    /// <summary>
    /// The scene folder inside the container, with either slash style.
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;

    public string? Resolution { get; set; }

    public long TotalBytes { get; set; }
}

public sealed class OblevikFileEntry
{
    public string Path { get; init; } = string.Empty;

    public long Length { get; init; }

    public FileAttributes Attributes { get; init; }

    public DateTime CreationTimeUtc { get; init; }

    public DateTime LastWriteTimeUtc { get; init; }
}
