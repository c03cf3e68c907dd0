using System;
using System.IO;
using RentaVo.Core;
using RentaVo.Core.Conversion;
using RentaVo.Core.Seldedex;

namespace RentaVo.App;

/// <summary>
/// Process-wide services for the desktop app. <see cref="ApplicationRoot"/> is the
/// single source of truth for locating Studio files.
/// It is evaluated on every access, never cached.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// Trimming the trailing separator keeps paths combined from this root free of doubled
    /// separators.
    /// </summary>
    public static string ApplicationRoot =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Built anew on each access, so every caller gets a fresh instance from the current root.
    /// </summary>
    public static ToolPaths Tools => ToolPaths.Bundled(ApplicationRoot);

    public static ConversionEngine CreateEngine() =>
        new(Tools, new FallbackSwfRenderer(
            new SwivelRenderer(ApplicationRoot),
            new RuffleRenderer(ApplicationRoot, Tools)));

    /// <summary>Shared across the main window and the options dialog (one account file).</summary>
    public static SeldedexClient Seldedex => LazySeldedex.Value;

    /// <summary>
    /// Lazy so the session file is opened once and only when an account feature is first used.
    /// </summary>
    private static readonly Lazy<SeldedexClient> LazySeldedex = new(() =>
        new SeldedexClient(Path.Combine(Platform.DataRoot, "seldedex-session.dat")));

    public static string LogPath
    {
        get
        {
            var directory = Path.Combine(Platform.DataRoot, "Logs");
            // Creating the folder on every read means callers can write the log without checking
            // that it exists.
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "studio.log");
        }
    }
}
