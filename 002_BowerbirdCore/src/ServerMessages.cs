/*
 * Turns the server's JSON into immutable records for stored items, change pages, clear
 * acknowledgements, settings and pushed events. The records and pages throw JsonException on input
 * they cannot use. Event parsing instead returns null for anything it does not recognise.
 * ChangesPage.FromJson reads each element of its items array through ServerRecord.FromJson, so one
 * bad record fails the whole page.
 */
namespace Bowerbird.Core;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>A data line: the envelope without its blob.</summary>
/// <param name="Meta">The meta object, verbatim.</param>
/// <param name="Chunks">Blob chunking: <c>0</c> one-shot, <c>n&gt;0</c> chunked.</param>
public sealed record ServerRecord(
    string Id,
    long Seq,
    long SortAt,
    bool Pinned,
    bool Deleted,
    bool HasBlob,
    long? BlobSize,
    string? Meta,
    int Chunks = 0)
{
    /// <summary>Read a record's JSON object.</summary>
    public static ServerRecord FromJson(JsonElement o)
    {
        // Only id and seq are required here; every other field falls back to a default when the
        // helper yields null.
        if (o.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Record is not an object.");
        }
        var id = Json.String(o, "id") ?? throw new JsonException("Record without id.");
        var seq = Json.Long(o, "seq") ?? throw new JsonException("Record without seq.");
        // The chunks clamp keeps the count within int range, so -3 becomes 0 (one-shot) and
        // 5000000000 becomes int.MaxValue instead of wrapping on the cast.
        return new ServerRecord(
            id,
            seq,
            Json.Long(o, "sortAt") ?? 0,
            Json.Bool(o, "pinned") ?? false,
            Json.Bool(o, "deleted") ?? false,
            Json.Bool(o, "hasBlob") ?? false,
            Json.Long(o, "blobSize"),
            Json.String(o, "meta"),
            (int)System.Math.Clamp(Json.Long(o, "chunks") ?? 0, 0, int.MaxValue));
    }
}

/// <summary>One page of an incremental pull.</summary>
/// <param name="Seq">The watermark the echo must carry.</param>
/// <param name="More">Whether another page follows at this watermark.</param>
/// <param name="Reset">Whether a total invalidation is due (see <see cref="ResetReason"/>).</param>
public sealed record ChangesPage(
    IReadOnlyList<ServerRecord> Items,
    long Seq,
    bool More,
    bool Reset,
    ResetReason? ResetReason = null)
{
    /// <summary>Read a changes page.</summary>
    public static ChangesPage FromJson(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Page is not an object.");
        }
        var items = new List<ServerRecord>();
        // A missing or non-array items property gives an empty page rather than an error. A
        // malformed element still throws, because ServerRecord.FromJson throws.
        if (o.TryGetProperty("items", out var raw) && raw.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in raw.EnumerateArray())
            {
                items.Add(ServerRecord.FromJson(element));
            }
        }
        // A resetReason of "ahead" maps to Ahead, and an absent one stays null. Any other string
        // maps to the enum's default value, not to null.
        return new ChangesPage(
            items,
            Json.Long(o, "seq") ?? throw new JsonException("Page without seq."),
            Json.Bool(o, "more") ?? false,
            Json.Bool(o, "reset") ?? false,
            Json.String(o, "resetReason") switch
            {
                null => null,
                "ahead" => global::Bowerbird.Core.ResetReason.Ahead,
                _ => default(ResetReason),
            });
    }
}

/// <summary>Acknowledgement of a clear (explicit or by retention).</summary>
/// <param name="Ids">The record ids the clear actually removed; the echo
/// must not include any of them (PROTOCOL.md "Removal is physical").</param>
public sealed record ClearResult(int Cleared, long Seq, IReadOnlyList<string>? Ids = null);

/// <summary>The opaque settings record.</summary>
/// <param name="Rev">The version being replaced (a conflict check, not a high-water mark).</param>
public sealed record PrefsRecord(string? Prefs, int Rev);

/// <summary>A live push from the server.</summary>
/// <param name="Retention">On <c>hello</c>: the server's current retention, days or <c>"keep"</c>.</param>
public sealed record ServerEvent(
    ServerEventType Type,
    long Seq,
    string? Retention = null,
    string? ItemId = null,
    string? From = null)
{
    /// <summary>Parse one event frame; null for unknown or unreadable messages (the transport
    /// ignores these, so a server that grows new events never breaks an older client).</summary>
    public static ServerEvent? Parse(string text)
    {
        try
        {
            // Only JsonException is caught below, so malformed JSON becomes null. Exceptions of
            // other types still reach the caller.
            using var doc = JsonDocument.Parse(text);
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var type = Json.String(o, "type");
            // Settings and deliver frames carry no watermark and get seq 0, so they are accepted
            // even without a seq field.
            if (type == "settings")
            {
                return new ServerEvent(ServerEventType.Settings, 0);
            }
            if (type == "deliver")
            {
                var deliverId = Json.String(o, "id");
                // A deliver frame without an id is dropped, while a missing from only leaves From
                // null.
                return deliverId is null
                    ? null
                    : new ServerEvent(ServerEventType.Deliver, 0, null, deliverId, Json.String(o, "from"));
            }
            // Every other type needs a numeric seq, so a hello or changed frame without one is
            // ignored entirely.
            if (Json.Long(o, "seq") is not long seq)
            {
                return null;
            }
            switch (type)
            {
                case "hello":
                    // Pre-retention servers omit the policy: it is unknown, not old or infinite.
                    return new ServerEvent(ServerEventType.Hello, seq, Json.String(o, "retention"));
                case "changed":
                    return new ServerEvent(ServerEventType.Changed, seq);
            }
        }
        catch (JsonException)
        {
            // Malformed: not an event.
        }
        // Types other than the four handled ones reach this line even when they carry a seq, so an
        // unknown event gives null rather than an exception.
        return null;
    }
}
