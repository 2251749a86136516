/*
 * Lists every bindable shortcut: the general actions, a switch for each playback and recording
 * device, and an apply for each profile. Each has a key editor and a note when its combination did
 * not register. The notes come from App.Keys' Refused set and Clashes list, matched on action ids
 * such as "device:" or "profile:" plus an Id; when App.Keys is null, both are empty and no
 * warnings appear. After a shortcut changes, Changed saves settings, re-applies hotkeys and
 * re-renders, so the notes show the new registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fader.Audio;
using Fader.Core;

namespace Fader.Ui;

public sealed class ShortcutsPage : LivePage
{
	public override string Title => "Shortcuts";

	protected override void Render()
	{
		var refused = App.Keys?.Refused ?? new HashSet<string>();
		var clashes = App.Keys?.Clashes ?? new List<(string First, string Second)>();

		// Builds one row: the label, a HotkeyBox that is handed the saved callback, and an
		// optional note.
		UIElement Shortcut(string action, string label, Hotkey key, Action saved)
		{
			var name = Kit.T(label, 13, null, false, false);
			name.Width = 330;
			name.VerticalAlignment = VerticalAlignment.Center;

			var box = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
			box.Children.Add(name);
			box.Children.Add(new HotkeyBox(key, saved));

			string note;
			if (refused.Contains(action))
				note = "Another program already uses this combination, so it will not work. Choose a different one.";
			else
			{
				// Second is the action that lost the clash and First the one holding the
				// combination; a default tuple has a null First, meaning no clash.
				var clash = clashes.FirstOrDefault(c => c.Second == action);
				note = clash.First != null
				? "Already used for \"" + E.ActionLabel(clash.First) + "\"; this one is not registered."
				: action == "ptt" && key.Set && !E.Cfg.PushToTalk
					? "Only used while push to talk is switched on."
					: "";
			}
			if (note != "")
			{
				// The push-to-talk note is only informational and shows faint. A refused or
				// clashing ptt key still gets the warning colour, because the condition repeats
				// those checks.
				var hint = Kit.T(note, 12, action == "ptt" && !refused.Contains(action) && clashes.All(c => c.Second != action) ? Kit.Faint : Kit.Watch, false, true);
				hint.Margin = new Thickness(12, 0, 0, 0);
				hint.VerticalAlignment = VerticalAlignment.Center;
				hint.MaxWidth = 420;
				box.Children.Add(hint);
			}
			return box;
		}

		// Render runs last so the notes read the refused and clash results left by ApplyHotkeys.
		void Changed()
		{
			E.Data.SaveSettings();
			App.ApplyHotkeys();
			Render();
		}

		var global = new StackPanel();
		foreach (var (action, label, _) in Actions.All)
			global.Children.Add(Shortcut(action, label, E.Cfg.Key(action), Changed));

		var devices = new StackPanel();
		// A device's shortcut is stored on its row, so the row is saved before the common steps;
		// profiles do the same below.
		foreach (var d in E.DeviceList(Flow.Playback, true).Concat(E.DeviceList(Flow.Recording, true)))
			devices.Children.Add(Shortcut("device:" + d.Row.Id, "Switch to " + d.Name, d.Row.Key,
				() => { E.SaveRow(d.Row); Changed(); }));

		var profiles = new StackPanel();
		foreach (var p in E.Profiles)
			profiles.Children.Add(Shortcut("profile:" + p.Id, "Apply " + p.Name, p.Key,
				() => { E.SaveProfile(p); Changed(); }));
		if (E.Profiles.Count == 0)
			profiles.Children.Add(Kit.T("No profiles yet.", 12.5, Kit.Faint, false, false));

		// A new step is only saved; hotkeys are not re-applied and the page is not re-rendered.
		var step = Kit.Pills(new (string, int)[] { ("1%", 1), ("2%", 2), ("5%", 5) }, E.Cfg.Step, v =>
		{
			E.Cfg.Step = v;
			E.Data.SaveSettings();
		});

		// Toggling re-applies hotkeys and re-renders, which also updates the push-to-talk note.
		var pushTalk = Tick("Push to talk: keep the microphone muted except while the push-to-talk key is held",
			E.Cfg.PushToTalk, on => { E.SetPushToTalk(on); App.ApplyHotkeys(); Render(); });

		// Counts each refused action and each clash pair to choose between the singular and plural
		// banner.
		var warnings = refused.Count + clashes.Count;
		var rows = new List<UIElement>();
		if (warnings > 0)
			rows.Add(Note(warnings == 1 ? "One shortcut is not working. It is marked below."
				: $"{warnings} shortcuts are not working. They are marked below.", true));
		rows.Add(Kit.T(
			"Click a shortcut, then press the new combination: Ctrl, Alt, Shift or Win with a key, or a function key by itself. Esc leaves it as it is; Backspace switches it off. Fader asks Windows for each combination and never takes one another program already holds.",
			12.5, Kit.Dim, false, true));
		rows.Add(Kit.Titled("General", global));
		rows.Add(Kit.Titled("Volume step", Kit.Stack(8, step, Kit.T("How far one press of a volume shortcut moves. Windows' own volume keys move by 2%.", 12, Kit.Faint, false, true))));
		rows.Add(Kit.Titled("Microphone", Kit.Stack(8, pushTalk, Kit.T("With push to talk on, the mute shortcut is not used: the microphone opens only while the key is held, and Fader unmutes it again when push to talk is switched off.", 12, Kit.Faint, false, true))));
		rows.Add(Kit.Titled("Jump straight to a device", devices));
		rows.Add(Kit.Titled("Apply a profile", profiles));
		Content = Kit.Stack(14, rows.ToArray());
	}
}
