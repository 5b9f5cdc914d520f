/*
 * Hosts the search panel. The constructor passes the XAML parts into the shared InkPanelWindow
 * setup as PanelKind.Search, attaches the preview to the store and wires the four action buttons.
 * Selection changes send the selected card to the preview and refresh the buttons, and hiding
 * clears the preview. Store changes from anywhere are marshalled to the UI thread and refresh the
 * buttons while the window is shown.
 */
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// Search window: a panel of its own — search box, filter tabs, list and a
/// preview pane for the selected row.
/// </summary>
internal sealed partial class SearchWindow : InkPanelWindow
{
    private readonly IStripActions _actions;

    public SearchWindow(StripModel model, AppModel app, AppIconCache icons, IStripActions actions)
    {
        _actions = actions;
        // This must run first, because the named parts passed to Initialize and to Preview are
        // created here.
        InitializeComponent();
        Localizer.Apply(this);
        Initialize(model, app, icons, actions, PanelKind.Search, new InkPanelParts(
            Rows, Search, TabAll, TabPinned, TabImages, TabFiles,
            Empty, EmptyGlyph, EmptyTitle, EmptySubtitle,
            DropHint, DropHintCaption));
        Preview.Attach(app.Store, actions);
        // The window is one instance kept hidden;
        // its preview must not show a previous session's row at next open.
        Preview.Clear();

        PinButton.Click += (_, _) => { Run(StripCommand.TogglePin); FocusSearch(); };
        // Lock applies only to a pinned item, so the click does nothing otherwise; this matches
        // LockButton being disabled.
        LockButton.Click += (_, _) => { if (ItemForAction() is { Pinned: true } item) _actions.ToggleLock(item); FocusSearch(); };
        SaveButton.Click += (_, _) => { if (ItemForAction() is { } item) _actions.SaveAs(item); };
        DeleteButton.Click += (_, _) => { Run(StripCommand.Delete); FocusSearch(); };

        // Pin/Lock/Delete alters/disappears a selected row: another screen legitimately
        // pinning or evicting it must still fix own buttons.
        app.Store.Changed += (_, _) => Dispatcher.InvokeAsync(() => { if (IsShown) UpdateButtons(); });
        UpdateButtons();
    }

    protected override (PixelRect Rect, double Scale) Place()
    {
        var monitor = Screens.CursorMonitor();
        // A 760 by 460 panel centred on the monitor under the cursor, along with that monitor's
        // scale.
        return (PanelPlacement.Centered(monitor, 760, 460), monitor.Scale);
    }

    protected override void OnSelectionChanged()
    {
        var selected = Model.SelectedId;
        // Passes null when nothing is selected or the id has no card, which makes the preview
        // clear itself.
        Preview.Show(selected is not null && Behavior.TryGetCard(selected, out var card) ? card : null, DateTimeOffset.UtcNow);
        UpdateButtons();
    }

    protected override void OnHidden() => Preview.Clear();

    /// <summary>
    /// Buttons are disabled instead of hidden, and say what a click would do.
    /// </summary>
    private void UpdateButtons()
    {
        var item = Model.SelectedItem;
        PinButton.IsEnabled = DeleteButton.IsEnabled = item is not null;
        PinButton.Content = item?.Pinned == true ? L10n.S("Unpin") : L10n.S("Pin");

        // Locked is read from the store's pin preferences and counts only for a pinned item.
        var locked = item is { Pinned: true } && App.Store.PinPrefs.Locked.ContainsKey(item.Id);
        LockButton.IsEnabled = item is { Pinned: true };
        LockButton.Content = locked ? L10n.S("Unlock") : L10n.S("Lock");

        SaveButton.IsEnabled = item is { Kind: ItemKind.Text or ItemKind.Image or ItemKind.File };
    }
}
