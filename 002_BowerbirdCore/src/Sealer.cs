// Bowerbird — AES-256-GCM sealing of each stored item's protected payload.
// The sealed form is nonce, ciphertext, then tag; the item id is the associated data.

using System.Security.Cryptography;
using System.Text;

namespace Bowerbird.Core;

public sealed class SealerException : CryptographicException
{
    public SealerException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class Sealer
{
    /// <summary>
    /// The sealed layout is a 12-byte nonce, ciphertext as long as the plaintext, then a 16-byte
    /// tag, so 5 plaintext bytes seal to 33.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public Sealer(SyncCode code) : this(code.EncryptionKey) { }

    public Sealer(byte[] key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("AES-256 key must be 32 bytes", nameof(key));
        }
        // Cloned so later writes to the caller's array do not change the key.
        _key = (byte[])key.Clone();
    }

    public override string ToString() => "Sealer(•••)";

    public byte[] Seal(ReadOnlySpan<byte> plaintext, string associatedData, byte[]? nonce = null)
    {
        if (nonce is not null && nonce.Length != NonceSize)
        {
            throw new ArgumentException("Nonce must be 12 bytes", nameof(nonce));
        }
        var combined = new byte[NonceSize + plaintext.Length + TagSize];
        var nonceSpan = combined.AsSpan(0, NonceSize);
        // With no nonce given a random one is filled in; a given nonce makes the output repeatable
        // for the same key, plaintext and id.
        if (nonce is null)
        {
            RandomNumberGenerator.Fill(nonceSpan);
        }
        else
        {
            nonce.CopyTo(nonceSpan);
        }
        using var gcm = new AesGcm(_key, TagSize);
        // The UTF-8 item id is authenticated but not stored, so Open needs the same id or the tag
        // check fails.
        gcm.Encrypt(
            nonceSpan,
            plaintext,
            combined.AsSpan(NonceSize, plaintext.Length),
            combined.AsSpan(NonceSize + plaintext.Length, TagSize),
            Encoding.UTF8.GetBytes(associatedData)
        );
        return combined;
    }

    /// <summary>
    /// The associated data is FileChunks.Aad of the id, index and count rather than the bare id, so
    /// OpenChunk succeeds only with the same three values the chunk was sealed with.
    /// </summary>
    public byte[] SealChunk(ReadOnlySpan<byte> plaintext, string itemId, int index, int chunks, byte[]? nonce = null) =>
        Seal(plaintext, FileChunks.Aad(itemId, index, chunks), nonce);

    public byte[] OpenChunk(ReadOnlySpan<byte> combined, string itemId, int index, int chunks) =>
        Open(combined, FileChunks.Aad(itemId, index, chunks));

    public byte[] Open(ReadOnlySpan<byte> combined, string associatedData)
    {
        // Anything under 28 bytes cannot hold a nonce and tag; an empty plaintext seals to exactly
        // 28.
        if (combined.Length < NonceSize + TagSize)
        {
            throw new SealerException("Sealed data is too short.");
        }
        var cipherLength = combined.Length - NonceSize - TagSize;
        var plaintext = new byte[cipherLength];
        try
        {
            using var gcm = new AesGcm(_key, TagSize);
            gcm.Decrypt(
                combined[..NonceSize],
                combined.Slice(NonceSize, cipherLength),
                combined[(NonceSize + cipherLength)..],
                plaintext,
                Encoding.UTF8.GetBytes(associatedData)
            );
        }
        catch (CryptographicException e)
        {
            // A tag mismatch or other cipher failure is rethrown as SealerException, which still
            // derives from CryptographicException, so existing catches keep working.
            throw new SealerException("Could not open sealed data.", e);
        }
        return plaintext;
    }
}
