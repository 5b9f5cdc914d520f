/*
 * Splits the other devices by the last sequence number each has seen against the clip's own, then
 * picks one summary line from the three groups.
 */
namespace Bowerbird.Core;

/// <summary>
/// What one clip means for delivery — the delivery half of a clip's "sent" indicator. Pure:
/// it takes the clip's sequence number and the device list and works out what to show.
/// </summary>
public sealed class Delivery
{
	public Delivery(long? itemSeq, IEnumerable<DeviceEntry> devices)
	{
		IsSent = itemSeq is not null;
		// An unsynced clip looks at no devices, so Has and Waiting are empty and Unknown is 0.
		var others = itemSeq is null ? [] : devices.Where(d => !d.IsThisDevice).ToList();
		// Example: clip 10; A saw 12, B saw 8, C reports nothing: Has is [A], Waiting is [B],
		// Unknown is 1, and Text is "On A · waiting for B".
		Has = others.Where(d => d.SeenSeq is { } seen && seen >= itemSeq).Select(d => d.Name).ToList();
		Waiting = others.Where(d => d.SeenSeq is { } seen && seen < itemSeq).Select(d => d.Name).ToList();
		Unknown = others.Count(d => d.SeenSeq is null);
	}

	/// True once the record has a sequence number (it has synced); otherwise <see cref="Text"/> says the clip isn't sent.
	public bool IsSent { get; }
	/// Devices that have this clip — they come first in <see cref="Text"/>.
	public IReadOnlyList<string> Has { get; }
	/// Devices still waiting for it.
	public IReadOnlyList<string> Waiting { get; }
	/// Devices whose progress is not known; holds back the "everywhere" summary.
	public int Unknown { get; }

	/// The one-line summary over the clip, or <c>null</c> when there is nothing to say yet (sent, yet no other device in the list).
	public string? Text
	{
		get
		{
			if (!IsSent) return L10n.S("Not sent yet");
			if (Has.Count == 0 && Waiting.Count == 0) return null;
			if (Waiting.Count == 0)
				return Has.Count <= 1 || Unknown != 0
					? L10n.F("On {0}", string.Join(", ", Has))
					: L10n.S("On all your devices");
			if (Has.Count == 0) return L10n.F("Waiting for {0}", string.Join(", ", Waiting));
			return L10n.F("On {0} · waiting for {1}", string.Join(", ", Has), string.Join(", ", Waiting));
		}
	}
}
