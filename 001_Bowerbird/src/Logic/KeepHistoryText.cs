/*
 * Builds the retention wording from the device's sync state and its plan's limits, falling back to
 * fixed defaults when no limits are known.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>
/// Wording for keep-as-history choices, shared by every platform.
/// </summary>
public static class KeepHistoryText
{
    /// <summary>Policy explanation for the idle (auto) posture: the retention window and what drives it.</summary>
    public const string Explanation =
        "Auto keeps up to 180 days and removes the oldest items when your history gets large. Pinned items are always kept.";

    /// <summary>Storage use, like "Using 12.3 MB of 200 MB".</summary>
    public static string Usage(GroupUsage usage) =>
        L10n.F("Using {0} of {1}",
        FileText.Size(usage.Bytes),
        FileText.Size(usage.Quota > 0 ? usage.Quota : PlanMessages.LegacyQuotaBytes));

    /// <summary>A note under the heading, or null when there is nothing to say.</summary>
    public static string? Note(bool synced, bool pending, SyncStatusKind status)
    {
        // Checked in order: sync off always wins, the pending note only appears while sync reports
        // an error or the device is offline, and otherwise null tells callers to show
        // nothing.
        if (!synced) return L10n.S("Sync is off: this PC keeps up to 180 days. Start or join a history to choose.");
        if (pending && status is SyncStatusKind.Error or SyncStatusKind.Offline)
            return L10n.S("Saved on this PC. Your other devices get it when Bowerbird is back online.");
        return null;
    }

    /// <summary>Idle explanation for the device's actual plan.</summary>
    public static string ExplanationFor(GroupLimits? limits)
    {
        // Null limits, or a plan allowing 180 days or more, keep the generic text; for example,
        // AutoDays 30 on the free plan gives "Auto keeps up to 30 days on the free plan…".
        if (limits is not { AutoDays: < 180 } plan) return Explanation;
        return L10n.F("Auto keeps up to {0} days on {1} and removes the oldest items when your history gets large. Pinned items are always kept.", plan.AutoDays, plan.Plan == GroupPlan.Free ? "the free plan" : "your plan");
    }

    /// <summary>Caption for each keep-by-default mode: the file size limit and how long items are kept.</summary>
    public static string DropCaption(KeepHistory keep, GroupLimits? limits = null)
    {
        // Without limits, a fixed file size limit is shown. Only Auto takes its days from the
        // plan; every other mode shows the days KeepHistoryValues gives for that mode, whatever
        // the plan.
        var file = FileText.Size((limits?.FileLimit ?? 2147483648));
        return keep switch
        {
            KeepHistory.Auto => L10n.F("Any file up to {0} · kept up to {1} days, pinned ones for good", file, limits?.AutoDays ?? KeepHistoryValues.Days(KeepHistory.Auto)),
            _ => L10n.F("Any file up to {0} · kept for {1} days, pinned ones for good", file, KeepHistoryValues.Days(keep)),
        };
    }
}
