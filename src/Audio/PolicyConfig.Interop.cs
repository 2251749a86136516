using System.Runtime.InteropServices;

namespace Fader.Audio;

// The other half of PolicyConfig: opening the default-device interface, and the two raw calls into the
// routing factory. Nothing here throws to the caller except through the callers' own try blocks.
public sealed partial class PolicyConfig
{
    private void OpenDefault()
    {
        if (Force == "both") { DefaultOff("The interface is missing (forced for testing)."); return; }
        object? client = null;
        try
        {
            client = new PolicyConfigClient();
            // The cast is the QueryInterface for IPolicyConfig's exact IID, so a Windows without
            // the interface fails here, once, instead of at the first switch.
            _policy = (IPolicyConfig)client;
            CanSetDefault = true;
            DefaultNote = $"Available on this Windows build ({Windows}).";
        }
        catch (Exception failure)
        {
            // An object that was created but refused the cast is released now rather than left to
            // the finalizer.
            if (client != null) { try { Marshal.ReleaseComObject(client); } catch { } }
            DefaultOff($"Windows {Windows} does not offer the interface Fader uses to change the default device ({failure.Message.TrimEnd('.')}).");
        }
    }

    // CPolicyConfigClient. Creating it goes through CoCreateInstance; the cast above picks the interface.
    [ComImport]
    [Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient { }

    // SetPersistedDefaultAudioEndpoint(this, processId, flow, role, deviceId). The flow values match
    // EDataFlow (0 render, 1 capture), and a null HSTRING clears the program's route.
    private static unsafe int Set(IntPtr factory, int pid, Flow flow, int role, string? deviceId)
    {
        IntPtr text = IntPtr.Zero;
        if (deviceId != null)
        {
            string path = Pack(deviceId, flow);
            int made = WindowsCreateString(path, path.Length, out text);
            if (made < 0) return made;
        }
        try
        {
            // Read from the vtable on every call: the interface is not declared to .NET, so no RCW
            // can stand between Fader and the factory's own pointer.
            var vtbl = *(IntPtr**)factory;
            var fn = (delegate* unmanaged[Stdcall]<IntPtr, int, int, int, IntPtr, int>)vtbl[SlotSet];
            return fn(factory, pid, (int)flow, role, text);
        }
        // Deleting a null HSTRING is a no-op, so the clearing call needs no special case.
        finally { WindowsDeleteString(text); }
    }

    // GetPersistedDefaultAudioEndpoint(this, processId, flow, role, out deviceId). The answer is a
    // full interface path, handed back bare; no route at all comes back as null.
    private static unsafe int Get(IntPtr factory, int pid, Flow flow, int role, out string? path)
    {
        path = null;
        IntPtr text = IntPtr.Zero;
        var vtbl = *(IntPtr**)factory;
        var fn = (delegate* unmanaged[Stdcall]<IntPtr, int, int, int, IntPtr*, int>)vtbl[SlotGet];
        int hr = fn(factory, pid, (int)flow, role, &text);
        try
        {
            // A failed call may still have written something; only a success's string is trusted.
            if (hr >= 0 && text != IntPtr.Zero)
            {
                char* raw = WindowsGetStringRawBuffer(text, out int length);
                if (raw != null) path = Unpack(new string(raw, 0, length));
            }
        }
        // The caller owns the returned HSTRING, so it is freed whatever happened.
        finally { if (text != IntPtr.Zero) WindowsDeleteString(text); }
        return hr;
    }
}
