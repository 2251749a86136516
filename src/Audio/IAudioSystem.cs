using System;
using System.Collections.Generic;

namespace Fader.Audio;

/// <summary>
/// Everything the engine needs from the operating system's audio subsystem. Implemented twice:
/// by <see cref="WindowsAudio"/> against the real system and by <see cref="SimAudio"/> in memory.
/// Nothing above this interface may call a Windows API directly.
/// </summary>
public interface IAudioSystem : IDisposable
{
    /// <summary>
    /// SimAudio raises a Topology event for default changes as well as plug changes.
    /// </summary>
    event Action<AudioEvent> Changed;

    IReadOnlyList<AudioDevice> Devices();
    string? DefaultId(Flow flow, Role role);
    bool SetVolume(string deviceId, float volume);
    bool SetMute(string deviceId, bool muted);

    IReadOnlyList<AppSession> Sessions();
    bool SetSessionVolume(string key, float volume);
    bool SetSessionMute(string key, bool muted);

    /// <summary>Current peak levels keyed by device id or by session key.</summary>
    Dictionary<string, float> Peaks();

    /// <summary>Whether Windows offers each operation Fader can ask for, and what it said to the last refusal.</summary>
    PolicyStatus Policy { get; }

    /// <summary>Make this device the default for one role.</summary>
    bool SetDefault(string deviceId, Role role);

    /// <summary>
    /// Send a process's output for one flow to a device, or clear the override (<c>deviceId == null</c>, which
    /// hands the process back to the system default). Returns false when Windows offers no supported way to
    /// set this up, which is distinct from the call being refused on a supported system.
    /// </summary>
    bool SetAppDevice(int pid, Flow flow, string? deviceId);
    /// <summary>
    /// Null when the process has no override, is unknown, or routing is unsupported.
    /// </summary>
    string? GetAppDevice(int pid, Flow flow);

    /// <summary>Send a short audible chime to a device. Best effort; false if the device cannot play.</summary>
    bool PlayTestSound(string deviceId);

    /// <summary>Record from a device so its peak moves; false stops any monitoring already running.</summary>
    bool MeasureInput(string deviceId, bool on);
}
