// Bowerbird — the sync code: 24 Crockford base32 characters from 120 bits of entropy,
// from which every device in one group derives the same group id, auth token, and
// data-encryption key.
//
//   group id        = hex(HKDF(120 bits, salt, "group-id", 32)[..16])
//   auth token      = base64url(HKDF(120 bits, salt, "auth", 32))
//   data key        = HKDF(120 bits, salt, "enc", 32)
//   auth hash       = hex(sha256(auth-token-ascii))
//   HKDF { salt = "bowerbird-v1", hash = SHA-256 } derives all three.

using System.Security.Cryptography;
using System.Text;

namespace Bowerbird.Core;

public sealed class SyncCodeFormatException : FormatException
{
    /// <summary>
    /// Tells which check failed; Character is set only for InvalidCharacter and Length only for
    /// WrongLength.
    /// </summary>
    public SyncCodeFormatError Error { get; }
    public char? Character { get; }
    public int? Length { get; }

    private SyncCodeFormatException(SyncCodeFormatError error, char? character, int? length, string message)
        : base(message)
    {
        Error = error;
        Character = character;
        Length = length;
    }

    internal static SyncCodeFormatException InvalidCharacter(char c) => new(
        SyncCodeFormatError.InvalidCharacter,
        c,
        null,
        "Invalid character in sync code."
    );

    internal static SyncCodeFormatException WrongLength(int length) => new(
        SyncCodeFormatError.WrongLength,
        null,
        length,
        $"A sync code has 24 characters, not {length}."
    );
}

public sealed class SyncCode : IEquatable<SyncCode>
{
    /// <summary>
    /// 15 bytes are 120 bits, exactly 24 Crockford characters of 5 bits each, so neither direction
    /// has padding bits.
    /// </summary>
    public const int ByteCount = 15;
    public const int CharacterCount = 24;
    public const string DeepLinkScheme = "bowerbird";
    public const string DeepLinkHost = "join";
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("bowerbird-v1");

    /// <summary>
    /// RawBytes hands out a copy and FromRawBytes stores one, so callers never hold this array.
    /// </summary>
    private readonly byte[] _raw;

    private SyncCode(byte[] raw) => _raw = raw;

    /// <summary>Raw 120 bits, as a copy.</summary>
    public byte[] RawBytes => [.. _raw];

    public static SyncCode FromRawBytes(ReadOnlySpan<byte> raw)
    {
        if (raw.Length != ByteCount)
        {
            throw new ArgumentException($"A sync code is {ByteCount} bytes.", nameof(raw));
        }
        return new SyncCode(raw.ToArray());
    }

    public static SyncCode Generate() => new(RandomNumberGenerator.GetBytes(ByteCount));

    /// <summary>
    /// The code from Crockford base32 text, as a person wrote it: case, dashes, and
    /// whitespace are tolerated, and I, L and O read as 1, 1 and 0.
    /// </summary>
    public static SyncCode Parse(string text)
    {
        var builder = new StringBuilder(CharacterCount);
        // Uppercasing first lets lowercase input match the alphabet; dashes and whitespace
        // anywhere are skipped before the 24 characters are counted.
        var normalized = text.ToUpperInvariant();

        foreach (var c in normalized)
        {
            if (c is '-' || char.IsWhiteSpace(c))
            {
                continue;
            }
            var mapped = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            if (!CrockfordBase32.IsValid(mapped)) throw SyncCodeFormatException.InvalidCharacter(mapped);
            builder.Append(mapped);
        }
        // The length is counted after separators are dropped, so the reported length is the number
        // of code characters found.
        if (builder.Length != CharacterCount)
        {
            throw SyncCodeFormatException.WrongLength(builder.Length);
        }
        var raw = CrockfordBase32.Decode(builder.ToString());
        if (raw is null || raw.Length != ByteCount)
        {
            throw SyncCodeFormatException.WrongLength(builder.Length);
        }
        return new SyncCode(raw);
    }

    /// <summary>
    /// Returns null for null or malformed text instead of throwing; only SyncCodeFormatException is
    /// caught.
    /// </summary>
    public static SyncCode? TryParse(string? text)
    {
        if (text is null)
        {
            return null;
        }
        try
        {
            return Parse(text);
        }
        catch (SyncCodeFormatException)
        {
            return null;
        }
    }

    /// <summary>The 24 characters in groups of four joined by dashes, for reading out loud.</summary>
    public string Formatted
    {
        get
        {
            var chars = CrockfordBase32.Encode(_raw);
            // The 24 characters split into (24 + 3) / 4 = 6 groups of four; the Min only matters
            // for a shorter final group.
            return string.Join('-', Enumerable.Range(0, (chars.Length + 3) / 4)
                .Select(i => chars.Substring(i * 4, Math.Min(4, chars.Length - i * 4))));
        }
    }

    public override string ToString()
    {
        const string prefix = "SyncCode(••••-…-";
        // Shows only the last group of four and hides the first twenty characters.
        return prefix + Formatted[^4..] + ")";
    }

    /// <summary>
    /// Recomputed on every access, nothing is cached; each label gives an unrelated output. GroupId
    /// keeps 16 of the 32 bytes, giving 32 hex characters, and AuthToken's 32 bytes become 43
    /// base64url characters.
    /// </summary>
    private byte[] Derive(string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, _raw, outputLength: 32,
                       salt: Salt, info: Encoding.UTF8.GetBytes(info));

    /// <summary>32 hex characters.</summary>
    public string GroupId => Convert.ToHexStringLower(Derive("group-id").AsSpan(0, 16));

    /// <summary>
    /// The authentication token: base64url-encoded HKDF output, ASCII.
    /// </summary>
    public string AuthToken => Base64Url.Encode(Derive("auth"));

    /// <summary>Hex SHA-256 of the ASCII <see cref="AuthToken"/>.</summary>
    public string AuthHash => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(AuthToken)));

    /// <summary>AES-256 key for sealing items.</summary>
    public byte[] EncryptionKey => Derive("enc");

    /// <summary>
    /// The sync code as a link another device can hand to Bowerbird: the dashed
    /// code behind the app scheme.
    /// </summary>
    public string JoinUrl => $"{DeepLinkScheme}://{DeepLinkHost}?code={Formatted}";

    /// <summary>
    /// The code from a <c>bowerbird://join?code=…</c> link, or null when the URL is not one,
    /// or carries a code that does not parse.
    /// </summary>
    public static SyncCode? FromJoinUrl(string url)
    {
        // A null url, or text that is not an absolute URI after trimming, gives null rather than
        // throwing.
        if (url is null || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Scheme and host compare ignoring case, so an uppercased link is accepted too.
        if (!string.Equals(uri.Scheme, DeepLinkScheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, DeepLinkHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A missing code parameter gives null from GetValueOrDefault, which TryParse passes back
        // as null; a present value gets the same tolerance as Parse.
        return TryParse(QueryString.Parse(uri.Query).GetValueOrDefault("code"));
    }

    public bool Equals(SyncCode? other) => other is not null && _raw.AsSpan().SequenceEqual(other._raw);
    public override bool Equals(object? obj) => Equals(obj as SyncCode);
    public override int GetHashCode()
    {
        var h = new HashCode();
        // Hashes the raw bytes, consistent with Equals.
        h.AddBytes(_raw);
        return h.ToHashCode();
    }
    /// <summary>
    /// Two nulls are equal; a null and a non-null are not.
    /// </summary>
    public static bool operator ==(SyncCode? a, SyncCode? b) => a?.Equals(b) ?? b is null;
    public static bool operator !=(SyncCode? a, SyncCode? b) => !(a == b);
}
