using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace evvoVel.Controls;

/// <summary>
/// Small WPF helpers for context-menu behavior that must differ from the
/// platform default. Keep framework tree-walking out of application handlers.
/// </summary>
public static class SceneContextMenuInput
{
    /// <summary>
    /// WPF context menus do not run PopupAnimation.None reliably. Keep the
    /// PopupRoot attached to the ContextMenu so MenuItem submenu lookup works,
    /// and only remove the stock opening animation.
    /// </summary>
    public static void DisablePopupAnimation(ContextMenu menu)
    {
        // Only the Popup's animation changes; it is not detached, so submenu lookup through the
        // PopupRoot keeps working.
        if (menu.Parent is Popup popup)
            popup.PopupAnimation = PopupAnimation.None;
    }

    /// <summary>
    /// Clears a closed menu that still owns mouse capture. This happens when a
    /// submenu closes while the pointer is over a MenuItem.
    /// </summary>
    public static void ReleaseClosedMenuCapture(ContextMenu menu)
    {
        // An open menu keeps its capture; only a closed one is cleaned up.
        if (menu.IsOpen) return;

        // Submenus are closed before checking capture because an open submenu can hold the
        // capture.
        CloseSubmenus(menu);
        if (Mouse.Captured is not DependencyObject captured) return;
        // Capture is released when it belongs to the menu, or when no button is down and it sits
        // inside the ListBox that opened the menu, so an active drag is not interrupted.
        if (Owns(menu, captured)
            || (Mouse.LeftButton == MouseButtonState.Released
                && Mouse.RightButton == MouseButtonState.Released
                && Mouse.MiddleButton == MouseButtonState.Released
                && menu.PlacementTarget is ListBox list
                && IsWithin(list, captured)))
        {
            Mouse.Capture(null);
        }
    }

    public static bool IsWithin(DependencyObject owner, DependencyObject element)
    {
        for (DependencyObject? current = element; current != null; current = Parent(current))
        {
            if (ReferenceEquals(current, owner)) return true;
        }
        return false;
    }

    private static void CloseSubmenus(ItemsControl parent)
    {
        for (var index = 0; index < parent.Items.Count; index++)
        {
            // Items not yet generated fall back to the item itself, which counts only if it is a
            // MenuItem.
            if ((parent.ItemContainerGenerator.ContainerFromIndex(index) ?? parent.Items[index])
                is not MenuItem item) continue;

            // Children close before the parent so nested submenus never stay open under a closed
            // parent.
            CloseSubmenus(item);
            item.SetCurrentValue(MenuItem.IsSubmenuOpenProperty, false);
        }
    }

    public static bool Owns(ContextMenu menu, DependencyObject captured)
    {
        for (DependencyObject? current = captured; current != null; current = Parent(current))
        {
            if (ReferenceEquals(current, menu))
                return true;

            // Template parts inside a MenuItem count as owned by the menu when that MenuItem is.
            if (current is FrameworkElement { TemplatedParent: MenuItem templatedParent }
                && Owns(menu, templatedParent))
                return true;
        }
        return false;
    }

    private static DependencyObject? Parent(DependencyObject element)
    {
        // Popups climb to their PlacementTarget, linking menu content back to the element that
        // opened it.
        if (element is Popup popup)
            return popup.PlacementTarget ?? popup.Parent;
        if (element is Visual or System.Windows.Media.Media3D.Visual3D
            && VisualTreeHelper.GetParent(element) is { } parent)
            return parent;
        // Non-visual elements fall back to logical parent, then templated parent, then
        // LogicalTreeHelper.
        return (element as FrameworkElement)?.Parent
            ?? (element as FrameworkElement)?.TemplatedParent
            ?? LogicalTreeHelper.GetParent(element);
    }
}
