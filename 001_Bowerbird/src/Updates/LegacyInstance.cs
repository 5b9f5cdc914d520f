/*
 * Asks whoever answers on the shared instance channel who they are and, if that is a Bowerbird
 * executable outside the install root, ends it and takes the channel over. The returned text
 * describes the replacement. Null means nothing was replaced, and every uncertain step ends in
 * null without touching the process.
 */
using Bowerbird.Win32;

namespace Bowerbird.Updates;

// An older copy of Bowerbird, running from outside this install, that still
// answers on the shared instance channel: if it really is Bowerbird, it's ended
// and this one takes over.
internal static class LegacyInstance
{
    public static string? TryReplace(SingleInstance instance, string instanceName, string installRoot)
    {
        var (whoIsThere, pid) = SingleInstance.SendTo(instanceName, "hello", TimeSpan.FromSeconds(5));

        // Only the reply "ignored" with a real process id other than this process's own leads
        // further; any other reply leaves nothing to replace.
        if (whoIsThere != "ignored" || pid == 0 ||
            pid == (uint)System.Environment.ProcessId)
            return null;

        System.Diagnostics.Process old;
        try { old = System.Diagnostics.Process.GetProcessById((int)pid); }
        catch (Exception) { return null; }   // nobody at that pid after all

        using (old)
        {
            string? path;
            try { path = old.MainModule?.FileName; }
            catch (Exception) { return null; }   // can't see whose it is: leave it be

            // Only a copy from outside the install directory is replaced, and
            // only if it says it is Bowerbird.
            if (path == null || Logic.Installation.IsInside(path, installRoot))
                return null;

            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // The product name in the file's version resource is the test that the process really
            // is Bowerbird.
            if (info.ProductName != "Bowerbird") return null;

            try
            {
                old.Kill();
                // Waits up to 5 seconds for the process to end; the takeover below then gets up to
                // 10 seconds to claim the channel.
                old.WaitForExit(5000);
            }
            catch (Exception) { return null; }   // it vanished (or won't): nothing evidently to take over

            // The copy we ended held the instance: take it over.
            return instance.TryTakeOver(TimeSpan.FromSeconds(10)) ? $"replaced the running portable Bowerbird {Logic.AppVersionText.Clean(info.ProductVersion)} ({path}, pid {pid})" : null;
        }
    }
}
