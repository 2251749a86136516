/*
 * Builds the profiles page: saved profiles listed with Apply and Edit buttons, an undo control,
 * and an editor panel below when a profile is open. The page's only state is the profile under
 * edit, either a JSON copy of a stored profile or a freshly captured one. Editor controls write
 * straight into that copy, and E only sees it when Save calls SaveProfile. Each action that
 * changes the layout sets state and then calls Render, which rebuilds the whole Content. Saving
 * and deleting also reapply hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fader.Audio;
using Fader.Core;

namespace Fader.Ui;

public sealed class ProfilesPage : LivePage
{
    /// <summary>
    /// Null while no editor is shown; otherwise the working profile the editor controls mutate.
    /// </summary>
    Profile? _editing;

    public override string Title => "Profiles";

    public void Edit(long id)
    {
        // Editing a copy means closing the editor without saving leaves the stored profile as it
        // was; an id E cannot find closes the editor instead.
        _editing = E.ProfileById(id) is { } p ? Clone(p) : null;
        Render();
    }

    /// <summary>
    /// A serialize-then-deserialize round trip yields a separate object graph, so changes to the
    /// copy's collections do not touch the stored profile's.
    /// </summary>
    static Profile Clone(Profile p) =>
        System.Text.Json.JsonSerializer.Deserialize<Profile>(System.Text.Json.JsonSerializer.Serialize(p))!;

    protected override void Render()
    {
        var list = new StackPanel();
        foreach (var p in E.Profiles)
        {
            // An empty icon key gets the generic profile glyph; any other key is looked up through
            // Icons.For with the fixed 0 and Playback arguments.
            var glyph = Kit.Glyph(p.Icon == "" ? Icons.Profile : Icons.For(p.Icon, 0, Flow.Playback), 20, Kit.Accent);
            glyph.Width = 40;
            var row = Kit.Bar(Kit.Stack(2,
                    Kit.T(p.Name, 14.5, null, true),
                    Kit.T(Summary(p), 12, Kit.Dim, wrap: true)),
                null,
                Kit.Btn("Apply", () => E.Apply(p.Id)),
                Kit.Btn("Edit", () => Edit(p.Id), ghost: true));
            DockPanel.SetDock(glyph, Dock.Left);
            // Docked left and inserted first, the glyph sits ahead of the bar's own children.
            row.Children.Insert(0, glyph);
            // Separators go only between rows, never above the first one.
            if (list.Children.Count > 0)
                list.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 12, 0, 12) });
            list.Children.Add(row);
        }

        if (E.Profiles.Count == 0) list.Children.Add(Kit.T("No profiles yet.", 12.5, Kit.Faint));

        var create = Kit.Btn("New profile from how things are now", () =>
        {
            var p = new Profile { Name = "New profile" };
            // The new profile is filled from current state but keeps Id 0 until saved, which the
            // editor uses to title it "New profile" and to skip the delete confirmation.
            E.Capture(p);
            _editing = p;
            Render();
        });
        var undo = Kit.Btn("Put it back how it was", () => { E.Undo(); Render(); }, ghost: true);
        // The undo label is shown only while undo is possible, naming what it would restore.
        undo.IsEnabled = E.CanUndo;

        var panel = new List<UIElement>
        {
            Kit.T("A profile sets the default devices, their volumes, chosen apps' volumes and devices, and the microphone, " +
                  "all in one go. Apply one here, from the flyout, with a shortcut, or by a rule. Anything a profile leaves " +
                  "empty is left alone.", 12.5, Kit.Dim, wrap: true),
            Kit.Titled("Profiles", list),
            Kit.Inline(create, undo, E.CanUndo ? "Before: " + E.UndoLabel : ""),
        };
        // The editor is appended after everything else and animated into view.
        if (_editing is { } ed)
        {
            var editor = Editor(ed);
            panel.Add(editor);
            Kit.Reveal(editor);
        }
        Content = Kit.Stack(14, panel.ToArray());
    }

    string Summary(Profile p)
    {
        List<string> bits = [];
        if (p.Playback is not null) bits.Add($"plays on {E.NameOf(p.Playback)}");
        if (p.Recording is not null) bits.Add($"records from {E.NameOf(p.Recording)}");
        if (p.Volumes.Count > 0) bits.Add(string.Join(", ", p.Volumes.Select(v => $"{E.NameOf(v.Key)} {v.Value}%")));
        if (p.Apps.Count > 0) bits.Add(p.Apps.Count == 1 ? "1 app" : $"{p.Apps.Count} apps");
        if (p.MicMuted is { } m) bits.Add(m ? "microphone muted" : "microphone on");
        if (p.Cap > 0) bits.Add($"volume ceiling {p.Cap}%");
        if (p.Key.Set) bits.Add(Hotkeys.Text(p.Key));
        // Each set part becomes one phrase, and the phrases are joined with "; " and the first
        // letter capitalised. For example, a playback device plus two apps gives "Plays on X; 2
        // apps". Device volumes share one phrase joined by commas.
        return bits.Count == 0 ? "Empty: choose what it should set." : char.ToUpper(bits[0][0]) + string.Join("; ", bits).Substring(1);
    }

    Picker DevicePicker(Flow flow, string? current, Action<string?> pick)
    {
        var devices = E.DeviceList(flow);
        var picker = new Picker(260);
        // Values are shifted by one so 0 means "Leave as it is". A stored id missing from the list
        // gives FindIndex -1, plus 1 is 0, so it shows as leave. If the current id is the third
        // device (index 2), the value is 3, and picking 3 maps back to devices[2].
        picker.SetOptions(devices.Select((d, i) => (d.Name + (d.Connected ? "" : " (not connected)"), (long)i + 1))
            .Prepend(("Leave as it is", 0)),
            current is null ? 0 : devices.FindIndex(d => d.Row.Id.Equals(current, StringComparison.OrdinalIgnoreCase)) + 1);
        picker.Picked += v => pick(v == 0 ? null : devices[(int)v - 1].Row.Id);
        return picker;
    }

    Border Editor(Profile p)
    {
        var name = Kit.Input(260, p.Name);
        // Trimming makes a blank or whitespace-only name fail the Save check.
        name.TextChanged += (_, _) => p.Name = name.Text.Trim();

        var icon = new Picker(160);
        icon.SetOptions(Icons.Choices.Select((c, i) => (i == 0 ? "Plain" : c.Label, (long)i)),
            Math.Max(0, Array.FindIndex(Icons.Choices, c => c.Key == p.Icon)));
        icon.Picked += v => p.Icon = Icons.Choices[(int)v].Key;

        List<UIElement> devices = [Kit.Row(
            Kit.Field("Playback device", DevicePicker(Flow.Playback, p.Playback, v => p.Playback = v)),
            Kit.Field("Recording device", DevicePicker(Flow.Recording, p.Recording, v => p.Recording = v)))];
        // Separate call devices are offered only when the SplitCalls setting is on.
        if (E.Cfg.SplitCalls)
            devices.Add(Kit.Row(
                Kit.Field("Playback device for calls", DevicePicker(Flow.Playback, p.CallsPlayback, v => p.CallsPlayback = v)),
                Kit.Field("Recording device for calls", DevicePicker(Flow.Recording, p.CallsRecording, v => p.CallsRecording = v))));

        var mic = new Picker(260);
        mic.SetOptions([("Leave as it is", 0L), ("Mute the microphone", 1L), ("Unmute the microphone", 2L)],
            p.MicMuted is null ? 0 : (p.MicMuted == true ? 1 : 2));
        mic.Picked += v => p.MicMuted = v == 1 ? true : v == 2 ? false : null;

        var cap = Kit.Number(p.Cap, 0, 100, v => p.Cap = v, 56);

        // Device volumes the profile sets. Adding is picked from devices not already in the list.
        var vols = new StackPanel();
        // Iterating over a snapshot lets Remove change the dictionary, and Render then rebuilds
        // the rows.
        foreach (var (id, v) in p.Volumes.ToList())
        {
            var n = Kit.Number(v, 0, 100, x => p.Volumes[id] = x, 56);
            vols.Children.Add(Kit.Inline(Kit.T(E.NameOf(id)), n, "%", Kit.Link("Remove", () => { p.Volumes.Remove(id); Render(); })));
            ((FrameworkElement)vols.Children[^1]).Margin = new Thickness(0, 0, 0, 6);
        }
        // Offers devices of both flows that the profile does not already set a volume for.
        var all = E.DeviceList(Flow.Playback).Concat(E.DeviceList(Flow.Recording)).Where(d => !p.Volumes.ContainsKey(d.Row.Id)).ToList();
        if (all.Count > 0)
        {
            var add = new Picker(260);
            add.SetOptions(all.Select((d, i) => (d.Name, (long)i + 1)).Prepend(("Add a device's volume…", 0)), 0);
            add.Picked += v =>
            {
                // Value 0 is the placeholder prompt and adds nothing.
                if (v <= 0) return;
                var d = all[(int)v - 1];
                // A connected device starts at its current volume, a disconnected one at 50.
                p.Volumes[d.Row.Id] = d.Connected ? d.Volume : 50;
                Render();
            };
            vols.Children.Add(add);
        }

        // Apps.
        var apps = new StackPanel();
        var outputs = E.DeviceList(Flow.Playback);
        foreach (var app in p.Apps.ToList())
        {
            // A volume of -1 leaves the app's level as it is; the box shows 0 for it.
            var vol = Kit.Number(Math.Max(app.Volume, 0), 0, 100, v => app.Volume = v, 56);
            // The box is ticked only when Muted is true, so an unset mute shows as unticked.
            var mute = LivePage.Tick("Muted", app.Muted == true, on => app.Muted = on);
            mute.Margin = new Thickness(0);
            List<object> bits = [Kit.T(app.Name == "" ? app.Exe : app.Name), vol, "%", mute];
            if (E.Audio.Policy.CanRoute)
            {
                var route = new Picker(200);
                route.SetOptions(outputs.Select((d, i) => (d.Name, (long)i + 2)).Prepend(("Default device", 1)).Prepend(("Leave its device", 0)),
                    app.Output is null ? 0 : app.Output == "" ? 1 : outputs.FindIndex(d => d.Row.Id.Equals(app.Output, StringComparison.OrdinalIgnoreCase)) + 2);
                route.Picked += v => app.Output = v == 0 ? null : v == 1 ? "" : outputs[(int)v - 2].Row.Id;
                bits.Add(route);
            }
            bits.Add(Kit.Link("Remove", () => { p.Apps.Remove(app); Render(); }));
            apps.Children.Add(Kit.Inline(bits.ToArray()));
            ((FrameworkElement)apps.Children[^1]).Margin = new Thickness(0, 0, 0, 6);
        }
        // Offers non-system apps not yet in the profile, matched by Exe.
        var known = E.Apps().Where(a => !a.System && p.Apps.All(x => x.Exe != a.Exe)).ToList();
        if (known.Count > 0)
        {
            var add = new Picker(260);
            add.SetOptions(known.Select((a, i) => (a.Name, (long)i + 1)).Prepend(("Add an app…", 0)), 0);
            add.Picked += v =>
            {
                if (v <= 0) return;
                var a = known[(int)v - 1];
                // The new entry starts from the app's current volume and mute.
                p.Apps.Add(new ProfileApp { Exe = a.Exe, Name = a.Name, Volume = a.Volume, Muted = a.Muted });
                Render();
            };
            apps.Children.Add(add);
        }
        else if (p.Apps.Count == 0) apps.Children.Add(Kit.T("Apps can be added once they have played a sound.", 12, Kit.Faint));

        var note = Kit.T("", 12.5, Kit.Bad);
        var save = Kit.Btn("Save", () =>
        {
            // An empty name stops the save and shows the message under the buttons.
            if (p.Name == "") { note.Text = "Give the profile a name."; return; }
            E.SaveProfile(p);
            _editing = null;
            // Shortcuts may have changed with the save, so hotkeys are registered again.
            App.ApplyHotkeys();
            Render();
        });
        var refresh = Kit.Btn("Fill from how things are now", () => { E.Capture(p); Render(); }, ghost: true);
        var del = Kit.Btn("Delete", () =>
        {
            // An unsaved profile (Id 0) is discarded without asking; a saved one is deleted only
            // after OK.
            if (p.Id != 0 && MessageBox.Show(Window.GetWindow(this)!, $"Delete the profile \"{p.Name}\"? Rules that use it will stop doing anything.",
                    Branding.Name, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            if (p.Id != 0) E.DeleteProfile(p.Id);
            _editing = null;
            App.ApplyHotkeys();
            Render();
        }, ghost: true);

        // The close callback drops the working copy, throwing away unsaved changes.
        return Kit.Detail(p.Id == 0 ? "New profile" : "Edit profile", () => { _editing = null; Render(); },
            Kit.Inline(Kit.Field("Name", name), Kit.Field("Icon", icon), Kit.Field("Shortcut", new HotkeyBox(p.Key, () => { }))),
            Kit.Stack(10, devices.ToArray()),
            Kit.Field("Device volumes", vols, "Set when the profile is applied. Only devices that are connected at that moment are changed."),
            Kit.Field("Apps", apps, "Each app's volume, mute and device. They are also remembered for the next time the app starts."),
            Kit.Inline(Kit.Field("Microphone", mic), Kit.Field("Volume ceiling, % (0 for none)", cap,
                "For quiet hours: playback stays at or below this until another profile is applied.")),
            Kit.Bar(Kit.Inline(save, refresh, del), note));
    }
}
