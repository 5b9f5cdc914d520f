/*
 * Builds a device row's detail line from the platform name, the reported app version and an
 * activity phrase, joined by " · ".
 */
namespace Bowerbird.Logic;

using System.Collections.Generic;
using Bowerbird.Core;

/// <summary>Devices view text. Mirrors Mac's DevicesViewController.detailText and platformName.</summary>
public static class DevicesText {
    /// <summary>The device row's detail line: platform, the app version it last reported, last seen.
    /// Mirrors Mac's DevicesViewController.detailText.</summary>
    public static string Detail(string platform, string? appVersion, DateTimeOffset lastSeen,
                                bool isThisDevice, DateTimeOffset now) {
        var parts = new List<string> { PlatformName(platform) };
        // Only a null version is left out. An empty string still adds "Bowerbird ".
        if (appVersion is not null) { parts.Add(L10n.F("Bowerbird {0}", appVersion)); }
        // This device, or any device seen less than 120 seconds ago, shows "Active now". A
        // lastSeen in the future also counts as now. Otherwise the relative time is lowercased
        // after "Active ".
        parts.Add(isThisDevice || (now - lastSeen).TotalSeconds < 120
            ? L10n.S("Active now")
            : "Active " + RelativeTime.Format(lastSeen, now).ToLowerInvariant());
        return string.Join(" · ", parts);
    }

    /// <summary>The human-readable platform name. Mirrors Mac's DevicesViewController.platformName.</summary>
    public static string PlatformName(string platform) {
        // An unknown platform shows "Other", unlike DeviceKinds.PlatformName, which capitalises
        // the id.
        return platform switch {
            "macos" => L10n.S("Mac"),
            "ios" => "iPhone/iPad",
            "android" => L10n.S("Android"),
            "windows" => L10n.S("Windows"),
            _ => L10n.S("Other"),
        };
    }
}
