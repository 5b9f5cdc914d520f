/*
 * Reads every saved setting from the local store into bindable properties, builds the sync engine
 * over that store, and then copies engine and store events into those properties through the
 * dispatcher. Status events re-read the sync code, the counts and the group settings, and a
 * connect also starts a staged device-list refresh. Each public setter updates its property
 * through Set and persists the value to the store. Keep-history writes run on a background chain
 * that ends by re-reading the engine. EnforcePlan runs after every settings refresh and reverts
 * the Pro-only choices once access has lapsed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Bowerbird.Core;
using Bowerbird.Logic;
using Bowerbird.UI;
using Bowerbird.Win32;

namespace Bowerbird;

/// <summary>The app's single model. The panel views bind to it and the background work writes to it.
/// It owns the local store and the sync engine and exposes what the UI shows. Engine events are
/// handed back to the UI thread through the dispatcher.
/// </summary>
internal sealed class AppModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Store keys for values saved as plain strings. The value "1" means on, and writing null
    /// removes the key.
    /// </summary>
    private const string OnboardedKey = "win.onboarded";
    private const string ShortcutKey = "win.shortcut";
    private const string GoldIconKey = "win.goldIcon";

    /// <summary>Files up to this size download on their own. Bigger ones are not pulled down
    /// automatically by background sync.</summary>
    public const long AutoDownloadFileBytes = 26_214_400;

    /// <summary>
    /// Engine and store callbacks are posted through this dispatcher, so property changes and
    /// PropertyChanged are raised on its thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    public Profile Profile { get; }
    public System.Uri ServerUrl { get; }
    public LocalStore Store { get; }
    public SyncEngine Engine { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the shortcut or its recording state changes, so the hotkey can be
    /// registered again.</summary>
    public event Action? ShortcutChanged;

    public event Action<string>? TransferChanged;

    private SyncStatus _status;
    private SyncCode? _syncCode;
    /// <summary>
    /// Starts true, so no registration failure shows until one is reported.
    /// </summary>
    private bool _shortcutRegistered = true;
    private bool _isCapturePaused;
    private bool _startsAtNewest;
    private bool _skipsSecrets;
    private bool _cleansLinks;
    private bool _removesCodes;
    private string? _deviceName;
    private KeyCombo _shortcut;
    private bool _isRecordingShortcut;
    private int _pendingCount;
    private int _pinnedCount;
    private KeepHistory _keepHistory;
    private bool _isKeepHistoryPending;
    private GroupUsage? _usage;
    private GroupPlan _plan;
    private GroupLimits? _limits;
    private PanelLayout _layout;
    /// <summary>
    /// Starts null, so the first EnforcePlan always raises a HasPro change.
    /// </summary>
    private ProAccess? _lastAccess;
    private bool _goldIcon;
    public Look Look { get; private set; } = Look.Paper;

    /// <summary>Serial chain for writes to the group: each post runs only after the previous one
    /// settles, and the settings are re-read after every write, so the screen shows what the engine
    /// holds.</summary>
    private Task _keepHistoryWork = Task.CompletedTask;

    /// <summary>
    /// No PropertyChanged listener can exist yet, so the property setters here only fill the
    /// fields.
    /// </summary>
    public AppModel(Profile profile, Dispatcher dispatcher)
    {
        Profile = profile;
        _dispatcher = dispatcher;
        Store = new LocalStore(StoreLocation.InDirectory(profile.Directory), Environment.MachineName, "windows");
        IsCapturePaused = Store.IsCapturePaused;
        StartsAtNewest = Store.StartsAtNewest;
        SkipsSecrets = Store.SkipsSecrets;
        CleansLinks = Store.CleansLinks;
        Look = Store.Look;
        // Only records the global look here; SetLook also calls Apply.
        ThemeManager.Look = Look;
        RemovesCodes = Store.RemovesCodes;
        DeviceName = Store.DeviceName;
        // When FromStorage returns null, for example because the key was cleared, the shortcut
        // falls back to KeyCombo.Default.
        _shortcut = KeyCombo.FromStorage(Store.GetString(ShortcutKey)) ?? KeyCombo.Default;
        // Only the exact string "1" turns the gold icon on. A missing key or any other value means
        // off.
        _goldIcon = Store.GetString(GoldIconKey) == "1";
        AppIconChoice.Gold = _goldIcon;
        _layout = PanelLayouts.Load(Store);

        // Pairing codes are kept in a file in the profile directory and wrapped through the
        // DpapiProtector.
        var codes = new ProtectedFileCodeStorage(profile.Directory, new DpapiProtector());
        // ServerUrl falls back to ApiClient.DefaultBaseUrl when the profile names no server. This
        // resolved value is also what the engine uses as its download origin.
        ServerUrl = profile.ServerUrl ?? ApiClient.DefaultBaseUrl;
        // Images download eagerly. Files download automatically only up to AutoDownloadFileBytes,
        // which is 26,214,400 bytes (25 × 1024 × 1024).
        Engine = new SyncEngine(
            Store,
            new ApiClient(profile.ServerUrl),
            codes,
            new SyncEngineOptions
            {
                AppVersion = Updates.AppVersion.Current,
                EagerImageDownload = true,
                AutoDownloadFileBytes = AutoDownloadFileBytes,
                DownloadOrigin = ServerUrl,
            });
        // Transfer notices are posted at Background priority and the dispatcher operation is
        // discarded, so the engine thread never waits on the UI.
        Engine.TransferChanged += id =>
            _ = _dispatcher.InvokeAsync(() => TransferChanged?.Invoke(id), DispatcherPriority.Background);
        // Takes a snapshot before subscribing, so the fields hold values even if no status event
        // ever arrives.
        _status = Engine.CurrentStatus;
        _syncCode = Engine.SyncCode;

        // The sync code is re-read here because a status change can come with a new or cleared
        // code. PendingCount depends on that code, which is why it refreshes afterwards.
        Engine.StatusChanged += status => _dispatcher.InvokeAsync(() =>
        {
            Status = status;
            SyncCode = Engine.SyncCode;
            // Connected: the first Synced after any other settled status, not every pass.
            var connected = status.Kind == SyncStatusKind.Synced && _settledKind != SyncStatusKind.Synced;
            if (status.Kind != SyncStatusKind.Syncing) _settledKind = status.Kind;
            if (connected)
            {
                // RefreshDelivery is async void, so this handler returns at once while the refresh
                // continues on its own.
                RefreshDelivery();
            }

            RefreshPendingCount();
            RefreshKeepHistory();
        });
        Engine.GroupSettingsChanged += () =>
            _ = _dispatcher.InvokeAsync(RefreshKeepHistory, DispatcherPriority.Background);
        Store.Changed += (_, _) =>
            _ = _dispatcher.InvokeAsync(RefreshPendingCount, DispatcherPriority.Background);
        // These first refreshes fill the counts and group settings before any event arrives.
        RefreshPendingCount();
        RefreshKeepHistory();
    }

    // MARK: state the UI reads

    public SyncStatus Status { get => _status; private set => Set(ref _status, value); }

    public SyncCode? SyncCode { get => _syncCode; private set => Set(ref _syncCode, value); }

    public bool IsCapturePaused { get => _isCapturePaused; private set => Set(ref _isCapturePaused, value); }

    public bool StartsAtNewest { get => _startsAtNewest; private set => Set(ref _startsAtNewest, value); }

    public bool SkipsSecrets { get => _skipsSecrets; private set => Set(ref _skipsSecrets, value); }

    public bool CleansLinks { get => _cleansLinks; private set => Set(ref _cleansLinks, value); }

    public string? DeviceName { get => _deviceName; private set => Set(ref _deviceName, value); }

    public KeyCombo Shortcut { get => _shortcut; private set => Set(ref _shortcut, value); }

    /// <summary>False while the shortcut could not be registered.</summary>
    public bool ShortcutRegistered { get => _shortcutRegistered; set => Set(ref _shortcutRegistered, value); }

    public bool IsRecordingShortcut { get => _isRecordingShortcut; private set => Set(ref _isRecordingShortcut, value); }

    public int PendingCount { get => _pendingCount; private set => Set(ref _pendingCount, value); }

    public int PinnedCount { get => _pinnedCount; private set => Set(ref _pinnedCount, value); }

    public KeepHistory KeepHistory { get => _keepHistory; private set => Set(ref _keepHistory, value); }

    public bool IsKeepHistoryPending { get => _isKeepHistoryPending; private set => Set(ref _isKeepHistoryPending, value); }

    public GroupUsage? Usage { get => _usage; private set => Set(ref _usage, value); }

    public GroupPlan Plan { get => _plan; private set => Set(ref _plan, value); }

    /// <summary>The cloud group's limits as the engine reports them from the server. Null until
    /// known.</summary>
    public GroupLimits? Limits { get => _limits; private set => Set(ref _limits, value); }

    /// <summary>How this device shows the shared clipboard - the panel layout.</summary>
    public PanelLayout Layout { get => _layout; private set => Set(ref _layout, value); }

    /// <summary>A pending invite; cleared once a group is created with it.</summary>
    public string? PendingInvite { get; set; }

    /// <summary>Whether first-run onboarding has been answered on this device.</summary>
    public bool IsOnboarded => Store.GetString(OnboardedKey) == "1";

    /// <summary>Record that onboarding is answered, joining or skipping.</summary>
    public void MarkOnboarded() => Store.SetString(OnboardedKey, "1");

    /// <summary>
    /// PendingCount is 0 whenever there is no sync code. Any exception is swallowed and leaves the
    /// previous counts in place.
    /// </summary>
    private void RefreshPendingCount()
    {
        try
        {
            PendingCount = SyncCode is null ? 0 : Store.PendingCount();
            PinnedCount = Store.PinnedCount();
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// EnforcePlan must run after Limits is copied, because ProAccess is computed from it. An
    /// exception part-way through leaves the later properties at their old values.
    /// </summary>
    private void RefreshKeepHistory()
    {
        try
        {
            KeepHistory = Engine.KeepHistory;
            IsKeepHistoryPending = Engine.IsKeepHistoryPending;
            Usage = Engine.Usage;
            Plan = Engine.Plan;
            Limits = Engine.Limits;
            EnforcePlan();
        }
        catch (System.Exception)
        {
        }
    }

    // MARK: syncing

    public void Start() => Engine.Start();

    /// <summary>Rebuild the sync connection after an out-of-band change. No-op when there's no code
    /// or the code was rejected.</summary>
    public void RestartSync(string reason)
    {
        // A restart is skipped when there is no code or the code was rejected.
        if (SyncCode is null || Status == SyncStatus.CodeRejected)
        {
            return;
        }

        Log.Info($"restarting sync ({reason})");
        Engine.Stop();
        Engine.Start();
    }

    /// <summary>Change the panel shortcut; listeners re-register the new combo.</summary>
    public void SetShortcut(KeyCombo combo)
    {
        Shortcut = combo;
        // The default combo clears the key, so on the next launch FromStorage gets null and the
        // constructor restores Default.
        Store.SetString(ShortcutKey, combo == KeyCombo.Default ? null : combo.StorageString);
        // ShortcutChanged fires even when the combo is unchanged, although Set then raises no
        // PropertyChanged.
        ShortcutChanged?.Invoke();
    }

    /// <summary>Toggle recording a new shortcut; listeners re-register whatever the combo is then.</summary>
    public void SetRecordingShortcut(bool recording)
    {
        // An unchanged state is skipped, so listeners do not re-register the hotkey for nothing.
        if (recording == IsRecordingShortcut)
        {
            return;
        }

        IsRecordingShortcut = recording;
        ShortcutChanged?.Invoke();
    }

    public void SetLayout(PanelLayout layout)
    {
        if (layout == Layout)
        {
            return;
        }

        Log.Info($"layout → {PanelLayouts.Wire(layout)}");
        // Persisted before the property changes. EnforcePlan calls this method too, so a forced
        // layout survives a restart.
        PanelLayouts.Save(Store, layout);
        Layout = layout;
    }

    public void SetCapturePaused(bool paused)
    {
        IsCapturePaused = paused;
        Store.SetCapturePaused(paused);
    }

    public void SetStartsAtNewest(bool on)
    {
        StartsAtNewest = on;
        Store.SetStartsAtNewest(on);
    }

    public void SetSkipsSecrets(bool on)
    {
        SkipsSecrets = on;
        Store.SetSkipsSecrets(on);
    }

    public bool RemovesCodes { get => _removesCodes; private set => Set(ref _removesCodes, value); }

    public void SetRemovesCodes(bool on)
    {
        RemovesCodes = on;
        Store.SetRemovesCodes(on);
    }

    /// <summary>Whether Pro features are available, derived from the sync status and the group's
    /// limits.</summary>
    public ProAccess ProAccess => ProAccessRules.Of(Status.Kind, Limits);

    /// <summary>
    /// HasPro is true only when access is Unlocked.
    /// </summary>
    public bool HasPro => ProAccess == ProAccess.Unlocked;

    /// <summary>
    /// ProAccess and HasPro are computed rather than stored, so the HasPro change is raised by
    /// hand, and only when access differs from the last value seen. For example, when access turns
    /// Locked with SideShelf, a non-Paper look and the gold icon in use, the look becomes Paper,
    /// the layout becomes TrayAndSearch and the icon goes back to plain, and each change is saved
    /// to the store.
    /// </summary>
    private void EnforcePlan()
    {
        if (_lastAccess != ProAccess)
        {
            _lastAccess = ProAccess;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasPro)));
        }

        // Only a lapsed plan falls back to the default look, layout and icon.
        if (ProAccess != ProAccess.Locked)
        {
            return;
        }

        // Looks are compared by Id, not by instance.
        if (Look.Id != Look.Paper.Id)
        {
            SetLook(Look.Paper);
        }

        if (Layout == PanelLayout.SideShelf)
        {
            SetLayout(PanelLayout.TrayAndSearch);
        }

        if (GoldIcon)
        {
            SetGoldIcon(false);
        }
    }

    public bool GoldIcon { get => _goldIcon; private set => Set(ref _goldIcon, value); }

    public void SetGoldIcon(bool gold)
    {
        if (gold == GoldIcon)
        {
            return;
        }

        // Writing null removes the key, so the constructor reads the icon as not gold.
        Store.SetString(GoldIconKey, gold ? "1" : null);
        AppIconChoice.Gold = gold;
        GoldIcon = gold;
    }

    public void SetLook(Look look)
    {
        // Equal Ids are skipped. Otherwise the look is saved, set globally, and then applied with
        // ThemeManager.Apply.
        if (look.Id == Look.Id)
        {
            return;
        }

        Look = look;
        Store.SetLook(look);
        ThemeManager.Look = look;
        ThemeManager.Apply();
    }

    public void SetCleansLinks(bool on)
    {
        CleansLinks = on;
        Store.SetCleansLinks(on);
    }

    public void SetDeviceName(string name)
    {
        Store.SetDeviceName(name);
        // Read back from the store, so the property shows whatever the store kept rather than the
        // raw input.
        DeviceName = Store.DeviceName;
    }

    /// <summary>Change how long the group keeps history. The shown value changes at once; the write
    /// and a settings re-read run behind it, serially, so afterwards the screen shows what the engine
    /// actually holds.</summary>
    public void SetKeepHistory(KeepHistory value)
    {
        // Nothing happens without a group, or when the value is unchanged.
        if (SyncCode is null)
        {
            return;
        }

        if (value == KeepHistory)
        {
            return;
        }

        // Checked against the known limits only; unknown limits allow the change.
        if (Limits is { } limits && !limits.Allows(value))
        {
            return;
        }

        Log.Info($"keep history → {KeepHistoryValues.Wire(value)}");
        // The new value shows at once, before the write. The later refresh replaces it with the
        // engine's value, which restores the old value if the write failed.
        KeepHistory = value;
        // Each continuation waits for the previous one and runs on the thread pool. Errors are
        // caught and logged, so the chain never faults. For example, choosing one value and then
        // another quickly posts two writes in order, each followed by a refresh, and the screen
        // ends on what the engine holds after the second.
        _keepHistoryWork = _keepHistoryWork.ContinueWith(_ =>
        {
            try
            {
                Engine.SetKeepHistory(value);
            }
            catch (System.Exception error)
            {
                Log.Error($"keep history failed: {error.Message}");
            }

            // The refresh is posted back to the dispatcher, so the properties change on the UI
            // thread.
            _dispatcher.InvokeAsync(RefreshKeepHistory);
        }, TaskScheduler.Default);
    }

    /// <summary>Ask the engine to re-read the group's settings while syncing.</summary>
    public void RefreshGroupSettings()
    {
        // Same guard as RestartSync: nothing happens without a code or when the code is rejected.
        if (SyncCode is not null && Status != SyncStatus.CodeRejected)
        {
            Engine.RefreshGroupSettings();
        }
    }

    // MARK: pairing

    /// <summary>Create a group and return its code; a given invite is consumed. Throws when the
    /// engine fails.</summary>
    public async Task<SyncCode> CreateGroupAsync(string? invite = null)
    {
        // An engine failure propagates before anything changes, so the pending invite is kept for
        // another try.
        var code = await Engine.CreateGroupAsync(invite);
        if (invite is not null)
        {
            PendingInvite = null;
        }

        SyncCode = code;
        Engine.Start();
        return code;
    }

    /// <summary>Join a group by its code; throws when the engine rejects it.</summary>
    public async Task JoinAsync(SyncCode code)
    {
        // A rejected join throws here, so SyncCode stays unchanged and the engine is not started.
        await Engine.JoinAsync(code);
        SyncCode = code;
        Engine.Start();
    }

    public async Task<SyncCode> NewSyncCodeAsync()
    {
        var code = await Engine.NewSyncCodeAsync();
        SyncCode = code;
        Engine.Start();
        return code;
    }

    public async Task StopSyncingAsync()
    {
        // SyncCode is cleared only after the engine confirms. The next count refresh then reports
        // PendingCount as 0.
        await Engine.StopSyncingAsync();
        SyncCode = null;
    }

    public void SyncNow()
    {
        // The engine is started before a sync is requested.
        Engine.Start();
        Engine.RequestSync();
    }

    // MARK: panel actions

    public void SetPinned(bool pinned, ClipItem item)
    {
        // Only ItemNotFoundException is swallowed, and other errors propagate. A sync is requested
        // only after a successful pin.
        try
        {
            Store.SetPinned(pinned, item.Id);
            Engine.RequestSync();
        }
        catch (ItemNotFoundException)
        {
            // The item is already gone; nothing to pin.
        }
    }

    public void Delete(IReadOnlyList<string> ids)
    {
        // Each id is handled on its own, so one failure is logged and the rest are still deleted.
        // CancelTransfer runs only when the delete succeeded.
        foreach (var id in ids)
        {
            try
            {
                Store.Delete(id);
                // Whatever was riding on that payload stops at once.
                Engine.CancelTransfer(id);
            }
            catch (System.Exception error)
            {
                Log.Error($"delete failed: {error.Message}");
            }
        }

        // One sync covers the whole batch, and none is requested for an empty list.
        if (ids.Count > 0)
        {
            Engine.RequestSync();
        }
    }

    /// <summary>Clear all history; returns the removed count for the confirmation note.</summary>
    public int ClearHistory()
    {
        // The engine clears the history, not the store directly.
        var removed = Engine.ClearHistory();
        Log.Info($"cleared history: {removed} items");
        return removed;
    }

    public int LocalItemCount() => Store.CountItems();

    /// <summary>Bump the item's updated stamp so the next sync hands it on again.</summary>
    public void Touch(ClipItem item)
    {
        try
        {
            Store.Touch(item.Id);
            Engine.RequestSync();
        }
        catch (ItemNotFoundException)
        {
            // The item is already gone; nothing to touch.
        }
    }

    // MARK: plumbing

    /// <summary>Re-read the device list a few times after connecting. Each new refresh cancels its
    /// predecessor before that one can overwrite the list.</summary>
    private async void RefreshDelivery()
    {
        // Reads the device list at 0, 2.5 and 12.5 seconds after a connect, since each delay
        // follows the previous read. DevicesAsync gets no token, so cancellation is checked after
        // it returns to keep a stale read from replacing a newer one. Cancelled delays and failed
        // reads end the loop silently.
        _deliveryRefresh?.Cancel();
        var cancel = _deliveryRefresh = new CancellationTokenSource();
        try
        {
            foreach (var wait in new[] { 0, 2_500, 10_000 })
            {
                await Task.Delay(wait, cancel.Token);
                var listing = await Engine.DevicesAsync(default);
                if (cancel.IsCancellationRequested)
                {
                    return;
                }

                DeliveryDevices = listing.Entries;
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>The last status kind other than Syncing, which tells a new connection from the next pass.</summary>
    private SyncStatusKind _settledKind;

    /// <summary>The running delivery refresh, cancelled when a new one starts.</summary>
    private CancellationTokenSource? _deliveryRefresh;

    public IReadOnlyList<DeviceEntry> DeliveryDevices { get; private set; } = System.Array.Empty<DeviceEntry>();

    /// <summary>
    /// The engine stops before the store it uses is disposed.
    /// </summary>
    public void Dispose()
    {
        Engine.Stop();
        Store.Dispose();
    }

    /// <summary>
    /// Equal values are skipped without an event. The property name comes from the calling member.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
