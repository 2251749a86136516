using Fader.Audio;

namespace Fader.Core;

/// <summary>
/// The brain. Everything the rest of the app does comes through here: the
/// window sets a volume, a profile is applied, a shortcut is pressed, a rule
/// fires, a device is plugged in.
///
/// ## Why automatic changes remember what they interrupted
///
/// A rule that changes the volume, then moves a game to the headphones, then
/// goes quiet again when the meeting ends, has changed three things. When it
/// ends, the user should get back what they had. Fader takes a snapshot just
/// before every automatic change and returns to it.
/// </summary>
public sealed partial class Engine
{
    /// <summary>
    /// The snapshot taken before the last automatic change or profile; Undo restores it once and
    /// then clears it.
    /// </summary>
    Snapshot? _undo;
    (long Profile, DateTime At, HashSet<string> Waiting)? _late;
    /// <summary>
    /// Volume ceiling for playback devices in percent, 0 when none. Set by a profile's Cap and
    /// cleared on Stop or when a time window ends.
    /// </summary>
    int _cap;
    bool _pttHeld;
    bool _pttOpen;

    public IAudioSystem Audio { get; }
    public Db Data { get; }
    public Settings Cfg => Data.Settings;

    public event Action<Notice>? Notified;
    public event Action<AudioEvent>? Changed;
    public event Action? ConfigChanged;

    /// <summary>A new app session appeared: its executable and process id.</summary>
    public event Action<string, int>? AppSeen;

    /// <summary>Fader is active only between `Start` and `Stop`. Stopping it
    /// unmutes what Fader muted.</summary>
    public bool Running { get; private set; }

    /// <summary>Posts work to the window's own thread.</summary>
    public Action<Action> Post = job => job();

    // Seams for the clock and the process lookups, so a test does not need Windows.
    public Func<DateTime> Clock = () => DateTime.Now;
    public Func<string?> Foreground = Native.ForegroundExe;

    public Func<string, int[]> PidsOf = exe =>
    {
        try
        {
            return System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))
                .Select(p => { var id = p.Id; p.Dispose(); return id; }).ToArray();
        }
        catch { return []; }
    };

    /// <summary>What an executable calls itself, from its version information.</summary>
    public Func<string, string> Describe = path =>
        { try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim() ?? ""; } catch { return ""; } };

    public Engine(IAudioSystem audio, Db data)
    {
        Audio = audio;
        Data = data;
        foreach (var r in data.Devices()) _rows[r.Id] = r;
        foreach (var a in data.Apps()) _apps[a.Exe] = a;
        _profiles = data.Profiles();
        _rules = data.Rules();
        audio.Changed += e => Post(() => OnAudio(e));
    }

    void Say(Notice n)
    {
        // Every notice is a line in the log. When Fader switches a device or
        // mutes something on its own, the log is how the user finds out why.
        Log.Write((n.Auto ? "Automatic: " : "") + n.Title + (n.Sub == "" ? "" : " | " + n.Sub));
        Notified?.Invoke(n);
    }

    readonly Dictionary<long, Snapshot> _ruleSnaps = [];
    readonly Dictionary<long, bool> _inWindow = [];

    /// <summary>
    /// Rate limit for repeated notices: true at most once per key every `seconds`. Duration() makes
    /// a clock set backwards count as elapsed time too, so a notice is not silenced for hours.
    /// </summary>
    bool Sometimes(string key, int seconds = 20)
    {
        var now = Clock();
        if (_quiet.TryGetValue(key, out var last) && (now - last).Duration().TotalSeconds < seconds) return false;
        _quiet[key] = now;
        return true;
    }
    readonly Dictionary<string, DateTime> _quiet = [];

    public void Start()
    {
        if (Running) return;
        Running = true;
        var devices = Audio.Devices();
        // Devices present at start, so Sync later sees only real arrivals and departures, not the
        // whole list.
        _active = new HashSet<string>(devices.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var d in devices) Row(d);
        foreach (var flow in Enum.GetValues<Flow>())
            foreach (var role in Enum.GetValues<Role>())
            {
                // Seed the known defaults before any event arrives, so Sync does not treat the
                // first topology event as a change of default.
                var id = _known[(flow, role)] = Audio.DefaultId(flow, role);
                if (id is null || devices.FirstOrDefault(x => x.Id == id) is not { } device) continue;
                var row = Row(device);
                // A default device with no remembered level starts from the one it has.
                if (row.LastVolume < 0) { row.LastVolume = Fmt.Pct(device.Volume); _dirtyRows.Add(id); }
            }
        // Sessions already running are not "arrived" later, so their volumes are not overwritten
        // on start.
        _sessionKeys = new HashSet<string>(Audio.Sessions().Select(s => s.Key));
        // Processes present at start count as routed, so Reroute never moves an app that was
        // already playing when Fader started.
        foreach (var s in Audio.Sessions()) _routed.Add(s.Pid);
        // Seed runs before HoldMic and CheckTime so the rules and profiles it makes already exist
        // when time rules are checked.
        if (!Cfg.Seeded) Seed(devices);
        if (Cfg.PushToTalk) HoldMic();
        CheckTime();
        Flush();
    }

    public List<string> Stop()
    {
        // Unmute before clearing Running, because the release reads the live devices while the
        // flag still says they are Fader's.
        if (Running)
            // Release clears the stored rows; the rows held here are cleared too, so Flush and the
            // next start do not mute these apps again.
            foreach (var app in _apps.Values.Where(a => a.Muted && Cfg.AppsMutedByFader.Contains(a.Exe)))
            { app.Muted = false; _dirtyApps.Add(app.Exe); }
        List<string> released = Running ? ReleaseMutes() : [];
        Running = false;
        _cap = 0;
        _undo = null;
        _ruleSnaps.Clear();
        _inWindow.Clear();
        _pttHeld = _pttOpen = false;
        Flush();
        return released;
    }

    List<string> ReleaseMutes() => Release(Audio, Data);

    /// <summary>Unmute every device and app Fader muted, and forget that it did.
    /// Returns what was unmuted.</summary>
    public static List<string> Release(IAudioSystem audio, Db data)
    {
        var cfg = data.Settings;
        var released = new List<string>();
        // Case-insensitive like the device ids held elsewhere, so a saved label is found whatever
        // case Windows reports.
        var rows = data.Devices().ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var d in audio.Devices())
            if (cfg.MutedByFader.Contains(d.Id, StringComparer.OrdinalIgnoreCase) && d.Muted && audio.SetMute(d.Id, false))
                released.Add(rows.TryGetValue(d.Id, out var row) ? row.Label : d.Name);
        foreach (var s in audio.Sessions())
            if (cfg.AppsMutedByFader.Contains(s.Exe) && s.Muted && audio.SetSessionMute(s.Key, false) && !released.Contains(s.Exe))
                released.Add(s.Exe);
        // Clear the stored mute flags too, so the next start does not mute these apps again from
        // memory.
        foreach (var app in data.Apps().Where(a => a.Muted && cfg.AppsMutedByFader.Contains(a.Exe)))
        {
            app.Muted = false;
            data.Save(app);
        }
        // Settings are written only when there was something to forget.
        if (cfg.MutedByFader.Count + cfg.AppsMutedByFader.Count > 0)
        {
            cfg.MutedByFader.Clear();
            cfg.AppsMutedByFader.Clear();
            data.SaveSettings();
        }
        if (released.Count > 0) Log.Write("Unmuted on stopping: " + string.Join(", ", released));
        return released;
    }

    /// <summary>Write the rows that changed since the last time.</summary>
    public void Flush()
    {
        // Rows removed since they were marked (Forget, ForgetApp) are skipped rather than saved
        // again.
        foreach (var id in _dirtyRows) if (_rows.TryGetValue(id, out var row)) Data.Save(row);
        foreach (var exe in _dirtyApps) if (_apps.TryGetValue(exe, out var app)) Data.Save(app);
        _dirtyRows.Clear();
        _dirtyApps.Clear();
    }

    public bool Dirty => _dirtyRows.Count + _dirtyApps.Count > 0;
}
