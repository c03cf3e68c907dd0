/*
 * Lets the user change the app from inside itself: a check box for each optional feature in the
 * catalogue, Windows shortcut toggles, and install and uninstall buttons. Construction builds the
 * feature list and install state while _loading is true, then clears it so later shortcut ticks
 * are written to disk. Apply compares each enabled box with what is installed, removes or
 * downloads the differing features, then rebuilds the list from the real state. While _working is
 * true, Apply, Close and Uninstall do nothing, and the _busyReason callback lets the caller block
 * actions while other background work runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RentaVo.App.Install;
using RentaVo.Core;
using RentaVo.Core.Features;
using RentaVo.Core.Updates;

namespace RentaVo.App.Views
{
    /// <summary>Options: features, install, uninstall and the Start menu/desktop shortcuts, all from inside the app.</summary>
    public partial class OptionsWindow : Window
    {
        /// <summary>
        /// Maps each listed feature to its box; cleared and refilled on every rebuild, so after
        /// Apply it holds only fresh boxes.
        /// </summary>
        private readonly Dictionary<Feature, CheckBox> _boxes = new Dictionary<Feature, CheckBox>();
        /// <summary>
        /// Returns null when nothing else is running, otherwise a message that is shown instead of
        /// acting.
        /// </summary>
        private readonly Func<string> _busyReason;
        /// <summary>
        /// _loading starts true so nothing set during construction counts as a user change;
        /// _working is true for the whole of an Apply.
        /// </summary>
        private bool _loading = true, _working;

        /// <summary>An Options window that never finds background work in progress.</summary>
        public OptionsWindow() : this(() => null) { }

        public OptionsWindow(Func<string> busyReason)
        {
            InitializeComponent();
            _busyReason = busyReason;

            BuildFeatureList();

            ShowInstallState();

            _loading = false;
        }

        /// <summary>
        /// One check box per feature in the catalogue, ticked for those on this computer.
        /// </summary>
        private void BuildFeatureList()
        {
            FeatureList.Children.Clear();
            _boxes.Clear();

            // When features can't be changed, every box is disabled, and disabled boxes are
            // skipped by both UpdateApplyButton and Apply.
            bool canChange = Installer.CanChangeFeatures;
            foreach (Feature feature in FeatureCatalog.Load(AppServices.ApplicationRoot).Features)
            {
                // A feature not available on this platform always shows unticked, whatever the
                // installer reports.
                bool present = feature.IsAvailableHere && Installer.IsFeaturePresent(feature);
                var box = new CheckBox { IsChecked = present, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    IsEnabled = feature.IsAvailableHere && canChange };

                box.IsCheckedChanged += (sender, args) => UpdateApplyButton();

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = feature.Name, FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = Avalonia.Media.SolidColorBrush.Parse("#222222") });
                panel.Children.Add(new TextBlock { Text = feature.Description, Classes = { "small" }, Margin = new Avalonia.Thickness(0, 2, 0, 0) });

                // Sizes are bytes over 1048576, rounded to whole MB: 52428800 bytes shows as "50
                // MB". A missing feature with size 0 or less gets no size in brackets.
                string state = !feature.IsAvailableHere
                    ? "Only in the Windows version for now."
                    : present
                        ? "Installed, " + (Installer.InstalledSize(feature) / 1048576.0).ToString("0") + " MB."
                        : "Not installed. Tick it and choose Apply Changes to download it"
                            + (Installer.FeatureSize(feature) > 0 ? " (" + (Installer.FeatureSize(feature) / 1048576.0).ToString("0") + " MB)." : ".");
                panel.Children.Add(new TextBlock { Text = state, FontSize = 10, Margin = new Avalonia.Thickness(0, 2, 0, 0),
                    Foreground = Avalonia.Media.SolidColorBrush.Parse(present ? "#379D3E" : "#777777") });

                box.Content = panel;
                Avalonia.Automation.AutomationProperties.SetName(box, feature.Name);
                _boxes[feature] = box;
                FeatureList.Children.Add(box);
            }

            // An empty catalogue leaves _boxes empty, so the Apply button stays disabled.
            if (_boxes.Count == 0)
                FeatureList.Children.Add(new TextBlock { Text = "There are no optional features in this version.", Classes = { "small" } });
            if (!canChange)
            {
                FeatureNote.Text = "To add or remove features, install RentaVo first (below).";
                FeatureNote.IsVisible = true;
            }

            UpdateApplyButton();
        }

        /// <summary>Apply is offered only when a tick differs from what is installed, and not while work is in progress.</summary>
        private void UpdateApplyButton()
        {
            // An unset tick (null) counts as unticked, so a box differs only when its tick and the
            // installed state disagree.
            ApplyButton.IsEnabled = !_working
                && _boxes.Any(pair => pair.Value.IsEnabled && (pair.Value.IsChecked ?? false) != Installer.IsFeaturePresent(pair.Key));
        }

        private void ShowInstallState()
        {
            bool isWindows = Platform.IsWindows;
            bool installed = Installer.IsInstalled;

            // Shortcut boxes are shown and read from disk only for an installed Windows copy;
            // elsewhere they keep their markup values.
            ShortcutPanel.IsVisible = isWindows && installed;
            if (ShortcutPanel.IsVisible)
            {
                StartMenuBox.IsChecked = System.IO.File.Exists(Installer.StartMenuShortcutPath);
                DesktopBox.IsChecked = System.IO.File.Exists(Installer.DesktopShortcutPath);
            }

            if (isWindows && !installed)
            {
                InstallHeading.Text = "NOT INSTALLED";
                InstallText.Text = "RentaVo is running without being installed. Install it to get Start menu and desktop shortcuts, an entry in Settings, Apps, and the choice of features.";
                // Install is offered only when a launcher path is known.
                InstallButton.IsVisible = Installer.LauncherPath != null;
            }
            else
            {
                InstallHeading.Text = isWindows ? "INSTALLED" : "ON THIS COMPUTER";
                InstallText.Text = "Uninstalling removes RentaVo, its updates, your Seldedex login and settings from this computer.";
            }
        }

        private void Shortcut_Changed(object sender, RoutedEventArgs e)
        {
            // Ticks set from disk during loading are ignored, so loading doesn't rewrite the
            // shortcuts.
            if (_loading) return;
            try
            {
                if (sender == StartMenuBox)
                    Installer.SetShortcut(Installer.StartMenuShortcutPath, StartMenuBox.IsChecked ?? false);
                else
                    Installer.SetShortcut(Installer.DesktopShortcutPath, DesktopBox.IsChecked ?? false);
            }
            catch (System.Exception exception)
            {
                // A failure is reported in the status line, but the box keeps the new tick it was
                // given.
                ShowStatus("The shortcut could not be changed. " + exception.Message, working: false);
            }
        }

        /// <summary>Add or remove the ticked features: remove the unticked ones, then fetch the ticked ones that are missing.</summary>
        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything changes; if other work is running, only the message is
            // shown.
            string busy = _busyReason();
            if (busy != null)
            {
                await Dialogs.ShowAsync(this, busy, "Options");
                return;
            }

            _working = true;
            // Disabled at once so the button can't start a second Apply while this one awaits
            // downloads.
            ApplyButton.IsEnabled = false;
            var notes = new List<string>();
            try
            {
                foreach (KeyValuePair<Feature, CheckBox> item in _boxes.Where(item => item.Value.IsEnabled))
                {
                    Feature feature = item.Key;
                    bool want = item.Value.IsChecked ?? false;
                    // Boxes already matching the installed state are skipped, so only real changes
                    // produce notes.
                    if (want == Installer.IsFeaturePresent(feature)) continue;

                    if (!want)
                    {
                        ShowStatus("Removing " + feature.Name + "...", working: true);
                        // The choice is recorded before the removal or download starts, so it is
                        // already stored if that step throws.
                        FeatureChoices.Set(feature.Id, false);
                        UpdateService.RemoveFeature(feature, AppServices.ApplicationRoot);
                        notes.Add(feature.Name + " was removed from this computer.");
                    }
                    else
                    {
                        FeatureChoices.Set(feature.Id, true);
                        try
                        {
                            // Progress<T> posts back to the context it was created on, here the UI
                            // thread, so the callback can touch controls. For 5242880 of 20971520
                            // bytes the bar shows 25 and the text "5.0 of 20.0 MB"; a total of 0
                            // or less leaves the bar indeterminate.
                            var progress = new Progress<UpdateProgress>(value =>
                            {
                                Progress.IsIndeterminate = value.BytesTotal <= 0;
                                if (value.BytesTotal > 0) Progress.Value = 100.0 * value.BytesDone / value.BytesTotal;
                                StatusText.Text = string.Format("Downloading {0}: {1:0.0} of {2:0.0} MB",
                                    feature.Name, value.BytesDone / 1048576.0, value.BytesTotal / 1048576.0);
                            });
                            ShowStatus("Downloading " + feature.Name + "...", working: true);
                            await UpdateService.AddFeatureAsync(feature, AppServices.ApplicationRoot, progress,
                                System.Threading.CancellationToken.None);
                            notes.Add(feature.Name + " was added.");
                        }
                        catch (FeatureNeedsUpdateException)
                        {
                            // Caught per feature, so the loop goes on with the remaining features.
                            notes.Add("A newer RentaVo is available. Choose Check for Updates; " + feature.Name + " comes with the update.");
                        }
                    }
                }
                // Notes are joined with spaces; if nothing changed, the status line is empty.
                ShowStatus(string.Join(" ", notes), working: false);
            }
            catch (System.Exception exception)
            {
                // Any other exception ends the loop, and this message replaces the notes gathered
                // so far.
                ShowStatus("The features could not be changed. " + exception.Message, working: false);
            }
            finally
            {
                // Runs on success or failure: clears _working, rebuilds the boxes from the real
                // installed state, and refreshes the uninstall entry.
                _working = false;
                _loading = true;
                BuildFeatureList();
                _loading = false;
                Installer.RefreshUninstallEntry();
            }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            var setup = new SetupWindow();
            await setup.ShowDialog(this);
            // The app closes only when setup installed it and the user didn't choose to keep
            // running uninstalled.
            if (!setup.RunWithoutInstalling && Installer.IsInstalled)
                (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }

        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            // Like Close, Uninstall waits for this window's own Apply to finish.
            if (_working) return;
            string busy = _busyReason();
            if (busy != null)
            {
                await Dialogs.ShowAsync(this, busy, "Uninstall RentaVo");
                return;
            }
            // Stops when the user declines; nothing has been removed by then.
            if (!await Dialogs.AskAsync(this, UninstallWindow.Question, "Uninstall RentaVo"))
                return;

            try { Installer.Uninstall(); }
            catch (System.Exception exception)
            {
                await Dialogs.ShowAsync(this, "RentaVo could not be uninstalled. " + exception.Message, "Uninstall RentaVo");
                // On failure the app stays open so the user can read the error.
                return;
            }

            await Dialogs.ShowAsync(this, UninstallWindow.Done, "Uninstall RentaVo");
            (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }

        /// <summary>
        /// Always reveals the panel and resets the bar to indeterminate; a download's progress
        /// callback later makes it determinate once a total is known.
        /// </summary>
        private void ShowStatus(string text, bool working)
        {
            ProgressPanel.IsVisible = true;
            StatusText.Text = text;
            Progress.IsVisible = working;
            Progress.IsIndeterminate = true;
        }

        /// <summary>
        /// Closing is ignored while Apply runs, so the window stays open until its finally block
        /// has rebuilt the list.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { if (!_working) Close(); }
    }
}
