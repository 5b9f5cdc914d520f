/*
 * Decides whether a background update check is due, using only the last attempt's start time and
 * whether it failed. The constants set how often the decision is polled and how long to wait
 * before the first check.
 */
namespace Bowerbird.Logic;

/// <summary>When the updater is allowed to check on its own. The timing is a pure
/// function of one recorded moment — <see cref="IsDue"/> needs only the last
/// attempt and whether it failed.</summary>
public static class UpdateSchedule
{
    /// <summary>Five minutes — how often the updater looks whether a check is due.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(5);

    /// <summary>How soon after a failure the next attempt comes.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

    /// <summary>How often a check on its own is worth doing.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    /// <summary>Before the first check, so startup stays quick.</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);

    /// <summary>Is another attempt due at <paramref name="now"/>?</summary>
    /// <param name="lastAttempt">When the last completed attempt started, per the
    /// update settings; <c>null</c> if there hasn't been one (then always due).</param>
    /// <param name="lastFailed">Whether that attempt failed — retried sooner.</param>
    public static bool IsDue(DateTimeOffset? lastAttempt, bool lastFailed, DateTimeOffset now)
    {
        if (lastAttempt is not { } last) return true;
        // After a failure the wait is 1 hour, otherwise 6; e.g. a success at 09:00 is next due at
        // 15:00. A time now earlier than the last attempt also counts as due, so a clock moved
        // back can't block checks.
        return now < last || now - last >= (lastFailed ? RetryAfterFailure : Interval);
    }
}
