/*
 * Data shape for an update manifest: the version on offer, the oldest supported version, a
 * mandatory flag, the download address, the size, the SHA-256 hash and the release notes. No
 * comparison or checking happens here.
 */
namespace evvoVel.Models;

/// <summary>The update manifest published as JSON beside the installer.</summary>
public sealed class SoftwareUpdateManifest
{
    public string Product { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string MinimumSupportedVersion { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public DateTimeOffset PublishedAt { get; set; }
    public List<string> ReleaseNotes { get; set; } = new();
}
