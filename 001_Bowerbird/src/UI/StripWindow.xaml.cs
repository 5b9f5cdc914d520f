/*
 * Runs the history strip: a topmost window whose cards, search box, filter tabs, empty panel and
 * sync status mirror a StripModel and an AppModel. Card handling goes to a PanelBehavior built in
 * the constructor. This class reacts to property names raised by both models and writes UI edits
 * back into the model. ShowStrip places the window on the monitor under the cursor and slides it
 * up. HideStrip turns the state back, releases the model and image cache, and arms a delayed full
 * GC. IsShown guards both paths, so repeated show or hide calls do nothing extra.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// The bottom history strip. Slides up from the bottom edge of the monitor under
/// the cursor and floats over the desktop without reserving screen space. It is
/// a tool window, so it stays out of the taskbar.
/// </summary>
internal sealed partial class StripWindow : Window, IHistoryPanel
{
    /// <summary>
    /// Height in device-independent units; ShowStrip multiplies it by the monitor scale to get
    /// pixels.
    /// </summary>
    public const double StripHeight = 318;
    private static readonly TimeSpan TrimDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// OnScrollChanged divides scroll positions by this to count cards, so it has to match the card
    /// layout.
    /// </summary>
    private const double CardPitch = 244; // card + its right margin

    private readonly StripModel _model;
    private readonly AppModel _app;
    private readonly IStripActions _actions;
    private readonly PanelBehavior _panel;
    private readonly System.Windows.Threading.DispatcherTimer _clock;
    /// <summary>
    /// Set while SyncTabs writes the radio buttons, so their Checked handlers skip SetFilter.
    /// </summary>
    private bool _syncingTabs;
    /// <summary>
    /// Whether the backdrop took effect; ApplyBackground uses it to pick the translucent or the
    /// solid brush.
    /// </summary>
    private bool _backdrop;
    /// <summary>
    /// The running slide animation, if any; it is replaced on each show and stopped on hide.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _slide;
    private readonly System.Windows.Threading.DispatcherTimer _trim;

    public bool IsShown { get; private set; }

    public StripModel Model => _model;

    public event Action? Shown;

    public event Action? Hidden;

    public StripWindow(StripModel model, AppModel app, AppIconCache icons, IStripActions actions)
    {
        _model = model;
        _app = app;
        _actions = actions;
        InitializeComponent();
        Localizer.Apply(this);

        // PanelBehavior owns the card collection, selection and focus, and calls back through
        // IsShown and HideStrip.
        _panel = new PanelBehavior(this, model, app, icons, actions,
            Cards, Search, DropHint, PanelKind.Strip, () => IsShown, HideStrip);
        Cards.ItemsSource = _panel.Cards;

        _model.PropertyChanged += OnModelChanged;
        _model.RevealSelection += _panel.RevealSelected;
        // App-level changes arrive by property name, and each one refreshes only the matching part
        // of the header or drop hint.
        _app.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "Status" or "PendingCount") UpdateStatus();
            if (e.PropertyName is "KeepHistory" or "Limits")
                DropHintCaption.Text = KeepHistoryText.DropCaption(_app.KeepHistory, _app.Limits);
            if (e.PropertyName == "PinnedCount") TabPinned.Content = PinnedTab.Label(_app.PinnedCount);
        };
        TabPinned.Content = PinnedTab.Label(_app.PinnedCount);
        DropHintCaption.Text = KeepHistoryText.DropCaption(_app.KeepHistory, _app.Limits);
        ThemeManager.Changed += () => ApplyBackground();

        // Typing writes through to the model; model changes come back through OnModelChanged,
        // which only rewrites the box when the text differs, so the two never loop.
        Search.TextChanged += (_, _) => _model.SearchText = Search.Text;
        TabAll.Checked += (_, _) => SetFilter(ItemFilter.All);
        TabPinned.Checked += (_, _) => SetFilter(ItemFilter.Pinned);
        TabImages.Checked += (_, _) => SetFilter(ItemFilter.Images);
        SettingsButton.Click += (_, _) => _actions.OpenSettings();

        // The sync status opens Settings, where sync problems are shown.
        StatusPill.Click += (_, _) => _actions.OpenSettings();
        Cards.PreviewMouseWheel += OnMouseWheel;
        Cards.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));

        // Refreshes the cards every 30 seconds while the strip is shown, at background priority so
        // it yields to input and rendering.
        _clock = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _clock.Tick += (_, _) => Tick();

        // Pause for a few seconds after the strip closes before forcing a full GC,
        // in case it's reopened.
        _trim = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle, Dispatcher)
        {
            Interval = TrimDelay
        };
        _trim.Tick += (_, _) => TrimMemory();

        _panel.SyncCards();
        UpdateStatus();
        UpdateEmptyState();

        // Start inactive until the first show.
        _model.Active = false;
        // Release here puts the model in the same state HideStrip leaves it in before the first
        // show.
        _model.Release();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists from this point, so the extended style and the DWM calls that
        // need it are made here.
        var hwnd = new WindowInteropHelper(this).Handle;
        int ex = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
        // WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab.
        Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, ex | Native.WS_EX_TOOLWINDOW);
        WindowEffects.SetDarkMode(this, ThemeManager.IsDark);
        WindowEffects.RoundCorners(this);
        _backdrop = WindowEffects.TryApplyBackdrop(this, 3); // transient-window (acrylic) backdrop
        ApplyBackground();
    }

    /// <summary>
    /// Runs again on every theme change so the DWM dark-mode flag follows ThemeManager.IsDark; the
    /// brush key depends only on whether the backdrop applied.
    /// </summary>
    private void ApplyBackground()
    {
        Root.SetResourceReference(Border.BackgroundProperty,
            _backdrop ? "Brush.StripWash" : "Brush.StripSolid");
        WindowEffects.SetDarkMode(this, ThemeManager.IsDark);
    }

    void IHistoryPanel.ShowPanel() => ShowStrip();

    void IHistoryPanel.HidePanel() => HideStrip();

    public void Toggle()
    {
        if (IsShown) HideStrip();
        else ShowStrip();
    }

    public void ShowStrip()
    {
        // A second show request only refocuses the search box.
        if (IsShown)
        {
            _panel.FocusSearch();
            return;
        }
        IsShown = true;
        // Stop a pending trim so no full GC runs once the strip is visible again.
        _trim.Stop();
        _panel.Showing();
        var monitor = Screens.UnderCursor();
        ImageCache.Scale = monitor.Scale;
        _model.PrepareForShow();
        _model.Active = true;
        // Clearing the box fires TextChanged, which also resets the model's search text.
        Search.Text = "";
        SyncTabs();

        // Example: at scale 1.25, 318 × 1.25 = 397.5, which Math.Round takes to 398 pixels by
        // rounding half to even.
        int heightPx = (int)Math.Round(StripHeight * monitor.Scale);
        var work = monitor.Work;
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        // Place it just below the work area, then slide it up from the edge.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, work.Left, work.Bottom,
            work.Width, heightPx, Native.SWP_NOACTIVATE);
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, work.Left, work.Bottom,
            work.Width, heightPx, Native.SWP_NOACTIVATE);

        // Show, Activate and SetForegroundWindow together bring the strip to the front so the
        // search box gets keystrokes.
        Show();
        Activate();
        Native.SetForegroundWindow(hwnd);
        _panel.FocusSearch();
        ScrollToStart();
        SlideUp(hwnd, work, heightPx);
        _clock.Start();
        Tick();
        Shown?.Invoke();
    }

    /// <summary>
    /// Moves the top edge from work.Bottom up to work.Bottom − height over 200 ms on an 8 ms
    /// render-priority timer. Example: halfway, t = 0.5 gives eased = 1 − 0.5³ = 0.875, so a
    /// 398-pixel strip shows 348 pixels. Progress comes from the wall clock, so a late tick jumps
    /// ahead rather than slowing the slide.
    /// </summary>
    private void SlideUp(IntPtr hwnd, Native.RECT work, int height)
    {
        // Stopping the previous timer keeps two slides from fighting over the position.
        _slide?.Stop();
        var start = DateTime.UtcNow;
        const double ms = 200;
        _slide = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(8),
            System.Windows.Threading.DispatcherPriority.Render, (_, _) =>
        {
            double t = Math.Min(1, (DateTime.UtcNow - start).TotalMilliseconds / ms);
            double eased = 1 - Math.Pow(1 - t, 3); // ease-out cubic
            int top = work.Bottom - (int)Math.Round(height * eased);
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, work.Left, top, work.Width, height,
                Native.SWP_NOACTIVATE);
            // The tick that reaches t = 1 places the strip fully up and ends the timer.
            if (t >= 1) _slide?.Stop();
        }, Dispatcher);
        _slide.Start();
    }

    public void HideStrip()
    {
        if (!IsShown) return;
        IsShown = false;
        // Stop the slide first so no further tick moves the window after it hides.
        _slide?.Stop();
        _clock.Stop();
        _panel.Hiding();
        _model.Active = false;
        Hide();
        _model.Release(); // free filtered views + decoded previews promptly

        // Drop the decoded thumbnails now; the full GC runs after a delay in
        // case the strip is reopened straight away.
        ImageCache.Clear();
        // The trim fires TrimDelay after the hide, at application-idle priority.
        _trim.Start();
        Hidden?.Invoke();
    }

    private void TrimMemory()
    {
        // Runs once: the timer stops itself, and a reopen in the meantime cancels the collection.
        _trim.Stop();
        if (IsShown) return;
        var before = Environment.WorkingSet;
        // Collecting, waiting for finalizers, then collecting again also reclaims objects that
        // only become free once their finalizers have run.
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        // The working set is logged in whole megabytes, using integer division.
        Log.Info($"strip hidden: memory trimmed ({before / 1024 / 1024} → {Environment.WorkingSet / 1024 / 1024} MB working set)");
    }

    public void ShowDropHint() => DropHint.Visibility = Visibility.Visible;

    public void FocusSearch() => _panel.FocusSearch();

    /// <summary>
    /// Opens at the newest item for ordinary history, but reveals the current
    /// selection when the model asks not to start at the newest.
    /// </summary>
    private void ScrollToStart()
    {
        if (!_model.StartsAtNewest)
        {
            _panel.RevealSelected();
            return;
        }

        FindScrollViewer()?.ScrollToHorizontalOffset(0);
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "Items":
                _panel.SyncCards();
                UpdateEmptyState();
                break;
            case "SelectedId":
                _panel.UpdateSelection();
                break;
            case "CommandHeld":
                _panel.ShowShortcuts(_model.CommandHeld);
                break;
            case "Filter":
                SyncTabs();
                break;
            case "AppliedSearch" or "HasLoaded":
                UpdateEmptyState();
                break;
            case "SearchText":
                // Comparing first avoids resetting the caret and re-entering TextChanged when the
                // change came from typing.
                if (Search.Text != _model.SearchText) Search.Text = _model.SearchText;
                break;
            case "ShowGeneration":
                ScrollToStart();
                break;
        }
    }

    private void UpdateEmptyState()
    {
        // The empty panel appears only after the first load, so the message cannot show before any
        // items have arrived.
        bool empty = _model.HasLoaded && _model.Items.Count == 0;
        Empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        Cards.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (!empty) return;

        var (title, subtitle) = EmptyState.For(_model.Filter, _model.AppliedSearch);
        EmptyTitle.Text = title;
        EmptySubtitle.Text = subtitle;
        // A non-empty applied search picks the search glyph whatever the filter; otherwise the
        // filter chooses the glyph.
        EmptyGlyph.Text = _model.AppliedSearch.Length > 0 ? "\uE721"
            : _model.Filter switch
            {
                ItemFilter.Pinned => "\uE718",
                ItemFilter.Images => "\uEB9F",
                ItemFilter.Recent => "\uE8A5",
                _ => "\uE77F",
            };
    }

    private void UpdateStatus()
    {
        var status = _app.Status;
        StatusGlyph.Text = Glyphs.ForStatus(status);
        StatusLabel.Text = StatusText.Short(status);
        // Problem states use the warning brush on both glyph and label; Offline keeps the
        // secondary label colour but gives the glyph the success brush.
        var brushKey = status.IsProblem ? "Brush.Warning" : "Brush.TextSecondary";
        StatusGlyph.SetResourceReference(TextBlock.ForegroundProperty,
            status.Kind == SyncStatusKind.Offline ? "Brush.Success" : brushKey);
        StatusLabel.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        StatusPill.ToolTip = StatusText.Detail(status);
    }

    private void SyncTabs()
    {
        // Setting IsChecked raises Checked on the newly checked tab; the flag stops that echo from
        // writing the filter back and moving focus. A filter with no tab, such as Recent, leaves
        // all three tabs unchecked.
        _syncingTabs = true;
        TabAll.IsChecked = _model.Filter == ItemFilter.All;
        TabPinned.IsChecked = _model.Filter == ItemFilter.Pinned;
        TabImages.IsChecked = _model.Filter == ItemFilter.Images;
        _syncingTabs = false;
    }

    private void SetFilter(ItemFilter filter)
    {
        if (_syncingTabs) return;
        _model.Filter = filter;
        _panel.FocusSearch();
    }

    // Called on show and by the periodic tick.
    private void Tick() => _panel.Tick(DateTimeOffset.UtcNow);

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = FindScrollViewer();
        if (viewer == null) return;
        // The vertical wheel scrolls the cards sideways: one notch down (Delta −120) moves the
        // offset 120 pixels to the right.
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    // Tell the model how far the cards have been scrolled so it can extend the
    // loaded window ahead of the user.
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Example: offset 488 and viewport 1220 give 1708 / 244 = 7 cards reached; the index
        // passed on is capped at the last item.
        int visible = (int)((e.HorizontalOffset + e.ViewportWidth) / CardPitch);
        if (visible > 0) _model.CardAppeared(Math.Min(visible, _model.Items.Count - 1));
    }

    private ScrollViewer? FindScrollViewer() => Visuals.FindScrollViewer(Cards);
}
