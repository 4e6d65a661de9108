/*
 * Shows a modal dialog describing an available update (versions, package size, publish time,
 * release notes) and reports which action the user chose. Show builds the window, attaches an
 * owner only when one is visible, runs it modally and reads SelectedAction once it closes. Each
 * deliberate ending goes through Complete, which records the action, sets _allowClose and sets
 * DialogResult. While the update is mandatory or an install is running, OnWindowClosing cancels
 * any close that did not come through Complete. Installing swaps the details for a progress panel,
 * downloads the installer while reporting progress, launches it and completes with Install; on
 * failure it restores the details view and keeps the error message.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.Views;

public partial class SoftwareUpdateWindow : Window
{
    private readonly SoftwareUpdateCheckResult _update;
    private readonly bool _isMandatory;
    /// <summary>
    /// Set only by Complete; it lets OnWindowClosing allow a close that it would otherwise cancel.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Blocks a second OnInstallClick, Later and Enter while a download or launch is in progress.
    /// </summary>
    private bool _isInstalling;
    /// <summary>
    /// Byte count and time of the last speed sample; both move only when a new sample is taken.
    /// </summary>
    private long _lastProgressBytes;
    private DateTime _lastProgressAtUtc = DateTime.UtcNow;

    public SoftwareUpdateWindow(SoftwareUpdateCheckResult update)
    {
        InitializeComponent();

        _update = update;
        _isMandatory = update.IsMandatory;

        TitleTextBlock.Text = $"发现新版本 v{update.LatestVersion}";
        SubtitleTextBlock.Text = _isMandatory
            ? "需要更新后才能继续使用"
            : "建议升级以获得最新功能与修复";

        CurrentVersionTextBlock.Text = $"v{update.CurrentVersion}";
        LatestVersionTextBlock.Text = $"v{update.LatestVersion}";
        PackageSizeTextBlock.Text = FormatFileSize(update.Manifest.Size);
        PublishedAtTextBlock.Text = update.Manifest.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        ReleaseNotesHeaderTextBlock.Text = $"更新内容 · v{update.LatestVersion}";

        // Falls back to a single default note when the manifest lists none, so the list is never
        // empty.
        ReleaseNotesItemsControl.ItemsSource = update.Manifest.ReleaseNotes.Count > 0
            ? update.Manifest.ReleaseNotes
            : ["性能优化与稳定性改进"];

        // ScrollableHeight is only known after layout, so the hint is shown on Loaded, and only
        // when the content overflows by more than one unit.
        Loaded += (_, _) =>
        {
            ScrollHintTextBlock.Visibility = UpdateDetailsScrollViewer.ScrollableHeight > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
        };

        // For mandatory updates the close button is hidden and the secondary button becomes the
        // exit choice that OnSecondaryClick completes with Exit.
        if (_isMandatory)
        {
            MandatoryNotice.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Collapsed;
            SecondaryButton.Content = "退出软件";
        }
    }

    public SoftwareUpdateDialogAction SelectedAction { get; private set; }

    public static SoftwareUpdateDialogAction Show(
        Window? owner,
        SoftwareUpdateCheckResult update)
    {
        var window = new SoftwareUpdateWindow(update);
        // WPF rejects an Owner that has never been shown, so a null or hidden owner leaves the
        // dialog unowned.
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
        }

        window.ShowDialog();
        return window.SelectedAction;
    }

    /// <summary>
    /// Values under 1 MB use KB. For example, 512000 gives 500.0 KB and 5242880 gives 5.0 MB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        return $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }

    private async void OnInstallClick(object? sender, RoutedEventArgs e)
    {
        if (_isInstalling)
        {
            return;
        }

        // This is set before the first await, so a second click during the download returns at the
        // check above.
        _isInstalling = true;
        CloseButton.IsEnabled = false;
        SecondaryButton.IsEnabled = false;
        InstallButton.IsEnabled = false;

        UpdateHeaderPanel.Visibility = Visibility.Collapsed;
        UpdateFooterPanel.Visibility = Visibility.Collapsed;
        UpdateDetailsPanel.Visibility = Visibility.Collapsed;
        UpdateProgressPanel.Visibility = Visibility.Visible;
        ProgressErrorTextBlock.Text = string.Empty;
        TitleTextBlock.Text = "正在安装更新";
        SubtitleTextBlock.Text = "安装程序准备完成后，本应用将自动关闭";
        // The window is resized to the smaller progress panel now, and again at Loaded priority
        // once pending layout has run, so the height matches the newly shown content.
        UpdateLayout();
        SizeToContent = SizeToContent.Height;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateLayout();
            SizeToContent = SizeToContent.Height;
        }), System.Windows.Threading.DispatcherPriority.Loaded);

        _lastProgressBytes = 0;
        _lastProgressAtUtc = DateTime.UtcNow;

        try
        {
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // controls can be set directly here.
            var progress = new Progress<SoftwareUpdateDownloadProgress>(value =>
            {
                UpdateProgressBar.Value = value.Percentage;
                var now = DateTime.UtcNow;
                var elapsed = (now - _lastProgressAtUtc).TotalSeconds;
                var speedText = string.Empty;
                // Speed is sampled at most every half second, and the text is empty between
                // samples. For example, 1048576 more bytes in 0.5 s gives 2097152 B/s, shown as
                // 2.0 MB/s.
                if (elapsed >= 0.5)
                {
                    var speedBytesPerSecond = (value.DownloadedBytes - _lastProgressBytes) / elapsed;
                    speedText = elapsed >= 0.5 && speedBytesPerSecond > 0
                        ? $" · {FormatFileSize((long)speedBytesPerSecond)}/s"
                        : string.Empty;
                    _lastProgressBytes = value.DownloadedBytes;
                    _lastProgressAtUtc = now;
                }

                ProgressStatusTextBlock.Text =
                    $"已下载 {FormatFileSize(value.DownloadedBytes)} / {FormatFileSize(value.TotalBytes)}（{value.Percentage:0}%）{speedText}";
            });

            var updateService = new SoftwareUpdateService("https://updates.example/updates/windows/latest.json", null);
            var installerPath = await updateService.DownloadInstallerAsync(_update.Manifest, progress);

            ProgressTitleTextBlock.Text = "正在启动安装程序";
            ProgressDescriptionTextBlock.Text = "更新已下载并通过安全校验，应用即将关闭并继续安装。";
            ProgressStatusTextBlock.Text = "正在安装…";

            // The installer is launched and given a second, then Complete closes the dialog and
            // passes Install back through Show.
            SoftwareUpdateService.LaunchInstaller(installerPath);
            await Task.Delay(1000);
            Complete(SoftwareUpdateDialogAction.Install);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a network timeout with a fixed message; any other
            // exception shows its own message.
            RestoreAfterDownloadFailure("网络连接超时，请检查网络后点击「立即在线更新」重试。");
        }
        catch (Exception ex)
        {
            RestoreAfterDownloadFailure(ex.Message);
        }
    }

    /// <summary>
    /// Reverses the UI changes made by OnInstallClick and clears _isInstalling, so closing, Later
    /// and retry work again; the progress texts are reset to their download wording for the next
    /// attempt.
    /// </summary>
    private void RestoreAfterDownloadFailure(string message)
    {
        _isInstalling = false;
        CloseButton.IsEnabled = true;
        SecondaryButton.IsEnabled = true;
        InstallButton.IsEnabled = true;
        UpdateHeaderPanel.Visibility = Visibility.Visible;
        UpdateFooterPanel.Visibility = Visibility.Visible;
        UpdateDetailsPanel.Visibility = Visibility.Visible;
        UpdateProgressPanel.Visibility = Visibility.Collapsed;
        UpdateLayout();
        SizeToContent = SizeToContent.Height;

        TitleTextBlock.Text = "更新下载失败";
        SubtitleTextBlock.Text = "请检查网络后重试更新";
        ProgressTitleTextBlock.Text = "正在下载更新";
        ProgressDescriptionTextBlock.Text = "下载完成后将自动启动安装程序，请稍候…";
        ProgressErrorTextBlock.Text = message;
        ProgressStatusTextBlock.Text = string.Empty;
    }

    private void OnLaterClick(object? sender, RoutedEventArgs e)
    {
        if (!_isMandatory && !_isInstalling)
        {
            Complete(SoftwareUpdateDialogAction.Later);
        }
    }

    private void OnSecondaryClick(object? sender, RoutedEventArgs e)
    {
        Complete(_isMandatory ? SoftwareUpdateDialogAction.Exit : SoftwareUpdateDialogAction.Later);
    }

    /// <summary>
    /// _allowClose must be set before DialogResult, because setting DialogResult closes the modal
    /// window and raises OnWindowClosing, which would otherwise cancel the close.
    /// </summary>
    private void Complete(SoftwareUpdateDialogAction action)
    {
        SelectedAction = action;
        _allowClose = true;
        DialogResult = true;
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if ((_isMandatory || _isInstalling) && !_allowClose)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Enter is always marked handled, so it never reaches a focused button; it picks Later only
    /// for optional updates that are not installing.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        if (!_isMandatory && !_isInstalling)
        {
            Complete(SoftwareUpdateDialogAction.Later);
        }
    }

    /// <summary>
    /// DragMove needs the left button held down, hence the ButtonState check.
    /// </summary>
    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
