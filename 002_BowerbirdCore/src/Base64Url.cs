// Bowerbird — base64url: the base64 alphabet with no padding, '-' and '_' in place of
// '+' and '/'.

namespace Bowerbird.Core;

internal static class Base64Url
{
    /// <summary>
    /// 32 bytes give 44 base64 characters ending in one '='; after trimming, 43 remain.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data, Base64FormattingOptions.None)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
}
