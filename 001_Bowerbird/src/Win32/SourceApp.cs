/*
 * Names the app a capture or a drop came from: the process behind the foreground window, by its
 * executable. The id is the executable's full path and the name its file description, falling
 * back to the product name and then the file name. This app's own windows give no source.
 */
using System.Diagnostics;
using System.Text;

namespace Bowerbird.Win32;

/// <summary>A source app: its display name and its id, the executable's full path (also where its
/// icon comes from).</summary>
internal sealed record SourceAppInfo(string Name, string Id);

internal static class SourceApp
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>Display names by executable path, read from the file once per app.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Names = new();

    /// <summary>The app owning the foreground window; null when there is none, when it belongs to
    /// <paramref name="ownPid"/>, or when its executable can't be read.</summary>
    public static SourceAppInfo? Foreground(uint ownPid)
    {
        var hwnd = Native.GetForegroundWindow();
        if (hwnd == nint.Zero) return null;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0 || pid == ownPid) return null;
        if (ExecutablePath(pid) is not { } path) return null;
        return new SourceAppInfo(Names.GetOrAdd(path, DisplayName), path);
    }

    /// <summary>The limited query right is enough even for an elevated process.</summary>
    private static string? ExecutablePath(uint pid)
    {
        var process = Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == nint.Zero) return null;
        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return Native.QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally { Native.CloseHandle(process); }
    }

    private static string DisplayName(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(info.FileDescription)) return info.FileDescription.Trim();
            if (!string.IsNullOrWhiteSpace(info.ProductName)) return info.ProductName.Trim();
        }
        catch (Exception) { }
        return Path.GetFileNameWithoutExtension(path);
    }
}
