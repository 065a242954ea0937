/*
 * Converts DSF or DFF one-bit audio into interleaved 16- or 24-bit little-endian PCM. TryConvert
 * checks the path and memory, then loads one byte array per channel through TryLoadPlanar. It
 * picks a PCM rate whose ratio to the DSD rate is a power of two, then runs the conversion inside
 * JalsafenHostGuard.TryRunBounded. In that run, StreamDecimate pushes each bit through a chain of
 * HalfbandStage filters, each halving the rate, and the results are clamped, quantised and
 * interleaved. Every failure returns null with a message in error instead of throwing.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// DSD → PCM through an integer halfband decimation cascade.
/// </summary>
internal static class JalsafenDsdToPcm
{
    /// <summary>
    /// Built once with 31 taps (15 × 2 + 1). Every stage reads the same array but keeps its own
    /// delay line.
    /// </summary>
    private static readonly float[] HalfbandTaps = DesignHalfband(15);

    /// <summary>Convert a DSD file to interleaved PCM. Returns null if unsafe or failed.</summary>
    public static JalsafenDecodeResult? TryConvert(string path, int preferredRateHz, out string error)
    {
        error = "";
        // The validator's null result becomes empty, which the length check below treats as
        // rejection.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            error = "DSD path rejected.";
            return null;
        }
        if (JalsafenHostGuard.IsMemoryPressureHigh())
        {
            error = JalsafenHostGuard.LastRefuseReason;
            return null;
        }

        try
        {
            if (!TryLoadPlanar(path, out var planar, out int dsdRate, out int channels,
                out double durationSec, out bool lsbFirst, out error))
                return null;

            // A track counts as "large" when it runs over 360 s, comes from a path containing
            // "sacd-cache", or the native decoder reports that a full load is unsafe. This flag
            // selects the rate candidates, the byte budget, the time limit and the engine label.
            bool large = durationSec > 360 || path.Contains("sacd-cache", StringComparison.OrdinalIgnoreCase)
                || !DsdNativeDecoder.IsFullLoadSafe(path);
            int rate = PickPcmRate(dsdRate, preferredRateHz, large, channels, durationSec);
            if (rate <= 0)
            {
                error = "No safe DSD→PCM rate (budget or non-integer ratio).";
                return null;
            }
            // These checks repeat the rules PickPcmRate applies, because the stage count below is
            // only correct for an integer power-of-two ratio.
            if (dsdRate % rate != 0)
            {
                error = "DSD/PCM ratio not integer — use compat.";
                return null;
            }

            int ratio = dsdRate / rate;
            // A power of two has a single set bit, so ratio & (ratio − 1) is zero. For example
            // 2,822,400 / 176,400 = 16, and 16 & 15 = 0.
            if (ratio < 2 || (ratio & (ratio - 1)) != 0)
            {
                error = "DSD ratio not power-of-two — use compat.";
                return null;
            }

            int stages = 0;
            // The stage count is log2 of the ratio, so 16 gives 4 halving stages.
            for (int r = ratio; r > 1; r >>= 1) stages++;

            // Each byte holds eight one-bit samples. Channel 0's length sets the frame count. For
            // example 1,000,000 bytes is 8,000,000 bits, which at ratio 16 gives 500,000 output
            // frames.
            long bitsPerCh = (long)planar[0].Length * 8;
            int outFrames = (int)(bitsPerCh / ratio);
            if (outFrames <= 0)
            {
                error = "DSD→PCM empty.";
                return null;
            }

            // Output is 24-bit (3 bytes) unless that exceeds the budget; then 16-bit (2 bytes) is
            // tried before giving up. Large tracks get a budget of at least 512 MiB.
            bool use16 = false;
            long budget = large ? Math.Max(JalsafenPcmDecoder.MaxDsdToPcmBytes, 512L << 20) : JalsafenPcmDecoder.MaxDsdToPcmBytes;
            long outBytes = (long)outFrames * channels * 3;
            if (outBytes > budget)
            {
                outBytes = (long)outFrames * channels * 2;
                use16 = true;
                if (outBytes > budget)
                {
                    error = $"DSD→PCM exceeds safety budget (~{outBytes >> 20} MiB @ {rate} Hz). " +
                            "Try a shorter track or DSD program → lower PCM rate.";
                    return null;
                }
            }

            // The check asks for 4 MiB of headroom beyond the output buffer itself.
            if (JalsafenHostGuard.WouldExceedBudget(outBytes + (4L << 20), "DSD→PCM output"))
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            var interleaved = JalsafenHostGuard.TryAllocBytes((int)outBytes, "DSD→PCM PCM");
            if (interleaved == null)
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }

            JalsafenDecodeResult? result = null;
            string? runErr = null;
            // Large tracks use the longer DSD time limit.
            int btimeMs = large ? JalsafenHostGuard.MaxDsdConvertMs : JalsafenHostGuard.MaxNativeDecodeMs;
            // The worker reports back only through the captured result and runErr, because
            // exceptions inside it are caught there.
            if (!JalsafenHostGuard.TryRunBounded(() =>
            {
                try
                {
                    var filtered = new float[channels][];
                    for (int c = 0; c < channels; c++)
                    {
                        // Safety and memory-pressure checks run before each channel, and memory
                        // pressure aborts through the catch below.
                        ProcessSafetyGuard.CheckNow("dsd-pcm-ch");
                        if (JalsafenHostGuard.IsMemoryPressureHigh())
                            throw new InvalidOperationException(JalsafenHostGuard.LastRefuseReason);
                        filtered[c] = StreamDecimate(planar[c], stages, outFrames, lsbFirst);
                        // The channel's source bytes are dropped right after filtering, so only
                        // one channel's raw and filtered data are held together.
                        planar[c] = Array.Empty<byte>();
                    }

                    // StreamDecimate may return fewer samples than outFrames, so interleaving uses
                    // the shortest channel.
                    int minLen = outFrames;
                    for (int c = 0; c < channels; c++)
                        minLen = Math.Min(minLen, filtered[c].Length);

                    int w = 0;
                    for (int i = 0; i < minLen; i++)
                    {
                        for (int c = 0; c < channels; c++)
                        {
                            // The filter output can overshoot ±1, so it is clamped before scaling
                            // to avoid integer wrap.
                            float f = Math.Clamp(filtered[c][i], -1f, 1f);
                            if (use16)
                            {
                                short s = (short)Math.Round(f * (double)short.MaxValue);
                                BinaryPrimitives.WriteInt16LittleEndian(interleaved.AsSpan(w), s);
                                w += 2;
                            }
                            else
                            {
                                // A 24-bit sample is written as the low three bytes of the
                                // two's-complement int, least significant first. For example f =
                                // −1 gives −8,388,607.
                                int v = (int)Math.Round(f * 8388607.0);
                                interleaved[w++] = (byte)v;
                                interleaved[w++] = (byte)(v >> 8);
                                interleaved[w++] = (byte)(v >> 16);
                            }
                        }
                    }
                    // When channels came up short, the buffer is shrunk. Array.Resize installs a
                    // new array, which is the one placed in the result.
                    if (w < interleaved.Length)
                        Array.Resize(ref interleaved, w);

                    ProcessSafetyGuard.CheckNow("jalsafen-dsd-to-pcm");
                    string rateStr = rate < 1000 ? $"{rate} Hz" : $"{rate / 1000.0:0.###} kHz";
                    string dsdStr = DsdNativeDecoder.DsdRateLabel(dsdRate);
                    result = new JalsafenDecodeResult
                    {
                        Interleaved = interleaved,
                        SampleRate = rate,
                        Channels = channels,
                        BitsPerSample = use16 ? 16 : 24,
                        IsFloat32 = false,
                        EngineLabel = large
                            ? $"JalsafenMedia DSD→PCM {dsdStr}→{rateStr} S{(use16 ? 16 : 24)} FIR (SACD-safe)"
                            : $"JalsafenMedia DSD→PCM {dsdStr}→{rateStr} S{(use16 ? 16 : 24)} FIR",
                        DurationSeconds = minLen / (double)rate,
                        IsNative = true
                    };
                }
                catch (Exception ex)
                {
                    runErr = ex.Message;
                }
            }, btimeMs, out string rejectReason))
            {
                // A rejection reason from the guard takes priority over the worker's own exception
                // message.
                error = !string.IsNullOrEmpty(rejectReason) ? rejectReason
                    : (runErr ?? "DSD→PCM aborted");
                return null;
            }
            // The bounded run succeeded but the worker caught an exception, so no result was
            // produced.
            if (result == null)
            {
                error = runErr ?? "DSD→PCM failed.";
                return null;
            }
            return result;
        }
        catch (OutOfMemoryException)
        {
            error = "DSD→PCM out of memory — refused to protect host.";
            ProcessSafetyGuard.CheckNow("dsd-oom");
            return null;
        }
        catch (Exception ex)
        {
            error = "JalsafenMedia DSD→PCM: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// One decimate-by-two FIR stage. Every input goes into a circular delay line. Only every
    /// second input triggers a full convolution, so the output rate is half the input rate.
    /// </summary>
    private sealed class HalfbandStage
    {
        private readonly float[] _h;
        private readonly float[] _delay;
        private readonly int _mid;
        private int _w;
        private int _phase;

        public HalfbandStage(float[] taps)
        {
            _h = taps;
            _delay = new float[taps.Length];
            _mid = taps.Length / 2;
            _w = 0;
            _phase = 0;
        }

        public bool Push(float x, out float y)
        {
            // _w always points at the slot the next sample will overwrite, which is also the
            // oldest sample.
            _delay[_w++] = x;
            if (_w >= _delay.Length) _w = 0;
            _phase++;
            // On odd inputs no output is due, and the false return stops the cascade for this bit.
            if (_phase < 2)
            {
                y = 0f;
                return false;
            }
            _phase = 0;
            double sum = 0;
            // The walk goes backwards from the newest sample. The taps are symmetric, so
            // newest-to-oldest order gives the same sum as the reverse.
            int idx = _w;
            for (int i = 0; i < _h.Length; i++)
            {
                idx--;
                if (idx < 0) idx = _delay.Length - 1;
                sum += _delay[idx] * _h[i];
            }
            y = (float)sum;
            return true;
        }
    }

    /// <summary>Per-bit stream through halfband cascade (no batch float[] per channel).</summary>
    private static float[] StreamDecimate(byte[] dsdBytes, int stages, int expectedOut, bool lsbFirst)
    {
        var cascade = new HalfbandStage[stages];
        for (int s = 0; s < stages; s++)
            cascade[s] = new HalfbandStage(HalfbandTaps);

        var buf = new float[Math.Max(1, expectedOut)];
        int o = 0;
        int n = 0;
        for (int b = 0; b < dsdBytes.Length; b++)
        {
            byte v = dsdBytes[b];
            for (int bit = 0; bit < 8; bit++)
            {
                // Bits are read in time order (least-significant first for DSF, most-significant
                // first for DFF), with 1 mapped to +1 and 0 to -1.
                float x = (((v >> (lsbFirst ? bit : 7 - bit)) & 1) == 1) ? 1f : -1f;
                bool ready = true;
                // Each Push replaces x with that stage's output. A stage only sees input when the
                // one before it emits, so with 4 stages one value reaches the buffer per 16 bits.
                for (int s = 0; s < stages; s++)
                {
                    if (!cascade[s].Push(x, out x)) { ready = false; break; }
                }
                // Output beyond expectedOut is discarded, so the buffer is never grown.
                if (ready && o < buf.Length) buf[o++] = x;
                n++;
                // The mask fires once every 2^20 bits.
                if ((n & 0xFFFFF) == 0)
                {
                    ProcessSafetyGuard.CheckNow("dsd-stream");
                    if (JalsafenHostGuard.IsMemoryPressureHigh())
                        throw new InvalidOperationException(JalsafenHostGuard.LastRefuseReason);
                }
            }
        }
        // Trims to what was produced when fewer outputs arrived than expected.
        if (o < buf.Length) Array.Resize(ref buf, o);
        return buf;
    }

    /// <summary>
    /// Tries candidate rates in order and returns the first usable one, or 0. Non-large tracks
    /// start with the preferred rate, or 176,400 when none is given. Large tracks start at 44,100.
    /// </summary>
    private static int PickPcmRate(int dsdRate, int preferred, bool large, int channels, double durationSec)
    {
        int[] candidates = large
            ? new[] { 44100, 48000, 88200, 96000, 176400 }
            : new[] { (preferred > 0 ? preferred : 176400), 88200, 352800, 44100 };
        long budget = large ? Math.Max(JalsafenPcmDecoder.MaxDsdToPcmBytes, 512L << 20) : JalsafenPcmDecoder.MaxDsdToPcmBytes;
        // Rates outside 44.1–384 kHz are dropped. Distinct removes a preferred rate that repeats a
        // later candidate.
        foreach (int rate in candidates.Where(r => r >= 44100 && r <= 384000).Distinct())
        {
            // For example, with a 2,822,400 Hz stream, 48,000 gives a ratio of 58.8 and is
            // skipped, while 44,100 gives 64 and is accepted.
            if (dsdRate % rate != 0) continue;
            int ratio = dsdRate / rate;
            if (ratio < 2 || (ratio & (ratio - 1)) != 0) continue;
            // The size estimate adds one second of frames as a margin over the stated duration.
            long est = (long)(durationSec * rate) + rate;
            if (est * channels * 3 <= budget) return rate;
            if (est * channels * 2 <= budget) return rate;
        }
        return 0;
    }

    /// <summary>
    /// Builds a 2·halfLen+1 tap halfband low-pass filter. Even offsets other than the centre are
    /// zero. The centre is 0.5, and odd offsets follow sin(πk/2)/(πk), shaped by a Blackman window.
    /// </summary>
    private static float[] DesignHalfband(int halfLen)
    {
        int n = halfLen * 2 + 1;
        var h = new float[n];
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            int k = i - halfLen;
            if ((k & 1) == 0 && k != 0) { h[i] = 0f; continue; }
            double sinc = k == 0 ? 0.5 : Math.Sin(Math.PI * k / 2.0) / (Math.PI * k);
            double w = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1))
                          + 0.08 * Math.Cos(4 * Math.PI * i / (n - 1));
            h[i] = (float)(sinc * w);
            sum += h[i];
        }
        // The taps are normalised to sum to 1, so a constant input passes at unity gain.
        for (int i = 0; i < n; i++) h[i] = (float)(h[i] / sum);
        return h;
    }

    /// <summary>
    /// Reads a DSF or DFF file into one byte array per channel. lsbFirst tells the bit order of
    /// each byte (DSF: least-significant bit first in time; DFF: most-significant first).
    /// headerOnly reads the rate, channels and duration and leaves planar empty.
    /// </summary>
    internal static bool TryLoadPlanar(
        string path, out byte[][] planar, out int dsdRate, out int channels,
        out double durationSec, out bool lsbFirst, out string error, bool headerOnly = false)
    {
        planar = Array.Empty<byte[]>();
        dsdRate = 0;
        channels = 2;
        durationSec = 0;
        error = "";
        // The bit order comes only from the extension. Both ".dff" and ".dsd" go to the DFF parser
        // with most-significant-bit-first order.
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        lsbFirst = ext == ".dsf";
        return ext switch
        {
            ".dsf" => LoadDsf(path, out planar, out dsdRate, out channels, out durationSec, out error, headerOnly),
            ".dff" or ".dsd" => LoadDff(path, out planar, out dsdRate, out channels, out durationSec, out error, headerOnly),
            _ => Fail(out error, "Not a DSD file.")
        };
    }

    private static bool Fail(out string error, string msg)
    {
        error = msg;
        return false;
    }

    private static bool LoadDsf(string path, out byte[][] planar, out int dsdRate, out int channels,
        out double durationSec, out string error, bool headerOnly)
    {
        planar = Array.Empty<byte[]>();
        dsdRate = 0;
        channels = 2;
        durationSec = 0;
        error = "";

        using var fs = PathSecurity.OpenMediaReadStream(path, null);
        using var br = new BinaryReader(fs, System.Text.Encoding.ASCII, leaveOpen: true);
        // The leading "DSD " chunk is 28 bytes (ID, size and two 64-bit fields). A larger declared
        // size skips the rest.
        if (ReadFourCC(br) != "DSD ")
            return Fail(out error, "Bad DSF header.");

        ulong chunk = br.ReadUInt64();
        br.ReadUInt64();
        br.ReadUInt64();
        if (chunk > 28)
            fs.Seek((long)chunk - 28, SeekOrigin.Current);

        if (ReadFourCC(br) != "fmt ")
            return Fail(out error, "DSF missing fmt.");
        // The fmt size counts its own 12-byte ID and size header, so fmtBytes is the payload. Any
        // bytes past the fields read here are skipped afterwards.
        ulong fmtSize = br.ReadUInt64();
        ulong fmtBytes = fmtSize >= 12 ? fmtSize - 12 : fmtSize;
        long fmtDataStart = fs.Position;
        br.ReadUInt32();
        br.ReadUInt32();
        br.ReadUInt32();
        channels = (int)br.ReadUInt32();
        dsdRate = (int)br.ReadUInt32();
        int bitsPerSample = (int)br.ReadUInt32();
        ulong sampleCount = br.ReadUInt64();
        int blockBytes = (int)br.ReadUInt32();
        br.ReadUInt32();
        ulong consumed = (ulong)(fs.Position - fmtDataStart);
        if (consumed < fmtBytes)
            fs.Seek((long)(fmtBytes - consumed), SeekOrigin.Current);
        // Only 1–8 channels, rates of at least 1,000,000 Hz and 1 bit per sample are accepted.
        if (channels is < 1 or > 8 || dsdRate < 1000000 || bitsPerSample != 1)
            return Fail(out error, "DSF fmt invalid.");
        if (blockBytes <= 0)
            blockBytes = 4096;

        if (ReadFourCC(br) != "data")
            return Fail(out error, "DSF missing data.");
        // Header-only mode stops before reading the data size and takes duration from the
        // per-channel sample count.
        if (headerOnly)
        {
            durationSec = (double)sampleCount / dsdRate;
            return true;
        }
        ulong dataBytes = br.ReadUInt64();
        // The data chunk size also includes its 12-byte header.
        long dataBytesLong = (long)(dataBytes >= 12 ? dataBytes - 12 : dataBytes);
        // Unknown data size: fall back to the bytes remaining in the stream.
        if (dataBytesLong <= 0)
        {
            try
            {
                dataBytesLong = fs.Length - fs.Position;
            }
            catch
            {
                dataBytesLong = 0;
            }
        }
        if (dataBytesLong <= 0)
            return Fail(out error, "DSF data size unknown (empty network size?).");
        if (dataBytesLong > JalsafenHostGuard.MaxDsdRawConvertBytes)
            return Fail(out error,
                $"DSD payload {dataBytesLong >> 20} MiB exceeds convert ceiling " +
                $"({JalsafenHostGuard.MaxDsdRawConvertBytes >> 20} MiB). " +
                "Long SACD tracks need more RAM or a shorter extract.");
        if (JalsafenHostGuard.WouldExceedBudget(dataBytesLong + (8L << 20), "DSD planar"))
            return Fail(out error, JalsafenHostGuard.LastRefuseReason);

        // DSF data is a sequence of frames, each holding one block per channel in channel order. A
        // trailing partial frame is ignored by the division below.
        int frameBytes = channels * blockBytes;
        if (frameBytes <= 0)
            return Fail(out error, "DSF bad block size.");
        int frames = (int)(dataBytesLong / frameBytes);
        if (frames < 1)
            return Fail(out error, "DSF data short.");

        planar = new byte[channels][];
        for (int c = 0; c < channels; c++)
        {
            try
            {
                planar[c] = new byte[frames * blockBytes];
            }
            catch (OutOfMemoryException)
            {
                return Fail(out error, "OOM allocating DSD planar (host protected).");
            }
        }

        byte[] frame = new byte[frameBytes];
        for (int f = 0; f < frames; f++)
        {
            // Require a full frame — short reads must not corrupt planar blocks.
            int got = 0;
            // A single Read may return fewer bytes than asked, so it loops until the frame is
            // full, and end of stream ends the load.
            while (got < frameBytes)
            {
                int n = fs.Read(frame, got, frameBytes - got);
                if (n <= 0)
                    return Fail(out error, $"DSF truncated at block {f}/{frames} (network drop?).");
                got += n;
            }
            int srcOff = 0;
            for (int c = 0; c < channels; c++)
            {
                Buffer.BlockCopy(frame, srcOff, planar[c], f * blockBytes, blockBytes);
                srcOff += blockBytes;
            }
            // The safety check runs once every 1,024 frames.
            if ((f & 0x3FF) == 0) ProcessSafetyGuard.CheckNow("dsf-load");
        }

        // This value is a byte count: per-channel samples rounded up to whole bytes, capped at the
        // loaded length and rounded down to a multiple of 4. For example 1,000,003 samples gives
        // 125,001 bytes, kept as 125,000, which trims the last block's padding.
        int bitsTotal = (int)Math.Min((sampleCount + 7) / 8, (ulong)planar[0].Length);
        bitsTotal = bitsTotal / 4 * 4;
        if (bitsTotal < 4)
            return Fail(out error, "DSF no samples.");
        for (int c = 0; c < channels; c++)
            if (planar[c].Length > bitsTotal)
                Array.Resize(ref planar[c], bitsTotal);
        // Duration is bytes × 8 bits divided by the DSD rate.
        durationSec = bitsTotal * 8.0 / dsdRate;
        return true;
    }

    private static bool LoadDff(string path, out byte[][] planar, out int dsdRate, out int channels,
        out double durationSec, out string error, bool headerOnly)
    {
        planar = Array.Empty<byte[]>();
        // These defaults stand whenever the PROP chunk lacks an FS or CHNL entry, or comes after
        // the DSD chunk.
        dsdRate = 2822400;
        channels = 2;
        durationSec = 0;
        error = "";

        using var fs = PathSecurity.OpenMediaReadStream(path, null);
        using var br = new BinaryReader(fs, System.Text.Encoding.ASCII, leaveOpen: true);
        // DFF is big-endian: "FRM8", a 64-bit size, then the form type "DSD ".
        if (ReadFourCC(br) != "FRM8")
            return Fail(out error, "Bad DFF.");
        ulong formSize = ReadU64Be(br);
        if (formSize > 1UL << 30)
            return Fail(out error, "DFF form too large.");
        if (ReadFourCC(br) != "DSD ")
            return Fail(out error, "Bad DFF form.");

        byte[]? dsdBytes = null;
        // The form size counts from after the 12-byte ID and size header.
        long end = 12 + (long)formSize;
        int chunks = 0;
        // The loop stays inside both the form and the file and stops after 10,000 chunks.
        while (fs.Position + 12 <= end && fs.Position + 12 <= fs.Length && chunks++ < 10000)
        {
            string id = ReadFourCC(br);
            long size = (long)ReadU64Be(br);
            if (size < 0 || size > 1L << 30)
                return Fail(out error, "DFF chunk size absurd.");
            long next = fs.Position + size;
            if (next > fs.Length) break;
            // The form-type read here consumes 4 bytes even when it does not match, but the seek
            // to next below realigns the stream.
            if (id == "PROP" && ReadFourCC(br) == "SND ")
            {
                int subChunks = 0;
                while (fs.Position + 12 <= next && subChunks++ < 1000)
                {
                    string sid = ReadFourCC(br);
                    long ssz = (long)ReadU64Be(br);
                    long sNext = fs.Position + ssz;
                    if (sid == "FS  " && ssz >= 4)
                        dsdRate = (int)ReadU32Be(br);
                    else if (sid == "CHNL" && ssz >= 2)
                    {
                        // The first field of CHNL is the channel count. Values outside 1–8 fall
                        // back to 2.
                        channels = ReadU16Be(br);
                        if (channels is < 1 or > 8)
                            channels = 2;
                    }
                    fs.Seek(sNext, SeekOrigin.Begin);
                    // Chunks are padded to an even length, so an odd size is followed by one
                    // skipped pad byte.
                    if ((ssz & 1) != 0) fs.Seek(1, SeekOrigin.Current);
                }
            }
            else if (id == "DSD ")
            {
                if (headerOnly)
                {
                    // For example a 705,600-byte chunk with 2 channels is 352,800 bytes per
                    // channel. At 2,822,400 Hz that is 8 × 352,800 / 2,822,400 = 1 s.
                    durationSec = size / channels * 8.0 / dsdRate;
                    return true;
                }
                if (size > JalsafenHostGuard.MaxDsdRawConvertBytes)
                    return Fail(out error, "DFF DSD chunk too large.");
                dsdBytes = br.ReadBytes((int)size);
            }
            fs.Seek(next, SeekOrigin.Begin);
            if ((size & 1) != 0) fs.Seek(1, SeekOrigin.Current);
        }
        if (dsdBytes == null || dsdBytes.Length < channels * 4)
            return Fail(out error, "DFF no DSD data.");

        // Bytes per channel, rounded down to a multiple of 4. For example 10 bytes in 2 channels
        // give 5, kept as 4.
        int frames = dsdBytes.Length / channels / 4 * 4;
        if (frames < 4)
            return Fail(out error, "DFF short.");
        planar = new byte[channels][];
        for (int c = 0; c < channels; c++)
            planar[c] = new byte[frames];
        int len = frames * channels;
        // DFF interleaves single bytes by channel, so byte i belongs to channel i mod channels at
        // position i / channels.
        for (int i = 0; i < len; i++)
            planar[i % channels][i / channels] = dsdBytes[i];
        durationSec = frames * 8.0 / dsdRate;
        return true;
    }

    private static string ReadFourCC(BinaryReader br)
    {
        var b = br.ReadBytes(4);
        // A short read returns empty text, which matches no chunk ID, so the callers report a bad
        // or missing chunk.
        return b.Length < 4 ? "" : System.Text.Encoding.ASCII.GetString(b);
    }

    private static ulong ReadU64Be(BinaryReader br)
    {
        var b = br.ReadBytes(8);
        // The file stores big-endian values, so the bytes are reversed on little-endian hosts
        // before BitConverter reads them.
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        return BitConverter.ToUInt64(b, 0);
    }

    private static uint ReadU32Be(BinaryReader br)
    {
        var b = br.ReadBytes(4);
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        return BitConverter.ToUInt32(b, 0);
    }

    private static int ReadU16Be(BinaryReader br)
    {
        var b = br.ReadBytes(2);
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        return BitConverter.ToUInt16(b, 0);
    }
}
