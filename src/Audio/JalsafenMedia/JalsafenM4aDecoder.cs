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
    public static JalsafenDecodeResult? TryDecodeFloat(string path, out string error)
    {
        error = "";
        path = IxvoTo.Core.Security.PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) { error = "path rejected"; return null; }
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error)) return null;
            byte[] asc;
            List<byte[]> samples;
            int sampleRateHint, chHint;
            // The shared demuxer is tried first. The local box walker is used only when it cannot
            // open the file.
            if (JalsafenMp4Demux.TryOpen(file, out var tag, out var demuxErr))
            {
                if (tag!.Codec == JalsafenMp4Demux.CodecKind.Alac)
                {
                    error = "ALAC is lossless — open via native ALAC path (not AAC).";
                    return null;
                }
                if (tag.Codec != JalsafenMp4Demux.CodecKind.Aac || tag.DecoderConfig.Length == 0 || tag.Samples.Count == 0)
                {
                    error = string.IsNullOrEmpty(demuxErr) ? "M4A has no AAC samples." : demuxErr;
                    return null;
                }
                asc = tag.DecoderConfig;
                samples = tag.Samples;
                sampleRateHint = tag.SampleRate;
                chHint = tag.Channels;
            }
            else if (!TryDemuxAac(file, out asc, out samples, out sampleRateHint, out chHint, out error))
            {
                return null;
            }

            if (asc.Length == 0 || samples.Count == 0)
            {
                error = "M4A has no AAC samples.";
                return null;
            }

            // The safety check and memory check run before decoding, after the file and samples
            // are already in memory.
            ProcessSafetyGuard.CheckNow("m4a-decode");
            if (JalsafenHostGuard.IsMemoryPressureHigh())
            {
                error = JalsafenHostGuard.LastRefuseReason;
                return null;
            }

            // The native result is accepted only when all three values are positive. Otherwise the
            // managed decoder runs on the same samples.
            if (JalsafenAacNative.IsAvailable &&
                JalsafenAacNative.TryDecode(asc, samples, out float[] pcm, out int rate, out int ch, out string nativeErr) &&
                pcm.Length > 0 && rate > 0 && ch > 0)
            {
                for (int k = 0; k < pcm.Length; k++)
                {
                    // NaN and infinity are replaced with silence so that they cannot reach the
                    // mixer.
                    if (float.IsNaN(pcm[k]) || float.IsInfinity(pcm[k])) pcm[k] = 0f;
                }
                byte[] bytes = JalsafenPcmPack.FloatsToBytes(pcm, pcm.Length);
                if (bytes.Length > JalsafenPcmDecoder.MaxPcmBytes)
                {
                    error = "M4A PCM exceeds memory budget.";
                    return null;
                }
                // pcm holds interleaved floats, so the duration is the sample count over rate
                // times channels. For example, 882000 floats at 44100 Hz stereo give 10 s.
                double dur = (double)pcm.Length / (rate * ch);
                long fileLen = 0;
                try { fileLen = new FileInfo(path).Length; } catch { }
                // The bitrate estimate uses the whole file size, including the container, and is
                // clamped to 32–512 kbps. Clips of 0.25 s or less report 0.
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

    private static JalsafenDecodeResult? DecodeWithJaad(byte[] asc, List<byte[]> samples, int sampleRateHint, int chHint, out string error)
    {
        error = "";
        SharpJaad.AAC.Decoder dec;
        try { dec = new SharpJaad.AAC.Decoder(asc); }
        catch (Exception ex) { error = "AAC decoder init failed: " + ex.Message; return null; }

        var buf = new SharpJaad.AAC.SampleBuffer();
        buf.SetBigEndian(false);
        using var ms = new MemoryStream();
        long t0 = Environment.TickCount64;
        int outRate = sampleRateHint;
        int outCh = chHint;

        for (int i = 0; i < samples.Count; i++)
        {
            // The timeout and memory checks run every 64 frames to keep their cost low.
            if ((i & 63) == 0)
            {
                ProcessSafetyGuard.CheckNow("m4a-jaad");
                // Decoding is limited to 120 seconds of wall-clock time from the first frame.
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

            // Rate and channels reported per frame override the container hints. The last positive
            // value wins.
            if (buf.SampleRate > 0) outRate = buf.SampleRate;
            if (buf.Channels > 0) outCh = buf.Channels;
            byte[]? raw = buf.Data;
            if (raw is null || raw.Length == 0) continue;

            // Zero bits per sample is treated as 16-bit output.
            int bitsPer = buf.BitsPerSample > 0 ? buf.BitsPerSample : 16;
            if (bitsPer <= 16)
            {
                int samps = raw.Length / 2;
                // The budget is checked on output size, 4 bytes per float, before allocating the
                // frame's buffer.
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
                    // 16-bit values are scaled by 1/32768, so -32768 maps to exactly -1.0.
                    BinaryPrimitives.WriteSingleLittleEndian(f32.AsSpan(s * 4), v / 32768f);
                }
                ms.Write(f32, 0, f32.Length);
            }
            else
            {
                // Anything from 17 to 24 bits is read as packed 3-byte little-endian. Wider values
                // are read as 4-byte.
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

        // At least two floats must have been produced, and a known rate and channel count are
        // required.
        if (ms.Length < 8 || outRate <= 0 || outCh <= 0)
        {
            error = "M4A/AAC produced no PCM (FDK unavailable and Jaad failed).";
            return null;
        }
        byte[] pcm = ms.ToArray();
        // frames counts floats, not sample frames. It is divided by rate times channels for the
        // duration.
        int frames = pcm.Length / 4;
        return new JalsafenDecodeResult
        {
            Interleaved = pcm,
            SampleRate = outRate,
            Channels = outCh,
            BitsPerSample = 32,
            IsFloat32 = true,
            EngineLabel = "JalsafenMedia M4A AAC f32 (Jaad fallback)",
            DurationSeconds = (double)frames / (outRate * outCh),
            IsNative = true,
        };
    }

    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double dur, out string error)
    {
        rate = channels = bits = 0; dur = 0; error = "";
        path = IxvoTo.Core.Security.PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) return false;
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out byte[] file, out error)) return false;
            // Probing always uses the local box walker and reports 16 bits whatever the decoder
            // would output.
            if (!TryDemuxAac(file, out _, out var samples, out rate, out channels, out error)) return false;
            bits = 16;
            // The duration assumes 1024 PCM samples per AAC frame. For example, 43066 frames at
            // 44100 Hz are about 1000 s.
            if (rate > 0 && samples.Count > 0) dur = (double)samples.Count * 1024 / rate;
            return rate > 0 && samples.Count > 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static bool TryDemuxAac(byte[] file, out byte[] asc, out List<byte[]> samples, out int sampleRate, out int channels, out string error)
    {
        asc = Array.Empty<byte>();
        samples = new List<byte[]>();
        sampleRate = 0;
        channels = 0;
        error = "";
        if (file.Length < 16) { error = "file too short"; return false; }

        byte[]? moov = null;
        int off = 0;
        int guard = 0;
        // The guard caps the walk at 10000 top-level boxes.
        while (off + 8 <= file.Length && guard++ < 10000)
        {
            uint size = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(off));
            string type = Encoding.ASCII.GetString(file, off + 4, 4);
            long hdr = 8;
            long boxSize = size;
            // A size of 1 means a 64-bit size follows the type. A size of 0 means the box runs to
            // the end of the file.
            if (size == 1 && off + 16 <= file.Length)
            {
                boxSize = BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(off + 8));
                hdr = 16;
            }
            else if (size == 0) boxSize = file.Length - off;
            // A malformed or truncated box ends the walk, so a moov placed after it is never seen.
            if (boxSize < hdr || off + boxSize > file.Length) break;

            if (type == "moov")
            {
                // Only the moov payload is copied, without its header. FindAtoms walks its
                // children from offset 0.
                int payLen = (int)(boxSize - hdr);
                moov = new byte[payLen];
                Buffer.BlockCopy(file, off + (int)hdr, moov, 0, payLen);
            }
            off += (int)boxSize;
        }

        if (moov is null) { error = "M4A missing moov."; return false; }
        if (!FindAudioTrack(moov, out asc, out var sizes, out var offs, out var stscEntries, out sampleRate, out channels, out error))
            return false;
        if (asc.Length == 0)
        {
            error = "M4A has no AAC decoder config (ALAC or unsupported codec?). Convert ALAC to FLAC.";
            return false;
        }
        if (sizes.Count == 0 || offs.Count == 0)
        {
            error = "M4A sample table empty.";
            return false;
        }

        samples = new List<byte[]>(sizes.Count);
        int sampleIdx = 0, chunkIdx = 0, stscIdx = 0;
        while (sampleIdx < sizes.Count && chunkIdx < offs.Count)
        {
            // FirstChunk in stsc is 1-based while chunkIdx is 0-based, hence the +1. The entry
            // index only moves forward, so the entries must be in ascending FirstChunk order.
            while (stscIdx + 1 < stscEntries.Count && chunkIdx + 1 >= stscEntries[stscIdx + 1].FirstChunk)
                stscIdx++;
            // Samples are read back to back from each chunk's offset. The sizes come from stsz in
            // order, and the run stops when sizes or chunks are exhausted.
            int spc = stscEntries.Count > 0 ? stscEntries[stscIdx].SamplesPerChunk : 1;
            long pos = offs[chunkIdx];
            for (int s = 0; s < spc && sampleIdx < sizes.Count; sampleIdx++, s++)
            {
                int sz = sizes[sampleIdx];
                // Every sample must lie inside the file. Offsets from co64 can exceed int range,
                // so this check must stay ahead of the (int) cast below.
                if (sz <= 0 || pos < 0 || pos + sz > file.Length) { error = "M4A sample out of range."; return false; }
                var buf = new byte[sz];
                Buffer.BlockCopy(file, (int)pos, buf, 0, sz);
                samples.Add(buf);
                pos += sz;
            }
            chunkIdx++;
        }
        if (samples.Count == 0) { error = "M4A demux produced 0 frames."; return false; }
        long total = 0;
        foreach (var s in samples) total += s.Length;
        // The total sample payload is capped by the same limit used for native file reads.
        if (total > JalsafenHostGuard.MaxNativeReadFileBytes)
        {
            error = "M4A sample payload too large.";
            return false;
        }
        return true;
    }

    private readonly struct StscEntry
    {
        public int FirstChunk { get; init; }
        public int SamplesPerChunk { get; init; }
    }

    private static bool FindAudioTrack(byte[] moov, out byte[] asc, out List<int> sampleSizes, out List<long> chunkOffsets,
        out List<StscEntry> stsc, out int sampleRate, out int channels, out string error)
    {
        asc = Array.Empty<byte>();
        sampleSizes = new List<int>();
        chunkOffsets = new List<long>();
        stsc = new List<StscEntry>();
        sampleRate = 0;
        channels = 0;
        error = "";
        foreach (var trak in FindAtoms(moov, "trak"))
        {
            var mdiaList = FindAtoms(trak, "mdia");
            if (mdiaList.Count == 0) continue;
            var mdia = mdiaList[0];
            var hdlrList = FindAtoms(mdia, "hdlr");
            bool audio = false;
            foreach (var h in hdlrList)
            {
                // The handler type sits 8 bytes into the hdlr payload, after version/flags and
                // pre_defined.
                if (h.Length >= 16 && Encoding.ASCII.GetString(h, 8, 4) == "soun") audio = true;
            }
            if (!audio) continue;
            var minfList = FindAtoms(mdia, "minf");
            if (minfList.Count == 0) continue;
            var stblList = FindAtoms(minfList[0], "stbl");
            if (stblList.Count == 0) continue;
            var stbl = stblList[0];
            var stsdList = FindAtoms(stbl, "stsd");
            if (stsdList.Count == 0) continue;
            var stsd = stsdList[0];
            if (stsd.Length < 8) continue;
            // Any "alac" byte sequence inside stsd is treated as ALAC. This check runs before the
            // esds lookup.
            if (HasAlac(stsd))
            {
                error = "M4A ALAC not supported natively — convert to FLAC/WAV.";
                return false;
            }
            // If this track has no usable esds, the next audio track is tried. The error is kept
            // only if no track succeeds.
            if (!TryExtractEsdsAsc(stsd, out asc, out sampleRate, out channels))
            {
                if (asc.Length == 0) error = "No AAC esds in M4A (unsupported codec).";
                continue;
            }
            var stszList = FindAtoms(stbl, "stsz");
            if (stszList.Count > 0) ParseStsz(stszList[0], sampleSizes);
            var stscList = FindAtoms(stbl, "stsc");
            if (stscList.Count > 0) ParseStsc(stscList[0], stsc);
            // Without an stsc table, each chunk is treated as holding one sample.
            if (stsc.Count == 0) stsc.Add(new StscEntry { FirstChunk = 1, SamplesPerChunk = 1 });
            var stcoList = FindAtoms(stbl, "stco");
            if (stcoList.Count > 0) ParseStco(stcoList[0], chunkOffsets);
            else
            {
                var co64 = FindAtoms(stbl, "co64");
                if (co64.Count > 0) ParseCo64(co64[0], chunkOffsets);
            }
            if (sampleSizes.Count > 0 && chunkOffsets.Count > 0 && asc.Length != 0)
                return true;
        }
        if (string.IsNullOrEmpty(error)) error = "No AAC audio track in M4A.";
        return false;
    }

    private static bool HasAlac(byte[] stsd)
    {
        for (int i = 0; i + 4 <= stsd.Length; i++)
        {
            if (stsd[i] == 'a' && stsd[i + 1] == 'l' && stsd[i + 2] == 'a' && stsd[i + 3] == 'c') return true;
        }
        return false;
    }

    private static bool TryExtractEsdsAsc(byte[] stsd, out byte[] asc, out int rate, out int ch)
    {
        asc = Array.Empty<byte>();
        rate = 0;
        ch = 0;
        var esds = FindAtoms(stsd, "esds");
        if (esds.Count == 0)
        {
            // This fallback finds an esds box by its type bytes when the structured walk found
            // none. The size read four bytes earlier must cover the whole box inside stsd.
            for (int i = 0; i + 8 <= stsd.Length; i++)
            {
                if (stsd[i + 4] == 'e' && stsd[i + 5] == 's' && stsd[i + 6] == 'd' && stsd[i + 7] == 's')
                {
                    uint sz = BinaryPrimitives.ReadUInt32BigEndian(stsd.AsSpan(i));
                    if (sz >= 8 && i + (int)sz <= stsd.Length)
                    {
                        var body = new byte[(int)sz - 8];
                        Buffer.BlockCopy(stsd, i + 8, body, 0, body.Length);
                        esds.Add(body);
                        break;
                    }
                }
            }
        }

        // Rate and channels come from the fixed fields of the mp4a sample entry, counted from its
        // payload start. The scan needs 32 bytes past i so that both reads at p+16 and p+24 stay
        // in range.
        for (int i = 0; i + 32 <= stsd.Length; i++)
        {
            if (stsd[i + 4] == 'm' && stsd[i + 5] == 'p' && stsd[i + 6] == '4' && stsd[i + 7] == 'a')
            {
                int p = i + 8;
                if (p + 28 > stsd.Length) break;
                ch = BinaryPrimitives.ReadUInt16BigEndian(stsd.AsSpan(p + 16));
                uint r16 = BinaryPrimitives.ReadUInt32BigEndian(stsd.AsSpan(p + 24));
                // The sample entry stores the rate as 16.16 fixed point, so only the integer half
                // is kept. For example, 0xAC440000 gives 44100.
                rate = (int)(r16 >>> 16);
                break;
            }
        }

        if (esds.Count == 0) return false;

        var es = esds[0];
        // This looks for the DecoderSpecificInfo tag (0x05) inside the ES descriptor. Its length
        // is a variable-length field, and the AudioSpecificConfig follows it.
        for (int i = 0; i < es.Length - 2; i++)
        {
            if (es[i] == 0x05)
            {
                var (asl, hdr) = ReadExpandable(es, i + 1);
                int start = i + 1 + hdr;
                if (asl > 0 && start + asl <= es.Length)
                {
                    asc = new byte[asl];
                    Buffer.BlockCopy(es, start, asc, 0, asl);
                    if (asc.Length >= 2)
                    {
                        byte a0 = asc[0], a1 = asc[1];
                        int aot = (a0 >> 3) & 0x1F;
                        // The sampling-frequency index spans four bits across the byte boundary:
                        // the low three bits of byte 0 and the top bit of byte 1. For example,
                        // bytes 0x12 0x10 give object type 2, index 4 (44100 Hz) and channel code
                        // 2.
                        int freqIdx = ((a0 & 7) << 1) | ((a1 >> 7) & 1);
                        int chCode = (a1 >> 3) & 0x0F;
                        // Object type 31 means an escaped object type, which shifts every later
                        // field. The rate and channel lookup is skipped then, unless the config is
                        // under three bytes.
                        if (aot != 31 || asc.Length < 3)
                        {
                            int[] rates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };
                            // The sample entry's rate and channels take priority. The config only
                            // fills in values that the mp4a scan left at zero.
                            if (freqIdx >= 0 && freqIdx < rates.Length && rate <= 0) rate = rates[freqIdx];
                            // Channel configuration 7 stands for eight channels. Codes 1 to 6 map
                            // directly to the channel count.
                            if (chCode > 0 && ch <= 0) ch = chCode == 7 ? 8 : chCode;
                        }
                    }
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// This reads an MPEG-4 descriptor length of at most four bytes, seven bits per byte, with the
    /// high bit marking continuation. For example, 0x80 0x80 0x80 0x02 gives size 2 in 4 header
    /// bytes. Running off the end returns size 0.
    /// </summary>
    private static (int size, int headerBytes) ReadExpandable(byte[] d, int off)
    {
        int val = 0, n = 0;
        byte c;
        do
        {
            if (off + n >= d.Length) return (0, n);
            c = d[off + n];
            val = (val << 7) | (c & 0x7F);
            n++;
        } while ((c & 0x80) != 0 && n < 4);
        return (val, n);
    }

    private static void ParseStsz(byte[] stsz, List<int> sizes)
    {
        if (stsz.Length < 12) return;
        uint defSize = BinaryPrimitives.ReadUInt32BigEndian(stsz.AsSpan(4));
        int count = BinaryPrimitives.ReadInt32BigEndian(stsz.AsSpan(8));
        // This caps the sample count at 50 million so that a corrupt count cannot drive huge
        // allocations.
        if (count < 0 || count > 50_000_000) return;
        // A non-zero default size means every sample has that size and no per-sample table
        // follows.
        if (defSize != 0)
        {
            for (int i = 0; i < count; i++) sizes.Add((int)defSize);
            return;
        }
        int need = 12 + count * 4;
        if (stsz.Length < need) return;
        for (int i = 0; i < count; i++)
            sizes.Add(BinaryPrimitives.ReadInt32BigEndian(stsz.AsSpan(12 + i * 4)));
    }

    private static void ParseStsc(byte[] body, List<StscEntry> entries)
    {
        if (body.Length < 8) return;
        int count = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4));
        // The count must fit the body at 12 bytes per entry: first chunk, samples per chunk and
        // description index.
        if (count < 0 || body.Length < 8 + count * 12) return;
        for (int i = 0; i < count; i++)
        {
            int o = 8 + i * 12;
            entries.Add(new StscEntry
            {
                FirstChunk = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(o)),
                SamplesPerChunk = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(o + 4)),
            });
        }
    }

    private static void ParseStco(byte[] body, List<long> offsets)
    {
        if (body.Length < 8) return;
        int count = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4));
        if (count < 0 || body.Length < 8 + count * 4) return;
        for (int i = 0; i < count; i++)
            offsets.Add(BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(8 + i * 4)));
    }

    private static void ParseCo64(byte[] body, List<long> offsets)
    {
        if (body.Length < 8) return;
        int count = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4));
        if (count < 0 || body.Length < 8 + count * 8) return;
        for (int i = 0; i < count; i++)
            offsets.Add(BinaryPrimitives.ReadInt64BigEndian(body.AsSpan(8 + i * 8)));
    }

    private static List<byte[]> FindAtoms(byte[] parent, string fourcc)
    {
        var list = new List<byte[]>();
        int off = 0, guard = 0;
        while (off + 8 <= parent.Length && guard++ < 50000)
        {
            uint size = BinaryPrimitives.ReadUInt32BigEndian(parent.AsSpan(off));
            string type = Encoding.ASCII.GetString(parent, off + 4, 4);
            long hdrLen = 8;
            long boxSize = size;
            if (size == 1 && off + 16 <= parent.Length)
            {
                boxSize = BinaryPrimitives.ReadInt64BigEndian(parent.AsSpan(off + 8));
                hdrLen = 16;
            }
            else if (size == 0) boxSize = parent.Length - off;
            if (boxSize < hdrLen || off + boxSize > parent.Length) break;
            int payStart = off + (int)hdrLen;
            int payLen = (int)(boxSize - hdrLen);
            // A matching box is returned without being searched further. Non-matching container
            // types are descended into, so matches can come from any depth.
            if (type == fourcc && payLen >= 0)
            {
                var pay = new byte[payLen];
                if (payLen > 0) Buffer.BlockCopy(parent, payStart, pay, 0, payLen);
                list.Add(pay);
            }
            else if (payLen >= 8 && type is "moov" or "trak" or "mdia" or "minf" or "stbl" or "stsd" or "mp4a" or "udta" or "meta")
            {
                // An mp4a sample entry has 28 bytes of fixed fields before its child boxes, such
                // as esds, so those bytes are skipped before recursing.
                if (type == "mp4a" && payLen > 28)
                {
                    var inner = new byte[payLen - 28];
                    Buffer.BlockCopy(parent, payStart + 28, inner, 0, inner.Length);
                    list.AddRange(FindAtoms(inner, fourcc));
                }
                else if (type == "stsd" && payLen > 8)
                {
                    var inner = new byte[payLen - 8];
                    Buffer.BlockCopy(parent, payStart + 8, inner, 0, inner.Length);
                    list.AddRange(FindAtoms(inner, fourcc));
                    list.AddRange(FindAtoms(inner, fourcc));
                }
                else
                {
                    var inner = new byte[payLen];
                    Buffer.BlockCopy(parent, payStart, inner, 0, payLen);
                    list.AddRange(FindAtoms(inner, fourcc));
                }
            }
            off += (int)boxSize;
        }
        return list;
    }
}
