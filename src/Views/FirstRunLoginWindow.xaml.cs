/*
 * A first-run window that collects a nickname and a contact, prefilled from the given settings.
 * Valid input is written into that same AppSettings instance, setup is marked complete, the
 * settings are saved through the service, and the window closes with DialogResult true. Exit
 * closes with false and saves nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.Views;

public partial class FirstRunLoginWindow : Window
{
    private readonly IAppSettingsService _settingsService;
    private readonly AppSettings _settings;

    public FirstRunLoginWindow(IAppSettingsService settingsService, AppSettings settings)
    {
        _settingsService = settingsService;
        _settings = settings;

        InitializeComponent();
        NicknameTextBox.Text = _settings.UserNickname ?? string.Empty;
        ContactTextBox.Text = _settings.UserContact ?? string.Empty;
        UpdatePlaceholders();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void InputTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePlaceholders();
        // Any edit clears a previous validation message.
        ErrorTextBlock.Text = string.Empty;
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        var nickname = NicknameTextBox.Text.Trim();
        var contact = ContactTextBox.Text.Trim();

        // Lengths are of trimmed text, so "  ab  " counts as 2. A field that fails gets the
        // message and focus, and nothing is saved.
        if (nickname.Length is < 1 or > 20)
        {
            ErrorTextBlock.Text = "请填写 1–20 个字符的昵称。";
            NicknameTextBox.Focus();
            return;
        }

        if (contact.Length is < 5 or > 40)
        {
            ErrorTextBlock.Text = "请填写 5–40 个字符的 QQ 号或手机号。";
            ContactTextBox.Focus();
            return;
        }

        // This mutates the caller's settings object in place, so the caller sees the new values
        // even before reloading.
        _settings.UserNickname = nickname;
        _settings.UserContact = contact;
        _settings.FirstRunSetupCompleted = true;
        _settingsService.Save(_settings);

        DialogResult = true;
        Close();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void UpdatePlaceholders()
    {
        // A whitespace-only entry still shows the placeholder, matching the trim done on submit.
        NicknamePlaceholder.Visibility = string.IsNullOrWhiteSpace(NicknameTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ContactPlaceholder.Visibility = string.IsNullOrWhiteSpace(ContactTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
