using System.Globalization;

namespace RentaVo.Core.Conversion;

/// <summary>
/// Converts a video or an SWF file (through its renderer) with FFmpeg. MP4 and MOV are H.264 and
/// AAC, AVI is MPEG-4 and MP3, MPG is MPEG-2 video. The picture keeps its size and shape unless
/// Restore 4:3 squeezes its width, and the file stays below the size limit.
/// </summary>
public sealed class ConversionEngine
{
    private const int Attempts = 3;
    private readonly ToolPaths _tools;
    private readonly ISwfRenderer _swf;

    public ConversionEngine(ToolPaths tools, ISwfRenderer swf)
    {
        _tools = tools;
        _swf = swf;
    }

    public static bool IsSwf(string path) => string.Equals(Path.GetExtension(path), ".swf", StringComparison.OrdinalIgnoreCase);

    public async Task<ConversionResult> ConvertAsync(ConversionRequest request, IProgress<ConversionProgress>? progress, CancellationToken token)
    {
        string output = Path.GetFullPath(request.OutputPath);
        // FFmpeg writes beside the output under another name, so a failed or cancelled run leaves
        // no partial file under the output's name.
        string partial = Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + ".partial" + Path.GetExtension(output));
        string work = Path.Combine(Path.GetTempPath(), "RentaVo", "Work-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            string input = request.InputPath;
            if (IsSwf(input))
            {
                if (!_swf.IsAvailable)
                    throw new InvalidOperationException("SWF files need the SWF conversion feature. Add it in Options, then convert again.");
                progress?.Report(new ConversionProgress("Rendering the SWF file...", -1));
                input = Path.Combine(work, "rendered.mkv");
                await _swf.RenderAsync(request.InputPath, input, token).ConfigureAwait(false);
            }

            MediaInfo media = await MediaTools.ProbeAsync(_tools, input, token).ConfigureAwait(false);
            long limit = (long)(request.MaximumMegabytes * 1_000_000);
            double duration = Math.Max(media.DurationSeconds, 0.1);
            // Four percent of the limit is left for the container's own bytes.
            double budget = limit * 8 * 0.96 / duration;
            int audioBits = media.HasAudio ? (int)Math.Clamp(budget / 4, 32_000, 128_000) : 0;
            bool h264 = request.Format is VideoFormat.Mp4 or VideoFormat.Mov;
            // Past this rate a larger file looks no better.
            double ceiling = Math.Max(500_000, (double)media.Width * media.Height * (h264 ? 4 : 8));
            long videoBits = (long)Math.Min(ceiling, budget - audioBits);
            string filter = PictureFilter(media, request.RestoreFourByThree);

            for (int attempt = 1; ; attempt++)
            {
                if (videoBits < 20_000)
                    throw new InvalidOperationException("This video is too long to stay below " + request.MaximumMegabytes.ToString("0", CultureInfo.InvariantCulture) + " MB. Choose a larger file size.");
                await EncodeAsync(input, partial, request.Format, filter, videoBits, audioBits, duration,
                    attempt == 1 ? "Converting" : "Making the video smaller", progress, token).ConfigureAwait(false);
                long size = new FileInfo(partial).Length;
                if (size < limit) break;
                ConversionLog.Write("output " + size + " bytes is not below " + limit + ", encoding again smaller");
                if (attempt == Attempts)
                    throw new InvalidOperationException("The video could not be made smaller than " + request.MaximumMegabytes.ToString("0", CultureInfo.InvariantCulture) + " MB. Choose a larger file size.");
                videoBits = (long)(videoBits * (limit / (double)size) * 0.9);
            }

            File.Move(partial, output, true);
            progress?.Report(new ConversionProgress("Finished.", 100));
            return new ConversionResult(output, new FileInfo(output).Length);
        }
        finally
        {
            try { File.Delete(partial); } catch (IOException) { }
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Keeps the picture as it is (sizes rounded down to even, which the encoders need), or
    /// squeezes the width of a wider picture to 4:3 at the same height.
    /// </summary>
    private static string PictureFilter(MediaInfo media, bool restore)
    {
        int height = media.Height - media.Height % 2;
        int width = MediaTools.RestoredWidth(media.DisplayWidth, height);
        return restore && width < media.DisplayWidth
            ? "scale=" + width + ":" + height + ",setsar=1"
            : "scale=trunc(iw/2)*2:trunc(ih/2)*2";
    }

    private async Task EncodeAsync(string input, string output, VideoFormat format, string filter, long videoBits, int audioBits,
        double duration, string stage, IProgress<ConversionProgress>? progress, CancellationToken token)
    {
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1", "-y", "-i", input,
            "-map", "0:v:0", "-map", "0:a:0?", "-vf", filter, "-pix_fmt", "yuv420p", "-b:v", videoBits.ToString(CultureInfo.InvariantCulture),
            "-maxrate", (videoBits * 2).ToString(CultureInfo.InvariantCulture), "-bufsize", (videoBits * 2).ToString(CultureInfo.InvariantCulture) };
        arguments.AddRange(format switch
        {
            VideoFormat.Avi => new[] { "-c:v", "mpeg4", "-vtag", "xvid", "-c:a", "libmp3lame" },
            VideoFormat.Mpg => new[] { "-c:v", "mpeg2video", "-c:a", "mp2", "-f", "mpeg" },
            _ => new[] { "-c:v", "libx264", "-preset", "medium", "-c:a", "aac", "-movflags", "+faststart" }
        });
        if (audioBits > 0)
            arguments.AddRange(new[] { "-b:a", audioBits.ToString(CultureInfo.InvariantCulture) });
        arguments.Add(output);

        int shown = -1;
        void OnLine(string line)
        {
            // FFmpeg's progress lines carry the time written so far in microseconds.
            if (!line.StartsWith("out_time_us=", StringComparison.Ordinal) || !long.TryParse(line[12..], out long micros)) return;
            int percent = (int)Math.Clamp(micros / 10_000.0 / duration, 0, 99);
            if (percent == shown) return;
            shown = percent;
            progress?.Report(new ConversionProgress(stage + ": " + percent + "%", percent));
        }

        progress?.Report(new ConversionProgress(stage + "...", 0));
        ToolResult result = await ConversionLog.RunAsync(_tools.Ffmpeg, arguments, Path.GetDirectoryName(output)!, token, OnLine).ConfigureAwait(false);
        if (result.ExitCode != 0 || !File.Exists(output))
        {
            string reason = result.StandardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "exit code " + result.ExitCode;
            throw new InvalidOperationException("FFmpeg could not convert " + Path.GetFileName(input) + ". " + reason);
        }
    }
}
