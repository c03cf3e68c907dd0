/*
 * Builds small modal windows in code and shows them over an owner window. Each dialog has a fixed
 * width, a height that follows its content, wrapped message text and a right-aligned row of
 * buttons. ShowAsync gives a single OK button. AskAsync adds No beside a Yes button, and the
 * awaited bool is whatever the clicked button passed to Close.
 */
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;

namespace RentaVo.App;

/// <summary>
/// Branded message and confirmation windows — buttons use the same classes
/// (kt, primary) as the rest of the app.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// The bool result of the dialog is discarded, because a single OK button carries no choice.
    /// </summary>
    public static Task ShowAsync(Window owner, string message, string title = "RentaVo") =>
        Build(title, message, question: false).ShowDialog<bool>(owner);

    /// <summary>true → Yes.</summary>
    public static Task<bool> AskAsync(Window owner, string message, string title = "RentaVo") =>
        Build(title, message, question: true).ShowDialog<bool>(owner);

    private static Window Build(string title, string message, bool question)
    {
        var window = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 14, 0, 0)
        };
        // IsDefault lets Enter trigger this button. In a question dialog the same button reads Yes
        // and closes with true.
        var ok = new Button { Content = question ? "Yes" : "OK", MinWidth = 96, IsDefault = true };
        ok.Classes.Add("kt"); ok.Classes.Add("primary");
        ok.Click += (_, _) => window.Close(true);
        // Only a question gets a No button. Its IsCancel lets Escape close with false, and closing
        // the window any other way also gives AskAsync false, the default bool.
        if (question)
        {
            var no = new Button { Content = "No", MinWidth = 96, IsCancel = true };
            no.Classes.Add("kt");
            no.Click += (_, _) => window.Close(false);
            row.Children.Add(no);
        }
        // OK is added after No, so it always ends up rightmost in the right-aligned row.
        row.Children.Add(ok);

        window.Content = new Border
        {
            Padding = new Avalonia.Thickness(18, 16),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.Parse("#333"))
                    },
                    row
                }
            }
        };
        return window;
    }
}
