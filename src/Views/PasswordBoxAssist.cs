using System.Windows;
using System.Windows.Controls;

namespace evvoVel.Views;

/// <summary>
/// PasswordBox.Password is not a dependency property, so it cannot be bound. This attached
/// property carries the value both ways: bind it to the view model's password, and the box and the
/// property stay equal.
/// </summary>
public static class PasswordBoxAssist
{
    // The default is null, not "", so binding an empty password still raises the change that
    // hooks the box.
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached(
            "Password",
            typeof(string),
            typeof(PasswordBoxAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string? GetPassword(DependencyObject element) => (string?)element.GetValue(PasswordProperty);

    public static void SetPassword(DependencyObject element, string? value) => element.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not PasswordBox box)
        {
            return;
        }

        box.PasswordChanged -= OnBoxPasswordChanged;
        var value = e.NewValue as string ?? string.Empty;
        // Written only when different, so typing does not move the caret back to the start.
        if (box.Password != value)
        {
            box.Password = value;
        }

        box.PasswordChanged += OnBoxPasswordChanged;
    }

    private static void OnBoxPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetPassword(box, box.Password);
    }
}
