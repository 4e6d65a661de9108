/*
 * Maps sidebar icon names to eight small path-markup shapes. The first request for a name parses
 * its shape into a Geometry, freezes it and caches it under a lock, so later requests for that
 * name get the same shared instance. Names compare without regard to case in both tables. A blank
 * name, and any name not in the table, gets the cube shape.
 */
using System.Windows.Media;

namespace evvoVel.Models;

/// <summary>A plain 16×16 vector shape for each sidebar icon glyph.</summary>
public static class SidebarIconGeometryProvider
{
    private const string Cube = "M8,1 L15,4.5 L15,11.5 L8,15 L1,11.5 L1,4.5 Z M1,4.5 L8,8 L15,4.5 M8,8 L8,15";
    private const string Grid = "M1,1 H7 V7 H1 Z M9,1 H15 V7 H9 Z M1,9 H7 V15 H1 Z M9,9 H15 V15 H9 Z";
    private const string Screen = "M1,2 H15 V11 H1 Z M5,14 H11 M8,11 V14";
    /// <summary>
    /// The arc ends at 7.99 rather than 8 because an arc whose start and end points are equal is
    /// not drawn; the tiny gap gives a nearly full circle for the head.
    /// </summary>
    private const string Person = "M8,2 A3,3 0 1 1 7.99,2 Z M2,15 C2,10 14,10 14,15 Z";
    private const string Star = "M8,1 L10,6 L15,6 L11,9 L12.5,14.5 L8,11.5 L3.5,14.5 L5,9 L1,6 L6,6 Z";
    private const string Folder = "M1,3 H6 L8,5 H15 V14 H1 Z";
    private const string Play = "M2,2 H14 V14 H2 Z M6,5 L11,8 L6,11 Z";
    private const string Picture = "M1,2 H15 V14 H1 Z M3,12 L6,8 L9,11 L11,9 L13,12 Z";

    /// <summary>
    /// Several glyphs share one shape string, for example four conference-style glyphs all use
    /// Screen.
    /// </summary>
    private static readonly Dictionary<string, string> PathData = new(StringComparer.OrdinalIgnoreCase)
    {
        [SidebarListItem.CategoryAllIconGlyph] = Grid,
        [SidebarListItem.CategoryCubeIconGlyph] = Cube,
        [SidebarListItem.CategoryConferenceIconGlyph] = Screen,
        [SidebarListItem.CategoryVirtualConferenceIconGlyph] = Screen,
        [SidebarListItem.CategoryNewsIconGlyph] = Screen,
        [SidebarListItem.CategoryLiveConnectionIconGlyph] = Screen,
        [SidebarListItem.CategoryInterviewIconGlyph] = Person,
        [SidebarListItem.CategoryCampusIconGlyph] = Person,
        [SidebarListItem.CategoryCampusRecruitingIconGlyph] = Person,
        [SidebarListItem.CategoryPremiumCourseIconGlyph] = Star,
        [SidebarListItem.CategoryFavoriteIconGlyph] = Star,
        [SidebarListItem.MaterialAllIconGlyph] = Grid,
        [SidebarListItem.MaterialFolderIconGlyph] = Folder,
        [SidebarListItem.MaterialVideoIconGlyph] = Play,
        [SidebarListItem.MaterialBackgroundIconGlyph] = Picture,
        [SidebarListItem.CategoryOutdoorIconGlyph] = Picture,
        [SidebarListItem.CategoryOutdoorSpecialIconGlyph] = Picture,
        [SidebarListItem.CategoryDouyinEducationIconGlyph] = Play,
        [SidebarListItem.CategoryEcommerceIconGlyph] = Play
    };

    private static readonly Dictionary<string, Geometry> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Glyphs without a shape of their own (sports, festival, ...) get the cube.</summary>
    public static Geometry? Get(string? iconGlyph)
    {
        var key = string.IsNullOrWhiteSpace(iconGlyph) ? SidebarListItem.CategoryCubeIconGlyph : iconGlyph;
        // The lock makes the lookup, parse and insert one step, because a plain Dictionary does
        // not support concurrent writers.
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var geometry))
            {
                // An unknown name still gets its own cache entry, so two unknown names give two
                // separately parsed cube geometries.
                geometry = Geometry.Parse(PathData.GetValueOrDefault(key, Cube));
                // A frozen geometry is read-only and can be used from threads other than the one
                // that parsed it.
                geometry.Freeze();
                Cache[key] = geometry;
            }

            return geometry;
        }
    }
}
