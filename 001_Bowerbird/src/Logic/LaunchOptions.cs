/*
 * Reads the command line into the profile to run, whether Windows started the app at login, and a
 * bowerbird:// link to hand to the running copy. Three flags exist: --at-login (the Run entry's
 * command), --profile NAME (a test profile with its own data folder) and --server URL (that test
 * profile's sync server). Any other argument, such as Velopack's hook arguments, is ignored.
 */
namespace Bowerbird.Logic;

/// <summary>What one launch was asked to do.</summary>
public sealed record LaunchOptions(Profile Profile, bool AtLogin, string? Link)
{
    /// <param name="localAppData">The per-user local app data folder the data folders live in.</param>
    public static LaunchOptions Parse(string[] args, string localAppData)
    {
        string? name = null;
        Uri? server = null;
        var atLogin = false;
        string? link = null;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // A value flag at the end of the line, with nothing after it, is ignored.
            if (arg == "--at-login") atLogin = true;
            else if (arg == "--profile" && i + 1 < args.Length) name = args[++i].Trim();
            else if (arg == "--server" && i + 1 < args.Length)
                server = Uri.TryCreate(args[++i], UriKind.Absolute, out var url) ? url : null;
            else if (arg.StartsWith("bowerbird:", StringComparison.OrdinalIgnoreCase)) link = arg;
        }

        // The default profile keeps its data in %LocalAppData%\Bowerbird and always uses the
        // default server, so --server counts only together with --profile. A test profile "qa"
        // keeps its data in %LocalAppData%\Bowerbird.qa, next to its instance name.
        var profile = string.IsNullOrEmpty(name)
            ? new Profile(null, Path.Combine(localAppData, "Bowerbird"), null)
            : new Profile(name, Path.Combine(localAppData, "Bowerbird." + name), server);
        return new LaunchOptions(profile, atLogin, link);
    }
}
