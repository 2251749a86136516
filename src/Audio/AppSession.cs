namespace Fader.Audio;

/// <summary>
/// A snapshot of one process holding an audio session on a device.
///
/// Identity is the executable, never the PID: the whole point of
/// fader memory is that "Discord" comes back tomorrow as a brand
/// new PID, and a PID is the one thing that cannot be remembered.
/// </summary>
public sealed class AppSession
{
    /// <summary>
    /// Unlike Pid, Key and Exe are what should survive an app restart.
    /// </summary>
    public required string Key { get; init; }
    public required int Pid { get; init; }

    /// <summary>Lower-cased file name: "chrome.exe".</summary>
    public required string Exe { get; init; }

    /// <summary>Full executable path, matched against policy paths.</summary>
    public string Path { get; init; } = "";

    public required string DeviceId { get; init; }
    public bool System { get; init; }

    public float Volume { get; set; }
    public bool Muted { get; set; }
    public bool Active { get; set; }

    /// <summary>
    /// A shallow copy. The fields are strings, numbers and bools, so copies share nothing mutable.
    /// </summary>
    public AppSession Copy() => (AppSession)MemberwiseClone();
}
