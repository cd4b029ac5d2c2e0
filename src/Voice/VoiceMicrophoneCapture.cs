using System;
using System.Runtime.InteropServices;

namespace ULTRAKILL.Bloodlink.Voice;

/// <summary>
/// The Windows capture: the system recording device through winmm (waveIn), opened through the
/// wave mapper as 16-bit mono at 24000 Hz and cut into 960-byte frames (480 samples, 20 ms), the
/// raw PCM frame the voice protocol carries. Start throws where it cannot capture, including on
/// systems other than Windows. Dispose stops the device; the object can be started again.
/// </summary>
internal sealed class VoiceMicrophoneCapture : IDisposable
{
    private const int FrameBytes = 960, BufferBytes = 960, BufferCount = 8;
    private const uint WaveMapper = 0xFFFFFFFF, WaveMapped = 0x0004, HeaderDone = 0x0001;
    private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
    private static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), nameof(WaveHeader.dwFlags));
    private static readonly int RecordedOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), nameof(WaveHeader.dwBytesRecorded));
    private IntPtr handle;
    private IntPtr[] headers;
    private int nextHeader;
    private bool stopped;
    private readonly byte[] chunk = new byte[BufferBytes];
    private readonly byte[] frame = new byte[FrameBytes];
    private int frameFill;

    internal bool Active => handle != IntPtr.Zero;
    /// <summary>
    /// The opened device's name, or null for the system default.
    /// </summary>
    internal string Device { get; private set; }
    internal int Frequency => 24000;
    internal int Channels => 1;
    /// <summary>
    /// The peak of the samples read by the last Poll that got any, from 0 to 1.
    /// </summary>
    internal float Level { get; private set; }

    /// <summary>
    /// "@default" (or empty) opens the system default input; any other value must name a
    /// recording device. The system truncates names to 31 characters, so a longer name matches
    /// by its start.
    /// </summary>
    internal void Start(string device)
    {
        Dispose();
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new PlatformNotSupportedException("Windows capture is not available on this system.");
        uint id = WaveMapper, flags = 0;
        string name = null;
        if (!string.IsNullOrEmpty(device) && device != "@default")
        {
            id = FindDevice(device, out name);
            flags = WaveMapped;
        }
        var format = new WaveFormat { wFormatTag = 1, nChannels = 1, nSamplesPerSec = 24000, nAvgBytesPerSec = 48000, nBlockAlign = 2, wBitsPerSample = 16 };
        Check(waveInOpen(out IntPtr opened, id, ref format, IntPtr.Zero, IntPtr.Zero, flags), "waveInOpen");
        handle = opened;
        try
        {
            headers = new IntPtr[BufferCount];
            for (int i = 0; i < BufferCount; i++)
            {
                var header = new WaveHeader { lpData = Marshal.AllocHGlobal(BufferBytes), dwBufferLength = BufferBytes };
                headers[i] = Marshal.AllocHGlobal(HeaderSize);
                Marshal.StructureToPtr(header, headers[i], false);
                Check(waveInPrepareHeader(handle, headers[i], (uint)HeaderSize), "waveInPrepareHeader");
                Check(waveInAddBuffer(handle, headers[i], (uint)HeaderSize), "waveInAddBuffer");
            }
            Check(waveInStart(handle), "waveInStart");
        }
        catch
        {
            Dispose();
            throw;
        }
        Device = name;
    }

    /// <summary>
    /// Takes every buffer the device has filled, in order, and hands each complete frame to
    /// sink. With a null sink only Level is updated.
    /// </summary>
    internal void Poll(Action<byte[], int> sink)
    {
        if (!Active) return;
        float peak = 0f;
        bool any = false;
        for (int i = 0; i < BufferCount; i++)
        {
            IntPtr header = headers[nextHeader];
            if ((Marshal.ReadInt32(header, FlagsOffset) & HeaderDone) == 0) break;
            var filled = Marshal.PtrToStructure<WaveHeader>(header);
            int recorded = Math.Min((int)filled.dwBytesRecorded, BufferBytes);
            Marshal.Copy(filled.lpData, chunk, 0, recorded);
            for (int at = 0; at + 1 < recorded; at += 2) peak = Math.Max(peak, Math.Abs((short)(chunk[at] | chunk[at + 1] << 8) / 32768f));
            for (int at = 0; at < recorded; at++)
            {
                frame[frameFill++] = chunk[at];
                if (frameFill < FrameBytes) continue;
                frameFill = 0;
                sink?.Invoke(frame, FrameBytes);
            }
            any = true;
            if (!stopped)
            {
                Marshal.WriteInt32(header, RecordedOffset, 0);
                Marshal.WriteInt32(header, FlagsOffset, (int)(filled.dwFlags & ~HeaderDone));
                Check(waveInAddBuffer(handle, header, (uint)HeaderSize), "waveInAddBuffer");
            }
            nextHeader = (nextHeader + 1) % BufferCount;
        }
        if (any) Level = Math.Min(1f, peak);
    }

    /// <summary>
    /// Stops the device, sends what it still held, and pads the last partial frame with silence.
    /// </summary>
    internal void Flush(Action<byte[], int> sink)
    {
        if (!Active) return;
        stopped = true;
        Check(waveInReset(handle), "waveInReset");
        Poll(sink);
        if (frameFill == 0) return;
        Array.Clear(frame, frameFill, FrameBytes - frameFill);
        frameFill = 0;
        sink?.Invoke(frame, FrameBytes);
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            waveInReset(handle);
            if (headers != null)
                foreach (IntPtr header in headers)
                {
                    if (header == IntPtr.Zero) continue;
                    waveInUnprepareHeader(handle, header, (uint)HeaderSize);
                    Marshal.FreeHGlobal(Marshal.PtrToStructure<WaveHeader>(header).lpData);
                    Marshal.FreeHGlobal(header);
                }
            waveInClose(handle);
        }
        handle = IntPtr.Zero;
        headers = null;
        nextHeader = 0;
        stopped = false;
        frameFill = 0;
        Level = 0f;
        Device = null;
    }

    private static uint FindDevice(string device, out string name)
    {
        uint count = waveInGetNumDevs(), prefix = WaveMapper;
        name = null;
        for (uint i = 0; i < count; i++)
        {
            if (waveInGetDevCapsW((UIntPtr)i, out WaveInCaps caps, (uint)Marshal.SizeOf(typeof(WaveInCaps))) != 0 || string.IsNullOrEmpty(caps.szPname)) continue;
            if (caps.szPname == device) { name = caps.szPname; return i; }
            if (prefix == WaveMapper && device.StartsWith(caps.szPname, StringComparison.Ordinal)) { prefix = i; name = caps.szPname; }
        }
        if (prefix == WaveMapper) throw new InvalidOperationException("Recording device '" + device + "' was not found.");
        return prefix;
    }

    private static void Check(uint result, string call)
    {
        if (result != 0) throw new InvalidOperationException(call + " failed (MMRESULT " + result + ").");
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveInCaps
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
    }

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveInGetDevCapsW(UIntPtr deviceId, out WaveInCaps caps, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInOpen(out IntPtr handle, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveInClose(IntPtr handle);
}
