/*
 * Reads a group's plan limits from a JSON object and fills in a default for each field that is
 * missing or not positive. It then derives the ceilings the client enforces: which history lengths
 * are allowed, the auto-retention days and the submitted file size. It also derives a
 * deterministic UUID-shaped token from a group id by hashing, formats byte counts in binary units,
 * and builds plan-specific storage and file-size messages from those counts. Finally, it maps a
 * sync status and the optional limits to a coarse Pro lock answer.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bowerbird.Core;

/// <summary>
/// A group's plan ledger.
/// </summary>
public sealed record GroupLimits(
    GroupPlan Plan,
    long? ProUntil,
    long QuotaBytes,
    long MaxFileBytes,
    int MaxRetentionDays)
{
    /// <summary>
    /// Parses a <c>limits</c> object; <c>null</c> when it is not a JSON object.
    /// </summary>
    /// <remarks>
    /// <paramref name="usageQuota"/> is the device's locally held quota byte count,
    /// substituted only when the service sends no usable <c>quotaBytes</c>.
    /// </remarks>
    public static GroupLimits? FromJson(
        System.Text.Json.JsonElement o,
        long usageQuota = 0)
    {
        if (o.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        var plan = GroupPlanValues.Parse(Json.String(o, "plan"));
        // An expiry is kept only on a Pro plan with a positive value. On any other plan, or when
        // the value is missing or not positive, it is null.
        var proUntil = plan is GroupPlan.Pro
            ? Json.Long(o, "proUntil") is > 0 and var until ? until : (long?)null
            : null;
        // A non-positive or missing quota falls back to the device's own count, and a negative
        // device count is floored to 0.
        var quota = Json.Long(o, "quotaBytes") is > 0 and var q ? q : Math.Max(0, usageQuota);
        // A non-positive or missing file limit falls back to 2 GiB.
        var file = Json.Long(o, "maxFileBytes") is > 0 and var f
            ? f
            : 2_147_483_648L;
        // Values above int.MaxValue are clamped instead of overflowing the int cast.
        var days = Json.Long(o, "maxRetentionDays") is > 0 and var r
            ? (int)Math.Min(r, int.MaxValue)
            : KeepHistoryValues.Days(KeepHistory.Auto);
        return new GroupLimits(plan, proUntil, quota, file, days);
    }

    /// <summary>Whether a hold this long fits inside the account ceiling.</summary>
    /// <remarks><see cref="KeepHistory.Auto"/> always fits.</remarks>
    public bool Allows(KeepHistory value)
    {
        if (value is KeepHistory.Auto) return true;
        // Compares the option's day count with the ceiling, so a choice exactly equal to
        // MaxRetentionDays is allowed.
        return KeepHistoryValues.Days(value) <= this.MaxRetentionDays;
    }

    /// <summary>
    /// The deadline a new item gets under <see cref="KeepHistory.Auto"/>, never longer than
    /// the account ceiling.
    /// </summary>
    public int AutoDays => Math.Min(KeepHistoryValues.Days(KeepHistory.Auto), this.MaxRetentionDays);

    /// <summary>
    /// The file size the client will actually submit: the advertised limit, never above
    /// 2 GiB.
    /// </summary>
    public long FileLimit => Math.Min(this.MaxFileBytes, 2_147_483_648L);

    /// <summary>
    /// <see cref="ProUntil"/> as an instant; <c>null</c> when there is none.
    /// </summary>
    public DateTimeOffset? ProUntilDate => this.ProUntil is { } ms
        ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
        : null;
}

/// <summary>
/// Pro product identifiers and the history account token.
/// </summary>
public static class ProPlan
{
    /// <summary>The subscription screen's monthly plan identifier.</summary>
    public const string MonthlyProductId = "com.dravobex.bowerbird.pro.monthly";

    /// <summary>The subscription screen's yearly plan identifier.</summary>
    public const string YearlyProductId = "com.dravobex.bowerbird.pro.yearly";

    /// <summary>
    /// A UUID-formatted token: the first 16 bytes of the SHA-256 of
    /// "bowerbird-history:" + <paramref name="groupId"/>, with the version nibble set to 8
    /// and the variant to RFC.
    /// </summary>
    public static string HistoryAccountToken(string groupId)
    {
        // A null group id throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(groupId);

        var name = Encoding.UTF8.GetBytes("bowerbird-history:" + groupId);
        var digest = SHA256.HashData(name);
        // Only the first 16 of the 32 digest bytes are used, which is enough to fill a UUID.
        var bytes = digest.AsSpan(0, 16).ToArray();
        // Replaces the high nibble of byte 6 with 8 and keeps the low nibble.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x80);
        // Sets the top two bits of byte 8 to 10, which is the RFC variant, and keeps the lower
        // six.
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);

        var hex = Convert.ToHexStringLower(bytes);
        // Splits the 32 lowercase hex digits into groups of 8, 4, 4, 4 and 12.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }
}

/// <summary>Binary byte size formatting: <c>1024</c> is <c>1 KB</c>.</summary>
public static class ByteSize
{
    private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

    /// <summary>The rounded binary size, or the bytes line for values under one unit.</summary>
    public static string Format(long bytes)
    {
        if (bytes < 1024)
        {
            // Negative counts are shown as zero bytes.
            return bytes == 1 ? L10n.S("1 byte") : L10n.F("{0} bytes", Math.Max(0, bytes));
        }

        var value = (double)bytes;
        var unit = -1;
        // Divides by 1024 at least once, stepping up a unit while the value stays at 1024 or more.
        // It stops at TB, so larger sizes print as many TB. For example, 1048576 becomes 1 MB.
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < Units.Length - 1);

        // Values of 100 or more print as whole numbers, and smaller ones keep one decimal only
        // when it is non-zero. For example, 1536 prints as 1.5 KB, 2048 as 2 KB and 153600 as 150
        // KB.
        var number = value >= 100
            ? Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : Math.Round(value, 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        return $"{number} {Units[unit]}";
    }
}

/// <summary>
/// The full-storage and over-file-limit messages, worded per plan.
/// </summary>
public static class PlanMessages
{
    /// <summary>The legacy 20 GiB quota, named when neither plan nor quota is known.</summary>
    public const long LegacyQuotaBytes = 20L * 1024 * 1024 * 1024;

    /// <summary>
    /// Shown when a history length needs Pro.
    /// </summary>
    public const string PlanRequired = "Keeping history this long needs Pro.";

    /// <summary>The full-storage message for the group's current plan.</summary>
    public static string StorageFull(GroupPlan? plan, long? quotaBytes)
    {
        // The size appears in parentheses only when a positive quota is known.
        var size = quotaBytes is { } bytes and > 0 ? " (" + ByteSize.Format(bytes) + ")" : "";
        if (plan == GroupPlan.Free) return L10n.F("Storage full on the free plan{0}. Delete items to make room.", size);

        // A nil plan with no quota still names the legacy ceiling.
        if (plan is null && quotaBytes is null)
            return L10n.F("Sync storage is full ({0}).", ByteSize.Format(LegacyQuotaBytes));

        // Covers paid plans, and also a null plan whose quota was given. A quota of zero or less
        // drops the size.
        return L10n.F("Sync storage is full{0}. Delete items to make room.", size);
    }

    /// <summary>The over-file-limit message for the group's current plan.</summary>
    public static string FileTooLarge(GroupPlan? plan, long maxFileBytes) =>
        L10n.F("This file is larger than {0} allows ({1}).",
            plan == GroupPlan.Free ? "the free plan" : "your plan",
            ByteSize.Format(maxFileBytes));
}

/// <summary>
/// The rule that gates Pro products until a sync has reported the group's plan.
/// </summary>
/// <remarks>
/// With no limits the answer is <see cref="ProAccess.Unknown"/>, unless the sync is ready,
/// in which case it is <see cref="ProAccess.Locked"/>.
/// </remarks>
public static class ProAccessRules
{
    /// <summary>The coarse lock answer for one (status, limits) pair.</summary>
    public static ProAccess Of(SyncStatusKind status, GroupLimits? limits) => (status, limits) switch
    {
        (_, { Plan: not GroupPlan.Free }) => ProAccess.Unlocked,
        (_, { Plan: GroupPlan.Free }) => ProAccess.Locked,
        (SyncStatusKind.Synced, null) => ProAccess.Locked,
        _ => ProAccess.Unknown,
    };
}
