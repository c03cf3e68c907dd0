/*
 * Asks the user to confirm uninstalling, then runs the uninstall and reports the outcome in the
 * same window. One button does double duty: the first successful click calls Installer.Uninstall
 * and relabels it "Close", and every later click closes the window, tracked by _done.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using RentaVo.App.Install;
using RentaVo.Core;

namespace RentaVo.App.Views;

public partial class UninstallWindow : Window
{
    public const string Question =
        "Uninstall RentaVo? This removes the program, its updates, its features, your Seldedex login and settings " +
        "from this computer. Your own videos are not touched.";

    /// <summary>
    /// On Windows the message adds that a downloaded RentaVo.exe stays where it was saved.
    /// </summary>
    public static string Done =>
        Platform.IsWindows
            ? "RentaVo was uninstalled. Its last files are removed as soon as it closes. " +
            "If you kept the downloaded RentaVo.exe, that file stays where you saved it."
            : "RentaVo was uninstalled. Its last files are removed as soon as it closes.";

    /// <summary>
    /// Set only after Installer.Uninstall returns without throwing, so the same button then closes
    /// the window instead of uninstalling again.
    /// </summary>
    bool _done;

    public UninstallWindow()
    {
        InitializeComponent();
        MessageText.Text = Question;
    }

    void Uninstall_Click(object? sender, RoutedEventArgs e)
    {
        if (_done) { Close(); return; }
        try
        {
            Installer.Uninstall();
            _done = true;
            HeadingText.Text = "RentaVo was uninstalled";
            MessageText.Text = Done;
            CancelButton.IsVisible = false;               // nothing is left to cancel
            UninstallButton.Content = "Close";
        }
        catch (Exception ex)
        {
            // On failure _done stays false and both buttons keep their roles, so the user can
            // retry or cancel.
            MessageText.Text = "RentaVo could not be uninstalled. " + ex.Message;
        }
    }

    // Nothing is removed until "Uninstall" is pressed.
    void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
