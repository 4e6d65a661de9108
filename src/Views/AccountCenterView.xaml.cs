using System.Windows.Controls;

namespace evvoVel.Views;

/// <summary>
/// The account centre: login, registration, password reset, profile and avatar, licence and
/// devices, support tickets and updates. Its DataContext is the AccountCenterViewModel; all
/// content is defined in XAML.
/// </summary>
public partial class AccountCenterView : UserControl
{
    public AccountCenterView()
    {
        InitializeComponent();
    }
}
