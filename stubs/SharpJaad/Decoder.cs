// Stand-in for the SharpJaad AAC library (not served by NuGet), written here over the system
// libfaad2 (libfaad.so.2). It has only the members JalsafenM4aDecoder uses; it is not SharpJaad's
// code.
using System.Runtime.InteropServices;

namespace SharpJaad.AAC;

/// <summary>Raw (MP4) AAC frame decoder initialised from an AudioSpecificConfig.</summary>
public sealed class Decoder
{
    private IntPtr _handle;
    // libfaad2 upmixes mono to two equal channels (room for parametric stereo); a mono config
    // without PS is handed back as one channel.
    private readonly bool _mono;

    public Decoder(byte[] asc)
    {
        _mono = asc.Length >= 2 && ((asc[1] >> 3) & 0x0F) == 1;
        _handle = Faad.NeAACDecOpen();
        if (_handle == IntPtr.Zero) throw new InvalidOperationException("libfaad2: NeAACDecOpen failed.");
        unsafe
        {
            Faad.Configuration* cfg = Faad.NeAACDecGetCurrentConfiguration(_handle);
            cfg->OutputFormat = Faad.Fmt32Bit;
            Faad.NeAACDecSetConfiguration(_handle, cfg);
            fixed (byte* p = asc)
            {
                if (Faad.NeAACDecInit2(_handle, p, (nuint)asc.Length, out _, out _) < 0)
                {
                    Faad.NeAACDecClose(_handle);
                    _handle = IntPtr.Zero;
                    throw new InvalidOperationException("libfaad2: AudioSpecificConfig rejected.");
                }
            }
        }
    }

    ~Decoder()
    {
        if (_handle != IntPtr.Zero) Faad.NeAACDecClose(_handle);
    }

    /// <summary>Decodes one access unit into the buffer as interleaved 32-bit PCM.</summary>
    public unsafe void DecodeFrame(byte[] frame, SampleBuffer buffer)
    {
        Faad.FrameInfo info;
        IntPtr pcm;
        fixed (byte* p = frame)
            pcm = Faad.NeAACDecDecode(_handle, &info, p, (nuint)frame.Length);
        if (info.Error != 0)
            throw new InvalidOperationException("libfaad2: " + Marshal.PtrToStringAnsi(Faad.NeAACDecGetErrorMessage(info.Error)));
        var data = new byte[(int)info.Samples * 4];
        if (pcm != IntPtr.Zero && data.Length > 0) Marshal.Copy(pcm, data, 0, data.Length);
        int channels = info.Channels;
        if (_mono && channels == 2 && info.Ps == 0)
        {
            var left = new byte[data.Length / 2];
            for (int i = 0; i + 4 <= left.Length; i += 4) Buffer.BlockCopy(data, i * 2, left, i, 4);
            data = left;
            channels = 1;
        }
        if (buffer.BigEndian)
        {
            for (int i = 0; i + 4 <= data.Length; i += 4)
            {
                (data[i], data[i + 3]) = (data[i + 3], data[i]);
                (data[i + 1], data[i + 2]) = (data[i + 2], data[i + 1]);
            }
        }
        // This stub hands over 32-bit integer samples from libfaad2, whereas SharpJaad, like the
        // JAAD decoder it follows, fills the buffer with 16-bit samples.
        buffer.Set(data, (int)info.SampleRate, channels, 32);
    }
}

/// <summary>PCM of the last decoded frame.</summary>
public sealed class SampleBuffer
{
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public int BitsPerSample { get; private set; }
    /// <summary>
    /// BigEndian starts false here, so samples stay little-endian until SetBigEndian(true) is
    /// called, unlike SharpJaad's SampleBuffer, which starts big-endian as JAAD's does.
    /// </summary>
    public bool BigEndian { get; private set; }
    public byte[]? Data { get; private set; }
    public void SetBigEndian(bool bigEndian) => BigEndian = bigEndian;

    internal void Set(byte[] data, int rate, int channels, int bits)
    {
        Data = data;
        SampleRate = rate;
        Channels = channels;
        BitsPerSample = bits;
    }
}

internal static unsafe class Faad
{
    private const string Lib = "libfaad.so.2";
    public const byte Fmt32Bit = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        public byte DefObjectType;
        public nuint DefSampleRate;
        public byte OutputFormat;
        public byte DownMatrix;
        public byte UseOldAdtsFormat;
        public byte DontUpSampleImplicitSbr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfo
    {
        public nuint BytesConsumed;
        public nuint Samples;
        public byte Channels;
        public byte Error;
        public nuint SampleRate;
        public byte Sbr, ObjectType, HeaderType, NumFrontChannels, NumSideChannels, NumBackChannels, NumLfeChannels;
        public fixed byte ChannelPosition[64];
        public byte Ps;
    }

    [DllImport(Lib)] public static extern IntPtr NeAACDecOpen();
    [DllImport(Lib)] public static extern Configuration* NeAACDecGetCurrentConfiguration(IntPtr h);
    [DllImport(Lib)] public static extern byte NeAACDecSetConfiguration(IntPtr h, Configuration* cfg);
    [DllImport(Lib)] public static extern sbyte NeAACDecInit2(IntPtr h, byte* asc, nuint size, out nuint sampleRate, out byte channels);
    [DllImport(Lib)] public static extern IntPtr NeAACDecDecode(IntPtr h, FrameInfo* info, byte* buffer, nuint size);
    [DllImport(Lib)] public static extern IntPtr NeAACDecGetErrorMessage(byte code);
    [DllImport(Lib)] public static extern void NeAACDecClose(IntPtr h);
}
