/*
 * Decoded card thumbnails, kept while a panel is on screen. A panel sets Scale to its monitor's
 * scale when it shows and calls Clear when it hides, so nothing decoded outlives the panel.
 * Thumbnails are decoded no wider than the card shows them at that scale, and frozen.
 */
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bowerbird.Core;

namespace Bowerbird.Imaging;

internal static class ImageCache
{
    /// <summary>Keyed by item id, thumbnail size in bytes (a thumbnail can arrive later) and target
    /// width in pixels.</summary>
    private static readonly ConcurrentDictionary<(string Id, int Bytes, int Width), BitmapSource?> Thumbnails = new();

    /// <summary>The scale of the monitor the shown panel is on, 1.0 at 96 DPI.</summary>
    public static double Scale { get; set; } = 1.0;

    /// <summary>Drops every decoded thumbnail.</summary>
    public static void Clear() => Thumbnails.Clear();

    /// <summary>
    /// The item's stored thumbnail, decoded no wider than <paramref name="widthDip"/>
    /// device-independent pixels at <see cref="Scale"/> (never enlarged). Null when the item has
    /// no thumbnail or it can't be read; a failed decode is not tried again until Clear.
    /// </summary>
    public static BitmapSource? Thumbnail(ClipItem item, double widthDip)
    {
        if (item.Thumbnail is not { Length: > 0 } data) return null;
        var width = Math.Max(1, (int)Math.Ceiling(widthDip * Scale));
        return Thumbnails.GetOrAdd((item.Id, data.Length, width), _ => Load(data, width));
    }

    private static BitmapSource? Load(byte[] data, int width)
    {
        try
        {
            var image = WicImageCodec.Decode(data);
            if (image.PixelWidth <= width) return image;
            var scale = (double)width / image.PixelWidth;
            var scaled = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            scaled.Freeze();
            return scaled;
        }
        catch (Exception e)
        {
            Log.Error($"thumbnail decode failed: {e.Message}");
            return null;
        }
    }
}
