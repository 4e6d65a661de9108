/*
 * Handles pointer, drag-and-drop and keyboard input for the main window's scene list, toolbar
 * filters, material toolbar categories and sidebar categories, and drives lazy thumbnail
 * generation for the material library. Drag gestures follow one pattern: a preview mouse-down
 * records a start point and a candidate item, a mouse-move past a distance threshold calls
 * TryDoDragDrop, and DragOver/Drop handlers find the target ListBoxItem with FindAncestor and ask
 * the view model to reorder. Material thumbnails flow from item Loaded handlers into a queue
 * guarded by a companion set. A single dispatcher-driven worker drains that queue, reusing cached
 * files or rendering on a background thread, then persists the cache. Context menu open/close
 * tracking pauses preview work and clears leftover mouse capture, and a timer tick also watches
 * for stuck capture and long gaps between ticks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using evvoVel.Controls;
using evvoVel.Helpers;
using evvoVel.Models;
using evvoVel.ViewModels;
using evvoVel.Services;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using DataFormats = System.Windows.DataFormats;
namespace evvoVel.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reorders only when a VirtualSet payload lands on a list item whose DataContext is also a
        /// VirtualSet. Drops on empty list space or with other data change nothing, but the
        /// drag-tracking fields are still cleared and the event marked handled.
        /// </summary>
        private void OnSceneListDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(VirtualSet)))
            {
                var dragged = e.Data.GetData(typeof(VirtualSet)) as VirtualSet;
                if (dragged != null)
                {
                    // OriginalSource is the deepest element under the pointer, so FindAncestor
                    // walks up to the enclosing ListBoxItem; a drop between items gives null and
                    // no reorder.
                    var lbi = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
                    var target = (lbi?.DataContext) as VirtualSet;
                    if (target != null)
                    {
                        _viewModel.ReorderVirtualSet(dragged, target);
                    }
                }
            }

            // Cleared whether or not a reorder happened, so a stale drag source or hover target
            // cannot carry into the next gesture.
            _draggedVirtualSet = null;
            _dragOverVirtualSet = null;
            e.Handled = true;
        }

        /// <summary>
        /// A right-click selects the item under the pointer, both on the container and in the view
        /// model, so a context menu opened on it acts on that scene rather than the earlier
        /// selection. It also abandons any pending scene drag; clicks outside an item or on a
        /// non-VirtualSet item change no selection.
        /// </summary>
        private void OnSceneListPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _draggedVirtualSet = null;
            _dragOverVirtualSet = null;

            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (listBoxItem == null)
            {
                return;
            }

            if (listBoxItem.DataContext is not VirtualSet virtualSet)
            {
                return;
            }

            listBoxItem.IsSelected = true;
            _viewModel.SelectedVirtualSet = virtualSet;
        }

        private void OnAnyContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // _openContextMenus is used as a set: Add returns false for a menu already counted, so
            // a repeated Opened event does not redo the pause.
            if (sender is not ContextMenu contextMenu || !_openContextMenus.Add(contextMenu))
            {
                return;
            }

            // While a menu is open, its popup animation is turned off, the visible-preview refresh
            // timer stops and scene thumbnail preloading is cancelled.
            SceneContextMenuInput.DisablePopupAnimation(contextMenu);
            _visiblePreviewRefreshTimer.Stop();
            _sceneThumbnailPreloadCancellation?.Cancel();
        }

        /// <summary>
        /// After a menu closes, input state is reset up to three times: at Input priority, after 80
        /// ms, and after another 160 ms (about 240 ms in total). Each later pass runs only if no
        /// menu has opened in the meantime. Preview refresh is requeued only in the first pass and
        /// only once the last open menu has closed.
        /// </summary>
        private async void OnAnyContextMenuClosed(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu)
            {
                return;
            }

            _openContextMenus.Remove(contextMenu);
            SceneContextMenuInput.ReleaseClosedMenuCapture(contextMenu);

            // Queuing at Input priority lets already pending input be processed before the first
            // reset runs.
            await Dispatcher.InvokeAsync(() =>
            {
                ResetTransientInputState(releaseMouseCapture: true);
                if (_openContextMenus.Count == 0)
                {
                    QueueVisiblePreviewRefresh();
                }
            }, System.Windows.Threading.DispatcherPriority.Input);

            await Task.Delay(80);
            if (_openContextMenus.Count == 0)
            {
                ResetTransientInputState(releaseMouseCapture: true);
            }

            await Task.Delay(160);
            if (_openContextMenus.Count == 0)
            {
                ResetTransientInputState(releaseMouseCapture: true);
            }
        }
        /// <summary>
        /// The stopwatch measures the gap between consecutive ticks. For example, ticks at 5000 ms
        /// and 7100 ms give elapsed 2100, which is at least 1800 and is logged if the window is
        /// active.
        /// </summary>
        private void OnUiResponsivenessTimerTick(object? sender, EventArgs e)
        {
            long now = _uiResponsivenessWatch.ElapsedMilliseconds;
            long elapsed = now - _lastUiResponsivenessPulse;
            _lastUiResponsivenessPulse = now;

            // With no menu open and all three mouse buttons up, no gesture should own capture. If
            // capture is still held inside the toolbar grid, the category list, the scene list, or
            // by a popup, menu item or context menu, it is logged and released. Popups are
            // recognised by the text "Popup" in the type name.
            if (_openContextMenus.Count == 0
                && Mouse.LeftButton == MouseButtonState.Released
                && Mouse.RightButton == MouseButtonState.Released
                && Mouse.MiddleButton == MouseButtonState.Released
                && Mouse.Captured is DependencyObject capturedObject
                && (SceneContextMenuInput.IsWithin(LibraryToolbarGrid, capturedObject)
                    || SceneContextMenuInput.IsWithin(SidebarCategoryListBox, capturedObject)
                    || SceneContextMenuInput.IsWithin(SceneListBoxControl, capturedObject)
                    || capturedObject.GetType().Name.Contains("Popup", StringComparison.OrdinalIgnoreCase)
                    || capturedObject is MenuItem
                    || capturedObject is ContextMenu))
            {
                _viewModel.AppendUiDiagnostic($"已清理残留鼠标捕获：{capturedObject.GetType().Name}。");
                ResetTransientInputState(releaseMouseCapture: true);
            }

            if (elapsed >= 1800 && IsActive)
            {
                _viewModel.AppendUiDiagnostic(
                    $"界面响应间隔 {elapsed} ms；右键菜单={_openContextMenus.Count}，非模态提示={ThemedMessageBoxDialog.HasOpenModelessDialog}。");
            }
        }

        /// <summary>
        /// Imports the double-clicked material only when the command's CanExecute allows it;
        /// otherwise the event is left unhandled and keeps routing.
        /// </summary>
        private void OnMaterialDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (listBoxItem?.DataContext is MaterialAsset asset && _viewModel.ImportMaterialCommand.CanExecute(asset))
            {
                _viewModel.ImportMaterialCommand.Execute(asset);
                e.Handled = true;
            }
        }

        private void OnMaterialVideoPreviewClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left click on a video asset opens the preview. ResolveMaterialPreviewAsset
            // falls back to SelectedMaterial when the sender carries no MaterialAsset, so the
            // opened asset can be the current selection.
            if (e.ChangedButton != MouseButton.Left
                || sender is not DependencyObject source
                || ResolveMaterialPreviewAsset(source) is not { IsVideo: true } material)
            {
                return;
            }

            _viewModel.SelectedMaterial = material;
            OpenMaterialPreviewDialog(material);
            e.Handled = true;
        }

        private void OnMaterialLibraryContentVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On becoming visible, the one-time preload and a card layout refresh are scheduled,
            // and the worker is started at Background priority for anything queued while hidden.
            // On hiding, pending thumbnail work is cancelled and dropped.
            if (e.NewValue is bool isVisible && isVisible)
            {
                ScheduleMaterialThumbnailPreload();
                QueueMaterialCardLayoutRefresh();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, ProcessNextMaterialThumbnail);
            }
            else
            {
                ClearMaterialThumbnailQueue();
            }
        }

        /// <summary>
        /// Video thumbnail hosts enqueue their asset when they load without a thumbnail. Add on
        /// _materialThumbnailQueued rejects duplicates, so an asset is queued once even if its
        /// container loads repeatedly. Extra BeginInvoke calls are harmless because the worker
        /// returns at once while already running.
        /// </summary>
        private void OnMaterialVideoThumbnailHostLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject source
                || ResolveMaterialPreviewAsset(source) is not { IsVideo: true } asset)
            {
                return;
            }

            if (!asset.HasVideoThumbnail && _materialThumbnailQueued.Add(asset))
            {
                _materialThumbnailQueue.Enqueue(asset);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, ProcessNextMaterialThumbnail);
            }
        }

        /// <summary>
        /// Image counterpart of the video host handler, with the same one-entry-per-asset rule.
        /// </summary>
        private void OnMaterialImageThumbnailHostLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject source
                || ResolveMaterialPreviewAsset(source) is not { IsImage: true } asset)
            {
                return;
            }

            if (!asset.HasImageThumbnail && _materialThumbnailQueued.Add(asset))
            {
                _materialThumbnailQueue.Enqueue(asset);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, ProcessNextMaterialThumbnail);
            }
        }

        /// <summary>
        /// Runs on the UI thread. _materialThumbnailWorkerRunning makes overlapping calls return
        /// immediately, so only one loop drains the queue at a time. The token is captured at the
        /// start: ClearMaterialThumbnailQueue swaps in a new source, so this run keeps seeing the
        /// cancelled token and stops, while a later run uses the new one.
        /// </summary>
        private async void ProcessNextMaterialThumbnail()
        {
            if (_materialThumbnailWorkerRunning || !_viewModel.IsMaterialLibraryView)
            {
                return;
            }

            _materialThumbnailWorkerRunning = true;
            bool cacheChanged = false;
            var cancellationToken = _materialThumbnailCancellation.Token;

            try
            {
                while (_materialThumbnailQueue.Count > 0 && _viewModel.IsMaterialLibraryView)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var asset = _materialThumbnailQueue.Dequeue();
                    // Only assets still recorded in the companion set are processed. Removing them
                    // here also lets a later Loaded event queue the same asset again.
                    if (!_materialThumbnailQueued.Remove(asset))
                    {
                        continue;
                    }

                    // Skips assets that gained a thumbnail while waiting, and assets whose source
                    // file no longer exists.
                    if ((asset.IsVideo ? asset.HasVideoThumbnail : asset.HasImageThumbnail) || !File.Exists(asset.FilePath))
                    {
                        continue;
                    }

                    // The cache location is computed from the file path, size, last write time and
                    // extension.
                    string thumbnailPath = Services.MaterialThumbnailCacheService.GetThumbnailPath(
                        asset.FilePath,
                        asset.FileSizeBytes,
                        asset.LastWriteTimeUtc,
                        asset.Extension);

                    // A cache hit only assigns the path and marks the cache for saving; nothing is
                    // rendered.
                    if (File.Exists(thumbnailPath))
                    {
                        if (asset.IsVideo)
                        {
                            asset.VideoThumbnailPath = thumbnailPath;
                        }
                        else
                        {
                            asset.ImageThumbnailPath = thumbnailPath;
                        }

                        cacheChanged = true;
                        continue;
                    }

                    // Rendering and saving run on the thread pool, with a 640-pixel limit (640 by
                    // 640 for video). The result is true only if a bitmap was produced and Save
                    // succeeded. ConfigureAwait(true) resumes on the UI thread, so the asset
                    // properties, queue and set are touched only there.
                    bool created = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        BitmapSource? thumbnail = asset.IsVideo
                            ? Services.MaterialThumbnailCacheService.CreateVideoThumbnail(asset.FilePath, 640, 640)
                            : Services.MaterialThumbnailCacheService.CreateImageThumbnail(asset.FilePath, 640);
                        return thumbnail != null
                            && Services.MaterialThumbnailCacheService.Save(thumbnail, thumbnailPath);
                    }, cancellationToken).ConfigureAwait(true);

                    // The new path is applied only if the run was not cancelled, the library view
                    // is still shown and the file exists. A file saved during a cancelled run can
                    // still be picked up later by the cache-hit branch.
                    if (created && !cancellationToken.IsCancellationRequested && _viewModel.IsMaterialLibraryView
                        && File.Exists(thumbnailPath))
                    {
                        if (asset.IsVideo)
                        {
                            asset.VideoThumbnailPath = thumbnailPath;
                        }
                        else
                        {
                            asset.ImageThumbnailPath = thumbnailPath;
                        }

                        cacheChanged = true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cancellation ends the loop without error. The material cache is persisted once
                // per run, and only if at least one asset path was assigned.
                if (cacheChanged)
                {
                    _viewModel.PersistMaterialCache();
                }

                // The flag is cleared before re-checking the queue. Assets enqueued while this run
                // was blocked or cancelled, whose own BeginInvoke returned early, then get a fresh
                // run.
                _materialThumbnailWorkerRunning = false;
                if (_materialThumbnailQueue.Count > 0 && _viewModel.IsMaterialLibraryView)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, ProcessNextMaterialThumbnail);
                }
            }
        }

        /// <summary>
        /// Reduces width:height by their greatest common divisor using Euclid's algorithm. For 1920
        /// and 1080 the remainders go 840, 240, 120, 0, leaving gcd 120, so the result is "1920 ×
        /// 1080 (16:9)".
        /// </summary>
        private static string FormatMediaResolution(int width, int height)
        {
            int gcd = Math.Abs(width);
            int remainder = Math.Abs(height);
            while (remainder != 0)
            {
                int previous = remainder;
                remainder = gcd % remainder;
                gcd = previous;
            }

            // When both sides are 0, gcd stays 0 and the raw values are shown as 0:0. When one
            // side is 0, for example 0 and 720, gcd becomes 720 and the ratio shows as 0:1.
            int ratioWidth = gcd > 0 ? width / gcd : width;
            int ratioHeight = gcd > 0 ? height / gcd : height;
            return $"{width} × {height} ({ratioWidth}:{ratioHeight})";
        }

        /// <summary>
        /// Opens a modal preview only for video assets whose file still exists. Owner ties the
        /// dialog to this window.
        /// </summary>
        private void OpenMaterialPreviewDialog(MaterialAsset material)
        {
            if (!material.IsVideo)
            {
                return;
            }

            if (!File.Exists(material.FilePath))
            {
                return;
            }

            var previewWindow = new PreviewImageWindow(material.FilePath, material.Name, true)
            {
                Owner = this
            };

            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Prefers the element's own MaterialAsset DataContext, then falls back to the view model's
        /// SelectedMaterial, which may be null.
        /// </summary>
        private MaterialAsset? ResolveMaterialPreviewAsset(DependencyObject source)
        {
            if (source is FrameworkElement element && element.DataContext is MaterialAsset asset)
            {
                return asset;
            }

            return _viewModel.SelectedMaterial;
        }

        private void OnSceneItemContainerStatusChanged(object? sender, EventArgs e)
        {
            // New or regenerated item containers can bring other scenes into view, so the
            // visible-preview refresh is requeued.
            QueueVisiblePreviewRefresh();
        }

        private void RegisterPreviewLazyLoading(ListBox listBox)
        {
            // Registering on the ListBox catches ScrollChanged bubbling up from its inner
            // ScrollViewer.
            listBox.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent,
                new System.Windows.Controls.ScrollChangedEventHandler(OnSceneListScrollChanged));
            listBox.ItemContainerGenerator.StatusChanged += OnSceneItemContainerStatusChanged;
        }

        private void RegisterMaterialListScrolling(ListBox listBox)
        {
            listBox.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent,
                new System.Windows.Controls.ScrollChangedEventHandler(OnMaterialListScrollChanged));
        }

        private void UnregisterPreviewLazyLoading(ListBox listBox)
        {
            // A new delegate is passed here, and removal still matches because delegates compare
            // equal by target and method. It must be called on the same list box that was
            // registered.
            listBox.RemoveHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent,
                new System.Windows.Controls.ScrollChangedEventHandler(OnSceneListScrollChanged));
            listBox.ItemContainerGenerator.StatusChanged -= OnSceneItemContainerStatusChanged;
        }

        private void OnSidebarTagsResizeDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The bottom grip adds the drag's vertical change to the tags list height. Any
            // clamping is left to the view model property.
            _viewModel.SidebarTagsListHeight += e.VerticalChange;
        }

        private void OnSidebarTagsResizeFromTopDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The top grip subtracts the change. Dragging it up by 20 gives VerticalChange -20, so
            // the height grows by 20.
            _viewModel.SidebarTagsListHeight -= e.VerticalChange;
        }

        private void OnToolbarFilterPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point is taken in window coordinates, and the move handler compares
            // against it in the same space.
            _toolbarFilterDragStartPoint = e.GetPosition(null);

            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var filter = listBoxItem?.DataContext as string;
            // Fixed filters (blank, or one of the two reserved names) never become drag
            // candidates.
            _draggedToolbarFilter = IsFixedToolbarFilter(filter) ? null : filter;
        }

        private void OnToolbarFilterPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragDropInProgress || e.LeftButton != MouseButtonState.Pressed || string.IsNullOrWhiteSpace(_draggedToolbarFilter))
            {
                return;
            }

            var currentPoint = e.GetPosition(null);
            // A drag starts only once the pointer moves past the system minimum drag distance on
            // at least one axis.
            if (Math.Abs(currentPoint.X - _toolbarFilterDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPoint.Y - _toolbarFilterDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            TryDoDragDrop(ToolbarFilterListBox, _draggedToolbarFilter);
            // The candidate is cleared after the drag, so one press produces at most one drag.
            _draggedToolbarFilter = null;
        }

        private void OnToolbarFilterDragOver(object sender, DragEventArgs e)
        {
            var sourceFilter = e.Data.GetDataPresent(typeof(string)) ? e.Data.GetData(typeof(string)) as string : null;
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var targetFilter = listBoxItem?.DataContext as string;
            // Move is offered only when neither source nor target is fixed. Hovering over empty
            // list space gives a null target, which counts as fixed and shows None.
            e.Effects = IsFixedToolbarFilter(sourceFilter) || IsFixedToolbarFilter(targetFilter)
                ? DragDropEffects.None
                : DragDropEffects.Move;
            e.Handled = true;
        }

        private void OnToolbarFilterDrop(object sender, DragEventArgs e)
        {
            var sourceFilter = e.Data.GetDataPresent(typeof(string)) ? e.Data.GetData(typeof(string)) as string : null;
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var targetFilter = listBoxItem?.DataContext as string;

            // Applies the same fixed-filter rule as DragOver before reordering. That rule also
            // ensures both filters are non-blank at this point.
            if (!IsFixedToolbarFilter(sourceFilter) && !IsFixedToolbarFilter(targetFilter))
            {
                _viewModel.ReorderSceneToolbarFilter(sourceFilter, targetFilter);
            }

            _draggedToolbarFilter = null;
            e.Handled = true;
        }

        private void OnMaterialToolbarCategorySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes that only deselect. Pending thumbnail work for the old category is
            // dropped before the new category is selected.
            if (e.AddedItems.Count == 0 || e.AddedItems[0] is not SidebarListItem category)
            {
                return;
            }

            ClearMaterialThumbnailQueue();
            _viewModel.SelectMaterialCategoryCommand.Execute(category);
        }

        private void OnMaterialAllButtonClick(object sender, RoutedEventArgs e)
        {
            ClearMaterialThumbnailQueue();
        }

        private void ClearMaterialThumbnailQueue()
        {
            // The old source is cancelled before being disposed. A running worker already holds
            // its token, so it sees the cancellation and stops at its next check, while the fresh
            // source serves future runs.
            _materialThumbnailCancellation.Cancel();
            _materialThumbnailCancellation.Dispose();
            _materialThumbnailCancellation = new CancellationTokenSource();
            _materialThumbnailQueue.Clear();
            _materialThumbnailQueued.Clear();
        }

        private void ScheduleMaterialThumbnailPreload()
        {
            // The flag is set before scheduling, so later visibility changes cannot queue a second
            // preload.
            if (_materialThumbnailPreloadStarted)
            {
                return;
            }

            _materialThumbnailPreloadStarted = true;
            // At ApplicationIdle, waits 900 ms and then preloads the view model's thumbnail paths.
            // Both steps use _materialThumbnailPreloadCancellation, and cancellation is swallowed.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(900), _materialThumbnailPreloadCancellation.Token);
                    await PathToImageSourceConverter.PreloadAsync(_viewModel.GetMaterialThumbnailPathsForPreload(), _materialThumbnailPreloadCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }));
        }

        private void OnMaterialToolbarMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not DependencyObject source)
            {
                return;
            }

            var scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(source);
            if (scrollViewer == null)
            {
                return;
            }

            // Wheel input scrolls the toolbar sideways. A wheel-up Delta of 120 moves the offset
            // 120 units to the left.
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void OnMaterialToolbarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DependencyObject source)
            {
                return;
            }

            var scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(source);
            if (scrollViewer == null)
            {
                return;
            }

            // Records the press position relative to the ScrollViewer and its starting offset.
            // Capturing the mouse keeps move events coming when the pointer leaves the toolbar.
            _materialToolbarPointerDown = true;
            _materialToolbarPointerStart = e.GetPosition(scrollViewer);
            _materialToolbarStartOffset = scrollViewer.HorizontalOffset;
            scrollViewer.CaptureMouse();
        }

        private void OnMaterialToolbarMouseMove(object sender, MouseEventArgs e)
        {
            if (!_materialToolbarPointerDown || e.LeftButton != MouseButtonState.Pressed ||
                sender is not DependencyObject source)
            {
                return;
            }

            var scrollViewer = FindDescendant<ScrollViewer>(source);
            if (scrollViewer == null)
            {
                return;
            }

            var currentPoint = e.GetPosition(scrollViewer);
            // New offset = start offset + start X − current X, so the content follows the pointer.
            // From offset 200, dragging 50 units left gives 250.
            scrollViewer.ScrollToHorizontalOffset(_materialToolbarStartOffset + _materialToolbarPointerStart.X - currentPoint.X);
            e.Handled = true;
        }

        private void OnMaterialToolbarMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is DependencyObject source)
            {
                var scrollViewer = FindDescendant<ScrollViewer>(source);
                // Capture is released if a ScrollViewer is found, and the pointer-down flag is
                // cleared in every case.
                scrollViewer?.ReleaseMouseCapture();
            }

            _materialToolbarPointerDown = false;
        }

        private void OnMaterialToolbarCategoryPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _materialToolbarCategoryDragStartPoint = e.GetPosition(null);
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var category = listBoxItem?.DataContext as SidebarListItem;
            // Only movable categories are recorded as drag candidates.
            _draggedMaterialToolbarCategory = IsMovableMaterialToolbarCategory(category) ? category : null;
        }

        private void OnMaterialToolbarCategoryPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragDropInProgress || e.LeftButton != MouseButtonState.Pressed || _draggedMaterialToolbarCategory == null)
            {
                return;
            }

            var currentPoint = e.GetPosition(null);
            if (Math.Abs(currentPoint.X - _materialToolbarCategoryDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPoint.Y - _materialToolbarCategoryDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            TryDoDragDrop((DependencyObject)sender, _draggedMaterialToolbarCategory);
            _draggedMaterialToolbarCategory = null;
            // Both the drag source and the hover field are reset after the drag finishes.
            _dragOverMaterialToolbarCategory = null;
        }

        private void OnMaterialToolbarCategoryDragOver(object sender, DragEventArgs e)
        {
            var sourceCategory = e.Data.GetDataPresent(typeof(SidebarListItem))
                ? e.Data.GetData(typeof(SidebarListItem)) as SidebarListItem
                : null;
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var targetCategory = listBoxItem?.DataContext as SidebarListItem;
            // Move is offered only when both source and target are movable. The highlight moves to
            // the target in that case and is cleared otherwise.
            e.Effects = IsMovableMaterialToolbarCategory(sourceCategory) && IsMovableMaterialToolbarCategory(targetCategory)
                ? DragDropEffects.Move
                : DragDropEffects.None;
            SetMaterialToolbarCategoryDragTarget(e.Effects == DragDropEffects.Move ? targetCategory : null);
            e.Handled = true;
        }

        private void OnMaterialToolbarCategoryDrop(object sender, DragEventArgs e)
        {
            var sourceCategory = e.Data.GetDataPresent(typeof(SidebarListItem))
                ? e.Data.GetData(typeof(SidebarListItem)) as SidebarListItem
                : null;
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            var targetCategory = listBoxItem?.DataContext as SidebarListItem;

            if (IsMovableMaterialToolbarCategory(sourceCategory) && IsMovableMaterialToolbarCategory(targetCategory))
            {
                // The null-forgiving operators rely on IsMovableMaterialToolbarCategory returning
                // false for null, which the check above has already ruled out.
                _viewModel.ReorderMaterialToolbarCategory(sourceCategory!, targetCategory!);
            }

            SetMaterialToolbarCategoryDragTarget(null);
            _draggedMaterialToolbarCategory = null;
            e.Handled = true;
        }

        /// <summary>
        /// Keeps at most one category highlighted. ReferenceEquals skips work when DragOver repeats
        /// over the same item, and the old item is cleared before the new one is set.
        /// </summary>
        private void SetMaterialToolbarCategoryDragTarget(SidebarListItem? target)
        {
            if (ReferenceEquals(_dragOverMaterialToolbarCategory, target))
            {
                return;
            }

            if (_dragOverMaterialToolbarCategory != null)
            {
                _dragOverMaterialToolbarCategory.IsDragOver = false;
            }

            _dragOverMaterialToolbarCategory = target;

            if (_dragOverMaterialToolbarCategory != null && IsMovableMaterialToolbarCategory(_dragOverMaterialToolbarCategory))
            {
                _dragOverMaterialToolbarCategory.IsDragOver = true;
            }
        }

        private static bool IsMovableMaterialToolbarCategory(SidebarListItem? category)
        {
            // Only the ids "material:background" and "material:video" can be dragged or be drop
            // targets. A null category gives a null id, which matches neither.
            return category?.Id is "material:background" or "material:video";
        }

        private void OnMaterialCategorySettingsClick(object sender, RoutedEventArgs e)
        {
            // Toggles the toolbar menu and marks the click handled so it does not route further.
            _viewModel.IsMaterialToolbarMenuOpen = !_viewModel.IsMaterialToolbarMenuOpen;
            e.Handled = true;
        }

        private static bool IsFixedToolbarFilter(string? filter)
        {
            // Null, whitespace, and the two reserved names (compared case-insensitively) are
            // treated as fixed.
            return string.IsNullOrWhiteSpace(filter) ||
                   string.Equals(filter, "全部", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(filter, "素材库", StringComparison.OrdinalIgnoreCase);
        }

        private void OnCompactLibraryButtonClick(object sender, RoutedEventArgs e)
        {
            // The popup is shown only in compact mode and only when the sidebar is not already
            // floating.
            if (!_isLeftSidebarCompact || _isLeftSidebarFloating)
            {
                return;
            }

            ShowLeftSidebarPopup();
        }

        private void OnCloseLibraryPopupClick(object sender, RoutedEventArgs e)
        {
            CloseLeftSidebarPopup();
        }

        private void OnLeftSidebarPopupClosed(object sender, EventArgs e)
        {
            // A popup that closes while the floating flag is still set is routed through
            // CloseLeftSidebarPopup, the same path the close button uses.
            if (_isLeftSidebarFloating)
            {
                CloseLeftSidebarPopup();
            }
        }

        private void OnCompactDetailButtonClick(object sender, RoutedEventArgs e)
        {
            // Right-sidebar counterpart: the popup opens only when compact and not already
            // floating.
            if (!_isRightSidebarCompact || _isRightSidebarFloating)
            {
                return;
            }

            ShowRightSidebarPopup();
        }

        private void OnCloseDetailPopupClick(object sender, RoutedEventArgs e)
        {
            CloseRightSidebarPopup();
        }

        private void OnRightSidebarPopupClosed(object sender, EventArgs e)
        {
            // Routes a popup close during floating through CloseRightSidebarPopup, matching the
            // close button.
            if (_isRightSidebarFloating)
            {
                CloseRightSidebarPopup();
            }
        }

        private void OnSidebarCategoryPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press with any button other than left drops the candidate and clears the
            // highlight.
            if (e.ChangedButton != MouseButton.Left)
            {
                ResetSidebarCategoryDragCandidate();
                return;
            }

            _sidebarCategoryDragStartPoint = e.GetPosition(null);
            var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            _draggedSidebarCategory = listBoxItem?.DataContext as SidebarListItem;
            // A category in edit mode is not a drag candidate, so pressing inside its rename box
            // does not start a drag.
            if (_draggedSidebarCategory?.IsEditing == true)
            {
                ResetSidebarCategoryDragCandidate();
            }
        }

        private void OnSidebarCategoryPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Releasing the button without dragging resets the candidate, which also clears the
            // highlight.
            if (_dragDropInProgress || e.LeftButton != MouseButtonState.Pressed || _draggedSidebarCategory == null)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    ResetSidebarCategoryDragCandidate();
                }

                return;
            }

            var currentPoint = e.GetPosition(null);
            // Uses a fixed straight-line distance of 12 units. A move of (8, 9) gives about 12.04
            // and starts a drag; a move of (6, 8) gives 10 and does not.
            if ((currentPoint - _sidebarCategoryDragStartPoint).Length < 12d)
            {
                return;
            }

            TryDoDragDrop(SidebarCategoryListBox, _draggedSidebarCategory);
            ResetSidebarCategoryDragCandidate();
        }

        private void OnSidebarCategoryPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ResetSidebarCategoryDragCandidate();
        }

        private void ResetSidebarCategoryDragCandidate()
        {
            _draggedSidebarCategory = null;
            SetSidebarCategoryDragTarget(null);
        }

        private void OnSidebarCategoryListPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 starts renaming the selected category.
            if (e.Key == Key.F2 && SidebarCategoryListBox.SelectedItem is SidebarListItem selectedCategory)
            {
                _viewModel.BeginRenameSidebarCategoryCommand.Execute(selectedCategory);
                e.Handled = true;
                return;
            }

            // Delete removes the category only when the key did not come from a TextBox, the
            // category is not being edited and the command allows it. This keeps Delete pressed
            // inside the rename box for editing text.
            if (e.Key == Key.Delete &&
                e.OriginalSource is not TextBox &&
                SidebarCategoryListBox.SelectedItem is SidebarListItem deletableCategory &&
                !deletableCategory.IsEditing &&
                _viewModel.DeleteSidebarCategoryCommand.CanExecute(deletableCategory))
            {
                _viewModel.DeleteSidebarCategoryCommand.Execute(deletableCategory);
                e.Handled = true;
            }
        }

        private void OnSidebarCategoryRenameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not TextBox textBox || e.NewValue is not bool isVisible || !isVisible)
            {
                return;
            }

            // Focus and select-all are deferred to Input priority. The visibility check skips them
            // if the box was hidden again before the call ran.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!textBox.IsVisible)
                {
                    return;
                }

                textBox.Focus();
                textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
