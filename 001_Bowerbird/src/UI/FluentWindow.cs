/*
 * The base of Bowerbird's ordinary windows (settings, onboarding, dialogs). Once the native handle
 * exists it follows the theme's dark mode, asks DWM for rounded corners and the Mica backdrop, and
 * paints the translucent or the solid surface token to match, and wears the plain or the gold bird.
 * BringToFront shows, restores and activates the window from the tray, where Windows would
 * otherwise leave it behind the app in front.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>A standard app window with the system look: dark-mode frame, rounded corners and
/// backdrop.</summary>
internal class FluentWindow : Window
{
    /// <summary>DWMSBT_MAINWINDOW: the Mica material of a main window.</summary>
    private const int MicaBackdrop = 2;

    public FluentWindow()
    {
        SetResourceReference(ForegroundProperty, "Brush.Text");
        SetResourceReference(FontFamilyProperty, "Font.Text");
        SetResourceReference(BackgroundProperty, "Brush.StripSolid");
        // The bird on the window follows the gold icon choice.
        Icon = BitmapFrame.Create(new Uri($"pack://application:,,,/Bowerbird;component/Assets/tray-{(AppIconChoice.Gold ? "gold" : "light")}.ico"));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowEffects.SetDarkMode(this, ThemeManager.IsDark);
        WindowEffects.RoundCorners(this);
        // ThemeManager.Apply sets the dark mode of every open window, and the surface brush is a
        // resource reference, so a theme change needs nothing more here.
        if (WindowEffects.TryApplyBackdrop(this, MicaBackdrop))
            SetResourceReference(BackgroundProperty, "Brush.StripWash");
    }

    /// <summary>Shows the window if hidden, restores it if minimized, and makes it the foreground
    /// window.</summary>
    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
    }
}
