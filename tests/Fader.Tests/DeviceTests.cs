/*
 * Covers device handling through the Engine: list order and nicknames, volume locks, switching
 * defaults per role, cycling favourites, fallback on unplug, volume steps, mute, push to talk,
 * refused switches, what Stop releases, and the quiet hours ceiling. Each test drives r.Audio as
 * if devices were plugged, unplugged or changed from outside. It then asserts on r.Vol, r.Muted,
 * r.Default and r.Notices. The rig starts with spk as default playback, hp as a second playback
 * device and mic for recording, each at 50%.
 */
namespace Fader.Tests;

public class DeviceTests
{
    /// <summary>
    /// Maps each DeviceView to its row id, so a list can be compared in order with a plain array.
    /// </summary>
    static string[] Ids(IEnumerable<DeviceView> list) => [.. list.Select(d => d.Row.Id)];

    [Fact]
    public void Devices_are_listed_in_order_renamed_moved_locked_tested_and_forgotten()
    {
        using var r = new Rig();
        var e = r.Engine;
        Assert.Equal(["spk", "hp"], Ids(e.DeviceList(Flow.Playback)));
        // Moving hp by -1 puts it ahead of spk. A second Engine built over the same audio and data
        // then shows that the order and nickname were stored, not only held in memory.
        e.Move("hp", -1);
        var row = e.RowOf("hp")!;
        row.Nick = "Phones";
        e.SaveRow(row);
        var stored = new Engine(r.Audio, r.Data).DeviceList(Flow.Playback);
        Assert.Equal(["hp", "spk"], Ids(stored));
        Assert.Equal("Phones", stored[0].Name);

        // A lock at 30 sets the volume at once and pulls back an outside change to 80, with a
        // notice that uses the nickname. The lock still holds after hp is unplugged and comes back
        // at 90.
        e.SetLock("hp", 30);
        Assert.Equal(30, r.Vol("hp"));
        r.Audio.OutsideVolume("hp", 0.8f);
        Assert.Equal(30, r.Vol("hp"));
        Assert.Contains(r.Notices, n => n.Title == "Phones kept at 30%");
        r.Audio.Unplug("hp");
        r.Audio.Plug("hp", Flow.Playback, "Headphones", 3, 0.9f); // back at another level
        Assert.Equal(30, r.Vol("hp"));
        // -1 takes the lock off, so the next outside change to 80 stays.
        e.SetLock("hp", -1);
        r.Audio.OutsideVolume("hp", 0.8f);
        Assert.Equal(80, r.Vol("hp"));

        Assert.True(e.TestSound("hp"));
        Assert.True(e.MeasureInput("mic", true));
        Assert.Equal(["hp"], r.Audio.TestSounds);
        Assert.Equal(["mic"], r.Audio.Measured);

        // Forget leaves a connected device's row in place. Only after hp is unplugged does a
        // second Forget drop it from the engine and from the stored devices.
        e.Forget("hp");
        Assert.NotNull(e.RowOf("hp"));
        r.Audio.Unplug("hp");
        e.Forget("hp");
        Assert.Null(e.RowOf("hp"));
        Assert.DoesNotContain(r.Data.Devices(), d => d.Id == "hp");
    }

    [Fact]
    public void SwitchTo_makes_the_default_with_its_locked_or_remembered_volume_under_the_ceiling()
    {
        using var r = new Rig();
        var e = r.Engine;
        Assert.True(e.SwitchTo("hp"));
        // Without SplitCalls, one switch sets the default for both roles.
        Assert.Equal(("hp", "hp"), (r.Default(), r.Default(Role.Calls)));
        r.Audio.OutsideVolume("hp", 0.8f); // remembered: hp is the default
        // An outside volume is remembered only for the device that is default at that moment. So
        // hp comes back at 80, not at the 20 set while spk was default.
        e.SwitchTo("spk");
        r.Audio.OutsideVolume("hp", 0.2f); // not remembered: hp is not the default now
        e.SwitchTo("hp");
        Assert.Equal(80, r.Vol("hp"));

        e.SetLock("spk", 20);
        // The lock on spk outlives a Stop and Start, and on switching it beats the 50 that spk had
        // kept.
        e.Stop();
        r.Audio.OutsideVolume("spk", 0.9f); // moved while Fader was stopped
        e.Start();
        e.SwitchTo("spk");
        Assert.Equal(20, r.Vol("spk")); // the lock wins over the remembered 50

        // Applying a profile with Cap 30 keeps hp's remembered 80 down to 30 when the switch
        // happens.
        var quiet = new Profile { Name = "Quiet", Cap = 30 };
        e.SaveProfile(quiet);
        e.Apply(quiet.Id);
        e.SwitchTo("hp");
        Assert.Equal(30, r.Vol("hp")); // the remembered 80, held under the ceiling

        // With SplitCalls on, a plain switch moves only the main role. Calls stays on hp until it
        // is switched by role.
        e.Cfg.SplitCalls = true;
        e.SwitchTo("spk");
        Assert.Equal(("spk", "hp"), (r.Default(), r.Default(Role.Calls)));
        e.SwitchTo("spk", Role.Calls);
        Assert.Equal("spk", r.Default(Role.Calls));
    }

    [Fact]
    public void Cycle_goes_through_the_connected_favourites()
    {
        // Built unstarted so that tv can be plugged before Start. With tv then made not a
        // favourite, the cycle runs between spk and hp.
        using var r = new Rig(start: false);
        r.Audio.Plug("tv", Flow.Playback, "TV", 9);
        var e = r.Engine;
        e.Start();
        void Favourite(string id, bool on) { var row = e.RowOf(id)!; row.Favourite = on; e.SaveRow(row); }
        Favourite("tv", false);
        Assert.True(e.Cycle(Flow.Playback));
        Assert.Equal("hp", r.Default());
        Assert.True(e.Cycle(Flow.Playback));
        Assert.Equal("spk", r.Default()); // tv is skipped

        Favourite("hp", false);
        // With hp no longer a favourite, spk is the only one left. Cycle returns false, keeps the
        // default and explains why in the notice.
        Assert.False(e.Cycle(Flow.Playback));
        Assert.Equal("spk", r.Default());
        Assert.Contains("The only favourite", r.Notices[^1].Sub);

        Favourite("spk", false); // no favourite at all: every connected device takes part
        Assert.True(e.Cycle(Flow.Playback));
        Assert.Equal("hp", r.Default());
    }

    [Theory]
    [InlineData(true, "hp")]
    [InlineData(false, "usb")]
    public void Losing_the_default_falls_back_to_the_first_favourite(bool fallBack, string now)
    {
        // usb is plugged before Start. With FallBack on, losing spk moves both roles to hp, the
        // first favourite, with an automatic notice. With it off, the audio layer's own choice,
        // usb, stays and no such notice appears.
        using var r = new Rig(start: false);
        r.Audio.Plug("usb", Flow.Playback, "USB", 1);
        r.Engine.Cfg.FallBack = fallBack;
        r.Engine.Start();
        r.Audio.Unplug("spk"); // Windows picks the last device left, usb
        Assert.Equal((now, now), (r.Default(), r.Default(Role.Calls)));
        Assert.Equal(fallBack, r.Notices.Any(n => n.Auto && n.Sub == "Speakers was disconnected. Playback moved to your next favourite."));
    }

    [Fact]
    public void Volume_steps_and_mute_toggles_on_the_current_device()
    {
        using var r = new Rig();
        var e = r.Engine;
        e.Cfg.Step = 5;
        // With Step 5, 50 goes to 55, and two steps down bring it to 45. hp is not the current
        // device and keeps 50.
        e.StepVolume(1);
        Assert.Equal(55, r.Vol("spk"));
        e.StepVolume(-1);
        e.StepVolume(-1);
        Assert.Equal(45, r.Vol("spk"));
        Assert.Equal(50, r.Vol("hp"));

        // A mute made by Fader lists the device in MutedByFader. Unmuting it, or stepping up a
        // muted device, takes it off that list.
        e.ToggleMute();
        Assert.True(r.Muted("spk"));
        Assert.Equal(["spk"], e.Cfg.MutedByFader);
        e.ToggleMute();
        Assert.False(r.Muted("spk"));
        e.ToggleMute();
        e.StepVolume(1); // turning up a muted device unmutes it
        Assert.False(r.Muted("spk"));
        Assert.Empty(e.Cfg.MutedByFader);
    }

    [Fact]
    public void The_mic_toggles_and_push_to_talk_opens_it_only_while_held()
    {
        using var r = new Rig();
        var e = r.Engine;
        e.ToggleMic();
        Assert.True(r.Muted("mic"));
        e.ToggleMic();
        Assert.False(r.Muted("mic"));

        // Turning push to talk on mutes the mic at once, and ToggleMic then no longer opens it.
        // Only holding the key opens it, with Talking true until PttUp.
        e.SetPushToTalk(true);
        Assert.True(r.Muted("mic"));
        e.ToggleMic(); // push to talk owns the mic
        Assert.True(r.Muted("mic"));
        e.PttDown();
        Assert.False(r.Muted("mic"));
        Assert.True(e.Talking);
        e.PttUp();
        Assert.True(r.Muted("mic"));
        r.Audio.Plug("hs", Flow.Recording, "Headset", 5);
        e.SwitchTo("hs"); // a newly chosen mic is held too
        Assert.True(r.Muted("hs"));
        e.SwitchTo("mic");

        // Stop opens the held mic. Start, with push to talk still set, mutes it again.
        e.Stop();
        Assert.False(r.Muted("mic"));
        e.Start(); // push to talk still on: the mic is held again
        Assert.True(r.Muted("mic"));
        e.SetPushToTalk(false);
        Assert.False(r.Muted("mic"));
    }

    [Theory]
    [InlineData("refused")]
    [InlineData("unsupported")]
    [InlineData("unplugged")]
    public void A_switch_that_cannot_happen_changes_nothing_and_warns(string why)
    {
        // Each case sets up one failure before SwitchTo: hp refused, default switching failing
        // altogether, or hp unplugged. Both defaults must stay on spk, and the last notice must
        // warn with a title that matches the case.
        using var r = new Rig();
        if (why == "refused") r.Audio.RefuseDevice = "hp";
        if (why == "unsupported") r.Audio.FailDefault = true;
        if (why == "unplugged") r.Audio.Unplug("hp");
        Assert.False(r.Engine.SwitchTo("hp"));
        Assert.Equal(("spk", "spk"), (r.Default(), r.Default(Role.Calls)));
        var n = r.Notices[^1];
        Assert.True(n.Warn);
        Assert.Equal(why switch
        {
            "refused" => "Windows did not switch to Headphones",
            "unsupported" => "Fader cannot switch devices on this PC",
            _ => "Headphones is not connected",
        }, n.Title);
        // Only the refused case puts the audio layer's error code into the notice text.
        if (why == "refused") Assert.Contains("0x80004002", n.Sub);
    }

    [Fact]
    public void Stop_unmutes_only_what_Fader_still_owns()
    {
        using var r = new Rig();
        var e = r.Engine;
        r.Audio.StartApp("game.exe");
        r.Audio.StartApp("chat.exe");
        // Builds a mix of mutes. chat.exe is muted by Fader and then closed. spk is muted by
        // Fader. mic is muted by Fader, then opened and muted again from outside. hp is muted only
        // from outside, and game.exe is muted by Fader. Stop must reopen only spk and game.exe and
        // clear the stored lists, so that neither a fresh Db nor a restarted engine mutes chat.exe
        // again.
        e.SetAppMute("chat.exe", true);
        r.Audio.StopApp("chat.exe"); // closed before Fader stops: only its stored mute is left
        e.ToggleMute();
        e.SetMic(true);
        r.Audio.OutsideVolume("mic", 0.5f, false); // the user opened it: no longer Fader's mute
        r.Audio.OutsideVolume("mic", 0.5f, true);
        r.Audio.OutsideVolume("hp", 0.5f, true);
        e.SetMic(true); // already the user's mute: muting it again does not make it Fader's
        e.SetAppMute("game.exe", true);
        Assert.Equal(["Speakers", "game.exe"], r.OnWindow(e.Stop));
        Assert.Equal((false, true, true), (r.Muted("spk"), r.Muted("mic"), r.Muted("hp")));
        Assert.False(r.Session("game.exe").Muted);
        Assert.All(r.Data.Apps(), a => Assert.False(a.Muted)); // the next run does not mute them from memory
        using var again = new Db(r.File);
        Assert.Empty(again.Settings.MutedByFader.Concat(again.Settings.AppsMutedByFader));
        e.Start(); // nor does this engine, started again
        r.Audio.StartApp("chat.exe");
        Assert.False(r.Session("chat.exe").Muted);
    }

    [Fact]
    public void The_ceiling_holds_the_default_playback_device_until_its_window_ends()
    {
        using var r = new Rig();
        var e = r.Engine;
        var quiet = new Profile { Name = "Quiet", Cap = 30 };
        e.SaveProfile(quiet);
        r.Now = r.At("23:00");
        e.SaveRule(new Rule { Trigger = "time", From = "22:00", To = "07:00", ProfileId = quiet.Id });
        // The time rule covers 22:00 to 07:00 and Now is 23:00, so the profile's Cap of 30 is in
        // force. It holds the default spk at 30 against outside changes and volume steps, while
        // hp, which is not a default, may rise to 80.
        Assert.Equal((30, 30), (e.Cap, r.Vol("spk")));
        r.Audio.OutsideVolume("spk", 0.8f);
        Assert.Equal(30, r.Vol("spk"));
        Assert.Contains(r.Notices, n => n.Title == "Speakers kept at 30%");
        r.Audio.OutsideVolume("hp", 0.8f); // not a default: may stay louder
        Assert.Equal(80, r.Vol("hp"));
        e.StepVolume(1);
        Assert.Equal(30, r.Vol("spk"));
        Assert.Equal("30% (quiet hours ceiling)", r.Notices[^1].Sub);

        // 07:00 the next day is the window's end, which lies outside the window. So CheckTime
        // drops the cap to 0 and spk is free to reach 80.
        r.Now = r.At("07:00").AddDays(1);
        e.CheckTime();
        Assert.Equal(0, e.Cap);
        Assert.Equal("Volume ceiling lifted", r.Notices[^1].Title);
        r.Audio.OutsideVolume("spk", 0.8f);
        Assert.Equal(80, r.Vol("spk"));
    }
}
