/*
 * Builds the text stored as a row's search key. Each value is decomposed, stripped of its
 * combining accents, recomposed and lowercased, and then the three values are joined by newlines.
 */
using System.Globalization;
using System.Text;

namespace Bowerbird.Core;

/// <summary>
/// Folding and joining for <c>searchKey</c>. Every column is NFKD-folded before it lands, so
/// the key contains no accents and no compatibility ligatures and the query side has to fold
/// what it matches against to the same shape.
/// </summary>
internal static class SearchKey
{
	/// <summary>Accents out (they decompose to combining marks and are stripped), ligatures and <c>1/2</c> expanded, then recomposed and lowercased.</summary>
	public static string Fold(string text)
	{
		string form = text.Normalize(NormalizationForm.FormKD);
		var builder = new StringBuilder(form.Length);
		foreach (char c in form)
		{
			if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
				builder.Append(c);
		}
		// Example: "Café" decomposes to "Cafe" plus a combining acute, loses the mark, and comes
		// out as "cafe".
		return builder.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
	}

	/// <summary>The text it matched, then the app, then which device.</summary>
	public static string Make(string? text, string? app, string device)
	{
		const char Separator = '\n';
		// Null text or app folds as empty, so Make("Hi", null, "Mac") gives "hi", "" and "mac"
		// joined by newlines.
		Span<string> columns = [Fold(text ?? ""), Fold(app ?? ""), Fold(device)];
		return string.Join(Separator, columns);
	}
}
