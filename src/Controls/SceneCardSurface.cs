using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace evvoVel.Controls;

/// <summary>
/// Clips a scene card to the exact layout slot supplied by WPF.
/// </summary>
public sealed class SceneCardSurface : Grid
{
    /// <summary>
    /// Returns no layout clip unless ClipToBounds is set, leaving the card's own clip in charge.
    /// </summary>
    protected override Geometry? GetLayoutClip(Size layoutSlotSize) =>
        ClipToBounds ? base.GetLayoutClip(layoutSlotSize) : null;
}
