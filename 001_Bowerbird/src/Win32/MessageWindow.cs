/*
 * Creates a hidden, zero-size window through WPF's HwndSource and turns the Win32 messages it
 * receives into plain .NET events. The constructor hooks WndProc and registers for session
 * notices, and WndProc raises the event that matches each message. Dispose removes the session
 * registration while the handle still exists, then unhooks and destroys the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Bowerbird.Win32;

/// <summary>
/// The one window a headless app needs: it owns the message queue, so the
/// clipboard listener, the hotkey, the tray callback, theme changes and
/// resume notices all arrive here together. Events run on the UI thread.
/// </summary>
internal sealed class MessageWindow : IDisposable
{
    private const int WM_USER = 0x0400;
    private const int WM_SETTINGCHANGE = 0x001A;
    private const int WM_POWERBROADCAST = 0x0218;
    private const int WM_WTSSESSION_CHANGE = 0x02B1;
    private const int WM_HOTKEY = 0x0312;
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private const int PBT_APMRESUMEAUTOMATIC = 0x12;
    private const int WTS_SESSION_UNLOCK = 0x8;
    private const int NOTIFY_FOR_THIS_SESSION = 0;

    /// <summary>
    /// Public so the tray icon can name it as its callback message; it lies in the WM_USER range
    /// kept for private messages.
    /// </summary>
    public const int TrayCallbackMessage = WM_USER + 42;

    private readonly HwndSource _source;
    private readonly uint _taskbarCreated;

    public MessageWindow()
    {
        var parameters = new HwndSourceParameters("BowerbirdMessages")
        {
            Width = 0, Height = 0, PositionX = -32000, PositionY = -32000,
            // WS_POPUP and WS_EX_TOOLWINDOW: a hidden window with no taskbar button.
            WindowStyle = unchecked((int)0x80000000), ExtendedWindowStyle = Native.WS_EX_TOOLWINDOW,
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);

        // Explorer broadcasts TaskbarCreated when it rebuilds the taskbar. Its id is known only at
        // run time, so it is matched in the default branch.
        _taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
        // Without this registration WM_WTSSESSION_CHANGE never arrives, so unlock is never
        // reported.
        Native.WTSRegisterSessionNotification(Handle, NOTIFY_FOR_THIS_SESSION);
    }

    public nint Handle => _source.Handle;
    public event Action? ClipboardUpdated;
    public event Action<int>? HotKeyPressed;
    /// <summary>(callbackEvent, iconX, iconY) from the notification area.</summary>
    public event Action<int, int, int>? TrayMessage;
    public event Action? TaskbarCreated;
    public event Action? ThemeChanged;
    /// <summary>Wake from sleep, or the desk coming back from the lock screen.</summary>
    public event Action<string>? Resumed;

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_CLIPBOARDUPDATE:
                ClipboardUpdated?.Invoke();
                handled = true;
                break;
            case WM_HOTKEY:
                HotKeyPressed?.Invoke((int)wParam);
                handled = true;
                break;
            case TrayCallbackMessage:
                // The low word of lParam is the event, and the low and high words of wParam are
                // the icon's x and y.
                TrayMessage?.Invoke(Native.LoWord(lParam), Native.LoWord(wParam), Native.HiWord(wParam));
                handled = true;
                break;
            case WM_SETTINGCHANGE:
                // A switch between the light and dark theme arrives as ImmersiveColorSet.
                if (lParam != nint.Zero && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet")
                    ThemeChanged?.Invoke();
                break;
            case WM_POWERBROADCAST:
                if ((int)wParam == PBT_APMRESUMEAUTOMATIC) Resumed?.Invoke("resume");
                break;
            case WM_WTSSESSION_CHANGE:
                if ((int)wParam == WTS_SESSION_UNLOCK) Resumed?.Invoke("unlock");
                break;
            default:
                // RegisterWindowMessage returns 0 on failure, and the check keeps message 0 from
                // being taken for TaskbarCreated.
                if (_taskbarCreated != 0 && msg == (int)_taskbarCreated) TaskbarCreated?.Invoke();
                break;
        }
        // Messages left with handled false still reach the default window procedure.
        return nint.Zero;
    }

    public void Dispose()
    {
        Native.WTSUnRegisterSessionNotification(Handle);
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
