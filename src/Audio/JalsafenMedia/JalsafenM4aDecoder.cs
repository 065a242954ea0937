/*
 * Decodes the AAC track of an MP4/M4A file into interleaved little-endian 32-bit float PCM, or
 * probes its format without decoding. TryDecodeFloat validates the path, reads the whole file,
 * demuxes the track and tries the native decoder first. If that decoder is unavailable or yields
 * nothing usable, DecodeWithJaad decodes the same config and sample list frame by frame. Both
 * paths consult the shared host guards for memory pressure and cap output at
 * JalsafenPcmDecoder.MaxPcmBytes, and failures come back as null or false with a reason in error.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// M4A / MP4 AAC via JalsafenMedia native FDK when available, with a SharpJaad fallback.
/// </summary>
internal static class JalsafenM4aDecoder
{
    /// <summary>
    /// Every failure returns null with error set, including OutOfMemoryException and any other
    /// exception caught below, so callers only need to inspect the result and error.
    /// </summary>
    public static JalsafenDecodeResult? TryDecodeFloat(string path, out string error)
    {
        error = "";
        // An invalid path becomes the empty string, which the next line turns into a rejection.
        path = IxvoTo.Core.Security.PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) { error = "path rejected"; return null; }
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error)) return null;
            if (!JalsafenMp4Demux.TryOpen(file, out var track, out error))
                return null;
            // Only ALAC is refused here, and every other codec kind falls through to AAC decoding.
            if (track!.Codec == JalsafenMp4Demux.CodecKind.Alac)
            {
                error = "ALAC is lossless — open via native ALAC path (not AAC).";
                return null;
            }
            // asc is the configuration both decoders are built from, and samples holds one encoded
            // unit per entry in track order.
            byte[] asc = track.DecoderConfig;
            List<byte[]> samples = track.Samples;
            int sampleRateHint = track.SampleRate, chHint = track.Channels;

            if (asc.Length == 0 || samples.Count == 0)
            {
                error = "M4A has no AAC samples.";
                return null;
            }

            ProcessSafetyGuard.CheckNow("m4a-decode");
            if (JalsafenHostGuard.IsMemoryPressureHigh())
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }

            // The native result is used only if TryDecode succeeds and yields samples with a
            // positive rate and channel count. Otherwise control falls to the Jaad path at the end
            // of the try, and nativeErr is discarded.
            if (JalsafenAacNative.IsAvailable &&
                JalsafenAacNative.TryDecode(asc, samples, out float[] pcm, out int rate, out int ch, out string nativeErr) &&
                pcm.Length > 0 && rate > 0 && ch > 0)
            {
                for (int k = 0; k < pcm.Length; k++)
                {
                    // Non-finite samples are zeroed so later stages never see NaN or infinity.
                    if (float.IsNaN(pcm[k]) || float.IsInfinity(pcm[k])) pcm[k] = 0f;
                }
                byte[] bytes = JalsafenPcmPack.FloatsToBytes(pcm, pcm.Length);
                // The budget is checked only after the full native decode, against the packed size
                // of four bytes per float.
                if (bytes.Length > JalsafenPcmDecoder.MaxPcmBytes)
                {
                    error = "M4A PCM exceeds memory budget.";
                    return null;
                }
                // For example, 960000 interleaved floats at 48000 Hz stereo gives 10 seconds.
                double dur = (double)pcm.Length / (rate * ch);
                long fileLen = 0;
                try { fileLen = new FileInfo(path).Length; } catch { }
                // A 5,000,000-byte file lasting 160 s gives 40,000,000 / 160 / 1000 = 250 kbps.
                // The result is clamped to 32–512, and it stays 0 for clips of 0.25 s or less or
                // when the file size can't be read.
                int kbps = dur > 0.25 && fileLen > 0 ? (int)Math.Clamp(fileLen * 8.0 / dur / 1000.0, 32, 512) : 0;
                return new JalsafenDecodeResult
                {
                    Interleaved = bytes,
                    SampleRate = rate,
                    Channels = ch,
                    BitsPerSample = 32,
                    IsFloat32 = true,
                    EngineLabel = "JalsafenMedia M4A AAC HQ f32 (FDK)" + (kbps > 0 ? $" · {kbps}k" : ""),
                    DurationSeconds = dur,
                    IsNative = true,
                    ApproximateBitrateKbps = kbps,
                    CodecFamily = "aac",
                    EncoderDelaySamples = 2112,
                    EncoderPaddingSamples = 0,
                };
            }

            return DecodeWithJaad(asc, samples, sampleRateHint, chHint, out error);
        }
        catch (OutOfMemoryException)
        {
            error = "M4A OOM — host protected.";
            ProcessSafetyGuard.CheckNow("m4a-oom");
            return null;
        }
        catch (Exception ex) { error = "M4A: " + ex.Message; return null; }
    }

    /// <summary>
    /// All frames are appended to one growing MemoryStream of float bytes. Rate and channels start
    /// from the container hints and are replaced by any positive values the decoder reports, so the
    /// last reported frame wins.
    /// </summary>
    private static JalsafenDecodeResult? DecodeWithJaad(byte[] asc, List<byte[]> samples, int sampleRateHint, int chHint, out string error)
    {
        error = "";
        SharpJaad.AAC.Decoder dec;
        try { dec = new SharpJaad.AAC.Decoder(asc); }
        catch (Exception ex) { error = "AAC decoder init failed: " + ex.Message; return null; }

        var buf = new SharpJaad.AAC.SampleBuffer();
        // Little-endian output is requested, but the 16-bit branch still honours buf.BigEndian
        // when reading.
        buf.SetBigEndian(false);
        using var ms = new MemoryStream();
        long t0 = Environment.TickCount64;
        int outRate = sampleRateHint;
        int outCh = chHint;

        for (int i = 0; i < samples.Count; i++)
        {
            // Every 64 frames (i = 0, 64, 128 and so on) the loop checks the process guard, a
            // 120-second wall-clock limit measured from t0, and memory pressure.
            if ((i & 63) == 0)
            {
                ProcessSafetyGuard.CheckNow("m4a-jaad");
                if (Environment.TickCount64 - t0 > 120000)
                {
                    error = "M4A decode timeout — host protected.";
                    return null;
                }
                if (JalsafenHostGuard.IsMemoryPressureHigh())
                {
                    error = JalsafenHostGuard.LastRefuseReason;
                    return null;
                }
            }
            try { dec.DecodeFrame(samples[i], buf); }
            catch (Exception ex) { error = $"AAC frame {i}: {ex.Message}"; return null; }

            if (buf.SampleRate > 0) outRate = buf.SampleRate;
            if (buf.Channels > 0) outCh = buf.Channels;
            byte[]? raw = buf.Data;
            // Frames that produce no data are skipped without ending the decode.
            if (raw is null || raw.Length == 0) continue;

            // A missing bit depth is treated as 16.
            int bitsPer = buf.BitsPerSample > 0 ? buf.BitsPerSample : 16;
            if (bitsPer <= 16)
            {
                int samps = raw.Length / 2;
                // The budget is checked before allocating, at four output bytes per sample, and
                // the product is computed in long so it can't overflow int.
                if (ms.Length + samps * 4L > JalsafenPcmDecoder.MaxPcmBytes)
                {
                    error = "M4A hit memory budget.";
                    return null;
                }
                var f32 = new byte[samps * 4];
                for (int s = 0; s < samps; s++)
                {
                    short v = buf.BigEndian
                        ? BinaryPrimitives.ReadInt16BigEndian(raw.AsSpan(s * 2))
                        : BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(s * 2));
                    // This scales samples into [-1, 1): -32768 maps to -1.0 and 16384 maps to 0.5.
                    BinaryPrimitives.WriteSingleLittleEndian(f32.AsSpan(s * 4), v / 32768f);
                }
                ms.Write(f32, 0, f32.Length);
            }
            else
            {
                // Depths 17–24 are read as packed 3-byte samples and anything wider as 4-byte
                // ints. Integer division drops any trailing partial sample.
                int bytesPer = bitsPer <= 24 ? 3 : 4;
                int samps = raw.Length / bytesPer;
                if (ms.Length + samps * 4L > JalsafenPcmDecoder.MaxPcmBytes)
                {
                    error = "M4A hit memory budget.";
                    return null;
                }
                var f32 = new byte[samps * 4];
                for (int s = 0; s < samps; s++)
                {
                    int val;
                    int o = s * bytesPer;
                    // The sbyte cast on the top byte sign-extends the value, so bytes 00 00 80
                    // give -8388608, which divides to -1.0.
                    if (bytesPer == 3)
                        val = raw[o] | (raw[o + 1] << 8) | (((sbyte)raw[o + 2]) << 16);
                    else
                        val = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(o));
                    float den = bytesPer == 3 ? 8388608f : 2147483648f;
                    BinaryPrimitives.WriteSingleLittleEndian(f32.AsSpan(s * 4), val / den);
                }
                ms.Write(f32, 0, f32.Length);
            }
        }

        // Fewer than 8 bytes means fewer than two floats, and that is treated as no output.
        if (ms.Length < 8 || outRate <= 0 || outCh <= 0)
        {
            error = "M4A/AAC produced no PCM (FDK unavailable and Jaad failed).";
            return null;
        }
        byte[] pcm = ms.ToArray();
        // The float count is divided by rate times channels for the duration.
        int floats = pcm.Length / 4;
        return new JalsafenDecodeResult
        {
            Interleaved = pcm,
            SampleRate = outRate,
            Channels = outCh,
            BitsPerSample = 32,
            IsFloat32 = true,
            EngineLabel = "JalsafenMedia M4A AAC f32 (Jaad fallback)",
            DurationSeconds = (double)floats / (outRate * outCh),
            IsNative = true,
        };
    }

    /// <summary>
    /// Only container metadata is read and nothing is decoded. Unlike decoding, this rejects every
    /// codec except AAC.
    /// </summary>
    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double dur, out string error)
    {
        rate = channels = bits = 0; dur = 0; error = "";
        path = IxvoTo.Core.Security.PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) return false;
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error)) return false;
            // Probing reports 16 bits whatever the decoder would output.
            if (!JalsafenMp4Demux.TryOpen(file, out var track, out error)) return false;
            if (track!.Codec != JalsafenMp4Demux.CodecKind.Aac) { error = "M4A is not AAC."; return false; }
            var samples = track.Samples;
            rate = track.SampleRate;
            channels = track.Channels;
            bits = 16;
            // Each sample entry counts as 1024 frames, so 4,307 entries at 44,100 Hz gives about
            // 100 seconds.
            if (rate > 0 && samples.Count > 0) dur = (double)samples.Count * 1024 / rate;
            // Success needs a positive rate and at least one sample, and the channel count is not
            // checked.
            return rate > 0 && samples.Count > 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}
