namespace RentaVo.Core.Conversion;

public enum VideoFormat { Mp4, Mov, Avi, Mpg }

public sealed class ConversionRequest
{
    public string InputPath { get; init; } = string.Empty;
    public string OutputPath { get; init; } = string.Empty;
    public VideoFormat Format { get; init; }
    /// <summary>Decimal megabytes: 100 means below 100,000,000 bytes.</summary>
    public double MaximumMegabytes { get; init; }
    /// <summary>Squeezes only the width of a wider picture back to 4:3.</summary>
    public bool RestoreFourByThree { get; init; }
}

/// <summary>A Percent below 0 means the progress is unknown.</summary>
public sealed record ConversionProgress(string Message, int Percent);

public sealed record ConversionResult(string OutputPath, long SizeBytes);

/// <summary>When Path is set, the engine appends each tool command and its outcome there.</summary>
public static class ConversionLog
{
    public static string? Path { get; set; }

    internal static void Write(string text)
    {
        string? path = Path;
        if (path == null) return;
        try { File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Runs a tool through ToolRunner, writing its command and outcome here.</summary>
    internal static async Task<ToolResult> RunAsync(string tool, IEnumerable<string> arguments, string folder, CancellationToken token, Action<string>? outputLine = null)
    {
        Write(tool + " " + string.Join(" ", arguments));
        ToolResult result = await ToolRunner.RunAsync(tool, arguments, folder, token, outputLine).ConfigureAwait(false);
        Write("exit " + result.ExitCode + (result.StandardError.Length > 0 ? ": " + result.StandardError.Trim() : string.Empty));
        return result;
    }
}

public sealed class MediaInfo
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>The width after the pixel aspect ratio is applied.</summary>
    public int DisplayWidth { get; init; }
    /// <summary>Width over height as shown, or 0 when unknown.</summary>
    public double DisplayAspect { get; init; }
    public double DurationSeconds { get; init; }
    public bool HasAudio { get; init; }
}
