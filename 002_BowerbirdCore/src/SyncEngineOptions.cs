namespace Bowerbird.Core;

/// <summary>
/// Tunables for the sync engine. Init-constructed; settings with no meaningful default are <c>required</c> members, so the host must
/// make an explicit choice for them. <see cref="DownloadOrigin"/> is required since there is no sensible default and a host must make
/// a deliberate choice.
/// </summary>
public sealed record SyncEngineOptions()
{
    /// <summary>The app version reported in sync requests.</summary>
    public required string AppVersion { get; init; }

    /// <summary>
    /// Whether the engine eagerly downloads sighting full images (mobile behaviour).
    /// </summary>
    public required bool EagerImageDownload { get; init; }

    /// <summary>The foreground interval between syncs. Defaults to 60s.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Reconnect backoff initial delay and growth cap.</summary>
    public TimeSpan ReconnectInitialDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <inheritdoc cref="ReconnectInitialDelay"/>
    public TimeSpan ReconnectMaxDelay { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Saga transient retry backoff (<c>2s, then doubling</c>) and cap.</summary>
    public TimeSpan RetryInitialDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <inheritdoc cref="RetryInitialDelay"/>
    public TimeSpan RetryMaxDelay { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The <c>limit</c> query parameter passed when requesting new sightings in a cycle.
    /// </summary>
    public int PageSize { get; init; } = 200;

    /// <summary>Queue-expiry timer cadence — the writer's crash backstop.</summary>
    public TimeSpan ExpiryInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Cap on the honoured <c>Retry-After</c> server floor.
    /// </summary>
    public TimeSpan MaxRetryAfter { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Auto-download size threshold (bytes): sighting files whose <c>size</c> is at or under this limit are auto-downloaded during sync.
    /// Files above it remain available on demand. Defaults to 25 MiB; zero or less turns automatic downloads off.
    /// </summary>
    public long AutoDownloadFileBytes { get; init; } = 26_214_400;

    /// <summary>
    /// Cache limit (bytes): cap on the retained file set.
    /// </summary>
    public long FileCacheLimitBytes { get; init; } = 4_294_967_296;

    /// <summary>The validated download origin (scheme + host + optional port), required since there is no sensible default.</summary>
    public required Uri DownloadOrigin { get; init; }

    /// <summary>File download backoff initial delay and cap (per relative URL). Separate from sync retry to avoid blocking ordinary sync.</summary>
    public TimeSpan FileRetryInitialDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <inheritdoc cref="FileRetryInitialDelay"/>
    public TimeSpan FileRetryMaxDelay { get; init; } = TimeSpan.FromMinutes(5);
}
