/*
 * Demuxes FLAC carried in Ogg and decodes it to interleaved float samples, either incrementally or
 * for a whole file. Callers push raw bytes with TryPush, then call Pull, which walks complete
 * pages in the input queue, rebuilds packets in _packetCont and passes each one to HandlePacket.
 * HandlePacket reads the mapping and metadata headers to set rate, channels, bit depth and maximum
 * block size, then hands audio packets to the FLAC frame decoder. Consumed bytes are removed from
 * the front of the queue, and a page interrupted for lack of output room resumes on the next Pull.
 * TryDecodeFloat drives this push/pull loop over a whole file, while TryProbe only reads header
 * fields.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// FLAC inside Ogg — demux over List&lt;byte&gt; buffers.
/// </summary>
public sealed class JalsafenOggFlacStream
{
    /// <summary>
    /// Raw Ogg bytes not yet demuxed. Pages are always parsed from index 0, so consumed bytes must
    /// be removed from the front.
    /// </summary>
    private readonly List<byte> _in = new(128 * 1024);
    // Packet-continuation queue only — NOT an unbounded FLAC clone.
    private readonly List<byte> _packetCont = new(16 * 1024);

    /// <summary>
    /// Defaults used until STREAMINFO arrives; Reset restores them.
    /// </summary>
    private int _rate = 44100;
    private int _channels = 2;
    private int _bits = 16;
    /// <summary>
    /// Largest block size taken from STREAMINFO; it sets how much room FrameRoom demands.
    /// </summary>
    private int _maxBlock = 4096;
    // Where Pull stopped inside the first queued page when dest ran short: the next segment and
    // its byte offset in the page body (0 = start the page normally).
    private int _resumeSeg;
    private int _resumeOff;
    private int[][] _chBuf = System.Array.Empty<int[]>();
    /// <summary>
    /// Set once STREAMINFO is applied or the first audio packet arrives. From then on, FrameRoom
    /// asks for a whole block per channel.
    /// </summary>
    private bool _haveInfo;
    /// <summary>
    /// Marks that the first packet has already been examined for a mapping or "fLaC" header.
    /// </summary>
    private bool _mappingSeen;

    public int SampleRate => _rate;
    public int Channels => _channels;
    public bool HasStreamInfo => _haveInfo;

    /// <summary>
    /// Room one FLAC frame needs in dest: DecodeFramesToFloat wants 4096 floats free and then the
    /// whole block for every channel. Until STREAMINFO is read only the 4096 are asked for, so
    /// the header packets get through.
    /// </summary>
    private int FrameRoom => _haveInfo ? Math.Max(4096, _maxBlock * _channels) : 4096;

    /// <summary>
    /// Returns the stream to its freshly constructed state, dropping queued bytes, any partial
    /// packet and the resume position, so a new stream can be pushed from its first page.
    /// </summary>
    public void Reset()
    {
        _in.Clear();
        _packetCont.Clear();
        _haveInfo = false;
        _mappingSeen = false;
        _rate = 44100; _channels = 2; _bits = 16; _maxBlock = 4096;
        _resumeSeg = _resumeOff = 0;
        _chBuf = System.Array.Empty<int[]>();
    }

    /// <summary>Bytes waiting to be demuxed (not demuxed PCM).</summary>
    public int BufferedBytes => _in.Count;

    public bool TryPush(System.ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return true;
        // Back-pressure: above 768 KiB queued, nothing is taken, and above 384 KiB a push may not
        // take the queue past 512 KiB. A false return means the data was not queued and must be
        // pushed again after Pull drains bytes.
        if (_in.Count > 768 * 1024) return false;
        if (_in.Count > 384 * 1024 && _in.Count + data.Length > 512 * 1024) return false;
        _in.EnsureCapacity(_in.Count + data.Length);
        foreach (byte b in data) _in.Add(b);
        return true;
    }

    /// <summary>
    /// Ignores TryPush's result. Callers that need to know whether the bytes were queued should use
    /// TryPush.
    /// </summary>
    public void Push(System.ReadOnlySpan<byte> data) => TryPush(data);

    public int Pull(System.Span<float> dest)
    {
        // Every packet is handed over only with room for a whole frame (FrameRoom). Too small a
        // destination yields nothing and consumes nothing.
        if (dest.Length < 64) return 0;
        int floats = 0;
        int pos = 0;
        var b = _in;
        int guard = 0;
        // Each pass handles at most one page and needs room for a whole frame. For example, with a
        // 4096-sample maximum block and two channels FrameRoom is 8192, so a 10000-float dest
        // stops after the first frame that fills 8192 floats. The guard limits a call to 256
        // passes.
        while (pos + 27 <= b.Count && floats + FrameRoom <= dest.Length && guard++ < 256)
        {
            if (b[pos] != (byte)'O' || b[pos + 1] != (byte)'g' ||
                b[pos + 2] != (byte)'g' || b[pos + 3] != (byte)'S')
            {
                pos++;
                continue;
            }
            int nseg = b[pos + 26];
            int segStart = pos + 27;
            // A page not yet fully buffered ends the call; its bytes stay queued for the next
            // push.
            if (segStart + nseg > b.Count) break;
            int payload = 0;
            for (int i = 0; i < nseg; i++) payload += b[segStart + i];
            int data = segStart + nseg;
            if (data + payload > b.Count) break;

            // Header-type bit 0 marks a page whose first packet continues from the previous page.
            // A page without it discards any unfinished packet.
            bool cont = (b[pos + 5] & 0x01) != 0;
            if (!cont && _packetCont.Count > 0) _packetCont.Clear();

            int seg0 = 0;
            int off = data;
            // A page left part-way by the last call resumes after its last handled packet.
            if (_resumeSeg > 0)
            {
                seg0 = _resumeSeg;
                off = data + _resumeOff;
                _resumeSeg = _resumeOff = 0;
            }
            else if (cont && _packetCont.Count == 0)
            {
                // A continuation page with no held partial packet skips the segments of that
                // packet's tail, so decoding restarts on a packet boundary.
                for (; seg0 < nseg; seg0++)
                {
                    byte len = b[segStart + seg0];
                    off += len;
                    if (len < 255) { seg0++; break; }
                }
            }

            for (int i = seg0; i < nseg; i++)
            {
                byte len = b[segStart + i];
                for (int k = 0; k < len; k++) _packetCont.Add(b[off + k]);
                off += len;
                if (len < 255)
                {
                    // _packetCont is cleared only after HandlePacket returns, because the decoder
                    // reads it as a span over the list.
                    floats += HandlePacket(_packetCont, dest[floats..]);
                    _packetCont.Clear();
                    // Returns early when dest has no room for another frame. This page stays
                    // queued and the next call resumes after the packet just handled.
                    if (floats + FrameRoom > dest.Length && i + 1 < nseg)
                    {
                        // Dropping the bytes before this page keeps it at index 0, which the
                        // stored resume offsets assume.
                        if (pos > 0) b.RemoveRange(0, pos);
                        _resumeSeg = i + 1;
                        _resumeOff = off - data;
                        return floats;
                    }
                }
            }
            pos = data + payload;
        }

        // Removes every fully processed page; an incomplete trailing page stays queued.
        if (pos > 0 && pos <= b.Count) b.RemoveRange(0, pos);
        return floats;
    }

    /// <summary>
    /// Decodes a whole Ogg FLAC file to float32. A file whose first packet is not the Ogg FLAC
    /// mapping header returns null with an empty error, so the caller can try other codecs.
    /// </summary>
    internal static JalsafenDecodeResult? TryDecodeFloat(string path, out string? error)
    {
        error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        // A rejected path returns null with an empty error.
        if (path.Length == 0) return null;
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out var file, out error)) return null;
            if (!TryReadStreamInfo(file, out int rate, out int ch, out _, out long total)) return null;
            // Estimates the float output size as samples × channels × 4 bytes. For example, 441000
            // samples in stereo gives 3,528,000 bytes. Without a known total, it assumes four
            // samples per file byte.
            long estBytes = (total > 0 ? total : file.Length * 4L) * ch * 4;
            if (estBytes > JalsafenPcmDecoder.MaxPcmBytes || JalsafenHostGuard.WouldExceedBudget(estBytes, "Ogg FLAC decode"))
            {
                error = estBytes > JalsafenPcmDecoder.MaxPcmBytes ? "Ogg FLAC PCM exceeds memory budget." : JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            ProcessSafetyGuard.CheckNow("oggflac-decode");

            var stream = new JalsafenOggFlacStream();
            using var outMs = new System.IO.MemoryStream();
            var buf = new float[65536 * 8];
            int fed = 0;
            while (true)
            {
                // Feeds 64 KiB chunks until TryPush refuses or the file is exhausted, so the queue
                // stays within its limits.
                while (fed < file.Length && stream.TryPush(file.AsSpan(fed, Math.Min(64 * 1024, file.Length - fed))))
                    fed += Math.Min(64 * 1024, file.Length - fed);
                int queued = stream.BufferedBytes;
                int n = stream.Pull(buf);
                if (n > 0)
                {
                    if (outMs.Length + n * 4L > JalsafenPcmDecoder.MaxPcmBytes)
                    {
                        error = "Ogg FLAC hit memory budget.";
                        return null;
                    }
                    outMs.Write(MemoryMarshal.AsBytes(buf.AsSpan(0, n)));
                }
                else if (fed >= file.Length && stream.BufferedBytes == queued)
                {
                    // Ends only when all input has been pushed and a Pull produced nothing and
                    // consumed nothing. Passes that only consume header packets keep the loop
                    // going.
                    break;
                }
            }
            if (outMs.Length < 8)
            {
                error = "Ogg FLAC produced no PCM.";
                return null;
            }
            var pcm = outMs.ToArray();
            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = stream.SampleRate,
                Channels = stream.Channels,
                BitsPerSample = 32,
                IsFloat32 = true,
                EngineLabel = "JalsafenMedia Ogg FLAC f32",
                DurationSeconds = (double)(pcm.Length / 4) / ((long)stream.SampleRate * stream.Channels),
                IsNative = true,
                CodecFamily = "flac"
            };
        }
        catch (OutOfMemoryException)
        {
            error = "Ogg FLAC OOM — host protected.";
            ProcessSafetyGuard.CheckNow("oggflac-oom");
            return null;
        }
        catch (Exception ex) { error = "Ogg FLAC: " + ex.Message; return null; }
    }

    internal static bool TryProbe(string path, out int rate, out int ch, out int bits, out double dur, out string? error)
    {
        rate = ch = bits = 0; dur = 0; error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) return false;
        try
        {
            if (!JalsafenHostGuard.TryReadFileBytes(path, out var file, out error)) return false;
            if (!TryReadStreamInfo(file, out rate, out ch, out bits, out long total)) return false;
            // TryReadStreamInfo returns true only with a positive rate, so this division is
            // defined.
            dur = (double)total / rate;
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Reads STREAMINFO from the first page's mapping packet (0x7F "FLAC", version, header count,
    /// "fLaC", block header, STREAMINFO). The length is the last page's granule position, which
    /// counts samples; STREAMINFO's total is used when there is none.
    /// </summary>
    private static bool TryReadStreamInfo(byte[] file, out int rate, out int ch, out int bits, out long total)
    {
        rate = ch = bits = 0;
        total = 0;
        // The minimum size covers a page header, one segment-table byte, and the 51 bytes of
        // mapping header plus STREAMINFO.
        if (file.Length < 27 + 1 + 51 || file[0] != 'O' || file[1] != 'g' || file[2] != 'g' || file[3] != 'S') return false;
        // Skips the first page's header and segment table to reach the start of its first packet.
        int p = 27 + file[26];
        if (p + 51 > file.Length || file[p] != 0x7F || file[p + 1] != 'F' || file[p + 2] != 'L' || file[p + 3] != 'A' || file[p + 4] != 'C')
            return false;
        // STREAMINFO begins 17 bytes into the packet: 5 signature bytes, 2 version bytes, 2
        // header-count bytes, 4 bytes of "fLaC" and a 4-byte block header.
        int si = p + 17;
        // STREAMINFO bytes 10–13 pack a 20-bit rate, 3-bit channels-1, 5-bit bits-1 and the top 4
        // bits of a 36-bit sample total. Example: 44100 is 0x0AC44, stored as 0x0A, 0xC4 and the
        // upper nibble 4 of byte 12.
        rate = (file[si + 10] << 12) | (file[si + 11] << 4) | (file[si + 12] >> 4);
        ch = ((file[si + 12] >> 1) & 7) + 1;
        bits = (((file[si + 12] & 1) << 4) | (file[si + 13] >> 4)) + 1;
        total = ((long)(file[si + 13] & 0x0F) << 32) | BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(si + 14));
        // Scans backward for the last page header. Its 64-bit granule position at offset 6
        // replaces the total when positive.
        for (int i = file.Length - 27; i >= 0; i--)
        {
            if (file[i] == 'O' && file[i + 1] == 'g' && file[i + 2] == 'g' && file[i + 3] == 'S')
            {
                long granule = BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(i + 6));
                if (granule > 0) total = granule;
                break;
            }
        }
        return rate > 0;
    }

    private int HandlePacket(List<byte> packet, System.Span<float> dest)
    {
        // Packets under four bytes are ignored.
        if (packet.Count < 4) return 0;

        if (!_mappingSeen)
        {
            // Standalone FLAC (fLaC as first page)?
            if (packet[0] == 0x7F && packet.Count >= 13 &&
                packet[1] == (byte)'F' && packet[2] == (byte)'L' &&
                packet[3] == (byte)'A' && packet[4] == (byte)'C')
            {
                // For a mapping packet, the "fLaC" marker is searched for from offset 5 and the
                // blocks after it are parsed. If the marker is missing, parsing starts at offset 9
                // instead.
                bool ok = false;
                for (int i = 5; i + 8 <= packet.Count; i++)
                {
                    if (packet[i] == (byte)'f' && packet[i + 1] == (byte)'L' &&
                        packet[i + 2] == (byte)'a' && packet[i + 3] == (byte)'C')
                    {
                        ParseMetadataBlocks(packet, i + 4);
                        ok = true;
                        break;
                    }
                }
                if (!ok && packet.Count >= 31) ParseMetadataBlocks(packet, 9);
                _mappingSeen = true;
                return 0;
            }
            if (packet[0] == (byte)'f' && packet[1] == (byte)'L' &&
                packet[2] == (byte)'a' && packet[3] == (byte)'C')
            {
                ParseMetadataBlocks(packet, 4);
                _mappingSeen = true;
                return 0;
            }
            // Any other first packet just ends mapping detection and is handled as an ordinary
            // packet below.
            _mappingSeen = true;
        }

        // Later header packets carry metadata blocks; they are parsed only while STREAMINFO is
        // still unknown.
        if (!LooksLikeFlacFrame(packet) && IsLikelyMetadata(packet))
        {
            if (!_haveInfo) ParseMetadataBlocks(packet, 0);
            return 0;
        }

        // Audio arriving before STREAMINFO is decoded with the default rate, channels and depth.
        if (!_haveInfo)
        {
            EnsureChannelBuffers();
            _haveInfo = true;
        }

        return JalsafenFlacDecoder.DecodeFramesToFloat(
            CollectionsMarshal.AsSpan(packet), _channels, _bits, _rate,
            _chBuf, dest);
    }

    /// <summary>
    /// Frame sync check: 0xFF followed by a byte in the range 0xF8–0xFB.
    /// </summary>
    private static bool LooksLikeFlacFrame(List<byte> packet) =>
        packet.Count >= 2 && packet[0] == 0xFF && (packet[1] & 0xFC) == 0xF8;

    private static bool IsLikelyMetadata(List<byte> packet)
    {
        if (packet.Count < 4) return false;
        // Block types above 6 are rejected, and the length check allows up to 64 bytes of slack
        // beyond the packet.
        if ((packet[0] & 0x7F) > 6) return false;
        int len = (packet[1] << 16) | (packet[2] << 8) | packet[3];
        return len >= 0 && len + 4 <= packet.Count + 64;
    }

    private void ParseMetadataBlocks(List<byte> packet, int off)
    {
        int n = 0;
        // At most 16 blocks are walked, stopping at the last-block flag or at a block that
        // overruns the packet.
        while (off + 4 <= packet.Count && n++ < 16)
        {
            bool last = (packet[off] & 0x80) != 0;
            int type = packet[off] & 0x7F;
            int len = (packet[off + 1] << 16) | (packet[off + 2] << 8) | packet[off + 3];
            off += 4;
            if (len < 0 || off + len > packet.Count) break;
            if (type == 0 && len >= 18) ApplyStreamInfo(packet, off);
            off += len;
            if (last) break;
        }
    }

    private void ApplyStreamInfo(List<byte> packet, int off)
    {
        byte b10 = packet[off + 10], b11 = packet[off + 11], b12 = packet[off + 12], b13 = packet[off + 13];
        // Each field is kept only when in range (rate 8000–384000, 1–8 channels, 8–32 bits,
        // maximum block at least 16). Otherwise the previous value stays.
        int rate = (b10 << 12) | (b11 << 4) | ((b12 >> 4) & 0x0F);
        int ch = ((b12 >> 1) & 7) + 1;
        int bits = ((b12 & 1) << 4) | ((b13 >> 4) & 0x0F);
        bits += 1;
        if (rate >= 8000 && rate <= 384000) _rate = rate;
        if (ch >= 1 && ch <= 8) _channels = ch;
        // STREAMINFO bytes 2–3 hold the maximum block size.
        int maxBlock = (packet[off + 2] << 8) | packet[off + 3];
        if (maxBlock >= 16) _maxBlock = maxBlock;
        if (bits >= 8 && bits <= 32) _bits = bits;
        EnsureChannelBuffers();
        _haveInfo = true;
    }

    private void EnsureChannelBuffers()
    {
        // Buffers are reused when the channel count matches and they hold at least 16384 samples.
        // Otherwise each channel gets a fresh 16384-sample array.
        if (_chBuf.Length == _channels && _chBuf.Length != 0 && _chBuf[0] is { Length: >= 16384 })
            return;
        _chBuf = new int[_channels][];
        for (int ch = 0; ch < _channels; ch++) _chBuf[ch] = new int[16384];
    }
}
