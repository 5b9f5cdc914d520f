/*
 * Shows the selected card in one of four views: full text, an image, file details, or a message
 * panel for other kinds and for no selection. Show fills the metadata line on every call, then
 * redraws the body only when a key built from the id, hash and two flags changes. Images show the
 * card's thumbnail at once and decode the full image on a worker thread. A generation counter,
 * bumped by every redraw and clear, lets a late decode result be dropped. Attach supplies the
 * store for truncated text and wires Open and Reveal.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>
/// Preview of the selected card: the whole text, the image, or the file with its
/// Open and Reveal buttons.
/// </summary>
internal sealed partial class PreviewPane : UserControl
{
    /// <summary>
    /// Previewed text is rendering construct, so huge text is cut to this much.
    /// </summary>
    public const int MaxTextLength = 200_000;

    private LocalStore? _store;
    private CardViewModel? _card;

    private string? _shownKey;
    /// <summary>
    /// Decode result from a superseded selection is dropped, not set.
    /// </summary>
    private int _generation;

    public PreviewPane() { InitializeComponent(); Localizer.Apply(this); }

    public void Attach(LocalStore store, IStripActions actions)
    {
        _store = store;
        // The handlers read _card at click time, so they act on whatever is shown and do nothing
        // after Clear.
        OpenButton.Click += (_, _) => { if (_card is { } c) actions.OpenFile(c.Item); };
        RevealButton.Click += (_, _) => { if (_card is { } c) actions.RevealFile(c.Item); };
    }

    /// <summary>
    /// Renders card, or clears when null. Idempotent for the same item.
    /// </summary>
    public void Show(CardViewModel? card, DateTimeOffset now)
    {
        _card = card;
        if (card is null) { Clear(); return; }
        var item = card.Item;
        Meta.Text = RowText.Meta(item, now);
        MetaIcon.Source = card.AppIcon;
        MetaIcon.Visibility = card.AppIconVisibility;
        MetaGlyph.Text = card.SourceGlyph;
        MetaGlyph.Visibility = card.HeaderGlyphVisibility;
        FileStatus.Text = card.FileStatus ?? "";

        // The key holds exactly what the view shows: identity and the two flags
        // that change it.
        var key = $"{item.Id}:{item.Hash}:{item.ImageFilePath != null}:{item.IsTextTruncated}";
        // Example: reselecting the same item with the same hash and flags returns here, which
        // keeps the scroll position and the decoded image.
        if (key == _shownKey) return;
        _shownKey = key;
        _generation++;

        FullText.Visibility = ImagePart.Visibility = FilePart.Visibility = OtherPart.Visibility = Visibility.Collapsed;
        switch (item.Kind)
        {
            case ItemKind.Text: ShowText(item); break;
            case ItemKind.Image: ShowImage(card); break;
            case ItemKind.File: ShowFile(card); break;
            default:
                OtherPart.Visibility = Visibility.Visible;
                OtherGlyph.Text = "\uE9CE";
                OtherText.Text = L10n.S("Update Bowerbird to see this item.");
                break;
        }
    }

    /// <summary>
    /// No selection: shows the empty state.
    /// </summary>
    public void Clear()
    {
        _card = null;
        _shownKey = null;
        // Bumping the generation makes any decode still running drop its result.
        _generation++;
        FullText.Text = "";
        ImageView.Source = null;
        FileIcon.Source = null;
        FileThumb.Source = null;
        FullText.Visibility = ImagePart.Visibility = FilePart.Visibility = Visibility.Collapsed;
        OtherPart.Visibility = Visibility.Visible;
        OtherGlyph.Text = "\uE77F";
        OtherText.Text = L10n.S("Nothing selected");
        Meta.Text = "";
        MetaIcon.Visibility = MetaGlyph.Visibility = Visibility.Collapsed;
    }

    private void ShowText(ClipItem item)
    {
        // A truncated item holds only part of its text; read the whole text back
        // from the store.
        var text = item.Text ?? "";
        if (item.IsTextTruncated && _store is not null)
        {
            // If the store has no item or the read fails, the partial text is kept.
            try { text = _store.Item(item.Id)?.Text ?? text; }
            catch (Exception ex) { Log.Error("preview: reading the full text failed: " + ex.Message); }
        }

        // Example: a 250,000-character text keeps its first 200,000 characters, followed by a
        // blank line and an ellipsis.
        if (text.Length > MaxTextLength) text = string.Concat(text.AsSpan(0, MaxTextLength), "\n\n…");

        FullText.Text = text;
        FullText.ScrollToHome();
        FullText.Visibility = Visibility.Visible;
    }

    private void ShowImage(CardViewModel card)
    {
        ImagePart.Visibility = Visibility.Visible;
        // Thumbnail alone is showed right away; original is decoded behind.
        ImageView.Source = card.Thumbnail;
        ImageMissing.Visibility = card.Thumbnail is null ? Visibility.Visible : Visibility.Collapsed;

        var item = card.Item;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Decode to at most space the image has on screen; saved screenshot can otherwise be
        // full of size of monitor even though it shows it small.
        var width = (int)Math.Ceiling(Math.Max(ActualWidth, 400) * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(Math.Max(ActualHeight, 300) * dpi.DpiScaleY);
        // Captured now so the continuation can tell whether another Show or Clear has run in the
        // meantime.
        var generation = _generation;
        var path = item.ImageFilePath;
        var thumbnail = item.Thumbnail;

        // Off UI thread: from disk origin can be megapixels.
        _ = Task.Run(() => Decode(path, thumbnail, width, height))
            .ContinueWith(task =>
            {
                // Runs on the UI thread through the captured context; a null result leaves the
                // thumbnail in place.
                if (generation != _generation || task.Result is not { } bitmap) return;
                ImageView.Source = bitmap;
                ImageMissing.Visibility = Visibility.Collapsed;
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ShowFile(CardViewModel card)
    {
        FilePart.Visibility = Visibility.Visible;
        FileIcon.Source = card.FileIcon;
        FileThumb.Source = card.Thumbnail;
        FileThumbBox.Visibility = card.Thumbnail is null ? Visibility.Collapsed : Visibility.Visible;
        FileIcon.Visibility = card.Thumbnail is null ? Visibility.Visible : Visibility.Collapsed;
        FileName.Text = card.FileName;
        FileSize.Text = card.Item.File is { } file ? FileText.Size(file.Bytes) : "";
    }

    /// <summary>
    /// A deleted original falls back to thumbnail, like panel row.
    /// </summary>
    private static BitmapSource? Decode(string? path, byte[]? thumbnail, int width, int height)
    {
        try
        {
            // The original file is preferred; the stored thumbnail bytes are used only when there
            // is no path or the file no longer exists.
            if (path is not null && File.Exists(path))
                return Load(() => File.OpenRead(path), width, height);
            if (thumbnail is { Length: > 0 })
                return Load(() => new MemoryStream(thumbnail, writable: false), width, height);
        }
        catch (Exception ex) { Log.Error("preview: image decode failed: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Measured first, then decoded again to the target. Only shrinks, never
    /// enlarges, and keeps the aspect ratio.
    /// </summary>
    private static BitmapSource Load(Func<Stream> open, int width, int height)
    {
        int pixelWidth, pixelHeight;
        // The first pass reads only the header, so the stream is opened twice: once to measure and
        // once to decode.
        using (var stream = open())
        {
            var header = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0];
            pixelWidth = header.PixelWidth;
            pixelHeight = header.PixelHeight;
        }

        using var content = open();
        var original = new BitmapImage();
        original.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed when the
        // method returns.
        original.CacheOption = BitmapCacheOption.OnLoad;
        original.StreamSource = content;
        if (pixelWidth > 0 && pixelHeight > 0)
        {
            // The aspect ratios are compared by cross-multiplying, without division, and long
            // keeps the products from overflowing. Example: for 4000×1000 into 600×450, 4000·450 ≥
            // 1000·600, so width is the limit and the image decodes 600 wide, with the height
            // following the ratio.
            if ((long)pixelWidth * height >= (long)pixelHeight * width)
            {
                if (pixelWidth > width) original.DecodePixelWidth = width;
            }
            else if (pixelHeight > height) original.DecodePixelHeight = height;
        }
        original.EndInit();
        // Frozen so the bitmap created on the worker thread can be used on the UI thread.
        original.Freeze();
        return original;
    }

}
