namespace RentaVo.Core;

/// <summary>Full paths of the FFmpeg programs that the conversions use.</summary>
public sealed class ToolPaths
{
    public ToolPaths(string ffmpeg, string ffprobe)
    {
        Ffmpeg = ffmpeg;
        Ffprobe = ffprobe;
    }

    public string Ffmpeg { get; }
    public string Ffprobe { get; }

    /// <summary>
    /// The copies shipped in the program folder's tools folder; a build without them (from
    /// source) takes the ones on PATH.
    /// </summary>
    public static ToolPaths Bundled(string root)
    {
        string suffix = Platform.IsWindows ? ".exe" : string.Empty;
        string folder = Path.Combine(root, "tools");
        if (File.Exists(Path.Combine(folder, "ffmpeg" + suffix)))
            return new ToolPaths(Path.Combine(folder, "ffmpeg" + suffix), Path.Combine(folder, "ffprobe" + suffix));
        return new ToolPaths(OnPath("ffmpeg" + suffix) ?? Path.Combine(folder, "ffmpeg" + suffix),
            OnPath("ffprobe" + suffix) ?? Path.Combine(folder, "ffprobe" + suffix));
    }

    private static string? OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
}
