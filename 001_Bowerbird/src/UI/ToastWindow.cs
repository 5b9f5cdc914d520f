/*
 * Shows one short message with a glyph in a pill near the bottom centre of the monitor under the
 * cursor, then fades it out. A single instance is reused: each Show replaces the text, cancels any
 * running fade and restarts the timer with its own duration, and the timer's tick calls Dismiss.
 * The optional tag lets a caller dismiss its own toast early without hiding a newer one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// Transient feedback pill — "Copied"/"Pasted"/"Pinned". A borderless topmost
/// tool window that never takes focus, so it doesn't steal the foreground from
/// the target app.
/// </summary>
internal sealed class ToastWindow : Window
{
    private readonly TextBlock _glyph;
    private readonly TextBlock _text;
    private readonly Border _pill;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Tag of the toast on screen; only a Dismiss with this same tag, or with no tag, takes effect.
    /// </summary>
    private string? _tag;

    public ToastWindow()
    {
        WindowStyle = WindowStyle.None;
        // Layered transparency lets the rounded pill and its shadow show without a rectangular
        // frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Focusable = false;
        UseLayoutRounding = true;

        _glyph = new TextBlock { FontSize = 15, Margin = new Thickness(0, 0, 10, 0) };
        _glyph.SetResourceReference(FrameworkElement.StyleProperty, "Text.Icon");
        _glyph.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
        _text = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _text.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Text");
        _text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_glyph);
        row.Children.Add(_text);
        _pill = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(18, 10, 20, 11),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(16), // room for the drop shadow
            Child = row,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Direction = 270, Opacity = 0.25 },
        };
        _pill.SetResourceReference(Border.BackgroundProperty, "Brush.Toast");
        _pill.SetResourceReference(Border.BorderBrushProperty, "Brush.ToastStroke");
        Content = _pill;

        // Default interval only; every Show overwrites it.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Dismiss();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        int ex = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
        // WS_EX_NOACTIVATE keeps the toast from being activated by clicks, and WS_EX_TOOLWINDOW
        // keeps it off the taskbar and out of Alt+Tab.
        Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE,
            ex | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
    }

    public void Show(string text, string glyph, TimeSpan duration, int aboveStrip = 0, string? tag = null)
    {
        _tag = tag;
        _text.Text = text;
        _glyph.Text = glyph;
        _timer.Stop();
        _timer.Interval = duration; // each toast sets its own display time

        // Removing the animation lets the local Opacity value apply again, so a toast caught
        // mid-fade reappears at full opacity.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;

        // The window is shown before it is measured: UpdateLayout then sizes it to the new text,
        // and GetWindowRect reads that size in pixels.
        if (!IsVisible) Show();
        UpdateLayout();

        var monitor = Screens.UnderCursor();
        var hwnd = new WindowInteropHelper(this).Handle;
        Native.GetWindowRect(hwnd, out var rect);

        // Example: a work area 1920 wide starting at 0 with bottom 1040, a 200×60 toast at scale
        // 1.5 and aboveStrip 0 give x = 860 and y = 1040 − 60 − 12 = 968.
        int x = monitor.Work.Left + (monitor.Work.Width - rect.Width) / 2;
        // aboveStrip is subtracted in pixels, raising the toast by that much above the bottom of
        // the work area.
        int y = monitor.Work.Bottom - aboveStrip - rect.Height
                - (int)(8 * monitor.Scale);
        // SWP_NOSIZE keeps the measured size, so only the position changes.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOACTIVATE | Native.SWP_NOSIZE);

        _timer.Start();
    }

    /// <summary>
    /// Fade out. A tagged dismiss no-ops unless that toast is still the one on
    /// screen, so a finished confirm can't take down a toast that replaced
    /// it — the plain timer calls are untagged and always apply.
    /// </summary>
    public void Dismiss(string? tag = null)
    {
        if (tag != null && tag != _tag) return;
        _timer.Stop();
        // A toast that is already hidden only has its timer stopped.
        if (!IsVisible) return;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(
            0, TimeSpan.FromMilliseconds(180));
        // The Opacity check keeps a fade that a later Show cut off from hiding the new toast.
        fade.Completed += (_, _) => { if (Opacity == 0) Hide(); };
        BeginAnimation(OpacityProperty, fade);
    }
}
