/*
 * Rules over copied text and typed codes: spotting a one-time login code, stripping tracking
 * parameters from links, and reading an invite code however it was typed or linked.
 */
using System.Text.RegularExpressions;

namespace Bowerbird.Core;

/// <summary>Spots a one-time login code (2FA) in copied text.</summary>
public static class OneTimeCode
{
    static readonly Regex Bare = new(@"^\d{6,8}$|^\d{3}[ -]\d{3}$|^\d{4}[ -]\d{4}$");
    static readonly Regex InMessage = new(@"(?<!\d|\d[.,])\d{4,8}(?!\d|[.,]\d)");
    static readonly Regex Keyword = new(@"\b(code|codes|otp|passcode|pin|verification|verify|login|sign[- ]?in|2fa|one[- ]time)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The code when the text is one (6–8 digits, or two groups of 3 or of 4 split by a space or
    /// dash), or a short message that names a code and carries one of 4–8 digits; otherwise null.
    /// </summary>
    public static string? Find(string text)
    {
        var trimmed = text.Trim();
        if (Bare.IsMatch(trimmed)) return trimmed;
        if (trimmed.Length > 300 || !Keyword.IsMatch(trimmed)) return null;
        var match = InMessage.Match(trimmed);
        return match.Success ? match.Value : null;
    }
}

/// <summary>Removes tracking parameters from the links in a text.</summary>
public static class LinkCleaner
{
    static readonly Regex Link = new(@"https?://[^\s<>""']*[^\s<>""'.,;:!?)]", RegexOptions.IgnoreCase);
    static readonly HashSet<string> Tracking = new(StringComparer.OrdinalIgnoreCase)
    {
        "fbclid", "gclid", "dclid", "gbraid", "wbraid", "msclkid", "yclid", "twclid", "ttclid", "igshid",
        "mc_cid", "mc_eid", "_hsenc", "_hsmi", "mkt_tok", "oly_anon_id", "oly_enc_id", "vero_id", "rb_clickid",
    };

    /// <summary>The text with its links cleaned; null when nothing changed.</summary>
    public static string? Clean(string text)
    {
        var cleaned = Link.Replace(text, m => CleanLink(m.Value));
        return cleaned == text ? null : cleaned;
    }

    static string CleanLink(string link)
    {
        var hashAt = link.IndexOf('#');
        var fragment = hashAt < 0 ? "" : link[hashAt..];
        var beforeFragment = hashAt < 0 ? link : link[..hashAt];
        var queryAt = beforeFragment.IndexOf('?');
        if (queryAt < 0) return link;
        var kept = beforeFragment[(queryAt + 1)..].Split('&')
            .Where(pair => pair.Length > 0 && !IsTracking(pair.Split('=')[0])).ToList();
        var query = kept.Count == 0 ? "" : "?" + string.Join('&', kept);
        return beforeFragment[..queryAt] + query + fragment;
    }

    static bool IsTracking(string name) => name.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) || Tracking.Contains(name);
}

/// <summary>Invite codes: 8 letters and digits, written XXXX-XXXX.</summary>
public static class InviteCode
{
    /// <summary>The code in its written form, whatever case, spaces or dashes it was typed with; null when it isn't one.</summary>
    public static string? Normalize(string? text)
    {
        if (text is null) return null;
        var chars = text.Where(c => c != '-' && !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray();
        if (chars.Length != 8 || !chars.All(char.IsAsciiLetterOrDigit)) return null;
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }

    /// <summary>The code of a <c>bowerbird://invite/CODE</c> link; null for any other link.</summary>
    public static string? FromUri(Uri uri) =>
        uri.IsAbsoluteUri && uri.Host.Equals("invite", StringComparison.OrdinalIgnoreCase)
            ? Normalize(Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')))
            : null;
}
