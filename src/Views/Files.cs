using System.Diagnostics;
using System.IO;
using RentaVo.Core;

namespace RentaVo.App.Views;

/// <summary>Opening paths in the platform's own tools.</summary>
public static class Files
{
    /// <summary>Shows a file or folder in Explorer, Finder, or the desktop's file manager.</summary>
    public static void Reveal(string path)
    {
        // Any failure to start the process is swallowed, so callers get no signal that nothing
        // opened.
        try
        {
            // Each branch passes the path differently: Windows embeds it quoted in one argument
            // string, the others pass it as a separate argument with no shell.
            if (Platform.IsWindows)
                // /select wants the file; without it explorer opens Documents.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                { UseShellExecute = true });
            else if (Platform.IsMac)
                // -R reveals a file; a folder is opened normally.
                Process.Start(new ProcessStartInfo("open", new[] { "-R", path })
                { UseShellExecute = false });
            else
                // Linux has no standard selecting opener, so show the folder.
                Process.Start(new ProcessStartInfo("xdg-open",
                        new[] { Path.GetDirectoryName(path) ?? string.Empty })
                { UseShellExecute = false });
        }
        catch { /* no file manager available; nothing useful to do */ }
    }

    /// <summary>Opens a URL or a file in its default application.</summary>
    public static void OpenAddress(string address)
    {
        // A failed launch is ignored, the same as in Reveal.
        try
        {
            // Only Windows uses the shell to resolve the address; elsewhere it goes to open or
            // xdg-open as a single argument.
            if (Platform.IsWindows)
                // UseShellExecute hands the address to the system's association.
                Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(Platform.IsMac ? "open" : "xdg-open",
                        new[] { address })
                { UseShellExecute = false });
        }
        catch { /* no handler registered; nothing useful to do */ }
    }
}
