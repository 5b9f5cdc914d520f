/*
 * Rewrites a stored meta JSON object to drop or restore the thumb key inside the section named for
 * the item's kind. It edits the parsed DOM so unknown keys survive, and anything that does not
 * parse to an object, or has no such section, is returned unchanged.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace Bowerbird.Core;

/// Moves the thumbnail out of, and back into, the kind's section of a stored meta.
internal static class StoredMeta
{
	/// <summary>
	/// Only image and file items have a section; every other kind gets null and its meta is never
	/// touched.
	/// </summary>
	public static string? ThumbPart(ItemKind kind) => kind switch
	{
		ItemKind.Image => "image",
		ItemKind.File => "file",
		_ => null,
	};

	/// The same array when there is nothing to strip.
	public static byte[] WithoutThumb(byte[] json, ItemKind kind)
	{
		// The DOM, not a record: keys this build doesn't know ride through untouched.
		if (ThumbPart(kind) is not { } part || Parse(json) is not { } root || root[part] is not JsonObject section)
			return json;
		// The meta is re-serialized only when a thumb was actually removed, so callers can compare
		// by reference.
		return section.Remove("thumb") ? Serialize(root) : json;
	}

	/// Puts the thumbnail back inside the section, for a reader that still looks for
	/// <c>meta.image.thumb</c>. A section that already has one is left as it is.
	public static byte[] WithThumb(byte[] json, ItemKind kind, byte[]? thumb)
	{
		if (thumb is null || ThumbPart(kind) is not { } part || Parse(json) is not { } root)
			return json;
		if (root[part] is not JsonObject section || section.ContainsKey("thumb"))
			return json;
		section["thumb"] = Convert.ToBase64String(thumb);
		// The section's keys are written back in ordinal order.
		var values = section.OrderBy(entry => entry.Key, StringComparer.Ordinal).ToList();
		section.Clear();
		foreach (var (key, value) in values) section[key] = value;
		return Serialize(root);
	}

	private static JsonObject? Parse(byte[] json)
	{
		try { return JsonNode.Parse(json) as JsonObject; }
		catch (JsonException) { return null; }
	}

	/// Rewritten meta is serialized with the minimal encoder.
	private static readonly JsonSerializerOptions Options = new()
	{
		Encoder = MinimalJsonEncoder.Instance,
	};
	private static byte[] Serialize(JsonObject root) => JsonSerializer.SerializeToUtf8Bytes(root, options: Options);
}
