/*
 * Suggests a file name and a WPF save-dialog filter for a clip, with the extension chosen by kind.
 * Text clips are named from their own words via RowText.OneLine, cleaned and cut to 40 characters.
 */
namespace Bowerbird.Logic;

using System.Linq;
using Bowerbird.Core;

/// <summary>The Save dialog's suggested name and type list. Mirrors Mac's ClipListView.exportSuggestion.</summary>
public static class SaveAsText {
    /// <summary>The suggested file name and the WPF filter ("Text|ext").</summary>
    public static (string FileName, string Filter) For(ClipItem item) {
        switch (item.Kind) {
        case ItemKind.Image:
            string name = ImageName(item);
            // Only a JPEG format gets ".jpg". Any other format, or a missing one, falls back to
            // PNG.
            return item.Image?.Format == ImageFormat.Jpeg
                ? (name + ".jpg", L10n.S("JPEG image (*.jpg)|*.jpg"))
                : (name + ".png", L10n.S("PNG image (*.png)|*.png"));
        case ItemKind.File:
            // File clips keep their own name and offer every file type.
            return (item.File?.Name ?? L10n.S("File"), L10n.S("All files (*.*)|*.*"));
        default:
            return (TextName(item.Text ?? "") + ".txt", L10n.S("Text (*.txt)|*.txt"));
        }
    }

    /// <summary>
    /// Gives names such as "Image 800x600" with a plain x, unlike the × in row previews.
    /// </summary>
    private static string ImageName(ClipItem item) {
        return item.Image is { } info
            ? L10n.F("Image {0}x{1}", info.Width, info.Height)
            : L10n.S("Image");
    }

    private static string TextName(string text) {
        // A title-like name from the single-lined text, without the characters Windows forbids in file names.
        char[] invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
        // Drops the forbidden and control characters, trims, and strips trailing dots. OneLine
        // never returns null, so in practice this test only checks the length.
        string firstLine = RowText.OneLine(text) is { } line && line.Length > 0
            ? new string(line.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.')
            : "";
        // The cut to 40 can leave a space or dot at the end, so both are trimmed again.
        if (firstLine.Length > 40) firstLine = firstLine[..40].TrimEnd().TrimEnd('.');
        // When nothing usable is left, as with the text "???", the name falls back to "Text",
        // giving "Text.txt".
        return firstLine.Length == 0 ? L10n.S("Text") : firstLine;
    }
}
