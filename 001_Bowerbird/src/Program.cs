/*
 * Parses the launch arguments, runs Velopack's startup only for hook calls or when this profile
 * has no running instance, and then creates and runs the WPF App, returning its exit code. Each
 * Velopack callback only sets a flag or registers an install hook, and VelopackStartup exposes
 * these for later reading.
 */
using Bowerbird.Logic;
using Bowerbird.Updates;
using Bowerbird.Win32;
using Velopack;

namespace Bowerbird;

/// <summary>Process entry, not a WPF StartupUri, so the single-instance check and launch-argument
/// parsing happen before any window exists.</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var options = LaunchOptions.Parse(args, InstalledCopy.LocalAppData);

        // Velopack runs on a hook call, or when no other instance of this profile is running.
        var profile = options.Profile;
        // When another instance of the same profile is already running and this is no hook call,
        // only the Velopack environment is read.
        if (VelopackStartup.IsHook(args) || !SingleInstance.IsRunning(profile.InstanceName))
        {
            VelopackApp.Build()
                .SetAutoApplyOnStartup(false) // our own updater prompts before restarting
                .SetLogger(VelopackStartup.Logger)
                .OnAfterInstallFastCallback(version => InstallHooks.Registered($"installed {version}"))
                .OnAfterUpdateFastCallback(version => InstallHooks.Registered($"updated to {version}"))
                .OnBeforeUninstallFastCallback(_ => InstallHooks.Uninstalling())
                .OnFirstRun(_ => VelopackStartup.FirstRun = true)
                .OnRestarted(_ => VelopackStartup.Restarted = true)
                .Run();
        }
        else
        {
            VelopackStartup.ReadEnvironment();
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
