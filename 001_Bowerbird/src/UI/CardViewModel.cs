/*
 * One card or row per history item, as the strip's CardTemplate and the panels' RowTemplate bind
 * it and as the search preview reads it. Texts come from the Logic helpers: the preview and meta
 * line from RowText, the spoken name from CardText, the age from RelativeTime. The header shows
 * the source app's icon from the AppIconCache, or a device or kind glyph when there is none, over
 * a HeaderTint: the icon's own colour, the remote colour for clips from another device, else the
 * neutral one. Thumbnails come decoded from the shared ImageCache at the shown monitor's scale.
 * Tick moves the clock the relative texts read, and the panel's setters raise the change of
 * whatever depends on them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bowerbird.Core;
using Bowerbird.Imaging;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>
/// What a card or row shows for one item. <see cref="Update"/> swaps in a fresh copy of the same
/// item; the panel sets the list state (index, selection, shortcuts, transfer) directly.
/// </summary>
internal sealed class CardViewModel : INotifyPropertyChanged
{
    /// <summary>Width of the card's thumbnail area in device-independent units; the strip card is
    /// 232 wide, less its border.</summary>
    private const double ThumbnailWidth = 228;

    /// <summary>Only Ctrl+1 to Ctrl+9 paste by number, so only the first nine cards get a badge.</summary>
    private const int ShortcutCount = 9;

    private static readonly Brush DarkText = Frozen(Color.FromRgb(0x1B, 0x1E, 0x33));
    private static readonly Brush LightText = Frozen(Colors.White);

    /// <summary>The document glyph as an image, for file previews without a thumbnail.</summary>
    private static readonly ImageSource DocumentIcon = GlyphImage("\uE8A5");

    private readonly AppIconCache _icons;
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    private ImageSource? _appIcon;
    private HeaderTint _tint = HeaderTint.Neutral;
    private Brush _headerBrush = Brushes.Transparent;

    private bool _showsShortcut, _syncConfigured, _isLocked, _isSelected;
    private TransferProgress? _transfer;
    private int _index;

    public event PropertyChangedEventHandler? PropertyChanged;

    public CardViewModel(ClipItem item, AppIconCache icons)
    {
        Item = item;
        _icons = icons;
        LoadIcon();
    }

    public string Id => Item.Id;

    /// <summary>The item as last listed; replaced by <see cref="Update"/>.</summary>
    public ClipItem Item { get; private set; }

    public bool IsFile => Item.Kind == ItemKind.File;

    /// <summary>While Ctrl is held, the first nine cards show their number instead of their age.</summary>
    public bool ShowsShortcut
    {
        get => _showsShortcut;
        set { if (Set(ref _showsShortcut, value)) RaiseShortcut(); }
    }

    /// <summary>A file waiting to upload says so only when there is a history to upload it to.</summary>
    public bool SyncConfigured
    {
        get => _syncConfigured;
        set { if (Set(ref _syncConfigured, value)) RaiseFileStatus(); }
    }

    /// <summary>The engine's progress for this file, or null when nothing moves.</summary>
    public TransferProgress? Transfer
    {
        get => _transfer;
        set { if (Set(ref _transfer, value)) RaiseFileStatus(); }
    }

    /// <summary>The card's position in the list, which gives its shortcut number.</summary>
    public int Index
    {
        get => _index;
        set { if (Set(ref _index, value)) RaiseShortcut(); }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set { if (Set(ref _isLocked, value)) Raise(nameof(LockVisibility)); }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    // ---- texts ---------------------------------------------------------------------------

    public string AutomationName => CardText.AutomationName(Item, _now);

    /// <summary>The single-line preview: the text, the file name or the image size.</summary>
    public string Preview => RowText.Preview(Item);

    /// <summary>The app or device the clip came from.</summary>
    public string Source => RowText.Source(Item);

    /// <summary>Source, age and detail joined, under a row's preview.</summary>
    public string Meta => RowText.Meta(Item, _now);

    public string Age => RelativeTime.Format(Item.SortAt, _now);

    /// <summary>The character count, pixel size or file size.</summary>
    public string Detail => ItemText.Detail(Item) ?? "";

    public string Shortcut => (Index + 1).ToString(CultureInfo.InvariantCulture);

    public Visibility ShortcutVisibility => Show(ShowsShortcut && Index < ShortcutCount);

    /// <summary>The age gives way to the shortcut number in the same corner.</summary>
    public Visibility AgeVisibility => Show(!(ShowsShortcut && Index < ShortcutCount));

    public Visibility PinVisibility => Show(Item.Pinned);

    public Visibility LockVisibility => Show(IsLocked);

    /// <summary>A file's transfer state, or null when there is nothing to report.</summary>
    public string? FileStatus
    {
        get
        {
            if (Transfer is { } t)
            {
                if (t.Message is { } message) return message;
                var percent = (int)Math.Round(t.Fraction * 100);
                return t.Phase switch
                {
                    TransferPhase.Waiting => t.Direction == TransferDirection.Upload
                        ? L10n.S("Waiting to upload") : L10n.S("Waiting to download"),
                    TransferPhase.Preparing => L10n.F("Preparing… {0}%", percent),
                    _ => t.Direction == TransferDirection.Upload
                        ? L10n.F("Uploading… {0}%", percent) : L10n.F("Downloading… {0}%", percent),
                };
            }
            // A local file not yet acknowledged by the server waits for the upload pass.
            if (IsFile && SyncConfigured && !Item.IsRemote && Item.SyncState == SyncState.PendingCreate)
                return L10n.S("Waiting to upload");
            return null;
        }
    }

    public Visibility FileStatusVisibility => Show(FileStatus is not null);

    public string FileName => Item.File?.Name ?? "";

    /// <summary>A file card with a thumbnail names the file under it.</summary>
    public Visibility FileNameVisibility => Show(IsFile && Thumbnail is not null);

    // ---- header --------------------------------------------------------------------------

    /// <summary>The source app's icon, when the cache has one.</summary>
    public ImageSource? AppIcon => _appIcon;

    public Visibility AppIconVisibility => Show(_appIcon is not null);

    /// <summary>Stands in for a missing app icon: the device for a remote clip, else the kind.</summary>
    public string SourceGlyph => Item.IsRemote
        ? Glyphs.ForDevice(DeviceKinds.For(Item.Platform, Item.Device))
        : Item.Kind switch
        {
            ItemKind.Image => "\uEB9F",
            ItemKind.File => "\uE8A5",
            _ => "\uE77F",
        };

    public Visibility HeaderGlyphVisibility => Show(_appIcon is null);

    public Brush HeaderBrush => _headerBrush;

    /// <summary>Text and glyphs on the header, readable over its tint.</summary>
    public Brush HeaderForeground => _tint.UsesDarkText ? DarkText : LightText;

    // ---- body ----------------------------------------------------------------------------

    /// <summary>The item's stored thumbnail from the shared cache, decoded at the current monitor
    /// scale; null when the item has none.</summary>
    public ImageSource? Thumbnail => ImageCache.Thumbnail(Item, ThumbnailWidth);

    public Visibility ThumbnailVisibility => Show(Thumbnail is not null);

    /// <summary>The text preview shows where there is no thumbnail.</summary>
    public Visibility PreviewVisibility => Show(Thumbnail is null);

    /// <summary>The file's icon for the preview when it has no thumbnail.</summary>
    public ImageSource? FileIcon => IsFile ? DocumentIcon : null;

    // ---- changes -------------------------------------------------------------------------

    /// <summary>The name a list item reads out; WPF takes it from here.</summary>
    public override string ToString() => AutomationName;

    /// <summary>Takes a fresh copy of the same item.</summary>
    public void Update(ClipItem item)
    {
        if (ReferenceEquals(item, Item)) return;
        Item = item;
        LoadIcon();
        // An empty name tells WPF every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Moves the clock the relative times read.</summary>
    public void Tick(DateTimeOffset now)
    {
        _now = now;
        Raise(nameof(Age));
        Raise(nameof(Meta));
        Raise(nameof(AutomationName));
    }

    private void LoadIcon()
    {
        var icon = _icons.Icon(Item);
        if (icon is not null && ReferenceEquals(icon.Image, _appIcon)) return;
        _appIcon = icon?.Image;
        _tint = icon?.Tint ?? (Item.IsRemote ? HeaderTint.Remote : HeaderTint.Neutral);
        _headerBrush = Frozen(Color.FromRgb(_tint.R, _tint.G, _tint.B));
    }

    private void RaiseShortcut()
    {
        Raise(nameof(Shortcut));
        Raise(nameof(ShortcutVisibility));
        Raise(nameof(AgeVisibility));
    }

    private void RaiseFileStatus()
    {
        Raise(nameof(FileStatus));
        Raise(nameof(FileStatusVisibility));
    }

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static ImageSource GlyphImage(string glyph)
    {
        var text = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontStyles.Normal,
                FontWeights.Normal, FontStretches.Normal),
            48, Brushes.Gray, 1.0);
        // Gray reads on both the light and the dark preview.
        var image = new DrawingImage(new GeometryDrawing(Brushes.Gray, null, text.BuildGeometry(new Point(0, 0))));
        image.Freeze();
        return image;
    }
}
