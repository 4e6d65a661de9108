/*
 * Provides a themed replacement for the standard message box, with buttons built at runtime from a
 * MessageBoxButton value and optional custom captions. Show runs the window modally through
 * ShowDialog. ShowAsync and ShowCloudSceneAsync show it modeless and return a Task that the Closed
 * event completes. Button clicks, the close button and Escape all funnel into Complete, which sets
 * Result and then either closes the modeless window or sets DialogResult to end the modal loop.
 * When a window closes with Result still None, callers receive _closeResult, the dismiss answer
 * for that button set. A static counter tracks the windows opened through ShowAsync.
 */
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace evvoVel.Views
{
    public partial class ThemedMessageBoxDialog : Window
    {
        /// <summary>
        /// Only ShowAsync increments and decrements this counter, using Interlocked; windows from
        /// ShowCloudSceneAsync are not counted.
        /// </summary>
        private static int _openModelessDialogs;
        /// <summary>
        /// Created only on the modeless paths; the Closed handler completes it with the final
        /// answer.
        /// </summary>
        private TaskCompletionSource<MessageBoxResult>? _modelessCompletion;
        private bool _isModeless;

        /// <summary>
        /// True while at least one ShowAsync window is still open.
        /// </summary>
        public static bool HasOpenModelessDialog => Volatile.Read(ref _openModelessDialogs) > 0;

        #region 构造与样式与启动

        /// <summary>
        /// Replaced by ConfigureButtons during construction, so OK is kept only for the OK button
        /// set.
        /// </summary>
        private MessageBoxResult _closeResult = MessageBoxResult.OK;
        private ThemedMessageBoxDialog(
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon,
            string? primaryButtonText,
            string? secondaryButtonText,
            string? authorText,
            string? categoryText = null,
            bool useCloudDownloadIcon = false)
        {
            InitializeComponent();
            // The native window handle exists only from SourceInitialized onward, so the DWM
            // attribute is applied here rather than in the constructor. Its return code is
            // ignored.
            SourceInitialized += (_, _) =>
            {
                int value = 2;
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref value, 4);
            };

            Title = caption;
            TitleTextBlock.Text = caption;
            MessageTextBlock.Text = messageBoxText;
            // The author and category texts are trimmed, and each badge is collapsed when its text
            // is null or whitespace.
            AuthorTextBlock.Text = authorText?.Trim() ?? string.Empty;
            AuthorTextBlock.Visibility = string.IsNullOrWhiteSpace(authorText)
                ? Visibility.Collapsed
                : Visibility.Visible;
            CategoryTextBlock.Text = categoryText?.Trim() ?? string.Empty;
            CategoryBadge.Visibility = string.IsNullOrWhiteSpace(categoryText)
                ? Visibility.Collapsed
                : Visibility.Visible;
            ConfigureIcon(icon);
            // This must run after ConfigureIcon, because it overrides the border brush
            // ConfigureIcon set and hides the glyph in favour of the cloud icon.
            if (useCloudDownloadIcon)
            {
                IconTextBlock.Visibility = Visibility.Collapsed;
                CloudDownloadIcon.Visibility = Visibility.Visible;
                IconBadge.Background = new SolidColorBrush(Color.FromRgb(247, 252, 249));
                IconBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(89, 217, 154));
            }
            ConfigureButtons(button, primaryButtonText, secondaryButtonText);
        }

        /// <summary>
        /// 自定义 MessageBox 的本次结果对话框。
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// Blocks until the window closes. If it is closed without any button path, for example
        /// from the system menu, Result stays None and the dismiss answer is returned, so a YesNo
        /// dialog yields No.
        /// </summary>
        public new static MessageBoxResult Show(
            Window? owner,
            string messageBoxText,
            string caption,
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            string? primaryButtonText = null,
            string? secondaryButtonText = null,
            string? authorText = null)
        {
            ThemedMessageBoxDialog dialog = new ThemedMessageBoxDialog(
                messageBoxText,
                caption,
                button,
                icon,
                primaryButtonText,
                secondaryButtonText,
                authorText);
            if (owner is not null) { dialog.Owner = owner; }
            dialog.ShowDialog();
            return dialog.Result is not MessageBoxResult.None ? dialog.Result : dialog._closeResult;
        }

        /// <summary>
        /// A modeless Yes/No prompt with the cloud icon. The primary caption maps to Yes and the
        /// secondary caption to No. The returned Task completes when the window closes.
        /// </summary>
        public static Task<MessageBoxResult> ShowCloudSceneAsync(
            Window? owner,
            string messageBoxText,
            string caption,
            string categoryText,
            string authorText,
            string primaryButtonText = "立即下载",
            string secondaryButtonText = "稍后再说")
        {
            ThemedMessageBoxDialog dialog = new ThemedMessageBoxDialog(
                messageBoxText,
                caption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                primaryButtonText,
                secondaryButtonText,
                authorText,
                categoryText,
                useCloudDownloadIcon: true)
            {
                _isModeless = true,
                _modelessCompletion = new TaskCompletionSource<MessageBoxResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously)
            };
            if (owner is not null) { dialog.Owner = owner; }
            // The handler is attached before Show. TrySetResult accepts only the first completion
            // and ignores any later one.
            dialog.Closed += (_, _) =>
                dialog._modelessCompletion?.TrySetResult(
                    dialog.Result == MessageBoxResult.None ? dialog._closeResult : dialog.Result);
            dialog.Show();
            return dialog._modelessCompletion.Task;
        }

        public static Task<MessageBoxResult> ShowAsync(
            Window? owner,
            string messageBoxText,
            string caption,
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            string? primaryButtonText = null,
            string? secondaryButtonText = null)
        {
            var dialog = new ThemedMessageBoxDialog(
                messageBoxText, caption, button, icon,
                primaryButtonText, secondaryButtonText, null)
            {
                _isModeless = true,
                _modelessCompletion = new TaskCompletionSource<MessageBoxResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously)
            };
            if (owner is not null) { dialog.Owner = owner; }
            // The count goes up before the window is shown and comes down in the Closed handler
            // below.
            Interlocked.Increment(ref _openModelessDialogs);
            dialog.Closed += (_, _) => { Interlocked.Decrement(ref _openModelessDialogs); dialog._modelessCompletion?.TrySetResult(dialog.Result == MessageBoxResult.None ? dialog._closeResult : dialog.Result); };
            dialog.Show();
            // Activate brings the newly shown modeless window to the foreground.
            dialog.Activate();
            return dialog._modelessCompletion.Task;
        }

        private void ConfigureIcon(MessageBoxImage icon)
        {
            if (icon is MessageBoxImage.None)
            {
                IconBadge.Visibility = Visibility.Collapsed;
                return;
            }

            // Information shares its enum value with Asterisk, so it falls to the default branch
            // and gets the success brush and the "i" glyph.
            string resourceKey = icon switch
            {
                MessageBoxImage.Error => "Brush.Error",
                MessageBoxImage.Warning => "Brush.Warning",
                MessageBoxImage.Question => "Brush.Accent",
                _ => "Brush.Success"
            };
            IconTextBlock.Text = icon switch
            {
                MessageBoxImage.Error => "×",
                MessageBoxImage.Warning => "!",
                MessageBoxImage.Question => "?",
                _ => "i"
            };
            // If the brush resource is missing, the glyph and border keep their XAML defaults.
            if (TryFindResource(resourceKey) is Brush brush)
            {
                IconTextBlock.Foreground = brush;
                IconBadge.BorderBrush = brush;
            }
        }

        private void ConfigureButtons(
            MessageBoxButton button,
            string? primaryButtonText,
            string? secondaryButtonText)
        {
            // The primary button is always listed first. Captions are overridden by position:
            // primary replaces index 0 and secondary replaces index 1. Cancel in YesNoCancel keeps
            // its default caption.
            DialogButton[] definitions = button switch
            {
                MessageBoxButton.OKCancel =>
                [
                    new DialogButton("确定", MessageBoxResult.OK, true),
                    new DialogButton("取消", MessageBoxResult.Cancel, false)
                ],
                MessageBoxButton.YesNo =>
                [
                    new DialogButton("是", MessageBoxResult.Yes, true),
                    new DialogButton("否", MessageBoxResult.No, false)
                ],
                MessageBoxButton.YesNoCancel =>
                [
                    new DialogButton("是", MessageBoxResult.Yes, true),
                    new DialogButton("否", MessageBoxResult.No, false),
                    new DialogButton("取消", MessageBoxResult.Cancel, false)
                ],
                _ => [new DialogButton("确定", MessageBoxResult.OK, true)]
            };
            if (!string.IsNullOrWhiteSpace(primaryButtonText) && definitions.Length is not 0)
            {
                // The record's with-expression creates a new definition with the new text. Only
                // this freshly built array is changed.
                definitions[0] = definitions[0] with { Text = primaryButtonText.Trim() };
            }
            if (!string.IsNullOrWhiteSpace(secondaryButtonText) && definitions.Length > 1)
            {
                definitions[1] = definitions[1] with { Text = secondaryButtonText.Trim() };
            }
            // The dismiss answer for each set: YesNo gives No, OKCancel and YesNoCancel give
            // Cancel, and OK gives OK. Escape, the close button and a close with no answer all use
            // it.
            _closeResult = button switch
            {
                MessageBoxButton.YesNo => MessageBoxResult.No,
                MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                _ => MessageBoxResult.OK
            };
            foreach (DialogButton definition in definitions)
            {
                // IsCancel marks the button whose result equals the dismiss answer. With the OK
                // set, the single OK button is both the default and the cancel button.
                Button control = new()
                {
                    Content = new TextBlock
                    {
                        Text = definition.Text,
                        FontWeight = definition.IsPrimary ? FontWeights.Bold : FontWeights.SemiBold,
                        TextAlignment = TextAlignment.Center
                    },
                    MinWidth = 88,
                    MinHeight = 34,
                    Padding = new Thickness(16, 7, 16, 7),
                    Margin = new Thickness(10, 0, 0, 0),
                    FontWeight = definition.IsPrimary ? FontWeights.Bold : FontWeights.SemiBold,
                    IsDefault = definition.IsPrimary,
                    IsCancel = definition.Result == _closeResult
                };
                // The `as` cast leaves the style null if the resource cannot be found.
                control.Style = TryFindResource(definition.IsPrimary ? "Button.Primary" : "Button.Base") as Style;
                // Both branches set the button's Foreground. The inner TextBlock binds its
                // Foreground to the button's, so the text colour follows it, including
                // theme-driven changes.
                if (definition.IsPrimary)
                {
                    control.Foreground = Brushes.White;
                }
                else
                {
                    // Resource references are dynamic, so secondary buttons update if the theme
                    // brushes are swapped at runtime.
                    control.SetResourceReference(BackgroundProperty, "Brush.BgElevated");
                    control.SetResourceReference(BorderBrushProperty, "Brush.Border");
                    control.SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
                }
                ((TextBlock)control.Content).SetBinding(
                    TextBlock.ForegroundProperty,
                    new System.Windows.Data.Binding("Foreground") { Source = control, Mode = System.Windows.Data.BindingMode.OneWay });
                // Each closure captures its own loop variable, so every button reports its own
                // result.
                control.Click += (_, _) => Complete(definition.Result);
                ButtonsPanel.Children.Add(control);
            }
        }

        /// <summary>
        /// Setting DialogResult on a window not shown with ShowDialog throws, so modeless windows
        /// are closed directly instead. Their Closed handler then completes the Task.
        /// </summary>
        private void Complete(MessageBoxResult result)
        {
            Result = result;
            if (_isModeless)
            {
                Close();
                return;
            }
            DialogResult = true;
        }

        #endregion

        #region UI事件

        /// <summary>
        /// The close button gives the same answer as Escape.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Complete(_closeResult);
        }

        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is not Key.Escape) { return; }
            e.Handled = true;
            Complete(_closeResult);
        }

        private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so it is only called in that
            // state.
            if (e.ButtonState is MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        #endregion

        #region 结构实例
        /// <summary>
        /// A record, so that ConfigureButtons can change Text with a with-expression.
        /// </summary>
        private sealed record DialogButton(string Text, MessageBoxResult Result, bool IsPrimary);
        #endregion

        #region DWM
        /// <summary>
        /// A native DWM call used only in the constructor's SourceInitialized handler.
        /// </summary>
        [DllImport("dwmapi.dll", SetLastError = false)]
        private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
        #endregion
    }
}
