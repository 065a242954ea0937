/*
 * Converts 1-bit DSD frames to 16-bit PCM WAV on disk as they arrive. Each input byte is
 * bit-reversed and expanded into eight ±1 samples for its channel, which pass through that
 * channel's cascade of identical half-band decimators, each halving the rate, until the PCM rate
 * is reached. Decimated samples wait in per-channel queues and are written only as complete
 * interleaved frames. The constructor writes a WAV header with zero data length and Close rewrites
 * it with the final size, so the file is a finished WAV only after Close or Dispose.
 */
using System.Buffers.Binary;

namespace IxvoTo.Core.Audio.JalsafenSacd;

/// <summary>Writes wide/PCM WAV while decoding DSD frames in one pass (no full PCM RAM buffer).</summary>
internal sealed class SacdPcmStreamWriter : IDisposable
{
    /// <summary>
    /// Fifteen gives a 31-tap filter, shared read-only by every stage of every channel.
    /// </summary>
    private static readonly float[] HalfbandTaps = DesignHalfband(15);

    private readonly FileStream _fs;
    private readonly int _channels;
    private readonly int _pcmRate;
    private readonly int _stages;
    private readonly HalfbandStage[][] _cascade;
    private readonly byte[] _pcmFrameBuf;
    private long _pcmFrames;
    private bool _closed;

    public SacdPcmStreamWriter(string wavPath, int channels, int dsdRate = ScarletBook.SamplingFrequency, int pcmRate = 44_100)
    {
        if (channels < 1 || channels > 6) throw new ArgumentOutOfRangeException(nameof(channels));
        if (dsdRate % pcmRate != 0) throw new ArgumentException("DSD/PCM ratio must be integer");
        int ratio = dsdRate / pcmRate;
        // Each stage divides the rate by exactly two, so the ratio must be a power of two of at
        // least 2.
        if (ratio < 2 || (ratio & (ratio - 1)) != 0) throw new ArgumentException("DSD/PCM ratio must be power of two");

        _channels = channels;
        _pcmRate = pcmRate;
        _stages = 0;
        // Counts log2 of the ratio; for example a ratio of 64 halves six times, giving 6 stages.
        for (int r = ratio; r > 1; r >>= 1) _stages++;

        _cascade = new HalfbandStage[channels][];
        for (int c = 0; c < channels; c++)
        {
            _cascade[c] = new HalfbandStage[_stages];
            for (int s = 0; s < _stages; s++) _cascade[c][s] = new HalfbandStage(HalfbandTaps);
        }

        _pcmFrameBuf = new byte[channels * 2];
        // ReadWrite access lets Close seek back and rewrite the header in place.
        _fs = new FileStream(wavPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        WriteWavHeader(0);
    }

    public int PcmRate => _pcmRate;
    public long PcmFrames => _pcmFrames;

    public void WriteFrame(ReadOnlySpan<byte> interleavedFrame, int channels)
    {
        if (_closed) throw new ObjectDisposedException(nameof(SacdPcmStreamWriter));
        if (channels != _channels) throw new ArgumentException("channel count");

        int pos = 0;
        // A trailing group shorter than one byte per channel is ignored.
        while (pos + _channels <= interleavedFrame.Length)
        {
            for (int ch = 0; ch < _channels; ch++)
            {
                // DFF MSB-first → little-endian byte per channel for DSF-style decoder.
                byte le = BitReverse[interleavedFrame[pos++]];
                PushByte(ch, le);
            }
            // Draining after every byte group keeps the queues short instead of holding decoded
            // audio in memory.
            DrainAligned();
        }
    }

    private Queue<float>[]? _pending;
    /// <summary>
    /// Created on first use; each queue holds one channel's decimated samples that are not yet part
    /// of a written frame.
    /// </summary>
    private Queue<float>[] Pending
    {
        get
        {
            if (_pending != null) return _pending;
            _pending = new Queue<float>[_channels];
            for (int ch = 0; ch < _channels; ch++) _pending[ch] = new Queue<float>(8);
            return _pending;
        }
    }

    private void PushByte(int ch, byte lsbFirst)
    {
        for (int b = 0; b < 8; b++)
        {
            // Bits are taken from the least significant upward; a 1 bit becomes +1 and a 0 bit −1.
            float x = ((lsbFirst >> b) & 1) == 1 ? 1f : -1f;
            bool ready = true;
            // A sample moves to the next stage only when the current one emits, so with 6 stages
            // one PCM sample comes out per 64 input bits.
            for (int st = 0; st < _stages && ready; st++)
                ready = _cascade[ch][st].Push(x, out x);
            if (ready) Pending[ch].Enqueue(x);
        }
    }

    private void DrainAligned()
    {
        var q = Pending;
        while (true)
        {
            int n = int.MaxValue;
            for (int ch = 0; ch < _channels; ch++) n = Math.Min(n, q[ch].Count);
            // A zero minimum means some channel has no sample yet; int.MaxValue would only remain
            // with no channels, which the constructor rejects.
            if (n <= 0 || n == int.MaxValue) break;
            for (int i = 0; i < n; i++)
            {
                for (int ch = 0; ch < _channels; ch++)
                {
                    // Clamping before scaling keeps overshoot in range, e.g. 1.2 becomes 1 and
                    // then 32767, and −1 becomes −32767.
                    short s = (short)Math.Round(Math.Clamp(q[ch].Dequeue(), -1f, 1f) * 32767.0);
                    BinaryPrimitives.WriteInt16LittleEndian(_pcmFrameBuf.AsSpan((ch * 2), 2), s);
                }
                _fs.Write(_pcmFrameBuf, 0, _pcmFrameBuf.Length);
                _pcmFrames++;
            }
        }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        // Writes any last complete frames; samples left over in only some channels are dropped.
        DrainAligned();
        // Each frame holds two bytes per channel, and this size goes into both the RIFF and data
        // length fields.
        long dataBytes = _pcmFrames * _channels * 2L;
        _fs.Seek(0, SeekOrigin.Begin);
        WriteWavHeader(dataBytes);
        _fs.Flush(flushToDisk: true);
        _fs.Dispose();
    }

    public void Dispose()
    {
        // If Close throws, the stream is still disposed and the error is swallowed.
        if (!_closed) { try { Close(); } catch { try { _fs.Dispose(); } catch { } } }
    }

    private void WriteWavHeader(long dataBytes)
    {
        var hdr = new byte[44];
        BinaryPrimitives.WriteUInt32BigEndian(hdr.AsSpan(0), 0x52494646);
        hdr[0]=(byte)'R';hdr[1]=(byte)'I';hdr[2]=(byte)'F';hdr[3]=(byte)'F';
        // The RIFF size counts the 36 header bytes that follow the size field plus the audio data.
        uint riff = (uint)(36 + dataBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(4), riff);
        hdr[8]=(byte)'W';hdr[9]=(byte)'A';hdr[10]=(byte)'V';hdr[11]=(byte)'E';
        hdr[12]=(byte)'f';hdr[13]=(byte)'m';hdr[14]=(byte)'t';hdr[15]=(byte)' ';
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(16), 16);
        // Format tag 1 is plain PCM; block align is channels times two bytes and bits per sample
        // is 16.
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(22), (ushort)_channels);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(24), (uint)_pcmRate);
        uint byteRate = (uint)(_pcmRate * _channels * 2);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(28), byteRate);
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(32), (ushort)(_channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(34), 16);
        hdr[36]=(byte)'d';hdr[37]=(byte)'a';hdr[38]=(byte)'t';hdr[39]=(byte)'a';
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(40), (uint)dataBytes);
        _fs.Write(hdr, 0, 44);
    }

    private static float[] DesignHalfband(int halfLen)
    {
        int ntaps = halfLen * 2 + 1;
        var h = new float[ntaps];
        double dc = 0;
        for (int n = 0; n < ntaps; n++)
        {
            int m = n - halfLen;
            // Taps at even nonzero offsets from the centre are zero, the half-band property; the
            // centre tap comes from the sinc limit of 0.5.
            if ((m & 1) == 0 && m != 0) h[n] = 0;
            else
            {
                double sinc = m == 0 ? 0.5 : Math.Sin(Math.PI * m / 2.0) / (Math.PI * m);
                // A Blackman window over the full tap span.
                double w = 0.42 - 0.5 * Math.Cos(2 * Math.PI * n / (ntaps - 1)) + 0.08 * Math.Cos(4 * Math.PI * n / (ntaps - 1));
                h[n] = (float)(sinc * w);
                dc += h[n];
            }
        }
        // Scales the taps to sum to 1 for unity DC gain, so a constant +1 input settles at +1
        // output.
        for (int i = 0; i < ntaps; i++) h[i] = (float)(h[i] / dc);
        return h;
    }

    private static readonly byte[] BitReverse = BuildBitReverse();

    private static byte[] BuildBitReverse()
    {
        var t = new byte[256];
        for (int b = 0; b < 256; b++)
        {
            int v = b, r = 0;
            // Shifts the bits out in reverse order, e.g. 0x01 becomes 0x80.
            for (int i = 0; i < 8; i++) { r = (r << 1) | (v & 1); v >>= 1; }
            t[b] = (byte)r;
        }
        return t;
    }

    private sealed class HalfbandStage
    {
        private readonly float[] _h;
        private readonly float[] _delay;
        private int _w, _phase;

        public HalfbandStage(float[] taps) { _h = taps; _delay = new float[taps.Length]; }

        /// <summary>
        /// Stores every input in a circular delay line but computes an output only on every second
        /// call, which is what halves the rate.
        /// </summary>
        public bool Push(float x, out float y)
        {
            _delay[_w] = x;
            _w++; if (_w >= _delay.Length) _w = 0;
            _phase++;
            // The first of each input pair returns false with y set to 0.
            if (_phase < 2) { y = 0; return false; }
            _phase = 0;
            double acc = 0;
            int idx = _w;
            for (int k = 0; k < _h.Length; k++)
            {
                // Walks backward from the newest sample, pairing tap k with the input k steps
                // older.
                idx--; if (idx < 0) idx = _delay.Length - 1;
                acc += _delay[idx] * _h[k];
            }
            y = (float)acc;
            return true;
        }
    }
}
