/*
 * Maps a platform id and a device model name to an icon kind, and gives a display name for a
 * platform. Platform ids are matched exactly and are case-sensitive. Model names are lowercased
 * before the substring checks. PlatformName capitalises an unknown id, so "linux" becomes "Linux",
 * and an empty id gives "Unknown".
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>Picks a platform icon for a device. Mirrors Mac's DeviceKind.forDevice; pure, so it tests directly.</summary>
public static class DeviceKinds {
    /// <summary>Chooses the icon glyph for a device, guessing a tablet or a desktop from its model string.</summary>
    public static DeviceKind For(string platform, string device) {
        string name = device.ToLowerInvariant();
        // On Android a model named "My Tab 8" contains "tab" and becomes Tablet. On macOS a name
        // containing "studio" becomes Desktop, and other Mac names become Laptop. Windows is
        // always Desktop, and an unknown platform gives Other.
        return platform switch {
            "ios" => name.Contains("ipad") ? DeviceKind.Tablet : DeviceKind.Phone,
            "macos" => (name.Contains("imac") || name.Contains("mac mini")
                        || name.Contains("studio") || name.Contains("mac pro"))
                ? DeviceKind.Desktop : DeviceKind.Laptop,
            "android" => (name.Contains("tab") || name.Contains("pad"))
                ? DeviceKind.Tablet : DeviceKind.Phone,
            "windows" => DeviceKind.Desktop,
            _ => DeviceKind.Other,
        };
    }

    /// <summary>The human-readable platform name. Mirrors Mac's DevicesViewController.platformName.</summary>
    public static string PlatformName(string platform) => platform switch {
        "ios" => "iOS",
        "macos" => L10n.S("Mac"),
        "android" => L10n.S("Android"),
        "windows" => L10n.S("Windows"),
        _ => platform.Length > 0 ? char.ToUpperInvariant(platform[0]) + platform[1..] : L10n.S("Unknown"),
    };
}
