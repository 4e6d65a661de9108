/*
 * Shows a card asking the user to start calneRel, fading and scaling it in on load and fading it
 * out on close. Start awaits the injected delegate and finishes only on true. A false result or an
 * exception leaves the dialog open with a status message and the button enabled again. Cancel and
 * Escape finish with a false result. Every finish goes through CompleteAsync, which records Result
 * once, fades out, raises CloseRequested and, when the dialog is an owned window's content, sets
 * DialogResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace evvoVel.Views.Dialog;

public partial class CalnerelNotRunningDialog
{
    /// <summary>
    /// _isBusy blocks re-entry while a start attempt is awaited, and _isCompleted turns every later
    /// click or key into a no-op once a result is recorded.
    /// </summary>
    private bool _isBusy;
    private bool _isCompleted;

    /// <summary>
    /// startCalnerelAsync is awaited on each Start click and should report whether the connection
    /// succeeded.
    /// </summary>
    public CalnerelNotRunningDialog(Func<Task<bool>> startCalnerelAsync)
    {
        InitializeComponent();
        StartCalnerelAsync = startCalnerelAsync;
        Focusable = true;
    }

    public Func<Task<bool>> StartCalnerelAsync { get; }
    /// <summary>
    /// Defaults to a not-started result, so a host reading it after any close without Start success
    /// sees false.
    /// </summary>
    public CalnerelNotRunningDialogResult Result { get; private set; } = new(false);

    public event EventHandler? CloseRequested;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Focus();

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        var scaleX = new DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Clone gives the Y animation the same range and easing, and only its Completed handler
        // clears the animations.
        var scaleY = scaleX.Clone();
        scaleY.Completed += (_, _) =>
        {
            // Removing the animations and assigning local values leaves the card at full opacity
            // with no scale, so the later fade-out starts from 1.
            RootCard.BeginAnimation(OpacityProperty, null);
            RootCard.Opacity = 1;
            CardScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
            CardScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
            RootCard.RenderTransform = System.Windows.Media.Transform.Identity;
        };

        RootCard.BeginAnimation(OpacityProperty, fadeIn);
        CardScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleX);
        CardScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleY);
    }

    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _isCompleted)
        {
            return;
        }

        // The button is disabled before the await so the attempt cannot be started twice from the
        // UI.
        _isBusy = true;
        StartButton.IsEnabled = false;
        StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x6D, 0x7D, 0x99));
        StatusTextBlock.Text = "正在启动 calneRel，并等待 HTTP API 连接…";
        StatusTextBlock.Visibility = Visibility.Visible;

        try
        {
            var started = await StartCalnerelAsync();
            if (started)
            {
                await CompleteAsync(true);
            }
            else
            {
                // A false return keeps the dialog open so the user can retry.
                StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xB4, 0x53, 0x09));
                StatusTextBlock.Text = "未能连接 calneRel，请确认安装路径及 Web Controller（127.0.0.1:8088）后重试。";
            }
        }
        catch (Exception ex)
        {
            StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xB4, 0x28, 0x37));
            StatusTextBlock.Text = "启动 calneRel 失败：" + ex.Message;
        }
        finally
        {
            _isBusy = false;
            // Once completed, the button stays disabled, and only an unfinished dialog gets it
            // back.
            if (!_isCompleted)
            {
                StartButton.IsEnabled = true;
            }
        }
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e) =>
        await CompleteAsync(false);

    private async void OnDialogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marked handled so the Escape key is not processed further.
        e.Handled = true;
        await CompleteAsync(false);
    }

    private async Task CompleteAsync(bool started)
    {
        // Start, Cancel and Escape can all reach this point, and only the first caller records the
        // result.
        if (_isCompleted)
        {
            return;
        }

        _isCompleted = true;
        Result = new CalnerelNotRunningDialogResult(started);

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140));
        RootCard.BeginAnimation(OpacityProperty, fadeOut);
        // The delay matches the 140 ms fade, so the card is already invisible when the host is
        // asked to close.
        await Task.Delay(140);

        CloseRequested?.Invoke(this, EventArgs.Empty);
        var window = Window.GetWindow(this);
        // DialogResult is only set when this control is the direct content of an owned window and
        // is always true, so the real outcome must be read from Result.
        if (window?.Owner is not null && window.Content == this)
        {
            window.DialogResult = true;
        }
    }

    public void SetHostWindow(Window host)
    {
        // When the host closes, the fade-out animation on the card is removed.
        host.Closed += (_, _) =>
        {
            RootCard.BeginAnimation(OpacityProperty, null);
        };
    }
}
