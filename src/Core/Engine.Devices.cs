using Fader.Audio;

namespace Fader.Core;

/// <summary>Fader's own record of devices and apps. The rows are in memory;
/// Fader writes one only when it changes, not on every volume movement.</summary>
public sealed partial class Engine
{
    readonly Dictionary<string, DeviceRow> _rows = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, AppRow> _apps = [];
    List<Profile> _profiles = [];
    List<Rule> _rules = [];
    HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<(Flow, Role), string?> _known = [];
    HashSet<string> _sessionKeys = [];
    readonly HashSet<int> _routed = [];
    readonly HashSet<string> _dirtyRows = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _dirtyApps = [];
    DeviceRow Row(AudioDevice d)
    {
        // First sighting: a new row is a favourite and goes to the end of the order. Example:
        // positions 1, 2 and 5 give the new row 6.
        if (!_rows.TryGetValue(d.Id, out var row))
        {
            row = new DeviceRow
            {
                Id = d.Id,
                Flow = d.Flow,
                Name = d.Name,
                FormFactor = d.FormFactor,
                Favourite = true,
                Pos = _rows.Count == 0 ? 1 : _rows.Values.Max(r => r.Pos) + 1,
            };
            _rows[d.Id] = row;
            // Saved at once rather than marked dirty, so a device seen once is remembered even if
            // Fader exits before the next Flush.
            Data.Save(row);
        }
        else if (row.Name != d.Name || row.FormFactor != d.FormFactor)
        {
            // The headset is often renamed by a driver after first arrival.
            row.Name = d.Name;
            row.FormFactor = d.FormFactor;
            Data.Save(row);
        }
        return row;
    }

    public DeviceRow? RowOf(string id) => _rows.GetValueOrDefault(id);
    AudioDevice? Live(string? id) =>
        id is null ? null : Audio.Devices().FirstOrDefault(d => d.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>What to call a device, even when it is not plugged in.</summary>
    public string NameOf(string? id)
    {
        if (id is null) return "nothing";
        if (_rows.TryGetValue(id, out var row)) return row.Label;
        if (Live(id) is { } d) return d.Name;
        return "a device that is not connected";
    }
    // ---- Devices ------------------------------------------------------------

    /// <summary>Devices of one flow in the user's order: the connected ones
    /// that are not hidden, or with <c>all</c>, every device Fader has ever
    /// seen.</summary>
    public List<DeviceView> DeviceList(Flow flow, bool all = false)
    {
        var live = Audio.Devices().Where(d => d.Flow == flow).ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var d in live.Values) Row(d);
        var def = Audio.DefaultId(flow, Role.Default);
        var calls = Audio.DefaultId(flow, Role.Calls);
        return [.. _rows.Values
            .Where(r => r.Flow == flow && (all || (!r.Hidden && live.ContainsKey(r.Id))))
            .OrderBy(r => r.Pos).ThenBy(r => r.Name)
            .Select(r => new DeviceView
            {
                Row = r,
                Live = live.GetValueOrDefault(r.Id),
                IsDefault = r.Id.Equals(def, StringComparison.OrdinalIgnoreCase),
                IsCalls = r.Id.Equals(calls, StringComparison.OrdinalIgnoreCase),
            })];
    }

    public void SaveRow(DeviceRow row)
    {
        _rows[row.Id] = row;
        Data.Save(row);
        ConfigChanged?.Invoke();
    }

    public void Move(string id, int by)
    {
        if (!_rows.TryGetValue(id, out var row)) return;
        // Order matches DeviceList, so a move by one here is a move by one on screen.
        var list = _rows.Values.Where(r => r.Flow == row.Flow).OrderBy(r => r.Pos).ThenBy(r => r.Name).ToList();
        var from = list.IndexOf(row);
        // Clamped so moving the first row up or the last down does nothing.
        var to = Math.Clamp(from + by, 0, list.Count - 1);
        if (from == to) return;
        list.RemoveAt(from);
        list.Insert(to, row);
        // Number sequentially rather than shuffling just the two rows, so one
        // bad number on a row from an older version cannot hide a move.
        for (var i = 0; i < list.Count; i++) if (list[i].Pos != i + 1) { list[i].Pos = i + 1; Data.Save(list[i]); }
        ConfigChanged?.Invoke();
    }

    public void Forget(string id)
    {
        // A connected device cannot be forgotten; Row would add it back on the next listing.
        if (_active.Contains(id) || !_rows.Remove(id)) return;
        Data.DeleteDevice(id);
        ConfigChanged?.Invoke();
    }
    // ---- Actions ------------------------------------------------------------

    bool IsAnyDefault(string id, Flow flow) =>
        id.Equals(Audio.DefaultId(flow, Role.Default), StringComparison.OrdinalIgnoreCase) ||
        id.Equals(Audio.DefaultId(flow, Role.Calls), StringComparison.OrdinalIgnoreCase);

    /// <summary>Make a device the Windows default.</summary>
    public bool SwitchTo(string id, Role? role = null, bool announce = true)
    {
        if (!Running) return false;
        if (Live(id) is not { } d)
        {
            Say(new Notice(Icons.Warning, NameOf(id) + " is not connected", "Nothing was changed.", -1, false, Warn: true));
            return false;
        }
        if (!Audio.Policy.CanSetDefault)
        {
            Say(new Notice(Icons.Warning, "Fader cannot switch devices on this PC", Audio.Policy.DefaultNote, -1, false, Warn: true));
            return false;
        }

        // With calls split, a plain switch changes only the main role and leaves the calls device
        // as it was; otherwise both roles follow.
        var roles = role is { } one ? new[] { one }
            : (Cfg.SplitCalls ? new[] { Role.Default } : new[] { Role.Default, Role.Calls });

        var ok = true;
        foreach (var r in roles)
        {
            if (id.Equals(Audio.DefaultId(d.Flow, r), StringComparison.OrdinalIgnoreCase))
            {
                _known[(d.Flow, r)] = d.Id; // Already what the user asked for.
                continue;
            }
            // Recorded before asking Windows, so the topology event caused by this call is not
            // mistaken for Windows picking a default.
            _known[(d.Flow, r)] = d.Id;
            ok &= Audio.SetDefault(d.Id, r);
        }
        if (!ok)
        {
            // Remember what Windows actually has, so the next change is seen.
            foreach (var r in roles) _known[(d.Flow, r)] = Audio.DefaultId(d.Flow, r);
            // Explanation in order: switching not allowed at all, a reason Windows gave, or else a
            // likely unplug.
            var p = Audio.Policy;
            Say(new Notice(Icons.Warning, "Windows did not switch to " + NameOf(id),
                !p.CanSetDefault ? p.DefaultNote
                : p.Refusal != "" ? p.Refusal
                : "The device may have just been unplugged.", -1, false, Warn: true));
            return false;
        }
        if (roles.Contains(Role.Default)) BecameDefault(d);
        // Push to talk owns a newly chosen microphone too.
        if (d.Flow == Flow.Recording && Cfg.PushToTalk) SetMic(!_pttOpen, announce: false);
        if (announce)
        {
            // Read the device again: BecameDefault may have changed its volume.
            var shown = Live(id) ?? d;
            var extra = role is Role.Calls ? "Calls " : "";
            Say(new Notice(Icons.For(Row(d).Icon, d.FormFactor, d.Flow), NameOf(id), extra + (d.Flow == Flow.Playback ? (extra == "" ? "Playback device" : "playback device") : (extra == "" ? "Recording device" : "recording device")), Fmt.Pct(shown.Volume)));
        }
        Changed?.Invoke(new AudioEvent(AudioChange.Topology, null));
        return true;
    }

    /// <summary>A device just became the default: give it its locked or
    /// remembered volume, kept under any volume ceiling.</summary>
    void BecameDefault(AudioDevice device)
    {
        var row = Row(device);
        var now = Fmt.Pct(device.Volume);
        // The user's lock wins over remembered volumes.
        var want = now;
        if (row.LockVolume >= 0) want = row.LockVolume;
        else if (Cfg.RestoreVolumes && row.LastVolume >= 0) want = row.LastVolume;
        // The ceiling applies to playback only; a remembered 80% with a 30% ceiling becomes 30%.
        if (_cap > 0 && device.Flow == Flow.Playback) want = Math.Min(want, _cap);
        if (want != now)
        {
            Audio.SetVolume(device.Id, want / 100f);
            Log.Write($"{row.Label}: volume put back to {want}% (was {now}%).");
        }
    }

    /// <summary>Make the next favourite device the default; with no
    /// favourites, the next connected one.</summary>
    public bool Cycle(Flow flow)
    {
        if (!Running) return false;
        var all = DeviceList(flow);
        var list = all.Where(d => d.Row.Favourite).ToList();
        // The favourite filter applies after DeviceList, so only connected, visible devices take
        // part.
        if (list.Count == 0) list = all; // None favourited: cycle the lot.
        var kind = flow == Flow.Playback ? "playback" : "recording";
        if (list.Count == 0) { Say(new Notice(Icons.Warning, "No " + kind + " device is connected", "", -1, false, Warn: true)); return false; }
        var at = list.FindIndex(d => d.IsDefault);
        // With no default in the list, FindIndex gives -1 and the cycle starts at the first entry.
        var next = list[(at + 1) % list.Count];
        if (next.IsDefault)
        {
            Say(new Notice(next.Glyph, next.Name, "The only favourite " + kind + " device that is connected", next.Volume));
            return false;
        }
        return SwitchTo(next.Row.Id);
    }

    public bool SetDeviceVolume(string id, int percent)
    {
        if (!Running || Live(id) is null) return false;
        percent = Math.Clamp(percent, 0, 100);
        // Moving a locked device by hand moves the lock with it, so OnDeviceVolume does not pull
        // it back.
        if (_rows.TryGetValue(id, out var row) && row.LockVolume >= 0 && row.LockVolume != percent)
        { row.LockVolume = percent; _dirtyRows.Add(id); }
        return Audio.SetVolume(id, percent / 100f);
    }

    public bool SetDeviceMute(string id, bool muted)
    {
        if (!Running || Live(id) is not { } d) return false;
        // A device already muted keeps whoever's mute it was, so a mute the user made is not taken
        // for Fader's and opened by Release.
        if (muted && d.Muted) return true;
        if (!Audio.SetMute(d.Id, muted)) return false;
        NoteMute(d.Id, muted);
        return true;
    }

    void NoteMute(string id, bool muted)
    {
        // Only a change is written, so repeated mutes do not rewrite the settings each time.
        var had = Cfg.MutedByFader.Contains(id, StringComparer.OrdinalIgnoreCase);
        if (muted == had) return;
        if (muted) Cfg.MutedByFader.Add(id);
        else Cfg.MutedByFader.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
        Data.SaveSettings();
    }

    /// <summary>Lock a device's volume at a level, or lift the lock with -1.</summary>
    public void SetLock(string id, int percent)
    {
        if (!Running || !_rows.TryGetValue(id, out var row)) return;
        // -1 lifts the lock; any lower value becomes -1 as well.
        row.LockVolume = Math.Clamp(percent, -1, 100);
        Data.Save(row);
        if (row.LockVolume >= 0 && Live(id) is { } d && Fmt.Pct(d.Volume) != row.LockVolume)
            Audio.SetVolume(id, row.LockVolume / 100f);
        ConfigChanged?.Invoke();
    }

    public void StepVolume(int direction)
    {
        if (!Running) return;
        if (Live(Audio.DefaultId(Flow.Playback, Role.Default)) is not { } d)
        { Say(new Notice(Icons.Warning, "No playback device is connected", "", -1, false, Warn: true)); return; }
        // A step of at least 1 even if the setting is 0 or negative. Example: 47% with step 5 up
        // gives 52%, then no higher than the ceiling.
        var want = Math.Clamp(Fmt.Pct(d.Volume) + direction * Math.Max(1, Cfg.Step), 0, 100);
        if (_cap > 0 && want > _cap) want = _cap;
        SetDeviceVolume(d.Id, want);
        // Turning up a muted device unmutes it, so the change can be heard.
        if (direction > 0 && d.Muted) SetDeviceMute(d.Id, false);
        Say(new Notice(Icons.For(Row(d).Icon, d.FormFactor, d.Flow), NameOf(d.Id),
            _cap > 0 && want == _cap && direction > 0 ? $"{want}% (quiet hours ceiling)" : $"{want}%",
            want));
    }

    public void ToggleMute()
    {
        if (!Running) return;
        if (Live(Audio.DefaultId(Flow.Playback, Role.Default)) is not { } d) return;
        var now = !d.Muted;
        SetDeviceMute(d.Id, now);
        Say(new Notice(now ? Icons.Mute : Icons.Volume, NameOf(d.Id), now ? "Muted" : "Unmuted", now ? 0 : Fmt.Pct(d.Volume)));
    }

    /// <summary>Play a test sound on a device.</summary>
    public bool TestSound(string id) => Running && Audio.PlayTestSound(id);
    /// <summary>Start or stop measuring an input's level.</summary>
    public bool MeasureInput(string id, bool on) => Running && Audio.MeasureInput(id, on);

    /// <summary>The default and the calls recording devices, once each.</summary>
    List<AudioDevice> Mics()
    {
        var ids = new[] { Audio.DefaultId(Flow.Recording, Role.Default), Audio.DefaultId(Flow.Recording, Role.Calls) }
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return [.. Audio.Devices().Where(d => ids.Contains(d.Id, StringComparer.OrdinalIgnoreCase))];
    }
    /// <summary>Null when no microphone is connected at all, which is not the
    /// same as a microphone that is muted.</summary>
    public bool? MicMuted { get { var ms = Mics(); return ms.Count > 0 ? ms.All(m => m.Muted) : null; } }
    public bool HasMic => Mics().Count > 0;

    /// <summary>Mute or open every microphone Fader can reach. Returns false when
    /// there is none, so nothing claims a change there is no device to make.</summary>
    public bool SetMic(bool muted, bool announce = true)
    {
        if (!Running) return false;
        var mics = Mics();
        if (mics.Count == 0)
        {
            if (announce) Say(new Notice(Icons.Warning, "No microphone is connected", "", -1, false, Warn: true));
            return false;
        }
        foreach (var m in mics) SetDeviceMute(m.Id, muted);
        if (announce) Say(new Notice(Icons.Mic, muted ? "Microphone muted" : "Microphone on", NameOf(mics[0].Id), Warn: muted));
        Changed?.Invoke(new AudioEvent(AudioChange.DeviceVolume, null));
        return true;
    }

    public void ToggleMic()
    {
        if (!Running) return;
        // The microphone belongs to push-to-talk while it is on; a toggle then is
        // the thing being confused with a mute, so it is explained rather than honoured.
        if (Cfg.PushToTalk)
        {
            Say(new Notice(Icons.Mic, "Push to talk is on", "Hold the push-to-talk key to speak, or switch push to talk off.", Warn: true));
            return;
        }
        // With no microphone, null counts as not muted, so the toggle mutes, and SetMic then
        // reports that there is none.
        SetMic(!MicMuted.GetValueOrDefault());
    }
    // ---- Push to talk -------------------------------------------------------
    //
    // The push-to-talk key is offered only while the switch is on. The
    // microphone is muted at the Windows level, and `ReleaseMutes` opens it
    // again when Fader stops.

    void HoldMic()
    {
        // Held without being open: muted and waiting for the key.
        _pttHeld = true;
        _pttOpen = false;
        SetMic(true, announce: false);
    }

    public void SetPushToTalk(bool on)
    {
        if (!Running) return;
        Cfg.PushToTalk = on;
        Data.SaveSettings();
        if (on)
        {
            HoldMic();
            Say(new Notice(Icons.Mic, "Push to talk is on", HasMic ? "The microphone is muted until you hold the key." : "No microphone is connected.", Warn: true));
        }
        else
        {
            _pttHeld = _pttOpen = false;
            SetMic(false, announce: false);
            Say(new Notice(Icons.Mic, "Push to talk is off", "The microphone is on."));
        }
        ConfigChanged?.Invoke();
    }

    /// <summary>Whether the push-to-talk key is held.</summary>
    public bool Talking { get => _pttOpen; }

    public void PttDown()
    {
        // Key repeat sends many downs; only the first one opens the microphone.
        if (!Running || !Cfg.PushToTalk || _pttOpen) return;
        _pttOpen = true;
        SetMic(false, announce: false);
        Say(new Notice(Icons.Mic, "Talking", "Microphone on while the key is held"));
    }

    public void PttUp()
    {
        if (!Running || !Cfg.PushToTalk || !_pttOpen) return;
        _pttOpen = false;
        SetMic(true, announce: false);
        Say(new Notice(Icons.Mic, "Microphone muted", "Push to talk", Warn: true));
    }
    // ---- Apps ---------------------------------------------------------------

    static string Pretty(string exe)
    {
        var stem = Path.GetFileNameWithoutExtension(exe);
        return stem.Length == 0 ? exe : char.ToUpperInvariant(stem[0]) + stem[1..];
    }

    /// <summary>Remember an app, named after its description when it has one.</summary>
    AppRow App(string exe, string path = "")
    {
        if (!_apps.TryGetValue(exe, out var row))
        {
            // Read only when the app is first seen, so the version file is not read again on every
            // listing.
            var described = path == "" ? "" : Describe(path);
            row = new AppRow
            {
                Exe = exe,
                Path = path,
                Name = exe == "system sounds" ? "System sounds" : described != "" ? described : Pretty(exe),
            };
            _apps[exe] = row;
            _dirtyApps.Add(exe);
        }
        else if (row.Path == "" && path != "") { row.Path = path; _dirtyApps.Add(exe); }
        return row;
    }

    public AppRow? AppRowOf(string exe) => _apps.GetValueOrDefault(exe);

    /// <summary>Every app: the ones making sound now, merged with ones Fader has
    /// seen before and that are quiet. Sessions are grouped by name because one
    /// program often shows several: a game's sound effects and its voice chat
    /// are separate rows in the classic mixer.</summary>
    public List<AppView> Apps(bool remembered = false)
    {
        // Sessions with the same executable become one entry; their volume is the loudest and they
        // count as muted only when all are.
        var groups = Audio.Sessions().GroupBy(s => s.Exe)
            .ToDictionary(g => g.Key, g => g.ToList());

        var shown = new List<AppView>();
        foreach (var (exe, list) in groups)
        {
            var row = App(exe, list[0].Path);
            shown.Add(new AppView
            {
                Exe = exe,
                Name = row.Name,
                Path = row.Path,
                Sessions = list,
                Running = true,
                System = list[0].System,
                Volume = list.Max(s => Fmt.Pct(s.Volume)),
                Muted = list.All(s => s.Muted),
                Active = list.Any(s => s.Active),
                Output = row.Output,
                Input = row.Input,
            });
        }
        if (remembered)
            foreach (var row in _apps.Values.Where(a => !groups.ContainsKey(a.Exe)))
                shown.Add(new AppView
                {
                    Exe = row.Exe,
                    Name = row.Name,
                    Path = row.Path,
                    Volume = Math.Max(row.Volume, 0),
                    Muted = row.Muted,
                    Output = row.Output,
                    Input = row.Input,
                });

        // Running apps first, then non-system before system, then by name.
        return [.. shown.OrderByDescending(a => a.Running)
            .ThenBy(a => a.System).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public bool SetAppVolume(string exe, int percent)
    {
        if (!Running) return false;
        percent = Math.Clamp(percent, 0, 100);
        var row = App(exe);
        // The level is remembered even when no session is running now, so it applies the next time
        // the app starts.
        if (row.Volume != percent) { row.Volume = percent; _dirtyApps.Add(exe); }
        var ok = false;
        foreach (var s in Audio.Sessions().Where(s => s.Exe == exe))
            ok |= Audio.SetSessionVolume(s.Key, percent / 100f);
        return ok;
    }

    public bool SetAppMute(string exe, bool muted)
    {
        if (!Running) return false;
        var row = App(exe);
        if (row.Muted != muted) { row.Muted = muted; _dirtyApps.Add(exe); }
        // Recorded as Fader's mute so Release opens it when Fader stops.
        var had = Cfg.AppsMutedByFader.Contains(exe);
        if (muted != had) { if (muted) Cfg.AppsMutedByFader.Add(exe); else Cfg.AppsMutedByFader.Remove(exe); Data.SaveSettings(); }
        var ok = false;
        foreach (var s in Audio.Sessions().Where(s => s.Exe == exe)) ok |= Audio.SetSessionMute(s.Key, muted);
        return ok;
    }

    /// <summary>Which device an app uses. The choice is remembered, and sent
    /// to every process of the app that is running now.</summary>
    public bool Route(string exe, Flow flow, string? deviceId, bool announce = true)
    {
        if (!Running) return false;
        if (string.IsNullOrEmpty(deviceId)) deviceId = null;
        var row = App(exe);
        if (!Audio.Policy.CanRoute)
        {
            if (announce)
                Say(new Notice(Icons.Warning, "Fader cannot send apps to their own device on this PC", Audio.Policy.RouteNote, Warn: true));
            return false;
        }
        var sessions = Audio.Sessions().Where(s => s.Exe == exe).Select(s => s.Pid).ToList();
        // Processes with no audio session yet are included, so the app keeps the device once it
        // starts playing.
        sessions = [.. sessions.Concat(PidsOf(exe)).Distinct()];
        if (flow == Flow.Playback) row.Output = deviceId ?? ""; else row.Input = deviceId ?? "";
        Data.Save(row);
        // Already saved just above, so it is taken out of the pending writes.
        _dirtyApps.Remove(exe);
        // With no process, ok starts false but is not a failure: the choice is kept for the next
        // start.
        var ok = sessions.Count > 0;
        foreach (var p in sessions)
        {
            // Marked as routed so Reroute does not route the same process again when its session
            // appears.
            _routed.Add(p);
            ok &= Audio.SetAppDevice(p, flow, deviceId);
        }
        if (!Audio.Policy.CanRoute)
        { Say(new Notice(Icons.Warning, "Fader cannot send apps to their own device on this PC", Audio.Policy.RouteNote, Warn: true)); return false; }
        if (!ok && sessions.Count > 0)
        {
            // If Windows refused, the stored choice is undone so it is not tried again on every
            // start.
            if (flow == Flow.Playback) row.Output = ""; else row.Input = "";
            Data.Save(row);
            if (announce) Say(new Notice(Icons.Warning, "Windows did not move " + row.Name, Audio.Policy.Refusal != "" ? Audio.Policy.Refusal : "The device may have just been unplugged.", Warn: true));
            ConfigChanged?.Invoke();
            return false;
        }
        if (announce)
        {
            // No running process is not a failure: the device is applied when
            // the app next starts.
            var where = deviceId == null ? "the default device" : NameOf(deviceId);
            if (sessions.Count == 0)
                Say(new Notice(Icons.App, row.Name, "Will use " + where + " when it next starts"));
            else
                Say(new Notice(Icons.App, row.Name, (flow == Flow.Playback ? "Plays on " : "Records from ") + where));
        }
        ConfigChanged?.Invoke();
        return ok;
    }

    public void ForgetApp(string exe)
    {
        if (!_apps.Remove(exe)) return;
        _dirtyApps.Remove(exe);
        Data.DeleteApp(exe);
        ConfigChanged?.Invoke();
    }
    // ---- The app the user is working in --------------------------------------

    AppView? Front()
    {
        var exe = Foreground();
        var app = exe is null ? null : Apps().FirstOrDefault(a => a.Exe == exe);
        if (app is null) Say(new Notice(Icons.App, exe is null ? "No app is in front" : Pretty(exe) + " is not making sound", "There is no volume to change.", -1, false, Warn: true));
        return app;
    }

    /// <summary>Nudge the volume of the app in front.</summary>
    public void StepFront(int direction)
    {
        // Front announces by itself why nothing happened.
        if (!Running || Front() is not { } app) return;
        var want = Math.Clamp(app.Volume + direction * Math.Max(1, Cfg.Step), 0, 100);
        SetAppVolume(app.Exe, want);
        if (direction > 0 && app.Muted) SetAppMute(app.Exe, false);
        Say(new Notice(Icons.App, app.Name, $"{want}%", want));
    }

    public void ToggleFrontMute()
    {
        if (!Running || Front() is not { } app) return;
        var now = !app.Muted;
        SetAppMute(app.Exe, now);
        Say(new Notice(now ? Icons.Mute : Icons.Volume, app.Name, now ? "Muted" : "Unmuted", now ? 0 : app.Volume));
    }
    // ---- What Windows tells us -----------------------------------------------

    void OnAudio(AudioEvent e)
    {
        if (!Running) return;
        try
        {
            switch (e.Kind)
            {
                // "List changed" covers both a device coming or going and a new
                // default: one handler looks at the whole list.
                case AudioChange.Topology: Sync(); break;
                case AudioChange.DeviceVolume: if (e.Id != null) OnDeviceVolume(e.Id); break;
                case AudioChange.Sessions: OnSessions(); break;
                case AudioChange.SessionVolume: if (e.Id != null) OnSessionVolume(e.Id); break;
            }
        }
        catch (Exception ex) { Log.Write("Engine: " + ex); }
        // Listeners hear of every event even if handling it threw, so the window stays up to date.
        Changed?.Invoke(e);
    }

    /// <summary>Devices arriving and leaving, and Windows picking a new default.</summary>
    void Sync()
    {
        var seen = Audio.Devices();
        var now = new HashSet<string>(seen.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
        var arrived = seen.Where(d => !_active.Contains(d.Id)).ToList();
        var left = _active.Where(id => !now.Contains(id)).ToList();
        _active = now;

        foreach (var d in arrived)
        {
            var remembered = _rows.ContainsKey(d.Id);
            var row = Row(d);
            Log.Write("Connected: " + row.Label);
            // Only devices with a row from before; a new device's current level is its first
            // level.
            if (remembered && row.LockVolume >= 0 && Fmt.Pct(d.Volume) != row.LockVolume)
                Audio.SetVolume(d.Id, row.LockVolume / 100f); // Wakes on their old volume, but locked: corrected.
            // A profile applied a moment ago and this device came up late: see
            // `Latecomer`.
            Latecomer(d);
            Fire(Triggers.DeviceConnected, d.Id, row.Label + " connected");
        }

        foreach (var id in left)
        {
            var name = NameOf(id);
            Log.Write("Disconnected: " + name);
            // A device that has gone is no longer Fader's to unmute.
            Cfg.MutedByFader.RemoveAll(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
            // Rules that fired when it connected put things back, the last run first.
            foreach (var r in _rules.Where(x => x.Trigger == Triggers.DeviceConnected && x.Target.Equals(id, StringComparison.OrdinalIgnoreCase)).Reverse().ToList())
                End(r, name + " disconnected");
            Fire(Triggers.DeviceDisconnected, id, name + " disconnected");
        }

        foreach (var flow in Enum.GetValues<Flow>())
            foreach (var role in Enum.GetValues<Role>())
            {
                var current = Audio.DefaultId(flow, role);
                var was = _known.GetValueOrDefault((flow, role));
                if (string.Equals(current, was, StringComparison.OrdinalIgnoreCase)) continue;
                // Fallback only when the previous default is now gone, not when the user or an app
                // picked another device.
                if (was != null && !now.Contains(was) && Cfg.FallBack) current = FallBack(flow, role, was, current);
                _known[(flow, role)] = current;
                // Push to talk holds a microphone Windows picked as well.
                if (flow == Flow.Recording && Cfg.PushToTalk) SetMic(!_pttOpen, announce: false);
                // Same path as a user switch, so a lock, a remembered level and the ceiling apply
                // to a default Windows picked as well.
                if (role == Role.Default && Live(current) is { } d) BecameDefault(d);
            }
    }

    /// <summary>The default device went away. Move to the first favourite that
    /// is connected, unless Windows already picked it or Fader may not switch
    /// devices. Returns what the default is now.</summary>
    string? FallBack(Flow flow, Role role, string lost, string? windowsPick)
    {
        // Calls and the default share one endpoint: Windows moving on is the whole job here.
        if (role == Role.Calls && !Cfg.SplitCalls && string.Equals(windowsPick, Audio.DefaultId(flow, Role.Default), StringComparison.OrdinalIgnoreCase))
            return windowsPick;

        var next = DeviceList(flow).FirstOrDefault(d => d.Row.Favourite);
        var kind = flow == Flow.Playback ? "Playback" : "Recording";
        // Nothing to do when there is no connected favourite, Windows already chose it, or
        // switching is not allowed; the user is still told where sound went.
        if (next is null || next.Row.Id.Equals(windowsPick, StringComparison.OrdinalIgnoreCase) || !Audio.Policy.CanSetDefault)
        {
            if (role == Role.Default && windowsPick is not null)
                Say(new Notice(Icons.For("", 0, flow), NameOf(windowsPick), NameOf(lost) + " was disconnected. " + kind + " moved here.", Auto: true));
            else if (role == Role.Default)
                Say(new Notice(Icons.Warning, NameOf(lost) + " was disconnected", "No other " + kind.ToLowerInvariant() + " device is connected.", Auto: true, Warn: true));
            return windowsPick;
        }
        Role[] roles = role == Role.Default && !Cfg.SplitCalls ? [Role.Default, Role.Calls] : [role];
        var ok = true;
        foreach (var r in roles)
        {
            _known[(flow, r)] = next.Row.Id;
            ok &= Audio.SetDefault(next.Row.Id, r);
        }
        // On failure, whatever Windows now has becomes the known default.
        if (!ok) return Audio.DefaultId(flow, role);
        if (role == Role.Default)
            Say(new Notice(next.Glyph, next.Name, NameOf(lost) + " was disconnected. " + kind + " moved to your next favourite.", next.Volume, Auto: true));
        return next.Row.Id;
    }

    /// <summary>Something changed a device's level or mute. A locked level or a
    /// volume ceiling is put back; otherwise a default device's level is
    /// remembered.</summary>
    void OnDeviceVolume(string id)
    {
        if (Live(id) is not { } d) return;
        var row = Row(d);
        var percent = Fmt.Pct(d.Volume);
        // Unmuted by someone else: Fader no longer owns the mute.
        if (!d.Muted) NoteMute(d.Id, false);

        if (row.LockVolume >= 0)
        {
            if (percent == row.LockVolume) return;
            Audio.SetVolume(d.Id, row.LockVolume / 100f);
            if (Sometimes("lock:" + id))
                Say(new Notice(Icons.Lock, $"{row.Label} kept at {row.LockVolume}%", $"Something changed it to {percent}%; the volume lock put it back.", row.LockVolume, Auto: true));
            return;
        }
        // Only default playback devices are held to the ceiling; one that is not the default may
        // stay louder.
        if (_cap > 0 && d.Flow == Flow.Playback && percent > _cap && IsAnyDefault(d.Id, d.Flow))
        {
            Audio.SetVolume(d.Id, _cap / 100f);
            if (Sometimes("cap:" + id))
                Say(new Notice(Icons.Clock, $"{row.Label} kept at {_cap}%", "A volume ceiling is in force.", _cap, Auto: true));
            return;
        }

        // Only the default device's level says where things start next time.
        if (IsAnyDefault(d.Id, d.Flow) && row.LastVolume != percent) { row.LastVolume = percent; _dirtyRows.Add(d.Id); }
    }

    void OnSessions()
    {
        var now = Audio.Sessions();
        // The known keys are replaced by the current ones, so sessions that ended are dropped and
        // their keys count as new if seen again.
        var arrived = now.Where(s => !_sessionKeys.Contains(s.Key)).ToList();
        _sessionKeys = [.. now.Select(s => s.Key)];

        foreach (var s in arrived)
        {
            if (!s.System) AppSeen?.Invoke(s.Exe, s.Pid);
            // Only apps Fader remembers get their level, mute and device restored; an app seen for
            // the first time is left as it is.
            if (!_apps.TryGetValue(s.Exe, out var row)) continue;
            if (Cfg.RememberApps)
            {
                if (row.Volume >= 0 && Fmt.Pct(s.Volume) != row.Volume)
                { Audio.SetSessionVolume(s.Key, row.Volume / 100f); Log.Write($"{row.Name}: volume put back to {row.Volume}% (it started at {Fmt.Pct(s.Volume)}%)."); }
                if (row.Muted != s.Muted) Audio.SetSessionMute(s.Key, row.Muted);
            }
            Reroute(row, s.Pid);
        }
    }

    /// <summary>Send a newly seen process to the devices the user chose for its
    /// app, once per process.</summary>
    void Reroute(AppRow row, int pid)
    {
        // Add returns false for a process already handled, so a process is routed once even if it
        // opens several sessions.
        if (!_routed.Add(pid) || !Audio.Policy.CanRoute) return;
        // Only to a connected device, and only if the process is not already there.
        if (row.Output != "" && _active.Contains(row.Output) && !row.Output.Equals(Audio.GetAppDevice(pid, Flow.Playback), StringComparison.OrdinalIgnoreCase))
        { Audio.SetAppDevice(pid, Flow.Playback, row.Output); Log.Write(row.Name + ": sent to " + NameOf(row.Output) + " again."); }
        if (row.Input != "" && _active.Contains(row.Input) && !row.Input.Equals(Audio.GetAppDevice(pid, Flow.Recording), StringComparison.OrdinalIgnoreCase))
            Audio.SetAppDevice(pid, Flow.Recording, row.Input);
    }

    /// <summary>An app's level or mute changed: remember it for the next time
    /// the app starts, when the settings say to remember apps.</summary>
    void OnSessionVolume(string key)
    {
        if (!Cfg.RememberApps) return;
        if (Audio.Sessions().FirstOrDefault(s => s.Key == key) is not { } s) return;
        var row = App(s.Exe, s.Path);
        var percent = Fmt.Pct(s.Volume);
        if (row.Volume == percent && row.Muted == s.Muted) return;
        row.Volume = percent;
        row.Muted = s.Muted;
        // The user unmuted it: Fader no longer owns that mute.
        if (!s.Muted && Cfg.AppsMutedByFader.Remove(s.Exe)) Data.SaveSettings();
        _dirtyApps.Add(s.Exe);
    }
}
