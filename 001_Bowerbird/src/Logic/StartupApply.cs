/*
 * Writes and reads a version|timestamp record of a failed startup apply and decides from it
 * whether a launch should try again.
 */
namespace Bowerbird.Logic;

using System.Globalization;

/// <summary>When a startup-only apply went wrong, try again some time later — not
/// on every launch.</summary>
public static class StartupApply
{
    /// <summary>The record of a startup-apply failure: <c>version|at</c>.</summary>
    public static string Record(string version, DateTimeOffset at)
        => $"{version}|{at:O}";

    /// <summary>Pure decision behind the startup-apply retry throttle: given the
    /// last recorded failure (<c>version|at</c>), is another attempt due?</summary>
    public static bool ShouldTry(string? lastRecord, string pendingVersion, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(lastRecord)) return true;
        var parts = lastRecord.Trim().Split('|');
        // A record that doesn't split into exactly two parts, or whose time won't parse, is
        // ignored and allows an attempt.
        if (parts.Length != 2 || !DateTimeOffset.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var at)) return true;
        // A record for another pending version never throttles. For the same version, a failure at
        // 08:00 blocks retries until 20:00 unless now is earlier than the record.
        if (!parts[0].Equals(pendingVersion, StringComparison.OrdinalIgnoreCase)) return true;
        return now < at || now - at >= RetryAfter;
    }

    /// <summary>How long a startup-apply failure for the same pending version is
    /// remembered, so the next launch doesn't retry immediately.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(12);
}
