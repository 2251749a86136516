using System;
using System.IO;

namespace Fader.Core;

public static class Paths
{
    /// <summary>
    /// Where the local database lives. A scratch directory under
    /// FADER_DATA_DIR - the verification harness sets it - so no
    /// test ever reads or writes a user's real store.
    /// </summary>
    public static string DataDir
    {
        get
        {
            var scratch = Environment.GetEnvironmentVariable("FADER_DATA_DIR");
            // An empty variable counts as unset, the same test Scratch uses.
            return string.IsNullOrEmpty(scratch)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fader")
                : scratch;
        }
    }

    /// <summary>True when the data directory was overridden.</summary>
    public static bool Scratch => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FADER_DATA_DIR"));

    public static string DbFile => Path.Combine(DataDir, "fader.db");
    public static string LogFile => Path.Combine(DataDir, "fader.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>
    /// CreateDirectory does nothing if the folder exists, so this is safe to call before every
    /// write.
    /// </summary>
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
