/*
 * Hosts either the real interface, a sidebar of pages beside a scrolling body, or the lock page,
 * and ApplyLicence chooses between them whenever the licence changes. Pages exist only while the
 * app may run and are discarded when it locks. Go and Show place a page in the scroll area and
 * call its Shown, and Refresh reloads the current live page through the dispatcher. Closing hides
 * the window unless Quitting is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fader.Core;
using Fader.Ui;
using Mint.Client;

namespace Fader;

public sealed class MainWindow : Window
{
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0)
    };
    readonly TextBlock _title = Kit.T("", 22, null, true, false);
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, true, false);
    readonly Grid _app;
    readonly LockScreen _lock;
    readonly StackPanel _navList = new();
    /// <summary>
    /// Used by TitleBar to match the native title bar to the app's theme.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    PageBase _current;
    string _currentKey = "Devices";
    /// <summary>
    /// Records whether the last ApplyLicence showed the real interface, so a return from the lock
    /// screen starts on Devices rather than the old page.
    /// </summary>
    bool _wasFull = true;
    bool _refreshQueued;

    /// <summary>
    /// While this is false, closing the window only hides it.
    /// </summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = Branding.Name;
        Width = 1180;
        Height = 820;
        MinWidth = 980;
        MinHeight = 600;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Built before ApplyLicence below, which may put it in the window straight away.
        _lock = new LockScreen(this);

        Kit.Navigate = Go;
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo(26));
        var name = Kit.T(Branding.Name, 19, null, true, false);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);

        _licence.Margin = new Thickness(22, 0, 14, 18);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(_licence, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(_licence);
        // Added last so it fills the space between the brand at the top and the licence label at
        // the bottom.
        side.Children.Add(_navList);

        var head = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        head.Children.Add(_title);
        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(head);
        body.Children.Add(_scroll);

        _app = new Grid { Background = Kit.Bg };
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        var divider = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        _app.Children.Add(side);
        _app.Children.Add(divider);
        Grid.SetColumn(body, 1);
        _app.Children.Add(body);
        Licensing.Changed += ApplyLicence;
        // Runs after the layout is built, so the first check can show either the interface or the
        // lock page.
        ApplyLicence();
        // The native handle exists only from SourceInitialized on; TitleBar also runs again
        // whenever the theme changes.
        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;
        Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;
            Hide();
            App.Idle();
        };
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Fader;component/Assets/fader.ico")); }
        catch { }
    }

    void BuildPages()
    {
        // Pages are built once per unlock; the lock branch of ApplyLicence clears them, so the
        // next unlock builds fresh ones. The sidebar follows the order of these calls.
        if (_pages.Count > 0) return;
        Add("Devices", Icons.Devices, new DevicesPage());
        Add("Apps", Icons.App, new AppsPage());
        Add("Profiles", Icons.Profile, new ProfilesPage());
        Add("Rules", Icons.Rules, new RulesPage());
        Add("Shortcuts", Icons.Keyboard, new ShortcutsPage());
        Add("Settings", Icons.Settings, new SettingsPage());
        Add("Licence", Icons.Key, new LicencePage());
    }

    /// <summary>The app's logo at the given size.</summary>
    public static UIElement Logo(double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Fader;component/Assets/logo.png"))
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    /// <summary>True while the window shows the licence screen rather than the real interface.</summary>
    public bool Locked => ReferenceEquals(Content, _lock);
    /// <summary>The lock page shown while the licence does not allow the app to run.</summary>
    public LockScreen LockPage => _lock;
    /// <summary>How many pages have been built; zero while the lock screen is showing, since the
    /// real interface is not built until the licence check passes.</summary>
    public int PageCount => _pages.Count;

    /// <summary>Swaps between the real interface and the lock page whenever the licence changes.</summary>
    public void ApplyLicence()
    {
        var status = Licensing.Status;
        // The interface needs both a licence that lets the app run and a running engine; with no
        // engine yet, the window stays locked.
        var full = Licensing.Full && App.Engine?.Running == true;
        _licence.Text = Licensing.ShortLabel(status);
        _licence.Foreground = status.State == LicenceState.Licensed ? Kit.Dim : Kit.Accent;

        if (full)
        {
            BuildPages();
            if (!ReferenceEquals(Content, _app))
            {
                Content = _app;
                // Content is switched first so that Go does not see the lock page and call back
                // into this method. A return from the lock screen, or a last page of Licence,
                // starts on Devices; otherwise the previous page is restored.
                Go(_currentKey == "Licence" || !_wasFull ? "Devices" : _currentKey);
            }
        }
        else if (!ReferenceEquals(Content, _lock))
        {
            // Windows opened from the pages would outlive them, so they are closed along with the pages.
            foreach (var open in OwnedWindows.OfType<Window>().ToList()) open.Close();
            _scroll.Content = null;
            _current = null;
            _pages.Clear();
            _nav.Clear();
            _navList.Children.Clear();
            Content = _lock;
        }
        // The lock page is rendered again on every call while locked, not only when it first
        // appears, so its text follows status changes.
        if (!full) _lock.Render();
        _wasFull = full;
    }

    public void Go(string key)
    {
        // A licence that has lapsed since the last check sends the window through ApplyLicence
        // instead of navigating; unknown keys are ignored.
        if (Locked || !Licensing.Full) { ApplyLicence(); return; }
        if (!_nav.TryGetValue(key, out var button)) return;
        // Checking the button keeps the sidebar in step when navigation comes from code rather
        // than a click.
        button.IsChecked = true;
        Show(key);
    }

    void Show(string key)
    {
        if (Locked || !Licensing.Full) { ApplyLicence(); return; }
        _currentKey = key;
        var page = _pages[key];
        _current = page;
        var wrap = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // A WPF element can have only one parent, so a page shown before is taken out of its old
        // wrapper first.
        if (page.Parent is Border old) old.Child = null;
        wrap.Child = page;
        _scroll.Content = wrap;
        _scroll.ScrollToTop();
        page.Shown();
        _title.Text = page.Title;
    }

    public void Refresh()
    {
        // Only the visible, unlocked live page is reloaded, and any number of calls made before
        // the dispatcher runs collapse into one.
        if (!IsVisible || Locked || _refreshQueued || _current is not LivePage) return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _refreshQueued = false;
            // Each condition is checked again when the queued work runs, since the window may have
            // hidden, locked or changed page in the meantime; a busy page is skipped.
            if (IsVisible && !Locked && _current is LivePage page && !page.Busy) page.Shown();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Writes every profile and rule, with device names and shortcuts, to one file.</summary>
    public string ExportAll(string file = null)
    {
        try
        {
            file ??= Kit.AskSave("fader-profiles", "json", Branding.Name + " export");
            // A cancelled save dialog gives an empty string rather than an error.
            if (file == null) return "";
            File.WriteAllText(file, App.Data.Export());
            var p = App.Data.Profiles().Count;
            var r = App.Data.Rules().Count;
            // For example, 1 profile and 3 rules give "Saved 1 profile and 3 rules, with device
            // names and shortcuts, to" the chosen path.
            return $"Saved {p} profile{(p == 1 ? "" : "s")} and {r} rule{(r == 1 ? "" : "s")}, with device names and shortcuts, to {file}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Could not save: " + ex.Message;
        }
    }

    void TitleBar()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the window has a handle there is nothing to style.
            if (hwnd == IntPtr.Zero) return;
            var dark = Kit.IsDark ? 1 : 0;
            // If the first attribute id is refused, the second is tried with the same value.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
        }
        catch { }
    }

    void Add(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        // All nav buttons share one group, so only one is checked at a time; the glyph is carried
        // in Tag for the Nav style.
        var rb = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        rb.Click += (_, _) => Show(key);
        _nav[key] = rb;
        _navList.Children.Add(rb);
    }
}
