/*
 * Models the client side of the sync server: the failures a call can raise, the group credentials
 * every call takes, the device and image records it returns, and the call contract itself. Each
 * ISyncApi call takes a GroupCredentials and either returns a record or throws an ApiException.
 * The exception's Kind decides whether a retry makes sense (IsTransient) and what to show the user
 * (UserMessage). For quota errors, WithLimits copies in the group's plan figures so the message
 * can quote them. SyncStateText turns SyncState values into text and back.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Bowerbird.Core;

/// <summary>
/// Carries one server or transport failure. Erase, Rev, Plan, QuotaBytes and MaxFileBytes are
/// init-only, so they can only be set in an object initializer after one of the constructors below.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiErrorKind Kind { get; }
    public bool Erase { get; init; }
    public int? Status { get; }
    public int Rev { get; init; }
    public TimeSpan? RetryAfter { get; }
    public GroupPlan? Plan { get; init; }
    public long? QuotaBytes { get; init; }
    public long? MaxFileBytes { get; init; }

    /// <summary>
    /// The message is the bare kind name, or "Kind: detail" when a detail is given, for example
    /// "Network: timeout".
    /// </summary>
    public ApiException(ApiErrorKind kind, int? status = null, TimeSpan? retryAfter = null, string? detail = null) : base(detail == null ? kind.ToString() : $"{kind}: {detail}")
    {
        Kind = kind;
        Status = status;
        RetryAfter = retryAfter;
    }

    public static ApiException Network(string detail) => new(ApiErrorKind.Network, detail: detail);
    public static ApiException Server(int status) => new(ApiErrorKind.Server, status);
    /// <summary>
    /// Always records status 429. retryAfter may be null when the server gave no delay.
    /// </summary>
    public static ApiException RateLimited(TimeSpan? retryAfter) => new(ApiErrorKind.RateLimited, 429, retryAfter);
    public static ApiException InvalidResponse() => new(ApiErrorKind.InvalidResponse);

    public bool IsNetwork => Kind == ApiErrorKind.Network;

    /// <summary>
    /// Returns this same instance unless limits is non-null and the kind is Quota or
    /// FileTooLargeForPlan. Otherwise it builds a copy in which values already on the exception win
    /// and only null ones are filled from limits. For example, QuotaBytes 100 with
    /// limits.QuotaBytes 200 stays 100. The copy is built without detail, so its Message is the
    /// bare kind name.
    /// </summary>
    public ApiException WithLimits(GroupLimits? limits)
    {
        if (limits == null || (Kind != ApiErrorKind.Quota && Kind != ApiErrorKind.FileTooLargeForPlan)) return this;
        return new ApiException(Kind, Status, RetryAfter)
        {
            Erase = Erase,
            Rev = Rev,
            Plan = Plan ?? limits.Plan,
            QuotaBytes = QuotaBytes ?? limits.QuotaBytes,
            MaxFileBytes = MaxFileBytes ?? limits.MaxFileBytes,
        };
    }

    /// <summary>
    /// Tells callers whether the same request may succeed later. Server errors count only when the
    /// status is at least 500 or equals 408. So Server(503) is transient, Server(404) is not, and a
    /// Server error with a null status is not, because comparisons with null are false. Kinds not
    /// listed here are never transient.
    /// </summary>
    public bool IsTransient
    {
        get
        {
            return Kind switch
            {
                ApiErrorKind.ServerFull or ApiErrorKind.RateLimited or ApiErrorKind.Network or ApiErrorKind.InvalidResponse => true,
                ApiErrorKind.Server => Status >= 500 || Status == 408,
                _ => false,
            };
        }
    }

    /// <summary>
    /// Picks one display string per kind. The Quota and FileTooLargeForPlan texts depend on Plan,
    /// QuotaBytes and MaxFileBytes, so calling WithLimits first gives a more specific message. When
    /// MaxFileBytes is null, FileTooLargeForPlan falls back to the generic too-large text. Server
    /// shows its status, and any other kind gets the unexpected-response text.
    /// </summary>
    public string UserMessage
    {
        get
        {
            return Kind switch
            {
                ApiErrorKind.DeviceRemoved => L10n.S("This device was removed from your history on another device."),
                ApiErrorKind.Unauthorized => L10n.S("Sync code not recognized."),
                ApiErrorKind.Gone => L10n.S("Item was deleted."),
                ApiErrorKind.BlobMissing => L10n.S("Image upload incomplete."),
                ApiErrorKind.TooLarge => L10n.S("Item is too large to sync."),
                ApiErrorKind.Quota => PlanMessages.StorageFull(Plan, QuotaBytes),
                ApiErrorKind.FileTooLargeForPlan => MaxFileBytes is long maxFileBytes ? PlanMessages.FileTooLarge(Plan, maxFileBytes) : L10n.S("Item is too large to sync."),
                ApiErrorKind.PlanRequired => L10n.S(PlanMessages.PlanRequired),
                ApiErrorKind.ServerFull => L10n.S("Server storage is full — try later."),
                ApiErrorKind.ChunksMissing => L10n.S("File upload incomplete."),
                ApiErrorKind.NotFound => L10n.S("Not found."),
                ApiErrorKind.Exists => L10n.S("Sync group already exists."),
                ApiErrorKind.InviteRequired => L10n.S("Bowerbird is in beta. Enter your invite code."),
                ApiErrorKind.InviteInvalid => L10n.S("That invite code isn't valid or was already used."),
                ApiErrorKind.AlreadyRotated => L10n.S("This history was already moved to a new sync code on another device."),
                ApiErrorKind.RateLimited => L10n.S("Too many requests. Try again later."),
                ApiErrorKind.Network => L10n.S("Offline."),
                ApiErrorKind.Server => L10n.F("Server error ({0}).", Status),
                _ => L10n.S("Unexpected server response."),
            };
        }
    }
}

/// <summary>
/// Identifies a sync group on every API call. The ToString override below hides the token, but
/// record equality still compares all three properties, AuthToken included.
/// </summary>
public sealed record GroupCredentials
{
    public string GroupId { get; init; }
    public string AuthToken { get; init; }
    public string? DeviceId { get; init; }

    public GroupCredentials(string GroupId, string AuthToken, string? DeviceId = null)
    {
        this.GroupId = GroupId;
        this.AuthToken = AuthToken;
        this.DeviceId = DeviceId;
    }

    /// <summary>
    /// Takes the group id and token from a SyncCode, and adds an optional device id.
    /// </summary>
    public GroupCredentials(SyncCode code, string? deviceId = null) : this(code.GroupId, code.AuthToken, deviceId)
    {
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property. This one masks
    /// AuthToken and leaves out DeviceId, so logging credentials does not reveal the token.
    /// </summary>
    public override string ToString() => $"GroupCredentials(groupId: {GroupId}, authToken: •••)";

    public void Deconstruct(out string GroupId, out string AuthToken, out string? DeviceId)
    {
        GroupId = this.GroupId;
        AuthToken = this.AuthToken;
        DeviceId = this.DeviceId;
    }
}

/// <summary>
/// One device as the server reports it. SeenSeq is optional and stays null unless given.
/// </summary>
public sealed record DeviceRecord
{
    public string Id { get; init; }
    public string Info { get; init; }
    public long LastSeen { get; init; }
    public long? SeenSeq { get; init; }

    public DeviceRecord(string Id, string Info, long LastSeen, long? SeenSeq = null)
    {
        this.Id = Id;
        this.Info = Info;
        this.LastSeen = LastSeen;
        this.SeenSeq = SeenSeq;
    }

    public void Deconstruct(out string Id, out string Info, out long LastSeen, out long? SeenSeq)
    {
        Id = this.Id;
        Info = this.Info;
        LastSeen = this.LastSeen;
        SeenSeq = this.SeenSeq;
    }
}

/// <summary>
/// Others defaults to 0 when the server returns only the device list.
/// </summary>
public sealed record DeviceList
{
    public IReadOnlyList<DeviceRecord> Devices { get; init; }
    public int Others { get; init; }

    public DeviceList(IReadOnlyList<DeviceRecord> Devices, int Others = 0)
    {
        this.Devices = Devices;
        this.Others = Others;
    }

    public void Deconstruct(out IReadOnlyList<DeviceRecord> Devices, out int Others)
    {
        Devices = this.Devices;
        Others = this.Others;
    }
}

/// <summary>
/// Server calls used by sync. The members with bodies below are defaults: an implementation that
/// does not override them fails as if the server lacked the route, so callers can treat
/// ApiErrorKind.NotFound as unsupported.
/// </summary>
public interface ISyncApi
{
    Task HealthAsync(CancellationToken ct = default);
    Task CreateGroupAsync(GroupCredentials c, string? invite = null, GroupCredentials? from = null, CancellationToken ct = default);
    Task DeleteGroupAsync(GroupCredentials c, CancellationToken ct = default);
    /// <summary>
    /// Pages through changes after the since position, asking for at most limit entries per call.
    /// </summary>
    Task<ChangesPage> ChangesAsync(GroupCredentials c, long since, int limit, CancellationToken ct = default);
    Task<ServerRecord> PutItemAsync(GroupCredentials c, string id, string meta, bool hasBlob, bool? pinned, int chunks = 0, long? sortAt = null, CancellationToken ct = default);
    Task PutBlobAsync(GroupCredentials c, string id, byte[] data, CancellationToken ct = default);
    Task<byte[]> GetBlobAsync(GroupCredentials c, string id, CancellationToken ct = default);
    Task<IReadOnlyList<int>> ChunksPresentAsync(GroupCredentials c, string id, CancellationToken ct = default);
    /// <summary>
    /// The optional callbacks receive long values while a chunk is sent or received. The full chunk
    /// is passed in or returned as a byte array either way.
    /// </summary>
    Task PutChunkAsync(GroupCredentials c, string id, int index, byte[] sealedChunk, Action<long>? sent = null, CancellationToken ct = default);
    Task<byte[]> GetChunkAsync(GroupCredentials c, string id, int index, Action<long>? received = null, CancellationToken ct = default);
    Task<ServerRecord> PatchItemAsync(GroupCredentials c, string id, bool? pinned, bool touch, CancellationToken ct = default);
    Task<ServerRecord> DeleteItemAsync(GroupCredentials c, string id, CancellationToken ct = default);
    Task<ClearResult> ClearAsync(GroupCredentials c, long upToSeq, CancellationToken ct = default);
    Task<GroupSettings> GetSettingsAsync(GroupCredentials c, CancellationToken ct = default);
    Task<GroupSettings> PutSettingsAsync(GroupCredentials c, KeepHistory retention, CancellationToken ct = default);
    /// <summary>
    /// Returns an async stream of server events for the group. The token passed in is the way to
    /// end it.
    /// </summary>
    IAsyncEnumerable<ServerEvent> EventsAsync(GroupCredentials c, CancellationToken ct = default);

    /// <summary>
    /// Default for implementations without device support: throws NotFound with status 404.
    /// </summary>
    Task PutDeviceAsync(GroupCredentials c, string id, string info, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }

    Task<DeviceList> DevicesAsync(GroupCredentials c, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }

    Task RemoveDeviceAsync(GroupCredentials c, string id, bool erase, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }

    Task<int> DeliverAsync(GroupCredentials c, string deviceId, string itemId, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }

    Task<Uri> ProPageAsync(GroupCredentials c, string language, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }

    /// <summary>
    /// Unlike the other defaults, this overload throws Server(501). Because 501 is at least 500,
    /// IsTransient reports that error as transient.
    /// </summary>
    Task<ClearResult> ClearAsync(GroupCredentials c, long upToSeq, IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        throw ApiException.Server(501);
    }

    Task<PrefsRecord> GetPrefsAsync(GroupCredentials c, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }

    Task<int> PutPrefsAsync(GroupCredentials c, string prefs, int baseRev, CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404);
    }
}

/// <summary>
/// Text form of SyncState, as read and written by the storage code.
/// </summary>
internal static class SyncStateText
{
    /// <summary>
    /// Gives the camelCase name of each state. Any value not listed, LocalOnly included, becomes
    /// "localOnly".
    /// </summary>
    public static string Raw(this SyncState state)
    {
        return state switch
        {
            SyncState.Synced => "synced",
            SyncState.PendingCreate => "pendingCreate",
            SyncState.PendingPatch => "pendingPatch",
            SyncState.PendingDelete => "pendingDelete",
            _ => "localOnly",
        };
    }

    /// <summary>
    /// Reverses Raw for the four non-synced names. Every other string, "synced" or unknown text
    /// alike, parses as Synced; for example, Parse("x") gives Synced.
    /// </summary>
    public static SyncState Parse(string? raw)
    {
        return raw switch
        {
            "pendingCreate" => SyncState.PendingCreate,
            "pendingPatch" => SyncState.PendingPatch,
            "pendingDelete" => SyncState.PendingDelete,
            "localOnly" => SyncState.LocalOnly,
            _ => SyncState.Synced,
        };
    }
}

/// <summary>
/// Format, pixel size and byte count of a clipboard image. It is a plain value record, so two infos
/// with equal fields compare equal.
/// </summary>
public sealed record ClipImageInfo
{
    public ImageFormat Format { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Bytes { get; init; }

    public ClipImageInfo(ImageFormat Format, int Width, int Height, int Bytes)
    {
        this.Format = Format;
        this.Width = Width;
        this.Height = Height;
        this.Bytes = Bytes;
    }

    public void Deconstruct(out ImageFormat Format, out int Width, out int Height, out int Bytes)
    {
        Format = this.Format;
        Width = this.Width;
        Height = this.Height;
        Bytes = this.Bytes;
    }
}
