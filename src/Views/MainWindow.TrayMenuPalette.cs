/*
 * Supplies the main window with the colors for its tray menu and a Win32 window-order constant.
 * The colors live in an immutable value type holding six fixed colors. Callers pick the whole set
 * at once by passing a dark-theme flag to the factory method. Because it is a record struct, two
 * palettes compare equal when all six colors match, so a theme change can be detected by comparing
 * values.
 */
using evvoVel.Services;
using evvoVel.ViewModels;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Drawing.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Panel = System.Windows.Controls.Panel;
using Popup = System.Windows.Controls.Primitives.Popup;
using DragDeltaEventArgs = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using DragStartedEventArgs = System.Windows.Controls.Primitives.DragStartedEventArgs;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Rectangle = System.Windows.Shapes.Rectangle;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
namespace evvoVel.Views
{
    public partial class MainWindow : Window
    {
        #region Window 殈∩偓瀛愶綏鍘曗晜鈻曞锔藉厁 & 闈＄郴闁插秷顓搁惃鍓佹殶閹诡澀璐燂綏閻書鈦橀柌宥嗗З
        /// <summary>
        /// Win32 SetWindowPos reads the value -2 as an insert-after sentinel: it moves the window
        /// above every non-topmost window and clears its always-on-top state. It is not a real
        /// window handle.
        /// </summary>
        private static readonly nint HwndNoTopmost = new nint(-2); // HWND_NOTOPMOST
        private readonly partial record struct TrayMenuPalette : IEquatable<TrayMenuPalette>
        {
            /// <summary>
            /// The parameter names match the property names, so each assignment needs the this.
            /// qualifier. Without it, each line would assign the parameter to itself and leave the
            /// property at its default empty color.
            /// </summary>
            public TrayMenuPalette(System.Drawing.Color Background, System.Drawing.Color Text, System.Drawing.Color MutedText, System.Drawing.Color HoverBackground, System.Drawing.Color Border, System.Drawing.Color Separator)
            {
                this.Background = Background;
                this.Text = Text;
                this.MutedText = MutedText;
                this.HoverBackground = HoverBackground;
                this.Border = Border;
                this.Separator = Separator;
            }

            /// <summary>
            /// Returns one of two fixed sets, all fully opaque because FromArgb(r, g, b) sets alpha
            /// to 255. For dark, hover (45,55,67) is lighter than the background (31,38,47). For
            /// light, hover (242,244,247) is a shade darker than white. Either way, hovered items
            /// stand out. The light set uses the same color for Border and Separator.
            /// </summary>
            public static TrayMenuPalette Create(bool darkTheme)
                => darkTheme
                    ? new TrayMenuPalette(
                        Color.FromArgb(31, 38, 47),
                        Color.FromArgb(245, 247, 250),
                        Color.FromArgb(152, 162, 179),
                        Color.FromArgb(45, 55, 67),
                        Color.FromArgb(61, 72, 86),
                        Color.FromArgb(58, 69, 83))
                    : new TrayMenuPalette(
                        Color.FromArgb(255, 255, 255),
                        Color.FromArgb(29, 41, 57),
                        Color.FromArgb(102, 112, 133),
                        Color.FromArgb(242, 244, 247),
                        Color.FromArgb(234, 236, 240),
                        Color.FromArgb(234, 236, 240));

            /// <summary>
            /// The properties are init-only, so a palette cannot change after construction. A
            /// variant can be built with a with expression, for example palette with { Border = ...
            /// }, which copies the other five colors unchanged.
            /// </summary>
            public Color Background { get; init; }
            public Color Text { get; init; }
            public Color MutedText { get; init; }
            public Color HoverBackground { get; init; }
            public Color Border { get; init; }
            public Color Separator { get; init; }
        }
        #endregion
    }
}
