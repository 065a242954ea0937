/*
 * Decodes a FLAC file fully into interleaved little-endian integer PCM held in memory, and also
 * offers a header-only probe and a float decoder for raw frame bytes. TryDecode reads the whole
 * file, skips a leading ID3v2 tag and walks the metadata to STREAMINFO. It checks the memory
 * budget, then calls TryDecodeFrame once per frame. That call finds a frame sync, parses the
 * header, decodes each channel through DecodeSubframe and ReadResiduals, and undoes stereo
 * decorrelation into shared per-channel int buffers. Each frame is then widened to a 16, 24 or
 * 32-bit container and appended to a MemoryStream. All bit parsing goes through one BitReader
 * whose position carries across frames, so frames must be decoded in stream order.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>FLAC decoder — PCM S16/S24/S32 LE.</summary>
internal static class JalsafenFlacDecoder
{
    /// <summary>
    /// Static and shared by all callers: reset to 0 at the start of each TryDecode, and set to the
    /// STREAMINFO sample count only when decoding succeeds and that count is nonzero.
    /// </summary>
    public static long LastStreamSamples { get; private set; }

    /// <summary>
    /// Returns null with error set on any refusal or failure; on success error stays empty. The
    /// file is read whole with a 2 GiB (2147483648-byte) ceiling, then metadata and frames are
    /// parsed from that array.
    /// </summary>
    public static JalsafenDecodeResult? TryDecode(string path, out string error)
    {
        error = "";
        LastStreamSamples = 0;
        // A rejected path becomes "" so the single length check below covers both null and
        // rejection.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            error = "Media path rejected.";
            return null;
        }
        try
        {
            // network selects longer timeouts and more specific error texts further on.
            var network = PathSecurity.LooksLikeNetworkOrFusePath(path);
            if (JalsafenHostGuard.IsMemoryPressureHigh())
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            byte[] b;
            try
            {
                // An empty array signals failure; error may already hold the reason from the read.
                b = PathSecurity.ReadMediaFileBytes(path, 2147483648L, out error);
                if (b.Length == 0)
                {
                    // Fills in a message when the read gave none, and prefixes network read errors
                    // with "FLAC" unless they already start with it.
                    if (string.IsNullOrEmpty(error))
                        error = network
                            ? "FLAC network open returned no data."
                            : "FLAC empty.";
                    else if (network && !error.StartsWith("FLAC", StringComparison.Ordinal))
                        error = "FLAC " + error;
                    return null;
                }
            }
            catch (OutOfMemoryException)
            {
                error = "FLAC OOM on read — refused to protect host.";
                ProcessSafetyGuard.CheckNow("flac-oom");
                return null;
            }
            // 42 bytes is the smallest size holding the 4-byte marker, a 4-byte block header and
            // the 34-byte STREAMINFO body.
            if (b.Length < 42) { error = "FLAC too short."; return null; }
            var o = 0;
            // An ID3v2 tag is skipped by its header size, a syncsafe integer with seven bits per
            // byte in bytes 6–9; e.g. bytes 00 00 02 01 give (2<<7)|1 = 257, so the FLAC marker is
            // looked for at offset 267.
            if (b.Length > 10 && b[0] == (byte)'I' && b[1] == (byte)'D' && b[2] == (byte)'3')
            {
                var sz = ((b[6] & 0x7F) << 21) | ((b[7] & 0x7F) << 14) | ((b[8] & 0x7F) << 7) | (b[9] & 0x7F);
                o = 10 + sz;
            }
            // The OR short-circuits, so bytes o..o+3 are read only after o + 4 <= length holds.
            if (o + 4 > b.Length || b[o] != 'f' || b[o + 1] != 'L' || b[o + 2] != 'a' || b[o + 3] != 'C')
            {
                error = "Not a FLAC stream.";
                return null;
            }
            o += 4;
            var rate = 0;
            var channels = 0;
            var maxBlockSize = 0;
            var blockSize = 0;
            var bps = 0;
            long total = 0;
            var hasStreaminfo = false;
            // Each metadata block header is one byte (top bit = last block, low seven bits = type)
            // plus a 24-bit big-endian length; the walk stops at the last-block flag or the end of
            // data, leaving o at the first audio byte.
            while (o + 4 <= b.Length)
            {
                var byte1 = b[o];
                var isLast = (byte1 & 0x80) != 0;
                var blockType = byte1 & 0x7F;
                var blockLen = (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
                o += 4;
                if (o + blockLen > b.Length) { error = "FLAC metadata truncated."; return null; }
                // Type 0 is STREAMINFO, bit-packed: 20-bit rate from byte 10, 3-bit
                // channels-minus-one, 5-bit bits-minus-one, 36-bit total samples. E.g. bytes 10–12
                // of 0A C4 42 give rate (0x0A<<12)|(0xC4<<4)|4 = 44100 and channels (0x02>>1)+1 =
                // 2; byte 13 high nibble F with bit 0 of byte 12 clear gives bps 15+1 = 16.
                if (blockType == 0 && blockLen >= 34)
                {
                    blockSize = (b[o] << 8) | b[o + 1];
                    maxBlockSize = (b[o + 2] << 8) | b[o + 3];
                    rate = (b[o + 10] << 12) | (b[o + 11] << 4) | ((b[o + 12] & 0xF0) >> 4);
                    channels = ((b[o + 12] & 0x0E) >> 1) + 1;
                    bps = (((b[o + 12] & 0x01) << 4) | ((b[o + 13] & 0xF0) >> 4)) + 1;
                    total = ((long)(b[o + 13] & 0x0F) << 32) | ((long)b[o + 14] << 24) | ((long)b[o + 15] << 16) | ((long)b[o + 16] << 8) | b[o + 17];
                    hasStreaminfo = true;
                }
                o += blockLen;
                if (isLast)
                    break;
            }
            // Channels 1–8 and bps 4–32 cover what the 3-bit and 5-bit fields encode; without a
            // STREAMINFO block hasStreaminfo stays false.
            if (!hasStreaminfo || rate <= 0 || channels < 1 || channels > 8 || bps < 4 || bps > 32)
            {
                error = "FLAC STREAMINFO invalid.";
                return null;
            }
            // A zero total means the count is unknown, so fifteen minutes at the stream rate is
            // assumed for budgeting; at 44100 Hz that is 39,690,000 samples.
            var estTotal = total > 0 ? total : (long)rate * 60 * 15;
            // Containers are whole bytes: e.g. 12-bit widens to 16, 20-bit to 24, anything above
            // 24 to 32.
            var outBits = bps <= 16 ? 16 : bps <= 24 ? 24 : 32;
            var outBytesPerSample = outBits / 8;
            // E.g. a three-minute stereo 44.1 kHz 16-bit track: 7,938,000 × 2 × 2 = 31,752,000
            // bytes, about 30 MiB.
            var pcmTotal = estTotal * channels * outBytesPerSample;
            if (pcmTotal > JalsafenPcmDecoder.MaxPcmBytes)
            {
                var needMb = pcmTotal / (1024 * 1024);
                var limitMb = JalsafenPcmDecoder.MaxPcmBytes / (1024 * 1024);
                error = channels > 2
                    ? $"FLAC exceeds memory budget (~{needMb} MiB PCM, limit {limitMb} MiB). "
                      + $"{channels}ch · {bps}-bit · {rate} Hz multi-channel hi-res is very large — "
                      + "try a stereo mix or shorter track."
                    : $"FLAC exceeds memory budget (~{needMb} MiB PCM, limit {limitMb} MiB).";
                return null;
            }
            // Half the compressed size is added to the PCM size when asking the host guard.
            if (JalsafenHostGuard.WouldExceedBudget(pcmTotal + b.Length / 2L, "FLAC PCM"))
            {
                error = JalsafenHostGuard.LastRefuseReason + " — close other hi-res tracks or free RAM, then retry.";
                return null;
            }
            // Above 120 MiB of expected PCM a non-blocking gen-1 collection is requested before
            // the large buffer is made; any exception from it is ignored.
            if (pcmTotal > 120L * 1024 * 1024)
            {
                try
                {
                    GC.Collect(1, GCCollectionMode.Optimized, blocking: false, compacting: false);
                }
                catch
                {
                }
            }
            // Capacity is the estimate plus two seconds of PCM headroom, capped by the PCM budget
            // and by int.MaxValue minus 64 so the cast to int cannot overflow.
            var initialCap = (int)Math.Min(
                Math.Min(pcmTotal + (long)rate * channels * outBytesPerSample * 2, JalsafenPcmDecoder.MaxPcmBytes),
                2147483583);
            using var pcm = new MemoryStream(initialCap > 0 ? initialCap : 1024 * 1024);
            // One reusable buffer per channel; TryDecodeFrame swaps in a larger one when a frame's
            // block size exceeds its length, so these are only starting sizes.
            var chBuf = new int[channels][];
            for (var ch = 0; ch < channels; ch++)
                chBuf[ch] = new int[Math.Max(maxBlockSize, blockSize) > 0 ? Math.Max(maxBlockSize, 4096) : 4096];
            // br starts at the first audio byte found by the metadata walk and advances across all
            // frames.
            var br = new BitReader(b, o);
            long decodedSamples = 0;
            var guardFrames = 0;
            var decodeStart = Environment.TickCount64;
            var decodeMaxMs = network ? 360000 : 120000;
            // A frame ends with a 16-bit footer, so at least that much must remain to try another.
            while (br.RemainingBits > 16)
            {
                // Every 256th frame (low eight bits zero) checks process safety, elapsed time (120
                // s local, 360 s network) and memory pressure, keeping those checks off the
                // per-frame path.
                if (++guardFrames > 2_000_000)
                {
                    error = "FLAC frame storm — aborted to protect host.";
                    return null;
                }
                if ((guardFrames & 0xFF) == 0)
                {
                    ProcessSafetyGuard.CheckNow("flac-frame");
                    if (Environment.TickCount64 - decodeStart > decodeMaxMs)
                    {
                        error = network
                            ? "FLAC network decode timeout — check link speed / try local copy."
                            : "FLAC decode timeout — aborted to protect host.";
                        return null;
                    }
                    if (JalsafenHostGuard.IsMemoryPressureHigh())
                    {
                        error = JalsafenHostGuard.LastRefuseReason;
                        return null;
                    }
                }
                // A failed frame or a block size outside 1–65536 ends decoding without an error;
                // the checks after the loop decide whether what was collected is enough.
                if (!TryDecodeFrame(br, channels, bps, rate, chBuf, out var bs, out var frameRate, out var frameBits))
                    break;
                if (bs <= 0 || bs > 65536)
                    break;
                // A frame header may override rate and bit depth; the container width is
                // recomputed per frame from the current bps.
                if (frameRate > 0)
                    rate = frameRate;
                if (frameBits > 0)
                    bps = frameBits;
                outBits = bps <= 16 ? 16 : bps <= 24 ? 24 : 32;
                outBytesPerSample = outBits / 8;
                var need = bs * channels * outBytesPerSample;
                if (need <= 0 || pcm.Length + need > JalsafenPcmDecoder.MaxPcmBytes)
                {
                    error = "FLAC decode hit memory budget.";
                    return null;
                }
                var tmp = new byte[need];
                var ti = 0;
                for (var i = 0; i < bs; i++)
                {
                    for (var ch = 0; ch < channels; ch++)
                    {
                        // The left shift fills the container from the top: a 20-bit sample of 1 in
                        // a 24-bit container becomes 16.
                        var s = chBuf[ch][i] << (outBits - bps);
                        WriteSampleLe(tmp, ref ti, s, outBits);
                    }
                }
                pcm.Write(tmp, 0, need);
                decodedSamples += bs;
            }
            // pcm must hold at least one full sample frame across all channels.
            if (decodedSamples <= 0 || pcm.Length < channels * outBytesPerSample)
            {
                error = network
                    ? $"FLAC produced no audio frames after reading {b.Length / 1024} KiB "
                      + $"(meta ends ~byte {o}). Check mount or re-copy the file."
                    : "FLAC produced no audio frames.";
                return null;
            }
            // Counts as incomplete only when under 90% of the declared total and more than one
            // second short. E.g. total 1,000,000 at 44100 Hz with 880,000 decoded: 880,000 <
            // 900,000 and 120,000 > 44100, so it fails.
            if (total > 0 && decodedSamples < total * 9L / 10
                && total - decodedSamples > rate)
            {
                error = network
                    ? $"FLAC incomplete: decoded {decodedSamples} of ~{total} samples "
                      + $"(file {b.Length / (1024 * 1024)} MiB). Remount or re-copy, then retry."
                    : $"FLAC incomplete: decoded {decodedSamples} of ~{total} samples.";
                return null;
            }
            var originMb = b.Length / (1024 * 1024);
            // Dropping the reference to the compressed bytes here lets them be collected before
            // the PCM array is allocated.
            b = Array.Empty<byte>();
            outBits = bps <= 16 ? 16 : bps <= 24 ? 24 : 32;
            outBytesPerSample = outBits / 8;
            // Truncates to whole sample frames; e.g. 1003 bytes of stereo 16-bit (4-byte frames)
            // become 1000.
            var pcmLen = (int)pcm.Length / (channels * outBytesPerSample) * (channels * outBytesPerSample);
            if (pcmLen <= 0)
            {
                error = "FLAC PCM empty after decode.";
                return null;
            }
            byte[] arr;
            try
            {
                arr = new byte[pcmLen];
                pcm.Position = 0;
                var n = pcm.Read(arr, 0, pcmLen);
                // A short read is trimmed to whole sample frames as well.
                if (n < pcmLen)
                    Array.Resize(ref arr, n / (channels * outBytesPerSample) * (channels * outBytesPerSample));
            }
            catch (OutOfMemoryException)
            {
                error =
                    $"FLAC OOM allocating {pcmLen / (1024 * 1024)} MiB PCM "
                    + $"(was {originMb} MiB compressed · {bps}-bit · {rate} Hz). Free RAM and retry.";
                ProcessSafetyGuard.CheckNow("flac-pcm-oom");
                return null;
            }
            if (total > 0)
                LastStreamSamples = total;
            pcmLen = arr.Length / (channels * outBytesPerSample) * (channels * outBytesPerSample);
            if (pcmLen < arr.Length)
                Array.Resize(ref arr, pcmLen);
            // Duration comes from the trimmed length: bytes / (channels × bytes per sample) /
            // rate.
            return new JalsafenDecodeResult
            {
                Interleaved = arr,
                SampleRate = rate,
                Channels = channels,
                BitsPerSample = outBits,
                IsFloat32 = false,
                EngineLabel = $"JalsafenMedia FLAC S{outBits}",
                DurationSeconds = (double)pcmLen / (channels * outBytesPerSample) / rate,
                IsNative = true
            };
        }
        catch (OutOfMemoryException)
        {
            // Out-of-memory anywhere in decoding triggers a process safety check; any other
            // exception becomes an error string carrying its message.
            error = "FLAC out of memory — refused to protect host.";
            ProcessSafetyGuard.CheckNow("flac-oom");
            return null;
        }
        catch (Exception ex)
        {
            error = "JalsafenMedia FLAC: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads a file into memory in chunks (1 MiB network, 256 KiB local) with up to 3 attempts for
    /// network paths, waiting 120 ms then 240 ms, and one attempt locally. Size-ceiling,
    /// overall-time, access and memory-pressure refusals return an empty array at once; a result
    /// under 42 bytes, an IOException or a TimeoutException moves to the next attempt.
    /// </summary>
    private static byte[] ReadFileBytesForFlac(string path, long maxBytes, bool network, out string error)
    {
        error = "";
        var chunk = network ? 1024 * 1024 : 256 * 1024;
        var maxRetries = network ? 3 : 1;
        Exception? lastEx = null;
        for (var attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                if (attempt > 0)
                    System.Threading.Thread.Sleep(120 * attempt);
                using var fs = PathSecurity.OpenMediaReadStream(path, network, false);
                long streamLen = -1;
                // Some streams cannot report Length; -1 then means unknown size and the ceiling
                // check is skipped.
                try
                {
                    streamLen = fs.Length;
                }
                catch
                {
                }
                if (streamLen > maxBytes)
                {
                    error = $"FLAC file {streamLen / (1024 * 1024L)} MiB exceeds {maxBytes / (1024 * 1024L)} MiB open ceiling.";
                    return Array.Empty<byte>();
                }
                // A known length sizes the buffer to the file; otherwise four chunks capped at 16
                // MiB are reserved, with 64 KiB as a floor.
                var capHint = streamLen > 0
                    ? (int)Math.Min(streamLen, int.MaxValue - 64)
                    : (int)Math.Min((long)chunk * 4, 16 * 1024 * 1024);
                using var ms = new MemoryStream(Math.Max(capHint, 64 * 1024));
                var buf = new byte[chunk];
                long total = 0;
                var lastProgress = Environment.TickCount64;
                // lastProgress is set once before the loop, so maxMs bounds the whole read of this
                // attempt: 60 s local, 600 s network.
                var maxMs = network ? 600_000 : 60_000;
                // readTimeoutMs bounds each single read call.
                var readTimeoutMs = network ? 45_000 : 15_000;
                while (true)
                {
                    int r;
                    try
                    {
                        r = PathSecurity.ReadWithTimeout(fs, buf, 0, buf.Length, readTimeoutMs);
                    }
                    catch (TimeoutException ex)
                    {
                        error = network ? "FLAC network read stalled: " + ex.Message : "FLAC read stalled: " + ex.Message;
                        lastEx = ex;
                        break;
                    }
                    if (r <= 0)
                        break;
                    total += r;
                    if (total > maxBytes)
                    {
                        error = $"FLAC read exceeded {maxBytes / (1024 * 1024L)} MiB ceiling.";
                        return Array.Empty<byte>();
                    }
                    if (Environment.TickCount64 - lastProgress > maxMs)
                    {
                        error = network
                            ? "FLAC network read timeout — check VPN/NAS or copy locally."
                            : "FLAC read timeout.";
                        return Array.Empty<byte>();
                    }
                    ms.Write(buf, 0, r);
                    // True when the running total's offset within a 16 MiB window is under one
                    // chunk; with full-chunk reads that is each time the total reaches a multiple
                    // of 16 MiB, e.g. after 64 local 256 KiB reads.
                    if ((total & 0xFFFFFF) < chunk)
                    {
                        ProcessSafetyGuard.CheckNow("flac-net-read");
                        if (JalsafenHostGuard.IsMemoryPressureHigh())
                        {
                            error = JalsafenHostGuard.LastRefuseReason;
                            return Array.Empty<byte>();
                        }
                    }
                }
                // A short result is retried on network paths; locally the single attempt then
                // ends.
                if (ms.Length < 42)
                {
                    error = total == 0
                        ? (network ? "FLAC network open returned no data (mount offline?)." : "FLAC empty.")
                        : "FLAC too short (truncated network read?).";
                    lastEx = new IOException(error);
                    continue;
                }
                return ms.ToArray();
            }
            catch (IOException ex)
            {
                lastEx = ex;
                error = network ? "FLAC network read failed: " + ex.Message : "FLAC read failed: " + ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial is not retried.
                error = "FLAC access denied: " + ex.Message;
                return Array.Empty<byte>();
            }
            catch (TimeoutException ex)
            {
                lastEx = ex;
                error = "FLAC read timeout: " + ex.Message;
            }
        }
        // Falls back to the last exception's message, or a generic open failure.
        if (string.IsNullOrEmpty(error))
            error = lastEx?.Message ?? (network ? "FLAC network open failed." : "FLAC open failed.");
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Reads at most the first 256 KiB and parses STREAMINFO, which must be the first metadata
    /// block right after the marker. Returns true when rate is positive; channels is at least 1 by
    /// construction. dur is total/rate, or 0 when the sample count is unknown.
    /// </summary>
    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double dur, out string error)
    {
        rate = channels = bits = 0;
        dur = 0;
        error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            error = "path";
            return false;
        }
        try
        {
            var network = PathSecurity.LooksLikeNetworkOrFusePath(path);
            using var fs = PathSecurity.OpenMediaReadStream(path, network, false);
            int need;
            try
            {
                // If Length throws or is under 42, a full 256 KiB buffer is used and
                // ReadWithTimeout reports how much actually arrived.
                need = fs.Length > 0 ? (int)Math.Min(fs.Length, 256 * 1024L) : 256 * 1024;
            }
            catch
            {
                need = 256 * 1024;
            }
            if (need < 42)
                need = 256 * 1024;
            var b = new byte[need];
            // 20 s timeout for network paths, 5 s locally.
            var n = PathSecurity.ReadWithTimeout(fs, b, 0, b.Length, network ? 20000 : 5000);
            if (n < 42)
            {
                error = "short";
                return false;
            }
            var o = 0;
            if (b[0] == (byte)'I' && b[1] == (byte)'D' && b[2] == (byte)'3')
            {
                var sz = ((b[6] & 0x7F) << 21) | ((b[7] & 0x7F) << 14) | ((b[8] & 0x7F) << 7) | (b[9] & 0x7F);
                o = 10 + sz;
            }
            // Requires 42 bytes from o within what was read: marker, block header and the 34-byte
            // STREAMINFO body.
            if (o + 42 > n || b[o] != 'f' || b[o + 1] != 'L' || b[o + 2] != 'a' || b[o + 3] != 'C')
            {
                error = "not flac";
                return false;
            }
            o += 4;
            var blockType = b[o] & 0x7F;
            var blockLen = (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
            o += 4;
            if (blockType != 0 || blockLen < 34 || o + 34 > n)
            {
                error = "no streaminfo";
                return false;
            }
            // Same bit layout as in TryDecode.
            rate = (b[o + 10] << 12) | (b[o + 11] << 4) | ((b[o + 12] & 0xF0) >> 4);
            channels = ((b[o + 12] & 0x0E) >> 1) + 1;
            bits = (((b[o + 12] & 0x01) << 4) | ((b[o + 13] & 0xF0) >> 4)) + 1;
            var total = ((long)(b[o + 13] & 0x0F) << 32) | ((long)b[o + 14] << 24) | ((long)b[o + 15] << 16) | ((long)b[o + 16] << 8) | b[o + 17];
            dur = rate > 0 && total > 0 ? (double)total / rate : 0;
            return rate > 0 && channels > 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes sample little-endian at ti and advances ti by 2, 3 or 4 bytes. The 24-bit case stores
    /// the low three bytes, so a negative value keeps its two's complement form; e.g. -1 writes FF
    /// FF FF.
    /// </summary>
    private static void WriteSampleLe(byte[] dest, ref int ti, int sample, int outBits)
    {
        if (outBits <= 16)
        {
            BinaryPrimitives.WriteInt16LittleEndian(dest.AsSpan(ti), (short)sample);
            ti += 2;
        }
        else if (outBits <= 24)
        {
            dest[ti++] = (byte)sample;
            dest[ti++] = (byte)(sample >> 8);
            dest[ti++] = (byte)(sample >> 16);
        }
        else
        {
            BinaryPrimitives.WriteInt32LittleEndian(dest.AsSpan(ti), sample);
            ti += 4;
        }
    }

    /// <summary>
    /// Decodes consecutive frames into interleaved floats in dest and returns how many were
    /// written, a multiple of streamChannels. Stops after 32 frames, when fewer than 4096 free
    /// slots remain, at the first failing frame, or when a frame would not fit.
    /// </summary>
    internal static int DecodeFramesToFloat(
        ReadOnlySpan<byte> data,
        int streamChannels,
        int streamBits,
        int streamRate,
        int[][] chBuf,
        Span<float> dest)
    {
        if (data.Length < 8 || streamChannels < 1 || dest.Length < streamChannels)
            return 0;
        if (chBuf.Length < streamChannels)
            return 0;
        // Buffers are grown to 16384 samples per channel, and null entries are filled.
        for (var ch = 0; ch < streamChannels; ch++)
        {
            if (chBuf[ch] == null || chBuf[ch].Length < 16384)
                chBuf[ch] = new int[16384];
        }
        var br = new BitReader(data.ToArray(), 0);
        var written = 0;
        var bits = streamBits > 0 && streamBits <= 32 ? streamBits : 16;
        // Scales to about ±1.0: for 16-bit the factor is 1/32768, so -32768 maps to -1.0.
        var scale = 1.0f / (1 << (bits - 1));
        var guard = 0;
        while (br.RemainingBits > 32 && written + 4096 <= dest.Length && guard++ < 32)
        {
            if (!TryDecodeFrame(br, streamChannels, streamBits, streamRate, chBuf,
                    out var bs, out var fr, out var fb))
                break;
            if (bs <= 0 || bs > 65536)
                break;
            // A frame-specific bit depth replaces the scale, with the exponent capped at 30.
            if (fb > 0)
            {
                bits = fb;
                scale = 1.0f / (1 << Math.Min(30, bits - 1));
            }
            var need = bs * streamChannels;
            if (written + need > dest.Length)
                break;
            for (var i = 0; i < bs; i++)
            {
                for (var ch = 0; ch < streamChannels; ch++)
                    dest[written++] = chBuf[ch][i] * scale;
            }
        }
        return written;
    }

    /// <summary>
    /// Decodes one frame into chBuf and reports its block size, rate and bit depth, defaulting to
    /// the stream values. Returns false when no sync appears within 128 KiB, the header is bad, the
    /// channel code is unsupported, a subframe fails or too few bits remain for the footer.
    /// </summary>
    private static bool TryDecodeFrame(
        BitReader br,
        int streamChannels,
        int streamBits,
        int streamRate,
        int[][] chBuf,
        out int blockSize,
        out int frameRate,
        out int frameBits)
    {
        blockSize = 0;
        frameRate = streamRate;
        frameBits = streamBits;
        // The sync search starts on a byte boundary; startBit holds the byte position used to cap
        // the scan at 128 KiB.
        br.AlignToByte();
        var startBit = br.BytePos;
        while (br.RemainingBits >= 32)
        {
            // 14-bit frame sync 0x3FFE; the search steps one byte at a time.
            if (br.Peek(14) == 0x3FFE)
                break;
            br.Read(8);
            if (br.BytePos - startBit > 128 * 1024)
                return false;
        }
        if (br.RemainingBits < 32)
            return false;
        var sync = br.Read(14);
        if (sync != 0x3FFE)
            return false;
        // After sync come a reserved bit that must be 0, the blocking-strategy bit, 4-bit block
        // size, 4-bit rate, 4-bit channel and 3-bit sample size codes, and one reserved bit.
        if (br.Read(1) != 0)
            return false;
        var variable = br.Read(1);
        var bs = br.Read(4);
        var sr = br.Read(4);
        var chan = br.Read(4);
        var ss = br.Read(3);
        br.Read(1);
        // Frame or sample number, read only to move past it.
        ReadUtf8Coded(br, variable == 0);
        // Extra size and rate bytes follow the coded number in that order, so these switches must
        // run in this sequence. E.g. code 3 gives 576<<1 = 1152, code 12 gives 256<<4 = 4096, code
        // 7 reads 16 bits and adds 1.
        blockSize = bs switch
        {
            0 => 192,
            1 => 576,
            >= 2 and <= 5 => 576 << (bs - 2),
            6 => br.Read(8) + 1,
            7 => br.Read(16) + 1,
            >= 8 and <= 15 => 256 << (bs - 8),
            _ => 0
        };
        if (blockSize <= 0)
            return false;
        // Codes 12–14 read 8 or 16 extra bits; e.g. code 12 with byte 48 gives 48000.
        frameRate = sr switch
        {
            0 => streamRate,
            1 => 88200,
            2 => 176400,
            3 => 192000,
            4 => 8000,
            5 => 16000,
            6 => 22050,
            7 => 24000,
            8 => 32000,
            9 => 44100,
            10 => 48000,
            11 => 96000,
            12 => br.Read(8) * 1000,
            13 => br.Read(16),
            14 => br.Read(16) * 10,
            _ => streamRate
        };
        // Codes 3 and 7 fall back to the stream depth.
        frameBits = ss switch
        {
            0 => streamBits,
            1 => 8,
            2 => 12,
            4 => 16,
            5 => 20,
            6 => 24,
            3 or 7 => streamBits,
            _ => streamBits
        };
        // Header CRC-8, consumed.
        br.Read(8);
        var channels = streamChannels;
        var stereoLeft = chan == 8;
        var stereoSide = chan == 9;
        var stereoMid = chan == 10;
        // Codes 0–7 are independent channels; 8, 9 and 10 are left/side, side/right and mid/side
        // stereo; higher codes are rejected. For independent channels the stream's count is used
        // when known.
        if (chan < 8)
            channels = chan + 1;
        else if (chan is 8 or 9 or 10)
            channels = 2;
        else
            return false;
        if (chan < 8 && streamChannels > 0)
            channels = streamChannels;
        for (var ch = 0; ch < channels; ch++)
        {
            if (ch >= chBuf.Length)
                return false;
            if (chBuf[ch].Length < blockSize)
                chBuf[ch] = new int[blockSize];
        }
        for (var ch = 0; ch < channels; ch++)
        {
            // The side channel carries one extra bit, as the difference of two channels can need
            // one more bit than either.
            var bps = frameBits;
            if (stereoLeft && ch == 1)
                bps = frameBits + 1;
            else if (stereoSide && ch == 0)
                bps = frameBits + 1;
            else if (stereoMid && ch == 1)
                bps = frameBits + 1;
            if (bps is < 4 or > 32)
                return false;
            if (!DecodeSubframe(br, chBuf[ch], blockSize, bps))
                return false;
        }
        // Restores left/right. Left/side: right = left − side. Side/right: left = side + right.
        // Mid/side: mid is doubled and its low bit recovered from side's parity; e.g. left 5,
        // right 2 give mid 3, side 3, m = 7, left (7+3)>>1 = 5, right (7−3)>>1 = 2.
        if (stereoLeft && channels >= 2)
        {
            for (var i = 0; i < blockSize; i++)
                chBuf[1][i] = chBuf[0][i] - chBuf[1][i];
        }
        else if (stereoSide && channels >= 2)
        {
            for (var i = 0; i < blockSize; i++)
                chBuf[0][i] = chBuf[1][i] + chBuf[0][i];
        }
        else if (stereoMid && channels >= 2)
        {
            for (var i = 0; i < blockSize; i++)
            {
                var mid = chBuf[0][i];
                var side = chBuf[1][i];
                var m = (mid << 1) | (side & 1);
                chBuf[0][i] = (m + side) >> 1;
                chBuf[1][i] = (m - side) >> 1;
            }
        }
        // Frame footer CRC-16, consumed after byte alignment.
        br.AlignToByte();
        if (br.RemainingBits < 16)
            return false;
        br.Read(16);
        return true;
    }

    /// <summary>
    /// Reads the UTF-8-style variable-length number: leading 1 bits in the first byte give 1–5
    /// continuation bytes of six payload bits each. E.g. C3 89: extra 1, v = 3, then (3&lt;&lt;6)|9
    /// = 201. A first byte matching no pattern is returned as is.
    /// </summary>
    private static long ReadUtf8Coded(BitReader br, bool isFixed)
    {
        var x = br.Read(8);
        if ((x & 0x80) == 0)
            return x;
        int extra;
        if ((x & 0xE0) == 0xC0)
            extra = 1;
        else if ((x & 0xF0) == 0xE0)
            extra = 2;
        else if ((x & 0xF8) == 0xF0)
            extra = 3;
        else if ((x & 0xFC) == 0xF8)
            extra = 4;
        else if ((x & 0xFE) == 0xFC)
            extra = 5;
        else
            return x;
        long v = x & ((1 << (6 - extra)) - 1);
        if ((x & 0xE0) == 0xC0)
            v = x & 31;
        else if ((x & 0xF0) == 0xE0)
            v = x & 15;
        else if ((x & 0xF8) == 0xF0)
            v = x & 7;
        else if ((x & 0xFC) == 0xF8)
            v = x & 3;
        else if ((x & 0xFE) == 0xFC)
            v = x & 1;
        for (var i = 0; i < extra; i++)
        {
            var c = (uint)br.Read(8);
            v = (v << 6) | (c & 0x3F);
        }
        return v;
    }

    /// <summary>
    /// Decodes one subframe into dest[0..blockSize). Header: padding bit, 6-bit type, wasted-bits
    /// flag. Type 0 is constant, 1 verbatim, 8–12 fixed predictor of order 0–4, 32–63 LPC of order
    /// 1–32; other types fail.
    /// </summary>
    private static bool DecodeSubframe(BitReader br, int[] dest, int blockSize, int bps)
    {
        br.Read(1);
        int type = br.Read(6);
        int hasWasted = br.Read(1);
        int wasted = 0;
        // The wasted count is unary: flag, zeros, then a 1. E.g. bits 0 1 give 2, so samples are
        // read at bps−2 and shifted left by 2 at the end.
        if (hasWasted != 0)
        {
            wasted = 1;
            while (br.Read(1) == 0)
                wasted++;
            bps -= wasted;
        }

        if (type == 0)
        {
            var c = br.ReadSigned(bps);
            for (var i = 0; i < blockSize; i++)
                dest[i] = c;
        }
        else if (type == 1)
        {
            for (var i = 0; i < blockSize; i++)
                dest[i] = br.ReadSigned(bps);
        }
        else if (type is >= 8 and <= 12)
        {
            // Warm-up samples are stored raw, residuals fill the rest, then prediction adds to
            // them in place.
            var order = type - 8;
            for (var i = 0; i < order; i++)
                dest[i] = br.ReadSigned(bps);
            if (!ReadResiduals(br, dest, order, blockSize, order))
                return false;
            RestoreFixed(dest, blockSize, order);
        }
        else if (type is >= 32 and <= 63)
        {
            var lpcOrder = type - 31;
            for (var i = 0; i < lpcOrder; i++)
                dest[i] = br.ReadSigned(bps);
            // A raw 4-bit value of 15 (precision 16) is invalid.
            var precision = br.Read(4) + 1;
            if (precision == 16)
                return false;
            // shift is a 5-bit signed value.
            var shift = br.ReadSigned(5);
            var coefs = new int[lpcOrder];
            for (var i = 0; i < lpcOrder; i++)
                coefs[i] = br.ReadSigned(precision);
            if (!ReadResiduals(br, dest, lpcOrder, blockSize, lpcOrder))
                return false;
            RestoreLpc(dest, blockSize, lpcOrder, coefs, shift);
        }
        else
            return false;

        if (wasted > 0)
        {
            for (var i = 0; i < blockSize; i++)
                dest[i] <<= wasted;
        }
        return true;
    }

    /// <summary>
    /// Fills dest from predOrder to blockSize with residuals in 2^partOrder partitions. Method 0
    /// uses 4-bit Rice parameters with escape 15, method 1 5-bit with escape 31; an escaped
    /// partition holds raw escLen-bit values (0 gives zeros). Succeeds only if exactly blockSize
    /// entries were filled. E.g. blockSize 4096, partOrder 2, order 2: partitions of 1024, first
    /// holds 1022, ending at 2+1022+3072 = 4096.
    /// </summary>
    private static bool ReadResiduals(BitReader br, int[] dest, int order, int blockSize, int predOrder)
    {
        var codingMethod = br.Read(2);
        if (codingMethod > 1)
            return false;
        var partOrder = br.Read(4);
        var nParts = 1 << partOrder;
        var partSize = partOrder > 0 ? blockSize >> partOrder : blockSize - predOrder;
        var idx = predOrder;
        for (var part = 0; part < nParts; part++)
        {
            int n;
            if (partOrder == 0)
                n = blockSize - predOrder;
            else if (part == 0)
                n = partSize - predOrder;
            else
                n = partSize;
            if (codingMethod == 0)
            {
                var param = br.Read(4);
                if (param == 15)
                {
                    var escLen = br.Read(5);
                    for (var i = 0; i < n; i++)
                        dest[idx++] = br.ReadSigned(escLen);
                }
                else
                {
                    for (var i = 0; i < n; i++)
                        dest[idx++] = br.ReadRiceSigned(param);
                }
            }
            else
            {
                var param = br.Read(5);
                if (param == 31)
                {
                    var escLen = br.Read(5);
                    for (var i = 0; i < n; i++)
                        dest[idx++] = br.ReadSigned(escLen);
                }
                else
                {
                    for (var i = 0; i < n; i++)
                        dest[idx++] = br.ReadRiceSigned(param);
                }
            }
        }
        return idx == blockSize;
    }

    /// <summary>
    /// Adds fixed polynomial predictions to residuals in place from index order upward. E.g. order
    /// 2 with s[0]=1, s[1]=3, residual s[2]=0: s[2] = 0 + 2·3 − 1 = 5. Orders outside 0–4 leave s
    /// unchanged.
    /// </summary>
    private static void RestoreFixed(int[] s, int n, int order)
    {
        switch (order)
        {
            case 0:
                break;
            case 1:
                for (var i = 1; i < n; i++)
                    s[i] += s[i - 1];
                break;
            case 2:
                for (var i = 2; i < n; i++)
                    s[i] += 2 * s[i - 1] - s[i - 2];
                break;
            case 3:
                for (var i = 3; i < n; i++)
                    s[i] += 3 * s[i - 1] - 3 * s[i - 2] + s[i - 3];
                break;
            case 4:
                for (var i = 4; i < n; i++)
                    s[i] += 4 * s[i - 1] - 6 * s[i - 2] + 4 * s[i - 3] - s[i - 4];
                break;
        }
    }

    /// <summary>
    /// Adds the LPC prediction: sum of coefs[j]·s[i−1−j] in long, arithmetic-shifted right by
    /// shift. E.g. order 1, coef 2, shift 1, previous 10, residual 1: 20&gt;&gt;1 = 10, so s[i] =
    /// 11.
    /// </summary>
    private static void RestoreLpc(int[] s, int n, int order, int[] coefs, int shift)
    {
        for (var i = order; i < n; i++)
        {
            long sum = 0;
            for (var j = 0; j < order; j++)
                sum += (long)coefs[j] * s[i - 1 - j];
            s[i] += (int)(sum >> shift);
        }
    }

    /// <summary>
    /// Reads bits MSB-first from a byte array by bit position. Reads past the end move the position
    /// to the end and return 0, so callers' RemainingBits loops terminate.
    /// </summary>
    private sealed class BitReader
    {
        private readonly byte[] _data;
        private long _pos;
        private readonly long _bitLen;

        public BitReader(byte[] data, int byteOffset)
        {
            _data = data;
            _pos = (long)byteOffset * 8;
            _bitLen = (long)data.Length * 8;
        }

        public long BytePos => _pos >> 3;

        public long RemainingBits => _bitLen - _pos;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Peek(int bits)
        {
            // Returns 0 without moving when too few bits remain.
            if (bits <= 0 || _pos + bits > _bitLen)
                return 0;
            var acc = 0;
            var p = _pos;
            for (var i = 0; i < bits; i++)
            {
                var bitPos = p + i;
                acc = (acc << 1) | ((_data[bitPos >> 3] >> (7 - (int)(bitPos & 7))) & 1);
            }
            return acc;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Read(int bits)
        {
            if (bits <= 0)
                return 0;
            if (_pos + bits > _bitLen)
            {
                _pos = _bitLen;
                return 0;
            }
            var v = Peek(bits);
            _pos += bits;
            return v;
        }

        /// <summary>
        /// Sign-extends a bits-wide two's complement value: 5-bit 11110 = 30 has its sign bit set,
        /// and 30 | (-1&lt;&lt;5) = -2.
        /// </summary>
        public int ReadSigned(int bits)
        {
            if (bits <= 0)
                return 0;
            var u = (uint)Read(bits);
            var signBit = 1u << (bits - 1);
            if ((u & signBit) != 0 && bits < 32)
                return (int)u | unchecked((int)(-1 << bits));
            return (int)u;
        }

        /// <summary>
        /// Rice code: count zeros until a 1, read param low bits, fold as (zeros&lt;&lt;param)|low,
        /// then zigzag-decode, even to positive and odd to negative. E.g. param 2, one zero, low 3:
        /// folded 7 gives ~3 = -4; folded 6 gives 3. Over 65536 zeros returns 0; at end of data
        /// Read(1) keeps returning 0, so that bound ends the loop.
        /// </summary>
        public int ReadRiceSigned(int param)
        {
            var ones = 0;
            while (Read(1) == 0)
            {
                ones++;
                if (ones > 65536)
                    return 0;
            }
            var lsb = param > 0 ? Read(param) : 0;
            var folded = (ones << param) | lsb;
            if ((folded & 1) != 0)
                return ~(folded >> 1);
            return folded >> 1;
        }

        /// <summary>
        /// E.g. bit position 13 moves to 16; an aligned position stays.
        /// </summary>
        public void AlignToByte()
        {
            var mod = (int)(_pos & 7);
            if (mod != 0)
                _pos += 8 - mod;
        }
    }
}
