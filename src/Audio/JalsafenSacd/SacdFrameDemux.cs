/*
 * Reassembles the audio payloads of 2048-byte SACD sectors into whole frames and hands each
 * complete frame to a callback. Each sector starts with a header byte, followed by two-byte packet
 * records, then three- or four-byte frame records, then the packet payloads in record order. Audio
 * payloads are appended to one buffer, and a packet flagged as a frame start first emits the
 * previous frame. The frame under construction lives in fields between calls, so a frame may span
 * sectors and calls; Reset clears it. DST-coded audio ends the call with an error.
 */
using System;

namespace IxvoTo.Core.Audio.JalsafenSacd;

/// <summary>
/// Reassembles DSD frames across 2048-byte sectors (multi-sector frames supported).
/// </summary>
internal sealed class SacdFrameDemux
{
    /// <summary>
    /// Holds the frame being built and is the very array passed to onFrame, so the callback must
    /// use its contents before the next call reuses it.
    /// </summary>
    private readonly byte[] _frameBuf = new byte[65536];
    private int _frameSize;
    private int _channelCount;
    private bool _started;
    private bool _dstEncoded;
    private int _sectorCountRemaining;

    public void Reset()
    {
        _frameSize = 0;
        _channelCount = 0;
        _started = false;
        _dstEncoded = false;
        _sectorCountRemaining = 0;
    }

    /// <summary>Process sector group; returns false on protocol error.</summary>
    public bool ProcessBlocks(byte[] buffer, int blockCount, bool lastBlock, Action<byte[], int, int> onFrame, out string? error)
    {
        error = null;
        var pos = 0;
        // Packet and frame record counts are 3-bit fields, so seven slots each are enough.
        Span<(bool start, int dataType, int packetLen)> packets = stackalloc (bool, int, int)[7];
        Span<(byte ch, byte size1, byte size2, int sectorCount)> frames = stackalloc (byte, byte, byte, int)[7];

        for (var blk = 0; blk < blockCount; blk++)
        {
            var sectorBase = blk * ScarletBook.SectorSize;
            pos = sectorBase;
            // Stops early if blockCount names more sectors than buffer holds.
            if (pos >= buffer.Length)
                break;

            var h0 = buffer[pos++];
            // Header byte layout: bit 0 is the DST flag, bits 2–4 the frame-record count and bits
            // 5–7 the packet-record count.
            var dstFlag = (h0 & 1) != 0;
            var frameCount = (h0 >> 2) & 7;
            var packetInfoCount = (h0 >> 5) & 7;

            if (packetInfoCount > 7)
            {
                error = "bad sector: packet_info_count > 7";
                return false;
            }

            for (var i = 0; i < packetInfoCount; i++)
            {
                if (pos + 2 > sectorBase + ScarletBook.SectorSize)
                {
                    error = "sector overrun reading packet info";
                    return false;
                }

                var b0 = buffer[pos++];
                var b1 = buffer[pos++];
                // Bit 7 of the first byte marks a frame start and bits 3–5 give the data type. Its
                // low 3 bits with the second byte form an 11-bit length; for example, 0x87 0xFF
                // gives start, type 0, length 2047.
                packets[i] = (
                    start: (b0 & 0x80) != 0,
                    dataType: (b0 >> 3) & 7,
                    packetLen: ((b0 & 7) << 8) | b1);
            }

            var frameIndex = 0;
            for (var i = 0; i < frameCount; i++)
            {
                var frameInfoBytes = dstFlag ? 4 : 3;
                if (pos + frameInfoBytes > sectorBase + ScarletBook.SectorSize)
                {
                    error = "sector overrun reading frame info";
                    return false;
                }

                var fs1 = buffer[pos++];
                var fs2 = buffer[pos++];
                var fs3 = buffer[pos++];
                var sectorCount = 0;
                if (dstFlag)
                {
                    // In DST sectors a fourth byte carries a sector count in bits 1–5.
                    sectorCount = (buffer[pos++] >> 1) & 0x1F;
                }

                frames[i] = (fs1, fs2, fs3, sectorCount);
            }

            for (var i = 0; i < packetInfoCount; i++)
            {
                var p = packets[i];
                if (p.packetLen > ScarletBook.MaxPacketSize)
                {
                    error = "packet too large";
                    return false;
                }

                // A payload that would run past this sector ends processing of the sector, and its
                // remaining packets are skipped.
                if (pos + p.packetLen > sectorBase + ScarletBook.SectorSize)
                    break;

                var dataType = p.dataType;
                if (dataType == ScarletBook.DataTypeAudio)
                {
                    if (p.start)
                    {
                        // A new frame start first emits or discards whatever was gathered for the
                        // previous frame.
                        if (_started && _frameSize > 0 && !TryEmitComplete(onFrame, out error))
                            return false;

                        _frameSize = 0;
                        _dstEncoded = dstFlag;
                        _started = true;

                        // frameIndex pairs the n-th start packet in this sector with the n-th
                        // frame record.
                        if (dstFlag && frameIndex < frameCount)
                        {
                            _sectorCountRemaining = frames[frameIndex].sectorCount;
                            // The channel count is 2 in both branches, so a complete frame is
                            // always 2 × FrameSize64 bytes.
                            _channelCount = 2;
                        }
                        else
                        {
                            _sectorCountRemaining = 0;
                            _channelCount = 2;
                        }

                        frameIndex++;
                        // Any DST start packet stops the whole call with an error.
                        if (_dstEncoded)
                        {
                            error = "DST-encoded audio (Phase 1 native extract not supported)";
                            return false;
                        }
                    }

                    // Payloads before the first start packet are ignored, as are all non-audio
                    // packets.
                    if (_started && !_dstEncoded)
                    {
                        if (_frameSize + p.packetLen > _frameBuf.Length)
                        {
                            error = "frame buffer overflow";
                            return false;
                        }

                        Buffer.BlockCopy(buffer, pos, _frameBuf, _frameSize, p.packetLen);
                        _frameSize += p.packetLen;
                    }
                }

                // The offset moves past every payload, audio or not, to reach the next packet's
                // data.
                pos += p.packetLen;
            }
        }

        // On the last group, a pending frame is emitted if complete and otherwise dropped.
        if (lastBlock && _started && _frameSize > 0 && !TryEmitComplete(onFrame, out error))
            return false;

        return true;
    }

    /// <summary>
    /// Emits only a frame of exactly channels × FrameSize64 bytes and discards a shorter or longer
    /// one without error. Either way the state is cleared so that the next start packet begins
    /// fresh.
    /// </summary>
    private bool TryEmitComplete(Action<byte[], int, int> onFrame, out string? error)
    {
        error = null;
        if (_dstEncoded)
        {
            error = "DST frame";
            return false;
        }

        var expected = _channelCount * ScarletBook.FrameSize64;
        if (_frameSize == expected && expected > 0)
        {
            onFrame(_frameBuf, _frameSize, _channelCount);
            _started = false;
            _frameSize = 0;
            return true;
        }

        // incomplete frame: drop silently
        _started = false;
        _frameSize = 0;
        return true;
    }
}
