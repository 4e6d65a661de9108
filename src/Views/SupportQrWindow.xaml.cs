/*
 * Closes the dialog from its close button or the Enter key, and lets the user drag the window with
 * the left mouse button.
 */
using System.Windows;
using System.Windows.Input;

namespace evvoVel.Views;

public partial class SupportQrWindow : Window
{
    public SupportQrWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Close();
        }
    }

    /// <summary>
    /// Only left presses start DragMove, which needs the left button held down.
    /// </summary>
    private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
