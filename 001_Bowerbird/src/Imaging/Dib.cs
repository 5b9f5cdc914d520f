/*
 * Converts between images and the clipboard's CF_DIB format, a device-independent bitmap: a
 * BITMAPINFOHEADER (or a larger header), an optional colour table or bit masks, then the pixel
 * rows. FromImage writes 32-bit rows bottom-up; ToBmpFile puts the 14-byte file header in front of
 * a DIB so the bitmap decoder can read it as a .bmp file.
 */
using System.Buffers.Binary;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bowerbird.Imaging;

internal static class Dib
{
    private const int InfoHeaderSize = 40;
    private const int FileHeaderSize = 14;
    private const uint BI_RGB = 0;
    private const uint BI_BITFIELDS = 3;

    /// <summary>The image as CF_DIB bytes: 32 bits per pixel, BI_RGB, rows bottom-up. Null when the
    /// image is too large for one block.</summary>
    public static byte[]? FromImage(BitmapSource image)
    {
        var source = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight;
        long stride = width * 4L;
        if (stride * height > int.MaxValue - InfoHeaderSize) return null;

        var dib = new byte[InfoHeaderSize + stride * height];
        var header = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(header[0..], InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], width);
        // A positive height means the rows run bottom-up.
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], height);
        BinaryPrimitives.WriteUInt16LittleEndian(header[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..], 32);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], BI_RGB);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], (uint)(stride * height));

        var rows = new byte[stride * height];
        source.CopyPixels(rows, (int)stride, 0);
        for (var y = 0; y < height; y++)
            Array.Copy(rows, y * stride, dib, InfoHeaderSize + (height - 1 - y) * stride, stride);
        return dib;
    }

    /// <summary>
    /// The DIB as the bytes of a .bmp file. Null when the header is cut short or claims more
    /// colour table than the block holds.
    /// </summary>
    public static byte[]? ToBmpFile(byte[] dib)
    {
        if (dib.Length < InfoHeaderSize) return null;
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        if (headerSize < InfoHeaderSize || headerSize > dib.Length) return null;
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(16));
        var colorsUsed = BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(32));

        // With the plain 40-byte header, BI_BITFIELDS puts three DWORD masks after it; larger
        // headers hold the masks inside.
        long masks = headerSize == InfoHeaderSize && compression == BI_BITFIELDS ? 12 : 0;
        // Up to 8 bits per pixel a colour table follows, full size unless biClrUsed says otherwise.
        long colors = colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1L << bitCount : 0;
        var pixelsAt = headerSize + masks + colors * 4;
        if (pixelsAt > dib.Length) return null;

        var file = new byte[FileHeaderSize + dib.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), (int)(FileHeaderSize + pixelsAt));
        dib.CopyTo(file, FileHeaderSize);
        return file;
    }
}
