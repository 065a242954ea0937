using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// FLAC inside Ogg — demux over List&lt;byte&gt; buffers.
/// </summary>
public sealed class JalsafenOggFlacStream
{
    private readonly List<byte> _in = new(128 * 1024);
    // Packet-continuation queue only — NOT an unbounded FLAC clone.
    private readonly List<byte> _packetCont = new(16 * 1024);

    private int _rate = 44100;
    private int _channels = 2;
    private int _bits = 16;
    private int[][] _chBuf = System.Array.Empty<int[]>();
    private bool _haveInfo;
    private bool _mappingSeen;

    public int SampleRate => _rate;
    public int Channels => _channels;
    public bool HasStreamInfo => _haveInfo;

    public void Reset()
    {
        _in.Clear();
        _packetCont.Clear();
        _haveInfo = false;
        _mappingSeen = false;
        _rate = 44100; _channels = 2; _bits = 16;
        _chBuf = System.Array.Empty<int[]>();
    }

    /// <summary>Bytes waiting to be demuxed (not demuxed PCM).</summary>
    public int BufferedBytes => _in.Count;

    public bool TryPush(System.ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return true;
        // Refuses input once about 768 KiB is queued, or when a push would take a queue of over
        // 384 KiB past 512 KiB. This keeps memory bounded when the caller stops pulling.
        if (_in.Count > 768 * 1024) return false;
        if (_in.Count > 384 * 1024 && _in.Count + data.Length > 512 * 1024) return false;
        _in.EnsureCapacity(_in.Count + data.Length);
        foreach (byte b in data) _in.Add(b);
        return true;
    }

    /// <summary>
    /// Fire-and-forget variant: data refused by TryPush is silently lost.
    /// </summary>
    public void Push(System.ReadOnlySpan<byte> data) => TryPush(data);

    public int Pull(System.Span<float> dest)
    {
        // Every decoded packet is given at least 256 floats of room. Too small a destination
        // yields nothing and consumes nothing.
        if (dest.Length < 64) return 0;
        int floats = 0;
        int pos = 0;
        var b = _in;
        int guard = 0;
        // Stops at an incomplete page so it can be completed by later pushes. The guard limits one
        // call to 256 scan steps.
        while (pos + 27 <= b.Count && floats + 256 <= dest.Length && guard++ < 256)
        {
            if (b[pos] != (byte)'O' || b[pos + 1] != (byte)'g' ||
                b[pos + 2] != (byte)'g' || b[pos + 3] != (byte)'S')
            {
                pos++;
                continue;
            }
            int nseg = b[pos + 26];
            int segStart = pos + 27;
            if (segStart + nseg > b.Count) break;
            int payload = 0;
            for (int i = 0; i < nseg; i++) payload += b[segStart + i];
            int data = segStart + nseg;
            if (data + payload > b.Count) break;

            bool cont = (b[pos + 5] & 0x01) != 0;
            // A fresh page (continuation flag clear) discards any half-built packet left from an
            // earlier page.
            if (!cont && _packetCont.Count > 0) _packetCont.Clear();

            int seg0 = 0;
            int off = data;
            // The page continues a packet whose start was never seen. Its leading segments are
            // skipped up to the first one that ends a packet.
            if (cont && _packetCont.Count == 0)
            {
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
                    floats += HandlePacket(_packetCont, dest[floats..]);
                    _packetCont.Clear();
                    // Returns early and drops only the bytes through the current page. Packets
                    // still on this page are lost, but later pages stay queued.
                    if (floats + 256 > dest.Length)
                    {
                        // Consume only through this page — never clear valid FLAC tail after it
                        if (data + payload <= b.Count) b.RemoveRange(0, data + payload);
                        return floats;
                    }
                }
            }
            pos = data + payload;
        }

        // Drops only what was scanned. An incomplete page at the tail stays for the next call.
        if (pos > 0 && pos <= b.Count) b.RemoveRange(0, pos);
        return floats;
    }

    private int HandlePacket(List<byte> packet, System.Span<float> dest)
    {
        if (packet.Count < 4) return 0;

        // Only the first packet is checked for a stream header. The flag is set either way, so a
        // later header is never taken as the mapping.
        if (!_mappingSeen)
        {
            // Standalone FLAC (fLaC as first page)?
            if (packet[0] == 0x7F && packet.Count >= 13 &&
                packet[1] == (byte)'F' && packet[2] == (byte)'L' &&
                packet[3] == (byte)'A' && packet[4] == (byte)'C')
            {
                bool ok = false;
                // Searches for the native "fLaC" marker after the 0x7F mapping header, then parses
                // the metadata blocks that follow it.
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
                // Fallback for when the marker is not found: assumes metadata begins right after a
                // 9-byte prefix.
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
            _mappingSeen = true;
        }

        // Frames start with the 0xFFF8/0xFFF9 sync. Anything else whose header looks like a
        // metadata block is consumed without output.
        if (!LooksLikeFlacFrame(packet) && IsLikelyMetadata(packet))
        {
            if (!_haveInfo) ParseMetadataBlocks(packet, 0);
            return 0;
        }

        // Audio arrived without STREAMINFO, so decoding uses the defaults (44100 Hz, 2 channels,
        // 16 bits).
        if (!_haveInfo)
        {
            EnsureChannelBuffers();
            _haveInfo = true;
        }

        return JalsafenFlacDecoder.DecodeFramesToFloat(
            CollectionsMarshal.AsSpan(packet), _channels, _bits, _rate,
            _chBuf, dest);
    }

    private static bool LooksLikeFlacFrame(List<byte> packet) =>
        packet.Count >= 2 && packet[0] == 0xFF && (packet[1] & 0xFC) == 0xF8;

    private static bool IsLikelyMetadata(List<byte> packet)
    {
        if (packet.Count < 4) return false;
        if ((packet[0] & 0x7F) > 6) return false;
        int len = (packet[1] << 16) | (packet[2] << 8) | packet[3];
        // Loose check: the declared length may overrun the packet by up to 64 bytes and still
        // count as metadata.
        return len >= 0 && len + 4 <= packet.Count + 64;
    }

    private void ParseMetadataBlocks(List<byte> packet, int off)
    {
        int n = 0;
        // Parses at most 16 blocks. A block that overruns the packet stops parsing.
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
        // STREAMINFO packs a 20-bit rate, a 3-bit channel count minus 1 and a 5-bit depth minus 1
        // across bytes 10 to 13. For example, bytes 0x0A 0xC4 0x42 0xF0 give 44100 Hz, 2 channels,
        // 16 bits.
        int rate = (b10 << 12) | (b11 << 4) | ((b12 >> 4) & 0x0F);
        int ch = ((b12 >> 1) & 7) + 1;
        int bits = ((b12 & 1) << 4) | ((b13 >> 4) & 0x0F);
        bits += 1;
        // Values outside these ranges keep the previous setting instead of failing.
        if (rate >= 8000 && rate <= 384000) _rate = rate;
        if (ch >= 1 && ch <= 8) _channels = ch;
        if (bits >= 8 && bits <= 32) _bits = bits;
        EnsureChannelBuffers();
        _haveInfo = true;
    }

    private void EnsureChannelBuffers()
    {
        // Reuses the buffers when the channel count matches, each holding 16384 samples per
        // channel.
        if (_chBuf.Length == _channels && _chBuf.Length != 0 && _chBuf[0] is { Length: >= 16384 })
            return;
        _chBuf = new int[_channels][];
        for (int ch = 0; ch < _channels; ch++) _chBuf[ch] = new int[16384];
    }
}
