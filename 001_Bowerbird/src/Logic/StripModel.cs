/*
 * Holds the clipboard strip's visible rows and selection, filled from LocalStore queries. Filter,
 * search, paging and store changes all go through RequeryNow or RequeryInBackground. Each of these
 * bumps _generation, runs Query, and hands the resulting Page to Apply only if no newer query has
 * started since. Apply records what was applied and calls RefreshVisibleItems, which drops hidden
 * ids, recounts the pinned lead and repairs the selection. Search typing is debounced, so actions
 * that read the list call ApplyPendingQueryNow first. PrepareForShow and Release reset the reused
 * overlay between shows.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Bowerbird.Core;

namespace Bowerbird.Logic;

// Owns strip items + selection. SelectedItem is FirstOrDefault(i => i.Id == _selectedId): returns the
// ClipItem instance from Items when selected, null if filtered out.
public sealed class StripModel : INotifyPropertyChanged, IDisposable
{
  public const int TextPreviewLength = 1200;

  private readonly LocalStore _store;
  private readonly Action<Action> _post;   // marshal → UI thread; tests inject inline
  private readonly Action<Action> _background; // DB query target; inline when none is given
  private readonly TimeSpan _debounce;
  private readonly int? _pinnedFirst; // pinned rows led in front of the unfiltered, unsearched list
  private int _queriedLead;   // how many lead rows the stored list opens with

  public int PageSize { get; }
  private ItemFilter _appliedFilter;
  /// <summary>
  /// Row limit for the next query; paging raises it and any new filter or search puts it back to
  /// PageSize.
  /// </summary>
  private int _limit;
  /// <summary>
  /// The last applied page before hidden ids are removed; Items is always derived from this.
  /// </summary>
  private IReadOnlyList<ClipItem> _queried = Array.Empty<ClipItem>();
  /// <summary>
  /// The trimmed search the current rows were queried with, compared against CurrentSearch to spot
  /// a pending change.
  /// </summary>
  private string? _appliedSearch = "";
  private bool _resetting;       // quiet resets shouldn't schedule a re-query
  /// <summary>
  /// Set when rows were released or the store changed while inactive; only Apply clears it.
  /// </summary>
  private bool _stale;

  private int _generation;       // guards background queries landing after a newer filter change
  private bool _requeryPosted;   // one main-thread wake per change burst
  private IReadOnlyList<ClipItem> _items = Array.Empty<ClipItem>();
  private CancellationTokenSource? _searchDebounce;
  private bool _hasLoaded, _hasMore;
  private ItemFilter _filter;
  private string _searchText = "", _selectedId;
  public event PropertyChangedEventHandler? PropertyChanged;
  public event Action? RevealSelection;
  /// <summary>
  /// Ids taken out of view without a new query; RefreshVisibleItems filters them out of _queried
  /// locally.
  /// </summary>
  private IReadOnlySet<string> _hiddenIds = new HashSet<string>();
  /// <summary>
  /// Filled by Release so PrepareForShow can restore the selection after the rows were dropped.
  /// </summary>
  private string? _lastSelectedId;
  private bool _active = true, _commandHeld;

  public StripModel(LocalStore store, Action<Action> post, int pageSize = 500,
                    TimeSpan? debounce = null, Action<Action>? background = null,
                    int? pinnedFirst = null)
  {
    _store = store;
    _post = post;
    _background = background ?? (work => work());
    // A zero or negative lead size becomes null, which switches the lead path off in Query.
    _pinnedFirst = pinnedFirst is > 0 ? pinnedFirst : null;
    (PageSize, _limit) = (pageSize, pageSize);
    _debounce = debounce ?? TimeSpan.FromMilliseconds(120);
    _store.Changed += OnStoreChanged;        // coalesced batch → main; shallow query
    RequeryNow();                            // initial snapshot even if Activate never runs
  }

  public void Dispose()
  {
    _store.Changed -= OnStoreChanged;
    _searchDebounce?.Cancel();
    // Bumping the generation makes any query still in flight get discarded when it lands.
    _generation++;
  }

  public IReadOnlyList<ClipItem> Items
  {
    get => _items;
    private set => Set(ref _items, value);
  }

  public bool HasLoaded { get => _hasLoaded; private set => Set(ref _hasLoaded, value); }

  public string AppliedSearch { get => _appliedSearch!; private set => Set(ref _appliedSearch, value); }

  public bool HasMore { get => _hasMore; private set => Set(ref _hasMore, value); }

  public ItemFilter Filter
  {
    get => _filter;
    set
    {
      // Set returns false for an unchanged value; during PrepareForShow's quiet reset the field
      // still changes but no query is scheduled, because PrepareForShow decides on its own.
      if (!Set(ref _filter, value) || _resetting) return;
      _limit = PageSize;
      RequeryInBackground();
    }
  }

  public string SearchText
  {
    get => _searchText;
    set
    {
      // Null becomes an empty string, so CurrentSearch can always trim it.
      if (!Set(ref _searchText, value ?? "") || _resetting) return;
      ScheduleSearch();
    }
  }

  public string? SelectedId
  {
    get => _selectedId;
    set
    {
      // Only a real change reveals the row; SelectQuietly skips this event.
      if (Set(ref _selectedId, value))
        RevealSelection?.Invoke();
    }
  }
  public bool CommandHeld { get => _commandHeld; set => Set(ref _commandHeld, value); }
  public IReadOnlySet<string> HiddenIds
  {
    get => _hiddenIds;
    set
    {
      // A new set with the same contents is ignored, so no refresh or notification happens.
      if (_hiddenIds.SetEquals(value)) return;
      _hiddenIds = value;
      OnPropertyChanged(nameof(HiddenIds));
      RefreshVisibleItems();
    }
  }
  private int _pinnedLeadCount;
  // How many of Items' leading rows are pinned-first rows (hidden rows not counted).
  public int PinnedLeadCount { get => _pinnedLeadCount; private set => Set(ref _pinnedLeadCount, value); }
  private int _pinnedTotal;
  // The pinned count from the lead query (capped at 2000 rows); 0 off the lead path.
  public int PinnedTotal { get => _pinnedTotal; private set => Set(ref _pinnedTotal, value); }

  private int _showGeneration;
  // PrepareForShow bumps this so views can scroll back to the selection.
  public int ShowGeneration { get => _showGeneration; private set => Set(ref _showGeneration, value); }

  public bool Active
  {
    get => _active;
    set
    {
      if (_active == value) return;
      _active = value;
      // Reactivation queries only if a store change or Release was missed while inactive.
      if (_active && _stale) RequeryInBackground();
    }
  }

  // The overlay window is reused, so PrepareForShow is what keeps it from looking reused: back to
  // the top of Recent, no filter, selection landing where the user left it.
  public void PrepareForShow()
  {
    _searchDebounce?.Cancel();
    // True when the current rows could differ from a fresh top-of-Recent list; otherwise the
    // loaded rows are reused and no query runs.
    bool changed = _stale || _filter is not ItemFilter.All || _appliedSearch!.Length > 0
                   || _searchText.Length > 0 || _appliedFilter is not ItemFilter.All || _limit != PageSize;
    _resetting = true;
    Filter = ItemFilter.All;
    SearchText = "";
    _resetting = false;
    _limit = PageSize;
    HiddenIds = new HashSet<string>();

    // Runs inline so _items is current before the selection is picked below.
    if (changed) RequeryNow();
    // When the store starts at newest, the first row is chosen. Otherwise the remembered id is
    // used if that row is still loaded, falling back to the first row.
    string? target = _store.StartsAtNewest
        ? null
        : _items.FirstOrDefault(i => i.Id == _lastSelectedId)?.Id;
    SelectQuietly(target ?? _items.FirstOrDefault()?.Id);
    CommandHeld = false;
    ShowGeneration++;
  }

  // Drops the loaded rows while the window sleeps; the selection is remembered for the next show.
  public void Release()
  {
    _searchDebounce?.Cancel();
    // Results from a query issued before the release are dropped instead of refilling the list.
    _generation++;
    _queried = Array.Empty<ClipItem>(); _queriedLead = 0; _limit = PageSize;
    _stale = true;
    HasMore = false;
    // Only a real selection is remembered, so a second Release keeps the earlier one.
    if (_selectedId != null) _lastSelectedId = _selectedId;
    SelectQuietly(null);
    PinnedLeadCount = 0;
    Items = Array.Empty<ClipItem>();
  }

  public void MoveSelection(int delta)
  {
    if (_items.Count == 0) return;
    // With no selection the index counts from -1, so delta 1 picks row 0. With 5 rows, row 3
    // selected and delta 4, the result clamps to row 4.
    int index = Math.Clamp((SelectedIndex ?? -1) + delta, 0, _items.Count - 1);
    SelectedId = _items[index].Id;
    CardAppeared(index);   // arrowing near the tail pages too
  }

  /// <summary>
  /// Shortcut numbers are 1-based: 1 returns row 0, and anything outside 1..Count returns null.
  /// </summary>
  public ClipItem? ItemAtShortcut(int number)
      => number >= 1 && number <= _items.Count ? _items[number - 1] : null;

  // Resolve any pending search/filter change before acting on the list.
  public ClipItem? ItemForReturn() { ApplyPendingQueryNow(); return SelectedItem; }
  public ClipItem? ItemForShortcut(int number) { ApplyPendingQueryNow(); return ItemAtShortcut(number); }
  public ClipItem? ItemForSelectionAction() { ApplyPendingQueryNow(); return SelectedItem; }

  public void SelectNeighbour(ClipItem item)
  {
    int index = -1;
    for (int i = 0; i < _items.Count; i++) if (_items[i].Id == item.Id) index = i;
    if (index < 0) return;
    // Prefers the row after the item, then the one before; removing the only row clears the
    // selection.
    if (index + 1 < _items.Count) SelectedId = _items[index + 1].Id;
    else if (index > 0) SelectedId = _items[index - 1].Id;
    else SelectedId = null;
  }

  // Auto-page when a card within the last PageSize/5 rows (at most 40) appears.
  public void CardAppeared(int index)
  {
    // With PageSize 500, 500/5 is 100, capped to 40, so on 500 rows index 460 onward pages. With
    // PageSize 3 the value is 0, raised to 1.
    int lead = Math.Max(1, Math.Min(40, PageSize / 5));
    if (!_hasMore || index < _items.Count - lead) return;
    // The limit grows by a page, e.g. 500 to 1000, and the whole list is re-queried up to it.
    // The shown rows can be fewer than the limit: the lead path drops pinned rows from it.
    _limit += PageSize;
    HasMore = false;                   // held until the page lands; re-arms on load
    RequeryInBackground();
  }

  public void Refresh() => RequeryInBackground();

  private string CurrentSearch => _searchText.Trim();

  /// <summary>
  /// An empty search becomes null, which Query reads as no search and which keeps the lead path
  /// available.
  /// </summary>
  private ItemQuery MakeQuery(string? search)
      => new ItemQuery
      {
        Filter = _filter,
        Search = search.Length == 0 ? null : search,
        Limit = _limit,
        TextPreviewLength = TextPreviewLength,
      };

  private void OnStoreChanged(object? sender, EventArgs e)
  {
    // Changed can fire off the UI thread; the lock lets only the first change of a burst post a
    // wake.
    lock (this) { if (_requeryPosted) return; _requeryPosted = true; }
    _post(() =>
    {
      // The flag is cleared before querying, so changes arriving during the query post a fresh
      // wake.
      lock (this) { _requeryPosted = false; }
      if (_active) RequeryInBackground();
      else _stale = true;   // reactivate re-queries anyway
    });
  }

  private void ScheduleSearch()
  {
    _searchDebounce?.Cancel();
    var cts = _searchDebounce = new CancellationTokenSource();
    Task.Delay(_debounce, cts.Token).ContinueWith(t =>
    {
      // Cancellation is checked twice: the delay may be cancelled, or a later keystroke or
      // PrepareForShow may cancel after the post is queued.
      if (t.IsCanceled) return;
      _post(() => { if (cts.IsCancellationRequested) return; _limit = PageSize; RequeryInBackground(); });
    }, TaskScheduler.Default);
  }

  // A debounced search or filter change may not have landed yet - run the current query first.
  private void ApplyPendingQueryNow()
  {
    // Nothing is pending when the trimmed text and the filter match what the rows were queried
    // with.
    if (CurrentSearch == _appliedSearch && _filter == _appliedFilter) return;
    _searchDebounce?.Cancel();
    _limit = PageSize;
    RequeryNow();
  }

  // ---- query path -----------------------------------------------------------

  private void RequeryNow()
  {
    // Carry one generation through the whole inline query-and-apply section.
    int generation = ++_generation;
    string? search = CurrentSearch;
    ItemFilter seenFilter = _filter;
    Page queriedPage = Query(MakeQuery(search));
    // A null page means the query failed, and the current rows stay on screen.
    if (queriedPage != null && generation == _generation) Apply(queriedPage, search, seenFilter);
  }

  private void RequeryInBackground()
  {
    int generation = ++_generation;
    string? search = CurrentSearch;
    ItemFilter filter = _filter;   // captured now; _filter may change while the query is in flight
    var query = MakeQuery(search);
    _background(() =>
    {
      Page queriedPage = Query(query);
      // Runs on the UI thread and applies only the newest query. Search and filter are the values
      // captured when the query was issued, so the applied state matches the rows.
      _post(() => { if (queriedPage != null && generation == _generation) Apply(queriedPage, search, filter); });
    });
  }

  // A store closed during shutdown surfaces here as ObjectDisposedException, InvalidOperationException or the
  // native SqliteException - either way there is no data to show, and the caller treats null as "keep the
  // current screen". Without this the error escaped on a thread pool thread and the app crashed on quit.
  private Page Query(ItemQuery query)
  {
    try
    {
      // Lead path only when a lead size is set and the list is unfiltered and unsearched.
      if (_pinnedFirst is null || (query.Filter != ItemFilter.All || query.Search is not null))
      {
        var found = _store.Items(query);
        // Full when the query filled its limit, e.g. 500 rows back for a limit of 500.
        return new Page(found, 0, 0, found.Count >= query.Limit);
      }
      // Lead path = two queries: the pinned lead (capped at 2000) and the regular list.
      var pinned = _store.Items(query with { Filter = ItemFilter.Pinned, Limit = 2000 });
      // Pinned rows keyed by kind and hash, so an unpinned copy of pinned content is dropped from
      // the regular list.
      var pinnedContent = new HashSet<(ItemKind Kind, string? Hash)>(pinned.Select(i => (i.Kind, i.Hash)));
      var items = _store.Items(query);
      // With a lead of 3 and 10 pinned rows, 3 lead the list and PinnedTotal is 10. The other
      // pinned rows are left out, because pinned rows are filtered from the regular list.
      var lead = pinned.Take(_pinnedFirst.Value).ToList();
      // Full is judged on the regular query alone, before lead rows are added or duplicates
      // removed.
      return new Page([.. lead, .. items.Where(i => !i.Pinned && !pinnedContent.Contains((i.Kind, i.Hash)))],
                      lead.Count, pinned.Count, items.Count >= query.Limit);
    }
    catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
    {
      CoreLog.Error($"strip query failed: {ex.Message}");
      return null;
    }
  }

  private void Apply(Page page, String? search, ItemFilter filter)
  {
    // Selection jumps to the top only for a new search or filter; paging and store refreshes keep
    // it.
    bool queryChanged = search != _appliedSearch || filter != _appliedFilter;
    _stale = false;
    _queried = page.Items; _queriedLead = page.Lead;
    PinnedTotal = page.PinnedTotal;
    HasMore = page.Full;                               // a full page came back: there may be more
    AppliedSearch = search;
    _appliedFilter = filter;
    HasLoaded = true;
    RefreshVisibleItems(selectFirst: queryChanged);
  }

  private void RefreshVisibleItems(bool selectFirst = false)
  {
    var visible = _hiddenIds.Count == 0 ? _queried : _queried.Where(i => !_hiddenIds.Contains(i.Id)).ToList();
    // Lead rows minus hidden ones: a lead of 3 with one hidden gives 2.
    PinnedLeadCount = _queriedLead - _queried.Take(_queriedLead).Count(i => _hiddenIds.Contains(i.Id));

    Items = visible;
    if (selectFirst)
    {
      SelectQuietly(visible.FirstOrDefault()?.Id);
      RevealSelection?.Invoke();
    }
    else if (_selectedId is null || !System.Linq.Enumerable.Any(visible, i => i.Id == _selectedId))
      SelectQuietly(visible.FirstOrDefault()?.Id);
    OnPropertyChanged(nameof(SelectedItem));   // same id, refetched row: views re-render, no jump
  }

  /// <summary>
  /// Null when the selected id is not among the visible rows, e.g. hidden or filtered out.
  /// </summary>
  public ClipItem? SelectedItem => _selectedId is not null ? _items.FirstOrDefault(i => i.Id == _selectedId) : null;
  public int? SelectedIndex
  {
    get
    {
      if (_selectedId is null) return null;
      for (int i = 0; i < _items.Count; i++)
        if (_items[i].Id == _selectedId) return i;
      return null;
    }
  }
  public bool StartsAtNewest => _store.StartsAtNewest;

  /// <summary>
  /// Notifies SelectedId and SelectedItem but never raises RevealSelection.
  /// </summary>
  private void SelectQuietly(string? id) => Set(ref _selectedId, id, nameof(SelectedId));

  private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
  {
    if (EqualityComparer<T>.Default.Equals(field, value)) return false;
    field = value;
    OnPropertyChanged(name);
    if (name == nameof(SelectedId)) OnPropertyChanged(nameof(SelectedItem));
    return true;
  }

  private void OnPropertyChanged([CallerMemberName] string? name = null)
      => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

  // Full: the query filled its limit, so more rows may exist.
  private sealed record Page(IReadOnlyList<ClipItem> Items, int Lead, int PinnedTotal, bool Full);
}
