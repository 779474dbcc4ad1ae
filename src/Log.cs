/*
 * Appends timestamped lines to the application log file under a lock. Before each write it checks
 * the file size, and once the file exceeds 512 KiB it is renamed to ".1", replacing any earlier
 * copy. This keeps at most two files. Every failure is swallowed.
 */
using System;
using System.IO;

namespace Pelbera;

/// <summary>Append-only diagnostic log with a single rollover file.</summary>
public static class Log
{
    private const long MaxBytes = 512 * 1024;
    private static readonly object Gate = new();

    /// <summary>
    /// Level tags are padded to five characters so that log columns line up.
    /// </summary>
    public static void Info(string message) => Write("INFO ", message);

    /// <summary>
    /// Error records the full type name and the stack trace, while Warn keeps only the short type
    /// name and the message.
    /// </summary>
    public static void Error(string context, Exception ex) =>
        Write("ERROR", $"{context}: {ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

    public static void Warn(string context, Exception ex) =>
        Write("WARN ", $"{context}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                string path = AppPaths.LogFile;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MaxBytes)
                {
                    string old = path + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostics must never crash the app.
        }
    }
}
