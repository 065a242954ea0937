/*
 * Converts interleaved, MSB-first DSD bytes into a DSF file. Each incoming byte is bit-reversed
 * and appended to its channel's 4096-byte buffer. Once every channel's buffer is full, the buffers
 * are written one after another as a group. The constructor writes a 92-byte header with zero
 * sizes so that audio begins right after it. Close pads the last partial buffers with zeros,
 * writes them, then seeks back and rewrites the header with the final sample count and sizes.
 * WriteFrame must not be called after Close, and Dispose calls Close if it has not run.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace IxvoTo.Core.Audio.JalsafenSacd;

/// <summary>Writes SACD DSD to DSF (LSB-first DSD). Peak memory: channels×4 KiB.</summary>
internal sealed class SacdDsfWriter : IDisposable
{
    private const int BlockSize = 4096;
    private const int FormatChunkSize = 52;
    private const int SampleFrequencyHz = 2822400;
    private const int SampleBits = 1;

    /// <summary>
    /// Maps each byte to the same byte with its bit order reversed, e.g. 0x01 → 0x80 and 0x03 →
    /// 0xC0; this turns MSB-first DSD into the LSB-first order the DSF data holds.
    /// </summary>
    internal static readonly byte[] BitReverse = BuildBitReverse();

    private readonly FileStream _fs;
    private readonly int _channels;
    private readonly byte[][] _blocks;
    /// <summary>
    /// Bytes currently held in each channel's buffer, from 0 to BlockSize; reset to 0 after each
    /// group write.
    /// </summary>
    private readonly int[] _fill;
    /// <summary>
    /// Bytes written after the header, padding included; it feeds the DSD chunk and data chunk
    /// sizes.
    /// </summary>
    private long _audioDataBytes;
    /// <summary>
    /// Real sample bytes across all channels, padding excluded; Close divides it by the channel
    /// count to get the per-channel sample count.
    /// </summary>
    private long _sampleBytesTotal;
    private bool _headerWritten;
    private bool _closed;
    /// <summary>DSF fmt_chunk is 52 B; total header is 92 B (audio data starts at byte 92).</summary>
    private readonly long _headerReserve = 92;

    public SacdDsfWriter(string path, int channels = 2)
    {
        // Only 1 to 6 channels are accepted, the range the header's channel-type mapping covers.
        if (channels is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(channels));
        _channels = channels;
        _blocks = new byte[channels][];
        _fill = new int[channels];
        for (var c = 0; c < channels; c++)
        {
            _blocks[c] = new byte[BlockSize];
            _fill[c] = 0;
        }

        // FileMode.Create replaces any existing file, and ReadWrite lets Close seek back to offset
        // 0 to rewrite the header.
        _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.SequentialScan);
        // The placeholder header with zero counts reserves the first 92 bytes, so audio data
        // starts at the right offset.
        WriteHeader(0, 0);
        _headerWritten = true;
    }

    /// <summary>Interleaved MSB DSD, frame-by-frame.</summary>
    public void WriteFrame(ReadOnlySpan<byte> interleavedFrame, int channels)
    {
        if (_closed)
            throw new ObjectDisposedException(nameof(SacdDsfWriter));
        if (channels != _channels)
            throw new ArgumentException("channel count mismatch");

        var pos = 0;
        // Bytes are dealt round-robin: byte 0 to channel 0, byte 1 to channel 1, and so on,
        // wrapping until the span is used up, so the channels fill in step.
        while (pos < interleavedFrame.Length)
        {
            for (var ch = 0; ch < _channels && pos < interleavedFrame.Length; ch++)
            {
                // A full buffer is handed to FlushBlock before the next byte lands in it; the
                // write itself happens only when every channel is full.
                if (_fill[ch] >= BlockSize)
                    FlushBlock(ch);
                _blocks[ch][_fill[ch]++] = BitReverse[interleavedFrame[pos++]];
            }
        }
    }

    public void Close()
    {
        if (_closed) return;
        // Set first, so a second Close, or a Dispose after a failing Close, does not repeat the
        // work.
        _closed = true;

        // pad trailing bytes
        long padded = 0;
        var hasPartial = false;
        for (var ch = 0; ch < _channels; ch++)
        {
            if (_fill[ch] <= 0) continue;
            padded += _fill[ch];
            hasPartial = true;
            // Zero the unused tail and mark the buffer full so that FlushAllFullBlocks will write
            // it.
            Array.Clear(_blocks[ch], _fill[ch], BlockSize - _fill[ch]);
            _fill[ch] = BlockSize;
        }
        if (hasPartial)
        {
            _sampleBytesTotal += padded;
            FlushAllFullBlocks(countSampleBytes: false);
        }

        // Example: 2 channels with 10000 bytes each. Two group writes add 16384 and the 1808-byte
        // remainders add 3616, giving 20000. Then 20000 / 2 × 8 = 80000 one-bit samples per
        // channel, while the data holds three 4096-byte blocks per channel (24576 bytes).
        var samples = (ulong)(_sampleBytesTotal / Math.Max(1, _channels) * 8);
        _fs.Seek(0, SeekOrigin.Begin);
        WriteHeader(samples, _audioDataBytes);
        _fs.Flush(flushToDisk: true);
        _fs.Dispose();
    }

    public void Dispose()
    {
        if (!_closed)
        {
            try
            {
                Close();
            }
            catch
            {
                // If Close threw, the file handle is still released and a second failure is
                // swallowed, so Dispose does not throw.
                try { _fs.Dispose(); }
                catch { }
            }
        }
    }

    private void FlushBlock(int channel, bool countSampleBytes = true)
    {
        // Only a full buffer triggers a write, and FlushAllFullBlocks then also requires every
        // other channel to be full.
        if (_fill[channel] < BlockSize)
            return;
        FlushAllFullBlocks(countSampleBytes);
    }

    private void FlushAllFullBlocks(bool countSampleBytes)
    {
        // Nothing is written while any channel is short; blocks leave as a complete group of one
        // block per channel, in channel order.
        for (var ch = 0; ch < _channels; ch++)
        {
            if (_fill[ch] < BlockSize)
                return;
        }
        for (var ch = 0; ch < _channels; ch++)
        {
            _fs.Write(_blocks[ch], 0, BlockSize);
            if (countSampleBytes)
                _sampleBytesTotal += BlockSize;
            _audioDataBytes += BlockSize;
            _fill[ch] = 0;
            Array.Clear(_blocks[ch]);
        }
    }

    /// <summary>
    /// Builds the header's DSD, fmt and data chunk headers in one buffer and writes it at the
    /// current position. The constructor calls it with zeros, and Close calls it with final totals
    /// after seeking to 0.
    /// </summary>
    private void WriteHeader(ulong sampleCountPerChannel, long audioDataBytes)
    {
        // DSD header (92 bytes): desc 28 + fmt 52 + data chunk header 12.
        var header = new byte[92];
        var o = 0;
        // DSD chunk
        Buffer.BlockCopy("DSD "u8.ToArray(), 0, header, o, 4); o += 4;
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(o), 28); o += 8;
        // Total file size is the header plus all written audio, e.g. 92 + 24576 = 24668 for the
        // example in Close.
        var totalFileSize = (ulong)(92 + audioDataBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(o), totalFileSize); o += 8;
        // The metadata offset is written as zero.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(o), 0); o += 8;
        // fmt chunk
        Buffer.BlockCopy("fmt "u8.ToArray(), 0, header, o, 4); o += 4;
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(o), FormatChunkSize); o += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), 1); o += 4; // version
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), 0); o += 4; // sacd_file_format
        // Channel counts 5 and 6 are written as type codes 6 and 7; counts 1 to 4 are written
        // unchanged.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), _channels switch { 5 => 6u, 6 => 7u, _ => (uint)_channels }); o += 4; // channel type
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), (uint)_channels); o += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), SampleFrequencyHz); o += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), SampleBits); o += 4;
        // Per-channel count of one-bit samples, i.e. bytes per channel × 8.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(o), sampleCountPerChannel); o += 8;
        // Per-channel block size, the same size as each channel buffer written in a group.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), BlockSize); o += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(o), 0); o += 4; // reserved
        // data chunk
        Buffer.BlockCopy("data"u8.ToArray(), 0, header, o, 4); o += 4;
        // The data chunk size counts its own 12-byte header plus the audio bytes.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(o), (ulong)(12 + audioDataBytes));

        _fs.Write(header, 0, header.Length);
        _ = _headerReserve;
        _ = _headerWritten;
    }

    private static byte[] BuildBitReverse()
    {
        var t = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var x = i;
            var r = 0;
            for (var b = 0; b < 8; b++)
            {
                // Shifts the lowest bit of x into r, so bit 0 of the input ends up as bit 7 of the
                // result.
                r = (r << 1) | (x & 1);
                x >>= 1;
            }
            t[i] = (byte)r;
        }
        return t;
    }
}
