namespace evvoVel.Models;

/// <summary>Sort order for the virtual set list.</summary>
public enum VirtualSetSortMode
{
    /// <summary>Sort by display name.</summary>
    Name,

    /// <summary>Sort by latest use time.</summary>
    RecentUse,

    /// <summary>Show favorites first.</summary>
    FavoriteFirst
}
