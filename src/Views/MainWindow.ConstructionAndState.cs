using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using evvoVel.Models;
using evvoVel.ViewModels;
using Point = System.Windows.Point;

namespace evvoVel.Views;

/// <summary>
/// The window's own part: construction, state, timers, start-up work and the Win32 calls the other
/// parts use. Layout and controls are in MainWindow.xaml; the handlers are in MainWindow.xaml.cs
/// and the other MainWindow.*.cs parts.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Below this window width the right rail folds into a floating popup.</summary>
    private const double CompactRightSidebarBreakpoint = 1360;

    /// <summary>Below this window width the left rail folds into a floating popup.</summary>
    private const double CompactLeftSidebarBreakpoint = 1100;

    /// <summary>Below this window width the library toolbar uses its compact sizes.</summary>
    private const double CompactToolbarBreakpoint = 1500;

    private const double LeftRailWidth = 240;

    /// <summary>The short wait between releasing the drive and closing the window on exit.</summary>
    private const int DeferredExitCleanupDelayMs = 150;

    /// <summary>SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE: only the z-order changes.</summary>
    private const uint SetWindowPosZOrderOnly = 0x0001 | 0x0002 | 0x0010;

    private readonly MainViewModel _viewModel;

    private readonly DispatcherTimer _layoutRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };
    private readonly DispatcherTimer _announcementAutoHideTimer = new() { Interval = TimeSpan.FromSeconds(45) };
    private readonly DispatcherTimer _logAutoScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer _premiumQuotaTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _uiResponsivenessTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _visiblePreviewRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly Stopwatch _uiResponsivenessWatch = Stopwatch.StartNew();
    private long _lastUiResponsivenessPulse;

    private readonly CancellationTokenSource _deferredStartupCancellation = new();
    private CancellationTokenSource _materialThumbnailCancellation = new();
    private readonly CancellationTokenSource _materialThumbnailPreloadCancellation = new();
    private CancellationTokenSource? _sceneThumbnailPreloadCancellation;

    private bool _allowApplicationExit;
    private bool _deferredExitPending;
    private bool _isApplicationCleanupComplete;
    private bool _cardViewportRefreshPending;
    private bool _sceneToolbarWidthRefreshPending;
    private bool _layoutRefreshAnimate;
    private bool _isNavigatingScenePage;
    private int _currentScenePage = 1;

    private bool _isLeftSidebarCompact;
    private bool _isLeftSidebarFloating;
    private bool _isRightSidebarCompact;
    private bool _isRightSidebarFloating;
    private readonly Thickness _dockedLeftSidebarMargin;
    private readonly Thickness _dockedRightSidebarMargin;
    private double? _leftFloatingSidebarHeight;
    private double? _rightFloatingSidebarHeight;

    private bool _isAnnouncementControlPointerOver;
    private int _announcementAutoHideAnimationVersion;
    private bool _premiumQuotaShowing;
    private int _premiumQuotaAnimationVersion;
    private string? _lastPremiumQuotaText;

    private bool _dragDropInProgress;
    private Point _sceneCardDragStartPoint;
    private VirtualSet? _draggedVirtualSet;
    private VirtualSet? _dragOverVirtualSet;
    private Point _sidebarCategoryDragStartPoint;
    private SidebarListItem? _draggedSidebarCategory;
    private SidebarListItem? _dragOverSidebarCategory;
    private Point _toolbarFilterDragStartPoint;
    private string? _draggedToolbarFilter;
    private Point _materialToolbarCategoryDragStartPoint;
    private SidebarListItem? _draggedMaterialToolbarCategory;
    private SidebarListItem? _dragOverMaterialToolbarCategory;
    private bool _materialToolbarPointerDown;
    private Point _materialToolbarPointerStart;
    private double _materialToolbarStartOffset;
    private readonly HashSet<ContextMenu> _openContextMenus = new();

    private readonly Queue<MaterialAsset> _materialThumbnailQueue = new();
    private readonly HashSet<MaterialAsset> _materialThumbnailQueued = new();
    private bool _materialThumbnailWorkerRunning;
    private bool _materialThumbnailPreloadStarted;

    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private System.Windows.Forms.ContextMenuStrip? _trayMenu;
    private long _lastTrayToggleTimestamp;
    private WindowState _lastNonMinimizedWindowState = WindowState.Normal;

    /// <summary>One toast window, reused for every import notification.</summary>
    private ImportStatusWindow? _importStatusWindow;

    /// <summary>The settings drawer's header while it is being dragged, with the pointer and popup offsets at the start.</summary>
    private UIElement? _drawerDragHandle;
    private Point _drawerDragStart;
    private Point _drawerDragOrigin;

    /// <summary>The help centre's header while it is being dragged, with the pointer and translation at the start.</summary>
    private UIElement? _helpCenterDragHandle;
    private Point _helpCenterDragStart;
    private Point _helpCenterDragOrigin;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainViewModel();
        DataContext = _viewModel;
        _dockedLeftSidebarMargin = LeftSidebarRoot.Margin;
        _dockedRightSidebarMargin = RightSidebarRoot.Margin;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.PremiumQuotaNoticeRequested += OnPremiumQuotaNoticeRequested;
        _viewModel.ScenePageNavigationRequested += OnScenePageNavigationRequested;
        _viewModel.ImportStatusRequested += OnImportStatusRequested;
        _viewModel.ForcedApplicationExitRequested += OnForcedApplicationExitRequested;
        _viewModel.VirtualSets.CollectionChanged += OnVirtualSetsChanged;
        _viewModel.HotScenes.CollectionChanged += OnVirtualSetsChanged;
        _viewModel.RecentScenes.CollectionChanged += OnVirtualSetsChanged;
        _viewModel.LogEntries.CollectionChanged += OnLogEntriesChanged;

        _layoutRefreshTimer.Tick += OnLayoutRefreshTimerTick;
        _announcementAutoHideTimer.Tick += OnAnnouncementAutoHideTimerTick;
        _logAutoScrollTimer.Tick += OnLogAutoScrollTimerTick;
        _premiumQuotaTimer.Tick += OnPremiumQuotaTimerTick;
        _uiResponsivenessTimer.Tick += OnUiResponsivenessTimerTick;
        _visiblePreviewRefreshTimer.Tick += OnVisiblePreviewRefreshTimerTick;
        _uiResponsivenessTimer.Start();

        LocationChanged += OnWindowLocationChanged;
        StateChanged += OnWindowStateChanged;
        Deactivated += OnWindowDeactivated;
        Activated += OnWindowActivated;
        ContentRendered += OnFirstContentRendered;

        RegisterPreviewLazyLoading(SceneListBoxControl);
        RegisterPreviewLazyLoading(HomeHotListBoxControl);
        RegisterMaterialListScrolling(MaterialAssetListBox);
        HomeHotListBoxControl.PreviewMouseWheel += OnNestedHomeMouseWheel;
    }

    /// <summary>
    /// Stops the secure-mount host left running by the previous session, so that this client can
    /// mount the protected drive itself. App sets it; the window awaits it before its start-up work.
    /// </summary>
    public Func<Task>? StopStartupSecureMountHostAsync { get; init; }

    /// <summary>
    /// The start-up work waits until the first frame is on screen and the dispatcher is idle, so
    /// the splash hands over to a drawn window. Closing the window before then cancels it.
    /// </summary>
    private async void OnFirstContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnFirstContentRendered;
        var cancellationToken = _deferredStartupCancellation.Token;
        QueueLayoutRefresh(animate: false);
        _viewModel.LoadCachedAnnouncement();

        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        if (StopStartupSecureMountHostAsync is not null && !cancellationToken.IsCancellationRequested)
        {
            // As on exit (App.OnExit), a host that cannot be stopped does not stop the start.
            try
            {
                await StopStartupSecureMountHostAsync();
            }
            catch
            {
            }
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _viewModel.StartBackgroundRefresh();
        _viewModel.WarmMaterialCacheAfterStartup();
        await _viewModel.RefreshCloudScenesForStartupAsync();
        if (!cancellationToken.IsCancellationRequested)
        {
            _viewModel.WarmSceneThumbnailCacheAfterStartup();
        }
    }

    private void OnImportStatusRequested(ImportStatusNotification notification)
    {
        if (notification.Kind == ImportStatusKind.Close)
        {
            _importStatusWindow?.Hide();
            return;
        }

        _importStatusWindow ??= new ImportStatusWindow();
        _importStatusWindow.UpdateStatus(notification);
    }

    /// <summary>
    /// A frozen account: the view model has logged out and released the drive, so the window
    /// closes without asking and without keeping the secure-mount host, and the application ends.
    /// </summary>
    private void OnForcedApplicationExitRequested()
    {
        _allowApplicationExit = true;
        Close();
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>
    /// Coming back to the window clears drag state left by a drag that ended outside it.
    /// </summary>
    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (!_dragDropInProgress && _openContextMenus.Count == 0)
        {
            ResetTransientInputState(releaseMouseCapture: false);
        }
    }

    /// <summary>
    /// Keeps an open popup above this window but no longer above other applications' windows.
    /// </summary>
    private static void MakePopupNonTopmost(Popup popup)
    {
        if (popup.Child is not null && PresentationSource.FromVisual(popup.Child) is HwndSource source)
        {
            SetWindowPos(source.Handle, HwndNoTopmost, 0, 0, 0, 0, SetWindowPosZOrderOnly);
        }
    }

    private void OnSettingsDrawerHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not UIElement handle)
        {
            return;
        }

        _drawerDragHandle = handle;
        _drawerDragStart = e.GetPosition(this);
        _drawerDragOrigin = new Point(SettingsDrawerPopup.HorizontalOffset, SettingsDrawerPopup.VerticalOffset);
        handle.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>The drawer follows the pointer, kept 12 px inside the window by UpdateResponsiveDialogBounds.</summary>
    private void OnSettingsDrawerHeaderMouseMove(object sender, MouseEventArgs e)
    {
        if (_drawerDragHandle is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var delta = e.GetPosition(this) - _drawerDragStart;
        SettingsDrawerPopup.HorizontalOffset = _drawerDragOrigin.X + delta.X;
        SettingsDrawerPopup.VerticalOffset = _drawerDragOrigin.Y + delta.Y;
        UpdateResponsiveDialogBounds(resetSettingsPosition: false);
    }

    private void OnSettingsDrawerHeaderMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndDrawerDrag();
    }

    private void EndDrawerDrag()
    {
        var handle = _drawerDragHandle;
        _drawerDragHandle = null;
        handle?.ReleaseMouseCapture();
    }

    private void OnHelpCenterHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not UIElement handle || HelpCenterDialogRoot.RenderTransform is not TranslateTransform transform)
        {
            return;
        }

        _helpCenterDragHandle = handle;
        _helpCenterDragStart = e.GetPosition(this);
        _helpCenterDragOrigin = new Point(transform.X, transform.Y);
        handle.CaptureMouse();
        e.Handled = true;
    }

    private void OnHelpCenterHeaderMouseMove(object sender, MouseEventArgs e)
    {
        if (_helpCenterDragHandle is null
            || e.LeftButton != MouseButtonState.Pressed
            || HelpCenterDialogRoot.RenderTransform is not TranslateTransform transform)
        {
            return;
        }

        var delta = e.GetPosition(this) - _helpCenterDragStart;
        transform.X = _helpCenterDragOrigin.X + delta.X;
        transform.Y = _helpCenterDragOrigin.Y + delta.Y;
        ClampHelpCenterPosition();
    }

    private void OnHelpCenterHeaderMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndHelpCenterDrag();
    }

    private void EndHelpCenterDrag()
    {
        var handle = _helpCenterDragHandle;
        _helpCenterDragHandle = null;
        handle?.ReleaseMouseCapture();
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}
