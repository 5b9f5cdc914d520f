/*
 * The strip's keys, its model over a real store, and deletions waiting for undo.
 */
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.Tests.Logic;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder, store
/// and key router, and Dispose runs after it.
/// </summary>
public sealed class StripTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly LocalStore _store;
    /// <summary>
    /// The router remembers earlier presses, which the Backspace and Delete burst tests depend on.
    /// The tests within one method share it, in order.
    /// </summary>
    readonly StripKeyRouter _router = new();

    public StripTests() => _store = _dir.NewStore();

    public void Dispose()
    {
        // The store is disposed first, then the folder it was made in.
        _store.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Setting nowMs fixes each clip's capture time, so the newest-first order in the model tests
    /// is known in advance.
    /// </summary>
    ClipItem Text(string text, long ms) => _store.Capture(CaptureContent.FromText(text, 1000), nowMs: ms).Item;

    /// <summary>
    /// By default the search field is empty with nothing selected. Only the command is returned,
    /// not the number that comes with it.
    /// </summary>
    StripCommand Route(KeyPress press, bool searchIsEmpty = true, bool searchHasSelection = false) =>
        _router.Route(press, searchIsEmpty, searchHasSelection).Command;

    [Fact]
    public void PasteKeys()
    {
        // Enter pastes the selected item, but a held Enter (a repeat) is swallowed, so holding the
        // key never pastes again.
        Assert.Equal(StripCommand.PasteSelected, Route(new KeyPress(StripKey.Enter)));
        Assert.Equal(StripCommand.Swallow, Route(new KeyPress(StripKey.Enter, IsRepeat: true)));
        // Ctrl+3 gives PasteNumber carrying 3, while Ctrl+0 is passed on untouched.
        Assert.Equal(new StripRoute(StripCommand.PasteNumber, 3), _router.Route(new KeyPress(StripKey.Digit, 3, Ctrl: true), true, false));
        Assert.Equal(StripCommand.PassThrough, Route(new KeyPress(StripKey.Digit, 0, Ctrl: true)));
    }

    [Fact]
    public void DeleteKeysThatClearTheSearchNeverDeleteItems()
    {
        // Backspace with text in the search goes to the field and only edits the text.
        Assert.Equal(StripCommand.PassThrough, Route(new KeyPress(StripKey.Backspace, TimeSeconds: 0), searchIsEmpty: false));
        // The field is empty now: the held key and quick presses of the same burst are swallowed.
        Assert.Equal(StripCommand.Swallow, Route(new KeyPress(StripKey.Backspace, IsRepeat: true, TimeSeconds: 0.1)));
        // This press comes 0.4 s after the field emptied and still counts as part of that burst.
        Assert.Equal(StripCommand.Swallow, Route(new KeyPress(StripKey.Backspace, TimeSeconds: 0.4)));
        // At 1.2 s the burst is over, so Backspace deletes the item.
        Assert.Equal(StripCommand.Delete, Route(new KeyPress(StripKey.Backspace, TimeSeconds: 1.2)));
        // A held Delete right after a delete is swallowed, so auto-repeat does not delete item
        // after item.
        Assert.Equal(StripCommand.Swallow, Route(new KeyPress(StripKey.Delete, IsRepeat: true, TimeSeconds: 1.3)));
        // Shift+Delete passes through, while Ctrl+Delete deletes.
        Assert.Equal(StripCommand.PassThrough, Route(new KeyPress(StripKey.Delete, Shift: true, TimeSeconds: 2)));
        Assert.Equal(StripCommand.Delete, Route(new KeyPress(StripKey.Delete, Ctrl: true, TimeSeconds: 2.1)));
    }

    [Fact]
    public void AnotherKeyEndsTheBurst()
    {
        // Text in the field makes this Backspace clear the search and start a burst at 0 s.
        Route(new KeyPress(StripKey.Backspace, TimeSeconds: 0), searchIsEmpty: false);
        Route(new KeyPress(StripKey.Down, TimeSeconds: 0.1));
        // Only 0.2 s later Delete already deletes, because the Down press in between ended the
        // burst.
        Assert.Equal(StripCommand.Delete, Route(new KeyPress(StripKey.Delete, TimeSeconds: 0.2)));
    }

    [Fact]
    public void TabStepsThroughTheFilterTabs()
    {
        Assert.Equal(StripCommand.NextFilter, Route(new KeyPress(StripKey.Tab)));
        Assert.Equal(StripCommand.PreviousFilter, Route(new KeyPress(StripKey.Tab, Shift: true)));
        // Ctrl+Tab is not a filter key and passes through.
        Assert.Equal(StripCommand.PassThrough, Route(new KeyPress(StripKey.Tab, Ctrl: true)));
        // Step moves through the given filter list by the offset and wraps around: forward from
        // Images in the strip list gives All, and backward from All in the panels list gives
        // Files.
        Assert.Equal(ItemFilter.All, PanelFilters.Step(PanelFilters.Strip, ItemFilter.Images, 1));
        Assert.Equal(ItemFilter.Files, PanelFilters.Step(PanelFilters.Panels, ItemFilter.All, -1));
        Assert.Equal(ItemFilter.Images, PanelFilters.Step(PanelFilters.Strip, ItemFilter.Recent, -1));
    }

    [Fact]
    public void PinAndCopyKeys()
    {
        // Ctrl+P toggles the pin once. Its repeat is swallowed, so holding the keys does not flip
        // the pin back and forth.
        Assert.Equal(StripCommand.TogglePin, Route(new KeyPress(StripKey.P, Ctrl: true)));
        Assert.Equal(StripCommand.Swallow, Route(new KeyPress(StripKey.P, Ctrl: true, IsRepeat: true)));
        // With the search empty, Ctrl+C copies the selected item.
        Assert.Equal(StripCommand.Copy, Route(new KeyPress(StripKey.C, Ctrl: true)));
        // Selected search text is copied by the field itself.
        Assert.Equal(StripCommand.PassThrough, Route(new KeyPress(StripKey.C, Ctrl: true), searchIsEmpty: false, searchHasSelection: true));
    }

    [Fact]
    public void ModelFiltersAndSearchesTheStore()
    {
        Text("alpha", 1000);
        var beta = Text("beta", 2000);
        var image = _store.Capture(CaptureContent.FromImage(PngHeaderCodec.Png(4, 3), new PngHeaderCodec(), 1_000_000), nowMs: 3000).Item;
        // The delegate runs each piece of work right away on the calling thread, so the model has
        // loaded before the next line reads Items.
        using var model = new StripModel(_store, work => work());
        // Items are newest first: the image captured at 3000 ms, then beta at 2000 ms.
        Assert.Equal([image.Id, beta.Id], model.Items.Take(2).Select(i => i.Id));

        // Setting Filter reloads the list at once, so only the image remains.
        model.Filter = ItemFilter.Images;
        Assert.Equal([image.Id], model.Items.Select(i => i.Id));

        model.Filter = ItemFilter.All;
        // "bet" matches only beta. AppliedSearch shows the search has already taken effect, since
        // the work runs inline.
        model.SearchText = "bet";
        Assert.Equal(beta.Id, model.ItemForReturn()?.Id);
        Assert.Equal("bet", model.AppliedSearch);
        Assert.Single(model.Items);
    }

    [Fact]
    public void PagingPastPinnedRowsAddsAFullPage()
    {
        foreach (var n in Enumerable.Range(1, 6)) Text($"regular {n}", n * 1000);
        foreach (var n in Enumerable.Range(7, 4)) _store.SetPinned(true, Text($"pinned {n}", n * 1000).Id);
        // Six regular clips are captured at 1000–6000 ms and four pinned ones at 7000–10000 ms, so
        // the pinned clips are the newest. The model uses pages of four and shows one pinned lead
        // row.
        using var model = new StripModel(_store, work => work(), pageSize: 4, pinnedFirst: 1);
        // The first page of the regular list held only pinned rows, so just the lead shows.
        Assert.Single(model.Items);

        // When the first card appears, the next page is loaded. That page adds four regular rows
        // to the one lead row, giving five.
        model.CardAppeared(0);

        Assert.Equal(5, model.Items.Count);
    }

    [Fact]
    public void SelectionMovesOnWhenItsItemIsDeleted()
    {
        var oldest = Text("one", 1000);
        var middle = Text("two", 2000);
        var newest = Text("three", 3000);
        using var model = new StripModel(_store, work => work());

        model.SelectedId = middle.Id;
        // Before middle is hidden, SelectNeighbour moves the selection to the next row in
        // newest-first order, which is oldest.
        model.SelectNeighbour(middle);
        // Hidden ids leave Items at once, so middle no longer shows even though it is still in the
        // store.
        model.HiddenIds = new HashSet<string> { middle.Id };
        Assert.Equal(oldest.Id, model.SelectedId);
        Assert.Equal([newest.Id, oldest.Id], model.Items.Select(i => i.Id));

        // Removed from the store, the selected row gives way to the first one left.
        _store.Delete(oldest.Id);
        // The model reacts to the store's own delete without any call on the model.
        Assert.Equal(newest.Id, model.SelectedId);
    }

    [Fact]
    public void DeletionsWaitForTheirUndoTime()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        // Each deletion waits five seconds for undo, as the deadlines below show: a added at 0 s
        // is due at 5 s, and c added at 3 s is due at 8 s.
        var pending = new PendingDeletions();
        pending.Add("a", t0);
        pending.Add("b", t0.AddSeconds(2));
        // UndoLast takes back the most recently added deletion, b, and returns its id.
        Assert.Equal("b", pending.UndoLast());

        pending.Add("c", t0.AddSeconds(3));
        Assert.Equal(t0.AddSeconds(5), pending.NextDeadline);
        Assert.Equal(t0.AddSeconds(8), pending.LatestDeadline);
        // A deadline equal to the given time counts as due, so a is taken at exactly 5 s, while c
        // waits.
        Assert.Equal(["a"], pending.TakeDue(t0.AddSeconds(5)));
        // TakeAll empties the rest whatever their deadlines, and UndoLast on the empty set then
        // returns null.
        Assert.Equal(["c"], pending.TakeAll());
        Assert.True(pending.IsEmpty);
        Assert.Null(pending.UndoLast());
    }
}
