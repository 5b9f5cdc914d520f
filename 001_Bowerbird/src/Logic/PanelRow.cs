/*
 * Turns loaded items into the flat row list the panel draws. Item rows hold an index into the
 * input list, and header rows split it into sections. Build puts an optional Pinned header and the
 * leading pinned items first. It then walks the rest, asking Timeline.SectionOf for each item's
 * title and adding a header only when that title differs from the previous item's, so sections
 * come out contiguous only if the input is already in browse order.
 */
namespace Bowerbird.Logic;

using Bowerbird.Core;

/// <summary>One row of the panel's list — a section header or an item.</summary>
public abstract record PanelRow
{
    /// <summary>A section header row.</summary>
    public sealed record Header(string Title, bool ShowAllPinned = false) : PanelRow;

    /// <summary>
    /// Index is the item's position in the list passed to Build, not an identifier.
    /// </summary>
    public sealed record Item(int Index) : PanelRow;
}

/// <summary>Builds that list from loaded items. Pinned items get their own leading
/// block; the rest follow the browse order, grouped into dated sections.</summary>
public static class PanelRows
{
    public const string PinnedTitle = "Pinned";

    /// <param name="items">Newest-first, pinned first — count is <paramref name="pinnedLead"/>.</param>
    /// <param name="time">Which timestamp each item is dated by in this view.</param>
    /// <param name="pinnedLead">How many leading items are pinned.</param>
    /// <param name="filter">The view's filter — a Pinned view is already only pinned
    /// items, so it gets no sections.</param>
    public static IReadOnlyList<PanelRow> Build<T>(
        IReadOnlyList<T> items,
        Func<T, DateTimeOffset> time,
        int pinnedLead,
        ItemFilter filter,
        DateTimeOffset now,
        TimeZoneInfo zone,
        DayOfWeek firstDayOfWeek)
    {
        var rows = new List<PanelRow>(items.Count + 8);

        if (filter == ItemFilter.Pinned)
        {
            for (var i = 0; i < items.Count; i++) rows.Add(new PanelRow.Item(i));
            return rows;
        }

        // Clamping keeps a stale or negative count inside the list; e.g. pinnedLead 5 with 3 items
        // pins all 3 and leaves no dated rows.
        var lead = Math.Clamp(pinnedLead, 0, items.Count);
        if (lead > 0)
        {
            rows.Add(new PanelRow.Header(PinnedTitle, ShowAllPinned: true));
            for (var i = 0; i < lead; i++) rows.Add(new PanelRow.Item(i));
        }

        string? currentSection = null;
        for (var i = lead; i < items.Count; i++)
        {
            var section = Timeline.SectionOf(time(items[i]), now, zone, firstDayOfWeek);
            if (section != currentSection)
            {
                rows.Add(new PanelRow.Header(section));
                currentSection = section;
            }
            rows.Add(new PanelRow.Item(i));
        }

        return rows;
    }
}
