/*
 * Computes the app's version string once from the informational version attribute, normalised by
 * AppVersionText.Clean, which is given null when the attribute is absent.
 */
using System.Reflection;

namespace Bowerbird.Updates;

// Our own version, read from the small assembly metadata baked in at build time.
internal static class AppVersion
{
    public static string Current { get; } = Bowerbird.Logic.AppVersionText.Clean(
        typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion);
}
