/*
 * Runs user rules on events: a device connecting or leaving, an app starting or closing, Windows
 * locking, or a time window opening. Fire picks the enabled rules matching a trigger and target,
 * and Run takes a snapshot, then mutes or applies a profile. A rule set to put things back stores
 * that snapshot in `_ruleSnaps`, and End restores it on the opposite event: disconnect, close,
 * unlock or the end of the window. CheckTime follows each time rule's state in `_inWindow`, and
 * NextEdge tells the caller when to call it next. Shortcut dispatch, first-run seeding and
 * reloading from the database sit here as well.
 */
using System.Linq;
using Fader.Audio;

namespace Fader.Core;

public sealed partial class Engine
{
    // ---- Rules ----------------------------------------------------------------

    public IReadOnlyList<Rule> Rules => _rules;

    public void SaveRule(Rule r)
    {
        // New rules go to the end, as with profiles: positions 1 and 3 give the new rule 4.
        if (r.Id == 0) r.Pos = _rules.Count == 0 ? 1 : _rules.Max(x => x.Pos) + 1;
        Data.Save(r);
        _rules = Data.Rules();
        // Checked at once, so a time rule saved while its window is open runs now rather than at
        // the next edge.
        if (Running) CheckTime();
        ConfigChanged?.Invoke();
    }

    public void DeleteRule(long id)
    {
        Data.DeleteRule(id);
        _rules = Data.Rules();
        // Any pending put-back for the deleted rule is dropped with it.
        _ruleSnaps.Remove(id);
        _inWindow.Remove(id);
        ConfigChanged?.Invoke();
    }

    /// <summary>A rule in words, for the rule list.</summary>
    public string DescribeRule(Rule r)
    {
        // An unknown trigger is shown as its raw text.
        var when = r.Trigger switch
        {
            Triggers.DeviceConnected => "When " + Target(r) + " connects",
            Triggers.DeviceDisconnected => "When " + Target(r) + " disconnects",
            Triggers.AppStarted => "When " + Target(r) + " starts",
            Triggers.AppClosed => "When " + Target(r) + " closes",
            Triggers.Time => "From " + r.From + " to " + r.To,
            Triggers.Lock => "When Windows locks",
            _ => r.Trigger,
        };
        // Any action other than the two mutes is taken to mean applying a profile.
        var what = r.Action switch
        {
            "mute" => "mute the sound",
            "mute-all" => "mute the sound and the microphone",
            _ => "apply " + (ProfileById(r.ProfileId)?.Name ?? "a profile that no longer exists"),
        };
        // Only triggers with an opposite event get a put-back phrase; End is never called for
        // disconnect or close rules.
        var back = !r.Revert ? "" : r.Trigger switch
        {
            Triggers.DeviceConnected => ", and put it back when it disconnects",
            Triggers.AppStarted => ", and put it back when it closes",
            Triggers.Time => ", and put it back afterwards",
            Triggers.Lock => ", and put it back on unlock",
            _ => "",
        };
        // For example: "When Windows locks: mute the sound, and put it back on unlock".
        return when + ": " + what + back;
    }

    string Target(Rule r)
    {
        // A known device shows its current label; otherwise the name stored with the rule, then a
        // generic phrase.
        if (r.Trigger is Triggers.DeviceConnected or Triggers.DeviceDisconnected)
            return _rows.TryGetValue(r.Target, out var row) ? row.Label : r.TargetName != "" ? r.TargetName : "a device";
        return r.TargetName != "" ? r.TargetName : r.Target;
    }

    void Fire(string trigger, string target, string why)
    {
        // Lock rules match whatever the target; the others compare targets ignoring case. The
        // matches are copied into a list before any rule runs.
        foreach (var rule in _rules.Where(r => r.Enabled && r.Trigger == trigger && (trigger == Triggers.Lock || r.Target.Equals(target, StringComparison.OrdinalIgnoreCase))).ToList())
            Run(rule, why);
    }

    void Run(Rule rule, string why)
    {
        // Taken before the change, so both Undo and End return to the state the rule interrupted.
        var snap = Take(why);
        bool ok;
        if (rule.Action is "mute" or "mute-all")
        {
            // Both playback defaults, with duplicates and nulls removed, so a device serving both
            // roles is muted once.
            foreach (var id in new[] { Audio.DefaultId(Flow.Playback, Role.Default), Audio.DefaultId(Flow.Playback, Role.Calls) }
                .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                SetDeviceMute(id, true);
            if (rule.Action == "mute-all") SetMic(true, announce: false);
            _undo = snap;
            ok = true;
            Say(new Notice(Icons.Mute, rule.Action == "mute-all" ? "Sound and microphone muted" : "Sound muted", why, 0, true, false));
        }
        else ok = Apply(rule.ProfileId, true, why);
        // Apply gives false when the profile is gone or Fader has stopped.
        if (!ok)
        {
            Log.Write("Rule \"" + DescribeRule(rule) + "\" could not run: its profile no longer exists.");
            return;
        }
        _undo = snap;
        // Only rules set to put things back keep the snapshot for End; Undo can still use it
        // either way. A run before End, such as a second copy of the app, keeps the first one.
        if (rule.Revert) _ruleSnaps.TryAdd(rule.Id, snap);
    }

    void End(Rule rule, string why)
    {
        // Does nothing unless Run kept a snapshot for this rule; removing it means each snapshot
        // is put back once.
        if (!_ruleSnaps.Remove(rule.Id, out var snap)) return;
        Restore(snap);
        // The undo is cleared only when it is this same snapshot, so a later change can still be
        // undone.
        if (ReferenceEquals(_undo, snap)) _undo = null;
        Say(new Notice(Icons.Undo, "Put back how it was", why, -1, true, false));
    }

    public void OnAppStarted(string exe, int pid = 0)
    {
        if (!Running) return;
        // Lowercased to match the keys of `_apps` and the watched list; rule targets are compared
        // ignoring case.
        exe = exe.ToLowerInvariant();
        // A pid of 0 skips rerouting. Reroute records the pid, so OnSessions does not route the
        // same process again.
        if (pid != 0 && _apps.TryGetValue(exe, out var row)) Reroute(row, pid);
        Fire(Triggers.AppStarted, exe, (_apps.TryGetValue(exe, out var app) ? app.Name : Pretty(exe)) + " started");
    }

    public void OnAppClosed(string exe)
    {
        if (!Running) return;
        exe = exe.ToLowerInvariant();
        // The start rules' put-backs run before the close rules fire.
        var why = (_apps.TryGetValue(exe, out var app) ? app.Name : Pretty(exe)) + " closed";
        // Rules fired by the start get their put-back when the app closes, the last run first.
        foreach (var rule in _rules.Where(r => r.Trigger == Triggers.AppStarted && r.Target.Equals(exe, StringComparison.OrdinalIgnoreCase)).Reverse().ToList())
            End(rule, why);
        Fire(Triggers.AppClosed, exe, why);
    }

    public void OnLock(bool locked)
    {
        if (!Running) return;
        // Locking fires rules; unlocking only puts back, since there is no unlock trigger.
        if (locked)
        {
            Fire(Triggers.Lock, "", "Windows locked");
            return;
        }
        // The last run first, so each snapshot puts back what was there before its own rule.
        foreach (var rule in _rules.Where(r => r.Trigger == Triggers.Lock).Reverse().ToList())
            End(rule, "Windows unlocked");
    }

    /// <summary>The executables whose starting and closing Fader needs to hear about.</summary>
    public HashSet<string> WatchedApps()
    {
        var watched = new HashSet<string>();
        // Disabled rules add nothing. Apps with a remembered route are watched as well, so a new
        // process can be sent to its device.
        foreach (var exe in _rules.Where(r => r.Enabled && r.Trigger is Triggers.AppStarted or Triggers.AppClosed).Select(r => r.Target.ToLowerInvariant()))
            watched.Add(exe);
        foreach (var exe in _apps.Values.Where(a => a.Output != "" || a.Input != "").Select(a => a.Exe))
            watched.Add(exe);
        return watched;
    }

    // ---- Time ------------------------------------------------------------------

    static bool TryTime(string text, out TimeSpan time) =>
        TimeSpan.TryParseExact(text.Trim(), new[] { @"h\:mm", @"hh\:mm" }, null, out time) && time < TimeSpan.FromDays(1);

    /// <summary>Whether a time of day lies in a window; a window may run past midnight.</summary>
    static bool Inside(TimeSpan now, TimeSpan from, TimeSpan to)
    {
        // Equal start and end make an empty window.
        if (from == to) return false;
        // The start is inside and the end is not. For 22:00 to 07:00, 23:00 is inside by the first
        // test, 06:59 by the second, and 07:00 is outside.
        return from < to ? now >= from && now < to : now >= from || now < to;
    }

    public void CheckTime()
    {
        if (!Running) return;
        // Only the time of day counts; dates are ignored.
        var now = Clock().TimeOfDay;
        foreach (var rule in _rules.Where(r => r.Trigger == Triggers.Time).ToList())
        {
            // A disabled rule or unreadable times count as outside, so disabling a rule during its
            // window ends it as if the window had closed.
            var inside = rule.Enabled && TryTime(rule.From, out var from) && TryTime(rule.To, out var to) && Inside(now, from, to);
            // Unseen rules start as outside, so a window already open when first checked runs the
            // rule at once.
            var was = _inWindow.GetValueOrDefault(rule.Id);
            _inWindow[rule.Id] = inside;
            if (inside && !was) Run(rule, rule.From + " to " + rule.To);
            else if (!inside && was)
            {
                // Without a put-back, leaving the window only lifts a ceiling, and only when the
                // rule's profile set one.
                if (rule.Revert) End(rule, "It is past " + rule.To);
                else if (_cap > 0 && ProfileById(rule.ProfileId) is { Cap: > 0 })
                {
                    _cap = 0;
                    Say(new Notice(Icons.Clock, "Volume ceiling lifted", "It is past " + rule.To, -1, true, false));
                }
            }
        }
    }

    /// <summary>When the next time rule starts or ends, or null when there is none.</summary>
    public DateTime? NextEdge()
    {
        var now = Clock();
        DateTime? next = null;
        foreach (var rule in _rules.Where(r => r.Enabled && r.Trigger == Triggers.Time))
            foreach (var text in new[] { rule.From, rule.To })
            {
                if (!TryTime(text, out var at)) continue;
                var when = now.Date + at;
                // A time equal to now or earlier moves to tomorrow. At 23:10, an edge at 22:00
                // becomes tomorrow 22:00 and one at 07:00 becomes tomorrow 07:00, which is the
                // earlier and so is returned.
                if (when <= now) when = when.AddDays(1);
                if (next is null || when < next) next = when;
            }
        return next;
    }

    // ---- Shortcuts -------------------------------------------------------------

    public List<(string, int, int, bool)> Shortcuts()
    {
        var list = new List<(string, int, int, bool)>();
        foreach (var (action, _, repeats) in Actions.All)
        {
            var key = Cfg.Key(action);
            // The push-to-talk key is listed only while push to talk is on. Device and profile
            // shortcuts below never repeat.
            if (key is { Set: true } && (action != "ptt" || Cfg.PushToTalk))
                list.Add((action, key.Mods, key.Key, repeats));
        }
        foreach (var row in _rows.Values.Where(r => r.Key.Set))
            list.Add(("device:" + row.Id, row.Key.Mods, row.Key.Key, false));
        foreach (var profile in _profiles.Where(p => p.Key.Set))
            list.Add(("profile:" + profile.Id, profile.Key.Mods, profile.Key.Key, false));
        return list;
    }

    public string ActionLabel(string action)
    {
        // 7 and 8 are the lengths of "device:" and "profile:". A profile id that is not a number
        // falls through to the plain labels.
        if (action.StartsWith("device:")) return "Switch to " + NameOf(action[7..]);
        if (action.StartsWith("profile:") && long.TryParse(action[8..], out var id))
            return "Profile: " + (ProfileById(id)?.Name ?? "?");
        return Actions.Label(action);
    }

    public void Do(string action)
    {
        if (!Running) return;
        if (action.StartsWith("device:"))
        {
            SwitchTo(action[7..]);
            return;
        }
        if (action.StartsWith("profile:") && long.TryParse(action[8..], out var id))
        {
            Apply(id);
            return;
        }
        // Actions not listed here are ignored.
        switch (action)
        {
            case "cycle-playback": Cycle(Flow.Playback); break;
            case "cycle-recording": Cycle(Flow.Recording); break;
            case "vol-up": StepVolume(1); break;
            case "vol-down": StepVolume(-1); break;
            case "vol-mute": ToggleMute(); break;
            case "app-up": StepFront(1); break;
            case "app-down": StepFront(-1); break;
            case "app-mute": ToggleFrontMute(); break;
            case "mic-mute": ToggleMic(); break;
            case "undo": Undo(); break;
        }
    }

    // ---- First run and reloading -----------------------------------------------

    /// <summary>On the first run, make a few profiles and switched-off rules
    /// from the devices that are there.</summary>
    void Seed(IReadOnlyList<AudioDevice> devices)
    {
        // Marked and saved before the early return, so seeding happens at most once even when
        // profiles already exist.
        Cfg.Seeded = true;
        Data.SaveSettings();
        if (_profiles.Count > 0) return;

        // Windows form factors: 1 speakers, 3 headphones, 5 headset, 9 display audio.
        string? First(Flow flow, params int[] forms) =>
            devices.FirstOrDefault(d => d.Flow == flow && forms.Contains(d.FormFactor))?.Id;

        // Form factors 1 or 9, else the current default. Headphones prefer 3 over 5, while headset
        // prefers 5 over 3.
        var speakers = First(Flow.Playback, 1, 9) ?? Audio.DefaultId(Flow.Playback, Role.Default);
        var headphones = First(Flow.Playback, 3) ?? First(Flow.Playback, 5);
        var headset = First(Flow.Playback, 5) ?? headphones;
        var mic = First(Flow.Recording, 5) ?? Audio.DefaultId(Flow.Recording, Role.Default);

        // A profile may end up with a null device, which Apply skips.
        Profile[] made =
        [
            new Profile { Name = "Speakers", Icon = "speakers", Playback = speakers },
            new Profile { Name = "Headphones", Icon = "headphones", Playback = headphones },
            new Profile { Name = "Meeting", Icon = "headset", Playback = headset, Recording = mic, MicMuted = false },
        ];
        foreach (var p in made)
        {
            // Volumes come only from devices in the list, so a null id adds none.
            foreach (var id in new[] { p.Playback, p.Recording })
                if (devices.FirstOrDefault(x => x.Id == id) is { } device)
                    p.Volumes[device.Id] = Fmt.Pct(device.Volume);
            // SaveProfile is called before the rules below read `made[1].Id` and `made[0].Id`.
            SaveProfile(p);
        }

        SaveRule(new Rule { Enabled = false, Trigger = Triggers.Lock, Action = "mute", Revert = true });
        // Headphone rules are made only when the headphones are a separate device from the
        // speakers.
        if (headphones != null && speakers != null && headphones != speakers)
        {
            SaveRule(new Rule { Enabled = false, Trigger = Triggers.DeviceConnected, Target = headphones, TargetName = NameOf(headphones), ProfileId = made[1].Id });
            SaveRule(new Rule { Enabled = false, Trigger = Triggers.DeviceDisconnected, Target = headphones, TargetName = NameOf(headphones), ProfileId = made[0].Id });
        }
    }

    /// <summary>Read everything from the database again.</summary>
    public void Reload()
    {
        _rows.Clear();
        _apps.Clear();
        foreach (var r in Data.Devices()) _rows[r.Id] = r;
        foreach (var a in Data.Apps()) _apps[a.Exe] = a;
        _profiles = Data.Profiles();
        _rules = Data.Rules();
        // Pending put-backs, window states and the undo are dropped with the old rules.
        _ruleSnaps.Clear();
        _inWindow.Clear();
        _undo = null;
        // Connected devices the store lacks get rows again, and changed names are updated.
        foreach (var d in Audio.Devices()) Row(d);
        if (Running) CheckTime();
        ConfigChanged?.Invoke();
    }
}
