/*
 * Shows a tray flyout that lists audio devices, per-app audio or profiles and microphone controls,
 * depending on the selected tab. Rebuild empties the body and the two bar maps, then refills them
 * from the engine for the current tab; Open, tab clicks and Refresh all lead to it. While the
 * window is visible, a background timer reads peak levels from the engine and feeds them into the
 * LevelBar registered under each device id or app key. Refresh merges bursts of calls into one
 * deferred rebuild and skips it while a slider is being dragged. Hiding the window stops the timer
 * and calls App.Idle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fader.Core;
using Fader.Audio;

namespace Fader.Ui;

/// <summary>
/// The little window from the tray icon, like Windows' own volume flyout. It hides when it loses
/// focus, unless it is pinned.
/// </summary>
public sealed class Flyout : Window
{
    /// <summary>
    /// Holds the rows of the current tab; every Rebuild empties it first.
    /// </summary>
    private readonly StackPanel _body = new();
    private readonly StackPanel _tabs;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Ticks about every 33 ms, roughly 30 meter updates a second, at Background priority so input
    /// and layout go first; it is started and stopped by visibility changes.
    /// </summary>
    private readonly DispatcherTimer _meter = new(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Maps a peak key to the bar that shows it: the device id for device rows, "app:" plus the exe
    /// for app rows. The row builders fill it and Rebuild clears it, so it always matches the rows
    /// on screen.
    /// </summary>
    private readonly Dictionary<string, LevelBar> _bars = new();
    /// <summary>
    /// For app bars, lists the session keys whose peaks are combined; a bar key missing here is
    /// looked up directly in the peak table.
    /// </summary>
    private readonly Dictionary<string, List<string>> _appKeys = new();
    /// <summary>
    /// Selected tab: 0 is Devices, 1 is Apps, and any other value falls through to Profiles.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Set while a deferred rebuild is posted, so repeated Refresh calls queue only one.
    /// </summary>
    private bool _rebuildQueued;

    /// <summary>Keeps the flyout open when it loses focus.</summary>
    public bool Pinned { get; set; }

    /// <summary>
    /// The card Border assigned to Content in the constructor.
    /// </summary>
    public FrameworkElement Root => (FrameworkElement)Content;
    public bool MeterRunning => _meter.IsEnabled;

    public Flyout()
    {
        // A borderless, transparent window lets only the rounded card and its shadow show; WPF
        // requires WindowStyle.None for AllowsTransparency.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Title = Branding.Name;
        Width = 404;
        // The width is fixed and the height follows the content, so Place must rerun whenever the
        // rows change.
        SizeToContent = SizeToContent.Height;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // A pill click sets the tab and rebuilds at once, without the drag check Refresh makes.
        _tabs = Kit.Pills(new[] { ("Devices", 0), ("Apps", 1), ("Profiles", 2) }, 0, t => { _tab = t; Rebuild(); });

        var open = Kit.IconBtn(Icons.Settings, "Open Fader", () => { Hide(); App.ShowMain(); });

        var head = new DockPanel { Margin = new Thickness(16, 14, 10, 10) };
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        head.Children.Add(_tabs);

        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _body,
            Padding = new Thickness(16, 0, 10, 14)
        };

        // The header is docked to the top, and the scroll viewer, added last, fills the remaining
        // space.
        var stack = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        stack.Children.Add(head);
        stack.Children.Add(_scroll);

        // The 12 px margin leaves room inside the transparent window for the drop shadow.
        var card = new Border
        {
            Background = Kit.Side,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(12),
            Child = stack,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .35 }
        };
        Content = card;

        _meter.Tick += (_, _) => Meter();
        // Losing focus closes the flyout unless Pinned is set.
        Deactivated += (_, _) => { if (!Pinned) Hide(); };
        IsVisibleChanged += (_, _) => {
            // The meter runs only while the window is shown; hiding also stops it and calls
            // App.Idle.
            if (IsVisible) _meter.Start(); else { _meter.Stop(); App.Idle(); }
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };
        // Re-anchors after every size change, such as a rebuild that adds or removes rows, so the
        // window stays in the bottom-right corner.
        SizeChanged += (_, _) => Place();
    }

    private void Place()
    {
        var wa = SystemParameters.WorkArea;
        // Caps the scroll area at the work-area height minus 110 for header and margins, but never
        // below 200; a 1040 px work area gives 930.
        _scroll.MaxHeight = Math.Max(200, wa.Height - 110);
        // Aligns the window's right and bottom edges with the work area; the card's own margin
        // keeps it off the screen edge.
        Left = wa.Right - Width;
        Top = wa.Bottom - ActualHeight;
    }

    public void Open(int? tab = null)
    {
        // Does nothing when the app is not allowed or no engine exists.
        if (!App.Allowed || App.Engine is null) return;
        // A given tab also moves the pill highlight; without one, the last chosen tab is kept.
        if (tab is { } t) { _tab = t; Kit.SetPill(_tabs, t); }
        Rebuild();
        Show();
        Place(); // the height is known only once the window has measured its content
        Activate();
    }

    public void Toggle()
    {
        if (IsVisible) Hide();
        else Open();
    }

    /// <summary>Follow the engine only while the flyout is open, and never while the user holds a slider.</summary>
    public void Refresh()
    {
        // Ignored while hidden, since Open rebuilds anyway, and while a rebuild is already posted.
        if (!IsVisible || _rebuildQueued) return;
        _rebuildQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before the drag check, so a skipped refresh does not block later
            // ones; the skipped one is not retried until Refresh is called again.
            _rebuildQueued = false;
            // A rebuild during a drag would replace the bar under the pointer.
            if (_bars.Values.Any(b => b.Dragging)) return;
            Rebuild();
        }), DispatcherPriority.Background);
    }

    private void Meter()
    {
        var engine = App.Engine;
        // Nothing to do when the engine is stopped or no bars exist, as on the Profiles tab.
        if (engine is null || !engine.Running || _bars.Count == 0) return;
        var peaks = engine.Audio.Peaks();
        foreach (var (key, bar) in _bars)
        {
            // App bars use their session list; device bars read their own id from the peak table,
            // and missing keys give 0.
            if (_appKeys.TryGetValue(key, out var sessions))
            {
                float pk = 0;
                // An app shows its loudest session; sessions at 0.2 and 0.7 give 0.7.
                foreach (var s in sessions) pk = Math.Max(pk, peaks.GetValueOrDefault(s));
                bar.Peak = pk;
            }
            else bar.Peak = peaks.GetValueOrDefault(key);
        }
    }

    public void Rebuild()
    {
        // Everything is cleared before the engine check, so a stopped engine leaves an empty body
        // and no stale bars for Meter.
        _body.Children.Clear();
        _bars.Clear();
        _appKeys.Clear();
        if (!App.Allowed || App.Engine is not { Running: true } engine) return;
        switch (_tab)
        {
            case 0: Devices(engine); break;
            case 1: Apps(engine); break;
            default: Profiles(engine); break;
        }
    }

    private static TextBlock Heading(string text, double top = 6)
    {
        var t = Kit.Caption(text);
        t.Margin = new Thickness(0, top, 0, 6);
        return t;
    }

    private void Devices(Engine engine)
    {
        if (!engine.Audio.Policy.CanSetDefault)
            _body.Children.Add(Warning("Switching the default device is not available on this PC. Volumes, mute and meters work.", engine.Audio.Policy.DefaultNote));
        // One section per Flow value in declaration order; the Playback heading has no top gap,
        // the other gets 12.
        foreach (var flow in Enum.GetValues<Flow>())
        {
            _body.Children.Add(Heading(flow == Flow.Playback ? "Playback" : "Recording", flow == Flow.Playback ? 0 : 12));
            var list = engine.DeviceList(flow);
            // An empty device list shows a notice and moves on to the next flow.
            if (list.Count == 0) { _body.Children.Add(Kit.T(flow == Flow.Playback ? "No playback device is connected." : "No microphone is connected.", 12.5, Kit.Faint)); continue; }
            foreach (var d in list) _body.Children.Add(DeviceRow(engine, d));
        }
    }

    private static Border Warning(string text, string tip) => new()
    {
        Background = Kit.Alpha(Kit.Watch, 28), CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 6, 8),
        Child = Kit.T(text, 12, Kit.Watch, italic: true), ToolTip = tip
    };

    /// <summary>A device row: play test, mute, and vol. The name makes it the default.</summary>
    private UIElement DeviceRow(Engine engine, DeviceView d)
    {
        // Recording rows get a microphone check; playback rows get a test sound.
        bool input = d.Row.Flow == Flow.Recording;
        var glyph = Kit.Glyph(d.Glyph, 18, d.IsDefault ? Kit.Accent : Kit.Dim);
        glyph.Width = 30;

        var name = Kit.T(d.Name, 13.5, d.IsDefault ? Kit.Accent : Kit.Fg, bold: d.IsDefault);
        name.VerticalAlignment = VerticalAlignment.Center;

        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        if (engine.Cfg.SplitCalls)   // only with the app-calls switch on
            tools.Children.Add(Kit.IconBtn(Icons.Phone, d.IsCalls ? "Used for calls" : "Use for calls",
                () => engine.SwitchTo(d.Row.Id, Role.Calls, announce: true),
                d.IsCalls ? Kit.Accent : Kit.Faint, size: 30));
        // A negative LockVolume means no lock; otherwise a lock icon shows the level and opens the
        // main window's Devices page.
        if (d.Row.LockVolume >= 0)
            tools.Children.Add(Kit.IconBtn(Icons.Lock, $"Volume locked at {d.Row.LockVolume}%", () => App.ShowMain("Devices"), Kit.Watch, size: 30));
        tools.Children.Add(input
            ? Kit.IconBtn(Icons.Play, "Check this microphone: its meter is measured for 12 seconds. Nothing is recorded.", () => engine.MeasureInput(d.Row.Id, true), size: 30)
            : Kit.IconBtn(Icons.Play, "Play a test sound", () => engine.TestSound(d.Row.Id), size: 30));
        // The toggle uses the mute state captured when the row was built; Refresh rebuilds the row
        // so the next click sees the new state.
        tools.Children.Add(Kit.MuteBtn(input, d.Muted, () => { engine.SetDeviceMute(d.Row.Id, !d.Muted); Refresh(); }));

        // Click the device to make it the default.
        var btn = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.Hand,
            ToolTip = d.IsDefault ? "The default device" : "Click to make this the default" };
        // Glyph and tools are added before the name so the name, as the last child, fills the
        // middle.
        DockPanel.SetDock(glyph, Dock.Left);
        DockPanel.SetDock(tools, Dock.Right);
        btn.Children.Add(glyph);
        btn.Children.Add(tools);
        // The default device gets its name in a horizontal row with a check mark right after it.
        if (d.IsDefault)
        {
            // A check mark after the name.
            var check = Kit.Glyph(Icons.Check, 11, Kit.Accent);
            check.Margin = new Thickness(6, 1, 0, 0);
            DockPanel.SetDock(check, Dock.Right);
            check.HorizontalAlignment = HorizontalAlignment.Left;
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(name);
            nameRow.Children.Add(check);
            btn.Children.Add(nameRow);
        }
        else btn.Children.Add(name);
        // Clicking the device that is already the default does nothing.
        btn.MouseLeftButtonUp += (_, _) => { if (!d.IsDefault) engine.SwitchTo(d.Row.Id, announce: true); };

        var percent = Kit.T(d.Volume.ToString(), 12.5, Kit.Dim);
        percent.Width = 30;
        percent.TextAlignment = TextAlignment.Right;
        percent.VerticalAlignment = VerticalAlignment.Top;
        percent.Margin = new Thickness(0, 1, 6, 0);
        // Volumes run 0 to 100 and the bar runs 0 to 1; Moved maps back with rounding, so 0.456
        // becomes 46.
        var bar = new LevelBar { Value = d.Volume / 100.0, Muted = d.Muted, Margin = new Thickness(22, 0, 0, 0) };
        bar.Moved += v => {
            percent.Text = ((int)Math.Round(v * 100)).ToString();
            // No Refresh here, so the row and the bar being dragged stay in place.
            engine.SetDeviceVolume(d.Row.Id, (int)Math.Round(v * 100));
        };
        // Keyed by device id so Meter reads the device peak directly.
        _bars[d.Row.Id] = bar;

        var r = new DockPanel();
        DockPanel.SetDock(percent, Dock.Right);
        r.Children.Add(percent);
        r.Children.Add(bar);

        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
        stack.Children.Add(btn);
        stack.Children.Add(r);
        return stack;
    }

    private void Apps(Engine engine)
    {
        var apps = engine.Apps();
        if (apps.Count == 0)
        {
            _body.Children.Add(Kit.T("No app is making sound right now. Apps appear here as soon as they play something.", 12.5, Kit.Faint, italic: true));
            return;
        }
        var outputs = engine.DeviceList(Flow.Playback);
        // Without routing support, a warning is shown and no device pickers are added.
        bool routing = engine.Audio.Policy.CanRoute;
        if (!routing)
            _body.Children.Add(Warning("Sending an app to its own device is not available on this PC. App volumes and mute work.", engine.Audio.Policy.RouteNote));
        foreach (var a in apps)
        {
            var icon = Kit.AppIcon(a.Path);
            icon.Margin = new Thickness(4, 0, 8, 0);
            var name = Kit.T(a.Name, 13.5, a.Active ? Kit.Fg : Kit.Dim);
            name.VerticalAlignment = VerticalAlignment.Center;

            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            // The picker appears only when routing works, the app is not a system entry and at
            // least one output exists.
            if (routing && !a.System && outputs.Count > 0)
            {
                var pick = new Picker(140) { VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 3, 6, 3), ToolTip = "The device this app plays on" };
                // Option values are 0 for the default device and i + 1 for outputs[i]; FindIndex
                // returns -1 when a.Output matches no output, which selects 0. If a.Output equals
                // the second output's id, ignoring case, value 2 is selected.
                pick.SetOptions(outputs.Select((o, i) => (o.Name, (long)(i + 1))).Prepend(("Default device", 0L)),
                    outputs.FindIndex(o => o.Row.Id.Equals(a.Output, StringComparison.OrdinalIgnoreCase)) + 1);
                // Value 0 routes the app to null, the default; any other value maps back to
                // outputs[v - 1].
                pick.Picked += v => engine.Route(a.Exe, Flow.Playback, v == 0 ? null : outputs[(int)v - 1].Row.Id, true);
                tools.Children.Add(pick);
            }
            tools.Children.Add(Kit.MuteBtn(false, a.Muted, () => { engine.SetAppMute(a.Exe, !a.Muted); Refresh(); }));

            var head = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(tools, Dock.Right);
            head.Children.Add(icon);
            head.Children.Add(tools);
            head.Children.Add(name);

            var percent = Kit.T(a.Volume.ToString(), 12.5, Kit.Dim);
            percent.Width = 30;
            percent.TextAlignment = TextAlignment.Right;
            percent.Margin = new Thickness(0, 1, 6, 0);
            var bar = new LevelBar { Value = a.Volume / 100.0, Muted = a.Muted, Margin = new Thickness(22, 0, 0, 0) };
            bar.Moved += v => {
                percent.Text = ((int)Math.Round(v * 100)).ToString();
                engine.SetAppVolume(a.Exe, (int)Math.Round(v * 100));
            };
            // The "app:" prefix keeps app keys apart from device ids in the shared bar map.
            _bars["app:" + a.Exe] = bar;
            // Records the app's session keys so Meter can combine their peaks.
            _appKeys["app:" + a.Exe] = a.Sessions.Select(s => s.Key).ToList();

            var r = new DockPanel();
            DockPanel.SetDock(percent, Dock.Right);
            r.Children.Add(percent);
            r.Children.Add(bar);

            _body.Children.Add(new StackPanel { Margin = new Thickness(0, 2, 0, 6), Children = { head, r } });
        }
    }

    /// <summary>
    /// Builds a clickable card with a glyph, a title and an optional subtitle; hovering swaps the
    /// background and releasing the left button runs the action.
    /// </summary>
    private UIElement Choice(string glyph, string title, string sub, Action click, Brush? color = null)
    {
        var g = Kit.Glyph(glyph, 17, color ?? Kit.Accent);
        g.Width = 34;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.T(title, 13.5, null));
        // An empty subtitle adds no second line.
        if (sub != "") text.Children.Add(Kit.T(sub, 11.5, Kit.Faint));
        var row = new DockPanel();
        DockPanel.SetDock(g, Dock.Left);
        row.Children.Add(g);
        row.Children.Add(text);
        var card = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 9, 10, 9),
            Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand, Child = row
        };
        card.MouseEnter += (_, _) => card.Background = Kit.Panel2;
        card.MouseLeave += (_, _) => card.Background = Kit.Panel;
        card.MouseLeftButtonUp += (_, _) => click();
        return card;
    }

    private void Profiles(Engine engine)
    {
        // "Undo" is offered only while the engine can undo.
        if (engine.CanUndo)
            _body.Children.Add(Choice(Icons.Undo, "Put it back how it was", "Before: " + engine.UndoLabel,
                () => { engine.Undo(); Refresh(); }, Kit.Watch));

        _body.Children.Add(Heading("Profiles", 0));
        if (engine.Profiles.Count == 0)
            _body.Children.Add(Kit.T("No profiles yet. Open Fader to make one.", 12.5, Kit.Faint));
        foreach (var p in engine.Profiles)
        {
            // Profiles with no icon get the generic profile glyph.
            var g = p.Icon == "" ? Icons.Profile : Icons.For(p.Icon, 0, Flow.Playback);
            // The subtitle shows the profile's hotkey only when one is set.
            _body.Children.Add(Choice(g, p.Name, p.Key.Set ? Hotkeys.Text(p.Key) : "",
                () => { engine.Apply(p.Id, false, ""); Refresh(); }));
        }

        _body.Children.Add(Heading("Microphone", 10));
        // A null MicMuted means no microphone, so the section shows a notice and stops. Otherwise,
        // with push to talk on, the card switches it off and calls App.ApplyHotkeys so the hotkeys
        // follow the new setting; without it, the card toggles the mic and uses Kit.Bad when muted
        // and Kit.Good when on.
        if (engine.MicMuted is not { } m)
        {
            _body.Children.Add(Kit.T("No microphone is connected.", 12.5, Kit.Faint));
            return;
        }
        // With push to talk on, offer to switch it off instead of a mute toggle.
        if (engine.Cfg.PushToTalk)
            _body.Children.Add(Choice(Icons.Mic, "Push to talk is on",
                "Hold " + Hotkeys.Text(engine.Cfg.Key("ptt")) + " to speak. Click to switch it off.",
                () => { engine.SetPushToTalk(false); App.ApplyHotkeys(); Refresh(); }, Kit.Watch));
        else
            _body.Children.Add(Choice(Icons.Mic, m ? "Microphone is muted" : "Microphone is on",
                m ? "Click to unmute" : "Click to mute", () => { engine.ToggleMic(); Refresh(); },
                m ? Kit.Bad : Kit.Good));
    }
}
