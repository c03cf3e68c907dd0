/*
 * Drives the Options window headlessly to remove the Ruffle feature and install it again from a
 * local update server, then checks the feature catalog and the saved on/off choices directly.
 * Apply is the shared step: it ticks or unticks a box, presses Apply and polls until the window
 * shows a final status. The first test changes the real feature folder under the application root,
 * so its finally block puts those files back and deletes the update files that starting the server
 * leaves in that folder.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RentaVo.App;
using RentaVo.App.Install;
using RentaVo.App.Views;
using RentaVo.Core.Features;
using RentaVo.Core.Updates;
using RentaVo.Stubs;
using static RentaVo.Tests.TestSupport;

namespace RentaVo.Tests;

public class FeatureTests
{
    private static string Root => AppServices.ApplicationRoot;
    private static string Ruffle => Path.Combine(Root, "features", "ruffle");

    /// <summary>Ticks or unticks the feature's box, applies, and waits for the outcome.</summary>
    private static async Task<string> Apply(OptionsWindow window, string name, bool on)
    {
        // Boxes are matched by their automation name, which is the feature's display name; Single
        // throws if no box or more than one box carries it.
        var box = Find<StackPanel>(window, "FeatureList").Children.OfType<CheckBox>().Single(item => AutomationProperties.GetName(item) == name);
        box.IsChecked = on;
        var button = Find<Button>(window, "ApplyButton");
        Click(button);
        var status = Find<TextBlock>(window, "StatusText");
        // The work counts as done once the progress bar is hidden and the status is non-empty and
        // no longer ends in an ellipsis, which marks messages still in progress.
        await Until(() => Find<ProgressBar>(window, "Progress").IsVisible == false && status.Text is { Length: > 0 } text && !text.EndsWith("...", StringComparison.Ordinal));
        return status.Text!;
    }

    [AvaloniaFact]
    public async Task OptionsRemovesAFeatureAndAddsItBackFromTheRelease()
    {
        // The release folder copies the program's features/ruffle layout so the update server can
        // serve the feature back after it is removed.
        string release = Scratch("features");
        string copy = Path.Combine(release, "features", "ruffle");
        Directory.CreateDirectory(copy);
        foreach (string file in Directory.GetFiles(Ruffle)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        var keys = Path.Combine(Scratch("key"), "key");
        try
        {
            var window = new OptionsWindow();
            window.Show();
            Assert.Equal("SWF conversion (Ruffle) was removed from this computer.", await Apply(window, "SWF conversion (Ruffle)", false));
            Assert.False(Directory.Exists(Ruffle));
            Assert.False(FeatureChoices.Load()["ruffle"]);

            await using (UpdateServer.Start(0, release, keys, new[] { Root }, new Version(9, 0, 0, 0)))
                Assert.StartsWith("A newer RentaVo is available.", await Apply(window, "SWF conversion (Ruffle)", true));
            Assert.False(Directory.Exists(Ruffle));

            await using (UpdateServer.Start(0, release, keys, new[] { Root }, UpdateService.CurrentVersion))
                Assert.Equal("SWF conversion (Ruffle) was added.", await Apply(window, "SWF conversion (Ruffle)", true));
            // The exporter must come back with its execute permission, not just as a copied file.
            Assert.True(File.GetUnixFileMode(Path.Combine(Ruffle, "exporter")).HasFlag(UnixFileMode.UserExecute));
            Assert.True(FeatureChoices.Load()["ruffle"]);
            Assert.True(Installer.FeatureSize(FeatureCatalog.Load(Root).Features.Single(feature => feature.Id == "ruffle")) > 0);
            window.Close();
        }
        finally
        {
            // Restores the feature if the test stopped before re-adding it, and removes the update
            // settings and manifest that the server put in the program folder.
            if (!Directory.Exists(Ruffle)) Directory.Move(copy, Ruffle);
            File.Delete(Path.Combine(Root, "update-config.json"));
            File.Delete(Path.Combine(Root, UpdateService.ManifestName));
        }
    }

    [Fact]
    public void ChoicesDefaultToOnAndTheCatalogKeepsSwivelToWindows()
    {
        var features = FeatureCatalog.Load(Root).Features;
        Feature swivel = features.Single(feature => feature.Id == "swf");
        Feature ruffle = features.Single(feature => feature.Id == "ruffle");
        Assert.Equal((false, true), (swivel.IsAvailableHere, ruffle.IsAvailableHere));
        Assert.True(ruffle.Contains("features/ruffle/exporter"));
        // A path under a folder whose name merely starts with ruffle must not count as part of the
        // feature.
        Assert.False(ruffle.Contains("features/ruffle-old/exporter"));

        // An empty saved map means no choice was made, so features count as enabled; setting one
        // id to false leaves the others on.
        FeatureChoices.Save(new Dictionary<string, bool>());
        Assert.True(FeatureChoices.IsEnabled(swivel, FeatureChoices.Load()));
        FeatureChoices.Set("swf", false);
        Assert.False(FeatureChoices.IsEnabled(swivel, FeatureChoices.Load()));
        Assert.True(FeatureChoices.IsEnabled(ruffle, FeatureChoices.Load()));
    }
}
