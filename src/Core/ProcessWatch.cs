using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Interop;

namespace Fader.Core;

/// <summary>
/// Meets an application the moment its window appears, and says
/// when its last process has gone.
/// </summary>
public sealed class ProcessWatch : IDisposable
{
    private readonly HwndSource _source;
    private readonly int _message;

    /// <summary>A workspace wants this one met – nothing else is.</summary>
    public Func<string, bool> Wanted = _ => false;

    /// <summary>An application's first window, by its executable.
    /// Later windows of the same process are not announced.</summary>
    public event Action<string, int>? Started;
    public event Action<string>? Closed;

    private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Exe to live pids. An exe appears here only while at least one of its pids is tracked.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _pids = [];
    /// <summary>
    /// Each Process is kept so its Exited handler stays attached, and is disposed in Gone or
    /// Dispose.
    /// </summary>
    private readonly List<Process> _held = [];
    private bool _disposed;

    public ProcessWatch()
    {
        _source = new HwndSource(new HwndSourceParameters("Fader.Watch")
        { Width = 0, Height = 0, WindowStyle = unchecked((int)0x80000000), ExtendedWindowStyle = Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW });
        _message = Native.RegisterWindowMessage("SHELLHOOK");
        _source.AddHook(WndProc);
        Native.RegisterShellHookWindow(_source.Handle);
    }

    /// <summary>Meets whatever already has a visible window, without
    /// announcing it.</summary>
    public void ScanExisting()
    {
        var pids = new HashSet<int>();
        Native.EnumWindows((hwnd, _) =>
        {
            if (Native.IsWindowVisible(hwnd))
            {
                Native.GetWindowThreadProcessId(hwnd, out var pid);
                pids.Add(pid);
            }
            return true;
        }, 0);
        foreach (var pid in pids) Track(pid, announce: false);
    }

    /// <summary>Meets an application now. Watching requires it:
    /// without a handle on the process, its exit cannot be had.</summary>
    public void Track(int pid, bool announce = true)
    {
        if (_disposed || pid <= 0) return;
        var path = Native.ProcessPath(pid);
        if (path is null) return;
        var exe = Path.GetFileName(path).ToLowerInvariant();
        if (!Wanted(exe)) return;

        if (!_pids.TryGetValue(exe, out var set)) _pids[exe] = set = [];
        // A pid already tracked returns here, so a second window of the same process neither
        // subscribes twice nor announces again.
        if (!set.Add(pid)) return;

        Process? p = null;
        try
        {
            p = Process.GetProcessById(pid);
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => _dispatcher.BeginInvoke(() => Gone(exe, pid, p));
            _held.Add(p);
            // Checked after the handler is attached: a process that exits between lookup and
            // subscription is still seen gone exactly once.
            if (p.HasExited)
            {
                _dispatcher.BeginInvoke(() => Gone(exe, pid, p));
                return;
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The pid is dropped again on failure, so a vanished process is not counted as alive, and
            // a process that could not be watched (an elevated one) is let go.
            set.Remove(pid);
            p?.Dispose();
            return;
        }

        // Announced only for the exe's first live pid.
        if (set.Count == 1 && announce) Started?.Invoke(exe, pid);
    }

    private void Gone(string exe, int pid, Process p)
    {
        if (_disposed) return;
        _held.Remove(p);
        p.Dispose();
        // Closed fires only when the exe's last tracked pid goes.
        if (!_pids.TryGetValue(exe, out var set) || !set.Remove(pid) || set.Count > 0) return;

        // Single-instance apps exit when a second copy is launched:
        // the real instance lives on and says nothing. Before taking
        // the fader away, meet whoever is left.
        int[] others;
        try
        {
            // Other copies of the same exe are looked up by name and tracked silently. If one is
            // found, the exe stays open.
            others = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))
                .Select(q => { var id = q.Id; q.Dispose(); return id; }).ToArray();
        }
        catch { others = []; }
        // Track adds to the same set through _pids, which is why set.Count is checked again below.
        foreach (var other in others) Track(other, announce: false);
        if (set.Count > 0) return;

        _pids.Remove(exe);
        Closed?.Invoke(exe);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Native.DeregisterShellHookWindow(_source.Handle);
        foreach (var p in _held) p.Dispose();
        _held.Clear();
        _source.Dispose();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // lParam of HSHELL_WINDOWCREATED is the new window's handle.
        if (msg == _message && (int)wParam == Native.HSHELL_WINDOWCREATED)
        {
            Native.GetWindowThreadProcessId(lParam, out var pid);
            Track(pid);
        }
        return 0;
    }
}
