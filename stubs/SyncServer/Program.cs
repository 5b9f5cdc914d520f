/*
 * A stand-in for the sync server the program talks to, written from the client's calls (ApiClient
 * and the sync engine in 002_BowerbirdCore), for running and testing sync on one machine. It serves
 * only the routes the client calls, under /v1, and does their work for real: groups known by the
 * hash of their token, one sequence per group that every write raises, items with their sealed
 * meta, blobs and file chunks, tombstones, change pages, clears, settings with usage, plan and
 * limits, the preferences document with revision checks, devices and their removal, delivery,
 * moving a history to a new code, and the upgrade page address. Events go out on a WebSocket:
 * hello on connect, changed after every write, settings after a settings or preferences change,
 * and deliver to one device. It sees only ciphertext and never opens it. State lives in memory;
 * with --data DIR it is also written to DIR/state.json after every change and read back at start.
 *
 *     dotnet run --project stubs/SyncServer -- --urls http://127.0.0.1:5080 [--data DIR]
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bowerbird.SyncServer;

/// <summary>Starts the stand-in sync server, from the command line or inside tests.</summary>
public static class StandInServer
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>
    /// Starts a server on a free port of 127.0.0.1; its address is in the app's Urls. intercept
    /// may add middleware in front of the routes.
    /// </summary>
    public static async Task<WebApplication> StartAsync(Action<WebApplication>? intercept = null)
    {
        var app = Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], intercept);
        await app.StartAsync();
        return app;
    }

    static WebApplication Build(string[] args, Action<WebApplication>? intercept = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        // Images travel whole, so a large one is larger than Kestrel's default of about 30 MB.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var app = builder.Build();
        app.UseWebSockets();
        intercept?.Invoke(app);
        new Routes(builder.Configuration["data"]).Map(app);
        return app;
    }
}

/// <summary>One stored item, as the changes feed sends it. A tombstone has Deleted set and no meta.</summary>
sealed record Record
{
    public required string Id { get; set; }
    public long Seq { get; set; }
    public long SortAt { get; set; }
    public bool Pinned { get; set; }
    public bool Deleted { get; set; }
    public bool HasBlob { get; set; }
    public long? BlobSize { get; set; }
    public string? Meta { get; set; }
    public int Chunks { get; set; }
}

sealed class Device
{
    public required string Id { get; set; }
    public string? Info { get; set; }
    public long LastSeen { get; set; }
    public long? SeenSeq { get; set; }
}

sealed class Group
{
    public required string Id { get; set; }
    public required string AuthHash { get; set; }
    public long Head { get; set; }
    public string Retention { get; set; } = "auto";
    public string Plan { get; set; } = "free";
    public string? Prefs { get; set; }
    public int PrefsRev { get; set; }
    public string? RotatedTo { get; set; }
    /// <summary>Removed device ids, each with whether its history is to be erased.</summary>
    public Dictionary<string, bool> Removed { get; set; } = [];
    public Dictionary<string, Device> Devices { get; set; } = [];
    public Dictionary<string, Record> Records { get; set; } = [];
    public Dictionary<string, byte[]> Blobs { get; set; } = [];
    public Dictionary<string, Dictionary<int, byte[]>> Chunks { get; set; } = [];
}

/// <summary>An open event socket of one device.</summary>
sealed class Listener(WebSocket socket, string groupId, string? deviceId)
{
    public WebSocket Socket { get; } = socket;
    public string GroupId { get; } = groupId;
    public string? DeviceId { get; } = deviceId;
    /// <summary>A WebSocket takes one send at a time.</summary>
    public SemaphoreSlim SendGate { get; } = new(1, 1);
}

record ItemBody(string? Meta, bool HasBlob, bool? Pinned, int Chunks, long? SortAt);
record PatchBody(bool? Pinned, bool Touch);
record ClearBody(long UpToSeq, List<string>? Ids);
record SettingsBody(string? Retention);
record PrefsBody(string? Prefs, int BaseRev);
record DeviceBody(string? Info);
record DeliverBody(string Device, string Id);
record FromBody(string GroupId, string Token);
record CreateBody(string? Invite, FromBody? From);

sealed class Routes(string? dataDir)
{
    const long QuotaBytes = 1L << 30;
    const long MaxFileBytes = 2_147_483_648L;
    const int MaxRetentionDays = 180;
    const int MaxChunks = 512;
    static readonly string[] Retentions = ["7d", "30d", "90d", "180d", "auto"];

    /// <summary>Every group, under this lock; sockets are listed here too.</summary>
    readonly Dictionary<string, Group> _groups = Load(dataDir);
    readonly List<Listener> _listeners = [];

    public void Map(WebApplication app)
    {
        app.MapGet("/v1/health", () => Results.Ok());

        app.MapPost("/v1/groups/{g}", (HttpContext ctx, string g, CreateBody body) => Write(true, () =>
        {
            if (Bearer(ctx) is not { } token) return Error(401, "unauthorized");
            if (_groups.ContainsKey(g)) return Error(409, "exists");
            var plan = "free";
            if (body.From is { } from)
            {
                if (!_groups.TryGetValue(from.GroupId, out var old) || old.AuthHash != Hash(from.Token)) return Error(401, "unauthorized");
                if (old.RotatedTo is not null) return Error(409, "already_rotated");
                old.RotatedTo = g;
                plan = old.Plan;
            }
            _groups[g] = new Group { Id = g, AuthHash = Hash(token), Plan = plan };
            return Results.StatusCode(201);
        }));

        app.MapDelete("/v1/groups/{g}", (HttpContext ctx, string g) => Guarded(ctx, g, (group, _) =>
        {
            _groups.Remove(g);
            Drop(l => l.GroupId == g);
            return Results.NoContent();
        }));

        app.MapGet("/v1/groups/{g}/changes", (HttpContext ctx, string g, long since, int limit) => Guarded(ctx, g, (group, device) =>
        {
            var after = group.Records.Values.Where(r => r.Seq > since).OrderBy(r => r.Seq).ToList();
            var items = after.Take(Math.Max(1, limit)).ToList();
            var more = after.Count > items.Count;
            if (device is not null && group.Devices.TryGetValue(device, out var seen)) seen.SeenSeq = more ? items[^1].Seq : group.Head;
            return Results.Json(new { items, seq = group.Head, more });
        }));

        app.MapPut("/v1/groups/{g}/items/{id}", (HttpContext ctx, string g, string id, ItemBody body) => Guarded(ctx, g, (group, _) =>
        {
            var existing = group.Records.GetValueOrDefault(id);
            if (existing is { Deleted: true }) return Error(410, "gone");
            if (body.HasBlob && !group.Blobs.ContainsKey(id)) return Error(409, "blob_missing");
            if (body.Chunks > 0 && Enumerable.Range(0, body.Chunks).Any(i => group.Chunks.GetValueOrDefault(id)?.ContainsKey(i) != true))
                return Error(409, "chunks_missing");
            var record = group.Records[id] = new Record
            {
                Id = id,
                Seq = ++group.Head,
                SortAt = body.SortAt ?? Now(),
                Pinned = body.Pinned ?? existing?.Pinned ?? false,
                HasBlob = body.HasBlob,
                BlobSize = body.HasBlob ? group.Blobs[id].Length : null,
                Meta = body.Meta,
                Chunks = Math.Max(0, body.Chunks),
            };
            Changed(group);
            return Results.Json(record);
        }));

        app.MapPatch("/v1/groups/{g}/items/{id}", (HttpContext ctx, string g, string id, PatchBody body) => Guarded(ctx, g, (group, _) =>
        {
            if (group.Records.GetValueOrDefault(id) is not { } record) return Error(404, "not_found");
            if (record.Deleted) return Error(410, "gone");
            // A new record, so a reply still being written for the old one never sees it change.
            var patched = group.Records[id] = record with
            {
                Pinned = body.Pinned ?? record.Pinned,
                SortAt = body.Touch ? Now() : record.SortAt,
                Seq = ++group.Head,
            };
            Changed(group);
            return Results.Json(patched);
        }));

        app.MapDelete("/v1/groups/{g}/items/{id}", (HttpContext ctx, string g, string id) => Guarded(ctx, g, (group, _) =>
        {
            var record = group.Records.GetValueOrDefault(id) is { Deleted: true } gone ? gone : Tombstone(group, id);
            Changed(group);
            return Results.Json(record);
        }));

        app.MapPut("/v1/groups/{g}/items/{id}/blob", async (HttpContext ctx, string g, string id) =>
        {
            var data = await ReadBytesAsync(ctx);
            return Guarded(ctx, g, (group, _) =>
            {
                if (group.Records.GetValueOrDefault(id) is { Deleted: true }) return Error(410, "gone");
                group.Blobs[id] = data;
                return Results.NoContent();
            });
        });

        app.MapGet("/v1/groups/{g}/items/{id}/blob", (HttpContext ctx, string g, string id) => Guarded(ctx, g, (group, _) =>
            group.Blobs.TryGetValue(id, out var data) ? Results.Bytes(data) : Error(404, "not_found")));

        app.MapGet("/v1/groups/{g}/items/{id}/chunks", (HttpContext ctx, string g, string id) => Guarded(ctx, g, (group, _) =>
            Results.Json(new { present = group.Chunks.GetValueOrDefault(id)?.Keys.Order().ToList() ?? [] })));

        app.MapPut("/v1/groups/{g}/items/{id}/chunks/{index:int}", async (HttpContext ctx, string g, string id, int index) =>
        {
            var data = await ReadBytesAsync(ctx);
            return Guarded(ctx, g, (group, _) =>
            {
                if (index is < 0 or >= MaxChunks) return Error(400, "bad_index");
                if (group.Records.GetValueOrDefault(id) is { Deleted: true }) return Error(410, "gone");
                if (!group.Chunks.TryGetValue(id, out var chunks)) group.Chunks[id] = chunks = [];
                chunks[index] = data;
                return Results.NoContent();
            });
        });

        app.MapGet("/v1/groups/{g}/items/{id}/chunks/{index:int}", (HttpContext ctx, string g, string id, int index) => Guarded(ctx, g, (group, _) =>
            group.Chunks.GetValueOrDefault(id)?.GetValueOrDefault(index) is { } data ? Results.Bytes(data) : Error(404, "not_found")));

        // Without ids: every live unpinned item up to upToSeq (pins stay). With ids: those items,
        // and the reply lists every one of them, already deleted or not.
        app.MapPost("/v1/groups/{g}/clear", (HttpContext ctx, string g, ClearBody body) => Guarded(ctx, g, (group, _) =>
        {
            var targets = body.Ids ?? group.Records.Values.Where(r => !r.Deleted && !r.Pinned && r.Seq <= body.UpToSeq).Select(r => r.Id).ToList();
            var cleared = 0;
            foreach (var id in targets)
            {
                if (group.Records.GetValueOrDefault(id) is { Deleted: true }) continue;
                Tombstone(group, id);
                cleared++;
            }
            if (cleared > 0) Changed(group);
            return Results.Json(new { cleared, seq = group.Head, ids = body.Ids });
        }));

        app.MapGet("/v1/groups/{g}/settings", (HttpContext ctx, string g) => Guarded(ctx, g, (group, _) => Settings(group)));

        app.MapPut("/v1/groups/{g}/settings", (HttpContext ctx, string g, SettingsBody body) => Guarded(ctx, g, (group, _) =>
        {
            if (body.Retention is not { } retention || !Retentions.Contains(retention)) return Error(400, "bad_retention");
            group.Retention = retention;
            Notify(group, """{"type":"settings"}""");
            return Settings(group);
        }));

        app.MapGet("/v1/groups/{g}/prefs", (HttpContext ctx, string g) => Guarded(ctx, g, (group, _) =>
            Results.Json(new { prefs = group.Prefs, rev = group.PrefsRev })));

        app.MapPut("/v1/groups/{g}/prefs", (HttpContext ctx, string g, PrefsBody body) => Guarded(ctx, g, (group, _) =>
        {
            if (body.BaseRev != group.PrefsRev) return Results.Json(new { error = "conflict", rev = group.PrefsRev }, statusCode: 409);
            group.Prefs = body.Prefs;
            group.PrefsRev++;
            Notify(group, """{"type":"settings"}""");
            return Results.Json(new { rev = group.PrefsRev });
        }));

        app.MapPut("/v1/groups/{g}/devices/{d}", (HttpContext ctx, string g, string d, DeviceBody body) => Guarded(ctx, g, (group, _) =>
        {
            var device = group.Devices.GetValueOrDefault(d) ?? new Device { Id = d };
            device.Info = body.Info;
            device.LastSeen = Now();
            group.Devices[d] = device;
            return Results.NoContent();
        }));

        app.MapGet("/v1/groups/{g}/devices", (HttpContext ctx, string g) => Guarded(ctx, g, (group, _) =>
            Results.Json(new { devices = group.Devices.Values.ToList(), others = 0 })));

        app.MapDelete("/v1/groups/{g}/devices/{d}", (HttpContext ctx, string g, string d, bool? erase) => Guarded(ctx, g, (group, _) =>
        {
            group.Devices.Remove(d);
            group.Removed[d] = erase ?? false;
            Drop(l => l.GroupId == g && l.DeviceId == d);
            return Results.NoContent();
        }));

        app.MapPost("/v1/groups/{g}/deliver", (HttpContext ctx, string g, DeliverBody body) => Guarded(ctx, g, (group, device) =>
        {
            if (group.Records.GetValueOrDefault(body.Id) is not { Deleted: false }) return Error(404, "not_found");
            var frame = JsonSerializer.Serialize(new { type = "deliver", id = body.Id, from = device });
            var targets = _listeners.Where(l => l.GroupId == g && l.DeviceId == body.Device).ToList();
            foreach (var listener in targets) _ = SendAsync(listener, frame);
            return Results.Json(new { delivered = targets.Count });
        }));

        app.MapGet("/v1/groups/{g}/pro-page", (HttpContext ctx, string g, string? lang) => Guarded(ctx, g, (group, _) =>
            Results.Json(new { url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/pro?lang={Uri.EscapeDataString(lang ?? "")}" })));
        // The page that address opens: this stand-in sells no plan, so the plan stays free.
        app.MapGet("/pro", () => Results.Text("This stand-in sync server sells no plan; the plan stays free.", "text/plain"));

        app.Map("/v1/groups/{g}/events", EventsAsync);
    }

    /// <summary>Sends hello at once, then holds the socket open until the client or the server drops it.</summary>
    async Task EventsAsync(HttpContext ctx, string g)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        string? device = null;
        var accepted = false;
        var refused = Guarded(ctx, g, (_, d) =>
        {
            (device, accepted) = (d, true);
            return Results.Empty;
        });
        if (!accepted)
        {
            await refused.ExecuteAsync(ctx);
            return;
        }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var listener = new Listener(socket, g, device);
        string hello;
        lock (_groups)
        {
            if (!_groups.TryGetValue(g, out var group)) return;
            _listeners.Add(listener);
            hello = JsonSerializer.Serialize(new { type = "hello", seq = group.Head, retention = group.Retention });
        }
        try
        {
            await SendAsync(listener, hello);
            var buffer = new byte[1024];
            while (!ctx.RequestAborted.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_groups) _listeners.Remove(listener);
        }
    }

    /// <summary>
    /// Runs a group route under the lock after the checks every group route makes: an unknown group
    /// or a wrong token is 401, a removed device 403 device_removed with its erase flag. A request
    /// with a device id touches that device's lastSeen; one without is always let through.
    /// </summary>
    IResult Guarded(HttpContext ctx, string g, Func<Group, string?, IResult> route) => Write(!HttpMethods.IsGet(ctx.Request.Method), () =>
    {
        if (!_groups.TryGetValue(g, out var group) || Bearer(ctx) is not { } token || Hash(token) != group.AuthHash)
            return Error(401, "unauthorized");
        var device = ctx.Request.Headers["X-Device-Id"].FirstOrDefault();
        if (device is not null && group.Removed.TryGetValue(device, out var erase))
            return Results.Json(new { error = "device_removed", erase }, statusCode: 403);
        if (device is not null && group.Devices.TryGetValue(device, out var known)) known.LastSeen = Now();
        return route(group, device);
    });

    /// <summary>Runs under the lock and, with a data folder, saves the state afterwards when the
    /// route changes it.</summary>
    IResult Write(bool save, Func<IResult> route)
    {
        lock (_groups)
        {
            var result = route();
            if (save && dataDir is not null) File.WriteAllBytes(Path.Combine(dataDir, "state.json"), JsonSerializer.SerializeToUtf8Bytes(_groups));
            return result;
        }
    }

    static Dictionary<string, Group> Load(string? dataDir)
    {
        if (dataDir is null) return [];
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "state.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Group>>(File.ReadAllBytes(path)) ?? [] : [];
    }

    static Record Tombstone(Group group, string id)
    {
        group.Blobs.Remove(id);
        group.Chunks.Remove(id);
        return group.Records[id] = new Record { Id = id, Seq = ++group.Head, Deleted = true };
    }

    IResult Settings(Group group)
    {
        var bytes = group.Records.Values.Sum(r => (long)(r.Meta?.Length ?? 0))
            + group.Blobs.Values.Sum(b => (long)b.Length)
            + group.Chunks.Values.SelectMany(c => c.Values).Sum(c => (long)c.Length);
        return Results.Json(new
        {
            retention = group.Retention,
            usage = new { bytes, quota = QuotaBytes, autoBudget = QuotaBytes / 2 },
            prefsRev = group.PrefsRev,
            plan = group.Plan,
            limits = new { plan = group.Plan, quotaBytes = QuotaBytes, maxFileBytes = MaxFileBytes, maxRetentionDays = MaxRetentionDays },
        });
    }

    void Changed(Group group) => Notify(group, JsonSerializer.Serialize(new { type = "changed", seq = group.Head }));

    /// <summary>Called under the lock; the sends themselves run after it.</summary>
    void Notify(Group group, string frame)
    {
        foreach (var listener in _listeners.Where(l => l.GroupId == group.Id)) _ = SendAsync(listener, frame);
    }

    /// <summary>Called under the lock: aborts the matching sockets, whose loops then remove them.</summary>
    void Drop(Func<Listener, bool> match)
    {
        foreach (var listener in _listeners.Where(match)) listener.Socket.Abort();
    }

    static async Task SendAsync(Listener listener, string frame)
    {
        await listener.SendGate.WaitAsync();
        try { await listener.Socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { } // Its own loop removes it.
        finally { listener.SendGate.Release(); }
    }

    static async Task<byte[]> ReadBytesAsync(HttpContext ctx)
    {
        using var buffer = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(buffer, ctx.RequestAborted);
        return buffer.ToArray();
    }

    static string? Bearer(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.FirstOrDefault() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(token)));

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
}
