/*
 * Wires the tray icon, the global hotkey, the clipboard watcher and four lazily created history
 * panels to the shared AppModel, and carries out every action a panel, the tray menu or a link
 * asks for. Panel actions arrive through IStripActions, tray and hotkey events are hooked in
 * Start, and text requests go through HandleRequestAsync, which maps each DeepLink onto the same
 * methods the UI calls. Clipboard writes report their sequence number to the watcher, and
 * _useInFlight keeps paste, copy and type-out from overlapping. Deletions wait in PendingDeletions
 * for an undo window and become final on a timer, when a panel hides, on quit or on dispose. Start
 * runs once after construction.
 */
using System.IO;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;
using Bowerbird.UI;
using Bowerbird.Updates;
using Bowerbird.Win32;
using Microsoft.Win32;

namespace Bowerbird;

/// <summary>
/// Owns every window, the tray icon and the hotkey. AppModel carries state and commands;
/// this class shows the windows and writes to the clipboard.
/// </summary>
internal sealed class AppController : IStripActions, IDisposable
{
    /// <summary>
    /// Tag given to both the undo toast and the "Restored" toast, so CommitAllDeletions can dismiss
    /// whichever of them is showing without touching other toasts.
    /// </summary>
    private const string UndoToastTag = "undo-delete";

    private readonly LaunchOptions _launch;
    private readonly Dispatcher _dispatcher;
    private readonly AppUpdater _updater;
    private readonly MessageWindow _window;
    private readonly AppModel _app;
    private readonly AppIconCache _icons;
    private readonly ClipboardWatcher _watcher;
    private readonly TrayIcon _tray;
    private readonly HotKey _hotKey;
    private readonly ForegroundTracker _foreground;
    /// <summary>
    /// Records when the tray panel last hid; OnTrayClicked asks it whether an open request arrived
    /// too soon after that and must be swallowed.
    /// </summary>
    private readonly ReopenGuard _trayReopen = new();
    private readonly ToastWindow _toast = new();
    /// <summary>
    /// Ids that are hidden from the shown panel but still in the store, each with a deadline;
    /// _deletionTimer is set to fire at the earliest one.
    /// </summary>
    private readonly PendingDeletions _pendingDeletions = new();
    private readonly DispatcherTimer _deletionTimer;
    /// <summary>
    /// Keys of the form "id:action" for file actions now running; RunFileActionAsync drops a second
    /// request for the same pair until the first one finishes.
    /// </summary>
    private readonly HashSet<string> _fileActions = [];
    private SettingsWindow? _settings;
    private OnboardingWindow? _onboarding;
    private ContextMenu? _menu;
    /// <summary>
    /// Set for the whole of a clipboard write plus paste, copy or type-out; both Use and TypeOut
    /// return early while it is set.
    /// </summary>
    private bool _useInFlight;

    // Each panel gets its own model: opening one starts from the top rather than wherever
    // another panel was scrolled.
    private StripModel? _stripModel;
    /// <summary>
    /// Created together with _stripModel by the Strip getter; until then it stays null and
    /// CreatedPanels skips it.
    /// </summary>
    private StripWindow? _strip;

    private StripModel? _trayModel;
    private TrayPanelWindow? _trayPanel;

    private StripModel? _searchModel;
    /// <summary>
    /// The search model belongs to _search; the shelf keeps a model of its own even though it uses
    /// the same window type as the tray panel.
    /// </summary>
    private StripModel? _shelfModel;
    private TrayPanelWindow? _shelf;

    // Created the first time it's shown, like the other panels.
    private SearchWindow? _search;

    private Profile Profile => _launch.Profile;

    /// <summary>
    /// AppModel is built first because the icon cache and the watcher take its Store and Engine.
    /// Engine deliveries are sent through the dispatcher, so Receive always runs on the UI thread
    /// that owns the windows and the toast.
    /// </summary>
    public AppController(LaunchOptions launch, Dispatcher dispatcher, AppUpdater updater)
    {
        _launch = launch;
        _dispatcher = dispatcher;
        _updater = updater;

        _window = new MessageWindow();
        _app = new AppModel(launch.Profile, dispatcher);
        _icons = new AppIconCache(_app.Store);
        _watcher = new ClipboardWatcher(_window, _app.Store, _app.Engine, _icons);
        _tray = new TrayIcon(_window);
        _tray.SetGold(_app.GoldIcon);
        _hotKey = new HotKey(_window);
        _foreground = new ForegroundTracker();

        _app.Engine.Delivered += (item, from) => _dispatcher.InvokeAsync(() => Receive(item, from));
        // Bound to the same dispatcher, so CommitDueDeletions runs on the UI thread;
        // ScheduleDeletionCommit sets its interval before every start.
        _deletionTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
        _deletionTimer.Tick += (_, _) => CommitDueDeletions();
    }

    /// <summary>
    /// Every handler is attached before _app.Start, the watcher and the first RegisterShortcut, so
    /// changes raised while they start already reach the tooltip and the tray icon.
    /// </summary>
    public void Start()
    {
        Log.Info($"starting Bowerbird {AppVersion.Current} ({InstalledCopy.Description}), " +
            $"{(Profile.IsTest ? "test profile " + Profile.Name : "default profile")}, data in {Profile.Directory}");

        _tray.Show(ThemeManager.TaskbarDark);
        _tray.SetTooltip(Tooltip());
        _tray.Activated += OnTrayClicked;
        _tray.MenuRequested += (_, _) => ShowTrayMenu();
        // ShortcutPanel is read on each press, so a layout change takes effect without rewiring
        // the hotkey.
        _hotKey.Pressed += () => Toggle(ShortcutPanel);
        _app.ShortcutChanged += RegisterShortcut;
        _app.PropertyChanged += (_, e) =>
        {
            // The tooltip text depends on both of these properties, so either change refreshes it.
            if (e.PropertyName is nameof(AppModel.ShortcutRegistered) or nameof(AppModel.Status))
                _tray.SetTooltip(Tooltip());
            // The hotkey now opens a different panel: one left open is stale.
            if (e.PropertyName == nameof(AppModel.Layout))
                HidePanels();
            // Keeps the tray icon's gold look in step with the model after the initial SetGold in
            // the constructor.
            if (e.PropertyName == nameof(AppModel.GoldIcon))
                _tray.SetGold(_app.GoldIcon);
        };
        _window.ThemeChanged += () =>
        {
            // The theme is reapplied first, then the tray learns whether the taskbar is now dark.
            ThemeManager.Apply();
            _tray.SetDarkTaskbar(ThemeManager.TaskbarDark);
        };
        // The resume reason is passed on as given to RestartSync.
        _window.Resumed += reason => _app.RestartSync(reason);
        // Another app may hold the key combo for a while: try to take it back whenever
        // an external window comes to front.
        _foreground.ExternalAppActivated += () =>
        {
            // Skipped while a new combo is being recorded, so the recording field keeps receiving
            // the keys instead of the hotkey taking them.
            if (!_app.ShortcutRegistered && !_app.IsRecordingShortcut)
                RegisterShortcut();
        };
        // The model starts before the watcher and the hotkey, so captures and hotkey presses meet
        // a running model.
        _app.Start();
        _watcher.Start();
        RegisterShortcut();

        // Test profiles never touch the protocol handler or the login entry, whatever copy is
        // running.
        if (!Profile.IsTest)
        {
            // Only the installed copy owns the protocol and the login entry.
            if (InstalledCopy.OwnsRegistrations)
            {
                SystemIntegration.RegisterProtocol();
                SystemIntegration.RefreshLaunchAtLoginPath();
            }
            else
                Log.Info("not installed, and an installed Bowerbird exists: launch at login and bowerbird:// stay with it");
        }

        _updater.Start();

        // The very first explicit launch opens the welcome; a start at login doesn't.
        if (!_app.IsOnboarded && _app.Status.Kind == SyncStatusKind.NotConfigured && !_launch.AtLogin)
            ShowOnboarding(false);
        else if (VelopackStartup.FirstRun)
            OpenSettings();

        // Shown only when the process came back from an update restart, naming the version now
        // running.
        if (VelopackStartup.Restarted)
            _toast.Show(L10n.F("Bowerbird updated to version {0}", AppVersion.Current), Glyphs.Check, TimeSpan.FromSeconds(4));

        // Written last, so the "ready" file appears only after everything above ran without
        // throwing; it holds a round-trip UTC timestamp and the version.
        File.WriteAllText(Path.Combine(Profile.Directory, "ready"),
            $"{DateTimeOffset.UtcNow:O} {AppVersion.Current}");
    }

    /// <summary>
    /// A lost shortcut outranks the sync status unless a combo is being recorded. Example: test
    /// profile "a" with the combo taken gives "Bowerbird (a) — " followed by the shortcut's taken
    /// message.
    /// </summary>
    private string Tooltip()
    {
        var name = Profile.IsTest ? L10n.F("Bowerbird ({0})", Profile.Name) : L10n.S("Bowerbird");
        if (!_app.ShortcutRegistered && !_app.IsRecordingShortcut)
            return $"{name} — {_app.Shortcut.TakenMessage}";
        return $"{name} — {StatusText.Short(_app.Status)}";
    }

    /// <summary>
    /// The old combo is always released first. While recording, nothing is registered and
    /// ShortcutRegistered keeps its last value; Tooltip ignores that value while recording.
    /// </summary>
    private void RegisterShortcut()
    {
        _hotKey.Unregister();
        // While recording, the combo has to reach the field, not open a panel.
        if (!_app.IsRecordingShortcut)
            _app.ShortcutRegistered = _hotKey.Register(_app.Shortcut);
        _tray.SetTooltip(Tooltip());
    }

    /// <summary>
    /// Every panel model reads the same store, posts callbacks through the dispatcher and runs
    /// background work with Task.Run; only the last argument differs: none for the strip, 5 for the
    /// tray panel and the shelf, int.MaxValue for search.
    /// </summary>
    private StripModel NewModel(int? pinnedFirst = null) => new(
        _app.Store,
        action => _dispatcher.InvokeAsync(action),
        500,
        null,
        work => Task.Run(work),
        pinnedFirst);

    /// <summary>
    /// Window and model are created on first use and then kept, so reopening the strip reuses both;
    /// the model field is held for Dispose.
    /// </summary>
    private StripWindow Strip
    {
        get
        {
            if (_strip is not null) return _strip;
            _stripModel = NewModel();
            _strip = new StripWindow(_stripModel, _app, _icons, this);
            Wire(_strip);
            return _strip;
        }
    }

    private TrayPanelWindow TrayPanel
    {
        get
        {
            // Anchored to the tray icon's rectangle, and its right-click menu is the tray menu
            // built with inPanel, which leaves out "Open Bowerbird".
            if (_trayPanel is not null) return _trayPanel;
            _trayModel = NewModel(5);
            _trayPanel = new TrayPanelWindow(_trayModel, _app, _icons, this, _tray.IconRect, () => BuildTrayMenu(inPanel: true), false);
            Wire(_trayPanel);
            // The hide time is what ReopenGuard compares against when the next tray click arrives.
            _trayPanel.Hidden += () => _trayReopen.Hidden(DateTimeOffset.UtcNow);
            return _trayPanel;
        }
    }

    private TrayPanelWindow Shelf
    {
        get
        {
            // Same window type as the tray panel but with no anchor rectangle and the final flag
            // set; DumpAsync tells the two apart by comparing with _shelf.
            if (_shelf is not null) return _shelf;
            _shelfModel = NewModel(5);
            _shelf = new TrayPanelWindow(_shelfModel, _app, _icons, this, () => null, () => BuildTrayMenu(inPanel: true), true);
            Wire(_shelf);
            return _shelf;
        }
    }

    private SearchWindow SearchPanel
    {
        get
        {
            // Like the other getters, the window is built once and Wire is called once, so its
            // handlers are never attached twice.
            if (_search is not null) return _search;
            _searchModel = NewModel(int.MaxValue);
            _search = new SearchWindow(_searchModel, _app, _icons, this);
            Wire(_search);
            return _search;
        }
    }

    /// <summary>
    /// Each show asks the engine for a sync, and each hide makes pending deletions final, so undo
    /// lasts only while the panel that deleted stays open.
    /// </summary>
    private void Wire(IHistoryPanel panel)
    {
        panel.Shown += () => _app.Engine.RequestSync();
        panel.Hidden += CommitAllDeletions;
    }

    // Only panels that were ever shown: opening one must hide the others rather than stack on them.
    private IEnumerable<IHistoryPanel> CreatedPanels
    {
        // The fixed order strip, tray, search, shelf is also the order ShownPanel searches in.
        get
        {
            if (_strip is not null) yield return _strip;
            if (_trayPanel is not null) yield return _trayPanel;
            if (_search is not null) yield return _search;
            if (_shelf is not null) yield return _shelf;
        }
    }

    /// <summary>
    /// Null when no panel is on screen; Delete, UndoDelete, SendFilesAsync and DumpAsync each treat
    /// null as "no panel".
    /// </summary>
    private IHistoryPanel? ShownPanel => CreatedPanels.FirstOrDefault(p => p.IsShown);

    /// <summary>The panel the configured layout's hotkey opens.</summary>
    private IHistoryPanel ShortcutPanel => _app.Layout switch
    {
        PanelLayout.ClassicStrip => Strip,
        PanelLayout.SideShelf => Shelf,
        _ => SearchPanel
    };

    /// <summary>
    /// Opens, and if needed creates, the layout's panel when none is shown, so link commands that
    /// need a model always get one.
    /// </summary>
    private IHistoryPanel CurrentPanel() => ShownPanel ?? Show(ShortcutPanel);

    /// <summary>
    /// Other shown panels are hidden first, the target is shown even if it already was, and it is
    /// returned so callers can read its model or cast it to a Window.
    /// </summary>
    private IHistoryPanel Show(IHistoryPanel panel)
    {
        foreach (var other in CreatedPanels.ToList())
            if (other != panel && other.IsShown)
                other.HidePanel();
        panel.ShowPanel();
        return panel;
    }

    private void Toggle(IHistoryPanel panel)
    {
        // A shown panel is hidden; Toggle never goes through the reopen guard that OnTrayClicked
        // uses.
        if (panel.IsShown)
        {
            panel.HidePanel();
            return;
        }
        Show(panel);
    }

    private void HidePanels()
    {
        foreach (var panel in CreatedPanels.ToList())
            panel.HidePanel();
    }

    /// <summary>
    /// Under the classic strip the icon toggles the strip. Every other layout, shelf and search
    /// included, opens the tray panel from the icon, not the hotkey's panel.
    /// </summary>
    private void OnTrayClicked()
    {
        if (_app.Layout == PanelLayout.ClassicStrip)
        {
            Toggle(Strip);
            return;
        }

        // Reading TrayPanel creates the window on the first click.
        var panel = TrayPanel;
        if (panel.IsShown)
        {
            panel.HidePanel();
            return;
        }

        // The same click that just hid this panel must not put it straight back.
        if (_trayReopen.SwallowsOpen(DateTimeOffset.UtcNow))
            return;

        Show(panel);
    }

    // MARK: Settings

    public void OpenSettings()
    {
        // Panels hide first. One settings window is reused until it closes, and BringToFront
        // brings it back whether it is new or already open.
        HidePanels();
        _settings ??= CreateSettings();
        _settings.BringToFront();
    }

    private SettingsWindow CreateSettings()
    {
        var window = new SettingsWindow(_app, _updater, CopySyncCode, RestartToUpdate);
        // Clearing the field on close makes the next OpenSettings build a fresh window.
        window.Closed += (_, _) => _settings = null;
        return window;
    }

    private void ShowOnboarding(bool createdStep)
    {
        _onboarding ??= CreateOnboarding();
        // The created step needs a sync code; with none it falls back to the welcome step.
        if (createdStep && _app.SyncCode is { } code)
            _onboarding.ShowCreated(code);
        else
            _onboarding.ShowWelcome();
        _onboarding.BringToFront();
    }

    private OnboardingWindow CreateOnboarding()
    {
        var window = new OnboardingWindow(_app, CopySyncCode);
        // Finishing onboarding marks it done in the model, which is what the welcome test in Start
        // and HandleInviteLink check.
        window.Finished += _app.MarkOnboarded;
        window.Closed += (_, _) => _onboarding = null;
        return window;
    }

    // MARK: Tray menu

    private void ShowTrayMenu(bool briefly = false)
    {
        // A menu still open from an earlier call is closed first, and the new one is kept in _menu
        // so CaptureMenu can find its window.
        _menu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var menu = BuildTrayMenu();
        // Opens at the mouse pointer.
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        _menu = menu;
        // Without this, clicking elsewhere leaves the menu open.
        Native.SetForegroundWindow(_window.Handle);
        menu.IsOpen = true;

        // The test drivers need the tray menu on screen for a while to capture it.
        if (briefly)
        {
            // A one-shot timer: it stops itself on its first tick and closes this menu instance,
            // not whatever _menu holds by then.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (_, _) => { timer.Stop(); menu.IsOpen = false; };
            timer.Start();
        }
    }

    /// <summary>
    /// Built fresh on every call, so the status line, the pause check mark and the optional entries
    /// always reflect current state. Tag carries the glyph string for each entry.
    /// </summary>
    private ContextMenu BuildTrayMenu(bool inPanel = false)
    {
        var menu = new ContextMenu();
        // The status line only shows information, so it is disabled.
        var statusItem = new MenuItem { Header = StatusText.Detail(_app.Status), Tag = Glyphs.ForStatus(_app.Status) };
        statusItem.IsEnabled = false;
        menu.Items.Add(statusItem);

        // The way back in after the sync login was lost: a code can be typed here.
        if (_app.Status.Kind == SyncStatusKind.CodeRejected)
            menu.Items.Add(Item(L10n.S("Enter new sync code…"), "\uE8D7", () => PresentJoin("", false)));

        // Only once a downloaded update is ready: until then there is nothing to restart into.
        if (_updater.State.ReadyVersion is { } ready)
            menu.Items.Add(Item(UpdateText.RestartLabel(ready), Glyphs.Download, RestartToUpdate));
        menu.Items.Add(new Separator());

        // Opening the panel from its own right-click menu is pointless.
        if (!inPanel)
        {
            var open = Item(L10n.S("Open Bowerbird"), Glyphs.OpenHistory, () => Show(ShortcutPanel));
            // The gesture text is shown only when the combo is actually registered, so a taken
            // shortcut is never advertised as working.
            if (_app.ShortcutRegistered)
                open.InputGestureText = _app.Shortcut.DisplayString;
            menu.Items.Add(open);
        }
        if (!_app.ShortcutRegistered && !_app.IsRecordingShortcut)
            menu.Items.Add(Item(_app.Shortcut.TakenMessage + "…", Glyphs.Warning, OpenSettings));

        // Each click flips the paused state; the check mark shows the state at the time the menu
        // was built.
        var pause = Item(L10n.S("Pause capture"), Glyphs.Pause, () => _app.SetCapturePaused(!_app.IsCapturePaused));
        pause.IsCheckable = true;
        pause.IsChecked = _app.IsCapturePaused;
        menu.Items.Add(pause);
        menu.Items.Add(new Separator());

        menu.Items.Add(Item(L10n.S("Settings…"), Glyphs.Settings, OpenSettings));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(L10n.S("Quit Bowerbird"), Glyphs.Quit, Quit));
        return menu;
    }

    /// <summary>
    /// Wraps an action in a menu entry; the click handler ignores its event arguments.
    /// </summary>
    private static MenuItem Item(string header, string glyph, Action action)
    {
        var item = new MenuItem { Header = header, Tag = glyph };
        item.Click += (_, _) => action();
        return item;
    }

    // MARK: Test-mode commands

    public async Task<string> HandleRequestAsync(string request)
    {
        switch (request)
        {
            case "activate":
                OpenSettings();
                return "ok";
            case "noop":
                return "ok";
            case "hello":
                return L10n.F("bowerbird {0}", AppVersion.Current);
            case "quit":
                // Queued at background priority rather than run here, so this method returns "ok"
                // before shutdown begins.
                _dispatcher.InvokeAsync(Quit, DispatcherPriority.Background);
                return "ok";
        }

        if (DeepLink.Parse(request, Profile.IsTest) is not { } link)
        {
            Log.Info("ignored URL");
            return "ignored";
        }
        // Only the link's type name is logged, not its contents.
        Log.Info($"URL {link.GetType().Name}");

        switch (link)
        {
            case DeepLink.Join j:
                HandleJoinLink(j.Code, j.AutoConfirm);
                break;
            case DeepLink.Settings:
                OpenSettings();
                break;
            case DeepLink.Invite i:
                HandleInviteLink(i.Code);
                break;
            case DeepLink.Panel p:
                ApplyPanelOptions(Show(ShortcutPanel), p.Options);
                break;
            case DeepLink.Tray t:
                // Picks the same window a tray click would, but shows it directly, with no toggle
                // and no reopen guard.
                var tray = _app.Layout != PanelLayout.ClassicStrip ? (IHistoryPanel)TrayPanel : Strip;
                ApplyPanelOptions(Show(tray), t.Options);
                break;
            case DeepLink.Layout l:
                _app.SetLayout(l.Value);
                break;
            case DeepLink.Onboarding o:
                ShowOnboarding(o.CreatedStep);
                break;
            case DeepLink.Item item:
            {
                // The number is resolved in the shown panel, or in the layout's panel opened for
                // it. The item is selected before the action, so an action not listed below still
                // leaves it selected.
                var model = CurrentPanel().Model;
                var target = model.ItemForShortcut(item.Number);
                if (target is null)
                    return L10n.S("no such item");
                model.SelectedId = target.Id;
                switch (item.Action)
                {
                    case ItemAction.Paste: Paste(target); break;
                    case ItemAction.Copy: Copy(target); break;
                    case ItemAction.Pin: TogglePin(target); break;
                    case ItemAction.Delete: Delete(target); break;
                }
                break;
            }
            case DeepLink.Undo:
                UndoDelete();
                break;
            case DeepLink.Close:
                HidePanels();
                break;
            case DeepLink.Wake:
                _app.RestartSync(L10n.S("test hook"));
                break;
            case DeepLink.ClearHistory cl:
                OpenSettings();
                // The auto-confirm flag is handed on to the settings window's clear-history step.
                _settings?.ConfirmClear(cl.AutoConfirm);
                break;
            case DeepLink.Menu:
                ShowTrayMenu(briefly: true);
                break;
            case DeepLink.Screenshot s:
                // The screenshot's own result, including its error messages, is returned as the
                // reply.
                return await ScreenshotAsync(s.Target, s.Out);
            case DeepLink.Dump d:
                await DumpAsync(d.Out);
                break;
            case DeepLink.Quit:
                Quit();
                break;
            case DeepLink.AnswerDialog answer:
                if (MessageDialog.Current is not { } open)
                    return L10n.S("no dialog");
                open.Answer(answer.Confirm);
                break;
            case DeepLink.Theme t:
                // Any mode other than "light" or "dark" clears the override and returns to
                // following the system.
                ThemeManager.Override = t.Mode is "light" or "dark" ? t.Mode : null;
                ThemeManager.Apply();
                break;
            case DeepLink.Drop d:
                // So there is a panel to land on.
                CurrentPanel();
                await SendFilesAsync([d.Path]);
                break;
            case DeepLink.FileCommand file:
                return await HandleFileCommandAsync(file);
            case DeepLink.KeepHistorySetting setting:
                OpenSettings();
                // Settings is opened first; "not available" comes back when the window is missing
                // or refuses the value.
                return _settings?.SelectKeepHistory(setting.Value) == true
                    ? "ok" : L10n.S("not available");
            case DeepLink.Age age:
                // An explicit id wins; otherwise the number is resolved in the current panel,
                // opening one if none is shown.
                var ageId = age.Id ?? CurrentPanel().Model.ItemForShortcut(age.Number)?.Id;
                return ageId is not null && _app.Store.BackdateForTesting(ageId, age.Days)
                    ? "ok" : L10n.S("no such item");
        }
        return "ok";
    }

    private async Task<string> HandleFileCommandAsync(DeepLink.FileCommand command)
    {
        // An id reads the item straight from the store, otherwise the number picks it in the
        // current panel. Anything not of the File kind, including null, is refused.
        var item = command.Id is { } id
            ? _app.Store.Item(id)
            : CurrentPanel().Model.ItemForShortcut(command.Number);
        if (item is not { Kind: ItemKind.File } file)
            return L10n.S("no such file");

        switch (command.Action)
        {
            case FileAction.Download:
                // Download and Save report failure to the caller; Open, Reveal and Copy always
                // return "ok" because their failures surface as toasts inside RunFileActionAsync.
                return await EnsureFileAsync(file) is null ? L10n.S("download failed") : "ok";
            case FileAction.Save:
                return await SaveFileAsync(file) is null ? L10n.S("save failed") : "ok";
            case FileAction.Open: await OpenFileAsync(file); break;
            case FileAction.Reveal: await RevealFileAsync(file); break;
            case FileAction.Copy: await CopyFileAsync(file); break;
        }
        return "ok";
    }

    private static void ApplyPanelOptions(IHistoryPanel panel, PanelOptions options)
    {
        // Filter names match the enum case-insensitively; an unknown name leaves the filter as it
        // was.
        if (options.Filter is { } filter && Enum.TryParse<ItemFilter>(filter, ignoreCase: true, out var value))
            panel.Model.Filter = value;
        if (options.Search is { } search)
            panel.Model.SearchText = search;
        if (options.CommandHints)
            panel.Model.CommandHeld = true;
        if (options.DropHint)
            panel.ShowDropHint();
        if (options.Select is { } position)
        {
            // ItemForReturn's result is not used. A position that matches no item leaves the
            // selection unchanged.
            panel.Model.ItemForReturn();
            if (panel.Model.ItemAtShortcut(position) is { } target)
                panel.Model.SelectedId = target.Id;
        }
    }

    /// <summary>A <c>bowerbird://join/</c> link. Manual clicks ask before joining; an auto-confirmed link goes straight to the join step.</summary>
    private void HandleJoinLink(string code, bool autoConfirm)
    {
        // An auto-confirmed link hands the raw code to the join step without parsing it or asking
        // first.
        if (autoConfirm)
        {
            PresentJoin(code, autoSubmit: true);
            return;
        }

        HidePanels();

        var parsed = SyncCode.TryParse(code);
        if (parsed is null)
        {
            MessageDialog.Inform(null, L10n.S("This link doesn't contain a valid sync code"),
                L10n.S("Nothing was changed. To join your history, open Settings on your other device and scan its QR code or type its code."));
            return;
        }

        // The link for the group this device already syncs: there is nothing to confirm.
        if (parsed == _app.SyncCode)
        {
            OpenSettings();
            return;
        }

        // The prompt's wording depends on whether this device already syncs and on how many local
        // items it holds.
        var prompt = new JoinLinkPrompt(_app.SyncCode is not null, _app.LocalItemCount());
        var confirmed = MessageDialog.Confirm(
            null, prompt.Title, prompt.Message,
            L10n.S("Join"),
            true, false);
        Log.Info("join from link: " + (confirmed ? "confirmed" : "cancelled"));
        if (confirmed)
            PresentJoin(parsed.Formatted, autoSubmit: true);
    }

    /// <summary>A <c>bowerbird://invite/</c> link: the code is remembered for when a new history is started on this PC.</summary>
    private void HandleInviteLink(string? code)
    {
        // The code is kept as the pending invite before any other check, so it is remembered even
        // when this device already syncs.
        HidePanels();

        if (code is null)
        {
            MessageDialog.Inform(null, L10n.S("This link doesn't contain a valid invite code"),
                L10n.S("Nothing was changed. Copy the invite code from your email and enter it when you start a new history."));
            return;
        }

        _app.PendingInvite = code;

        // A device that already syncs a group keeps it.
        if (_app.SyncCode is not null)
        {
            MessageDialog.Inform(null, L10n.S("This PC already syncs"),
                L10n.S("Your invite isn't needed to keep syncing. It will be used if you start a new history on this PC."));
            return;
        }

        // Onboarding is where a brand-new history is started.
        if (_onboarding is { IsVisible: true } open)
        {
            open.ShowWelcome();
            open.BringToFront();
            return;
        }
        if (!_app.IsOnboarded)
        {
            ShowOnboarding(false);
            return;
        }

        OpenSettings();
    }

    /// <summary>Onboarding's join step when its window is open, otherwise the settings one.</summary>
    private void PresentJoin(string prefill, bool autoSubmit)
    {
        // Only a visible onboarding window takes the join; otherwise Settings opens and shows its
        // own join step with the same prefill and submit flag.
        if (_onboarding is { IsVisible: true } open)
        {
            open.ShowJoin(prefill, autoSubmit);
            open.BringToFront();
            return;
        }
        OpenSettings();
        _settings?.ShowJoin(prefill, autoSubmit);
    }

    public void Paste(ClipItem item)
    {
        // Pasting a file item opens it instead, going through the shared file action with its
        // checks.
        if (item.Kind == ItemKind.File)
        {
            OpenFile(item);
            return;
        }
        Use(item, paste: true);
    }

    public void Copy(ClipItem item)
    {
        // A file item goes to the clipboard as the file itself, not through Use.
        if (item.Kind == ItemKind.File)
        {
            CopyFile(item);
            return;
        }
        Use(item, paste: false);
    }

    /// <summary>
    /// Called through the dispatcher from Engine.Delivered. Nothing is toasted or touched unless
    /// the write succeeded, and errors are only logged. A sender id missing from DeliveryDevices
    /// gets the generic wording.
    /// </summary>
    private async void Receive(ClipItem item, string? from)
    {
        try
        {
            if (await WriteToClipboardAsync(item) != WriteResult.Written) return;
            _app.Touch(item);
            var name = _app.DeliveryDevices.FirstOrDefault(d => d.Id == from)?.Name;
            _toast.Show(
                name is null ? L10n.S("Sent from another device — on your clipboard")
                             : L10n.F("From {0} — on your clipboard", name),
                Glyphs.Check, TimeSpan.FromSeconds(3));
        }
        catch (Exception e) { Log.Error($"receiving a sent clip failed: {e}"); }
    }

    public async void Send(ClipItem item, DeviceEntry device)
    {
        try
        {
            // True means the other device took it onto its clipboard; false means it was only
            // stored in history, which gets a warning toast shown twice as long.
            var delivered = await _app.Engine.SendToDeviceAsync(item.Id, device.Id);
            _toast.Show(
                delivered ? L10n.F("Sent to the clipboard of {0}", device.Name)
                          : L10n.F("{0} isn’t connected right now — the clip is in its history", device.Name),
                delivered ? Glyphs.Check : Glyphs.Warning,
                TimeSpan.FromSeconds(delivered ? 2 : 4));
        }
        catch (Exception e)
        {
            Log.Error("send to a device failed: " + e.Message);
            _toast.Show(L10n.S("Couldn’t send it. Check your connection."), Glyphs.Warning, TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>"Type out" on a text item. Only texts.</summary>
    public async void TypeOut(ClipItem item)
    {
        // Shares _useInFlight with Use, so a type-out never starts while a paste or copy is
        // writing, and the reverse.
        if (item.Kind != ItemKind.Text || _useInFlight) return;

        // The complete value, never the preview a truncated item holds. A store read that throws
        // counts as no full item.
        ClipItem? full = null;
        try { full = _app.Store.Item(item.Id); }
        catch (Exception e) { Log.Error("reading the full text failed: " + e.Message); }
        if (PasteText.Resolve(item, full) is not { } text)
        {
            SystemSounds.Beep.Play();
            _toast.Show(L10n.S("The full text isn't available — nothing was pasted"),
                Glyphs.Warning, TimeSpan.FromSeconds(3), AboveStrip());
            return;
        }
        var steps = Bowerbird.Core.TypeOut.Steps(text);
        // Null from Steps means the text is too long; the toast names MaxCharacters as the limit.
        if (steps is null)
        {
            SystemSounds.Beep.Play();
            _toast.Show(L10n.F("Too long to type out — up to {0} characters", Bowerbird.Core.TypeOut.MaxCharacters),
                Glyphs.Warning, TimeSpan.FromSeconds(3), AboveStrip());
            return;
        }

        _useInFlight = true;
        try
        {
            // Resolve the target before the panels hide.
            var target = _foreground.LastExternalWindow;
            HidePanels();
            _app.Touch(item);
            await Paster.TypeInto(target, steps);
        }
        catch (Exception e) { Log.Error($"type it out failed: {e}"); }
        finally { _useInFlight = false; }
    }

    // MARK: File items

    /// <summary>The local copy of a file item, downloading it first if it is remote. Returns null after telling the user how it went; never throws.</summary>
    private async Task<string?> EnsureFileAsync(ClipItem item)
    {
        if (_app.Store.LocalFilePath(item.Id) is { } local) return local;

        if (item.IsImporting)
            _toast.Show(L10n.S("Still preparing this file — try again in a moment"), Glyphs.History, TimeSpan.FromSeconds(2.5), AboveStrip());
        else
        {
            try { return await _app.Engine.DownloadFileAsync(item.Id); }
            catch (Exception e)
            {
                Log.Error($"file {item.Id} not available: {e.Message}");
                _toast.Show(FileErrorText(e), Glyphs.Warning, TimeSpan.FromSeconds(4), AboveStrip());
            }
        }
        return null;
    }

    /// <summary>A network failure says the user is offline; anything else gets the user-facing message.</summary>
    private static string FileErrorText(Exception e) => e is ApiException { IsNetwork: true }
        ? L10n.S("Can't download the file — you're offline")
        : UserFacingError.Message(e);

    /// <summary>The shared shape of every file action: one at a time per file and action, the file is made available first, and the body gets the local path. Any failure tells the user — never throws.</summary>
    private async Task RunFileActionAsync(ClipItem item, string action, Func<string, Task> body)
    {
        var key = item.Id + ":" + action;
        if (!_fileActions.Add(key)) return;

        try
        {
            if (await EnsureFileAsync(item) is not { } path) return;
            await body(path);
        }
        catch (Exception e)
        {
            Log.Error($"file {action} failed: {e.Message}");
            _toast.Show(L10n.F("Couldn't {0} “{1}”: {2}", action, item.File?.Name, e.Message),
                Glyphs.Warning, TimeSpan.FromSeconds(4), AboveStrip());
        }
        finally { _fileActions.Remove(key); }
    }

    /// <summary>Open it with its own application.</summary>
    public void OpenFile(ClipItem item) => _ = OpenFileAsync(item);

    /// <summary>
    /// Panels hide before the confirmation dialog, so the dialog is not left behind a panel; the
    /// item counts as used only once it is actually opened.
    /// </summary>
    private Task OpenFileAsync(ClipItem item) => RunFileActionAsync(item, "open", path =>
    {
        HidePanels();
        if (!ConfirmOpening(item, path)) return Task.CompletedTask;
        _app.Touch(item);
        ShellFiles.Open(path);
        return Task.CompletedTask;
    });

    /// <summary>A risky file from another device asks once before it is opened; everything else opens directly.</summary>
    private bool ConfirmOpening(ClipItem item, string path)
    {
        var name = item.File?.Name ?? Path.GetFileName(path);
        if (!item.IsRemote || !(RiskyFiles.IsRisky(name) || RiskyFiles.IsRisky(path))) return true;

        var (title, body, open) = RiskyFiles.OpenWarning(name, item.Device);
        var confirmed = MessageDialog.Confirm(null, title, body, open, true, false);
        // The log names only the extension, not the file name.
        Log.Info($"file {item.Id}: opening a {FileText.Extension(name)} from another device {(confirmed ? "confirmed" : "cancelled")}");
        return confirmed;
    }

    /// <summary>Highlight it in File Explorer.</summary>
    public void RevealFile(ClipItem item) => _ = RevealFileAsync(item);

    private Task RevealFileAsync(ClipItem item) => RunFileActionAsync(item, "show", path =>
    {
        HidePanels();
        ShellFiles.Reveal(path);
        return Task.CompletedTask;
    });

    /// <summary>Copy the file into the Downloads folder.</summary>
    public void SaveFileToDownloads(ClipItem item) => _ = SaveFileAsync(item);

    /// <summary>
    /// Returns the saved path, or null when the action was skipped or failed. UniquePath is given
    /// File.Exists so an existing file in Downloads is never overwritten.
    /// </summary>
    private async Task<string?> SaveFileAsync(ClipItem item)
    {
        string? saved = null;
        await RunFileActionAsync(item, "save", async path =>
        {
            var folder = ShellFiles.DownloadsFolder();
            Directory.CreateDirectory(folder);
            var target = FileNames.UniquePath(folder, item.File?.Name ?? Path.GetFileName(path), File.Exists);
            // Copying and marking run on the thread pool so a large file does not block the UI.
            await Task.Run(() =>
            {
                File.Copy(path, target);
                if (item.IsRemote)
                    DownloadMark.Apply(target, _app.ServerUrl);
            });
            saved = target;
            _app.Touch(item);
            Log.Info($"file {item.Id} saved to Downloads");
            _toast.Show("Saved to Downloads: " + Path.GetFileName(target),
                Glyphs.Check, TimeSpan.FromSeconds(3), AboveStrip());
        });
        return saved;
    }

    /// <summary>Put the file itself on the Windows clipboard, for pasting into a folder, a mail or a chat.</summary>
    private void CopyFile(ClipItem item) => _ = CopyFileAsync(item);

    /// <summary>
    /// A zero sequence means the write did not happen; the thrown IOException ends in the shared
    /// failure toast. Panels hide only after a successful write.
    /// </summary>
    private Task CopyFileAsync(ClipItem item) => RunFileActionAsync(item, "copy", path =>
    {
        var sequence = ClipboardAccess.WriteFiles(_window.Handle, [path]);
        if (sequence == 0)
            throw new IOException("the clipboard is busy");
        _watcher.MarkOwnWrite(sequence);
        HidePanels();
        _app.Touch(item);
        _toast.Show(L10n.S("File copied — paste it into a folder, a mail or a chat"),
            Glyphs.Check, TimeSpan.FromSeconds(2.5));
        return Task.CompletedTask;
    });

    // MARK: Drag out (IStripActions)

    /// <summary>The local copy of the file behind a drag, downloading it first if it is remote.</summary>
    public Task<string> FileForDrag(ClipItem item) =>
        _app.Store.LocalFilePath(item.Id) is { } local
            ? Task.FromResult(local)
            : _app.Engine.DownloadFileAsync(item.Id);

    /// <summary>
    /// A failed download shows its error, one still running gets the "drag it again" hint, and a
    /// completed one shows nothing.
    /// </summary>
    public void FileDragAbandoned(ClipItem item, Task<string> download)
    {
        if (download.IsFaulted && download.Exception?.InnerException is { } failure)
        {
            _toast.Show(FileErrorText(failure), Glyphs.Warning, TimeSpan.FromSeconds(4), AboveStrip());
        }
        else if (!download.IsCompleted)
        {
            // The download carries on, and a second drag finds the file local.
            _toast.Show(L10n.F("Downloading “{0}” — drag it again when it's done", item.File?.Name),
                Glyphs.Download, TimeSpan.FromSeconds(3), AboveStrip());
        }
    }

    /// <summary>A drag-out is a use.</summary>
    public void FileDraggedOut(ClipItem item) => _app.Touch(item);

    /// <summary>Drop onto the panel: DropPlan decides what is sent and what is refused.</summary>
    public void SendFiles(IReadOnlyList<string> paths) => _ = SendFilesAsync(paths);

    private async Task SendFilesAsync(IReadOnlyList<string> paths)
    {
        // Folders are passed as directories with size 0; a path that is neither folder nor file is
        // passed with size 0 too, leaving DropPlan to decide.
        var items = paths
            .Select(p => Directory.Exists(p)
                ? new DroppedPath(p, true, 0)
                : new DroppedPath(p, false, File.Exists(p) ? new FileInfo(p).Length : 0));
        // The fixed cap here is the 2 GB named in the failure toast below; the engine's limits are
        // passed alongside. A refusal toast and sending the accepted paths can both happen for one
        // drop.
        var plan = DropPlan.For(items, 2_147_483_648L, _app.Engine.Limits);
        if (plan.Refusal is { } refusal)
            _toast.Show(refusal, Glyphs.Warning, TimeSpan.FromSeconds(4), AboveStrip());

        // The dragging app is the foreground window at the time of the drop; resolved once per drop.
        var source = SourceApp.Foreground((uint)Environment.ProcessId);
        if (source is not null) _icons.Remember(source);

        foreach (var path in plan.Send)
        {
            try
            {
                var item = await _app.Engine.SendFileAsync(
                    path, source?.Name, source?.Id,
                    WicImageCodec.Shared, default, _icons.Badge(source?.Id));
                Log.Info($"file dropped: {item.Id} ({item.File?.Bytes} bytes)");
                // Only select it where a panel is on screen.
                if (ShownPanel is { } shown) shown.Model.SelectedId = item.Id;
            }
            catch (ItemNotFoundException) { }
            catch (Exception e)
            {
                Log.Error($"sending a dropped file failed: {e.Message}");
                // Example: a FileTooLargeException carrying a plan note reads "Couldn't send
                // “a.zip”. " followed by that note; without one it falls back to the 2 GB wording.
                var text = e is FileTooLargeException planned
                    ? planned.PlanMessage is { } note
                        ? "Couldn't send “" + Path.GetFileName(path) + "”. " + note
                        : "Couldn't send “" + Path.GetFileName(path) + "”: it is larger than 2 GB"
                    : "Couldn't send “" + Path.GetFileName(path) + "”: " + e.Message;
                _toast.Show(text, Glyphs.Warning, TimeSpan.FromSeconds(4), AboveStrip());
            }
        }
    }

    // MARK: IStripActions and the rest of the menu

    public void TogglePin(ClipItem item) => _app.SetPinned(!item.Pinned, item);

    /// <summary>
    /// Only pinned items can be locked; the new state is the opposite of whether the store's pin
    /// prefs list the item as locked now.
    /// </summary>
    public void ToggleLock(ClipItem item)
    {
        if (!item.Pinned) return;
        _app.Engine.SetPinLocked(item.Id, !_app.Store.PinPrefs.Locked.ContainsKey(item.Id));
    }

    public void SaveAs(ClipItem item) => _ = SaveAsAsync(item);

    /// <summary>
    /// The save dialog runs before any work, so cancelling does nothing. Unknown kinds return
    /// without a toast, and only a successful write marks the item used.
    /// </summary>
    private async Task SaveAsAsync(ClipItem item)
    {
        HidePanels();
        var (name, filter) = SaveAsText.For(item);
        var dialog = new SaveFileDialog { FileName = name, Filter = filter, AddExtension = true, OverwritePrompt = true };
        if (dialog.ShowDialog() != true) return;
        var target = dialog.FileName;

        try
        {
            switch (item.Kind)
            {
                case ItemKind.Text:
                    // The full value, never the truncated preview.
                    var text = PasteText.Resolve(item, _app.Store.Item(item.Id))
                        ?? throw new IOException("the full text isn't available");
                    await File.WriteAllTextAsync(target, text);
                    break;
                case ItemKind.Image:
                    // Stored image bytes are used when present; otherwise the image is downloaded
                    // and its file read.
                    var data = _app.Store.ImageData(item.Id) ?? await File.ReadAllBytesAsync(await _app.Engine.DownloadImageAsync(item.Id));
                    await File.WriteAllBytesAsync(target, data);
                    break;
                case ItemKind.File:
                    if (await EnsureFileAsync(item) is not { } path) return;
                    await Task.Run(() =>
                    {
                        // Overwriting is allowed here because the dialog has already asked the
                        // user about an existing file.
                        File.Copy(path, target, overwrite: true);
                        if (item.IsRemote)
                            DownloadMark.Apply(target, _app.ServerUrl);
                    });
                    break;
                default:
                    return;
            }
            _app.Touch(item);
            Log.Info($"item {item.Id} saved");
            _toast.Show("Saved: " + Path.GetFileName(target), Glyphs.Check, TimeSpan.FromSeconds(3));
        }
        catch (Exception e)
        {
            Log.Error($"save failed: {e.Message}");
            _toast.Show("Couldn't save “" + Path.GetFileName(target) + "”: " + e.Message,
                Glyphs.Warning, TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// Example: deleting the selected card with a panel open moves the selection to a neighbour,
    /// records a deadline, hides the id, restarts the timer and shows the undo toast. With no panel
    /// shown, the store deletes at once with no undo.
    /// </summary>
    public void Delete(ClipItem item)
    {
        // With no panel shown, it is a plain delete.
        var model = ShownPanel?.Model;
        if (model is null)
        {
            _app.Delete([item.Id]);
            return;
        }
        // Move the selection before the card disappears.
        if (model.SelectedId == item.Id) model.SelectNeighbour(item);

        // The card disappears from the panel, but the data stays until the undo time lapses
        // or the panel closes.
        _pendingDeletions.Add(item.Id, DateTimeOffset.UtcNow);
        // A new set is assigned rather than the old one changed, so the model receives a new value
        // when the property is set.
        model.HiddenIds = new HashSet<string>(model.HiddenIds) { item.Id };
        ScheduleDeletionCommit();
        ShowUndoToast();
    }

    /// <summary>Reverses the most recent pending deletion. Returns false once nothing is pending.</summary>
    public bool UndoDelete()
    {
        if (_pendingDeletions.UndoLast() is not { } id) return false;

        if (ShownPanel?.Model is { } model)
        {
            // The restored id leaves the hidden set and becomes the selection, but only in a panel
            // that is shown.
            var hidden = new HashSet<string>(model.HiddenIds);
            hidden.Remove(id);
            model.HiddenIds = hidden;
            model.SelectedId = id;
        }

        // The timer is recomputed because the restored id may have held the next deadline.
        ScheduleDeletionCommit();
        if (_pendingDeletions.IsEmpty)
            _toast.Show(L10n.S("Restored"), Glyphs.Restore, TimeSpan.FromSeconds(1.2), AboveStrip(), UndoToastTag);
        else
            ShowUndoToast();
        return true;
    }

    /// <summary>
    /// The toast lasts until the latest deadline, at least one second. Example: a deadline 3.4 s
    /// away gives a 3.4 s toast, and one already past gives 1 s.
    /// </summary>
    private void ShowUndoToast()
    {
        var remaining = (_pendingDeletions.LatestDeadline ?? DateTimeOffset.UtcNow) - DateTimeOffset.UtcNow;
        _toast.Show(L10n.S("Deleted — Undo (Ctrl+Z)"), "\uE74D",
            remaining < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining,
            AboveStrip(), UndoToastTag);
    }

    /// <summary>
    /// The timer waits for the earliest deadline, at least 50 ms. Example: a deadline already past
    /// gives 50 ms; nothing pending leaves the timer stopped.
    /// </summary>
    private void ScheduleDeletionCommit()
    {
        _deletionTimer.Stop();
        if (_pendingDeletions.NextDeadline is not { } due) return;
        var delay = due - DateTimeOffset.UtcNow;
        _deletionTimer.Interval = delay < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : delay;
        _deletionTimer.Start();
    }

    /// <summary>
    /// Only the deletions now due are committed; scheduling again covers any later ones still
    /// waiting.
    /// </summary>
    private void CommitDueDeletions()
    {
        _deletionTimer.Stop();
        Commit(_pendingDeletions.TakeDue(DateTimeOffset.UtcNow));
        ScheduleDeletionCommit();
    }

    /// <summary>A panel is closing: the pending deletions are final now.</summary>
    private void CommitAllDeletions()
    {
        _deletionTimer.Stop();
        var ids = _pendingDeletions.TakeAll();
        if (ids.Count == 0) return;
        _toast.Dismiss(UndoToastTag);
        Commit(ids);
    }

    /// <summary>
    /// An empty list never reaches the model.
    /// </summary>
    private void Commit(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) return;
        Log.Info($"deleting {ids.Count} item(s) (undo time over)");
        _app.Delete(ids);
    }

    /// <summary>Just above the strip while it is shown, otherwise 0.</summary>
    private int AboveStrip()
    {
        if (_strip is not { IsShown: true })
            return 0;
        return (int)Math.Round(324d * Screens.UnderCursor().Scale);
    }

    /// <summary>
    /// async void, so panel clicks fire and forget. A failed write beeps and toasts instead of
    /// staying silent; only a successful write hides panels, marks the item used and pastes or
    /// confirms.
    /// </summary>
    private async void Use(ClipItem item, bool paste)
    {
        // Two clipboard writes must not interleave.
        if (_useInFlight)
        {
            Log.Info("paste/copy ignored: another one is in flight");
            return;
        }

        _useInFlight = true;
        try
        {
            var written = await WriteToClipboardAsync(item);
            if (written != WriteResult.Written)
            {
                if (written == WriteResult.FullTextMissing)
                {
                    // Never paste the truncated preview instead of the clip.
                    SystemSounds.Beep.Play();
                    _toast.Show(L10n.S("The full text isn't available — nothing was pasted"),
                        Glyphs.Warning, TimeSpan.FromSeconds(3), AboveStrip());
                }
                else
                {
                    // Never a silent no-op.
                    SystemSounds.Beep.Play();
                    _toast.Show(L10n.S("This item couldn't be copied"), Glyphs.Warning, TimeSpan.FromSeconds(2.5),
                        AboveStrip());
                }
                return;
            }

            // The paste target is captured before HidePanels changes which window is in front.
            var target = _foreground.LastExternalWindow;
            HidePanels();
            _app.Touch(item);

            if (paste)
                await Paster.PasteInto(target);
            else
                _toast.Show(L10n.S("Copied"), Glyphs.Check, TimeSpan.FromSeconds(1.5));
        }
        catch (Exception e)
        {
            // An async void must not let a failed read or paste end the app.
            Log.Error($"paste/copy failed: {e}");
            SystemSounds.Beep.Play();
            _toast.Show(L10n.S("This item couldn't be copied"), Glyphs.Warning, TimeSpan.FromSeconds(2.5), AboveStrip());
        }
        finally
        {
            _useInFlight = false;
        }
    }

    /// <summary>
    /// FullTextMissing is kept apart from Failed so Use can say that the full text, not the
    /// clipboard, was the problem.
    /// </summary>
    private enum WriteResult { Written, FullTextMissing, Failed }

    /// <summary>
    /// Returns Written only when a clipboard write gave a nonzero sequence, which the watcher then
    /// receives. Text comes in full from the store; images come from the store or a download. Any
    /// other kind fails.
    /// </summary>
    private async Task<WriteResult> WriteToClipboardAsync(ClipItem item)
    {
        uint sequence;
        switch (item.Kind)
        {
            case ItemKind.Text:
                // The full value comes from the store.
                ClipItem? full = null;
                // A store read that throws is logged and treated as if no full item exists.
                try { full = _app.Store.Item(item.Id); }
                catch (Exception e) { Log.Error("reading the full text failed: " + e.Message); }

                // Never fall back to the preview. A deleted item has nothing to paste.
                if (PasteText.Resolve(item, full) is not { } text)
                    return full?.IsDeleted == true || !item.IsTextTruncated
                        ? WriteResult.Failed
                        : WriteResult.FullTextMissing;

                sequence = ClipboardAccess.WriteText(_window.Handle, text);
                break;

            case ItemKind.Image:
                var data = _app.Store.ImageData(item.Id);
                if (data is null)
                {
                    // The tagged toast shows while downloading and is dismissed right after,
                    // whether the download worked or not.
                    _toast.Show(L10n.S("Downloading the image…"), Glyphs.Download, TimeSpan.FromSeconds(30),
                        AboveStrip(), "download");
                    try
                    {
                        var path = await _app.Engine.DownloadImageAsync(item.Id);
                        data = await File.ReadAllBytesAsync(path);
                    }
                    catch (Exception e) { Log.Error("image download for paste failed: " + e.Message); }
                    _toast.Dismiss("download");
                }
                if (data is null) return WriteResult.Failed;

                try
                {
                    // Decoding comes first, so bytes that cannot be read as an image fail here and
                    // are logged; the decoded frame also supplies the DIB written with the PNG.
                    var frame = WicImageCodec.Decode(data);
                    // A PNG goes back as stored; any other format is re-encoded as PNG.
                    var pasteBytes = WicImageCodec.Sniff(data) == ImageFormat.Png ? data : WicImageCodec.EncodePng(frame);
                    sequence = ClipboardAccess.WriteImage(_window.Handle, pasteBytes, Dib.FromImage(frame));
                }
                catch (Exception e)
                {
                    Log.Error("image clipboard write failed: " + e.Message);
                    return WriteResult.Failed;
                }

                break;

            default:
                // Files go to the file actions before reaching here.
                return WriteResult.Failed;
        }

        if (sequence == 0) return WriteResult.Failed;
        _watcher.MarkOwnWrite(sequence);
        return WriteResult.Written;
    }

    /// <summary>Copies the sync code to the clipboard, concealed from clipboard history.</summary>
    public void CopySyncCode(SyncCode code)
    {
        var sequence = ClipboardAccess.WriteText(_window.Handle, code.Formatted, concealed: true);
        if (sequence == 0)
        {
            _toast.Show(L10n.S("Couldn't copy the code"), Glyphs.Warning, TimeSpan.FromSeconds(2));
            return;
        }
        _watcher.MarkOwnWrite(sequence);
        _toast.Show(L10n.S("Sync code copied"), Glyphs.Check, TimeSpan.FromSeconds(2));
    }

    /// <summary>One screenshot target. Returns "ok" or an error message.</summary>
    private async Task<string> ScreenshotAsync(string target, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return L10n.S("missing out");

        var margin = 0;
        Window? w;
        switch (target)
        {
            case "strip": w = (Window)Show(Strip); break;
            case "search": w = (Window)Show(SearchPanel); break;
            case "tray": w = (Window)Show(TrayPanel); break;
            case "shelf": w = (Window)Show(Shelf); break;
            case "settings":
                OpenSettings();
                // Settings is scrolled to the top so each capture starts from the same place.
                _settings?.Scroller.ScrollToTop();
                w = _settings;
                break;
            case "settings-history":
                OpenSettings();
                _settings?.ShowHistorySection();
                w = _settings;
                break;
            case "onboarding":
                // An onboarding window already visible is captured as it is, without resetting its
                // step.
                if (_onboarding is not { IsVisible: true })
                    ShowOnboarding(false);
                w = _onboarding;
                break;
            case "dialog": w = MessageDialog.Current; break;
            case "toast":
                w = _toast;
                margin = 0;
                break;
            case "menu":
                ShowTrayMenu(briefly: true);
                // A shorter wait, after which the menu is captured from its own window rather than
                // through the common path below.
                await Task.Delay(700);
                return CaptureMenu(path);
            case "screen":
                await Task.Delay(700);
                var area = Screens.UnderCursor();
                // Captures the whole screen under the cursor.
                Screens.CaptureRect(area.Bounds.Left, area.Bounds.Top, area.Bounds.Width, area.Bounds.Height, path);
                return "ok";
            default:
                return L10n.S("unknown target");
        }

        if (w is null) return L10n.S("not shown");
        // Only windows of the FluentWindow type are brought to front before the capture.
        if (w is FluentWindow fw) fw.BringToFront();
        await Task.Delay(900);
        Screens.CaptureWindow(w, path, margin);
        return "ok";
    }

    /// <summary>
    /// The popup's window is found through its presentation source, and its screen rectangle is
    /// captured; a menu never opened or already gone gives a message.
    /// </summary>
    private string CaptureMenu(string path)
    {
        if (_menu is not null
            && PresentationSource.FromVisual(_menu) is HwndSource source)
        {
            Native.GetWindowRect(source.Handle, out var rect);
            Screens.CaptureRect(rect.Left, rect.Top, rect.Width, rect.Height, path);
            return "ok";
        }
        return L10n.S("menu not open");
    }

    /// <summary>
    /// The watcher is drained first, so clips just captured appear in the dump. The JSON is built
    /// in memory and written only once it is complete, creating the folder if needed.
    /// </summary>
    private async Task DumpAsync(string path)
    {
        await _watcher.DrainAsync();
        // Up to 200 rows, with 200-character text previews.
        var items = _app.Store.Items(new ItemQuery { Limit = 200, TextPreviewLength = 200 });
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteString("version", AppVersion.Current);
            json.WriteString("update", UpdateText.Status(_updater.State, DateTimeOffset.UtcNow));
            json.WriteString("status", _app.Status.Kind.ToString());
            json.WriteString("statusText", _app.Status.DisplayText);
            json.WriteString("groupId", _app.SyncCode?.GroupId);
            json.WriteString("deviceName", _app.DeviceName);
            json.WriteNumber("lastSeq", _app.Store.LastSeq);
            json.WriteNumber("pending", _app.Store.PendingCount());
            json.WriteNumber("captures", _watcher.CaptureCount);
            json.WriteBoolean("shortcutRegistered", _app.ShortcutRegistered);
            json.WriteString("shortcut", _app.Shortcut.DisplayString);
            json.WriteBoolean("stripShown", _strip?.IsShown == true);
            json.WriteString("layout", _app.Layout.Wire());
            // The shelf arm must come before the plain tray arm, since both are TrayPanelWindow
            // and only the reference to _shelf tells them apart.
            json.WriteString("panel", ShownPanel switch
            {
                StripWindow => "strip",
                TrayPanelWindow t when t == _shelf => "shelf",
                TrayPanelWindow => "tray",
                SearchWindow => "search",
                _ => null
            });
            json.WriteBoolean("dark", ThemeManager.IsDark);
            json.WriteBoolean("backdrop", WindowEffects.BackdropSupported);
            json.WriteString("keepHistory", _app.Engine.KeepHistory.Wire());
            json.WriteBoolean("keepHistoryPending", _app.Engine.IsKeepHistoryPending);
            json.WriteString("keepHistoryShown", _app.KeepHistory.Wire());
            // Usage and plan limits are written only when the engine has them, so these keys may
            // be missing from the dump.
            if (_app.Engine.Usage is { } usage)
            {
                json.WriteNumber("usageBytes", usage.Bytes);
                json.WriteNumber("usageQuota", usage.Quota);
                json.WriteString("usageText", KeepHistoryText.Usage(usage));
            }
            json.WriteString("plan", _app.Engine.Plan.Wire());
            if (_app.Engine.Limits is { } limits)
            {
                json.WriteString("limitsPlan", limits.Plan.Wire());
                json.WriteNumber("limitsQuotaBytes", limits.QuotaBytes);
                json.WriteNumber("limitsMaxFileBytes", limits.MaxFileBytes);
                json.WriteNumber("limitsMaxRetentionDays", limits.MaxRetentionDays);
                json.WriteString("planText", PlanText.Name(limits, null));
            }
            json.WriteString("filesFolder", _app.Store.FilesDirectory);
            json.WriteString("downloadsFolder", ShellFiles.DownloadsFolder());
            json.WriteStartArray("items");
            foreach (var item in items)
            {
                json.WriteStartObject();
                json.WriteString("id", item.Id);
                json.WriteString("kind", item.Kind.RawValue());
                json.WriteString("text", item.Text);
                json.WriteString("app", item.App);
                json.WriteString("appId", item.AppId);
                json.WriteString("device", item.Device);
                json.WriteString("platform", item.Platform);
                json.WriteString("state", item.SyncState.ToString());
                json.WriteBoolean("pinned", item.Pinned);
                json.WriteNumber("sortAt", item.SortAtMs);
                json.WriteBoolean("remote", item.IsRemote);
                json.WriteBoolean("imageFile", item.ImageFilePath is not null);
                if (item.File is { } file)
                {
                    json.WriteString("fileName", file.Name);
                    json.WriteNumber("fileBytes", file.Bytes);
                    json.WriteString("filePath", item.FilePath);
                    json.WriteBoolean("importing", item.IsImporting);
                    // Transfer details appear only for a file the engine is moving at the moment.
                    if (_app.Engine.Transfer(item.Id) is { } transfer)
                    {
                        json.WriteString("transfer", transfer.Phase.ToString());
                        json.WriteNumber("transferDone", transfer.Done);
                        json.WriteString("transferMessage", transfer.Message);
                    }
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        // GetFullPath turns a relative path into an absolute one first, so it always has a
        // directory part to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path, stream.ToArray());
    }

    /// <summary>Restarts into a downloaded update, if the updater agrees.</summary>
    public void RestartToUpdate()
    {
        // Nothing happens unless the updater agrees to restart.
        if (!_updater.RequestRestart()) return;
        Log.Info("restart to update");
        Quit();
    }

    /// <summary>
    /// Pending deletions are committed before shutdown so they become final instead of being
    /// dropped.
    /// </summary>
    public void Quit()
    {
        // Pending deletions become final on exit.
        CommitAllDeletions();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Deletions are committed first, while the model and store are still alive; models are
    /// disposed before _app, and the message window goes last because the watcher, tray icon and
    /// hotkey were built on it.
    /// </summary>
    public void Dispose()
    {
        CommitAllDeletions();
        _hotKey.Dispose();
        _watcher.Dispose();
        _tray.Dispose();
        _foreground.Dispose();
        _stripModel?.Dispose();
        _trayModel?.Dispose();
        _searchModel?.Dispose();
        _shelfModel?.Dispose();
        _app.Dispose();
        _window.Dispose();
    }
}
