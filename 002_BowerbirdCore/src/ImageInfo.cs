/*
 * Immutable record describing one image; Ocr can be omitted at construction and then stays null.
 */
namespace Bowerbird.Core;

public sealed record ImageInfo(ImageFormat Format, int Width, int Height, int Bytes, string? Thumb, string? Ocr = null);
