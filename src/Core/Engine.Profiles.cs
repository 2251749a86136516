/*
 * Keeps the stored profiles and turns one into live Windows state, and keeps the snapshot that
 * undoes it. Apply takes a snapshot with Take, switches the defaults through SwitchTo, sets the
 * ceiling and device volumes, then each app's volume, mute and routing, and stores the snapshot in
 * `_undo` for Undo. Devices the profile names that are absent go into `_late`, and Latecomer,
 * called from Sync when a device arrives, gives them their part if they turn up within 15 seconds.
 * Restore replays a Snapshot in the same order: defaults, devices, apps.
 */
using Fader.Audio;

namespace Fader.Core;

public sealed partial class Engine
{
    // ---- Profiles -------------------------------------------------------------
    //
    // A profile is a stored way of setting up: which device does playback, which
    // records, plus volumes and per-app mutes and device routings. Applying one
    // does three things, in order: set the Windows defaults, set the volumes,
    // and then the apps.

    public IReadOnlyList<Profile> Profiles => _profiles;

    /// <summary>
    /// A linear search over the loaded list; null when no profile has that id.
    /// </summary>
    public Profile? ProfileById(long id) => _profiles.FirstOrDefault(p => p.Id == id);

    public void SaveProfile(Profile p)
    {
        // A profile whose Id is still 0 goes to the end: its Pos is one past the highest, or 1 for
        // the first. For example, positions 1, 2 and 5 give 6.
        if (p.Id == 0) p.Pos = _profiles.Count == 0 ? 1 : _profiles.Max(x => x.Pos) + 1;
        Data.Save(p);
        // The list is read back from Data rather than edited in place, so `_profiles` matches what
        // Data holds.
        _profiles = Data.Profiles();
        ConfigChanged?.Invoke();
    }

    public void DeleteProfile(long id)
    {
        // Reloaded for the same reason as in SaveProfile.
        Data.DeleteProfile(id);
        _profiles = Data.Profiles();
        ConfigChanged?.Invoke();
    }

    /// <summary>
    /// Fill a profile from what is running now: the default devices, their
    /// volumes, the microphone mute and every app's settings.
    /// </summary>
    public void Capture(Profile p)
    {
        p.Playback = Audio.DefaultId(Flow.Playback, Role.Default);
        p.Recording = Audio.DefaultId(Flow.Recording, Role.Default);
        // Calls devices are kept only when calls are split; otherwise they are null and Apply
        // skips them.
        p.CallsPlayback = Cfg.SplitCalls ? Audio.DefaultId(Flow.Playback, Role.Calls) : null;
        p.CallsRecording = Cfg.SplitCalls ? Audio.DefaultId(Flow.Recording, Role.Calls) : null;
        // Cleared so that recapturing drops devices that are no longer defaults. Live(null) gives
        // null, so empty roles add nothing, and a device in two roles is written twice with the
        // same value.
        p.Volumes.Clear();
        foreach (var id in new[] { p.Playback, p.Recording, p.CallsPlayback, p.CallsRecording })
            if (Live(id) is { } d)
                p.Volumes[d.Id] = Fmt.Pct(d.Volume);

        // Null when no microphone is connected, and Apply then leaves the microphone alone.
        p.MicMuted = MicMuted;

        // System sessions are left out. An empty Output or Input is stored as null, which Apply
        // reads as leaving the route alone; an empty string would instead send the app back to the
        // default device.
        p.Apps = [.. Apps().Where(a => !a.System).Select(a => new ProfileApp
        {
            Exe = a.Exe,
            Name = a.Name,
            Volume = a.Volume,
            Muted = a.Muted,
            Output = string.IsNullOrEmpty(a.Output) ? null : a.Output,
            Input = string.IsNullOrEmpty(a.Input) ? null : a.Input,
        })];
    }

    /// <summary>Apply a profile. Devices it names that are not connected are
    /// listed, and handled by `Latecomer` when they arrive shortly after.</summary>
    public bool Apply(long id, bool auto = false, string why = "")
    {
        // False when stopped or when the id is unknown; Run reads false as a profile that no
        // longer exists.
        if (!Running || ProfileById(id) is not { } p) return false;
        // Taken before anything changes. Automatic runs add the reason to the label, for example
        // "Meeting (Windows locked)".
        var snap = Take(auto ? p.Name + " (" + why + ")" : p.Name);
        var missing = new List<string>();

        // An empty device is skipped, and an absent one is named in `missing`; otherwise the
        // switch is made without its own notice.
        void Use(string? device, Role? role)
        {
            if (string.IsNullOrEmpty(device)) return;
            if (Live(device) is null) { missing.Add(NameOf(device)); return; }
            SwitchTo(device, role, false);
        }

        // A null role makes SwitchTo set both Default and Calls unless calls are split; with calls
        // split, only Default is set here and the calls devices get their own switch below.
        Role? main = Cfg.SplitCalls ? Role.Default : null;
        Use(p.Playback, main);
        Use(p.Recording, main);
        if (Cfg.SplitCalls)
        {
            Use(p.CallsPlayback, Role.Calls);
            Use(p.CallsRecording, Role.Calls);
        }

        // The ceiling is set before the volumes so they can be clamped to it; 0 means none. With
        // Cap 40, a stored playback volume of 70 becomes 40, and recording volumes are left as
        // stored.
        _cap = Math.Clamp(p.Cap, 0, 100);
        foreach (var (deviceId, percent) in p.Volumes)
            if (Live(deviceId) is { } d)
                SetDeviceVolume(d.Id, _cap > 0 && d.Flow == Flow.Playback ? Math.Min(percent, _cap) : percent);
        // Default playback devices the profile gives no volume for are pulled down to the ceiling
        // too.
        if (_cap > 0)
            foreach (var d in Audio.Devices().Where(x => x.Flow == Flow.Playback && Fmt.Pct(x.Volume) > _cap && IsAnyDefault(x.Id, x.Flow)))
                Audio.SetVolume(d.Id, _cap / 100f);

        // A negative app volume or a null mute leaves that setting as it is.
        foreach (var app in p.Apps)
        {
            if (app.Volume >= 0) SetAppVolume(app.Exe, app.Volume);
            if (app.Muted is { } muted) SetAppMute(app.Exe, muted);
            // A route is applied only to the default device ("") or to a connected device, so a
            // target that is absent leaves the app's current route alone.
            if (app.Output != null && Audio.Policy.CanRoute && (app.Output == "" || Live(app.Output) != null))
                Route(app.Exe, Flow.Playback, app.Output, false);
            if (app.Input != null && Audio.Policy.CanRoute && (app.Input == "" || Live(app.Input) != null))
                Route(app.Exe, Flow.Recording, app.Input, false);
        }

        // Push to talk owns the microphone while it is on.
        if (p.MicMuted is { } mic && !Cfg.PushToTalk) SetMic(mic, false);

        // Stored only after every step, replacing any earlier undo. `_late` is reset so an older
        // profile's waiting devices are not served.
        _undo = snap;
        _late = null;
        // Waiting holds the named devices still absent; Latecomer removes each one as it arrives.
        if (missing.Count > 0)
            _late = (p.Id, Clock(), new HashSet<string>(
                new[] { p.Playback, p.Recording, p.CallsPlayback, p.CallsRecording }.OfType<string>().Where(d => Live(d) is null),
                StringComparer.OrdinalIgnoreCase));

        var notes = new List<string>();
        if (why != "") notes.Add(why);
        if (missing.Count > 0) notes.Add("Not connected: " + string.Join(", ", missing.Distinct()));
        // Only the main playback and recording devices count for this note.
        if (!Audio.Policy.CanSetDefault && (p.Playback ?? p.Recording) != null)
            notes.Add("Devices were not switched (not available on this PC)");
        var glyph = Icons.For(p.Icon, 0, Flow.Playback);
        Say(new Notice(p.Icon != "" ? glyph : Icons.Profile, "Profile: " + p.Name, string.Join(". ", notes), -1, auto, missing.Count > 0));
        // Sends a Topology event so listeners refresh the device list.
        Changed?.Invoke(new AudioEvent(AudioChange.Topology, null));
        ConfigChanged?.Invoke();
        return true;
    }

    /// <summary>A device the last profile wanted arrived within 15 seconds of
    /// it being applied: give it its part of the profile now.</summary>
    void Latecomer(AudioDevice d)
    {
        // Removing the id both tests and consumes it, so each waiting device is handled at most
        // once per Apply.
        if (_late is not { } late || !late.Waiting.Remove(d.Id)) return;
        // Duration makes a clock that moved backwards count by the size of the gap. A profile
        // deleted in the meantime is skipped.
        if ((Clock() - late.At).Duration().TotalSeconds > 15 || ProfileById(late.Profile) is not { } p) return;
        var split = Cfg.SplitCalls;
        Role? main = split ? Role.Default : null;
        // The same role choice as Apply: Default only when calls are split, both roles otherwise.
        if (d.Id.Equals(p.Playback, StringComparison.OrdinalIgnoreCase) || d.Id.Equals(p.Recording, StringComparison.OrdinalIgnoreCase))
            SwitchTo(d.Id, main, false);
        if (split && (d.Id.Equals(p.CallsPlayback, StringComparison.OrdinalIgnoreCase) || d.Id.Equals(p.CallsRecording, StringComparison.OrdinalIgnoreCase)))
            SwitchTo(d.Id, Role.Calls, false);
        // Clamped to the ceiling in force now, which may differ from the one the profile set.
        if (p.Volumes.TryGetValue(d.Id, out var percent))
            SetDeviceVolume(d.Id, _cap > 0 && d.Flow == Flow.Playback ? Math.Min(percent, _cap) : percent);
        Log.Write(NameOf(d.Id) + " arrived just after the profile " + p.Name + " was applied; its part of the profile was applied now.");
    }

    // ---- Snapshots and undo ----------------------------------------------------

    Snapshot Take(string label)
    {
        // Records the ceiling, every default (null where there is none), each connected device's
        // volume and mute, and each running app's state; apps that are not running are not
        // recorded.
        var snap = new Snapshot { Label = label, Cap = _cap };
        foreach (var flow in Enum.GetValues<Flow>())
            foreach (var role in Enum.GetValues<Role>())
                snap.Defaults[(flow, role)] = Audio.DefaultId(flow, role);
        foreach (var d in Audio.Devices()) snap.Devices[d.Id] = (Fmt.Pct(d.Volume), d.Muted);
        foreach (var a in Apps()) snap.Apps[a.Exe] = (a.Volume, a.Muted, a.Output, a.Input);
        return snap;
    }

    void Restore(Snapshot snap)
    {
        _cap = snap.Cap;
        foreach (var ((flow, role), id) in snap.Defaults)
            if (id != null && Live(id) != null && !id.Equals(Audio.DefaultId(flow, role), StringComparison.OrdinalIgnoreCase) && Audio.Policy.CanSetDefault)
            {
                // `_known` is set before the switch, so the Sync that follows sees nothing new and
                // does not run FallBack or BecameDefault for it.
                _known[(flow, role)] = id;
                Audio.SetDefault(id, role);
            }

        foreach (var (id, (volume, muted)) in snap.Devices)
        {
            if (Live(id) is not { } d) continue;
            // A locked device keeps its lock; its mute is still put back below.
            if (Fmt.Pct(d.Volume) != volume && !(_rows.TryGetValue(id, out var row) && row.LockVolume >= 0))
                Audio.SetVolume(id, volume / 100f);
            // Going through SetDeviceMute keeps MutedByFader in step: an unmute drops the id, and
            // an already muted device is not claimed.
            if (d.Muted != muted) SetDeviceMute(id, muted);
        }

        foreach (var (exe, (volume, muted, output, input)) in snap.Apps)
        {
            // Apps that are not running now are skipped, since there is no session to change.
            if (Apps().FirstOrDefault(a => a.Exe == exe) is not { } app) continue;
            if (app.Volume != volume) SetAppVolume(exe, volume);
            if (app.Muted != muted) SetAppMute(exe, muted);
            // A snapshot holds "" for no route, and Route turns that into the default device.
            if (app.Output != output && Audio.Policy.CanRoute) Route(exe, Flow.Playback, output, false);
            if (app.Input != input && Audio.Policy.CanRoute) Route(exe, Flow.Recording, input, false);
        }
        Changed?.Invoke(new AudioEvent(AudioChange.Topology, null));
    }

    public bool CanUndo => Running && _undo != null;
    public string UndoLabel => _undo?.Label ?? "";

    public bool Undo()
    {
        if (!Running || _undo is not { } snap)
        {
            if (Running) Say(new Notice(Icons.Undo, "Nothing to put back", ""));
            return false;
        }
        // Cleared before restoring, so undo goes back one step only and a second Undo reports
        // nothing to put back.
        _undo = null;
        Restore(snap);
        Say(new Notice(Icons.Undo, "Put back how it was", "Before: " + snap.Label));
        return true;
    }

    /// <summary>How things were before an automatic change.</summary>
    sealed class Snapshot
    {
        /// <summary>
        /// Everything here is read only by Restore, and Label also by the undo notice.
        /// </summary>
        public int Cap;
        public string Label = "";
        public readonly Dictionary<(Flow, Role), string?> Defaults = [];
        public readonly Dictionary<string, (int Volume, bool Muted)> Devices = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, (int Volume, bool Muted, string Output, string Input)> Apps = [];
    }
}
