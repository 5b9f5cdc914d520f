/*
 * Log.Start sets the file path, creates its folder, renames a file over 2,000,000 bytes to the
 * same name plus ".1" (replacing any earlier one), and then installs Append as the core log sink.
 * Info and Error pass through CoreLog, which hands each line to that sink. A lock serialises
 * appends, and IO and access errors are ignored in both setup and writing.
 */
using Bowerbird.Core;

namespace Bowerbird;

/// <summary>A small rolling log file. Core log lines are written here through the core's sink.</summary>
internal static class Log
{
    private static readonly object Lock = new();
    private static string? _path;

    public static void Start(string path)
    {
        _path = path;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The size is checked only once per Start, so a single run can grow the file past the
            // limit.
            if (File.Exists(path) && new FileInfo(path).Length > 2_000_000)
            {
                File.Move(path, path + ".1", overwrite: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        CoreLog.Sink = Append;
    }

    public static void Info(string message) => CoreLog.Info(message);

    public static void Error(string message) => CoreLog.Error(message);

    private static void Append(string line)
    {
        // Lines sent before Start sets a path are dropped.
        if (_path is null)
        {
            return;
        }

        lock (Lock)
        {
            try
            {
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
