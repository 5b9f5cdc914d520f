/*
 * Chooses the title and message for an empty list from the active filter and the search text.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>Empty list state copy. Mirrors Mac's ItemFilter.emptyTitle and ItemFilter.emptyMessage.</summary>
public static class EmptyState {
    /// <summary>The title and message for a clear empty list state. Mirrors Mac's StatusLayout.</summary>
    public static (string Title, string Message) For(ItemFilter filter, string search) {
        // Any non-empty search wins over the filter, and the message quotes the search term back
        // to the user.
        if (search.Length > 0) return (L10n.F("No matches for “{0}”", search),
            L10n.S("Search looks through text, app names and devices."));
        // Pinned, Images and Files have their own wording. Every other filter gets the general
        // first-run message.
        return filter switch {
            ItemFilter.Pinned => (L10n.S("No pinned items"), L10n.S("Pin an item with Ctrl+P to keep it forever.")),
            ItemFilter.Images => (L10n.S("No images yet"), L10n.S("Copied images and screenshots show up here.")),
            ItemFilter.Files => (L10n.S("No files yet"), L10n.S("Copied or dropped files show up here.")),
            _ => (L10n.S("Nothing copied yet"), L10n.S("Copy something and it appears here, on all your devices.")),
        };
    }
}
