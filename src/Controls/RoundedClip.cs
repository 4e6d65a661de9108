/*
 * An attached Radius property clips any FrameworkElement to a rounded rectangle the size of its
 * current layout. Setting Radius hooks SizeChanged only while the value is positive and unhooks it
 * otherwise. Both the property change and every later resize go through UpdateClip, which writes
 * to the element's Clip property.
 */
using System.Windows;
using System.Windows.Media;

namespace evvoVel.Controls;

/// <summary>
/// Adds reusable rounded outer clipping to WPF elements whose built-in
/// <see cref="UIElement.Clip"/> property is intentionally left unused by callers.
/// </summary>
public static class RoundedClip
{
    /// <summary>Corner radius in device-independent pixels. Zero disables clipping.</summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius",
            typeof(double),
            typeof(RoundedClip),
            new PropertyMetadata(0d, OnRadiusChanged));

    public static double GetRadius(DependencyObject element) =>
        (double)element.GetValue(RadiusProperty);

    public static void SetRadius(DependencyObject element, double value) =>
        element.SetValue(RadiusProperty, value);

    private static void OnRadiusChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        if (sender is not FrameworkElement element) return;

        // The handler is detached first so repeated sets never attach it twice. Changing 8 to 12
        // leaves exactly one handler, and changing back to 0 leaves none.
        element.SizeChanged -= OnSizeChanged;
        if ((double)args.NewValue > 0)
            element.SizeChanged += OnSizeChanged;

        UpdateClip(element);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs args) =>
        UpdateClip((FrameworkElement)sender);

    private static void UpdateClip(FrameworkElement element)
    {
        var radius = GetRadius(element);
        // A zero or negative radius, or an element not yet laid out (ActualWidth 0), clears Clip
        // entirely. This also removes any clip set elsewhere.
        if (radius <= 0 || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            element.Clip = null;
            return;
        }

        var rect = new Rect(0, 0, element.ActualWidth, element.ActualHeight);
        // An unfrozen geometry is updated in place. A frozen one cannot be modified, so a new
        // geometry replaces it.
        if (element.Clip is RectangleGeometry geometry && !geometry.IsFrozen)
        {
            geometry.Rect = rect;
            geometry.RadiusX = radius;
            geometry.RadiusY = radius;
            return;
        }

        element.Clip = new RectangleGeometry(rect, radius, radius);
    }
}
