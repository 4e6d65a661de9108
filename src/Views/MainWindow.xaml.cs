/*
 * Handles the main window's user interface events and keeps its layout responsive. Announcement
 * banner handlers share a timer and a version counter, so that a fade started earlier is abandoned
 * when the user hovers over the banner, closes it or acts on it. Resize and window state events
 * are coalesced through a layout timer, then through queued dispatcher callbacks that resize the
 * toolbar and the card viewports and refresh the visible previews. Pointer handlers clear leftover
 * drag state and close open header menus. A shared flag keeps scroll events from overwriting the
 * page while page navigation is scrolling.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DokanNet;
using Microsoft.Win32;
using System.IO.Compression;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using evvoVel.Core;
using evvoVel.Helpers;
using evvoVel.Models;
using evvoVel.ViewModels;
using Point = System.Windows.Point;
using FileAccess = DokanNet.FileAccess;

namespace evvoVel.Views;

public partial class MainWindow : Window
{
    private void OnAnnouncementBannerClick(object sender, MouseButtonEventArgs e)
    {
        _viewModel.IsAnnouncementPopupOpen = true;
        e.Handled = true;
    }

    private void OnAnnouncementCloseClick(object sender, RoutedEventArgs e)
    {
        CancelAnnouncementAutoHide();
        _viewModel.DismissAnnouncement();
        e.Handled = true;
    }

    private void OnAnnouncementActionClick(object sender, RoutedEventArgs e)
    {
        CancelAnnouncementAutoHide();

        // Only an absolute http or https address is opened, through the shell, so other schemes
        // are ignored. The banner is hidden for the session whether or not an address was opened.
        var buttonUrl = _viewModel.ClientAnnouncement?.ButtonUrl;
        if (!string.IsNullOrWhiteSpace(buttonUrl)
            && Uri.TryCreate(buttonUrl, UriKind.Absolute, out var announcementUri)
            && (announcementUri.Scheme == Uri.UriSchemeHttp || announcementUri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(announcementUri.ToString()) { UseShellExecute = true });
        }

        _viewModel.HideAnnouncementForSession();
        e.Handled = true;
    }

    private void OnAnnouncementControlMouseEnter(object sender, MouseEventArgs e)
    {
        // While the pointer is over the banner, the countdown stays stopped, and a fade that is
        // already running is abandoned in its Completed handler.
        _isAnnouncementControlPointerOver = true;
        _announcementAutoHideTimer.Stop();
    }

    private void OnAnnouncementControlMouseLeave(object sender, MouseEventArgs e)
    {
        _isAnnouncementControlPointerOver = false;
        if (_viewModel.HasClientAnnouncement)
        {
            // Leaving the banner restarts a fresh five second countdown, but only while there is
            // still an announcement to hide.
            StartAnnouncementAutoHideCountdown(TimeSpan.FromSeconds(5));
        }
    }

    private void StartAnnouncementAutoHideCountdown(TimeSpan delay)
    {
        // Stopping first restarts the countdown from zero with the new interval, rather than
        // continuing the old one.
        _announcementAutoHideTimer.Stop();
        _announcementAutoHideTimer.Interval = delay;
        _announcementAutoHideTimer.Start();
    }

    private void CancelAnnouncementAutoHide()
    {
        _announcementAutoHideTimer.Stop();
        // Bumping the version makes the Completed handler of any fade already running see a
        // mismatch and return without hiding the banner.
        _announcementAutoHideAnimationVersion++;
        // Passing null removes the animation's hold on Opacity, so the local value set next takes
        // effect.
        AnnouncementBanner.BeginAnimation(UIElement.OpacityProperty, null);
        AnnouncementBanner.Opacity = 1;
        AnnouncementBanner.IsHitTestVisible = true;
    }

    private void OnAnnouncementAutoHideTimerTick(object sender, EventArgs e)
    {
        _announcementAutoHideTimer.Stop();
        if (_isAnnouncementControlPointerOver || !_viewModel.HasClientAnnouncement)
        {
            return;
        }

        // The version is captured for this fade. Hit testing is turned off during the 240 ms fade
        // so clicks pass through the fading banner.
        var version = ++_announcementAutoHideAnimationVersion;
        AnnouncementBanner.IsHitTestVisible = false;
        var fadeAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(240));
        fadeAnimation.Completed += (_, _) =>
        {
            // The fade hides the banner only if no later cancel or fade changed the version and
            // the pointer has not returned. The opacity is then restored to 1 so the banner is
            // visible when shown again.
            if (version != _announcementAutoHideAnimationVersion || _isAnnouncementControlPointerOver)
            {
                return;
            }

            _viewModel.HideAnnouncementForSession();
            AnnouncementBanner.BeginAnimation(UIElement.OpacityProperty, null);
            AnnouncementBanner.Opacity = 1;
            AnnouncementBanner.IsHitTestVisible = true;
        };
        AnnouncementBanner.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        CloseTopConsolePopups();
        if (e.HeightChanged)
        {
            // A height change discards the stored floating sidebar heights, so
            // UpdateFloatingSidebarBounds falls back to the height derived from the window.
            _leftFloatingSidebarHeight = null;
            _rightFloatingSidebarHeight = null;
        }

        QueueLayoutRefresh(animate: false);
    }

    private void OnWindowLocationChanged(object? sender, EventArgs e)
    {
        CloseTopConsolePopups();
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
        {
            // Minimized is never recorded here, so the field keeps the last Normal or Maximized
            // state.
            _lastNonMinimizedWindowState = WindowState;
        }

        CloseTopConsolePopups();
        _leftFloatingSidebarHeight = null;
        _rightFloatingSidebarHeight = null;
        QueueLayoutRefresh(animate: false);
    }

    private void QueueLayoutRefresh(bool animate)
    {
        // Requests are merged until the timer ticks: if any request asked for animation, the
        // combined refresh animates.
        _layoutRefreshAnimate |= animate;
        if (!_layoutRefreshTimer.IsEnabled)
        {
            _layoutRefreshTimer.Start();
        }
    }

    private void OnLayoutRefreshTimerTick(object? sender, EventArgs e)
    {
        // The timer fires once per batch. The flag is read and cleared before the layout runs, so
        // requests made during the update start a new batch.
        _layoutRefreshTimer.Stop();
        var animate = _layoutRefreshAnimate;
        _layoutRefreshAnimate = false;
        UpdateResponsiveLayout(animate);
        QueueCardViewportRefresh();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        MakePopupNonTopmost(SettingsDrawerPopup);
        CloseTopConsolePopups();
    }

    private void CloseTopConsolePopups()
    {
        // Ends any drawer or help center drag and closes the header popups bound to the view
        // model. This runs on resize, on move and on deactivation, so popups are not left at stale
        // screen positions.
        EndDrawerDrag();
        EndHelpCenterDrag();
        _viewModel.IsNotificationCenterOpen = false;
        _viewModel.IsAccountMenuOpen = false;
        _viewModel.IsSettingsQuickMenuOpen = false;
        _viewModel.IsHelpMenuOpen = false;
    }

    private void OnMainWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Transient drag state is cleared on a left click only when no drag-and-drop is running
        // and no context menu is open, so those interactions keep their state.
        if (!_dragDropInProgress
            && e.ChangedButton == MouseButton.Left
            && _openContextMenus.Count == 0)
        {
            ResetTransientInputState(releaseMouseCapture: true);
        }

        if (!_viewModel.IsAccountMenuOpen
            && !_viewModel.IsSettingsQuickMenuOpen
            && !_viewModel.IsHelpMenuOpen)
        {
            return;
        }

        // A click on a menu's own button or inside an open popup leaves the menus alone. The
        // buttons are assumed to toggle their own menus. A click anywhere else closes all three
        // menus.
        if (AccountHeaderActions.IsMouseOver
            || AccountMenuPopup.Child?.IsMouseOver == true
            || SettingsButtonV2.IsMouseOver
            || HelpButtonV2.IsMouseOver
            || SettingsQuickMenuPopup.Child?.IsMouseOver == true
            || HelpDrawerPopup.Child?.IsMouseOver == true)
        {
            return;
        }

        _viewModel.IsAccountMenuOpen = false;
        _viewModel.IsSettingsQuickMenuOpen = false;
        _viewModel.IsHelpMenuOpen = false;
    }

    private void OnMainWindowPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        ResetTransientInputState(releaseMouseCapture: true);
    }

    private void ResetTransientInputState(bool releaseMouseCapture)
    {
        // Clears every pending sidebar, scene card, toolbar filter and material toolbar drag, and
        // the drag-target highlights, so a drag cut short cannot leave stale targets behind.
        _draggedSidebarCategory = null;
        _dragOverSidebarCategory = null;
        _draggedVirtualSet = null;
        _dragOverVirtualSet = null;
        _draggedToolbarFilter = null;
        _draggedMaterialToolbarCategory = null;
        _dragOverMaterialToolbarCategory = null;
        _materialToolbarPointerDown = false;
        SetSidebarCategoryDragTarget(null);
        SetMaterialToolbarCategoryDragTarget(null);
        EndDrawerDrag();
        EndHelpCenterDrag();

        if (releaseMouseCapture)
        {
            // Mouse.Capture(null) is called only when an element holds capture. ReleaseCapture is
            // then called unconditionally.
            if (Mouse.Captured is not null)
            {
                Mouse.Capture(null);
            }

            ReleaseCapture();
        }
    }

    private void UpdateResponsiveLayout(bool animate)
    {
        // Does nothing until the window has a width and the named layout elements exist.
        if (ActualWidth <= 0 || RightRailColumn == null || MainLayoutGrid == null)
        {
            return;
        }

        // Each part compares the window width against its own breakpoint, so the right rail, left
        // rail and toolbar can compact at different widths.
        var shouldCollapseRight = ActualWidth < CompactRightSidebarBreakpoint;
        var shouldCollapseLeft = ActualWidth < CompactLeftSidebarBreakpoint;
        var shouldCompactToolbar = ActualWidth < CompactToolbarBreakpoint;
        _isRightSidebarCompact = shouldCollapseRight;
        _isLeftSidebarCompact = shouldCollapseLeft;
        SceneInfoScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        HeaderContentGrid.Margin = new Thickness(24, 0, shouldCollapseRight ? 18 : 12, 0);

        var targetLeftWidth = shouldCollapseLeft
            ? 0
            : LeftRailWidth;

        // When the right rail is shown, every bound in this expression is 312, so the target width
        // is 312 whatever the window width.
        var targetWidth = shouldCollapseRight
            ? 0
            : Math.Clamp(
                Math.Round(Math.Max(312, Math.Min(312, ActualWidth * 0.205))),
                312,
                312);

        if (shouldCollapseLeft)
        {
            CompactLibraryButton.Visibility = Visibility.Visible;
            // A floating left sidebar stays visible in compact mode. Only the docked one is
            // collapsed.
            if (!_isLeftSidebarFloating)
            {
                LeftSidebarRoot.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            CompactLibraryButton.Visibility = Visibility.Collapsed;
            // Going back to wide mode closes the floating popup and docks the sidebar again before
            // showing it.
            if (_isLeftSidebarFloating)
            {
                CloseLeftSidebarPopup();
            }

            EnsureLeftSidebarDocked();
            LeftSidebarRoot.Visibility = Visibility.Visible;
        }

        if (shouldCollapseRight)
        {
            CompactDetailButton.Visibility = Visibility.Visible;
            if (!_isRightSidebarFloating)
            {
                RightSidebarRoot.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            CompactDetailButton.Visibility = Visibility.Collapsed;
            if (_isRightSidebarFloating)
            {
                CloseRightSidebarPopup();
            }

            EnsureRightSidebarDocked();
            RightSidebarRoot.Visibility = Visibility.Visible;
        }

        // The toolbar, floating bounds and dialogs are updated before the rail widths start
        // animating toward their targets.
        ApplyCompactToolbarLayout(shouldCompactToolbar, shouldCollapseLeft, shouldCollapseRight);
        UpdateFloatingSidebarBounds();
        UpdateResponsiveDialogBounds(resetSettingsPosition: false);
        AnimateLeftRailWidth(targetLeftWidth, animate);
        AnimateRightRailWidth(targetWidth, animate);
    }

    private void ApplyCompactToolbarLayout(bool isCompact, bool isLeftCompact, bool isRightCompact)
    {
        // The "Compact" tag is the marker that UpdateSceneToolbarItemWidths checks to decide
        // whether to stretch items evenly.
        ToolbarFilterListBox.Tag = isCompact ? "Compact" : null;
        SceneSearchColumn.MinWidth = isCompact ? 190 : 260;
        SceneSearchColumn.Width = isCompact
            ? new GridLength(1.55, GridUnitType.Star)
            : new GridLength(2, GridUnitType.Star);
        SceneFilterColumn.MinWidth = isCompact ? 420 : 480;
        SceneFilterColumn.Width = isCompact
            ? new GridLength(4.45, GridUnitType.Star)
            : new GridLength(4, GridUnitType.Star);
        SceneSearchTextBox.Height = isCompact ? 36 : 40;
        SceneFilterDock.Margin = isCompact ? new Thickness(10, 0, 0, 0) : new Thickness(18, 0, 0, 0);
        LibraryScenePanel.Padding = isCompact ? new Thickness(14) : new Thickness(22, 18, 22, 18);
        // In compact mode the toolbar is inset by 98 on the left and 76 on the right, leaving room
        // for the compact library and detail buttons.
        LibraryToolbarGrid.Margin = new Thickness(
            isLeftCompact ? 98 : 0,
            0,
            isRightCompact ? 76 : 0,
            isCompact ? 12 : 18);
        QueueSceneToolbarItemWidthRefresh();
    }

    private void QueueSceneToolbarItemWidthRefresh()
    {
        // Coalesces requests so that at most one width update is pending on the dispatcher at a
        // time.
        if (_sceneToolbarWidthRefreshPending)
        {
            return;
        }

        _sceneToolbarWidthRefreshPending = true;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            // The flag is cleared before the update runs, so the update can queue itself again
            // when containers are not ready.
            _sceneToolbarWidthRefreshPending = false;
            UpdateSceneToolbarItemWidths();
        });
    }

    private void UpdateSceneToolbarItemWidths()
    {
        if (ToolbarFilterListBox.Visibility != Visibility.Visible)
        {
            return;
        }

        var itemCount = ToolbarFilterListBox.Items.Count;
        if (itemCount == 0)
        {
            return;
        }

        var containers = Enumerable.Range(0, itemCount)
            .Select(index => ToolbarFilterListBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)
            .ToArray();
        // If any item container has not been generated yet, the update is retried on the next
        // Render-priority pass instead of working from partial data.
        if (containers.Any(container => container is null))
        {
            QueueSceneToolbarItemWidthRefresh();
            return;
        }

        var isCompact = string.Equals(ToolbarFilterListBox.Tag?.ToString(), "Compact", StringComparison.Ordinal);
        foreach (var container in containers)
        {
            // Widths are reset to automatic first, so that measuring gives each item's natural
            // content width, and so that non-compact mode keeps auto widths.
            container!.Width = double.NaN;
        }

        if (!isCompact || ToolbarFilterListBox.ActualWidth <= 0)
        {
            return;
        }

        foreach (var container in containers)
        {
            container!.Measure(new Size(double.PositiveInfinity, ToolbarFilterListBox.ActualHeight));
        }

        // The space for each item is the width minus 8 px per gap, divided by the item count. For
        // example, 4 items in 500 px gives (500 − 24) / 4 = 119.
        var availableWidth = Math.Max(0, ToolbarFilterListBox.ActualWidth - Math.Max(0, itemCount - 1) * 8.0) / itemCount;
        var widestContainer = containers.Max(container => container!.DesiredSize.Width);
        // If the widest item needs more than that share, for example 130 against 119, the items
        // keep their natural widths instead of being cut to an equal width.
        if (availableWidth < widestContainer)
        {
            return;
        }

        foreach (var container in containers)
        {
            container!.Width = availableWidth;
        }
    }

    private void OnToolbarFilterListBoxLoaded(object sender, RoutedEventArgs e)
    {
        QueueSceneToolbarItemWidthRefresh();
    }

    private void OnToolbarFilterListBoxSizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueSceneToolbarItemWidthRefresh();
    }

    private void UpdateFloatingSidebarBounds()
    {
        // The default floating height is the window height minus 116, clamped to 360–696. For
        // example, 800 gives 684 and 1000 gives 696.
        var popupHeight = Math.Clamp(ActualHeight - 92 - 24, 360, 696);
        var popupMaximumHeight = GetFloatingPopupMaximumHeight();
        // A height the user stored earlier wins over the default. It is still clamped between 360
        // and the screen-based maximum.
        LeftSidebarPopupBorder.Height = Math.Clamp(_leftFloatingSidebarHeight ?? popupHeight, 360, popupMaximumHeight);
        RightSidebarPopupBorder.Height = Math.Clamp(_rightFloatingSidebarHeight ?? popupHeight, 360, popupMaximumHeight);
    }

    private static double GetFloatingPopupMaximumHeight()
    {
        // The maximum is the virtual screen height minus 48, never below 360, so the clamp bounds
        // stay valid.
        return Math.Max(360, SystemParameters.VirtualScreenHeight - 24 - 24);
    }

    private void UpdateResponsiveDialogBounds(bool resetSettingsPosition)
    {
        // Before the layout grid has been measured, the content height is estimated from the
        // window height minus 104, with a floor of 420.
        var contentHeight = MainLayoutGrid.ActualHeight > 0 ? MainLayoutGrid.ActualHeight : Math.Max(420, ActualHeight - 104);
        var availableWidth = Math.Max(640, ActualWidth - 48);
        var availableHeight = Math.Max(420, contentHeight - 32);
        // Dialogs are at most 920 by 760 and shrink with the window, down to 640 by 420. For
        // example, a 1200 px wide window gives a 920 px dialog.
        var dialogWidth = Math.Min(920, availableWidth);
        var dialogHeight = Math.Min(760, availableHeight);

        SettingsDrawerBorder.Width = dialogWidth;
        SettingsDrawerBorder.Height = dialogHeight;

        if (resetSettingsPosition)
        {
            SettingsDrawerPopup.HorizontalOffset = 0;
            SettingsDrawerPopup.VerticalOffset = 0;
        }
        else
        {
            // A dragged settings dialog is kept inside the content area with a 12 px margin. With
            // a 1200 px window and a 920 px dialog, the horizontal offset is limited to ±128.
            var maxHorizontalOffset = Math.Max(0, (ActualWidth - SettingsDrawerBorder.Width) / 2 - 12);
            var maxVerticalOffset = Math.Max(0, (contentHeight - SettingsDrawerBorder.Height) / 2 - 12);
            SettingsDrawerPopup.HorizontalOffset = Math.Clamp(SettingsDrawerPopup.HorizontalOffset, -maxHorizontalOffset, maxHorizontalOffset);
            SettingsDrawerPopup.VerticalOffset = Math.Clamp(SettingsDrawerPopup.VerticalOffset, -maxVerticalOffset, maxVerticalOffset);
        }

        HelpCenterDialogRoot.Width = dialogWidth;
        HelpCenterDialogRoot.Height = dialogHeight;
        ClampHelpCenterPosition();
    }

    private void ClampHelpCenterPosition()
    {
        // Clamping applies only when the help center uses a TranslateTransform, which is the
        // offset that dragging changes. Any other transform is left alone.
        if (HelpCenterDialogRoot.RenderTransform is not TranslateTransform transform)
        {
            return;
        }

        var maxX = Math.Max(0, (ActualWidth - HelpCenterDialogRoot.Width) / 2 - 12);
        var contentHeight = MainLayoutGrid.ActualHeight > 0 ? MainLayoutGrid.ActualHeight : ActualHeight;
        var maxY = Math.Max(0, (contentHeight - HelpCenterDialogRoot.Height) / 2 - 12);
        transform.X = Math.Clamp(transform.X, -maxX, maxX);
        transform.Y = Math.Clamp(transform.Y, -maxY, maxY);
    }

    private void UpdateSceneCardLayout()
    {
        var sceneScrollViewer = FindDescendant<ScrollViewer>(SceneListBoxControl);
        // The width falls back in order: the scroll viewer's viewport, then the list width minus a
        // scrollbar, then the scene viewport width. With none measured, the layout is skipped.
        var viewportWidth = sceneScrollViewer is not null && sceneScrollViewer.ViewportWidth > 0
            ? sceneScrollViewer.ViewportWidth
            : SceneListBoxControl.ActualWidth > 0
                ? Math.Max(0, SceneListBoxControl.ActualWidth - SystemParameters.VerticalScrollBarWidth)
                : SceneViewport.ActualWidth;
        if (viewportWidth <= 0)
        {
            return;
        }

        // Four pixels of slack are taken off, and the view model is given at least 320 even in a
        // very narrow viewport.
        var availableCardAreaWidth = Math.Max(320, viewportWidth - 4);
        _viewModel.UpdateViewportLayout(availableCardAreaWidth);
    }

    private void UpdateMaterialCardLayout()
    {
        var materialScrollViewer = FindDescendant<ScrollViewer>(MaterialAssetListBox);
        var viewportWidth = materialScrollViewer is not null && materialScrollViewer.ViewportWidth > 0
            ? materialScrollViewer.ViewportWidth
            : MaterialAssetListBox.ActualWidth > 0
                ? Math.Max(0, MaterialAssetListBox.ActualWidth - SystemParameters.VerticalScrollBarWidth)
                : SceneViewport.ActualWidth;
        if (viewportWidth <= 0)
        {
            return;
        }

        var availableCardAreaWidth = Math.Max(320, viewportWidth - 4);
        _viewModel.UpdateMaterialViewportLayout(availableCardAreaWidth);
    }

    private void QueueMaterialCardLayoutRefresh()
    {
        // Material relayout requests are dropped while the scene view is active. The shared
        // refresh lays out whichever view is current when it runs.
        if (!_viewModel.IsMaterialLibraryView)
        {
            return;
        }

        QueueCardViewportRefresh();
    }

    private void QueueCardViewportRefresh()
    {
        if (_cardViewportRefreshPending)
        {
            return;
        }

        _cardViewportRefreshPending = true;
        // Runs at Loaded priority after layout, so the viewport sizes are current. It is skipped
        // after application cleanup or while the window is minimized.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _cardViewportRefreshPending = false;
            if (_isApplicationCleanupComplete || WindowState == WindowState.Minimized)
            {
                return;
            }

            if (_viewModel.IsMaterialLibraryView)
            {
                UpdateMaterialCardLayout();
            }
            else
            {
                UpdateSceneCardLayout();
            }

            // Card sizes can change which items are visible, so previews are refreshed after every
            // relayout.
            QueueVisiblePreviewRefresh();
        });
    }

    private void OnMaterialAssetListBoxSizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueMaterialCardLayoutRefresh();
    }

    private void OnPageButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        var tag = element.Tag?.ToString();
        // Paging here assumes a fixed four pages. "prev" and "next" step within 1–4, a numeric tag
        // jumps to that page, and anything else keeps the current page.
        var targetPage = tag switch
        {
            "prev" => Math.Max(1, _currentScenePage - 1),
            "next" => Math.Min(4, _currentScenePage + 1),
            _ when int.TryParse(tag, out var page) => page,
            _ => _currentScenePage
        };

        var sceneScrollViewer = FindDescendant<ScrollViewer>(SceneListBoxControl);
        if (sceneScrollViewer is null)
        {
            return;
        }

        var boundedPage = Math.Clamp(targetPage, 1, 4);
        _currentScenePage = boundedPage;
        // Pages split the scrollable height into thirds. For example, with a scrollable height of
        // 900, page 3 scrolls to 900 × 2 / 3 = 600.
        var targetVerticalOffset = boundedPage == 1
            ? 0
            : sceneScrollViewer.ScrollableHeight * (boundedPage - 1) / 3.0;
        sceneScrollViewer.ScrollToVerticalOffset(targetVerticalOffset);
    }

    private void OnViewModeButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || _viewModel.ViewSizeOptions.Count == 0) return;
        // The "compact" tag picks the third size option when at least three exist. Any other tag
        // picks the second option, or the only one when the list has one entry.
        _viewModel.SelectedViewSize = (element.Tag?.ToString() ?? string.Empty) == "compact" && _viewModel.ViewSizeOptions.Count > 2
            ? _viewModel.ViewSizeOptions[2]
            : _viewModel.ViewSizeOptions[Math.Min(1, _viewModel.ViewSizeOptions.Count - 1)];
        UpdateSceneCardLayout();
        QueueVisiblePreviewRefresh();
    }

    private void OnLogEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The log scrolls only when ShouldAutoScrollLog allows it. Restarting the timer debounces
        // bursts of new entries into one scroll.
        if (!ShouldAutoScrollLog())
        {
            return;
        }

        _logAutoScrollTimer.Stop();
        _logAutoScrollTimer.Start();
    }

    private void OnVirtualSetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        QueueVisiblePreviewRefresh();
    }

    private void OnSceneListScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A viewport width change above 0.1 px, such as a scrollbar appearing, triggers a card
        // relayout.
        if (Math.Abs(e.ViewportWidthChange) > 0.1)
        {
            QueueCardViewportRefresh();
        }

        // Scrolling caused by page navigation is ignored here, so the page it set is not
        // overwritten by intermediate scroll positions.
        if (_isNavigatingScenePage || e.VerticalChange == 0)
        {
            return;
        }

        QueueVisiblePreviewRefresh();
        var firstVisibleIndex = FindFirstVisibleSceneIndex();
        if (firstVisibleIndex >= 0)
        {
            _viewModel.UpdateCurrentScenePageFromVisibleIndex(firstVisibleIndex);
        }
    }

    private void OnMaterialListScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (Math.Abs(e.ViewportWidthChange) > 0.1)
        {
            QueueMaterialCardLayoutRefresh();
        }

        if (_isNavigatingScenePage || e.VerticalChange == 0)
        {
            return;
        }

        QueueVisiblePreviewRefresh();
        // The material list reads its first visible index straight from the wrap panel. It has no
        // container-walking fallback like the scene list.
        var panel = FindDescendant<Controls.VirtualizingWrapPanel>(MaterialAssetListBox);
        if (panel is not null)
        {
            _viewModel.UpdateCurrentMaterialPageFromVisibleIndex(panel.FirstVisibleIndex);
        }
    }

    private void OnScenePageNavigationRequested(int itemIndex)
    {
        var activeListBox = _viewModel.IsMaterialLibraryView ? MaterialAssetListBox : SceneListBoxControl;
        if (activeListBox.Items.Count == 0)
        {
            return;
        }

        // Out-of-range indexes are clamped to the active list. An empty list is ignored.
        var boundedIndex = Math.Clamp(itemIndex, 0, activeListBox.Items.Count - 1);
        // The flag stays set until a Render-priority callback runs after the scroll, and scroll
        // handlers skip page updates meanwhile.
        _isNavigatingScenePage = true;
        var panel = FindDescendant<Controls.VirtualizingWrapPanel>(activeListBox);
        if (panel is not null)
        {
            panel.ScrollToIndex(boundedIndex);
        }
        else
        {
            // Without the virtualizing panel, the standard ListBox scrolling is used to bring the
            // item into view.
            activeListBox.ScrollIntoView(activeListBox.Items[boundedIndex]!);
        }

        _ = Dispatcher.BeginInvoke(() =>
        {
            _isNavigatingScenePage = false;
            QueueVisiblePreviewRefresh();
        }, DispatcherPriority.Render);
    }

    private int FindFirstVisibleSceneIndex()
    {
        var panel = FindDescendant<Controls.VirtualizingWrapPanel>(SceneListBoxControl);
        if (panel is not null)
        {
            return panel.FirstVisibleIndex;
        }

        var viewer = FindDescendant<ScrollViewer>(SceneListBoxControl);
        if (viewer is null)
        {
            return -1;
        }

        // Fallback without the wrap panel: the first generated container whose bottom edge is at
        // or below the top of the viewer counts as first visible. Items without containers are
        // skipped, and -1 means none was found.
        for (var i = 0; i < SceneListBoxControl.Items.Count; i++)
        {
            if (SceneListBoxControl.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container)
            {
                continue;
            }

            var point = container.TransformToAncestor(viewer).Transform(new Point(0, 0));
            if (point.Y + container.ActualHeight >= 0)
            {
                return i;
            }
        }

        return -1;
    }

    private void OnSceneListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Alt plus the wheel zooms the cards instead of scrolling. Without Alt, the event is left
        // to normal scrolling.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            return;
        }

        _viewModel.AdjustCardZoom(e.Delta);
        e.Handled = true;
        UpdateSceneCardLayout();
        QueueVisiblePreviewRefresh();
    }

    private void OnMaterialAssetListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject senderObject || FindDescendant<ScrollViewer>(senderObject) is not ScrollViewer viewer)
        {
            return;
        }

        // Scrolls by the raw wheel delta in pixels, clamped to the scrollable range. For example,
        // a delta of 120 moves up by 120.
        var targetOffset = Math.Clamp(viewer.VerticalOffset - e.Delta, 0, viewer.ScrollableHeight);
        viewer.ScrollToVerticalOffset(targetOffset);
        e.Handled = true;
    }

    private void OnSceneListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The start point is taken relative to the window, and the set under the pointer becomes
        // the drag candidate. Clicks outside a card give null, which blocks dragging.
        _sceneCardDragStartPoint = e.GetPosition(null);
        _draggedVirtualSet = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as VirtualSet;
    }

    private void OnSceneListPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _draggedVirtualSet = null;
        _dragOverVirtualSet = null;
    }

    private void OnSceneListPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragDropInProgress
            || e.LeftButton != MouseButtonState.Pressed
            || _draggedVirtualSet is null)
        {
            return;
        }

        var currentPoint = e.GetPosition(null);
        // The drag begins only once the pointer has moved at least the system drag distance on one
        // axis.
        if (Math.Abs(currentPoint.X - _sceneCardDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(currentPoint.Y - _sceneCardDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // DoDragDrop blocks until the drop ends, so clearing the candidate afterwards means each
        // press starts at most one drag.
        TryDoDragDrop(SceneListBoxControl, _draggedVirtualSet);
        _draggedVirtualSet = null;
        _dragOverVirtualSet = null;
    }

    private bool TryDoDragDrop(DependencyObject source, object data)
    {
        // The flag blocks nested drags. It is reset in the finally block even when the drag fails.
        if (_dragDropInProgress)
        {
            return false;
        }

        _dragDropInProgress = true;
        try
        {
            DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _dragDropInProgress = false;
        }
    }

    private void OnSceneListDragOver(object sender, DragEventArgs e)
    {
        // Only VirtualSet data may be dropped on the scene list. Everything else is refused with
        // None.
        if (!e.Data.GetDataPresent(typeof(VirtualSet)))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = DragDropEffects.Move;
        // The hovered card's VirtualSet is recorded as the drop target. It is null when the
        // pointer is between cards.
        _dragOverVirtualSet = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as VirtualSet;
        e.Handled = true;
    }
}
