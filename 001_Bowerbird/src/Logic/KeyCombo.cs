/*
 * Models the paste shortcut as modifier flags plus one Windows virtual-key code, and turns it into
 * a saved "modifiers:key" string, a readable label and validation results. FromStorage and
 * StorageString round-trip the saved form, while DisplayString and KeyName build labels. Problem
 * rejects unusable combinations, IsReserved flags ones that Windows or common editing already
 * claim, and TakenMessage words a registration clash. The nested VirtualKey table supplies the
 * codes all of these compare against.
 */
using System.Globalization;

namespace Bowerbird.Logic;

/// <summary>
/// The paste hotkey: which Windows modifiers it needs, and which key ends it.
/// </summary>
public readonly record struct KeyCombo
{
    /// <summary>Shown until someone chooses another.</summary>
    public static readonly KeyCombo Default =
        new(HotkeyModifiers.Control | HotkeyModifiers.Shift, VirtualKey.V);

    /// <summary>
    /// The constructor drops any modifier bits outside these four, so stored or caller-supplied
    /// values with extra flags compare equal to their clean form.
    /// </summary>
    private const HotkeyModifiers AllModifiers =
        HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.Win;

    public HotkeyModifiers Modifiers { get; }
    public uint Key { get; }

    public KeyCombo(HotkeyModifiers modifiers, uint key)
    {
        Modifiers = modifiers & AllModifiers;
        Key = key;
    }

    /// <summary>How the combination is saved: modifiers and key as numbers.</summary>
    public string StorageString => string.Create(CultureInfo.InvariantCulture, $"{(uint)Modifiers}:{Key}");

    /// <summary>
    /// Returns null for null text, for anything without exactly one colon, for numbers with signs,
    /// spaces or other symbols (NumberStyles.None), and for a key outside 1..254. The modifier
    /// number is not range-checked but is masked by the constructor. For example, the saved form of
    /// Default, built from V (86), parses back to Default.
    /// </summary>
    public static KeyCombo? FromStorage(string? text)
    {
        var parts = text?.Split(':');
        if (parts is not { Length: 2 }) return null;

        if (!uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var modifiers)
            || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var key)
            || key is > 254 or 0)
            return null;

        return new KeyCombo((HotkeyModifiers)modifiers, key);
    }

    /// <summary>"Ctrl+Alt+S", "F12".</summary>
    public string DisplayString
    {
        get
        {
            // Modifiers always appear in the fixed order Win, Ctrl, Alt, Shift, whatever order
            // they were pressed in, so Default reads "Ctrl+Shift+V"; the last part comes from
            // KeyName.
            var parts = new List<string>();
            if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
            parts.Add(KeyName(Key));
            return string.Join('+', parts);
        }
    }

    /// <summary>
    /// Gives the display label, so interpolating a KeyCombo shows it as the user sees it.
    /// </summary>
    public override string ToString() => DisplayString;

    /// <summary>"F1"..., letters and digits as themselves, the rest by name.</summary>
    public static string KeyName(uint vk) => vk switch
    {
        >= VirtualKey.F1 and <= VirtualKey.F24 => $"F{vk - 0x6F}",
        >= VirtualKey.A and <= VirtualKey.Z or >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)vk).ToString(),
        >= VirtualKey.Numpad0 and <= VirtualKey.Numpad9 => $"Num {vk - VirtualKey.Numpad0}",
        VirtualKey.Back => "Backspace",
        VirtualKey.Tab => "Tab",
        VirtualKey.Return => "Enter",
        VirtualKey.Escape => "Esc",
        VirtualKey.Space => "Space",
        VirtualKey.Prior => "Page Up",
        VirtualKey.Next => "Page Down",
        VirtualKey.End => "End",
        VirtualKey.Home => "Home",
        VirtualKey.Left => "Left",
        VirtualKey.Up => "Up",
        VirtualKey.Right => "Right",
        VirtualKey.Down => "Down",
        VirtualKey.PrintScreen => "Print Screen",
        VirtualKey.Insert => "Insert",
        VirtualKey.Delete => "Delete",
        VirtualKey.Pause => "Pause",
        VirtualKey.NumpadMultiply => "Num *",
        VirtualKey.NumpadAdd => "Num +",
        VirtualKey.NumpadSubtract => "Num -",
        VirtualKey.NumpadDecimal => "Num .",
        VirtualKey.NumpadDivide => "Num /",
        VirtualKey.OEM1 => ";",
        VirtualKey.OEMPlus => "=",
        VirtualKey.OEMComma => ",",
        VirtualKey.OEMMinus => "-",
        VirtualKey.OEMPeriod => ".",
        VirtualKey.OEM2 => "/",
        VirtualKey.OEM3 => "`",
        VirtualKey.OEM4 => "[",
        VirtualKey.OEM5 => "\\",
        VirtualKey.OEM6 => "]",
        VirtualKey.OEM7 => "'",
        _ => $"Key {vk}",
    };

    /// <summary>Keys that pick modifiers rather than end the combination.</summary>
    public static bool IsModifierKey(uint vk) => vk is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu
        or VirtualKey.LShift or VirtualKey.RShift
        or VirtualKey.LControl or VirtualKey.RControl
        or VirtualKey.LMenu or VirtualKey.RMenu
        or VirtualKey.LWin or VirtualKey.RWin;

    /// <summary>
    /// F1 to F24 are the contiguous codes 112 to 135, which KeyName also relies on: 112 minus 0x6F
    /// labels the key "F1".
    /// </summary>
    private bool IsFunctionKey => Key is >= VirtualKey.F1 and <= VirtualKey.F24;

    /// <summary>Why the combination can't be used, or null: Esc never, F1-F24 alone, the rest with
    /// Ctrl, Alt or Win.</summary>
    public string? Problem
    {
        get
        {
            // Esc is refused before any other check, with or without modifiers.
            if (Key == VirtualKey.Escape) return "Esc can't be part of the shortcut.";
            // Shift alone does not count, so Shift+A is refused, while F5 or Shift+F5 passes
            // because function keys need no modifier.
            if (!IsFunctionKey
                && (Modifiers & (HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Win)) == 0)
                return "Include Ctrl, Alt or Win in the shortcut.";
            return null;
        }
    }

    /// <summary>Combinations that Windows or everyday editing already use.</summary>
    public bool IsReserved
    {
        get
        {
            // Every check compares the whole modifier set for equality, so one extra modifier
            // escapes it: Ctrl+V is reserved, but Default (Ctrl+Shift+V) is not.
            if (Modifiers == HotkeyModifiers.Control
                && Key is VirtualKey.A or VirtualKey.C or VirtualKey.F
                    or VirtualKey.N or VirtualKey.O or VirtualKey.P
                    or VirtualKey.S or VirtualKey.V or VirtualKey.W
                    or VirtualKey.X or VirtualKey.Y or VirtualKey.Z) return true;                     // edit keys
            // Win with no other modifier is reserved for every key.
            if (Modifiers == HotkeyModifiers.Win) return true;                                         // system reservations
            if (Modifiers == (HotkeyModifiers.Shift | HotkeyModifiers.Win) && Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.M or VirtualKey.S) return true;
            if (Modifiers == HotkeyModifiers.Alt && Key is VirtualKey.Tab or VirtualKey.Escape or VirtualKey.Space or VirtualKey.F4) return true;
            if (Modifiers == (HotkeyModifiers.Control | HotkeyModifiers.Shift) && Key == VirtualKey.Escape) return true;
            if (Modifiers == (HotkeyModifiers.Alt | HotkeyModifiers.Control) && Key is VirtualKey.Tab or VirtualKey.Delete) return true;
            if (Modifiers == HotkeyModifiers.Control && Key == VirtualKey.Escape) return true;
            return false;
        }
    }
    /// <summary>
    /// Built from DisplayString, so it names the combination in the same form the settings show.
    /// </summary>
    public string TakenMessage => "Shortcut " + DisplayString + " is taken by another app — choose another";

    /// <summary>
    /// Windows virtual-key codes, limited to the keys this struct names; letter and digit codes
    /// equal their ASCII characters, which lets KeyName cast them straight to char.
    /// </summary>
    private static class VirtualKey
    {
        public const uint Back = 8;
        public const uint Tab = 9;
        public const uint Return = 13;
        public const uint Shift = 16;
        public const uint Control = 17;
        public const uint Menu = 18;
        public const uint Pause = 19;
        public const uint Escape = 27;
        public const uint Space = 32;
        public const uint Prior = 33;
        public const uint Next = 34;
        public const uint End = 35;
        public const uint Home = 36;
        public const uint Left = 37;
        public const uint Up = 38;
        public const uint Right = 39;
        public const uint Down = 40;
        public const uint PrintScreen = 44;
        public const uint Insert = 45;
        public const uint Delete = 46;
        public const uint Number0 = 48;
        public const uint Number9 = 57;
        public const uint A = 65;
        public const uint C = 67;
        public const uint F = 70;
        public const uint M = 77;
        public const uint N = 78;
        public const uint O = 79;
        public const uint P = 80;
        public const uint S = 83;
        public const uint V = 86;
        public const uint W = 87;
        public const uint X = 88;
        public const uint Y = 89;
        public const uint Z = 90;
        public const uint LWin = 91;
        public const uint RWin = 92;
        public const uint Numpad0 = 96;
        public const uint Numpad9 = 105;
        public const uint NumpadMultiply = 106;
        public const uint NumpadAdd = 107;
        public const uint NumpadSubtract = 109;
        public const uint NumpadDecimal = 110;
        public const uint NumpadDivide = 111;
        public const uint F1 = 112;
        public const uint F4 = 115;
        public const uint F24 = 135;
        public const uint LShift = 160;
        public const uint RShift = 161;
        public const uint LControl = 162;
        public const uint RControl = 163;
        public const uint LMenu = 164;
        public const uint RMenu = 165;
        public const uint OEM1 = 186;
        public const uint OEMPlus = 187;
        public const uint OEMComma = 188;
        public const uint OEMMinus = 189;
        public const uint OEMPeriod = 190;
        public const uint OEM2 = 191;
        public const uint OEM3 = 192;
        public const uint OEM4 = 219;
        public const uint OEM5 = 220;
        public const uint OEM6 = 221;
        public const uint OEM7 = 222;
    }
}
