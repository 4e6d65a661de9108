/*
 * Two WPF elements for set cards. CardHoverShadow paints a soft shadow as 28 nested,
 * semi-transparent rounded rectangles inside a 15-pixel inset of its own bounds, moved down by
 * VerticalOffset. Their combined opacity follows a Gaussian falloff capped by Strength.
 * PortraitSceneBackdrop shows a blurred, desaturated 96×54 landscape crop of a bitmap InputSource,
 * but only while it is loaded and IsPortrait is true. It builds that image on a thread-pool task
 * and shares the task per input bitmap through a weak cache, and a generation counter throws away
 * results from refreshes that have since been replaced.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace evvoVel.Controls;

public sealed class CardHoverShadow : FrameworkElement
{
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Brush), typeof(CardHoverShadow),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrengthProperty =
        DependencyProperty.Register(nameof(Strength), typeof(double), typeof(CardHoverShadow),
            new FrameworkPropertyMetadata(0.13, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty VerticalOffsetProperty =
        DependencyProperty.Register(nameof(VerticalOffset), typeof(double), typeof(CardHoverShadow),
            new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Tint
    {
        get => (Brush)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public double Strength
    {
        get => (double)GetValue(StrengthProperty);
        set => SetValue(StrengthProperty, value);
    }

    public double VerticalOffset
    {
        get => (double)GetValue(VerticalOffsetProperty);
        set => SetValue(VerticalOffsetProperty, value);
    }

    /// <summary>
    /// Returning null removes the default layout clip, so the shadow is not cut at the layout slot
    /// unless ClipToBounds is set.
    /// </summary>
    protected override Geometry GetLayoutClip(Size layoutSlotSize)
    {
        return ClipToBounds ? base.GetLayoutClip(layoutSlotSize) : null;
    }

    /// <summary>
    /// The shadow geometry comes from ActualWidth and ActualHeight, so every resize redraws it.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // The 15-pixel inset on each side leaves room for the spread of up to 10 pixels. A 200×100
        // element gets a 170×70 base rectangle, and one under 30 pixels in either direction draws
        // nothing.
        var width = ActualWidth - 30;
        var height = ActualHeight - 30;
        if (width <= 0 || height <= 0) return;

        var baseRect = new Rect(15, 15 + VerticalOffset, width, height);
        double previous = 0;
        // Layers run from the outermost, at spread 10, to the innermost, at spread 0. Each smaller
        // layer lies on top of all the larger ones.
        for (var index = 0; index < 28; index++)
        {
            // Spread falls linearly: index 0 gives 10.0 and index 27 gives 0.0.
            var distance = 10.0 * (27 - index) / 27;
            // This is the total opacity wanted at this spread. With the default 0.13 it is about
            // 0.0057 at spread 10 and 0.13 at spread 0. The clamp below 1 keeps the divisor on the
            // next opacity step positive.
            var cumulative = Math.Clamp(Strength, 0, 0.9) * Math.Exp(-distance * distance / 32);
            var rect = baseRect;
            rect.Inflate(distance, distance);
            // Painting opacity a over coverage p gives 1-(1-p)(1-a), so this a brings the total to
            // exactly cumulative. For example, p=0.05 and c=0.13 give a≈0.084.
            drawingContext.PushOpacity((cumulative - previous) / (1 - previous));
            // The corner radius grows with the spread, from 10 at the base to 20 at the outermost
            // layer.
            drawingContext.DrawRoundedRectangle(Tint, null, rect, 10 + distance, 10 + distance);
            drawingContext.Pop();
            previous = cumulative;
        }
    }
}

public sealed class PortraitSceneBackdrop : Image
{
    public static readonly DependencyProperty InputSourceProperty =
        DependencyProperty.Register(nameof(InputSource), typeof(ImageSource), typeof(PortraitSceneBackdrop),
            new PropertyMetadata(null, OnInputChanged));

    public static readonly DependencyProperty IsPortraitProperty =
        DependencyProperty.Register(nameof(IsPortrait), typeof(bool), typeof(PortraitSceneBackdrop),
            new PropertyMetadata(false, OnInputChanged));

    /// <summary>
    /// The cache is keyed weakly by bitmap instance. Lazy makes sure only one task is created per
    /// bitmap. A failed task stays cached, so later refreshes of the same bitmap see the same
    /// exception.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, Lazy<Task<BitmapSource>>> Cache = new();
    /// <summary>
    /// This is the still-downloading image whose DownloadCompleted handler is attached. There is at
    /// most one at a time.
    /// </summary>
    private BitmapImage? _pendingDownload;
    /// <summary>
    /// Each refresh and each unload increments this. A pending await only applies its result if its
    /// captured value is still current.
    /// </summary>
    private int _generation;

    public PortraitSceneBackdrop()
    {
        Stretch = Stretch.UniformToFill;
        IsHitTestVisible = false;
        // Refresh does nothing until IsLoaded is true, so loading has to start it again.
        Loaded += (_, _) => Refresh();
        Unloaded += (_, _) =>
        {
            // Bumping the generation stops an in-flight background from being shown after unload.
            _generation++;
            DetachDownload();
            Source = null;
        };
    }

    public ImageSource? InputSource
    {
        get => (ImageSource?)GetValue(InputSourceProperty);
        set => SetValue(InputSourceProperty, value);
    }

    public bool IsPortrait
    {
        get => (bool)GetValue(IsPortraitProperty);
        set => SetValue(IsPortraitProperty, value);
    }

    private static void OnInputChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((PortraitSceneBackdrop)sender).Refresh();
    }

    private void DetachDownload()
    {
        if (_pendingDownload is null)
        {
            return;
        }

        _pendingDownload.DownloadCompleted -= OnDownloadCompleted;
        _pendingDownload = null;
    }

    private void OnDownloadCompleted(object? sender, EventArgs args)
    {
        Refresh();
    }

    private async void Refresh()
    {
        var generation = ++_generation;
        DetachDownload();
        // Clearing first means a stale backdrop never stays up while a new one is computed or when
        // the conditions below fail.
        Source = null;

        if (!IsLoaded || !IsPortrait || InputSource is not BitmapSource input)
        {
            return;
        }

        // A downloading BitmapImage has no pixels yet. When the download completes, Refresh runs
        // again and rechecks every condition.
        if (input is BitmapImage { IsDownloading: true } downloading)
        {
            _pendingDownload = downloading;
            downloading.DownloadCompleted += OnDownloadCompleted;
            return;
        }

        try
        {
            // The worker task reads the bitmap off the UI thread, which needs it frozen. A bitmap
            // that cannot be frozen gets no backdrop.
            if (!input.IsFrozen)
            {
                if (!input.CanFreeze)
                {
                    return;
                }

                input.Freeze();
            }
            // The first call to .Value starts CreateBackground on the thread pool. Later refreshes
            // of the same bitmap await the same task, and a null result leaves Source empty.
            var background = await Cache.GetValue(input, bitmap => new Lazy<Task<BitmapSource>>(() =>
                Task.Run(() => CreateBackground(bitmap)))).Value;

            // The check is repeated after the await because the control may have refreshed,
            // unloaded or left portrait mode in the meantime.
            if (generation == _generation && IsLoaded && IsPortrait)
            {
                Source = background;
            }
        }
        catch
        {
            // An exception only clears Source if no newer refresh has taken over.
            if (generation == _generation)
            {
                Source = null;
            }
        }
    }

    internal static BitmapSource? CreateBackground(BitmapSource input)
    {
        if (input.PixelWidth <= 0 || input.PixelHeight <= 0)
        {
            return null;
        }

        // This center-crops to 96:54 using integer arithmetic. For 1080×1920,
        // cropWidth=min(1080,3413)=1080 and cropHeight=min(1920,607)=607, taken from y=656.
        // Max(1,…) keeps tiny images at a size of at least 1.
        var cropWidth = Math.Min(input.PixelWidth, Math.Max(1, input.PixelHeight * 96 / 54));
        var cropHeight = Math.Min(input.PixelHeight, Math.Max(1, input.PixelWidth * 54 / 96));
        var cropped = new CroppedBitmap(
            input,
            new Int32Rect((input.PixelWidth - cropWidth) / 2, (input.PixelHeight - cropHeight) / 2,
                cropWidth, cropHeight));
        // The scale factors bring the crop to exactly 96×54, for example 96/1080 by 54/607.
        var scaled = new TransformedBitmap(cropped, new ScaleTransform(96.0 / cropWidth, 54.0 / cropHeight));
        // Bgra32 lays each pixel out as four bytes in the order B, G, R, A, which the loops below
        // rely on.
        var converted = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);

        // The buffer is 96×54×4 = 20736 bytes with a 384-byte stride.
        var pixels = new byte[96 * 54 * 4];
        converted.CopyPixels(new Int32Rect(0, 0, 96, 54), pixels, 96 * 4, 0);
        for (var index = 0; index < pixels.Length; index += 4)
        {
            // Each color channel moves two-thirds of the way toward the pixel's gray average, and
            // alpha is left as it is. B=30, G=90, R=210 give an average of 110, so R becomes
            // (210+220)/3=143.
            var average = (pixels[index] + pixels[index + 1] + pixels[index + 2]) / 3;
            for (var channel = 0; channel < 3; channel++)
            {
                pixels[index + channel] = (byte)((pixels[index + channel] + average * 2) / 3);
            }
        }

        // Three horizontal-then-vertical box blur passes come close to a Gaussian blur.
        for (var pass = 0; pass < 3; pass++)
        {
            pixels = Blur(pixels, 96, 54, horizontal: true);
            pixels = Blur(pixels, 96, 54, horizontal: false);
        }

        // The image is 96×54 pixels at 96 DPI, and UniformToFill stretches it over the control.
        // Freezing lets the result cross from the worker thread to the UI thread.
        var result = BitmapSource.Create(96, 54, 96, 96, PixelFormats.Bgra32, null, pixels, 96 * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// This is a 13-tap box filter with radius 6 along one axis, applied to all four channels.
    /// Samples past an edge are clamped to the border pixel.
    /// </summary>
    private static byte[] Blur(byte[] input, int width, int height, bool horizontal)
    {
        var output = new byte[input.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                for (var channel = 0; channel < 4; channel++)
                {
                    var total = 0;
                    for (var sample = -6; sample <= 6; sample++)
                    {
                        var sampleX = horizontal ? Math.Clamp(x + sample, 0, width - 1) : x;
                        var sampleY = horizontal ? y : Math.Clamp(y + sample, 0, height - 1);
                        total += input[(sampleY * width + sampleX) * 4 + channel];
                    }
                    // Integer division truncates. The largest possible total, 13×255, fits easily
                    // in an int.
                    output[(y * width + x) * 4 + channel] = (byte)(total / 13);
                }
            }
        }
        return output;
    }
}
