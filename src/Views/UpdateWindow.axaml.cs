/*
 * Runs an update check when the window opens, offers any newer release, then installs it and
 * closes with the installer's returned script as the dialog result, or with null otherwise. The
 * private state value decides what the primary button does and whether the progress bar and detail
 * line show, so each step sets it before calling ShowButtons. One cancellation source is shared by
 * the check and the install, and closing the window cancels it unless the install finished. An
 * optional blocker callback can hold back an install with a message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RentaVo.Core.Updates;

namespace RentaVo.App.Views
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Checking is the first member, so it is the value _state starts with before any step
        /// assigns one.
        /// </summary>
        private enum State
        {
            Checking,
            UpToDate,
            Available,
            Downloading,
            Finished,
            Failed,
        }

        /// <summary>
        /// Returns a reason the install cannot start now; null or empty means go ahead, and the
        /// delegate itself may be null.
        /// </summary>
        private readonly Func<string> _getBlocker;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private State _state;
        /// <summary>
        /// Assigned only by a successful check, and Available is set only after that, so
        /// Primary_Click can use its Release.
        /// </summary>
        private UpdateCheck _check;

        public UpdateWindow()
            : this(null)
        {
        }

        public UpdateWindow(Func<string> getBlocker)
        {
            InitializeComponent();
            _getBlocker = getBlocker;

            Opened += async (sender, args) => await CheckAsync();
            Closing += (sender, args) =>
            {
                // Finished is set just before Close(script), so a completed install is not
                // cancelled; closing any earlier, including Cancel during a download, stops the
                // running work.
                if (_state != State.Finished) _cancel.Cancel();
            };
        }

        private async Task CheckAsync()
        {
            try
            {
                _check = await Task.Run(() => UpdateService.CheckAsync(AppServices.ApplicationRoot, _cancel.Token));
            }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // An InvalidOperationException shows its own message; other unrecognised errors
                // get the generic trust message.
                Fail("RentaVo could not check for updates",
                    ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException
                        ? "The update server could not be reached. Check your internet connection and try again."
                        : ex is InvalidOperationException
                            ? ex.Message
                            : "The update information could not be trusted, so nothing was downloaded. Please try again later.");
                return;
            }

            if (!_check.IsNewer)
            {
                _state = State.UpToDate;
                HeadingText.Text = "RentaVo is up to date";
                MessageText.Text = "You have the newest version, " + UpdateService.CurrentVersion.ToString(3) + ".";
                ShowButtons("Close", null);
                return;
            }

            _state = State.Available;
            HeadingText.Text = "An update is available";
            // A release whose files are all present locally has a DownloadCount of zero.
            string scale = _check.DownloadCount == 0
                ? "Everything it needs is already on this computer, so nothing has to be downloaded."
                : "Only the changed files are downloaded, about " + Megabytes(_check.DownloadBytes) + ".";
            MessageText.Text = "RentaVo " + _check.Release.DisplayVersion + " is ready. You have " +
                UpdateService.CurrentVersion.ToString(3) + ".\n\n" + scale +
                " RentaVo restarts by itself when the update is done.";
            ShowButtons("Update now", "Not now");
        }

        private async void Primary_Click(object sender, RoutedEventArgs e)
        {
            // In UpToDate and Failed the primary button reads Close, so it only closes.
            if (_state != State.Available)
            {
                Close(null);
                return;
            }

            string blocker = _getBlocker?.Invoke();
            // The state stays Available, so the user can clear the blocker and press again.
            if (!string.IsNullOrEmpty(blocker))
            {
                DetailText.Text = blocker;
                DetailText.IsVisible = true;
                return;
            }

            _state = State.Downloading;
            HeadingText.Text = "Updating RentaVo";
            MessageText.Text = "Getting RentaVo " + _check.Release.DisplayVersion + " ready...";
            Progress.IsVisible = true;
            Progress.IsIndeterminate = false;
            DetailText.Text = "Checking the files already on this computer...";
            DetailText.IsVisible = true;
            ShowButtons(null, "Cancel");

            var progress = new Progress<UpdateProgress>(value =>
            {
                // Drops reports that arrive after the state has left Downloading, such as after a
                // failure.
                if (_state != State.Downloading) return;
                // A total of zero or less shows the bar full and the assembly message.
                if (value.BytesTotal <= 0)
                {
                    Progress.Value = 100;
                    DetailText.Text = "Putting the new version together...";
                }
                else
                {
                    // For example, 3,000,000 of 12,000,000 bytes gives 25; Math.Min keeps
                    // overshooting reports at 100.
                    Progress.Value = Math.Min(100, 100.0 * value.BytesDone / value.BytesTotal);
                    DetailText.Text = Megabytes(value.BytesDone) + " of " + Megabytes(value.BytesTotal) + " downloaded";
                }
            });

            try
            {
                string script = await Task.Run(() =>
                    UpdateService.InstallAsync(_check.Release, AppServices.ApplicationRoot, progress, _cancel.Token));
                _state = State.Finished;
                Close(script);
            }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Fail("RentaVo could not update",
                    (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException
                        ? "The download stopped. Check your internet connection and try again."
                        : ex is System.IO.IOException || ex is UnauthorizedAccessException
                            ? "The new files could not be saved. Check that the drive has free space."
                            : "A downloaded file did not pass its safety check.") +
                    " Nothing was changed. You can keep using this version.");
            }
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            Close(null);
        }

        private void Fail(string heading, string message)
        {
            _state = State.Failed;
            HeadingText.Text = heading;
            MessageText.Text = message;
            ShowButtons("Close", null);
        }

        private void ShowButtons(string primary, string secondary)
        {
            // Reads _state, so callers set the new state first; the detail line stays visible only
            // while downloading.
            Progress.IsVisible = _state == State.Checking || _state == State.Downloading;
            if (_state != State.Downloading) DetailText.IsVisible = false;
            PrimaryButton.IsVisible = primary != null;
            if (primary != null) PrimaryButton.Content = primary;
            SecondaryButton.IsVisible = secondary != null;
            if (secondary != null) SecondaryButton.Content = secondary;
        }

        private static string Megabytes(long bytes)
        {
            // Uses decimal megabytes with one decimal place: 1,500,000 bytes gives "1.5 MB", a
            // non-zero amount below 100,000 bytes shows as "0.1 MB", and zero shows as "0.0 MB".
            double mb = bytes / 1000000.0;
            return (mb < 0.1 && bytes > 0 ? "0.1" : mb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + " MB";
        }
    }
}
