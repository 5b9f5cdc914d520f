/*
 * The small vocabularies the core and its clients share: item kinds and sync states as the store
 * keeps them, plans, retention choices, pin order, image formats, sync status and failure codes,
 * server events and transfer phases. Where a zero value is read as a default, it comes first.
 */
namespace Bowerbird.Core;

/// <summary>How long a group keeps its history; on the wire through <see cref="KeepHistoryValues"/>.</summary>
public enum KeepHistory { Auto, Days7, Days30, Days90, Days180 }

/// <summary>What a clip holds. Stored as "text", "image" or "file" (<see cref="ImageFormatExtensions"/>).</summary>
public enum ItemKind { Text, Image, File, Unsupported }

/// <summary>A group's plan; Free until the server says otherwise.</summary>
public enum GroupPlan { Free, Pro }

/// <summary>The order of pinned items: newest first, or the order the person arranged.</summary>
public enum PinSort { Recent, Custom }

/// <summary>Where a row stands with the server.</summary>
public enum SyncState { Synced, PendingCreate, PendingPatch, PendingDelete, LocalOnly }

/// <summary>The stored format of an image. An image without a known format is a PNG.</summary>
public enum ImageFormat { Png, Jpeg }

/// <summary>Why a signed update feed was refused.</summary>
public enum FeedRefusal { Unsigned, UnknownKey, BadSignature, WrongChannel, FeedMismatch, BadSignatureFile, BadManifest, BadFeed }

/// <summary>The kind of a <see cref="SyncStatus"/>.</summary>
public enum SyncStatusKind { NotConfigured, Idle, Syncing, Synced, Offline, CodeRejected, DeviceRemoved, Error, WaitingToUpload }

/// <summary>The failures of <see cref="SyncEngineException"/>.</summary>
public enum SyncEngineError { NotConfigured, NotAnImage, ImageUnavailable, IntegrityCheckFailed, NotAFile, FileUnavailable, ImagesNotDownloaded }

/// <summary>Which check a sync code's text failed.</summary>
public enum SyncCodeFormatError { InvalidCharacter, WrongLength }

/// <summary>The kind of an <see cref="ApiException"/>; its name is the exception's message.</summary>
public enum ApiErrorKind
{
    Network, Server, RateLimited, InvalidResponse, Quota, FileTooLargeForPlan, ServerFull, DeviceRemoved,
    Unauthorized, Gone, BlobMissing, TooLarge, PlanRequired, ChunksMissing, NotFound, Exists, InviteRequired,
    InviteInvalid, AlreadyRotated, Conflict, Forbidden,
}

/// <summary>How far a file transfer has come.</summary>
public enum TransferPhase { Waiting, Preparing, Transferring }

public enum TransferDirection { Upload, Download }

/// <summary>The live events the server pushes.</summary>
public enum ServerEventType { Hello, Changed, Settings, Deliver }

/// <summary>Why a changes page asks for a reset. Compaction, the default, rebuilds from scratch.</summary>
public enum ResetReason { Compaction, Ahead, AheadTail }

/// <summary>Whether Pro features may be offered.</summary>
public enum ProAccess { Unknown, Locked, Unlocked }

/// <summary>What a pending row still has to tell the server.</summary>
public enum PendingAction { Create, Patch, Delete }
