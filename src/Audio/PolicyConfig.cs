using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Fader.Core;

namespace Fader.Audio;

/// <summary>
/// The two ways Fader asks Windows a question it does not answer by itself: which device a program opens,
/// and which device is the default. Both go through interfaces Microsoft does not document,
/// which is why every line in here is defensive.
///
/// Each is checked on its own and may be switched off on its own. A call that is present but refuses to
/// answer must say so: an official setting that quietly does nothing is worse than one that is switched off,
/// because it stops the app from sending the user to Windows' own pages.
///</summary>
public sealed partial class PolicyConfig : IDisposable
{
    // 1803's interface takes two arguments. Later builds move the interface to a new IID;
    // every cast requires an exact IID, so the right one has to be chosen.
    public const int FirstRoutingBuild = 17_134;
    public const int NewRoutingIidBuild = 21_390;

    /// <summary>
    /// This class name is passed as an HSTRING to RoGetActivationFactory, so the spelling must
    /// match exactly.
    /// </summary>
    private const string RoutingClass = "Windows.Media.Internal.AudioPolicyConfig";

    // Slots in the routing factory's vtable: IInspectable's 6, then the interface's own methods.
    private const int SlotSet = 6 + 19;  // SetPersistedDefaultAudioEndpoint
    private const int SlotGet = 6 + 20;  // GetPersistedDefaultAudioEndpoint
    private const int SlotClear = 6 + 21;

    // Device IDs arrive bare; the policy store keys its routes by the full interface path.
    private const string PathPrefix = @"\\?\SWD#MMDEVAPI#";
    private const string RenderSuffix = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";
    private const string CaptureSuffix = "#{2eef81be-33fa-4800-9670-1cd474972c3f}";

    /// <summary>
    /// Null whenever default switching is off. It is only ever used while CanSetDefault is true.
    /// </summary>
    private IPolicyConfig? _policy;
    /// <summary>
    /// A raw COM pointer owned by this instance. It is released in RouteOff or Dispose, and zero
    /// means routing is unavailable.
    /// </summary>
    private IntPtr _factory;

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string text, int length, out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern unsafe char* WindowsGetStringRawBuffer(IntPtr hstring, out int length);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public static bool RemoteSession => GetSystemMetrics(0x1000) != 0;

    /// <summary>
    /// Sets Refusal as a side effect, and that string is what the status shows.
    /// </summary>
    private string Refused(string what, int hr) =>
        Refusal = $"Windows refused to {what} (error 0x{hr:X8})." +
                  (RemoteSession
                      ? " This is a Remote Desktop session, and Windows refuses this for its Remote Audio device."
                      : " The device may have just been unplugged.");

    public bool CanSetDefault { get; private set; }
    public bool CanRoute { get; private set; }

    private static int Build => Environment.OSVersion.Version.Build;

    public string Refusal { get; private set; } = "";
    public string DefaultNote { get; private set; } = "";
    public string RouteNote { get; private set; } = "";

    /// <summary>The Windows build, as named in every note and log line.</summary>
    public string Windows { get; } = Native.WindowsBuild();

    public PolicyConfig(bool probeInChild = true)
    {
        OpenDefault();
        OpenRouting(probeInChild);
        Log.Write($"Audio policy on Windows {Windows}: default switching {(CanSetDefault ? "on" : "OFF")} ({DefaultNote}); app routing {(CanRoute ? "on" : "OFF")} ({RouteNote}).");
    }

    public PolicyStatus Status => new(CanSetDefault, DefaultNote, CanRoute, RouteNote, Windows, Refusal);

    private void DefaultOff(string why)
    {
        CanSetDefault = false;
        // Dropping the reference makes later SetDefaultEndpoint calls return false straight away.
        _policy = null;
        DefaultNote = why + " Switching the default device is switched off; everything else works. Change the default in Windows' sound settings.";
        Log.Write("Default switching OFF: " + why);
    }

    /// <summary>Makes a device the default for the given role.</summary>
    public bool SetDefaultEndpoint(string deviceId, Role role)
    {
        if (!CanSetDefault || _policy == null) return false;
        try
        {
            if (Force == "throw") throw new COMException("forced for testing", unchecked((int)0x80004002));
            int result = 0;
            // Calls use the communications role; everything else the console and multimedia roles.
            foreach (int one in role == Role.Calls ? new[] { 2 } : new[] { 0, 1 })
            {
                int hr = _policy.SetDefaultEndpoint(deviceId, one);
                if (hr < 0) result = hr;
            }
            // A success clears the previous refusal, so the Status tab does not keep showing an
            // old error.
            if (result >= 0) { Refusal = ""; return true; }
            Log.Write($"SetDefaultEndpoint refused for {deviceId}: 0x{result:X8}");
            Refused("make that device the default", result);
            // Only "not implemented" switches the feature off for good. Other refusals, such as a
            // device that was just unplugged, leave it on so the next attempt can work.
            if (result == unchecked((int)0x80004001))
                DefaultOff($"Windows {Windows} no longer implements the call that changes the default device (error 0x{result:X8}).");
            return false;
        }
        catch (Exception failure)
        {
            // Any exception, including the forced one, switches the feature off for the rest of
            // this instance.
            DefaultOff($"The call that changes the default device failed on Windows {Windows} ({failure.Message.TrimEnd('.')}).");
            return false;
        }
    }

    private void OpenRouting(bool probeInChild)
    {
        if (Force is "route" or "both") { RouteOff("The interface is missing (forced for testing)."); return; }
        if (Build < FirstRoutingBuild)
        {
            RouteOff($"Sending a program to its own device needs Windows 10 version 1803 or later; this is build {Build}.");
            return;
        }
        // The probe runs before this process touches the factory itself, so a call that would
        // crash takes down only the child.
        if (probeInChild && !ProbePassed(out string probe)) { RouteOff(probe); return; }

        int hr = Factory(out _factory);
        // The HRESULT check alone is not enough; a null factory pointer is also treated as
        // unavailable.
        if (hr < 0 || _factory == 0)
        {
            RouteOff($"Windows {Windows} does not offer the interface Fader uses to send a program to its own device (error 0x{hr:X8}).");
            return;
        }
        CanRoute = true;
        // The Status tab's sub-line for this switch.
        RouteNote = $"Available on this Windows build ({Windows}).";
    }

    // Switched off rather than retried: the cause goes to the log and the switch stays off.
    private void RouteOff(string why)
    {
        CanRoute = false;
        // The factory is released and zeroed here, so Dispose never releases it twice.
        if (_factory != 0) { Marshal.Release(_factory); _factory = 0; }
        RouteNote = why + " Per-app output and input devices are switched off; app volumes and everything else work.";
        Log.Write("App routing OFF: " + why);
    }

    // The routing class is an internal WinRT class; its factory is fetched through RoGetActivationFactory.
    private static readonly Guid RoutingIidOld = new("2a59116d-6c4f-45e0-a74f-707e3fef9258");
    private static readonly Guid RoutingIidNew = new("ab3d4648-e242-459f-b02f-541c70306324");

    /// <summary>
    /// Empty in normal use. Setting it to "throw", "route" or "both" forces the failure paths, and
    /// the value is passed on to the probe child.
    /// </summary>
    internal static string Force = "";

    private static int Factory(out IntPtr factory)
    {
        factory = 0;
        int hr = WindowsCreateString(RoutingClass, RoutingClass.Length, out IntPtr name);
        if (hr < 0) return hr;
        try
        {
            // The IID is picked by build number first. If that is refused, the other IID is tried
            // once. The first error is kept unless the fallback succeeds.
            Guid iid = Build >= NewRoutingIidBuild ? RoutingIidNew : RoutingIidOld;
            hr = RoGetActivationFactory(name, ref iid, out factory);
            if (hr < 0)
            {
                // Microsoft draws the line at 21390, but the other IID might also work.
                iid = Build >= NewRoutingIidBuild ? RoutingIidOld : RoutingIidNew;
                int second = RoGetActivationFactory(name, ref iid, out factory);
                if (second >= 0) hr = second;
            }
            return hr;
        }
        finally { WindowsDeleteString(name); }
    }

    /// <summary>
    /// Pack("abc", Playback) gives PathPrefix + "abc" + RenderSuffix.
    /// </summary>
    private static string Pack(string deviceId, Flow flow)
    {
        string suffix = flow == Flow.Playback ? RenderSuffix : CaptureSuffix;
        return PathPrefix + deviceId + suffix;
    }

    /// <summary>
    /// Unpack reverses Pack. It returns null for null or empty input, and a string without the
    /// prefix or suffix comes back unchanged.
    /// </summary>
    private static string? Unpack(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)) path = path[PathPrefix.Length..];
        foreach (string suffix in new[] { RenderSuffix, CaptureSuffix })
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                path = path[..^suffix.Length];
        return path;
    }

    /// <summary>
    /// Send a program (identified by its process ID) to a device, or clear that with null.
    /// </summary>
    public bool SetAppEndpoint(int pid, Flow flow, string? deviceId)
    {
        if (!CanRoute || _factory == 0) return false;
        try
        {
            if (Force == "throw") throw new COMException("forced for testing", unchecked((int)0x80004002));
            int result = 0;
            // Roles 0 to 2 are all set, so the route holds whichever role the program opens its
            // stream under.
            foreach (int one in new[] { 0, 1, 2 })
            {
                int hr = Set(_factory, pid, flow, one, deviceId);
                if (hr < 0) result = hr;
            }
            if (result >= 0) { Refusal = ""; return true; }
            Log.Write($"SetPersistedDefaultAudioEndpoint refused for process {pid}: 0x{result:X8}");
            Refused("send that app to that device", result);
            if (result == unchecked((int)0x80004001))
                RouteOff($"Windows {Windows} no longer implements the call that sends a program to its own device (error 0x{result:X8}).");
            return false;
        }
        catch (Exception failure)
        {
            RouteOff($"The call that sends a program to its own device failed on Windows {Windows} ({failure.Message.TrimEnd('.')}).");
            return false;
        }
    }

    // Read back under the multimedia role.
    public string? GetAppEndpoint(int pid, Flow flow)
    {
        if (!CanRoute || _factory == 0) return null;
        try
        {
            // Reads only the multimedia role (1). A failed read gives null, not a refusal.
            return Get(_factory, pid, flow, 1, out string? path) >= 0 ? path : null;
        }
        catch (Exception failure)
        {
            // A failed read also switches routing off, just like a failed write.
            RouteOff($"Reading a program's device failed on Windows {Windows} ({failure.Message.TrimEnd('.')}).");
            return null;
        }
    }

    // The probe's verdict lives in the data directory, so every process reads the same record, and a
    // build change re-asks.
    private static string ProbeFile => Path.Combine(Paths.DataDir, "audio-probe.txt");

    // True when the interface behaves: a bad call runs code Fader did not write and cannot catch, so a
    // child process tries it first. Cached with the build and version; a failure comes with its sentence.
    private static bool ProbePassed(out string why)
    {
        why = "";
        // The token ties the cached verdict to both the Windows build and this assembly's version,
        // so upgrading either one runs the probe again.
        string token = $"{Native.WindowsBuild()}|{typeof(PolicyConfig).Assembly.GetName().Version}";
        try
        {
            // A forced run ignores the cache so the forced failure actually happens. A file that
            // cannot be read falls through to a fresh probe.
            if (Force == "" && File.Exists(ProbeFile))
            {
                string stored = File.ReadAllText(ProbeFile).Trim();
                if (stored == token + "|ok") return true;
                // A failed verdict is remembered with its own sentence.
                if (stored.StartsWith(token + "|fail|"))
                {
                    // Skips the token plus the six characters of "|fail|", leaving only the stored
                    // sentence.
                    why = stored[(token.Length + 6)..];
                    return false;
                }
            }
        }
        catch { }

        // Stays -1 when the child cannot start or is killed on timeout, and -1 is reported as
        // misbehaviour.
        int exit = -1;
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, "--policy-probe " + Environment.ProcessId)
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            // Forwarded, or a forced failure could never reach the child.
            psi.Environment["FADER_POLICY_FAIL"] = Force;
            using var child = Process.Start(psi)!;
            // Ten seconds, then the child is killed, so a hung call cannot stall startup.
            if (child.WaitForExit(10000)) exit = child.ExitCode;
            else { try { child.Kill(); } catch { } }
        }
        catch (Exception failure) { Log.Write("Routing probe could not start: " + failure.Message); }

        // Exit code: 0 works, 3 the interface is missing, anything else means the call misbehaved.
        if (exit != 0)
            why = exit == 3
                ? "Windows " + Native.WindowsBuild() + " does not offer the interface Fader uses to send a program to its own device."
                : $"The interface Fader uses to send a program to its own device does not behave as expected on Windows {Native.WindowsBuild()} (the test call ended with code {exit}).";

        try
        {
            Paths.EnsureDataDir();
            // Forced results are never stored (they would answer for every later run).
            if (Force == "")
                File.WriteAllText(ProbeFile, exit == 0 ? token + "|ok" : token + "|fail|" + why);
        }
        catch { }
        return exit == 0;
    }

    public static int ProbeMain(string[] args)
    {
        int code = 4;
        int i = Array.IndexOf(args, "--policy-probe");
        // With no valid pid after the switch, the probe asks about its own process.
        int about = i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int pid) ? pid : Environment.ProcessId;

        // No message loop here, so the interface is used from an MTA thread.
        var thread = new Thread(() =>
        {
            // Runs before anything else so the parent's handling of a crashed child can be tested.
            if (Environment.GetEnvironmentVariable("FADER_POLICY_FAIL") == "probe-crash")
                Environment.FailFast("Forced for testing: the routing probe crashes.");
            if (Factory(out IntPtr factory) < 0 || factory == 0)
            {
                code = 3;
                return;
            }
            // A read is used rather than a write, so the probe changes nothing.
            int hr = Get(factory, about, Flow.Playback, 1, out _);
            Marshal.Release(factory);
            // The actual code goes to the log.
            if (hr < 0) Log.Write($"Routing probe: the read-only call answered 0x{hr:X8}.");
            // An invalid-argument answer still counts as a pass: it shows the call ran and
            // returned instead of crashing, which is all the probe has to prove. Any other failure
            // gives 4, which the parent reports as misbehaviour.
            code = hr >= 0 || hr == unchecked((int)0x80070057) ? 0 : 4;
        });
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        return code;
    }

    /// <summary>A fixed string for the crash report: what was tried, in order.</summary>
    public static string Diagnose(int pid, string? currentDefault)
    {
        // The apartment is logged because the COM calls below run on the caller's thread.
        var lines = new List<string> { $"Windows {Native.WindowsBuild()}, thread {Thread.CurrentThread.GetApartmentState()}" };
        try
        {
            var interop = (IPolicyConfig)new PolicyConfigClient();
            lines.Add("IPolicyConfig: present");
            if (currentDefault != null)
                foreach (int role in new[] { 0, 1, 2 })
                    lines.Add($"  SetDefaultEndpoint(current default, role {role}) = 0x{interop.SetDefaultEndpoint(currentDefault, role):X8}");
            Marshal.ReleaseComObject(interop);
        }
        catch (Exception failure) { lines.Add("IPolicyConfig: " + failure.GetType().Name + " " + failure.Message); }

        foreach (Guid iid in new[] { RoutingIidOld, RoutingIidNew })
        {
            // Both IIDs are tried whatever the build, so the report shows which one this Windows
            // accepts.
            WindowsCreateString(RoutingClass, RoutingClass.Length, out IntPtr nameString);
            Guid value = iid;
            int hr = RoGetActivationFactory(nameString, ref value, out IntPtr factory);
            WindowsDeleteString(nameString);
            lines.Add($"AudioPolicyConfig factory {iid}: 0x{hr:X8}");
            if (hr >= 0 && factory != 0)
            {
                // Reads every flow and role combination. Each one writes a report line even when
                // the call fails.
                foreach (Flow flow in Enum.GetValues<Flow>())
                    foreach (int role in new[] { 0, 1, 2 })
                    {
                        int got = Get(factory, pid, flow, role, out string? path);
                        lines.Add($"  GetPersistedDefaultAudioEndpoint(pid {pid}, {flow}, role {role}) = 0x{got:X8} {path ?? "(none)"}");
                    }
                Marshal.Release(factory);
            }
        }
        return string.Join(Environment.NewLine, lines);
    }

    public void Dispose()
    {
        if (_factory != 0) { Marshal.Release(_factory); _factory = 0; }
        if (_policy != null) { try { Marshal.ReleaseComObject(_policy); } catch { } _policy = null; }
        // After Dispose, every public call returns false or null instead of using released
        // pointers.
        CanRoute = CanSetDefault = false;
    }

    // --- IPolicyConfig, in vtable order. ---------------------------------------------------------
    // The [Guid] is what lets a cast to IPolicyConfig query the object for this exact interface.
    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig]
        int GetMixFormat(nint deviceId, nint format);

        [PreserveSig]
        int GetDeviceFormat(nint deviceId, int useDefault, nint format);

        [PreserveSig]
        int ResetDeviceFormat(nint deviceId);

        [PreserveSig]
        int SetDeviceFormat(nint deviceId, nint endpointFormat, nint mixFormat);

        [PreserveSig]
        int GetProcessingPeriod(nint deviceId, int useDefault, nint defaultPeriod, nint minimumPeriod);

        [PreserveSig]
        int SetProcessingPeriod(nint deviceId, nint period);

        [PreserveSig]
        int GetShareMode(nint deviceId, nint mode);

        [PreserveSig]
        int SetShareMode(nint deviceId, nint mode);

        [PreserveSig]
        int GetPropertyValue(nint deviceId, int fxStore, nint key, nint value);

        [PreserveSig]
        int SetPropertyValue(nint deviceId, int fxStore, nint key, nint value);

        [PreserveSig]
        int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);

        [PreserveSig]
        int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }
}
