/*
 * Runs the update lifecycle as a small state machine, published through State and the Changed
 * event. The constructor decides once whether updates are possible: the profile is not a test
 * profile, the copy is installed, and a trusted key is built in. Otherwise the manager is left
 * null, which makes every public method a no-op. Start runs a dispatcher timer that calls
 * CheckAsync whenever the schedule says a check is due, and a check downloads any newer release
 * and reports it as ReadyVersion. The pending package is then applied by either ApplyOnExit or
 * TryApplyAtStartup, and _applyStarted keeps it from being handed to Velopack twice.
 */
using Velopack;

namespace Bowerbird.Updates;

// Wraps Velopack's UpdateManager: checks the update server on a timer,
// downloads in the background, and lets the user restart whenever they
// choose; otherwise the update is applied when Bowerbird next quits (and at the
// next start if that didn't happen). The schedule and start-up decisions are
// pure (Logic.UpdateSchedule, Logic.StartupApply).
internal sealed class AppUpdater : IDisposable
{
    private readonly UpdateManager? _manager;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Built with Background priority on the given dispatcher, so ticks run on that dispatcher's
    /// thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly string _dataDirectory;
    /// <summary>
    /// _lastAttempt and _lastFailed are the inputs to UpdateSchedule.IsDue, and _restartRequested
    /// decides whether the exit-time apply relaunches the app.
    /// </summary>
    private DateTimeOffset? _lastAttempt;
    private bool _lastFailed, _restartRequested, _applyStarted;
    private Logic.UpdateState _state;

    public event Action? Changed;

    public Logic.UpdateState State => _state;

    public AppUpdater(Logic.Profile profile, System.Windows.Threading.Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _dataDirectory = profile.Directory;
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, dispatcher);
        _timer.Tick += (_, _) => OnTick();

        string? disabled = null;
        if (profile.IsTest)
            disabled = "Test profiles don't update.";
        else if (!InstalledCopy.Exists)
            disabled = "Updates work in the installed app (Bowerbird-Windows-Setup.exe). " +
                       "This copy isn't installed.";
        else
        {
            try
            {
                // The app only ever takes updates from a feed signed with the key
                // it trusts (UpdateFeed.TrustedKey, from the embedded metadata).
                // No key means no verified feed shipped, and updates are off
                // rather than unverifiable.
                var trustedKey = UpdateFeed.TrustedKey;
                if (trustedKey == null)
                    throw new InvalidOperationException("no update signing key is built in");
                Log.Info("update: feed " + UpdateFeed.Location + ", signing key " +
                    Bowerbird.Core.SignedFeed.Fingerprint(trustedKey));
                _manager = new UpdateManager(new SignedUpdateSource(UpdateFeed.Location, [trustedKey]),
                    locator: VelopackStartup.Locator);
                // Construction can succeed for a copy that Velopack does not count as installed;
                // such a copy gets no manager.
                if (!_manager.IsInstalled)
                {
                    _manager = null;
                    disabled = "Updates work in the installed app (Bowerbird-Windows-Setup.exe). " +
                               "This copy isn't installed.";
                }
            }
            catch (Exception e)
            {
                Log.Error("update: can't set up updates: " + e.Message);
                disabled = "Updates work in the installed app (Bowerbird-Windows-Setup.exe). " +
                           "This copy isn't installed.";
            }
        }

        // DisabledReason stays null only on the path where a manager was kept.
        _state = new Logic.UpdateState { CurrentVersion = AppVersion.Current, DisabledReason = disabled };
    }

    public void Start()
    {
        if (_manager == null) return;
        try
        {
            var pending = _manager.UpdatePendingRestart;
            // A package downloaded in an earlier run shows as ready before any check has run.
            if (pending != null) Set(_state with { ReadyVersion = pending.Version.ToString() });
        }
        catch (Exception e) { Log.Error("update: reading local packages failed: " + e.Message); }

        // The first tick uses its own delay; OnTick then switches to the regular interval, and
        // each tick asks the schedule whether a check is due instead of checking every time.
        _timer.Interval = Logic.UpdateSchedule.FirstCheckDelay;
        _timer.Start();
    }

    private void OnTick()
    {
        _timer.Interval = Logic.UpdateSchedule.Tick;
        if (Logic.UpdateSchedule.IsDue(_lastAttempt, _lastFailed, DateTimeOffset.UtcNow))
            _ = CheckAsync();
    }

    // Check, download if there's a newer version. Never throws.
    public async Task CheckAsync()
    {
        var manager = _manager;
        // A check already under way, as the state reports it, makes this call return at once.
        if (manager == null || _state.IsBusy) return;

        _lastAttempt = DateTimeOffset.UtcNow;
        Set(_state with { Checking = true });

        try
        {
            Log.Info($"update: checking {UpdateFeed.Location} (have {_state.CurrentVersion})");
            // Task.Run moves the network request off the dispatcher thread.
            var info = await Task.Run(() => manager.CheckForUpdatesAsync());

            // Download only if the offered release is newer than one already
            // waiting for a restart.
            var pending = manager.UpdatePendingRestart;
            // For example, with 1.2.0 pending and 1.3.0 offered it downloads, while 1.2.0 offered
            // with 1.2.0 pending skips the download and ends as ready.
            if (info != null && (pending == null || pending.Version < info.TargetFullRelease.Version))
            {
                var version = info.TargetFullRelease.Version.ToString();
                var deltas = info.DeltasToTarget.Length;
                Log.Info($"update: {version} is available, downloading" +
                    (deltas > 0 ? $" ({deltas} delta package(s))" : ""));
                Set(_state with { Checking = false, DownloadingVersion = version, Progress = 0 });
                // Progress callbacks come from the download thread, so each is posted to the
                // dispatcher; the version check drops late callbacks after the state has moved on,
                // and repeated percentages are not republished.
                await Task.Run(() => manager.DownloadUpdatesAsync(info, percent =>
                    _dispatcher.InvokeAsync(() =>
                    {
                        if (_state.DownloadingVersion == version && percent != _state.Progress)
                            Set(_state with { Progress = percent });
                    })));
                Log.Info($"update: {version} downloaded; applies on restart or when Bowerbird quits");
            }

            // Read again after any download, so ReadyVersion shows what Velopack now holds,
            // whether fetched just now or earlier.
            var ready = manager.UpdatePendingRestart;
            if (info == null) Log.Info(ready == null ? "update: up to date" : $"update: {ready.Version} is still waiting for a restart");
            // A success clears the failure flag that IsDue receives.
            _lastFailed = false;
            Set(_state with
            {
                Checking = false,
                DownloadingVersion = null,
                Progress = 0,
                ReadyVersion = ready?.Version.ToString(),
                LastCheck = DateTimeOffset.UtcNow,
                LastOutcome = ready != null ? Logic.UpdateOutcome.Found : Logic.UpdateOutcome.UpToDate,
                LastError = null,
            });
        }
        catch (Exception e)
        {
            _lastFailed = true;
            Log.Error($"update: check failed: {e.GetType().Name}: {e.Message}");
            string? ready = null;
            // The pending lookup can throw as well; the failure state still reports a ready
            // version when one can be read.
            try { ready = manager.UpdatePendingRestart?.Version.ToString(); }
            catch (Exception) { /* no pending update */ }

            Set(_state with
            {
                Checking = false,
                DownloadingVersion = null,
                Progress = 0,
                ReadyVersion = ready,
                LastCheck = DateTimeOffset.UtcNow,
                LastOutcome = Logic.UpdateOutcome.Failed,
                LastError = Logic.UpdateText.ShortError(e),
            });
        }
    }

    // The menu's "Restart to update": from now on the update applied when
    // Bowerbird exits also relaunches it.
    public bool RequestRestart()
    {
        // A restart can be requested only once an update is downloaded; the relaunch itself
        // happens in ApplyOnExit.
        if (_manager == null || _state.ReadyVersion == null) return false;
        _restartRequested = true;
        return true;
    }

    // On quit: apply a pending update as Bowerbird exits (Velopack waits for it
    // to exit), relaunching into it if a restart was asked for.
    public void ApplyOnExit(bool sessionEnding)
    {
        // The timer stops first so that no new check starts while the app is quitting.
        _timer.Stop();
        var manager = _manager;
        if (manager == null || _applyStarted) return;
        try
        {
            var pending = manager.UpdatePendingRestart;
            if (pending == null) return;

            // Windows is signing out: applying would launch the installer over
            // a shutting-down desktop. The update applies at the next start.
            if (sessionEnding && !_restartRequested)
            {
                Log.Info($"update: Windows is signing out; {pending.Version} is applied at the next start");
                return;
            }

            Log.Info(_restartRequested
                ? $"update: restarting into {pending.Version}"
                : $"update: applying {pending.Version} as Bowerbird quits");
            // _applyStarted is set only after the call returns, so a throw here leaves it clear.
            manager.WaitExitThenApplyUpdates(pending, silent: true, restart: _restartRequested);
            _applyStarted = true;
        }
        catch (Exception e) { Log.Error("update: apply failed: " + e.Message); }
    }

    // At startup (before the rest of the app): if a previously downloaded
    // version is waiting and Velopack didn't just restart us, apply it now and
    // relaunch into it.
    public bool TryApplyAtStartup(IReadOnlyList<string> args)
    {
        var manager = _manager;
        // Restarted comes from the VELOPACK_RESTART variable that VelopackStartup.ReadEnvironment
        // reads.
        if (manager == null || VelopackStartup.Restarted) return false; // not installed, or a quit-time apply already ran
        try
        {
            var pending = manager.UpdatePendingRestart;
            if (pending == null) return false;

            var version = pending.Version.ToString();
            // The breadcrumb records the last start-time attempt, so StartupApply can decide from
            // its text, the version and the time whether to try again; a version that would not
            // apply is then not retried on every start.
            var breadcrumb = Path.Combine(_dataDirectory, "update-at-start.txt");
            if (!Logic.StartupApply.ShouldTry(File.Exists(breadcrumb) ? File.ReadAllText(breadcrumb) : null,
                    version, DateTimeOffset.UtcNow))
            {
                Log.Info($"update: {version} didn't apply at the last start; starting {_state.CurrentVersion} (restart to update from the tray)");
                return false;
            }

            Directory.CreateDirectory(_dataDirectory);
            // Written before the apply is handed off, so the record exists even if the apply never
            // completes.
            File.WriteAllText(breadcrumb, Logic.StartupApply.Record(version, DateTimeOffset.UtcNow));

            Log.Info($"update: applying {version} (downloaded earlier) before starting");
            // The original arguments are passed as restartArgs so the relaunched app gets the same
            // command line; returning true means Velopack now waits for this process to exit.
            manager.WaitExitThenApplyUpdates(pending, silent: true, restartArgs: [.. args]);
            _applyStarted = true;
            return true;
        }
        catch (Exception e)
        {
            Log.Error("update: start-up apply failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Every state change goes through here; Changed carries no arguments, so handlers read State.
    /// </summary>
    private void Set(Logic.UpdateState state)
    {
        _state = state;
        Changed?.Invoke();
    }

    public void Dispose() => _timer.Stop();
}
