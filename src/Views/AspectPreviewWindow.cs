using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using RentaVo.Core.Conversion;

namespace RentaVo.App.Views;

// Shows one real frame pulled from the video twice: once as the file is
// now and once at four-thirds size. People cannot picture a squeezed face
// or a round clock turned into an oval from numbers alone, so this window
// lets them see it before they agree to the change.
public partial class AspectPreviewWindow : Window
{
    private readonly string _videoPath;
    private readonly CancellationTokenSource _cancel = new();
    private string? _framePath;

    // The tallest either image is drawn.
    private const double MaximumPreviewHeight = 240;

    // The width the two images share when side by side.
    private const double PreviewRowWidth = 680;

    /// <summary>
    /// The parameterless constructor leaves the path null.
    /// </summary>
    public AspectPreviewWindow() : this(null) { }

    public AspectPreviewWindow(string? videoPath)
    {
        InitializeComponent();
        _videoPath = videoPath!;
        Opened += async (_, _) => await LoadAsync();
        Closed += (_, _) =>
        {
            // Cancelling first stops a pending probe or extraction from going on after the window
            // is gone.
            _cancel.Cancel();

            try
            {
                if (_framePath is not null)
                {
                    File.Delete(_framePath);
                }
            }
            catch
            {
                // Temp tidying must never fail the window closing.
            }
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            // Runs off the UI thread so the window stays responsive while probing.
            var media = await Task.Run(() => MediaTools.ProbeAsync(AppServices.Tools, _videoPath, _cancel.Token));

            // A display ratio of zero or less falls back to the stored pixel ratio. The Max stops
            // a zero height from dividing by zero.
            var currentAspect = media.DisplayAspect > 0
                ? media.DisplayAspect
                : (double)media.Width / Math.Max(1, media.Height);
            // Rounds an odd height down to even, so 481 becomes 480. The restored size shown below
            // uses this height.
            var height = media.Height - media.Height % 2;
            var restoredWidth = MediaTools.RestoredWidth(media.DisplayWidth, height);
            // The 0.01 margin keeps files that are almost 4:3 from being offered a change.
            var changes = currentAspect > 4.0 / 3.0 + 0.01;

            _framePath = await Task.Run(() =>
                MediaTools.ExtractFrameAsync(AppServices.Tools, _videoPath, media.DurationSeconds * 0.35, _cancel.Token));

            Bitmap frame;

            // The file is decoded from a stream that is closed straight away, so the closing
            // handler can still delete it.
            using (var input = File.OpenRead(_framePath))
            {
                frame = new Bitmap(input);
            }

            // Both images share one height, chosen so that their widths
            // together fit the row.
            var restoredAspect = changes ? 4.0 / 3.0 : currentAspect;
            // Both images share one height, so the width they split is the sum of the two ratios.
            // For 16:9 that is 680 / (1.778 + 1.333), about 218.6, floored to 218. That gives
            // widths of 388 and 291.
            var displayedHeight = Math.Floor(Math.Min(
                MaximumPreviewHeight,
                PreviewRowWidth / (currentAspect + restoredAspect)));

            CurrentImage.Source = frame;
            CurrentImage.Width = Math.Round(displayedHeight * currentAspect);
            CurrentImage.Height = displayedHeight;
            RestoredImage.Source = frame;
            RestoredImage.Width = Math.Round(displayedHeight * restoredAspect);
            RestoredImage.Height = displayedHeight;

            CurrentSizeText.Text = media.DisplayWidth + " x " + media.Height + " (" + Describe(currentAspect) + ")";
            RestoredSizeText.Text = changes
                ? restoredWidth + " x " + height + " (4:3)"
                : "No change";

            IntroText.Text =
                (changes
                    ? "If this video was 4:3 (like VHS or old TV) and got stretched to widescreen, the right side shows its real shape. " +
                      "Nothing is cut off and nothing is enlarged; only the width is squeezed back."
                    : "This video is not wider than 4:3, so restoring 4:3 changes nothing.");

            if (!changes)
            {
                AdviceText.Text = "Restore 4:3 only helps widescreen copies of old 4:3 footage.";
            }
        }
        catch (OperationCanceledException)
        {
            // The window closed while it was still working.
        }
        catch (Exception)
        {
            IntroText.Text = "A frame could not be taken from this video. " +
                             "Check that the file plays, then try again.";
        }
    }

    private static string Describe(double aspect)
    {
        // The 0.02 margin lets slightly rounded ratios still read as 16:9 or 4:3.
        if (Math.Abs(aspect - 16.0 / 9.0) < 0.02)
        {
            return "16:9";
        }

        if (Math.Abs(aspect - 4.0 / 3.0) < 0.02)
        {
            return "4:3";
        }

        return aspect.ToString("0.00") + ":1";
    }

    private void Close_Click(object? sender, RoutedEventArgs args)
    {
        Close();
    }
}
