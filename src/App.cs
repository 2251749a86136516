using System.Windows;
using System.Windows.Threading;
using Fader.Audio;
using Fader.Core;
using Fader.Ui;
using Microsoft.Win32;

namespace Fader;

/// <summary>
/// Creates the parts and joins them: the engine, the window, the flyout, the tray icon, the
/// hotkeys and the process watch. The pages reach them through these statics.
/// </summary>
public sealed class App : Application
{
    /// <summary>Null until startup has made it; pages built later can rely on it.</summary>
    public static Engine? Engine { get; private set; }
    public static Db Data { get; private set; } = null!;
    public static Settings Cfg => Data.Settings;
    /// <summary>Null until startup has made it, so a page can ask before any key is registered.</summary>
    public static Hotkeys? Keys { get; private set; }
    public static MainWindow Window { get; private set; } = null!;
    /// <summary>Whether the licence lets Fader run; the gate alone sets it.</summary>
    public static bool Allowed { get; private set; }

    /// <summary>Started with --tray, as Autostart registers it: no window unless the licence is locked.</summary>
    public bool Tray { get; init; }

    static IAudioSystem? _audio;
    static Flyout _flyout = null!;
    static System.Windows.Forms.NotifyIcon? _tray;
    static ProcessWatch? _watch;
    static DispatcherTimer _ptt = null!, _edge = null!, _minute = null!;
    /// <summary>False until the gate has run once, so a start that is already locked still releases old mutes.</summary>
    static bool _gated;
    static long _hidAt;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked first, so a failure while starting is reported too.
        DispatcherUnhandledException += OnCrash;
        // A tray program: closing the window only hides it, and only Quit ends the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Fader;component/Ui/Styles.xaml") });

        Data = new Db();
        // Before any window is built, so Kit's brushes and resources hold the chosen theme.
        ThemeSetting();

        _audio = new WindowsAudio();
        // Audio events arrive on Windows' threads; the engine hands them to this one.
        var engine = new Engine(_audio, Data) { Post = job => Dispatcher.BeginInvoke(job) };
        Engine = engine;
        engine.Notified += n => { if (Cfg.ShowOsd) Osd.Show(n); };
        engine.Changed += _ => Refresh();
        engine.ConfigChanged += Refresh;
        // An app that plays sound without a window of its own is met through its session.
        engine.AppSeen += (_, pid) => _watch?.Track(pid);

        Keys = new Hotkeys();
        Keys.Pressed += OnKey;
        // Push to talk has no key-up hotkey, so the held key is watched until it is let go.
        _ptt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _ptt.Tick += (_, _) =>
        {
            if ((Native.GetAsyncKeyState(Cfg.Key("ptt").Key) & 0x8000) != 0) return;
            _ptt.Stop();
            Engine?.PttUp();
        };

        // Asked live, since routing an app on the Apps page changes what is watched too.
        _watch = new ProcessWatch { Wanted = exe => engine.WatchedApps().Contains(exe) };
        _watch.Started += (exe, pid) => engine.OnAppStarted(exe, pid);
        _watch.Closed += engine.OnAppClosed;
        _edge = new DispatcherTimer();
        _edge.Tick += (_, _) => { _edge.Stop(); Engine?.CheckTime(); Arm(); };

        // After the engine, because the window's constructor asks App.Engine whether it runs.
        Window = new MainWindow();
        _flyout = new Flyout();
        _flyout.IsVisibleChanged += (_, _) => { if (!_flyout.IsVisible) _hidAt = Environment.TickCount64; };
        MakeTray();

        SystemEvents.SessionSwitch += OnSession;

        // MainWindow subscribed first, so on a change it redraws before the gate; the gate then
        // calls ApplyLicence again with the engine started or stopped.
        Licensing.Changed += Gate;
        // Changed is raised by an activation; a trial that runs out while Fader runs raises
        // nothing, so it is looked at again every minute.
        _minute = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _minute.Tick += (_, _) => Gate();
        _minute.Start();
        // Starting also scans the running apps, through RulesChanged.
        Gate();

        // Start with Windows is offered only to a copy that may run.
        if (Allowed) Autostart.FirstRun();
        // Locked, the window shows even from --tray, so the lock screen is seen.
        if (!Tray || !Allowed) ShowMain();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SystemEvents.SessionSwitch -= OnSession;
        Licensing.Changed -= Gate;
        _minute?.Stop();
        _edge?.Stop();
        _ptt?.Stop();
        // Stop unmutes what Fader muted; a failure there must not keep the tray icon behind.
        try { Engine?.Stop(); }
        catch (Exception ex) { Log.Write("Stopping: " + ex); }
        Keys?.Dispose();
        _watch?.Dispose();
        _tray?.Dispose();
        // Last, since Stop above still writes to the database and reads the devices.
        Data?.Dispose();
        _audio?.Dispose();
        // WPF has already closed its windows by now; closing the notice again may refuse.
        try { Osd.CloseAll(); } catch (InvalidOperationException) { }
        base.OnExit(e);
    }

    void MakeTray()
    {
        System.Drawing.Icon icon;
        using (var s = GetResourceStream(new Uri("pack://application:,,,/Fader;component/Assets/fader.ico")).Stream)
            // The small size picks the frame drawn for the tray rather than a scaled-down large one.
            icon = new System.Drawing.Icon(s, System.Windows.Forms.SystemInformation.SmallIconSize);

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Fader", null, (_, _) => ShowMain());
        // The Rules page tells the user to look for this item by name.
        menu.Items.Add("Put it back how it was", null, (_, _) => Engine?.Undo());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit());

        _tray = new System.Windows.Forms.NotifyIcon { Icon = icon, Text = Branding.Name, ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
            // Pressing the icon takes the focus from an open flyout, which hides it before the
            // click arrives; that click was meant to close it, not to open it again.
            if (Environment.TickCount64 - _hidAt < 400) return;
            _flyout.Toggle();
        };
    }

    /// <summary>Starts or stops everything the licence governs. Acts only when Allowed changes.</summary>
    static void Gate()
    {
        if (Engine is not { } engine) return;
        var full = Licensing.Full;
        if (!_gated || full != Allowed)
        {
            _gated = true;
            Allowed = full;
            if (full)
            {
                engine.Start();
                ApplyHotkeys();
                RulesChanged();
            }
            else
            {
                // Stop unmutes what Fader muted. A start that is already locked never ran the
                // engine, so the mutes left by the last run are released from the database.
                var released = engine.Running ? engine.Stop() : Core.Engine.Release(_audio!, Data);
                _ptt.Stop();
                ApplyHotkeys();
                RulesChanged();
                _flyout.Hide();
                Window.LockPage.Released = released.Count > 0 ? "Unmuted: " + string.Join(", ", released) : "";
            }
        }
        // Last, because it reads Engine.Running; every minute too, so the trial's days left stay current.
        Window.ApplyLicence();
    }

    static void OnKey(string action)
    {
        if (Engine is not { } engine) return;
        switch (action)
        {
            case "flyout": _flyout.Toggle(); break;
            case "ptt":
                engine.PttDown();
                _ptt.Start();
                break;
            default: engine.Do(action); break;
        }
    }

    static void OnSession(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is not (SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)) return;
        var locked = e.Reason == SessionSwitchReason.SessionLock;
        // Raised on a system thread; the engine lives on the window's.
        Current.Dispatcher.BeginInvoke(() => Engine?.OnLock(locked));
    }

    void OnCrash(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The report must not fail in turn, so the device lookup and the diagnosis are guarded.
        try
        {
            string? id = null;
            try { id = _audio?.DefaultId(Flow.Playback, Role.Default); } catch { }
            Log.Write("Crash: " + e.Exception + Environment.NewLine + PolicyConfig.Diagnose(Environment.ProcessId, id));
        }
        catch { Log.Write("Crash: " + e.Exception); }
    }

    public static void ApplyHotkeys()
    {
        if (Allowed && Engine is { } engine) Keys?.Apply(engine.Shortcuts());
        else Keys?.Clear();
    }

    /// <summary>Rules or routing changed: meet apps newly watched and wait for the next time edge.</summary>
    public static void RulesChanged()
    {
        if (!Allowed) { _edge.Stop(); return; }
        // Apps already running are met silently, as at start; they count as started before Fader.
        _watch?.ScanExisting();
        Arm();
    }

    /// <summary>Sets the timer for the next time a time rule starts or ends.</summary>
    static void Arm()
    {
        _edge.Stop();
        if (!Allowed || Engine is not { } engine || engine.NextEdge() is not { } next) return;
        // A second past the edge, so the check lands inside the new state rather than just before it.
        _edge.Interval = next - engine.Clock() + TimeSpan.FromSeconds(1);
        _edge.Start();
    }

    public static void ThemeSetting() => Kit.ApplyTheme(Cfg.Theme);

    public static void Refresh()
    {
        // The window redraws only a live page that is showing, the flyout only while it is open.
        Window?.Refresh();
        _flyout?.Refresh();
    }

    /// <summary>The window or the flyout was hidden.</summary>
    public static void Idle()
    {
        Engine?.Flush();
        // Only in the tray is nothing on screen, and the memory the user reads is Fader's own.
        if (Window?.IsVisible != true && _flyout?.IsVisible != true) Native.TrimMemory();
    }

    public static void ShowMain(string? page = null)
    {
        Window.Show();
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Activate();
        if (page != null) Window.Go(page);
    }

    public static void OpenFlyout(int tab) => _flyout.Open(tab);

    /// <summary>The installer is running and waits for Fader to go; quitting the usual way unmutes first.</summary>
    public static void QuitForUpdate() => Quit();

    static void Quit()
    {
        // Without it the window's Closing would cancel and only hide.
        Window.Quitting = true;
        Current.Shutdown();
    }
}
