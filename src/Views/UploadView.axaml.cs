/*
 * Avalonia control for picking a video, filling in its details and sending it to Seldedex. An
 * upload first checks the file and details locally, then confirms login (showing the login dialog
 * if needed). It then may convert the video into a temporary MP4, uploads the chosen file with
 * progress and deletes any temporary file afterwards. The `_cancel` field marks a running upload
 * and lets Cancel stop conversion or sending. Status text goes both to the view's own label and
 * progress bar and out through `StatusChanged`, while login state goes out through
 * `AccountChanged`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RentaVo.Core.Conversion;
using RentaVo.Core.Seldedex;

namespace RentaVo.App.Views;

public partial class UploadView : UserControl
{
    /// <summary>
    /// Non-null exactly while `Upload_Click` is between its start and its finally block; `IsBusy`,
    /// the re-entry check and `FileBox_TextChanged` all read it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Watch address of the most recent successful upload, opened by `OpenVideo_Click`.
    /// </summary>
    private string? _videoAddress;

    /// <summary>
    /// Files with these extensions may be sent as they are; the picker also offers others such as
    /// .mkv or .webm, which always go through conversion. Matching ignores case, so ".MP4" counts.
    /// </summary>
    private static readonly HashSet<string> DirectExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".avi", ".mpg", ".mpeg"
    };

    public event Action<string>? StatusChanged;
    public event Action<bool, string>? AccountChanged;

    public UploadView()
    {
        InitializeComponent();
        foreach (var category in SeldedexClient.Categories)
        {
            CategoryBox.Items.Add(new ComboBoxItem { Content = category.Value, Tag = category.Key });
        }
        // Index 2 is the default category, taken by position in SeldedexClient.Categories.
        CategoryBox.SelectedIndex = 2;
    }

    public bool IsBusy => _cancel != null;
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Keeps any title the user already typed and unchecks 4:3 restore, so a direct-format file
    /// under the size limit is sent without another conversion.
    /// </summary>
    public void UseConvertedFile(string path)
    {
        FileBox.Text = path;
        if (string.IsNullOrWhiteSpace(TitleBox.Text)) TitleBox.Text = SuggestTitle(path);
        RestoreBox.IsChecked = false;
        UploadStatusText.Text = "This video is ready to upload.";
    }

    public async Task RefreshAccountAsync()
    {
        AccountStatusText.Text = "Checking Seldedex login...";
        bool signedIn;
        try { signedIn = await AppServices.Seldedex.IsSignedInAsync(CancellationToken.None); }
        catch (Exception) { signedIn = false; AccountStatusText.Text = "Seldedex could not be reached. Check your internet connection."; }
        ShowAccount(signedIn);
    }

    private void ShowAccount(bool signedIn)
    {
        var name = AppServices.Seldedex.Username;
        if (signedIn) AccountStatusText.Text = "Ready to upload" + (string.IsNullOrEmpty(name) ? "." : " as " + name + ".");
        else if (!AccountStatusText.Text.StartsWith("Seldedex could not", StringComparison.Ordinal)) AccountStatusText.Text = "Log in to Seldedex to upload.";
        AccountDot.Fill = new Avalonia.Media.SolidColorBrush(signedIn ? Avalonia.Media.Color.FromRgb(55, 157, 62) : Avalonia.Media.Color.FromRgb(154, 154, 154));
        SignInButton.IsVisible = !signedIn;
        SignOutButton.IsVisible = signedIn;
        // Listeners get the login flag and a label: the username, "Logged in" when no name is
        // known, or "Log In to upload".
        AccountChanged?.Invoke(signedIn, signedIn ? (string.IsNullOrEmpty(name) ? "Logged in" : name!) : "Log In to upload");
    }

    private async void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        // Only a true dialog result updates the account display; closing the dialog otherwise
        // leaves it as it was.
        if (await new LoginWindow().ShowDialog<bool>(Owner)) ShowAccount(true);
    }

    private void SignOut_Click(object? sender, RoutedEventArgs e)
    {
        AppServices.Seldedex.SignOut();
        AccountStatusText.Text = "Logged out of Seldedex.";
        ShowAccount(false);
    }

    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        var files = await Owner!.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Choose a Video",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Video files")
                {
                    Patterns = new[] { "*.mp4", "*.mov", "*.avi", "*.mpg", "*.mpeg", "*.mkv", "*.webm", "*.wmv", "*.m4v", "*.flv", "*.3gp" }
                },
                Avalonia.Platform.Storage.FilePickerFileTypes.All
            }
        });
        // A cancelled picker gives an empty list and a non-local item gives no path; either way
        // the boxes stay unchanged.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        FileBox.Text = path;
        if (string.IsNullOrWhiteSpace(TitleBox.Text)) TitleBox.Text = SuggestTitle(path);
    }

    private void FileBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The stored address belongs to the previous upload, so editing the path hides the button,
        // except while an upload is running.
        if (_cancel == null && OpenVideoButton != null) OpenVideoButton.IsVisible = false;
    }

    private async void PreviewAspect_Click(object? sender, RoutedEventArgs e)
    {
        var path = FileBox.Text?.Trim();
        // `File.Exists` returns false for null or empty text, so an empty box is caught here as
        // well.
        if (!File.Exists(path))
        {
            await Dialogs.ShowAsync(Owner, "Choose a video file first.", "RentaVo");
            return;
        }
        await new AspectPreviewWindow(path!).ShowDialog(Owner);
    }

    private async void Upload_Click(object? sender, RoutedEventArgs e)
    {
        if (_cancel != null) return;
        var file = FileBox.Text?.Trim();
        if (!File.Exists(file))
        {
            await Dialogs.ShowAsync(Owner, "Choose a video file to upload.", "RentaVo");
            return;
        }

        var detailsProblem = UploadRules.FindDetailsProblem(TitleBox.Text, DescriptionBox.Text, TagsBox.Text);
        if (detailsProblem != null)
        {
            await Dialogs.ShowAsync(Owner, detailsProblem, "RentaVo");
            return;
        }

        // Login is checked after local validation, so an empty title or missing file never opens
        // the login dialog. When Seldedex can't be reached the user is told so, as the account
        // refresh does.
        bool signedIn;
        try { signedIn = await AppServices.Seldedex.IsSignedInAsync(CancellationToken.None); }
        catch (Exception) { await Dialogs.ShowAsync(Owner, "Seldedex could not be reached. Check your internet connection.", "RentaVo"); return; }
        if (!signedIn)
        {
            if (!await new LoginWindow().ShowDialog<bool>(Owner)) return;
            ShowAccount(true);
        }

        // The selected size item's Tag holds the limit in megabytes; with no selection or no
        // string Tag the limit is 500.
        var sizeLimit = double.Parse((SizeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "500");
        var restoreFourByThree = RestoreBox.IsChecked == true;
        // Tags collapse every run of whitespace to one space, e.g. "  cats\tfunny  " becomes "cats
        // funny". The category falls back to "24", and only the second privacy entry makes the
        // video private.
        var details = new UploadDetails
        {
            Title = TitleBox.Text!.Trim(),
            Description = DescriptionBox.Text?.Trim(),
            Tags = string.Join(" ", (TagsBox.Text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
            CategoryId = (CategoryBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "24",
            IsPrivate = PrivacyBox.SelectedIndex == 1
        };

        // From here every exit, including cancel and errors, passes through the finally block that
        // clears this source and re-enables the form.
        _cancel = new CancellationTokenSource();
        SetBusy(true);
        string? temp = null;
        try
        {
            var toSend = file!;
            // Conversion runs when 4:3 restore is on, the extension isn't direct, or the file
            // exceeds the limit in decimal megabytes. With the default 500 that is 500,000,000
            // bytes, so a 300 MB .mp4 is sent as is but a 600 MB .mp4 or any .mkv is converted.
            if (restoreFourByThree || !DirectExtensions.Contains(Path.GetExtension(file!)) || new FileInfo(file!).Length > sizeLimit * 1_000_000)
            {
                // An 8-character random suffix keeps repeated uploads of the same file from
                // colliding. SuggestTitle strips "-seldedex" when a prepared file is reused.
                temp = Path.Combine(Path.GetTempPath(), "RentaVo", "Prepared", Path.GetFileNameWithoutExtension(file) + "-seldedex-" + Guid.NewGuid().ToString("N")[..8] + ".mp4");
                Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
                // `Progress<T>` created on the UI thread posts its callbacks back to that thread,
                // so `Show` can touch controls while the work runs in `Task.Run`.
                var converting = new Progress<ConversionProgress>(value => Show(value.Message, value.Percent));
                ConversionLog.Path = AppServices.LogPath;
                var request = new ConversionRequest
                {
                    InputPath = file!,
                    OutputPath = temp,
                    Format = VideoFormat.Mp4,
                    MaximumMegabytes = sizeLimit,
                    RestoreFourByThree = restoreFourByThree
                };
                // Each upload gets a new engine; the token lets Cancel stop the conversion, and
                // cancellation lands in the OperationCanceledException handler.
                await Task.Run(() => AppServices.CreateEngine().ConvertAsync(request, converting, _cancel.Token));
                toSend = temp;
            }

            Show("Sending the video to Seldedex...", 0);
            var started = DateTime.UtcNow;
            var sending = new Progress<UploadProgress>(value =>
            {
                // Elapsed time is at least one second so early reports don't produce a huge rate.
                // E.g. 50 MB after 20 s is 2.5 MB/s; with 150 MB left that gives 60 s, shown as "1
                // min 0 s".
                var seconds = Math.Max(1, (DateTime.UtcNow - started).TotalSeconds);
                var rate = value.BytesSent / seconds;
                var remaining = rate > 0 ? DescribeTime((value.TotalBytes - value.BytesSent) / rate) : string.Empty;
                Show($"Sending to Seldedex: {value.BytesSent / 1_000_000.0:0.0} of {value.TotalBytes / 1_000_000.0:0.0} MB" +
                     (remaining.Length > 0 ? $", about {remaining} left" : string.Empty),
                    (int)(100 * value.BytesSent / Math.Max(1, value.TotalBytes)));
            });

            var identifier = await Task.Run(() => AppServices.Seldedex.UploadAsync(toSend, details, sending, _cancel.Token));
            _videoAddress = "https://www.seldedex.com/watch?v=" + Uri.EscapeDataString(identifier);
            // Logging failures are swallowed so a finished upload is never reported as an error.
            try { File.AppendAllText(AppServices.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " UPLOADED " + _videoAddress + " (" + new FileInfo(toSend).Length + " bytes)" + Environment.NewLine); } catch { }
            Show("Upload complete. Seldedex is processing the video; it can take a few minutes to play.", 100);
            OpenVideoButton.IsVisible = true;
        }
        catch (OperationCanceledException) { Show("Upload cancelled.", 0); }
        catch (SeldedexSignInRequiredException)
        {
            // The server rejected the session, so the account area switches back to the logged-out
            // state.
            ShowAccount(false);
            Show("Log in to Seldedex, then upload again. No video was sent.", 0);
        }
        catch (Exception ex) { Show(ex.Message, 0); await Dialogs.ShowAsync(Owner, ex.Message, "RentaVo"); }
        finally
        {
            if (temp != null)
            {
                // The temporary file is removed whatever the outcome; a failed delete is ignored.
                try { File.Delete(temp); } catch { }
            }
            _cancel.Dispose();
            _cancel = null;
            SetBusy(false);
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // This only requests cancellation; the running upload reports "Upload cancelled." itself.
        // Disabling the button stops repeated clicks until `SetBusy(false)` hides it.
        _cancel?.Cancel();
        CancelButton.IsEnabled = false;
    }

    private async void Stills_Click(object? sender, RoutedEventArgs e)
    {
        var path = FileBox.Text?.Trim();
        if (!File.Exists(path))
        {
            await Dialogs.ShowAsync(Owner, "Choose a video file first.", "RentaVo");
            return;
        }
        await new VideoStillsWindow(path!).ShowDialog(Owner);
    }

    private void OpenVideo_Click(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_videoAddress)) Files.OpenAddress(_videoAddress!);
    }

    private void Show(string message, int percent)
    {
        UploadStatusText.Text = message;
        // A negative percent switches the bar to indeterminate and leaves its last value
        // untouched.
        UploadProgress.IsIndeterminate = percent < 0;
        if (percent >= 0) UploadProgress.Value = percent;
        StatusChanged?.Invoke(message);
    }

    private void SetBusy(bool busy)
    {
        // The Open Video button isn't in this list, so it stays usable while another upload runs.
        foreach (var control in new Control[] { FileBox, TitleBox, DescriptionBox, TagsBox, CategoryBox, PrivacyBox, SizeBox, RestoreBox, PreviewAspectButton, UploadButton, SignInButton, SignOutButton })
        {
            control.IsEnabled = !busy;
        }
        CancelButton.IsVisible = busy;
        CancelButton.IsEnabled = busy;
        StillsButton.IsEnabled = !busy;
    }

    private static string SuggestTitle(string path)
    {
        // Example: "my_trip-seldedex-1a2b3c4d.mp4" becomes "my trip-1a2b3c4d"; the result is then
        // cut to `UploadRules.TitleLength` characters.
        var title = Path.GetFileNameWithoutExtension(path).Replace("-seldedex", string.Empty).Replace('_', ' ').Trim();
        return title.Length <= UploadRules.TitleLength ? title : title[..UploadRules.TitleLength];
    }
    private static string DescribeTime(double seconds)
    {
        // Times under a minute show at least "1 s"; 125.7 seconds gives "2 min 5 s".
        if (seconds < 60) return Math.Max(1, (int)seconds) + " s";
        return ((int)(seconds / 60)) + " min " + ((int)(seconds % 60)) + " s";
    }
}
