/*
 * Picks the first desktop window from the command-line arguments. --uninstall opens the uninstall
 * window. On Windows a setup wizard is offered when the app is not installed and setup was not
 * declined. Otherwise the uninstall entry is refreshed and the studio opens, with --options passed
 * to it as a flag. When the wizard is shown, its Closed handler decides whether the studio
 * replaces it or the process ends.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RentaVo.App.Install;
using RentaVo.App.Views;
using RentaVo.Core;

namespace RentaVo.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null, so an empty array stands in and the Contains checks below need no
            // null guard.
            var args = desktop.Args ?? [];
            if (args.Contains("--uninstall"))
            {
                desktop.MainWindow = new UninstallWindow();
            }
            else if (ShouldOfferSetup(args))
            {
                // The wizard owns the lifetime until it closes; the studio opens as
                // the real main window only if the user chose to run without installing.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                var setup = new SetupWindow();
                setup.Closed += (_, _) =>
                {
                    if (setup.RunWithoutInstalling)
                    {
                        var studio = new MainWindow(false);
                        desktop.MainWindow = studio;
                        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                        studio.Show();
                    }
                    else
                    {
                        // Under OnExplicitShutdown, closing the last window does not end the
                        // process, so every other outcome of the wizard has to shut down here.
                        desktop.Shutdown();
                    }
                };
                desktop.MainWindow = setup;
            }
            else
            {
                Installer.RefreshUninstallEntry();
                desktop.MainWindow = new MainWindow(args.Contains("--options"));
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The order of the checks sets precedence: --setup is tested first, so "--setup --no-setup"
    /// still returns true.
    /// </summary>
    private static bool ShouldOfferSetup(string[] args)
    {
        if (!Platform.IsWindows) return false;
        if (args.Contains("--setup")) return true;
        // The pattern is true when LauncherPath is null, so setup is never offered without a
        // launcher path.
        if (args.Contains("--no-setup") || Installer.LauncherPath is not { })
            return false;
        return !Installer.IsInstalled && !Installer.SetupDeclined;
    }
}
