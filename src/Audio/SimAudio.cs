using System;
using System.Collections.Generic;
using System.Linq;


namespace Fader.Audio;

/// <summary>
/// A device system that lives in memory, for testing every layer above the audio boundary without hardware or Windows.
/// Every operation is recorded, so a test can demand that a command made the same calls it would have made for a user.
/// </summary>
public sealed class SimAudio : IAudioSystem
{
    /// <summary>
    /// Devices in plug order; when a default's device is unplugged, the last remaining device of
    /// that flow becomes the new default.
    /// </summary>
    private readonly List<AudioDevice> _devices = new();
    private readonly List<AppSession> _sessions = new();
    /// <summary>
    /// A missing or null entry means no default for that flow and role; Plug fills every role that
    /// has none.
    /// </summary>
    private readonly Dictionary<(Flow, Role), string?> _defaults = new();
    /// <summary>exe + flow -> device id, null = system default</summary>
    private readonly Dictionary<(string, Flow), string?> _routes = new();
    /// <summary>
    /// Keyed by device id or session key alike; values stay until overwritten, even after the
    /// device or session goes.
    /// </summary>
    private readonly Dictionary<string, float> _peaks = new();
    /// <summary>
    /// Session keys count up from sim-1; generated pids start at 4001 so they stay apart from small
    /// pids a test passes in.
    /// </summary>
    private int _nextKey, _nextPid = 4000;

    /// <summary>Every call made, oldest first.</summary>
    public readonly List<string> Calls = new();
    /// <summary>Device ids that were sent a test sound.</summary>
    public readonly List<string> TestSounds = new();
    /// <summary>Input targets the monitor was asked to measure, in order.</summary>
    public readonly List<string> Measured = new();

    public event Action<AudioEvent>? Changed;

    /// <summary>Simulate the running Windows refusing the two policy setters.</summary>
    public bool FailDefault, FailRoute;
    /// <summary>
    /// A device id for which SetDefault and SetAppDevice report a refusal on a supported system,
    /// filling the refusal text of Policy.
    /// </summary>
    public string? RefuseDevice;
    /// <summary>
    /// Last refusal message; a successful SetDefault or SetAppDevice clears it.
    /// </summary>
    private string _refusal = "";

    private void Raise(AudioChange kind, string? id = null) => Changed?.Invoke(new AudioEvent(kind, id));

    public AudioDevice Plug(string id, Flow flow, string name, int formFactor = 1,
        float volume = 0.5f, bool bluetooth = false, bool quiet = false)
    {
        var d = new AudioDevice { Id = id, Flow = flow, Name = name,
            Short = name.Split(" (")[0], FormFactor = formFactor, Bluetooth = bluetooth, Volume = volume };
        _devices.Add(d);
        // The first device plugged for a flow becomes its default for every role; later plugs
        // leave existing defaults alone.
        foreach (Role r in Enum.GetValues<Role>())
            if (_defaults.GetValueOrDefault((flow, r)) == null) _defaults[(flow, r)] = id;
        if (!quiet) Raise(AudioChange.Topology);
        return d;
    }

    public void Unplug(string id)
    {
        var d = _devices.FirstOrDefault(x => x.Id == id);
        if (d is null) return;
        _devices.Remove(d);
        // A session on a device that vanished sits on no endpoint any more.
        var dropped = _sessions.RemoveAll(s => s.DeviceId == id) > 0;
        foreach (Role r in Enum.GetValues<Role>())
            if (_defaults.GetValueOrDefault((d.Flow, r)) == id)
                _defaults[(d.Flow, r)] = _devices.LastOrDefault(x => x.Flow == d.Flow)?.Id;
        Raise(AudioChange.Topology);
        if (dropped) Raise(AudioChange.Sessions);
    }

    public AppSession StartApp(string exe, bool active = true, int? pid = null)
    {
        // Exe names are stored lower-case; StopApp, RouteOf and the route keys all compare against
        // the lowered form.
        exe = exe.ToLowerInvariant();
        var routed = _routes.GetValueOrDefault((exe, Flow.Playback));
        // A remembered route only counts while its device is plugged in; otherwise the session
        // lands on the playback default, or "" when there is none.
        var target = routed != null && _devices.Any(d => d.Id == routed)
            ? routed : _defaults.GetValueOrDefault((Flow.Playback, Role.Default)) ?? "";
        var s = new AppSession { Key = $"sim-{++_nextKey}", Pid = pid ?? ++_nextPid, Exe = exe,
            Path = @"C:\Sim\" + exe, DeviceId = target, Volume = 1f, Active = active };
        _sessions.Add(s);
        Raise(AudioChange.Sessions);
        return s;
    }

    public void StopApp(string exe)
    {
        if (_sessions.RemoveAll(s => s.Exe == exe.ToLowerInvariant()) > 0) Raise(AudioChange.Sessions);
    }

    /// <summary>Volume moved by something outside Fader (the flyout, a program's own slider).</summary>
    public void OutsideVolume(string id, float volume, bool? muted = null)
    {
        // Throws when the id is unknown, so a test fails at the bad setup rather than silently.
        var d = _devices.First(x => x.Id == id);
        d.Volume = volume;
        if (muted is bool m) d.Muted = m;
        Raise(AudioChange.DeviceVolume, id);
    }

    public void OutsideSessionVolume(string key, float volume, bool? muted = null)
    {
        var s = _sessions.First(x => x.Key == key);
        s.Volume = volume;
        if (muted is bool m) s.Muted = m;
        Raise(AudioChange.SessionVolume, key);
    }

    /// <summary>Default moved by the tray flyout or a program, outside Fader.</summary>
    public void OutsideDefault(string id, Role role = Role.Default)
    {
        // The flow comes from the device, so a recording device only moves recording defaults.
        var flow = _devices.First(x => x.Id == id).Flow;
        _defaults[(flow, role)] = id;
        Raise(AudioChange.Topology); // the engine hears a default change as a topology change
    }

    public void SetPeak(string idOrKey, float peak) => _peaks[idOrKey] = peak;

    /// <summary>Forget every per-app routing, as if Windows' store file had been wiped. Sessions and devices stay.</summary>
    public void ForgetRoutes() => _routes.Clear();

    public AudioDevice? Device(string id) => _devices.FirstOrDefault(d => d.Id == id);
    public string? RouteOf(string exe, Flow flow) => _routes.GetValueOrDefault((exe.ToLowerInvariant(), flow));

    // ---------- IAudioSystem ----------

    public IReadOnlyList<AudioDevice> Devices() => _devices.Select(d => d.Copy()).ToList();

    public string? DefaultId(Flow flow, Role role) => _defaults.GetValueOrDefault((flow, role));

    public bool SetVolume(string deviceId, float volume)
    {
        var d = Device(deviceId);
        if (d is null) return false;
        // Always issued, exactly as the real path issues it whether or not the reading has changed.
        Calls.Add($"volume {deviceId} {(int)Math.Round(volume * 100)}");
        // Clamped to 0..1, while the recorded call shows the value as asked, for example 1.2
        // recorded as 120.
        var v = Math.Clamp(volume, 0, 1);
        // A change under 0.0005 counts as no change and raises no event, so only real moves notify
        // listeners; the call is still recorded above.
        if (Math.Abs(d.Volume - v) < 0.0005f) return true;
        d.Volume = v;
        Raise(AudioChange.DeviceVolume, deviceId);
        return true;
    }

    public bool SetMute(string deviceId, bool muted)
    {
        var d = Device(deviceId);
        if (d is null) return false;
        Calls.Add($"mute {deviceId} {muted}");
        if (d.Muted == muted) return true;
        d.Muted = muted;
        Raise(AudioChange.DeviceVolume, deviceId);
        return true;
    }

    public IReadOnlyList<AppSession> Sessions() => _sessions.Select(s => s.Copy()).ToList();

    public bool SetSessionVolume(string key, float volume)
    {
        var s = _sessions.FirstOrDefault(x => x.Key == key);
        if (s is null) return false;
        // Session setters record nothing in Calls, unlike the device setters.
        var v = Math.Clamp(volume, 0, 1);
        if (Math.Abs(s.Volume - v) < 0.0005f) return true;
        s.Volume = v;
        Raise(AudioChange.SessionVolume, key);
        return true;
    }

    public bool SetSessionMute(string key, bool muted)
    {
        var s = _sessions.FirstOrDefault(x => x.Key == key);
        if (s is null) return false;
        if (s.Muted == muted) return true;
        s.Muted = muted;
        Raise(AudioChange.SessionVolume, key);
        return true;
    }

    public Dictionary<string, float> Peaks() => new(_peaks);

    public PolicyStatus Policy => new(
        !FailDefault,
        FailDefault ? "Windows (simulated) does not offer the interface Fader uses to change the default device. Switching the default device is switched off; everything else works."
                    : "Available (simulated).",
        !FailRoute,
        FailRoute ? "Windows (simulated) does not offer the interface Fader uses to send a program to its own device. Per-app output and input devices are switched off; app volumes and everything else work."
                  : "Available (simulated).",
        "simulated",
        _refusal);

    public bool SetDefault(string deviceId, Role role)
    {
        // Unsupported or unknown device returns false without touching the refusal text; only
        // RefuseDevice sets it.
        if (FailDefault || Device(deviceId) is null) return false;
        if (deviceId == RefuseDevice) { _refusal = "Windows refused to make that device the default (error 0x80004002)."; return false; }
        _refusal = "";
        Calls.Add($"default {role} {deviceId}");
        var flow = Device(deviceId)!.Flow;
        // A call that names the current default is still recorded but raises no Topology event.
        if (_defaults.GetValueOrDefault((flow, role)) == deviceId) return true;
        _defaults[(flow, role)] = deviceId;
        Raise(AudioChange.Topology);
        return true;
    }

    public bool SetAppDevice(int pid, Flow flow, string? deviceId)
    {
        if (FailRoute) return false;
        var s = _sessions.FirstOrDefault(s => s.Pid == pid);
        if (s is null) return false;
        // Clearing a route with null is never refused, even when RefuseDevice is set.
        if (deviceId != null && deviceId == RefuseDevice) { _refusal = "Windows refused to send that app to that device (error 0x80070057)."; return false; }
        _refusal = "";
        Calls.Add($"route {s.Exe} {flow} {deviceId ?? "default"}");
        // A null value is stored, so RouteOf and GetAppDevice return null both for a cleared route
        // and for none.
        _routes[(s.Exe, flow)] = deviceId;
        // Recording routes are only remembered; sessions model playback only.
        if (flow != Flow.Playback) return true;
        // The session stays on one device at a time, which is what Windows does when you route a running program.
        var target = deviceId != null && Device(deviceId) != null ? deviceId
            : _defaults.GetValueOrDefault((Flow.Playback, Role.Default)) ?? "";
        var moved = false;
        // Every session of that exe moves, not only the one whose pid was given; ToList lets the
        // loop change _sessions.
        foreach (var old in _sessions.Where(x => x.Exe == s.Exe && x.DeviceId != target).ToList())
        {
            _sessions.Remove(old);
            // A moved session gets a new key, as a new session does on its new endpoint, so
            // holders of the old key lose it.
            _sessions.Add(new AppSession { Key = $"sim-{++_nextKey}", Pid = old.Pid, Exe = old.Exe,
                Path = old.Path, DeviceId = target, Volume = old.Volume, Muted = old.Muted, Active = old.Active });
            moved = true;
        }
        if (moved) Raise(AudioChange.Sessions);
        return true;
    }

    public string? GetAppDevice(int pid, Flow flow)
    {
        if (FailRoute) return null;
        var s = _sessions.FirstOrDefault(s => s.Pid == pid);
        return s is null ? null : _routes.GetValueOrDefault((s.Exe, flow));
    }

    public bool PlayTestSound(string deviceId)
    {
        var d = Device(deviceId);
        if (d is null || d.Flow != Flow.Playback) return false;
        TestSounds.Add(deviceId);
        return true;
    }

    public bool MeasureInput(string deviceId, bool on)
    {
        var d = Device(deviceId);
        if (d is null || d.Flow != Flow.Recording) return false;
        // Turning off is accepted but not recorded; Measured lists only starts.
        if (on) Measured.Add(deviceId);
        return true;
    }

    public void Dispose() { }
}
