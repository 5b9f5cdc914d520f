/*
 * The core's pure rules: sync codes and join links, sealing, signed update feeds, pin
 * arrangement, type-out steps and the protected code file.
 */
using System.Text;
using Bowerbird.Core;

namespace Bowerbird.Tests.Core;

/// <summary>
/// Exercises the core's code, sealing, feed, pin, typing and storage rules directly, without any
/// store or server. Sync codes are generated, formatted, parsed back and turned into join links; a
/// sealer built from one code must refuse text sealed for another item, changed text, or a chunk
/// sealed under another code. Feeds are signed from a fixed seed and then checked against a
/// different feed, channel, key, or signature, and each check expects its own refusal reason. The
/// protected code file is written through a byte-flipping protector so the test can see the saved
/// bytes are not plain text.
/// </summary>
public class CodeAndFeedTests
{
    [Fact]
    public void SyncCodeRoundTripsThroughTextAndJoinLink()
    {
        var code = SyncCode.Generate();

        // Six groups of four characters joined by dashes.
        Assert.Matches("^([0-9A-Z]{4}-){5}[0-9A-Z]{4}$", code.Formatted);
        // Parsing accepts lower case and spaces where the dashes were, so both are normalised back
        // to the same code.
        Assert.Equal(code, SyncCode.Parse(code.Formatted.ToLowerInvariant().Replace("-", " ")));
        Assert.Equal(code, SyncCode.FromJoinUrl(code.JoinUrl));
        Assert.Matches("^[0-9a-f]{32}$", code.GroupId);
        // Two generated codes give different group ids.
        Assert.NotEqual(code.GroupId, SyncCode.Generate().GroupId);
    }

    [Fact]
    public void SyncCodeNamesItsFormatError()
    {
        // The regex above allows U, yet Parse throws InvalidCharacter for it, so the code alphabet
        // is narrower than that class.
        Assert.Equal(SyncCodeFormatError.InvalidCharacter, Assert.Throws<SyncCodeFormatException>(() => SyncCode.Parse("UUUU")).Error);
        // Characters that are all valid but only eight of them give WrongLength rather than
        // InvalidCharacter.
        Assert.Equal(SyncCodeFormatError.WrongLength, Assert.Throws<SyncCodeFormatException>(() => SyncCode.Parse("ABCD-EFGH")).Error);
        // A link without a valid code gives null instead of throwing.
        Assert.Null(SyncCode.FromJoinUrl("https://join.example/?code=x"));
    }

    [Fact]
    public void SealerOpensOnlyWhatItSealedForTheSameItem()
    {
        var sealer = new Sealer(SyncCode.Generate());
        var sealedText = sealer.Seal("secret"u8, "item-1");

        Assert.Equal("secret", Encoding.UTF8.GetString(sealer.Open(sealedText, "item-1")));
        Assert.Throws<SealerException>(() => sealer.Open(sealedText, "item-2"));
        // Flipping one bit of the last byte must make Open fail.
        sealedText[^1] ^= 1;
        Assert.Throws<SealerException>(() => sealer.Open(sealedText, "item-1"));
        Assert.Throws<SealerException>(() => new Sealer(SyncCode.Generate()).Open(sealer.SealChunk("x"u8, "f", 0, 2), "f"));
    }

    static readonly byte[] Seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    /// <summary>
    /// The double-dollar raw string takes {{version}} as interpolation, so only the version changes
    /// between feeds.
    /// </summary>
    static byte[] Feed(string version) => Encoding.UTF8.GetBytes(
        $$"""{"Assets":[{"PackageId":"Bowerbird","Version":"{{version}}","Type":"Full","FileName":"Bowerbird-{{version}}-full.nupkg","SHA256":"{{new string('a', 64)}}","Size":10}]}""");

    [Fact]
    public void SignedFeedVerifiesAndRefusesWhatDoesNotMatch()
    {
        var feed = Feed("1.2.0");
        var signature = SignedFeed.Sign(feed, "win", Seed, DateTimeOffset.UnixEpoch);
        byte[][] trusted = [Ed25519.PublicKey(Seed)];

        Assert.Equal("1.2.0", SignedFeed.Verify(feed, signature, "win", trusted).Version);
        FeedRefusal Refusal(byte[] f, byte[] s, string channel, byte[][] keys) =>
            Assert.Throws<FeedVerificationException>(() => SignedFeed.Verify(f, s, channel, keys)).Reason;
        // The signature covers the 1.2.0 feed bytes, so the same signature on a 1.3.0 feed is
        // FeedMismatch.
        Assert.Equal(FeedRefusal.FeedMismatch, Refusal(Feed("1.3.0"), signature, "win", trusted));
        Assert.Equal(FeedRefusal.WrongChannel, Refusal(feed, signature, "beta", trusted));
        // Only keys in the trusted list count, so a key from another seed gives UnknownKey.
        Assert.Equal(FeedRefusal.UnknownKey, Refusal(feed, signature, "win", [Ed25519.PublicKey(new byte[32])]));
        Assert.Equal(FeedRefusal.Unsigned, Refusal(feed, [], "win", trusted));
        // The forged envelope keeps the real key field and manifest but signs with another key, so
        // the key lookup passes and the refusal must be BadSignature, not UnknownKey.
        var envelope = System.Text.Json.JsonDocument.Parse(signature).RootElement;
        var manifest = Convert.FromBase64String(envelope.GetProperty("manifest").GetString()!);
        var forged = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["format"] = SignedFeed.SignatureFormat,
            ["key"] = envelope.GetProperty("key").GetString()!,
            ["manifest"] = Convert.ToBase64String(manifest),
            ["signature"] = Convert.ToBase64String(Ed25519.Sign(new byte[32], manifest)),
        });
        Assert.Equal(FeedRefusal.BadSignature, Refusal(feed, forged, "win", trusted));
    }

    [Fact]
    public void PinPrefsMoveAndLockArrangeTheShownPins()
    {
        string[] shown = ["a", "b", "c", "d"];
        // Moving d to index 0 of the shown pins switches the sort to Custom.
        var moved = PinPrefs.Defaults.Moving("d", 0, shown);

        Assert.Equal(PinSort.Custom, moved.Sort);
        Assert.Equal(["d", "a", "b", "c"], moved.Arrange(shown, x => x));
        var locked = PinPrefs.Defaults.Locking("a", true, shown);
        // Locking a at its shown position 0 keeps it first even when the arranged list has x ahead
        // of it.
        Assert.Equal(["a", "x", "b"], locked.Arrange(["x", "a", "b"], x => x));
        // Unlocking the only locked pin returns the prefs to their default.
        Assert.True(locked.Locking("a", false, shown).IsDefault);
    }

    [Fact]
    public void TypeOutSplitsTextIntoKeyRunsReturnsAndTabs()
    {
        // Expected steps are name, tab, value, one return for the two-character line break, then
        // the 20 x's as two text runs.
        var steps = TypeOut.Steps("name\tvalue\r\n" + new string('x', 20))!;

        Assert.Equal([TypeOut.StepKind.Text, TypeOut.StepKind.Tab, TypeOut.StepKind.Text, TypeOut.StepKind.Return,
            TypeOut.StepKind.Text, TypeOut.StepKind.Text], steps.Select(s => s.Kind));
        // The first run of x's holds 16 characters, leaving 4 for the second.
        Assert.Equal(16, steps[4].Text.Length);
        Assert.Null(TypeOut.Steps(""));
        // Empty text and text one over MaxCharacters both give null rather than steps.
        Assert.Null(TypeOut.Steps(new string('x', TypeOut.MaxCharacters + 1)));
    }

    /// <summary>
    /// XOR with one byte is its own inverse, so Unprotect can reuse Protect.
    /// </summary>
    sealed class XorProtector : IDataProtector
    {
        public byte[] Protect(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] data) => Protect(data);
    }

    [Fact]
    public void ProtectedCodeFileRoundTripsAndReportsDamage()
    {
        using var dir = new TempDir();
        var storage = new ProtectedFileCodeStorage(dir.Path, new XorProtector());
        var code = SyncCode.Generate();

        Assert.Null(storage.LoadCode());
        storage.SaveCode(code);
        storage.SaveRetiredCode(SyncCode.Generate());
        // A fresh storage on the same folder reads the code back, so it comes from disk; the
        // retired code did not overwrite it.
        Assert.Equal(code, new ProtectedFileCodeStorage(dir.Path, new XorProtector()).LoadCode());
        Assert.DoesNotContain(code.Formatted, File.ReadAllText(storage.CodePath));
        // Bytes that do not unprotect into a code throw CodeStorageException instead of returning
        // null.
        File.WriteAllBytes(storage.CodePath, [1, 2, 3]);
        Assert.Throws<CodeStorageException>(() => storage.LoadCode());
        storage.DeleteRetiredCode();
        Assert.Null(storage.LoadRetiredCode());
    }
}
