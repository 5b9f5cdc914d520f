/*
 * Names the Segoe Fluent Icons code points the tray menu, toasts, panels and settings show, and
 * picks the glyph for a sync status and for a kind of device. Segoe MDL2 Assets has the same code
 * points, so the Text.Icon style can fall back to it.
 */
using Bowerbird.Core;
using Bowerbird.Logic;

namespace Bowerbird.UI;

/// <summary>Icon glyphs (Segoe Fluent Icons code points).</summary>
internal static class Glyphs
{
    public const string Check = "\uE73E";
    public const string Warning = "\uE7BA";
    public const string Download = "\uE896";
    public const string OpenHistory = "\uE77F";
    public const string Pause = "\uE769";
    public const string Settings = "\uE713";
    public const string Quit = "\uE7E8";
    public const string History = "\uE81C";
    public const string Restore = "\uE7A7";

    /// <summary>The glyph beside a sync status, in the tray menu, the strip and settings.</summary>
    public static string ForStatus(SyncStatus status) => status.Kind switch
    {
        SyncStatusKind.NotConfigured => "\uE753",   // cloud
        SyncStatusKind.Idle => "\uE823",            // clock
        SyncStatusKind.Syncing => "\uE895",         // sync arrows
        SyncStatusKind.Synced => Check,
        SyncStatusKind.Offline => "\uE774",         // globe
        SyncStatusKind.WaitingToUpload => "\uE898", // upload
        SyncStatusKind.CodeRejected => "\uE8D7",    // key
        _ => Warning,                               // DeviceRemoved, Error
    };

    /// <summary>The glyph for a device in the devices list.</summary>
    public static string ForDevice(DeviceKind kind) => kind switch
    {
        DeviceKind.Phone => "\uE8EA",
        DeviceKind.Tablet => "\uE70A",
        DeviceKind.Laptop => "\uE7F8",
        DeviceKind.Desktop => "\uE7F4",
        _ => "\uE772",
    };
}
