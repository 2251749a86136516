/*
 * Builds the app's WPF controls in code rather than templates, drawing their colours from Kit's
 * brushes. Stat, Picker and Table are display pieces whose content is replaced wholesale by Set,
 * SetOptions and SetRows. LevelBar draws its own slider and peak meter, reporting user changes
 * through Moved and redrawing when Kit raises ThemeChanged. Osd keeps one shared notice window
 * that every Show call fills in, places and re-times. HotkeyBox edits a caller's Hotkey in place
 * and calls back when done, while Autostart reads and writes a per-user Run registry value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fader.Core;

namespace Fader.Ui
{
    // Small telemetry tile: a label over a large number, with an optional line of context under it.
    public sealed class Stat : StackPanel
    {
        private readonly TextBlock _value;
        private readonly TextBlock _sub;

        /// <summary>
        /// The value line starts as a dash placeholder, and the context line stays collapsed until
        /// Set supplies text.
        /// </summary>
        public Stat(string label, double size = 24)
        {
            Children.Add(Kit.T(label, 12, Kit.Dim));
            Children.Add(_value = Kit.T("–", size, null, true));
            Children.Add(_sub = Kit.T("", 12, Kit.Dim, false, true));
            _sub.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A null colour resets the number to Kit.Fg, so a warning colour from one call does not
        /// carry into the next. A null or empty sub collapses the context line instead of leaving a
        /// blank gap.
        /// </summary>
        public void Set(string value, string? sub = null, Brush? color = null)
        {
            _value.Text = value;
            _value.Foreground = color ?? Kit.Fg;
            _sub.Text = sub ?? "";
            _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // A dropdown built from plain elements, so the popup can be themed too.
    public sealed class Picker : Border
    {
        /// <summary>
        /// Holds whatever Select was last given, even a value that matches no option.
        /// </summary>
        public long Value { get; private set; }
        /// <summary>
        /// Raised only by a click on an item, never by SetOptions or Select, so code that sets the
        /// value does not trigger its own handlers.
        /// </summary>
        public event Action<long>? Picked;
        private readonly TextBlock _text = Kit.T("", 13);
        /// <summary>
        /// StaysOpen false closes the list on any click outside it. AllowsTransparency lets the
        /// rounded corners of the popup border show.
        /// </summary>
        private readonly System.Windows.Controls.Primitives.Popup _popup = new() { StaysOpen = false, AllowsTransparency = true, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 4 };
        private readonly StackPanel _list = new();
        /// <summary>
        /// Kept so Select can map a value back to its label.
        /// </summary>
        private List<(string label, long value)> _options = new();

        public Picker(double width = 220)
        {
            Width = width;
            HorizontalAlignment = HorizontalAlignment.Left;
            Background = Kit.Panel;
            BorderBrush = Kit.Line;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(10, 6, 8, 6);
            Cursor = Cursors.Hand;
            var chev = new TextBlock { Text = Icons.Down, FontFamily = Kit.Symbols, FontSize = 10, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center };
            var body = new DockPanel();
            DockPanel.SetDock(chev, Dock.Right);
            body.Children.Add(chev);
            body.Children.Add(_text);
            Child = body;

            _popup.PlacementTarget = this;
            _popup.Child = new Border
            {
                Background = Kit.Panel,
                BorderBrush = Kit.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                MinWidth = width,
                Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list }
            };
            // A release anywhere on the border opens the list.
            MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
        }

        /// <summary>
        /// Replaces every item, and each item's handlers capture its own value.
        /// </summary>
        public void SetOptions(IEnumerable<(string label, long value)> options, long? select = null)
        {
            _options = options.ToList();
            _list.Children.Clear();
            foreach (var (label, value) in _options)
            {
                var item = new Border { Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, Child = Kit.T(label, 13) };
                item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
                item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
                // Closes the list and shows the choice before listeners run, so they see the new
                // Value.
                item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(value); Picked?.Invoke(value); };
                _list.Children.Add(item);
            }
            // With no explicit select the current Value is kept if the new options still contain
            // it. Otherwise the first option is chosen. For example, options (A,1),(B,2) with
            // Value 5 end up on 1. An empty list selects the default value 0.
            var want = select ?? Value;
            Select(_options.Any(o => o.value == want) ? want : _options.FirstOrDefault().value);
        }

        public void Select(long value)
        {
            Value = value;
            // For an unmatched value, FirstOrDefault yields a default tuple whose label is null,
            // so the text becomes empty.
            _text.Text = _options.FirstOrDefault(o => o.value == value).label ?? "";
        }
    }

    // A column-aligned list with an optional header row; columns can be right-aligned and rows clickable.
    public sealed class Table : Grid
    {
        /// <summary>
        /// Per column: header text, star weight for width, and whether cells align right.
        /// </summary>
        private readonly (string header, double weight, bool right)[] _cols;

        public Table(params (string header, double weight, bool right)[] cols)
        {
            _cols = cols;
            // Widths are proportional to weight. For example, weights 2 and 1 give two thirds and
            // one third of the width.
            foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.weight, GridUnitType.Star) });
            // Lays out the header and the empty message at once, so a new table is never blank.
            SetRows(Array.Empty<string[]>());
        }

        /// <summary>
        /// Rebuilds the whole grid on every call. Row 0 is always reserved for the header, and data
        /// row r goes to grid row r + 1. color receives (row, column) and may return null for the
        /// default brush.
        /// </summary>
        public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
        {
            Children.Clear();
            RowDefinitions.Clear();
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Headers are drawn only if some column has text. Otherwise row 0 stays empty and its
            // Auto height collapses it.
            if (_cols.Any(c => c.header != ""))
            {
                for (int i = 0; i < _cols.Length; i++) Add(Kit.T(_cols[i].header, 11.5, Kit.Dim, true), 0, i, 0, 8);
                // Left in row 0 and aligned to its bottom, so the rule underlines the headers.
                var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
                Grid.SetColumnSpan(rule, _cols.Length);
                Children.Add(rule);
            }
            // With no rows, one message spans every column in row 1 and nothing else is added.
            if (rows.Count == 0)
            {
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var e = Kit.T(empty, 12.5, Kit.Faint, false, true);
                e.Margin = new Thickness(0, 10, 0, 4);
                Grid.SetRow(e, 1);
                Grid.SetColumnSpan(e, _cols.Length);
                Children.Add(e);
                return;
            }
            for (int r = 0; r < rows.Count; r++)
            {
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (click != null)
                {
                    // A full-width hit target under the row, highlighted while hovered.
                    var hit = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = new Thickness(-6, 3, -6, -4), Cursor = Cursors.Hand };
                    // A C# for loop shares one variable across iterations, so each handler needs
                    // its own copy of the index.
                    int row = r;
                    hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                    hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                    hit.MouseLeftButtonUp += (_, _) => click(row);
                    Grid.SetRow(hit, r + 1);
                    Grid.SetColumnSpan(hit, _cols.Length);
                    Children.Add(hit);
                }
                // Extra cells beyond the column count are dropped, and short rows leave their
                // trailing columns empty.
                for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
                {
                    var cell = rows[r][c];
                    var brush = color != null ? color(r, c) : null;
                    // Without a colour, the first column uses the primary foreground and the rest
                    // are dimmed.
                    brush ??= c == 0 ? Kit.Fg : Kit.Dim;
                    var t = Kit.T(cell, 12.5, brush, false, wrap);
                    t.IsHitTestVisible = click == null;  // inside the row's own hit target
                    Add(t, r + 1, c, 7, 0);
                }
            }
        }

        private void Add(TextBlock t, int row, int col, double top, double bottom)
        {
            // Every column but the first gets an 8 px gap on its left. Headers pass 0/8 for top
            // and bottom spacing, and data rows pass 7/0.
            t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
            t.HorizontalAlignment = _cols[col].right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
            Children.Add(t);
        }
    }

    // Base for a tab's page.
    public abstract class PageBase : UserControl
    {
        public abstract string Title { get; }

        // Called every time the tab is raised.
        public virtual void Shown() { }
    }

    // A slider with a thumb and an optional peak meter under it, drawn rather than templated. Positions snap
    // to whole percent, the wheel steps by two percent, and a drag captures the mouse until release.
    public sealed class LevelBar : FrameworkElement
    {
        private double _value, _peak;
        private bool _muted;
        /// <summary>
        /// Horizontal inset at each end of the track, shared by input mapping and drawing.
        /// </summary>
        private const double Pad = 8;

        /// <summary>
        /// Raised only for pointer and wheel input, so assigning Value from code does not echo
        /// back.
        /// </summary>
        public event Action<double>? Moved;

        // True while the thumb is being dragged.
        public bool Dragging { get; private set; }

        // Whether the peak meter track is drawn under the slider.
        public bool ShowMeter { get; set; } = true;

        public double Value
        {
            get => _value;
            // Input is clamped to 0–1, and changes under 0.0001 are ignored to skip needless
            // redraws.
            set { value = Math.Clamp(value, 0, 1); if (Math.Abs(value - _value) > 0.0001) { _value = value; InvalidateVisual(); } }
        }

        public double Peak
        {
            get => _peak;
            // Peak meters attack instantly and release slowly: a spike stays on screen long enough to read,
            // and silence settles back to nothing rather than sticking at the last burst.
            set
            {
                // Each update can fall to no less than 82% of the previous peak. For example, from
                // 0.5 with a new reading of 0.1, the meter shows 0.41, then about 0.34.
                double p = Math.Max(Math.Clamp(value, 0, 1), _peak * 0.82);
                // Without this floor the geometric decay would never reach zero.
                if (p < 0.003) p = 0;
                if (Math.Abs(p - _peak) > 0.001) { _peak = p; InvalidateVisual(); }
            }
        }

        public bool Muted
        {
            get => _muted;
            set { if (_muted != value) { _muted = value; InvalidateVisual(); } }
        }

        public LevelBar()
        {
            // 24 px fits the track centred at y 9, the thumb of radius 7, and the meter at y
            // 20–22.
            Height = 24;
            MinWidth = 80;
            Cursor = Cursors.Hand;  // a slider, not text: the arrow is the wrong inheritance here
            Focusable = false;      // the wheel steers it regardless; focus was only drawing a box
            SnapsToDevicePixels = true;
            // The theme event is static, so the handler is removed on unload to stop it holding
            // the bar alive.
            Kit.ThemeChanged += InvalidateVisual;
            Unloaded += (_, _) => Kit.ThemeChanged -= InvalidateVisual;
        }

        // Maps the pointer to a value rounded to whole percent.
        private void SetFrom(MouseEventArgs e)
        {
            // At least 1 so a bar narrower than its padding cannot divide by zero.
            double w = Math.Max(1, ActualWidth - Pad * 2);
            double x = Math.Clamp((e.GetPosition(this).X - Pad) / w, 0, 1);
            // For example, with ActualWidth 216, w is 200. A pointer at x 109.3 maps to 0.5065 and
            // rounds to 0.51.
            x = Math.Round(x * 100) / 100;
            // Movement within the same percent does not fire Moved again.
            if (Math.Abs(x - _value) < 0.0001) return;
            Value = x;
            Moved?.Invoke(x);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Dragging = true;
            CaptureMouse();  // keeps receiving move/up outside the bar, so a drag near the edge cannot die
            // Applies the press point straight away, so a click jumps the thumb there.
            SetFrom(e);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Dragging) SetFrom(e);  // the pointer may wander above/below the thin bar mid-drag
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            Dragging = false;
            ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Each notch moves two percent whatever the delta size, rounded to whole percent and
            // then clamped. For example, 0.99 scrolled up gives 1.01, then 1.0.
            double v = Math.Clamp(Math.Round((_value + (e.Delta > 0 ? 0.02 : -0.02)) * 100) / 100, 0, 1);
            // At either end the value does not change, so no event fires.
            if (Math.Abs(v - _value) > 0.0001) { Value = v; Moved?.Invoke(v); }
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The same Pad as SetFrom, so the drawn thumb sits where SetFrom reads the pointer.
            double wdt = ActualWidth, w = Math.Max(1, wdt - Pad * 2), y = 9;
            // A FrameworkElement is hit-tested only where it draws, so a transparent fill makes
            // the whole area clickable.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, wdt, ActualHeight));
            var fill = _muted ? Kit.Faint : Kit.Accent;
            // The background track is 4 px tall and centred on y 9, with the filled part drawn
            // over it up to the value.
            dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(Pad, y - 2, w, 4), 2, 2);
            dc.DrawRoundedRectangle(fill, null, new Rect(Pad, y - 2, w * _value, 4), 2, 2);
            // The Panel-coloured outline separates the thumb from the filled track under it.
            dc.DrawEllipse(fill, new Pen(Kit.Panel, 2), new Point(Pad + w * _value, y), 7, 7);
            if (!ShowMeter) return;
            // The meter's empty track is drawn whenever the meter is enabled. The level fill is
            // added only when the peak is above zero.
            dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(Pad, 20, w, 2), 1, 1);
            if (_peak > 0)
                dc.DrawRoundedRectangle(_muted ? Kit.Faint : Kit.Good, null, new Rect(Pad, 20, w * _peak, 2), 1, 1);
        }
    }

    // A transient notice window, shown briefly without taking focus whenever something changed: glyph tile,
    // title, subtitle and an optional fill bar.
    public sealed class Osd : Window
    {
        /// <summary>
        /// One shared window, created lazily by Show and dropped by CloseAll.
        /// </summary>
        private static Osd? _one;
        private readonly System.Windows.Threading.DispatcherTimer _timer = new();
        private readonly TextBlock _glyph;
        private readonly TextBlock _title;
        private readonly TextBlock _sub;
        private readonly Border _tile;
        private readonly Border _bar;
        private readonly Border _barFill;

        /// <summary>
        /// Recorded on every Show, before the window is touched.
        /// </summary>
        public static Notice? Last { get; private set; }

        /// <summary>
        /// Private: instances exist only through Show.
        /// </summary>
        private Osd()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            Title = Branding.Name;

            _tile = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(10), Child = _glyph = Kit.Glyph("", 22), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            _barFill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Kit.Accent, HorizontalAlignment = HorizontalAlignment.Left };
            _bar = new Border { Height = 4, Width = 220, CornerRadius = new CornerRadius(2), Background = Kit.Panel2, Margin = new Thickness(0, 7, 0, 1), HorizontalAlignment = HorizontalAlignment.Left, Child = _barFill };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 200 };
            stack.Children.Add(_title = Kit.T("", 15, null, true));
            stack.Children.Add(_sub = Kit.T("", 12, Kit.Dim, false, true));
            _title.MaxWidth = 330;
            _sub.MaxWidth = 330;
            stack.Children.Add(_bar);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_tile);
            row.Children.Add(stack);
            Content = new Border
            {
                Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 20, 12), Margin = new Thickness(12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.35 },
                Child = row
            };

            // Hides rather than closes, so the same window can be shown again.
            _timer.Tick += (_, _) => { _timer.Stop(); Hide(); };
            // SizeToContent resizes the window as the text changes, so it is re-centred on each
            // resize.
            SizeChanged += (_, _) => Place();
        }

        // Bottom-centre of the work area, just above its lower edge.
        private void Place()
        {
            var area = SystemParameters.WorkArea;
            // For example, a work area 1920 wide and a window 400 wide give Left = area.Left +
            // 760.
            Left = area.Left + (area.Width - ActualWidth) / 2;
            Top = area.Bottom - ActualHeight - 56;
        }

        public static void Show(Notice n)
        {
            Last = n;
            var o = _one ??= new Osd();
            o._glyph.Text = n.Glyph;
            o._glyph.Foreground = n.Warn ? Kit.Bad : Kit.Accent;
            o._tile.Background = Kit.Alpha(n.Warn ? Kit.Bad : Kit.Accent, 36);
            o._title.Text = n.Title;
            o._sub.Text = n.Sub;
            // An empty subtitle takes no space.
            o._sub.Visibility = n.Sub == "" ? Visibility.Collapsed : Visibility.Visible;
            // A negative Level hides the bar. Otherwise Level is clamped to 0–100 and scaled to
            // 220 px, so 50 gives 110.
            o._bar.Visibility = n.Level >= 0 ? Visibility.Visible : Visibility.Collapsed;
            o._barFill.Width = 220 * Math.Clamp(n.Level, 0, 100) / 100.0;
            // Never activated and kept out of the task switcher.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(o).EnsureHandle();
            // OR-ed onto the existing extended style, so the bits WPF set stay.
            Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            // Show runs only when the window is not visible, so a repeat notice just updates the
            // open window.
            if (!o.IsVisible) o.Show();
            // Called here too, because SizeChanged does not fire when new text leaves the size
            // unchanged.
            o.Place();
            // Restarting the timer gives every notice its full time. Warnings and Auto notices
            // last 3.2 s, and others last 1.6 s.
            o._timer.Stop();
            o._timer.Interval = TimeSpan.FromSeconds(n.Warn || n.Auto ? 3.2 : 1.6);
            o._timer.Start();
        }

        /// <summary>
        /// A closed Window cannot be shown again, so the reference is cleared and the next Show
        /// builds a new one.
        /// </summary>
        public static void CloseAll() { _one?.Close(); _one = null; }
    }

    // A shortcut well: click, press the chord, and it is stored in the same gesture.
    public sealed class HotkeyBox : Button
    {
        /// <summary>
        /// The caller's Hotkey, edited in place, so changes are visible to whoever owns it.
        /// </summary>
        private readonly Hotkey _key;
        private readonly Action _changed;
        private bool _listening;

        public HotkeyBox(Hotkey key, Action changed)
        {
            _key = key;
            _changed = changed;
            // FindResource throws if no "Ghost" style is defined.
            Style = (Style)Application.Current.FindResource("Ghost");
            MinWidth = 170;
            HorizontalAlignment = HorizontalAlignment.Left;
            // App.Keys is cleared before listening begins. Stop then calls either the changed
            // callback or App.ApplyHotkeys.
            Click += (_, _) => { _listening = true; App.Keys?.Clear(); Content = "Press the new shortcut…"; Focus(); };
            // Clicking or tabbing away cancels the capture.
            LostKeyboardFocus += (_, _) => { if (_listening) Stop(false); };
            PreviewKeyDown += (_, e) =>
            {
                if (!_listening) return;
                e.Handled = true;
                // Chords with Alt arrive as Key.System, with the real key in SystemKey.
                var k = e.Key == Key.System ? e.SystemKey : e.Key;
                // A modifier pressed alone keeps listening until a real key arrives.
                if (k is Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
                // Escape cancels and leaves the stored chord unchanged.
                if (k == Key.Escape) { Stop(false); return; }
                if (k == Key.Back) { _key.Mods = _key.Key = 0; Stop(true); return; }  // Backspace clears it
                int mods = Hotkeys.Mods(Keyboard.Modifiers);
                // A held Windows key adds its own bit.
                if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods |= Native.MOD_WIN;
                // Without a modifier only the function keys F1–F24 are accepted.
                if (mods == 0 && (k < Key.F1 || k > Key.F24)) return;
                _key.Mods = mods;
                // Stored as a Win32 virtual-key code, not as a WPF Key.
                _key.Key = KeyInterop.VirtualKeyFromKey(k);
                Stop(true);
            };
            Render();
        }
        /// <summary>
        /// Always redraws the label. A change goes to the caller's callback, while a cancel
        /// re-applies hotkeys through App.
        /// </summary>
        private void Stop(bool changed)
        {
            _listening = false;
            Render();
            if (changed) _changed();
            else App.ApplyHotkeys();  // re-arm the hotkeys if the listen was abandoned
        }
        /// <summary>
        /// Shows the stored chord as text, which also ends the capture prompt.
        /// </summary>
        public void Render() => Content = Hotkeys.Text(_key);
    }

    public static class Autostart
    {
        /// <summary>
        /// The per-user Run key, under the current user's registry hive.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The path is quoted so spaces survive, and --tray is passed as an argument.
        /// </summary>
        private static string Command => "\"" + Environment.ProcessPath + "\" --tray";

        public static bool On()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                // True only when a string value named Fader exists. A missing key gives null and
                // so false.
                return key?.GetValue("Fader") is string;
            }
            catch { return false; }
        }

        public static void Set(bool on)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if missing.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                if (on) key.SetValue("Fader", Command, Microsoft.Win32.RegistryValueKind.String);
                else key.DeleteValue("Fader", false);
            }
            catch (Exception e) { Log.Write("Start with Windows: " + e.Message); }
        }

        // The first configured run turns start-with-Windows on once; after that the user's choice stands.
        public static void FirstRun()
        {
            // Skipped for Paths.Scratch runs and once the flag is set.
            if (Paths.Scratch || App.Cfg.AutostartAsked) return;
            // The flag is saved before the registry write, so a failed Set is not retried on later
            // runs.
            App.Cfg.AutostartAsked = true;
            App.Data.SaveSettings();
            Set(true);
        }
    }
}
