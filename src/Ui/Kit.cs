using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fader.Core;

namespace Fader.Ui;

/// <summary>
/// Shared look and building blocks for the pages: the theme palette and the
/// small control factories every page is put together from.
/// </summary>
public static class Kit
{
    // ----- Theme ------------------------------------------------------------
    // Dark and light hex tables. Dark is the starting theme; light is picked
    // explicitly or follows the system. Colours live in the SolidColorBrush
    // fields below, which are updated in place, and also as application
    // resources under the same keys.

    public static readonly SolidColorBrush Bg = new(), Side = new(), Panel = new(), Panel2 = new(),
        Line = new(), Fg = new(), Dim = new(), Faint = new(), Accent = new(), Good = new(), Watch = new(),
        Urgent = new(), Bad = new(), Violet = new(), Blue = new(), Grey = new();

    /// <summary>
    /// Entries with a null brush exist only as application resources, for styles to look up; no
    /// static field mirrors them.
    /// </summary>
    static readonly (string Key, SolidColorBrush Brush, string Dark, string Light)[] Palette =
    {
        ("Bg", Bg, "#151312", "#F5F4F2"), ("Side", Side, "#1A1716", "#FCFBFA"),
        ("Panel", Panel, "#211D1B", "#FFFFFF"), ("Panel2", Panel2, "#2C2725", "#ECE9E6"),
        ("Line", Line, "#3A3330", "#DDD8D3"), ("Fg", Fg, "#F1ECE9", "#211C19"),
        ("Dim", Dim, "#A89D97", "#6B605A"), ("Faint", Faint, "#7A6F69", "#978C86"),
        ("Accent", Accent, "#F06AA8", "#C2337D"), ("Good", Good, "#3CCB7F", "#1A9A57"),
        ("Watch", Watch, "#F0B429", "#B37400"), ("Urgent", Urgent, "#FF8A4C", "#D4570F"),
        ("Bad", Bad, "#EF5B5B", "#D23F3F"), ("Violet", Violet, "#B69CFF", "#7A4FD0"),
        ("Blue", Blue, "#5AA9FF", "#1F6FD1"), ("Grey", Grey, "#6B8088", "#8A99A3"),
        ("OnAccent", null!, "#2B0A1B", "#FFFFFF"), ("AccentHover", null!, "#F78FBF", "#D6478F"),
        ("Selected", null!, "#33192A", "#FBE3EF"), ("Hover", null!, "#262120", "#EFECE9"),
        ("Input", null!, "#151312", "#FFFFFF"), ("Thumb", null!, "#453D39", "#CFC8C2"),
    };

    public static bool IsDark { get; private set; } = true;

    public static event Action? ThemeChanged;

    /// <summary>
    /// The static constructor runs before any member is used, so the fields hold dark colours from
    /// the first read.
    /// </summary>
    static Kit() => Apply(true);

    /// <summary>Swaps every colour. The brushes are updated in place (so things
    /// already holding them repaint) as well as re-bound as resources (so the
    /// new ones pick up the rest).</summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, brush, darkHex, lightHex) in Palette)
        {
            var c = (Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex);
            // Mutating the shared brush repaints everything already bound to it; this only works
            // because these fields are never frozen, unlike those made by B.
            if (brush != null) brush.Color = c;
            // A fresh frozen brush per key, so resource lookups also see the new colour. Skipped
            // before an Application exists, in which case only the fields change.
            if (Application.Current != null) Application.Current.Resources[key] = B(c);
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Only "dark" and "light" are fixed choices; any other string, such as an empty one, follows
    /// the system, and an unreadable system setting means dark.
    /// </summary>
    public static void ApplyTheme(string theme)
        => Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    static bool SystemIsLight()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-integer value counts as not light.
            return k?.GetValue("AppsUseLightTheme") is int v && v != 0;   // 1 = light, 0 = dark
        }
        catch { return false; }
    }

    /// <summary>Brushes are shared and never mutated, so freeze them once.</summary>
    public static SolidColorBrush B(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
    /// <summary>
    /// Returns a new frozen brush holding the colour as it is now, so it does not follow a later
    /// theme switch.
    /// </summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a)
    {
        var c = b.Color;
        return B(Color.FromArgb(a, c.R, c.G, c.B));
    }

    // Segoe MDL2 Assets glyphs, rendered as text.
    public static readonly FontFamily Symbols = new("Segoe MDL2 Assets");

    static readonly Dictionary<string, ImageSource?> AppIcons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The icon of the program at <paramref name="path"/>, cached per path,
    /// or a glyph when there is no path or no icon.</summary>
    public static FrameworkElement AppIcon(string path, double size = 20)
    {
        // A path that failed once is stored as null and never retried, so a program installed
        // later keeps its fallback glyph until restart. The cache ignores letter case, matching
        // Windows paths.
        if (path != "" && !AppIcons.TryGetValue(path, out var img))
        {
            try
            {
                using System.Drawing.Icon? i = System.Drawing.Icon.ExtractAssociatedIcon(path);
                img = i == null ? null : System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    i.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen so the cached image can be shared by every Image that shows this program.
                img?.Freeze();
            }
            catch { img = null; }
            // Written even when extraction failed, which guarantees the lookup on the next line
            // finds the key.
            AppIcons[path] = img;
        }
        if (path != "" && AppIcons[path] is { } icon)
        {
            var i = new Image { Source = icon, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);
            return i;
        }
        // An empty path gets one glyph and a path without a usable icon gets another; the width is
        // pinned to size so glyphs and real icons line up in lists.
        var g = Glyph(path == "" ? Icons.Volume : Icons.App, size * 0.8, Dim);
        g.Width = size;
        g.TextAlignment = TextAlignment.Center;
        return g;
    }

    // ----- Building blocks --------------------------------------------------

    public static Action<string> Navigate = null!;

    public static TextBlock T(string text, double size = 13, Brush? fg = null, bool bold = false, bool wrap = false, bool italic = false) => new()
    {
        Text = text, FontSize = size, Foreground = fg ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
    };

    public static Border Card(UIElement child, double pad = 16) => new()
    {
        Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child,
    };

    public static Border Titled(string title, UIElement body) => Titled(Caption(title), body);

    public static Border Titled(TextBlock caption, UIElement body)
    {
        var s = new StackPanel();
        s.Children.Add(caption);
        s.Children.Add(body);
        return Card(s);
    }

    /// <summary>Children stacked, separated by a gap.</summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            // The gap is added to the child's own top margin rather than replacing it, and only
            // from the second child on; children that are not FrameworkElements get no gap.
            if (i > 0 && kids[i] is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>A horizontal row of equal cards (the stat tiles).</summary>
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (int i = 0; i < kids.Length; i++)
        {
            // When weights are given there must be at least one per child, or indexing throws.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights?[i] ?? 1, GridUnitType.Star) });
            if (kids[i] is FrameworkElement fe)
                fe.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }
    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    /// <summary>Children in a line, in order (the headline chip row).</summary>
    public static StackPanel Inline(params object[] parts)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var p in parts)
        {
            // Anything that is not an element must be a string, or the cast throws.
            var e = p as FrameworkElement ?? T((string)p);
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(0, 0, 10, 0);
            s.Children.Add(e);
        }
        return s;
    }

    /// <summary>Two children, one pinned right (title on the left, the note on the right).</summary>
    public static DockPanel Bar(UIElement left, TextBlock? note, params UIElement[] right)
    {
        var d = new DockPanel { LastChildFill = true };
        // Right-docked children stack inward from the edge in insertion order, so reversing keeps
        // the caller's order left to right. The note goes in after them so it sits just left of
        // them.
        foreach (var r in right.Reverse())
        {
            if (r is FrameworkElement fe) { fe.Margin = new Thickness(10, 0, 0, 0); fe.VerticalAlignment = VerticalAlignment.Center; }
            DockPanel.SetDock(r, Dock.Right);
            d.Children.Add(r);
        }
        if (note != null)
        {
            note.VerticalAlignment = VerticalAlignment.Center;
            note.Margin = new Thickness(14, 0, 4, 0);
            note.TextAlignment = TextAlignment.Right;
            DockPanel.SetDock(note, Dock.Right);
            d.Children.Add(note);
        }
        // Added last so LastChildFill gives the left part the remaining width.
        d.Children.Add(left);
        return d;
    }

    /// <summary>Stat cards in a row, equally wide.</summary>
    public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => (UIElement)Card(s)).ToArray());

    /// <summary>A filled dot (a health mark or a flag).</summary>
    public static System.Windows.Shapes.Ellipse Dot(Brush fill, double size = 10) => new()
    {
        Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A row of segments, one per option; picking one reports its value.
    /// </summary>
    public static StackPanel Pills((string Text, int Value)[] options, int initial, Action<int> pick)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call keeps separate pill rows from unchecking each other, even
        // inside the same parent.
        string group = Guid.NewGuid().ToString();
        foreach (var (text, value) in options)
        {
            var rb = new RadioButton { Content = text, Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group, IsChecked = value == initial, Tag = value };
            rb.Checked += (_, _) => pick(value);
            s.Children.Add(rb);
        }
        return s;
    }

    /// <summary>Select the segment a freshly passed value feeds.</summary>
    public static void SetPill(StackPanel pills, int value)
    {
        foreach (var rb in pills.Children.OfType<RadioButton>())
            if (rb.Tag is int v && v == value) rb.IsChecked = true;
    }

    public static Button Btn(string text, Action click, bool ghost = false)
    {
        var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left };
        if (ghost) b.Style = (Style)Application.Current.FindResource("Ghost");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A single-line entry, left-aligned. A positive width fixes the width
    /// and pins the box left; otherwise it keeps its default layout.</summary>
    public static TextBox Input(double width = 0, string text = "")
    {
        var box = new TextBox { Text = text, TextAlignment = TextAlignment.Left };
        if (width > 0)
        {
            box.Width = width;
            box.HorizontalAlignment = HorizontalAlignment.Left;
        }
        return box;
    }

    /// <summary>A multi-line editor with the monospace face. Height is explicit
    /// rather than leftover.</summary>
    public static TextBox Multi(double height) => new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        Height = height,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12.5,
        TextAlignment = TextAlignment.Left,
        VerticalContentAlignment = VerticalAlignment.Top,
    };

    public static CheckBox Check(string text) => new()
    {
        Content = text, Foreground = Fg, FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 18, 0),
    };

    /// <summary>A titled input, with an optional hint under it.</summary>
    public static StackPanel Field(string label, UIElement control, string? hint = null)
    {
        var s = new StackPanel();
        var title = T(label, 12, Dim);
        title.Margin = new Thickness(0, 0, 0, 5);
        s.Children.Add(title);
        s.Children.Add(control);
        if (hint != null)
        {
            var note = T(hint, 11.5, Faint, wrap: true);
            note.Margin = new Thickness(0, 4, 0, 0);
            s.Children.Add(note);
        }
        return s;
    }

    /// <summary>
    /// Open a web address in the browser the user already has.
    /// </summary>
    public static void Open(string url)
    {
        // `UseShellExecute` hands the URL to Windows, which knows the browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    }

    /// <summary>A clickable bit of text — the accent colour, the pointer a hand.</summary>
    public static TextBlock Link(string text, Action click, double size = 12.5)
    {
        var t = T(text, size, Accent);
        t.Cursor = Cursors.Hand;
        t.MouseLeftButtonUp += (_, _) => click();
        return t;
    }

    /// <summary>A detail card: a title with a Close link, the body below it,
    /// edged in the accent colour.</summary>
    public static Border Detail(string title, Action close, params UIElement[] body)
    {
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var x = Link("Close", close, 12.5);
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        head.Children.Add(T(title, 16, bold: true));
        var s = new StackPanel();
        s.Children.Add(head);
        foreach (var b in body)
        {
            // The margin replaces, rather than adds to, any the child had; the first body item
            // gets none because only the header precedes it.
            if (b is FrameworkElement fe && s.Children.Count > 1) fe.Margin = new Thickness(0, 14, 0, 0);
            s.Children.Add(b);
        }
        var card = Card(s, 20);
        card.BorderBrush = Accent;
        return card;
    }

    // ----- Dialog commands --------------------------------------------------

    public static void Reveal(FrameworkElement card)
        => card.Dispatcher.BeginInvoke(new Action(card.BringIntoView), System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>Label/value rows in two columns, the label dimmed. Rows without
    /// a value (empty or a dash) are left out.</summary>
    public static Table Facts(IEnumerable<string[]> rows)
    {
        var t = new Table(("", 1, false), ("", 3, false));
        // Rows with fewer than two cells, an empty value or a dash are dropped before display.
        t.SetRows(rows.Where(r => r.Length > 1 && !string.IsNullOrEmpty(r[1]) && r[1] != "–").ToList(),
                  (_, c) => c == 0 ? Dim : Fg, "Nothing to show yet.", null, true);
        return t;
    }

    /// <summary>A Segoe glyph, centred — the kind every icon button wears.</summary>
    public static TextBlock Glyph(string glyph, double size = 16, Brush? fg = null) => new()
    {
        Text = glyph, FontFamily = Symbols, FontSize = size, Foreground = fg ?? Fg,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>A flat button carrying a glyph, lit on hover.
    /// <paramref name="size"/> is the button's width and height; the glyph is half that.</summary>
    public static Border IconBtn(string glyph, string tip, Action click, Brush? fg = null, double size = 30)
    {
        var b = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = tip, Child = Glyph(glyph, size * 0.5, fg ?? Dim),
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.MouseEnter += (_, _) => b.Background = Panel2;
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        // Marked handled so a click on the button does not also reach a clickable parent.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    public static Border MuteBtn(bool mic, bool muted, Action click)
    {
        var g = new Grid();
        // With an empty glyph the button is built through IconBtn and its content replaced by this
        // grid.
        g.Children.Add(Glyph(mic ? Icons.Mic : muted ? Icons.Mute : Icons.Volume, 15, muted ? Bad : Dim));
        if (mic && muted)
            g.Children.Add(new System.Windows.Shapes.Line { X1 = 7, Y1 = 7, X2 = 23, Y2 = 23, Stroke = Bad, StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        var btn = IconBtn("", muted ? "Unmute" : "Mute", click);
        btn.Child = g;
        return btn;
    }

    /// <summary>Ask where to put a file, suggesting the name plus today's date.</summary>
    public static string? AskSave(string name, string ext, string kind)
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.{ext}",
            Filter = $"{kind} (*.{ext})|*.{ext}",
            DefaultExt = "." + ext,
        };
        // Cancel or close yields null; callers treat that as doing nothing.
        return d.ShowDialog() != true ? null : d.FileName;
    }

    /// <summary>The same dialog for getting a file in.</summary>
    public static string? AskOpen(string kind, string ext)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{kind} (*.{ext})|*.{ext}|All files|*.*",
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>
    /// The rule every page follows: ask, write, then report what happened —
    /// and make a refusal look different from a success without reading it.
    /// </summary>
    public static void Save(TextBlock note, string name, string ext, string kind, Func<string, string> write)
    {
        // A cancelled dialog leaves the note untouched.
        if (AskSave(name, ext, kind) is not { } path) return;
        // The text the writer returns becomes the success message; any exception it throws is
        // shown in the problem colour instead.
        try { Say(note, write(path)); }
        catch (Exception ex) { Say(note, "Could not save: " + ex.Message, problem: true); }
    }

    /// <summary>Put a message in a note, coloured as a success or a problem.</summary>
    public static void Say(TextBlock note, string text, bool problem = false)
    {
        note.Foreground = problem ? Bad : Good;
        note.Text = text;
    }

    /// <summary>
    /// A whole-number entry, clamped to its range and reported when focus
    /// leaves it or Enter is pressed.
    /// </summary>
    public static TextBox Number(int value, int min, int max, Action<int> changed, double width = 56)
    {
        var box = Input(width, value.ToString());
        void Commit()
        {
            // Only surrounding spaces and trailing percent signs are stripped before parsing, so
            // "40%" commits 40; any other non-digit text fails the parse.
            if (int.TryParse(box.Text.Trim().TrimEnd('%'), out var n))
            {
                // Out-of-range entries are pulled to the nearest bound and written back, so with
                // min 0 and max 100 typing 250 shows and reports 100.
                n = Math.Clamp(n, min, max);
                box.Text = n.ToString();
                changed(n);
            }
            else box.Text = value.ToString();   // something that is not a number puts the starting value back
        }
        // Both triggers run Commit, so pressing Enter and then leaving the box reports the same
        // value twice; callers must tolerate repeats.
        box.LostKeyboardFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        return box;
    }

}
