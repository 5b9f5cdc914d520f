using Bowerbird.Logic;

namespace Bowerbird.Win32;

/// <summary>What the clipboard holds, decoded: the classification verdict, the text, and the image
/// bytes with whether they are a DIB.</summary>
internal sealed record ClipboardContents(
    ClipboardVerdict Verdict,
    string? Text,
    byte[]? ImageBytes,
    bool ImageIsDib);
