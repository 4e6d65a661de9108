using System.Windows;
using System.Windows.Controls;

namespace evvoVel.Controls;

/// <summary>
/// ListBox that owns its item containers. Keeping the generic WPF container
/// out of the control template lets us attach an exact-bounds layout clip.
/// </summary>
public sealed class SceneCardListBox : ListBox
{
    /// <summary>
    /// Every generated container is a SceneCardListBoxItem so its layout clip override applies.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => new SceneCardListBoxItem();
}
