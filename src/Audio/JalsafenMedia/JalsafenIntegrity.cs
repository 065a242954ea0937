/*
 * Checks a decoded PCM buffer before it is accepted: rate and channel ranges, frame alignment,
 * minimum length, agreement with the reported duration and with a FLAC STREAMINFO sample count,
 * non-silent content, and float clipping. Each failed check writes LastReport and returns through
 * FailStrict, so StrictMode decides whether it rejects or only records; a null result always
 * returns false. The two sampling helpers read a bounded number of positions, so their cost stays
 * fixed on very large buffers.
 */
namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Post-decode validation so the app never accepts a truncated or malformed
/// buffer (common cause of crashes after a native decode failure).
/// </summary>
public static class JalsafenIntegrity
{
    /// <summary>
    /// Static and shared across calls; cleared at the start of each ValidateNative call, then holds
    /// either the failing reason or the OK summary.
    /// </summary>
    public static string LastReport { get; private set; } = "";

    /// <summary>
    /// When true (default), validation failures reject the buffer; when false,
    /// they log + return true so playback can continue on partial/odd codecs.
    /// </summary>
    public static bool StrictMode { get; set; } = true;

    public static bool ValidateNative(JalsafenDecodeResult r, string path,
        long? flacStreamSamples = null)
    {
        LastReport = "";
        if (r == null)
        {
            LastReport = "null result";
            return false;
        }
        if (r.SampleRate is < 8000 or > 1_536_000)
        {
            LastReport = $"bad rate {r.SampleRate}";
            return FailStrict();
        }
        if (r.Channels is < 1 or > 32)
        {
            LastReport = $"bad channels {r.Channels}";
            return FailStrict();
        }
        if (r.Interleaved == null || r.Interleaved.Length < r.Channels * 2)
        {
            LastReport = "empty PCM";
            return FailStrict();
        }
        // Float buffers use 4 bytes per sample, 24-bit integer PCM is packed as 3 bytes, and other
        // widths use bits/8 with at least 1; stereo 24-bit therefore gives 6-byte frames.
        int sampleBytes = r.IsFloat32 ? 4 : Math.Max(1, r.BitsPerSample / 8);
        if (r.BitsPerSample == 24 && !r.IsFloat32) sampleBytes = 3;
        int frameBytes = r.Channels * sampleBytes;
        if (frameBytes <= 0 || r.Interleaved.Length % frameBytes != 0)
        {
            LastReport = $"PCM length {r.Interleaved.Length} not aligned to frame {frameBytes}";
            return FailStrict();
        }
        int frames = r.Interleaved.Length / frameBytes;
        if (frames < 16)
        {
            LastReport = "too few frames";
            return FailStrict();
        }
        if (r.DurationSeconds > 0 && r.SampleRate > 0)
        {
            double expectFrames = r.DurationSeconds * r.SampleRate;
            // Only a mismatch that is both over 5% and over one second of frames fails: at 44100
            // Hz and 10 s, 400000 frames is 9.3% short but only 41000 frames off, so it passes.
            if (Math.Abs(frames - expectFrames) / Math.Max(expectFrames, 1) > 0.05 &&
                Math.Abs(frames - expectFrames) > r.SampleRate)
            {
                LastReport = $"duration mismatch frames={frames} expect~{expectFrames:F0}";
                return FailStrict();
            }
        }
        if (flacStreamSamples is > 0 && frames > 0)
        {
            var network = Security.PathSecurity.LooksLikeNetworkOrFusePath(path);
            long expected = flacStreamSamples.Value;
            long diff = Math.Abs(frames - expected);
            // Network paths get a wider tolerance (at least 2 s or 16384 frames, and 5%) than
            // local files (at least 0.5 s or 4096 frames, and 2%); both limits must be exceeded to
            // fail.
            long allow = network
                ? Math.Max(r.SampleRate * 2L, 16384)
                : Math.Max(r.SampleRate / 2, 4096);
            double rel = (double)diff / Math.Max(expected, 1);
            double relMax = network ? 0.05 : 0.02;
            if (diff > allow && rel > relMax)
            {
                LastReport = network
                    ? $"FLAC network sample count {frames} != STREAMINFO {expected} (incomplete mount read?)"
                    : $"FLAC sample count {frames} != STREAMINFO {expected}";
                return FailStrict();
            }
        }
        if (!HasSignalEnergy(r.Interleaved, frameBytes, r.IsFloat32, r.BitsPerSample))
        {
            LastReport = "PCM appears silent/stuck (possible decoder failure)";
            // Many slow smbfs mounts return short FLAC rdata while Length looks
            // large; do not teach a false-silent blacklist from a bad remote read.
            if (!Security.PathSecurity.LooksLikeNetworkOrFusePath(path))
            {
                // Silence is rejected only for local files larger than 64 KiB; if reading the
                // length throws, validation continues.
                try
                {
                    if (new FileInfo(path).Length > 65536)
                        return FailStrict();
                }
                catch { }
            }
        }
        if (r.IsFloat32 && ClippedFraction(r.Interleaved) > 0.02)
        {
            LastReport = "excessive float clipping";
            return FailStrict();
        }
        LastReport = $"OK frames={frames} {r.SampleRate}Hz {r.Channels}ch S{r.BitsPerSample} native={r.IsNative}";
        return true;
    }

    /// <summary>Result for a failed check: false in strict mode (reject), true to log only.</summary>
    private static bool FailStrict() => !StrictMode;

    private static bool HasSignalEnergy(byte[] pcm, int frameBytes, bool isFloat, int bits)
    {
        int step = Math.Max(frameBytes, 1);
        // Up to 4096 frames are probed at an even stride; 1,000,000 frames gives a stride of 244
        // frames.
        int sampleCount = Math.Min(pcm.Length / step, 4096);
        if (sampleCount <= 0) return false;
        long stride = Math.Max(1, pcm.Length / step / sampleCount);
        int nonZero = 0;
        for (int k = 0; k < sampleCount; k++)
        {
            int off = (int)(k * stride * step);
            if (off + step > pcm.Length) break;
            if (isFloat)
            {
                float v = BitConverter.ToSingle(pcm, off);
                if (Math.Abs(v) > 1e-7f) nonZero++;
            }
            else if (bits <= 16)
            {
                if (BitConverter.ToInt16(pcm, off) != 0) nonZero++;
            }
            else if (bits <= 24)
            {
                int o = off;
                // Little-endian 24-bit sample, sign-extended through the top byte; only the first
                // sample of each probed frame is read.
                int v = pcm[o] | (pcm[o + 1] << 8) | ((sbyte)pcm[o + 2] << 16);
                if (v != 0) nonZero++;
            }
            else if (BitConverter.ToInt32(pcm, off) != 0) nonZero++;
        }
        // More than 1/64 of the probed frames must be non-zero, so with 4096 probes at least 65
        // are needed.
        return nonZero > sampleCount / 64;
    }

    private static double ClippedFraction(byte[] pcm)
    {
        int n = pcm.Length / 4;
        if (n <= 0) return 0;
        int clipped = 0;
        // Probes about 8192 interleaved floats across all channels; a value at or above 0.999 in
        // magnitude counts as clipped.
        int step = Math.Max(1, n / 8192);
        int counted = 0;
        for (int i = 0; i < n; i += step)
        {
            float v = BitConverter.ToSingle(pcm, i * 4);
            if (Math.Abs(v) >= 0.999f) clipped++;
            counted++;
        }
        if (counted <= 0) return 0;
        return (double)clipped / counted;
    }
}
