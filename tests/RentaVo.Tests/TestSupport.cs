/*
 * Shared setup and helpers for the test assembly. A module initializer points RENTAVO_TEST_ROOT at
 * a fresh temp folder before any test runs, and Scratch, Clip and Codecs all work under that root.
 * The assembly attributes start Avalonia headless through BuildAvaloniaApp and run the tests one
 * at a time, because they share environment variables, the application root and AppServices. Find,
 * Click and Until let tests drive windows without a real screen.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RentaVo.Core;

[assembly: AvaloniaTestApplication(typeof(RentaVo.Tests.TestSupport))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RentaVo.Tests;

public static class TestSupport
{
    /// <summary>Every test keeps its data under a scratch RENTAVO_TEST_ROOT.</summary>
    [ModuleInitializer]
    internal static void UseScratchRoot() =>
        Environment.SetEnvironmentVariable("RENTAVO_TEST_ROOT", Path.Combine(Path.GetTempPath(), "RentaVoTests-" + Guid.NewGuid().ToString("N")[..8]));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<RentaVo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static ToolPaths Tools => RentaVo.App.AppServices.Tools;

    public static string Scratch(string name)
    {
        // Six hex digits from a new GUID keep folders with the same name apart within one run.
        string folder = Path.Combine(Platform.TestRoot!, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A clip made by FFmpeg from its lavfi sources, made once a run.</summary>
    public static string Clip(string name, string video, double seconds, bool sound = true)
    {
        string path = Path.Combine(Platform.TestRoot!, "clips", name);
        // Clips are cached by name alone, so a given name must always be asked for with the same
        // source, length and sound setting.
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", video };
        // Sound is a second lavfi input: a 440 Hz sine wave as long as the clip.
        if (sound) arguments.AddRange(new[] { "-f", "lavfi", "-i", "sine=frequency=440:duration=" + seconds });
        // Invariant culture keeps the decimal point in the -t value a dot, whatever the machine's
        // locale.
        arguments.AddRange(new[] { "-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", path });
        // The helper blocks on FFmpeg so that synchronous callers can use it; if the run fails,
        // the test fails with FFmpeg's error text.
        ToolResult made = ToolRunner.RunAsync(Tools.Ffmpeg, arguments, Platform.TestRoot!, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(made.ExitCode == 0, made.StandardError);
        return path;
    }

    /// <summary>Codec names of the file's streams, video first.</summary>
    public static async Task<string> Codecs(string path)
    {
        ToolResult result = await ToolRunner.RunAsync(Tools.Ffprobe, new[] { "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", path },
            Platform.TestRoot!, CancellationToken.None);
        // ffprobe prints one line per stream. Splitting on newlines and commas and trimming turns
        // output such as h264 and aac on two lines into h264,aac.
        return string.Join(",", result.StandardOutput.Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    public static T Find<T>(Control scope, string name) where T : Control =>
        scope.FindControl<T>(name) ?? throw new InvalidOperationException(name + " not found");

    /// <summary>
    /// Raises the click event on the button directly, without any pointer input.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the UI thread run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 180)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is checked before each wait, so one that already holds returns at
            // once; once the deadline passes (180 seconds by default), a TimeoutException is
            // thrown.
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
            // Running the queued UI work lets work posted to the UI thread move forward between
            // checks.
            Dispatcher.UIThread.RunJobs();
        }
    }
}
