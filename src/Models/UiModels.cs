namespace evvoVel.Models;

public sealed class NavigationItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string IconGlyph { get; set; } = string.Empty;
}

/// <summary>One line of the log console and the log file.</summary>
public sealed class LogEntry
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    public string DisplayText => $"[{Timestamp:HH:mm:ss}] {Level}: {Message}";
}

/// <summary>Per-scene category and tags kept in scene-meta.json.</summary>
public sealed class SceneMetaRecord
{
    public string Name { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string? Category { get; set; }
    public List<string> Tags { get; set; } = new();
}

/// <summary>The icon names of sidebar categories; each matches a SidebarListItem glyph constant.</summary>
public enum SidebarCategoryIcon
{
    CategoryAll,
    CategoryCube,
    CategoryConference,
    CategoryVirtualConference,
    CategoryNews,
    CategorySports,
    CategoryEcommerce,
    CategoryCampusRecruiting,
    CategoryDouyinEducation,
    CategoryOutdoorSpecial,
    CategoryLiveConnection,
    CategoryInterview,
    CategoryPremiumCourse,
    MaterialAll
}
