/*
 * The source apps' badges: an icon and a colour per app id. Remember extracts the icon of a
 * capture's executable once per app and takes the colour from the icon's pixels with HeaderTint.
 * Badge hands the pair out for a capture, falling back to the badges the store keeps, which also
 * arrive with items from other devices. PendingLooks makes the one-time guess at the icons of app
 * ids the store still awaits looks for, and Icon decodes a badge for the cards.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bowerbird.Core;
using Bowerbird.Logic;
using Bowerbird.Win32;

namespace Bowerbird.Imaging;

/// <summary>Safe to use from any thread: captures use it on the pool, cards on the UI thread.</summary>
internal sealed class AppIconCache
{
    /// <summary>The icon's side in pixels: a 16-unit card icon at 200 %.</summary>
    private const int IconSize = 32;
    private const int SmallIconSize = 16;

    private readonly LocalStore _store;
    /// <summary>Badges extracted on this machine by app id; null where extraction failed, so it
    /// isn't tried again.</summary>
    private readonly ConcurrentDictionary<string, AppBadge?> _extracted = new();
    private readonly ConcurrentDictionary<string, CardIcon> _icons = new();

    public AppIconCache(LocalStore store) => _store = store;

    /// <summary>Extracts the app's badge from its executable, once per app id.</summary>
    public void Remember(SourceAppInfo app) => _extracted.GetOrAdd(app.Id, Extract);

    /// <summary>The badge of an app id: the one extracted here, else the one the store keeps;
    /// null for no id or no badge.</summary>
    public AppBadge? Badge(string? appId)
    {
        if (appId is null) return null;
        return _extracted.TryGetValue(appId, out var badge) && badge is not null ? badge : _store.BadgeFor(appId);
    }

    /// <summary>
    /// The looks to send with a capture from <paramref name="appId"/>: badges for the other app ids
    /// still awaiting looks that no badge is known for, where the id is an executable on this
    /// machine. Sent lists every id asked about, found or not: each gets one attempt. Looks is
    /// null when nothing was found.
    /// </summary>
    public (IReadOnlyDictionary<string, AppBadge>? Looks, IEnumerable<string> Sent) PendingLooks(string? appId)
    {
        var awaiting = _store.AppIdsAwaitingLooks().Where(id => id != appId).ToList();
        var looks = new Dictionary<string, AppBadge>();
        foreach (var id in awaiting)
        {
            // Ids from other systems, such as bundle ids, are no path here and get no guess.
            if (_store.BadgeFor(id) is null && Path.IsPathFullyQualified(id)
                && _extracted.GetOrAdd(id, Extract) is { } badge)
                looks[id] = badge;
        }
        return (looks.Count > 0 ? looks : null, awaiting);
    }

    /// <summary>The icon of the item's source app for its card, decoded and frozen, with the
    /// badge's colour; null when the app id has no badge yet. Found icons are kept; a missing one is
    /// looked up again next time, as a badge may arrive with a later item.</summary>
    public CardIcon? Icon(ClipItem item)
    {
        if (item.AppId is not { } appId) return null;
        if (_icons.TryGetValue(appId, out var icon)) return icon;
        if (Badge(appId) is not { } badge) return null;
        try
        {
            var rgb = Convert.FromHexString(badge.Color.AsSpan(1));
            icon = new CardIcon(WicImageCodec.Decode(badge.Icon), new HeaderTint(rgb[0], rgb[1], rgb[2]));
        }
        catch (Exception e)
        {
            Log.Error($"app icon decode failed: {e.Message}");
            return null;
        }
        return _icons.GetOrAdd(appId, icon);
    }

    /// <summary>The executable's first icon as PNG, with the header colour its pixels give; null
    /// when the file has no icon.</summary>
    private static AppBadge? Extract(string path)
    {
        if (Native.SHDefExtractIcon(path, 0, 0, out var large, out var small,
                IconSize | (SmallIconSize << 16)) != Native.S_OK || large == nint.Zero)
            return null;
        try
        {
            var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(large, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // HeaderTint reads premultiplied BGRA.
            var pixels = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
            int width = pixels.PixelWidth, height = pixels.PixelHeight;
            var bgra = new byte[width * height * 4];
            pixels.CopyPixels(bgra, width * 4, 0);
            var tint = HeaderTint.FromIconPixels(bgra, width, height);
            return AppBadge.Create(WicImageCodec.EncodePng(image), $"#{tint.R:X2}{tint.G:X2}{tint.B:X2}");
        }
        catch (Exception e)
        {
            Log.Error($"app icon extraction failed: {e.Message}");
            return null;
        }
        finally
        {
            Native.DestroyIcon(large);
            if (small != nint.Zero) Native.DestroyIcon(small);
        }
    }
}

/// <summary>A card's app icon and the header colour its badge carries.</summary>
internal sealed record CardIcon(ImageSource Image, HeaderTint Tint);
