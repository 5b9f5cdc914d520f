/*
 * Computes the per-user install paths that launch-at-login uses and checks whether a Run-entry
 * command already points into the install root. RootDirectory and InstalledExe only join paths.
 * CommandPointsInto first pulls the executable out of the command with CommandExe, then hands it
 * to IsInside, which compares both paths after the same normalization.
 */
namespace Bowerbird.Logic;

/// <summary>Where a Velopack install lives — the paths launch-at-login uses.
/// Kept free of Velopack so the paths stay testable without the framework.</summary>
public static class Installation
{
    /// <summary>The installer's pack id. The install folder carries it.</summary>
    public const string PackId = "BowerbirdApp";

    /// <summary>The entry point inside a Velopack install.</summary>
    public const string MainExe = "Bowerbird.exe";

    /// <summary>The install root: <c>%LocalAppData%\BowerbirdApp</c>.</summary>
    public static string RootDirectory(string localAppData)
        => Path.Combine(localAppData, PackId);

    /// <summary>The executable the running app should launch at login — behind the
    /// active <c>current</c> folder, so it keeps working as the version under it changes.</summary>
    public static string InstalledExe(string localAppData)
        => Path.Combine(RootDirectory(localAppData), "current", MainExe);

    /// <summary>True when <paramref name="path"/> is inside <paramref name="directory"/>.</summary>
    public static bool IsInside(string? path, string directory)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = Normalize(directory);
        var p = Normalize(path);
        // Matching the root plus a backslash stops a sibling folder such as BowerbirdApp2 from
        // counting as inside, and the root itself also counts.
        return p.Equals(root, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The executable path out of a Run-entry command: either a quoted path
    /// with arguments after it, or a bare path. <c>null</c> when there is none.</summary>
    public static string? CommandExe(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;

        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // A quoted command needs a closing quote after at least one character, so an empty
            // pair or an unclosed quote gives null.
            return end > 1 ? trimmed.Substring(1, end - 1) : null;
        }

        // Without quotes, everything before the first space is taken as the path and the rest as
        // arguments.
        var space = trimmed.IndexOf(' ');
        return space >= 0 ? trimmed.Substring(0, space) : trimmed;
    }

    /// <summary>True when a Run-entry command points at the executable inside
    /// <paramref name="directory"/>.</summary>
    public static bool CommandPointsInto(string? command, string directory)
        => IsInside(CommandExe(command), directory);

    /// <summary>
    /// Forward slashes become backslashes and trailing separators are dropped, so C:\x\ and C:/x
    /// compare equal to C:\x.
    /// </summary>
    private static string Normalize(string path)
        => path.Replace('/', '\\').TrimEnd('\\');
}
