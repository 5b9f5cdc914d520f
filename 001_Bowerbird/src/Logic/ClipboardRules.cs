/*
 * The clipboard rules that need no Windows call: what to keep from the formats on offer, which
 * texts look like secrets, how long to wait for a busy clipboard, and the CF_HDROP block that
 * puts files on the clipboard. Decide honours the sources' opt-outs: a CanIncludeInClipboardHistory
 * value of 0 and the ExcludeClipboardContentFromMonitorProcessing marker, which password managers
 * set.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace Bowerbird.Logic;

/// <summary>Which formats the clipboard offers, before any content is read.</summary>
/// <param name="FormatNames">The names of the registered formats on offer.</param>
/// <param name="CanIncludeInHistory">The CanIncludeInClipboardHistory value, or null when the
/// source set none.</param>
public sealed record ClipboardSnapshot(bool HasText, bool HasPng, bool HasBitmap, bool HasFileList,
    IReadOnlySet<string> FormatNames, uint? CanIncludeInHistory);

/// <summary>What to read: nothing, the text, the PNG, or the DIB.</summary>
public enum ClipboardDecision { Skip, Text, Png, Dib }

/// <summary>A decision with the reason it was made, for the log.</summary>
public sealed record ClipboardVerdict(ClipboardDecision Decision, string Reason);

public static class ClipboardRules
{
    private const string ExcludeFromMonitoring = "ExcludeClipboardContentFromMonitorProcessing";

    /// <summary>Text wins over images, so a copy from an editor that also offers a picture of
    /// the text keeps the text; a PNG wins over a bitmap.</summary>
    public static ClipboardVerdict Decide(ClipboardSnapshot snapshot)
    {
        if (snapshot.CanIncludeInHistory == 0)
            return new(ClipboardDecision.Skip, "the source keeps it out of clipboard history");
        if (snapshot.FormatNames.Contains(ExcludeFromMonitoring))
            return new(ClipboardDecision.Skip, "the source asks clipboard monitors to ignore it");
        // Files copied in File Explorer come with their icon or a picture of them; neither is the copy.
        if (snapshot.HasFileList) return new(ClipboardDecision.Skip, "a file list");
        if (snapshot.HasText) return new(ClipboardDecision.Text, "text");
        if (snapshot.HasPng) return new(ClipboardDecision.Png, "PNG image");
        if (snapshot.HasBitmap) return new(ClipboardDecision.Dib, "bitmap");
        return new(ClipboardDecision.Skip, "no text or image");
    }

    // Private keys, well-known token shapes and JSON Web Tokens.
    private static readonly Regex PrivateKey = new(@"-----BEGIN [A-Z ]*PRIVATE KEY-----");
    private static readonly Regex Token = new(
        @"^(gh[pousr]_[A-Za-z0-9]{36,}|github_pat_\w{22,}|xox[abposr]-[\w-]{10,}|AKIA[0-9A-Z]{16}"
        + @"|AIza[\w-]{35}|sk_live_\w{16,}|sk-[\w-]{20,}|eyJ[\w-]+\.eyJ[\w-]+\.[\w-]+)$");

    /// <summary>False when secrets are skipped and the text looks like a password or a key: a
    /// private key block, a well-known access token, or one word of 8 to 64 characters that mixes
    /// lower and upper case letters, digits and symbols and is no path, web or mail address.</summary>
    public static bool KeepsText(string text, bool skipSecrets)
    {
        if (!skipSecrets) return true;
        if (PrivateKey.IsMatch(text)) return false;
        var word = text.Trim();
        if (word.Length < 8 || word.Any(char.IsWhiteSpace)) return true;
        if (Token.IsMatch(word)) return false;
        return !(word.Length <= 64 && LooksLikePassword(word));
    }

    private static bool LooksLikePassword(string word)
    {
        // A path or an address, however mixed its characters, is no password.
        if (word.IndexOfAny(['/', '\\']) >= 0 || Regex.IsMatch(word, @"^[^@]+@[^@]+\.[A-Za-z]{2,}$")) return false;
        return word.Any(char.IsLower) && word.Any(char.IsUpper) && word.Any(char.IsDigit)
            && word.Any(c => !char.IsLetterOrDigit(c));
    }
}

/// <summary>How long to wait before reading the clipboard, and again while another process holds it.</summary>
public static class ClipboardRetry
{
    /// <summary>The pause after a change, so the source finishes offering its formats.</summary>
    public static readonly TimeSpan FirstRead = TimeSpan.FromMilliseconds(50);

    /// <summary>The pause between attempts to open the clipboard within one read.</summary>
    public static readonly TimeSpan OpenPause = TimeSpan.FromMilliseconds(10);

    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(2);

    /// <summary>The wait before reading again after <paramref name="busyReads"/> busy reads in a
    /// row; null once 2 s of retries are used up.</summary>
    public static TimeSpan? After(int busyReads) =>
        busyReads >= 1 && busyReads * Step <= GiveUpAfter ? Step : null;
}

/// <summary>The CF_HDROP clipboard block for a list of files.</summary>
public static class FileDropFormat
{
    /// <summary>The DROPFILES header, 20 bytes.</summary>
    private const int HeaderSize = 20;

    /// <summary>A DROPFILES header (file list at offset 20, wide characters) followed by each path
    /// in UTF-16 ending in a NUL, and one more NUL ending the list.</summary>
    public static byte[] Build(IReadOnlyList<string> paths)
    {
        var list = string.Concat(paths.Select(p => p + "\0")) + "\0";
        var bytes = new byte[HeaderSize + Encoding.Unicode.GetByteCount(list)];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, HeaderSize);            // pFiles
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 1);          // fWide
        Encoding.Unicode.GetBytes(list, bytes.AsSpan(HeaderSize));
        return bytes;
    }
}
