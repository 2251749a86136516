/*
 * Checks per-app control through the Engine. Each test starts app sessions on r.Audio and acts
 * through the Engine. It then reads back the session's volume, mute and device, the rows that
 * Flush leaves in r.Data, and the last entry in r.Notices. Volumes are compared as whole
 * percentages through Fmt.Pct.
 */
namespace Fader.Tests;

public class AppTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void An_apps_volume_and_mute_come_back_when_it_starts_again(bool remember)
    {
        using var r = new Rig();
        var e = r.Engine;
        // Both values run. The stored row is checked either way, so only the volume and mute seen
        // after the restart depend on RememberApps. With it off, the app comes back at 100 and
        // unmuted.
        e.Cfg.RememberApps = remember;
        r.Audio.StartApp("game.exe");
        Assert.True(e.SetAppVolume("game.exe", 30));
        Assert.True(e.SetAppMute("game.exe", true));
        Assert.Equal((30, true), (Fmt.Pct(r.Session("game.exe").Volume), r.Session("game.exe").Muted));
        // r.Data is read only after Flush, so the stored row is not expected until then.
        e.Flush();
        Assert.Contains(r.Data.Apps(), a => a.Exe == "game.exe" && a.Volume == 30 && a.Muted);

        r.Audio.StopApp("game.exe");
        r.Audio.StartApp("game.exe");
        var s = r.Session("game.exe");
        // With RememberApps off, the session comes back at 100 and unmuted, yet the exe is not
        // dropped from AppsMutedByFader.
        Assert.Equal(remember ? (30, true) : (100, false), (Fmt.Pct(s.Volume), s.Muted));
        Assert.Contains("game.exe", e.Cfg.AppsMutedByFader); // still Fader's mute, for Stop to open
    }

    [Fact]
    public void An_app_goes_to_its_own_device_and_again_when_it_restarts()
    {
        using var r = new Rig();
        var e = r.Engine;
        r.Audio.StartApp("game.exe");
        Assert.True(e.Route("game.exe", Flow.Playback, "hp"));
        Assert.Equal("hp", r.Audio.RouteOf("game.exe", Flow.Playback));
        Assert.Equal("hp", r.Session("game.exe").DeviceId);
        Assert.Contains("game.exe", e.WatchedApps());

        r.Audio.StopApp("game.exe");
        r.Audio.ForgetRoutes(); // Windows forgot it
        r.Audio.StartApp("game.exe");
        // The audio layer's routes were cleared, so hp can only come back from what the engine
        // kept for game.exe when the app starts again.
        Assert.Equal("hp", r.Audio.RouteOf("game.exe", Flow.Playback));
        Assert.Equal("hp", r.Session("game.exe").DeviceId);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_refused_route_is_not_kept(bool unsupported)
    {
        using var r = new Rig();
        var e = r.Engine;
        r.Audio.StartApp("game.exe");
        // FailRoute makes routing fail on the whole PC, and RefuseDevice refuses one target. The
        // two cases differ only in the warning title.
        if (unsupported) r.Audio.FailRoute = true; else r.Audio.RefuseDevice = "hp";
        Assert.False(e.Route("game.exe", Flow.Playback, "hp"));
        Assert.True(r.Notices[^1].Warn);
        Assert.Equal(unsupported ? "Fader cannot send apps to their own device on this PC" : "Windows did not move Game", r.Notices[^1].Title);
        // A refused route leaves Output empty, both in the engine and after Flush. It also keeps
        // game.exe out of WatchedApps.
        Assert.Equal("", e.AppRowOf("game.exe")!.Output);
        e.Flush();
        Assert.All(r.Data.Apps(), a => Assert.Equal("", a.Output));
        Assert.Equal("spk", r.Session("game.exe").DeviceId);
        Assert.DoesNotContain("game.exe", e.WatchedApps());
    }

    [Fact]
    public void The_app_in_front_steps_and_mutes()
    {
        using var r = new Rig();
        var e = r.Engine;
        e.Cfg.Step = 10;
        // Foreground is a function, so the test can change which exe counts as in front between
        // calls.
        e.Foreground = () => "game.exe";
        r.Audio.StartApp("game.exe");
        // With Step 10, one step down takes 100 to 90. The later step up takes it back to 100 and
        // clears the mute.
        e.StepFront(-1);
        Assert.Equal(90, Fmt.Pct(r.Session("game.exe").Volume));
        e.ToggleFrontMute();
        Assert.True(r.Session("game.exe").Muted);
        e.StepFront(1); // turning it up unmutes it
        Assert.Equal((100, false), (Fmt.Pct(r.Session("game.exe").Volume), r.Session("game.exe").Muted));

        e.Foreground = () => "quiet.exe";
        // An exe with no session gets a warning named after the exe, quiet.exe shown as Quiet, and
        // nothing changes.
        e.StepFront(1);
        Assert.True(r.Notices[^1].Warn);
        Assert.Equal("Quiet is not making sound", r.Notices[^1].Title);
    }
}
