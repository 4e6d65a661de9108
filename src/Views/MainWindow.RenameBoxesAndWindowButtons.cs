/*
 * Wires the main window's UI glue: in-place rename boxes for sidebar categories, the sidebar
 * catalog and virtual sets, drag-and-drop onto sidebar categories, the preview dialog, the custom
 * window buttons, log auto-scroll, lazy preloading of previews for visible list items, the premium
 * quota notice, reactions to view model property changes and moving the left sidebar between its
 * docked place and a popup. Rename handlers turn Enter and Escape into the view model's commit and
 * cancel commands, and focus loss commits only while an edit is still open. Preview preloading is
 * debounced through _visiblePreviewRefreshTimer, and each run cancels the one before through
 * _sceneThumbnailPreloadCancellation. The quota notice uses _premiumQuotaShowing and
 * _premiumQuotaAnimationVersion so a late hide animation cannot hide a notice that was shown
 * again.
 */
using Application = System.Windows.Application;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using evvoVel.Services;
using evvoVel.ViewModels;
using evvoVel.Models;
using evvoVel.Helpers;
using evvoVel.Controls;

namespace evvoVel.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Enter commits and Escape cancels the rename of the category bound to this text box. Both
        /// clear keyboard focus and mark the key handled so it goes no further. A sender that is
        /// not a TextBox bound to a SidebarListItem is ignored.
        /// </summary>
        private void OnSidebarCategoryRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox { DataContext: SidebarListItem item })
            {
                return;
            }

            if (e.Key == System.Windows.Input.Key.Enter)
            {
                _viewModel.CommitRenameSidebarCategoryCommand.Execute(item);
                // Clearing focus raises LostKeyboardFocus, whose handler commits again only if
                // item.IsEditing is still true.
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                _viewModel.CancelRenameSidebarCategoryCommand.Execute(item);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits when focus leaves the box, for example when the user clicks elsewhere. The
        /// IsEditing check makes focus loss do nothing once the edit has ended.
        /// </summary>
        private void OnSidebarCategoryRenameTextBoxLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox { DataContext: SidebarListItem item } && item.IsEditing)
            {
                _viewModel.CommitRenameSidebarCategoryCommand.Execute(item);
            }
        }

        /// <summary>
        /// When the rename box becomes visible, it gets focus and all its text is selected so that
        /// typing replaces the old name. The work is queued on the dispatcher at Input priority so
        /// it runs after the visibility change has been processed. The IsVisible recheck skips
        /// boxes that were hidden again before the callback ran.
        /// </summary>
        private void OnSidebarCatalogRenameTextBoxIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox textBox || e.NewValue is not true)
            {
                return;
            }

            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (textBox.IsVisible)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// The catalog rename has no per-item context: both commands run with a null parameter and
        /// act on the view model's own catalog edit state. Unlike the category handler, this one
        /// does not look at the sender.
        /// </summary>
        private void OnSidebarCatalogRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                _viewModel.CommitRenameSidebarCatalogCommand.Execute(null);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                _viewModel.CancelRenameSidebarCatalogCommand.Execute(null);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits on focus loss only while IsSidebarCatalogEditing is still true, so a rename
        /// already committed or cancelled by a key is not committed again.
        /// </summary>
        private void OnSidebarCatalogRenameTextBoxLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (_viewModel.IsSidebarCatalogEditing)
            {
                _viewModel.CommitRenameSidebarCatalogCommand.Execute(null);
            }
        }

        /// <summary>
        /// Same deferred focus-and-select step as the catalog box, for a virtual set's name box.
        /// </summary>
        private void OnVirtualSetRenameTextBoxIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox textBox || e.NewValue is not true)
            {
                return;
            }

            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (textBox.IsVisible)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// The VirtualSet bound to the box is passed as the command parameter. Senders bound to
        /// anything else are ignored.
        /// </summary>
        private void OnVirtualSetRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox { DataContext: VirtualSet config })
            {
                return;
            }

            if (e.Key == System.Windows.Input.Key.Enter)
            {
                _viewModel.CommitRenameVirtualSetCommand.Execute(config);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                _viewModel.CancelRenameVirtualSetCommand.Execute(config);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The IsEditingName guard keeps focus loss from committing a rename that already ended
        /// through Enter or Escape.
        /// </summary>
        private void OnVirtualSetRenameTextBoxLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox { DataContext: VirtualSet config } && config.IsEditingName)
            {
                _viewModel.CommitRenameVirtualSetCommand.Execute(config);
            }
        }

        /// <summary>
        /// Offers Move only when the dragged data carries a SidebarListItem or a VirtualSet; any
        /// other data gets None. The ListBoxItem under the pointer becomes the highlighted target.
        /// A pointer over no item, or over an item not bound to a SidebarListItem, clears the
        /// highlight by passing null.
        /// </summary>
        private void OnSidebarCategoryDragOver(object sender, System.Windows.DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(evvoVel.Models.SidebarListItem)) || e.Data.GetDataPresent(typeof(evvoVel.Models.VirtualSet))
                ? System.Windows.DragDropEffects.Move
                : System.Windows.DragDropEffects.None;

            var listBoxItem = FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject);
            var item = listBoxItem?.DataContext as evvoVel.Models.SidebarListItem;
            SetSidebarCategoryDragTarget(item);
            e.Handled = true;
        }

        /// <summary>
        /// Clears the highlight. The next DragOver sets it again if the pointer is still over an
        /// item.
        /// </summary>
        private void OnSidebarCategoryDragLeave(object sender, System.Windows.DragEventArgs e)
        {
            SetSidebarCategoryDragTarget(null);
        }

        /// <summary>
        /// A VirtualSet in the data takes precedence: the scene is assigned to the target category.
        /// Otherwise a dragged SidebarListItem is reordered relative to the target. A drop outside
        /// any category item only clears the highlight and leaves the event unhandled.
        /// </summary>
        private void OnSidebarCategoryDrop(object sender, System.Windows.DragEventArgs e)
        {
            var listBoxItem = FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject);
            var target = listBoxItem?.DataContext as evvoVel.Models.SidebarListItem;
            if (target == null)
            {
                SetSidebarCategoryDragTarget(null);
                return;
            }

            // If the data reports a VirtualSet but GetData yields none, config stays null and the
            // SidebarListItem branch is tried instead.
            var config = e.Data.GetDataPresent(typeof(evvoVel.Models.VirtualSet))
                ? e.Data.GetData(typeof(evvoVel.Models.VirtualSet)) as evvoVel.Models.VirtualSet
                : null;
            if (config != null)
            {
                _viewModel.AssignSceneToSidebarCategory(config, target);
            }
            else if (e.Data.GetDataPresent(typeof(evvoVel.Models.SidebarListItem)))
            {
                var source = e.Data.GetData(typeof(evvoVel.Models.SidebarListItem)) as evvoVel.Models.SidebarListItem;
                if (source != null)
                {
                    _viewModel.ReorderSidebarCategory(source, target);
                }
            }

            SetSidebarCategoryDragTarget(null);
            e.Handled = true;
        }

        /// <summary>
        /// At most one category is highlighted at a time. Passing the current target returns early,
        /// so the many DragOver events for one item do not rewrite flags. The previous target's
        /// IsDragOver is cleared before switching. The category being dragged
        /// (_draggedSidebarCategory) can be recorded as the target but is never highlighted, so
        /// hovering it over itself shows no cue.
        /// </summary>
        private void SetSidebarCategoryDragTarget(evvoVel.Models.SidebarListItem target)
        {
            if (ReferenceEquals(_dragOverSidebarCategory, target))
            {
                return;
            }

            if (_dragOverSidebarCategory != null)
            {
                _dragOverSidebarCategory.IsDragOver = false;
            }

            _dragOverSidebarCategory = target;

            if (_dragOverSidebarCategory != null && !ReferenceEquals(_dragOverSidebarCategory, _draggedSidebarCategory))
            {
                _dragOverSidebarCategory.IsDragOver = true;
            }
        }

        /// <summary>
        /// A click anywhere on the detail preview opens the dialog, except a click that starts
        /// inside a button (any ButtonBase ancestor), which is left for that button. The event is
        /// marked handled only when the dialog opens.
        /// </summary>
        private void OnDetailPreviewClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            e.Handled = true;
            OpenSelectedPreviewDialog();
        }

        private void OnPreviewButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenSelectedPreviewDialog();
        }

        /// <summary>
        /// Runs the command only when its CanExecute accepts the menu item's category. Items bound
        /// to anything else do nothing.
        /// </summary>
        private void OnSceneCategoryMenuItemClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem { DataContext: CategoryItem category } &&
                _viewModel.SetSelectedSceneCategoryCommand.CanExecute(category))
            {
                _viewModel.SetSelectedSceneCategoryCommand.Execute(category);
            }
        }

        private void OnMinimizeWindowClick(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Maximized goes back to Normal; Normal and Minimized both go to Maximized.
        /// </summary>
        private void OnMaximizeRestoreWindowClick(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal
                : System.Windows.WindowState.Maximized;
        }

        private void OnCloseWindowClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Picks what to preview by priority and opens one modal dialog owned by this window. In
        /// the material library view, only an image material whose file exists is shown, and the
        /// method returns without looking at virtual sets. For scenes the order is: an encrypted
        /// package whose file exists, then non-empty in-memory preview bytes, then a non-blank
        /// preview path. If nothing matches, no dialog opens.
        /// </summary>
        private void OpenSelectedPreviewDialog()
        {
            if (_viewModel.IsMaterialLibraryView)
            {
                if (_viewModel.SelectedMaterial is { IsImage: true, FilePath: var materialPath } &&
                    System.IO.File.Exists(materialPath))
                {
                    new PreviewImageWindow(materialPath, _viewModel.SelectedMaterial.Name)
                    {
                        Owner = this
                    }.ShowDialog();
                }

                return;
            }

            var selectedSet = _viewModel.SelectedVirtualSet;
            if (selectedSet?.IsEncryptedPackage == true && System.IO.File.Exists(selectedSet.EncryptedPackagePath))
            {
                // A null PreviewImage is passed as an empty string. The package path goes to the
                // window alongside it.
                new PreviewImageWindow(selectedSet.PreviewImage ?? string.Empty, _viewModel.SelectedVirtualSetName, selectedSet.EncryptedPackagePath)
                {
                    Owner = this
                }.ShowDialog();
                return;
            }

            if (selectedSet?.PreviewImageBytes is { Length: > 0 } previewImageBytes)
            {
                new PreviewImageWindow(previewImageBytes, _viewModel.SelectedVirtualSetName)
                {
                    Owner = this
                }.ShowDialog();
                return;
            }

            if (!string.IsNullOrWhiteSpace(selectedSet?.PreviewImage))
            {
                new PreviewImageWindow(selectedSet!.PreviewImage!, _viewModel.SelectedVirtualSetName)
                {
                    Owner = this
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Brings the last log entry into view. An empty log does nothing.
        /// </summary>
        private void ScrollLogToEnd()
        {
            if (LogListBox.Items.Count > 0)
            {
                LogListBox.ScrollIntoView(LogListBox.Items[LogListBox.Items.Count - 1]);
            }
        }

        /// <summary>
        /// Auto-scroll is allowed only when the view is within 80 units of the bottom. For example,
        /// ScrollableHeight 1000 with VerticalOffset 930 leaves 70, which is at most 80, so it
        /// returns true; offset 900 leaves 100, so it returns false. If no ScrollViewer is found,
        /// it returns true.
        /// </summary>
        private bool ShouldAutoScrollLog()
        {
            var scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(LogListBox);
            if (scrollViewer == null)
            {
                return true;
            }

            return scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= 80;
        }

        /// <summary>
        /// The timer stops itself on every tick, so each start produces exactly one scroll.
        /// </summary>
        private void OnLogAutoScrollTimerTick(object sender, EventArgs e)
        {
            _logAutoScrollTimer.Stop();
            ScrollLogToEnd();
        }

        /// <summary>
        /// Debounces the refresh: stopping and then starting restarts the interval, so a burst of
        /// calls leads to one tick after the last call. Nothing is queued while a context menu or
        /// the settings, help or account overlay is open.
        /// </summary>
        private void QueueVisiblePreviewRefresh()
        {
            if (_openContextMenus.Count > 0)
            {
                return;
            }

            if (_viewModel.IsSettingsMenuOpen || _viewModel.IsHelpCenterOpen || _viewModel.IsAccountMenuOpen)
            {
                return;
            }

            _visiblePreviewRefreshTimer.Stop();
            _visiblePreviewRefreshTimer.Start();
        }

        /// <summary>
        /// Checks the same blocking conditions again, because they may have changed while the timer
        /// was waiting. Any earlier preload is cancelled, and this run's token source becomes the
        /// current one. Cancellation is treated as a normal end and swallowed.
        /// </summary>
        private async void OnVisiblePreviewRefreshTimerTick(object sender, EventArgs e)
        {
            _visiblePreviewRefreshTimer.Stop();
            if (_openContextMenus.Count > 0)
            {
                return;
            }

            if (_viewModel.IsSettingsMenuOpen || _viewModel.IsHelpCenterOpen || _viewModel.IsAccountMenuOpen)
            {
                return;
            }

            _sceneThumbnailPreloadCancellation?.Cancel();
            // The using disposal runs when the method ends, after the finally block, so the field
            // is cleared before this source is disposed.
            using var refreshCancellation = new CancellationTokenSource();
            _sceneThumbnailPreloadCancellation = refreshCancellation;

            try
            {
                await UpdateVisiblePreviewImagesAsync(refreshCancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Clears the field only if it still refers to this run. A newer tick may have
                // replaced it, and clearing it then would lose the newer run's handle.
                if (ReferenceEquals(_sceneThumbnailPreloadCancellation, refreshCancellation))
                {
                    _sceneThumbnailPreloadCancellation = null;
                }
            }
        }

        /// <summary>
        /// Refreshes the scene list and the home hot list at the same time. The returned task ends
        /// when both are done and fails or cancels if either does.
        /// </summary>
        private Task UpdateVisiblePreviewImagesAsync(CancellationToken cancellationToken)
        {
            return Task.WhenAll(
                UpdateVisiblePreviewImagesAsync(SceneListBoxControl, cancellationToken),
                UpdateVisiblePreviewImagesAsync(HomeHotListBoxControl, cancellationToken));
        }

        /// <summary>
        /// Collects the VirtualSet items whose containers overlap the viewport and preloads their
        /// previews. Items that are not VirtualSets, that are already loaded or that have no
        /// realized container are skipped. Each container's bounds are converted into the
        /// ScrollViewer's coordinates and compared with a viewport-sized rectangle at the origin.
        /// </summary>
        private static async Task UpdateVisiblePreviewImagesAsync(System.Windows.Controls.ListBox listBox, CancellationToken cancellationToken)
        {
            var scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(listBox);
            // A viewport with zero size (not laid out, or collapsed) has nothing visible to load.
            if (scrollViewer == null || scrollViewer.ViewportHeight <= 0 || scrollViewer.ViewportWidth <= 0)
            {
                return;
            }

            var viewport = new Rect(0, 0, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight);
            var visibleItems = new List<VirtualSet>();
            foreach (var item in listBox.Items)
            {
                if (item is not VirtualSet config || config.IsPreviewLoaded)
                {
                    continue;
                }

                if (listBox.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
                {
                    continue;
                }

                try
                {
                    // For example, with an 800×600 viewport, a container with top 620 and height
                    // 200 spans 620 to 820 and is skipped; one with top 550 overlaps and is kept.
                    // TransformToAncestor throws if the container is not under the ScrollViewer,
                    // and the empty catch just skips that item.
                    var bounds = container.TransformToAncestor(scrollViewer).TransformBounds(new Rect(new System.Windows.Point(0, 0), container.RenderSize));
                    if (!bounds.IntersectsWith(viewport))
                    {
                        continue;
                    }

                    visibleItems.Add(config);
                }
                catch
                {
                }
            }

            if (visibleItems.Count == 0) return;

            // Items are loaded one after another. For each item, its path and its bytes are
            // preloaded side by side. Cancellation is checked before each item and again after its
            // preload, so a cancelled run never sets IsPreviewLoaded. An item with neither a path
            // nor bytes is still marked loaded. Yielding at Background priority lets input and
            // rendering run between items.
            foreach (var item in visibleItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tasks = new[]
                {
                    string.IsNullOrWhiteSpace(item.PreviewImage)
                        ? Task.CompletedTask
                        : PathToImageSourceConverter.PreloadAsync(new[] { item.PreviewImage }, cancellationToken),
                    item.PreviewImageBytes is { Length: > 0 } bytes
                        ? PathToImageSourceConverter.PreloadBytesAsync(new[] { bytes }, cancellationToken)
                        : Task.CompletedTask
                };

                await Task.WhenAll(tasks);
                cancellationToken.ThrowIfCancellationRequested();
                item.IsPreviewLoaded = true;

                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }

        private void OnPremiumQuotaNoticeRequested(object sender, EventArgs e)
        {
            ShowPremiumQuotaNotice();
        }

        /// <summary>
        /// Does nothing after cleanup, outside the scene library, or when the quota is not visible.
        /// If the notice is hidden, it fades in and slides to Y 0 over 200 ms. If it is already
        /// showing, a call only restarts the hide countdown. Bumping the version makes any pending
        /// hide animation's Completed callback stale.
        /// </summary>
        private void ShowPremiumQuotaNotice()
        {
            if (_isApplicationCleanupComplete || !_viewModel.IsSceneLibraryView || !_viewModel.IsPremiumQuotaVisible)
            {
                return;
            }

            _premiumQuotaTimer.Stop();
            if (!_premiumQuotaShowing)
            {
                _premiumQuotaShowing = true;
                _premiumQuotaAnimationVersion++;
                PremiumQuotaNotice.Visibility = Visibility.Visible;
                PremiumQuotaNotice.IsHitTestVisible = true;
                var duration = TimeSpan.FromMilliseconds(200);
                PremiumQuotaNotice.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(1, duration));
                ((TranslateTransform)PremiumQuotaNotice.RenderTransform).BeginAnimation(
                    TranslateTransform.YProperty,
                    new DoubleAnimation(0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            }

            // The notice hides after 10 seconds, but the countdown does not start while the
            // pointer is over it; mouse leave starts a shorter one.
            _premiumQuotaTimer.Interval = TimeSpan.FromSeconds(10);
            if (!PremiumQuotaNotice.IsMouseOver)
            {
                _premiumQuotaTimer.Start();
            }
        }

        /// <summary>
        /// Hides the notice and disables hit testing at once. In the immediate case, passing null
        /// removes the running animations so the local Opacity and Y values below take effect
        /// instead of the held animated values. Y 12 matches the offset the animated path slides
        /// to. Hidden rather than Collapsed keeps the notice's layout space.
        /// </summary>
        private void HidePremiumQuotaNotice(bool immediate = false)
        {
            _premiumQuotaTimer.Stop();
            _premiumQuotaShowing = false;
            // The captured version lets the Completed callback tell whether a newer show or hide
            // has happened since.
            var version = ++_premiumQuotaAnimationVersion;
            PremiumQuotaNotice.IsHitTestVisible = false;

            if (immediate)
            {
                PremiumQuotaNotice.BeginAnimation(OpacityProperty, null);
                ((TranslateTransform)PremiumQuotaNotice.RenderTransform).BeginAnimation(TranslateTransform.YProperty, null);
                PremiumQuotaNotice.Opacity = 0;
                ((TranslateTransform)PremiumQuotaNotice.RenderTransform).Y = 12;
                PremiumQuotaNotice.Visibility = Visibility.Hidden;
                return;
            }

            var duration = TimeSpan.FromMilliseconds(200);
            var animation = new DoubleAnimation(0, duration);
            animation.Completed += (_, _) =>
            {
                // Hides only if no other show or hide came after this animation and the notice is
                // not showing again.
                if (version == _premiumQuotaAnimationVersion && !_premiumQuotaShowing)
                {
                    PremiumQuotaNotice.Visibility = Visibility.Hidden;
                }
            };
            PremiumQuotaNotice.BeginAnimation(OpacityProperty, animation);
            ((TranslateTransform)PremiumQuotaNotice.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } });
        }

        /// <summary>
        /// If the pointer is over the notice when the timer fires, the timer stops instead of
        /// hiding the notice, and mouse leave restarts it.
        /// </summary>
        private void OnPremiumQuotaTimerTick(object sender, EventArgs e)
        {
            if (PremiumQuotaNotice.IsMouseOver)
            {
                _premiumQuotaTimer.Stop();
                return;
            }

            HidePremiumQuotaNotice();
        }

        private void OnPremiumQuotaMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _premiumQuotaTimer.Stop();
        }

        /// <summary>
        /// After the pointer leaves a showing notice, it hides after 5 seconds. This is ignored if
        /// the notice is already hiding or hidden.
        /// </summary>
        private void OnPremiumQuotaMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_premiumQuotaShowing)
            {
                return;
            }

            _premiumQuotaTimer.Interval = TimeSpan.FromSeconds(5);
            _premiumQuotaTimer.Start();
        }

        /// <summary>
        /// Quota: the notice hides immediately when leaving the scene library or when the quota is
        /// not visible. It shows when the text changed or when the view switched into the scene
        /// library. _lastPremiumQuotaText is always updated, so the same text raised again does not
        /// show the notice again.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(MainViewModel.PremiumQuotaText) or nameof(MainViewModel.IsSceneLibraryView))
            {
                var quota = _viewModel.PremiumQuotaText;
                if (!_viewModel.IsSceneLibraryView || !_viewModel.IsPremiumQuotaVisible)
                {
                    HidePremiumQuotaNotice(immediate: true);
                }
                else if (quota != _lastPremiumQuotaText || e.PropertyName == nameof(MainViewModel.IsSceneLibraryView))
                {
                    ShowPremiumQuotaNotice();
                }

                _lastPremiumQuotaText = quota;
            }

            if (e.PropertyName == nameof(MainViewModel.DarkTheme))
            {
                ThemeManager.ApplyTheme(_viewModel.DarkTheme);
            }

            if (e.PropertyName == nameof(MainViewModel.IsConsoleExpanded))
            {
                AnimateConsole(_viewModel.IsConsoleExpanded);
            }

            // Switching main views queues a preview refresh for the lists that have just become
            // visible, plus a card layout refresh in the material view.
            if (e.PropertyName is nameof(MainViewModel.IsHomeView) or nameof(MainViewModel.IsLibraryView) or nameof(MainViewModel.IsMaterialLibraryView))
            {
                if (_viewModel.IsMaterialLibraryView)
                {
                    QueueMaterialCardLayoutRefresh();
                }

                QueueVisiblePreviewRefresh();
            }

            // Opening or closing an overlay stops any pending refresh and cancels a running
            // preload. When all three overlays are closed, a refresh is queued at ApplicationIdle
            // and the method returns. While any overlay is still open, handling continues below.
            if (e.PropertyName is nameof(MainViewModel.IsSettingsMenuOpen) or nameof(MainViewModel.IsHelpCenterOpen) or nameof(MainViewModel.IsAccountMenuOpen))
            {
                _visiblePreviewRefreshTimer.Stop();
                _sceneThumbnailPreloadCancellation?.Cancel();

                if (!_viewModel.IsSettingsMenuOpen && !_viewModel.IsHelpCenterOpen && !_viewModel.IsAccountMenuOpen)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(QueueVisiblePreviewRefresh));
                    return;
                }
            }

            // Each new announcement resets the auto-hide. A present announcement hides after 45
            // seconds.
            if (e.PropertyName == nameof(MainViewModel.ClientAnnouncement))
            {
                CancelAnnouncementAutoHide();

                if (_viewModel.HasClientAnnouncement)
                {
                    StartAnnouncementAutoHideCountdown(TimeSpan.FromSeconds(45));
                }

                return;
            }

            // When the help center opens, its dialog's translation is reset to the origin and the
            // responsive bounds are recomputed without moving the settings dialog. This runs at
            // Loaded priority, after pending layout work.
            if (e.PropertyName == nameof(MainViewModel.IsHelpCenterOpen) && _viewModel.IsHelpCenterOpen)
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (HelpCenterDialogRoot.RenderTransform is TranslateTransform translateTransform)
                    {
                        translateTransform.X = 0;
                        translateTransform.Y = 0;
                    }

                    UpdateResponsiveDialogBounds(resetSettingsPosition: false);
                }), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Toggles the license card only when DataContext is a MainViewModel; otherwise the click
        /// stays unhandled.
        /// </summary>
        private void OnTopVersionBadgeClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.ToggleSidebarLicenseCardCommand.Execute(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the sidebar element out of its panel and into the popup's content host. It must be
        /// removed first because an element can have only one logical parent. Calling this while
        /// already floating does nothing. The floating flag is set before the popup opens, and the
        /// sidebar then fades in over 160 ms at offset 6, 60.
        /// </summary>
        private void ShowLeftSidebarPopup()
        {
            if (_isLeftSidebarFloating)
            {
                return;
            }

            if (LeftSidebarRoot.Parent is System.Windows.Controls.Panel parentPanel)
            {
                parentPanel.Children.Remove(LeftSidebarRoot);
            }

            UpdateFloatingSidebarBounds();
            LeftSidebarRoot.Margin = new Thickness(0);
            LeftSidebarRoot.Visibility = Visibility.Visible;
            LeftSidebarPopupContent.Content = LeftSidebarRoot;
            LeftSidebarPopup.HorizontalOffset = 6;
            LeftSidebarPopup.VerticalOffset = 60;
            _isLeftSidebarFloating = true;
            LeftSidebarPopup.IsOpen = true;

            LeftSidebarRoot.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <summary>
        /// Reverses the popup: clears the flag, closes the popup and detaches the content so the
        /// element can rejoin the grid. In compact mode the docked sidebar is collapsed. Opacity is
        /// reset to 1 only if it had been floating.
        /// </summary>
        private void CloseLeftSidebarPopup()
        {
            bool wasFloating = _isLeftSidebarFloating;
            _isLeftSidebarFloating = false;

            if (LeftSidebarPopup.IsOpen)
            {
                LeftSidebarPopup.IsOpen = false;
            }

            LeftSidebarPopupContent.Content = null;
            EnsureLeftSidebarDocked();
            LeftSidebarRoot.Visibility = _isLeftSidebarCompact ? Visibility.Collapsed : Visibility.Visible;
            LeftSidebarRoot.Opacity = wasFloating ? 1 : LeftSidebarRoot.Opacity;
        }

        /// <summary>
        /// Puts the sidebar back into MainLayoutGrid at row 0, column 0 with the docked margin. If
        /// it has no Panel parent or is already in the grid, it is added only when missing. If it
        /// sits in another panel, it is removed from there first.
        /// </summary>
        private void EnsureLeftSidebarDocked()
        {
            if (LeftSidebarRoot.Parent is not System.Windows.Controls.Panel parent || parent == MainLayoutGrid)
            {
                if (!MainLayoutGrid.Children.Contains(LeftSidebarRoot))
                {
                    MainLayoutGrid.Children.Add(LeftSidebarRoot);
                }
            }
            else
            {
                parent.Children.Remove(LeftSidebarRoot);
                if (!MainLayoutGrid.Children.Contains(LeftSidebarRoot))
                {
                    MainLayoutGrid.Children.Add(LeftSidebarRoot);
                }
            }

            Grid.SetRow(LeftSidebarRoot, 0);
            Grid.SetColumn(LeftSidebarRoot, 0);
            LeftSidebarRoot.Margin = _dockedLeftSidebarMargin;
        }
    }
}
