// Bowerbird — query string parsing without HttpUtility.

namespace Bowerbird.Core;

public static class QueryString
{
    /// <summary>
    /// Pairs split manually on '&amp;' and '='. An entry with no '=' reads as an empty
    /// value; a repeated name keeps the last value.
    /// </summary>
    public static Dictionary<string, string> Parse(string? query)
    {
        // Keys compare ordinally, so names are case-sensitive and "Code" does not match "code".
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query))
        {
            return result;
        }
        // Only leading '?' characters are trimmed; empty segments such as those from "&&" are
        // dropped.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on the first '=' only, so "a=b=c" gives name "a" and value "b=c".
            var equals = pair.IndexOf('=');
            var name = equals < 0 ? pair : pair[..equals];
            var value = equals < 0 ? "" : pair[(equals + 1)..];
            try
            {
                // Percent escapes are decoded but '+' stays '+' rather than becoming a space.
                result[Uri.UnescapeDataString(name)] = Uri.UnescapeDataString(value);
            }
            catch (UriFormatException)
            {
                // a malformed escape is skipped
            }
        }
        return result;
    }
}
