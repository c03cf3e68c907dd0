/*
 * Restarts the app after an update. On Windows it uses the launcher named by RENTAVO_LAUNCHER_PATH
 * if that file exists; otherwise it launches the installed folder.
 */
using System.Diagnostics;
using RentaVo.Core;
using RentaVo.Core.Updates;

namespace RentaVo.App;

public static class Updates
{
    public static void Restart(string installedFolder)
    {
        string? launcher = Environment.GetEnvironmentVariable("RENTAVO_LAUNCHER_PATH");
        if (Platform.IsWindows && !string.IsNullOrWhiteSpace(launcher) && File.Exists(launcher))
        {
            ProcessStartInfo start = new ProcessStartInfo(launcher);
            start.UseShellExecute = false;
            start.WorkingDirectory = System.IO.Path.GetDirectoryName(launcher);
            // The using block disposes the process handle at once without waiting for the launcher
            // to exit.
            using (Process.Start(start))
            {
            }
            return;
        }

        UpdateService.Launch(installedFolder);
    }
}
