/*
 * Tests the Seldedex account and upload flow against a stub site that has one known account and
 * stores uploads in a scratch folder, with a new site for each test instance. The constructor
 * starts the site and puts its address in RENTAVO_SELDEDEX_URL. The app's shared client and the
 * clients built in the tests then talk to that site. One test drives the main window's upload page
 * end to end, and the others call SeldedexClient and UploadRules directly. DisposeAsync signs the
 * shared client out before stopping the site, so no session carries into the next test.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Microsoft.AspNetCore.Builder;
using RentaVo.App;
using RentaVo.App.Views;
using RentaVo.Core.Seldedex;
using RentaVo.Stubs;
using static RentaVo.Tests.TestSupport;

namespace RentaVo.Tests;

public sealed class SeldedexTests : IAsyncDisposable
{
    private readonly string _uploads = Scratch("uploads");
    private readonly WebApplication _site;

    public SeldedexTests()
    {
        // Port 0 is passed and the real address is read back from the running site's Urls.
        _site = SeldedexServer.Start(0, _uploads, new Dictionary<string, string> { ["ada"] = "lovelace" });
        Environment.SetEnvironmentVariable("RENTAVO_SELDEDEX_URL", _site.Urls.First());
    }

    public async ValueTask DisposeAsync()
    {
        AppServices.Seldedex.SignOut();
        await _site.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task UploadPageSendsTheVideoWithItsDetails()
    {
        // Signing the shared client in before the window opens is what lets the page show its
        // ready message.
        Assert.True(await AppServices.Seldedex.SignInAsync("ada", "lovelace"));
        string video = Clip("upload.mp4", "testsrc=size=320x240:rate=30", 1);
        var window = new MainWindow();
        window.Show();
        var page = Find<UploadView>(window, "UploadPage");
        await Until(() => Find<TextBlock>(page, "AccountStatusText").Text == "Ready to upload as ada.");
        Find<TextBox>(page, "FileBox").Text = video;
        Find<TextBox>(page, "TitleBox").Text = "Test pattern";
        // The double space checks that tags are saved with runs of spaces collapsed to one, as
        // details.json then shows.
        Find<TextBox>(page, "TagsBox").Text = "test  pattern";
        Click(Find<Button>(page, "UploadButton"));
        await Until(() => Find<TextBlock>(page, "UploadStatusText").Text!.StartsWith("Upload complete", StringComparison.Ordinal));

        // Each upload lands in its own folder holding the video bytes and a details.json, and
        // exactly one such folder must exist.
        string folder = Assert.Single(Directory.GetDirectories(_uploads));
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(Path.Combine(folder, "video")));
        string details = File.ReadAllText(Path.Combine(folder, "details.json"));
        Assert.Contains("\"title\":\"Test pattern\"", details);
        Assert.Contains("\"tags\":\"test pattern\"", details);
        // No category is typed on the page, so this value is the page's default.
        Assert.Contains("\"category\":\"24\"", details);
        Assert.True(Find<Button>(page, "OpenVideoButton").IsVisible);

        // With the site stopped, a second upload must end in a dialog owned by the main window;
        // the wait is capped at 30 seconds.
        await _site.StopAsync();
        Click(Find<Button>(page, "UploadButton"));
        await Until(() => window.OwnedWindows.Any(dialog => dialog.GetLogicalDescendants().OfType<TextBlock>()
            .Any(text => text.Text == "Seldedex could not be reached. Check your internet connection.")), 30);
        window.Close();
    }

    [Fact]
    public async Task SignInKeepsTheSessionButNotThePasswordAndSignOutForgetsIt()
    {
        string file = Path.Combine(Scratch("session"), "session.dat");
        SeldedexClient client = new SeldedexClient(file);
        // A refused sign-in writes no session file.
        Assert.False(await client.SignInAsync("ada", "wrong"));
        Assert.False(File.Exists(file));
        Assert.True(await client.SignInAsync("ada", "lovelace"));
        Assert.DoesNotContain("lovelace", File.ReadAllText(file));

        // A fresh client on the same file must restore the session and the name, and after
        // sign-out a third client must find no session.
        SeldedexClient restarted = new SeldedexClient(file);
        Assert.True(await restarted.IsSignedInAsync(CancellationToken.None));
        Assert.Equal("ada", restarted.Username);
        restarted.SignOut();
        Assert.False(await new SeldedexClient(file).IsSignedInAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ASessionTheSiteNoLongerKnowsStopsTheUploadAndSignsOut()
    {
        string file = Path.Combine(Scratch("stale"), "session.dat");
        // The file holds a session token the stub never issued, so the upload must be refused
        // before anything reaches the uploads folder, and the client must drop the stale file.
        File.WriteAllText(file, "{\"username\":\"ada\",\"session\":\"forgotten\"}");
        await Assert.ThrowsAsync<SeldedexSignInRequiredException>(() => new SeldedexClient(file).UploadAsync(
            Clip("upload.mp4", "testsrc=size=320x240:rate=30", 1), new UploadDetails { Title = "x", CategoryId = "24" }, null, CancellationToken.None));
        Assert.Empty(Directory.GetDirectories(_uploads));
        SeldedexClient client = new SeldedexClient(file);
        Assert.False(await client.IsSignedInAsync(CancellationToken.None));
        Assert.Null(client.Username);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void DetailRulesFollowTheBoxesLimits()
    {
        // A title is required and must hold more than spaces. Titles and tags allow 60 characters
        // and descriptions 1000, and each limit is checked at its edge and one past it.
        Assert.NotNull(UploadRules.FindDetailsProblem("  ", "", ""));
        Assert.NotNull(UploadRules.FindDetailsProblem(new string('a', 61), "", ""));
        Assert.Null(UploadRules.FindDetailsProblem(new string('a', 60), new string('d', 1000), new string('t', 60)));
        Assert.NotNull(UploadRules.FindDetailsProblem("a", new string('d', 1001), ""));
        Assert.NotNull(UploadRules.FindDetailsProblem("a", "", new string('t', 61)));
    }
}
