/*
 * Builds the app's colour tokens and switches every window between light and dark. Apply takes the
 * mode from Override or the registry and loads the matching token dictionary. ApplyLook then
 * overwrites brushes for any look other than Paper, and the result becomes slot 0 of the
 * application's merged dictionaries. Apply then sets each open window's DWM dark-mode flag and
 * raises Changed, which windows such as the strip use to refresh their backdrop state. Setting
 * Look or Override changes nothing until Apply runs again.
 */
using System.Windows;
using System.Windows.Media;
using Bowerbird.Core;
using Bowerbird.Win32;
using Microsoft.Win32;

namespace Bowerbird.UI;

/// <summary>
/// App-wide light/dark tokens. The mode follows Windows' app theme unless
/// <see cref="Override"/> pins it; a look other than Paper recolours the
/// token dictionary. Every window restyles by swapping one resource dictionary.
/// </summary>
internal static class ThemeManager
{
    private static readonly Uri LightUri = new("pack://application:,,,/Bowerbird;component/Themes/Light.xaml");
    private static readonly Uri DarkUri = new("pack://application:,,,/Bowerbird;component/Themes/Dark.xaml");

    /// <summary>The chosen look.</summary>
    public static Look Look { get; set; } = Look.Paper;

    /// <summary>The explicit mode override — "light"/"dark" — or null to follow
    /// the system.</summary>
    public static string? Override { get; set; }

    public static bool IsDark { get; private set; }

    /// <summary>
    /// Unpacks 0xRRGGBB: for example, 0x3366CC with alpha 158 gives A=158, R=0x33, G=0x66, B=0xCC,
    /// because each byte cast keeps only the low eight bits.
    /// </summary>
    private static Color Rgb(uint hex, byte alpha = 255) =>
        Color.FromArgb(alpha, (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    /// <summary>
    /// A look other than the default Paper replaces the Paper surface tokens
    /// with its own palette — a by-key override on the selected mode's
    /// dictionary, so the recolour cannot depend on merge order.
    /// </summary>
    private static void ApplyLook(ResourceDictionary tokens, bool dark)
    {
        // Looks compare by Id, so Paper keeps the dictionary's own brushes.
        if (Look.Id == Look.Paper.Id) return;
        var palette = Look.Palette(dark);
        // Each Apply builds a fresh dictionary, so these overrides never pile up across calls.
        void Set(string key, Color color) => tokens[key] = new SolidColorBrush(color);

        Set("Brush.InkPanel", Rgb(palette.Panel));
        Set("Brush.InkCard", Rgb(palette.Card));
        Set("Brush.InkField", Rgb(palette.Card)); // a field on a raised surface
        Set("Brush.InkCardHover", Rgb(palette.Hover));
        Set("Brush.InkWell", Rgb(palette.Hover)); // wells are the recessed tone
        // Dark gets translucent white; light lines derive from the look's own text colour.
        Set("Brush.InkHairline", dark
            ? Color.FromArgb(26, 255, 255, 255)
            : Rgb(palette.Text, 31));
        Set("Brush.InkText", Rgb(palette.Text));
        // Secondary text is the text colour at alpha 158 of 255, about 62% opacity.
        Set("Brush.InkTextSecondary", Rgb(palette.Text, 158));
        Set("Brush.InkAccent", Rgb(palette.Accent));
        Set("Brush.InkAccentSubtle", Rgb(palette.Accent, 26));
        Set("Brush.InkOnAccent", dark ? Rgb(palette.Panel) : Colors.White);

        // The full accent ramp follows the look as well.
        Set("Brush.Accent", Rgb(palette.Accent));
        Set("Brush.AccentHover", Rgb(palette.Accent, 224));
        Set("Brush.AccentPressed", Rgb(palette.Accent, 200));
        Set("Brush.AccentText", Rgb(palette.Accent));
        Set("Brush.AccentSubtle", Rgb(palette.Accent, 31));
        Set("Brush.TextOnAccent", dark ? Rgb(palette.Panel) : Colors.White);
        // Stored as a Color rather than a brush, unlike the keys above.
        tokens["Color.Accent"] = Rgb(palette.Accent);
    }

    public static event Action? Changed;

    /// <summary>System Apps-Theme pref: 0 = dark.</summary>
    public static bool SystemAppsDark =>
        ReadDword("AppsUseLightTheme") is 0;

    /// <summary>
    /// Here a missing value counts as dark, since only an explicit 1 means light.
    /// </summary>
    public static bool TaskbarDark => ReadDword("SystemUsesLightTheme") != 1;

    private static int? ReadDword(string name)
    {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(key);
            // Non-integer values and registry errors both give null.
            return personalize?.GetValue(name) is int v ? v : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Resolve the mode (<see cref="Override"/>, else the
    /// system), swap the token dictionary and fire <see cref="Changed"/>.</summary>
    public static void Apply()
    {
        // Any Override other than "dark" or "light", null included, follows the system setting.
        bool dark = Override switch { "dark" => true, "light" => false, _ => SystemAppsDark };
        // Slot 0 is replaced rather than appended to, so only one token dictionary is ever merged;
        // other dictionaries must sit after it or they would be overwritten.
        var merged = Application.Current.Resources.MergedDictionaries;
        ResourceDictionary tokens = new() { Source = dark ? DarkUri : LightUri };
        ApplyLook(tokens, dark);
        // Slot 0 is the token dictionary.
        if (merged.Count > 0) merged[0] = tokens;
        else merged.Insert(0, tokens);
        IsDark = dark;
        // Windows that have no handle yet are skipped by SetDarkMode.
        foreach (Window w in Application.Current.Windows) WindowEffects.SetDarkMode(w, dark);
        Changed?.Invoke();
    }
}
