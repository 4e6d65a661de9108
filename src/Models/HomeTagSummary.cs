/*
 * A tag name with its scene count, which CountText formats as the count followed by 个场景.
 */
namespace evvoVel.Models;

public sealed class HomeTagSummary
{
    public string Name { get; set; } = string.Empty;

    public int SceneCount { get; set; }

    public string CountText => $"{SceneCount} 个场景";
}
