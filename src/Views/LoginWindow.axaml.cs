using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RentaVo.App.Views;

/// <summary>
/// Collects the username and password for signing in to Seldedex. The password
/// is handed to the sign-in request and cleared from the window afterwards.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // Focus waits for Opened because the box cannot take focus before the window is shown.
        Opened += (_, _) => UsernameBox.Focus();
    }

    private async void LogIn_Click(object sender, RoutedEventArgs e)
    {
        // Only the username is trimmed; the password is sent exactly as typed.
        var username = UsernameBox.Text?.Trim();
        var password = PasswordBox.Text ?? string.Empty;
        if (string.IsNullOrEmpty(username) || password.Length == 0)
        {
            ShowError("Enter your Seldedex username and password.");
            return;
        }

        // Disabling the button stops a second sign-in from starting while this one is awaited.
        LogInButton.IsEnabled = false;
        ErrorText.IsVisible = false;
        try
        {
            // False means the site refused the credentials; an exception is treated as a
            // connection failure, so the two get different messages.
            if (await AppServices.Seldedex.SignInAsync(username, password))
            {
                // Close(true) tells the owner the sign-in succeeded; Cancel closes with false.
                Close(true);
                return;
            }
            ShowError("Seldedex did not accept that username and password.");
        }
        catch (Exception)
        {
            ShowError("Seldedex could not be reached. Check your internet connection and try again.");
        }
        finally
        {
            // The password has been handed over; do not keep it on display.
            PasswordBox.Text = string.Empty;
            LogInButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
