/*
 * A card-style control that shows how many imports were used against a daily trial limit, with a
 * short fade-and-grow animation when it loads. Clicking Later or Upgrade, pressing Escape, or
 * calling Close all go through CompleteAsync. That method records Result once, plays a 150 ms
 * fade-out, and then raises CloseRequested. Result is set before the event fires, so any handler
 * can already read it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using evvoVel.Services;

namespace evvoVel.Views.Dialog
{
    public partial class TrialLimitModal : UserControl
    {
        /// <summary>
        /// Set on the first completion so that later clicks or keys during the fade-out are
        /// ignored.
        /// </summary>
        private bool _isCompleted;

        public TrialLimitModal(int usedImports, int dailyLimit)
        {
            InitializeComponent();
            // Negative inputs are clamped to zero for display; for example, usedImports 7 and
            // dailyLimit -1 show "0" and "7 / 0".
            DailyLimitRun.Text = Math.Max(0, dailyLimit).ToString();
            UsageCountRun.Text = $"{Math.Max(0, usedImports)} / {Math.Max(0, dailyLimit)}";
        }

        public TrialLimitModalResult Result { get; private set; }
        public event EventHandler? CloseRequested;

        public static TrialLimitModalResult Show(Window? owner, int usedImports, int dailyLimit)
        {
            return DialogService.ShowTrialLimit(owner, usedImports, dailyLimit);
        }

        public void Close()
        {
            // Close is synchronous, so the animated completion is started and not awaited; it
            // records Later unless a result was already chosen.
            _ = CompleteAsync(TrialLimitModalResult.Later);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Focus();
            DoubleAnimation opacity = new(0, 1, TimeSpan.FromMilliseconds(200));
            DoubleAnimation scaleX = new(0.95, 1, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // X and Y get separate but identical timelines. Only scaleY's Completed is handled,
            // which is enough because all three animations last 200 ms.
            DoubleAnimation scaleY = scaleX.Clone();
            scaleY.Completed += (_, _) =>
            {
                // Clearing each animation with null drops its animated value, so the local Opacity
                // of 1 takes effect. The card's transform is then replaced with Identity.
                RootCard.BeginAnimation(OpacityProperty, null);
                RootCard.Opacity = 1;
                CardScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                RootCard.RenderTransform = Transform.Identity;
            };
            RootCard.BeginAnimation(OpacityProperty, opacity);
            CardScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            CardScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }
        private async void OnLaterClick(object sender, RoutedEventArgs e)
        {
            await CompleteAsync(TrialLimitModalResult.Later);
        }

        private async void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            await CompleteAsync(TrialLimitModalResult.Upgrade);
        }

        private async void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is not Key.Escape) { return; }
            e.Handled = true;
            await CompleteAsync(TrialLimitModalResult.Later);
        }

        private async Task CompleteAsync(TrialLimitModalResult result)
        {
            // Without this guard, a second trigger would restart the exit animation and raise
            // CloseRequested twice.
            if (_isCompleted) { return; }
            _isCompleted = true;
            Result = result;
            // A fresh ScaleTransform is used because the entry animation may already have set
            // RenderTransform to the frozen Transform.Identity, which cannot be animated.
            ScaleTransform scaleTransform = new(1, 1);
            RootCard.RenderTransform = scaleTransform;
            RootCard.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150)));
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.97, TimeSpan.FromMilliseconds(150)));
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.97, TimeSpan.FromMilliseconds(150)));
            // The wait matches the 150 ms exit animations, so the card is fully faded before the
            // host is told to close it.
            await Task.Delay(150);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
