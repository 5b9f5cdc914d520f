/*
 * Finds the monitor under the mouse cursor, with its bounds and work area in physical pixels and
 * its scale from the monitor's effective DPI, and saves screenshots as PNG files for the test
 * links: a screen rectangle copied through GDI, or the rectangle a window covers.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Bowerbird.Imaging;
using Bowerbird.Logic;

namespace Bowerbird.Win32;

/// <summary>A monitor: its whole area and its work area (without the taskbar) in physical
/// pixels, and its scale, 1.0 at 96 DPI.</summary>
internal sealed record ScreenArea(Native.RECT Bounds, Native.RECT Work, double Scale);

internal static class Screens
{
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;

    /// <summary>The monitor under the cursor, or the nearest one when the cursor is between
    /// monitors.</summary>
    public static ScreenArea UnderCursor()
    {
        Native.GetCursorPos(out var point);
        var monitor = Native.MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST);
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfo(monitor, ref info);
        // A failed DPI query leaves the scale at 1.
        var scale = Native.GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpi, out _) == Native.S_OK && dpi > 0
            ? dpi / 96.0 : 1.0;
        return new ScreenArea(info.rcMonitor, info.rcWork, scale);
    }

    /// <summary>The monitor under the cursor in the form panel placement takes.</summary>
    public static MonitorArea CursorMonitor()
    {
        var area = UnderCursor();
        var work = area.Work;
        return new MonitorArea(new PixelRect(work.Left, work.Top, work.Right, work.Bottom), area.Scale);
    }

    /// <summary>Saves the screen pixels of a rectangle (physical pixels) as a PNG file, creating
    /// its folder if needed.</summary>
    public static void CaptureRect(int x, int y, int width, int height, string path)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("empty capture rectangle");
        var screen = Native.GetDC(nint.Zero);
        var memory = Native.CreateCompatibleDC(screen);
        var bitmap = Native.CreateCompatibleBitmap(screen, width, height);
        var old = Native.SelectObject(memory, bitmap);
        try
        {
            // CAPTUREBLT includes layered windows such as the translucent panels and the toast.
            Native.BitBlt(memory, 0, 0, width, height, screen, x, y, SRCCOPY | CAPTUREBLT);
            var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmap, nint.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } folder) Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, WicImageCodec.EncodePng(image));
        }
        finally
        {
            Native.SelectObject(memory, old);
            Native.DeleteObject(bitmap);
            Native.DeleteDC(memory);
            Native.ReleaseDC(nint.Zero, screen);
        }
    }

    /// <summary>Saves what is on screen where the window is, grown by
    /// <paramref name="margin"/> pixels on every side.</summary>
    public static void CaptureWindow(Window window, string path, int margin)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // The DWM frame bounds leave out the invisible resize borders GetWindowRect counts.
        if (Native.DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var rect,
                Marshal.SizeOf<Native.RECT>()) != Native.S_OK)
            Native.GetWindowRect(hwnd, out rect);
        CaptureRect(rect.Left - margin, rect.Top - margin,
            rect.Width + 2 * margin, rect.Height + 2 * margin, path);
    }
}
