/*
 * Draws a vector icon by loading an SVG from the application's component resources, reading its
 * viewBox and path data, and building a Canvas of Path shapes painted with the Foreground brush.
 * Draw runs once from the constructor and again whenever Icon or Foreground changes through the
 * shared Redraw callback, and each run replaces Child with a new Canvas. The root fill attribute
 * decides whether every path is filled or stroked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Linq;

namespace evvoVel.Controls;

/// <summary>
/// Renders SVG files from Resources/Icons with the Foreground brush as fill or stroke.
/// The XML is parsed on demand.
/// </summary>
public sealed class PremiumSvgIcon : Viewbox
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(string),
            typeof(PremiumSvgIcon),
            new PropertyMetadata("my-premium", Redraw));

    /// <summary>
    /// The brush is assigned to each Path only inside Draw, so a new Foreground needs a full redraw
    /// to reach the shapes.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(
            nameof(Foreground),
            typeof(Brush),
            typeof(PremiumSvgIcon),
            new PropertyMetadata(Brushes.Black, Redraw));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Drawing here shows the default icon before any binding sets Icon.
    /// </summary>
    public PremiumSvgIcon()
    {
        // Uniform keeps the viewBox aspect ratio when the Canvas is scaled to the available space.
        Stretch = Stretch.Uniform;
        Draw();
    }

    private static void Redraw(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((PremiumSvgIcon)sender).Draw();
    }

    private void Draw()
    {
        // Only these two names pass through. Any other value, including null, renders
        // "my-premium", so Icon="settings" shows the default icon.
        var iconName = Icon == "download-scene" || Icon == "portrait-scene" ? Icon : "my-premium";
        var resource = Application.GetResourceStream(new Uri(
            $"/calneRel Virtual Set Manager;component/Resources/Icons/{iconName}.svg",
            UriKind.Relative));
        // When the lookup yields null, Draw returns and the previous Child stays in place.
        if (resource == null) return;

        using var stream = resource.Stream;
        // With DTD processing prohibited, a document containing a DOCTYPE makes Load throw instead
        // of being parsed, and no external references are resolved.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null!
        });
        var document = XDocument.Load(reader);
        // Only parts [2] and [3] (width and height) size the Canvas, so "0 0 32 32" gives a 32×32
        // canvas. Without a viewBox the size is 24×24.
        var viewBoxParts = ((string?)document.Root?.Attribute("viewBox") ?? "0 0 24 24")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.Parse(value, CultureInfo.InvariantCulture))
            .ToArray();
        // A missing fill or any value other than "none" fills the paths. fill="none" strokes them
        // at thickness 1.6 with round joins and caps.
        var filled = (string?)document.Root?.Attribute("fill") != "none";
        var canvas = new Canvas
        {
            Width = viewBoxParts[2],
            Height = viewBoxParts[3]
        };

        // Matching on LocalName lets namespaced SVG path elements match. Other shape elements are
        // not drawn.
        foreach (var element in document.Descendants().Where(element => element.Name.LocalName == "path"))
        {
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse((string?)element.Attribute("d") ?? ""),
                Fill = filled ? Foreground : null,
                Stroke = filled ? null : Foreground,
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
        Child = canvas;
    }
}
