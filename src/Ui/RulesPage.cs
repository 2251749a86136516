/*
 * Shows the automation rules as a list, each with an enable tick, Edit and Delete, followed by two
 * always-on settings and an inline editor for one rule at a time. Edit works on a copy made by a
 * JSON round-trip, so changes reach the stored rules only when Save passes its checks and calls
 * E.SaveRule; closing the editor just drops the copy. Each change to the rules is followed by
 * App.RulesChanged and a full Render, which rebuilds the page from E's current state and the
 * _editing field. The editor's controls write straight into that copy as the user types or picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Fader.Audio;
using Fader.Core;

namespace Fader.Ui;

public sealed class RulesPage : LivePage
{
	/// <summary>
	/// The rule open in the editor, or null when no editor is shown. Render adds the editor only
	/// while this is set, and a rule with Id 0 is titled "New rule".
	/// </summary>
	private Rule? _editing;

	public override string Title => "Automation";

	/// <summary>
	/// Picker values in Editor are indexes into this array, so its order decides which trigger each
	/// option stands for.
	/// </summary>
	private static readonly (string Id, string Text)[] Kinds =
	{
		(Core.Triggers.DeviceConnected, "A device connects"),
		(Core.Triggers.DeviceDisconnected, "A device disconnects"),
		(Core.Triggers.AppStarted, "A program starts"),
		(Core.Triggers.AppClosed, "A program closes"),
		(Core.Triggers.Time, "A time of day"),
		(Core.Triggers.Lock, "Windows locks"),
	};

	protected override void Render()
	{
		var list = new StackPanel();
		foreach (var rule in E.Rules)
		{
			// The tick changes and saves the listed rule itself, not a copy, so enabling or
			// disabling takes effect without opening the editor.
			var tickBox = Tick("", rule.Enabled, on =>
			{
				rule.Enabled = on;
				E.SaveRule(rule);
				App.RulesChanged();
			});
			tickBox.Margin = new Thickness(0, 0, 10, 0);
			tickBox.VerticalAlignment = VerticalAlignment.Center;

			var summary = Kit.T(E.DescribeRule(rule), 13.5, rule.Enabled ? Kit.Fg : Kit.Dim, false, true);
			summary.VerticalAlignment = VerticalAlignment.Center;
			// Edit clones the rule through serialize and deserialize and then copies the Id onto
			// the clone, so edits stay off the listed rule until Save.
			var row = Kit.Bar(summary, null, Kit.Btn("Edit", () =>
				{ _editing = JsonSerializer.Deserialize<Rule>(JsonSerializer.Serialize(rule))!; _editing.Id = rule.Id; Render(); }, true),
				Kit.Btn("Delete", () => { E.DeleteRule(rule.Id); App.RulesChanged(); Render(); }, true));
			DockPanel.SetDock(tickBox, Dock.Left);
			row.Children.Insert(0, tickBox);

			// A divider goes between rules only, never before the first one.
			if (list.Children.Count > 0)
				list.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 10, 0, 10) });
			list.Children.Add(row);
		}
		if (E.Rules.Count == 0)
			list.Children.Add(Kit.T("No rules yet.", 12.5, Kit.Faint, false, false));

		var rows = new List<UIElement>
		{
			Kit.T("Rules apply a profile by themselves. Every automatic change shows a short confirmation, and \"Put it back how it was\" in the notification-area menu undoes the last one.",
				12.5, Kit.Dim, false, true),
			Kit.Titled("Rules", list),
			Kit.Inline(Kit.Btn("Add a rule", () => { _editing = new Rule { ProfileId = E.Profiles.FirstOrDefault()?.Id ?? 0 }; Render(); }, false))
		};

		// The changes Fader makes on its own, with no rule behind them.
		rows.Add(Kit.Titled("Always on", Kit.Stack(8,
			Tick("When the default device is unplugged, move to my next favourite instead of Windows' own pick",
				E.Cfg.FallBack, on => { E.Cfg.FallBack = on; E.Data.SaveSettings(); }),
			Tick("When a device becomes the default again, put it back at the volume I last used on it",
				E.Cfg.RestoreVolumes, on => { E.Cfg.RestoreVolumes = on; E.Data.SaveSettings(); }))));

		// The editor is rebuilt on every render; typed values survive because they are held in the
		// rule, not in the controls.
		if (_editing != null)
		{
			var box = Editor(_editing);
			rows.Add(box);
			Kit.Reveal(box);
		}
		Content = Kit.Stack(14, rows.ToArray());
	}

	private Border Editor(Rule r)
	{
		// What happens.
		var when = new Picker(240);
		// FindIndex returns -1 for a trigger not in Kinds, and Math.Max turns that into 0,
		// selecting the first kind.
		when.SetOptions(Kinds.Select((k, i) => (k.Text, (long)i)),
			Math.Max(0, Array.FindIndex(Kinds, k => k.Id == r.Trigger)));
		// A new trigger clears the target, because a device Id or program name from the old kind
		// would not fit it. Lock forces mute with revert on. Render then shows the fields for the
		// new kind.
		when.Picked += v =>
		{
			r.Trigger = Kinds[(int)v].Id;
			r.Target = r.TargetName = "";
			if (r.Trigger == Core.Triggers.Lock) { r.Action = "mute"; r.Revert = true; }
			Render();
		};

		var fields = new List<object> { Kit.Field("When", when) };

		if (r.Trigger is Core.Triggers.DeviceConnected or Core.Triggers.DeviceDisconnected)
		{
			// Devices of both flows share one list, and option values are the position plus 1,
			// with 0 kept for the placeholder. A target that is not found gives -1 + 1 = 0, so the
			// placeholder is selected.
			var devices = E.DeviceList(Flow.Playback, true).Concat(E.DeviceList(Flow.Recording, true)).ToList();
			var device = new Picker(280);
			device.SetOptions(devices.Select((d, i) => (d.Name + " (" + (d.Row.Flow == Flow.Playback ? "playback" : "recording") + ")", (long)(i + 1)))
				.Prepend(("Choose a device…", 0L)), devices.FindIndex(d => d.Row.Id.Equals(r.Target, StringComparison.OrdinalIgnoreCase)) + 1);
			device.Picked += v =>
			{
				if (v == 0) { r.Target = r.TargetName = ""; return; }
				r.Target = devices[(int)v - 1].Row.Id;
				r.TargetName = devices[(int)v - 1].Name;
			};
			fields.Add(Kit.Field("Device", device));
		}
		else if (r.Trigger is Core.Triggers.AppStarted or Core.Triggers.AppClosed)
		{
			var exe = Kit.Input(220, r.Target);
			exe.TextChanged += (_, _) =>
			{
				// The name is trimmed and lowercased; for example " Zoom.EXE" becomes "zoom.exe".
				// Its display name comes from a known app row when there is one, and otherwise
				// from the file name, here "zoom".
				r.Target = exe.Text.Trim().ToLowerInvariant();
				r.TargetName = E.AppRowOf(r.Target)?.Name ?? Path.GetFileNameWithoutExtension(r.Target);
			};
			var browse = Kit.Btn("Browse…", () =>
			{
				var f = Kit.AskOpen("Programs", "exe");
				// Only the file name is kept, not the folder, lowercased like typed input.
				if (f != null) exe.Text = Path.GetFileName(f).ToLowerInvariant();
			}, true);
			fields.Add(Kit.Field("Program's file name", Kit.Inline(exe, browse), "For example zoom.exe or ms-teams.exe."));
		}
		else if (r.Trigger == Core.Triggers.Time)
		{
			// The times are stored as raw text and checked only on Save.
			var from = Kit.Input(70, r.From);
			from.TextChanged += (_, _) => r.From = from.Text.Trim();
			var to = Kit.Input(70, r.To);
			to.TextChanged += (_, _) => r.To = to.Text.Trim();
			fields.Add(Kit.Field("From", from, "24-hour, like 22:00"));
			fields.Add(Kit.Field("To", to));
		}

		// What it does about it.
		var profiles = E.Profiles.ToList();
		var act = new Picker(260);
		// Each Prepend puts its item first, so the order is "Mute the sound" (0), then the
		// mute-all option (1), then the profiles from value 2. Example: a profile rule pointing at
		// the third profile selects 2 + 2 = 4. A profile that is missing gives Math.Max(0, -1) + 2
		// = 2, the first profile.
		act.SetOptions(profiles.Select((p, i) => ("Apply " + p.Name, (long)(i + 2)))
			.Prepend(("Mute the sound and the microphone", 1L)).Prepend(("Mute the sound", 0L)),
			r.Action == "mute" ? 0 : r.Action == "mute-all" ? 1 : Math.Max(0, profiles.FindIndex(p => p.Id == r.ProfileId)) + 2);
		act.Picked += v =>
		{
			if (v == 0) { r.Action = "mute"; r.ProfileId = 0; return; }
			if (v == 1) { r.Action = "mute-all"; r.ProfileId = 0; return; }
			r.Action = "profile"; r.ProfileId = profiles[(int)v - 2].Id;
		};

		// Only these four triggers offer the undo tick; an empty text means it is not offered.
		var back = r.Trigger switch
		{
			Core.Triggers.DeviceConnected => "Put it back how it was when the device disconnects",
			Core.Triggers.AppStarted => "Put it back how it was when the program closes",
			Core.Triggers.Time => "Put it back how it was when the time is over",
			Core.Triggers.Lock => "Put it back how it was when Windows unlocks",
			_ => ""
		};
		var note = Kit.T("", 12.5, Kit.Bad, false, false);
		var save = Kit.Btn("Save", () =>
		{
			// The checks run in order and stop at the first failure, showing its message in note
			// while the editor stays open.
			if (r.Trigger is Core.Triggers.DeviceConnected or Core.Triggers.DeviceDisconnected && r.Target == "")
				{ note.Text = "Choose the device."; return; }
			if (r.Trigger is Core.Triggers.AppStarted or Core.Triggers.AppClosed && !r.Target.EndsWith(".exe"))
				{ note.Text = "Type the program's file name, ending in .exe."; return; }
			if (r.Trigger == Core.Triggers.Time)
			{
				// TimeSpan.TryParse reads "22:00" as 22 hours. Equal times and values of a whole
				// day or more are refused. A range that crosses midnight, like 22:00 to 07:00,
				// passes.
				if (!TimeSpan.TryParse(r.From, out var a) || !TimeSpan.TryParse(r.To, out var b) || a == b
					|| a >= TimeSpan.FromDays(1) || b >= TimeSpan.FromDays(1))
					{ note.Text = "Give two different times, like 22:00 and 07:00."; return; }
			}
			// The chosen profile must still exist when Save is pressed.
			if (r.Action == "profile" && E.ProfileById(r.ProfileId) == null)
				{ note.Text = "Choose what to do."; return; }
			// Revert is cleared for triggers without the undo tick, so a value left from an
			// earlier trigger, such as the one Lock sets, is not saved.
			if (back == "") r.Revert = false;
			E.SaveRule(r);
			_editing = null;
			App.RulesChanged();
			Render();
		}, false);

		var rows = new List<UIElement>
		{
			Kit.Inline(fields.ToArray()),
			Kit.Field("Do this", act),
		};
		if (back != "")
			rows.Add(Tick(back, r.Revert, v => r.Revert = v));
		rows.Add(Kit.Bar(Kit.Inline(save), note));

		// Closing the panel drops the copy without saving it.
		return Kit.Detail(r.Id == 0 ? "New rule" : "Edit rule", () => { _editing = null; Render(); }, rows.ToArray());
	}
}
