/*
 * The words for the sync status and for errors shown to the user. The long status line and the
 * error messages come from the core, so every platform says the same; only the short pill label
 * and the fallback for an unexpected error are written here.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

/// <summary>Sync status wording: a short label for pills and tooltips, and the full line.</summary>
public static class StatusText
{
    public static string Short(SyncStatus status) => status.Kind switch
    {
        SyncStatusKind.NotConfigured => L10n.S("Sync off"),
        SyncStatusKind.Idle => L10n.S("Waiting"),
        SyncStatusKind.Syncing => L10n.S("Syncing…"),
        SyncStatusKind.Synced => L10n.S("Synced"),
        SyncStatusKind.Offline => L10n.S("Offline"),
        SyncStatusKind.CodeRejected => L10n.S("Code changed"),
        SyncStatusKind.DeviceRemoved => L10n.S("Removed"),
        SyncStatusKind.WaitingToUpload => L10n.S("Waiting to upload"),
        _ => L10n.S("Sync problem"),
    };

    /// <summary>The core's own status line.</summary>
    public static string Detail(SyncStatus status) => status.DisplayText;
}

/// <summary>One line about a failure, for a person rather than a log.</summary>
public static class UserFacingError
{
    /// <summary>The core's message for its own failures; a generic line for anything else.</summary>
    public static string Message(Exception error) => error switch
    {
        ApiException api => api.UserMessage,
        SyncEngineException engine => engine.UserMessage,
        _ => L10n.S("Something went wrong. Try again."),
    };
}
