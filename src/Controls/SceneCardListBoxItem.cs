using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace evvoVel.Controls;

/// <summary>
/// ListBoxItem owned by <see cref="SceneCardListBox"/>. The custom control
/// template receives the exact layout slot, which lets the item and its scene
/// card share one rounded outer clip.
/// </summary>
public sealed class SceneCardListBoxItem : ListBoxItem
{
    /// <summary>
    /// With ClipToBounds off no layout clip is returned, so the rounded outer clip alone shapes the
    /// item.
    /// </summary>
    protected override Geometry? GetLayoutClip(Size layoutSlotSize) =>
        ClipToBounds ? base.GetLayoutClip(layoutSlotSize) : null;
}
