/*
 * Checks SWF to MP4 conversion through ConversionEngine, including the fallback between SWF
 * renderers. Each test writes a small SWF from a fixed byte table, either as is or wrapped into
 * its zlib-compressed form, and runs the conversion. It then either probes the video produced or
 * checks the error and the files left behind. FailingRenderer reports itself available and throws
 * on every render, which forces the fallback to the next renderer.
 */
using System.IO.Compression;
using RentaVo.App;
using RentaVo.Core;
using RentaVo.Core.Conversion;
using static RentaVo.Tests.TestSupport;

namespace RentaVo.Tests;

public class SwfTests
{
    /// <summary>A 550x400 stage, 24 frames at 24 a second, background #003399.</summary>
    private static readonly byte[] Swf = System.Convert.FromHexString(
        "465753084C0000007800055F00000FA0000018180043020033994000400040004000400040004000400040004000400040004000400040004000400040004000400040004000400040000000");

    private static byte[] Compressed()
    {
        var body = new MemoryStream();
        // Only the bytes from 8 onward are compressed, so the 8-byte header stays outside the zlib
        // stream. leaveOpen keeps body usable after the zlib stream is disposed and flushed.
        using (var zlib = new ZLibStream(body, CompressionLevel.Optimal, true)) zlib.Write(Swf, 8, Swf.Length - 8);
        // The SWF format marks compressed files with CWS instead of FWS and keeps the uncompressed
        // length in bytes 4 to 7, so those bytes are copied unchanged.
        return new byte[] { (byte)'C', (byte)'W', (byte)'S', 8 }.Concat(Swf[4..8]).Concat(body.ToArray()).ToArray();
    }

    private static Task<ConversionResult> Convert(ConversionEngine engine, string input, string output) =>
        engine.ConvertAsync(new ConversionRequest { InputPath = input, OutputPath = output, Format = VideoFormat.Mp4, MaximumMegabytes = 100 }, null, CancellationToken.None);

    [Fact]
    public async Task AnSwfConvertsThroughTheEngineThatTheAppBuilds()
    {
        string folder = Scratch("swf");
        string input = Path.Combine(folder, "blue.swf");
        File.WriteAllBytes(input, Compressed());
        string output = Path.Combine(folder, "blue.mp4");
        // Using the engine the app builds also checks that the app wires in a working SWF
        // renderer.
        await Convert(AppServices.CreateEngine(), input, output);

        MediaInfo info = await MediaTools.ProbeAsync(Tools, output, CancellationToken.None);
        Assert.Equal((550, 400), (info.Width, info.Height));
        // 24 frames at 24 a second give one second, compared to one decimal place.
        Assert.Equal(1.0, info.DurationSeconds, 1);
        string pixel = Path.Combine(folder, "pixel.rgb");
        // Scaling the first frame down to one pixel averages it, leaving three rgb24 bytes in the
        // file.
        await ToolRunner.RunAsync(Tools.Ffmpeg, new[] { "-v", "error", "-i", output, "-vf", "scale=1:1", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", pixel }, folder, CancellationToken.None);
        byte[] rgb = File.ReadAllBytes(pixel);
        // Each channel may sit within about 8 of the background colour in the summary, which
        // allows for encoding loss.
        Assert.InRange(rgb[0], 0, 8);
        Assert.InRange(rgb[1], 0x2B, 0x3B);
        Assert.InRange(rgb[2], 0x91, 0xA1);
    }

    [Fact]
    public async Task TheSecondRendererTakesOverWhenTheFirstFails()
    {
        string folder = Scratch("fallback");
        string input = Path.Combine(folder, "blue.swf");
        File.WriteAllBytes(input, Swf);
        // The first renderer throws, so a non-empty result can only come from Ruffle under the
        // application root.
        var engine = new ConversionEngine(Tools, new FallbackSwfRenderer(new FailingRenderer(), new RuffleRenderer(AppServices.ApplicationRoot, Tools)));
        ConversionResult result = await Convert(engine, input, Path.Combine(folder, "blue.mp4"));
        Assert.True(result.SizeBytes > 0);
    }

    [Fact]
    public async Task AnSwfWithNoRendererAsksForTheFeatureAndLeavesNothing()
    {
        string folder = Scratch("norenderer");
        string input = Path.Combine(folder, "blue.swf");
        File.WriteAllBytes(input, Swf);
        // Both renderers look in the scratch folder, which holds neither renderer's files, so
        // neither is available.
        var engine = new ConversionEngine(Tools, new FallbackSwfRenderer(new SwivelRenderer(folder), new RuffleRenderer(folder, Tools)));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Convert(engine, input, Path.Combine(folder, "blue.mp4")));
        Assert.Contains("Options", error.Message);
        // No partial output may be left behind; only the input remains.
        Assert.Equal(new[] { input }, Directory.GetFiles(folder));
    }

    private sealed class FailingRenderer : ISwfRenderer
    {
        public bool IsAvailable => true;
        public Task RenderAsync(string swfPath, string videoPath, CancellationToken token) => throw new InvalidOperationException("broken");
    }
}
