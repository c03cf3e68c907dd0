/*
 * Starts the desktop app, or runs a headless self-test when asked. Main checks the arguments
 * first: "--self-test" skips the UI entirely. Outside Windows it may hand control to a newer
 * installed copy before Avalonia is built. SelfTest collects every result line in a shared report
 * and a failure counter, which Run turns into a log file and an exit code.
 */
using System;
using System.IO;
using Avalonia;
using RentaVo.Core;
using RentaVo.Core.Conversion;
using RentaVo.Core.Features;
using RentaVo.Core.Seldedex;

namespace RentaVo.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The self-test exit code (0 or 1) becomes the process exit code, so scripts can check it.
        if (args.Contains("--self-test"))
            return SelfTest.Run();

        // "--no-handoff" is passed to the launched copy so that it starts its own UI instead of
        // looking for yet another newer version.
        if (!Platform.IsWindows && !args.Contains("--no-handoff"))
        {
            string? newer = RentaVo.Core.Updates.UpdateService.FindNewerInstalledVersion(AppServices.ApplicationRoot);
            if (newer != null)
            {
                try
                {
                    // Only the first copy in a chain of handoffs sets RENTAVO_ORIGIN, so later
                    // copies still see the folder the user originally started.
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RENTAVO_ORIGIN")))
                        Environment.SetEnvironmentVariable("RENTAVO_ORIGIN", AppServices.ApplicationRoot);
                    RentaVo.Core.Updates.UpdateService.Launch(newer, "--no-handoff");
                    // Returning 0 ends this copy once the newer one is launched; if Launch throws,
                    // the empty catch falls through and this copy starts its own UI.
                    return 0;
                }
                catch
                {
                }
            }
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        AppBuilder builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            Version version = Environment.OSVersion.Version;
            // Windows versions older than 6.2 are limited to software rendering; newer ones keep
            // Avalonia's default rendering modes.
            if (version < new Version(6, 2))
            {
                builder = builder.With(new Avalonia.Win32PlatformOptions
                {
                    RenderingMode = new[] { Avalonia.Win32RenderingMode.Software }
                });
            }
        }

        return builder;
    }
}

/// <summary>
/// Runs checks against the real tools, feature folders and conversion engine. Each Check adds one
/// line to Report and counts failures in _failures.
/// </summary>
internal static class SelfTest
{
    private static int _failures;
    private static readonly System.Text.StringBuilder Report = new();

    public static int Run()
    {
        try
        {
            // Any exception that escapes RunAsync is recorded as one extra failure, so the summary
            // and log are still written.
            RunAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Check(false, "self test stopped: " + ex.Message);
        }

        Line(_failures == 0 ? "ALL PASSED" : _failures + " FAILED");
        try
        {
            // The log goes to Platform.DataRoot as UTF-8 without a byte order mark; a failed write
            // is ignored and does not change the exit code.
            File.WriteAllText(System.IO.Path.Combine(Platform.DataRoot, "self-test.log"), Report.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch
        {
        }

        return _failures == 0 ? 0 : 1;
    }

    private static async System.Threading.Tasks.Task RunAsync()
    {
        string root = AppServices.ApplicationRoot;
        ToolPaths tools = AppServices.Tools;
        Line("RentaVo " + typeof(SelfTest).Assembly.GetName().Version + " on " + Platform.RuntimeId + ", " + Environment.OSVersion);
        Line("Program folder " + root);

        Check(File.Exists(tools.Ffmpeg) && File.Exists(tools.Ffprobe), "FFmpeg and FFprobe are present");
        ToolResult encoders = await ToolRunner.RunAsync(tools.Ffmpeg, new[] { "-hide_banner", "-encoders" }, root,
            System.Threading.CancellationToken.None, null, null);
        Check(encoders.ExitCode == 0 && encoders.StandardOutput.Contains("libx264") && encoders.StandardOutput.Contains("aac"),
            "FFmpeg runs and has the H.264 and AAC encoders");

        // Feature folders only produce notes, never failures, except that an installed "swf"
        // feature must contain Swivel. Folder paths use '/' and are converted to the platform
        // separator.
        foreach (RentaVo.Core.Features.Feature feature in FeatureCatalog.Load(root).Features)
        {
            bool installed = Directory.Exists(System.IO.Path.Combine(root, feature.Folder.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            bool on = FeatureChoices.IsEnabled(feature, FeatureChoices.Load());
            Line("  note  feature " + feature.Id + ": " + (installed ? "installed" : "not installed") + (on ? "" : " (turned off)"));
            if (feature.Id == "swf" && installed)
            {
                Check(File.Exists(System.IO.Path.Combine(root, "features/swf/Swivel/Swivel.exe".Replace('/', System.IO.Path.DirectorySeparatorChar))),
                    "Swivel is present for SWF files");
            }
        }

        // A first value of 61 characters must be rejected, so a null problem here means the length
        // limit is not enforced.
        Check(UploadRules.FindDetailsProblem(new string('a', 61), "", "") != null, "Seldedex detail limits");
        string updateSettings = System.IO.Path.Combine(root, "update-config.json");
        if (File.Exists(updateSettings))
        {
            Newtonsoft.Json.Linq.JObject document = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(updateSettings, System.Text.Encoding.UTF8));
            string? manifest = (string?)document["manifestUrl"];
            Check(manifest != null && manifest.StartsWith("https://", StringComparison.Ordinal)
                && !string.IsNullOrEmpty((string?)document["publicKeyModulus"]), "update settings (" + manifest + ")");
        }
        else
        {
            Line("  note  no update settings in this copy");
        }

        // Each run gets its own temp folder, named with the first 8 hex digits of a new GUID, so
        // parallel runs do not collide.
        string work = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RentaVo", "SelfTest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            string sample = System.IO.Path.Combine(work, "sample.mp4");
            ToolResult made = await ToolRunner.RunAsync(tools.Ffmpeg, new[] {
                "-hide_banner", "-loglevel", "error",
                "-f", "lavfi", "-i", "testsrc=size=640x360:rate=30:duration=3",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=3",
                "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", sample
            }, work, System.Threading.CancellationToken.None, null, null);
            Check(made.ExitCode == 0 && File.Exists(sample), "FFmpeg made a test clip");
            if (!File.Exists(sample))
                return;

            ConversionLog.Path = System.IO.Path.Combine(work, "conversion.log");
            ConversionEngine engine = AppServices.CreateEngine();
            // The clip is 640x360. A plain conversion must keep width 640, and Restore 4:3 must
            // give 360 × 4 / 3 = 480 wide at the same height.
            foreach (KeyValuePair<bool, int> expected in new[] { new KeyValuePair<bool, int>(false, 640), new KeyValuePair<bool, int>(true, 480) })
            {
                string output = System.IO.Path.Combine(work, expected.Key ? "restored.mp4" : "plain.mp4");
                ConversionResult result = await engine.ConvertAsync(new ConversionRequest
                {
                    InputPath = sample,
                    OutputPath = output,
                    Format = VideoFormat.Mp4,
                    MaximumMegabytes = 100,
                    RestoreFourByThree = expected.Key
                }, null, System.Threading.CancellationToken.None);
                MediaInfo info = await MediaTools.ProbeAsync(tools, output, System.Threading.CancellationToken.None);
                Check(info.Width == expected.Value && info.Height == 360 && info.HasAudio && result.SizeBytes > 0,
                    "conversion" + (expected.Key ? " with Restore 4:3" : string.Empty) + " (" + info.Width + "x" + info.Height + ")");
            }

            string frame = await MediaTools.ExtractFrameAsync(tools, sample, 1, System.Threading.CancellationToken.None);
            Check(File.Exists(frame), "a still frame can be taken");
            try { File.Delete(frame); } catch { }

            // The SWF check runs only when the Ruffle renderer is available. It uses its own
            // engine built with that renderer, not the one from AppServices.
            RuffleRenderer renderer = new RuffleRenderer(root, tools);
            if (renderer.IsAvailable)
            {
                string swf = System.IO.Path.Combine(work, "tiny.swf");
                File.WriteAllBytes(swf, TinySwf());
                string output = System.IO.Path.Combine(work, "tiny.mp4");
                ConversionResult result = await new ConversionEngine(tools, renderer).ConvertAsync(new ConversionRequest
                {
                    InputPath = swf,
                    OutputPath = output,
                    Format = VideoFormat.Mp4,
                    MaximumMegabytes = 100
                }, null, System.Threading.CancellationToken.None);
                MediaInfo info = await MediaTools.ProbeAsync(tools, output, System.Threading.CancellationToken.None);
                Check(info.Width > 0 && info.Height > 0 && result.SizeBytes > 0, "SWF conversion with Ruffle (" + info.Width + "x" + info.Height + ")");
            }
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// Builds a minimal SWF file in memory for the Ruffle conversion check.
    /// </summary>
    private static byte[] TinySwf()
    {
        System.Collections.Generic.List<byte> body = new();
        ulong bits = 0;
        int count = 0;
        System.Collections.Generic.List<byte> rect = new();
        // Packs each value's low width bits most significant first into rect, emitting a byte
        // every time 8 bits are collected.
        void write(long value, int width)
        {
            for (int i = width - 1; i >= 0; i--)
            {
                bits = (bits << 1) | (ulong)((value >> i) & 1);
                if (++count == 8)
                {
                    rect.Add((byte)bits);
                    bits = 0;
                    count = 0;
                }
            }
        }

        write(15, 5);
        write(0, 15);
        write(11000, 15);
        write(0, 15);
        write(8000, 15);
        // One 5-bit field plus four 15-bit fields is 65 bits: 8 full bytes, with 1 bit left over.
        // That bit is shifted left by 7 into a ninth byte, zero-padded.
        if (count > 0)
            rect.Add((byte)(bits << (8 - count)));
        body.AddRange(rect);
        body.AddRange(new byte[] { 0x00, 0x18, 0x18, 0x00 });
        body.AddRange(new byte[] { 0x43, 0x02, 0x00, 0x33, 0x99 });
        for (int frame = 0; frame < 24; frame++)
            body.AddRange(new byte[] { 0x40, 0x00 });
        body.AddRange(new byte[] { 0x00, 0x00 });

        // The uncompressed "FWS" signature is followed by version byte 8.
        System.Collections.Generic.List<byte> result = new() { (byte)'F', (byte)'W', (byte)'S', 8 };
        // The stored length is body.Count + 8, which counts the 8-byte header of signature,
        // version and this 4-byte length field.
        result.AddRange(BitConverter.GetBytes((uint)(body.Count + 8)));
        result.AddRange(body);
        return result.ToArray();
    }

    private static void Check(bool condition, string name)
    {
        Line((condition ? "  ok    " : "  FAIL  ") + name);
        if (!condition)
            _failures++;
    }

    /// <summary>
    /// A failing console write is ignored, so the report and log still get every line.
    /// </summary>
    private static void Line(string text)
    {
        Report.AppendLine(text);
        try
        {
            Console.WriteLine(text);
        }
        catch
        {
        }
    }
}
