/*
 * The wording of the plan and storage block in Settings: the plan's name, how full the storage
 * is, whether to offer Pro and how a history length that needs Pro is announced.
 */
using System.Globalization;
using Bowerbird.Core;

namespace Bowerbird.Logic;

public static class PlanText
{
    /// <summary>Storage counts as nearly full from 90 percent.</summary>
    private const double NearlyFull = 0.9;

    /// <summary>"Free" or "Pro", with the day a Pro plan runs until when <paramref name="expiry"/> is given.</summary>
    public static string Name(GroupLimits limits, DateTimeOffset? expiry)
    {
        var label = GroupPlanValues.Label(limits.Plan);
        return expiry is { } until
            ? L10n.F("{0} · until {1}", label, until.ToString("D", CultureInfo.CurrentCulture))
            : label;
    }

    /// <summary>The used share of the quota, 0 to 1; 0 without a positive quota.</summary>
    public static double Fill(long used, long quota) =>
        quota <= 0 ? 0 : Math.Clamp((double)used / quota, 0, 1);

    public static bool IsNearlyFull(long used, long quota) => Fill(used, quota) >= NearlyFull;

    /// <summary>Like "Using 12 MB of 200 MB".</summary>
    public static string Storage(long used, long quota) =>
        L10n.F("Using {0} of {1}", ByteSize.Format(used), ByteSize.Format(quota));

    /// <summary>The storage bar as a screen reader says it: the percentage, then the sizes.</summary>
    public static string StorageAccessibleName(long used, long quota) =>
        L10n.F("Storage {0}% used: {1}", (int)Math.Round(Fill(used, quota) * 100), Storage(used, quota));

    /// <summary>The other ways of buying Pro are named only where Pro is on offer: on the free plan.</summary>
    public static bool ShowsProElsewhere(GroupLimits limits) => limits.Plan == GroupPlan.Free;

    /// <summary>The Pro button's label, or null when the group already has Pro.</summary>
    public static string? ProButton(GroupLimits limits) =>
        limits.Plan == GroupPlan.Free ? L10n.S("Get Pro") : null;

    /// <summary>A history length the plan doesn't allow, as a screen reader says it.</summary>
    public static string LockedOptionName(KeepHistory value) =>
        L10n.F("{0}, needs Pro", KeepHistoryValues.Label(value));
}
