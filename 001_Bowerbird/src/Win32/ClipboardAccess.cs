/*
 * Reads and writes the Win32 clipboard through raw global-memory handles. Read opens the clipboard
 * once and lists every format on offer. It then asks ClipboardRules.Decide what to keep and copies
 * only the text or image bytes that decision needs. WriteText, WriteImage and WriteFiles all go
 * through Write, which empties and fills the clipboard via SetData and returns the new sequence
 * number so the caller can recognise its own write. Every successful open is paired with
 * CloseClipboard in a finally block.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Bowerbird.Logic;

namespace Bowerbird.Win32;

internal static class ClipboardAccess
{
    private const uint CF_BITMAP = 2;
    private const uint CF_DIB = 8;
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_ENHMETAFILE = 14;
    private const uint CF_HDROP = 15;
    private const uint CF_LOCALE = 16;
    private const uint CF_DIBV5 = 17;
    private const uint GMEM_MOVEABLE = 2;
    private const uint DropEffectCopy = 1;
    private const long MaxImageBytes = 100_000_000;
    /// <summary>
    /// CF_UNICODETEXT is UTF-16, so 4_000_000 bytes is 2_000_000 characters, plus 16 bytes of
    /// slack; a larger block is skipped rather than read.
    /// </summary>
    private const long MaxTextBytes = 4_000_000 + 16;

    private const string PngFormatName = "PNG";
    private const string CanIncludeInClipboardHistory = "CanIncludeInClipboardHistory";
    private const string ExcludeFromMonitoring = "ExcludeClipboardContentFromMonitorProcessing";
    private const string CanUploadToCloudClipboard = "CanUploadToCloudClipboard";
    private const string PreferredDropEffect = "Preferred DropEffect";

    /// <summary>
    /// RegisterClipboardFormat returns the same id for the same name, so a cached id stays valid,
    /// and a race that registers a name twice still stores the same value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, uint> Formats = new();

    /// <summary>Win32 clipboard formats are global and shared.</summary>
    public static uint Format(string name) =>
        Formats.GetOrAdd(name, Native.RegisterClipboardFormat);

    /// <summary>
    /// Retries because another process may be holding the clipboard open. A read makes 3 tries with
    /// ClipboardRetry.OpenPause between them; a write makes 10 tries 20 ms apart, blocking the
    /// calling thread for up to about 200 ms.
    /// </summary>
    private static bool Open(nint hwnd, bool forRead = false)
    {
        int attempts = forRead ? 3 : 10;
        TimeSpan pause = forRead
            ? ClipboardRetry.OpenPause
            : TimeSpan.FromMilliseconds(20);
        for (var i = 0; i < attempts; i++)
        {
            if (Native.OpenClipboard(hwnd)) return true;
            Thread.Sleep(pause);
        }
        return false;
    }

    /// <summary>
    /// Reads the clipboard once and decides what, if anything, to keep.
    /// Returns null only when Windows keeps refusing: callers retry.
    /// </summary>
    public static ClipboardContents? Read(nint hwnd)
    {
        if (!Open(hwnd, forRead: true)) return null;
        try
        {
            // Holds only the names of registered formats (ids from 0xC000 up), so ClipboardRules
            // can see markers such as the history opt-out.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasText = false; var hasPng = false;
            var hasBitmap = false; var hasFileList = false;
            var pngFormat = Format(PngFormatName);

            var format = 0u;
            var nameBuffer = new StringBuilder(256);
            // Passing 0 returns the first format and passing the previous one returns the next; 0
            // ends the list.
            while ((format = Native.EnumClipboardFormats(format)) != 0)
            {
                switch (format)
                {
                    case CF_UNICODETEXT: hasText = true; break;
                    case CF_BITMAP:
                    case CF_DIB:
                    case CF_DIBV5: hasBitmap = true; break;
                    case CF_HDROP: hasFileList = true; break;
                    case CF_ENHMETAFILE:
                    case CF_LOCALE: break;
                }
                if (format >= 0xC000)
                {
                    nameBuffer.Clear();
                    if (Native.GetClipboardFormatName(format, nameBuffer, nameBuffer.Capacity) > 0)
                        names.Add(nameBuffer.ToString());
                    if (format == pngFormat) hasPng = true;
                }
            }

            // Whether the source allows history is read before any content.
            uint? canIncludeInHistory = null;
            if (names.Contains(CanIncludeInClipboardHistory))
            {
                var marker = ReadGlobal(Native.GetClipboardData(Format(CanIncludeInClipboardHistory)), 16);
                // The marker holds a DWORD; a block shorter than 4 bytes leaves canIncludeInHistory
                // null, the same as having no marker.
                if (marker != null && marker.Length >= 4) canIncludeInHistory = BitConverter.ToUInt32(marker, 0);
            }

            // Decide sees only which formats and markers exist, so nothing is copied for an update
            // that will be skipped.
            var verdict = ClipboardRules.Decide(new ClipboardSnapshot(
                hasText, hasPng, hasBitmap, hasFileList, names, canIncludeInHistory));
            return verdict.Decision switch
            {
                ClipboardDecision.Text => new ClipboardContents(verdict, ReadText(), null, false),
                ClipboardDecision.Png => new ClipboardContents(verdict, null,
                    ReadGlobal(Native.GetClipboardData(pngFormat), MaxImageBytes), false),
                ClipboardDecision.Dib => new ClipboardContents(verdict, null,
                    ReadGlobal(Native.GetClipboardData(CF_DIB), MaxImageBytes), true),
                _ => new ClipboardContents(verdict, null, null, false),
            };
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>
    /// The global block can be larger than the string it holds, so the text is cut at the first
    /// NUL: "ab\0" followed by padding gives "ab".
    /// </summary>
    private static string? ReadText()
    {
        var data = ReadGlobal(Native.GetClipboardData(CF_UNICODETEXT), MaxTextBytes);
        if (data is null) return null;
        var text = Encoding.Unicode.GetString(data);
        var nul = text.IndexOf('\0');
        return nul >= 0 ? text[..nul] : text;
    }

    /// <summary>
    /// The handle stays owned by the clipboard, so it is only locked and unlocked, never freed. The
    /// int cast is in range because every maxBytes passed here is far below int.MaxValue.
    /// </summary>
    private static byte[]? ReadGlobal(nint handle, long maxBytes)
    {
        if (handle == nint.Zero) return null;
        var size = (long)Native.GlobalSize(handle);
        if (size <= 0 || size > maxBytes) return null;
        var ptr = Native.GlobalLock(handle);
        if (ptr == nint.Zero) return null;
        try
        {
            var data = new byte[size];
            Marshal.Copy(ptr, data, 0, (int)size);
            return data;
        }
        finally { Native.GlobalUnlock(handle); }
    }

    /// <summary>Returns the new clipboard sequence number, or 0 on failure.</summary>
    public static uint WriteText(nint hwnd, string text, bool concealed = false)
    {
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        return Write(hwnd, writer =>
        {
            writer(CF_UNICODETEXT, bytes);
            // The three opt-out formats, each with a DWORD of 0, ask monitors, clipboard history
            // and cloud clipboard to leave the text out.
            if (concealed)
            {
                writer(Format(ExcludeFromMonitoring), BitConverter.GetBytes((uint)0));
                writer(Format(CanIncludeInClipboardHistory), BitConverter.GetBytes((uint)0));
                writer(Format(CanUploadToCloudClipboard), BitConverter.GetBytes((uint)0));
            }
        });
    }

    public static uint WriteImage(nint hwnd, byte[] png, byte[]? dib)
        => Write(hwnd, writer => { writer(Format(PngFormatName), png); if (dib != null) writer(CF_DIB, dib); });

    public static uint WriteFiles(nint hwnd, IReadOnlyList<string> paths)
        => Write(hwnd, writer =>
        {
            writer(CF_HDROP, FileDropFormat.Build(paths));
            writer(Format(PreferredDropEffect), BitConverter.GetBytes(DropEffectCopy));
        });

    /// <summary>
    /// EmptyClipboard drops all earlier formats before the body writes new ones. Every format is
    /// still attempted after a failure, but any single failure makes the result 0.
    /// </summary>
    private static uint Write(nint hwnd, Action<Action<uint, byte[]>> body)
    {
        if (!Open(hwnd)) return 0;
        var ok = true;
        try
        {
            Native.EmptyClipboard();
            body((format, bytes) => ok &= SetData(format, bytes));
        }
        finally { Native.CloseClipboard(); }
        return ok ? Native.GetClipboardSequenceNumber() : 0;
    }

    private static bool SetData(uint format, byte[] bytes)
    {
        var h = Native.GlobalAlloc(GMEM_MOVEABLE, (nuint)Math.Max(1, bytes.Length));
        if (h == nint.Zero) return false;
        var ptr = Native.GlobalLock(h);
        if (ptr == nint.Zero) { Native.GlobalFree(h); return false; }
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        Native.GlobalUnlock(h);
        // Once SetClipboardData succeeds the system owns the block, so it is freed here only on
        // failure.
        if (Native.SetClipboardData(format, h) != nint.Zero) return true;
        Native.GlobalFree(h);
        return false;
    }
}
