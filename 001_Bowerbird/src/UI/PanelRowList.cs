/*
 * Turns the model's ordered cards into the list box's row collection, with section header objects
 * placed between them. Sync asks PanelRows.Build for the wanted sequence of items and headers,
 * maps each item index back to its CardViewModel, and reuses one cached header object per key, so
 * a section keeps the same instance across rebuilds. Apply then edits Rows in place with removals,
 * moves and inserts. PanelRowTemplates picks the row or header template for each entry. All
 * show-all buttons share one RelayCommand created at construction.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>
/// A section header row in the panel list.
/// </summary>
internal sealed class SectionHeaderViewModel
{
    /// <summary>
    /// Identifies the section; two headers with the same title still differ.
    /// </summary>
    public string Key { get; }
    public string Title { get; }

    /// <summary>
    /// Applies to the pinned section; null elsewhere.
    /// </summary>
    public ICommand? ShowAll { get; }

    /// <summary>
    /// Collapsed when the header has no show-all command, so only a header built with one shows the
    /// button.
    /// </summary>
    public Visibility ShowAllVisibility => ShowAll is null ? Visibility.Collapsed : Visibility.Visible;

    public string AutomationName => Title;

    public SectionHeaderViewModel(string key, string title, ICommand? showAll)
    {
        Key = key;
        Title = title;
        ShowAll = showAll;
    }

    public override string ToString() => Title;
}

/// <summary>
/// Template choice for the panel list. Rows are <see cref="CardViewModel"/>,
/// section headers are <see cref="SectionHeaderViewModel"/>; anything else falls back to the base.
/// </summary>
internal sealed class PanelRowTemplates : DataTemplateSelector
{
    public DataTemplate? Row { get; set; }
    public DataTemplate? Header { get; set; }

    /// <summary>
    /// Matches on the runtime type; a null item falls through to the base selector.
    /// </summary>
    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
        => item switch
        {
            CardViewModel => Row,
            SectionHeaderViewModel => Header,
            _ => base.SelectTemplate(item, container),
        };
}

/// <summary>
/// A stateless command; disabling is the row model's call, not the command's.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action _run;

#pragma warning disable CS0067 // no CanExecute gate: disabling is the row model's call
    public event EventHandler? CanExecuteChanged { add { } remove { } }
#pragma warning restore CS0067

    public RelayCommand(Action run) => _run = run;

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run();
}

/// <summary>
/// The panel's row collection, kept equal to <see cref="PanelRows"/>: cards
/// in the model's order, <see cref="SectionHeaderViewModel"/>s between them.
/// Each rebuild reconciles by moves, never by Clear — a collection Clear makes
/// the ListBox tear down and rebuild its containers.
/// </summary>
internal sealed class PanelRowList
{
    private readonly ICommand _showAllPinned;
    /// <summary>
    /// Header cache keyed by title, occurrence and show-all flag. Entries are added here and never
    /// removed, so a header gets its old instance back whenever its key reappears.
    /// </summary>
    private readonly Dictionary<string, SectionHeaderViewModel> _headers = [];

    public ObservableCollection<object> Rows { get; } = [];

    public PanelRowList(Action showAllPinned) => _showAllPinned = new RelayCommand(showAllPinned);

    public void Sync(IReadOnlyList<CardViewModel> cards, int pinnedLead, ItemFilter filter,
        DateTimeOffset now)
    {
        // The local time zone and the culture's first day of the week are passed to Build along
        // with now.
        var wanted = PanelRows.Build(cards, card => card.Item.SortAt, pinnedLead, filter, now,
            TimeZoneInfo.Local,
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
        var rows = new List<object>(wanted.Count);
        // Headers are objects, not words: two sections can share a title, so the
        // key is the title plus an occurrence counter and the show-all flag.
        var occurrences = new Dictionary<string, int>();
        foreach (var row in wanted)
        {
            switch (row)
            {
                case PanelRow.Item item:
                    // Item rows hold an index into cards, so cards must be the same list that
                    // Build was given.
                    rows.Add(cards[item.Index]);
                    break;
                case PanelRow.Header header:
                    // Example: two "Today" headers without show-all get the keys Today#0:False and
                    // Today#1:False.
                    var occurrence = occurrences.GetValueOrDefault(header.Title);
                    occurrences[header.Title] = occurrence + 1;
                    var key = $"{header.Title}#{occurrence}:{header.ShowAllPinned}";
                    if (!_headers.TryGetValue(key, out var view))
                    {
                        view = new SectionHeaderViewModel(key, header.Title,
                            header.ShowAllPinned ? _showAllPinned : null);
                        _headers[key] = view;
                    }
                    rows.Add(view);
                    break;
            }
        }
        Apply(rows);
    }

    private void Apply(List<object> wanted)
    {
        // Same objects, same places: what the collection already holds is
        // left alone. Otherwise remove what leaves, then walk to the target —
        // Move reorders without destroying the containers, which is the
        // point. Identity is by reference: two rows can share Equals.
        var keep = new HashSet<object>(wanted, ReferenceEqualityComparer.Instance);
        // Removing from back to front keeps the indexes still to be visited valid.
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!keep.Contains(Rows[i])) Rows.RemoveAt(i);
        for (var want = 0; want < wanted.Count; want++)
        {
            // Invariant: after each step, Rows[0..want] equals wanted[0..want], so the search for
            // a misplaced row starts just past that prefix.
            if (want < Rows.Count && ReferenceEquals(Rows[want], wanted[want])) continue;
            var found = IndexOf(wanted[want], want + 1);
            // Example: with Rows [A,B,C] and wanted [B,A,C], step 0 finds B at 1 and moves it to
            // 0, giving [B,A,C]; the later steps match and continue.
            if (found >= 0) Rows.Move(found, want);
            else Rows.Insert(want, wanted[want]);
        }
        while (Rows.Count > wanted.Count) Rows.RemoveAt(Rows.Count - 1);
    }

    /// <summary>
    /// A linear reference search from the given start; -1 tells Apply to insert the row as new.
    /// </summary>
    private int IndexOf(object row, int from)
    {
        for (var i = from; i < Rows.Count; i++)
            if (ReferenceEquals(Rows[i], row)) return i;
        return -1;
    }
}
