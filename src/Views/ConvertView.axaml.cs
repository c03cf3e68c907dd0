/*
 * Turns one SWF or video file into a size-capped video file and lets the user preview or reveal
 * the result. The path boxes, format and size lists and the restore checkbox feed a
 * ConversionRequest. Convert_Click checks those inputs, runs the engine on a worker thread, and
 * reports progress through the progress bar and the StatusChanged and OutputReady events. _cancel
 * doubles as the busy flag, read by IsBusy, InvalidateOutput and UpdateStills. _lastOutput holds
 * the finished file for the reveal and stills buttons and is cleared whenever a setting changes
 * while idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RentaVo.Core;
using RentaVo.Core.Conversion;

namespace RentaVo.App.Views;

public partial class ConvertView : UserControl
{
    /// <summary>
    /// Non-null only while a conversion runs: created in Convert_Click and disposed and nulled in
    /// its finally block.
    /// </summary>
    private CancellationTokenSource _cancel;
    /// <summary>
    /// Set once the user picks an output through the save picker, after which input and format
    /// changes stop overwriting the output box; nothing in this control sets it back to false.
    /// </summary>
    private bool _outputChosen;
    /// <summary>
    /// Path of the last completed conversion, or null when there is none or a setting has changed
    /// since.
    /// </summary>
    private string _lastOutput;

    public ConvertView()
    {
        InitializeComponent();
        // Fills the preset title and text from the lists' initial selections.
        UpdatePresetText();
        ToolsNote.Text = Platform.IsWindows
            ? "FFmpeg is included. SWF files use Swivel, or Ruffle as a backup, from the SWF features in Options. The original picture stays the same with no bars, stretching, cropping, zooming, or enlargement."
            : "FFmpeg is included. SWF files use Ruffle, from the SWF conversion (Ruffle) feature in Options. The original picture stays the same with no bars, stretching, cropping, zooming, or enlargement.";
    }

    public event Action<string> StatusChanged;
    public event Action<string> OutputReady;

    public bool IsBusy => _cancel != null;

    /// <summary>
    /// Tag of the selected format item, or "mp4" when nothing is selected; it serves as both the
    /// file extension and the VideoFormat name.
    /// </summary>
    private string FormatId => (FormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "mp4";

    /// <summary>
    /// Tag of the selected size item read as a number of megabytes, defaulting to 500.
    /// </summary>
    private double MaximumMegabytes => double.Parse((SizeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "500");

    /// <summary>
    /// Null when the control is not hosted in a Window.
    /// </summary>
    private Window Owner => TopLevel.GetTopLevel(this) as Window;

    private async void BrowseInput_Click(object sender, RoutedEventArgs e)
    {
        var storage = Owner.StorageProvider;
        var selected = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose an SWF or Video File",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("SWF and video files")
                {
                    Patterns = new[] { "*.swf", "*.mp4", "*.mov", "*.avi", "*.mpg", "*.mpeg", "*.mkv", "*.webm", "*.wmv", "*.m4v", "*.flv", "*.ts", "*.mts", "*.m2ts", "*.3gp", "*.ogv", "*.vob" }
                },
                FilePickerFileTypes.All
            }
        });
        // When nothing was chosen, file is null, path stays null and the box keeps its text.
        var file = selected.FirstOrDefault();
        // TryGetLocalPath gives null for items with no local file path.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
        {
            InputPathBox.Text = path;
        }
    }

    private async void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var storage = Owner.StorageProvider;
        // Starts the dialog on the suggested name, so "C:\clips\a.swf" with mp4 offers
        // "a-seldedex.mp4".
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Video File",
            DefaultExtension = FormatId,
            SuggestedFileName = Path.GetFileName(AutomaticOutput()),
            FileTypeChoices = new[]
            {
                new FilePickerFileType(FormatId.ToUpperInvariant() + " video")
                {
                    Patterns = new[] { "*." + FormatId }
                }
            }
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        _outputChosen = true;
        OutputPathBox.Text = path;
    }

    private void InputPathBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        InvalidateOutput();
        if (!_outputChosen)
        {
            // Example: "C:\clips\a.swf" with mp4 suggests "C:\clips\a-seldedex.mp4".
            OutputPathBox.Text = AutomaticOutput();
        }
    }

    private void FormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Named controls can still be null while InitializeComponent loads the markup, so
        // selection events raised then return early.
        if (OutputPathBox == null)
        {
            return;
        }

        InvalidateOutput();
        UpdatePresetText();
        if (!_outputChosen)
        {
            OutputPathBox.Text = AutomaticOutput();
        }
    }

    private void SizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OutputPathBox == null)
        {
            return;
        }

        InvalidateOutput();
        UpdatePresetText();
    }

    private void RestoreBox_Changed(object sender, RoutedEventArgs e)
    {
        InvalidateOutput();
        UpdatePresetText();
    }

    /// <summary>
    /// Any exception from path parsing, such as a null directory for a root path, yields an empty
    /// string, the same as an empty input.
    /// </summary>
    private string AutomaticOutput()
    {
        var input = InputPathBox?.Text?.Trim();
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        try
        {
            var directory = Path.GetDirectoryName(input);
            var name = Path.GetFileNameWithoutExtension(input);
            return Path.Combine(directory, name + "-seldedex." + FormatId);
        }
        catch
        {
            return string.Empty;
        }
    }

    private void UpdatePresetText()
    {
        if (PresetText == null)
        {
            return;
        }

        // Only mp4, mov and avi have their own wording; every other format gets the MPEG
        // description.
        var label = FormatId == "mp4"
            ? "High quality H.264 and AAC video for Seldedex and most video players."
            : FormatId == "mov"
                ? "High quality H.264 and AAC video in QuickTime format for Seldedex."
                : FormatId == "avi"
                    ? "Legacy MPEG 4 and MP3 video for older Seldedex compatibility."
                    : "Standard MPEG video for older players and upload systems.";

        // avi and every format other than mp4 and mov share the compatibility title.
        PresetTitle.Text = FormatId == "mp4"
            ? "Recommended for Seldedex"
            : FormatId == "mov"
                ? "QuickTime format"
                : "Older Seldedex compatibility";

        var restore = RestoreBox?.IsChecked == true;
        // The "0" format rounds the limit to whole megabytes, so 500 shows as "500".
        PresetText.Text = label
            + (restore
                ? " The picture is squeezed back to 4:3, with no bars, cropping, zooming, or enlargement. "
                : " The original picture stays the same with no bars, stretching, cropping, zooming, or enlargement. ")
            + "Automatically stays below " + MaximumMegabytes.ToString("0") + " MB.";
    }

    private async void PreviewAspect_Click(object sender, RoutedEventArgs e)
    {
        var input = InputPathBox.Text?.Trim();
        // File.Exists is false for null or empty text, so this also covers an empty box.
        if (!File.Exists(input))
        {
            await Dialogs.ShowAsync(Owner, "Choose a video file first.", "RentaVo");
            return;
        }

        if (ConversionEngine.IsSwf(input))
        {
            await Dialogs.ShowAsync(Owner, "Restore 4:3 is for video files. SWF files keep their own shape.", "RentaVo");
            return;
        }

        await new AspectPreviewWindow(input).ShowDialog(Owner);
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // Stops a second click from starting a parallel run.
        if (_cancel != null)
        {
            return;
        }

        var input = InputPathBox.Text?.Trim();
        var output = OutputPathBox.Text?.Trim();
        if (!File.Exists(input))
        {
            await Dialogs.ShowAsync(Owner, "Choose an existing SWF or video file first.", "RentaVo");
            return;
        }
        if (string.IsNullOrEmpty(output))
        {
            await Dialogs.ShowAsync(Owner, "Choose where to save the converted video.", "RentaVo");
            return;
        }
        // The case-insensitive extension check lets "a-seldedex.MP4" pass for mp4, while
        // "clip.mov" is rejected when mp4 is selected.
        if (!string.Equals(Path.GetExtension(output), "." + FormatId, StringComparison.OrdinalIgnoreCase))
        {
            await Dialogs.ShowAsync(Owner, "Choose a file name ending in ." + FormatId + " for this Video Format.", "RentaVo");
            return;
        }
        // Comparing full paths catches a relative and an absolute spelling of the same file.
        if (string.Equals(Path.GetFullPath(input), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
        {
            await Dialogs.ShowAsync(Owner, "The saved video must be different from the original file.", "RentaVo");
            return;
        }
        // Short-circuiting means the replace question is asked only when the output file already
        // exists.
        if (File.Exists(output) && !await Dialogs.AskAsync(Owner, "The output file already exists. Replace it?", "RentaVo"))
        {
            return;
        }

        var request = new ConversionRequest
        {
            InputPath = input,
            OutputPath = output,
            Format = (VideoFormat)Enum.Parse(typeof(VideoFormat), FormatId, true),
            MaximumMegabytes = MaximumMegabytes,
            RestoreFourByThree = RestoreBox?.IsChecked == true
        };

        // Assigned before SetBusy so that the UpdateStills call inside it sees the run as busy and
        // disables the stills button.
        _cancel = new CancellationTokenSource();
        SetBusy(true);
        _lastOutput = null;
        ShowOutputButton.IsVisible = false;

        // Progress is created on the UI thread, so this callback runs there even though the engine
        // runs on a worker thread. A negative percent switches the bar to indeterminate and leaves
        // its last value untouched.
        var progress = new Progress<ConversionProgress>(value =>
        {
            ProgressText.Text = value.Message;
            Progress.IsIndeterminate = value.Percent < 0;
            if (value.Percent >= 0)
            {
                Progress.Value = value.Percent;
            }
            StatusChanged?.Invoke(value.Message);
        });

        ConversionLog.Path = AppServices.LogPath;
        try
        {
            // Task.Run keeps the window responsive, and the token lets Cancel_Click stop the
            // engine.
            var result = await System.Threading.Tasks.Task.Run(() => AppServices.CreateEngine().ConvertAsync(request, progress, _cancel.Token));
            _lastOutput = result.OutputPath;
            // Uses decimal megabytes, so 48,250,000 bytes shows as "48.3 MB".
            ProgressText.Text = string.Format("Finished. Video size {0:0.0} MB", result.SizeBytes / 1000000.0);
            Progress.IsIndeterminate = false;
            Progress.Value = 100;
            ShowOutputButton.IsVisible = true;
            StatusChanged?.Invoke("Conversion finished.");
            OutputReady?.Invoke(result.OutputPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the progress text only, without the error dialog shown
            // for other failures.
            ProgressText.Text = "Conversion cancelled.";
            Progress.Value = 0;
            Progress.IsIndeterminate = false;
            StatusChanged?.Invoke(ProgressText.Text);
        }
        catch (Exception ex)
        {
            ProgressText.Text = ex.Message;
            Progress.Value = 0;
            Progress.IsIndeterminate = false;
            StatusChanged?.Invoke(ex.Message);
            await Dialogs.ShowAsync(Owner, ex.Message, "RentaVo");
        }
        finally
        {
            // _cancel is cleared before SetBusy(false) so that UpdateStills sees an idle state and
            // can enable the stills button for the new _lastOutput.
            _cancel.Dispose();
            _cancel = null;
            SetBusy(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_cancel == null)
        {
            return;
        }

        _cancel.Cancel();
        // The button stays disabled and "Cancelling..." stays shown until the engine stops and a
        // catch block replaces the text.
        CancelButton.IsEnabled = false;
        ProgressText.Text = "Cancelling...";
    }

    private void ShowOutput_Click(object sender, RoutedEventArgs e)
    {
        // The file may have been moved or deleted since the conversion finished.
        if (string.IsNullOrEmpty(_lastOutput) || !File.Exists(_lastOutput))
        {
            return;
        }
        Files.Reveal(_lastOutput);
    }

    private async void Stills_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_lastOutput) || !File.Exists(_lastOutput))
        {
            return;
        }
        await new VideoStillsWindow(_lastOutput).ShowDialog(Owner);
    }

    private void InvalidateOutput()
    {
        // A new source or output choice invalidates the previous completed file.
        if (_cancel != null)
        {
            // During a run the result is left alone, so the file the run is about to produce is
            // not hidden.
            return;
        }

        _lastOutput = null;
        if (ShowOutputButton != null)
        {
            ShowOutputButton.IsVisible = false;
        }
        UpdateStills();
    }

    private void UpdateStills()
    {
        if (StillsButton == null)
        {
            return;
        }

        // Stills need an idle state and a finished file that still exists on disk.
        var available = _cancel == null && !string.IsNullOrEmpty(_lastOutput) && File.Exists(_lastOutput);
        StillsButton.IsEnabled = available;
        StillsText.Text = available
            ? "Preview the three Video Stills Seldedex is expected to offer."
            : "Convert the video before previewing its Seldedex Video Stills.";
    }

    /// <summary>
    /// Toggles every input and the Convert button against the Cancel button, then re-syncs the
    /// stills button with the new busy state.
    /// </summary>
    private void SetBusy(bool busy)
    {
        InputPathBox.IsEnabled = !busy;
        OutputPathBox.IsEnabled = !busy;
        FormatBox.IsEnabled = !busy;
        SizeBox.IsEnabled = !busy;
        RestoreBox.IsEnabled = !busy;
        PreviewAspectButton.IsEnabled = !busy;
        ConvertButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        UpdateStills();
    }
}
