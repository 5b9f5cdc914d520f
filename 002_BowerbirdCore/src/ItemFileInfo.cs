/*
 * Immutable record describing an attached file, with a self-check that its size and chunk fields
 * agree.
 */
namespace Bowerbird.Core;

public sealed record ItemFileInfo(string Name, string Mime, long Bytes, int ChunkSize, int Chunks, string? Thumb)
{
    /// <summary>
    /// False for an empty name, a non-positive ChunkSize, or Bytes outside 0 to 2^31 inclusive;
    /// short-circuiting means FileChunks.Count only runs once those checks pass.
    /// </summary>
    public bool IsConsistent =>
        Name.Length > 0 && Bytes is >= 0 and <= 2147483648L && ChunkSize > 0
        && Chunks == FileChunks.Count(Bytes, ChunkSize);
}
