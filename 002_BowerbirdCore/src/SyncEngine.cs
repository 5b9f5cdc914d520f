/*
 * Keeps the local clip store in step with a server group. A poll loop (RunLoopAsync), a file loop
 * (FileLoopAsync) and a live event stream (EventsLoopAsync) run side by side. Every persisting
 * step goes through the one-permit _opLock, so sync passes, file commits and group changes never
 * interleave. A pass registers the device, pulls first after a join, pushes, syncs group settings
 * and the preferences document, then pulls again; failures become a SyncStatus that sets the
 * loop's next delay. Transfer, download and cancellation maps live under _gate. A retired code is
 * kept after rotation until its images are fetched and the old group is deleted.
 */
using System.Linq;
using System.Security.Cryptography;

namespace Bowerbird.Core;

/// <summary>The Bowerbird sync engine: keeps a local clip store in step with the server, on desktop.</summary>
public sealed partial class SyncEngine : IDisposable
{
    /// <summary>
    /// Associated data for sealing and opening the preferences document. UploadPrefsAsync and
    /// DownloadPrefsAsync must pass the same value, or Open rejects the envelope.
    /// </summary>
    internal const string PrefsAad = "prefs";
    /// <summary>
    /// Below this many batchable deletions, PushBatchDeletesAsync sends no clear at all.
    /// </summary>
    const int MinBatchDeletes = 20;
    /// <summary>
    /// Size of each clear request. For example, 2,500 ids go out as three calls of 1,000, 1,000 and
    /// 500.
    /// </summary>
    const int MaxBatchDeletes = 1000;
    internal const int MaxConsecutiveItemFailures = 3;

    // The engine's mutable state and its queued sync are guarded by a lock; every persisting operation
    // is additionally serialized by _opLock, because they read and mutate shared local-store rows.
    readonly object _gate = new();
    /// <summary>
    /// One permit. SerializedAsync, the queued sync task and CommitFileAsync all wait on it, so at
    /// most one of them touches the store at a time.
    /// </summary>
    readonly SemaphoreSlim _opLock = new(1, 1);
    /// <summary>
    /// Maximum count of one, so any number of WakeUp calls made before the loop waits collapse into
    /// a single early tick.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Image downloads in flight, keyed by item id. Concurrent DownloadImageAsync calls get the
    /// same task, and the task removes its own entry when it ends.
    /// </summary>
    readonly Dictionary<string, Task<string>> _downloads = [];

    readonly ISyncApi _api;
    readonly ISyncCodeStorage _codeStorage;
    SyncCode? _code;
    /// <summary>
    /// Key of the last successful registration, built as group|device|name|app. It is cleared
    /// whenever the code or device id changes, so the next pass registers again.
    /// </summary>
    volatile string? _registeredDevice;

    SyncStatus _status;
    bool _isRunning;
    CancellationTokenSource? _loopCts;
    CancellationTokenSource? _eventsCts;
    Task<SyncStatus>? _queuedSync; // A sync tick waiting in the operation queue, if any.
    Task? _autoDownloads;          // The background download of small files, if any.

    /// <summary>
    /// Set from the event thread and from RefreshGroupSettings, and read by the sync pass. It is
    /// volatile because it is written without _gate.
    /// </summary>
    volatile bool _settingsStale;
    /// <summary>
    /// Group whose settings were last fetched or answered. After a code change it no longer
    /// matches, which forces one fetch for the new group.
    /// </summary>
    string? _settingsFetchedFor;

    public LocalStore Store { get; }
    public SyncEngineOptions Options { get; }

    /// <summary>
    /// Store key holding "1" between adopting a joined group and that group's first pull. While it
    /// is set, uploads wait, and the next pass pulls before anything is pushed.
    /// </summary>
    internal const string JoinPendingKey = "joinPending";
    /// <summary>
    /// Environment.TickCount64 of the last accepted delivery event. It is swapped atomically so
    /// that overlapping deliveries compare against one shared time.
    /// </summary>
    long _lastDeliveryTicks;

    /// <summary>Raised whenever <see cref="CurrentStatus"/> changes. Invoked on whatever thread caused the change.</summary>
    public event Action<SyncStatus>? StatusChanged;

    /// <summary>
    /// Never throws on an unreadable code. It logs and leaves _code null, so the engine starts
    /// NotConfigured.
    /// </summary>
    public SyncEngine(LocalStore store, ISyncApi api, ISyncCodeStorage codeStorage, SyncEngineOptions options)
    {
        Store = store;
        _api = api;
        _codeStorage = codeStorage;
        Options = options;
        try
        {
            _code = codeStorage.LoadCode();
        }
        catch (Exception e)
        {
            CoreLog.Error($"sync code unreadable: {e.Message}");
        }
        _status = _code is null ? SyncStatus.NotConfigured : SyncStatus.Idle;
    }

    public SyncCode? SyncCode { get { lock (_gate) return _code; } }
    public SyncStatus CurrentStatus { get { lock (_gate) return _status; } }
    public bool IsRunning { get { lock (_gate) return _isRunning; } }

    /// <summary>
    /// The comparison and assignment happen under _gate, but the event is raised outside it. An
    /// equal status raises nothing, and a throwing handler is logged rather than passed to the
    /// caller.
    /// </summary>
    internal void SetStatus(SyncStatus status)
    {
        lock (_gate)
        {
            if (_status.Equals(status)) return;
            _status = status;
        }
        try { StatusChanged?.Invoke(status); }
        catch (Exception e) { CoreLog.Error($"status handler failed: {e}"); }
    }

    /// <summary>Joins (<paramref name="code"/> given) or leaves (null) a sync group.</summary>
    public Task ConfigureAsync(SyncCode? code) => SerializedAsync(() =>
    {
        // Storage is written before the in-memory code, so a failing save throws and leaves the
        // engine on its previous code.
        if (code is null) _codeStorage.DeleteCode(); else _codeStorage.SaveCode(code);
        lock (_gate) _code = code;
        SetStatus(code is null ? SyncStatus.NotConfigured : SyncStatus.Idle);
        // Cancels the event stream of the old code and opens one for the new code, but only while
        // running.
        RestartEvents();
        return Task.FromResult(true);
    });

    // What another process saved: another instance may have joined or left a group meanwhile.
    void RefreshCodeFromStorage()
    {
        SyncCode? stored;
        // A read failure keeps the code already in memory instead of dropping it.
        try { stored = _codeStorage.LoadCode(); }
        catch (Exception) { return; }
        lock (_gate)
        {
            // Only a different stored code replaces the one in memory and restarts the event
            // stream. An unchanged code costs nothing more.
            if (stored == _code) return;
            _code = stored;
        }
        RestartEvents();
    }

    /// <summary>Starts live sync (event stream and poll loop).</summary>
    public void Start()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // A second Start while running does nothing.
            if (_isRunning) return;
            _isRunning = true;
            // A wake released while nothing was listening must not start an extra pass.
            while (_wake.Wait(0)) { }
            // The token is captured locally, so both loops keep this run's token even if a later
            // Stop and Start swap the field.
            _loopCts = cts = new CancellationTokenSource();
        }
        _ = Task.Run(() => RunLoopAsync(cts.Token));
        _ = Task.Run(() => FileLoopAsync(cts.Token));
        // Runs after _isRunning is set, because RestartEvents only opens a stream while running.
        RestartEvents();
    }

    /// <summary>Stops live sync.</summary>
    public void Stop()
    {
        // The sources are taken out of the fields under _gate and cancelled outside it, so each
        // source is cancelled once, by whoever took it.
        CancellationTokenSource? loop, events;
        lock (_gate)
        {
            _isRunning = false;
            loop = _loopCts;
            events = _eventsCts;
            _loopCts = null;
            _eventsCts = null;
        }
        loop?.Cancel();
        events?.Cancel();
        // Releasing both wake semaphores makes a loop blocked in its wait return at once and see
        // the stop.
        WakeUp();
        WakeFiles();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Runs a sync pass now. Used after local changes.
    /// While the loop runs it is woken instead, so a request never starts a second, unrelated pass.
    /// </summary>
    public void RequestSync()
    {
        // Fire and forget on the thread pool. When the loop isn't running, this is a full
        // SyncNowAsync, which also waits for the images that follow the sync.
        _ = Task.Run(async () =>
        {
            if (IsRunning) WakeUp(); else await SyncNowAsync().ConfigureAwait(false);
        });
    }

    // The tick runs immediately on start and then once per interval, or earlier when woken.
    async Task RunLoopAsync(CancellationToken ct)
    {
        // Backoff for Offline and Error doubles up to RetryMaxDelay. With an initial 5 s and a
        // maximum of 60 s, the waits run 5, 10, 20, 40, 60, 60 s, and any other status resets it
        // to the initial delay.
        var retryDelay = Options.RetryInitialDelay;
        // Starting at MinValue makes the first iteration expire and evict at once.
        var lastExpiry = DateTime.MinValue;
        while (IsRunning && !ct.IsCancellationRequested)
        {
            if (DateTime.UtcNow - lastExpiry >= Options.ExpiryInterval)
            {
                try
                {
                    Store.Expire(keep: KeepHistory);
                    // Items with a transfer in progress are excluded from eviction, so their
                    // cached bytes stay while they are read or written.
                    Store.EvictFileCache(Options.FileCacheLimitBytes, ActiveTransferIds());
                }
                catch (Exception e) { CoreLog.Error($"expire failed: {e.Message}"); }
                lastExpiry = DateTime.UtcNow;
            }
            // waitForImages is false, so the loop's next tick isn't held up by image downloads.
            var status = await SyncAsync(waitForImages: false).ConfigureAwait(false);
            if (!IsRunning || ct.IsCancellationRequested) break;

            TimeSpan delay;
            switch (status.Kind)
            {
                case SyncStatusKind.Offline:
                case SyncStatusKind.Error:
                    delay = retryDelay;
                    retryDelay = Min(retryDelay * 2, Options.RetryMaxDelay);
                    // A rate-limit hint can only lengthen the wait. With a delay of 10 s, a hint
                    // of 30 s and a cap of 60 s, it waits 30 s; a hint of 300 s is cut to 60 s.
                    if (RetryAfterHint is { } hint) delay = Max(delay, Min(hint, Options.MaxRetryAfter));
                    break;
                case SyncStatusKind.CodeRejected:
                    // CodeRejected ends the loop for good. HandleUnauthorized has already stopped
                    // the engine, and only a new Start brings the loop back.
                    return;
                default:
                    retryDelay = Options.RetryInitialDelay;
                    delay = Options.PollInterval;
                    break;
            }
            // Returns on timeout or on a release. Both lead to the next tick; only cancellation
            // ends the loop.
            try { await _wake.WaitAsync(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// The count check and the Release share _gate, so two callers can't both release and push the
    /// count past its maximum of one, which would throw.
    /// </summary>
    internal void WakeUp()
    {
        lock (_gate)
        {
            if (_wake.CurrentCount == 0) _wake.Release();
        }
    }

    /// <summary>
    /// Credentials are built under the same lock that reads _code, so the stream and its later
    /// Unauthorized check refer to exactly one code.
    /// </summary>
    void RestartEvents()
    {
        CancellationToken token;
        CancellationTokenSource? stale;
        CancellationTokenSource? cts = null;
        GroupCredentials? credentials = null;
        lock (_gate)
        {
            stale = _eventsCts;
            _eventsCts = null;
            if (_isRunning && _code is { } code)
            {
                credentials = Credentials(code);
                _eventsCts = cts = new CancellationTokenSource();
            }
        }
        stale?.Cancel();
        if (cts is { } c && credentials is { } cred)
        {
            token = c.Token;
            // The token is copied into a local so the started loop keeps it after _eventsCts is
            // replaced.
            _ = Task.Run(() => EventsLoopAsync(cred, token));
        }
    }

    // Reconnect with backoff: the server can be slow to come up and the connection will drop in normal use
    // (sleep, network change, redeploy). A dropped event stream is never fatal; the poll loop keeps syncing.
    async Task EventsLoopAsync(GroupCredentials credentials, CancellationToken ct)
    {
        var delay = Options.ReconnectInitialDelay;
        while (IsRunning && !ct.IsCancellationRequested)
        {
            try
            {
                await foreach (var ev in _api.EventsAsync(credentials, ct).ConfigureAwait(false))
                {
                    // Any received event resets the reconnect backoff.
                    delay = Options.ReconnectInitialDelay; // A live connection proves the server reachable.

                    // A delivery names the item, so the notification doesn't wait for the next tick.
                    if (ev.Type == ServerEventType.Deliver)
                    {
                        // Not awaited, so a delivery that triggers a full sync doesn't stall the
                        // event stream.
                        if (ev.ItemId is { } deliveredId) _ = ReceivedDeliveryAsync(deliveredId, ev.From);
                        continue;
                    }

                    // Both Hello and Settings events can change the group's settings;
                    // OnSettingsEvent decides whether a fetch is needed.
                    if (ev.Type is ServerEventType.Hello or ServerEventType.Settings) OnSettingsEvent(ev, credentials);

                    // The next sync reconciles the new items — unless the store has already passed the event's sequence.
                    if (ev.Type != ServerEventType.Settings && ev.Seq > Store.LastSeq) WakeUp();
                }
            }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Unauthorized)
            {
                var current = SyncCode;
                // The credentials must still match the current code. A stream left over from a
                // code that was just replaced mustn't stop syncing for the new one.
                if (!ct.IsCancellationRequested && current is not null
                    && current.GroupId == credentials.GroupId && current.AuthToken == credentials.AuthToken)
                    HandleUnauthorized();
                // No reconnect after Unauthorized, whether or not the code was still current.
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // Any other failure is logged, and the loop reconnects after the current backoff
                // delay.
                CoreLog.Info($"WebSocket dropped: {e.Message}");
            }
            if (!IsRunning || ct.IsCancellationRequested) break;
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Doubles up to ReconnectMaxDelay; the delay resets only once an event arrives.
            delay = Min(delay * 2, Options.ReconnectMaxDelay);
        }
    }

    // The server no longer accepts this code: park to CodeRejected so the app can prompt to enter a new one,
    // and drop the live connection so the API stops being hammered.
    void HandleUnauthorized()
    {
        // The status is set before Stop, so the loop sees CodeRejected and returns instead of
        // retrying.
        SetStatus(SyncStatus.CodeRejected);
        Stop();
    }

    // Operation queue: persisting operations are serialized through a semaphore.
    async Task<T> SerializedAsync<T>(Func<Task<T>> operation)
    {
        // Waits without a token: a queued operation is never abandoned, only delayed until the one
        // before it finishes.
        await _opLock.WaitAsync().ConfigureAwait(false);
        try { return await operation().ConfigureAwait(false); }
        finally { _opLock.Release(); }
    }

    /// <summary>
    /// Adapts a plain operation to the generic queue by returning a dummy result.
    /// </summary>
    Task SerializedAsync(Func<Task> operation) => SerializedAsync(async () =>
    {
        await operation().ConfigureAwait(false);
        return true;
    });

    // Performs one complete sync now, waiting for the image downloads that follow it.
    public Task<SyncStatus> SyncNowAsync() => SyncAsync(waitForImages: true);

    // Callers arriving while a sync is queued but not yet running all share that one sync's result.
    Task<SyncStatus> SyncAsync(bool waitForImages)
    {
        // At most one sync waits in the queue. Every caller that arrives before it starts gets
        // that same task.
        Task<SyncStatus> task;
        lock (_gate)
        {
            if (_queuedSync is { } queued) return AfterSyncAsync(queued, waitForImages);
            task = _queuedSync = Task.Run(async () =>
            {
                await _opLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The slot is cleared once the lock is held, so a caller arriving during this
                    // pass queues a new one. That pass runs afterwards and picks up changes made
                    // meanwhile.
                    lock (_gate) _queuedSync = null;
                    return await PerformSyncAsync().ConfigureAwait(false);
                }
                finally { _opLock.Release(); }
            });
        }
        return AfterSyncAsync(task, waitForImages);
    }

    // Image bytes download after the sync; only an explicit sync waits for them.
    async Task<SyncStatus> AfterSyncAsync(Task<SyncStatus> sync, bool waitForImages)
    {
        var status = await sync.ConfigureAwait(false);
        // Images follow only a pass that reached the server, Synced or Error. Offline,
        // NotConfigured, CodeRejected and DeviceRemoved skip them.
        if (status.Kind is SyncStatusKind.Synced or SyncStatusKind.Error)
        {
            var imageDownloads = DownloadImagesAfterSyncAsync();
            if (waitForImages) await imageDownloads.ConfigureAwait(false);
        }
        return status;
    }

    /// <summary>A group item delivered to this device, with the device that sent it.</summary>
    public event Action<ClipItem, string?>? Delivered;

    // A delivery from another device: fetch the item if it isn't stored yet, then report it.
    async Task ReceivedDeliveryAsync(string id, string? from)
    {
        try
        {
            // Own deliveries are ignored, and the same event may arrive twice within a second.
            var now = Environment.TickCount64;
            // Deliveries from this device are dropped before the timestamp is swapped. Otherwise a
            // delivery less than 1,000 ms after the previous one is dropped, whatever its item:
            // accepted at 5,000 ms, one at 5,400 ms is dropped and one at 6,100 ms is accepted.
            if (from == Store.DeviceId() || Interlocked.Exchange(ref _lastDeliveryTicks, now) is var last && now - last < 1000)
                return;
            // One full sync fetches an item not stored yet. If it still isn't there afterwards,
            // nothing is raised.
            if (Store.Item(id) is null) await SyncNowAsync().ConfigureAwait(false);
            // Deleted items are not reported. Every failure above is swallowed, so a bad delivery
            // never reaches the event loop.
            if (Store.Item(id) is { IsDeleted: false } item) Delivered?.Invoke(item, from);
        }
        catch (Exception) { }
    }

    // --- Devices and delivery ---------------------------------------------------------------------

    /// <summary>Sends a group item to one device. False means the item isn't on the server.</summary>
    public async Task<bool> SendToDeviceAsync(string itemId, string deviceId)
    {
        // A null Seq means the item has no server sequence yet. One sync is tried before giving
        // up, and any positive count from the server means sent.
        var code = SyncCode ?? throw new SyncEngineException(SyncEngineError.NotConfigured);
        if (Store.Item(itemId)?.Seq is null) await SyncNowAsync().ConfigureAwait(false);
        if (Store.Item(itemId)?.Seq is null) return false;
        return await _api.DeliverAsync(Credentials(code), deviceId, itemId).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// The device id comes from the store, so it changes after ResetDeviceId without touching the
    /// code.
    /// </summary>
    GroupCredentials Credentials(SyncCode code) => new(code, Store.DeviceId());

    /// <summary>
    /// The group's devices with their names, this device first. Registers this device first, so it appears
    /// in its own list.
    /// </summary>
    public async Task<DeviceListing> DevicesAsync(CancellationToken ct = default)
    {
        var code = SyncCode ?? throw new SyncEngineException(SyncEngineError.NotConfigured);
        var credentials = Credentials(code);
        try
        {
            // Registration runs first, so this device is already on the server list that follows.
            await RegisterDeviceAsync(code, credentials).ConfigureAwait(false);
            var sealer = new Sealer(code);
            var list = await _api.DevicesAsync(credentials, ct).ConfigureAwait(false);
            var devices = list.Devices.Select(r =>
            {
                DeviceInfo? info = null;
                var sealedInfo = r.Info;
                if (sealedInfo is not null)
                {
                    // Each device record is sealed with "device:" plus its id as associated data.
                    // A record that doesn't open shows as an unknown device rather than failing
                    // the list.
                    try { info = DeviceInfo.Decode(sealer.Open(Convert.FromBase64String(sealedInfo), $"device:{r.Id}")); }
                    catch (Exception) { } // Not ours to show.
                }
                return new DeviceEntry(
                    r.Id, info?.Name ?? L10n.S("Unknown device"), info?.Platform ?? "", info?.App,
                    DateTimeOffset.FromUnixTimeMilliseconds(r.LastSeen), r.Id == credentials.DeviceId, r.SeenSeq);
            }).OrderByDescending(d => d.IsThisDevice).ToList(); // This device first; the rest in the server's order.
            return new DeviceListing(devices, list.Others);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.DeviceRemoved)
        {
            // Local state is cleared and the status set before the exception goes on to the
            // caller.
            HandleDeviceRemoved(e.Erase);
            throw;
        }
    }

    /// <summary>The address of the group's upgrade page, in the given language.</summary>
    public Task<Uri> ProPageAsync(string language, CancellationToken ct = default)
    {
        var code = SyncCode ?? throw new SyncEngineException(SyncEngineError.NotConfigured);
        return _api.ProPageAsync(Credentials(code), language, ct);
    }

    /// <summary>Removes a device from the group, optionally erasing its local history.</summary>
    public Task RemoveDeviceAsync(string id, bool erase, CancellationToken ct = default)
    {
        var code = SyncCode ?? throw new SyncEngineException(SyncEngineError.NotConfigured);
        return _api.RemoveDeviceAsync(Credentials(code), id, erase, ct);
    }

    /// <summary>
    /// A null device id skips registration without error.
    /// </summary>
    async Task RegisterDeviceAsync(SyncCode code, GroupCredentials credentials)
    {
        if (credentials.DeviceId is not { } deviceId) return;
        var info = new DeviceInfo(Store.DeviceName, Store.Platform, Options.AppVersion);
        // Name and app version are part of the key, so a rename or an app update registers again;
        // a platform change alone does not.
        var key = $"{code.GroupId}|{deviceId}|{info.Name}|{info.App}";
        if (_registeredDevice == key) return;
        try
        {
            var sealedInfo = new Sealer(code).Seal(info.Encode(), associatedData: $"device:{deviceId}");
            await _api.PutDeviceAsync(credentials, deviceId, Convert.ToBase64String(sealedInfo)).ConfigureAwait(false);
            // Recorded only after the server accepted it, so a failed registration is retried on
            // the next pass.
            _registeredDevice = key;
        }
        // Registration must not fail the whole tick — except when this device was removed from the group,
        // which the tick must learn about.
        catch (ApiException e) when (e.Kind == ApiErrorKind.DeviceRemoved) { throw; }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            CoreLog.Info($"device not registered yet: {e.Message}");
        }
    }

    // MARK: - Removal from the history -----------------------------------------------------------

    // The server no longer recognises this device (removed on another one). Forget the code and
    // this device's identity and stay stopped; the caller reports the outcome to the user.
    SyncStatus HandleDeviceRemoved(bool erase)
    {
        // All clearing steps share one try. A failure part-way skips the rest, but the engine
        // still restarts events, reports DeviceRemoved and stops.
        CoreLog.Info($"removed from the history on another device (erase: {erase})");
        SyncStatus status;
        try
        {
            _codeStorage.DeleteCode();
            lock (_gate) _code = null;
            _registeredDevice = null;
            Store.ResetDeviceId();
            Store.SetString(JoinPendingKey, null);
            if (erase) Store.EraseLocalHistory();
        }
        catch (Exception e) { CoreLog.Error($"stop syncing after removal failed: {e.Message}"); }
        // With _code now null, this only cancels the stream and opens no new one.
        RestartEvents();
        status = SyncStatus.DeviceRemoved(erase);
        SetStatus(status);
        Stop();
        return status;
    }

    // MARK: - Files ------------------------------------------------------------------------------

    /// <summary>Raised whenever the transfers in progress change. Invoked on whatever thread caused the change.</summary>
    public event Action<string>? TransferChanged;

    /// <summary>The transfer in progress for an item, for the list rows.</summary>
    public TransferProgress? Transfer(string id) { lock (_gate) return _transfers.GetValueOrDefault(id); }

    /// <summary>All transfers in progress.</summary>
    public IReadOnlyList<TransferProgress> Transfers { get { lock (_gate) return _transfers.Values.ToList(); } }

    /// <summary>
    /// Latest progress per item. It is always updated, even when the change event is throttled.
    /// </summary>
    readonly Dictionary<string, TransferProgress> _transfers = [];
    /// <summary>
    /// Environment.TickCount64 of the last raised change per item, used by Report's 100 ms
    /// throttle.
    /// </summary>
    readonly Dictionary<string, long> _transferReportedAt = [];

    // Cancellation of the transfers in progress, by item id.
    readonly Dictionary<string, CancellationTokenSource> _transferCancels = [];

    /// <summary>
    /// File downloads in flight, keyed by item id, shared by concurrent DownloadFileAsync calls.
    /// </summary>
    readonly Dictionary<string, Task<string>> _fileDownloads = [];
    /// <summary>
    /// One upload pass at a time, whether it comes from FileLoopAsync or from
    /// UploadPendingFilesAsync.
    /// </summary>
    readonly SemaphoreSlim _uploadLock = new(1, 1);
    /// <summary>
    /// Wake signal for FileLoopAsync, capped at one like _wake.
    /// </summary>
    readonly SemaphoreSlim _fileWake = new(0, 1);

    /// <summary>
    /// The running image pass. DownloadImagesAfterSyncAsync returns it instead of starting another.
    /// </summary>
    Task? _imagePass;
    bool _imagesAgain; // Asked for while a pass was running: one more pass covers it.

    /// <summary>
    /// A copy, so the store can evict outside _gate while transfers keep changing.
    /// </summary>
    IReadOnlySet<string> ActiveTransferIds() { lock (_gate) return _transfers.Keys.ToHashSet(); }

    /// <summary>Stops a transfer. A transfer that was only waiting is ended at once.</summary>
    public void CancelTransfer(string id)
    {
        // The source and the phase are read under one lock, so both describe the same moment.
        CancellationTokenSource? cts;
        bool waiting;
        lock (_gate)
        {
            _transferCancels.TryGetValue(id, out cts);
            waiting = _transfers.GetValueOrDefault(id)?.Phase == TransferPhase.Waiting;
        }
        // A finishing download disposes its source, so cancelling one that just ended is ignored.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        // A waiting transfer has no byte operation to cancel.
        if (waiting) EndTransfer(id);
    }

    /// <summary>
    /// Imports a file selected by the user and queues it for upload.
    /// The local row comes first, as for clips: selecting a 2 GB file must not stall the list.
    /// </summary>
    public async Task<ClipItem> SendFileAsync(string path, string? app = null, string? appId = null,
        IImageCodec? codec = null, CancellationToken ct = default, AppBadge? badge = null)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("File not found.", path);

        // Measured before any byte leaves the disk: the plan's limit if known, and the absolute one.
        var limits = Limits;
        // The plan's limit applies only when it is below the absolute cap. For example, with a
        // plan limit of 100 MB a 150 MB file is refused and the plan is named in the exception.
        if (limits is not null && limits.MaxFileBytes < 2_147_483_648L && info.Length > limits.MaxFileBytes)
            throw new FileTooLargeException(info.Length, limits.MaxFileBytes, limits.Plan);
        // Absolute cap of 2,147,483,648 bytes, applied even before any limits are known.
        if (info.Length > 2_147_483_648L)
            throw new FileTooLargeException(info.Length, 2_147_483_648L);

        // The list row exists before any bytes are copied. Every failure below abandons it.
        var item = Store.BeginFileImport(info.Name, info.Length, app: app, appId: appId, badge: badge);
        // Linked to the caller's token, so both the caller and CancelTransfer can stop the copy.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            RegisterCancel(item.Id, cts);
            try
            {
                // Forced so the Preparing phase is raised at once, whatever was reported for this
                // id before.
                Report(new TransferProgress(item.Id, TransferDirection.Upload, TransferPhase.Preparing, 0, info.Length), force: true);
                var destination = Store.ImportDestination(item.Id);
                // maxBytes repeats the cap during the copy, since the file may grow after it was
                // measured.
                var result = await FileImport.CopyAndHashAsync(path, destination,
                    onBytes: done => Report(new TransferProgress(item.Id, TransferDirection.Upload, TransferPhase.Preparing, done, info.Length)),
                    maxBytes: 2_147_483_648L,
                    ct: cts.Token).ConfigureAwait(false);
                var (image, thumb) = Thumbnail(codec, destination, item.File?.Mime ?? "application/octet-stream", result.Bytes);
                // Inserted is false when the content matched an existing card. The returned item
                // is then that card, and this import's row is gone.
                var imported = Store.CompleteFileImport(item.Id, result, image, thumb);
                CoreLog.Info($"file {imported.Item.Id} ready to send ({result.Bytes} bytes{(imported.Inserted ? "" : ", same as an existing card")})");
                // The file loop is woken now rather than at its next poll.
                WakeFiles();
                return imported.Item;
            }
            catch
            {
                // Any failure, cancellation included, removes the half-imported row and file
                // before rethrowing.
                Store.AbandonFileImport(item.Id);
                throw;
            }
            finally
            {
                // Runs on success and failure alike: the cancellation entry and the progress entry
                // both go.
                UnregisterCancel(item.Id, cts);
                EndTransfer(item.Id);
            }
        }
        finally { cts.Dispose(); }
    }

    // A small preview for images, so a sent image is visible on the other devices; everything else
    // stays thumbnail-less.
    static (string? Image, byte[]? Thumb) Thumbnail(IImageCodec? codec, string path, string mime, long bytes)
    {
        // Only images up to 20,000,000 bytes, and only with a codec, get a preview. Everything
        // else, including a codec failure, returns two nulls.
        if (codec is null || !MimeTypes.IsImage(mime) || bytes > 20_000_000) return (null, null);
        try
        {
            var thumb = codec.Thumbnail(File.ReadAllBytes(path), 320, 0.7);
            // The same bytes go back both as Base64 and raw, for the two different uses the store
            // makes of them.
            return thumb is null ? (null, null) : (Convert.ToBase64String(thumb), thumb);
        }
        catch (Exception e)
        {
            CoreLog.Info($"no thumbnail for a sent image: {e.Message}");
            return (null, null);
        }
    }

    /// <summary>
    /// Uploads the files still awaiting it, one at a time. Every failure waits for the next pass rather than
    /// failing the transfer: reconnection, relaunch and a deleted item are all solved by re-reading the store.
    /// </summary>
    public Task UploadPendingFilesAsync() => RunUploadPassAsync(CancellationToken.None);

    // Returns false when the pass should be retried with backoff.
    async Task<bool> RunUploadPassAsync(CancellationToken ct)
    {
        // True means this pass reached a definitive answer and waits a normal poll interval; false
        // asks FileLoopAsync for backoff.
        await _uploadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var code = SyncCode;
            // Not configured, or a join whose first pull hasn't run: nothing to upload yet, and
            // nothing to retry sooner.
            if (code is null || Store.GetString(JoinPendingKey) is not null) return true;
            foreach (var id in Store.FilesAwaitingUpload())
            {
                ct.ThrowIfCancellationRequested();
                // A code change mid-pass ends it. Files are then uploaded to the new group on the
                // next pass.
                if (SyncCode != code) return true; // the code changed mid-pass
                switch (await UploadFileAsync(id, code, ct).ConfigureAwait(false))
                {
                    // Waiting and Unauthorized end the pass with backoff. Done and Skipped move on
                    // to the next file.
                    case UploadOutcome.Waiting: return false;
                    case UploadOutcome.Unauthorized: HandleUnauthorized(); return false;
                }
            }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            CoreLog.Error($"upload pass failed: {e}");
            return false;
        }
        finally { _uploadLock.Release(); }
    }

    // Everything that happens after every chunk arrived, under the shared persisting queue.
    async Task<CommitResult> CommitFileAsync(
        string id, SyncCode code, byte[] metaJson, int chunks, GroupCredentials credentials, Sealer sealer, CancellationToken ct)
    {
        // The item is put and the acknowledgement recorded under _opLock, so no sync pass reads
        // the pending operations halfway.
        await _opLock.WaitAsync(ct).ConfigureAwait(false); // PutItem + ack handling under one shared queue
        try
        {
            // The group changed while chunks were uploading; nothing is committed to it.
            if (SyncCode != code) return CommitResult.Aborted;
            var operation = Store.PendingOperations()
                .FirstOrDefault(o => o.Id == id && o.Action == PendingAction.Create);
            // No pending create means the item was deleted or already handled. Only when the row
            // is gone are the uploaded chunks deleted from the server, ignoring API errors.
            if (operation is null)
            {
                // Deleted meanwhile: remove what already reached the server.
                if (Store.Item(id) is null)
                {
                    try { await _api.DeleteItemAsync(credentials, id, ct).ConfigureAwait(false); }
                    catch (ApiException) { }
                }
                return CommitResult.Aborted;
            }
            // The metadata is sealed with the item id as associated data, binding the envelope to
            // this item.
            var sealedMeta = Convert.ToBase64String(sealer.Seal(metaJson, id));
            ServerRecord record;
            try
            {
                record = await _api.PutItemAsync(
                    credentials, id, sealedMeta, false, pinned: operation.Pinned, chunks: chunks,
                    sortAt: SortAtToSend(operation), ct: ct).ConfigureAwait(false);
            }
            catch (ApiException e) when (e.Kind == ApiErrorKind.ChunksMissing) { return CommitResult.ChunksMissing; }
            // OpSeq identifies the operation that was sent, so MarkCreated records the
            // acknowledgement against it.
            Store.MarkCreated(id, record, operation.OpSeq);
            return CommitResult.Committed;
        }
        finally { _opLock.Release(); }
    }

    // Its own loop — not the sync loop — so uploads never hold up a sync pass.
    async Task FileLoopAsync(CancellationToken ct)
    {
        // After a definitive pass it waits the poll interval and resets backoff. Otherwise it
        // waits the current delay and doubles it: starting at 2 s, the waits would run 2, 4, 8 s
        // up to FileRetryMaxDelay.
        var delay = Options.FileRetryInitialDelay;
        while (!ct.IsCancellationRequested)
        {
            bool reachedDefinitiveAnswer;
            try { reachedDefinitiveAnswer = await RunUploadPassAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            var wait = reachedDefinitiveAnswer ? Options.PollInterval : delay;
            delay = reachedDefinitiveAnswer ? Options.FileRetryInitialDelay : Min(delay * 2, Options.FileRetryMaxDelay);
            try { await _fileWake.WaitAsync(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    void WakeFiles()
    {
        // Same capped release as WakeUp.
        lock (_gate) { if (_fileWake.CurrentCount == 0) _fileWake.Release(); }
    }

    // --- Downloads (on demand, like images) ---------------------------------------------------

    /// <summary>
    /// Downloads and assembles a file on demand. Concurrent requests for the same id share one download.
    /// </summary>
    public Task<string> DownloadFileAsync(string id, CancellationToken ct = default)
    {
        // A cached file returns at once, without a network call or a transfer entry.
        if (Store.LocalFilePath(id) is { } cached) return Task.FromResult(cached);
        Task<string>? task;
        lock (_gate)
        {
            if (!_fileDownloads.TryGetValue(id, out task))
            {
                var code = _code;
                // Read directly under _gate, since the lock is already held.
                if (code is null) return Task.FromException<string>(new SyncEngineException(SyncEngineError.NotConfigured));
                var cts = new CancellationTokenSource();
                // Registered so CancelTransfer can stop this download.
                _transferCancels[id] = cts;
                task = Task.Run(async () =>
                {
                    try { return await FetchFileAsync(id, Credentials(code), new Sealer(code), cts.Token).ConfigureAwait(false); }
                    finally
                    {
                        lock (_gate)
                        {
                            _fileDownloads.Remove(id);
                            // Only this download's own source is removed, so a newer transfer for
                            // the same id keeps its own.
                            if (_transferCancels.GetValueOrDefault(id) == cts) _transferCancels.Remove(id);
                        }
                        cts.Dispose();
                        EndTransfer(id);
                    }
                });
                // _gate is still held here, so the task's own removal can't run before the entry
                // is added.
                _fileDownloads[id] = task;
            }
        }
        // A caller's token only stops this caller from waiting. The shared download goes on, and
        // CancelTransfer is what stops it.
        return ct.CanBeCanceled ? task.WaitAsync(ct) : task;
    }

    /// <summary>
    /// Starts (once) the background download of every file small enough for the automatic limit.
    /// </summary>
    internal Task AutoDownloadFilesAsync()
    {
        lock (_gate)
        {
            // One pass at a time: two concurrent passes would fetch the same files twice.
            if (_autoDownloads is { IsCompleted: false } running) return running;
            return _autoDownloads = Task.Run(RunAutoDownloadsAsync);
        }
    }

    async Task RunAutoDownloadsAsync()
    {
        // A zero or negative size limit disables automatic downloads.
        if (Options.AutoDownloadFileBytes <= 0 || SyncCode is null) return;
        IReadOnlyList<FileDownloadCandidate> candidates;
        // At most 20 candidates per pass; the next pass picks up the rest.
        try { candidates = Store.FilesNeedingDownload(Options.AutoDownloadFileBytes, 20); }
        catch (Exception) { return; }
        foreach (var candidate in candidates)
        {
            try { await DownloadFileAsync(candidate.Id).ConfigureAwait(false); }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Unauthorized) { return; }
            catch (Exception e) when (IsTransientDownloadFailure(e))
            {
                CoreLog.Info($"automatic downloads paused: {e.Message}");
                return;
            }
            catch (Exception e) { CoreLog.Error($"file {candidate.Id} not downloaded: {e.Message}"); }
        }
    }

    void RegisterCancel(string id, CancellationTokenSource cts)
    {
        lock (_gate) _transferCancels[id] = cts;
    }

    void UnregisterCancel(string id, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            if (_transferCancels.GetValueOrDefault(id) == cts) _transferCancels.Remove(id);
        }
    }

    // Progress within one phase is reported at most every 100 ms; phase changes and completion always.
    void Report(TransferProgress progress, bool force = false)
    {
        // Progress is stored before the throttle decides, so Transfer(id) always shows the newest
        // figures. Only the event is limited: in the same phase, 40 ms after the last raise it
        // isn't raised, but reaching Done >= Total always is.
        var now = Environment.TickCount64;
        lock (_gate)
        {
            var previous = _transfers.GetValueOrDefault(progress.Id);
            _transfers[progress.Id] = progress;
            var throttled = !(force || previous is null || previous.Phase != progress.Phase || progress.Done >= progress.Total)
                && now - _transferReportedAt.GetValueOrDefault(progress.Id) < 100;
            if (throttled) return;
            _transferReportedAt[progress.Id] = now;
        }
        RaiseTransferChanged(progress.Id);
    }

    /// <summary>
    /// Raised only when an entry existed, so ending a transfer twice raises one event.
    /// </summary>
    void EndTransfer(string id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _transfers.Remove(id);
            _transferReportedAt.Remove(id);
        }
        if (removed) RaiseTransferChanged(id);
    }

    void RaiseTransferChanged(string id)
    {
        // A throwing handler is logged and doesn't reach the transfer code.
        try { TransferChanged?.Invoke(id); }
        catch (Exception e) { CoreLog.Error($"transfer handler failed: {e}"); }
    }

    // --- Images --------------------------------------------------------------------------------

    /// <summary>Downloads an image's original on demand. Concurrent requests for the same id share one download.</summary>
    public Task<string> DownloadImageAsync(string id)
    {
        // The cached path counts only if the file is still on disk.
        if (Store.ImageFilePath(id) is { } cached && File.Exists(cached)) return Task.FromResult(cached);
        lock (_gate)
        {
            if (_downloads.TryGetValue(id, out var running)) return running;
            var code = _code;
            if (code is null) return Task.FromException<string>(new SyncEngineException(SyncEngineError.NotConfigured));
            var task = Task.Run(async () =>
            {
                try { return await FetchImageAsync(id, Credentials(code), new Sealer(code)).ConfigureAwait(false); }
                finally
                {
                    lock (_gate) _downloads.Remove(id);
                }
            });
            // _gate is still held, so the finally's removal can't run before this add.
            _downloads[id] = task;
            return task;
        }
    }

    async Task<string> FetchImageAsync(string id, GroupCredentials credentials, Sealer sealer)
    {
        var item = Store.Item(id);
        // Only an image item with image info can be fetched.
        if (item is null || item.Kind != ItemKind.Image || item.Image is not { } info)
            throw new SyncEngineException(SyncEngineError.NotAnImage);
        byte[] sealedBlob;
        try { sealedBlob = await _api.GetBlobAsync(credentials, id).ConfigureAwait(false); }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            // A missing blob is recorded so the item is no longer asked for.
            Store.MarkBlobMissing(id);
            throw new SyncEngineException(SyncEngineError.ImageUnavailable);
        }
        byte[]? data;
        // The blob is sealed with the item id as associated data; a blob that doesn't open counts
        // as corrupt.
        try { data = sealer.Open(sealedBlob, id); }
        catch (SealerException) { data = null; }
        // Opened bytes must match the item's SHA-256 hex hash before anything is written to the
        // cache.
        if (data is null || ContentHash.Sha256Hex(data) != item.Hash)
        {
            Store.MarkImageDownloadFailed(id);
            throw new SyncEngineException(SyncEngineError.IntegrityCheckFailed);
        }
        return Store.SaveDownloadedImage(id, data, info.Format);
    }

    Task DownloadImagesAfterSyncAsync()
    {
        // With eager downloads off, images are fetched only on demand.
        if (!Options.EagerImageDownload) return Task.CompletedTask;
        lock (_gate)
        {
            _imagesAgain = true;
            // Setting _imagesAgain under the lock means a running pass sees the request; ??=
            // starts a pass only when none exists.
            return _imagePass ??= Task.Run(RunImagePassesAsync);
        }
    }

    // Runs passes while they were asked for and each completed; the last one clears the slot.
    async Task RunImagePassesAsync()
    {
        // Each iteration consumes one request. For example, a sync finishing during pass one sets
        // _imagesAgain, so a second pass runs after the first completes.
        while (true)
        {
            SyncCode code;
            lock (_gate)
            {
                if (!_imagesAgain || _code is null)
                {
                    _imagesAgain = false;
                    _imagePass = null;
                    return;
                }
                _imagesAgain = false;
                code = _code;
            }
            BulkDownloadResult result;
            try { result = await DownloadMissingImagesAsync(Credentials(code), new Sealer(code), 50, false).ConfigureAwait(false); }
            catch (Exception e)
            {
                CoreLog.Error($"image downloads failed: {e.Message}");
                result = BulkDownloadResult.Interrupted;
            }
            // A pass that was interrupted or unauthorized ends the loop; only a complete pass can
            // be followed by another.
            if (result != BulkDownloadResult.Complete) break;
        }
        // Clearing the slot lets the next request start a fresh pass.
        lock (_gate)
        {
            _imagesAgain = false;
            _imagePass = null;
        }
    }

    async Task<BulkDownloadResult> DownloadMissingImagesAsync(GroupCredentials credentials, Sealer sealer, int limit = 50, bool ignoreBackoff = false)
    {
        IReadOnlyList<string> ids;
        // ignoreBackoff and the limit are passed through; a store failure counts as an
        // interruption.
        try { ids = Store.ImagesNeedingDownload(limit, null, ignoreBackoff); }
        catch (Exception) { return BulkDownloadResult.Interrupted; }
        foreach (var id in ids)
        {
            try { await FetchImageAsync(id, credentials, sealer).ConfigureAwait(false); }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Unauthorized) { return BulkDownloadResult.Unauthorized; }
            catch (Exception e) when (IsTransientDownloadFailure(e)) { return BulkDownloadResult.Interrupted; }
            catch (Exception e) { CoreLog.Error($"image {id} download failed: {e.Message}"); }
        }
        return BulkDownloadResult.Complete;
    }

    /// <summary>
    /// API errors use their own IsTransient; cancellation also counts as transient, and everything
    /// else does not.
    /// </summary>
    static bool IsTransientDownloadFailure(Exception error) =>
        error is ApiException api ? api.IsTransient : error is OperationCanceledException;

    // --- Groups and codes ------------------------------------------------------------------------

    /// <summary>Creates a new group, optionally with an invite, and adopts its code.</summary>
    public async Task<SyncCode> CreateGroupAsync(string? invite = null)
    {
        // An invite that doesn't normalize is still sent, just trimmed.
        var sent = invite is null ? null : InviteCode.Normalize(invite) ?? invite.Trim();
        var code = await SerializedAsync<SyncCode>(() => PerformCreateGroupAsync(sent)).ConfigureAwait(false);
        await DownloadImagesAfterSyncAsync().ConfigureAwait(false);
        return code;
    }

    /// <summary>Joins the group of an existing code. The code is checked with the server before it is adopted.</summary>
    public async Task JoinAsync(SyncCode code)
    {
        await SerializedAsync(async () =>
        {
            // A one-item read of changes since zero. An invalid code throws here, before anything
            // is saved. There is no device id yet, because this device has none in the new group.
            await _api.ChangesAsync(new GroupCredentials(code, null), 0, 1).ConfigureAwait(false);
            // joining: true sets the join flag, so the pass that follows pulls before it pushes.
            Adopt(code, joining: true);
            await PerformSyncAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        // Runs outside the queue, so later operations aren't held up by images.
        await DownloadImagesAfterSyncAsync().ConfigureAwait(false);
    }

    /// <summary>Moves the history to a new group with a fresh code.</summary>
    public async Task<SyncCode> NewSyncCodeAsync()
    {
        var code = await SerializedAsync<SyncCode>(RotateCodeAsync).ConfigureAwait(false);
        await DownloadImagesAfterSyncAsync().ConfigureAwait(false);
        return code;
    }

    async Task<SyncCode> RotateCodeAsync()
    {
        var oldCode = SyncCode;
        // With no group yet, rotation is simply creating one.
        if (oldCode is null) return await PerformCreateGroupAsync(null).ConfigureAwait(false);

        // Every image must be local first: the old group's blobs go with it.
        await FetchImagesFromRetiredGroupAsync(strict: true).ConfigureAwait(false);
        await DeleteRetiredGroupIfDoneAsync(strict: true).ConfigureAwait(false);
        // Every image is downloaded from the current group, with no limit and ignoring backoff.
        // Only an interruption aborts the rotation.
        if (await DownloadMissingImagesAsync(new GroupCredentials(oldCode, null), new Sealer(oldCode), int.MaxValue, ignoreBackoff: true).ConfigureAwait(false)
            == BulkDownloadResult.Interrupted)
            throw new SyncEngineException(SyncEngineError.ImagesNotDownloaded);

        var newCode = SyncCode.Generate();
        try
        {
            // The old group's credentials are passed along with the new code.
            await _api.CreateGroupAsync(new GroupCredentials(newCode, null), null, new GroupCredentials(oldCode, null)).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Unauthorized)
        {
            CoreLog.Info("new sync code: the old history is gone, creating a new one");
            await _api.CreateGroupAsync(new GroupCredentials(newCode, null), null, null).ConfigureAwait(false);
        }
        // Kept so later passes can fetch the old group's remaining images and delete it.
        _codeStorage.SaveRetiredCode(oldCode);
        // Settings are keyed by group id, so they are read under the old id before Adopt and
        // copied to the new one. Free is the default, and Auto is not queued.
        var keepHistory = KeepHistoryFor(oldCode.GroupId);
        var plan = Store.KnownPlan(oldCode.GroupId);
        var limits = Store.KnownLimits(oldCode.GroupId);
        Adopt(newCode, joining: false);
        if (plan != GroupPlan.Free) Store.SetKnownPlan(newCode.GroupId, plan);
        if (limits is not null) Store.SetKnownLimits(newCode.GroupId, limits);
        if (keepHistory != KeepHistory.Auto) Store.SetPendingKeepHistory(newCode.GroupId, keepHistory);
        // The first pass under the new code pushes the history into the new group.
        await PerformSyncAsync().ConfigureAwait(false);
        return newCode;
    }

    /// <summary>Leaves the group on this device; the local history stays.</summary>
    public Task StopSyncingAsync() => SerializedAsync(() =>
    {
        // Same clearing as a device removal, without erasing the history.
        _codeStorage.DeleteCode();
        lock (_gate) _code = null;
        _registeredDevice = null;
        Store.ResetDeviceId();
        Store.SetString(JoinPendingKey, null);
        RestartEvents();
        SetStatus(SyncStatus.NotConfigured);
        return Task.CompletedTask;
    });

    async Task<SyncCode> PerformCreateGroupAsync(string? invite)
    {
        var newCode = SyncCode.Generate();
        await _api.CreateGroupAsync(new GroupCredentials(newCode, null), invite, null).ConfigureAwait(false);
        Adopt(newCode, joining: false);
        await PerformSyncAsync().ConfigureAwait(false);
        return newCode;
    }

    /// <summary>
    /// The device id is reset first, so Credentials gives the new group a fresh one. The code is
    /// saved to storage before it is held in memory, and the join flag is set only for a join.
    /// </summary>
    internal void Adopt(SyncCode newCode, bool joining)
    {
        Store.ResetDeviceId();
        _registeredDevice = null;
        _codeStorage.SaveCode(newCode);
        lock (_gate) _code = newCode;
        Store.PrepareForNewGroup();
        Store.SetString(JoinPendingKey, joining ? "1" : null);
        RestartEvents();
    }

    // --- Pin preferences ---------------------------------------------------------------------------

    public void MovePin(string id, int slot)
    {
        // A change queues a sync only while configured; unconfigured, it stays local.
        Store.UpdatePinPrefs((prefs, shown) => prefs.Moving(id, slot, shown), false);
        RequestPrefsSync();
    }

    public void SetPinLocked(string id, bool locked)
    {
        Store.UpdatePinPrefs((prefs, shown) => prefs.Locking(id, locked, shown), false);
        RequestPrefsSync();
    }

    public void SetPinSort(PinSort sort)
    {
        Store.UpdatePinPrefs((prefs, shown) => (prefs with { Sort = sort }).Pruned(shown.ToHashSet()), false);
        RequestPrefsSync();
    }

    public void ResetPinArrangement()
    {
        Store.UpdatePinPrefs((_, _) => PinPrefs.Defaults, true);
        RequestPrefsSync();
    }

    void RequestPrefsSync()
    {
        if (SyncCode is not null) RequestSync();
    }

    /// <summary>
    /// True when the server revision is known and the local one differs, including when there is no
    /// local revision.
    /// </summary>
    bool PrefsBehind(string groupId) =>
        Store.ServerPrefsRev is { } serverRev && Store.PrefsRev(groupId) != serverRev;

    // The preferences document: uploaded when changed here, downloaded when the server's revision moved.
    async Task SyncPrefsAsync(GroupCredentials credentials, Sealer sealer)
    {
        // Nothing happens until a settings response has given the server revision.
        if (Store.ServerPrefsRev is not { } serverRev) return;
        var groupId = credentials.GroupId;
        try
        {
            // No local revision: a server document (rev above 0) wins and is forced in. With none
            // on the server, local changes are uploaded at base 0, and otherwise an empty revision
            // 0 is recorded.
            if (Store.PrefsRev(groupId) is not { } localRev)
            {
                if (serverRev > 0)
                {
                    await DownloadPrefsAsync(credentials, sealer, force: true).ConfigureAwait(false);
                    return;
                }
                if (Store.PrefsDirty is not null || !Store.PinPrefs.IsDefault)
                {
                    await UploadPrefsAsync(credentials, sealer, 0).ConfigureAwait(false);
                    return;
                }
                Store.ApplyRemotePrefs(groupId, null, 0, false);
                return;
            }
            // Local changes upload against the local revision. Otherwise a differing server
            // revision is downloaded: local 3, server 5, nothing dirty means download.
            if (Store.PrefsDirty is not null)
            {
                await UploadPrefsAsync(credentials, sealer, localRev).ConfigureAwait(false);
                return;
            }
            if (serverRev != localRev) await DownloadPrefsAsync(credentials, sealer, force: false).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Kind is ApiErrorKind.Unauthorized or ApiErrorKind.RateLimited or ApiErrorKind.DeviceRemoved)
        {
            throw;
        }
        catch (Exception e)
        {
            CoreLog.Info($"preferences sync deferred: {e.Message}");
        }
    }

    async Task UploadPrefsAsync(GroupCredentials credentials, Sealer sealer, int baseRev)
    {
        // The dirty marker is read before sealing and handed to MarkPrefsSent along with the new
        // revision.
        var dirty = Store.PrefsDirty;
        var sealedDoc = Convert.ToBase64String(sealer.Seal(Store.SyncedPrefs.Json(), PrefsAad));
        int rev;
        try
        {
            rev = await _api.PutPrefsAsync(credentials, sealedDoc, baseRev).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Conflict)
        {
            // On a conflict the same document is sent once more against the server's revision from
            // the error. A second conflict throws.
            rev = await _api.PutPrefsAsync(credentials, sealedDoc, e.Rev).ConfigureAwait(false);
        }
        Store.MarkPrefsSent(credentials.GroupId, rev, dirty);
        Store.SetServerPrefsRev(rev);
    }

    async Task DownloadPrefsAsync(GroupCredentials credentials, Sealer sealer, bool force)
    {
        var record = await _api.GetPrefsAsync(credentials).ConfigureAwait(false);
        byte[]? document = null;
        if (record.Prefs is { } sealedDoc)
        {
            // A document that doesn't open is logged, and null is applied with the server's
            // revision.
            try { document = sealer.Open(Convert.FromBase64String(sealedDoc), PrefsAad); }
            catch (Exception e) when (e is SealerException or FormatException or CryptographicException)
            {
                CoreLog.Error($"preferences document doesn't open: {e.Message}");
            }
        }
        Store.ApplyRemotePrefs(credentials.GroupId, document, record.Rev, force);
        Store.SetServerPrefsRev(record.Rev);
    }

    // --- Deletions ---------------------------------------------------------------------------------

    public int DeleteAll(ItemKind kind)
    {
        var deleted = Store.DeleteAll(kind);
        // Syncs only when something was deleted and a group is configured.
        if (deleted > 0 && SyncCode is not null) RequestSync();
        return deleted;
    }

    // Many deletions go out as batched clears instead of one request each.
    async Task PushBatchDeletesAsync(GroupCredentials credentials)
    {
        // No clear is sent before a settings response has given the server's preferences revision.
        if (Store.ServerPrefsRev is null) return;
        var (ids, upToSeq) = Store.BatchableDeletes();
        if (ids.Count < MinBatchDeletes) return;
        foreach (var batch in ids.Chunk(MaxBatchDeletes))
        {
            // Every batch carries the same upToSeq. Only the ids the server returns are removed
            // locally; a null list removes none.
            var result = await _api.ClearAsync(credentials, upToSeq, batch).ConfigureAwait(false);
            Store.RemoveDeleted(result.Ids ?? Array.Empty<string>());
        }
    }

    // --- Retired group (after a code rotation) -----------------------------------------------------

    SyncCode? RetiredCode()
    {
        // An unreadable retired code counts as none.
        try { return _codeStorage.LoadRetiredCode(); }
        catch (Exception e)
        {
            CoreLog.Error($"retired code unreadable: {e.Message}");
            return null;
        }
    }

    void ClearRetiredCode()
    {
        try { _codeStorage.DeleteRetiredCode(); }
        catch (Exception e) { CoreLog.Error($"retired code not removed: {e.Message}"); }
    }

    // Images whose blob is still only in the old group are fetched from it before that group is deleted.
    async Task FetchImagesFromRetiredGroupAsync(bool strict)
    {
        var retired = RetiredCode();
        // Nothing to do with no retired code, or when it equals the current one.
        if (retired is null || retired == SyncCode) return;
        var ids = Store.ImagesAwaitingBlob();
        if (ids.Count == 0) return;
        var credentials = new GroupCredentials(retired, null);
        var sealer = new Sealer(retired);
        foreach (var id in ids)
        {
            try { await FetchImageAsync(id, credentials, sealer).ConfigureAwait(false); }
            catch (Exception e) when (IsTransientDownloadFailure(e))
            {
                CoreLog.Info($"old group image {id} not fetched yet: {e.Message}");
                // Strict (rotation) fails the caller. Non-strict stops here and leaves the
                // remaining images for the next pass.
                if (strict) throw new SyncEngineException(SyncEngineError.ImagesNotDownloaded);
                return;
            }
            catch (SyncEngineException e) when (e.Error == SyncEngineError.ImageUnavailable)
            {
                // Already marked missing by the fetch.
            }
            catch (Exception e)
            {
                CoreLog.Error($"old group image {id} unrecoverable: {e.Message}");
                // An unrecoverable image is marked missing, so it no longer blocks deleting the
                // old group.
                Store.MarkBlobMissing(id);
            }
        }
    }

    async Task DeleteRetiredGroupIfDoneAsync(bool strict)
    {
        var retired = RetiredCode();
        if (retired is null) return;
        // A retired code equal to the current one is just forgotten.
        if (retired == SyncCode)
        {
            ClearRetiredCode();
            return;
        }
        // The old group is deleted only once no image awaits its blob.
        if (Store.ImagesAwaitingBlob().Count > 0)
        {
            if (strict) throw new SyncEngineException(SyncEngineError.ImagesNotDownloaded);
            return;
        }
        try
        {
            await _api.DeleteGroupAsync(new GroupCredentials(retired, null)).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Kind is ApiErrorKind.Unauthorized or ApiErrorKind.NotFound)
        {
            // Already gone.
        }
        catch (Exception e)
        {
            CoreLog.Info($"old group not deleted yet: {e.Message}");
            if (strict) throw;
            return;
        }
        ClearRetiredCode();
    }

    // --- Group settings ----------------------------------------------------------------------------

    /// <summary>
    /// Raised after group settings change: the new keep-history value, or new usage. Invoked on whatever thread caused the change.
    /// </summary>
    public event Action? GroupSettingsChanged;

    /// <summary>The group's keep-history policy: local, stored per group, like the device id.</summary>
    public KeepHistory KeepHistory
    {
        get
        {
            // Unconfigured always reads Auto.
            if (SyncCode is not { } code) return KeepHistory.Auto;
            return KeepHistoryFor(code.GroupId);
        }
    }

    /// <summary>Whether a keep-history choice made here still waits to reach the server.</summary>
    public bool IsKeepHistoryPending => SyncCode is { } code && Store.PendingKeepHistory(code.GroupId) is not null;

    /// <summary>The group's usage figures, if a sync has reported them yet.</summary>
    public GroupUsage? Usage => SyncCode is { } code ? Store.KnownUsage(code.GroupId) : null;

    /// <summary>The group's plan. Free until a sync has served otherwise.</summary>
    public GroupPlan Plan => SyncCode is { } code ? Store.KnownPlan(code.GroupId) : GroupPlan.Free;

    /// <summary>The group's limits, if a sync has served them yet.</summary>
    public GroupLimits? Limits => SyncCode is { } code ? Store.KnownLimits(code.GroupId) : null;

    /// <summary>Whether a value is selectable on the current plan. True before the first sync has served limits.</summary>
    public bool IsKeepHistoryAllowed(KeepHistory value) => Limits?.Allows(value) ?? true;

    // What the server says, without an immediate retry — the sync loop caps its wait at the hint.
    internal TimeSpan? RetryAfterHint { get; private set; }

    // Errors of a push pass: a quota refusal, and errors surfaced at the end of the sync instead of failing it.
    sealed class PushOutcome
    {
        /// <summary>
        /// The first quota refusal of the pass, reported with the known limits.
        /// </summary>
        public ApiException? QuotaError;
        /// <summary>
        /// A recoverable error reported as the pass status instead of Synced.
        /// </summary>
        public ApiException? DeferredError;
        public bool QuotaExceeded => QuotaError is not null;
    }

    ApiException WithKnownLimits(ApiException error) => error.WithLimits(Limits);

    /// <summary>
    /// Precedence: a value queued here, then the value last known from the server, then Auto.
    /// </summary>
    KeepHistory KeepHistoryFor(string groupId) => Store.PendingKeepHistory(groupId) ?? Store.KnownKeepHistory(groupId) ?? KeepHistory.Auto;

    /// <summary>Sets the group's keep-history policy: queued for the next sync, which owns the wire.</summary>
    public void SetKeepHistory(KeepHistory value)
    {
        if (SyncCode is not { } code) throw new InvalidOperationException("Keep history is a setting of a synced history.");
        var before = KeepHistoryFor(code.GroupId);
        // The same value queues nothing and raises nothing.
        if (value == before) return;
        // Refused locally when the known plan doesn't allow it.
        if (Store.KnownLimits(code.GroupId) is { } limits && !limits.Allows(value))
            throw new ApiException(ApiErrorKind.PlanRequired, 403, null, $"{KeepHistoryValues.Wire(value)} on the {GroupPlanValues.Wire(limits.Plan)} plan");
        // Queued rather than sent, so only the sync pass talks to the server about settings.
        Store.SetPendingKeepHistory(code.GroupId, value);
        CoreLog.Info($"keep history: {KeepHistoryValues.Wire(value)} (queued)");
        // Applied here at once: a lower value expires local items before the server has answered.
        SettingsApplied(before, value);
        RequestSync();
    }

    /// <summary>Fetches the group settings and usage again on the next sync.</summary>
    public void RefreshGroupSettings()
    {
        if (SyncCode is null) return;
        // Consumed by SyncGroupSettingsAsync on the next pass.
        _settingsStale = true;
        RequestSync();
    }

    // A settings change on the server: the next sync fetches them again, unless the announced
    // retention is already known here.
    void OnSettingsEvent(ServerEvent ev, GroupCredentials credentials)
    {
        if (ev.Type == ServerEventType.Hello)
        {
            // A fresh connection marks settings stale once the preferences revision is known. A
            // missing, unparsable or already-known retention then returns without waking the loop.
            if (Store.ServerPrefsRev is not null) _settingsStale = true;
            if (ev.Retention is not { } incoming || KeepHistoryValues.Parse(incoming) is not { } arrived) return;
            if (arrived == Store.KnownKeepHistory(credentials.GroupId)) return;
        }
        // Settings events, and Hello events announcing a new retention, always mark settings
        // stale and wake the loop.
        _settingsStale = true;
        WakeUp();
    }

    // Sends this device's pending keep history, or fetches the settings when they are stale.
    async Task SyncGroupSettingsAsync(GroupCredentials credentials, PushOutcome outcome)
    {
        var groupId = credentials.GroupId;
        var pending = Store.PendingKeepHistory(groupId);
        // Skipped when nothing is queued, nothing is stale and this group was already answered.
        if (pending is null && !_settingsStale && _settingsFetchedFor == groupId) return;
        var before = KeepHistoryFor(groupId);
        // Cleared before the request, so an event arriving during it marks settings stale again.
        _settingsStale = false;
        try
        {
            if (pending is { } sent)
            {
                var settings = await _api.PutSettingsAsync(credentials, sent).ConfigureAwait(false);
                Store.SaveKnownSettings(groupId, settings.Retention, settings.Usage);
                Store.SetServerPrefsRev(settings.PrefsRev);
                Store.SetKnownPlan(groupId, settings.Plan);
                Store.SetKnownLimits(groupId, settings.Limits);
                // Stores the answer the same way as a fetch, then settles the queued value.
                Store.SettlePendingKeepHistory(groupId, sent); // cleared only if nothing newer was queued meanwhile
                CoreLog.Info($"keep history: {KeepHistoryValues.Wire(sent)} sent");
            }
            else
            {
                var settings = await _api.GetSettingsAsync(credentials).ConfigureAwait(false);
                Store.SaveKnownSettings(groupId, settings.Retention, settings.Usage);
                Store.SetServerPrefsRev(settings.PrefsRev);
                Store.SetKnownPlan(groupId, settings.Plan);
                Store.SetKnownLimits(groupId, settings.Limits);
            }
            _settingsFetchedFor = groupId;
        }
        catch (ApiException e)
        {
            if (e.Kind is ApiErrorKind.Unauthorized or ApiErrorKind.RateLimited or ApiErrorKind.DeviceRemoved)
            {
                // Stale again, so the next pass retries once the main error path has reported the
                // status.
                _settingsStale = true;
                throw; // The main sync error path handles these and reports the status.
            }
            if (e.Kind == ApiErrorKind.NotFound)
            {
                // NotFound counts as answered, so it isn't asked again for this group.
                CoreLog.Info("settings: the server has no Keep history setting");
                _settingsFetchedFor = groupId;
            }
            else if (e.IsTransient)
            {
                // Stays queued and stale for the next attempt.
                _settingsStale = true;
                // A transient error leaves the queued value and shows as the pass status.
                outcome.DeferredError = e;
            }
            else if (pending is not null)
            {
                // Rejected outright: repeating it every tick would report a failure the device cannot act on.
                CoreLog.Error($"keep history {KeepHistoryValues.Wire(pending.Value)} rejected: {e.Message}");
                // A rejected value is dropped. Only PlanRequired is shown to the user; other
                // rejections are only logged.
                Store.ClearPendingKeepHistory();
                if (e.Kind == ApiErrorKind.PlanRequired)
                    outcome.DeferredError = e;
            }
            else
            {
                CoreLog.Error($"settings: {e.Message}");
                _settingsFetchedFor = groupId; // don't retry every pass for a server that said no
            }
        }
        // Runs after success and failure alike: expires local items if the effective value changed
        // and always raises GroupSettingsChanged.
        SettingsApplied(before, KeepHistoryFor(groupId));
    }

    // Lowering the setting takes effect now, not at the next change.
    void SettingsApplied(KeepHistory before, KeepHistory after)
    {
        if (after != before)
        {
            try
            {
                // Expiry runs only on an actual change; the event below is raised either way.
                var expired = Store.Expire(keep: after);
                CoreLog.Info($"keep history {KeepHistoryValues.Wire(before)} → {KeepHistoryValues.Wire(after)}: {expired} expired here");
            }
            catch (Exception e) { CoreLog.Error($"expire failed: {e.Message}"); }
        }
        try { GroupSettingsChanged?.Invoke(); }
        catch (Exception e) { CoreLog.Error($"settings handler failed: {e}"); }
    }

    async Task<SyncStatus> PerformSyncAsync()
    {
        RefreshCodeFromStorage(); // another process may have joined or left a group since the last pass
        RetryAfterHint = null;
        // A failure to remove expired codes never blocks the pass.
        try { Store.RemoveExpiredCodes(); } catch (Exception) { }
        if (SyncCode is not { } code)
        {
            SetStatus(SyncStatus.NotConfigured);
            return SyncStatus.NotConfigured;
        }
        SetStatus(SyncStatus.Syncing);
        var credentials = Credentials(code);
        var sealer = new Sealer(code);
        try
        {
            await RegisterDeviceAsync(code, credentials).ConfigureAwait(false);

            // A join pulls first and removes local duplicates of what was pulled. The flag is
            // cleared only after both, so a failure repeats them next pass.
            if (Store.GetString(JoinPendingKey) is not null)
            {
                await PullAsync(credentials, sealer).ConfigureAwait(false);
                Store.DropLocalDuplicatesOfSynced();
                Store.SetString(JoinPendingKey, null);
            }
            // A code rotation in progress: fetch what is still only in the old group.
            await FetchImagesFromRetiredGroupAsync(strict: false).ConfigureAwait(false);

            var outcome = await PushAsync(credentials, sealer).ConfigureAwait(false);
            await DeleteRetiredGroupIfDoneAsync(strict: false).ConfigureAwait(false);
            // After the pushes, so the usage figures of this pass are current.
            await SyncGroupSettingsAsync(credentials, outcome).ConfigureAwait(false);
            await SyncPrefsAsync(credentials, sealer).ConfigureAwait(false);
            // PullAsync returns a nonzero count only when ahead recovery finished with changes.
            // Those are pushed and pulled once more.
            var pulled = await PullAsync(credentials, sealer).ConfigureAwait(false);
            if (pulled > 0)
            {
                var secondOutcome = await PushAsync(credentials, sealer).ConfigureAwait(false);
                // The first quota refusal is kept, while the second push's deferred error replaces
                // the first.
                outcome.QuotaError ??= secondOutcome.QuotaError;
                outcome.DeferredError = secondOutcome.DeferredError ?? outcome.DeferredError;
                await PullAsync(credentials, sealer).ConfigureAwait(false);
            }
            // A quota refusal or a deferred error is surfaced as the status instead of "synced".
            var status = outcome.QuotaError is not null
                ? SyncStatus.Error(WithKnownLimits(outcome.QuotaError).UserMessage)
                : outcome.DeferredError is { } deferred
                    ? SyncStatus.Error(deferred.UserMessage)
                    : SyncStatus.Synced(DateTimeOffset.UtcNow);
            SetStatus(status);
            WakeFiles(); // files that just arrived in this pass
            // Not awaited, so the pass returns while files download.
            if (IsRunning && Options.AutoDownloadFileBytes > 0) AutoDownloadFilesAsync(); // never while syncing is off
            return status;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.DeviceRemoved)
        {
            return HandleDeviceRemoved(e.Erase);
        }
        catch (Exception e)
        {
            return HandleSyncError(e);
        }
    }

    SyncStatus HandleSyncError(Exception error)
    {
        SyncStatus status;
        // Order matters: Unauthorized stops the engine first, and network errors read as Offline
        // before rate limits and other API errors.
        switch (error)
        {
            case ApiException { Kind: ApiErrorKind.Unauthorized }:
                HandleUnauthorized();
                return SyncStatus.CodeRejected;
            case ApiException e when e.IsNetwork:
                status = SyncStatus.Offline;
                break;
            case ApiException { Kind: ApiErrorKind.RateLimited } e:
                // The loop waits at least the server's hint, capped by MaxRetryAfter.
                RetryAfterHint = e.RetryAfter;
                status = SyncStatus.Error(e.UserMessage);
                break;
            case ApiException e:
                status = SyncStatus.Error(e.UserMessage);
                break;
            // A cancellation that escapes the pass reads as Offline.
            case OperationCanceledException:
                status = SyncStatus.Offline;
                break;
            default:
                CoreLog.Error($"sync failed: {error}");
                status = SyncStatus.Error("Sync failed.");
                break;
        }
        CoreLog.Info($"sync ended: {status.DisplayText} ({error.Message})");
        SetStatus(status);
        return status;
    }

    // How long a change's sort time is left to the server: an older one is sent explicitly.
    internal static readonly TimeSpan SortAtSentWhenOlderThan = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Recent changes leave the sort time to the server. With now at 1,000,000,000 ms, a SortAtMs
    /// of 999,700,000 (5 minutes earlier) gives null, while 999,000,000 is sent; exactly 600,000 ms
    /// earlier still gives null.
    /// </summary>
    internal static long? SortAtToSend(PendingOperation operation, long? nowMs = null) =>
        (nowMs ?? LocalStore.NowMs()) - operation.SortAtMs <= (long)SortAtSentWhenOlderThan.TotalMilliseconds ? null : operation.SortAtMs;

    // True when the patch was turned into a create that must be sent.
    async Task<bool> PushPatchAsync(PendingOperation operation, GroupCredentials credentials)
    {
        try
        {
            var record = await _api.PatchItemAsync(credentials, operation.Id, operation.PatchPinned, operation.PatchTouch).ConfigureAwait(false);
            Store.MarkPatched(operation.Id, record, operation.OpSeq);
            return false;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Gone)
        {
            // Gone means the server discarded the item, so it is removed here too.
            Store.RemoveItem(operation.Id);
            return false;
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.NotFound)
        {
            // The server doesn't have the item: send it whole.
            Store.RequeueAsCreate(operation.Id);
            // The item is requeued as a create, and true tells the caller to send it whole.
            return true;
        }
    }

    async Task PushCreateAsync(PendingOperation operation, GroupCredentials credentials, Sealer sealer, bool retiredGroupPending)
    {
        // An item whose metadata can no longer be read is skipped.
        if (Store.MetaJson(operation.Id) is not { } metadata) return;
        byte[]? sealedBlob = null;
        // An image's original travels as a separate blob, sealed with the item id like the
        // metadata.
        if (operation.Kind == ItemKind.Image && operation.HasBlob)
        {
            // The original from the image cache; the thumbnail rides the metadata envelope.
            var data = Store.ImageData(operation.Id);
            if (data is not null)
            {
                sealedBlob = sealer.Seal(data, operation.Id);
            }
            else if (retiredGroupPending)
            {
                // The original is still to be fetched from the retired group: send it later.
                return;
            }
            else
            {
                // The original is gone: the item stays on this device only.
                Store.MarkLocalOnly(operation.Id);
                return;
            }
        }
        var sealedMeta = Convert.ToBase64String(sealer.Seal(metadata, operation.Id));
        try
        {
            // The blob goes first, so the item put that references it finds it.
            if (sealedBlob is not null)
                await _api.PutBlobAsync(credentials, operation.Id, sealedBlob).ConfigureAwait(false);
            ServerRecord record;
            try
            {
                record = await _api.PutItemAsync(credentials, operation.Id, sealedMeta, sealedBlob is not null, pinned: operation.Pinned, chunks: 0, sortAt: SortAtToSend(operation)).ConfigureAwait(false);
            }
            catch (ApiException e) when (e.Kind == ApiErrorKind.BlobMissing && sealedBlob is not null)
            {
                // On BlobMissing the blob is uploaded and the item put once more; a second failure
                // throws.
                await _api.PutBlobAsync(credentials, operation.Id, sealedBlob).ConfigureAwait(false);
                record = await _api.PutItemAsync(credentials, operation.Id, sealedMeta, true, pinned: operation.Pinned, chunks: 0, sortAt: SortAtToSend(operation)).ConfigureAwait(false);
            }
            Store.MarkCreated(operation.Id, record, operation.OpSeq);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Gone)
        {
            Store.RemoveItem(operation.Id);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.TooLarge)
        {
            // Too large for the server: the item stays on this device only.
            Store.MarkLocalOnly(operation.Id);
        }
    }

    // Pull until the server has nothing for us. `more` paginates within a round; `reset` forces a baseline.
    async Task<int> PullAsync(GroupCredentials credentials, Sealer sealer)
    {
        // Up to two resets are allowed per call; a third means the server keeps contradicting
        // itself and fails the pass.
        var resets = 0;
        while (true)
        {
            var since = Store.LastSeq;
            var page = await _api.ChangesAsync(credentials, since, Options.PageSize).ConfigureAwait(false);
            // A reset, or a head sequence below the local one, means the local sequence can't
            // continue from here.
            if (page.Reset || page.Seq < since)
            {
                resets++;
                if (resets > 2) throw ApiException.InvalidResponse();
                var resetReason = page.Reset ? page.ResetReason ?? ResetReason.Compaction : ResetReason.AheadTail;
                CoreLog.Info($"reset ({resetReason}) at since={since}");
                if (resetReason == ResetReason.Compaction)
                {
                    // Compaction (also assumed when no reason is given) rebuilds from scratch. An
                    // ahead tail starts recovery instead, and the next request reads LastSeq
                    // again.
                    Store.ResetSynced();
                }
                else
                {
                    // The local sequence is ahead of the server's: recover from a fresh pull.
                    Store.BeginAheadRecovery();
                }
            }
            else
            {
                Store.Apply(page.Items, sealer);
                var newLast = page.Items.Count == 0 ? since : page.Items.Max(i => i.Seq);
                // With more pages it continues from the last item. On the last page it jumps to
                // the server head: since 100 with items up to 150 gives 150 while More is set, or
                // 160 if the head is 160 and no more follow.
                var nextSeq = page.More ? newLast : Math.Max(newLast, page.Seq);
                // LastSeq never moves backwards.
                if (nextSeq > since) Store.SetLastSeq(nextSeq);
                // An empty page also ends the loop, even if it claims more.
                if (!page.More || page.Items.Count == 0) break;
            }
        }
        // Returns the count from finishing ahead recovery, or 0 when none was pending.
        if (!Store.IsAheadRecoveryPending) return 0;
        return Store.FinishAheadRecovery(keep: KeepHistoryFor(credentials.GroupId));
    }

    // Clears the local history; the next sync sends the clear to the server.
    public int ClearHistory()
    {
        var removed = Store.ClearHistory();
        // Requested even unconfigured; an unconfigured pass just reports NotConfigured.
        RequestSync();
        return removed;
    }

    async Task PushPendingClearAsync(GroupCredentials credentials, PushOutcome outcome)
    {
        if (Store.PendingClearUpToSeq is not { } upToSeq) return;
        // Only once every pin is on the server.
        if (Store.HasUnsentPins()) return;
        try
        {
            await _api.ClearAsync(credentials, upToSeq).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Kind is ApiErrorKind.Unauthorized or ApiErrorKind.RateLimited or ApiErrorKind.DeviceRemoved)
        {
            throw; // The tick's error path handles these and the queue is untouched.
        }
        catch (ApiException e) when (e.IsTransient || e.Kind == ApiErrorKind.NotFound)
        {
            outcome.DeferredError = e;
            return;
        }
        catch (ApiException e)
        {
            // Any other refusal is logged, and the clear is finished locally anyway, so it isn't
            // retried every pass.
            CoreLog.Error($"clear rejected: {e.Message}");
        }
        Store.FinishPendingClear(upToSeq);
    }

    /// <summary>
    /// Complete lets RunImagePassesAsync run another pass. Interrupted stops it and makes
    /// RotateCodeAsync fail, and Unauthorized only stops it.
    /// </summary>
    enum BulkDownloadResult
    {
        Complete,
        Interrupted,
        Unauthorized,
    }

    /// <summary>
    /// Aborted covers both a code change and an item deleted while its chunks were uploading.
    /// </summary>
    enum CommitResult
    {
        Committed,
        Aborted,
        ChunksMissing,
    }

    /// <summary>
    /// RunUploadPassAsync returns false for Waiting and Unauthorized and continues past Done and
    /// Skipped.
    /// </summary>
    enum UploadOutcome
    {
        Done,
        Skipped,
        Waiting,
        Unauthorized,
    }
}
