/*
 * Translates the retention choices to and from short wire strings, day counts, millisecond periods
 * and localized labels. Wire and Parse are inverses for the five values, and Parse matches
 * case-sensitively, so "7D" gives null. Days and PeriodMs both treat Auto as 180 days.
 */
using System.Collections.Generic;

namespace Bowerbird.Core;

/// <summary>The retention periods that the user can choose in the UI.</summary>
/// <remarks>
/// The order of <c>All</c> is the display order in the UI.
/// </remarks>
public static class KeepHistoryValues
{
    /// <summary>The default retention: Auto.</summary>
    public const KeepHistory Default = KeepHistory.Auto;

    // The explanatory text for Auto.
    public const string Explanation =
        "Auto keeps up to 180 days and removes the oldest items when your history gets large. " +
        "Pinned items are always kept.";

    /// <summary>
    /// Any value not listed, including Auto, is written as "auto". PeriodMs multiplies by a long
    /// literal because the results overflow an int: 30 days is 30 × 86,400,000 = 2,592,000,000 ms,
    /// and 180 days is 15,552,000,000 ms.
    /// </summary>
    public static string Wire(this KeepHistory value) => value switch
    {
        KeepHistory.Days7 => "7d",
        KeepHistory.Days30 => "30d",
        KeepHistory.Days90 => "90d",
        KeepHistory.Days180 => "180d",
        _ => "auto",
    };

    /// <summary>It accepts only the five listed strings. Anything else is null.</summary>
    public static KeepHistory? Parse(string? wire) => wire switch
    {
        "7d" => KeepHistory.Days7,
        "30d" => KeepHistory.Days30,
        "90d" => KeepHistory.Days90,
        "180d" => KeepHistory.Days180,
        "auto" => KeepHistory.Auto,
        _ => null,
    };

    /// <summary>The retention period in days. Auto counts as 180.</summary>
    public static int Days(this KeepHistory value) => value switch
    {
        KeepHistory.Days7 => 7,
        KeepHistory.Days30 => 30,
        KeepHistory.Days90 => 90,
        _ => 180,
    };

    /// <summary>The retention period in milliseconds.</summary>
    public static long PeriodMs(this KeepHistory value) => value.Days() * 86_400_000L;

    /// <summary>The choice of the pop-up menu in settings. Localized.</summary>
    public static string Label(this KeepHistory value) => value switch
    {
        KeepHistory.Auto => L10n.S("Auto (recommended)"),
        _ => L10n.F("{0} days", value.Days()),
    };

    /// <summary>The choices in the display order(the order of the pop-up items of the settings UI).</summary>
    public static IReadOnlyList<KeepHistory> All { get; } =
    [
        KeepHistory.Days7,
        KeepHistory.Days30,
        KeepHistory.Days90,
        KeepHistory.Days180,
        KeepHistory.Auto,
    ];
}
