using System.Windows;

namespace evvoVel.Views;

/// <summary>
/// Outcome when the chosen set is already in the mixer; Cancel is the default value.
/// </summary>
public enum DuplicateImportDecision
{
    Cancel,
    SwitchExisting,
    Reimport
}

/// <summary>
/// Asked when calneRel already holds an input with the scene's name: switch to it, import it
/// again as a new input, or cancel. Closing the window counts as Cancel.
/// </summary>
public partial class DuplicateImportDialog : Window
{
    private DuplicateImportDecision _decision = DuplicateImportDecision.Cancel;

    private DuplicateImportDialog(string sceneName)
    {
        InitializeComponent();
        MessageTextBlock.Text = $"calneRel 中已有名为“{sceneName}”的场景。切换到已有场景，还是重新导入一份？";
    }

    public static DuplicateImportDecision ShowDialog(Window? owner, string sceneName)
    {
        var dialog = new DuplicateImportDialog(sceneName);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
        return dialog._decision;
    }

    private void OnSwitchExistingClick(object sender, RoutedEventArgs e)
    {
        _decision = DuplicateImportDecision.SwitchExisting;
        DialogResult = true;
    }

    private void OnReimportClick(object sender, RoutedEventArgs e)
    {
        _decision = DuplicateImportDecision.Reimport;
        DialogResult = true;
    }
}
