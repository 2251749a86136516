/*
 * Tests rules: each trigger with its action and Revert, disabled rules, rules whose profile is
 * missing, the bounds of time windows, and a time window already open when the engine starts.
 * Triggers are driven by plugging devices on r.Audio, by calling the engine's app and lock hooks,
 * or by moving r.Now and calling CheckTime.
 */
namespace Fader.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("device-connected", "mute")]
    [InlineData("device-disconnected", "profile")]
    [InlineData("app-started", "mute-all")]
    [InlineData("app-closed", "profile")]
    [InlineData("time", "profile")]
    [InlineData("lock", "mute")]
    public void A_rule_runs_on_its_trigger_and_puts_back_after(string trigger, string action)
    {
        using var r = new Rig(start: false);
        var e = r.Engine;
        if (trigger == "device-disconnected") r.Audio.Plug("usb", Flow.Playback, "USB");
        e.Start();
        var phones = new Profile { Name = "Phones", Playback = "hp" };
        e.SaveProfile(phones);
        // Device triggers target usb and app triggers target game.exe. Time and lock rules take no
        // target.
        var target = trigger.StartsWith("device") ? "usb" : trigger.StartsWith("app") ? "game.exe" : "";
        e.SaveRule(new Rule { Trigger = trigger, Target = target, Action = action, ProfileId = phones.Id, Revert = true });
        if (trigger == "lock") e.SaveRule(new Rule { Trigger = "lock", Action = "mute", Revert = true }); // put back last first
        // Only app triggers put their exe on the watched list.
        Assert.Equal(trigger.StartsWith("app"), e.WatchedApps().Contains("game.exe"));

        // Folds the default, the spk mute and the mic mute into one string, so the states before
        // and after can be compared whole.
        string State() => $"{r.Default()} {r.Muted("spk")} {r.Muted("mic")}";
        var before = State();
        Action? end = null;
        // The disconnected and closed triggers have no reverse step here. For them end stays null,
        // and the test stops once the action is checked.
        switch (trigger)
        {
            case "device-connected": r.Audio.Plug("usb", Flow.Playback, "USB"); end = () => r.Audio.Unplug("usb"); break;
            case "device-disconnected": r.Audio.Unplug("usb"); break;
            case "app-started": e.OnAppStarted("Game.exe", 4242); e.OnAppStarted("game.exe", 4243); end = () => e.OnAppClosed("game.exe"); break; // a second copy first
            case "app-closed": e.OnAppClosed("game.exe"); break;
            case "time": r.Now = r.At("23:00"); e.CheckTime(); end = () => { r.Now = r.At("07:00").AddDays(1); e.CheckTime(); }; break;
            case "lock": e.OnLock(true); end = () => e.OnLock(false); break;
        }
        // mute affects only spk, mute-all affects spk and mic, and a profile action switches to
        // hp. Each ends with an automatic notice.
        Assert.Equal(action switch { "mute" => "spk True False", "mute-all" => "spk True True", _ => "hp False False" }, State());
        Assert.True(r.Notices[^1].Auto);
        if (end is null) return;
        end();
        Assert.Equal(before, State());
        Assert.Equal("Put back how it was", r.Notices[^1].Title);
    }

    [Fact]
    public void A_switched_off_rule_or_one_whose_profile_is_gone_does_nothing()
    {
        using var r = new Rig();
        var e = r.Engine;
        e.SaveRule(new Rule { Enabled = false, Trigger = "app-started", Target = "game.exe", Action = "mute" });
        // ProfileId 99 names no saved profile, so the lock rule does nothing: no mute, no Undo
        // step and no notice.
        e.SaveRule(new Rule { Trigger = "lock", ProfileId = 99 });
        Assert.Empty(e.WatchedApps());
        e.OnAppStarted("game.exe");
        e.OnLock(true);
        Assert.False(r.Muted("spk"));
        Assert.False(e.CanUndo);
        Assert.Empty(r.Notices);
    }

    /// <summary>
    /// Each case gives from, to, the clock time, and whether spk ends up muted. The window includes
    /// from and excludes to, and wraps past midnight when to is earlier. It is empty when both are
    /// equal, and 24:00 is not taken as a time of day.
    /// </summary>
    [Theory]
    [InlineData("22:00", "06:00", "23:00", true)] // past midnight, evening side
    [InlineData("22:00", "06:00", "05:59", true)] // past midnight, morning side
    [InlineData("22:00", "06:00", "06:00", false)] // the end is not included
    [InlineData("9:00", "17:00", "09:00", true)] // the start is
    [InlineData("09:00", "17:00", "17:30", false)]
    [InlineData("09:00", "09:00", "09:00", false)] // equal times: an empty window
    [InlineData("09:00", "24:00", "10:00", false)] // not a time of day
    public void A_time_window_holds_its_start_not_its_end(string from, string to, string at, bool inside)
    {
        using var r = new Rig();
        r.Now = r.At(at);
        r.Engine.SaveRule(new Rule { Trigger = "time", From = from, To = to, Action = "mute" });
        Assert.Equal(inside, r.Muted("spk"));
    }

    [Fact]
    public void A_window_open_at_start_runs_once_and_a_clock_set_back_ends_it()
    {
        using var r = new Rig(start: false);
        var e = r.Engine;
        r.Now = r.At("23:00");
        e.SaveRule(new Rule { Trigger = "time", Action = "mute", Revert = true }); // 22:00 to 07:00
        // Starting inside the window runs the rule once. After spk is unmuted by hand, a CheckTime
        // at 23:30, still inside the window, does not mute it again, and only one Sound muted
        // notice exists.
        e.Start();
        Assert.True(r.Muted("spk"));
        e.SetDeviceMute("spk", false);
        r.Now = r.At("23:30");
        e.CheckTime();
        Assert.False(r.Muted("spk"));
        Assert.Single(r.Notices, n => n.Title == "Sound muted");

        r.Now = r.At("21:00"); // set back, out of the window: put back
        e.CheckTime();
        Assert.Equal("Put back how it was", r.Notices[^1].Title);
        // Reaching 22:00 again opens the window anew, so the mute runs a second time.
        r.Now = r.At("22:00");
        e.CheckTime();
        Assert.True(r.Muted("spk"));
    }
}
