/*
 * The base of Bowerbird's ordinary windows (settings, onboarding, dialogs). Once the native handle
 * exists it follows the theme's dark mode, asks DWM for rounded corners and the Mica backdrop, and
 * paints the translucent or the solid surface token to match; a theme change repaints it.
 * BringToFront shows, restores and activates the window from the tray, where Windows would
 * otherwise leave it behind the app in front.
 */
using System.Windows;
using System.Windows.Interop;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>A standard app window with the system look: dark-mode frame, rounded corners and
/// backdrop.</summary>
internal class FluentWindow : Window
{
    /// <summary>DWMSBT_MAINWINDOW: the Mica material of a main window.</summary>
    private const int MicaBackdrop = 2;

    /// <summary>Whether the backdrop took effect, which picks the surface brush.</summary>
    private bool _backdrop;

    public FluentWindow()
    {
        SetResourceReference(ForegroundProperty, "Brush.Text");
        SetResourceReference(FontFamilyProperty, "Font.Text");
        SetResourceReference(BackgroundProperty, "Brush.StripSolid");
        ThemeManager.Changed += OnThemeChanged;
        // The theme event is static: a closed window must leave it.
        Closed += (_, _) => ThemeManager.Changed -= OnThemeChanged;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowEffects.SetDarkMode(this, ThemeManager.IsDark);
        WindowEffects.RoundCorners(this);
        _backdrop = WindowEffects.TryApplyBackdrop(this, MicaBackdrop);
        ApplyBackground();
    }

    private void OnThemeChanged()
    {
        WindowEffects.SetDarkMode(this, ThemeManager.IsDark);
        ApplyBackground();
    }

    private void ApplyBackground() =>
        SetResourceReference(BackgroundProperty, _backdrop ? "Brush.StripWash" : "Brush.StripSolid");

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
