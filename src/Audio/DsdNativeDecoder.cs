using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Loads DSF/DFF files as native DSD frames (DSD_U32_BE layout) or as DoP frames for the output,
/// over the DSF/DFF reader of <see cref="JalsafenDsdToPcm"/>.
/// </summary>
public static class DsdNativeDecoder
{
    private const int Dsd64Hz = 2_822_400;

    public sealed class Result
    {
        /// <summary>
        /// Native: per channel 4 DSD bytes per frame, the oldest byte first and the oldest bit in
        /// each byte's MSB. DoP: per channel 3 little-endian bytes per frame, the newer DSD byte,
        /// the older DSD byte, then the 0x05/0xFA marker.
        /// </summary>
        public byte[] Interleaved { get; init; } = Array.Empty<byte>();
        public int AlsaSampleRate { get; init; }
        public int Channels { get; init; }
        public int BitsPerSample { get; init; }
        public string EngineLabel { get; init; } = "";
        public AudioStreamKind Kind { get; init; }
        public int DsdBitRate { get; init; }
        public long TotalFrames { get; init; }
    }

    public static bool IsDsdPath(string? path)
    {
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext is ".dsf" or ".dff" or ".dsd";
    }

    /// <summary>Rate, channels and duration from the file header; the audio is not read.</summary>
    public static bool TryProbe(string path, out int dsdRate, out int channels, out double seconds)
    {
        dsdRate = channels = 0;
        seconds = 0;
        try
        {
            return JalsafenDsdToPcm.TryLoadPlanar(path, out _, out dsdRate, out channels, out seconds,
                out _, out _, headerOnly: true);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the whole bitstream may be held in memory: the file is within the DSD convert
    /// ceiling and the host guard allows reading it.
    /// </summary>
    public static bool IsFullLoadSafe(string path) =>
        JalsafenHostGuard.CanReadFileFully(path, out long length, out _)
        && length <= JalsafenHostGuard.MaxDsdRawConvertBytes;

    /// <summary>"DSD64", "DSD128" ... for multiples of 44.1 kHz (or 48 kHz); MHz otherwise.</summary>
    public static string DsdRateLabel(int dsdRate)
    {
        if (dsdRate >= 32 * 44_100 && dsdRate % 44_100 == 0)
            return "DSD" + dsdRate / 44_100;
        if (dsdRate >= 32 * 48_000 && dsdRate % 48_000 == 0)
            return "DSD" + dsdRate / 48_000;
        return $"DSD {dsdRate / 1e6:0.###} MHz";
    }

    /// <summary>
    /// Whole-file load packed for the output: native DSD at dsd/32 (32 bits per channel), or DoP
    /// at dsd/16 (24-bit PCM). Null when the file cannot be read or the memory budget refuses.
    /// </summary>
    public static Result? TryLoad(string path, bool preferDop)
    {
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0 || JalsafenHostGuard.IsMemoryPressureHigh())
            return null;
        try
        {
            if (!JalsafenDsdToPcm.TryLoadPlanar(path, out var planar, out int dsdRate, out int channels,
                    out _, out bool lsbFirst, out _))
                return null;

            // Both readers cut every channel to the same multiple of 4 bytes.
            int bytesPerCh = planar[0].Length;
            int bytesPerFrame = preferDop ? 2 : 4;
            int frames = bytesPerCh / bytesPerFrame;
            int sampleBytes = preferDop ? 3 : 4;
            var outBuf = JalsafenHostGuard.TryAllocBytes(frames * channels * sampleBytes,
                preferDop ? "DSD DoP" : "DSD native");
            if (outBuf == null || frames <= 0)
                return null;

            int w = 0;
            for (int f = 0; f < frames; f++)
            {
                int src = f * bytesPerFrame;
                byte marker = (f & 1) == 0 ? (byte)0x05 : (byte)0xFA;
                for (int c = 0; c < channels; c++)
                {
                    var ch = planar[c];
                    if (preferDop)
                    {
                        // Little-endian 24-bit sample: the newer byte is the low byte, the older
                        // byte the middle one, and the marker the top one.
                        outBuf[w++] = MsbFirst(ch[src + 1], lsbFirst);
                        outBuf[w++] = MsbFirst(ch[src], lsbFirst);
                        outBuf[w++] = marker;
                    }
                    else
                    {
                        for (int k = 0; k < 4; k++)
                            outBuf[w++] = MsbFirst(ch[src + k], lsbFirst);
                    }
                }
            }
            ProcessSafetyGuard.CheckNow("dsd-native-load");

            int alsaRate = dsdRate / (preferDop ? 16 : 32);
            string label = DsdRateLabel(dsdRate);
            return new Result
            {
                Interleaved = outBuf,
                AlsaSampleRate = alsaRate,
                Channels = channels,
                BitsPerSample = preferDop ? 24 : 32,
                EngineLabel = preferDop
                    ? $"JalsafenMedia DoP {label} · 24-bit @ {alsaRate / 1000.0:0.###} kHz"
                    : $"JalsafenMedia native {label} · DSD_U32_BE @ {alsaRate / 1000.0:0.###} kHz",
                Kind = preferDop ? AudioStreamKind.Dop : AudioStreamKind.DsdNative,
                DsdBitRate = dsdRate,
                TotalFrames = frames
            };
        }
        catch (OutOfMemoryException)
        {
            ProcessSafetyGuard.CheckNow("dsd-native-oom");
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A DSD byte with its oldest bit in the MSB; DSF bytes are bit-reversed.</summary>
    private static byte MsbFirst(byte b, bool lsbFirst) =>
        lsbFirst ? JalsafenSacd.SacdDsfWriter.BitReverse[b] : b;
}

public static class DsdProgramUtil
{
    public static DsdProgram Normalize(DsdProgram p) =>
        p is >= DsdProgram.Auto and <= DsdProgram.ReferencePcm176 ? p : DsdProgram.Auto;

    public static string Label(DsdProgram p) => Normalize(p) switch
    {
        DsdProgram.NativeFirst => "DSD·NATIVE",
        DsdProgram.DopFirst => "DSD·DoP",
        DsdProgram.PcmOnly => "DSD·PCM",
        DsdProgram.ReferencePcm176 => "DSD·REF 176.4",
        _ => "DSD·AUTO"
    };

    /// <summary>
    /// What the engine may try for a DSD file on this device. It tries native before DoP, so a
    /// DoP-first order allows DoP alone; the PCM rate is where the conversion ladder starts.
    /// Auto follows the device policy (DacPlaybackHints): PreferNativeDsd, PreferDop,
    /// DsdOpenOrder (0 native first, 1 DoP first, 2 PCM first) and PcmFallbackRateHz.
    /// </summary>
    public static (bool allowNative, bool allowDop, int pcmRate, string hint) Resolve(DsdProgram p, string? deviceId)
    {
        var pol = DacPlaybackHints.Get(deviceId);
        int pcmRate = pol is { PcmFallbackRateHz: > 0 } ? pol.PcmFallbackRateHz : 176_400;
        string rateStr = $"PCM {pcmRate / 1000.0:0.###}k";
        switch (Normalize(p))
        {
            case DsdProgram.NativeFirst:
                return (true, true, pcmRate, $"DSD native → DoP → {rateStr}");
            case DsdProgram.DopFirst:
                return (false, true, pcmRate, $"DSD DoP → {rateStr}");
            case DsdProgram.PcmOnly:
                return (false, false, pcmRate, $"DSD → {rateStr}");
            case DsdProgram.ReferencePcm176:
                return (false, false, 176_400, "DSD → PCM 176.4k reference");
        }
        int order = pol?.DsdOpenOrder ?? 0;
        bool native = order == 0 && (pol?.PreferNativeDsd ?? true);
        bool dop = order != 2 && (pol?.PreferDop ?? true);
        string path = (native ? "native → " : "") + (dop ? "DoP → " : "");
        return (native, dop, pcmRate, $"DSD auto {path}{rateStr}");
    }

    /// <summary>
    /// DSD→PCM rates to try, best first: the 44.1 kHz-family rung at or below pcmRate (at most
    /// 352.8 kHz) halving down to 44.1 kHz, each a power-of-two division of DSD64 and up, then the
    /// same rungs of the 48 kHz family for DSD at multiples of 3.072 MHz.
    /// </summary>
    public static int[] PcmRateLadder(int pcmRate)
    {
        int top = 44_100;
        while (top * 2 <= Math.Min(pcmRate, 352_800)) top *= 2;
        var rates = new List<int>();
        for (int r = top; r >= 44_100; r /= 2) rates.Add(r);
        for (int r = top / 147 * 160; r >= 48_000; r /= 2) rates.Add(r);
        return rates.ToArray();
    }
}
