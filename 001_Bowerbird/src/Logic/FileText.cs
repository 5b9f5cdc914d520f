/*
 * Rules and wording for files: sizes and extensions as shown, which file types can run code when
 * opened and the warning before opening one from another device, and which dropped paths are sent.
 */
using Bowerbird.Core;

namespace Bowerbird.Logic;

public static class FileText
{
    /// <summary>The core's binary size text, like "12 MB".</summary>
    public static string Size(long bytes) => ByteSize.Format(bytes);

    /// <summary>The lowercase extension with its dot, like ".exe", or "file" when the name has none.
    /// Trailing dots and spaces, which Windows drops, are dropped first.</summary>
    public static string Extension(string name)
    {
        var extension = Path.GetExtension(name.TrimEnd('.', ' '));
        return extension.Length > 0 ? extension.ToLowerInvariant() : "file";
    }
}

/// <summary>File types that run code or change the system when opened.</summary>
public static class RiskyFiles
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".msix", ".appx", ".appinstaller",
        ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".jar", ".lnk", ".url", ".scf", ".reg", ".inf", ".application", ".appref-ms",
        ".iso", ".img", ".vhd", ".vhdx", ".docm", ".xlsm", ".pptm",
    };

    /// <summary>True for a name or path whose extension is one of the risky ones.</summary>
    public static bool IsRisky(string nameOrPath) => Extensions.Contains(FileText.Extension(nameOrPath));

    /// <summary>The confirmation before opening a risky file that came from another device.</summary>
    public static (string Title, string Body, string Open) OpenWarning(string name, string device) =>
        (L10n.F("Open “{0}”?", name),
         L10n.F("This file came from {0}. Files like this can run programs on this PC. Open it only if you know what it is.",
             device.Length > 0 ? device : L10n.S("another device")),
         L10n.S("Open"));
}

/// <summary>A path dropped onto a panel: a folder, or a file and its size.</summary>
public sealed record DroppedPath(string Path, bool IsDirectory, long Bytes);

/// <summary>Which dropped paths are sent, and the one line that says what was refused.</summary>
public sealed record DropPlan(IReadOnlyList<string> Send, string? Refusal)
{
    /// <summary>Folders are refused, and so are files over <paramref name="maxBytes"/> or the plan's
    /// file limit, whichever is smaller. Everything else is sent in the order dropped.</summary>
    public static DropPlan For(IEnumerable<DroppedPath> paths, long maxBytes, GroupLimits? limits)
    {
        var limit = Math.Min(maxBytes, limits?.FileLimit ?? maxBytes);
        var send = new List<string>();
        var refused = new List<DroppedPath>();
        foreach (var path in paths)
        {
            if (path.IsDirectory || path.Bytes > limit) refused.Add(path);
            else send.Add(path.Path);
        }

        string? refusal = refused switch
        {
            [] => null,
            [{ IsDirectory: true } one] => L10n.F("Couldn't send “{0}”: folders can't be sent", Name(one)),
            [var one] when limits is not null => L10n.F("Couldn't send “{0}”. ", Name(one)) + PlanMessages.FileTooLarge(limits.Plan, limit),
            [var one] => L10n.F("Couldn't send “{0}”: it is larger than {1}", Name(one), ByteSize.Format(limit)),
            _ => L10n.F("{0} items weren't sent: folders and files larger than {1} can't be sent", refused.Count, ByteSize.Format(limit)),
        };
        return new DropPlan(send, refusal);
    }

    private static string Name(DroppedPath path) =>
        System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path.Path));
}
