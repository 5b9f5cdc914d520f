/*
 * Composes a card's spoken accessibility name in the form "<kind> from <source>: <content>,
 * <relative time>", with ", pinned" added for pinned clips. The source phrase depends on whether
 * the clip is local or remote, and the content depends on its kind.
 */
namespace Bowerbird.Logic;

using Bowerbird.Core;

/// <summary>Card derivations. Mirrors Mac's CardItemView.accessibilitySummary.</summary>
public static class CardText {
    /// <summary>The plain-text card's preview length, matching Mac's clipPreview limit.</summary>
    private const int PreviewLength = 80;

    /// <summary>The card's text content, as VoiceOver announces it. Mirrors Mac's CardItemView.accessibilitySummary.</summary>
    public static string AutomationName(ClipItem item, DateTimeOffset now) {
        string source;
        if (!item.IsRemote) {
            // Local fallbacks are lowercase because they follow the word "from".
            source = item.App ?? (item.Kind == ItemKind.File ? L10n.S("this PC") : L10n.S("an unknown app"));
        } else if (item.App is { } app) {
            // Remote clips name the device and add the app in parentheses when it is known.
            source = $"{item.Device} ({app})";
        } else {
            source = item.Device;
        }

        string content;
        switch (item.Kind) {
        case ItemKind.Text:
            // ItemText.Preview has already turned tabs into spaces and line breaks into "\n", so
            // splitting on those two characters flattens the text to one line before it is
            // shortened.
            content = Shorten(string.Join(' ', ItemText.Preview(item.Text ?? "").Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries)));
            break;
        case ItemKind.Image:
            // Images are described by their pixel size. The content is empty when the clip has no
            // image info.
            content = ItemText.Detail(item) ?? "";
            break;
        case ItemKind.File when item.File is { } file:
            content = $"{file.Name}, {FileText.Size(file.Bytes)}";
            break;
        case ItemKind.File:
            content = "";
            break;
        default:
            content = L10n.S("update Bowerbird to see it");
            break;
        }

        string text = L10n.F("{0} from {1}", ItemText.KindLabel(item), source);
        if (content.Length > 0) text += ": " + content;
        text += ", " + RelativeTime.Format(item.SortAt, now);
        return item.Pinned ? text + L10n.S(", pinned") : text;
    }

    private static string Shorten(string text) {
        // Same cut rule as RowText.OneLine but at 80: a 100-character string becomes its first 79
        // characters, trimmed, plus "…".
        return text.Length <= PreviewLength ? text : text[..(PreviewLength - 1)].TrimEnd() + "…";
    }
}
