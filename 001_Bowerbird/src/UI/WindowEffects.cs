/*
 * Wraps DWM window attributes for the dark-mode frame, rounded corners and the system backdrop
 * material. Every call needs the native handle, so before a window's source is initialized they
 * return without effect, and TryApplyBackdrop returns false. StripWindow calls them from
 * OnSourceInitialized and uses the backdrop result to choose between a translucent brush and an
 * opaque one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Bowerbird.Imaging;
using Bowerbird.Win32;

namespace Bowerbird.UI;

/// <summary>
/// System backdrop on Windows 11, with a solid-surface fallback. The window
/// must render with a transparent composition background so the material can
/// show through; when the backdrop can't be applied the caller draws an
/// opaque surface instead.
/// </summary>
internal static class WindowEffects
{
    /// <summary>
    /// On builds below 22621 the backdrop is never attempted.
    /// </summary>
    public static bool BackdropSupported => Environment.OSVersion.Version.Build >= 22621;

    public static void SetDarkMode(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        int value = dark ? 1 : 0;
        Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
    }

    public static void RoundCorners(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        int pref = Native.DWMWCP_ROUND;
        Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
    }

    /// <summary>
    /// Apply a system backdrop. Returns false when the OS won't do it or it is
    /// disabled — callers fall back to a solid brush resource.
    /// </summary>
    public static bool TryApplyBackdrop(Window window, int backdropType)
    {
        if (!BackdropSupported) return false;
        // Setting BOWERBIRD_NO_BACKDROP to 1 forces the solid fallback.
        if (Environment.GetEnvironmentVariable("BOWERBIRD_NO_BACKDROP") == "1") return false;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return false;
        try
        {
            // The composition background must stay transparent for the
            // backdrop to show through.
            HwndSource.FromHwnd(hwnd)!.CompositionTarget.BackgroundColor = Colors.Transparent;
            // Margins of −1 extend the frame over the whole client area, so the material fills the
            // window.
            var margins = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            Native.DwmExtendFrameIntoClientArea(hwnd, ref margins);
            int type = backdropType;

            // Only an S_OK result counts as success; any other HRESULT returns false without
            // throwing.
            return Native.DwmSetWindowAttribute(
                hwnd, Native.DWMWA_SYSTEMBACKDROP_TYPE,
                ref type, sizeof(int)) == Native.S_OK;
        }
        catch (Exception e)
        {
            Log.Error($"backdrop failed: {e.Message}");
            return false;
        }
    }
}
