/*
 * A user control whose content comes from its XAML; there is no code-behind logic.
 */
using System.Windows.Controls;

namespace evvoVel.Views;

public partial class LicensePage : UserControl
{
    public LicensePage()
    {
        InitializeComponent();
    }
}
