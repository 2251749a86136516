/*
 * Lists the hotkey actions with their labels and suggested keys, defines the rows Fader stores,
 * and keeps them in one SQLite file with each row held as a JSON document beside its key. Every
 * statement goes through Cmd under one lock on a single shared connection. Rows that fail to parse
 * are dropped when read. Profiles and rules take their ids from autoincrement, so Save first
 * inserts a placeholder and then writes the JSON. Settings are read once and cached, and written
 * back only by SaveSettings. Import empties the four row tables, saves the file's rows again with
 * new ids and then copies selected settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Fader.Audio;
using Microsoft.Data.Sqlite;

namespace Fader.Core;

/// <summary>
/// What a hotkey can do, in the words the user sees.
/// </summary>
public static class Actions
{
    /// <summary>
    /// These are ORed together in Default, so each suggested key needs both modifiers held.
    /// </summary>
    private const int Ctrl = Native.MOD_CONTROL, Alt = Native.MOD_ALT;

    /// <summary>Suggested keys for some of the actions; the rest get an empty one.</summary>
    public static Hotkey Default(string action) => action switch
    {
        "cycle-playback" => new() { Mods = Ctrl | Alt, Key = (int)Keys.PageDown },
        "cycle-recording" => new() { Mods = Ctrl | Alt, Key = (int)Keys.PageUp },
        "vol-up" => new() { Mods = Ctrl | Alt, Key = (int)Keys.Up },
        "vol-down" => new() { Mods = Ctrl | Alt, Key = (int)Keys.Down },
        "mic-mute" => new() { Mods = Ctrl | Alt, Key = (int)Keys.M },
        _ => new()
    };

    /// <summary>
    /// The Action string is the key that Default, Label and Repeats match on, and that the Settings
    /// getter and Import pass to Settings.Key. Only the four volume steps have Repeats set.
    /// </summary>
    public static readonly (string Action, string Label, bool Repeats)[] All =
    [
        ("flyout", "Open the Fader flyout", false),
        ("cycle-playback", "Next favourite playback device", false),
        ("cycle-recording", "Next favourite recording device", false),
        ("vol-up", "Volume up, current device", true),
        ("vol-down", "Volume down, current device", true),
        ("vol-mute", "Mute or unmute the current device", false),
        ("app-up", "Volume up, app in front", true),
        ("app-down", "Volume down, app in front", true),
        ("app-mute", "Mute or unmute the app in front", false),
        ("mic-mute", "Mute or unmute the microphone", false),
        ("ptt", "Push to talk (hold)", false),
        ("undo", "Put it back how it was", false),
    ];

    /// <summary>
    /// FirstOrDefault on this tuple array gives a default tuple whose Label is null when nothing
    /// matches, so the action name itself comes back; Label("xyz") returns "xyz".
    /// </summary>
    public static string Label(string action) => All.FirstOrDefault(a => a.Action == action).Label ?? action;

    /// <summary>Hold a key down and it should keep going.</summary>
    public static bool Repeats(string action) => All.Any(a => a.Action == action && a.Repeats);
}

/// <summary>
/// Keyed by Id in the devices table, and stored whole as JSON.
/// </summary>
public sealed class DeviceRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Nick { get; set; } = "";
    public Flow Flow { get; set; }
    public int FormFactor { get; set; }
    public string Icon { get; set; } = "";
    public int LastVolume { get; set; } = -1;
    /// <summary>-1 is off.</summary>
    public int LockVolume { get; set; } = -1;
    public bool Favourite { get; set; }
    public bool Hidden { get; set; }
    public Hotkey Key { get; set; } = new();
    public int Pos { get; set; }

    /// <summary>
    /// Kept out of the stored JSON because it is derived: Nick wins unless it is empty, so Nick ""
    /// with Name "Speakers" gives "Speakers".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Label => Nick != "" ? Nick : Name;
}

/// <summary>
/// Keyed by Exe in the apps table.
/// </summary>
public sealed class AppRow
{
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public int Volume { get; set; } = -1;
    public bool Muted { get; set; }
    public string Output { get; set; } = "";
    public string Input { get; set; } = "";
}

/// <summary>
/// A snapshot of how things sound, saved so it can come back again: which
/// device each job goes to, the level of every device and app, whether the
/// microphone is muted.
/// </summary>
public sealed class Profile
{
    /// <summary>
    /// The id stored inside the JSON is not relied on: Profiles() overwrites it with the row id,
    /// and Save treats 0 as not yet inserted.
    /// </summary>
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string? Playback { get; set; }
    public string? Recording { get; set; }
    public string? CallsPlayback { get; set; }
    public string? CallsRecording { get; set; }
    /// <summary>The level of each device, by id.</summary>
    public Dictionary<string, int> Volumes { get; set; } = [];
    public bool? MicMuted { get; set; }
    public int Cap { get; set; }
    public List<ProfileApp> Apps { get; set; } = [];
    public Hotkey Key { get; set; } = new();
    public int Pos { get; set; }
}

public sealed class ProfileApp
{
    public bool? Muted { get; set; }
    public string? Output { get; set; }
    public string? Input { get; set; }
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
    public int Volume { get; set; } = -1;
}

/// <summary>Something that happened, to show the user.</summary>
/// <param name="Level">0 to 100, or -1 for a notice with no volume on it.</param>
public sealed record Notice(string Glyph, string Title, string Sub = "", int Level = -1, bool Auto = false, bool Warn = false);

/// <summary>
/// Ids work as they do for Profile: 0 means not yet inserted, and Rules() takes the id from the
/// row.
/// </summary>
public sealed class Rule
{
    public long Id { get; set; }
    public bool Enabled { get; set; } = true;
    public string Trigger { get; set; } = Triggers.DeviceConnected;
    public string Target { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string Action { get; set; } = "profile";
    public bool Revert { get; set; }
    public string From { get; set; } = "22:00";
    public string To { get; set; } = "07:00";
    /// <summary>
    /// Holds a Profile.Id, which Import remaps to the profile's new id.
    /// </summary>
    public long ProfileId { get; set; }
    public int Pos { get; set; }
}

/// <summary>Everything Fader knows, in one file the user can keep and move.</summary>
public sealed class Backup
{
    /// <summary>
    /// Import turns away any file whose App is not "Fader", so this marks a Fader backup. Required,
    /// so a file that does not name it is not taken for one by the default.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired] public string App { get; set; } = "Fader";
    public int Format { get; set; } = 1;
    public string Exported { get; set; } = "";
    public Settings Settings { get; set; } = new();
    public List<DeviceRow> Devices { get; set; } = [];
    public List<AppRow> Apps { get; set; } = [];
    public List<Profile> Profiles { get; set; } = [];
    public List<Rule> Rules { get; set; } = [];
}

/// <summary>
/// Where the knowledge lives: which devices and apps Fader has seen, the
/// profiles, and the rules. One database file, and
/// <see href="https://sqlite.org/wal.html">WAL</see> so reading it never
/// waits on writing it.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// One connection shared by every method, so every use of it holds _gate.
    /// </summary>
    private readonly SqliteConnection _c;
    private readonly object _gate = new();
    /// <summary>
    /// Filled on the first read of Settings and then handed out as the same object, so changes made
    /// to it persist only once SaveSettings runs.
    /// </summary>
    private Settings? _settings;

    /// <summary>
    /// With Never, every property is written, nulls and defaults included. Pretty is used only by
    /// Export.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never, WriteIndented = false };
    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <param name="file">Where the database lives. null is Paths.DbFile.</param>
    public Db(string? file = null)
    {
        Paths.EnsureDataDir();
        _c = new(new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile }.ToString());
        _c.Open();
        // Set before the tables are created.
        Run("PRAGMA journal_mode=WAL");
        // IF NOT EXISTS keeps an existing database's data. Each table pairs one key column with
        // one JSON data column.
        Run("""
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS devices (id TEXT PRIMARY KEY, data TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS apps (exe TEXT PRIMARY KEY, data TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS rules (id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL);
            """);
    }

    public void Dispose()
    {
        // Microsoft.Data.Sqlite pools connections, so clearing the pool closes the pooled handle
        // on the file as well as this object.
        SqliteConnection.ClearPool(_c);
        _c.Dispose();
    }

    /// <summary>
    /// Binds arguments by position as $0, $1, and so on, matching the placeholders in the SQL;
    /// Cmd("... WHERE id = $0", 5) binds 5 to $0. It takes no lock itself, so callers hold _gate.
    /// </summary>
    private SqliteCommand Cmd(string sql, params object?[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        for (var i = 0; i < args.Length; i++)
            c.Parameters.AddWithValue($"${i}", args[i]);
        return c;
    }

    // A connection is not safe to use from two threads at once.
    private void Run(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Appending last_insert_rowid() returns the new row's id from the same command under the same
    /// lock. SQLite integers come back as Int64, hence the cast.
    /// </summary>
    private long Insert(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var c = Cmd($"{sql}; SELECT last_insert_rowid();", args);
            return (long)c.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// The reader is drained into a list before the lock is released, so callers never hold an open
    /// reader.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    /// <summary>
    /// Malformed JSON gives null instead of throwing. The list methods filter with OfType, so such
    /// rows simply drop out.
    /// </summary>
    private static T? Read<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }

    public Settings Settings
    {
        get
        {
            if (_settings != null) return _settings;
            // Settings live in one row under the key 'settings'.
            var json = Query("SELECT value FROM settings WHERE key = 'settings'", r => r.GetString(0)).FirstOrDefault();
            // A missing row or unreadable JSON both fall back to a new Settings.
            _settings = (json != null ? Read<Settings>(json) : null) ?? new();
            foreach (var (k, _, _) in Actions.All) _settings.Key(k); // and any that are new
            return _settings;
        }
    }

    /// <summary>
    /// An upsert on the single 'settings' row. It reads Settings first if they were never loaded.
    /// </summary>
    public void SaveSettings() => Run(
        "INSERT INTO settings (key, value) VALUES ('settings', $0) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        JsonSerializer.Serialize(Settings, Json));

    /// <summary>
    /// Comes back in whatever order SQLite returns the rows.
    /// </summary>
    public List<DeviceRow> Devices() => Query("SELECT data FROM devices", r => Read<DeviceRow>(r.GetString(0))).OfType<DeviceRow>().ToList();
    /// <summary>
    /// An upsert: a second Save with the same Id replaces the stored JSON.
    /// </summary>
    public void Save(DeviceRow d) => Run("INSERT INTO devices (id, data) VALUES ($0, $1) ON CONFLICT(id) DO UPDATE SET data = excluded.data", d.Id, JsonSerializer.Serialize(d, Json));
    public void DeleteDevice(string id) => Run("DELETE FROM devices WHERE id = $0", id);

    public List<AppRow> Apps() => Query("SELECT data FROM apps", r => Read<AppRow>(r.GetString(0))).OfType<AppRow>().ToList();
    public void Save(AppRow a) => Run("INSERT INTO apps (exe, data) VALUES ($0, $1) ON CONFLICT(exe) DO UPDATE SET data = excluded.data", a.Exe, JsonSerializer.Serialize(a, Json));
    public void DeleteApp(string exe) => Run("DELETE FROM apps WHERE exe = $0", exe);

    /// <summary>
    /// The id column overwrites Id after parsing. Sorting by Pos and then Id keeps equal positions
    /// in insertion order.
    /// </summary>
    public List<Profile> Profiles() => [.. Query("SELECT id, data FROM profiles", r => { var p = Read<Profile>(r.GetString(1)); if (p != null) p.Id = r.GetInt64(0); return p; }).OfType<Profile>().OrderBy(p => p.Pos).ThenBy(p => p.Id)];

    public void Save(Profile p)
    {
        // The placeholder row gives the profile its id before the JSON is written, so the stored
        // data carries that id.
        if (p.Id == 0) p.Id = Insert("INSERT INTO profiles (data) VALUES ($0)", "{}");
        Run("UPDATE profiles SET data = $1 WHERE id = $0", p.Id, JsonSerializer.Serialize(p, Json));
    }

    public void DeleteProfile(long id) => Run("DELETE FROM profiles WHERE id = $0", id);

    public List<Rule> Rules() => [.. Query("SELECT id, data FROM rules", r => { var x = Read<Rule>(r.GetString(1)); if (x != null) x.Id = r.GetInt64(0); return x; }).OfType<Rule>().OrderBy(x => x.Pos).ThenBy(x => x.Id)];

    public void Save(Rule x)
    {
        if (x.Id == 0) x.Id = Insert("INSERT INTO rules (data) VALUES ($0)", "{}");
        Run("UPDATE rules SET data = $1 WHERE id = $0", x.Id, JsonSerializer.Serialize(x, Json));
    }

    public void DeleteRule(long id) => Run("DELETE FROM rules WHERE id = $0", id);

    /// <summary>
    /// Exported is local time to the minute. Profiles and rules go out with their current ids,
    /// which Import uses to relink rules.
    /// </summary>
    public string Export() => JsonSerializer.Serialize(new Backup
    {
        Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
        Settings = Settings, Devices = Devices(), Apps = Apps(), Profiles = Profiles(), Rules = Rules()
    }, Pretty);

    public Backup? Import(string json)
    {
        Backup? b;
        // App is JsonRequired, so a file without it throws here and yields null, the same as
        // broken JSON.
        try { b = JsonSerializer.Deserialize<Backup>(json, Json); }
        catch (JsonException) { return null; }
        // Nothing is deleted before this check, so a rejected file leaves the database as it was.
        if (b == null || b.App != "Fader") return null;

        // The four tables are emptied in one transaction.
        lock (_gate)
        using (var t = _c.BeginTransaction())
        {
            // The table names come from this fixed list, which is why they can be interpolated
            // into the SQL.
            foreach (var table in new[] { "devices", "apps", "profiles", "rules" })
            {
                using var c = Cmd($"DELETE FROM {table}");
                // Microsoft.Data.Sqlite requires a command to be given the connection's open
                // transaction before it can run.
                c.Transaction = t;
                c.ExecuteNonQuery();
            }
            // The settings table is not emptied; its values are overwritten further down.
            t.Commit();
        }
        // Each Save takes the lock on its own, after the transaction has committed.
        foreach (var d in b.Devices) Save(d);
        foreach (var d in b.Apps) Save(d);

        // Ids come from the file only so the rules can be wired back up to
        // the right profile, and are thrown away for autoincrementing ones.
        var ids = new Dictionary<long, long>();
        // A profile with Id 7 in the file that lands in row 1 gives ids[7] = 1. If two profiles
        // share an old id, the last one wins.
        foreach (var pr in b.Profiles) { var old = pr.Id; pr.Id = 0; Save(pr); ids[old] = pr.Id; }
        foreach (var rule in b.Rules)
        {
            rule.Id = 0;
            // A rule whose ProfileId matches no imported profile keeps its old value.
            if (ids.TryGetValue(rule.ProfileId, out var nid)) rule.ProfileId = nid;
            Save(rule);
        }

        // Only these eight fields come from the file; every other Settings property keeps its
        // current value.
        var s = Settings;
        (s.Keys, s.Step, s.SplitCalls, s.RestoreVolumes, s.RememberApps, s.FallBack, s.ShowOsd, s.PushToTalk) =
            (b.Settings.Keys, b.Settings.Step, b.Settings.SplitCalls, b.Settings.RestoreVolumes, b.Settings.RememberApps, b.Settings.FallBack, b.Settings.ShowOsd, b.Settings.PushToTalk);
        // Run again because the imported Keys may lack entries for actions added since the file
        // was made.
        foreach (var (k, _, _) in Actions.All) s.Key(k);
        SaveSettings();
        // The returned backup carries the new profile and rule ids.
        return b;
    }
}
