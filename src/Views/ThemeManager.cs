using System.Windows;
using System.Windows.Media;

namespace evvoVel.Views;

/// <summary>
/// Switches the application between the light and dark themes. App.xaml holds the light brushes;
/// every view looks them up with DynamicResource, so replacing the entries in
/// Application.Current.Resources repaints open windows at once.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Light and dark colour of each brush key. Accent, error and success are the same in both
    /// themes.
    /// </summary>
    private static readonly (string Key, Color Light, Color Dark)[] BrushColors =
    {
        ("Brush.Accent", Color.FromRgb(0x4A, 0x6C, 0xF7), Color.FromRgb(0x4A, 0x6C, 0xF7)),
        ("Brush.BgElevated", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x1F, 0x26, 0x2F)),
        ("Brush.Border", Color.FromRgb(0xEA, 0xEC, 0xF0), Color.FromRgb(0x3D, 0x48, 0x56)),
        ("Brush.TextPrimary", Color.FromRgb(0x1D, 0x29, 0x39), Color.FromRgb(0xF5, 0xF7, 0xFA)),
        ("Brush.TextMuted", Color.FromRgb(0x66, 0x70, 0x85), Color.FromRgb(0x98, 0xA2, 0xB3)),
        ("Brush.Error", Color.FromRgb(0xF0, 0x44, 0x38), Color.FromRgb(0xF0, 0x44, 0x38)),
        ("Brush.Warning", Color.FromRgb(0xB4, 0x53, 0x09), Color.FromRgb(0xF7, 0x90, 0x09)),
        ("Brush.Success", Color.FromRgb(0x12, 0xB7, 0x6A), Color.FromRgb(0x12, 0xB7, 0x6A)),
        ("Brush.Selection", Color.FromRgb(0xE8, 0xED, 0xFF), Color.FromRgb(0x2D, 0x37, 0x43))
    };

    public static void ApplyTheme(bool darkTheme)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        foreach (var (key, light, dark) in BrushColors)
        {
            var brush = new SolidColorBrush(darkTheme ? dark : light);
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
