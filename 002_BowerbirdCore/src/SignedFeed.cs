/*
 * Signs a channel's release feed and verifies that signature before the feed is used. Sign reads
 * the feed's asset list and writes a JSON manifest holding the feed's SHA-256, the channel, a
 * version and every asset. It then wraps that manifest in a JSON envelope with an Ed25519
 * signature and the signing key's fingerprint. Verify walks the same path backwards: envelope, key
 * choice, signature, manifest, channel, feed hash, then a per-asset comparison. Every refusal is a
 * FeedVerificationException carrying a FeedRefusal reason, so callers can tell, for example, an
 * unsigned feed from a tampered one.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bowerbird.Core;

/// What the client needs from a verified feed: to install it and to fetch
/// its assets.
public sealed record SignedFeedAsset(
    string FileName, string Version, string Type, string Sha256, long Size);

/// The facts a channel's feed is signed for. The feed is verified by checking
/// its file's hash against `FeedSha256`.
public sealed record SignedFeedManifest(
    string Channel,
    string Feed,
    string FeedSha256,
    string Version,
    IReadOnlyList<SignedFeedAsset> Assets,
    string? SignedAt);

/// The signature that proves a channel's feed is really from bowerbird: an
/// Ed25519 signature over a manifest that names what may be served behind it.
/// The client refuses a feed without one, or with one it can't verify, rather
/// than treating enough HTTPS as sufficient.
public static class SignedFeed
{
    /// <summary>
    /// The envelope's "format" value; ReadEnvelope refuses any other value, as ReadManifest does
    /// with ManifestFormat.
    /// </summary>
    public const string SignatureFormat = "bowerbird-update-signature/1";
    public const string ManifestFormat = "bowerbird-update-manifest/1";

    /// <summary>
    /// For channel "beta" this gives "releases.beta.json"; Verify requires the manifest's "feed" to
    /// equal it, so the file name is covered by the signature.
    /// </summary>
    public static string FeedName(string channel) => $"releases.{channel}.json";

    /// <summary>
    /// For channel "beta" this gives "releases.beta.json.sig"; it appears only in the unsigned-feed
    /// message.
    /// </summary>
    public static string SignatureName(string channel) => FeedName(channel) + ".sig";

    /// The short identifier of a signing key: the first eight bytes of its
    /// SHA-256, lowercase hex. Lets the client recognise a specific key later
    /// without carrying the whole public key around.
    public static string Fingerprint(ReadOnlySpan<byte> publicKey)
        => Convert.ToHexStringLower(SHA256.HashData(publicKey))[..16];

    /// <summary>
    /// Confirms a feed and its signed manifest against the keys this build
    /// trusts. Throws `FeedVerificationException` when the signature doesn't
    /// cover the feed, or when the manifest doesn't say which channel's feed
    /// it is.
    /// </summary>
    public static SignedFeedManifest Verify(
        ReadOnlySpan<byte> feedJson, ReadOnlySpan<byte> signatureFile, string channel,
        IReadOnlyList<byte[]> trustedKeys)
    {
        // An empty signature is refused before any parsing, so a missing .sig and an empty one end
        // the same way.
        if (signatureFile.IsEmpty)
        {
            throw Refuse(FeedRefusal.Unsigned,
                $"{SignatureName(channel)} is missing: the update feed isn't signed");
        }

        var (keyName, manifestBytes, signature) = ReadEnvelope(signatureFile);
        // When the envelope names a key, only trusted keys with that fingerprint are tried; with
        // no "key" field, every trusted key is tried. A fingerprint matching none leaves an empty
        // list and gives UnknownKey, as does an empty trust list.
        IReadOnlyList<byte[]> keys = keyName is null
            ? trustedKeys
            : trustedKeys.Where(k => Fingerprint(k) == keyName).ToList();
        if (keys.Count == 0)
        {
            throw Refuse(FeedRefusal.UnknownKey,
                $"the update feed is signed with an unknown key ({keyName})");
        }
        // The signature is checked over the manifest bytes exactly as the envelope carries them,
        // before they are parsed, so no manifest field is read until it is proven.
        if (!keys.Any(key => Ed25519.Verify(key, manifestBytes, signature)))
        {
            throw Refuse(FeedRefusal.BadSignature, "the update feed's signature is not valid");
        }

        var manifest = ReadManifest(manifestBytes);
        // A correctly signed manifest for another channel is refused here, so one channel's feed
        // can't be served as another's.
        if (manifest.Channel != channel || manifest.Feed != FeedName(channel))
        {
            throw Refuse(FeedRefusal.WrongChannel,
                $"the signed manifest is for channel {manifest.Channel}, not {channel}");
        }
        // The received feed bytes are hashed as they are, so any change, even to whitespace, gives
        // FeedMismatch; only the hex letter case is ignored.
        if (!string.Equals(manifest.FeedSha256,
                Convert.ToHexStringLower(SHA256.HashData(feedJson)), StringComparison.OrdinalIgnoreCase))
        {
            throw Refuse(FeedRefusal.FeedMismatch,
                $"{FeedName(channel)} doesn't match its signed manifest");
        }
        // The hash already ties the feed to the manifest; CheckFeed adds content rules, and the
        // returned manifest gives callers the signed values.
        CheckFeed(feedJson, manifest);
        return manifest;
    }

    /// <summary>
    /// Returns the bytes of the .sig envelope; seed is the Ed25519 private seed, from which the
    /// public key and its fingerprint are also derived.
    /// </summary>
    public static byte[] Sign(
        ReadOnlySpan<byte> feedJson, string channel, ReadOnlySpan<byte> seed, DateTimeOffset signedAt)
    {
        var assets = ReadAssets(feedJson);
        // Takes the Version of the last "Full" asset in feed order: with Full 1.2.0, Delta 1.3.0
        // and Full 1.3.0 it is "1.3.0". A feed with no Full asset gets "", and CheckFeed then
        // finds no Full asset matching it.
        var version = assets.Where(a => a.Type == "Full").Select(a => a.Version).LastOrDefault() ?? "";
        using var manifestStream = new MemoryStream();
        // The inner using disposes the writer, flushing it, before ToArray reads the stream.
        using (var writer = new Utf8JsonWriter(manifestStream))
        {
            writer.WriteStartObject();
            writer.WriteString("format", ManifestFormat);
            writer.WriteString("channel", channel);
            writer.WriteString("feed", FeedName(channel));
            // This hash of the exact input bytes is what Verify compares against the received
            // feed.
            writer.WriteString("feedSha256",
                Convert.ToHexStringLower(SHA256.HashData(feedJson)));
            writer.WriteString("version", version);
            writer.WriteStartArray("assets");
            // The feed's PascalCase fields are written in camelCase here, which is the spelling
            // ReadManifest reads back.
            foreach (var asset in assets)
            {
                writer.WriteStartObject();
                writer.WriteString("fileName", asset.FileName);
                writer.WriteString("version", asset.Version);
                writer.WriteString("type", asset.Type);
                writer.WriteString("sha256", asset.Sha256);
                writer.WriteNumber("size", asset.Size);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // UTC with milliseconds and the invariant culture, so the text doesn't depend on the
            // machine's locale; Verify only passes it through.
            writer.WriteString("signedAt",
                signedAt.UtcDateTime.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        // These exact bytes are both signed and embedded as base64, so the verifier checks them
        // without re-serialising anything.
        var manifest = manifestStream.ToArray();
        using var envelopeStream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(envelopeStream))
        {
            writer.WriteStartObject();
            writer.WriteString("format", SignatureFormat);
            writer.WriteString("key", Fingerprint(Ed25519.PublicKey(seed)));
            writer.WriteString("manifest", Convert.ToBase64String(manifest));
            writer.WriteString("signature", Convert.ToBase64String(Ed25519.Sign(seed, manifest)));
            writer.WriteEndObject();
        }
        return envelopeStream.ToArray();
    }

    private static (string? Key, byte[] Manifest, byte[] Signature) ReadEnvelope(
        ReadOnlySpan<byte> signatureFile)
    {
        try
        {
            var reader = new Utf8JsonReader(signatureFile);
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            // The root must be an object whose format is SignatureFormat; otherwise the file is
            // refused as unknown.
            if (root.ValueKind != JsonValueKind.Object || Json.String(root, "format") != SignatureFormat)
            {
                throw Refuse(FeedRefusal.BadSignatureFile,
                    "the update feed's signature file has an unknown format");
            }
            // A missing field becomes "", which decodes to an empty array and fails the
            // completeness check; malformed base64 throws FormatException, which is handled below.
            var manifest = Convert.FromBase64String(Json.String(root, "manifest") ?? "");
            var signature = Convert.FromBase64String(Json.String(root, "signature") ?? "");
            // 64 bytes is the size of an Ed25519 signature.
            if (manifest.Length == 0 || signature.Length != 64)
            {
                throw Refuse(FeedRefusal.BadSignatureFile,
                    "the update feed's signature file is incomplete");
            }
            // The key may be null, and Verify then tries every trusted key.
            return (Json.String(root, "key"), manifest, signature);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Both JSON and base64 errors are reported as a damaged signature file.
            throw Refuse(FeedRefusal.BadSignatureFile,
                "the update feed's signature file is damaged");
        }
    }

    private static SignedFeedManifest ReadManifest(byte[] bytes)
    {
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Json.String(root, "format") != ManifestFormat)
            {
                throw Refuse(FeedRefusal.BadManifest,
                    "the signed manifest has an unknown format");
            }
            var assets = new List<SignedFeedAsset>();
            // A missing or non-array "assets" gives an empty list; missing strings become "" and a
            // missing size becomes -1, which CheckFeed can then fail to match.
            if (root.TryGetProperty("assets", out var assetsElem) && assetsElem.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in assetsElem.EnumerateArray())
                {
                    assets.Add(new SignedFeedAsset(
                        Json.String(a, "fileName") ?? "",
                        Json.String(a, "version") ?? "",
                        Json.String(a, "type") ?? "",
                        Json.String(a, "sha256") ?? "",
                        Json.Long(a, "size") ?? -1));
                }
            }
            var channel = Json.String(root, "channel");
            var feed = Json.String(root, "feed");
            var feedSha = Json.String(root, "feedSha256");
            // Channel, feed and feedSha256 are required; version and signedAt may be absent.
            if (channel is null || feed is null || feedSha is null)
            {
                throw Refuse(FeedRefusal.BadManifest, "the signed manifest is incomplete");
            }
            return new SignedFeedManifest(
                channel, feed, feedSha, Json.String(root, "version") ?? "", assets,
                Json.String(root, "signedAt"));
        }
        catch (JsonException)
        {
            throw Refuse(FeedRefusal.BadManifest, "the signed manifest is not JSON");
        }
    }

    private static void CheckFeed(ReadOnlySpan<byte> feedJson, SignedFeedManifest manifest)
    {
        IReadOnlyList<SignedFeedAsset> assets;
        // ReadAssets' own "no Assets" JsonException also ends here as BadFeed.
        try { assets = ReadAssets(feedJson); }
        catch (JsonException) { throw Refuse(FeedRefusal.BadFeed, "the signed feed is not JSON"); }

        // The counts must agree, and each feed asset must then find an equal manifest entry.
        if (assets.Count != manifest.Assets.Count)
        {
            throw Refuse(FeedRefusal.BadFeed,
                "the signed feed and its manifest list different packages");
        }

        foreach (var asset in assets)
        {
            // The hash must be 64 hex digits in either case; an absent hash, read as "", fails
            // here.
            if (!IsSha256(asset.Sha256))
            {
                throw Refuse(FeedRefusal.BadFeed,
                    $"{asset.FileName} has no SHA-256 in the signed feed");
            }
            if (!IsPlainFileName(asset.FileName))
            {
                throw Refuse(FeedRefusal.BadFeed,
                    $"the signed feed names a path or URL ({asset.FileName})");
            }
            // Name, size, type and hash (ignoring case) must all match; an asset's version is not
            // compared.
            var isSigned = manifest.Assets.Any(m =>
                m.FileName == asset.FileName
                && m.Size == asset.Size
                && m.Type == asset.Type
                && string.Equals(m.Sha256, asset.Sha256, StringComparison.OrdinalIgnoreCase));
            if (!isSigned)
            {
                throw Refuse(FeedRefusal.BadFeed,
                    $"{asset.FileName} differs from the signed manifest");
            }
        }

        // The manifest's version must be the Version of some Full asset in the feed.
        if (!assets.Any(a => a.Type == "Full" && a.Version == manifest.Version))
        {
            throw Refuse(FeedRefusal.BadFeed,
                $"the signed manifest's version {manifest.Version} isn't in the feed");
        }
    }

    /// <summary>
    /// The feed spells its fields in PascalCase, with "SHA256" in capitals; missing strings become
    /// "" and a missing size becomes -1. Sign lets the JsonException propagate, while CheckFeed
    /// turns it into BadFeed.
    /// </summary>
    private static List<SignedFeedAsset> ReadAssets(ReadOnlySpan<byte> feedJson)
    {
        var reader = new Utf8JsonReader(feedJson);
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("Assets", out var assets)
            || assets.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("no Assets");
        }
        return assets.EnumerateArray()
            .Select(a => new SignedFeedAsset(
                Json.String(a, "FileName") ?? "",
                Json.String(a, "Version") ?? "",
                Json.String(a, "Type") ?? "",
                Json.String(a, "SHA256") ?? "",
                Json.Long(a, "Size") ?? -1))
            .ToList();
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both upper and lower case, matching the case-insensitive comparisons
    /// in Verify and CheckFeed.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Rejects empty names, slashes, backslashes, colons and any "..", so even "a..b.zip" is
    /// refused.
    /// </summary>
    private static bool IsPlainFileName(string name) =>
        name.Length > 0
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && name != "."
        && name != ".."
        && !name.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// Returns the exception instead of throwing it, so each call site reads "throw Refuse(...)".
    /// </summary>
    private static FeedVerificationException Refuse(FeedRefusal reason, string message) =>
        new(reason, message);

    /// Decodes a configured public key; malformed input gives null.
    public static byte[]? ParsePublicKey(string base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64.Trim());
            // Surrounding whitespace is trimmed first; the key must decode to exactly 32 bytes,
            // the size of an Ed25519 public key.
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }
}
