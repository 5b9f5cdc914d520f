/*
 * Defines three fixed panel presets from one record: only Strip lays its list out horizontally
 * with PanelFilters.Strip tabs, and only Tray pastes on click.
 */
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>What a history panel shows: which tabs it offers, whether a click pastes the selected
/// item or only selects it, and how it lays its list out.</summary>
internal sealed record PanelKind(bool Vertical, IReadOnlyList<ItemFilter> Tabs, bool ClickPastes)
{
    public static readonly PanelKind Strip = new(Vertical: false, PanelFilters.Strip, ClickPastes: false);
    public static readonly PanelKind Tray = new(Vertical: true, PanelFilters.Panels, ClickPastes: true);
    /// <summary>
    /// Shares Tray's vertical layout and tabs and differs only in that a click selects rather than
    /// pastes.
    /// </summary>
    public static readonly PanelKind Search = new(Vertical: true, PanelFilters.Panels, ClickPastes: false);
}
