/*
 * One clipboard capture checked and hashed before the store records it, the badge of the app it
 * came from, and the file import that copies a sent file into the store while hashing it. The
 * content hash is the lowercase SHA-256 hex of the stored bytes (UTF-8 for text), so every device
 * can check a downloaded original against it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bowerbird.Core;

/// <summary>A source app's icon (PNG bytes) and colour ("#RRGGBB").</summary>
public sealed record AppBadge(byte[] Icon, string Color)
{
    /// <summary>Null unless both an icon and a "#RRGGBB" colour are given.</summary>
    public static AppBadge? Create(byte[]? icon, string? color) =>
        icon is { Length: > 0 } && color is not null && Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")
            ? new AppBadge(icon, color) : null;
}

/// <summary>A badge on the wire: the icon as base64.</summary>
public sealed record AppLook(string Icon, string Color);

/// <summary>Why a copy was not recorded.</summary>
public sealed class CaptureRejectedException(string reason) : Exception(reason)
{
    public string Reason { get; } = reason;
}

/// <summary>A copy ready to be recorded by <see cref="LocalStore.Capture"/>.</summary>
public sealed class CaptureContent
{
    public ItemKind Kind { get; private init; }
    public string Hash { get; private init; } = "";
    public string? Text { get; private init; }
    public byte[]? ImageData { get; private init; }
    public ImageFormat? ImageFormat { get; private init; }
    public int? ImageWidth { get; private init; }
    public int? ImageHeight { get; private init; }
    public byte[]? Thumbnail { get; private init; }
    public string? ImageText { get; private init; }

    /// <summary>Refuses blank text and text longer than <paramref name="maxChars"/>.</summary>
    public static CaptureContent FromText(string text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new CaptureRejectedException("empty text");
        if (text.Length > maxChars) throw new CaptureRejectedException($"text of {text.Length} characters");
        return new CaptureContent { Kind = ItemKind.Text, Text = text, Hash = ContentHash.Sha256Hex(Encoding.UTF8.GetBytes(text)) };
    }

    /// <summary>
    /// PNG and JPEG are kept as they are; any other format the codec reads is stored as PNG.
    /// Refuses unreadable images and images over <paramref name="maxBytes"/>.
    /// </summary>
    public static CaptureContent FromImage(byte[] bytes, IImageCodec codec, int maxBytes)
    {
        if (bytes.Length == 0) throw new CaptureRejectedException("empty image");
        try
        {
            var format = ImageFormatExtensions.Sniff(bytes);
            var data = format is null ? codec.ToPng(bytes) : bytes;
            if (data.Length > maxBytes) throw new CaptureRejectedException($"image of {data.Length} bytes");
            var (width, height) = codec.Size(data);
            return new CaptureContent
            {
                Kind = ItemKind.Image,
                Hash = ContentHash.Sha256Hex(data),
                ImageData = data,
                ImageFormat = format ?? global::Bowerbird.Core.ImageFormat.Png,
                ImageWidth = width,
                ImageHeight = height,
                Thumbnail = codec.Thumbnail(data, 320, 0.7),
            };
        }
        catch (Exception e) when (e is not CaptureRejectedException)
        {
            throw new CaptureRejectedException($"unreadable image: {e.Message}");
        }
    }
}

/// <summary>A file copied into the store: its content hash and size.</summary>
public sealed record ImportResult(string Hash, long Bytes);

/// <summary>A file over the absolute limit or the plan's.</summary>
public sealed class FileTooLargeException(long bytes, long limit, GroupPlan? plan = null)
    : Exception($"File of {bytes} bytes is over the limit of {limit}.")
{
    public long Bytes { get; } = bytes;
    public long Limit { get; } = limit;

    /// <summary>The plan's wording, when the plan is known.</summary>
    public string? PlanMessage { get; } = plan is { } p ? PlanMessages.FileTooLarge(p, limit) : null;
}

public static class ContentHash
{
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}

public static class FileImport
{
    /// <summary>
    /// Streams <paramref name="path"/> to <paramref name="destination"/> while hashing it, reporting
    /// the bytes copied so far. Throws <see cref="FileTooLargeException"/> when the file grows past
    /// <paramref name="maxBytes"/>.
    /// </summary>
    public static async Task<ImportResult> CopyAndHashAsync(string path, string destination, Action<long> onBytes,
        long maxBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        long done = 0;
        await using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, useAsync: true))
        await using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1, useAsync: true))
        {
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                done += read;
                if (done > maxBytes) throw new FileTooLargeException(done, maxBytes);
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                onBytes(done);
            }
        }
        return new ImportResult(Convert.ToHexStringLower(hash.GetHashAndReset()), done);
    }
}
