/*
 * Tests settings and shortcuts: export and import between two rigs, rejection of text that is not
 * an export, the shortcut list and Do, and the profiles and rules seeded on a first start. Most
 * tests work on one Rig. The import test copies the export text from one rig to a second.
 */
namespace Fader.Tests;

public class SettingsTests
{
    [Fact]
    public void An_export_file_imports_back_with_its_rules_wired_to_the_new_profiles()
    {
        using var a = new Rig();
        var gone = new Profile { Name = "Gone" };
        var keep = new Profile { Name = "Keep", Playback = "hp", Cap = 40 };
        a.Engine.SaveProfile(gone);
        a.Engine.SaveProfile(keep);
        a.Engine.DeleteProfile(gone.Id); // Keep's id is 2 here and 1 in a fresh database
        a.Engine.SaveRule(new Rule { Trigger = "lock", ProfileId = keep.Id });
        a.Engine.Cfg.Step = 7;
        // The export is written to a file under Scratch.Dir and read back, so the second rig gets
        // exactly that text.
        var file = Path.Combine(Scratch.Dir, Guid.NewGuid() + ".json");
        File.WriteAllText(file, a.Data.Export());

        using var b = new Rig();
        // A failed Import returns null. b.Engine.Reload runs before the engine's profiles, rules
        // and settings are checked.
        Assert.NotNull(b.Data.Import(File.ReadAllText(file)));
        b.Engine.Reload();
        var p = Assert.Single(b.Engine.Profiles);
        Assert.Equal(("Keep", "hp", 40), (p.Name, p.Playback, p.Cap));
        // Keep gets a new id in b, and the rule's ProfileId is rewired to that id, so OnLock
        // switches to hp.
        Assert.NotEqual(keep.Id, p.Id);
        Assert.Equal(p.Id, Assert.Single(b.Engine.Rules).ProfileId);
        Assert.Equal(7, b.Engine.Cfg.Step);
        b.Engine.OnLock(true); // the imported rule runs the imported profile
        Assert.Equal("hp", b.Default());
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{\"App\":\"Other\",\"Profiles\":[]}")]
    [InlineData("{\"Name\":\"notes\",\"Items\":[1,2]}")] // some other program's JSON
    public void Importing_a_file_that_is_not_an_export_changes_nothing(string text)
    {
        using var r = new Rig();
        r.Engine.SaveProfile(new Profile { Name = "Mine" });
        r.Engine.SaveRule(new Rule { Trigger = "lock", Action = "mute" });
        // Each text fails as an export: not JSON, JSON null, an export object for another App, and
        // unrelated JSON. Import returns null, and the profile, the rule and the three devices are
        // left as they were.
        Assert.Null(r.Data.Import(text));
        Assert.Equal("Mine", Assert.Single(r.Data.Profiles()).Name);
        Assert.Single(r.Data.Rules());
        Assert.Equal(3, r.Data.Devices().Count);
    }

    [Fact]
    public void Shortcuts_list_the_bound_actions_devices_and_profiles()
    {
        using var r = new Rig();
        var e = r.Engine;
        var list = e.Shortcuts();
        // Entries are action, modifiers, key, and whether the action repeats while held. flyout
        // and ptt are absent at first. ptt appears only once it has a key and push to talk is on.
        Assert.Contains(("cycle-playback", 3, 0x22, false), list); // Ctrl+Alt PageDown
        Assert.Contains(("vol-up", 3, 0x26, true), list); // repeats while held
        Assert.DoesNotContain(list, s => s.Item1 is "flyout" or "ptt");
        e.Cfg.Key("ptt").Key = 0x7C;
        Assert.DoesNotContain(e.Shortcuts(), s => s.Item1 == "ptt");
        e.SetPushToTalk(true);
        Assert.Contains(("ptt", 0, 0x7C, false), e.Shortcuts());

        var hp = e.RowOf("hp")!;
        hp.Key = new() { Mods = 2, Key = 0x70 };
        e.SaveRow(hp);
        var p = new Profile { Name = "Phones", Playback = "hp", Key = new() { Mods = 2, Key = 0x71 } };
        e.SaveProfile(p);
        list = e.Shortcuts();
        // Device and profile keys are listed as device:id and profile:id. Do takes the same names:
        // it switches to hp, cycles to spk, then applies the profile back to hp.
        Assert.Contains(("device:hp", 2, 0x70, false), list);
        Assert.Contains(($"profile:{p.Id}", 2, 0x71, false), list);
        e.Do("device:hp");
        Assert.Equal("hp", r.Default());
        e.Do("cycle-playback");
        Assert.Equal("spk", r.Default());
        e.Do($"profile:{p.Id}");
        Assert.Equal("hp", r.Default());
    }

    [Fact]
    public void The_first_start_seeds_profiles_and_switched_off_rules_once()
    {
        using var r = new Rig(seeded: false);
        var e = r.Engine;
        // A first start seeds three profiles and three rules, all switched off. The two device
        // rules target hp and point at the Headphones and Speakers profiles.
        Assert.Equal(["Speakers", "Headphones", "Meeting"], e.Profiles.Select(p => p.Name));
        Assert.Equal(["spk", "hp", "hp"], e.Profiles.Select(p => p.Playback));
        Assert.Equal(("mic", false, 50), (e.Profiles[2].Recording, e.Profiles[2].MicMuted, e.Profiles[2].Volumes["mic"]));
        Assert.Equal(["lock", "device-connected", "device-disconnected"], e.Rules.Select(x => x.Trigger));
        Assert.All(e.Rules, x => Assert.False(x.Enabled));
        Assert.Equal(("hp", e.Profiles[1].Id), (e.Rules[1].Target, e.Rules[1].ProfileId));
        Assert.Equal(("hp", e.Profiles[0].Id), (e.Rules[2].Target, e.Rules[2].ProfileId));

        // Deleting every seeded profile and restarting on the same file leaves the profile list
        // empty, so seeding does not run again.
        foreach (var p in e.Profiles.ToList()) e.DeleteProfile(p.Id);
        e.Stop();
        using var data = new Db(r.File);
        var next = new Engine(r.Audio, data);
        next.Start();
        Assert.Empty(next.Profiles);
        next.Stop();
    }
}
