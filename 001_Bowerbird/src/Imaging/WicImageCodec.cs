/*
 * Reads and writes images through WPF's BitmapDecoder and BitmapEncoder, which are the Windows
 * Imaging Component: any format WIC has a decoder for can be read. Decoded images are frozen, so
 * any thread may use them. Thumbnails are JPEG previews flattened onto white, because JPEG has no
 * transparency.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bowerbird.Core;

namespace Bowerbird.Imaging;

/// <summary>The core's image reader on Windows, plus the decode and encode steps the clipboard
/// code uses.</summary>
internal sealed class WicImageCodec : IImageCodec
{
    public static WicImageCodec Shared { get; } = new();

    /// <summary>The first frame, fully loaded and frozen; throws when the bytes aren't a readable
    /// image.</summary>
    public static BitmapSource Decode(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>PNG or JPEG from the leading bytes; null for any other format.</summary>
    public static ImageFormat? Sniff(byte[] data) => ImageFormatExtensions.Sniff(data);

    public static byte[] EncodePng(BitmapSource image) => Encode(new PngBitmapEncoder(), image);

    public byte[]? Thumbnail(byte[] data, int maxSide, double quality)
    {
        try
        {
            var image = Decode(data);
            var scale = Math.Min(1.0, (double)maxSide / Math.Max(image.PixelWidth, image.PixelHeight));
            BitmapSource preview = scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image;
            // quality runs from 0 to 1; the encoder takes 1 to 100.
            var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp((int)Math.Round(quality * 100), 1, 100) };
            return Encode(encoder, OnWhite(preview));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public (int Width, int Height) Size(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        // Only the header is read for the size.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    public byte[] ToPng(byte[] data) => EncodePng(Decode(data));

    private static byte[] Encode(BitmapEncoder encoder, BitmapSource image)
    {
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Blends the pixels onto white, so transparent parts don't turn black in a JPEG.
    /// Premultiplied pixels make the blend colour + (255 − alpha).</summary>
    private static BitmapSource OnWhite(BitmapSource image)
    {
        var source = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight;
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);
        var flat = new byte[width * height * 3];
        for (int i = 0, j = 0; i < pixels.Length; i += 4, j += 3)
        {
            var clear = 255 - pixels[i + 3];
            flat[j] = (byte)Math.Min(255, pixels[i] + clear);
            flat[j + 1] = (byte)Math.Min(255, pixels[i + 1] + clear);
            flat[j + 2] = (byte)Math.Min(255, pixels[i + 2] + clear);
        }
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, flat, width * 3);
        result.Freeze();
        return result;
    }
}
