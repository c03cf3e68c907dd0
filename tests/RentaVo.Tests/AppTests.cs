using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using RentaVo.App;
using RentaVo.App.Views;
using static RentaVo.Tests.TestSupport;

namespace RentaVo.Tests;

public class AppTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnConvertAndTabsSwitchThePage()
    {
        var window = new MainWindow();
        window.Show();
        Assert.Equal("RentaVo 3.1.1", Find<TextBlock>(window, "VersionText").Text);
        Assert.True(Find<ConvertView>(window, "ConvertPage").IsVisible);

        Click(Find<Button>(window, "UploadTab"));
        Assert.True(Find<UploadView>(window, "UploadPage").IsVisible);
        Assert.False(Find<ConvertView>(window, "ConvertPage").IsVisible);
        Assert.StartsWith("Log in to Seldedex", Find<TextBlock>(window, "NavigationHint").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void HelpOpensOnceAndItsButtonOpensAPage()
    {
        var window = new MainWindow();
        window.Show();
        Click(Find<Button>(window, "UploadTab"));
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        var help = Assert.Single(window.OwnedWindows.OfType<TutorialWindow>());

        Click(Find<Button>(help, "NextButton"));
        Assert.Equal("2 of 4", Find<TextBlock>(help, "TopicPositionText").Text);
        Click(Find<Button>(help, "OpenSectionButton"));
        Assert.Empty(window.OwnedWindows);
        Assert.True(Find<ConvertView>(window, "ConvertPage").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void UninstallTakesTheDesktopEntryFromTheHomeFolder()
    {
        string home = Scratch("home");
        string entry = Path.Combine(home, ".local", "share", "applications", "rentavo.desktop");
        Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
        File.WriteAllText(entry, "[Desktop Entry]\n");
        string? realHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        // A folder without the program, so the removal after the run leaves the test's own folder.
        Environment.SetEnvironmentVariable("RENTAVO_ORIGIN", Scratch("origin"));
        try
        {
            var window = new UninstallWindow();
            window.Show();
            Click(Find<Button>(window, "UninstallButton"));
            Assert.Equal("RentaVo was uninstalled", Find<TextBlock>(window, "HeadingText").Text);
            Assert.False(File.Exists(entry));
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", realHome);
            Environment.SetEnvironmentVariable("RENTAVO_ORIGIN", null);
        }
    }
}
