/*
 * Moves the right sidebar between its docked grid cell and a floating popup, animates the widths
 * of the left and right rail columns and the height of the console, and runs the window's close,
 * tray and exit flow. OnClosing routes every close. Unless exit is already allowed, it either
 * cancels and hides to the tray or cancels and starts BeginDeferredApplicationExit. That method
 * sets _allowApplicationExit, awaits the encrypted drive shutdown under a timeout, and then calls
 * Close again, so OnClosing falls through to CleanupBeforeApplicationExit. _allowApplicationExit,
 * _deferredExitPending and _isApplicationCleanupComplete keep restore, exit and cleanup from
 * running twice or after shutdown has begun.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVel.Models;
using evvoVel.Helpers;

namespace evvoVel.Views
{

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// 将侧边栏从主布局容器中提取出来，改由自定义浮层显示。
    /// </summary>
    private void ShowRightSidebarPopup()
    {
        // The sidebar is already hosted by the popup, so repeating the move would only restart the
        // fade and recompute the offsets.
        if (_isRightSidebarFloating)
        {
            return;
        }

        // 把 RightSidebarRoot 临时挪出主容器到 popup 中
        if (RightSidebarRoot.Parent is Panel parent)
        {
            // A WPF element can have only one parent, so it must leave its panel before it can be
            // assigned as the popup's content.
            parent.Children.Remove(RightSidebarRoot);
        }

        UpdateFloatingSidebarBounds();
        // The docked margin is dropped while floating; EnsureRightSidebarDocked restores it from
        // _dockedRightSidebarMargin.
        RightSidebarRoot.Margin = new Thickness(0);
        // In compact mode the docked root is collapsed, so it is forced visible for the popup.
        RightSidebarRoot.Visibility = Visibility.Visible;
        RightSidebarPopupContent.Content = RightSidebarRoot;

        // HorizontalOffset 采用边界位置：
        //   - 浮层右侧 X（浮层 X + 总宽）距父窗 Width 至少保留 6px，避免浮层太靠右被裁切
        //   - 浮层总宽取 Border.Width +24（浮层 padding/border 概算），偏移量最少为 6px
        double popupWidth = RightSidebarPopupBorder.Width + 24;
        // Example: ActualWidth 1200 and Border.Width 320 give popupWidth 344 and an offset of 1200
        // - 344 - 6 = 850. When the window is narrower than popupWidth + 12, the offset clamps to
        // 6 so the left edge stays inside the window.
        RightSidebarPopup.HorizontalOffset = Math.Max(6, ActualWidth - popupWidth - 6);
        RightSidebarPopup.VerticalOffset = 60;

        // The flag is set before the popup opens; CloseRightSidebarPopup later reads it to decide
        // whether the fade touched Opacity.
        _isRightSidebarFloating = true;
        RightSidebarPopup.IsOpen = true;
        RightSidebarRoot.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            });

    }

    /// <summary>
    /// 关闭浮层并将侧边栏重新嵌回主布局，同时恢复其当前显示状态。
    /// </summary>
    private void CloseRightSidebarPopup()
    {
        // The state is captured before it is cleared, so the final step can tell whether this was
        // a floating-to-docked transition.
        bool wasFloating = _isRightSidebarFloating;
        _isRightSidebarFloating = false;
        // The method can also run when nothing is floating; it still redocks, so it doubles as a
        // way to force the docked layout.
        if (RightSidebarPopup.IsOpen)
        {
            RightSidebarPopup.IsOpen = false;
        }

        // 先把 RightSidebarRoot 从 popup 拿回，再重新嵌回主布局
        RightSidebarPopupContent.Content = null;

        // Clearing the popup content leaves the root without a parent, so docking re-adds it to
        // MainLayoutGrid instead of moving it between panels.
        EnsureRightSidebarDocked();

        // A docked sidebar stays collapsed in compact mode and visible otherwise.
        RightSidebarRoot.Visibility = _isRightSidebarCompact ? Visibility.Collapsed : Visibility.Visible;
        // Only the floating path ran the fade on Opacity, so only that path resets it to fully
        // opaque; otherwise the current value is kept.
        RightSidebarRoot.Opacity = wasFloating ? 1 : RightSidebarRoot.Opacity;
    }


    /// <summary>
    /// 把右侧栏重新固定到主布局中，并恢复其停靠时的外边距。
    /// </summary>
    private void EnsureRightSidebarDocked()
    {
        // The root is removed only from a panel other than MainLayoutGrid. A ContentControl parent
        // is not a Panel, which is why the popup content is cleared before this call.
        if (RightSidebarRoot.Parent is Panel currentPanel && currentPanel != MainLayoutGrid)
        {
            currentPanel.Children.Remove(RightSidebarRoot);
        }

        // The Contains check stops a second Add, which WPF would reject because the element is
        // already a child.
        if (!MainLayoutGrid.Children.Contains(RightSidebarRoot))
        {
            MainLayoutGrid.Children.Add(RightSidebarRoot);
        }

        // The grid cell is set again each time, so the root ends up in row 0, column 2 whatever
        // path brought it here.
        Grid.SetRow(RightSidebarRoot, 0);
        Grid.SetColumn(RightSidebarRoot, 2);
        RightSidebarRoot.Margin = _dockedRightSidebarMargin;
    }

    /// <summary>
    /// 以动画方式移动左侧边栏到目标宽度。
    /// </summary>
    /// <param name="targetWidth">目标宽度。</param>
    /// <param name="animate">是否启用动画。</param>
    private void AnimateLeftRailWidth(double targetWidth, bool animate)
    {
        // ActualWidth is 0 before the first layout pass or while the column has no size. The code
        // then falls back to the declared Width's Value, using 0 if that is NaN.
        var currentWidth = LeftRailColumn.ActualWidth > 0
            ? LeftRailColumn.ActualWidth
            : double.IsNaN(LeftRailColumn.Width.Value) ? 0 : LeftRailColumn.Width.Value;
        var targetLength = new GridLength(targetWidth, GridUnitType.Pixel);

        // Differences under 1 px, or animate = false, snap straight to the target without starting
        // an animation.
        if (!animate || Math.Abs(currentWidth - targetWidth) < 1)
        {
            // Passing null removes any running width animation; an active animation outranks local
            // values, so without this the assignment below would not show.
            LeftRailColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            LeftRailColumn.Width = targetLength;
            return;
        }

        // The animation starts from the current pixel width, so a new call made mid-animation
        // continues from where the column is.
        var animation = new GridLengthAnimation
        {
            From = new GridLength(currentWidth, GridUnitType.Pixel),
            To = targetLength,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        // Layout and preview refreshes are queued once, when the width settles, instead of on
        // every animation frame.
        animation.Completed += (_, _) =>
        {
            QueueLayoutRefresh(false);
            QueueVisiblePreviewRefresh();
        };
        // Calling BeginAnimation again replaces any animation still running on the column's width.
        LeftRailColumn.BeginAnimation(ColumnDefinition.WidthProperty, animation);
    }

    /// <summary>
    /// 以动画方式移动右侧边栏到目标宽度，避免折叠状态切换时突兀。
    /// </summary>
    /// <param name="targetWidth">目标宽度。</param>
    /// <param name="animate">是否启用动画。</param>
    private void AnimateRightRailWidth(double targetWidth, bool animate)
    {
        // Same steps as AnimateLeftRailWidth, but this animation runs for 240 ms instead of 180
        // ms.
        var currentWidth = RightRailColumn.ActualWidth > 0
            ? RightRailColumn.ActualWidth
            : (double.IsNaN(RightRailColumn.Width.Value) ? 0 : RightRailColumn.Width.Value);
        var targetLength = new GridLength(targetWidth, GridUnitType.Pixel);

        if (!animate || Math.Abs(currentWidth - targetWidth) < 1)
        {
            RightRailColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            RightRailColumn.Width = targetLength;
            return;
        }

        var animation = new GridLengthAnimation
        {
            From = new GridLength(currentWidth, GridUnitType.Pixel),
            To = targetLength,
            Duration = TimeSpan.FromMilliseconds(240),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        animation.Completed += (_, _) =>
        {
            QueueLayoutRefresh(false);
            QueueVisiblePreviewRefresh();
        };
        RightRailColumn.BeginAnimation(ColumnDefinition.WidthProperty, animation);
    }

    /// <summary>
    /// 以动画方式调整终端面板高度。
    /// </summary>
    /// <param name="expand">是否展开终端面板。</param>
    private void AnimateConsole(bool expand)
    {
        // The panel must be visible before it grows; otherwise the height would animate on a
        // collapsed element and nothing would show.
        if (expand)
        {
            ConsolePanel.Visibility = Visibility.Visible;
        }

        // Starting from ActualHeight lets a reversed toggle continue from the current height; 150
        // is the expanded height and 0 the collapsed one.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = ConsolePanel.ActualHeight,
            To = expand ? 150 : 0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        if (!expand)
        {
            // The panel is collapsed only after it has shrunk to 0, so the slide-out stays
            // visible; expanding attaches no handler.
            animation.Completed += (_, _) => ConsolePanel.Visibility = Visibility.Collapsed;
        }

        // After completion the animation keeps holding Height at its end value, so later local
        // Height assignments will not show while it holds.
        ConsolePanel.BeginAnimation(HeightProperty, animation);
    }

    /// <summary>
    /// 在窗口关闭前保存状态并结束后台工作。
    /// </summary>
    /// <param name="sender">事件来源。</param>
    /// <param name="e">取消事件参数。</param>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        // _allowApplicationExit is true only once BeginDeferredApplicationExit has started; the
        // close then goes straight to cleanup.
        if (!_allowApplicationExit)
        {
            // The saved action applies when confirmation is skipped; the dialog can override it
            // below.
            var closeAction = _viewModel.PreferredCloseAction;
            if (!_viewModel.SkipCloseConfirmation)
            {
                var dialog = new CloseSoftwareDialog
                {
                    Owner = this
                };

                // ShowDialog returns a nullable bool, so both null and false cancel the close.
                if (dialog.ShowDialog() != true)
                {
                    e.Cancel = true;
                    // Activation is queued at Input priority so it runs after the modal dialog has
                    // torn down and gives focus back to this window.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        Activate();
                        Focus();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                    return;
                }

                closeAction = dialog.SelectedAction;
                if (dialog.DoNotAskAgain)
                {
                    // The chosen action is persisted only when DoNotAskAgain is ticked; otherwise
                    // it applies to this close alone.
                    _viewModel.SaveClosePreference(true, closeAction);
                }
            }

            if (closeAction == CloseSoftwareAction.MinimizeToTray)
            {
                e.Cancel = true;
                // The close is cancelled and the window only hides, so the process and view model
                // keep running.
                MinimizeToTray();
                return;
            }

            // 用户明确选择退出程序时也不能因为逻辑卷正在释放而立刻结束 WPF 生命周期。
            // 先隐藏托盘和窗口，异步等待保护快照与卷释放完成，再设置退出标记关闭自身。
            e.Cancel = true;
            BeginDeferredApplicationExit();
            return;
        }

        // This is reached on the second Close issued by BeginDeferredApplicationExit, or on any
        // close after exit was allowed.
        CleanupBeforeApplicationExit();
    }

    /// <summary>
    /// 从关闭窗口或托盘菜单触发的退出流程，必须先异步等待逻辑卷安全释放。
    /// </summary>
    private async void BeginDeferredApplicationExit()
    {
        // This guard stops a second run when both the tray Exit item and a window close start the
        // flow, or after cleanup has finished.
        if (_deferredExitPending || _isApplicationCleanupComplete)
        {
            return;
        }

        _deferredExitPending = true;
        // With _allowApplicationExit set, the later Close goes through OnClosing without the
        // dialog, and RestoreFromTray refuses to show the window during shutdown.
        _allowApplicationExit = true;
        ShowInTaskbar = false;
        // The tray icon is removed before hiding, so the user can no longer reopen the window
        // while the drive is released.
        DisposeTrayIcon();
        Hide();

        try
        {
            // A 2.5 s budget; if the call observes the token and it expires, the resulting
            // OperationCanceledException selects the forced-release branch below.
            using var shutdownCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2.5));
            await _viewModel.ShutdownEncryptedDriveForExitAsync(shutdownCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // The forced release gets its own 1.2 s budget, and any failure in it is swallowed, so
            // the slowest path waits about 3.7 s before the delay below.
            try
            {
                using var forceReleaseCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1.2));
                await _viewModel.ForceReleaseEncryptedDriveForExitAsync(forceReleaseCancellation.Token);
            }
            catch
            {
            }
        }
        catch
        {
            // 退出流程保持幂等；释放失败不能阻止应用退出。
        }

        // 短暂等待后再关闭窗口。
        App.PreserveSecureMountHostOnExit();
        // After the delay, Close runs only if cleanup has not already happened through another
        // close path.
        await Task.Delay(DeferredExitCleanupDelayMs);
        if (!_isApplicationCleanupComplete)
        {
            Close();
        }
    }

    /// <summary>
    /// 隐藏主窗口到托盘。
    /// </summary>
    private void MinimizeToTray()
    {
        // The tray icon must exist before hiding; otherwise the hidden window would have no way
        // back.
        EnsureTrayIcon();
        ShowInTaskbar = false;
        Hide();
    }

    /// <summary>
    /// 创建托盘图标与菜单。
    /// </summary>
    private void EnsureTrayIcon()
    {
        // An existing icon is reused and only shown again; the menu and icons are built once per
        // icon lifetime.
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = true;
            return;
        }

        // Menu colors come from the dark-theme setting at the moment the icon is created.
        var palette=MainWindow.TrayMenuPalette.Create(_viewModel.DarkTheme);
        var open=CreateTrayMenuItem("显示主界面", palette.Text, CreateTrayMenuIcon(MainWindow.TrayMenuIconKind.Home, palette.Text));
        // WinForms menu events are posted onto the WPF dispatcher, so window members are touched
        // only on its thread.
        open.Click+=(_,_)=>Dispatcher.BeginInvoke(RestoreFromTray,System.Windows.Threading.DispatcherPriority.Send);
        var exit=CreateTrayMenuItem("退出", palette.Text, CreateTrayMenuIcon(MainWindow.TrayMenuIconKind.Power, palette.Text));exit.Click+=(_,_)=>Dispatcher.BeginInvoke(ExitFromTray);
        _trayMenu=new System.Windows.Forms.ContextMenuStrip{AutoSize=true,BackColor=palette.Background,ForeColor=palette.Text,Font=new System.Drawing.Font("Microsoft YaHei UI",10.5F,System.Drawing.FontStyle.Regular),MinimumSize=new System.Drawing.Size(180,0),Padding=new System.Windows.Forms.Padding(5),ShowCheckMargin=false,ShowImageMargin=true,ImageScalingSize=new System.Drawing.Size(18,18),DropShadowEnabled=true,Renderer=new TrayMenuRenderer(palette)};_trayMenu.Items.Add(open);_trayMenu.Items.Add(exit);
        // The DPI layout is applied each time the menu opens, because DeviceDpi reflects the
        // monitor it opens on. The clip region is rebuilt on every size change so it matches the
        // new bounds.
        _trayMenu.Opened+=(_,_)=>{ApplyTrayMenuDpiLayout(_trayMenu);ApplyTrayMenuRegion(_trayMenu);};_trayMenu.SizeChanged+=(_,_)=>ApplyTrayMenuRegion(_trayMenu);

        // ProcessPath can be null or empty. The fallback clones the shared system icon so that
        // DisposeTrayIcon, which disposes whatever icon is set, never disposes the shared
        // instance.
        var executablePath = Environment.ProcessPath;
        var extractedIcon = !string.IsNullOrWhiteSpace(executablePath)
            ? System.Drawing.Icon.ExtractAssociatedIcon(executablePath)
            : null;

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            ContextMenuStrip = _trayMenu,
            Icon = extractedIcon ?? (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone(),
            Text = "calneRel Virtual Set Manager",
            Visible = true
        };
        // Only a left click toggles the window; the right click is left to the attached
        // ContextMenuStrip.
        _trayIcon.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Dispatcher.BeginInvoke(ToggleMainWindowFromTray, System.Windows.Threading.DispatcherPriority.Send);
            }
        };
    }

    /// <summary>
    /// 创建固定尺寸的托盘菜单项。
    /// </summary>
    /// <param name="text">菜单文本。</param>
    /// <param name="foreground">文字与图标颜色。</param>
    /// <param name="icon">菜单图标。</param>
    /// <returns>配置完成的菜单项。</returns>
    private static System.Windows.Forms.ToolStripMenuItem CreateTrayMenuItem(string text, System.Drawing.Color foreground, System.Drawing.Image icon)
    {
        // Sizes are fixed with AutoSize off; ApplyTrayMenuDpiLayout rescales them from these
        // 96-DPI values when the menu opens.
        return new System.Windows.Forms.ToolStripMenuItem(text)
        {
            AutoSize = false,
            Width = 168,
            Height = 38,
            Margin = new System.Windows.Forms.Padding(),
            Padding = new System.Windows.Forms.Padding(8, 0, 8, 0),
            ForeColor = foreground,
            Image = icon,
            ImageAlign = System.Drawing.ContentAlignment.MiddleLeft,
            ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None,
            TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };
    }

    /// <summary>
    /// 绘制托盘菜单使用的细线图标。
    /// </summary>
    /// <param name="iconKind">图标类型。</param>
    /// <param name="color">线条颜色。</param>
    /// <returns>18x18 的图标位图。</returns>
    private static System.Drawing.Image CreateTrayMenuIcon(TrayMenuIconKind iconKind, System.Drawing.Color color)
    {
        // The premultiplied-alpha bitmap starts fully transparent, so only the strokes show. The
        // caller owns it, and DisposeTrayIcon disposes it through the item's Image.
        var bitmap = new System.Drawing.Bitmap(18, 18, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        using var pen = new System.Drawing.Pen(color, 1.65f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        // Home draws a roof polyline, two walls, a floor and a short bar. Every other kind draws a
        // power glyph: an arc starting at -48° and sweeping 276° leaves an 84° gap centred on the
        // top (-90°), and a vertical stroke passes through that gap.
        if (iconKind == TrayMenuIconKind.Home)
        {
            graphics.DrawLines(pen, new[]
            {
                new System.Drawing.PointF(2.5f, 8.2f),
                new System.Drawing.PointF(9f, 2.8f),
                new System.Drawing.PointF(15.5f, 8.2f)
            });
            graphics.DrawLine(pen, 4.2f, 7.2f, 4.2f, 14.7f);
            graphics.DrawLine(pen, 13.8f, 7.2f, 13.8f, 14.7f);
            graphics.DrawLine(pen, 4.2f, 14.7f, 13.8f, 14.7f);
            graphics.DrawLine(pen, 7.2f, 11.3f, 10.8f, 11.3f);
        }
        else
        {
            graphics.DrawArc(pen, 2.8f, 3.4f, 12.4f, 12.4f, -48f, 276f);
            graphics.DrawLine(pen, 9f, 1.8f, 9f, 8.6f);
        }

        return bitmap;
    }

    /// <summary>
    /// 让 WinForms 菜单窗口直接裁切为菜单边界。
    /// </summary>
    /// <param name="menu">托盘上下文菜单。</param>
    private static void ApplyTrayMenuRegion(System.Windows.Forms.ContextMenuStrip menu)
    {
        // A menu with no size yet would give a degenerate path, so the region is left alone.
        if (menu is null || menu.Width <= 0 || menu.Height <= 0)
        {
            return;
        }

        // Example: at 120 DPI the scale is 1.25, so 7 × 1.25 = 8.75 rounds to a radius of 9. At 96
        // DPI the radius is 7; the minimum of 6 only matters below about 79 DPI.
        var dpiScale = menu.DeviceDpi > 0 ? menu.DeviceDpi / 96f : 1f;
        using var path = CreateRoundedRectanglePath(new System.Drawing.Rectangle(0, 0, menu.Width, menu.Height), Math.Max(6, (int)Math.Round(7f * dpiScale)));
        // The old region is disposed only after the new one is assigned, so the menu never refers
        // to a disposed region.
        var previousRegion = menu.Region;
        menu.Region = new System.Drawing.Region(path);
        previousRegion?.Dispose();
    }

    /// <summary>
    /// 根据系统 DPI 重建菜单高度与命中区域，避免高分屏下托盘菜单按旧尺寸裁切。
    /// </summary>
    /// <param name="menu">托盘上下文菜单。</param>
    private static void ApplyTrayMenuDpiLayout(System.Windows.Forms.ContextMenuStrip menu)
    {
        // Example at 120 DPI (scale 1.25): minimum width 225, padding 6, image size 22 (Math.Round
        // takes 22.5 to the even 22), item 210 × 48, side padding 10. Math.Max keeps each value
        // from dropping below its 96-DPI size.
        var dpiScale = menu.DeviceDpi > 0 ? menu.DeviceDpi / 96f : 1f;
        menu.MinimumSize = new System.Drawing.Size(Math.Max(180, (int)Math.Round(180 * dpiScale)), 0);
        menu.Padding = new System.Windows.Forms.Padding(Math.Max(5, (int)Math.Round(5 * dpiScale)));
        menu.ImageScalingSize = new System.Drawing.Size(Math.Max(18, (int)Math.Round(18 * dpiScale)), Math.Max(18, (int)Math.Round(18 * dpiScale)));

        foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
        {
            if (item is System.Windows.Forms.ToolStripMenuItem menuItem)
            {
                // AutoSize is turned off again so the fixed sizes below are not recalculated from
                // the text.
                menuItem.AutoSize = false;
                menuItem.Width = Math.Max(168, (int)Math.Round(168 * dpiScale));
                menuItem.Height = Math.Max(38, (int)Math.Round(38 * dpiScale));
                menuItem.Padding = new System.Windows.Forms.Padding(Math.Max(8, (int)Math.Round(8 * dpiScale)), 0, Math.Max(8, (int)Math.Round(8 * dpiScale)), 0);
            }
        }
    }

    /// <summary>
    /// 创建圆角矩形路径。
    /// </summary>
    /// <param name="bounds">路径边界。</param>
    /// <param name="radius">圆角半径（像素）。</param>
    /// <returns>圆角路径。</returns>
    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectanglePath(System.Drawing.Rectangle bounds, int radius)
    {
        // Four corner arcs are added clockwise (top-left 180°, top-right 270°, bottom-right 0°,
        // bottom-left 90°). CloseFigure adds the straight edge back to the start; the other edges
        // join each arc to the next. The caller disposes the returned path.
        var diameter = radius * 2;
        var arc = new System.Drawing.Rectangle(bounds.Location, new System.Drawing.Size(diameter, diameter));
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// 在程序隐藏时恢复主窗口，在可见时隐藏回托盘。
    /// </summary>
    private void ToggleMainWindowFromTray()
    {
        // Clicks less than 120 ms apart are dropped, so a fast double click does not show and then
        // hide the window.
        var now = Environment.TickCount64;
        if (now - _lastTrayToggleTimestamp < 120)
        {
            return;
        }
        _lastTrayToggleTimestamp = now;

        // The window counts as shown only when it is visible, in the taskbar and not minimized;
        // any other state restores it.
        if (IsVisible && ShowInTaskbar && WindowState != WindowState.Minimized)
        {
            MinimizeToTray();
            return;
        }

        RestoreFromTray();
    }

    /// <summary>
    /// 恢复主窗口。窗口隐藏时 WPF 仍可能保留 Minimized 状态；激活在 Show 之后延迟执行。
    /// </summary>
    private void RestoreFromTray()
    {
        // Once exit has started, the window must not reappear while the drive is being released.
        if (_allowApplicationExit)
        {
            return;
        }

        ShowActivated = true;
        Visibility = Visibility.Visible;
        if (WindowState == WindowState.Minimized)
        {
            // _lastNonMinimizedWindowState brings back either maximized or normal, instead of
            // always normal.
            WindowState = _lastNonMinimizedWindowState;
        }
        ShowInTaskbar = true;
        // Show is called only for a hidden window, so an already visible one is only un-minimized
        // and activated below.
        if (!IsVisible)
        {
            Show();
        }

        // Show 后给 WPF/原生窗口一轮消息泵，再执行激活。
        Dispatcher.BeginInvoke(() =>
        {
            // Visibility and state are applied again after the pump turn, because Show can leave a
            // previously hidden window reporting Minimized.
            Visibility = Visibility.Visible;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = _lastNonMinimizedWindowState;
            }
            Activate();
            Focus();

            // 通过 Win32 恢复、置顶并激活窗口。
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The handle is zero when no native window exists yet, and the Win32 calls are
            // skipped.
            if (handle != IntPtr.Zero)
            {
                ShowWindow(handle, 9); // SW_RESTORE
                BringWindowToTop(handle);
                SetForegroundWindow(handle);
            }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// 用户重复启动程序时恢复已有的主窗口。
    /// </summary>
    public void RestoreAndActivateFromSecondaryLaunch()
    {
        if (_allowApplicationExit)
        {
            return;
        }

        // This is the same path as the tray restore, so the repeat-launch case follows the same
        // exit guard and activation steps.
        RestoreFromTray();
    }

    /// <summary>
    /// 从托盘菜单直接退出程序。
    /// </summary>
    private void ExitFromTray()
    {
        if (_allowApplicationExit)
        {
            return;
        }

        // A second trigger is also ignored inside BeginDeferredApplicationExit through
        // _deferredExitPending.
        BeginDeferredApplicationExit();
    }

    /// <summary>
    /// 结束后台工作并释放视图资源。
    /// </summary>
    private void CleanupBeforeApplicationExit()
    {
        if (_isApplicationCleanupComplete)
        {
            return;
        }

        // The flag is set first, so a re-entrant call made during the teardown returns at once.
        _isApplicationCleanupComplete = true;
        // The tray goes first, then view-model events, timers, background loads and window events
        // are detached, and _viewModel.Dispose runs last, so no handler fires into a disposed
        // model.
        DisposeTrayIcon();
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.PremiumQuotaNoticeRequested -= OnPremiumQuotaNoticeRequested;
        _premiumQuotaTimer.Stop();
        _premiumQuotaTimer.Tick -= OnPremiumQuotaTimerTick;
        _uiResponsivenessTimer.Stop();
        _uiResponsivenessTimer.Tick -= OnUiResponsivenessTimerTick;
        HidePremiumQuotaNotice(true);
        _viewModel.ScenePageNavigationRequested -= OnScenePageNavigationRequested;
        _layoutRefreshTimer.Stop();
        _layoutRefreshTimer.Tick -= OnLayoutRefreshTimerTick;
        _announcementAutoHideTimer.Stop();
        _announcementAutoHideTimer.Tick -= OnAnnouncementAutoHideTimerTick;
        _visiblePreviewRefreshTimer.Stop();
        _visiblePreviewRefreshTimer.Tick -= OnVisiblePreviewRefreshTimerTick;
        // The scene preload source may not exist yet, so it is null-checked. The material preload
        // source is also disposed here, but the others are only cancelled.
        _sceneThumbnailPreloadCancellation?.Cancel();
        _deferredStartupCancellation.Cancel();
        _materialThumbnailPreloadCancellation.Cancel();
        _materialThumbnailPreloadCancellation.Dispose();
        _logAutoScrollTimer.Stop();
        _logAutoScrollTimer.Tick -= OnLogAutoScrollTimerTick;
        LocationChanged -= OnWindowLocationChanged;
        StateChanged -= OnWindowStateChanged;
        Deactivated -= OnWindowDeactivated;
        Activated -= OnWindowActivated;
        _viewModel.VirtualSets.CollectionChanged -= OnVirtualSetsChanged;
        // One handler is attached to three collections, so each has to be detached separately.
        _viewModel.HotScenes.CollectionChanged -= OnVirtualSetsChanged;
        _viewModel.RecentScenes.CollectionChanged -= OnVirtualSetsChanged;
        UnregisterPreviewLazyLoading(SceneListBoxControl);
        UnregisterPreviewLazyLoading(HomeHotListBoxControl);
        HomeHotListBoxControl.PreviewMouseWheel -= OnNestedHomeMouseWheel;
        _viewModel.Dispose();
    }

    private void DisposeTrayIcon()
    {
        if (_trayIcon is not null)
        {
            // The icon is read before the NotifyIcon is disposed and then disposed separately.
            // Setting Visible to false first takes it out of the notification area at once.
            var trayIcon = _trayIcon.Icon;
            _trayIcon.Visible = false;
            _trayIcon.ContextMenuStrip = null;
            _trayIcon.Dispose();
            _trayIcon = null;
            trayIcon?.Dispose();
        }

        if (_trayMenu is not null)
        {
            // Item images came from CreateTrayMenuIcon and belong to this window, so they are
            // disposed before the menu itself.
            foreach (System.Windows.Forms.ToolStripItem item in _trayMenu.Items)
            {
                item.Image?.Dispose();
                item.Image = null;
            }
            _trayMenu.Dispose();
        }
        _trayMenu = null;
    }

    private void OnNestedHomeMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The search starts at the sender's parent, so it finds the outer page ScrollViewer rather
        // than the list's own inner one.
        var viewer = FindAncestor<ScrollViewer>(sender as DependencyObject);
        if (viewer is null)
        {
            return;
        }

        // Delta is positive when the wheel rolls up, so subtracting it scrolls up;
        // ScrollToVerticalOffset clamps to the valid range. Marking the event handled stops the
        // inner list from taking the wheel.
        viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
        e.Handled = true;
        QueueVisiblePreviewRefresh();
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // A depth-first search that returns the first matching descendant in child order, or null
        // when the subtree has none.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
            {
                return typed;
            }

            var result = FindDescendant<T>(child);
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            // The step to the parent happens before the type check, so the starting element itself
            // is never returned even if it matches.
            current = VisualTreeHelper.GetParent(current);
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }
}
}
