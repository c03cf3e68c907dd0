/*
 * Shows a first-run setup window that lets the person either install the app for their user only
 * or run it without installing. The constructor adds one checkbox for each optional feature
 * available on this machine, pre-ticked from the saved choices, and indexes each box by feature
 * id. Install_Click turns those boxes and the shortcut boxes into InstallChoices and runs the
 * install, showing progress in the status text. It then starts the installed launcher and closes
 * the window. Run_Click records the decline and sets RunWithoutInstalling before closing, so the
 * caller can tell the two exits apart.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RentaVo.App.Install;
using RentaVo.Core.Features;
using RentaVo.Core.Updates;

namespace RentaVo.App.Views
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Maps feature id to its checkbox, matching ids exactly by case. A repeated id replaces
        /// the earlier box, so only the last box's state is read at install time.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _featureBoxes = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        /// <summary>
        /// Set while an install runs, so both click handlers ignore further clicks. It is cleared
        /// only when the install fails.
        /// </summary>
        private bool _working;

        public SetupWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + UpdateService.CurrentVersion.ToString(3);
            LocationText.Text = "RentaVo installs for you only, in " + Installer.InstallFolder + ". No administrator permission is needed. " +
                                "Uninstall it any time from Settings, Apps, or from Options.";

            var saved = FeatureChoices.Load();
            foreach (var feature in FeatureCatalog.Load(AppServices.ApplicationRoot).Features)
            {
                if (!feature.IsAvailableHere) continue;
                FeatureList.Children.Add(FeatureRow(feature, FeatureChoices.IsEnabled(feature, saved)));
            }
            // When no feature is available here, a short note takes the place of the empty list.
            if (FeatureList.Children.Count == 0)
            {
                FeatureList.Children.Add(new TextBlock { Text = "There are no optional features in this version.", Classes = { "small" } });
            }
        }

        /// <summary>True when the person chose "Run without installing".</summary>
        public bool RunWithoutInstalling { get; private set; }

        private Control FeatureRow(Feature feature, bool on)
        {
            // The size is shown in whole megabytes: 52428800 bytes divided by 1048576 gives " (50
            // MB)". A size of zero or less adds no suffix.
            long size = Installer.FeatureSize(feature);
            var checkBox = new CheckBox { IsChecked = on, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
            checkBox.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = feature.Name,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#222222"))
                    },
                    new TextBlock
                    {
                        Text = feature.Description + (size > 0 ? "  (" + (size / 1048576.0).ToString("0") + " MB)" : string.Empty),
                        Classes = { "small" },
                        Margin = new Avalonia.Thickness(0, 2, 0, 0)
                    }
                }
            };
            // The checkbox content is a panel rather than text, so the feature name is set as the
            // name screen readers announce.
            Avalonia.Automation.AutomationProperties.SetName(checkBox, feature.Name);
            _featureBoxes[feature.Id] = checkBox;
            return checkBox;
        }

        private async void Install_Click(object? sender, RoutedEventArgs e)
        {
            if (_working) return;
            _working = true;
            InstallButton.IsEnabled = RunButton.IsEnabled = false;
            ProgressPanel.IsVisible = true;

            var choices = new InstallChoices
            {
                StartMenuShortcut = StartMenuBox.IsChecked == true,
                DesktopShortcut = DesktopBox.IsChecked == true
            };
            // Every listed feature gets an entry, true or false, so unticked features are recorded
            // as off rather than left out.
            foreach (var pair in _featureBoxes) choices.Features[pair.Key] = pair.Value.IsChecked == true;

            // The progress object is created on the UI thread, so its reports come back to that
            // thread and can set the status text directly.
            var progress = new Progress<string>(text => StatusText.Text = text);
            try
            {
                string launcher = await Installer.InstallAsync(choices, progress, System.Threading.CancellationToken.None);
                StatusText.Text = "RentaVo is installed. Opening it...";

                var info = new System.Diagnostics.ProcessStartInfo(launcher) { UseShellExecute = true, WorkingDirectory = Installer.InstallFolder };
                // The Process returned by Start is disposed at once because only the launch
                // matters; the installed copy keeps running after this window closes.
                // The copy is installed by now, so a failed start is told as that and not as a
                // failed install.
                try { using (System.Diagnostics.Process.Start(info)) { } }
                catch (Exception ex) { await Dialogs.ShowAsync(this, "RentaVo is installed, but it could not be opened. " + ex.Message, "Install RentaVo"); }
                Close();
            }
            catch (Exception ex)
            {
                // Restores the controls so the person can retry or choose to run without
                // installing.
                ProgressPanel.IsVisible = false;
                InstallButton.IsEnabled = RunButton.IsEnabled = true;
                _working = false;
                await Dialogs.ShowAsync(this, "RentaVo could not be installed. " + ex.Message, "Install RentaVo");
            }
        }

        private void Run_Click(object? sender, RoutedEventArgs e)
        {
            if (_working) return;
            // If the decline cannot be stored, the error is ignored so running without installing
            // still goes ahead.
            try { Installer.SetupDeclined = true; } catch { }
            RunWithoutInstalling = true;
            Close();
        }
    }
}
