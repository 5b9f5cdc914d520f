// Bowerbird — Ed25519 signing and verification, RFC 8032, in a dependency-free core.

using System.Numerics;
using System.Security.Cryptography;

namespace Bowerbird.Core;

public static class Ed25519
{
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;

    /// <summary>
    /// P is the field prime 2^255 − 19, L the order of the base point's subgroup, and D the curve
    /// constant −121665/121666 mod P, as RFC 8032 defines them.
    /// </summary>
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != PublicKeySize || signature.Length != SignatureSize)
        {
            return false;
        }

        // A public key that is no curve point, or uses a refused encoding, makes verification
        // return false instead of throwing.
        if (Decode(publicKey) is not { } a)
        {
            return false;
        }
        var rEncoded = signature[..32];
        // R must decode to a point too, though only its bytes are compared afterwards.
        if (Decode(rEncoded) is null)
        {
            return false;
        }

        // cofactorless: S·B - k·A must encode to R
        var s = new BigInteger(signature[32..], isUnsigned: true, isBigEndian: false);
        // Since s·B depends only on s mod L, refusing s ≥ L stops s + L from verifying as a second
        // form of the same signature.
        if (s >= L)
        {
            return false;
        }

        var k = HashToScalar(rEncoded, publicKey, message);

        return Encode(Add(Multiply(s, B), Multiply(k, Negate(a))))
            .AsSpan()
            .SequenceEqual(rEncoded);
    }

    /// <summary>
    /// The public key for a 32-byte RFC 8032 seed.
    /// </summary>
    public static byte[] PublicKey(ReadOnlySpan<byte> seed) => Encode(Multiply(Expand(seed).Scalar, B));

    /// <summary>Deterministic RFC 8032 Ed25519 signing for a 32-byte seed.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> message)
    {
        var (scalar, prefix) = Expand(seed);
        var publicKey = Encode(Multiply(scalar, B));
        // The nonce comes from the secret upper half of the expanded seed plus the message, so one
        // seed and message always give the same signature.
        var nonce = Mod(ToScalar(SHA512.HashData([.. prefix, .. message])), L);
        var r = Encode(Multiply(nonce, B));
        var k = HashToScalar(r, publicKey, message);
        var s = Mod(nonce + (k * scalar), L);

        var signature = new byte[SignatureSize];
        r.CopyTo(signature, 0);
        // s is below L, which is under 2^253, so its little-endian bytes always fit the 32 bytes
        // after R; unused high bytes stay zero.
        s.TryWriteBytes(signature.AsSpan(32), out _, isUnsigned: true, isBigEndian: false);
        return signature;
    }

    private static (BigInteger Scalar, byte[] Prefix) Expand(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != PublicKeySize)
        {
            throw new ArgumentException("An Ed25519 seed is 32 bytes.", nameof(seed));
        }
        var digest = SHA512.HashData(seed);
        // RFC 8032 clamping: the low three bits are cleared so the scalar is a multiple of 8, bit
        // 255 is cleared and bit 254 set; the lower 32 bytes become the scalar, the upper 32 the
        // nonce prefix.
        digest[0] &= 248;
        digest[31] = (byte)((digest[31] & 127) | 64);
        return (ToScalar(digest.AsSpan(0, 32)), digest[32..]);
    }

    private static BigInteger HashToScalar(ReadOnlySpan<byte> r, ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message) =>
        Mod(ToScalar(SHA512.HashData([.. r, .. publicKey, .. message])), L);

    // RFC 8032 reads SHA-512's output little-endian
    private static BigInteger ToScalar(ReadOnlySpan<byte> littleEndian) =>
        new(littleEndian, isUnsigned: true, isBigEndian: false);

    private static BigInteger Mod(BigInteger x) => Mod(x, P);

    private static BigInteger Mod(BigInteger x, BigInteger m)
    {
        var r = BigInteger.Remainder(x, m);
        // BigInteger.Remainder keeps the dividend's sign, so a negative remainder is shifted up
        // into [0, m); Mod(−3, 7) gives −3, then 4.
        return r.Sign < 0 ? r + m : r;
    }

    /// <summary>
    /// By Fermat's little theorem x^(P−2) is x's inverse modulo the prime P; zero maps to zero.
    /// </summary>
    private static BigInteger Inverse(BigInteger x) => BigInteger.ModPow(Mod(x), P - 2, P);

    /// <summary>
    /// Extended coordinates: the affine point is (X/Z, Y/Z) and T holds X·Y/Z, which lets Add avoid
    /// divisions until Encode.
    /// </summary>
    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    // the identity on extended coordinates is 0:1:1:0; the base point has y = 4/5 and an
    // even x, with T = X * Y mod P at Z = 1
    private static readonly Point B = BasePoint();
    private static readonly Point Identity = new(0, 1, 1, 0);

    private static Point BasePoint()
    {
        var y = Mod(4 * Inverse(5));
        var x = RecoverX(y, 0) ?? throw new InvalidOperationException("Ed25519 base point");
        return new Point(x, y, 1, Mod(x * y));
    }

    private static Point Add(Point p, Point q)
    {
        // Unified addition for the twisted Edwards curve with a = −1; it also holds when p equals
        // q, which Multiply relies on for doubling.
        var a = Mod((p.Y - p.X) * (q.Y - q.X));
        var b = Mod((p.Y + p.X) * (q.Y + q.X));
        var c = Mod(2 * p.T * q.T * D);
        var d = Mod(2 * p.Z * q.Z);
        var e = b - a;
        var f = d - c;
        var g = d + c;
        var h = b + a;
        return new Point(Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
    }

    private static Point Negate(Point p) => new(Mod(-p.X), p.Y, p.Z, Mod(-p.T));

    /// <summary>
    /// Double-and-add from the lowest bit: for 5 (binary 101) the result takes P, the addend
    /// doubles to 2P then 4P, and the result becomes 5P. A zero scalar returns Identity.
    /// </summary>
    private static Point Multiply(BigInteger scalar, Point point)
    {
        var result = Identity;
        var addend = point;
        for (; scalar.Sign > 0; scalar >>= 1)
        {
            if (!scalar.IsEven)
            {
                result = Add(result, addend);
            }
            addend = Add(addend, addend);
        }
        return result;
    }

    private static byte[] Encode(Point p)
    {
        // Divides out Z for affine x and y; y < P < 2^255 leaves the top bit of the 32
        // little-endian bytes free for x's sign.
        var zInverse = Inverse(p.Z);
        var x = Mod(p.X * zInverse);
        var y = Mod(p.Y * zInverse);
        var encoded = new byte[PublicKeySize];
        y.TryWriteBytes(encoded, out _, isUnsigned: true, isBigEndian: false);
        if (!x.IsEven)   // x's low bit rides in the top bit of y's last byte
        {
            encoded[31] |= 0x80;
        }
        return encoded;
    }

    // RFC 8032 §5.1.3, refusing the encodings the RFC refuses: wrong size, y not a field
    // element, x's sign pointing at zero, and no point at all.
    private static Point? Decode(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length != PublicKeySize)
        {
            return null;
        }
        // Works on a stack copy so clearing the sign bit leaves the caller's bytes untouched.
        Span<byte> bytes = stackalloc byte[32];
        encoded.CopyTo(bytes);
        var sign = (bytes[31] & 0x80) >> 7;
        bytes[31] &= 0x7F;
        var y = ToScalar(bytes);
        if (RecoverX(y, sign) is not { } x)
        {
            return null;
        }
        return new Point(x, y, 1, Mod(x * y));
    }

    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P)
        {
            return null;
        }
        var x2 = Mod(((y * y) - 1) * Inverse((D * y * y) + 1));
        if (x2.IsZero)
        {
            // x = 0 has only the even encoding, so a set sign bit with x = 0 is refused.
            return sign == 0 ? BigInteger.Zero : null;
        }
        // As P ≡ 5 mod 8, x2^((P+3)/8) squares to x2 or to −x2; the second case is corrected by
        // √−1, and if neither squares to x2 then y lies on no point.
        var x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        if (!Mod(x * x - x2).IsZero)
        {
            x = Mod(x * SqrtMinusOne);
        }
        if (!Mod(x * x - x2).IsZero)
        {
            return null;
        }
        // Picks the root whose low bit matches the sign bit, taking P − x for the other one.
        if (int.CreateChecked(x & 1) != sign)
        {
            x = P - x;
        }
        return x;
    }
}
