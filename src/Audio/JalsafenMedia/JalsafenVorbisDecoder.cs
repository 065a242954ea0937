/*
 * Decodes an Ogg Vorbis file into interleaved 32-bit little-endian float PCM through NVorbis,
 * within memory, time and host-guard limits. TryDecodeFloat validates the path, reads the whole
 * file through JalsafenHostGuard and opens a reader on the bytes in memory. It checks the header
 * ranges and estimates the output size against JalsafenPcmDecoder.MaxPcmBytes and the host budget.
 * It then reads blocks and appends them as bytes, rechecking safety every 64 blocks. TryProbe
 * opens the file by path and reads only header fields and the total time.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// OGG Vorbis decoded to native float in-house. Cold path only — never on audio callback.
/// </summary>
internal static class JalsafenVorbisDecoder
{
    public static JalsafenDecodeResult? TryDecodeFloat(string path, out string? error)
    {
        error = "";
        // Mapping a rejected path to an empty string lets one length test cover a null result.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            error = "path rejected";
            return null;
        }

        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out var file, out error))
                return null;

            using var ms = new MemoryStream(file, writable: false);
            // ClipSamples = false leaves decoded samples unclipped, so values outside ±1 pass
            // through unchanged.
            using var reader = new NVorbis.VorbisReader(ms, closeOnDispose: false)
            {
                ClipSamples = false
            };

            int rate = reader.SampleRate;
            int ch = reader.Channels;
            // Accepts 8–192 kHz and 1–8 channels; anything else is treated as a corrupt header.
            if (rate is < 8000 or > 192000 || ch is < 1 or > 8)
            {
                error = "Vorbis header invalid.";
                return null;
            }

            // Pre-size cap: bound by the reported length plus headroom, else by file bits / hard budget.
            // NVorbis TotalSamples is per-channel approximate.
            long estSamples = reader.TotalSamples > 0
                ? reader.TotalSamples * ch + rate * ch // headroom
                : Math.Min(file.Length * 8L, JalsafenPcmDecoder.MaxPcmBytes / 4);
            // Example: 480,000 samples per channel at 48 kHz stereo give 960,000 + 96,000 =
            // 1,056,000 samples, or 4,224,000 bytes. With no reported length, the file size in
            // bits stands in as the sample bound.
            long estBytes = estSamples * 4;
            if (estBytes > JalsafenPcmDecoder.MaxPcmBytes)
            {
                error = $"Vorbis would exceed memory budget (~{estBytes / (1024L * 1024)} MiB).";
                return null;
            }

            // The same estimate, limited to the hard cap, is also checked against the host-wide
            // budget.
            if (JalsafenHostGuard.WouldExceedBudget(Math.Min(estBytes, JalsafenPcmDecoder.MaxPcmBytes), "Vorbis decode"))
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }

            using var outMs = new MemoryStream((int)Math.Min(estBytes + 65536, 512L * 1024 * 1024 - 1));
            // About a quarter second per read: at 48 kHz stereo this is max(24,000, 8,192) =
            // 24,000 floats.
            var buf = new float[Math.Max(rate * ch / 4, ch * 4096)];
            long t0 = Environment.TickCount64;
            int iter = 0;
            int read;
            while ((read = reader.ReadSamples(buf, 0, buf.Length)) > 0)
            {
                iter++;
                // Every 64th block triggers the process guard, a 120-second wall-clock limit
                // measured from t0, and a memory-pressure check.
                if ((iter & 63) == 0)
                {
                    ProcessSafetyGuard.CheckNow("vorbis-decode");
                    if (Environment.TickCount64 - t0 > 120_000)
                    {
                        error = "Vorbis decode timeout — host protected.";
                        return null;
                    }

                    if (JalsafenHostGuard.IsMemoryPressureHigh())
                    {
                        error = JalsafenHostGuard.LastRefuseReason;
                        return null;
                    }
                }
                // Checked per block against the hard cap, because the size estimate can be low.
                if (outMs.Length + read * 4L > JalsafenPcmDecoder.MaxPcmBytes)
                {
                    error = "Vorbis hit memory budget.";
                    return null;
                }

                // Writing explicitly in little-endian keeps the byte layout independent of the
                // host's byte order.
                var slice = new byte[read * 4];
                for (int i = 0; i < read; i++)
                    BinaryPrimitives.WriteSingleLittleEndian(slice.AsSpan(i * 4), buf[i]);
                outMs.Write(slice, 0, slice.Length);
            }

            // Fewer than 8 bytes means fewer than two float samples were decoded.
            if (outMs.Length < 8)
            {
                error = "Vorbis produced no PCM.";
                return null;
            }

            var pcm = outMs.ToArray();
            // Example: 4,000,000 bytes are 1,000,000 samples, which is about 10.42 s at 48 kHz
            // stereo.
            double dur = (double)(pcm.Length / 4) / (rate * ch);
            long fileBytes = 0;
            try { fileBytes = new FileInfo(path).Length; } catch { }
            // Example: a 3,000,000-byte file lasting 180 s gives about 133 kbps. The result is
            // clamped to 32–512 and is 0 for clips of 0.25 s or less, or when the file size can't
            // be read.
            int approxKbps = dur > 0.25 && fileBytes > 0
                ? (int)Math.Clamp(fileBytes * 8.0 / dur / 1000.0, 32, 512)
                : 0;

            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = rate,
                Channels = ch,
                BitsPerSample = 32,
                IsFloat32 = true,
                EngineLabel = "JalsafenMedia Vorbis f32" + (approxKbps > 0 ? $" · {approxKbps}k" : ""),
                DurationSeconds = dur,
                IsNative = true,
                ApproximateBitrateKbps = approxKbps,
                CodecFamily = "vorbis"
            };
        }
        catch (OutOfMemoryException)
        {
            // Out-of-memory is caught separately so that the process safety guard is also
            // notified.
            error = "Vorbis OOM — host protected.";
            ProcessSafetyGuard.CheckNow("vorbis-oom");
            return null;
        }
        catch (Exception ex)
        {
            error = "Vorbis: " + ex.Message;
            return null;
        }
    }

    public static bool TryProbe(
        string path,
        out int rate,
        out int ch,
        out int bits,
        out double dur,
        out string? error)
    {
        rate = ch = bits = 0;
        dur = 0;
        error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
            return false;
        try
        {
            using var reader = new NVorbis.VorbisReader(path) { ClipSamples = false };
            rate = reader.SampleRate;
            ch = reader.Channels;
            bits = 32;
            dur = reader.TotalTime.TotalSeconds;
            // Succeeds whenever the header reports a positive rate and channel count; bits is
            // always reported as 32 for float output.
            return rate > 0 && ch > 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
