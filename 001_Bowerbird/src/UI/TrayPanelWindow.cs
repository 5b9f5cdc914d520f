/*
 * Hosts the tray panel and the side shelf: one window type, two placements. The tray panel opens
 * next to the tray icon, on the side of the taskbar that faces the work area, or in the corner of
 * the work area when the icon can't be found (for example when it sits in the overflow). The shelf
 * has no anchor and runs the full height of the work area at its right edge. Both paste on click;
 * a right click outside the cards opens the menu the owner builds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bowerbird.Imaging;
using Bowerbird.Logic;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// The compact history panel at the tray icon, or, with <c>shelf</c>, along the screen edge.
/// </summary>
internal sealed partial class TrayPanelWindow : InkPanelWindow
{
    /// <summary>Panel size in device-independent units; Place scales them to the monitor.</summary>
    private const double PanelWidth = 380, PanelHeight = 560, Gap = 12;

    private readonly Func<PixelRect?> _anchor;
    private readonly Func<ContextMenu> _menu;
    private readonly bool _shelf;

    /// <param name="anchor">The tray icon's rectangle in pixels, or null when it isn't known.</param>
    /// <param name="menu">Builds the right-click menu each time it opens.</param>
    /// <param name="shelf">Placed as the side shelf instead of at the tray icon.</param>
    public TrayPanelWindow(StripModel model, AppModel app, AppIconCache icons, IStripActions actions,
        Func<PixelRect?> anchor, Func<ContextMenu> menu, bool shelf)
    {
        _anchor = anchor;
        _menu = menu;
        _shelf = shelf;
        // The named parts passed to Initialize are created here.
        InitializeComponent();
        Localizer.Apply(this);
        Initialize(model, app, icons, actions, PanelKind.Tray, new InkPanelParts(
            Rows, Search, TabAll, TabPinned, TabImages, TabFiles,
            Empty, EmptyGlyph, EmptyTitle, EmptySubtitle,
            DropHint, DropHintCaption));
        // Card right-clicks are handled by the behavior first and never get here.
        MouseRightButtonUp += OnRightClick;
    }

    protected override (PixelRect Rect, double Scale) Place()
    {
        var monitor = Screens.CursorMonitor();
        var work = monitor.Work;
        var scale = monitor.Scale;
        int width = (int)Math.Round(PanelWidth * scale);
        int gap = (int)Math.Round(Gap * scale);

        if (_shelf)
            return (new PixelRect(work.Right - width, work.Top, work.Right, work.Bottom), scale);

        int height = Math.Min((int)Math.Round(PanelHeight * scale), work.Height - 2 * gap);
        // Without the icon: the corner above the usual tray position.
        int x = work.Right - gap - width, y = work.Bottom - gap - height;
        if (_anchor() is { } icon)
        {
            // Centred on the icon, on the work-area side of the taskbar.
            x = (icon.Left + icon.Right - width) / 2;
            y = icon.Top - gap - height;                                    // taskbar at the bottom
            if (icon.Bottom <= work.Top) y = icon.Bottom + gap;             // at the top
            else if (icon.Left >= work.Right || icon.Right <= work.Left)    // at a side
            {
                x = icon.Left >= work.Right ? icon.Left - gap - width : icon.Right + gap;
                y = (icon.Top + icon.Bottom - height) / 2;
            }
            // Kept inside the work area.
            x = Math.Max(work.Left + gap, Math.Min(x, work.Right - gap - width));
            y = Math.Max(work.Top + gap, Math.Min(y, work.Bottom - gap - height));
        }
        return (new PixelRect(x, y, x + width, y + height), scale);
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        // The search box keeps its own edit menu.
        if (e.OriginalSource is Visual source && (source == Search || Search.IsAncestorOf(source))) return;
        var menu = _menu();
        menu.PlacementTarget = this;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
        e.Handled = true;
    }
}
