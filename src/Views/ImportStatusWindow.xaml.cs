/*
 * Shows a small import-status notice in the top-right corner of the work area. The window takes no
 * focus, lets mouse clicks pass through, and has no taskbar button. UpdateStatus maps the
 * notification kind to a title, message, icon, colours and progress visibility, rebinds,
 * repositions and shows the window. A shared timer hides the window 3 s after success or 5 s after
 * failure; while in progress it stays up until the next update.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using evvoVel.Models;

namespace evvoVel.Views;

public partial class ImportStatusWindow : Window
{
    /// <summary>
    /// These are Win32 extended-style values: the extended-style index, click-through, tool window
    /// without a taskbar button, and no activation when shown.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    private readonly DispatcherTimer _closeTimer;

    public ImportStatusWindow()
    {
        InitializeComponent();

        _closeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // Hide rather than Close keeps the instance reusable for the next UpdateStatus call.
        _closeTimer.Tick += (_, _) =>
        {
            _closeTimer.Stop();
            Hide();
        };

        SourceInitialized += OnSourceInitialized;
        Loaded += (_, _) => PositionAtTopRight();
    }

    public string StatusTitle { get; private set; } = "正在导入 calneRel";

    public string SceneName { get; private set; } = string.Empty;

    public string StatusMessage { get; private set; } = "正在连接并添加场景，请稍候…";

    public string IconText { get; private set; } = "↻";

    public Brush AccentBrush { get; private set; } =
        new SolidColorBrush(Color.FromRgb(0x4A, 0x6C, 0xF7));

    public Brush IconBackground { get; private set; } =
        new SolidColorBrush(Color.FromRgb(0xE8, 0xED, 0xFF));

    public Visibility ProgressVisibility { get; private set; } = Visibility.Visible;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint windowHandle, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint windowHandle, int index, int newLong);

    public void UpdateStatus(ImportStatusNotification notification)
    {
        // Stopping first keeps a hide left over from an earlier success or failure from hiding the
        // new status.
        _closeTimer.Stop();
        SceneName = notification.SceneName;

        switch (notification.Kind)
        {
            case ImportStatusKind.InProgress:
                _closeTimer.Interval = TimeSpan.FromSeconds(3);
                StatusTitle = "正在导入 calneRel";
                StatusMessage = "正在连接并添加场景，请稍候…";
                IconText = "↻";
                AccentBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x6C, 0xF7));
                IconBackground = new SolidColorBrush(Color.FromRgb(0xE8, 0xED, 0xFF));
                ProgressVisibility = Visibility.Visible;
                break;

            case ImportStatusKind.Success:
                _closeTimer.Interval = TimeSpan.FromSeconds(3);
                StatusTitle = "成功导入到 calneRel";
                // An empty or whitespace message falls back to the default text for that outcome.
                StatusMessage = string.IsNullOrWhiteSpace(notification.Message)
                    ? "场景已经可以在 calneRel 中使用。"
                    : notification.Message;
                IconText = "✓";
                AccentBrush = new SolidColorBrush(Color.FromRgb(0x12, 0xB7, 0x6A));
                IconBackground = new SolidColorBrush(Color.FromRgb(0xEA, 0xFB, 0xF2));
                ProgressVisibility = Visibility.Collapsed;
                _closeTimer.Start();
                break;

            case ImportStatusKind.Failure:
                StatusTitle = "导入 calneRel 失败";
                StatusMessage = string.IsNullOrWhiteSpace(notification.Message)
                    ? "请检查 calneRel 状态后重试。"
                    : notification.Message;
                IconText = "!";
                AccentBrush = new SolidColorBrush(Color.FromRgb(0xF0, 0x44, 0x38));
                IconBackground = new SolidColorBrush(Color.FromRgb(0xFE, 0xEC, 0xEA));
                ProgressVisibility = Visibility.Collapsed;
                _closeTimer.Interval = TimeSpan.FromSeconds(5);
                _closeTimer.Start();
                break;
        }

        // The properties raise no change notifications, so clearing and reassigning the
        // DataContext forces every binding to re-read them.
        DataContext = null;
        DataContext = this;
        PositionAtTopRight();

        if (!IsVisible)
        {
            Show();
        }
    }

    private void PositionAtTopRight()
    {
        var workArea = SystemParameters.WorkArea;
        // For example, a work-area right edge of 1920 and a Width of 360 give a Left of 1538,
        // leaving a 22-unit margin from the edge.
        Left = workArea.Right - Width - 22;
        Top = workArea.Top + 22;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The window handle exists only from SourceInitialized onward; the new flags are ORed in
        // so the existing extended styles stay.
        var handle = new WindowInteropHelper(this).Handle;
        var extendedStyle = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle,
            extendedStyle | WsExTransparent | WsExToolWindow | WsExNoActivate);
    }
}
