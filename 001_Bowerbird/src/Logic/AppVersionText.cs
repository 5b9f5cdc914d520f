/*
 * Drops everything from the first '+' and trims the result; e.g. 1.4.0+abc123 becomes 1.4.0, and
 * blank input gives 0.0.0.
 */
namespace Bowerbird.Logic;

/// <summary>The informational version with source revisions stripped. The
/// single source of the transform, so the taskbar tooltip and Settings → About
/// agree.</summary>
public static class AppVersionText
{
    public static string Clean(string? informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) return "0.0.0";
        var plus = informational.IndexOf('+');
        return (plus < 0 ? informational : informational[..plus]).Trim();
    }
}
