using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Fader.Core;

/// <summary>
/// The desk's global hotkeys, owned by one message-only window –
/// register, hand the key over on WM_HOTKEY, give it back when the
/// window goes.
///
/// A key another program already holds refuses to register, and
/// that refusal is the whole of the "is this combination taken"
/// answer: there is no other honest way to ask Windows.
/// </summary>
public sealed class Hotkeys : IDisposable
{
    /// <summary>
    /// Created once and never replaced: every id in _ids was registered against this window's
    /// handle, so unregistering needs the same one.
    /// </summary>
    private readonly HwndSource _source;
    /// <summary>
    /// Id to action. Holds only keys Windows accepted; refused and clashing actions are never
    /// entered here.
    /// </summary>
    private readonly Dictionary<int, string> _ids = [];

    public event Action<string>? Pressed;
    public nint Handle => _source.Handle;
    public int Count => _ids.Count;
    public IReadOnlyCollection<string> Registered => _ids.Values;

    /// <summary>
    /// Actions whose key Windows refused – either taken by another
    /// program, or a clash within the desk itself. Refused, never
    /// forced.
    /// </summary>
    public HashSet<string> Refused { get; } = [];

    /// <summary>
    /// Pairs of actions set to the same key, in the order the
    /// clash was met. The earlier still holds its key; the later
    /// goes unbound rather than taking it back silently.
    /// </summary>
    public List<(string First, string Second)> Clashes { get; } = [];

    public Hotkeys()
    {
        // Parent -3 is HWND_MESSAGE, so the window is message-only: never shown, never in the
        // taskbar, yet still sent WM_HOTKEY.
        _source = new HwndSource(new HwndSourceParameters("Fader.Hotkeys")
        {
            ParentWindow = new nint(-3),
            Width = 0,
            Height = 0,
            WindowStyle = 0
        });
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Makes the registered keys exactly these, dropping the rest.
    /// Built fresh rather than edited: a key switched off is a key
    /// handed back to whoever wants it.
    /// </summary>
    public void Apply(IEnumerable<(string Action, int Mods, int Key, bool Repeat)> wanted)
    {
        // Every old key is handed back before any new one is asked for, so a key moving from one
        // action to another is not refused by this desk's own earlier registration.
        foreach (var id in _ids.Keys) Native.UnregisterHotKey(_source.Handle, id);
        _ids.Clear();
        Refused.Clear();
        Clashes.Clear();

        // Keyed on the pair: Ctrl+F1 and Alt+F1 are different keys, so both register.
        var taken = new Dictionary<(int, int), string>();
        // Ids restart at FirstId on each call. The old ones are all unregistered first, so reusing
        // them cannot collide.
        var next = FirstId;
        foreach (var (action, mods, key, repeat) in wanted)
        {
            // Key 0 means unbound. It is skipped before the clash check, so several unbound
            // actions never count as a clash.
            if (key == 0) continue;

            if (taken.TryGetValue((mods, key), out var owner))
            {
                // The same key twice, and Windows would otherwise
                // decide – hand it to whoever asked first.
                Clashes.Add((owner, action));
                continue;
            }
            // Claimed before RegisterHotKey is tried, so a key refused by Windows still makes a
            // later action with the same key a clash, not a second refusal.
            taken[(mods, key)] = action;

            var id = next++;
            // MOD_NOREPEAT unless repeat is asked for, so holding the key down fires once.
            // Example: Ctrl (0x0002) without repeat gives 0x4002.
            var flags = mods | (repeat ? 0 : Native.MOD_NOREPEAT);
            if (Native.RegisterHotKey(_source.Handle, id, flags, key)) _ids[id] = action;
            else Refused.Add(action);
        }
    }

    /// <summary>
    /// Apply with nothing wanted, which unregisters every key and empties Refused and Clashes.
    /// </summary>
    public void Clear() => Apply([]);

    public void Dispose()
    {
        // Keys go back before the window is destroyed, while its handle is still the one they were
        // registered against.
        Clear();
        _source.Dispose();
    }

    private nint WndProc(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // wParam carries the id given to RegisterHotKey. Ids not in _ids are left unhandled for
        // other hooks.
        if (msg == Native.WM_HOTKEY && _ids.TryGetValue((int)w, out var action))
        {
            handled = true;
            Pressed?.Invoke(action);
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 when the action holds no key, since ids start at FirstId and 0 is never issued.
    /// </summary>
    internal int IdOf(string action) =>
        _ids.FirstOrDefault(p => p.Value == action).Key;

    /// <summary>
    /// Ids are counted up from here on each Apply.
    /// </summary>
    private const int FirstId = 0x6D00;

    public static string Text(int mods, int key)
    {
        // Key 0 is how an unbound action reads.
        if (key == 0) return "None";

        // Modifiers are always written in the order Win, Ctrl, Alt, Shift, whatever order they
        // were pressed in. Example: Ctrl+Shift with VK 0x41 reads "Ctrl+Shift+A".
        var parts = new List<string>();
        if ((mods & Native.MOD_WIN) != 0) parts.Add("Win");
        if ((mods & Native.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & Native.MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & Native.MOD_SHIFT) != 0) parts.Add("Shift");

        var k = KeyInterop.KeyFromVirtualKey(key);
        // D0..D9 would print as "D5". It is turned into "5", and Prior/Next into the names printed
        // on the keys.
        parts.Add(k is >= Key.D0 and <= Key.D9 ? ((int)k - (int)Key.D0).ToString()
            : k == Key.Prior ? "PageUp"
            : k == Key.Next ? "PageDown"
            : k.ToString());
        return string.Join("+", parts);
    }

    public static string Text(Hotkey k) => Text(k.Mods, k.Key);

    /// <summary>
    /// WPF's modifier, to the field RegisterHotKey expects – the
    /// same two sets of numbers, written apart on either side.
    /// </summary>
    public static int Mods(ModifierKeys m) =>
        ((m & ModifierKeys.Control) != 0 ? Native.MOD_CONTROL : 0)
        | ((m & ModifierKeys.Alt) != 0 ? Native.MOD_ALT : 0)
        | ((m & ModifierKeys.Shift) != 0 ? Native.MOD_SHIFT : 0)
        | ((m & ModifierKeys.Windows) != 0 ? Native.MOD_WIN : 0);
}

public static class Native
{
    public const int WM_HOTKEY = 0x0312;

    public const int MOD_ALT = 0x0001;
    public const int MOD_CONTROL = 0x0002;
    public const int MOD_SHIFT = 0x0004;
    public const int MOD_WIN = 0x0008;
    public const int MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hwnd, int id, int modifiers, int key);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    // What the desk needs beyond WPF's reach.

    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    public static readonly nint HWND_TOPMOST = new(-1);

    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern int GetWindowThreadProcessId(nint hwnd, out int pid);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, int flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    /// <summary>UWP apps live under ApplicationFrameHost: the host's
    /// path is true and useless. Its child window wears the real
    /// process, and that is the one a volume control must match.</summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint data);
    [DllImport("user32.dll")] public static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint data);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, nint data);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool RegisterShellHookWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool DeregisterShellHookWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int RegisterWindowMessage(string name);
    public const int HSHELL_WINDOWCREATED = 1;

    public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("kernel32.dll")] private static extern nint OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, int flags, System.Text.StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    /// <summary>
    /// The executable behind a process, as Windows names it. Full
    /// path, because the volume mixer answers in paths and exe
    /// names alone do not meet it.
    /// </summary>
    public static string? ProcessPath(int pid)
    {
        if (pid <= 0) return null;
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, which is enough for
        // QueryFullProcessImageName.
        var h = OpenProcess(0x1000, false, pid); // query-limited: no rights to grant
        if (h == 0) return null;
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            // size goes in as the buffer's capacity and comes back as the length written, so
            // ToString cuts at it.
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The app that holds the screen right now, or nothing.</summary>
    public static string? ForegroundExe()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0) return null;
        GetWindowThreadProcessId(hwnd, out var pid);

        var path = ProcessPath(pid);
        if (path is not null && Path.GetFileName(path).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
        {
            int inner = 0;
            EnumChildWindows(hwnd, (child, _) =>
            {
                GetWindowThreadProcessId(child, out var cpid);
                // The first child owned by another process is taken as the hosted app. With none
                // found, the host's own path stands.
                if (cpid != pid && cpid != 0) { inner = cpid; return false; }
                return true;
            }, 0);
            if (inner != 0) path = ProcessPath(inner) ?? path;
        }

        // Lower-cased file name only, the same shape as AppSession.Exe, so the two compare
        // directly.
        return path is null ? null : Path.GetFileName(path).ToLowerInvariant();
    }

    /// <summary>
    /// Gives the heap back to the OS so the figure the user reads
    /// is the app's, not the runtime's cache.
    /// </summary>
    public static void TrimMemory()
    {
        try
        {
            // A full compacting collection runs first, so the working set trimmed below is as
            // small as it can be.
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            // -1 for both sizes asks Windows to page out as much of the working set as it can.
            SetProcessWorkingSetSize(p.Handle, -1, -1);
        }
        catch { }
    }

    /// <summary>
    /// The full Windows build number – Environment gives only the
    /// major, minor and build, and the cumulative update after it
    /// is what support asks for. UBR sits beside CurrentBuild in
    /// the registry for exactly this.
    /// </summary>
    public static string WindowsBuild()
    {
        var v = Environment.OSVersion.Version;
        int ubr = 0;
        // Any registry failure leaves UBR at 0 rather than failing the whole answer.
        try { using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"); ubr = k?.GetValue("UBR") is int u ? u : 0; } catch { }
        return $"{v.Major}.{v.Minor}.{v.Build}.{ubr}";
    }
}
