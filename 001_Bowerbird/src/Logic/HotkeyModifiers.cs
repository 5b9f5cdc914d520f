/*
 * The shortcut's modifier keys, valued as Win32's MOD_* flags so they pass straight to
 * RegisterHotKey and are saved as that number.
 */
namespace Bowerbird.Logic;

/// <summary>Modifier keys of a global shortcut: MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}
