/*
 * Supplies the delete-all dialog's title, count phrase and completion status for each kind. Every
 * kind other than Image and File uses the text wording, and the singular form is used only when
 * the count is exactly 1.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>Delete-all dialog text. Mirrors Mac's ClipListView.kindNoun, countText and the
/// alert text in deleteAllItems.</summary>
public static class DeleteText {
    /// <summary>The dialog title for deleting all clips of one kind. Mirrors Mac's kindNoun.</summary>
    public static string Title(ItemKind kind) => kind switch {
        ItemKind.Image => L10n.S("Delete all images"),
        ItemKind.File => L10n.S("Delete all files"),
        _ => L10n.S("Delete all text"),
    };

    /// <summary>The pluralized "N text clips"/"N images"/"N files" phrase for a kind. Mirrors Mac's countText.</summary>
    public static string Count(int count, ItemKind kind) => kind switch {
        ItemKind.Image => count == 1 ? L10n.S("1 image") : L10n.F("{0} images", count),
        ItemKind.File => count == 1 ? L10n.S("1 file") : L10n.F("{0} files", count),
        _ => count == 1 ? L10n.S("1 text clip") : L10n.F("{0} text clips", count),
    };

    /// <summary>The capitalized completion status. Mirrors Mac's "%@ removed" status.</summary>
    public static string Removed(int count, ItemKind kind) {
        // Reuses the count phrase, so Removed(3, ItemKind.File) becomes "3 files removed".
        string n = Count(count, kind);
        // Only the first character is uppercased. The word " removed" is not localised.
        return char.ToUpperInvariant(n[0]) + n[1..] + " removed";
    }
}
