/*
 * Pastes or types into a given window using synthetic SendInput events. Both entry points bring
 * the target to the front and poll up to 200 ms for it to take focus, then pause so it can settle.
 * PasteInto then sends one Ctrl+V, while TypeInto sends one batch per step and stops at the first
 * sign that input is not landing. Key and Unicode build the keyboard events both paths use.
 */
using System.Runtime.InteropServices;
using Bowerbird.Core;

namespace Bowerbird.Win32;

/// <summary>
/// Types into the window under the menu. Focus goes back first and the key
/// events go last, so the menu closes before the keystrokes fly.
/// </summary>
internal static class Paster
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 1;
    private const uint KEYEVENTF_KEYUP = 2;
    private const uint KEYEVENTF_UNICODE = 4;
    private const ushort VK_TAB = 0x09;
    private const ushort VK_RETURN = 0x0D;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;

    public static async Task PasteInto(nint target)
    {
        // For a zero or dead target the focus change is skipped, and Ctrl+V goes to whichever
        // window has focus.
        if (target != nint.Zero && Native.IsWindow(target))
        {
            Native.SetForegroundWindow(target);
            // Polls every 10 ms, at most 20 times, and goes ahead with the paste even if the
            // target never comes to the front.
            for (var i = 0; i < 20 && Native.GetForegroundWindow() != target; i++)
                await Task.Delay(10);
            await Task.Delay(40);
        }
        SendCtrlV();
    }

    /// <summary>
    /// Types the steps one at a time. The focus is checked before every step,
    /// and typing stops when another window comes to the front or when
    /// SendInput does not send every key.
    /// </summary>
    public static async Task TypeInto(nint target, IReadOnlyList<TypeOut.Step> steps)
    {
        if (target == nint.Zero || !Native.IsWindow(target)) return;
        Native.SetForegroundWindow(target);
        for (var i = 0; i < 20 && Native.GetForegroundWindow() != target; i++) await Task.Delay(10);
        await Task.Delay(80);

        foreach (var step in steps)
        {
            if (Native.GetForegroundWindow() != target)
            {
                Log.Info("type it out stopped: another window came to the front");
                break;
            }
            var inputs = new List<Native.INPUT>();
            switch (step.Kind)
            {
                case TypeOut.StepKind.Return:
                    inputs.Add(Key(VK_RETURN, keyUp: false));
                    inputs.Add(Key(VK_RETURN, keyUp: true));
                    break;
                case TypeOut.StepKind.Tab:
                    inputs.Add(Key(VK_TAB, keyUp: false));
                    inputs.Add(Key(VK_TAB, keyUp: true));
                    break;
                default:
                    var text = step.Text;
                    // Each UTF-16 code unit becomes its own down and up event, so a character
                    // outside the basic plane is sent as its two surrogates in a row.
                    for (var at = 0; at < text.Length; at++)
                    {
                        var unit = text[at];
                        inputs.Add(Unicode(unit, false));
                        inputs.Add(Unicode(unit, true));
                    }
                    break;
            }
            // SendInput inserts a whole batch at once, so a step is not mixed with the user's own
            // keystrokes; a short count ends typing.
            var sent = Native.SendInput((uint)inputs.Count, inputs.ToArray(),
                Marshal.SizeOf<Native.INPUT>());
            if (sent != (uint)inputs.Count)
            {
                Log.Info($"type it out: SendInput sent {sent}/{inputs.Count} (target may be elevated)");
                break;
            }
            // The 12 ms gap gives the target time to handle each batch.
            await Task.Delay(12);
        }
    }

    private static Native.INPUT Unicode(char unit, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        U = new Native.InputUnion
        {
            ki = new Native.KEYBDINPUT
            {
                wScan = unit,
                dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0),
            },
        },
    };

    private static void SendCtrlV()
    {
        var inputs = new List<Native.INPUT>();
        // Releases Shift, Alt or a Win key that is still held, for example from the hotkey, so the
        // target sees a plain Ctrl+V. The 0x8000 bit means the key is down right now.
        foreach (var modifier in new ushort[] { 0x10 /*SHIFT*/, 0x12 /*ALT*/, 0x5B /*LWIN*/, 0x5C /*RWIN*/ })
            if ((Native.GetAsyncKeyState(modifier) & 0x8000) != 0)
                inputs.Add(Key(modifier, keyUp: true));
        inputs.Add(Key(VK_CONTROL, keyUp: false));
        inputs.Add(Key(VK_V, keyUp: false));
        inputs.Add(Key(VK_V, keyUp: true));
        inputs.Add(Key(VK_CONTROL, keyUp: true));

        var sent = Native.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Native.INPUT>());
        if (sent != (uint)inputs.Count)
            Log.Info($"SendInput sent {sent}/{inputs.Count} (target may be elevated)");
    }

    /// <summary>
    /// The Win keys are extended keys, so they carry KEYEVENTF_EXTENDEDKEY.
    /// </summary>
    private static Native.INPUT Key(ushort vk, bool keyUp) => new()
    {
        type = INPUT_KEYBOARD,
        U = new Native.InputUnion
        {
            ki = new Native.KEYBDINPUT
            {
                wVk = vk,
                dwFlags = (keyUp ? KEYEVENTF_KEYUP : 0) |
                          ((vk is 0x5B or 0x5C) ? KEYEVENTF_EXTENDEDKEY : 0),
            },
        },
    };
}
