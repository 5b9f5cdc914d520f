/*
 * Puts one notification-area icon on the taskbar through Shell_NotifyIcon and turns the message
 * window's tray callbacks into the Activated and MenuRequested events. The icon image is chosen
 * from two flags, gold ahead of dark ahead of light. Each change reloads the image at the current
 * DPI size and pushes it with a modify call. Show must run first, because Modify and IconRect do
 * nothing until the add has succeeded. When Explorer restarts, the window's TaskbarCreated event
 * clears the added flag so the icon is added again, and Dispose removes the icon and frees its
 * handle.
 */
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;

namespace Bowerbird.Win32;

internal sealed class TrayIcon : IDisposable
{
    private const uint NOTIFYICON_ID = 1;
    private const uint NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_SHOWTIP = 0x80;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NOTIFYICON_VERSION_4 = 4;
    private const uint WM_TRAYICON = MessageWindow.TrayCallbackMessage;
    private const int WM_CONTEXTMENU = 0x007B, NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401;

    private readonly MessageWindow _window;
    private IntPtr _icon;
    private bool _added, _dark, _gold;

    public event Action? Activated;
    public event Action<int, int>? MenuRequested;
    private string _tooltip = "Bowerbird";

    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr hdc, int index);

    public TrayIcon(MessageWindow window)
    {
        _window = window;
        _window.TrayMessage += OnTrayMessage;
        // The shell drops its icons when the taskbar is recreated, so _added is cleared first;
        // otherwise Add would return early and the icon would stay missing.
        _window.TaskbarCreated += () => { _added = false; Add(); }; // Explorer restarted
    }

    public void Show(bool darkTaskbar)
    {
        _dark = darkTaskbar;
        LoadIcon();
        Add();
    }

    public void SetGold(bool gold)
    {
        if (gold == _gold) return;
        _gold = gold;
        LoadIcon();
        Modify();
    }

    public void SetDarkTaskbar(bool dark)
    {
        // The zero-handle test lets the first call still load an icon when the flag already
        // matches, for example false against the initial false before Show.
        if (dark == _dark && _icon != IntPtr.Zero) return;
        _dark = dark;
        LoadIcon();
        Modify();
    }

    // Where the icon is right now, for the settings window's bubble (pixels).
    // Null if it isn't there (hidden behind the ^) or can't be found.
    public Logic.PixelRect? IconRect()
    {
        // Without a successful add there is no icon for the shell to locate.
        if (!_added) return null;
        var id = new Native.NOTIFYICONIDENTIFIER
        {
            cbSize = Marshal.SizeOf<Native.NOTIFYICONIDENTIFIER>(),
            hWnd = _window.Handle,
            uID = NOTIFYICON_ID,
        };
        try
        {
            // A nonzero result is a failure HRESULT; an empty rectangle is treated the same as not
            // found.
            if (Native.Shell_NotifyIconGetRect(ref id, out var r) != 0 ||
                r.Width <= 0 || r.Height <= 0) return null;
            return new Logic.PixelRect(r.Left, r.Top, r.Right, r.Bottom);
        }
        catch (Exception e) { Log.Error("tray icon rect failed: " + e.Message); return null; }
    }

    public void SetTooltip(string text)
    {
        // The tip buffer holds 128 characters including the terminator, so longer text is cut to
        // 127 characters.
        _tooltip = text.Length > 127 ? text[..127] : text;
        Modify();
    }

    private void LoadIcon()
    {
        var old = _icon;
        var name = _gold ? "tray-gold.ico" : _dark ? "tray-dark.ico" : "tray-light.ico";
        // For example, at 144 DPI the scale is 1.5 and the requested size is 24 by 24 pixels.
        int px = (int)Math.Round(16 * DpiScale());
        try
        {
            // An .ico with one 16px image blows up when Windows stretches it
            // for higher-DPI taskbars; LoadImage with the real target size
            // picks (or renders) the exact frame instead.
            var res = System.Windows.Application.GetResourceStream(
                new Uri($"pack://application:,,,/Bowerbird;component/Assets/{name}"));
            if (res == null) return;

            // LoadImage with LR_LOADFROMFILE needs a real file path, so the embedded resource is
            // first copied into a temp subfolder, overwriting any earlier copy of the same name.
            string path = Path.Combine(Path.GetTempPath(), "Bowerbird");
            Directory.CreateDirectory(path);
            path = Path.Combine(path, name);
            using (var stream = res.Stream)
            using (var file = File.Create(path))
                stream.CopyTo(file);

            _icon = Native.LoadImage(IntPtr.Zero, path, 1 /*IMAGE_ICON*/, px, px,
                0x10 /*LR_LOADFROMFILE*/);
        }
        catch (Exception e) { Log.Error("tray icon load failed: " + e.Message); }
        // If loading threw before the assignment, _icon still equals old and that handle is kept;
        // otherwise the previous handle is freed once the new value is in place.
        if (old != IntPtr.Zero && old != _icon) Native.DestroyIcon(old);
    }

    private static double DpiScale()
    {
        try
        {
            var dc = Native.GetDC(IntPtr.Zero);
            int dpi = GetDeviceCaps(dc, 88 /*LOGPIXELSX*/);
            Native.ReleaseDC(IntPtr.Zero, dc);
            // 96 DPI is the 100% baseline; a zero reading or any failure falls back to a scale of
            // 1.
            return dpi > 0 ? dpi / 96.0 : 1;
        }
        catch (Exception) { return 1; }
    }

    /// <summary>
    /// Add, modify and delete all rebuild the whole structure from the current fields, so the icon
    /// and tooltip are always sent together.
    /// </summary>
    private Native.NOTIFYICONDATA Data() => new()
    {
        cbSize = Marshal.SizeOf<Native.NOTIFYICONDATA>(),
        hWnd = _window.Handle,
        uID = NOTIFYICON_ID,
        uFlags = NIF_MESSAGE | NIF_TIP | NIF_SHOWTIP | NIF_ICON,
        uCallbackMessage = WM_TRAYICON,
        hIcon = _icon,
        szTip = _tooltip,
        szInfo = "",
        szInfoTitle = "",
        uVersion = NOTIFYICON_VERSION_4,
    };

    private void Add()
    {
        if (_added) return;
        var data = Data();
        // NIM_SETVERSION is sent only after a successful add; it selects the version 4 callback
        // format that OnTrayMessage decodes.
        _added = Native.Shell_NotifyIcon(NIM_ADD, ref data);
        if (_added) Native.Shell_NotifyIcon(NIM_SETVERSION, ref data);
        else Log.Info("Shell_NotifyIcon add failed (no taskbar yet?)");
    }

    private void Modify()
    {
        if (!_added) return;
        var data = Data();
        Native.Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    // NOTIFYICON_VERSION_4: LOWORD is the event, HIWORD the icon id.
    private void OnTrayMessage(int message, int x, int y)
    {
        // Any other notification, such as a mouse move, is ignored.
        switch (message)
        {
            case WM_CONTEXTMENU:
                MenuRequested?.Invoke(x, y);
                break;

            case NIN_SELECT:
            case NIN_KEYSELECT:
                Activated?.Invoke();
                break;
        }
    }

    public void Dispose()
    {
        if (_added)
        {
            var data = Data();
            Native.Shell_NotifyIcon(NIM_DELETE, ref data);
            _added = false;
        }
        // The icon is destroyed only after the shell entry is deleted, so the shell is never left
        // holding a freed handle.
        if (_icon != IntPtr.Zero) Native.DestroyIcon(_icon);
        _icon = IntPtr.Zero;
    }
}
