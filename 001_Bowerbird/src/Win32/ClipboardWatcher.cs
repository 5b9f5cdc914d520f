/*
 * Turns clipboard change notifications into stored captures. Each update starts a dispatcher-timer
 * delay, and ReadClipboard then reads on the UI thread. It skips this app's own writes, paused
 * capture, a busy clipboard and refused content, and queues the rest. Enqueue chains Save calls on
 * the thread pool one after another, so captures reach the store in the order they were read. Save
 * builds the content, stores it, requests a sync and raises Captured.
 */
using System.Windows.Threading;
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;

namespace Bowerbird.Win32;

/// <summary>
/// WM_CLIPBOARDUPDATE is the real clipboard hook: no polling.
/// Everything writes through one queue so captures keep their order, and
/// decoding and compression run off the message thread.
/// </summary>
internal sealed class ClipboardWatcher : IDisposable
{
    private const int MaxTextChars = 1_000_000;
    private const int MaxImageBytes = 20_000_000;
    /// <summary>
    /// Text longer than this is stored without the pending app looks; an image has no text, counts
    /// as length 0 and always carries them.
    /// </summary>
    private const int MaxTextCharsWithLooks = 200_000;

    private readonly MessageWindow _window;
    private readonly LocalStore _store;
    private readonly SyncEngine _engine;
    private readonly AppIconCache _icons;
    private readonly uint _ownProcessId = (uint)Environment.ProcessId;
    private readonly object _queueLock = new();
    private Task _queue = Task.CompletedTask;
    private uint _ownSequence;
    private bool _listening;
    private DispatcherTimer? _readDelay;
    /// <summary>
    /// Counts busy reads in a row for the current update; a new update and a successful read both
    /// reset it to 0.
    /// </summary>
    private int _busyReads;

    public ClipboardWatcher(MessageWindow window, LocalStore store, SyncEngine engine, AppIconCache icons)
    {
        _window = window;
        _store = store;
        _engine = engine;
        _icons = icons;
    }

    public void Start()
    {
        if (_listening) return;
        _window.ClipboardUpdated += OnClipboardUpdated;
        _listening = Native.AddClipboardFormatListener(_window.Handle);
        Log.Info(_listening ? "clipboard listener on" : "AddClipboardFormatListener failed");
    }

    /// <summary>Our own writes must not come back around as captures.</summary>
    public void MarkOwnWrite(uint sequence) => _ownSequence = sequence;

    private void OnClipboardUpdated()
    {
        _busyReads = 0;
        ReadAfter(ClipboardRetry.FirstRead);
    }

    /// <summary>
    /// Reads after a pause from a dispatcher timer rather than with Sleep, so
    /// the message loop stays alive; a busy clipboard is read again later.
    /// </summary>
    private void ReadAfter(TimeSpan delay)
    {
        // One timer serves every read, and restarting it collapses a burst of updates into a
        // single read after the last delay.
        if (_readDelay is null)
        {
            _readDelay = new DispatcherTimer();
            _readDelay.Tick += (_, _) =>
            {
                _readDelay.Stop();
                ReadClipboard();
            };
        }
        _readDelay.Stop();
        _readDelay.Interval = delay;
        _readDelay.Start();
    }

    private void ReadClipboard()
    {
        ClipboardContents? contents;

        var sequence = Native.GetClipboardSequenceNumber();
        // The 0 check keeps an unavailable sequence number from matching the initial _ownSequence
        // of 0.
        if (sequence != 0 && sequence == _ownSequence) return;
        if (_store.IsCapturePaused) return;

        try { contents = ClipboardAccess.Read(_window.Handle); }
        catch (Exception ex) { Log.Error($"clipboard read failed: {ex.Message}"); return; }

        if (contents is null)
        {
            _busyReads++;
            // After returns the next delay for the nth busy read, or null once retrying ends, and
            // this update is then dropped.
            if (ClipboardRetry.After(_busyReads) is { } again)
            {
                Log.Info($"clipboard busy: reading again in {again.TotalMilliseconds:0} ms");
                ReadAfter(again);
            }
            else Log.Info("clipboard busy for 2 s: skipped one update");
            return;
        }
        _busyReads = 0;

        if (contents.Verdict.Decision == ClipboardDecision.Skip)
        {
            // Nothing to keep is not worth a log line.
            if (contents.Verdict.Reason != "no text or image")
                Log.Info($"clipboard skipped ({contents.Verdict.Reason})");
            return;
        }
        if (contents.Text is { } excluded && !ClipboardRules.KeepsText(excluded, _store.SkipsSecrets))
        {
            Log.Info("clipboard skipped (looks like a password or a key)");
            return;
        }

        // Taken now on the UI thread, so this is the foreground app at read time, not when the
        // queued Save runs.
        var app = SourceApp.Foreground(_ownProcessId);
        Enqueue(() => Save(contents, app));
    }

    private void Enqueue(Action work)
    {
        // Each continuation runs after the previous one whatever its outcome, and the catch stops
        // the chain from faulting. The lock guards the swap of _queue against DrainAsync.
        lock (_queueLock)
            _queue = _queue.ContinueWith(_ =>
            {
                try { work(); }
                catch (Exception ex) { Log.Error($"capture failed: {ex}"); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on a pool thread, so Captured subscribers are called there too.
    /// </summary>
    private void Save(ClipboardContents contents, SourceAppInfo? app)
    {
        CaptureContent content;
        try
        {
            if (contents.Text is { } text)
            {
                content = CaptureContent.FromText(_store.CaptureText(text), MaxTextChars);
            }
            else if (contents.ImageBytes is { } raw)
            {
                // A null result from Dib.ToBmpFile drops the capture without a log line.
                var image = contents.ImageIsDib ? Dib.ToBmpFile(raw) : raw;
                if (image is null) return;
                content = CaptureContent.FromImage(image, WicImageCodec.Shared, MaxImageBytes);
            }
            else return;
        }
        catch (CaptureRejectedException ex)
        {
            Log.Info($"not captured: {ex.Reason}");
            return;
        }

        if (app != null) _icons.Remember(app);
        var (looks, sent) = _icons.PendingLooks(app?.Id);
        var withLooks = (content.Text?.Length ?? 0) <= MaxTextCharsWithLooks;

        var result = _store.Capture(content, app?.Name, app?.Id, null, _icons.Badge(app?.Id),
            withLooks ? looks : null);
        // Looks are marked sent only when they went out with a new row; touching an existing row
        // leaves them pending.
        if (withLooks && result.Inserted) _store.MarkLooksSent(sent);
        CaptureCount++;

        Log.Info($"captured {content.Kind} ({(result.Inserted ? "new" : "touch")}) from {app?.Id ?? "unknown app"}");
        _engine.RequestSync();
        Captured?.Invoke(result);
    }

    /// <summary>Completes after the captures queued so far.</summary>
    public Task DrainAsync()
    {
        lock (_queueLock) return _queue;
    }

    public int CaptureCount { get; private set; }
    public event Action<CaptureResult>? Captured;

    /// <summary>
    /// Queued captures are not awaited here; DrainAsync returns the task for that.
    /// </summary>
    public void Dispose()
    {
        _readDelay?.Stop();
        _window.ClipboardUpdated -= OnClipboardUpdated;
        if (_listening) Native.RemoveClipboardFormatListener(_window.Handle);
        _listening = false;
    }
}
