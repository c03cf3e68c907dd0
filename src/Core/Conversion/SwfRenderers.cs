/*
 * Turns an SWF file into an intermediate video that ConversionEngine then encodes. RuffleRenderer
 * reads the SWF header for frame count and rate, has an exporter write numbered PNG frames, and
 * joins them with FFmpeg. SwivelRenderer hands both paths to a Windows program that writes the
 * video itself. FallbackSwfRenderer wraps two renderers and reports itself available when either
 * is.
 */
using System.Globalization;

namespace RentaVo.Core.Conversion;

/// <summary>Turns an SWF file into a video file that the engine then encodes like any other.</summary>
public interface ISwfRenderer
{
    bool IsAvailable { get; }
    Task RenderAsync(string swfPath, string videoPath, CancellationToken token);
}

/// <summary>The Ruffle exporter from the program folder's features/ruffle.</summary>
public sealed class RuffleRenderer : ISwfRenderer
{
    private readonly ToolPaths _tools;

    public RuffleRenderer(string root, ToolPaths tools)
    {
        Exporter = Path.Combine(root, "features", "ruffle", Platform.IsWindows ? "exporter.exe" : "exporter");
        _tools = tools;
    }

    public string Exporter { get; }
    public bool IsAvailable => File.Exists(Exporter);

    /// <summary>
    /// The exporter writes one image a frame (0.png, 1.png, ...); FFmpeg joins them at the SWF's
    /// own frame rate.
    /// </summary>
    public async Task RenderAsync(string swfPath, string videoPath, CancellationToken token)
    {
        SwfHeader header = SwfHeader.Read(swfPath);
        // The frames folder sits beside videoPath; in the engine that is the conversion's work
        // folder, which is deleted with the frames after the run.
        string frames = Path.Combine(Path.GetDirectoryName(videoPath)!, "frames");
        Directory.CreateDirectory(frames);
        // A header that reports 0 frames still asks the exporter for one frame.
        string[] arguments = { "--frames", Math.Max(1, header.FrameCount).ToString(CultureInfo.InvariantCulture), swfPath, frames };
        ToolResult exported = await ConversionLog.RunAsync(Exporter, arguments, frames, token).ConfigureAwait(false);
        // A zero exit code alone is not enough: at least the first frame, 0.png, must exist.
        if (exported.ExitCode != 0 || !File.Exists(Path.Combine(frames, "0.png")))
            throw new InvalidOperationException("Ruffle could not play " + Path.GetFileName(swfPath) + ". " + exported.StandardError.Trim());

        // A frame rate of 0 in the header falls back to 24 frames a second; 29.97 is written as
        // "29.97", with a point in any culture.
        string rate = (header.FrameRate > 0 ? header.FrameRate : 24).ToString("0.###", CultureInfo.InvariantCulture);
        // FFV1 is lossless, so the later encode is the only step that loses picture quality.
        ToolResult joined = await ConversionLog.RunAsync(_tools.Ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-y", "-framerate", rate,
            "-i", Path.Combine(frames, "%d.png"), "-c:v", "ffv1", videoPath }, frames, token).ConfigureAwait(false);
        if (joined.ExitCode != 0)
            throw new InvalidOperationException("The frames of " + Path.GetFileName(swfPath) + " could not be joined. " + joined.StandardError.Trim());
    }
}

/// <summary>Swivel from features/swf/Swivel, Windows only: it writes the video itself.</summary>
public sealed class SwivelRenderer : ISwfRenderer
{
    public SwivelRenderer(string root) => Program = Path.Combine(root, "features", "swf", "Swivel", "Swivel.exe");

    public string Program { get; }
    public bool IsAvailable => Platform.IsWindows && File.Exists(Program);

    public async Task RenderAsync(string swfPath, string videoPath, CancellationToken token)
    {
        ToolResult result = await ConversionLog.RunAsync(Program, new[] { swfPath, videoPath }, Path.GetDirectoryName(Program)!, token).ConfigureAwait(false);
        if (result.ExitCode != 0 || !File.Exists(videoPath))
            throw new InvalidOperationException("Swivel could not play " + Path.GetFileName(swfPath) + ".");
    }
}

/// <summary>The first renderer that is available; the second when the first fails.</summary>
public sealed class FallbackSwfRenderer : ISwfRenderer
{
    private readonly ISwfRenderer _first;
    private readonly ISwfRenderer _second;

    public FallbackSwfRenderer(ISwfRenderer first, ISwfRenderer second)
    {
        _first = first;
        _second = second;
    }

    public bool IsAvailable => _first.IsAvailable || _second.IsAvailable;

    public async Task RenderAsync(string swfPath, string videoPath, CancellationToken token)
    {
        // When the first renderer is missing, the second runs without its own check; the engine
        // calls IsAvailable before rendering.
        if (!_first.IsAvailable)
        {
            await _second.RenderAsync(swfPath, videoPath, token).ConfigureAwait(false);
            return;
        }
        // Any failure of the first renderer except cancellation is retried with the second when
        // the second is available; otherwise the first's exception propagates.
        try
        {
            await _first.RenderAsync(swfPath, videoPath, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && _second.IsAvailable)
        {
            ConversionLog.Write("first renderer failed, trying the second: " + ex.Message);
            await _second.RenderAsync(swfPath, videoPath, token).ConfigureAwait(false);
        }
    }
}
