/*
 * The per-user registrations that point Windows at this executable: the launch-at-login value
 * under HKCU's Run key and the bowerbird:// link handler under HKCU\Software\Classes. The command
 * lines come from SystemIntegrationText, and removal before an uninstall only touches entries
 * that point into the install being removed.
 */
using Bowerbird.Logic;
using Bowerbird.Updates;
using Microsoft.Win32;

namespace Bowerbird.Win32;

internal static class SystemIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Bowerbird";
    private const string ProtocolKey = @"Software\Classes\bowerbird";
    private const string CommandKey = @"shell\open\command";

    /// <summary>The executable the registrations name: the running one, or, inside an install,
    /// the one behind its current folder, so they keep working across updates.</summary>
    public static string ExePath
    {
        get
        {
            var running = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, Installation.MainExe);
            var localAppData = InstalledCopy.LocalAppData;
            return Installation.IsInside(running, Installation.RootDirectory(localAppData))
                ? Installation.InstalledExe(localAppData) : running;
        }
    }

    /// <summary>The launch-at-login command Windows holds; null when launch at login is off.</summary>
    public static string? RunCommand
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) as string;
        }
    }

    public static bool IsLaunchAtLoginEnabled => RunCommand is not null;

    /// <summary>Writes or removes the Run value; registry errors reach the caller.</summary>
    public static void SetLaunchAtLogin(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(RunValue, SystemIntegrationText.RunCommand(ExePath));
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    /// <summary>Points an existing launch-at-login entry at <see cref="ExePath"/>; leaves it off
    /// when it is off.</summary>
    public static void RefreshLaunchAtLoginPath()
    {
        if (IsLaunchAtLoginEnabled) SetLaunchAtLogin(true);
    }

    /// <summary>Makes this executable the handler of bowerbird:// links.</summary>
    public static void RegisterProtocol()
    {
        using var key = Registry.CurrentUser.CreateSubKey(ProtocolKey);
        key.SetValue("", "URL:Bowerbird");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(CommandKey);
        command.SetValue("", SystemIntegrationText.ProtocolCommand(ExePath));
    }

    /// <summary>Removes launch at login and the link handler where they point into
    /// <paramref name="root"/>; entries of another copy stay.</summary>
    public static void RemoveRegistrationsInto(string root)
    {
        if (Installation.CommandPointsInto(RunCommand, root)) SetLaunchAtLogin(false);
        string? protocolCommand;
        using (var command = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\" + CommandKey))
            protocolCommand = command?.GetValue("") as string;
        if (Installation.CommandPointsInto(protocolCommand, root))
            Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
    }
}
