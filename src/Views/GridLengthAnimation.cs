using System.Windows;
using System.Windows.Media.Animation;

namespace evvoVel.Views;

/// <summary>
/// Animates a GridLength, such as ColumnDefinition.Width, from From to To in the unit of To.
/// WPF has no built-in animation for GridLength.
/// </summary>
public sealed class GridLengthAnimation : AnimationTimeline
{
    // Dependency properties, so the values survive the Clone and Freeze that BeginAnimation does.
    public static readonly DependencyProperty FromProperty =
        DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation));

    public static readonly DependencyProperty ToProperty =
        DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation));

    public static readonly DependencyProperty EasingFunctionProperty =
        DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation));

    public GridLength From
    {
        get => (GridLength)GetValue(FromProperty);
        set => SetValue(FromProperty, value);
    }

    public GridLength To
    {
        get => (GridLength)GetValue(ToProperty);
        set => SetValue(ToProperty, value);
    }

    public IEasingFunction? EasingFunction
    {
        get => (IEasingFunction?)GetValue(EasingFunctionProperty);
        set => SetValue(EasingFunctionProperty, value);
    }

    public override Type TargetPropertyType => typeof(GridLength);

    public override object GetCurrentValue(
        object defaultOriginValue,
        object defaultDestinationValue,
        AnimationClock animationClock)
    {
        var progress = animationClock.CurrentProgress ?? 0;
        if (EasingFunction is not null)
        {
            progress = EasingFunction.Ease(progress);
        }

        var from = From.Value;
        var to = To.Value;
        return new GridLength(from + (to - from) * progress, To.GridUnitType);
    }

    protected override Freezable CreateInstanceCore() => new GridLengthAnimation();
}
