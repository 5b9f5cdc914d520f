/*
 * The sync server's client. Every call goes to a route under v1/ of the base address; group routes
 * carry the group's token as a Bearer header and, when known, this device's id in X-Device-Id.
 * Replies are read with the record parsers (ServerRecord, ChangesPage, GroupSettings, ServerEvent)
 * or small readers here, and every failure leaves as an ApiException: the kind comes from the
 * error body's "error" code, then from the status, and a 429 carries its Retry-After. A transport
 * failure or timeout is Network, an unreadable reply InvalidResponse, while cancellation by the
 * caller stays an OperationCanceledException. Live events arrive as JSON text frames on a
 * WebSocket; a socket that drops just ends the stream and the engine reconnects.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bowerbird.Core;

/// <summary>REST calls over HttpClient and live events over a WebSocket, for one sync server.</summary>
public sealed class ApiClient : ISyncApi
{
    /// <summary>The server used when a profile names none.</summary>
    public static Uri DefaultBaseUrl { get; } = new("https://sync.example/");

    /// <summary>Optional fields left null are left out of request bodies.</summary>
    static readonly JsonSerializerOptions BodyOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Stands in for an error reply without a readable JSON object.</summary>
    static readonly JsonElement NoBody = JsonDocument.Parse("{}").RootElement;

    readonly Uri _base;
    /// <summary>Long enough for a whole image on a slow line; a server that stops answering still
    /// ends as a network failure.</summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>null means <see cref="DefaultBaseUrl"/>.</summary>
    public ApiClient(Uri? baseUrl)
    {
        var url = (baseUrl ?? DefaultBaseUrl).ToString();
        // Routes are relative, so a base without a trailing slash would lose its last segment.
        _base = new Uri(url.EndsWith('/') ? url : url + "/");
    }

    public Task HealthAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Get, null, "v1/health", null, ct);

    /// <summary>The Bearer carries the new group's token; from names the group being moved.</summary>
    public Task CreateGroupAsync(GroupCredentials c, string? invite = null, GroupCredentials? from = null, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, c, Group(c), Body(new
        {
            invite,
            from = from is null ? null : new { groupId = from.GroupId, token = from.AuthToken },
        }), ct);

    public Task DeleteGroupAsync(GroupCredentials c, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, c, Group(c), null, ct);

    public Task<ChangesPage> ChangesAsync(GroupCredentials c, long since, int limit, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Get, c, Group(c, $"/changes?since={since}&limit={limit}"), null, ChangesPage.FromJson, ct);

    public Task<ServerRecord> PutItemAsync(GroupCredentials c, string id, string meta, bool hasBlob, bool? pinned, int chunks = 0, long? sortAt = null, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Put, c, Item(c, id), Body(new { meta, hasBlob, pinned, chunks, sortAt }), ServerRecord.FromJson, ct);

    public Task PutBlobAsync(GroupCredentials c, string id, byte[] data, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, c, Item(c, id, "/blob"), Bytes(data), ct);

    public Task<byte[]> GetBlobAsync(GroupCredentials c, string id, CancellationToken ct = default) =>
        CallAsync(HttpMethod.Get, c, Item(c, id, "/blob"), null, (content, t) => ReadBytesAsync(content, null, t), ct);

    public Task<IReadOnlyList<int>> ChunksPresentAsync(GroupCredentials c, string id, CancellationToken ct = default) =>
        JsonAsync<IReadOnlyList<int>>(HttpMethod.Get, c, Item(c, id, "/chunks"), null,
            o => Elements(o, "present").Select(i => i.ValueKind == JsonValueKind.Number && i.TryGetInt32(out var index) ? index : throw new JsonException("Chunk index is not a number.")).ToList(), ct);

    /// <summary>sent gets the chunk's length once the server has taken it.</summary>
    public async Task PutChunkAsync(GroupCredentials c, string id, int index, byte[] sealedChunk, Action<long>? sent = null, CancellationToken ct = default)
    {
        await SendAsync(HttpMethod.Put, c, Item(c, id, $"/chunks/{index}"), Bytes(sealedChunk), ct).ConfigureAwait(false);
        sent?.Invoke(sealedChunk.Length);
    }

    /// <summary>received gets the running count of bytes read.</summary>
    public Task<byte[]> GetChunkAsync(GroupCredentials c, string id, int index, Action<long>? received = null, CancellationToken ct = default) =>
        CallAsync(HttpMethod.Get, c, Item(c, id, $"/chunks/{index}"), null, (content, t) => ReadBytesAsync(content, received, t), ct);

    public Task<ServerRecord> PatchItemAsync(GroupCredentials c, string id, bool? pinned, bool touch, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Patch, c, Item(c, id), Body(new { pinned, touch }), ServerRecord.FromJson, ct);

    public Task<ServerRecord> DeleteItemAsync(GroupCredentials c, string id, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Delete, c, Item(c, id), null, ServerRecord.FromJson, ct);

    public Task<ClearResult> ClearAsync(GroupCredentials c, long upToSeq, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Post, c, Group(c, "/clear"), Body(new { upToSeq }), ReadClear, ct);

    public Task<ClearResult> ClearAsync(GroupCredentials c, long upToSeq, IReadOnlyList<string> ids, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Post, c, Group(c, "/clear"), Body(new { upToSeq, ids }), ReadClear, ct);

    public Task<GroupSettings> GetSettingsAsync(GroupCredentials c, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Get, c, Group(c, "/settings"), null, GroupSettings.FromJson, ct);

    public Task<GroupSettings> PutSettingsAsync(GroupCredentials c, KeepHistory retention, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Put, c, Group(c, "/settings"), Body(new { retention = retention.Wire() }), GroupSettings.FromJson, ct);

    public Task PutDeviceAsync(GroupCredentials c, string id, string info, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, c, Group(c, "/devices/" + Uri.EscapeDataString(id)), Body(new { info }), ct);

    public Task<DeviceList> DevicesAsync(GroupCredentials c, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Get, c, Group(c, "/devices"), null, o => new DeviceList(
            Elements(o, "devices").Select(d => new DeviceRecord(
                Json.String(Object(d), "id") ?? throw new JsonException("Device without id."),
                Json.String(d, "info") ?? "",
                Json.Long(d, "lastSeen") ?? 0,
                Json.Long(d, "seenSeq"))).ToList(),
            Count(o, "others")), ct);

    public Task RemoveDeviceAsync(GroupCredentials c, string id, bool erase, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, c, Group(c, $"/devices/{Uri.EscapeDataString(id)}?erase={(erase ? "true" : "false")}"), null, ct);

    /// <summary>The count of the target's open connections that got the item.</summary>
    public Task<int> DeliverAsync(GroupCredentials c, string deviceId, string itemId, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Post, c, Group(c, "/deliver"), Body(new { device = deviceId, id = itemId }), o => Count(o, "delivered"), ct);

    public Task<Uri> ProPageAsync(GroupCredentials c, string language, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Get, c, Group(c, "/pro-page?lang=" + Uri.EscapeDataString(language)), null,
            o => Uri.TryCreate(Json.String(Object(o), "url"), UriKind.Absolute, out var url) ? url : throw new JsonException("Reply without url."), ct);

    /// <summary>Prefs is null while the group has no document.</summary>
    public Task<PrefsRecord> GetPrefsAsync(GroupCredentials c, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Get, c, Group(c, "/prefs"), null, o => new PrefsRecord(Json.String(Object(o), "prefs"), Rev(o)), ct);

    /// <summary>A baseRev other than the server's gives Conflict with the server's revision in Rev.</summary>
    public Task<int> PutPrefsAsync(GroupCredentials c, string prefs, int baseRev, CancellationToken ct = default) =>
        JsonAsync(HttpMethod.Put, c, Group(c, "/prefs"), Body(new { prefs, baseRev }), Rev, ct);

    /// <summary>
    /// Yields each recognised frame; unknown ones are skipped. A refused upgrade with 401 throws
    /// Unauthorized, any other connect failure Network, and a closed or dropped socket ends the stream.
    /// </summary>
    public async IAsyncEnumerable<ServerEvent> EventsAsync(GroupCredentials c, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var socket = await ConnectAsync(c, ct).ConfigureAwait(false);
        while (await ReceiveTextAsync(socket, ct).ConfigureAwait(false) is { } text)
        {
            if (ServerEvent.Parse(text) is { } ev) yield return ev;
        }
    }

    async Task<ClientWebSocket> ConnectAsync(GroupCredentials c, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + c.AuthToken);
        if (c.DeviceId is { } device) socket.Options.SetRequestHeader("X-Device-Id", device);
        socket.Options.CollectHttpResponseDetails = true;
        // Pings both ways, so a server that went away is noticed and the engine reconnects.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        var url = new UriBuilder(new Uri(_base, Group(c, "/events"))) { Scheme = _base.Scheme == "https" ? "wss" : "ws" }.Uri;
        try
        {
            await socket.ConnectAsync(url, ct).ConfigureAwait(false);
            return socket;
        }
        catch (Exception e)
        {
            var status = socket.HttpStatusCode;
            socket.Dispose();
            if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
            if (status == HttpStatusCode.Unauthorized) throw new ApiException(ApiErrorKind.Unauthorized, 401);
            throw ApiException.Network(e.Message);
        }
    }

    /// <summary>The next whole text message; null once the socket closed or dropped.</summary>
    static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { return null; }
    }

    static string Group(GroupCredentials c, string rest = "") => "v1/groups/" + Uri.EscapeDataString(c.GroupId) + rest;

    static string Item(GroupCredentials c, string id, string rest = "") => Group(c, "/items/" + Uri.EscapeDataString(id) + rest);

    static HttpContent Body(object value) => JsonContent.Create(value, options: BodyOptions);

    static HttpContent Bytes(byte[] data) => new ByteArrayContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };

    Task SendAsync(HttpMethod method, GroupCredentials? c, string path, HttpContent? content, CancellationToken ct) =>
        CallAsync(method, c, path, content, (_, _) => Task.FromResult(true), ct);

    Task<T> JsonAsync<T>(HttpMethod method, GroupCredentials? c, string path, HttpContent? content, Func<JsonElement, T> parse, CancellationToken ct) =>
        CallAsync(method, c, path, content, async (body, t) =>
        {
            using var doc = await JsonDocument.ParseAsync(await body.ReadAsStreamAsync(t).ConfigureAwait(false), cancellationToken: t).ConfigureAwait(false);
            return parse(doc.RootElement);
        }, ct);

    /// <summary>One request and its reply, with every failure turned into an ApiException.</summary>
    async Task<T> CallAsync<T>(HttpMethod method, GroupCredentials? c, string path, HttpContent? content,
        Func<HttpContent, CancellationToken, Task<T>> read, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(_base, path)) { Content = content };
            if (c is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.AuthToken);
                if (c.DeviceId is { } device) request.Headers.Add("X-Device-Id", device);
            }
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct).ConfigureAwait(false);
            return await read(response.Content, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (JsonException) { throw ApiException.InvalidResponse(); }
        // A cancellation the caller didn't ask for is HttpClient's timeout.
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            throw ApiException.Network(e.Message);
        }
    }

    /// <summary>The kind comes from the body's error code, else from the status; unknown ones are Server(status).</summary>
    static async Task<ApiException> ErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        if (status == 429) return ApiException.RateLimited(RetryAfter(response.Headers.RetryAfter));
        var body = NoBody;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object) body = doc.RootElement.Clone();
        }
        catch (JsonException) { } // An error without a JSON body goes by its status.
        ApiErrorKind? kind = Json.String(body, "error") switch
        {
            "unauthorized" => ApiErrorKind.Unauthorized,
            "device_removed" => ApiErrorKind.DeviceRemoved,
            "plan_required" => ApiErrorKind.PlanRequired,
            "invite_required" => ApiErrorKind.InviteRequired,
            "invite_invalid" => ApiErrorKind.InviteInvalid,
            "not_found" => ApiErrorKind.NotFound,
            "exists" => ApiErrorKind.Exists,
            "already_rotated" => ApiErrorKind.AlreadyRotated,
            "conflict" => ApiErrorKind.Conflict,
            "blob_missing" => ApiErrorKind.BlobMissing,
            "chunks_missing" => ApiErrorKind.ChunksMissing,
            "gone" => ApiErrorKind.Gone,
            "too_large" => ApiErrorKind.TooLarge,
            "file_too_large_for_plan" => ApiErrorKind.FileTooLargeForPlan,
            "quota" => ApiErrorKind.Quota,
            "server_full" => ApiErrorKind.ServerFull,
            _ => status switch
            {
                401 => ApiErrorKind.Unauthorized,
                403 => ApiErrorKind.Forbidden,
                404 => ApiErrorKind.NotFound,
                410 => ApiErrorKind.Gone,
                413 => ApiErrorKind.TooLarge,
                _ => null,
            },
        };
        if (kind is not { } known) return ApiException.Server(status);
        return new ApiException(known, status)
        {
            Erase = Json.Bool(body, "erase") ?? false,
            Rev = Count(body, "rev"),
            Plan = Json.String(body, "plan") is { } plan ? GroupPlanValues.Parse(plan) : null,
            QuotaBytes = Json.Long(body, "quotaBytes"),
            MaxFileBytes = Json.Long(body, "maxFileBytes"),
        };
    }

    /// <summary>Delta seconds as given; an HTTP date as the time left until it, never negative.</summary>
    static TimeSpan? RetryAfter(RetryConditionHeaderValue? value) =>
        value?.Delta ?? (value?.Date is { } date ? TimeSpan.FromTicks(Math.Max(0, (date - DateTimeOffset.UtcNow).Ticks)) : null);

    /// <summary>Reads a binary reply, reporting the running byte count.</summary>
    static async Task<byte[]> ReadBytesAsync(HttpContent content, Action<long>? received, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            output.Write(buffer, 0, read);
            received?.Invoke(output.Length);
        }
        return output.ToArray();
    }

    static ClearResult ReadClear(JsonElement o) => new(
        Count(o, "cleared"),
        Json.Long(o, "seq") ?? 0,
        o.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? ids.EnumerateArray().Select(i => i.ValueKind == JsonValueKind.String ? i.GetString()! : throw new JsonException("Id is not a string.")).ToList()
            : null);

    static int Rev(JsonElement o) => (int)Math.Clamp(Json.Long(Object(o), "rev") ?? throw new JsonException("Reply without rev."), 0, int.MaxValue);

    static int Count(JsonElement o, string name) => (int)Math.Clamp(Json.Long(Object(o), name) ?? 0, 0, int.MaxValue);

    static IEnumerable<JsonElement> Elements(JsonElement o, string name) =>
        Object(o).TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];

    static JsonElement Object(JsonElement o) => o.ValueKind == JsonValueKind.Object ? o : throw new JsonException("Reply is not an object.");
}
