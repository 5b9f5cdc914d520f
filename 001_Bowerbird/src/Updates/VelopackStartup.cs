/*
 * Holds the process-wide Velopack state that the updater reads: the locator used to find the
 * install, two flags taken from Velopack's environment variables, and a logger that sends
 * Velopack's messages into the app log. ReadEnvironment must run before anything reads Restarted
 * or FirstRun, because both stay false until it is called. AppUpdater.TryApplyAtStartup relies on
 * Restarted to skip a second apply.
 */
using Velopack;
using Velopack.Locators;

namespace Bowerbird.Updates;

// Velopack lifecycle hooks: install/update/uninstall run us with special args
// before any UI, and normal runs can be Velopack restarts (after an update) or
// the first launch after an install.
internal static class VelopackStartup
{
    // Velopack's current locator is only set once VelopackApp has run; until
    // then, fall back to the platform's default locator.
    public static IVelopackLocator Locator =>
        Velopack.Locators.VelopackLocator.IsCurrentSet
            ? Velopack.Locators.VelopackLocator.Current
            : FallbackLocator.Value;


    public static bool Restarted { get; set; }
    public static bool FirstRun { get; set; }

    // A Velopack hook: install, update, uninstall (Setup.exe or the launcher
    // handling an update between versions).
    public static bool IsHook(IReadOnlyList<string> args) =>
        args.Count > 0 && args[0].StartsWith("--veloapp-", StringComparison.OrdinalIgnoreCase);

    // Velopack sets these while launching the app into or out of an install.
    public static void ReadEnvironment()
    {
        // Any non-blank value counts as set.
        FirstRun = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELOPACK_FIRSTRUN"));
        Restarted = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELOPACK_RESTART"));
    }

    /// <summary>
    /// Lazy, so the default locator is built once, on first use, and only if VelopackApp never set
    /// a current one.
    /// </summary>
    private static readonly Lazy<IVelopackLocator> FallbackLocator = new(() =>
        Velopack.Locators.VelopackLocator.CreateDefaultForPlatform(logger: Logger));

    // Velopack is chatty; its progress belongs in our own file, not printfs.
    public static Velopack.Logging.IVelopackLogger Logger { get; } = new VelopackLog();

    private sealed class VelopackLog : Velopack.Logging.IVelopackLogger
    {
        public void Log(Velopack.Logging.VelopackLogLevel logLevel, string? message, Exception? exception)
        {
            // Information and above; errors go to the error log.
            if (logLevel < Velopack.Logging.VelopackLogLevel.Information) return;
            // Messages with no text are dropped, even when they carry an exception.
            if (message == null) return;
            var line = (exception == null ? "velopack: " + message : $"velopack: {message} ({exception.Message})");

            // Error and higher levels go to the error log.
            if (logLevel >= Velopack.Logging.VelopackLogLevel.Error)
                Bowerbird.Log.Error(line);
            else
                Bowerbird.Log.Info(line);
        }
    }
}
