/*
 * Picks the text a paste, copy or save writes: the item's whole text, never the shortened preview
 * a list row holds.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

public static class PasteText
{
    /// <param name="listed">The item as the list loaded it, its text possibly shortened.</param>
    /// <param name="full">The item read on its own from the store, or null when that read failed.</param>
    /// <returns>The whole text, or null when it isn't at hand or the item is deleted.</returns>
    public static string? Resolve(ClipItem listed, ClipItem? full)
    {
        if (full is { IsDeleted: true }) return null;
        if (full is { Text: { } text, IsTextTruncated: false }) return text;
        return listed.IsTextTruncated ? null : listed.Text;
    }
}
