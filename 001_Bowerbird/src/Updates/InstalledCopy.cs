/*
 * Reads Velopack's view of this copy's installation once and caches it in a lazy tuple that every
 * property reads. From it come whether updates and the system registrations belong to this copy. A
 * failure while asking the locator is cached as not installed.
 */
using Velopack.Locators;

namespace Bowerbird.Updates;

// What Bowerbird knows about its own install, as Velopack's locator reports
// it: whether it's installed, where, on which channel, and whether it's a
// portable copy.
internal static class InstalledCopy
{
    // Asking Velopack is a touch of work and the answer can't change while
    // Bowerbird runs; the lifecycle hooks ask a few times over.
    private static readonly Lazy<(bool installed, string? root, string? channel, bool portable)> Info = new(() =>
    {
        try
        {
            var locator = VelopackStartup.Locator;
            // Installed means the locator reports a current installed version.
            return (locator.CurrentlyInstalledVersion != null, locator.RootAppDir, locator.Channel, locator.IsPortable);
        }
        catch (Exception) { return (false, null, null, false); }
    });

    public static bool Exists => Info.Value.installed;

    // Where the installed copy lives; null if it isn't installed.
    public static string? Root => Info.Value.installed ? Info.Value.root : null;
    public static string? Channel => Info.Value.channel;
    public static bool IsPortable => Info.Value.portable;

    // The local AppData folder, under which per-user installs live
    // (Logic.Installation).
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string Description =>
        !Exists ? "not installed: no automatic updates" :
        $"{(IsPortable ? "portable" : "installed")} in {Root}, channel {Channel ?? "?"}, updates from {UpdateFeed.Location}";

    // Whether this copy may own the registrations (launch at login,
    // bowerbird:// handler): an installed copy always, any other only while no
    // installed copy is present.
    public static bool OwnsRegistrations =>
        Exists || !File.Exists(Logic.Installation.InstalledExe(LocalAppData));
}
