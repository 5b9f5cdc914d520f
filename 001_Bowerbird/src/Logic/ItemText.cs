/*
 * Turns a clip's raw text into display strings: a whitespace-tidied preview, a check that the
 * whole text is one web address, a character count, a kind label and a row detail. KindLabel uses
 * IsLink to tell links from plain text. Detail chooses by kind between CharacterCount, the image's
 * pixel size and FileText.Size.
 */
namespace Bowerbird.Logic;

using System.Globalization;
using Bowerbird.Core;

/// <summary>How items present their text. Mirrors Mac's ClipItemText.</summary>
public static class ItemText {
    /// <summary>Detail-pane text, with tidied whitespace. The full text is shown, whatever its length.</summary>
    public static string Preview(string text) {
        // CRLF has to be replaced before a lone CR, or each "\r\n" would turn into two newlines.
        // The loop below then cuts runs of three or more newlines down to one blank line, so five
        // newlines become two.
        string cleaned = text.Trim()
                             .Replace("\t", "    ")
                             .Replace("\r\n", "\n")
                             .Replace('\r', '\n');
        while (cleaned.Contains("\n\n\n")) cleaned = cleaned.Replace("\n\n\n", "\n\n");
        return cleaned;
    }

    /// <summary>True when a text clip's whole content is an http(s) address.</summary>
    public static bool IsLink(string text) {
        string trimmed = text.Trim();
        // Empty text and text of 2048 or more characters are rejected before any parsing.
        if (trimmed.Length == 0 || trimmed.Length >= 2_048) return false;
        // Whitespace anywhere inside means the text is prose rather than a single address.
        if (trimmed.Any(char.IsWhiteSpace)) return false;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.Host.Length > 0;
    }

    /// <summary>The text's character count, or null when the clip has no text.</summary>
    public static string? CharacterCount(ClipItem item) {
        string? text = item.Text;
        if (text is null) return null;
        // Truncated text gets the localised label instead of a number.
        if (item.IsTextTruncated) return L10n.S("Long text");
        // Counts text elements, not UTF-16 units, so a letter with a combining mark counts as one
        // character.
        int count = new System.Globalization.StringInfo(text).LengthInTextElements;
        // The en-US culture fixes the group separator whatever the user's culture is, so 12345
        // becomes "12,345".
        string formatted = count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        // Exactly 1 gives the singular form. These words are not passed through L10n.
        return count == 1 ? "1 character" : $"{formatted} characters";
    }

    /// <summary>The kind label the accessibility summary uses.</summary>
    public static string KindLabel(ClipItem item) => item.Kind switch {
        ItemKind.Text => IsLink(item.Text ?? "") ? L10n.S("Link") : L10n.S("Text"),
        ItemKind.Image => L10n.S("Image"),
        ItemKind.File => L10n.S("File"),
        _ => L10n.S("Unsupported item"),
    };

    /// <summary>The row's trailing detail text, or null when the kind has none.</summary>
    public static string? Detail(ClipItem item) => item.Kind switch {
        ItemKind.Text => CharacterCount(item),
        ItemKind.Image when item.Image is { } info => $"{info.Width} × {info.Height}",
        ItemKind.File when item.File is { } info => FileText.Size(info.Bytes),
        _ => null,
    };
}
