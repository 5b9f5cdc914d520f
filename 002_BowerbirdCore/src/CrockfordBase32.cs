// Bowerbird — Crockford base32: the alphabet a sync code is written in.
//
// A sync code may be typed by hand, so the alphabet leaves out letters that blur together.

using System.Text;

namespace Bowerbird.Core;

internal static class CrockfordBase32
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Packs bits most-significant first into 5-bit groups and pads the last partial group with
    /// zero bits on the right. Example: byte 0xFF emits 11111 as 'Z', then 111 padded to 11100 = 28
    /// as 'W', giving "ZW".
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        var builder = new StringBuilder((data.Length * 8 / 5) + 1);
        uint buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                builder.Append(Alphabet[(int)((buffer >> (bits - 5)) & 31)]);
                bits -= 5;
            }
            // Keeps only the bits not yet emitted, so the buffer never holds more than 12 bits.
            buffer &= (1U << bits) - 1;
        }
        if (bits > 0)
        {
            builder.Append(Alphabet[(int)((buffer << (5 - bits)) & 31)]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Null on any character that is not in the alphabet — never decodes the wrong bytes.
    /// </summary>
    public static byte[]? Decode(string text)
    {
        // IndexOf is case-sensitive, so lowercase letters and I, L, O give null; SyncCode.Parse
        // uppercases and maps them first. Leftover bits under 8 are dropped, so 24 characters give
        // exactly 15 bytes and empty text gives an empty array.
        var bytes = new List<byte>(text.Length * 5 / 8);
        uint buffer = 0;
        var bits = 0;
        foreach (var c in text)
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0)
            {
                return null;
            }
            buffer = (buffer << 5) | (uint)value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
            buffer &= (1U << bits) - 1;
        }
        return bytes.ToArray();
    }

    public static bool IsValid(char c) => Alphabet.Contains(c);
}
