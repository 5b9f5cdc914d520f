/*
 * Keeps a WPF panel's card collection in step with the model's items and connects the window's
 * keyboard, mouse, drag-and-drop and activation events to the model and the supplied actions. A
 * key is turned into a KeyPress by Map, the router turns it into a StripRoute, and Execute applies
 * that route. A press on a card is held in the press fields until it is released, which pastes or
 * copies, or until it moves past the drag distance, which starts a file drag; that drag may first
 * wait on a download through a polling timer. When the window is deactivated, the panel either
 * hides at once or starts a 40 ms watch timer that keeps asking the dismissal object until it says
 * to hide or stops watching. Hiding stops both timers and clears any half-finished press, drag and
 * Ctrl-held state.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>Behaviour shared by every strip built from an app model: the card collection that mirrors
/// the list, keyboard routing, clicking a card, dragging one out, dropping files in, the right-click
/// menu and dismiss-when-unused. Everything per-kind is supplied.</summary>
internal sealed class PanelBehavior
{
    /// <summary>The cards the list binds to, one per item, kept in order by SyncCards.</summary>
    public ObservableCollection<CardViewModel> Cards { get; } = new();

    private readonly Window _window;
    private readonly StripModel _model;
    private readonly AppModel _app;
    private readonly AppIconCache _icons;
    private readonly IStripActions _actions;
    private readonly ListBox _list;
    private readonly TextBox _search;
    private readonly FrameworkElement? _dropHint;
    private readonly PanelKind _kind;
    private readonly StripKeyRouter _router = new();
    private readonly StripDismissal _dismissal = new();
    /// <summary>
    /// Maps each item id to the card object in Cards. SyncCards keeps the two in step, so
    /// TryGetCard, TransferChanged and RevealSelected all reach the same instance the list shows.
    /// </summary>
    private readonly Dictionary<string, CardViewModel> _cardsById = new();
    /// <summary>
    /// Supplied by the owner: dismissal asks _isShown before acting and calls _hide to close the
    /// panel.
    /// </summary>
    private readonly Func<bool> _isShown;
    private readonly Action _hide;
    /// <summary>
    /// Rebuilt from the window on each read and used only for the cursor-over-window checks.
    /// </summary>
    private nint Handle => new System.Windows.Interop.WindowInteropHelper(_window).Handle;

    public PanelBehavior(
        Window window, StripModel model, AppModel app, AppIconCache icons, IStripActions actions,
        ListBox list, TextBox search, FrameworkElement? dropHint, PanelKind kind,
        Func<bool> isShown, Action hide)
    {
        _window = window;
        _model = model;
        _app = app;
        _icons = icons;
        _actions = actions;
        _list = list;
        _search = search;
        _dropHint = dropHint;
        _kind = kind;
        _isShown = isShown;
        _hide = hide;

        // Cards that already exist are updated here when the sync code changes; cards created
        // later read the current value in SyncCards.
        _app.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppModel.SyncCode))
                foreach (var card in Cards) card.SyncConfigured = _app.SyncCode is not null;
        };
        // Transfer changes for ids that have no card are ignored.
        _app.TransferChanged += id =>
        {
            if (_cardsById.TryGetValue(id, out var card)) card.Transfer = _app.Engine.Transfer(id);
        };
        window.PreviewKeyDown += OnPreviewKeyDown;
        // Key-up recomputes the Ctrl state, so releasing Ctrl hides the shortcut badges.
        window.PreviewKeyUp += (_, _) => UpdateCommandHeld();
        window.Deactivated += (_, _) => OnDeactivated();
        window.Activated += (_, _) => { _dismissal.Activated(); _watch?.Stop(); };
        list.PreviewMouseLeftButtonDown += OnCardMouseDown;
        list.PreviewMouseLeftButtonUp += OnCardMouseUp;
        list.PreviewMouseMove += OnCardMouseMove;
        list.PreviewMouseRightButtonUp += OnCardRightClick;
        window.AllowDrop = true;
        window.PreviewDragEnter += OnDragOver;
        window.PreviewDragOver += OnDragOver;
        window.PreviewDragLeave += OnDragLeave;
        window.PreviewDrop += OnDrop;
        // Created stopped; only OnDeactivated starts it, and activation, Hiding or WatchTick stop
        // it again.
        _watch = new DispatcherTimer(DispatcherPriority.Input, window.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(40) };
        _watch.Tick += (_, _) => WatchTick();
    }

    /// <summary>The card behind an id, for callers that update one card's state outside a refresh.</summary>
    public bool TryGetCard(string id, out CardViewModel card) => _cardsById.TryGetValue(id, out card!);

    /// <summary>
    /// Only the key router needs resetting here, because Hiding already cleared the press, drag and
    /// dismissal state.
    /// </summary>
    public void Showing() => _router.Reset();

    /// <summary>
    /// Clears everything a gesture can leave behind, so the next show starts with no pending drag,
    /// no hint overlay and no badges from a Ctrl held while hiding.
    /// </summary>
    public void Hiding()
    {
        _watch.Stop();
        _dismissal.Reset();
        _pendingDrag?.Stop();
        _pendingDrag = null;
        _pressCard = null;
        if (_dropHint is not null) _dropHint.Visibility = Visibility.Collapsed;
        _model.CommandHeld = false;
    }

    public void FocusSearch()
    {
        _search.Focus();
        // Focus sets logical focus and Keyboard.Focus moves keyboard focus; the caret then goes to
        // the end so typed text is appended.
        Keyboard.Focus(_search);
        _search.CaretIndex = _search.Text.Length;
    }

    /// <summary>The card list is mutated in place to match the items rather than rebuilt.</summary>
    public void SyncCards()
    {
        var items = _model.Items;
        var prefs = _app.Store.PinPrefs;
        // Stale cards are removed first, walking backward so RemoveAt never shifts a card that has
        // not yet been checked.
        var ids   = new HashSet<string>(items.Select(i => i.Id));
        for (int i = Cards.Count - 1; i >= 0; i--)
            if (!ids.Contains(Cards[i].Id)) { _cardsById.Remove(Cards[i].Id); Cards.RemoveAt(i); }
        // Once stale cards are gone, slots 0..i-1 already hold items 0..i-1, so each Move or
        // Insert only disturbs later slots. Example: cards [A,B,C], items [C,A]: B is removed,
        // giving [A,C]; at i=0, C moves from 1 to 0, giving [C,A]; at i=1, A is already in place.
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (_cardsById.TryGetValue(item.Id, out var card))
            {
                card.Update(item);
                int from = Cards.IndexOf(card);
                if (from != i) Cards.Move(from, i);
            }
            else
            {
                card = new CardViewModel(item, _icons)
                {
                    ShowsShortcut    = _model.CommandHeld,
                    SyncConfigured   = _app.SyncCode is not null,
                    Transfer         = item.Kind == ItemKind.File ? _app.Engine.Transfer(item.Id) : null,
                };
                _cardsById[item.Id] = card;
                Cards.Insert(i, card);
            }
            // Index is rewritten for every card because removals and moves shift positions. A card
            // counts as locked only if it is pinned and also has an entry in the lock map.
            card.Index    = i;
            card.IsLocked = item.Pinned && prefs.Locked.ContainsKey(item.Id);
        }
        // Selection is applied again over the whole list, so newly inserted cards reflect the
        // model's SelectedId.
        UpdateSelection();
    }

    public void UpdateSelection()
    {
        foreach (var card in Cards) card.IsSelected = card.Id == _model.SelectedId;
    }

    /// <summary>Switch every card's corner between its shortcut number and its age.</summary>
    public void ShowShortcuts(bool shown)
    {
        foreach (var card in Cards) card.ShowsShortcut = shown;
    }

    public void Tick(DateTimeOffset now)
    {
        foreach (var card in Cards) card.Tick(now);
    }

    public void RevealSelected()
    {
        // Does nothing when there is no selection or the selected id has no card.
        if (_model.SelectedId is { } id && _cardsById.TryGetValue(id, out var card))
            _list.ScrollIntoView(card);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; unwrapping it
        // lets Alt+key map the same way as the bare key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Running this on key-down makes pressing Ctrl show the badges at once, before any key-up.
        UpdateCommandHeld();
        var mods = Keyboard.Modifiers;
        var press = new KeyPress(
            Map(key, _kind.Vertical, out var digit),
            digit,
            mods.HasFlag(ModifierKeys.Control),
            mods.HasFlag(ModifierKeys.Shift),
            mods.HasFlag(ModifierKeys.Alt),
            e.IsRepeat,
            e.Timestamp / 1000.0);
        // A bare modifier key is left alone.
        if (press.Key == StripKey.Other && key is >= Key.LeftShift and <= Key.RightAlt)
            return;
        // A text selection in the search box, or in any focused TextBox, tells the router that
        // editing keys belong to that box.
        bool editingText = _search.SelectionLength > 0 ||
            (Keyboard.FocusedElement is TextBox box && box.SelectionLength > 0);
        var route = _router.Route(press, _search.Text.Length == 0, editingText);
        // The key is handled only when Execute reports it consumed, so a PassThrough route reaches
        // the search box normally.
        e.Handled = Execute(route);
    }

    /// <summary>Apply a routed key. True when the strip consumed it.</summary>
    public bool Execute(StripRoute route)
    {
        // Paste, PasteNumber and Delete beep when no item fits; TogglePin and Copy do nothing in
        // that case. Undo returns whatever UndoDelete reports, so an undo with nothing to restore
        // passes the key through.
        switch (route.Command)
        {
            case StripCommand.PassThrough: return false;
            case StripCommand.Swallow:     return true;
            case StripCommand.Close:       _hide(); return true;
            case StripCommand.SelectPrevious: _model.MoveSelection(-1); return true;
            case StripCommand.SelectNext:     _model.MoveSelection(1); return true;
            case StripCommand.PasteSelected:
                if (_model.ItemForReturn() is { } rp) _actions.Paste(rp); else Beep();
                return true;
            case StripCommand.PasteNumber:
                if (_model.ItemForShortcut(route.Number) is { } at) _actions.Paste(at);
                else Beep();
                return true;
            case StripCommand.Delete:
                if (_model.ItemForSelectionAction() is { } hit) _actions.Delete(hit);
                else Beep();
                return true;
            case StripCommand.Undo:           return _actions.UndoDelete();
            // The filter steps through this kind's tabs; the step direction is +1 or -1.
            case StripCommand.NextFilter:     _model.Filter = PanelFilters.Step(_kind.Tabs, _model.Filter, 1); return true;
            case StripCommand.PreviousFilter: _model.Filter = PanelFilters.Step(_kind.Tabs, _model.Filter, -1); return true;
            case StripCommand.TogglePin:
                if (_model.ItemForSelectionAction() is { } tp) _actions.TogglePin(tp);
                return true;
            case StripCommand.Copy:
                if (_model.ItemForSelectionAction() is { } c) _actions.Copy(c);
                return true;
            case StripCommand.OpenSettings: _actions.OpenSettings(); return true;
            case StripCommand.FocusSearch: FocusSearch(); _search.SelectAll(); return true;
            default: return false;
        }
    }

    /// <summary>The panel reveals its shortcut badges while Ctrl is held.</summary>
    private void UpdateCommandHeld()
    {
        bool held = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // The model is written only when the held state actually flips, not on every repeated key
        // event.
        if (_model.CommandHeld != held) _model.CommandHeld = held;
    }

    /// <summary>WPF key → the router's key vocabulary.</summary>
    private static StripKey Map(Key key, bool vertical, out int digit)
    {
        digit = 0;
        // The digit is the key's offset from D0, so D3 gives 3; the number pad is handled the same
        // way from NumPad0.
        if (key is >= Key.D0 and <= Key.D9) { digit = key - Key.D0; return StripKey.Digit; }
        if (key is >= Key.NumPad0 and <= Key.NumPad9) { digit = key - Key.NumPad0; return StripKey.Digit; }
        // Arrows map only along the strip's axis. On a horizontal strip, Up falls through to
        // Other.
        return key switch
        {
            Key.Escape => StripKey.Escape,
            Key.Left  when !vertical => StripKey.Left,
            Key.Right when !vertical => StripKey.Right,
            Key.Up    when  vertical => StripKey.Up,
            Key.Down  when  vertical => StripKey.Down,
            Key.Enter  => StripKey.Enter,
            Key.Back   => StripKey.Backspace,
            Key.Delete => StripKey.Delete,
            Key.Tab    => StripKey.Tab,
            Key.Z      => StripKey.Z,
            Key.P      => StripKey.P,
            Key.C      => StripKey.C,
            Key.W      => StripKey.W,
            Key.F      => StripKey.F,
            Key.OemComma => StripKey.Comma,
            _          => StripKey.Other,
        };
    }

    /// <summary>
    /// Used by Execute when a command has no item to act on.
    /// </summary>
    private static void Beep() => SystemSounds.Beep.Play();

    // ---- clicking ------------------------------------------------------------------------

    /// <summary>The card a pointer event happened on, taken from the source's DataContext.</summary>
    private static CardViewModel? CardFrom(object source)
        => (source as FrameworkElement)?.DataContext as CardViewModel
           ?? (source as FrameworkContentElement)?.DataContext as CardViewModel;

    /// <summary>A press on a card, held until it is released or turns into a drag.</summary>
    private Point _pressAt;
    /// <summary>
    /// Non-null only between a qualifying press and its release, a move into a drag, the button
    /// being found up during a move, or Hiding.
    /// </summary>
    private CardViewModel? _pressCard;
    /// <summary>
    /// Alt held at press time makes the release copy instead of paste.
    /// </summary>
    private bool _pressCopies;
    /// <summary>
    /// True only while DoDragDrop runs. The drop handlers use it to refuse the panel's own drag,
    /// and deactivation uses it to keep the panel open.
    /// </summary>
    private bool _draggingOut;
    /// <summary>
    /// The timer polling a drag that waits on a download; non-null only while it waits.
    /// </summary>
    private DispatcherTimer? _pendingDrag;

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        var card = CardFrom(e.OriginalSource);
        if (card is null) return;
        _model.SelectedId = card.Id;
        // A double-click pastes only on strips where a single click does not already paste on
        // release, so one gesture never pastes twice.
        if (e.ClickCount == 2 && !_kind.ClickPastes) _actions.Paste(card.Item);
        else if (card.IsFile || _kind.ClickPastes)
        {
            // A file card may be dragged out; on a strip that pastes on click, the release pastes.
            _pressAt = e.GetPosition(_window);
            _pressCard = card;
            _pressCopies = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        }
        // Marked handled so the list's own click handling does not run, and focus goes back to the
        // search box so keys keep routing through this class.
        e.Handled = true;
        FocusSearch();
    }

    private void OnCardMouseUp(object sender, MouseButtonEventArgs e)
    {
        var card = _pressCard;
        _pressCard = null;
        // The release acts only on paste-on-click strips and only over the same card that was
        // pressed. A press that became a drag has already cleared _pressCard, so it never pastes.
        if (!_kind.ClickPastes || card is null || !ReferenceEquals(CardFrom(e.OriginalSource), card)) return;
        e.Handled = true;
        if (_pressCopies) _actions.Copy(card.Item);
        else _actions.Paste(card.Item);
    }

    private void OnCardMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressCard is null) return;
        // If the button is found up without a release event reaching the list, the press is
        // dropped.
        if (e.LeftButton != MouseButtonState.Pressed) { _pressCard = null; return; }
        var delta = e.GetPosition(_window) - _pressAt;
        // Movement below the system drag distance on both axes still counts as a click.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var card = _pressCard;
        _pressCard = null;
        // On a non-file card, moving past the threshold only drops the press, which cancels the
        // pending paste.
        if (card.IsFile) BeginFileDrag(card.Item);
    }

    /// <summary>Start dragging a file card. A file that is already on disk goes straight out;
    /// otherwise the drag waits on the file's download.</summary>
    private void BeginFileDrag(ClipItem item)
    {
        // Items still importing cannot be dragged.
        if (item.IsImporting) return;
        var path = item.FilePath;
        if (path is not null && File.Exists(path)) { DragOut(item, path); return; }
        // With no file on disk, the drag waits on the task from FileForDrag; any earlier waiting
        // timer is stopped and replaced.
        var download = _actions.FileForDrag(item);
        _pendingDrag?.Stop();
        var timer = new DispatcherTimer(DispatcherPriority.Input, _window.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(40) };
        timer.Tick += (_, _) =>
        {
            // Each 40 ms tick, PendingFileDrag.Next decides from the mouse button and the
            // download's outcome whether to keep waiting, start the drag or give up.
            var next = PendingFileDrag.Next(
                ShellFiles.PrimaryButtonDown(),
                download.IsCompletedSuccessfully,
                download.IsFaulted || download.IsCanceled);
            if (next == PendingDragStep.Wait) return;
            timer.Stop();
            // The field is cleared only if it still holds this timer, so a newer pending drag is
            // not forgotten.
            if (ReferenceEquals(_pendingDrag, timer)) _pendingDrag = null;
            // Start drags the downloaded path out; any other outcome is passed to
            // FileDragAbandoned together with the task.
            if (next == PendingDragStep.Start) DragOut(item, download.Result);
            else _actions.FileDragAbandoned(item, download);
        };
        _pendingDrag = timer;
        timer.Start();
    }

    private void DragOut(ClipItem item, string path)
    {
        var data = new DataObject();
        // The drag carries one path in the standard file-drop format, offered as a copy.
        data.SetData(DataFormats.FileDrop, new[] { path });
        _draggingOut = true;
        DragDropEffects done;
        // DoDragDrop blocks until the drop ends. The finally resets _draggingOut even when the
        // drag throws, and a throw is treated as no drop.
        try { done = DragDrop.DoDragDrop(_list, data, DragDropEffects.Copy); }
        catch (Exception ex) { Log.Error("drag out failed: " + ex.Message); done = DragDropEffects.None; }
        finally { _draggingOut = false; }
        // A drag that ended with no effect leaves the panel as it was; a completed one is reported
        // and the panel hides.
        if (done == DragDropEffects.None) return;
        _actions.FileDraggedOut(item);
        _hide();
    }

    // ---- receiving file drops ------------------------------------------------------------

    /// <summary>The panel accepts a file drag. Entering the window shows the overlay; moving off it, or dropping,
    /// hides it. A drag the panel started itself is refused, so the list cannot receive back what it lent out.</summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // The panel's own drag is refused outright.
        if (_draggingOut) { e.Effects = DragDropEffects.None; e.Handled = true; return; }
        // Drags without files are left unhandled, so the window's default handling applies.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        if (_dropHint is not null) _dropHint.Visibility = Visibility.Visible;
    }

    /// <summary>Leaving for a child control is not leaving the window, and the overlay would blink on every card.</summary>
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer moves onto a child, so the overlay is collapsed
        // only when the cursor is really outside the window.
        if (_dropHint is not null && !ShellFiles.CursorOver(Handle))
            _dropHint.Visibility = Visibility.Collapsed;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_dropHint is not null) _dropHint.Visibility = Visibility.Collapsed;
        // The overlay is hidden first, before the panel's own drag, a drop without files or an
        // empty path list is ignored.
        if (_draggingOut || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;
        e.Handled = true;
        _actions.SendFiles(paths);
        // The window is activated after a drop, and an InvalidOperationException from Activate is
        // swallowed so the drop still counts.
        try { _window.Activate(); } catch (InvalidOperationException) { }
    }

    /// <summary>A panel the user is mid-drag inside must not vanish; its clock watches instead.</summary>
    private void OnDeactivated()
    {
        // No dismissal while hidden, while dragging out, or while a drag waits on its download.
        if (!_isShown() || _draggingOut || _pendingDrag is not null) return;
        // The dismissal object decides from the mouse button state whether to hide now or to watch
        // until the gesture ends.
        if (_dismissal.Deactivated(ShellFiles.PrimaryButtonDown()) == DismissAction.Hide)
            _hide();
        else
            _watch.Start();
    }

    /// Polls dismissal while a gesture is in flight, and only then.
    private readonly DispatcherTimer _watch;
    private void WatchTick()
    {
        // Stops itself if the panel was hidden some other way.
        if (!_isShown()) { _watch.Stop(); return; }
        // Each tick passes the button state and whether the cursor is over the window; the timer
        // stops once the dismissal object is no longer watching.
        if (_dismissal.Tick(
                ShellFiles.PrimaryButtonDown(),
                ShellFiles.CursorOver(Handle)) == DismissAction.Hide)
            _hide();
        else if (!_dismissal.IsWatching)
            _watch.Stop();
    }

    /// <summary>A row's own right-click menu — Open, Paste, Pin and the rest.</summary>
    private void OnCardRightClick(object sender, MouseButtonEventArgs e)
    {
        if (CardFrom(e.OriginalSource) is not { } card) return;
        // The card is selected first, so the selection matches the item the menu acts on.
        _model.SelectedId = card.Id;
        ShowMenu(card.Item);
        e.Handled = true;
    }

    /// <summary>The context menu for one item.</summary>
    public void ShowMenu(ClipItem item)
    {
        // The menu opens at the mouse pointer, anchored to the window.
        var menu = new ContextMenu { PlacementTarget = _window, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        // An item with a code expiry gets a disabled, informational first row.
        if (_app.Store.CodeExpiry(item) is not null)
            menu.Items.Add(new MenuItem
            {
                Header = L10n.S("Login code: removes itself in a few minutes. Pin to keep."),
                IsEnabled = false,
            });

        if (new Delivery(item.Seq, _app.DeliveryDevices).Text is { } delivery)
        {
            menu.Items.Add(new MenuItem { Header = delivery, IsEnabled = false });
            menu.Items.Add(new Separator());
        }
        // File items get open, reveal and save commands; every other kind gets paste and copy,
        // plus extras that depend on its kind.
        if (item.Kind == ItemKind.File)
        {
            menu.Items.Add(MenuItem(L10n.S("Open"), "\uE8E5", L10n.S("Enter"), () => _actions.OpenFile(item)));
            menu.Items.Add(MenuItem(L10n.S("Show in Explorer"), "\uE838", "", () => _actions.RevealFile(item)));
            menu.Items.Add(MenuItem(L10n.S("Save to Downloads"), Glyphs.Download, "", () => _actions.SaveFileToDownloads(item)));
        }
        else
        {
            menu.Items.Add(MenuItem(L10n.S("Paste"), "\uE77F", L10n.S("Enter"), () => _actions.Paste(item)));
            if (item.Kind == ItemKind.Text)
                menu.Items.Add(MenuItem(L10n.S("Type It Out"), "\uE765", "",
                    () => _actions.TypeOut(item)));
            menu.Items.Add(MenuItem(L10n.S("Copy"), "\uE8C8", "Ctrl+C", () => _actions.Copy(item)));
            if (item.Kind == ItemKind.Image)
                menu.Items.Add(MenuItem(L10n.S("Save…"), "\uE896", "", () => _actions.SaveAs(item)));

            var targets = _app.DeliveryDevices.Where(d => !d.IsThisDevice).ToList();
            // Send to appears only when at least one other device exists and HasPro is true.
            if (targets.Count > 0 && _app.HasPro)
            {
                var send = new MenuItem { Header = L10n.S("Send to"), Tag = "\uE8C8" };
                foreach (var device in targets)   // a send icon repeated down the whole list is noise
                    send.Items.Add(MenuItem(device.Name, "", "", () => _actions.Send(item, device)));
                menu.Items.Add(send);
            }
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(item.Pinned ? L10n.S("Unpin") : L10n.S("Pin"),
            item.Pinned ? "\uE77A" : "\uE718", "Ctrl+P", () => _actions.TogglePin(item)));
        // The reordering commands appear only for a pin that PinnedSlot can place.
        if (item.Pinned && PinnedSlot(item.Id) is var (index, total))
        {
            var prefs = _app.Store.PinPrefs;
            bool isLocked = prefs.Locked.ContainsKey(item.Id);
            menu.Items.Add(new Separator());

            var up = _kind.Vertical ? MenuItem(L10n.S("Move Up"), "\uE74A", "", () => _app.Engine.MovePin(item.Id, index - 1))
                                   : MenuItem(L10n.S("Move Left"), "\uE72B", "", () => _app.Engine.MovePin(item.Id, index - 1));
            // Move Up is disabled at index 0 and Move Down at the last slot; with index 2 and
            // total 3, Move Down is disabled.
            up.IsEnabled = index > 0;
            menu.Items.Add(up);
            var down = _kind.Vertical ? MenuItem(L10n.S("Move Down"), "\uE74B", "", () => _app.Engine.MovePin(item.Id, index + 1))
                                      : MenuItem(L10n.S("Move Right"), "\uE72A", "", () => _app.Engine.MovePin(item.Id, index + 1));
            down.IsEnabled = index >= 0 && index < total - 1;
            menu.Items.Add(down);
            menu.Items.Add(MenuItem(isLocked ? L10n.S("Unlock Position") : L10n.S("Lock in Place"),
                isLocked ? "\uE785" : "\uE72E", "", () => _app.Engine.SetPinLocked(item.Id, !isLocked)));

            var newest = MenuItem(L10n.S("Order: Newest First"), "\uE8CB", "", () => _app.Engine.SetPinSort(PinSort.Recent));
            // The two order entries act as a checked pair that reflects the current pin sort.
            newest.IsChecked = prefs.Sort == PinSort.Recent;
            menu.Items.Add(newest);
            var mine = MenuItem(L10n.S("Order: My Order"), "\uE8CB", "", () => _app.Engine.SetPinSort(PinSort.Custom));
            mine.IsChecked = prefs.Sort == PinSort.Custom;
            menu.Items.Add(mine);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(L10n.S("Delete"), "\uE74D", L10n.S("Del"), () => _actions.Delete(item)));
        menu.IsOpen = true;
    }

    /// <summary>The pin's place and the total to move it within. Pinned-only tabs have no section boundary to
    /// move across; a search hides some of the pins, so moving is not offered then.</summary>
    private (int Index, int Total)? PinnedSlot(string id)
    {
        var shown = _model.Items;
        var index = -1;
        // The whole list is scanned, so the last match wins; with no match the result is null.
        for (int i = 0; i < shown.Count; i++) if (shown[i].Id == id) index = i;
        if (index < 0) return null;
        // On the Pinned tab with no search, every shown item is a pin, so the total is the shown
        // count.
        if (_model.Filter == ItemFilter.Pinned && string.IsNullOrWhiteSpace(_model.SearchText))
            return (index, shown.Count);
        // Elsewhere, only pins in the leading section qualify, and the total is the larger of the
        // lead count and PinnedTotal: with a lead of 3 and 5 pins, it is 5.
        if (index < _model.PinnedLeadCount && string.IsNullOrWhiteSpace(_model.SearchText))
            return (index, Math.Max(_model.PinnedLeadCount, _model.PinnedTotal));
        return null;
    }

    private static MenuItem MenuItem(string header, string glyph, string gesture, Action action)
    {
        // The glyph goes into Tag. InputGestureText is only shown as text and binds no key.
        var item = new MenuItem { Header = header, Tag = glyph, InputGestureText = gesture };
        item.Click += (_, _) => action();
        return item;
    }
}
