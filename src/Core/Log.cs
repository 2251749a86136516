using System;
using System.IO;

namespace Fader.Core;

/// <summary>
/// A small file log. Routing decisions and audio failures are the
/// things that cannot be re-stated later, so they are written at
/// the moment they happen.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // One lock over the size check, delete and append, so two threads cannot both delete
            // the file or interleave their lines.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var file = new FileInfo(Paths.LogFile);
                // Past about 2 MB the log is deleted and started fresh, not rotated. Earlier lines
                // are lost.
                if (file.Exists && file.Length > 2_000_000) file.Delete();
                File.AppendAllText(Paths.LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging never breaks the caller */ }
    }
}
