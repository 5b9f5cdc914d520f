/*
 * Text forms of the core's vocabularies as the store and the wire spell them, and the rules for
 * file names, MIME types and file chunks. Unknown text reads as the safe default: an unknown kind
 * is Unsupported, an unknown plan is Free, an unknown image format is none.
 */
namespace Bowerbird.Core;

public static class GroupPlanValues
{
    /// <summary>"pro" is Pro; anything else, null included, is Free.</summary>
    public static GroupPlan Parse(string? wire) => wire == "pro" ? GroupPlan.Pro : GroupPlan.Free;

    public static string Wire(this GroupPlan plan) => plan == GroupPlan.Pro ? "pro" : "free";

    /// <summary>The plan's name as a person reads it.</summary>
    public static string Label(GroupPlan plan) => plan == GroupPlan.Pro ? L10n.S("Pro") : L10n.S("Free");
}

/// <summary>Stored and wire text of item kinds and image formats.</summary>
public static class ImageFormatExtensions
{
    public static string RawValue(this ItemKind kind) => kind switch
    {
        ItemKind.Text => "text",
        ItemKind.Image => "image",
        ItemKind.File => "file",
        _ => "unsupported",
    };

    public static ItemKind ParseItemKind(this string? raw) => raw switch
    {
        "text" => ItemKind.Text,
        "image" => ItemKind.Image,
        "file" => ItemKind.File,
        _ => ItemKind.Unsupported,
    };

    public static string RawValue(this ImageFormat format) => format == ImageFormat.Jpeg ? "jpeg" : "png";

    public static ImageFormat? ParseImageFormat(this string? raw) => raw switch
    {
        "png" => ImageFormat.Png,
        "jpeg" => ImageFormat.Jpeg,
        _ => null,
    };

    /// <summary>The file extension, without the dot.</summary>
    public static string FileExtension(this ImageFormat format) => format == ImageFormat.Jpeg ? "jpg" : "png";

    /// <summary>PNG or JPEG from the leading bytes; null for anything else.</summary>
    public static ImageFormat? Sniff(ReadOnlySpan<byte> data) =>
        data.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) ? ImageFormat.Png
        : data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]) ? ImageFormat.Jpeg
        : null;
}

/// <summary>How a file is cut into sealed chunks.</summary>
public static class FileChunks
{
    /// <summary>Whole chunks needed for the bytes; an empty file still travels as one (empty) chunk.</summary>
    public static int Count(long bytes, int chunkSize) => bytes <= 0 ? 1 : (int)((bytes + chunkSize - 1) / chunkSize);

    /// <summary>The associated data that binds a chunk to its item, place and count.</summary>
    public static string Aad(string itemId, int index, int chunks) => $"{itemId}:chunk:{index}/{chunks}";
}

public static class FileNames
{
    /// <summary>
    /// One safe path segment on every platform: separators, reserved and control characters
    /// become "_", trailing dots and spaces go, and a name left empty or all dots becomes "file".
    /// </summary>
    public static string Sanitize(string name)
    {
        var chars = name.Select(c => c < 32 || "\\/:*?\"<>|".Contains(c) ? '_' : c).ToArray();
        var safe = new string(chars).Trim().TrimEnd('.', ' ');
        return safe.Length == 0 || safe.All(c => c == '.') ? "file" : safe;
    }

    /// <summary>The name in the folder, or "name (2).ext", "name (3).ext"… while that exists.</summary>
    public static string UniquePath(string folder, string name, Func<string, bool> exists)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}){extension}");
        return path;
    }
}

public static class MimeTypes
{
    static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".bmp"] = "image/bmp", [".webp"] = "image/webp", [".heic"] = "image/heic", [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff", [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon",
        [".txt"] = "text/plain", [".csv"] = "text/csv", [".html"] = "text/html", [".htm"] = "text/html",
        [".json"] = "application/json", [".xml"] = "application/xml", [".pdf"] = "application/pdf",
        [".zip"] = "application/zip", [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime", [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
    };

    public static string ForFileName(string name) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(name)) ?? "application/octet-stream";

    public static bool IsImage(string mime) => mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
}
