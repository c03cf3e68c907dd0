/*
 * Runs FFprobe to describe a file and FFmpeg to cut one frame from it, sending both through
 * ConversionLog so each command is logged. ProbeAsync reads FFprobe's JSON for the first video
 * stream, its pixel and display aspect ratios, a duration and whether any audio stream exists.
 * Ratio and Number turn FFprobe's text fields into numbers, with 0 meaning unknown. RestoredWidth
 * is the arithmetic the engine uses for Restore 4:3.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace RentaVo.Core.Conversion;

/// <summary>What FFprobe says of a file, and single frames taken from it.</summary>
public static class MediaTools
{
    public static async Task<MediaInfo> ProbeAsync(ToolPaths tools, string path, CancellationToken token)
    {
        ToolResult result = await ConversionLog.RunAsync(tools.Ffprobe, new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path }, Path.GetTempPath(), token).ConfigureAwait(false);
        JObject document;
        // Output that is not JSON becomes an empty object, so it ends in the same "could not read"
        // error below as a file with no video stream.
        try { document = JObject.Parse(result.StandardOutput); }
        catch (Newtonsoft.Json.JsonException) { document = new JObject(); }
        JArray streams = document["streams"] as JArray ?? new JArray();
        JToken? video = streams.FirstOrDefault(stream => (string?)stream["codec_type"] == "video");
        if (result.ExitCode != 0 || video == null)
            throw new InvalidOperationException("RentaVo could not read a video picture from " + Path.GetFileName(path) + ".");

        int width = (int?)video["width"] ?? 0;
        int height = (int?)video["height"] ?? 0;
        // A sample aspect ratio of "32:27" on a 720-wide picture gives a display width of
        // Round(720 × 1.185...) = 853; a missing or "0:1" ratio gives 0, and the stored width is
        // kept.
        double pixelAspect = Ratio((string?)video["sample_aspect_ratio"]);
        double duration = Number(document["format"]?["duration"]);
        // The container's duration is preferred and the stream's is the fallback; when both are
        // missing the result is 0, which the engine raises to 0.1 second.
        if (duration <= 0) duration = Number(video["duration"]);
        return new MediaInfo
        {
            Width = width,
            Height = height,
            DisplayWidth = pixelAspect > 0 ? (int)Math.Round(width * pixelAspect) : width,
            DisplayAspect = Ratio((string?)video["display_aspect_ratio"]),
            DurationSeconds = duration,
            HasAudio = streams.Any(stream => (string?)stream["codec_type"] == "audio")
        };
    }

    /// <summary>Takes the frame at the given time into a new PNG file in the temp folder.</summary>
    public static async Task<string> ExtractFrameAsync(ToolPaths tools, string path, double seconds, CancellationToken token)
    {
        string folder = Path.Combine(Path.GetTempPath(), "RentaVo");
        Directory.CreateDirectory(folder);
        string frame = Path.Combine(folder, "frame-" + Guid.NewGuid().ToString("N")[..8] + ".png");
        ToolResult result;
        // A frame that FFmpeg wrote just before the cancel is removed too.
        try
        {
            // -ss before -i seeks the input before decoding. Negative times become 0, and the
            // invariant culture keeps a decimal point, as in 12.5.
            result = await ConversionLog.RunAsync(tools.Ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-ss", Math.Max(0, seconds).ToString("0.###", CultureInfo.InvariantCulture),
                "-i", path, "-frames:v", "1", "-y", frame }, Path.GetTempPath(), token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { File.Delete(frame); } catch (IOException) { }
            throw;
        }
        if (result.ExitCode != 0 || !File.Exists(frame))
        {
            try { File.Delete(frame); } catch (IOException) { }
            throw new InvalidOperationException("RentaVo could not take a frame from " + Path.GetFileName(path) + ".");
        }
        return frame;
    }

    /// <summary>The even 4:3 width for the height when the picture is wider, else the width unchanged.</summary>
    public static int RestoredWidth(int displayWidth, int height)
    {
        // Height 480 gives 480 × 4 / 3 / 2 = 320, doubled to 640, so a display width of 854
        // becomes 640 while 600 stays 600.
        int restored = (int)Math.Round(height * 4.0 / 3.0 / 2.0) * 2;
        return displayWidth > restored ? restored : displayWidth;
    }

    /// <summary>"16:9" gives 1.777..., "0:1", "N/A" and nothing give 0.</summary>
    private static double Ratio(string? text)
    {
        string[] parts = (text ?? string.Empty).Split(':');
        return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double top)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double bottom) && top > 0 && bottom > 0
            ? top / bottom : 0;
    }

    private static double Number(JToken? token) =>
        double.TryParse((string?)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
}
