/*
 * Builds the command lines Windows runs to start the app at login and to hand it a link.
 */
namespace Bowerbird.Logic;

using Bowerbird.Core;

/// <summary>System integration command text. Mirrors Mac's AppDelegate login item command and macOS URL handler.</summary>
public static class SystemIntegrationText {
    /// <summary>The quoted exe path plus "--at-login" the run-at-login Run value uses. Pure, for a headless test.</summary>
    public static string RunCommand(string exePath) {
        // The path is quoted so spaces in it survive, and the text goes through L10n.F formatting.
        return L10n.F("\"{0}\" --at-login", exePath);
    }

    /// <summary>The quoted exe path plus its "%1" argument, the registry value's command.
    /// Windows builds the same pair under HKCU for that protocol. Pure, for a headless test.</summary>
    public static string ProtocolCommand(string exePath) {
        // "%1" is quoted too, so Windows passes the whole link as a single argument: C:\A b\x.exe
        // gives "C:\A b\x.exe" "%1".
        return "\"" + exePath + "\" \"%1\"";
    }
}
