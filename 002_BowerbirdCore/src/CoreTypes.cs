/*
 * Holds the value types the sync core shares with its clients: a device card written to and read
 * back from a small JSON object, the device list with its note on unnamed devices, sync status and
 * failure codes with their wording, a logging hook, transfer progress and a feed refusal. Every
 * user-facing string is built here through L10n, so clients pass the record or code along and read
 * its text instead of mapping it themselves. Logging always goes to Trace first, then to an
 * optional sink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Bowerbird.Core;

/// <summary>A device as a person sees it in the sync sheet.</summary>
public sealed record DeviceInfo(string Name, string Platform, string? App)
{
	/// <summary>The card payload.</summary>
	public byte[] Encode()
	{
		using var ms = new MemoryStream();
		// The writer is disposed in its own block so its buffered bytes are flushed into the
		// stream before ToArray reads it; reading inside the block could miss output.
		using (var w = new Utf8JsonWriter(ms))
		{
			w.WriteStartObject();
			// The app key is left out entirely when App is null rather than written as a JSON
			// null.
			if (App is not null) w.WriteString("app", App);
			w.WriteString("name", Name);
			w.WriteString("platform", Platform);
			w.WriteEndObject();
		}
		return ms.ToArray();
	}

	/// <summary>Null rather than throwing when the payload is not a JSON object.</summary>
	public static DeviceInfo? Decode(byte[] json)
	{
		try
		{
			// Malformed bytes make Parse throw the JsonException caught below. Well-formed JSON
			// that is not an object, such as an array, is turned away by the kind check instead.
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
			// Where Json.String gives null, the name falls back to a localised placeholder and the
			// platform to an empty string, so only App can come back null.
			return new DeviceInfo(
				Json.String(doc.RootElement, "name") ?? L10n.S("Unknown device"),
				Json.String(doc.RootElement, "platform") ?? "",
				Json.String(doc.RootElement, "app"));
		}
		catch (JsonException) { return null; }
	}
}

/// <summary>One device as the sync sheet lists it.</summary>
public sealed record DeviceEntry(string Id, string Name, string Platform, string? AppVersion, DateTimeOffset LastSeen, bool IsThisDevice,
	long? SeenSeq = null);

/// <summary>The devices to list, plus a count of others that can't be shown by name — the sheet says only that there are some.</summary>
public sealed record DeviceListing(IReadOnlyList<DeviceEntry> Entries, int Others)
{
	/// <summary>The point of opening the sheet: the list should be true WHILE it is on screen, not only at the moment it opens.</summary>
	public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);
	/// <summary>
	/// Zero or a negative count gives no note, one gives the singular text, and anything higher is
	/// formatted in; for example, 3 gives "3 more devices…".
	/// </summary>
	public string? OthersNote => Others switch
	{
		<= 0 => null,
		1 => L10n.S("1 more device is connected with an older Bowerbird. Update it to see it here."),
		_ => L10n.F("{0} more devices are connected with an older Bowerbird. Update them to see them here.", Others),
	};
}

/// <summary>Where sync stands. The human text lives HERE, not in the UI: every client shows the same words, and a client that doesn't ship a spinner can still say "Offline".</summary>
public sealed record SyncStatus(SyncStatusKind Kind, DateTimeOffset? At = null, string? Message = null, bool Erased = false)
{
	/// <summary>
	/// Shared instances for kinds that carry no data. Records compare by value, so a freshly built
	/// status of the same kind still equals these.
	/// </summary>
	public static readonly SyncStatus NotConfigured = new(SyncStatusKind.NotConfigured);
	public static readonly SyncStatus Idle = new(SyncStatusKind.Idle);
	public static readonly SyncStatus Syncing = new(SyncStatusKind.Syncing);
	public static readonly SyncStatus Offline = new(SyncStatusKind.Offline);
	public static readonly SyncStatus CodeRejected = new(SyncStatusKind.CodeRejected);

	/// <summary>
	/// Each factory sets only the field that its kind's text or logic reads.
	/// </summary>
	public static SyncStatus Synced(DateTimeOffset at) => new(SyncStatusKind.Synced, At: at);
	public static SyncStatus Error(string message) => new(SyncStatusKind.Error, Message: message);
	public static SyncStatus DeviceRemoved(bool erased) => new(SyncStatusKind.DeviceRemoved, Erased: erased);

	/// <summary>
	/// Error, and any kind not listed, shows Message or a generic text when Message is null. Synced
	/// shows no time even though At is set.
	/// </summary>
	public string DisplayText => Kind switch
	{
		SyncStatusKind.NotConfigured => L10n.S("Not set up"),
		SyncStatusKind.Idle => L10n.S("Waiting to sync"),
		SyncStatusKind.Syncing => L10n.S("Syncing…"),
		SyncStatusKind.Synced => L10n.S("Synced"),
		SyncStatusKind.Offline => L10n.S("Offline"),
		SyncStatusKind.CodeRejected => L10n.S("Sync code changed. Enter the new code."),
		SyncStatusKind.DeviceRemoved => Erased
			? L10n.S("This PC was removed from your history, and its copies were erased.")
			: L10n.S("This PC was removed from your history on another device."),
		_ => Message ?? L10n.S("Sync problem."),
	};

	/// <summary>
	/// Offline and Idle count as passing states, not problems.
	/// </summary>
	public bool IsProblem => Kind is SyncStatusKind.Error or SyncStatusKind.CodeRejected or SyncStatusKind.DeviceRemoved;
}

/// <summary>A failure the UI can act on, rather than a message to show. <c>UserMessage</c> is the localised text for it, so callers hand it over as-is instead of each growing their own switch.</summary>
public sealed class SyncEngineException(SyncEngineError error) : Exception
{
	public SyncEngineError Error { get; } = error;

	/// <summary>
	/// The default arm covers every other code with a connection-style download message.
	/// </summary>
	public string UserMessage => Error switch
	{
		SyncEngineError.NotConfigured => L10n.S("Sync is not set up."),
		SyncEngineError.NotAnImage => L10n.S("Not an image."),
		SyncEngineError.ImageUnavailable => L10n.S("The full image is no longer available."),
		SyncEngineError.IntegrityCheckFailed => L10n.S("The download is damaged."),
		SyncEngineError.NotAFile => L10n.S("Not a file."),
		SyncEngineError.FileUnavailable => L10n.S("This file is no longer available — it was removed from your history."),
		_ => L10n.S("Couldn't download all images — check your connection and try again."),
	};
}

/// <summary>One place logging goes. Optional by construction: a log line must never be what fails a sync.</summary>
public static class CoreLog
{
	/// <summary>
	/// When null, lines go only to Trace.
	/// </summary>
	public static Action<string>? Sink { get; set; }

	public static void Info(string message) => Write("info", message);
	public static void Error(string message) => Write("error", message);

	// Stamp BEFORE the sink: the same line lands in the debugger and the app log.
	private static void Write(string level, string message)
	{
		// Local time with milliseconds, so lines from one sync can be ordered.
		var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
		Trace.WriteLine(line);
		// The empty catch keeps a throwing sink from reaching the caller.
		try { Sink?.Invoke(line); } catch { }
	}
}

/// <summary>A long local move, as the screen reads it.</summary>
public sealed record TransferProgress(string Id, TransferDirection Direction, TransferPhase Phase, long Done, long Total,
	string? Message = null)
{
	/// <summary>
	/// Done 30 of Total 120 gives 0.25; Done beyond Total clamps to 1. With Total at zero or below,
	/// Waiting reads 0 and any other phase reads 1, so an empty move shows as complete.
	/// </summary>
	public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : Phase == TransferPhase.Waiting ? 0 : 1;
}

/// <summary>A feed failed verification. <see cref="Reason"/> is a vocabulary rather than a message so hosts match instead of string comparing.</summary>
public sealed class FeedVerificationException(FeedRefusal reason, string message) : Exception(message)
{
	/// <summary>
	/// Hosts switch on this value rather than parsing the message.
	/// </summary>
	public FeedRefusal Reason { get; } = reason;
}
