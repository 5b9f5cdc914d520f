/*
 * Starts and ends the running copy. OnStartup reads the launch options, starts the log and logs
 * unhandled exceptions, and makes sure only one copy runs per profile: a second launch hands its
 * bowerbird:// link, or "activate", to the running copy and exits, after an installed copy has
 * first tried to replace an old portable one. The owner then loads the strings, lets the updater
 * apply a downloaded version (exiting if it does), builds the AppController, applies the theme,
 * starts, serves requests from later launches and handles its own link. OnExit applies a pending
 * update unless Windows is signing out, and disposes the controller, the updater and the instance.
 */
using System.Windows;
using Bowerbird.Logic;
using Bowerbird.UI;
using Bowerbird.Updates;
using Bowerbird.Win32;

namespace Bowerbird;

/// <summary>The WPF application: no main window, just the tray, until Quit shuts it down.</summary>
internal partial class App : Application
{
    private SingleInstance? _instance;
    private AppUpdater? _updater;
    private AppController? _controller;
    /// <summary>Set once Windows is signing out, so OnExit leaves the pending update for the next
    /// start.</summary>
    private bool _sessionEnding;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var launch = LaunchOptions.Parse(e.Args, InstalledCopy.LocalAppData);
        var profile = launch.Profile;
        Log.Start(profile.LogPath);
        AppDomain.CurrentDomain.UnhandledException += (_, x) => Log.Error($"unhandled: {x.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, x) => Log.Error($"unobserved task: {x.Exception}");

        var name = profile.InstanceName;
        _instance = new SingleInstance(name);
        // An old portable copy may still hold the channel; an installed copy takes over from it.
        if (!_instance.IsOwner && InstalledCopy.Exists
            && LegacyInstance.TryReplace(_instance, name, InstalledCopy.Root!) is { } replaced)
            Log.Info(replaced);
        if (!_instance.IsOwner)
        {
            var (reply, _) = SingleInstance.SendTo(name, launch.Link ?? "activate", TimeSpan.FromSeconds(5));
            Log.Info($"already running ({reply ?? "no reply"}): request handed over, exiting");
            Shutdown();
            return;
        }

        Localizer.Load();
        _updater = new AppUpdater(profile, Dispatcher);
        // The update relaunches the app once this process has exited.
        if (_updater.TryApplyAtStartup(e.Args))
        {
            Shutdown();
            return;
        }

        _controller = new AppController(launch, Dispatcher, _updater);
        // The controller's model has set the look; this swaps in the system's mode and the look.
        ThemeManager.Apply();
        _controller.Start();

        // Later launches' requests are answered on the UI thread, like this launch's own link.
        _instance.Serve(_controller.HandleRequestAsync);
        if (launch.Link is { } link)
            _ = _controller.HandleRequestAsync(link);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        _sessionEnding = true;
        _updater?.ApplyOnExit(sessionEnding: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (!_sessionEnding) _updater?.ApplyOnExit(false);
        _controller?.Dispose();
        _updater?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
