using Bowerbird.Win32;

namespace Bowerbird.Updates;

// Velopack's lifecycle hooks: after an install or update, point the
// registrations (bowerbird:// handler, launch at login) at this copy; before
// an uninstall, remove them.
internal static class InstallHooks
{
    // Bowerbird's data directory, where its log lives.
    private static string DataDirectory =>
        System.IO.Path.Combine(InstalledCopy.LocalAppData, "Bowerbird");

    public static void Registered(string what)
    {
        OpenLogIfDataExists();
        // The run command is captured before the refresh so the log line can show the old and new
        // executables; null means launch at login was off.
        var commandBefore = SystemIntegration.RunCommand;
        SystemIntegration.RegisterProtocol();
        SystemIntegration.RefreshLaunchAtLoginPath();
        Log.Info(what + ": bowerbird:// → " + SystemIntegration.ExePath + "; launch at login " +
            (commandBefore == null ? "off" : $"on ({Bowerbird.Logic.Installation.CommandExe(commandBefore)} → {Bowerbird.Logic.Installation.CommandExe(SystemIntegration.RunCommand)})"));
    }

    // Tear down the registrations so no system entry points at an executable
    // about to disappear. The history stays.
    public static void Uninstalling()
    {
        OpenLogIfDataExists();
        // Falls back to the computed per-user install root when the locator reports none.
        var removed = InstalledCopy.Root ?? Logic.Installation.RootDirectory(InstalledCopy.LocalAppData);
        SystemIntegration.RemoveRegistrationsInto(removed);
        Log.Info("uninstalling from " + removed + ": launch at login and bowerbird:// removed; the history stays in " + DataDirectory);
    }

    private static void OpenLogIfDataExists()
    {
        if (System.IO.Directory.Exists(DataDirectory))
            Log.Start(System.IO.Path.Combine(DataDirectory, "bowerbird.log"));
    }
}
