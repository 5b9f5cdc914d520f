/*
 * Translates window text from an embedded JSON table chosen by the UI culture's two-letter
 * language. Load fills L10n.Table, but leaves it unchanged for English, for a missing resource and
 * for a malformed file. Apply then walks a built window's logical tree and rewrites each
 * translatable string through L10n.S. An empty table makes Apply return at once, so Load must run
 * first.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Bowerbird.Core;

namespace Bowerbird.UI;

/// <summary>
/// Applies embedded string tables to live windows. English is the source text itself: this class
/// only ever serves another language, and a culture with no table shows the source as written.
/// Load once before constructing a window; call <see cref="Apply"/> right after.
/// </summary>
internal static class Localizer
{
    /// <summary>Loads the table for <paramref name="culture"/>'s language; anything without one is
    /// served in English.</summary>
    public static void Load(CultureInfo? culture = null)
    {
        // Only the two-letter code counts, so fr-CA and fr-FR both look for strings-fr.json.
        var language = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        if (language == "en") return;

        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"strings-{language}.json");
            // With no resource of exactly that name the stream is null, and the table stays as it
            // was.
            if (stream is null) return;
            // A JSON null document gives an empty table rather than null.
            L10n.Table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        }
        catch (JsonException e)
        {
            // A malformed table leaves English in place this launch.
            Log.Error($"strings-{language}.json couldn't be read: {e.Message}");
        }
    }

    /// <summary>Translates a built window's tree: titles, text, headers, content, tooltips, hint
    /// tags and automation names, recursing through the logical tree.</summary>
    public static void Apply(DependencyObject root)
    {
        // Checked on every recursive call; with an empty table nothing can be translated, so the
        // walk stops at once.
        if (L10n.Table.Count == 0) return;
        Translate(root);
        // Logical children can include plain strings; OfType skips anything that isn't a
        // DependencyObject.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            Apply(child);
    }

    static void Translate(DependencyObject element)
    {
        // A switch takes only one arm, so an element gets at most one of these translations; the
        // checks below run independently of it.
        switch (element)
        {
            // Title only when set.
            case Window { Title.Length: > 0 } w:
                w.Title = L10n.S(w.Title);
                break;
            // Single-inline only: setting Text on a multi-run TextBlock would flatten its runs.
            // Not TextBox.Text: that is user input.
            case TextBlock { Inlines.Count: <= 1, Text.Length: > 0 } block:
                block.Text = L10n.S(block.Text);
                break;
            case Run { Text.Length: > 0 } run:
                run.Text = L10n.S(run.Text);
                break;
            case HeaderedContentControl { Header: string h } hc:
                hc.Header = L10n.S(h);
                break;
            case HeaderedItemsControl { Header: string h } hi:
                hi.Header = L10n.S(h);
                break;
        }

        // Only string content is translated; an element used as content is reached through the
        // tree walk instead.
        if (element is ContentControl { Content: string c } cc)
            cc.Content = L10n.S(c);

        if (element is FrameworkElement { ToolTip: string t } fe)
            fe.ToolTip = L10n.S(t);

        if (element is TextBox { Tag: string tag } tb)
            tb.Tag = L10n.S(tag);

        // Automation names get the same pass as the visible text.
        if (AutomationProperties.GetName(element) is { Length: > 0 } n)
            AutomationProperties.SetName(element, L10n.S(n));
    }
}
