/*
 * Turns in-memory WAV/RF64 and AIFF/AIFC files into interleaved little-endian PCM byte arrays plus
 * format info. TryDecode validates the path, reads the file up to a cap just above
 * JalsafenPcmDecoder.MaxPcmBytes and dispatches on the extension. The WAV walk follows
 * little-endian, word-aligned RIFF chunks, with a ds64 pre-scan for RF64 sizes. The AIFF walk
 * follows big-endian chunks and reads an 80-bit sample rate. Both copy whole frames of sample data
 * and then normalise them: 64-bit float is narrowed to 32-bit, 8-bit is widened to signed 16-bit,
 * and big-endian AIFF is byte-swapped.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Native WAV / RIFF and AIFF / AIFC demux → interleaved PCM (int16/24/32 or float32 as stored).
/// RF64 (64-bit lengths) supported via ds64.
/// Hot path: never invoked from the WASAPI callback.
/// </summary>
internal static class JalsafenWavAiffDecoder
{
    /// <summary>
    /// Returns null with error text on rejection; an unrecognised extension also returns null.
    /// </summary>
    public static JalsafenDecodeResult? TryDecode(string path, bool preferInteger, out string? error)
    {
        error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0)
        {
            error = "Media path rejected.";
            return null;
        }

        var ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            // RF64/RIFF sizes are untrusted 32-bit fields — bound the read before loading.
            long pcmCap = JalsafenPcmDecoder.MaxPcmBytes + 4L * 1024 * 1024;
            // The extra 4 MiB beyond the PCM cap leaves room for headers and other chunks around a
            // maximum-size data chunk.
            if (!JalsafenHostGuard.TryReadFileBytes(path, out var file, out error, pcmCap))
                return null;
            return ext switch
            {
                ".wav" or ".wave" or ".rf64" => DecodeWavBytes(file, preferInteger, out error),
                ".aiff" or ".aif" or ".aifc" => DecodeAiffBytes(file, preferInteger, out error),
                _ => null
            };
        }
        catch (OutOfMemoryException)
        {
            error = "WAV/AIFF out of memory — refused to protect host.";
            ProcessSafetyGuard.CheckNow("wav-oom");
            return null;
        }
        catch (Exception ex)
        {
            error = "JalsafenMedia WAV/AIFF: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Probing runs a full decode, so the duration reflects the data trimmed to whole frames and
    /// narrowed or widened samples.
    /// </summary>
    public static bool TryProbe(
        string path,
        out int rate,
        out int channels,
        out int bits,
        out double dur,
        out string? error)
    {
        rate = channels = bits = 0;
        dur = 0;
        error = "";
        var r = TryDecode(path, preferInteger: true, out error);
        if (r is null)
            return false;
        rate = r.SampleRate;
        channels = r.Channels;
        bits = r.BitsPerSample;
        dur = r.DurationSeconds;
        return true;
    }

    // ── RIFF / RF64 ───────────────────────────────────────────────────────────

    private static JalsafenDecodeResult? DecodeWavBytes(byte[] file, bool preferInteger, out string? error)
    {
        error = "";
        // 44 bytes is a minimal canonical WAV header with an empty data chunk.
        if (file.Length < 44)
        {
            error = "WAV too short.";
            return null;
        }

        var id = Encoding.ASCII.GetString(file, 0, 4);
        if (id != "RIFF" && id != "RF64")
        {
            error = "Not a RIFF/RF64 WAV.";
            return null;
        }

        // RF64: 64-bit data size from ds64 chunk (optional in some encoders — we scan).
        long rf64DataSize = -1;
        if (id == "RF64" && file.Length >= 56)
        {
            // Chunks start at offset 12, after the RIFF/RF64 id, the 32-bit size and the WAVE form
            // type.
            int scan = 12;
            while (scan + 8 <= file.Length)
            {
                string cid = Encoding.ASCII.GetString(file, scan, 4);
                uint size32 = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(scan + 4));
                // Read as a signed 64-bit value, so any size too large to be positive is later
                // ignored by the rf64DataSize > 0 test.
                if (cid == "ds64" && scan + 8 + 24 <= file.Length)
                {
                    // riffSize u64 @ +8, dataSize u64 @ +16
                    rf64DataSize = BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(scan + 16));
                    break;
                }

                // The advance is computed in 64 bits so that a size near uint.MaxValue can't wrap,
                // and the walk stops at any chunk that runs past the end of the file.
                long adv = 8L + size32;
                if (adv < 8L || scan + adv > file.Length) break;
                scan += (int)adv;
                // RIFF chunks are word-aligned, so an odd-sized chunk is followed by one pad byte.
                if ((size32 & 1) != 0) scan++;
            }
        }

        int wfmt = 0, channels = 0, bits = 0, blockAlign = 0;
        int sampleRate = 0, dataOffset = -1, dataSize = 0;
        int pos = 12;
        while (pos + 8 <= file.Length)
        {
            string cid = Encoding.ASCII.GetString(file, pos, 4);
            uint size32 = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(pos + 4));
            int payload = pos + 8;
            if (payload > file.Length) break;
            // fmt layout: format tag at +0, channels at +2, sample rate at +4, block align at +12
            // and bits per sample at +14; the byte rate at +8 is not used.
            if (cid == "fmt " && size32 >= 16 && payload + 16 <= file.Length)
            {
                wfmt = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(payload));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(payload + 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(payload + 4));
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(payload + 12));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(payload + 14));

                // WAVEFORMATEXTENSIBLE: valid bits and sub-format
                if (wfmt == 0xFFFE && size32 >= 40 && payload + 40 <= file.Length)
                {
                    // The container bits stay the sample width (valid bits are left-justified in
                    // them), and the sub-format's leading bytes take the place of the format tag,
                    // so 1 and 3 are still recognised.
                    // SubFormat GUID first two bytes at +24 (after WAVEFORMATEX fields)
                    wfmt = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(payload + 24));
                }
            }
            else if (cid == "data")
            {
                // The walk ends at the data chunk, so a fmt chunk placed after data is never read
                // and decoding fails with "missing fmt/data".
                dataOffset = payload;
                // Clamped to the bytes actually present, so a truncated file yields its partial
                // data. In RF64 the 32-bit size is a placeholder, and a positive ds64 size that
                // fits an int replaces it.
                dataSize = (int)Math.Min(size32, file.Length - payload);
                if (rf64DataSize > 0 && rf64DataSize < int.MaxValue)
                    dataSize = (int)Math.Min(rf64DataSize, file.Length - payload);
                break;
            }

            long adv = 8L + size32;
            if (adv < 8L || pos + adv > file.Length) break;
            pos += (int)adv;
            if ((size32 & 1) != 0) pos++;
        }

        if (dataOffset < 0 || sampleRate <= 0 || channels == 0 || bits == 0)
        {
            error = "WAV missing fmt/data.";
            return null;
        }

        // Standard WAVE tags: 1 is integer PCM and 3 is IEEE float.
        bool isFloat = wfmt == 0x0003;
        if (wfmt != 0x0001 && wfmt != 0x0003)
        {
            error = $"WAV format 0x{wfmt:X} not supported natively (use compat).";
            return null;
        }

        if (blockAlign == 0)
            blockAlign = channels * ((bits + 7) / 8);
        // Trims to whole frames, so a trailing partial frame is dropped: 1,003 bytes with a block
        // align of 4 become 1,000.
        int n = dataSize - (dataSize % blockAlign);
        if (n <= 0)
        {
            error = "WAV data empty.";
            return null;
        }

        if (n > JalsafenPcmDecoder.MaxPcmBytes)
        {
            error = $"WAV exceeds memory budget ({n / (1024 * 1024)} MiB).";
            return null;
        }

        var pcm = new byte[n];
        Buffer.BlockCopy(file, dataOffset, pcm, 0, n);

        if (isFloat)
        {
            // 64-bit float samples are narrowed to the float32 the pipeline reads.
            if (bits == 64)
            {
                // After narrowing, blockAlign and n are recomputed so the duration below uses 4
                // bytes per sample.
                pcm = F64ToF32(pcm);
                blockAlign = channels * 4;
                n = pcm.Length;
            }
            // Duration is bytes over rate × block align: 384,000 bytes at 48 kHz with a block
            // align of 8 give 1 s.
            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = sampleRate,
                Channels = channels,
                BitsPerSample = 32,
                IsFloat32 = true,
                EngineLabel = "JalsafenMedia WAV f32",
                DurationSeconds = (double)n / (sampleRate * blockAlign),
                IsNative = true
            };
        }

        int outBits = bits switch
        {
            8 or 16 or 24 or 32 => bits,
            _ => 0
        };
        if (outBits == 0)
        {
            error = $"WAV {bits}-bit PCM not supported natively.";
            return null;
        }

        // 8-bit WAV is unsigned and centred on 128, unlike the signed wider formats.
        if (bits == 8)
        {
            // Promote 8-bit unsigned to 16-bit signed for pipeline
            pcm = U8ToS16(pcm);
            outBits = 16;
            blockAlign = channels * 2;
            n = pcm.Length;
        }

        return new JalsafenDecodeResult
        {
            Interleaved = pcm,
            SampleRate = sampleRate,
            Channels = channels,
            BitsPerSample = outBits,
            IsFloat32 = false,
            EngineLabel = $"JalsafenMedia WAV S{outBits}",
            DurationSeconds = (double)n / (sampleRate * channels * (outBits / 8)),
            IsNative = true
        };
    }

    /// <summary>
    /// Maps 0 to −32768, 128 to 0 and 255 to 32512 by removing the offset and shifting left by 8;
    /// each output sample uses 2 bytes.
    /// </summary>
    private static byte[] U8ToS16(byte[] u8)
    {
        var s16 = new byte[u8.Length * 2];
        for (int i = 0; i < u8.Length; i++)
        {
            short v = (short)((u8[i] - 128) << 8);
            BinaryPrimitives.WriteInt16LittleEndian(s16.AsSpan(i * 2), v);
        }
        return s16;
    }

    /// <summary>
    /// Halves the length: each 8-byte little-endian double is cast to float, and values beyond
    /// float range become infinity.
    /// </summary>
    private static byte[] F64ToF32(byte[] f64)
    {
        var f32 = new byte[f64.Length / 2];
        for (int i = 0; i < f32.Length / 4; i++)
            BinaryPrimitives.WriteSingleLittleEndian(f32.AsSpan(i * 4), (float)BinaryPrimitives.ReadDoubleLittleEndian(f64.AsSpan(i * 8)));
        return f32;
    }

    // ── AIFF / AIFC ───────────────────────────────────────────────────────────

    private static JalsafenDecodeResult? DecodeAiffBytes(byte[] file, bool preferInteger, out string? error)
    {
        error = "";
        // 54 bytes covers the 12-byte FORM header, a minimal COMM chunk (8 + 18) and an SSND
        // header (8 + 8).
        if (file.Length < 54)
        {
            error = "AIFF too short.";
            return null;
        }

        if (Encoding.ASCII.GetString(file, 0, 4) != "FORM")
        {
            error = "Not an AIFF FORM.";
            return null;
        }

        // The form type sits after the FORM id and its 32-bit size.
        string type = Encoding.ASCII.GetString(file, 8, 4);
        if (type != "AIFF" && type != "AIFC")
        {
            error = "Not AIFF/AIFC.";
            return null;
        }

        int channels = 0, bits = 0;
        int numFrames = 0;
        int sampleRate = 0;
        int ssOff = -1, ssLen = 0;
        bool isAifcFloat = false;
        bool isSowt = false;

        int pos = 12;
        while (pos + 8 <= file.Length)
        {
            string cid = Encoding.ASCII.GetString(file, pos, 4);
            // AIFF chunk sizes are big-endian and signed; a negative size stops the walk.
            int len = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(pos + 4));
            if (len < 0) break;
            int payload = pos + 8;
            if (payload > file.Length) break;

            // COMM layout: channels at +0, frame count at +2, bits at +6 and the 80-bit rate at
            // +8; AIFC adds a compression type at +18.
            if (cid == "COMM" && len >= 18 && payload + 18 <= file.Length)
            {
                channels = BinaryPrimitives.ReadInt16BigEndian(file.AsSpan(payload));
                numFrames = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(payload + 2));
                bits = BinaryPrimitives.ReadInt16BigEndian(file.AsSpan(payload + 6));
                sampleRate = (int)Math.Round(ReadIeeeExtended80(file.AsSpan(payload + 8)));
                if (type == "AIFC" && len >= 22 && payload + 22 <= file.Length)
                {
                    string comp = Encoding.ASCII.GetString(file, payload + 18, 4);
                    if (comp == "fl32" || comp == "FL32")
                    {
                        // fl32 data goes through the float branch below and keeps 4-byte samples.
                        isAifcFloat = true;
                        bits = 32; // fl32 = 32-bit float
                    }
                    else if (comp == "NONE" || comp == "twos" || comp == "sowt" ||
                             comp == "raw " || comp == "in24" || comp == "in32")
                    {
                        // ok integer AIFF; sowt is stored little-endian
                        isSowt = comp == "sowt";
                    }
                    else if (comp != "sowt")
                    {
                        error = $"AIFC compression '{comp}' not native.";
                        return null;
                    }
                }
            }
            else if (cid == "SSND" && len >= 8 && payload + 8 <= file.Length)
            {
                // Samples begin after SSND's 8-byte offset/blockSize header plus the stated
                // offset.
                int offset = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(payload));
                // blockSize at payload+4
                ssOff = payload + 8 + offset;
                ssLen = len - 8 - offset;
                // If the declared region runs past the file, the length shrinks to the bytes
                // available.
                if (ssOff < 0 || ssOff + ssLen > file.Length)
                    ssLen = Math.Max(0, file.Length - ssOff);
            }

            int adv = 8 + len;
            // The pad byte is added before the bounds test, so a final odd chunk without padding
            // ends the walk.
            if ((len & 1) != 0) adv++;
            if (adv < 8 || pos + adv > file.Length) break;
            pos += adv;
        }

        if (ssOff < 0 || channels <= 0 || sampleRate <= 0 || bits <= 0)
        {
            error = "AIFF missing COMM/SSND.";
            return null;
        }

        // Sample width rounds up to whole bytes: 12-bit samples occupy 2 bytes.
        int sampleBytes = (bits + 7) / 8;
        int frameSize = channels * sampleBytes;
        if (frameSize <= 0)
        {
            error = "AIFF bad frame size.";
            return null;
        }

        // Trimmed to whole frames and to the COMM frame count: 1,000 frames of stereo 16-bit allow
        // at most 4,000 bytes.
        int n = ssLen - (ssLen % frameSize);
        if (numFrames > 0)
            n = Math.Min(n, numFrames * frameSize);

        if (n <= 0)
        {
            error = "AIFF data empty.";
            return null;
        }

        if (n > JalsafenPcmDecoder.MaxPcmBytes)
        {
            error = $"AIFF exceeds memory budget ({n / (1024 * 1024)} MiB).";
            return null;
        }

        var pcm = new byte[n];
        Buffer.BlockCopy(file, ssOff, pcm, 0, n);

        // AIFF stores big-endian PCM — swap to little-endian for our paths
        if (isAifcFloat)
        {
            // Float samples are swapped in 4-byte groups.
            SwapEndianInPlace(pcm, 4);
            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = sampleRate,
                Channels = channels,
                BitsPerSample = 32,
                IsFloat32 = true,
                EngineLabel = "JalsafenMedia AIFF f32",
                DurationSeconds = (double)n / (sampleRate * channels * 4),
                IsNative = true
            };
        }

        // Integer samples are swapped per sample width, except for sowt data, which is already
        // little-endian.
        if (!isSowt) SwapEndianInPlace(pcm, sampleBytes);
        int outBits = bits switch
        {
            8 or 16 or 24 or 32 => bits,
            _ => 0
        };
        if (outBits == 0)
        {
            error = $"AIFF {bits}-bit not supported natively.";
            return null;
        }

        // Signed 8-bit is shifted into the high byte: −128 becomes −32768 and 127 becomes 32512.
        if (bits == 8)
        {
            // AIFF 8-bit is signed
            var s16 = new byte[n * 2];
            for (int i = 0; i < n; i++)
            {
                short v = (short)((sbyte)pcm[i] << 8);
                BinaryPrimitives.WriteInt16LittleEndian(s16.AsSpan(i * 2), v);
            }
            pcm = s16;
            outBits = 16;
            n = pcm.Length;
        }

        return new JalsafenDecodeResult
        {
            Interleaved = pcm,
            SampleRate = sampleRate,
            Channels = channels,
            BitsPerSample = outBits,
            IsFloat32 = false,
            EngineLabel = $"JalsafenMedia AIFF S{outBits}",
            DurationSeconds = (double)n / (sampleRate * channels * (outBits / 8)),
            IsNative = true
        };
    }

    /// <summary>
    /// Reverses the bytes within each group of sampleBytes; a trailing partial group is left as it
    /// is, and a width of 1 is a no-op.
    /// </summary>
    private static void SwapEndianInPlace(byte[] data, int sampleBytes)
    {
        if (sampleBytes <= 1) return;
        for (int i = 0; i + sampleBytes <= data.Length; i += sampleBytes)
        {
            for (int a = 0, b = sampleBytes - 1; a < b; a++, b--)
            {
                byte t = data[i + a];
                data[i + a] = data[i + b];
                data[i + b] = t;
            }
        }
    }

    /// <summary>
    /// Reads a 15-bit exponent with bias 16383 and a 64-bit mantissa with an explicit integer bit,
    /// and returns mant/2^63 × 2^(exp−16383). For 44,100 Hz the exponent is 16398 and the mantissa
    /// is 0xAC44 shifted left 48, which gives 44100/2^15 × 2^15.
    /// </summary>
    private static double ReadIeeeExtended80(ReadOnlySpan<byte> b)
    {
        // IEEE 754 80-bit extended, big-endian (AIFF spec)
        if (b.Length < 10) return 0;
        int expBits = ((b[0] & 0x7F) << 8) | b[1];
        ulong mant = 0;
        for (int i = 2; i < 10; i++)
            mant = (mant << 8) | b[i];
        // An all-zero exponent and mantissa is read as zero, which the caller then rejects as an
        // invalid sample rate.
        if (expBits == 0 && mant == 0)
            return 0;
        double sign = (b[0] & 0x80) != 0 ? -1 : 1;
        double mantissa = mant / Math.Pow(2, 63);
        return sign * Math.Pow(2, expBits - 16383) * mantissa;
    }
}
