// The bowerbird:// scheme dispatcher.
//
// An unknown host parses to null, so a typo in a hand-written deep link
// fails silently, like any other unknown verb.

using Bowerbird.Core;

namespace Bowerbird.Logic;

public abstract record DeepLink
{
    public static DeepLink? Parse(string? url, bool allowTestHooks)
    {
        // The string is trimmed before parsing, and a null, relative or unparseable string returns
        // null before the scheme check runs.
        if (url == null || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
        if (!string.Equals(uri.Scheme, "bowerbird", StringComparison.OrdinalIgnoreCase)) return null;

        // The query is parsed once and shared by the local functions below, and keys absent from
        // it read as null.
        var query = QueryString.Parse(uri.Query);
        // A missing or non-integer value gives null, which the item verbs turn into 1 with "?? 1",
        // so "n=abc" and no n both give 1; zero or negative numbers pass through unchecked.
        int? Number(string name) => int.TryParse(query.GetValueOrDefault(name), out var n) ? n : null;
        // Unrecognized keys are ignored.
        PanelOptions Options() => new(
            query.GetValueOrDefault("filter"),
            query.GetValueOrDefault("q"),
            Number("select"),
            query.GetValueOrDefault("cmd") == "1",
            query.GetValueOrDefault("drophint") == "1");

        // The host is lowercased so "JOIN" and "join" match, but query values below are compared
        // case-sensitively.
        switch (uri.Host.ToLowerInvariant())
        {
            // A missing code becomes an empty string rather than null, and auto-confirm needs both
            // test hooks and confirm=1, so a link without test hooks never auto-confirms.
            case "join": return new Join(query.GetValueOrDefault("code") ?? "",
                allowTestHooks && query.GetValueOrDefault("confirm") == "1");
            case "settings": return new Settings();
            // The code read from the URI itself wins, and the normalized "code" query value is
            // used only when FromUri returns null.
            case "invite": return new Invite(
                InviteCode.FromUri(uri) ?? InviteCode.Normalize(query.GetValueOrDefault("code")));
            // The rest are test hooks, parsed only when allowTestHooks is set.
            default: if (!allowTestHooks) return null; break;
        }
        // Flags such as cmd, drophint and confirm are true only for the exact text "1", so "true"
        // reads as false. Verbs whose required value fails to parse (layout, drop with an empty
        // path, file with an unknown action, keep-history, age) yield null instead of a default.
        return uri.Host.ToLowerInvariant() switch
        {
            "panel" or "open" => new Panel(Options()),
            "tray" => new Tray(Options()),
            "layout" => PanelLayouts.Parse(query.GetValueOrDefault("mode")) is { } l ? new Layout(l) : null,
            "onboarding" => new Onboarding(query.GetValueOrDefault("step") == "created"),
            "paste" => new Item(ItemAction.Paste, Number("n") ?? 1),
            "copy" => new Item(ItemAction.Copy, Number("n") ?? 1),
            "pin" => new Item(ItemAction.Pin, Number("n") ?? 1),
            "delete" => new Item(ItemAction.Delete, Number("n") ?? 1),
            "undo" => new Undo(),
            "close" => new Close(),
            "wake" => new Wake(),
            "clear-history" => new ClearHistory(query.GetValueOrDefault("confirm") == "1"),
            "menu" => new Menu(),
            "screenshot" => new Screenshot(query.GetValueOrDefault("target") ?? "strip",
                query.GetValueOrDefault("out") ?? ""),
            "dump" => new Dump(query.GetValueOrDefault("out") ?? ""),
            "quit" => new Quit(),
            "theme" => new Theme(query.GetValueOrDefault("mode") ?? "system"),
            "dialog" => new AnswerDialog(query.GetValueOrDefault("answer") == "confirm"),
            "drop" => query.GetValueOrDefault("path") is { Length: > 0 } path ? new Drop(path) : null,
            "file" => ParseFileAction(query.GetValueOrDefault("action")) is { } fa
                ? new FileCommand(fa, Number("n") ?? 1, query.GetValueOrDefault("id")) : null,
            "keep-history" => KeepHistoryValues.Parse(query.GetValueOrDefault("value")) is { } kh
                ? new KeepHistorySetting(kh) : null,
            "age" => double.TryParse(query.GetValueOrDefault("days"),
                              System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out var days) && days >= 0
                ? new Age(Number("n") ?? 1, query.GetValueOrDefault("id"), days) : null,
            _ => null,
        };
    }

    /// <summary>
    /// Matching is exact, so "Open" gives null and the whole file link then parses to null.
    /// </summary>
    private static FileAction? ParseFileAction(string? raw) => raw switch
    {
        "open" => FileAction.Open,
        "download" => FileAction.Download,
        "reveal" => FileAction.Reveal,
        "save" => FileAction.Save,
        "copy" => FileAction.Copy,
        _ => null,
    };

    public sealed record Join(string Code, bool AutoConfirm) : DeepLink;
    public sealed record Settings : DeepLink;
    public sealed record Invite(string? Code) : DeepLink;
    public sealed record Panel(PanelOptions Options) : DeepLink;
    public sealed record Tray(PanelOptions Options) : DeepLink;
    public sealed record Layout(PanelLayout Value) : DeepLink;
    public sealed record Onboarding(bool CreatedStep) : DeepLink;
    public sealed record Item(ItemAction Action, int Number) : DeepLink;
    public sealed record Undo : DeepLink;
    public sealed record Close : DeepLink;
    public sealed record Wake : DeepLink;
    public sealed record ClearHistory(bool AutoConfirm) : DeepLink;
    public sealed record Menu : DeepLink;
    /// <summary>
    /// Target defaults to "strip" and Out to an empty string when their query keys are absent.
    /// </summary>
    public sealed record Screenshot(string Target, string Out) : DeepLink;
    public sealed record Dump(string Out) : DeepLink;
    // Dialog: test hook; `?answer=confirm` confirms, an absent or any other
    // answer cancels.
    //
    // Age: test hook; `days` is parsed with the invariant culture and must
    // not be negative.
    public sealed record AnswerDialog(bool Confirm) : DeepLink;
    public sealed record Drop(string Path) : DeepLink;
    /// <summary>
    /// Number defaults to 1 as for Item, and Id stays null when the id key is absent.
    /// </summary>
    public sealed record FileCommand(FileAction Action, int Number, string? Id) : DeepLink;
    public sealed record KeepHistorySetting(KeepHistory Value) : DeepLink;
    public sealed record Age(int Number, string? Id, double Days) : DeepLink;
    /// <summary>
    /// Mode defaults to "system" and is passed through without validation.
    /// </summary>
    public sealed record Theme(string Mode) : DeepLink;
    public sealed record Quit : DeepLink;
};
