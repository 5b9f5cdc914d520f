/*
 * Says how long ago something happened, capitalised to start a line ("Just now", "5 minutes
 * ago"). Callers that put it mid-sentence lowercase it, so every form is made of words that read
 * well in lowercase.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

public static class RelativeTime
{
    /// <summary>Under a minute, and any time after <paramref name="now"/>, reads "Just now"; then
    /// minutes, hours, "Yesterday", days up to 30, months up to 12, and years.</summary>
    public static string Format(DateTimeOffset time, DateTimeOffset now)
    {
        var age = now - time;
        if (age < TimeSpan.FromMinutes(1)) return L10n.S("Just now");
        if (age < TimeSpan.FromHours(1)) return Count((int)age.TotalMinutes, "1 minute ago", "{0} minutes ago");
        if (age < TimeSpan.FromDays(1)) return Count((int)age.TotalHours, "1 hour ago", "{0} hours ago");
        if (age < TimeSpan.FromDays(2)) return L10n.S("Yesterday");
        if (age < TimeSpan.FromDays(30)) return L10n.F("{0} days ago", (int)age.TotalDays);
        if (age < TimeSpan.FromDays(365)) return Count((int)(age.TotalDays / 30), "1 month ago", "{0} months ago");
        return Count((int)(age.TotalDays / 365), "1 year ago", "{0} years ago");
    }

    private static string Count(int n, string one, string many) => n == 1 ? L10n.S(one) : L10n.F(many, n);
}
