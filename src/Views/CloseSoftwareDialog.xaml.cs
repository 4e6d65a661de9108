using System.Windows;
using evvoVel.Models;

namespace evvoVel.Views;

/// <summary>
/// Asks what the close button does: minimise to the tray or exit. ShowDialog() is true only when
/// the user confirms; cancelling or Esc gives false and leaves the window open.
/// </summary>
public partial class CloseSoftwareDialog : Window
{
    public CloseSoftwareDialog()
    {
        InitializeComponent();
    }

    public CloseSoftwareAction SelectedAction { get; private set; } = CloseSoftwareAction.MinimizeToTray;

    /// <summary>
    /// True when the choice should be saved and the dialog not shown again.
    /// </summary>
    public bool DoNotAskAgain { get; private set; }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        SelectedAction = MinimizeToTrayRadioButton.IsChecked == true
            ? CloseSoftwareAction.MinimizeToTray
            : CloseSoftwareAction.ExitApplication;
        DoNotAskAgain = DoNotAskAgainCheckBox.IsChecked == true;
        DialogResult = true;
    }
}
