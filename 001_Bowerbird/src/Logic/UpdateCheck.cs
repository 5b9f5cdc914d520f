/*
 * Holds the update status as an immutable record and turns it into the About card's strings.
 * UpdateState carries the flags the updater sets. UpdateText.Status picks one line from that state
 * by priority: a disabled reason first, then a download, then a running check, then the last
 * finished check's outcome. ShortError condenses an exception into a brief phrase.
 */
namespace Bowerbird.Logic;

using Bowerbird.Core;

/// <summary>What a Settings → About card shows for updates. An immutable value from
/// one function (<see cref="UpdateText.Status"/>) so the wording is a pure function
/// of state — construct it in a test instead of driving the service that produces
/// it at runtime.</summary>
public sealed record UpdateState
{
    public required string CurrentVersion { get; init; }

    /// <summary>Why updates can't run here, or <c>null</c> when they can.</summary>
    public string? DisabledReason { get; init; }

    /// <summary>A check is in flight.</summary>
    public bool Checking { get; init; }

    /// <summary>The version being downloaded right now, or <c>null</c>.</summary>
    public string? DownloadingVersion { get; init; }

    /// <summary>Download progress, 0–100. 0 when the version had no size on record.</summary>
    public int Progress { get; init; }

    /// <summary>The version downloaded and waiting to be applied, or <c>null</c>.</summary>
    public string? ReadyVersion { get; init; }

    /// <summary>When the last check finished, or <c>null</c> if none has this run.</summary>
    public DateTimeOffset? LastCheck { get; init; }

    /// <summary>The last check's result.</summary>
    public UpdateOutcome LastOutcome { get; init; }

    /// <summary>The last check's error — only set when <see cref="LastOutcome"/> is Failed.</summary>
    public string? LastError { get; init; }

    /// <summary>
    /// An empty string as the reason still counts as disabled, because only null enables updates.
    /// </summary>
    public bool IsEnabled => DisabledReason is null;

    /// <summary>
    /// A version that is only ready, with no check or download running, does not make the state
    /// busy.
    /// </summary>
    public bool IsBusy => Checking || DownloadingVersion is not null;
}

/// <summary>Display strings for update state, in one place so the metric label, the
/// status column, and the button agree.</summary>
public static class UpdateText
{
    /// <summary>Reason shown for test profiles.</summary>
    public const string TestProfile = "Test profiles don't update.";

    /// <summary>Reason shown when this copy isn't installed.</summary>
    public const string NotInstalled =
        "Updates work in the installed app (Bowerbird-Windows-Setup.exe). This copy isn't installed.";

    public const string ReadyCaption =
        "Restart Bowerbird to finish updating. Otherwise it updates the next time Bowerbird quits.";

    /// <summary>e.g. "Version 9.2.1" — the left column of the About metric.</summary>
    public static string Version(UpdateState state)
        => L10n.F("Version {0}", state.CurrentVersion);

    /// <summary>Button label when a downloaded version is waiting.</summary>
    public static string RestartLabel(string version)
        => L10n.F("Restart to update (v{0})", version);

    /// <summary>The right column when an update is waiting.</summary>
    public static string ReadyTitle(string version)
        => L10n.F("Version {0} is ready", version);

    /// <summary>The About card's status line — the right column of its metric.</summary>
    public static string Status(UpdateState state, DateTimeOffset now)
    {
        if (state.DisabledReason is { } reason) return reason;
        // Progress 0 means no size was known, so the percentage is left out rather than shown as
        // 0%.
        if (state.DownloadingVersion is { } downloading)
            return state.Progress > 0
                ? L10n.F("Downloading version {0}… {1}%", downloading, state.Progress)
                : L10n.F("Downloading version {0}…", downloading);
        if (state.Checking) return L10n.S("Checking for updates…");

        // The relative time is lower-cased so it reads mid-sentence after "checked".
        var rel = state.LastCheck is { } at ? RelativeTime.Format(at, now).ToLowerInvariant() : null;
        // Patterns are tried in order: Failed still reports the failure when a version is ready,
        // any other outcome with a ready version shows only the downloaded line, and Found without
        // a ready version falls through to the default text.
        return (state.LastOutcome, state.ReadyVersion) switch
        {
            (UpdateOutcome.UpToDate, null) => L10n.F("Up to date · checked {0}", rel),
            (UpdateOutcome.Found, { } v) => L10n.F("Version {0} downloaded · checked {1}", v, rel),
            (UpdateOutcome.Failed, _) => L10n.F("Couldn't check for updates ({0}) · {1}", state.LastError ?? "unknown error", rel),
            (_, { } ready) => L10n.F("Version {0} downloaded", ready),
            _ => L10n.S("Checks for updates automatically."),
        };
    }

    /// <summary>One short, human line for an update failure, so a failed check
    /// reads plainly rather than in the exception's own wording.</summary>
    public static string ShortError(Exception error)
    {
        // Nested AggregateExceptions are unwrapped while they have an inner exception, so a
        // task-wrapped failure is classified by its real cause.
        var cause = error;
        while (cause is AggregateException { InnerException: { } inner }) cause = inner;

        // An HTTP error with a status code reports the number, e.g. 404 gives "server answered
        // 404". Without a code, or on a socket error, the text says the server can't be reached.
        return cause switch
        {
            HttpRequestException { StatusCode: { } code } => L10n.F("server answered {0}", (int)code),
            HttpRequestException => L10n.S("can't reach the update server"),
            System.Net.Sockets.SocketException => L10n.S("can't reach the update server"),
            TaskCanceledException or TimeoutException => L10n.S("timed out"),
            _ => FirstLine(cause.Message),
        };
    }

    private static string FirstLine(string text)
    {
        // Only the text before the first newline is kept, and it is capped at 120 characters plus
        // an ellipsis.
        var line = text.Split('\n', 2)[0].Trim();
        return line.Length <= 120 ? line : line[..120] + "…";
    }
}
