/*
 * Raises or lowers a mono block's sample rate by 1, 2, 4 or 8 using a cascade of 2× half-band
 * stages that share one statically designed kernel. SetFactor maps the requested factor to a stage
 * count and allocates one upsampling and one downsampling circular history per stage and channel.
 * These histories carry filter state between calls, so each channel's blocks must arrive in stream
 * order. Both public process methods copy the block into scratch buffer A and ping-pong between A
 * and B, one stage per pass, before copying the last-written buffer out.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Aliasing-suppressed oversampling using a 31-tap Kaiser half-band FIR (polyphase zero taps skipped).
/// <list type="bullet">
/// <item>2× — one stage: fs → 2·fs, cutoff ≈ 0.5·fs</item>
/// <item>4× — two stages: fs → 2·fs → 4·fs (cutoffs 0.5·fs then ≈0.25·fs)</item>
/// <item>8× — three stages: fs → … → 8·fs</item>
/// </list>
/// Downsampling applies the same symmetric filters in reverse (factor = 2^stages).
/// </summary>
public sealed class TubeHalfBandOs
{
    public const int StageTaps = 31;

    /// <summary>
    /// Keeps the coefficients, the centre index and an (index, value) list of every coefficient
    /// whose magnitude exceeds 1e-15; the stage loops walk only that list, so the half-band's zero
    /// taps cost nothing.
    /// </summary>
    readonly struct HbKernel
    {
        public readonly double[] H;
        public readonly int Mid;
        public readonly (int N, double V)[] NonZero;

        HbKernel(double[] h, int mid, (int N, double V)[] nz)
        {
            H = h;
            Mid = mid;
            NonZero = nz;
        }

        public static HbKernel Create(int taps, double attenDb)
        {
            double[] h = IxvoTo.Core.Dsp.Upsample.KaiserSinc.DesignHalfBand(taps, attenDb);
            int mid = h.Length / 2;
            var nz = new List<(int N, double V)>(h.Length / 2 + 1);
            for (int n = 0; n < h.Length; n++)
            {
                if (Math.Abs(h[n]) > 1e-15)
                    nz.Add((n, h[n]));
            }
            return new HbKernel(h, mid, nz.ToArray());
        }
    }

    /// <summary>
    /// Designed once with a 96 dB attenuation argument and shared read-only by every instance,
    /// stage and channel.
    /// </summary>
    static readonly HbKernel Kernel = HbKernel.Create(StageTaps, 96);

    readonly int _channels;
    int _stages;
    int _histCap;

    public int Factor => 1 << Math.Max(0, _stages);
    public int Stages => _stages;

    /// <summary>
    /// Indexed by slot = stage * channels + channel; each slot is a ring of _histCap samples whose
    /// write position sits at the same index in _upWrite or _dnWrite.
    /// </summary>
    float[][] _upHist = Array.Empty<float[]>();
    int[] _upWrite = Array.Empty<int>();
    float[][] _dnHist = Array.Empty<float[]>();
    int[] _dnWrite = Array.Empty<int>();
    /// <summary>
    /// Shared by both directions and all channels and overwritten on every call, so an instance
    /// handles one block at a time.
    /// </summary>
    float[] _scratchA = Array.Empty<float>();
    float[] _scratchB = Array.Empty<float>();

    public TubeHalfBandOs(int channels, int osFactor)
    {
        _channels = Math.Max(1, channels);
        SetFactor(osFactor);
    }

    /// <summary>Map 1/2/4/8 to 0/1/2/3 cascaded 2× stages.</summary>
    public void SetFactor(int osFactor)
    {
        // Below 2 gives 0 stages (pass-through) and 8 or more gives 3; values in between round
        // down, e.g. 3 → 1 stage (2×), 6 → 2 stages (4×).
        int stages = osFactor >= 8 ? 3 : osFactor >= 4 ? 2 : osFactor >= 2 ? 1 : 0;

        // The length test forces allocation on the constructor's call, where _stages is still 0
        // and the arrays are empty.
        if (stages == _stages && _upHist.Length > 0)
            return;

        _stages = stages;
        // Evaluates to 64, larger than the offsets a 31-tap kernel needs, so the ring never wraps
        // onto taps still in use.
        _histCap = Math.Max(64, StageTaps + 16);
        int slotCount = Math.Max(1, _stages) * _channels;

        _upHist = new float[slotCount][];
        _dnHist = new float[slotCount][];
        _upWrite = new int[slotCount];
        _dnWrite = new int[slotCount];
        for (int i = 0; i < slotCount; i++)
        {
            _upHist[i] = new float[_histCap];
            _dnHist[i] = new float[_histCap];
        }

        _scratchA = new float[65536];
        _scratchB = new float[65536];
        Reset();
    }

    public void Reset()
    {
        for (int s = 0; s < _upHist.Length; s++)
        {
            Array.Clear(_upHist[s], 0, _upHist[s].Length);
            Array.Clear(_dnHist[s], 0, _dnHist[s].Length);
            _upWrite[s] = 0;
            _dnWrite[s] = 0;
        }
    }

    public void UpsampleMono(ReadOnlySpan<float> src, Span<float> dst, int channel)
    {
        int baseLen = src.Length;
        int outLen = baseLen * Factor;
        if (dst.Length < outLen)
            throw new ArgumentException("dst short");

        if (_stages == 0)
        {
            src.CopyTo(dst[..baseLen]);
            return;
        }

        if (outLen > _scratchA.Length)
        {
            _scratchA = new float[outLen];
            _scratchB = new float[outLen];
        }

        src.CopyTo(_scratchA.AsSpan(0, baseLen));
        int curLen = baseLen;
        bool curInA = true;

        // Example at 4× with 100 input samples: A holds 100, stage 0 writes 200 into B, stage 1
        // writes 400 into A, and the result is copied from A.
        for (int st = 0; st < _stages; st++)
        {
            int slot = st * _channels + channel;
            if (curInA)
            {
                Upsample2x(_scratchA.AsSpan(0, curLen), _scratchB.AsSpan(0, curLen * 2), slot, true);
                curInA = false;
            }
            else
            {
                Upsample2x(_scratchB.AsSpan(0, curLen), _scratchA.AsSpan(0, curLen * 2), slot, true);
                curInA = true;
            }

            curLen *= 2;
        }

        if (curInA)
            _scratchA.AsSpan(0, outLen).CopyTo(dst);
        else
            _scratchB.AsSpan(0, outLen).CopyTo(dst);
    }

    public void DownsampleMono(ReadOnlySpan<float> src, Span<float> dst, int channel)
    {
        int oversampledLen = src.Length;
        int factor = Factor;
        if (factor <= 1)
        {
            if (dst.Length < oversampledLen)
                throw new ArgumentException("dst short");
            src[..oversampledLen].CopyTo(dst);
            return;
        }

        // A multiple of the factor makes every stage's input even-length, so the even-index
        // decimation phase in Downsample2x stays aligned from one call to the next.
        if (oversampledLen % factor != 0)
            throw new ArgumentException("src not multiple of factor");

        int baseLen = oversampledLen / factor;
        if (dst.Length < baseLen)
            throw new ArgumentException("dst short");

        if (oversampledLen > _scratchA.Length)
        {
            _scratchA = new float[oversampledLen];
            _scratchB = new float[oversampledLen];
        }
        src.CopyTo(_scratchA.AsSpan(0, oversampledLen));
        int curLen = oversampledLen;
        bool curInA = true;

        // Stages run from the highest rate down; stage st reuses the slot number of the matching
        // upsampling stage but its own _dnHist ring.
        for (int st = _stages - 1; st >= 0; st--)
        {
            int slot = st * _channels + channel;
            if (curInA)
            {
                Downsample2x(_scratchA.AsSpan(0, curLen), _scratchB.AsSpan(0, curLen / 2), slot);
                curInA = false;
            }
            else
            {
                Downsample2x(_scratchB.AsSpan(0, curLen), _scratchA.AsSpan(0, curLen / 2), slot);
                curInA = true;
            }

            curLen /= 2;
        }

        if (curInA)
            _scratchA.AsSpan(0, baseLen).CopyTo(dst);
        else
            _scratchB.AsSpan(0, baseLen).CopyTo(dst);
    }

    void Upsample2x(ReadOnlySpan<float> input, Span<float> output, int slot, bool up)
    {
        var hist = _upHist[slot];
        int cap = hist.Length;
        int w = _upWrite[slot];
        int mid = Kernel.Mid;
        _ = Kernel;
        var nz = Kernel.NonZero;

        for (int n = 0; n < input.Length; n++)
        {
            hist[w] = input[n];

            int half = (mid + 1) / 2;
            // The even output is the input delayed by (mid+1)/2 = 8 samples. Adding cap*8 keeps the
            // modulo operand non-negative.
            int evenIdx = (w - half + cap * 8) % cap;
            output[n * 2] = hist[evenIdx];

            // odd = 2 * sum_{k != mid} h[k] * x[n - (k - mid)], only available k
            double acc = 0;
            for (int t = 0; t < nz.Length; t++)
            {
                var (k, hk) = nz[t];
                // With m = 2n − k, an even k gives i = n − k/2 and rel = k/2, so the tap reads the
                // input k/2 samples back; odd k, including the centre 15 of a 31-tap kernel, fails
                // the parity test and is skipped.
                int m = (2 * n) - k;
                if ((m & 1) != 0)
                    continue;
                int i = m >> 1;
                int rel = n - i;
                if ((uint)rel >= (uint)cap)
                    continue;
                int idx = (w - rel + cap * 8) % cap;
                // For a half-band kernel with centre tap 0.5 the other taps sum to 0.5, so the
                // factor 2 gives the odd phase the same unity DC gain as the delayed even phase.
                acc += hk * hist[idx] * 2.0;
            }

            output[n * 2 + 1] = (float)acc;

            w++;
            if (w >= cap)
                w = 0;
        }

        _upWrite[slot] = w;
    }

    void Downsample2x(ReadOnlySpan<float> input, Span<float> output, int slot)
    {
        var hist = _dnHist[slot];
        int cap = hist.Length;
        int w = _dnWrite[slot];
        int mid = Kernel.Mid;
        var nz = Kernel.NonZero;
        int o = 0;

        for (int n = 0; n < input.Length; n++)
        {
            hist[w] = input[n];
            if ((n & 1) == 0 && o < output.Length)
            {
                double sum = 0;
                for (int t = 0; t < nz.Length; t++)
                {
                    var (nkRaw, hk) = nz[t];
                    // m = n − k gives ni = k, so each tap reads the sample k positions back;
                    // unlike Upsample2x, the centre tap is included.
                    int m = n - nkRaw;
                    int ni = n - m;
                    if ((uint)ni >= (uint)cap)
                        continue;
                    int idx = (w - ni + cap * 8) % cap;
                    sum += hk * hist[idx];
                }

                output[o++] = (float)sum;
            }

            w++;
            if (w >= cap)
                w = 0;
        }

        _dnWrite[slot] = w;
    }
}
