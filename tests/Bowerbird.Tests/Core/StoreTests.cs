/*
 * The history store as the app drives it: captures, search, filters, pins, deletes, clearing,
 * expiry and the capture settings (one-time codes, link cleaning).
 */
using Bowerbird.Core;

namespace Bowerbird.Tests.Core;

/// <summary>
/// Drives a real LocalStore in a temporary folder the way the app does, checking captures and their
/// deduplication, search, filters, pins, deletes, clearing, expiry, one-time codes and link
/// cleaning. Each test gets a new folder and store through the constructor, and Dispose closes the
/// store before removing the folder. The Text and Image helpers capture with fixed size limits, and
/// Text can pass a capture time so ordering and code lifetimes can be checked against known
/// milliseconds.
/// </summary>
public sealed class StoreTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly LocalStore _store;

    public StoreTests() => _store = _dir.NewStore();

    public void Dispose()
    {
        _store.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Text is capped at 1000 characters; nowMs sets the capture time when given.
    /// </summary>
    ClipItem Text(string text, long? nowMs = null) => _store.Capture(CaptureContent.FromText(text, 1000), nowMs: nowMs).Item;

    /// <summary>
    /// A 40 by 30 PNG under a limit of 1,000,000 bytes.
    /// </summary>
    ClipItem Image() => _store.Capture(CaptureContent.FromImage(PngHeaderCodec.Png(40, 30), new PngHeaderCodec(), 1_000_000)).Item;

    [Fact]
    public void RepeatedCaptureMovesTheItemToTheTopWithoutADuplicate()
    {
        var first = Text("alpha", 1000);
        Text("beta", 2000);
        // Capturing alpha again at 3000, later than beta at 2000, finds the existing item and
        // moves it up.
        var again = _store.Capture(CaptureContent.FromText("alpha", 1000), nowMs: 3000);

        Assert.False(again.Inserted);
        Assert.Equal(first.Id, again.Item.Id);
        // Newest first: alpha, moved up at 3000, comes before beta.
        Assert.Equal(["alpha", "beta"], _store.Items().Select(i => i.Text));
        Assert.True(first.IsPending);
    }

    [Fact]
    public void CaptureRefusesBlankAndOversizedContent()
    {
        Assert.Throws<CaptureRejectedException>(() => CaptureContent.FromText("  ", 10));
        // Eight characters against a limit of 3.
        Assert.Throws<CaptureRejectedException>(() => CaptureContent.FromText("too long", 3));
        // Even a 1 by 1 PNG exceeds the 10-byte limit.
        Assert.Throws<CaptureRejectedException>(() => CaptureContent.FromImage(PngHeaderCodec.Png(1, 1), new PngHeaderCodec(), 10));
        // Three bytes that are not an image are refused.
        Assert.Throws<CaptureRejectedException>(() => CaptureContent.FromImage([1, 2, 3], new PngHeaderCodec(), 100));
    }

    [Fact]
    public void ImageCaptureStoresTheOriginalAndItsSize()
    {
        var item = Image();

        Assert.Equal(ItemKind.Image, item.Kind);
        Assert.Equal(new ClipImageInfo(ImageFormat.Png, 40, 30, item.Image!.Bytes), item.Image);
        // The item's hash is the SHA-256 hex of the stored image bytes, so the original is kept
        // unchanged.
        Assert.Equal(item.Hash, ContentHash.Sha256Hex(_store.ImageData(item.Id)!));
        Assert.EndsWith(".png", item.ImageFilePath);
    }

    [Fact]
    public void SearchFoldsAccentsAndCase()
    {
        Text("Crème brûlée recipe");
        Text("something else");

        // Plain lower-case and upper-case words still match the accented text.
        Assert.Equal(["Crème brûlée recipe"], _store.Items(new ItemQuery { Search = "creme BRULEE" }).Select(i => i.Text));
        Assert.Empty(_store.Items(new ItemQuery { Search = "nothing like it" }));
    }

    [Fact]
    public void FiltersSelectPinnedImagesAndFiles()
    {
        var pinned = Text("keep me");
        Text("loose");
        var image = Image();
        _store.SetPinned(true, pinned.Id);

        Assert.Equal([pinned.Id], _store.Items(new ItemQuery { Filter = ItemFilter.Pinned }).Select(i => i.Id));
        Assert.Equal([image.Id], _store.Items(new ItemQuery { Filter = ItemFilter.Images }).Select(i => i.Id));
        Assert.Empty(_store.Items(new ItemQuery { Filter = ItemFilter.Files }));
        // All counts the pinned text, the loose text and the image.
        Assert.Equal(3, _store.CountItems(ItemFilter.All));

        _store.SetPinned(false, pinned.Id);
        Assert.Equal(0, _store.PinnedCount());
    }

    [Fact]
    public void DeleteOneAndDeleteAllOfAKind()
    {
        var gone = Text("one");
        Text("two");
        Image();
        Image();

        _store.Delete(gone.Id);
        // A deleted item may be gone or left marked deleted; either passes.
        Assert.True(_store.Item(gone.Id) is null or { IsDeleted: true });
        Assert.Equal(2, _store.DeletableCount(ItemKind.Image));
        // DeleteAll returns how many it removed, here both images.
        Assert.Equal(2, _store.DeleteAll(ItemKind.Image));
        Assert.Equal(["two"], _store.Items().Select(i => i.Text));
    }

    [Fact]
    public void ClearHistoryKeepsPinnedItems()
    {
        var pinned = Text("pinned");
        Text("loose");
        _store.SetPinned(true, pinned.Id);

        _store.ClearHistory();

        Assert.Equal([pinned.Id], _store.Items().Select(i => i.Id));
    }

    [Fact]
    public void ExpiryFollowsTheKeepHistoryWindowAndSparesPins()
    {
        var old = Text("old");
        var oldPinned = Text("old pinned");
        var recent = Text("recent");
        _store.SetPinned(true, oldPinned.Id);
        _store.BackdateForTesting(old.Id, 10);
        _store.BackdateForTesting(oldPinned.Id, 10);
        _store.BackdateForTesting(recent.Id, 5);

        // Backdated by 10 and 5, none is past the 30 window.
        Assert.Equal(0, _store.Expire(keep: KeepHistory.Days30));
        // With 7, only old goes; old pinned is past it too but kept because pinned.
        Assert.Equal(1, _store.Expire(keep: KeepHistory.Days7));
        Assert.Equal(["recent", "old pinned"], _store.Items().Select(i => i.Text).Order().Reverse());
    }

    [Fact]
    public void OneTimeCodesLeaveAfterTheirWindow()
    {
        var code = Text("Your verification code is 482913.", 1_000_000);
        // A bare four-digit number is not taken as a one-time code, so it stays.
        Text("2024", 1_000_000);

        Assert.Equal(1_000_000 + LocalStore.CodeLifetimeMs, _store.CodeExpiry(_store.Item(code.Id)!));
        // Sixty seconds after capture the code is still inside its lifetime.
        Assert.Equal(0, _store.RemoveExpiredCodes(1_000_000 + 60_000));
        // At exactly capture time plus CodeLifetimeMs it is removed, so the boundary counts as
        // expired.
        Assert.Equal(1, _store.RemoveExpiredCodes(1_000_000 + LocalStore.CodeLifetimeMs));
        Assert.Equal(["2024"], _store.Items().Select(i => i.Text));

        _store.SetRemovesCodes(false);
        // With code removal off, even a six-digit code gets no expiry.
        Assert.Null(_store.CodeExpiry(Text("123456")));
    }

    [Fact]
    public void CaptureTextCleansTrackingFromLinksWhenOn()
    {
        const string link = "see https://shop.example/item?id=7&utm_source=mail&fbclid=xyz#top";

        // utm_source and fbclid are dropped while id and the fragment stay.
        Assert.Equal("see https://shop.example/item?id=7#top", _store.CaptureText(link));
        // The closing parenthesis and period stay outside the link, and x=1 survives.
        Assert.Equal("(https://shop.example/a?x=1).", _store.CaptureText("(https://shop.example/a?x=1&utm_medium=social)."));
        // A link with nothing to remove gives null, not the same text.
        Assert.Null(LinkCleaner.Clean("https://shop.example/item?id=7"));
        _store.SetCleansLinks(false);
        Assert.Equal(link, _store.CaptureText(link));
    }
}
