/*
 * Plays 16-bit stereo PCM at 44.1 kHz through one waveOut device, found by matching its endpoint
 * id. IndexOf turns an endpoint id into a waveOut index. Sine and Chime build the samples. Start
 * opens that index, copies the samples into unmanaged memory and queues them as a single buffer.
 * Stop releases everything Start took, and Start calls it first, so an instance holds at most one
 * open device and buffer at a time. PlayChime runs the whole path and disposes its instance once
 * the chime has finished.
 */
using System;
using System.Runtime.InteropServices;


namespace Fader.Audio;

/// <summary>
/// A test tone and a preview chime, played through one named device.
/// winmm, not WASAPI: the waveOut device is picked by matching its endpoint id.
/// </summary>
public sealed class Tone : IDisposable
{
    private const int Rate = 44100;
    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const uint WHDR_BEGINLOOP = 0x4, WHDR_ENDLOOP = 0x8;
    private const int DRV_QUERYFUNCTIONINSTANCEID = 0x0811, DRV_QUERYFUNCTIONINSTANCEIDSIZE = 0x0812;

    /// <summary>
    /// Pack = 1 keeps the struct at 18 bytes, with no padding after cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        /// <summary>
        /// Pointer-sized fields are nint so the layout matches on both 32-bit and 64-bit processes.
        /// </summary>
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
    [DllImport("winmm.dll")] private static extern int waveOutMessage(nint device, int message, nint a, nint b);
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint handle, uint device, ref WAVEFORMATEX format, nint callback, nint instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint handle, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint handle, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint handle, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint handle);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint handle);

    /// <summary>
    /// A nonzero value means this instance owns that handle or allocation, and only Stop releases
    /// it.
    /// </summary>
    private nint _handle, _header, _data;

    /// <summary>The waveOut index whose endpoint id is this one, or -1.</summary>
    public static unsafe int IndexOf(string endpointId)
    {
        // A device whose id query fails is skipped.
        for (int count = waveOutGetNumDevs(), n = 0; n < count; n++)
        {
            nint size = 0;
            // The first query returns only the byte size of the id string. An error or a zero size
            // skips the device.
            if (waveOutMessage(n, DRV_QUERYFUNCTIONINSTANCEIDSIZE, (nint)(&size), 0) != 0 || size <= 0) continue;
            nint p = Marshal.AllocHGlobal(size);
            try
            {
                // A continue here still runs the finally block, so p is freed on every path.
                if (waveOutMessage(n, DRV_QUERYFUNCTIONINSTANCEID, p, size) != 0) continue;
                if (string.Equals(Marshal.PtrToStringUni(p), endpointId, StringComparison.OrdinalIgnoreCase)) return n;
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        return -1;
    }

    /// <summary>A sine with short raised ends, stereo, both channels the same.</summary>
    public static short[] Sine(double hz, double seconds, double amplitude)
    {
        // The Chime's 0.28 s tone gives n = 12348 and ramp = min(3087, 882) = 882, which is 20 ms.
        // Very short tones ramp over a quarter of their length instead.
        int n = (int)(Rate * seconds), ramp = Math.Min(n / 4, 882);
        var pcm = new short[n * 2];
        for (int i = 0; i < n; i++)
        {
            // The envelope rises linearly over the first ramp samples and falls over the last
            // ones. Math.Max avoids dividing by zero when ramp is 0.
            double env = Math.Min(1, Math.Min(i, n - 1 - i) / (double)Math.Max(1, ramp));
            // Amplitude 0.22 gives a peak of about 0.22 × 32767 ≈ 7208.
            short v = (short)(Math.Sin(2 * Math.PI * hz * i / Rate) * amplitude * env * short.MaxValue);
            pcm[i * 2] = pcm[i * 2 + 1] = v;
        }
        return pcm;
    }

    /// <summary>Two notes a fourth apart, quiet, under a second.</summary>
    public static short[] Chime()
    {
        var a = Sine(659.25, 0.28, 0.22);  // E5
        var b = Sine(880.0, 0.42, 0.22);   // A5
        // Each array holds two shorts per frame, so the chime is 0.70 s, about 61,700 bytes.
        var pcm = new short[a.Length + b.Length];
        Array.Copy(a, pcm, a.Length);
        Array.Copy(b, 0, pcm, a.Length, b.Length);
        return pcm;
    }

    /// <summary>Start playing; returns false if the endpoint is somewhere Windows will not let us play.</summary>
    public bool Start(int device, short[] pcm, int loops = 1)
    {
        Stop();
        var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate,
            wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = Rate * 4 };
        // A negative index falls back to the wave mapper. No callback is registered. On failure
        // the handle is zeroed so Stop does not close it.
        if (waveOutOpen(out _handle, device < 0 ? WAVE_MAPPER : (uint)device, ref fmt, 0, 0, 0) != 0) { _handle = 0; return false; }
        int bytes = pcm.Length * 2;
        _data = Marshal.AllocHGlobal(bytes);
        Marshal.Copy(pcm, 0, _data, pcm.Length);
        var hdr = new WAVEHDR { lpData = _data, dwBufferLength = (uint)bytes };
        // Both loop flags go on the single header, so waveOut replays the whole buffer dwLoops
        // times.
        if (loops > 1) { hdr.dwFlags = WHDR_BEGINLOOP | WHDR_ENDLOOP; hdr.dwLoops = (uint)loops; }
        // The header lives in unmanaged memory because waveOut keeps its pointer while playing,
        // and a managed copy could move.
        _header = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEHDR>());
        Marshal.StructureToPtr(hdr, _header, false);
        if (waveOutPrepareHeader(_handle, _header, Marshal.SizeOf<WAVEHDR>()) != 0
            || waveOutWrite(_handle, _header, Marshal.SizeOf<WAVEHDR>()) != 0) { Stop(); return false; }
        return true;
    }

    public void Stop()
    {
        if (_handle != 0)
        {
            waveOutReset(_handle);          // cancels outstanding blocks; they come back unplayed
            // Unpreparing must come before the header and data memory is freed below.
            if (_header != 0) waveOutUnprepareHeader(_handle, _header, Marshal.SizeOf<WAVEHDR>());
            waveOutClose(_handle); _handle = 0;
        }
        if (_header != 0) { Marshal.FreeHGlobal(_header); _header = 0; }
        if (_data != 0) { Marshal.FreeHGlobal(_data); _data = 0; }
    }

    public void Dispose() => Stop();

    /// <summary>Play a chime through one endpoint. Best effort; returns whether it started.</summary>
    public static bool PlayChime(string endpointId)
    {
        var index = IndexOf(endpointId);
        if (index < 0) return false;
        var tone = new Tone();
        if (!tone.Start(index, Chime())) return false;
        // The continuation keeps the tone alive. 1200 ms outlasts the 0.70 s chime, and then
        // Dispose frees the device and buffers.
        System.Threading.Tasks.Task.Delay(1200).ContinueWith(_ => tone.Dispose());
        return true;
    }
}
