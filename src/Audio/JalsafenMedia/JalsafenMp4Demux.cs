/*
 * Extracts the first usable audio track from an in-memory MP4/M4A file. TryOpen wraps TryDemux,
 * which walks the top-level boxes to copy out the moov body and passes it to FindAudioTrack.
 * FindAudioTrack returns the codec config along with the stsz, stsc and stco/co64 tables. TryDemux
 * then uses those tables to cut each sample out of the original file bytes. FindAtoms is the
 * recursive box search every step relies on; it returns header-stripped bodies, so each table
 * parser indexes from the body start. Failures come back as false plus a message in error.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// MP4 / M4A demux: the first audio track's decoder config (AAC AudioSpecificConfig or ALAC
/// magic cookie) and its samples in file order.
/// </summary>
internal static class JalsafenMp4Demux
{
    public enum CodecKind { Aac, Alac }

    /// <summary>
    /// Result of a successful demux: Samples holds each coded frame in file order, to be decoded by
    /// the codec named in Codec using DecoderConfig. SampleRate and Channels are whatever the
    /// sample entry or decoder config yielded, and can be zero when neither held them.
    /// </summary>
    public sealed class Track
    {
        public CodecKind Codec { get; init; }
        public byte[] DecoderConfig { get; init; } = Array.Empty<byte>();
        public List<byte[]> Samples { get; init; } = new();
        public int SampleRate { get; init; }
        public int Channels { get; init; }
    }

    /// <summary>
    /// track stays null on any failure; error then carries the message from the step that failed.
    /// </summary>
    public static bool TryOpen(byte[] file, out Track? track, out string error)
    {
        track = null;
        if (!TryDemux(file, out var codec, out var config, out var samples, out int sampleRate, out int channels, out error))
            return false;
        track = new Track { Codec = codec, DecoderConfig = config, Samples = samples, SampleRate = sampleRate, Channels = channels };
        return true;
    }

    private static bool TryDemux(byte[] file, out CodecKind codec, out byte[] asc, out List<byte[]> samples, out int sampleRate, out int channels, out string error)
    {
        codec = CodecKind.Aac;
        asc = Array.Empty<byte>();
        samples = new List<byte[]>();
        sampleRate = 0;
        channels = 0;
        error = "";
        if (file.Length < 16) { error = "file too short"; return false; }

        byte[]? moov = null;
        int off = 0;
        int guard = 0;
        // Walks only the top-level boxes; the guard bounds how many boxes are visited.
        while (off + 8 <= file.Length && guard++ < 10000)
        {
            uint size = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(off));
            string type = Encoding.ASCII.GetString(file, off + 4, 4);
            long hdr = 8;
            long boxSize = size;
            // A 32-bit size of 1 means a 64-bit size follows the type, making the header 16 bytes.
            // A size of 0 means the box runs to the end of the file.
            if (size == 1 && off + 16 <= file.Length)
            {
                boxSize = BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(off + 8));
                hdr = 16;
            }
            else if (size == 0) boxSize = file.Length - off;
            // A size below its own header or reaching past the end stops the walk, keeping any
            // moov already found. A size of 0 or 4 would otherwise leave the offset stuck or
            // moving backwards.
            if (boxSize < hdr || off + boxSize > file.Length) break;

            // Only the moov body is kept; if several moov boxes occur, the last one read replaces
            // the others.
            if (type == "moov")
            {
                int payLen = (int)(boxSize - hdr);
                moov = new byte[payLen];
                Buffer.BlockCopy(file, off + (int)hdr, moov, 0, payLen);
            }
            off += (int)boxSize;
        }

        if (moov is null) { error = "M4A missing moov."; return false; }
        if (!FindAudioTrack(moov, out codec, out asc, out var sizes, out var offs, out var stscEntries, out sampleRate, out channels, out error))
            return false;
        if (asc.Length == 0)
        {
            error = "M4A has no decoder config (unsupported codec?).";
            return false;
        }
        if (sizes.Count == 0 || offs.Count == 0)
        {
            error = "M4A sample table empty.";
            return false;
        }

        samples = new List<byte[]>(sizes.Count);
        // Samples lie back to back from each chunk's offset, and the stsc run covering a chunk
        // says how many there are. stsc chunk numbers are 1-based, hence chunkIdx + 1. Example:
        // entries (1,10) and (3,5) give chunks 0 and 1 ten samples each and every later chunk
        // five. A chunk at offset 5000 whose samples are 300 and 310 bytes yields frames at 5000
        // and 5300.
        int sampleIdx = 0, chunkIdx = 0, stscIdx = 0;
        // Stops at whichever list runs out first, so surplus chunk offsets or sample sizes are
        // ignored.
        while (sampleIdx < sizes.Count && chunkIdx < offs.Count)
        {
            while (stscIdx + 1 < stscEntries.Count && chunkIdx + 1 >= stscEntries[stscIdx + 1].FirstChunk)
                stscIdx++;
            // The fallback of one sample per chunk applies only to an empty stsc list.
            int spc = stscEntries.Count > 0 ? stscEntries[stscIdx].SamplesPerChunk : 1;
            long pos = offs[chunkIdx];
            for (int s = 0; s < spc && sampleIdx < sizes.Count; sampleIdx++, s++)
            {
                int sz = sizes[sampleIdx];
                // A non-positive size or a sample reaching past the file aborts the whole demux
                // rather than skipping that frame.
                if (sz <= 0 || pos < 0 || pos + sz > file.Length) { error = "M4A sample out of range."; return false; }
                var buf = new byte[sz];
                Buffer.BlockCopy(file, (int)pos, buf, 0, sz);
                samples.Add(buf);
                pos += sz;
            }
            chunkIdx++;
        }
        if (samples.Count == 0) { error = "M4A demux produced 0 frames."; return false; }
        // The size cap applies to the sum of all copied frames.
        long total = 0;
        foreach (var s in samples) total += s.Length;
        if (total > JalsafenHostGuard.MaxNativeReadFileBytes)
        {
            error = "M4A sample payload too large.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// One stsc run: from FirstChunk (1-based) until the next entry's FirstChunk, each chunk holds
    /// SamplesPerChunk samples.
    /// </summary>
    private readonly struct StscEntry
    {
        public int FirstChunk { get; init; }
        public int SamplesPerChunk { get; init; }
    }

    /// <summary>
    /// Tries each trak in order and returns the first sound track that has a decoder config, sample
    /// sizes and chunk offsets. A track that fails records its message in error, and the loop moves
    /// on to the next track. If none succeeds, the last message set is returned, or a generic one.
    /// </summary>
    private static bool FindAudioTrack(byte[] moov, out CodecKind codec, out byte[] asc, out List<int> sampleSizes, out List<long> chunkOffsets,
        out List<StscEntry> stsc, out int sampleRate, out int channels, out string error)
    {
        codec = CodecKind.Aac;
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
                // The hdlr body is version/flags (4 bytes) and pre_defined (4 bytes) followed by
                // the handler type, so 'soun' sits at offset 8.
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
            // Any occurrence of the bytes 'alac' in the sample description selects ALAC; anything
            // else is handled as AAC.
            codec = HasAlac(stsd) ? CodecKind.Alac : CodecKind.Aac;
            if (codec == CodecKind.Alac)
            {
                if (!TryExtractAlacCookie(stsd, out asc, out sampleRate, out channels))
                {
                    error = "M4A ALAC has no magic cookie.";
                    continue;
                }
            }
            else if (!TryExtractEsdsAsc(stsd, out asc, out sampleRate, out channels))
            {
                if (asc.Length == 0) error = "No AAC esds in M4A (unsupported codec).";
                continue;
            }
            var stszList = FindAtoms(stbl, "stsz");
            if (stszList.Count > 0) ParseStsz(stszList[0], sampleSizes);
            var stscList = FindAtoms(stbl, "stsc");
            if (stscList.Count > 0) ParseStsc(stscList[0], stsc);
            // Without an stsc table, every chunk is taken to hold one sample.
            if (stsc.Count == 0) stsc.Add(new StscEntry { FirstChunk = 1, SamplesPerChunk = 1 });
            // 32-bit chunk offsets are read when stco is present; co64 is consulted only when it
            // is absent.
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
        if (string.IsNullOrEmpty(error)) error = "No AAC or ALAC audio track in M4A.";
        return false;
    }

    /// <summary>
    /// A raw byte scan, not a box walk: it matches 'alac' anywhere in the sample description bytes.
    /// </summary>
    private static bool HasAlac(byte[] stsd)
    {
        for (int i = 0; i + 4 <= stsd.Length; i++)
        {
            if (stsd[i] == 'a' && stsd[i + 1] == 'l' && stsd[i + 2] == 'a' && stsd[i + 3] == 'c') return true;
        }
        return false;
    }

    /// <summary>
    /// The ALAC sample entry holds a child 'alac' box: version/flags, then the 24-byte
    /// ALACSpecificConfig (frame length, compatible version, bit depth, pb, mb, kb, channels,
    /// max run, max frame bytes, average bitrate, sample rate), which is the decoder config.
    /// The last 'alac' box of at least 36 bytes inside stsd is that child.
    /// </summary>
    private static bool TryExtractAlacCookie(byte[] stsd, out byte[] cookie, out int rate, out int ch)
    {
        cookie = Array.Empty<byte>();
        rate = 0;
        ch = 0;
        // Starting at Length - 36 keeps i + 36 inside the buffer, the smallest box that fits an
        // 8-byte header, 4 bytes of version/flags and the 24-byte config.
        for (int i = stsd.Length - 36; i >= 0; i--)
        {
            if (stsd[i + 4] != 'a' || stsd[i + 5] != 'l' || stsd[i + 6] != 'a' || stsd[i + 7] != 'c') continue;
            uint sz = BinaryPrimitives.ReadUInt32BigEndian(stsd.AsSpan(i));
            // Skips matches whose declared size is under 36 or runs past the sample description.
            if (sz < 36 || i + (int)sz > stsd.Length) continue;
            cookie = stsd.AsSpan(i + 12, 24).ToArray();
            // In the config, bytes 0 to 8 are frame length (4), compatible version, bit depth, pb,
            // mb and kb (1 each), so byte 9 is the channel count. Max run (2), max frame bytes (4)
            // and average bitrate (4) follow, putting the big-endian sample rate at bytes 20 to
            // 23.
            ch = cookie[9];
            rate = BinaryPrimitives.ReadInt32BigEndian(cookie.AsSpan(20));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the AAC AudioSpecificConfig taken from the esds descriptor. Rate and channels come
    /// from the mp4a sample entry and are refined from the config. rate and ch may already be set
    /// when it returns false.
    /// </summary>
    private static bool TryExtractEsdsAsc(byte[] stsd, out byte[] asc, out int rate, out int ch)
    {
        asc = Array.Empty<byte>();
        rate = 0;
        ch = 0;
        var esds = FindAtoms(stsd, "esds");
        if (esds.Count == 0)
        {
            // When the box walk finds no esds, a byte scan looks for the 'esds' type. It checks
            // that the size before it fits, then takes the body after the 8-byte header.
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

        // The mp4a body starts at p, with the channel count at body offset 16 and the 16.16
        // fixed-point sample rate at offset 24. Example: 44100 Hz is stored as 0xAC440000, and
        // shifting right by 16 leaves 44100.
        for (int i = 0; i + 32 <= stsd.Length; i++)
        {
            if (stsd[i + 4] == 'm' && stsd[i + 5] == 'p' && stsd[i + 6] == '4' && stsd[i + 7] == 'a')
            {
                int p = i + 8;
                // Only the first mp4a header is read; a match too close to the end ends the scan
                // with rate and channels left at 0.
                if (p + 28 > stsd.Length) break;
                ch = BinaryPrimitives.ReadUInt16BigEndian(stsd.AsSpan(p + 16));
                uint r16 = BinaryPrimitives.ReadUInt32BigEndian(stsd.AsSpan(p + 24));
                rate = (int)(r16 >>> 16);
                break;
            }
        }

        if (esds.Count == 0) return false;

        var es = esds[0];
        // Looks for the DecoderSpecificInfo tag 0x05 and takes its length-prefixed payload as the
        // config. The first 0x05 byte whose length is positive and fits the body is used.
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
                        // The config starts with 5 bits of object type, 4 bits of frequency index
                        // and 4 bits of channel configuration. Example: bytes 0x12 0x10 give type
                        // 2, index (2 << 1) | 0 = 4, which is 44100 in the table, and channel code
                        // 2.
                        byte a0 = asc[0], a1 = asc[1];
                        int aot = (a0 >> 3) & 0x1F;
                        int freqIdx = ((a0 & 7) << 1) | ((a1 >> 7) & 1);
                        int chCode = (a1 >> 3) & 0x0F;
                        // Object type 31 is an escape that shifts the later fields, so with three
                        // or more bytes the config is not used for rate or channels.
                        if (aot != 31 || asc.Length < 3)
                        {
                            int[] rates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };
                            // The sample entry's rate takes priority; the config only fills it in
                            // when the mp4a scan left it at zero. The channel count comes from the
                            // config when it has one, since MP4 sample entries often hold the
                            // template value 2 even for mono.
                            if (freqIdx >= 0 && freqIdx < rates.Length && rate <= 0) rate = rates[freqIdx];
                            // Channel configuration 7 stands for 8 channels; the other nonzero
                            // codes are used as the count directly.
                            if (chCode > 0) ch = chCode == 7 ? 8 : chCode;
                        }
                    }
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Reads an MPEG-4 descriptor length of up to 4 bytes, each giving 7 bits, with the high bit
    /// marking that another byte follows. Example: 0x81 0x02 gives (1 &lt;&lt; 7) | 2 = 130 with 2
    /// header bytes.
    /// </summary>
    private static (int size, int headerBytes) ReadExpandable(byte[] d, int off)
    {
        int val = 0, n = 0;
        byte c;
        do
        {
            // Running off the end returns size 0, which the caller treats as no match.
            if (off + n >= d.Length) return (0, n);
            c = d[off + n];
            val = (val << 7) | (c & 0x7F);
            n++;
        } while ((c & 0x80) != 0 && n < 4);
        return (val, n);
    }

    /// <summary>
    /// The stsz body holds version/flags, a default size and a count. A nonzero default repeats
    /// that size count times; otherwise a 32-bit size per sample follows. Counts over 50,000,000,
    /// negative counts or a short body add nothing.
    /// </summary>
    private static void ParseStsz(byte[] stsz, List<int> sizes)
    {
        if (stsz.Length < 12) return;
        uint defSize = BinaryPrimitives.ReadUInt32BigEndian(stsz.AsSpan(4));
        int count = BinaryPrimitives.ReadInt32BigEndian(stsz.AsSpan(8));
        if (count < 0 || count > 50_000_000) return;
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

    /// <summary>
    /// Each stsc entry is 12 bytes: first chunk, samples per chunk and a sample description index,
    /// which is not read. A body too short for the declared count adds nothing.
    /// </summary>
    private static void ParseStsc(byte[] body, List<StscEntry> entries)
    {
        if (body.Length < 8) return;
        int count = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(4));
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

    /// <summary>
    /// stco offsets are unsigned 32-bit, widened to long so they share a list with co64 offsets.
    /// </summary>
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

    /// <summary>
    /// Collects the bodies of every box of the given type, in order, searching inside the listed
    /// container types. Matching bodies are returned without their headers.
    /// </summary>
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
            // A matching box is returned as a whole and not searched inside.
            if (type == fourcc && payLen >= 0)
            {
                var pay = new byte[payLen];
                if (payLen > 0) Buffer.BlockCopy(parent, payStart, pay, 0, payLen);
                list.Add(pay);
            }
            else if (payLen >= 8 && type is "moov" or "trak" or "mdia" or "minf" or "stbl" or "stsd" or "mp4a" or "udta" or "meta")
            {
                // The mp4a body opens with 28 bytes of sample-entry fields before its child boxes:
                // reserved bytes, data reference index, channel count, sample size and rate. The
                // search skips them.
                if (type == "mp4a" && payLen > 28)
                {
                    var inner = new byte[payLen - 28];
                    Buffer.BlockCopy(parent, payStart + 28, inner, 0, inner.Length);
                    list.AddRange(FindAtoms(inner, fourcc));
                }
                else if (type == "stsd" && payLen > 8)
                {
                    // The stsd body begins with version/flags and an entry count (8 bytes) before
                    // its sample entries.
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
