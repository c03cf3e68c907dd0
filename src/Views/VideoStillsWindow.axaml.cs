/*
 * Shows three stills taken from a video at a quarter, half and three quarters of its length.
 * Opening the window runs LoadAsync, which probes the duration and extracts each frame to a file
 * off the UI thread before loading it into an image. The frame paths go into a list shared with
 * the close handler, which cancels the shared token and deletes those files.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using RentaVo.Core.Conversion;

namespace RentaVo.App.Views;

public partial class VideoStillsWindow : Window
{
    private readonly string _videoPath;
    /// <summary>
    /// One token serves the probe and every extraction, and it is cancelled only when the window
    /// closes.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private readonly List<string> _frames = new();

    public VideoStillsWindow() : this(null) { }

    public VideoStillsWindow(string videoPath)
    {
        InitializeComponent();
        _videoPath = videoPath;
        Opened += async (_, _) => await LoadAsync();
        Closed += (_, _) =>
        {
            // Cancelling first stops pending probe or extraction; a frame finished after this is
            // deleted by LoadAsync.
            _cancel.Cancel();
            foreach (var frame in _frames)
            {
                try { System.IO.File.Delete(frame); } catch { }
            }
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            var media = await Task.Run(() => MediaTools.ProbeAsync(AppServices.Tools, _videoPath, _cancel.Token));
            var targets = new[] { FirstImage, MiddleImage, LastImage };
            var fractions = new[] { 0.25, 0.50, 0.75 };

            for (int i = 0; i < targets.Length; i++)
            {
                // For a 120-second video the fractions give 30, 60 and 90 seconds.
                double seconds = media.DurationSeconds * fractions[i];
                string frame = await Task.Run(() => MediaTools.ExtractFrameAsync(AppServices.Tools, _videoPath, seconds, _cancel.Token));
                // The path is recorded before the cancel check, so a close after this point still
                // deletes the file.
                _frames.Add(frame);
                // The window closed while this frame was taken, so its close handler has already run.
                if (_cancel.IsCancellationRequested) { try { System.IO.File.Delete(frame); } catch { } return; }
                using (var stream = System.IO.File.OpenRead(frame))
                    targets[i].Source = new Bitmap(stream);
            }

            StatusText.Text = "These are the three Video Stills.";
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception)
        {
            // Any failure other than cancellation keeps the images already loaded and shows this
            // message instead.
            StatusText.Text = "The Video Stills could not be taken from this video.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
