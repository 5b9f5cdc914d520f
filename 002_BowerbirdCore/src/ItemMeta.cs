/*
 * Models one clipboard history item as an immutable record and converts it to and from UTF-8 JSON.
 * The factories fill the common fields and then add badge data through WithBadge and WithLooks,
 * each of which returns either the same record or a `with` copy. Encode writes each key only when
 * it has a value, in a fixed order. Decode goes the other way and is lenient: every field is read
 * through the Json helpers, unreadable values fall back to defaults or null, and a broken nested
 * object is dropped as a whole. Callers are expected to check IsSupported after decoding rather
 * than rely on Decode to reject bad data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Bowerbird.Core;

/// <summary>The describing object of a clipboard history item.</summary>
/// <remarks>
/// Encoded with Utf8JsonWriter.
///
/// Backward compatibility: an unknown key is ignored when decoding. An unknown kind, or a
/// <c>v</c> (format version) newer than <see cref="CurrentVersion"/>, makes the item unsupported.
/// </remarks>
public sealed record ItemMeta
{
    /// <summary>
    /// Written as "v" by every Encode, and used as the value when a decoded object has no "v". An
    /// item whose V is greater than this fails IsSupported.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// A single static options value shared by every Encode call.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = MinimalJsonEncoder.Instance,
    };

    /// <summary>Format version. A missing field defaults to CurrentVersion.</summary>
    public int V { get; init; } = CurrentVersion;
    public required ItemKind Kind { get; init; }
    /// <summary>
    /// An empty hash, which is also what Decode produces when "hash" is missing, makes IsSupported
    /// false.
    /// </summary>
    public string Hash { get; init; } = "";

    /// <summary>Text body (the Kind is Text only).</summary>
    public string? Text { get; init; }

    public string Device { get; init; } = "";
    public string Platform { get; init; } = "";
    public string? App { get; init; }
    public string? AppId { get; init; }
    public string? AppIcon { get; init; }
    public string? AppColor { get; init; }

    /// <summary>The look of the source app on other OSes.
    /// The key is an app id, and the value is an icon and a color.
    /// <c>null</c> when there is none.</summary>
    public IReadOnlyDictionary<string, AppLook>? AppLooks { get; init; }
    /// <summary>
    /// Always written by Encode. Decode reads a missing or non-numeric value as 0.
    /// </summary>
    public long CopiedAt { get; init; }

    /// <summary>Image metadata. Non-empty when the Kind is Image.</summary>
    public ImageInfo? Image { get; init; }

    /// <summary>File metadata. Non-empty when the Kind is File.</summary>
    public ItemFileInfo? File { get; init; }

    /// <summary>Builds the describing object of a text clip.</summary>
    /// <param name="others">The badge of the equivalent app on the other OS. <c>null</c> or empty when there is nothing to show.</param>
    public static ItemMeta ForText(
        string text,
        string hash,
        string device,
        string platform,
        string? app,
        string? appId,
        long copiedAt,
        AppBadge? badge = null,
        IReadOnlyDictionary<string, AppBadge>? others = null) => new ItemMeta
        {
            Kind = ItemKind.Text,
            Hash = hash,
            Text = text,
            Device = device,
            Platform = platform,
            App = app,
            AppId = appId,
            CopiedAt = copiedAt,
        }.WithBadge(badge).WithLooks(others);

    /// <summary>Builds the describing object of an image clip.</summary>
    /// <param name="others">The badge of the equivalent app on the other OS. <c>null</c> or empty when there is nothing to show.</param>
    public static ItemMeta ForImage(
        ImageInfo info,
        string hash,
        string device,
        string platform,
        string? app,
        string? appId,
        long copiedAt,
        AppBadge? badge = null,
        IReadOnlyDictionary<string, AppBadge>? others = null) => new ItemMeta
        {
            Kind = ItemKind.Image,
            Hash = hash,
            Image = info,
            Device = device,
            Platform = platform,
            App = app,
            AppId = appId,
            CopiedAt = copiedAt,
        }.WithBadge(badge).WithLooks(others);

    /// <summary>Builds the describing object of a file(folder) clip.</summary>
    public static ItemMeta ForFile(
        ItemFileInfo file,
        string hash,
        string device,
        string platform,
        string? app,
        string? appId,
        long copiedAt,
        AppBadge? badge = null) => new ItemMeta
        {
            Kind = ItemKind.File,
            Hash = hash,
            File = file,
            Device = device,
            Platform = platform,
            App = app,
            AppId = appId,
            CopiedAt = copiedAt,
        }.WithBadge(badge);

    /// <summary>Adds the badge of the source app. Without it when there is no identifier.</summary>
    private ItemMeta WithBadge(AppBadge? badge)
    {
        // The icon and color are attached only when there is an app identifier. This matches the
        // Badge getter, which also returns null without AppId, so a badge passed with a null appId
        // is simply dropped.
        if (AppId is null || badge is null)
        {
            return this;
        }
        // The icon bytes are stored as Base64 so that they fit in a JSON string. Badge and
        // OtherBadges reverse this with Convert.FromBase64String.
        return this with
        {
            AppIcon = Convert.ToBase64String(badge.Icon),
            AppColor = badge.Color,
        };
    }

    /// <summary>Adds the badges of the equivalent apps on the other OS.</summary>
    private ItemMeta WithLooks(IReadOnlyDictionary<string, AppBadge>? others)
    {
        // Both null and an empty map leave AppLooks null, so Encode omits "appLooks" entirely
        // rather than writing an empty object.
        if (others is not { Count: > 0 })
        {
            return this;
        }
        // The source is already a dictionary, so its keys are unique and ToDictionary cannot hit a
        // duplicate key here.
        var looks = others.ToDictionary(o => o.Key, o => new AppLook(
            Convert.ToBase64String(o.Value.Icon),
            o.Value.Color
        ));
        return this with { AppLooks = looks };
    }

    /// <summary>The badges of the other OSes, carried by this clip.</summary>
    public IReadOnlyDictionary<string, AppBadge> OtherBadges
    {
        get
        {
            // A new dictionary is built on every access, so changes to the result never reach the
            // record.
            var badges = new Dictionary<string, AppBadge>();
            foreach (var (appId, look) in AppLooks ?? new Dictionary<string, AppLook>())
            {
                try
                {
                    // Each entry is decoded on its own. A corrupted Base64 icon, or a null result
                    // from AppBadge.Create, drops only that entry and leaves the others.
                    var badge = AppBadge.Create(Convert.FromBase64String(look.Icon), look.Color);
                    if (badge is not null)
                    {
                        badges[appId] = badge;
                    }
                }
                catch (FormatException)                 { /* exclude a corrupted icon */ }
            }
            return badges;
        }
    }

    /// <summary>The badge of the source app. Of the badge pair, icon and color, one alone is unused.</summary>
    public AppBadge? Badge
    {
        get
        {
            // All three values must be present. An icon without a color, or the reverse, yields no
            // badge.
            if (AppId is null || AppIcon is null || AppColor is null)
            {
                return null;
            }
            try
            {
                return AppBadge.Create(Convert.FromBase64String(AppIcon), AppColor);
            }
            catch (FormatException)
            {
                // Hold back a broken icon without breaking the list.
                return null;
            }
        }
    }

    /// <summary>
    /// Whether this implementation can handle the item. A newer version, a missing hash, or an
    /// unknown or incomplete kind is not supported.
    /// </summary>
    public bool IsSupported =>
        V <= CurrentVersion
        && Hash.Length > 0
        && Kind switch
        {
            ItemKind.Text => Text is not null,
            ItemKind.Image => Image is not null,
            ItemKind.File => File?.IsConsistent == true,
            _ => false,
        };

    /// <summary>Encodes it with Utf8JsonWriter.</summary>
    public byte[] Encode()
    {
        // Both objects are disposed when the method exits, the writer first, since it was declared
        // last.
        using var stream = new MemoryStream();
        using var w = new Utf8JsonWriter(stream, WriterOptions);

        // Top-level keys are written in ordinal key order and AppLooks entries are sorted the same
        // way, so equal records always encode to identical bytes.
        w.WriteStartObject();

        // Top-level keys in the order of the key name(ordinal).
        if (App is not null)
        {
            w.WriteString("app", App);
        }

        if (AppColor is not null)
        {
            w.WriteString("appColor", AppColor);
        }

        if (AppIcon is not null)
        {
            w.WriteString("appIcon", AppIcon);
        }

        if (AppId is not null)
        {
            w.WriteString("appId", AppId);
        }

        if (AppLooks is not null)
        {
            w.WriteStartObject("appLooks");
            // Sorting makes the output independent of the source dictionary's enumeration order.
            foreach (var (appId, look) in AppLooks.OrderBy(l => l.Key, StringComparer.Ordinal))
            {
                w.WriteStartObject(appId);
                w.WriteString("color", look.Color);
                w.WriteString("icon", look.Icon);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        w.WriteNumber("copiedAt", CopiedAt);
        w.WriteString("device", Device);

        if (File is not null)
        {
            w.WriteStartObject("file");
            w.WriteNumber("bytes", File.Bytes);
            w.WriteNumber("chunkSize", File.ChunkSize);
            w.WriteNumber("chunks", File.Chunks);
            w.WriteString("mime", File.Mime);
            w.WriteString("name", File.Name);
            if (File.Thumb is not null)
            {
                w.WriteString("thumb", File.Thumb);
            }
            w.WriteEndObject();
        }

        // Hash, device, platform, kind and v are always written, even when empty. Optional keys
        // appear only when non-null.
        w.WriteString("hash", Hash);

        if (Image is not null)
        {
            w.WriteStartObject("image");
            w.WriteNumber("bytes", Image.Bytes);
            w.WriteString("format", Image.Format.RawValue());
            w.WriteNumber("height", Image.Height);
            if (Image.Thumb is not null)
            {
                w.WriteString("thumb", Image.Thumb);
            }
            if (Image.Ocr is not null)
            {
                w.WriteString("ocr", Image.Ocr);
            }
            w.WriteNumber("width", Image.Width);
            w.WriteEndObject();
        }

        w.WriteString("kind", Kind.RawValue());
        w.WriteString("platform", Platform);
        if (Text is not null)
        {
            w.WriteString("text", Text);
        }
        w.WriteNumber("v", V);

        w.WriteEndObject();
        // Utf8JsonWriter buffers its output. Without this Flush, the stream could still be empty
        // or incomplete when ToArray copies it.
        w.Flush();

        return stream.ToArray();
    }

    /// <summary>Destructures the JSON that was encoded. Unknown keys are skipped.</summary>
    public static ItemMeta Decode(ReadOnlySpan<byte> data)
    {
        // JsonDocument.ParseValue reads one JSON value from the reader and throws JsonException on
        // malformed input. The object-kind check below rejects valid JSON that is not an object,
        // such as an array.
        var reader = new Utf8JsonReader(data);
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Meta is not a JSON object.");
        }

        // Unreadable fields fall back to defaults; IsSupported judges the result.
        var version = Json.Long(root, "v") ?? CurrentVersion;
        return new ItemMeta
        {
            V = (int)version,
            Kind = Json.String(root, "kind").ParseItemKind(),
            Hash = Json.String(root, "hash") ?? "",
            Text = Json.String(root, "text"),
            Device = Json.String(root, "device") ?? "",
            Platform = Json.String(root, "platform") ?? "",
            App = Json.String(root, "app"),
            AppId = Json.String(root, "appId"),
            AppIcon = Json.String(root, "appIcon"),
            AppColor = Json.String(root, "appColor"),
            AppLooks = DecodeLooks(root),
            CopiedAt = Json.Long(root, "copiedAt") ?? 0,
            Image = DecodeImage(root),
            File = DecodeFile(root),
        };
    }

    /// <summary>The app look of the other OS. Excluded when the whole thing is broken.</summary>
    private static IReadOnlyDictionary<string, AppLook>? DecodeLooks(JsonElement o)
    {
        // A missing "appLooks" key, or one whose value is not an object, gives null. An object
        // whose entries are all invalid gives an empty dictionary instead, which Encode would then
        // write back as "appLooks":{}.
        if (!o.TryGetProperty("appLooks", out var v) || v.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var looks = new Dictionary<string, AppLook>();
        foreach (var item in v.EnumerateObject())
        {
            if (item.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // One without an icon or a color is shown in no OS, so it is dropped.
            if (Json.String(item.Value, "icon") is { } icon && Json.String(item.Value, "color") is { } color)
            {
                // If JSON repeats a key, the indexer overwrites the earlier value, so the last
                // occurrence wins.
                looks[item.Name] = new AppLook(icon, color);
            }
        }
        return looks;
    }

    /// <summary>File metadata. Excluded when the whole thing is broken, with name/bytes/chunks as the limit.</summary>
    private static ItemFileInfo? DecodeFile(JsonElement o)
    {
        if (!o.TryGetProperty("file", out var v) || v.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var name = Json.String(v, "name");
        var bytes = Json.Long(v, "bytes");
        var chunks = Json.Long(v, "chunks");
        // The chunk count must fit in an int for the constructor below. For example, chunks =
        // 3000000000 or chunks = -1 drops the whole file object, and the item then fails
        // IsSupported.
        if (name is null || bytes is null || chunks is null || chunks is < 0 or > int.MaxValue)
        {
            return null;
        }
        // A missing chunkSize is filled in with the default chunk size (4 MiB).
        var chunkSize = Json.Long(v, "chunkSize") ?? 4_194_304L;
        // Like chunks, the chunk size must fit in an int.
        if (chunkSize is < 0 or > int.MaxValue)
        {
            return null;
        }
        return new ItemFileInfo(
            name,
            Json.String(v, "mime") ?? "application/octet-stream",
            bytes.Value,
            (int)chunkSize,
            (int)chunks.Value,
            Json.String(v, "thumb"));
    }

    /// <summary>Image metadata. Excluded when the whole thing is broken, with format/width/height/bytes as the limit.</summary>
    private static ImageInfo? DecodeImage(JsonElement o)
    {
        // The image object is dropped as a whole when any of format, width, height or bytes is
        // missing or unreadable, and the item then fails IsSupported.
        if (!o.TryGetProperty("image", out var v) || v.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var format = Json.String(v, "format").ParseImageFormat();
        var width = Json.Long(v, "width");
        var height = Json.Long(v, "height");
        var bytes = Json.Long(v, "bytes");
        if (format is null || width is null || height is null || bytes is null)
        {
            return null;
        }
        return new ImageInfo(
            format.Value,
            (int)width.Value,
            (int)height.Value,
            (int)bytes.Value,
            Json.String(v, "thumb"),
            Json.String(v, "ocr"));
    }
}

/// <summary>Reads a scalar value of JsonElement. Returns null when you cannot get it out safely.</summary>
internal static class Json
{
    /// <summary>
    /// A value of the wrong JSON type, such as a number under a text key, is treated as missing
    /// rather than causing an exception.
    /// </summary>
    public static string? String(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// An integer value. A floating-point number is truncated. NaN or infinity is null.
    /// </summary>
    public static long? Long(JsonElement o, string name)
    {
        // Only JSON numbers are accepted. A quoted number such as "12" gives null.
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        // Whole numbers that fit in a long are returned exactly, without passing through double.
        if (v.TryGetInt64(out var i))
        {
            return i;
        }
        if (!v.TryGetDouble(out var d) || double.IsNaN(d) || double.IsInfinity(d))
        {
            return null;
        }
        // The cast truncates toward zero. For example, 3.9 gives 3 and -2.5 gives -2.
        return (long)d;
    }

    /// <summary>A boolean. null when missing or not a boolean.</summary>
    public static bool? Bool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) &&
            (v.ValueKind is JsonValueKind.True or JsonValueKind.False) ? v.GetBoolean() : null;
}
