/*
 * Builds the two lines of a list row: a capped single-line preview, and a meta line of source,
 * relative time and the ItemText detail, joined by " · ".
 */
namespace Bowerbird.Logic;

using Bowerbird.Core;

/// <summary>Row text derivations. Mirrors Mac's RowLayout plus the source and meta helpers in ClipListView.</summary>
public static class RowText {
    /// <summary>The preview's length cap, so very long text clips don't cost much per row.</summary>
    public const int MaxLength = 160;

    /// <summary>Single-lines the text, in a single pass, with its length capped. It must keep up with the strip while resizing.</summary>
    public static string OneLine(string text) {
        // Empty entries are dropped, so any run of these five whitespace characters becomes one
        // space and leading or trailing whitespace disappears. Other Unicode whitespace stays
        // inside words.
        string[] words = text.Split([' ', '\t', '\r', '\n', '\u00A0'], StringSplitOptions.RemoveEmptyEntries);
        string joined = string.Join(' ', words);
        // A 200-character joined string keeps its first 159 characters, trims trailing spaces and
        // adds "…", so the result is never longer than 160.
        return joined.Length <= MaxLength
            ? joined
            : joined[..(MaxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>A clip's single-line preview.</summary>
    public static string Preview(ClipItem item) => item.Kind switch {
        ItemKind.Text => OneLine(item.Text ?? ""),
        ItemKind.File => item.File?.Name ?? L10n.S("File"),
        ItemKind.Image when item.Image is { } info => L10n.F("Image {0} × {1}", info.Width, info.Height),
        ItemKind.Image => L10n.S("Image"),
        _ => L10n.S("Unsupported item"),
    };

    /// <summary>Where a clip came from, without the relative time. Mirrors Mac's ClipItem.source.</summary>
    public static string Source(ClipItem item) {
        if (item.IsRemote) {
            // Remote clips name the device, or a generic phrase when the device name is empty.
            return item.Device.Length > 0 ? item.Device : L10n.S("Another device");
        }
        // Local clips name the app. Without an app, files say "This PC" and every other kind says
        // "Unknown app".
        return item.App ?? (item.Kind == ItemKind.File ? L10n.S("This PC") : L10n.S("Unknown app"));
    }

    /// <summary>The meta line under a row's preview. Mirrors Mac's ClipListView.metaText.</summary>
    public static string Meta(ClipItem item, DateTimeOffset now) {
        // For remote clips with a known app, the app goes in parentheses after the device, as in
        // "Phone (Notes)". For local clips Source already is the app, so it is not repeated.
        var parts = new List<string> {
            item.IsRemote && item.App != null ? $"{Source(item)} ({item.App})" : Source(item),
            RelativeTime.Format(item.SortAt, now),
        };
        // The detail is added only when ItemText.Detail returns one, for example "Phone (Notes) ·
        // <time> · 12 characters".
        if (ItemText.Detail(item) is { } detail) parts.Add(detail);
        return string.Join(" · ", parts);
    }
}
