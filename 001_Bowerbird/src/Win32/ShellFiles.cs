/*
 * The shell's side of file actions: opening a file with its default app, showing it selected in
 * File Explorer, and finding the Downloads folder. Also the pointer state panels ask about while
 * a gesture is in flight: whether the primary button is down and whether the cursor is over a
 * window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Bowerbird.Win32;

internal static class ShellFiles
{
    private const int SM_SWAPBUTTON = 23;
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private static readonly Guid FolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Opens the file as a double-click in File Explorer would.</summary>
    public static void Open(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    /// <summary>Opens File Explorer on the file's folder with the file selected.</summary>
    public static void Reveal(string path)
        => Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose();

    /// <summary>The user's Downloads folder, wherever it was moved; the default place under the
    /// profile when the shell can't say.</summary>
    public static string DownloadsFolder()
    {
        var id = FolderDownloads;
        var result = Native.SHGetKnownFolderPath(ref id, 0, nint.Zero, out var buffer);
        // The buffer is freed even when the call fails.
        try
        {
            if (result == Native.S_OK && Marshal.PtrToStringUni(buffer) is { Length: > 0 } path) return path;
        }
        finally { Marshal.FreeCoTaskMem(buffer); }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>Whether the primary mouse button is down right now; with swapped buttons that is
    /// the right one.</summary>
    public static bool PrimaryButtonDown()
    {
        var button = Native.GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON;
        return (Native.GetAsyncKeyState(button) & 0x8000) != 0;
    }

    /// <summary>Whether the cursor is inside the window's rectangle.</summary>
    public static bool CursorOver(nint hwnd)
    {
        if (!Native.GetCursorPos(out var point) || !Native.GetWindowRect(hwnd, out var rect)) return false;
        return point.X >= rect.Left && point.X < rect.Right && point.Y >= rect.Top && point.Y < rect.Bottom;
    }
}
