/*
 * Describes one scene offered in the cloud catalog: its identity, category, version, file name,
 * size as a long, permission text, SHA-256 text and optional preview URL.
 */
namespace evvoVel.Models;

public sealed class CloudSceneInfo
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Permission { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public string? PreviewUrl { get; set; }

    public bool IsPremiumScene { get; set; }

    public bool IsHot { get; set; }
}
