/*
 * Decodes Apple Lossless audio from an MP4 container into one interleaved little-endian integer
 * PCM buffer, and probes rate, channels, depth and duration without decoding the audio. TryDecode
 * and TryProbe both validate the path, read the whole file through the host guard and call
 * TryOpen, which takes the track from the demuxer and parses the config cookie. TryDecode checks
 * the estimated output size against the memory budget before allocating. It then hands each packet
 * to DecodePacket, which reads element headers, runs EntropyDecode and Unpredict per channel
 * through DecodeChannel, and unmixes pairs. One Scratch instance and one planar frame array are
 * overwritten by every packet, so packets are decoded strictly in order.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Apple Lossless (ALAC) in M4A, decoded in-house over JalsafenMp4Demux: ALACSpecificConfig
/// cookie, adaptive Golomb-Rice entropy, the adaptive predictor and the stereo mid/side unmix.
/// Output is integer PCM LE (16, 24 or 32 bits; 20-bit is left-justified in 24).
/// </summary>
internal static class JalsafenAlacDecoder
{
    // Element tags of an ALAC packet.
    private const int IdSce = 0, IdCpe = 1, IdLfe = 3, IdDse = 4, IdFil = 6, IdEnd = 7;

    // Entropy coder constants: the mean is held in 9-bit fixed point.
    private const int QbShift = 9;
    /// <summary>
    /// Qb is 512, the fixed-point value 1.0 for the running mean.
    /// </summary>
    private const int Qb = 1 << QbShift;
    private const int MMulShift = 2;
    /// <summary>
    /// MDenShift is 9 - 2 - 1 = 6, used with MOff (1 &lt;&lt; 4 = 16) to pick the Rice parameter of
    /// a zero run.
    /// </summary>
    private const int MDenShift = QbShift - MMulShift - 1;
    private const int MOff = 1 << (MDenShift - 2);
    private const int BitOff = 24;
    /// <summary>
    /// A prefix of nine ones is the escape to a raw value, so the prefix loop never reads more than
    /// nine bits.
    /// </summary>
    private const int MaxPrefix = 9;

    /// <summary>
    /// Fields parsed from the ALACSpecificConfig cookie by TryOpen and range-checked there before
    /// any decode uses them.
    /// </summary>
    private sealed class Config
    {
        public int FrameLength, BitDepth, Pb, Mb, Kb, Channels, SampleRate;
    }

    /// <summary>
    /// Returns null with error set on every failure; OutOfMemoryException is caught separately so
    /// the process guard can check memory right after.
    /// </summary>
    public static JalsafenDecodeResult? TryDecode(string path, out string? error)
    {
        error = "";
        // The validator returns null on rejection, which becomes an empty path here.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) { error = "path rejected"; return null; }
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error)) return null;
            if (!TryOpen(file, out var track, out var cfg, out error)) return null;

            int ch = cfg.Channels;
            // 20-bit sources are written in 24-bit containers, so outBits is only 16, 24 or 32.
            int outBits = cfg.BitDepth == 16 ? 16 : cfg.BitDepth == 32 ? 32 : 24;
            int outBytes = outBits / 8;
            // The estimate assumes every packet is full, for example 1000 packets × 4096 × 2
            // channels × 2 bytes = 16,384,000 bytes; the unused tail is trimmed after decoding.
            long estBytes = (long)track.Samples.Count * cfg.FrameLength * ch * outBytes;
            if (estBytes > JalsafenPcmDecoder.MaxPcmBytes || JalsafenHostGuard.WouldExceedBudget(estBytes, "ALAC decode"))
            {
                error = estBytes > JalsafenPcmDecoder.MaxPcmBytes ? "ALAC PCM exceeds memory budget." : JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            // Checks process memory before the large output allocation, not after.
            ProcessSafetyGuard.CheckNow("alac-decode");

            var pcm = new byte[estBytes];
            // Planar per-channel sample buffers, reused by every packet and interleaved into pcm
            // after each one.
            var frame = new int[ch][];
            for (int c = 0; c < ch; c++) frame[c] = new int[cfg.FrameLength];
            var state = new Scratch(cfg.FrameLength);
            long pos = 0;
            for (int p = 0; p < track.Samples.Count; p++)
            {
                // A negative count marks a malformed packet and aborts the whole decode.
                int n = DecodePacket(track.Samples[p], cfg, frame, state);
                if (n < 0) { error = $"ALAC packet {p} is corrupt."; return null; }
                for (int i = 0; i < n; i++)
                {
                    for (int c = 0; c < ch; c++, pos += outBytes)
                    {
                        int v = frame[c][i];
                        // Left-justifies 20-bit samples, for example 0x7FFFF becomes 0x7FFFF0.
                        if (cfg.BitDepth == 20) v <<= 4;
                        // Writes the sample low byte first; for 16-bit output, -2 becomes FE FF.
                        for (int b = 0; b < outBytes; b++) pcm[pos + b] = (byte)(v >> (8 * b));
                    }
                }
            }
            // A short final packet leaves pcm larger than what was written, so it is cut to the
            // bytes produced.
            if (pos < pcm.Length) Array.Resize(ref pcm, (int)pos);
            if (pcm.Length == 0) { error = "ALAC produced no PCM."; return null; }
            // Duration divides bytes by bytes per second, for example 44100 Hz × 2 channels × 2
            // bytes = 176,400 per second.
            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = cfg.SampleRate,
                Channels = ch,
                BitsPerSample = outBits,
                IsFloat32 = false,
                EngineLabel = $"JalsafenMedia ALAC S{cfg.BitDepth}",
                DurationSeconds = (double)pcm.Length / ((long)cfg.SampleRate * ch * outBytes),
                IsNative = true,
                CodecFamily = "alac"
            };
        }
        catch (OutOfMemoryException)
        {
            error = "ALAC OOM — host protected.";
            // The guard check runs after the failed allocation so the process can be ended if
            // memory stays high.
            ProcessSafetyGuard.CheckNow("alac-oom");
            return null;
        }
        catch (Exception ex) { error = "ALAC: " + ex.Message; return null; }
    }

    /// <summary>
    /// Returns false with zeroed outputs on failure; duration comes from packet counts and needs no
    /// decoding.
    /// </summary>
    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double durationSec, out string? error)
    {
        rate = channels = bits = 0; durationSec = 0; error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) return false;
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error)) return false;
            if (!TryOpen(file, out var track, out var cfg, out error)) return false;
            rate = cfg.SampleRate;
            channels = cfg.Channels;
            bits = cfg.BitDepth;
            // Every packet holds FrameLength samples except a last partial one, whose count sits
            // in its first element header (3-bit tag, 4-bit instance, 12 unused bits, 4-bit flags).
            byte[] last = track.Samples[^1];
            // All packets but the last count as full, for example 9 × 4096 = 36,864 frames.
            long frames = (long)(track.Samples.Count - 1) * cfg.FrameLength;
            var br = new BitReader(last);
            // The 16 bits skipped next are the 4-bit instance tag and the 12 unused bits, which
            // leaves the 4-bit flags for the next read.
            int tag = br.Read(3);
            br.Read(16);
            // Flag bit 8 marks a partial packet whose 32-bit sample count follows, so a last
            // packet of 1000 gives 37,864 frames; otherwise a full FrameLength is added.
            frames += (tag is IdSce or IdCpe or IdLfe) && (br.Read(4) & 8) != 0 ? (uint)br.Read(32) : cfg.FrameLength;
            durationSec = (double)frames / rate;
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Fails unless the demuxed track is ALAC with a cookie of valid ranges and at least one
    /// sample.
    /// </summary>
    private static bool TryOpen(byte[] file, out JalsafenMp4Demux.Track track, out Config cfg, out string error)
    {
        track = null!;
        cfg = null!;
        if (!JalsafenMp4Demux.TryOpen(file, out var t, out error)) return false;
        if (t!.Codec != JalsafenMp4Demux.CodecKind.Alac)
        {
            error = "Not ALAC (AAC track).";
            return false;
        }
        byte[] c = t.DecoderConfig;
        // Sample rate sits at offset 20, so at least 24 bytes are needed.
        if (c.Length < 24) { error = "ALAC cookie too short."; return false; }
        // ALACSpecificConfig, big-endian: frameLength(4) compatibleVersion(1) bitDepth(1) pb(1)
        // mb(1) kb(1) numChannels(1) maxRun(2) maxFrameBytes(4) avgBitRate(4) sampleRate(4).
        cfg = new Config
        {
            FrameLength = BinaryPrimitives.ReadInt32BigEndian(c),
            BitDepth = c[5],
            Pb = c[6],
            Mb = c[7],
            Kb = c[8],
            Channels = c[9],
            SampleRate = BinaryPrimitives.ReadInt32BigEndian(c.AsSpan(20)),
        };
        // These limits keep later buffer sizes and shifts in range: FrameLength sizes every
        // Scratch array, and Channels sizes the frame array.
        if (cfg.FrameLength is < 1 or > 65536 || cfg.BitDepth is not (16 or 20 or 24 or 32)
            || cfg.Channels is < 1 or > 8 || cfg.SampleRate <= 0 || t.Samples.Count == 0)
        {
            error = "ALAC cookie invalid.";
            return false;
        }
        track = t;
        return true;
    }

    /// <summary>
    /// Per-decode working buffers sized from FrameLength; Shift holds two entries per sample
    /// because a pair stores its low bits interleaved.
    /// </summary>
    private sealed class Scratch
    {
        public readonly int[] Predictor, MixU, MixV, Shift;
        /// <summary>
        /// 32 entries cover any coefficient count, since that count is read as a 5-bit field.
        /// </summary>
        public readonly short[] CoefsU = new short[32], CoefsV = new short[32];

        public Scratch(int frameLength)
        {
            Predictor = new int[frameLength];
            MixU = new int[frameLength];
            MixV = new int[frameLength];
            Shift = new int[frameLength * 2];
        }
    }

    /// <summary>
    /// Decodes one packet into out[channel][sample]; returns the sample count, or -1 when the
    /// packet is malformed.
    /// </summary>
    private static int DecodePacket(byte[] packet, Config cfg, int[][] outCh, Scratch s)
    {
        // Elements are read until every configured channel is filled or an END tag appears.
        var br = new BitReader(packet);
        int channelIndex = 0;
        // Starts at a full frame; a partial header changes it for the rest of the packet, and it
        // is the value returned.
        int numSamples = cfg.FrameLength;
        while (channelIndex < cfg.Channels)
        {
            int tag = br.Read(3);
            if (tag is IdSce or IdLfe or IdCpe)
            {
                bool stereo = tag == IdCpe;
                // A pair that would run past the configured channel count is malformed.
                if (stereo && channelIndex + 2 > cfg.Channels) return -1;
                br.Read(4); // element instance tag
                // The 12 unused header bits must be zero.
                if (br.Read(12) != 0) return -1;
                int header = br.Read(4);
                bool partial = (header & 8) != 0;
                // Header bits: 8 is partial, 4 and 2 hold the shifted byte count, 1 is escape;
                // 0b1010 means partial with one byte shifted.
                int bytesShifted = (header >> 1) & 3;
                bool escape = (header & 1) != 0;
                if (bytesShifted == 3) return -1;
                // Shifted bytes become bits; for a 24-bit pair with one byte shifted, chanBits is
                // 24 - 8 + 1 = 17.
                int shift = bytesShifted * 8;
                // The side channel of a pair carries one bit more than the stored depth.
                int chanBits = cfg.BitDepth - shift + (stereo ? 1 : 0);
                if (partial) numSamples = (int)(uint)br.Read(32);
                // Rejects counts beyond the frame buffers, including 32-bit values that wrap
                // negative.
                if (numSamples < 0 || numSamples > cfg.FrameLength) return -1;

                int mixBits = 0, mixRes = 0;
                if (!escape)
                {
                    mixBits = br.Read(8);
                    // mixRes is a signed byte, so values of 128 and above become negative.
                    mixRes = (sbyte)br.Read(8);
                    // The U predictor header comes first and the V header follows only in a pair;
                    // each writes its own coefficient array.
                    ReadPredictorHeader(br, s.CoefsU, out int modeU, out int denShiftU, out int pbFactorU, out int numU);
                    int modeV = 0, denShiftV = 0, pbFactorV = 0, numV = 0;
                    if (stereo)
                        ReadPredictorHeader(br, s.CoefsV, out modeV, out denShiftV, out pbFactorV, out numV);

                    // The shift bits (low bytes split off before coding) come first; the entropy
                    // data follows them.
                    long shiftPos = br.Position;
                    br.Position += (long)shift * numSamples * (stereo ? 2 : 1);

                    // U is decoded fully before V because their entropy data is stored one after
                    // the other.
                    if (!DecodeChannel(br, cfg, s, pbFactorU, modeU, s.CoefsU, numU, denShiftU, chanBits, numSamples, s.MixU))
                        return -1;
                    if (stereo && !DecodeChannel(br, cfg, s, pbFactorV, modeV, s.CoefsV, numV, denShiftV, chanBits, numSamples, s.MixV))
                        return -1;

                    if (shift != 0)
                    {
                        long resume = br.Position;
                        br.Position = shiftPos;
                        int per = stereo ? 2 : 1;
                        // The shift bits are read back from where they were skipped; for a pair
                        // they alternate left, right.
                        for (int i = 0; i < numSamples * per; i++) s.Shift[i] = br.Read(shift);
                        // Returns to the end of the entropy data so the next element tag is read
                        // from the right place.
                        br.Position = resume;
                    }
                }
                else
                {
                    // Uncompressed: samples at the full stored depth, interleaved for a pair.
                    chanBits = cfg.BitDepth;
                    // Raw samples already carry the full depth, so no low bits are merged in.
                    shift = 0;
                    for (int i = 0; i < numSamples; i++)
                    {
                        // In a pair the raw samples alternate U, V.
                        s.MixU[i] = ReadRawSample(br, chanBits);
                        if (stereo) s.MixV[i] = ReadRawSample(br, chanBits);
                    }
                }

                int[] u = outCh[channelIndex];
                if (!stereo)
                {
                    for (int i = 0; i < numSamples; i++)
                        u[i] = shift != 0 ? (s.MixU[i] << shift) | s.Shift[i] : s.MixU[i];
                    channelIndex++;
                }
                else
                {
                    int[] v = outCh[channelIndex + 1];
                    for (int i = 0; i < numSamples; i++)
                    {
                        int l = s.MixU[i], r = s.MixV[i];
                        // Mid/side unmix: U is the weighted mid, V the side (left minus right).
                        if (mixRes != 0)
                        {
                            // Worked example: U = 10, V = 4, mixRes = 1, mixBits = 1 give l = 10 +
                            // 4 - 2 = 12 and r = 8; with mixRes 0, U and V are taken as left and
                            // right unchanged.
                            l = s.MixU[i] + s.MixV[i] - ((mixRes * s.MixV[i]) >> mixBits);
                            r = l - s.MixV[i];
                        }
                        if (shift != 0)
                        {
                            // Even Shift entries belong to the left channel and odd ones to the
                            // right.
                            l = (l << shift) | s.Shift[i * 2];
                            r = (r << shift) | s.Shift[i * 2 + 1];
                        }
                        u[i] = l;
                        v[i] = r;
                    }
                    channelIndex += 2;
                }
            }
            else if (tag == IdDse)
            {
                br.Read(4); // element instance tag
                bool align = br.Read(1) != 0;
                int count = br.Read(8);
                // A count of 255 continues with a second byte, so up to 510 bytes can be skipped.
                if (count == 255) count += br.Read(8);
                // The align flag makes the data start on a byte boundary.
                if (align) br.AlignToByte();
                br.Position += count * 8L;
            }
            else if (tag == IdFil)
            {
                int count = br.Read(4);
                // A count of 15 is an escape: the next byte adds to 14, so the fill covers 14 to
                // 269 bytes.
                if (count == 15) count += br.Read(8) - 1;
                br.Position += count * 8L;
            }
            else if (tag == IdEnd)
            {
                // END stops the packet even when channels remain; those are cleared below.
                break;
            }
            else
            {
                // CCE and PCE elements are not used by ALAC streams.
                return -1;
            }
            // Reads past the end return zero bits, so overrun is only caught by comparing the
            // position after each element.
            if (br.Position > br.Length) return -1;
        }
        // Channels the packet did not carry are silent.
        for (int c = channelIndex; c < cfg.Channels; c++) Array.Clear(outCh[c], 0, numSamples);
        // Samples of this packet, which the caller interleaves into the output.
        return numSamples;
    }

    /// <summary>
    /// The first byte splits into mode (high nibble) and denShift (low nibble), the second into
    /// pbFactor (3 bits) and the coefficient count (5 bits).
    /// </summary>
    private static void ReadPredictorHeader(BitReader br, short[] coefs, out int mode, out int denShift, out int pbFactor, out int num)
    {
        int h = br.Read(8);
        mode = h >> 4;
        denShift = h & 15;
        h = br.Read(8);
        pbFactor = h >> 5;
        num = h & 31;
        // Each coefficient is a signed 16-bit value.
        for (int i = 0; i < num; i++) coefs[i] = (short)br.Read(16);
    }

    /// <summary>
    /// Sign-extends to chanBits; above 16 bits the top 16 are read first, for example for 24 bits
    /// they are shifted into bits 8 to 23 and the low 8 bits are ORed in.
    /// </summary>
    private static int ReadRawSample(BitReader br, int chanBits)
    {
        int shift = 32 - chanBits;
        if (chanBits <= 16)
            return (br.Read(chanBits) << shift) >> shift;
        int hi = (br.Read(16) << 16) >> shift;
        return hi | br.Read(chanBits - 16);
    }

    private static bool DecodeChannel(BitReader br, Config cfg, Scratch s, int pbFactor, int mode, short[] coefs, int num,
        int denShift, int chanBits, int numSamples, int[] mix)
    {
        // The stream's Pb is scaled by the per-channel factor, for example Pb 40 with factor 4
        // stays 40.
        if (!EntropyDecode(br, cfg.Mb, cfg.Pb * pbFactor / 4, cfg.Kb, numSamples, chanBits, s.Predictor))
            return false;
        if (mode != 0)
        {
            // Mode 1 adds a first-order integrator before the adaptive predictor.
            Unpredict(s.Predictor, s.Predictor, numSamples, coefs, 31, chanBits, 0);
        }
        // The coefficient array is adapted in place while predicting, so the decoded header values
        // are consumed by this call.
        Unpredict(s.Predictor, mix, numSamples, coefs, num, chanBits, denShift);
        return true;
    }

    /// <summary>
    /// Adaptive Golomb-Rice decode of numSamples residuals. The Rice parameter follows a running
    /// mean (mb); when the mean falls low, a run length of zeros is coded instead.
    /// </summary>
    private static bool EntropyDecode(BitReader br, int mb0, int pb, int kb, int numSamples, int maxBits, int[] dst)
    {
        // wb masks the zero-run parameter to kb bits.
        int wb = (1 << kb) - 1;
        uint mb = (uint)mb0;
        int zmode = 0;
        int c = 0;
        while (c < numSamples)
        {
            // k is floor(log2((mb >> 9) + 3)) capped at kb; mb = 5120 gives log2(13), so k = 3.
            int k = Math.Min(31 - BitOperations.LeadingZeroCount((uint)((mb >> QbShift) + 3)), kb);
            int m = (1 << k) - 1;
            uint n = ReadRice(br, m, k, maxBits);
            // After a zero run zmode adds one, then the value unfolds as 0, -1, 1, -2, 2 for nd =
            // 0 to 4.
            uint nd = n + (uint)zmode;
            int del = (int)((nd + 1) >> 1);
            dst[c++] = (nd & 1) != 0 ? -del : del;
            // The mean moves toward pb × nd and decays by pb/512 of itself each sample.
            mb = (uint)pb * nd + mb - (((uint)pb * mb) >> QbShift);
            // A very large value pins the mean at 0xFFFF.
            if (n > 0xFFFF) mb = 0xFFFF;
            zmode = 0;
            // A mean below 128 (a quarter of Qb) switches to a run length of zeros, but only while
            // samples remain.
            if ((mb << MMulShift) < Qb && c < numSamples)
            {
                zmode = 1;
                // With mb = 0, 32 - 24 + (16 >> 6) gives a run parameter of 8.
                k = BitOperations.LeadingZeroCount(mb) - BitOff + (int)((mb + MOff) >> MDenShift);
                int mz = ((1 << k) - 1) & wb;
                uint run = ReadRice(br, mz, k, 16);
                // A run that would pass the sample count makes the channel fail, not write past
                // dst.
                if (c + run > numSamples) return false;
                for (uint j = 0; j < run; j++) dst[c++] = 0;
                // A run of 65535 or more leaves no offset on the next value.
                if (run >= 65535) zmode = 0;
                mb = 0;
            }
            // Overrun shows up only as a position past the end, since the reader pads with zero
            // bits.
            if (br.Position > br.Length) return false;
        }
        return true;
    }

    /// <summary>
    /// One Rice value: a unary prefix of ones ended by a zero, then k bits where values 0 and 1
    /// take only k-1 bits. Nine ones escape to a raw value of maxBits.
    /// </summary>
    private static uint ReadRice(BitReader br, int m, int k, int maxBits)
    {
        // Counts leading ones up to the escape length; a zero ends the prefix and is consumed.
        int prefix = 0;
        while (prefix < MaxPrefix && br.Read(1) == 1) prefix++;
        if (prefix >= MaxPrefix)
            return (uint)br.Read(maxBits);
        // With k 1, m is 1 and no suffix bits follow, so the value is the prefix count.
        if (k == 1)
            return (uint)prefix;
        // Worked example with k = 3, m = 7 and prefix 2: bits 101 give 14 + 5 - 1 = 18, while 00x
        // gives 14 and uses only two bits.
        uint v = (uint)br.Peek(k);
        uint result = (uint)(prefix * m);
        if (v < 2)
        {
            br.Position += k - 1;
            return result;
        }
        br.Position += k;
        return result + v - 1;
    }

    /// <summary>
    /// Runs the adaptive FIR predictor back over residuals: each coefficient is nudged by the
    /// sign of the residual until the residual's sign is used up. numActive 31 is a plain
    /// first-order sum; 0 copies.
    /// </summary>
    private static void Unpredict(int[] pc, int[] outBuf, int num, short[] coefs, int numActive, int chanBits, int denShift)
    {
        // chanShift sign-extends each result to chanBits, for example a shift of 16 for 16-bit
        // samples.
        int chanShift = 32 - chanBits;
        // denHalf rounds the scaled prediction to nearest; it is zero when denShift is zero.
        int denHalf = denShift > 0 ? 1 << (denShift - 1) : 0;
        if (num == 0) return;
        outBuf[0] = pc[0];
        if (numActive == 0)
        {
            // Skipped when called in place, since the data is already there.
            if (!ReferenceEquals(pc, outBuf)) Array.Copy(pc, 1, outBuf, 1, num - 1);
            return;
        }
        if (numActive == 31)
        {
            // First-order integrator: each output is the previous output plus the residual,
            // wrapped to chanBits.
            int prev = outBuf[0];
            for (int j = 1; j < num; j++)
            {
                prev = ((pc[j] + prev) << chanShift) >> chanShift;
                outBuf[j] = prev;
            }
            return;
        }
        // The first numActive samples lack enough history and are integrated the same way.
        for (int j = 1; j <= numActive && j < num; j++)
            outBuf[j] = ((pc[j] + outBuf[j - 1]) << chanShift) >> chanShift;

        int lim = numActive + 1;
        for (int j = lim; j < num; j++)
        {
            int sum = 0;
            // The oldest sample in the window is the reference; the prediction uses differences
            // from it and adds it back.
            int top = outBuf[j - lim];
            for (int k = 0; k < numActive; k++)
                sum += coefs[k] * (outBuf[j - 1 - k] - top);
            int del = pc[j];
            int del0 = del;
            int sg = Math.Sign(del);
            del += top + ((sum + denHalf) >> denShift);
            outBuf[j] = (del << chanShift) >> chanShift;
            // Adaptation walks coefficients from the oldest tap and stops once the residual's
            // magnitude is used up, so sign and size of the residual set how many taps move.
            if (sg > 0)
            {
                for (int k = numActive - 1; k >= 0; k--)
                {
                    int dd = top - outBuf[j - 1 - k];
                    int sgn = Math.Sign(dd);
                    coefs[k] -= (short)sgn;
                    del0 -= (numActive - k) * ((sgn * dd) >> denShift);
                    if (del0 <= 0) break;
                }
            }
            else if (sg < 0)
            {
                for (int k = numActive - 1; k >= 0; k--)
                {
                    int dd = top - outBuf[j - 1 - k];
                    int sgn = Math.Sign(dd);
                    coefs[k] += (short)sgn;
                    del0 -= (numActive - k) * ((-sgn * dd) >> denShift);
                    if (del0 >= 0) break;
                }
            }
        }
    }

    /// <summary>MSB-first bit reader; reads past the end yield zero bits.</summary>
    private sealed class BitReader
    {
        private readonly byte[] _data;

        public BitReader(byte[] data) => _data = data;

        public long Position { get; set; }
        public long Length => _data.LongLength * 8;

        public int Peek(int bits)
        {
            long acc = 0;
            for (int i = 0; i < bits; i++)
            {
                long p = Position + i;
                // Bits past the end read as zero.
                int bit = p < Length ? (_data[p >> 3] >> (7 - (int)(p & 7))) & 1 : 0;
                acc = (acc << 1) | (uint)bit;
            }
            return (int)acc;
        }

        public int Read(int bits)
        {
            int v = Peek(bits);
            Position += bits;
            return v;
        }

        /// <summary>
        /// Rounds up to a multiple of 8, for example 13 becomes 16.
        /// </summary>
        public void AlignToByte() => Position = (Position + 7) & ~7L;
    }
}
