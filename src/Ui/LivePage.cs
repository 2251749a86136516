/*
 * Provides a base for pages that rebuild their whole content from the engine's current state, plus
 * the device settings page built on it. The base's Busy reports when the user is dragging a level
 * bar or typing in a text or hotkey box, the moments when a rebuild would disturb their input.
 * DevicesPage lists every device for each flow. Each device gets order buttons, a name field, an
 * icon picker, favourite and hidden ticks, a volume lock, and a test or forget button. Each edit
 * is written through the engine straight away with SaveRow, SetLock, Move or Forget rather than
 * held on the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fader.Audio;
using Fader.Core;
using static Fader.Ui.Kit;

namespace Fader.Ui;

/// <summary>A page that redraws itself from the engine's snapshot.</summary>
public abstract class LivePage : PageBase
{
  /// <summary>
  /// The null-forgiving operator only silences the compiler, so using E before an engine exists
  /// throws.
  /// </summary>
  protected static Engine E => App.Engine!;
  protected readonly List<LevelBar> Bars = new List<LevelBar>();

  /// <summary>Redraw from the engine's state.</summary>
  protected abstract void Render();

  /// <summary>
  /// True while any level bar is being dragged or keyboard focus is in a TextBox or HotkeyBox
  /// inside this page.
  /// </summary>
  public bool Busy => Bars.Any(b => b.Dragging) || (IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox or HotkeyBox);

  public override void Shown()
  {
    var engine = App.Engine;
    // Render runs only when an engine exists and is running.
    if (engine is not null && engine.Running) Render();
  }

  protected static Border Note(string text, bool warn = true)
  {
    var label = T(text, 12.5, warn ? Watch : Dim, false, true);
    return new Border { Background = Alpha(warn ? Watch : Grey, 26), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Child = label };
  }

  /// <summary>A tick box whose tick the engine can change without the page being rebuilt.</summary>
  protected static CheckBox Tick(string text, bool on, Action<bool> changed)
  {
    var box = Check(text);
    box.IsChecked = on;
    // Click is raised by user clicks, not when IsChecked is set in code, so the callback fires
    // only for the user's own changes.
    box.Click += (_, _) => changed(box.IsChecked == true);
    return box;
  }
}

/// <summary>Turn each device on and off, choose what right-click gives it, and arrange the cycle order.</summary>
public sealed class DevicesPage : LivePage
{
  public override string Title => "Devices";

  protected override void Render()
  {
    var body = new List<UIElement>();
    if (!E.Audio.Policy.CanSetDefault) body.Add(Note(E.Audio.Policy.DefaultNote));
    body.Add(T("Give devices your own names and icons, star the ones the cycle shortcut should step through, hide the ones you never use, and put them in your order. "
      + "Fader knows each device by Windows' identity for it, so a name stays with its device wherever it is plugged in.", 12.5, Dim, false, true));
    foreach (Flow flow in Enum.GetValues<Flow>())
    {
      var rows = E.DeviceList(flow, true);
      var panel = new StackPanel();
      if (rows.Count == 0)
      {
        panel.Children.Add(T(flow == Flow.Playback ? "No playback device has been seen yet." : "No microphone has been seen yet.", 12.5, Faint));
      }
      // Every row after the first gets a separator rule above it.
      for (var i = 0; i < rows.Count; i++) panel.Children.Add(Device(rows[i], i > 0));
      body.Add(Titled(flow == Flow.Playback ? "Playback devices" : "Recording devices", panel));
    }
    Content = Stack(14, body.ToArray());
  }

  private UIElement Device(DeviceView view, bool rule)
  {
    var row = view.Row;
    // Identity line: icon, config name, the same name Windows shows, state.
    var icon = Glyph(view.Glyph, 20, view.Connected ? Accent : Faint);
    icon.Width = 36;
    var nick = Input(250, row.Nick);
    nick.ToolTip = "Your own name for this device. Leave empty to use Windows' name.";
    // The name is saved only when focus leaves the field and the trimmed text differs, so typing
    // alone does not save each keystroke.
    nick.LostKeyboardFocus += (_, _) => { var text = nick.Text.Trim(); if (text != row.Nick) { row.Nick = text; E.SaveRow(row); } };
    // Checked in order: not connected, then default, then default for calls, then plain connected.
    var state = !view.Connected ? "Not connected" : view.IsDefault ? "Default" : view.IsCalls ? "Default for calls" : "Connected";
    var info = T($"{row.Name}   ·   {state}" + (view.Connected ? $"   ·   {view.Volume}%{(view.Muted ? ", muted" : "")}" : ""),
      12, view.IsDefault ? Accent : Dim);
    info.VerticalAlignment = VerticalAlignment.Center;
    info.Margin = new Thickness(12, 0, 0, 0);
    var move = new StackPanel { Orientation = Orientation.Horizontal };
    move.Children.Add(IconBtn(Icons.Up, "Move up", () => E.Move(row.Id, -1)));
    move.Children.Add(IconBtn(Icons.Down, "Move down", () => E.Move(row.Id, 1)));
    var head = new DockPanel();
    DockPanel.SetDock(move, Dock.Left);
    DockPanel.SetDock(icon, Dock.Left);
    DockPanel.SetDock(nick, Dock.Left);
    head.Children.Add(move);
    head.Children.Add(icon);
    head.Children.Add(nick);
    head.Children.Add(info);

    var iconPicker = new Picker(150);
    // Option values are indices into Icons.Choices; an icon key not in the list gives FindIndex
    // -1, which Math.Max turns into the first choice.
    iconPicker.SetOptions(Icons.Choices.Select((c, i) => (c.Label, (long)i)), Math.Max(0, Array.FindIndex(Icons.Choices, c => c.Key == row.Icon)));
    iconPicker.Picked += i => { row.Icon = Icons.Choices[(int)i].Key; E.SaveRow(row); };
    // A LockVolume of -1 means unlocked. The box then shows the current volume, kept at 0 or
    // above, and its edits apply only while the lock is on.
    var lockBox = Number(row.LockVolume >= 0 ? row.LockVolume : Math.Max(view.Volume, 0), 0, 100, v => { if (row.LockVolume >= 0) E.SetLock(row.Id, v); }, width: 56);
    // Ticking locks at the box's value; if the box does not parse, -1 is sent and the lock stays
    // off.
    var lockTick = Tick("Keep its volume at", row.LockVolume >= 0, on => E.SetLock(row.Id, on && int.TryParse(lockBox.Text, out var v) ? v : -1));
    lockTick.Margin = new Thickness(0, 0, 6, 0);
    lockTick.ToolTip = "Volume lock: if another program changes this device's volume, Fader puts it back.";
    var controls = new List<object>
    {
      Tick("Favourite", row.Favourite, on => { row.Favourite = on; E.SaveRow(row); }),
      Tick("Hidden", row.Hidden, on => { row.Hidden = on; E.SaveRow(row); }),
      "Icon", iconPicker, lockTick, lockBox, "%"
    };
    if (view.Connected)
    {
      // Playback devices get a test sound; recording devices start an input measurement and open
      // the flyout.
      controls.Add(row.Flow == Flow.Playback ? Btn("Test sound", () => E.TestSound(row.Id)) : Btn("Check level", () => { E.MeasureInput(row.Id, true); App.OpenFlyout(0); }));
    }
    else controls.Add(Btn("Forget", () => E.Forget(row.Id)));
    var line = Inline(controls.ToArray());
    line.Margin = new Thickness(88, 8, 0, 0);
    var stack = new StackPanel { Margin = new Thickness(0, rule ? 12 : 0, 0, 0) };
    if (rule) stack.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 0, 0, 12) });
    stack.Children.Add(head);
    stack.Children.Add(line);
    return stack;
  }
}
