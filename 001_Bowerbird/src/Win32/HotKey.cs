/*
 * Registers one global hotkey on the message window and raises Pressed only for WM_HOTKEY carrying
 * its own id. Register always drops the earlier combo first.
 */
using System.Runtime.InteropServices;
using Bowerbird.Logic;

namespace Bowerbird.Win32;

internal sealed class HotKey : IDisposable
{
    private const int Id = 0x0B0B;
    private const uint MOD_NOREPEAT = 0x4000;
    private readonly MessageWindow _window;
    private bool _registered;

    public HotKey(MessageWindow window)
    {
        _window = window;
        _window.HotKeyPressed += id => { if (id == Id) Pressed?.Invoke(); };
    }

    public event Action? Pressed;

    public bool Register(KeyCombo combo)
    {
        Unregister();
        // MOD_NOREPEAT keeps a held combo from firing again; a failure is logged with the Win32
        // error code.
        _registered = Native.RegisterHotKey(_window.Handle, Id, (uint)combo.Modifiers | MOD_NOREPEAT, combo.Key);
        if (!_registered)
            Log.Info($"RegisterHotKey {combo.DisplayString} failed ({Marshal.GetLastWin32Error()})");
        return _registered;
    }

    public void Unregister()
    {
        if (_registered) Native.UnregisterHotKey(_window.Handle, Id);
        _registered = false;
    }

    public void Dispose() => Unregister();
}
