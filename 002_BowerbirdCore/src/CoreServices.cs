/*
 * The seams a host fills in: where the sync code is kept, how it is protected at rest, how images
 * are read, and the table of translated strings. Every user-facing string of the core goes
 * through L10n, which falls back to the English text when the table has no entry.
 */
using System.Globalization;

namespace Bowerbird.Core;

/// <summary>Keeps the current and the retired sync code (after a rotation).</summary>
public interface ISyncCodeStorage
{
    SyncCode? LoadCode();
    void SaveCode(SyncCode code);
    void DeleteCode();
    SyncCode? LoadRetiredCode();
    void SaveRetiredCode(SyncCode code);
    void DeleteRetiredCode();
}

/// <summary>Encrypts secrets at rest with the platform's protected store.</summary>
public interface IDataProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

/// <summary>The platform's image reader, for sizes, previews and a PNG form of other formats.</summary>
public interface IImageCodec
{
    /// <summary>A JPEG preview no longer than <paramref name="maxSide"/> on either side; null when the bytes aren't a readable image.</summary>
    byte[]? Thumbnail(byte[] data, int maxSide, double quality);

    /// <summary>The pixel size; throws when the bytes aren't a readable image.</summary>
    (int Width, int Height) Size(byte[] data);

    /// <summary>The image re-encoded as PNG; throws when the bytes aren't a readable image.</summary>
    byte[] ToPng(byte[] data);
}

/// <summary>Translated strings, keyed by their English text.</summary>
public static class L10n
{
    /// <summary>English text → translation. Empty means English throughout.</summary>
    public static IReadOnlyDictionary<string, string> Table { get; set; } = new Dictionary<string, string>();

    public static string S(string english) => Table.TryGetValue(english, out var text) ? text : english;

    /// <summary>The translated format with its arguments filled in.</summary>
    public static string F(string format, params object?[] args) => string.Format(CultureInfo.CurrentCulture, S(format), args);
}
