/*
 * Draws a QR code of a text (the sync code's join link) as a frozen black-on-white bitmap. QRCoder
 * computes the module matrix, quiet zone included; each module becomes a square block of pixels,
 * so the code stays sharp when the Image scales it.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Bowerbird.UI;

/// <summary>QR codes as WPF images.</summary>
internal static class QrCode
{
    /// <summary>Pixels per module side: a join link gives a bitmap of a few hundred pixels.</summary>
    private const int ModulePixels = 8;

    /// <summary>The QR code of <paramref name="text"/>, medium error correction.</summary>
    public static ImageSource Create(string text)
    {
        using var data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        int size = matrix.Count * ModulePixels;
        // One byte per pixel, 8-bit grey: 0 is a dark module, 255 a light one.
        var pixels = new byte[size * size];
        for (int y = 0; y < size; y++)
        {
            var row = matrix[y / ModulePixels];
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = row[x / ModulePixels] ? (byte)0 : (byte)255;
        }
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();
        return bitmap;
    }
}
