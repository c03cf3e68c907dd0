/*
 * Hosts the convert and upload pages, switches between them from two tabs and shows their status
 * messages in one status line. When a conversion finishes, its output path is handed to the upload
 * page, and the account indicator follows the upload page's sign-in reports. The update and
 * options dialogs get a callback that returns a message while either page is busy, or null when
 * both are idle. When the window opens, it can show the options dialog and then refreshes the
 * account state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RentaVo.App.Views;
using RentaVo.Core;
using System;
using System.Reflection;

namespace RentaVo.App;

public partial class MainWindow : Window
{
    private readonly bool _openOptions;

    public MainWindow() : this(false)
    {
    }

    public MainWindow(bool openOptions)
    {
        _openOptions = openOptions;
        InitializeComponent();
        Version version = Assembly.GetExecutingAssembly().GetName().Version!;
        VersionText.Text = $"RentaVo {version.ToString(3)}";
        ToolTip.SetTip(VersionText, Platform.RuntimeId);

        ConvertPage.StatusChanged += SetStatus;
        ConvertPage.OutputReady += path =>
        {
            UploadPage.UseConvertedFile(path);
            SetStatus("Video is ready. Open Upload to add the video information and upload it.");
        };

        UploadPage.StatusChanged += SetStatus;
        UploadPage.AccountChanged += (signedIn, text) =>
        {
            // Green means signed in and grey means not signed in.
            AccountDot.Fill = new SolidColorBrush(signedIn ? Color.FromRgb(55, 157, 62) : Color.FromRgb(154, 154, 154));
            AccountText.Text = text;
        };

        Opened += async (_, _) =>
        {
            // ShowOptions is async void and returns at its first await, so the account refresh
            // runs while the options dialog is still open.
            if (_openOptions)
                ShowOptions();
            await UploadPage.RefreshAccountAsync();
        };
    }

    private void ConvertTab_Click(object? sender, RoutedEventArgs e) => ShowPage(true);
    private void UploadTab_Click(object? sender, RoutedEventArgs e) => ShowPage(false);

    /// <summary>
    /// Exactly one page is visible at a time, and its tab carries the "selected" class.
    /// </summary>
    private void ShowPage(bool convert)
    {
        ConvertPage.IsVisible = convert;
        UploadPage.IsVisible = !convert;
        ConvertTab.Classes.Set("selected", convert);
        UploadTab.Classes.Set("selected", !convert);
        NavigationHint.Text = convert ? "Convert an SWF or video for Seldedex, then upload it." : "Log in to Seldedex, fill in your video details, then upload.";
    }

    private async void CheckUpdatesButton_Click(object? sender, RoutedEventArgs e)
    {
        var window = new UpdateWindow(() =>
        {
            if (ConvertPage.IsBusy)
                return "A conversion is still running. Let it finish, then choose Update now.";
            return UploadPage.IsBusy ? "A video is still uploading. Let it finish, then choose Update now." : null;
        });
        string? script = await window.ShowDialog<string?>(this);
        // A null or empty result means there is no restart script to run.
        if (string.IsNullOrEmpty(script)) return;
        try
        {
            Updates.Restart(script);
            Close();
        }
        catch (Exception)
        {
            await Dialogs.ShowAsync(this, "The update is installed. Close RentaVo and open it again to use the new version.", "RentaVo");
        }
    }

    private void OptionsButton_Click(object? sender, RoutedEventArgs e) => ShowOptions();

    private async void ShowOptions()
    {
        var window = new OptionsWindow(() =>
        {
            if (ConvertPage.IsBusy) return "A conversion is still running. Let it finish first.";
            return UploadPage.IsBusy ? "A video is still uploading. Let it finish first." : null;
        });
        await window.ShowDialog(this);
    }

    private void HelpButton_Click(object? sender, RoutedEventArgs e) => ShowHelp();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            // Marking F1 handled stops the base class from also processing the key.
            e.Handled = true;
            ShowHelp();
            return;
        }
        base.OnKeyDown(e);
    }

    private bool _helpOpen;
    private async void ShowHelp()
    {
        // This flag stops F1 and the Help button from stacking a second tutorial on the first one.
        // It is reset in finally, so a failure does not block help for the rest of the session.
        if (_helpOpen) return;
        _helpOpen = true;
        try
        {
            var window = new TutorialWindow();
            // Any destination other than Convert shows the upload page.
            window.SectionRequested += destination => ShowPage(destination == TutorialDestination.Convert);
            await window.ShowDialog(this);
        }
        finally { _helpOpen = false; }
    }

    private void SetStatus(string message)
    {
        // An empty or whitespace-only message falls back to "Ready.".
        StatusText.Text = string.IsNullOrWhiteSpace(message) ? "Ready." : message;
    }
}
