using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RentaVo.App;
using RentaVo.App.Views;
using RentaVo.Core.Conversion;
using static RentaVo.Tests.TestSupport;

namespace RentaVo.Tests;

/// <summary>
/// Every test here runs FFmpeg for real, so clips are short and tiny limits stand in for large
/// files.
/// </summary>
public class ConversionTests
{
    private const string Wide = "testsrc=size=640x360:rate=30";

    private static ConversionEngine Engine => AppServices.CreateEngine();

    private static Task<ConversionResult> Convert(string input, string output, VideoFormat format = VideoFormat.Mp4,
        double megabytes = 100, bool restore = false, IProgress<ConversionProgress>? progress = null, CancellationToken token = default) =>
        Engine.ConvertAsync(new ConversionRequest { InputPath = input, OutputPath = output, Format = format, MaximumMegabytes = megabytes, RestoreFourByThree = restore },
            progress, token);

    [AvaloniaFact]
    public async Task ConvertPageConvertsAVideoAndHandsItToUpload()
    {
        string input = Path.Combine(Scratch("convert"), "clip.mkv");
        // The page fills in its output path from the input's name, so the input is copied to a
        // known name first.
        File.Copy(Clip("wide.mkv", Wide, 2), input);
        var window = new MainWindow();
        window.Show();
        var page = Find<ConvertView>(window, "ConvertPage");
        Find<TextBox>(page, "InputPathBox").Text = input;
        // The output box is filled in by work queued on the UI thread, which the headless platform
        // only runs when asked.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        string output = Find<TextBox>(page, "OutputPathBox").Text!;
        Assert.Equal(Path.Combine(Path.GetDirectoryName(input)!, "clip-seldedex.mp4"), output);

        Click(Find<Button>(page, "ConvertButton"));
        var progress = Find<TextBlock>(page, "ProgressText");
        // Both conditions are needed: the text can say Finished a moment before IsBusy clears, or
        // the reverse.
        await Until(() => page.IsBusy == false && progress.Text!.StartsWith("Finished", StringComparison.Ordinal));
        Assert.Matches(@"^Finished\. Video size \d+\.\d MB$", progress.Text);
        Assert.Equal("h264,aac", await Codecs(output));
        // After a successful convert, the new file is the one offered on the upload page.
        Assert.Equal(output, Find<TextBox>(Find<UploadView>(window, "UploadPage"), "FileBox").Text);
        window.Close();
    }

    [Fact]
    public async Task EachFormatHasTheCodecsItsTextPromises()
    {
        string folder = Scratch("formats");
        string input = Clip("wide.mkv", Wide, 2);
        // Each format must keep the picture size as well as the codecs, so the size is checked for
        // every one.
        foreach (var (format, codecs) in new[] { (VideoFormat.Mp4, "h264,aac"), (VideoFormat.Mov, "h264,aac"), (VideoFormat.Avi, "mpeg4,mp3"), (VideoFormat.Mpg, "mpeg2video,mp2") })
        {
            string output = Path.Combine(folder, "out." + format.ToString().ToLowerInvariant());
            await Convert(input, output, format);
            Assert.Equal(codecs, await Codecs(output));
            MediaInfo info = await MediaTools.ProbeAsync(Tools, output, CancellationToken.None);
            Assert.Equal((640, 360), (info.Width, info.Height));
        }
    }

    [Fact]
    public async Task ALimitFarBelowAPlainEncodeStillGivesAFileUnderIt()
    {
        // Noise costs so many bits that the first encode of this clip comes out over 0.05 MB.
        string input = Clip("busy.mp4", "testsrc2=size=640x360:rate=30,noise=alls=80:allf=t", 2);
        string output = Path.Combine(Scratch("limit"), "small.mp4");
        var stages = new List<string>();
        ConversionResult result = await Convert(input, output, megabytes: 0.05, progress: new SyncProgress(p => stages.Add(p.Message)));
        // The limit counts a megabyte as 1,000,000 bytes: 0.05 MB is 50,000 bytes, so the file
        // must be at most 49,999.
        Assert.InRange(result.SizeBytes, 1, 49_999);
        Assert.Contains(stages, stage => stage.StartsWith("Making the video smaller", StringComparison.Ordinal));
        Assert.Equal(result.SizeBytes, new FileInfo(output).Length);

        string tiny = Path.Combine(Path.GetDirectoryName(output)!, "tiny.mp4");
        // 0.01 MB is too small to reach at all: the convert must fail with advice and leave no
        // partial file behind.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Convert(input, tiny, megabytes: 0.01));
        Assert.Contains("Choose a larger file size", error.Message);
        Assert.False(File.Exists(tiny));
    }

    [Fact]
    public async Task RestoreFourByThreeSqueezesOnlyAWiderPicture()
    {
        string folder = Scratch("restore");
        await Convert(Clip("wide.mkv", Wide, 2), Path.Combine(folder, "wide.mp4"), restore: true);
        await Convert(Clip("square.mp4", "testsrc=size=640x480:rate=30", 2), Path.Combine(folder, "square.mp4"), restore: true);
        MediaInfo wide = await MediaTools.ProbeAsync(Tools, Path.Combine(folder, "wide.mp4"), CancellationToken.None);
        MediaInfo square = await MediaTools.ProbeAsync(Tools, Path.Combine(folder, "square.mp4"), CancellationToken.None);
        // A 640x360 picture is squeezed to 360 × 4 / 3 = 480 wide, and its sound is kept.
        Assert.Equal((480, 360, true), (wide.Width, wide.Height, wide.HasAudio));
        // 640x480 is already 4:3, so it passes through unchanged.
        Assert.Equal((640, 480), (square.Width, square.Height));
        Assert.Equal(480, MediaTools.RestoredWidth(640, 360));
        Assert.Equal(640, MediaTools.RestoredWidth(640, 480));
    }

    [Fact]
    public async Task CancellingStopsFfmpegAndLeavesNoFile()
    {
        // 30 seconds keeps FFmpeg busy long enough that cancelling lands mid-encode.
        string input = Clip("long.mp4", "testsrc2=size=640x360:rate=30", 30);
        string folder = Scratch("cancel");
        string output = Path.Combine(folder, "cancelled.mp4");
        using var cancel = new CancellationTokenSource();
        // SyncProgress runs this on FFmpeg's reporting path, so cancelling happens at the first
        // real progress.
        var progress = new SyncProgress(p => { if (p.Percent > 0) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Convert(input, output, progress: progress, token: cancel.Token));
        // Not even a partial output file may survive a cancel.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task ProbeReadsThePictureAndSoundAndAFrameCanBeTaken()
    {
        MediaInfo info = await MediaTools.ProbeAsync(Tools, Clip("wide.mkv", Wide, 2), CancellationToken.None);
        Assert.Equal((640, 360, 640, true), (info.Width, info.Height, info.DisplayWidth, info.HasAudio));
        Assert.Equal(16.0 / 9.0, info.DisplayAspect, 3);
        Assert.Equal(2, info.DurationSeconds, 1);

        // A picture stored 720 wide with 32:27 pixels is shown 853 wide.
        MediaInfo stretched = await MediaTools.ProbeAsync(Tools, Clip("anamorphic.mp4", "testsrc=size=720x480:rate=30,setsar=32/27", 1, sound: false), CancellationToken.None);
        Assert.Equal((720, 853, false), (stretched.Width, stretched.DisplayWidth, stretched.HasAudio));

        string frame = await MediaTools.ExtractFrameAsync(Tools, Clip("wide.mkv", Wide, 2), 1, CancellationToken.None);
        // Only the PNG signature is checked, not the picture.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(frame)[..4]);
        File.Delete(frame);
        // Probing a file that no longer exists must throw, not return empty info.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MediaTools.ProbeAsync(Tools, frame, CancellationToken.None));
    }
}

/// <summary>Reports on the calling thread, unlike Progress, so a test sees every report at once.</summary>
internal sealed class SyncProgress : IProgress<ConversionProgress>
{
    private readonly Action<ConversionProgress> _report;
    public SyncProgress(Action<ConversionProgress> report) => _report = report;
    public void Report(ConversionProgress value) => _report(value);
}
