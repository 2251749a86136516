/*
 * Tests profiles through the Engine: saving, applying, capturing the current state, deleting, a
 * one-step Undo, and a device that connects after a profile was applied. Game() builds a profile
 * that names hp, mic and spk, sets a 60% cap and a muted mic, and routes game.exe to hp.
 */
namespace Fader.Tests;

public class ProfileTests
{
    static Profile Game() => new()
    {
        Name = "Game", Playback = "hp", Recording = "mic", Cap = 60, MicMuted = true,
        Volumes = { ["hp"] = 70, ["mic"] = 40, ["spk"] = 20 },
        Apps = [new() { Exe = "game.exe", Volume = 20, Muted = true, Output = "hp" }],
    };

    [Fact]
    public void A_profile_is_saved_applied_captured_and_deleted()
    {
        using var r = new Rig();
        var e = r.Engine;
        r.Audio.StartApp("game.exe");
        var p = Game();
        e.SaveProfile(p);
        Assert.True(e.Apply(p.Id));
        Assert.Equal(("hp", "hp", "mic"), (r.Default(), r.Default(Role.Calls), r.Default(flow: Flow.Recording)));
        // hp's 70 is held at the profile's Cap of 60. mic at 40 and spk at 20 are below the cap
        // and are set as given.
        Assert.Equal((60, 40, 20, 60), (r.Vol("hp"), r.Vol("mic"), r.Vol("spk"), e.Cap));
        Assert.True(r.Muted("mic"));
        var s = r.Session("game.exe");
        Assert.Equal((20, true, "hp"), (Fmt.Pct(s.Volume), s.Muted, s.DeviceId));

        var now = new Profile { Name = "Now" };
        // Capture fills a fresh profile from the current state. The stored copy holds hp at the
        // capped 60 and mic at 40, and leaves spk out of Volumes.
        e.Capture(now);
        e.SaveProfile(now);
        var kept = r.Data.Profiles().Single(x => x.Name == "Now");
        Assert.Equal(("hp", "mic", true), (kept.Playback, kept.Recording, kept.MicMuted));
        Assert.Equal(new Dictionary<string, int> { ["hp"] = 60, ["mic"] = 40 }, kept.Volumes);
        var app = Assert.Single(kept.Apps);
        Assert.Equal(("game.exe", 20, true, "hp"), (app.Exe, app.Volume, app.Muted, app.Output));

        e.DeleteProfile(p.Id);
        Assert.Null(e.ProfileById(p.Id));
        Assert.DoesNotContain(r.Data.Profiles(), x => x.Id == p.Id);
        Assert.False(e.Apply(p.Id));
    }

    [Fact]
    public void Undo_puts_back_how_it_was_once()
    {
        using var r = new Rig();
        var e = r.Engine;
        r.Audio.StartApp("game.exe");
        var p = Game();
        e.SaveProfile(p);
        e.Apply(p.Id);
        // Undo restores the defaults, the 50% volumes, no cap, the open mic, and game.exe's full
        // volume and empty route. A second Undo finds nothing and says so.
        Assert.True(e.Undo());
        Assert.Equal(("spk", "spk"), (r.Default(), r.Default(Role.Calls)));
        Assert.Equal((50, 50, 50, 0), (r.Vol("hp"), r.Vol("mic"), r.Vol("spk"), e.Cap));
        Assert.False(r.Muted("mic"));
        var s = r.Session("game.exe");
        Assert.Equal((100, false, "spk"), (Fmt.Pct(s.Volume), s.Muted, s.DeviceId));
        Assert.Equal("", e.AppRowOf("game.exe")!.Output);

        Assert.False(e.Undo());
        Assert.Equal("Nothing to put back", r.Notices[^1].Title);
    }

    [Theory]
    [InlineData(10, true)]
    [InlineData(16, false)]
    [InlineData(-3600, false)] // the clock was set back an hour
    public void A_device_that_comes_late_gets_its_part_only_within_15_seconds(int after, bool applied)
    {
        using var r = new Rig();
        var e = r.Engine;
        var dock = new Profile { Name = "Dock", Playback = "usb", Volumes = { ["usb"] = 70 } };
        e.SaveProfile(dock);
        e.Apply(dock.Id);
        Assert.True(r.Notices[^1].Warn);
        Assert.StartsWith("Not connected", r.Notices[^1].Sub);
        // Now moves by after seconds once the profile was applied without usb. 10 is inside the
        // 15-second wait; 16 is past it, and -3600 falls before the apply time. Only the first
        // case puts usb in place at 70.
        r.Now = r.Now.AddSeconds(after);
        r.Audio.Plug("usb", Flow.Playback, "USB", 1);
        Assert.Equal(applied ? ("usb", "usb", 70) : ("spk", "spk", 50), (r.Default(), r.Default(Role.Calls), r.Vol("usb")));
    }
}
