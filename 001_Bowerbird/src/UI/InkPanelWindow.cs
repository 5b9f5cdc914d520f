/*
 * Drives the clipboard-history window's lifecycle. Initialize keeps the shared StripModel,
 * AppModel and XAML parts, builds the PanelBehavior and PanelRowList, and subscribes to model,
 * app, search, tab and scroll events. ShowPanel and HidePanel flip IsShown and bracket two
 * dispatcher timers: the 30-second clock runs only while the window is shown, and the 2-second
 * trim starts only after a hide and stops on its first tick. Changes to the model's properties go
 * through OnModelChanged to the rows, the empty state, the tabs and the scroll position.
 * Initialize must run before any show, because Model, App and Behavior throw until it has.
 */
using System.Windows;
using System.Windows.Controls;
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// The history window: shows the <see cref="StripModel"/> as a vertical list of rows with a search
/// box, filter tabs and an empty state. <see cref="PanelBehavior"/> carries the shared behaviors.
/// </summary>
internal class InkPanelWindow : Window, IHistoryPanel
{
    /// <summary>
    /// All five stay null until Initialize; the Model, App and Behavior properties turn that null
    /// into an InvalidOperationException.
    /// </summary>
    StripModel? _model;
    AppModel? _app;
    PanelBehavior? _behavior;
    PanelRowList? _rowList;
    InkPanelParts? _parts;
    /// <summary>
    /// Refreshes relative times every 30 seconds while shown, at Background priority so it yields
    /// to input and rendering.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _clock;
    /// <summary>
    /// Fires about 2 seconds after a hide, at ApplicationIdle priority, to reclaim memory;
    /// ShowPanel stops it if the panel comes back first.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _trim;
    /// <summary>
    /// True while SyncTabs sets IsChecked, so the Checked events it raises don't write the filter
    /// back into the model.
    /// </summary>
    bool _syncingTabs;

    /// <summary>Whether the window is currently presented.</summary>
    public bool IsShown { get; private set; }

    /// <inheritdoc />
    public event Action? Shown;

    /// <inheritdoc />
    public event Action? Hidden;

    /// <summary>The shared UI model; valid once <see cref="Initialize"/> has run.</summary>
    public StripModel Model => _model ?? throw new InvalidOperationException("not initialized");

    /// <summary>The app's shared state; valid once <see cref="Initialize"/> has run.</summary>
    protected AppModel App => _app ?? throw new InvalidOperationException("not initialized");

    /// <summary>The settled-behavior driver; valid once <see cref="Initialize"/> has run.</summary>
    protected PanelBehavior Behavior => _behavior ?? throw new InvalidOperationException("not initialized");

    /// <summary>
    /// The common setup: keeps the shared model, the app state, and the XAML-declared parts, sets up
    /// the behavior driver and row bookkeeping, then wires the settled behaviors both shells share
    /// verbatim. Intended to be called once, before the window is first shown.
    /// </summary>
    /// <param name="model">The shared strip UI model; this window binds to it.</param>
    /// <param name="app">The app's shared state (quit, settings, pins, clock).</param>
    /// <param name="icons">Source of per-row source-application icons (shared cache).</param>
    /// <param name="actions">Host callback for activating an item.</param>
    /// <param name="kind">Which of the two visual shells hosts this window (see <see cref="PanelKind"/>).</param>
    /// <param name="parts">The XAML-declared elements this window is built from (see <see cref="InkPanelParts"/>).</param>
    protected void Initialize(StripModel model, AppModel app, AppIconCache icons,
        IStripActions actions, PanelKind kind, InkPanelParts parts)
    {
        _model = model;
        _app = app;
        _parts = parts;
        // Positional deconstruction: the order here must match InkPanelParts' parameter order, as
        // must the partial deconstructions in UpdateEmptyState and SyncTabs.
        var (rows, search, tabAll, tabPinned, tabImages, tabFiles, empty, emptyGlyph, emptyTitle, emptySubtitle, dropHint, dropHintCaption) = parts;
        // The behavior reads visibility through the IsShown lambda and closes the panel through
        // HidePanel, so it always sees the window's live state.
        _behavior = new PanelBehavior(
            this, model, app, icons, actions, rows, search, dropHint, kind,
            () => IsShown, HidePanel);
        // The row list gets a callback that switches the model to the Pinned filter and returns
        // focus to the search box.
        _rowList = new PanelRowList(() =>
        {
            model.Filter = ItemFilter.Pinned;
            _behavior.FocusSearch();
        });
        // ItemsSource is assigned only here; later changes reach the list through
        // PanelRowList.Sync.
        rows.ItemsSource = _rowList.Rows;

        model.PropertyChanged += OnModelChanged;
        model.RevealSelection += _behavior.RevealSelected;

        // Keep the pinned tab's count and the drop caption current.
        app.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(AppModel.PinnedCount):
                    tabPinned.Content = PinnedTab.Label(app.PinnedCount);
                    break;
                case nameof(AppModel.KeepHistory)
                or nameof(AppModel.Limits):
                    dropHintCaption.Text = KeepHistoryText.DropCaption(app.KeepHistory, app.Limits);
                    break;
            }
        };
        // Seeds both texts now, because the handler above fires only on later changes.
        tabPinned.Content = PinnedTab.Label(app.PinnedCount);
        dropHintCaption.Text = KeepHistoryText.DropCaption(app.KeepHistory, app.Limits);
        // Re-applies the dark-mode frame whenever the theme switches; OnSourceInitialized sets the
        // initial state.
        ThemeManager.Changed += () => WindowEffects.SetDarkMode(this, ThemeManager.IsDark);

        // Typing pushes the text into the model; the SearchText case in OnModelChanged compares
        // before writing back, so the two don't loop.
        search.TextChanged += (_, _) => model.SearchText = search.Text;
        // Checked fires for the tab being selected; SetFilter ignores the events that SyncTabs
        // raises.
        tabAll.Checked += (_, _) => SetFilter(ItemFilter.All);
        tabPinned.Checked += (_, _) => SetFilter(ItemFilter.Pinned);
        tabImages.Checked += (_, _) => SetFilter(ItemFilter.Images);
        tabFiles.Checked += (_, _) => SetFilter(ItemFilter.Files);

        // ScrollChanged bubbles up from the ListBox's inner ScrollViewer, which isn't a named
        // part, so it is caught on the ListBox.
        rows.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnScrollChanged));

        _clock = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) => Tick();

        _trim = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle, Dispatcher)
        { Interval = TimeSpan.FromSeconds(2) };
        _trim.Tick += (_, _) => TrimMemory();

        // The model starts inactive and released, so boot holds no loaded content; SyncRows and
        // UpdateEmptyState then match the list and the empty state to that model.
        model.Active = false;
        model.Release();              // nothing loaded at boot
        SyncRows();
        UpdateEmptyState();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Once the native handle exists, ORs WS_EX_TOOLWINDOW into the extended style and keeps
        // the other bits; Win32 tool windows stay out of the taskbar and the Alt+Tab list.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Native.SetWindowLong(handle, Native.GWL_EXSTYLE,
            Native.GetWindowLong(handle, Native.GWL_EXSTYLE) | Native.WS_EX_TOOLWINDOW);
        WindowEffects.SetDarkMode(this, ThemeManager.IsDark);
        WindowEffects.RoundCorners(this);
    }

    /// <summary>
    /// Where this window presents itself: the panel rect and the monitor scale. Default is a
    /// centered 760x460 on the cursor's monitor.
    /// </summary>
    protected virtual (PixelRect Rect, double Scale) Place()
    {
        // The scale comes from the screen under the cursor, and ShowPanel passes it to ImageCache.
        return (PanelPlacement.Centered(Screens.CursorMonitor(), 760, 460), Screens.UnderCursor().Scale);
    }

    /// <summary>Toggles the window between presented and hidden.</summary>
    public void Toggle()
    {
        if (IsShown) HidePanel();
        else ShowPanel();
    }

    /// <summary>
    /// Presents the window where <see cref="Place"/> says: positions it on the cursor's monitor,
    /// resets the search, and starts the clock timer. If already shown, just refocuses the search box.
    /// </summary>
    public void ShowPanel()
    {
        // A call while already shown only refocuses search, so repeated calls don't re-place the
        // panel or reset it.
        if (IsShown) { Behavior.FocusSearch(); return; }
        IsShown = true;
        // Cancels any trim still pending from the last hide.
        _trim?.Stop();
        Behavior.Showing();
        var (rect, scale) = Place();
        // The scale is set before the model is prepared and activated, so work those steps start
        // reads this monitor's scale rather than the previous one.
        ImageCache.Scale = scale;

        // Prepare the model before activating it.
        Model.PrepareForShow();
        Model.Active = true;

        // Reset search text and sync the matching segmented tab.
        _parts!.Search.Text = "";
        SyncTabs();

        // EnsureHandle creates the native window if it doesn't exist yet, so positioning also
        // works on the very first show.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // Places the window topmost at Place's physical-pixel rect without activating it; Show,
        // Activate and SetForegroundWindow handle activation afterwards.
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, rect.Left, rect.Top, rect.Width, rect.Height, Native.SWP_NOACTIVATE);
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, rect.Left, rect.Top, rect.Width, rect.Height, Native.SWP_NOACTIVATE);
        Show();
        Activate();
        Native.SetForegroundWindow(handle);
        Behavior.FocusSearch();
        ScrollToTop();

        _clock?.Start();
        Tick();                       // immediate first emission

        // The derived hook runs before outside Shown listeners, so a subclass's per-show work is
        // in place first.
        OnShown();
        Shown?.Invoke();
    }

    /// <summary>
    /// Hides the window, stops the clock timer, releases the model's content, and clears the
    /// decoded-image cache. No-op if already hidden.
    /// </summary>
    public void HidePanel()
    {
        if (!IsShown) return;
        IsShown = false;

        // The clock stops first, so no tick refreshes the rows after their content is released.
        _clock?.Stop();
        Behavior.Hiding();
        Model.Active = false;
        Hide();

        // Nothing displays the loaded content while hidden; the next show reloads it.
        Model.Release();
        ImageCache.Clear();
        // Derived classes drop their row holders after the model and the image cache have been
        // released.
        OnHidden();

        // Reclaim memory once the hide has settled; a show before then cancels it.
        _trim?.Start();
        Hidden?.Invoke();
    }

    /// <summary>Hook: derived classes start any per-presentation work here.</summary>
    protected virtual void OnShown() { }
    /// <summary>Hook: derived classes drop per-presentation holders their rows were bound to.</summary>
    protected virtual void OnHidden() { }

    /// <summary>
    /// Hook: derived classes mirror the current selection into their own chrome here.
    /// </summary>
    protected virtual void OnSelectionChanged() { }

    /// <summary>Shows the drop hint element.</summary>
    public void ShowDropHint()
    {
        _parts!.DropHint.Visibility = Visibility.Visible;
    }

    // Clipboard content can make a single ShowPanel decode tens of MB of image bytes;
    // once the panel hides, return that garbage to the OS instead of parking it in the
    // heap. Only while still hidden: a show inside the delay must keep its pages.
    void TrimMemory()
    {
        // Stops on its first tick, whether or not it goes on to collect, so each hide leads to at
        // most one trim.
        _trim?.Stop();
        if (IsShown) return;
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();              // finalized bitmaps, then their pages can be freed
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
    }

    /// <summary>
    /// With StartsAtNewest the list rewinds to offset 0; otherwise the selection is revealed. This
    /// runs on every show and whenever ShowGeneration changes.
    /// </summary>
    void ScrollToTop()
    {
        if (!Model.StartsAtNewest)
        {
            // Keep the reading position: reveal the selection instead of rewinding.
            Behavior.RevealSelected();
            return;
        }
        // If no ScrollViewer is found in the ListBox's visual tree, the rewind is skipped.
        Visuals.FindScrollViewer(_parts!.Rows)?.ScrollToVerticalOffset(0);
    }

    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(StripModel.Items):
                // Cards are re-synced before the rows, because SyncRows reads Behavior.Cards.
                Behavior.SyncCards();
                SyncRows();
                UpdateEmptyState();
                OnSelectionChanged();
                break;

            case nameof(StripModel.SelectedId):
                Behavior.UpdateSelection();
                OnSelectionChanged();
                break;

            case nameof(StripModel.CommandHeld):
                Behavior.ShowShortcuts(Model.CommandHeld);
                break;

            case nameof(StripModel.Filter):
                SyncTabs();
                break;

            case nameof(StripModel.AppliedSearch)
            or nameof(StripModel.HasLoaded):
                UpdateEmptyState();
                break;

            case nameof(StripModel.SearchText):
                // Writes only when the texts differ; otherwise setting Text would raise
                // TextChanged and push the same value back into the model.
                if (_parts!.Search.Text != Model.SearchText)
                    _parts.Search.Text = Model.SearchText;
                break;

            case nameof(StripModel.ShowGeneration):
                ScrollToTop();
                break;
        }
    }

    void SyncRows()
    {
        // Rebuilds the visible rows from the behavior's cards, the pinned-lead count and the
        // filter, using the current time for relative labels.
        _rowList!.Sync(Behavior.Cards, Model.PinnedLeadCount, Model.Filter,
            DateTimeOffset.UtcNow);
    }

    void UpdateEmptyState()
    {
        var (rows, _, _, _, _, _, empty, glyph, title, subtitle, _, _) = _parts!;
        // The empty state needs both a finished load and zero items: if HasLoaded is false and
        // there are 0 items, the rows stay visible and no empty message appears.
        var showEmpty = Model.HasLoaded && Model.Items.Count == 0;
        empty.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        rows.Visibility = showEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (!showEmpty) return;
        // An applied search takes priority for the glyph; without one, the filter picks the glyph,
        // and All falls to the default arm.
        var (titleText, subtitleText) = EmptyState.For(Model.Filter, Model.AppliedSearch);
        title.Text = titleText;
        subtitle.Text = subtitleText;
        glyph.Text = Model.AppliedSearch.Length > 0 ? "\uE721"
            : Model.Filter switch
            {
                ItemFilter.Pinned => "\uE718",
                ItemFilter.Images => "\uEB9F",
                ItemFilter.Files => "\uE8A5",
                _ => "\uE77F",
            };
    }

    void SyncTabs()
    {
        var (_, _, tabAll, tabPinned, tabImages, tabFiles, _, _, _, _, _, _) = _parts!;
        _syncingTabs = true;
        tabAll.IsChecked = Model.Filter == ItemFilter.All;
        tabPinned.IsChecked = Model.Filter == ItemFilter.Pinned;
        tabImages.IsChecked = Model.Filter == ItemFilter.Images;
        tabFiles.IsChecked = Model.Filter == ItemFilter.Files;
        _syncingTabs = false;
    }

    void SetFilter(ItemFilter filter)
    {
        if (_syncingTabs) return;
        Model.Filter = filter;
        Behavior.FocusSearch();
    }

    void Tick()
    {
        // One timestamp feeds both the behavior and the rows, so they agree on the same moment.
        var now = DateTimeOffset.UtcNow;
        Behavior.Tick(now);
        SyncRows();
    }

    void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Skips before layout gives an extent, and when there are no items, since Items.Count - 1
        // would be -1.
        if (e.ExtentHeight <= 0 || Model.Items.Count == 0) return;
        // Near the bottom, report the last card as appeared so more can load.
        if (e.ExtentHeight - (e.VerticalOffset + e.ViewportHeight) >= 600)
            return;

        // Every qualifying scroll event reports the last index, so it can repeat while the user
        // stays near the bottom.
        Model.CardAppeared(Model.Items.Count - 1);
    }

    /// <summary>The item a selection action applies to.</summary>
    protected ClipItem? ItemForAction() => Model.ItemForSelectionAction();

    /// <summary>Hands keyboard focus to the search box so the user can type a query immediately.</summary>
    protected void FocusSearch() => Behavior.FocusSearch();

    /// <summary>Dispatches <paramref name="command"/> through the same route the keyboard uses, so its
    /// confirmation rules and feedback line match the shortcut.</summary>
    protected bool Run(StripCommand command) => Behavior.Execute(new StripRoute(command));
}
