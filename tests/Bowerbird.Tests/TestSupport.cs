/*
 * Shared helpers for the tests: a temporary folder that removes itself, a store in one, and a
 * stand-in image codec that reads PNG headers, so image captures run without the Windows codec.
 */
using System.Buffers.Binary;
using Bowerbird.Core;

namespace Bowerbird.Tests;

/// <summary>A fresh folder under the system temp folder, deleted on Dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("bowerbird-test-").FullName;

    public LocalStore NewStore(string name = "store") =>
        new(StoreLocation.InDirectory(System.IO.Path.Combine(Path, name)), "Test PC");

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Test stand-in for the platform codec: PNG only, size from the IHDR chunk, a fixed tiny preview.</summary>
public sealed class PngHeaderCodec : IImageCodec
{
    public byte[]? Thumbnail(byte[] data, int maxSide, double quality) => [0xFF, 0xD8, 0xFF, 0xD9];

    public (int Width, int Height) Size(byte[] data) =>
        ImageFormatExtensions.Sniff(data) == ImageFormat.Png
            ? (BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)))
            : throw new FormatException("not a PNG");

    public byte[] ToPng(byte[] data) => throw new FormatException("not an image");

    /// <summary>PNG signature and IHDR with the given size, followed by random bytes so each one hashes differently.</summary>
    public static byte[] Png(int width, int height, int extra = 64)
    {
        var png = new byte[33 + extra];
        byte[] head = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R'];
        head.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        Random.Shared.NextBytes(png.AsSpan(33));
        return png;
    }
}
