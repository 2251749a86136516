using Mint.Client;

namespace Fader.Tests;

/// <summary>Licensing is static and its client is made once, so nothing outside this class touches
/// it (a class's tests never run in parallel), and both tests here hold in either order.</summary>
public class LicenceTests
{
    [Fact]
    public void A_trial_runs_and_an_ended_one_gives_back_what_Fader_muted()
    {
        Licensing.Reload();
        Assert.True(Licensing.Full);
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.Equal(14, Licensing.Status.TrialDaysLeft);
        using var r = new Rig(start: Licensing.Full);
        Assert.True(r.Engine.Running);
        r.Engine.ToggleMute();
        r.Audio.StartApp("game.exe");
        r.Engine.SetAppMute("game.exe", true);

        System.IO.File.WriteAllText(Path.Combine(Paths.LicenceDir, "first-run"), DateTimeOffset.UtcNow.AddDays(-15).ToString("O"));
        Licensing.Reload();
        Assert.False(Licensing.Full);
        Assert.Equal(LicenceState.Expired, Licensing.Status.State);
        // The gate: a running engine is stopped, and what it muted is opened again.
        Assert.Equal(["Speakers", "game.exe"], r.OnWindow(r.Engine.Stop));
        Assert.False(r.Engine.Running);
        Assert.False(r.Muted("spk"));
        Assert.False(r.Session("game.exe").Muted);

        // A start already locked: mutes left by the last run (which never stopped) are released,
        // and a muted app that is not running now loses its stored mute.
        using var last = new Rig();
        last.Engine.ToggleMute();
        last.Audio.StartApp("chat.exe");
        last.Engine.SetAppMute("chat.exe", true);
        last.Engine.Flush();
        last.Audio.StopApp("chat.exe");
        last.Engine.Post = _ => { }; // that run is over: nothing reaches its engine now
        using var data = new Db(last.File);
        Assert.Equal(["Speakers"], Engine.Release(last.Audio, data));
        Assert.False(last.Muted("spk"));
        Assert.False(data.Apps().Single(a => a.Exe == "chat.exe").Muted);
        using var after = new Db(last.File);
        Assert.Empty(after.Settings.MutedByFader.Concat(after.Settings.AppsMutedByFader));
    }

    [Fact]
    public async Task A_licence_key_is_refused_and_nothing_unlocks()
    {
        var r = await Licensing.Client.ActivateAsync("SOME-KEY");
        Assert.False(r.Success);
        Assert.NotEmpty(r.Message);
        Licensing.Set(r.Status);
        Assert.NotEqual(LicenceState.Licensed, Licensing.Status.State);
    }
}
