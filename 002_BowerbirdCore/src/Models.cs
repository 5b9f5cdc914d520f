/*
 * Immutable records that describe clipboard items, the list queries over them, and the outcome of
 * recording a copy. ClipItem stores raw millisecond timestamps and a sync state. From these it
 * derives date values and the flags for deletion, pending status, and whether an image or file
 * still needs downloading. ItemQuery pairs an ItemFilter tab with search and size limits, and
 * CaptureResult reports whether the recorded item was newly inserted.
 */
namespace Bowerbird.Core;

/// <summary>Metadata for a file-backed item. The bytes live as raw chunks on disk.</summary>
public sealed record ClipFileInfo(
    string Name,
    string Mime,
    long Bytes,
    int ChunkSize,
    int Chunks);

/// <summary>
/// A single clip item. One DTO is used by both ingress adapters and the ops/query layer.
/// Binary payloads (image bytes, thumbnail bytes) are only populated when fetching a single
/// item; list queries leave them null and set <see cref="HasBlob"/>, so listing stays cheap.
/// A local item that isn't synced yet carries a pending <see cref="SyncState"/>.
/// </summary>
public sealed record ClipItem
{
    /// <summary>
    /// Marked required, so every object initializer must set it, while the other members fall back
    /// to their defaults.
    /// </summary>
    public required string Id { get; init; }
    public ItemKind Kind { get; init; }
    public string? Text { get; init; }
    public bool IsTextTruncated { get; init; }
    public string Device { get; init; } = "";     // device name, "" when absent
    public string Platform { get; init; } = "";
    public string? App { get; init; }
    public string? AppId { get; init; }           // source app identifier (bundle ID, exe path, etc.)
    public long CopiedAtMs { get; init; }                 // when the user copied it
    public string Hash { get; init; } = "";
    public ClipImageInfo? Image { get; init; }
    public byte[]? Thumbnail { get; init; }       // small preview bytes
    public bool Pinned { get; init; }
    public long SortAtMs { get; init; }           // paste-to-top timestamp; 0 = never pasted to top
    public long? Seq { get; init; }               // server feed position (null = local/unsynced)
    public SyncState SyncState { get; init; } = SyncState.Synced;
    public bool IsRemote { get; init; }           // pulled from the network rather than copied locally
    public bool HasBlob { get; init; }            // image/file bytes exist
    public string? ImageFilePath { get; init; }   // on-disk image, once downloaded
    public ClipFileInfo? File { get; init; }
    public string? FilePath { get; init; }        // on-disk file, once downloaded
    public bool IsImporting { get; init; }        // transient: true while a downloaded file is being exported

    public DateTimeOffset CopiedAt => DateTimeOffset.FromUnixTimeMilliseconds(CopiedAtMs);
    /// <summary>
    /// A SortAtMs of 0 maps to the Unix epoch, so an item that was never pasted to top gets the
    /// earliest possible sort time.
    /// </summary>
    public DateTimeOffset SortAt => DateTimeOffset.FromUnixTimeMilliseconds(SortAtMs);

    /// <summary>True when the item is queued for deletion.</summary>
    public bool IsDeleted => SyncState == SyncState.PendingDelete;

    /// <summary>
    /// True only for an image that has stored bytes, no local path yet and no pending delete. An
    /// item without a blob, or one queued for deletion, is never fetched.
    /// </summary>
    public bool NeedsImageDownload => Kind == ItemKind.Image && ImageFilePath is null && HasBlob && !IsDeleted;
    /// <summary>
    /// Only Synced and PendingPatch items qualify, so a PendingCreate or PendingDelete item is
    /// never reported as needing a file download.
    /// </summary>
    public bool NeedsFileDownload => Kind == ItemKind.File && FilePath is null && SyncState is SyncState.Synced or SyncState.PendingPatch;

    /// <summary>True when this item sits in the sync queue (not yet acknowledged by the server).</summary>
    public bool IsPending => SyncState
        is SyncState.PendingCreate or SyncState.PendingPatch or SyncState.PendingDelete;
}

/// <summary>Filter-tab selection. Single-select: one tab at a time; Recent lists like All.</summary>
public enum ItemFilter
{
    All,
    Pinned,
    Images,
    Files,
    Recent,
}

/// <summary>A typed read: filter tab + search + size. Immutable, so passing it freely is safe.</summary>
public sealed record ItemQuery
{
    /// <summary>Which tab's items are shown.</summary>
    public ItemFilter Filter { get; init; } = ItemFilter.All;
    public string? Search { get; init; }
    /// <summary>Max rows.</summary>
    public int Limit { get; init; } = 500;
    /// <summary>Text preview length for <c>Text</c>; null = the store default.</summary>
    public int? TextPreviewLength { get; init; }
}

/// <summary>Outcome of recording one copy. Failures (disk/database) throw instead.</summary>
public sealed record CaptureResult(ClipItem Item, bool Inserted)
{
    /// <summary>True when an existing item was promoted; false for a genuinely new insert.</summary>
    public bool Touched => !Inserted;
}
