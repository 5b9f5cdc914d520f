/*
 * Follows foreground changes through a WinEvent hook and remembers the last window that belongs
 * neither to this process nor to the shell's taskbar and flyout hosts. The constructor seeds
 * LastExternalWindow with the current foreground window. Each later change goes through Consider,
 * and ExternalAppActivated fires only when the remembered window actually changes.
 */
using System.Text;

namespace Bowerbird.Win32;

/// <summary>
/// The last window that was yours, not the menu's. A global shortcut arrives
/// while the app it was typed into still owns the focus, but the tray menu is
/// a context menu: by the time "Type it out" is chosen, the focus belongs to
/// the Shell_TrayWnd, which there is nothing to type into. The hook keeps a
/// note of every foreground change outside this app and the shell.
/// </summary>
internal sealed class ForegroundTracker : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 3;
    private const uint WINEVENT_OUTOFCONTEXT = 0;

    private readonly uint _ownPid = (uint)Environment.ProcessId;
    private readonly Native.WinEventDelegate _callback;
    private readonly nint _hook;

    public nint LastExternalWindow { get; private set; }
    public event Action? ExternalAppActivated;

    public ForegroundTracker()
    {
        _callback = OnForegroundChanged; // held: the unmanaged side calls it later
        // With WINEVENT_OUTOFCONTEXT the callback arrives on this thread through its message loop,
        // so the creating thread must keep pumping messages.
        _hook = Native.SetWinEventHook(
            EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        Consider(Native.GetForegroundWindow());
    }

    private void OnForegroundChanged(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        var before = LastExternalWindow;
        Consider(hwnd);
        // Only a change to another app's window counts as the user working elsewhere.
        if (LastExternalWindow != before) ExternalAppActivated?.Invoke();
    }

    private void Consider(nint hwnd)
    {
        if (hwnd == nint.Zero) return;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // Windows of this process, such as the tray menu, never replace the remembered window.
        if (pid == _ownPid) return;
        var cls = new StringBuilder(128);
        Native.GetClassName(hwnd, cls, cls.Capacity);
        var name = cls.ToString();
        if (name is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow"
            or "TopLevelWindowForOverflowXamlIsland" or "Windows.UI.Core.CoreWindow"
            or "XamlExplorerHostIslandWindow") return;
        LastExternalWindow = hwnd;
    }

    public void Dispose()
    {
        // A hook that failed to install is 0 and needs no unhook.
        if (_hook != nint.Zero) Native.UnhookWinEvent(_hook);
    }
}
