using System.Runtime.CompilerServices;
using Fader.Core;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NRole = NAudio.CoreAudioApi.Role;

namespace Fader.Audio;

/// <summary>
/// The real audio system, through Windows' Core Audio API.
///
/// All of the COM work happens in the multithreaded apartment, under one lock. Windows only sends the
/// session-created notification to a registration made from that apartment, and the WASAPI interfaces
/// have no proxies, so an object made there must also be used there and never from the window's thread.
/// </summary>
public sealed class WindowsAudio : IAudioSystem
{
    /// <summary>How long a microphone check records: the flyout and the Settings page both say 12 seconds.</summary>
    private const int MeasureMs = 12_000;

    private readonly object _gate = new();
    private readonly MMDeviceEnumerator _enumerator;
    private readonly Endpoints _notify;
    private readonly PolicyConfig _policy;

    /// <summary>Every active endpoint by id; its callbacks stay registered while it is in here.</summary>
    private readonly Dictionary<string, End> _ends = new();
    /// <summary>The last listing's sessions by key, each with its handler registered.</summary>
    private readonly Dictionary<string, AudioSessionControl> _sessions = new();

    /// <summary>Set from Windows' threads when the endpoints change. The device API must not be
    /// re-entered from its own callbacks, so the next call re-hooks instead.</summary>
    private volatile bool _stale = true;
    private volatile bool _disposed;

    /// <summary>A microphone check's stream; the generation lets a late timeout see it was replaced.</summary>
    private AudioClient? _capture;
    private int _captureGen;

    private sealed record End(MMDevice Device, Flow Flow);

    public event Action<AudioEvent>? Changed;

    public WindowsAudio()
    {
        _notify = new Endpoints(this);
        (_enumerator, _policy) = Mta(() =>
        {
            var enumerator = new MMDeviceEnumerator();
            enumerator.RegisterEndpointNotificationCallback(_notify);
            // Made here too, so its COM object lives in the apartment its calls arrive in.
            return (enumerator, new PolicyConfig());
        });
        // Hooked now rather than on the first call, so sessions opened before it are heard.
        Call(0, () => { Fresh(); return 0; });
    }

    private void Raise(AudioChange kind, string? id = null) { if (!_disposed) Changed?.Invoke(new AudioEvent(kind, id)); }

    private void Topology() { _stale = true; Raise(AudioChange.Topology); }

    /// <summary>Runs work under the lock in the multithreaded apartment, moving off an STA caller.</summary>
    private T Mta<T>(Func<T> work)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            return Task.Run(() => Mta(work)).GetAwaiter().GetResult();
        lock (_gate) return work();
    }

    /// <summary>
    /// A call from above: a device can vanish between any two lines, so a failure is logged and
    /// answered with the fallback rather than thrown into the engine.
    /// </summary>
    private T Call<T>(T fallback, Func<T> work, [CallerMemberName] string what = "")
    {
        try { return Mta(() => _disposed ? fallback : work()); }
        catch (Exception failure) { Log.Write($"Audio {what} failed: {failure.GetType().Name} {failure.Message}"); return fallback; }
    }

    /// <summary>For a single endpoint or session that may have gone while it was being read.</summary>
    private static void Quietly(Action work) { try { work(); } catch { } }

    /// <summary>Brings the hooked endpoints in line with the active ones after a topology change.</summary>
    private void Fresh()
    {
        if (!_stale) return;
        // Cleared before the walk, so a change that lands during it marks the list stale again.
        _stale = false;
        MMDeviceCollection all;
        try { all = _enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active); }
        catch { _stale = true; throw; }

        var active = new HashSet<string>();
        foreach (var device in all)
        {
            var id = device.ID;
            active.Add(id);
            // An endpoint already hooked keeps its callbacks; the fresh wrapper holds none and is let go.
            if (_ends.ContainsKey(id)) continue;
            try
            {
                var flow = device.DataFlow == DataFlow.Render ? Flow.Playback : Flow.Recording;
                device.AudioEndpointVolume.OnVolumeNotification += _ => Raise(AudioChange.DeviceVolume, id);
                if (flow == Flow.Playback)
                    device.AudioSessionManager.OnSessionCreated += (_, _) => Raise(AudioChange.Sessions);
                _ends[id] = new End(device, flow);
            }
            catch (Exception failure)
            {
                // Usually unplugged during the walk; its own state change follows and re-hooks.
                Log.Write($"Audio endpoint {id} could not be hooked: {failure.Message}");
                Quietly(device.Dispose);
            }
        }
        // Disposing the wrapper is what unregisters its callbacks.
        foreach (var id in _ends.Keys.Where(k => !active.Contains(k)).ToList())
        {
            Quietly(_ends[id].Device.Dispose);
            _ends.Remove(id);
        }
    }

    private End? Endpoint(string id) { Fresh(); return _ends.GetValueOrDefault(id); }

    private static int FormFactor(MMDevice device)
    {
        var key = PropertyKeys.PKEY_AudioEndpoint_FormFactor;
        // 10 is Windows' UnknownFormFactor, which the icons draw by flow.
        return device.Properties.Contains(key) ? Convert.ToInt32(device.Properties[key].Value) : 10;
    }

    // ---------- IAudioSystem ----------

    public IReadOnlyList<AudioDevice> Devices() => Call<IReadOnlyList<AudioDevice>>([], () =>
    {
        Fresh();
        var list = new List<AudioDevice>();
        foreach (var (id, end) in _ends)
            Quietly(() =>
            {
                var name = end.Device.FriendlyName;
                var volume = end.Device.AudioEndpointVolume;
                list.Add(new AudioDevice { Id = id, Flow = end.Flow, Name = name, Short = name.Split(" (")[0],
                    FormFactor = FormFactor(end.Device), Volume = volume.MasterVolumeLevelScalar, Muted = volume.Mute });
            });
        return list;
    });

    public string? DefaultId(Flow flow, Role role) => Call(null, () =>
    {
        var f = flow == Flow.Playback ? DataFlow.Render : DataFlow.Capture;
        // Multimedia is what players open on; PolicyConfig moves it together with Console.
        var r = role == Role.Calls ? NRole.Communications : NRole.Multimedia;
        if (!_enumerator.HasDefaultAudioEndpoint(f, r)) return null;
        using var device = _enumerator.GetDefaultAudioEndpoint(f, r);
        return device.ID;
    });

    // Windows refuses a level outside 0..1 outright, and the engine may step past either end.
    public bool SetVolume(string deviceId, float volume) => Call(false, () => Endpoint(deviceId) is { } end
        && Set(() => end.Device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f)));

    public bool SetMute(string deviceId, bool muted) => Call(false, () => Endpoint(deviceId) is { } end
        && Set(() => end.Device.AudioEndpointVolume.Mute = muted));

    public IReadOnlyList<AppSession> Sessions() => Call<IReadOnlyList<AppSession>>([], () =>
    {
        Fresh();
        var list = new List<AppSession>();
        var seen = new HashSet<string>();
        foreach (var (id, _) in _ends.Where(e => e.Value.Flow == Flow.Playback))
            Quietly(() =>
            {
                // A session list is fixed when it is made. A second handle on the device gives a fresh
                // one; re-listing on the hooked manager would drop its created-callback for a moment.
                using var snap = _enumerator.GetDevice(id);
                var all = snap.AudioSessionManager.Sessions;
                for (int i = 0; i < all.Count; i++)
                    Quietly(() =>
                    {
                        var found = all[i];
                        if (found.State == AudioSessionState.AudioSessionStateExpired) return;
                        var key = id + "|" + found.GetSessionInstanceIdentifier;
                        if (!seen.Add(key)) return;
                        if (!_sessions.TryGetValue(key, out var held))
                        {
                            found.RegisterEventClient(new SessionEvents(this, key));
                            _sessions[key] = held = found;
                        }
                        list.Add(Snapshot(held, key, id));
                    });
            });
        // Ended sessions, and those of an endpoint that could not be listed, let go of their handlers.
        foreach (var key in _sessions.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            Quietly(_sessions[key].Dispose);
            _sessions.Remove(key);
        }
        return list;
    });

    private static AppSession Snapshot(AudioSessionControl c, string key, string deviceId)
    {
        var pid = (int)c.GetProcessID;
        var system = c.IsSystemSoundsSession;
        var path = system ? "" : Native.ProcessPath(pid) ?? "";
        // A process that will not open even for a limited query is still named: the session's own
        // identifier carries its image path, between the '|' and "%b".
        var image = path != "" ? path : c.GetSessionIdentifier.Split('|').ElementAtOrDefault(1)?.Split("%b")[0] ?? "";
        return new AppSession
        {
            Key = key, Pid = pid, DeviceId = deviceId, System = system, Path = path,
            // The engine names the system sounds session by this exe.
            Exe = system ? "system sounds" : Path.GetFileName(image).ToLowerInvariant(),
            Volume = c.SimpleAudioVolume.Volume, Muted = c.SimpleAudioVolume.Mute,
            Active = c.State == AudioSessionState.AudioSessionStateActive,
        };
    }

    public bool SetSessionVolume(string key, float volume) => Call(false, () =>
        _sessions.TryGetValue(key, out var c) && Set(() => c.SimpleAudioVolume.Volume = Math.Clamp(volume, 0f, 1f)));

    public bool SetSessionMute(string key, bool muted) => Call(false, () =>
        _sessions.TryGetValue(key, out var c) && Set(() => c.SimpleAudioVolume.Mute = muted));

    /// <summary>Runs a setter inside a condition; the setter either works or throws to Call.</summary>
    private static bool Set(Action set) { set(); return true; }

    public Dictionary<string, float> Peaks() => Call(new Dictionary<string, float>(), () =>
    {
        Fresh();
        var peaks = new Dictionary<string, float>();
        foreach (var (id, end) in _ends) Quietly(() => peaks[id] = end.Device.AudioMeterInformation.MasterPeakValue);
        foreach (var (key, c) in _sessions) Quietly(() => peaks[key] = c.AudioMeterInformation.MasterPeakValue);
        return peaks;
    });

    public PolicyStatus Policy => _policy.Status;

    public bool SetDefault(string deviceId, Role role) =>
        // An unknown device is turned away here, so it leaves the refusal text alone.
        Call(false, () => Endpoint(deviceId) != null && _policy.SetDefaultEndpoint(deviceId, role));

    public bool SetAppDevice(int pid, Flow flow, string? deviceId) =>
        Call(false, () => _policy.SetAppEndpoint(pid, flow, deviceId));

    public string? GetAppDevice(int pid, Flow flow) => Call(null, () => _policy.GetAppEndpoint(pid, flow));

    public bool PlayTestSound(string deviceId) =>
        Call(false, () => Endpoint(deviceId) is { Flow: Flow.Playback } && Tone.PlayChime(deviceId));

    public bool MeasureInput(string deviceId, bool on) => Call(false, () =>
    {
        if (Endpoint(deviceId) is not { Flow: Flow.Recording } end) return false;
        StopCapture();
        if (!on) return true;
        // Windows meters a microphone only while something records from it. A started stream that is
        // never read is enough: its buffer fills and the rest is dropped, and nothing is kept.
        var client = end.Device.AudioClient;
        try
        {
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None, 10_000_000, 0, client.MixFormat, Guid.Empty);
            client.Start();
        }
        catch { client.Dispose(); throw; }
        _capture = client;
        var gen = ++_captureGen;
        // The timeout runs on a pool thread, which is already in the multithreaded apartment.
        Task.Delay(MeasureMs).ContinueWith(_ => Call(0, () => { if (gen == _captureGen) StopCapture(); return 0; }), TaskScheduler.Default);
        return true;
    });

    private void StopCapture()
    {
        if (_capture is null) return;
        // Stop fails on a device that has gone; the stream is released either way.
        Quietly(_capture.Stop);
        Quietly(_capture.Dispose);
        _capture = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Mta(() =>
        {
            _disposed = true;
            StopCapture();
            // An endpoint that has gone refuses to unregister; there is nothing left to undo then.
            foreach (var c in _sessions.Values) Quietly(c.Dispose);
            foreach (var end in _ends.Values) Quietly(end.Device.Dispose);
            _sessions.Clear();
            _ends.Clear();
            Quietly(() => _enumerator.UnregisterEndpointNotificationCallback(_notify));
            Quietly(_enumerator.Dispose);
            _policy.Dispose();
            return 0;
        });
    }

    /// <summary>Endpoint changes, on Windows' threads: only marks the list stale and tells the engine.</summary>
    private sealed class Endpoints(WindowsAudio owner) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => owner.Topology();
        public void OnDeviceAdded(string pwstrDeviceId) => owner.Topology();
        public void OnDeviceRemoved(string deviceId) => owner.Topology();
        // Console moves together with Multimedia, and DefaultId reads Multimedia, so a Console
        // notice would only repeat the same change.
        public void OnDefaultDeviceChanged(DataFlow flow, NRole role, string defaultDeviceId) { if (role != NRole.Console) owner.Topology(); }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }

    /// <summary>One session's events, on Windows' threads, reported under the key it was listed with.</summary>
    private sealed class SessionEvents(WindowsAudio owner, string key) : IAudioSessionEventsHandler
    {
        public void OnVolumeChanged(float volume, bool isMuted) => owner.Raise(AudioChange.SessionVolume, key);
        public void OnStateChanged(AudioSessionState state) { if (state == AudioSessionState.AudioSessionStateExpired) owner.Raise(AudioChange.Sessions); }
        public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason) => owner.Raise(AudioChange.Sessions);

        public void OnDisplayNameChanged(string displayName) { }
        public void OnIconPathChanged(string iconPath) { }
        public void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex) { }
        public void OnGroupingParamChanged(ref Guid groupingId) { }
    }
}
