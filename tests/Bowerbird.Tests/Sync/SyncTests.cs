/*
 * Sync end to end: stores each with its own SyncEngine, ApiClient and in-memory code storage,
 * against the stand-in sync server hosted on a free port of 127.0.0.1. One test per job the app
 * offers, then the error paths the engine rests on; those answer single requests in the server's
 * place through a middleware in front of its routes.
 */
using System.Security.Cryptography;
using Bowerbird.Core;
using Bowerbird.SyncServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Bowerbird.Tests.Sync;

/// <summary>
/// For each test, xUnit runs InitializeAsync before it and DisposeAsync after it, so every test has
/// its own server, devices and temporary folder.
/// </summary>
public sealed class SyncTests : IAsyncLifetime
{
    readonly TempDir _dir = new();
    readonly List<SyncEngine> _engines = [];
    /// <summary>
    /// Set in InitializeAsync before any test body runs.
    /// </summary>
    WebApplication _server = null!;
    Uri _url = null!;
    /// <summary>Answers a request in the server's place when it returns true.</summary>
    Func<HttpContext, bool>? _fault;

    public async Task InitializeAsync()
    {
        // This middleware runs ahead of the server's routes and reads _fault afresh for each
        // request. When _fault returns true, next is skipped and whatever response it set is sent.
        _server = await StandInServer.StartAsync(app => app.Use(async (ctx, next) =>
        {
            if (_fault?.Invoke(ctx) != true) await next(ctx);
        }));
        // The server's first listening address is the base URL every ApiClient uses.
        _url = new Uri(_server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        // Engines are disposed before the server goes down, and stores only after that. The folder
        // holding the stores is deleted last.
        foreach (var engine in _engines) engine.Dispose();
        await _server.DisposeAsync();
        foreach (var engine in _engines) engine.Store.Dispose();
        _dir.Dispose();
    }

    SyncEngine Device(string name)
    {
        // Each device gets its own store in the shared temporary folder, under its name.
        var store = _dir.NewStore(name);
        store.SetDeviceName(name);
        // EagerImageDownload is on, which lets the image test find the original in B's store
        // straight after B's sync.
        var engine = new SyncEngine(store, new ApiClient(_url), new InMemoryCodeStorage(),
            new SyncEngineOptions { AppVersion = "1.0", EagerImageDownload = true, DownloadOrigin = _url });
        _engines.Add(engine);
        return engine;
    }

    /// <summary>
    /// A must create the group first, because SyncCode stays null until then and B joins with A's
    /// code.
    /// </summary>
    async Task<(SyncEngine A, SyncEngine B)> PairAsync()
    {
        var (a, b) = (Device("A"), Device("B"));
        await a.CreateGroupAsync();
        await b.JoinAsync(a.SyncCode!);
        return (a, b);
    }

    static ClipItem Copy(SyncEngine engine, string text) => engine.Store.Capture(CaptureContent.FromText(text, 1000)).Item;

    static Task Eventually(Func<bool> condition) => Eventually(() => Task.FromResult(condition()));

    /// <summary>
    /// The condition is checked before each 20 ms wait. The assertion fails once ten seconds have
    /// passed without it holding.
    /// </summary>
    static async Task Eventually(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task HistoryCreatedOnOneDeviceIsJoinedOnAnother()
    {
        var (a, b) = (Device("A"), Device("B"));
        // The clip is copied before any group exists, yet B still receives it after joining.
        var item = Copy(a, "copied before syncing");

        await a.CreateGroupAsync();
        await b.JoinAsync(a.SyncCode!);

        Assert.Equal(a.SyncCode, b.SyncCode);
        Assert.Equal(SyncStatusKind.Synced, b.CurrentStatus.Kind);
        Assert.Equal("copied before syncing", b.Store.Item(item.Id)?.Text);
    }

    [Fact]
    public async Task TextCopiedOnOneDeviceReachesTheOtherLive()
    {
        var (a, b) = await PairAsync();
        // Once started, B receives A's text on its own, without calling SyncNowAsync itself, so
        // the check polls.
        b.Start();
        var item = Copy(a, "live text");

        await a.SyncNowAsync();

        await Eventually(() => b.Store.Item(item.Id)?.Text == "live text");
    }

    [Fact]
    public async Task ImageReachesTheOtherDeviceWithItsOriginal()
    {
        var (a, b) = await PairAsync();
        var png = PngHeaderCodec.Png(40, 30);
        var item = a.Store.Capture(CaptureContent.FromImage(png, new PngHeaderCodec(), 1_000_000)).Item;

        // A uploads and B pulls, and both passes are needed before B holds the original bytes.
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        Assert.Equal(png, b.Store.ImageData(item.Id));
        Assert.Equal(item.Hash, b.Store.Item(item.Id)!.Hash);
    }

    [Fact]
    public async Task FileSentOnOneDeviceDownloadsOnTheOtherInChunks()
    {
        var (a, b) = await PairAsync();
        var path = Path.Combine(_dir.Path, "five.bin");
        // Five MiB of random data splits into exactly two chunks, which puts the chunk size at 2.5
        // MiB or more and under 5 MiB.
        var data = RandomNumberGenerator.GetBytes(5 * 1024 * 1024);
        File.WriteAllBytes(path, data);

        // Sending creates the item, and the upload is a separate step. B's sync brings only the
        // record, and DownloadFileAsync returns a local path to the bytes.
        var item = await a.SendFileAsync(path);
        await a.UploadPendingFilesAsync();
        await b.SyncNowAsync();

        Assert.Equal(2, b.Store.Item(item.Id)!.File!.Chunks);
        Assert.Equal(data, File.ReadAllBytes(await b.DownloadFileAsync(item.Id)));
    }

    [Fact]
    public async Task SmallFileDownloadsByItselfOnARunningDevice()
    {
        var (a, b) = await PairAsync();
        var path = Path.Combine(_dir.Path, "small.txt");
        File.WriteAllText(path, "small file");

        var item = await a.SendFileAsync(path);
        await a.UploadPendingFilesAsync();
        b.Start();
        await b.SyncNowAsync();

        // No download call is made here: a running device fetches the small file itself, so the
        // check polls until FilePath points to a file with the right text.
        await Eventually(() => b.Store.Item(item.Id)?.FilePath is { } local && File.ReadAllText(local) == "small file");
    }

    [Fact]
    public async Task PinOnOneDeviceShowsPinnedOnTheOther()
    {
        var (a, b) = await PairAsync();
        var item = Copy(a, "keep me");
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        // The pin is a change to an item both devices already hold, so it needs a second upload
        // and pull.
        a.Store.SetPinned(true, item.Id);
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        Assert.True(b.Store.Item(item.Id)!.Pinned);
    }

    [Fact]
    public async Task DeleteOnOneDeviceRemovesItOnTheOther()
    {
        var (a, b) = await PairAsync();
        var item = Copy(a, "short lived");
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        a.Store.Delete(item.Id);
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        Assert.Null(b.Store.Item(item.Id));
        // Zero pending on A shows the deletion was settled by the server and no longer waits.
        Assert.Equal(0, a.Store.PendingCount());
    }

    [Fact]
    public async Task ManyDeletesGoOutAsOneBatchedClear()
    {
        var (a, b) = await PairAsync();
        for (var i = 0; i < 25; i++) Copy(a, $"text {i}");
        await a.SyncNowAsync();
        await b.SyncNowAsync();
        var clears = 0;
        // This counts clear requests but returns false, so the server still handles every one.
        _fault = ctx => { if (ctx.Request.Path.Value!.EndsWith("/clear")) clears++; return false; };

        // Deleting all 25 texts must reach the server as a single clear request.
        a.DeleteAll(ItemKind.Text);
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        Assert.Equal(1, clears);
        Assert.Equal(0, a.Store.PendingCount());
        Assert.Empty(b.Store.Items());
    }

    [Theory]
    [InlineData(false)]
    // A pin on an item already on the server goes out as a patch, which must settle too, or the
    // clear waits for it forever.
    [InlineData(true)]
    public async Task ClearHistorySparesPinsOnBothDevices(bool pinAfterUpload)
    {
        var (a, b) = await PairAsync();
        Copy(a, "goes");
        var pin = Copy(a, "stays");
        if (pinAfterUpload) await a.SyncNowAsync();
        a.Store.SetPinned(true, pin.Id);
        await a.SyncNowAsync();
        // Zero pending before the clear means the pin has settled in both cases.
        Assert.Equal(0, a.Store.PendingCount());
        await b.SyncNowAsync();

        a.ClearHistory();
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        // Only the pinned clip survives on B.
        Assert.Equal([pin.Id], b.Store.Items().Select(i => i.Id));
    }

    [Fact]
    public async Task PulledUpdateIsFoundByItsNewAppName()
    {
        var (a, b) = await PairAsync();
        var item = Copy(a, "same text");
        await a.SyncNowAsync();
        await b.SyncNowAsync();
        // The record is sealed with the group's code and the item id, as if A had sent the same
        // text again under a new app name.
        var sealer = new Sealer(a.SyncCode!);
        var meta = ItemMeta.ForText("same text", item.Hash, "C", "windows", "Renamed App", null, 1000);

        b.Store.Apply([new ServerRecord(item.Id, 1000, 1000, false, false, false, null,
            Convert.ToBase64String(sealer.Seal(meta.Encode(), item.Id)))], sealer);

        // B's search finds the item by the new app name, so applying the update also replaced what
        // searches match on.
        Assert.Equal([item.Id], b.Store.Items(new ItemQuery { Search = "Renamed App" }).Select(i => i.Id));
    }

    [Fact]
    public void PulledFileUpdateKeepsASafeFileName()
    {
        var store = Device("B").Store;
        // A random 32-byte key is enough here: the store applies records directly, with no group
        // and no server.
        var sealer = new Sealer(RandomNumberGenerator.GetBytes(32));
        var meta = ItemMeta.ForFile(new ItemFileInfo("Q3: notes.txt", "text/plain", 10, 4 * 1024 * 1024, 1, null),
            "file-hash", "Mac", "macos", null, null, 1000);
        ServerRecord Record(long seq, bool pinned) => new("f1", seq, 1000, pinned, false, false, null,
            Convert.ToBase64String(sealer.Seal(meta.Encode(), "f1")), 1);

        // The first record inserts the row; the second (a pin from that device) updates it.
        store.Apply([Record(1, false)], sealer);
        store.Apply([Record(2, true)], sealer);

        // The colon in "Q3: notes.txt" is replaced by an underscore, even on the update path taken
        // by the second record.
        Assert.Equal("Q3_ notes.txt", store.Item("f1")!.File!.Name);
    }

    [Fact]
    public async Task KeepHistoryChangeReachesTheOtherDevice()
    {
        var (a, b) = await PairAsync();
        b.Start();

        a.SetKeepHistory(KeepHistory.Days30);
        // The setting stays pending on A until a sync carries it out.
        Assert.True(a.IsKeepHistoryPending);
        await a.SyncNowAsync();

        Assert.False(a.IsKeepHistoryPending);
        // B is running, so it picks up the new setting without its own sync.
        await Eventually(() => b.KeepHistory == KeepHistory.Days30);
    }

    [Fact]
    public async Task PinOrderMovedOnOneDeviceReachesTheOther()
    {
        var (a, b) = await PairAsync();
        var older = Copy(a, "older");
        var newer = Copy(a, "newer");
        a.Store.SetPinned(true, older.Id);
        a.Store.SetPinned(true, newer.Id);
        await a.SyncNowAsync();
        await b.SyncNowAsync();

        // Moving the older pin to index 0 sets a custom order, and B ends up with that order and
        // the Custom sort.
        a.MovePin(older.Id, 0);
        await a.SyncNowAsync();
        // What the settings event does when B is connected.
        b.RefreshGroupSettings();
        await b.SyncNowAsync();

        Assert.Equal([older.Id, newer.Id], b.Store.PinPrefs.Order);
        Assert.Equal(PinSort.Custom, b.Store.PinPrefs.Sort);
    }

    [Fact]
    public async Task RemovedDeviceLearnsItOnItsNextSync()
    {
        var (a, b) = await PairAsync();

        var listing = await a.DevicesAsync();
        // Devices are listed in the order they joined, so index 1 is B.
        Assert.Equal(["A", "B"], listing.Entries.Select(e => e.Name));
        await a.RemoveDeviceAsync(listing.Entries[1].Id, erase: false);
        await b.SyncNowAsync();

        // B finds out on its next sync: its status becomes DeviceRemoved(false), its code is
        // cleared, and A lists one device.
        Assert.Equal(SyncStatus.DeviceRemoved(false), b.CurrentStatus);
        Assert.Null(b.SyncCode);
        Assert.Single((await a.DevicesAsync()).Entries);
    }

    [Fact]
    public async Task DeliveryRaisesDeliveredOnTheTargetDevice()
    {
        var (a, b) = await PairAsync();
        var item = Copy(a, "for B");
        await a.SyncNowAsync();
        var delivered = new TaskCompletionSource<(ClipItem, string?)>();
        // TrySetResult keeps a second raise of the event from throwing.
        b.Delivered += (clip, from) => delivered.TrySetResult((clip, from));
        b.Start();

        // False until B's event socket is open.
        await Eventually(() => a.SendToDeviceAsync(item.Id, b.Store.DeviceId()));

        // The wait is capped at ten seconds, so a delivery that never arrives fails the test
        // instead of hanging.
        var (clip, from) = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(item.Id, clip.Id);
        Assert.Equal(a.Store.DeviceId(), from);
    }

    [Fact]
    public async Task NewSyncCodeLeavesTheOtherDeviceCodeRejected()
    {
        var (a, b) = await PairAsync();
        var old = a.SyncCode;
        var item = Copy(a, "moves along");

        // A's new code invalidates the old one, and B's next sync ends with CodeRejected.
        var code = await a.NewSyncCodeAsync();
        await b.SyncNowAsync();

        Assert.NotEqual(old, code);
        Assert.Equal(SyncStatusKind.CodeRejected, b.CurrentStatus.Kind);
        // The event stream of the old code is refused the same way, so it doesn't reconnect.
        await using var events = new ApiClient(_url).EventsAsync(new GroupCredentials(old!, b.Store.DeviceId())).GetAsyncEnumerator();
        Assert.Equal(ApiErrorKind.Unauthorized, (await Assert.ThrowsAsync<ApiException>(async () => await events.MoveNextAsync())).Kind);
        var c = Device("C");
        // A third device joins with the new code and still receives history from before the
        // change.
        await c.JoinAsync(code);
        Assert.Equal("moves along", c.Store.Item(item.Id)?.Text);
    }

    [Fact]
    public async Task ProPageIsAnAddressInTheAskedLanguage()
    {
        var (a, _) = await PairAsync();

        var page = await a.ProPageAsync("en-US");

        // The page comes back as an absolute address whose query carries the asked language.
        Assert.True(page.IsAbsoluteUri);
        Assert.Contains("lang=en-US", page.Query);
    }

    [Fact]
    public async Task JoiningWithAnUnknownCodeFailsWithTheUserMessage()
    {
        var b = Device("B");

        // A freshly generated code is unknown to the server.
        var error = await Assert.ThrowsAsync<ApiException>(() => b.JoinAsync(SyncCode.Generate()));

        Assert.Equal(ApiErrorKind.Unauthorized, error.Kind);
        Assert.Equal("Sync code not recognized.", error.UserMessage);
        // A failed join leaves B with no code.
        Assert.Null(b.SyncCode);
    }

    [Fact]
    public async Task RateLimitCarriesRetryAfterIntoThePass()
    {
        var (a, _) = await PairAsync();
        // Only requests to /changes get 429 with a Retry-After of 120 seconds, so the pass fails
        // partway through.
        _fault = ctx =>
        {
            if (!ctx.Request.Path.Value!.EndsWith("/changes")) return false;
            ctx.Response.StatusCode = 429;
            ctx.Response.Headers.RetryAfter = "120";
            return true;
        };

        var status = await a.SyncNowAsync();

        Assert.Equal(SyncStatus.Error("Too many requests. Try again later."), status);
        // The header's 120 seconds reach the engine as its retry hint.
        Assert.Equal(TimeSpan.FromSeconds(120), a.RetryAfterHint);
        // The HTTP-date form gives the time left until that date.
        _fault = ctx =>
        {
            ctx.Response.StatusCode = 429;
            ctx.Response.Headers.RetryAfter = DateTimeOffset.UtcNow.AddMinutes(10).ToString("R");
            return true;
        };
        var error = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(_url).HealthAsync());
        Assert.InRange(error.RetryAfter!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
    }

    [Fact]
    public async Task PrefsConflictIsRetriedAgainstTheServerRevision()
    {
        var (a, b) = await PairAsync();
        a.SetPinSort(PinSort.Custom);
        // A's write moves the server's preferences to revision 1.
        await a.SyncNowAsync();

        // B still believes the server is at revision 0.
        b.SetPinSort(PinSort.Custom);
        await b.SyncNowAsync();

        // B's write at revision 0 conflicts, is retried against revision 1 and lands as revision
        // 2, which clears its dirty preferences.
        Assert.Equal(2, b.Store.PrefsRev(b.SyncCode!.GroupId));
        Assert.Null(b.Store.PrefsDirty);
    }

    [Fact]
    public async Task ImageWhoseBlobWentMissingIsUploadedAgain()
    {
        var (a, b) = await PairAsync();
        var blobPuts = 0;
        _fault = ctx =>
        {
            // Only the first PUT to /blob is intercepted; later uploads reach the server.
            if (ctx.Request.Method != "PUT" || !ctx.Request.Path.Value!.EndsWith("/blob") || ++blobPuts > 1) return false;
            // The first blob is taken but not kept.
            ctx.Response.StatusCode = 204;
            return true;
        };
        var png = PngHeaderCodec.Png(20, 20);
        var item = a.Store.Capture(CaptureContent.FromImage(png, new PngHeaderCodec(), 1_000_000)).Item;

        await a.SyncNowAsync();
        await b.SyncNowAsync();

        // Exactly two uploads show that A noticed the blob was missing and sent it once more,
        // after which both devices sync normally.
        Assert.Equal(2, blobPuts);
        Assert.Equal(SyncStatusKind.Synced, a.CurrentStatus.Kind);
        Assert.Equal(png, b.Store.ImageData(item.Id));
    }

    [Fact]
    public async Task UnreachableServerReadsAsOffline()
    {
        var (a, _) = await PairAsync();

        // With the server stopped, a sync comes back as Offline rather than as an error.
        await _server.StopAsync();

        Assert.Equal(SyncStatus.Offline, await a.SyncNowAsync());
    }
}
