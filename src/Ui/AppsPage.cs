/*
 * Builds the Apps page: one row per known app with its icon, name and status, a level bar, a mute
 * button, and, where allowed, device pickers, plus a Forget link for apps that are not running.
 * Render rebuilds the whole page from E on every call, and the mute button calls it again so that
 * its row shows the new state. DevicePick turns positions in a device list into device ids, with 0
 * kept for the default device.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fader.Audio;
using Fader.Core;

namespace Fader.Ui;

/// <summary>Per-app levels, remembered between sessions, with a route to a device each.</summary>
public sealed class AppsPage : LivePage
{
	public override string Title => "Apps";

	protected override void Render()
	{
		// Bars is cleared first so that bars from an earlier render do not stay in it next to the
		// new ones.
		Bars.Clear();
		var blocks = new List<UIElement>();
		// This one flag decides the note shown in its place, the pickers on each row and the help
		// text at the bottom.
		bool route = E.Audio.Policy.CanRoute;
		if (!route) blocks.Add(Note(E.Audio.Policy.RouteNote, true));

		var remember = Tick("Remember each app's volume and mute, and apply them when it starts again", E.Cfg.RememberApps, on =>
		{
			E.Cfg.RememberApps = on;
			E.Data.SaveSettings();
		});
		blocks.Add(Kit.Stack(6,
			remember,
			Kit.T("An app appears here once it has played a sound. Several windows of one program count as one app. Windows often forgets an app's volume when it restarts; Fader puts it back.",
				12.5, Kit.Dim, false, true)));

		var apps = E.Apps(true);
		var outs = E.DeviceList(Flow.Playback, true);
		var mics = E.DeviceList(Flow.Recording, true);

		var list = new StackPanel();
		if (apps.Count == 0)
			list.Children.Add(Kit.T("No app has made a sound yet.", 12.5, Kit.Faint, false, false));

		bool first = true;
		foreach (var a in apps)
		{
			var icon = Kit.AppIcon(a.Path, 24);
			icon.Margin = new Thickness(0, 0, 12, 0);

			var names = Kit.Stack(1,
				Kit.T(a.Name, 13.5, a.Running ? Kit.Fg : Kit.Dim, true, false),
				Kit.T(a.System ? "Windows' own sounds"
					: a.Exe + (a.Running ? (a.Active ? "   ·   playing" : "   ·   open") : "   ·   not running"),
					11.5, Kit.Faint, false, false));
			names.Width = 200; names.VerticalAlignment = VerticalAlignment.Center;

			var percent = Kit.T($"{a.Volume}%", 12.5, Kit.Dim, false, false);
			percent.Width = 40; percent.VerticalAlignment = VerticalAlignment.Center;

			// Volume is a percentage, while the bar takes 0 to 1, so 75 becomes 0.75.
			var bar = new LevelBar { Value = a.Volume / 100.0, Muted = a.Muted, Width = 150, ShowMeter = false, VerticalAlignment = VerticalAlignment.Center };
			bar.Moved += v =>
			{
				// The label and the stored volume use the same rounding, so a bar value of 0.754
				// shows and saves 75.
				percent.Text = $"{(int)Math.Round(v * 100)}%";
				E.SetAppVolume(a.Exe, (int)Math.Round(v * 100));
			};
			Bars.Add(bar);

			var mute = Kit.MuteBtn(false, a.Muted, () =>
			{
				// a.Muted is the value read when this row was built, and Render rebuilds the row
				// afterwards so the next click sees the new state.
				E.SetAppMute(a.Exe, !a.Muted);
				Render();
			});

			var row = new StackPanel { Orientation = Orientation.Horizontal };
			row.Children.Add(icon);
			row.Children.Add(names);
			row.Children.Add(bar);
			row.Children.Add(percent);
			row.Children.Add(mute);

			// Windows' own sounds get no pickers, and the recording picker appears only when at
			// least one recording device exists.
			if (route && !a.System)
			{
				row.Children.Add(DevicePick("Plays on", outs, a.Output, id => E.Route(a.Exe, Flow.Playback, id, true)));
				if (mics.Count > 0)
					row.Children.Add(DevicePick("Records from", mics, a.Input, id => E.Route(a.Exe, Flow.Recording, id, true)));
			}

			if (!a.Running)
			{
				var forget = Kit.Link("Forget", () =>
				{
					E.ForgetApp(a.Exe);
				}, 12.5);
				forget.VerticalAlignment = VerticalAlignment.Center;
				forget.Margin = new Thickness(14, 0, 0, 0);
				row.Children.Add(forget);
			}

			// A separator goes before every row except the first.
			if (!first)
				list.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 10, 0, 10) });
			first = false;
			list.Children.Add(row);
		}

		blocks.Add(Kit.Titled("Apps", new ScrollViewer {
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Content = list
		}));

		if (route)
			blocks.Add(Kit.T("\"Plays on\" sends one app's sound to one device and leaves the rest on the default: music on the speakers, a call on the headset. \"Records from\" works for apps that use Windows' default microphone; an app with its own microphone setting keeps using that.",
				12, Kit.Faint, false, true));

		Content = Kit.Stack(14, blocks.ToArray());
	}

	private static UIElement DevicePick(string label, List<DeviceView> devices, string? current, Action<string?> pick)
	{
		var p = new Picker(150) { VerticalAlignment = VerticalAlignment.Center };
		// Option values are list index plus one, so 0 stays free for "Default device".
		p.SetOptions(devices.Select((d, i) => (d.Name + (d.Connected ? "" : " (not connected)"), (long)i + 1))
			.Prepend(("Default device", 0L)),
			devices.FindIndex(d => d.Row.Id.Equals(current, StringComparison.OrdinalIgnoreCase)) + 1);
		// Value 3 maps back to devices[2], and 0 passes null to mean the default device.
		p.Picked += v => pick(v == 0 ? null : devices[(int)v - 1].Row.Id);

		var lab = Kit.T(label, 12, Kit.Dim, false, false);
		lab.VerticalAlignment = VerticalAlignment.Center;
		lab.Margin = new Thickness(12, 0, 6, 0);
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		row.Children.Add(lab);
		row.Children.Add(p);
		return row;
	}
}
