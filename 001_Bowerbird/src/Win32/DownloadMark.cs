/*
 * Marks a file saved from another device as downloaded from the internet (the Mark of the Web):
 * a Zone.Identifier stream beside the file names the Internet zone and the server it came from,
 * so Windows and other apps treat it with the same care as a browser download.
 */
namespace Bowerbird.Win32;

internal static class DownloadMark
{
    private const int InternetZone = 3;

    /// <summary>
    /// Writes the mark onto <paramref name="path"/>. A volume without alternate streams, such as
    /// FAT32, can't hold it; that is logged and the file stays as it is.
    /// </summary>
    public static void Apply(string path, Uri source)
    {
        try
        {
            File.WriteAllText(path + ":Zone.Identifier",
                $"[ZoneTransfer]\r\nZoneId={InternetZone}\r\nHostUrl={source.AbsoluteUri}\r\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Info($"no download mark on a saved file: {e.Message}");
        }
    }
}
