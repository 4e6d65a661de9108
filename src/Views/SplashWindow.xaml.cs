/*
 * Splash window whose code-behind only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace evvoVel.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
