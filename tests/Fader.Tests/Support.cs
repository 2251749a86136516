global using Fader.Audio;
global using Fader.Core;
global using Xunit;
using System.Runtime.CompilerServices;

namespace Fader.Tests;

/// <summary>One fresh data folder for the whole run, set before anything reads Paths or Licensing.</summary>
static class Scratch
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "fader-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("FADER_DATA_DIR", Dir);
    }
}

/// <summary>Fader as App joins it: SimAudio with speakers, headphones and a microphone, a Db of its
/// own, the engine (started unless asked not to), and every notice it gives. Like App's
/// Dispatcher.BeginInvoke, Post runs one job at a time: what is posted during a job runs after it.</summary>
sealed class Rig : IDisposable
{
    public readonly SimAudio Audio = new();
    public readonly string File = Path.Combine(Scratch.Dir, Guid.NewGuid() + ".db");
    public readonly Db Data;
    public readonly Engine Engine;
    public readonly List<Notice> Notices = [];
    public DateTime Now = new(2026, 3, 2, 12, 0, 0);

    public Rig(bool start = true, bool seeded = true)
    {
        Audio.Plug("spk", Flow.Playback, "Speakers", 1);
        Audio.Plug("hp", Flow.Playback, "Headphones", 3);
        Audio.Plug("mic", Flow.Recording, "Microphone", 5);
        Data = new Db(File);
        if (seeded) { Data.Settings.Seeded = true; Data.SaveSettings(); }
        Engine = new Engine(Audio, Data) { Clock = () => Now, Foreground = () => null, PidsOf = _ => [], Describe = _ => "", Post = Post };
        Engine.Notified += Notices.Add;
        if (start) Engine.Start();
    }

    readonly Queue<Action> _posted = new();
    bool _busy;

    void Post(Action job)
    {
        _posted.Enqueue(job);
        if (_busy) return;
        _busy = true;
        try { while (_posted.TryDequeue(out var next)) next(); }
        finally { _busy = false; }
    }

    /// <summary>Runs a call as one job on the window's thread, as App's timers and handlers do.</summary>
    public T OnWindow<T>(Func<T> call)
    {
        T result = default!;
        Post(() => result = call());
        return result;
    }

    public int Vol(string id) => Fmt.Pct(Audio.Device(id)!.Volume);
    public bool Muted(string id) => Audio.Device(id)!.Muted;
    public string? Default(Role role = Role.Default, Flow flow = Flow.Playback) => Audio.DefaultId(flow, role);
    public AppSession Session(string exe) => Audio.Sessions().Single(s => s.Exe == exe);
    public DateTime At(string time) => Now.Date + TimeSpan.Parse(time);

    public void Dispose()
    {
        Engine.Stop();
        Data.Dispose();
    }
}
