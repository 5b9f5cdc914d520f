/*
 * Labels the pinned tab, showing the count only when it is above zero.
 */
namespace Bowerbird.Logic;

using Bowerbird.Core;

/// <summary>The pinned tab's label. Mirrors Mac's ClipBrowserView.pinnedTabLabel.</summary>
public static class PinnedTab {
    public static string Label(int count) => count > 0 ? L10n.F("Pinned {0}", count) : L10n.S("Pinned");
}
