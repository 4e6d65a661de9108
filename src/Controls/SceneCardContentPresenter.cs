using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace evvoVel.Controls;

/// <summary>
/// Lets <see cref="SceneCardSurface"/> provide the same outer clip to preview
/// images and every inner overlay managed by the ControlTemplate.
/// </summary>
public sealed class SceneCardContentPresenter : ContentPresenter
{
    /// <summary>
    /// Suppressing the default layout clip lets overlays reach the surface's rounded edge.
    /// </summary>
    protected override Geometry? GetLayoutClip(Size layoutSlotSize) =>
        ClipToBounds ? base.GetLayoutClip(layoutSlotSize) : null;
}
