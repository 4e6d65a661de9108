/*
 * Shows one of two modal dialogs, a CalnerelNotRunningDialog or a TrialLimitModal, and returns the
 * result the dialog records. When the owner window's content is a Panel, the dialog goes into a
 * dimmed overlay added to that panel, and a nested dispatcher frame blocks the caller. Otherwise a
 * borderless, partly see-through window sized to the owner, or to the work area, hosts the dialog
 * through ShowDialog. In every path the result is read from the dialog only after it has stopped
 * being shown, and the event handlers this class attaches are removed before returning.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using evvoVel.Views.Dialog;

namespace evvoVel.Services
{
    public static class DialogService
    {
        /// <summary>
        /// Only CalnerelNotRunningDialog itself is accepted; the generic parameter does not pick a
        /// subclass, so any other type throws before anything is shown.
        /// </summary>
        public static CalnerelNotRunningDialogResult Show<TDialog>(Window owner, Func<Task<bool>> startCalnerelAsync)
            where TDialog : CalnerelNotRunningDialog
        {
            if (typeof(TDialog) != typeof(CalnerelNotRunningDialog))
            {
                throw new NotSupportedException("不支持的对话框类型：" + typeof(TDialog).FullName);
            }

            // The start delegate is passed to the dialog unchanged; this method never invokes or
            // awaits it.
            CalnerelNotRunningDialog dialog = new CalnerelNotRunningDialog(startCalnerelAsync);

            // A null owner fails this pattern test, as does content that is not a Panel, and both
            // fall through to the separate host window.
            if (owner?.Content is Panel ownerPanel)
            {
                return ShowInOwner(owner, ownerPanel, dialog);
            }

            // Alpha 115 of 255 gives a partly see-through black backdrop. Width and Height take
            // the owner's ActualWidth and ActualHeight only when they are positive, so with no
            // owner, or an owner not yet laid out (0), the primary work area size is used.
            Window host = new Window
            {
                Owner = owner,
                WindowStartupLocation = owner == null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)),
                ShowInTaskbar = false,
                ShowActivated = true,
                SizeToContent = SizeToContent.Manual,
                Width = owner != null && owner.ActualWidth > 0
                    ? owner.ActualWidth
                    : SystemParameters.WorkArea.Width,
                Height = owner != null && owner.ActualHeight > 0
                    ? owner.ActualHeight
                    : SystemParameters.WorkArea.Height,
                Content = dialog
            };

            // Left and Top are copied so that the backdrop's top-left corner sits on the owner's
            // top-left corner.
            if (owner != null)
            {
                host.Left = owner.Left;
                host.Top = owner.Top;
            }

            // Unlike ShowTrialLimit, no CloseRequested handler is attached here; the dialog is
            // given the host window before ShowDialog blocks this thread.
            dialog.SetHostWindow(host);
            host.ShowDialog();

            return dialog.Result;
        }

        public static TrialLimitModalResult ShowTrialLimit(Window owner, int usedImports, int dailyLimit)
        {
            TrialLimitModal dialog = new TrialLimitModal(usedImports, dailyLimit);

            if (owner?.Content is Panel ownerPanel)
            {
                return ShowTrialLimitInOwner(owner, ownerPanel, dialog);
            }

            Window host = new Window
            {
                Owner = owner,
                WindowStartupLocation = owner == null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)),
                ShowInTaskbar = false,
                ShowActivated = true,
                SizeToContent = SizeToContent.Manual,
                Width = owner != null && owner.ActualWidth > 0
                    ? owner.ActualWidth
                    : SystemParameters.WorkArea.Width,
                Height = owner != null && owner.ActualHeight > 0
                    ? owner.ActualHeight
                    : SystemParameters.WorkArea.Height,
                Content = dialog
            };

            if (owner != null)
            {
                host.Left = owner.Left;
                host.Top = owner.Top;
            }

            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return. The IsVisible check skips this once the host has already closed,
            // where setting it would throw.
            EventHandler closeHandler = (_, _) =>
            {
                if (host.IsVisible)
                {
                    host.DialogResult = true;
                }
            };

            dialog.CloseRequested += closeHandler;

            try
            {
                host.ShowDialog();
            }
            finally
            {
                // Unsubscribing in finally keeps the dialog from holding a handler that refers to
                // the closed host, even when ShowDialog throws.
                dialog.CloseRequested -= closeHandler;
            }

            return dialog.Result;
        }

        /// <summary>
        /// Hosts the dialog inside the owner's own panel instead of a new window, and blocks until
        /// the dialog asks to close or the owner window closes.
        /// </summary>
        private static TrialLimitModalResult ShowTrialLimitInOwner(
            Window owner,
            Panel ownerPanel,
            TrialLimitModal dialog)
        {
            // Focusable lets the overlay take keyboard focus from the controls underneath it once
            // Focus is called. Layout rounding and pixel snapping keep its edges on whole pixels.
            Grid overlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Focusable = true,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };

            // These text and ClearType options are set on the overlay itself, the root of
            // everything the dialog draws.
            TextOptions.SetTextFormattingMode(overlay, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(overlay, TextRenderingMode.ClearType);
            TextOptions.SetTextHintingMode(overlay, TextHintingMode.Fixed);
            RenderOptions.SetClearTypeHint(overlay, ClearTypeHint.Enabled);

            if (ownerPanel is Grid ownerGrid)
            {
                Grid.SetRow(overlay, 0);
                // A Grid with no RowDefinitions still has one implicit row, so a count of 0
                // becomes a span of 1. With 3 rows, the overlay spans rows 0 to 2 and covers the
                // whole grid.
                Grid.SetRowSpan(overlay, Math.Max(1, ownerGrid.RowDefinitions.Count));
                Grid.SetColumn(overlay, 0);
                Grid.SetColumnSpan(overlay, Math.Max(1, ownerGrid.ColumnDefinitions.Count));
            }

            // The largest ZIndex draws the overlay above every sibling in the owner panel.
            Panel.SetZIndex(overlay, int.MaxValue);
            overlay.Children.Add(dialog);

            // The nested frame blocks this call while the dispatcher keeps handling input and
            // rendering, so the dialog stays usable.
            DispatcherFrame frame = new DispatcherFrame(false);
            bool completed = false;
            // Complete can be reached both from the dialog and from the owner closing. The flag
            // turns the second call into a no-op, and clearing Continue makes PushFrame return.
            void Complete()
            {
                if (completed)
                {
                    return;
                }

                completed = true;
                frame.Continue = false;
            }

            EventHandler dialogClosedHandler = (_, _) => Complete();
            EventHandler ownerClosedHandler = (_, _) => Complete();

            dialog.CloseRequested += dialogClosedHandler;
            // Closing the owner also ends the frame, so the caller does not stay blocked after its
            // window is gone.
            owner.Closed += ownerClosedHandler;

            // The overlay is added only after both handlers are attached, so a close request
            // raised as soon as it appears is still caught.
            ownerPanel.Children.Add(overlay);
            try
            {
                overlay.Focus();
                Dispatcher.PushFrame(frame);
            }
            finally
            {
                dialog.CloseRequested -= dialogClosedHandler;
                owner.Closed -= ownerClosedHandler;
                // Clearing the overlay's children detaches the dialog from the overlay before the
                // overlay is taken out of the owner panel.
                overlay.Children.Clear();
                ownerPanel.Children.Remove(overlay);
            }

            // If the owner closed first, this is whatever value the dialog held at that moment.
            return dialog.Result;
        }

        /// <summary>
        /// Same overlay and nested-frame flow as ShowTrialLimitInOwner, here for the
        /// CalnerelNotRunningDialog.
        /// </summary>
        private static CalnerelNotRunningDialogResult ShowInOwner(
            Window owner,
            Panel ownerPanel,
            CalnerelNotRunningDialog dialog)
        {
            Grid overlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Focusable = true,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };

            TextOptions.SetTextFormattingMode(overlay, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(overlay, TextRenderingMode.ClearType);
            TextOptions.SetTextHintingMode(overlay, TextHintingMode.Fixed);
            RenderOptions.SetClearTypeHint(overlay, ClearTypeHint.Enabled);

            if (ownerPanel is Grid ownerGrid)
            {
                Grid.SetRow(overlay, 0);
                Grid.SetRowSpan(overlay, Math.Max(1, ownerGrid.RowDefinitions.Count));
                Grid.SetColumn(overlay, 0);
                Grid.SetColumnSpan(overlay, Math.Max(1, ownerGrid.ColumnDefinitions.Count));
            }

            Panel.SetZIndex(overlay, int.MaxValue);
            overlay.Children.Add(dialog);

            DispatcherFrame frame = new DispatcherFrame(false);
            bool completed = false;
            void Complete()
            {
                if (completed)
                {
                    return;
                }

                completed = true;
                frame.Continue = false;
            }

            EventHandler dialogClosedHandler = (_, _) => Complete();
            EventHandler ownerClosedHandler = (_, _) => Complete();

            dialog.CloseRequested += dialogClosedHandler;
            owner.Closed += ownerClosedHandler;

            ownerPanel.Children.Add(overlay);
            try
            {
                overlay.Focus();
                Dispatcher.PushFrame(frame);
            }
            finally
            {
                dialog.CloseRequested -= dialogClosedHandler;
                owner.Closed -= ownerClosedHandler;
                overlay.Children.Clear();
                ownerPanel.Children.Remove(overlay);
            }

            return dialog.Result;
        }
    }
}
