namespace evvoVel.Models;

/// <summary>Kind of item displayed in the left sidebar category list.</summary>
public enum SidebarListItemKind
{
    /// <summary>Regular category item.</summary>
    Category,
    /// <summary>Fixed quick-tag header action.</summary>
    QuickTag
}
