/*
 * Decodes an MP3 file into interleaved 32-bit float PCM, and probes its basic format, through a
 * native mpg123-backed decoder. TryDecodeFloat validates the path, checks engine availability and
 * memory budgets, and strips a leading ID3v2 tag before decoding. It then trims encoder delay and
 * padding read from a LAME header, using 576 frames of delay when none is found. Finally it zeroes
 * non-finite samples and packs the result with a rough bitrate and a CBR/VBR label. TryProbe reads
 * only the head of the file, and the byte scanners SkipId3v2, ReadLameGapless and DetectVbr work
 * on tag-stripped bytes.
 */
using System;
using IxvoTo.Core.Dsp;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;
internal static class JalsafenMp3Decoder
{
    public static JalsafenDecodeResult? TryDecodeFloat(string path, out string error)
    {
        error = "";
        // A rejected path comes back as null and is turned into an empty string, so one length
        // check catches it.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            error = "path rejected";
            return null;
        }
        if (!JalsafenMp3Native.IsAvailable)
        {
            error = "JalsafenMp3 engine unavailable (libmpg123.so.0 not found).";
            return null;
        }
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error))
                return null;
            long diskBytes = file.Length;
            ReadOnlySpan<byte> span = SkipId3v2(file);
            ProcessSafetyGuard.CheckNow("mp3-decode");
            if (JalsafenHostGuard.IsMemoryPressureHigh())
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            // The pre-decode estimate is 48 PCM bytes per file byte, capped at MaxPcmBytes: a 5 MB
            // file is budgeted as 240 MB.
            long estPcmBytes = Math.Min(diskBytes * 48L, JalsafenPcmDecoder.MaxPcmBytes);
            if (JalsafenHostGuard.WouldExceedBudget(estPcmBytes, "MP3 decode"))
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            if (!JalsafenMp3Native.TryDecode(span, out float[]? data, out int rate, out int ch, out error) || data is null)
                return null;
            // A rate outside 8..48 kHz, or more than two channels, is treated as a bad decode.
            if (rate is < 8000 or > 48000 || ch is < 1 or > 2)
            {
                error = "MP3 header invalid after decode.";
                return null;
            }
            var (delay, padding) = ReadLameGapless(file);
            if (delay <= 0 && padding <= 0)
                delay = 576;
            if (delay > 0 || padding > 0)
            {
                int frames = data.Length / ch;
                // Start is clamped into the frame range, and end keeps at least 32 frames after
                // start where possible. Example: 100000 frames with delay 576 and padding 1000
                // give start 576 and end 99000, keeping 98424 frames.
                int start = Math.Min(Math.Max(0, delay), Math.Max(0, frames - 1));
                int end = Math.Max(start + 32, frames - Math.Max(0, padding));
                end = Math.Min(end, frames);
                // The copy happens only when at least 32 frames survive; otherwise the untrimmed
                // data is kept.
                if (end > start && (end - start) * ch >= ch * 32)
                {
                    int span2 = (end - start) * ch;
                    var trimmed = new float[span2];
                    Array.Copy(data, start * ch, trimmed, 0, span2);
                    data = trimmed;
                }
            }
            for (int i = 0; i < data.Length; i++)
            {
                float v = data[i];
                if (float.IsNaN(v) || float.IsInfinity(v)) data[i] = 0f;
            }
            // The actual decoded size is checked against the same cap the pre-decode estimate
            // used.
            if (data.LongLength * 4L > JalsafenPcmDecoder.MaxPcmBytes)
            {
                error = "MP3 PCM exceeds memory budget.";
                return null;
            }
            byte[] pcm = JalsafenPcmPack.FloatsToBytes(data, data.Length);
            // Duration in seconds divides all samples by rate times channels, e.g. 2,646,000
            // stereo samples at 44.1 kHz is 30 s.
            double dur = rate > 0 && ch > 0 ? data.Length / (double)(rate * ch) : 0;
            bool vbr = DetectVbr(file);
            string tag = vbr ? "VBR" : "CBR";
            string gapless = delay > 0 || padding > 0 ? " gapless" : "";
            // Average bitrate uses the whole file size, tags included, over the decoded duration,
            // clamped to 32..480 kbps. For example, 4,000,000 bytes over 250 s gives 128 kbps, and
            // durations of 0.25 s or less report 0.
            int bitrateKbps = dur > 0.25 ? (int)Math.Clamp(diskBytes * 8.0 / dur / 1000.0, 32, 480) : 0;
            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = rate,
                Channels = ch,
                BitsPerSample = 32,
                IsFloat32 = true,
                EngineLabel = $"JalsafenMedia MP3 HQ f32 L3 ({tag}{gapless}{(bitrateKbps > 0 ? $" {bitrateKbps}k" : "")})",
                DurationSeconds = dur,
                IsNative = true,
                ApproximateBitrateKbps = bitrateKbps,
                CodecFamily = "mp3",
                EncoderDelaySamples = delay,
                EncoderPaddingSamples = padding
            };
        }
        catch (OutOfMemoryException)
        {
            error = "MP3 OOM — host protected.";
            // The safety guard runs again after an out-of-memory failure, before returning.
            ProcessSafetyGuard.CheckNow("mp3-oom");
            return null;
        }
        catch (Exception ex)
        {
            error = "MP3: " + ex.Message;
            return null;
        }
    }

    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double dur, out string error)
    {
        rate = channels = bits = 0; dur = 0; error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
            return false;
        try
        {
            // Only the first 512 KiB are read, so probing cost stays bounded for large files.
            byte[] file = PathSecurity.ReadMediaHeadBytes(path, 512 * 1024, out error);
            if (file.Length == 0)
                return false;
            ReadOnlySpan<byte> span = SkipId3v2(file);
            if (JalsafenMp3Native.TryProbe(span, out rate, out channels, out double d))
            {
                bits = 32;
                dur = d > 0 ? d : 0;
                // Without a native duration, length is estimated at 16,000 bytes per second of the
                // bytes read, which tops out near 32.8 s for a full 512 KiB head.
                if (dur <= 0 && file.Length > 1024)
                    dur = file.Length / 16_000.0;
                return rate > 0 && channels > 0;
            }
            error = "MP3 probe failed.";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the input when there is no complete ID3v2 header or the declared size reaches the
    /// end. Otherwise it returns a copy of the bytes after the tag.
    /// </summary>
    private static byte[] SkipId3v2(byte[] file)
    {
        if (file.Length < 10) return file;
        if (file[0] != 'I' || file[1] != 'D' || file[2] != '3')
            return file;
        // The size is a synchsafe integer with 7 bits per byte: bytes 00 00 02 01 give 2*128 + 1 =
        // 257, so 267 bytes are skipped, or 277 when flag bit 0x10 is set.
        int size = ((file[6] & 0x7F) << 21) | ((file[7] & 0x7F) << 14) | ((file[8] & 0x7F) << 7) | (file[9] & 0x7F);
        int padFlag = (file[5] & 0x10) != 0 ? 10 : 0;
        int skip = 10 + size + padFlag;
        if (skip <= 0 || skip >= file.Length) return file;
        var inner = new byte[file.Length - skip];
        Buffer.BlockCopy(file, skip, inner, 0, inner.Length);
        return inner;
    }

    /// <summary>
    /// Looks within 8192 bytes for a frame sync (0xFF, then three set bits), then for a Xing or
    /// Info tag within 512 bytes of it, then for a LAME marker within 256 bytes of the tag. The
    /// first Xing or Info tag found ends the search, returning zeros when no LAME field in range is
    /// accepted.
    /// </summary>
    private static (int delay, int padding) ReadLameGapless(byte[] file)
    {
        ReadOnlySpan<byte> s = SkipId3v2(file);
        for (int i = 0; i + 4 < s.Length && i < 8192; i++)
        {
            if (s[i] == 0xFF && (s[i + 1] & 0xE0) == 0xE0)
            {
                for (int k = Math.Min(s.Length, i + 512), j = i + 4; j + 20 < k; j++)
                {
                    if ((s[j] == 'X' && s[j + 1] == 'i' && s[j + 2] == 'n' && s[j + 3] == 'g')
                        || (s[j] == 'I' && s[j + 1] == 'n' && s[j + 2] == 'f' && s[j + 3] == 'o'))
                    {
                        for (int t = j; t + 24 < Math.Min(s.Length, j + 256); t++)
                        {
                            if (s[t] == 'L' && s[t + 1] == 'A' && s[t + 2] == 'M' && s[t + 3] == 'E' && t + 24 < s.Length)
                            {
                                byte b0 = s[t + 21], b1 = s[t + 22], b2 = s[t + 23];
                                // Three bytes past the marker pack two 12-bit fields: 0x24 0x00
                                // 0x50 gives delay 0x240 = 576 and padding 0x050 = 80.
                                int bits = (b0 << 16) | (b1 << 8) | b2;
                                int delay = (bits >> 12) & 0xFFF;
                                int padding = bits & 0xFFF;
                                // Delay must be 1..7999 and padding under 8000 for the pair to be
                                // accepted.
                                if (delay > 0 && delay < 8000 && padding < 8000)
                                    return (delay, padding);
                            }
                        }
                        return (0, 0);
                    }
                }
            }
        }
        return (0, 0);
    }

    /// <summary>
    /// Reports VBR when either a Xing or an Info tag appears within the first 8192 tag-stripped
    /// bytes.
    /// </summary>
    private static bool DetectVbr(byte[] file)
    {
        ReadOnlySpan<byte> s = SkipId3v2(file);
        int limit = Math.Min(s.Length, 8192);
        for (int i = 0; i + 4 < limit; i++)
        {
            if (s[i] == 'X' && s[i + 1] == 'i' && s[i + 2] == 'n' && s[i + 3] == 'g')
                return true;
            if (s[i] == 'I' && s[i + 1] == 'n' && s[i + 2] == 'f' && s[i + 3] == 'o')
                return true;
        }
        return false;
    }
}
