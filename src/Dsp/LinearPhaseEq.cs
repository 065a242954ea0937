/*
 * Applies a graphic EQ curve with linear phase by scaling FFT bins for each channel, using
 * Kaiser-windowed overlap-add. Setters only record values and mark the curve dirty. On the next
 * Process call, RebuildCurve turns the band designs into per-bin target gains, SmoothGainBins
 * glides the live gains toward them once per call, and PushSample runs one analysis, filter and
 * synthesis step whenever a hop of new input has arrived. Output comes from per-channel queues, so
 * each block returns as many samples as it received, delayed. Process calls Configure itself if it
 * has not run.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using IxvoTo.Core.Dsp.Upsample;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Linear-phase 20-band graphic EQ: FFT-domain filtering per channel, windowed overlap-add.
/// Constant group delay (constant pipeline latency in frames). Heavier CPU than minimum-phase biquads.
/// </summary>
public sealed class LinearPhaseEq
{
    private bool _enabled;
    private int _channels = 2;
    private int _sampleRate = 44100;

    private int _fftSize = 4096;
    private int _hop = 512;
    /// <summary>
    /// Set by gain, preamp and makeup changes; Process clears it through RebuildCurve.
    /// </summary>
    private bool _curveDirty = true;
    private bool _autoMakeup;
    private bool _configured;

    private readonly double[] _gainsDb = new double[GraphicEq.BandCount];
    private double _preampDb;
    private double _autoMakeupDb;

    // Bin-space smoothed response (audio-thread only) — no FIR rebuild / zipper on slider drags.
    private float _preampLin = 1f;
    private float _makeupLin = 1f;
    private float _preampLinTarget = 1f;
    private float _makeupLinTarget = 1f;
    /// <summary>
    /// Per channel: a circular buffer of the last FFT-size inputs, its write index, and the count
    /// of samples since the last FFT frame.
    /// </summary>
    private float[][] _inRing = Array.Empty<float[]>();
    private int[] _inWrite = Array.Empty<int>();
    private int[] _inFill = Array.Empty<int>();
    private float[][] _ola = Array.Empty<float[]>();
    private Queue<float>[] _outQ = Array.Empty<Queue<float>>();
    private float[] _window = Array.Empty<float>();
    private double[] _fftRe = Array.Empty<double>();
    private double[] _fftIm = Array.Empty<double>();
    private float[] _gainBin = Array.Empty<float>();
    private float[] _gainBinTarget = Array.Empty<float>();
    private float[] _frame = Array.Empty<float>();
    private float _colaScale = 1f;

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public bool AutoMakeup
    {
        get => _autoMakeup;
        set
        {
            if (_autoMakeup == value) return;
            _autoMakeup = value;
            _curveDirty = true;
        }
    }

    /// <summary>Reported pipeline latency in frames (half of FFT size).</summary>
    public int LatencySamples => _fftSize / 2;

    /// <summary>FFT size for capacity / GUI latency display (frames at DSP rate).</summary>
    public int FftSize => _fftSize;

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Max(8_000, sampleRate);
        channels = Math.Max(1, channels);
        // The FFT is 4096 up to 48 kHz, 8192 up to 176 kHz and 16384 above. The hop is one eighth
        // of that up to 48 kHz (512) and one quarter above (2048 at 96 kHz).
        int fftSize = sampleRate > 176_000 ? 16_384
            : sampleRate > 96_000 ? 8_192
            : sampleRate > 48_000 ? 8_192
            : 4_096;
        int hop = sampleRate <= 48_000 ? fftSize / 8 : fftSize / 4;

        // Unchanged settings keep the buffers and their audio history.
        if (_configured && _sampleRate == sampleRate && _channels == channels
            && _fftSize == fftSize && _hop == hop)
            return;

        _sampleRate = sampleRate;
        _channels = channels;
        _fftSize = fftSize;
        _hop = hop;
        _configured = true;

        _inRing = new float[_channels][];
        _ola = new float[_channels][];
        _inWrite = new int[_channels];
        _inFill = new int[_channels];
        _outQ = new Queue<float>[_channels];
        for (int ch = 0; ch < _channels; ch++)
        {
            _inRing[ch] = new float[_fftSize];
            _ola[ch] = new float[_fftSize];
            _outQ[ch] = new Queue<float>(_hop * 8);
        }
        ResetStreamState();

        _window = DesignKaiserWindow(_fftSize, 9.0);
        _colaScale = MeasureColaScale(_window, _hop);
        _fftRe = new double[_fftSize];
        _fftIm = new double[_fftSize];
        _gainBin = new float[_fftSize / 2 + 1];
        _gainBinTarget = new float[_fftSize / 2 + 1];
        _frame = new float[_fftSize];
        // Live and target gains start at unity, so after Configure the response glides from flat
        // toward the built curve.
        for (int i = 0; i < _gainBin.Length; i++)
        {
            _gainBin[i] = 1f;
            _gainBinTarget[i] = 1f;
        }
        _curveDirty = true;
    }

    public void SetGainDb(int band, double gainDb)
    {
        // Out-of-range bands are ignored, gains are clamped to the GraphicEq limits, and changes
        // under 0.001 dB leave the curve clean.
        if (band < 0 || band >= GraphicEq.BandCount) return;
        gainDb = Math.Clamp(gainDb, GraphicEq.MinGainDb, GraphicEq.MaxGainDb);
        if (Math.Abs(_gainsDb[band] - gainDb) < 0.001) return;
        _gainsDb[band] = gainDb;
        _curveDirty = true;
    }

    public void SetAllGainsDb(IReadOnlyList<double> gains)
    {
        for (int i = 0; i < GraphicEq.BandCount; i++)
            _gainsDb[i] = i < gains.Count ? Math.Clamp(gains[i], GraphicEq.MinGainDb, GraphicEq.MaxGainDb) : 0.0;
        _curveDirty = true;
    }

    public void SetPreampDb(double gainDb)
    {
        gainDb = Math.Clamp(gainDb, GraphicEq.MinPreampDb, GraphicEq.MaxPreampDb);
        if (Math.Abs(_preampDb - gainDb) < 0.001) return;
        _preampDb = gainDb;
        // Only the target is set here; the live value glides toward it in SmoothGainBins.
        _preampLinTarget = AudioMath.DbToLinF(gainDb);
        _curveDirty = true;
    }

    public void Flatten()
    {
        Array.Clear(_gainsDb, 0, _gainsDb.Length);
        _preampDb = 0.0;
        // Preamp and makeup snap to unity at once, while the live bin gains still glide toward the
        // flat targets.
        _preampLin = 1f;
        _preampLinTarget = 1f;
        _autoMakeupDb = 0.0;
        _makeupLin = 1f;
        _makeupLinTarget = 1f;
        if (_gainBinTarget.Length != 0)
        {
            for (int i = 0; i < _gainBinTarget.Length; i++)
                _gainBinTarget[i] = 1f;
        }
        _curveDirty = true;
    }

    public void SyncFrom(GraphicEq eq)
    {
        bool dirty = false;
        for (int i = 0; i < GraphicEq.BandCount; i++)
        {
            double g = eq.GetGainDb(i);
            if (Math.Abs(_gainsDb[i] - g) < 0.001) continue;
            _gainsDb[i] = g;
            dirty = true;
        }

        if (Math.Abs(_preampDb - eq.PreampDb) >= 0.001)
        {
            _preampDb = eq.PreampDb;
            _preampLinTarget = AudioMath.DbToLinF(_preampDb);
            dirty = true;
        }

        // A disabled or flat source EQ turns this stage off, and Process then leaves the audio
        // alone. Turning it back on clears the buffered audio and restarts the queues with a hop
        // of silence, so samples held from before are not played.
        bool shouldEnable = eq.Enabled && !eq.IsFlat();
        if (_enabled != shouldEnable)
        {
            _enabled = shouldEnable;
            if (shouldEnable)
                ResetStreamState();
            dirty = true;
        }
        if (dirty)
            _curveDirty = true;
    }

    public void Process(Span<float> interleaved)
    {
        if (!_enabled || interleaved.IsEmpty || _channels < 1) return;
        if (!_configured) Configure(_sampleRate, _channels);
        if (_curveDirty) RebuildCurve();
        // One smoothing step per call, sized by the block's frame count, so every FFT frame made
        // in this block uses the same gains.
        SmoothGainBins(interleaved.Length / Math.Max(1, _channels));

        int frames = interleaved.Length / _channels;
        for (int fi = 0; fi < frames; fi++)
        {
            for (int ch = 0; ch < _channels; ch++)
                PushSample(ch, interleaved[fi * _channels + ch]);
        }

        // All input is pushed before any output is taken, so between blocks each queue holds one
        // hop minus the pending fill. With hop 512, a 300-frame block runs no FFT and the queue
        // goes 512 → 212. The next 300 frames finish the hop at frame 212 and enqueue 512 more,
        // leaving 424 after the dequeue.
        for (int fi = 0; fi < frames; fi++)
        {
            for (int ch = 0; ch < _channels; ch++)
            {
                if (_outQ[ch].Count > 0)
                    interleaved[fi * _channels + ch] = _outQ[ch].Dequeue();
            }
        }
    }

    private void ResetStreamState()
    {
        for (int ch = 0; ch < _inRing.Length; ch++)
        {
            Array.Clear(_inRing[ch], 0, _inRing[ch].Length);
            Array.Clear(_ola[ch], 0, _ola[ch].Length);
            _outQ[ch].Clear();
            // Output queues start with one hop of silence, so every block can be filled even when
            // its length is not a multiple of the hop.
            for (int i = 0; i < _hop; i++)
                _outQ[ch].Enqueue(0f);
            _inWrite[ch] = 0;
            _inFill[ch] = 0;
        }
    }

    private void SmoothGainBins(int frames)
    {
        if (_gainBin.Length == 0 || _gainBinTarget.Length != _gainBin.Length) return;
        frames = Math.Max(1, frames);
        // This is a 40 ms time constant over the block: 512 frames at 48 kHz gives 1 −
        // e^(−512/1920) ≈ 0.23, and the clamp keeps each step between 0.012 and 0.28.
        float a = 1f - MathF.Exp(-frames / (0.040f * Math.Max(8_000, _sampleRate)));
        a = Math.Clamp(a, 0.012f, 0.28f);
        for (int i = 0; i < _gainBin.Length; i++)
            _gainBin[i] += (_gainBinTarget[i] - _gainBin[i]) * a;
        _preampLin += (_preampLinTarget - _preampLin) * a;
        _makeupLin += (_makeupLinTarget - _makeupLin) * a;
    }

    private void PushSample(int ch, float sample)
    {
        float[] ring = _inRing[ch];
        int w = _inWrite[ch];
        ring[w] = sample;
        // The ring is FFT-size long, so after wrapping, the write index also marks the oldest
        // sample.
        _inWrite[ch] = (w + 1) % _fftSize;
        _inFill[ch]++;

        if (_inFill[ch] < _hop) return;

        _inFill[ch] = 0;
        // Reading forward from the oldest sample puts the last FFT-size inputs in time order;
        // until the ring has filled, the leading part is zeros.
        int readStart = _inWrite[ch];
        for (int i = 0; i < _fftSize; i++)
            _frame[i] = ring[(readStart + i) % _fftSize] * _window[i];

        for (int i = 0; i < _fftSize; i++)
        {
            _fftRe[i] = _frame[i];
            _fftIm[i] = 0.0;
        }

        Fft(_fftRe, _fftIm, inverse: false);

        float emaMul = _preampLin * _makeupLin;
        int nyq = _fftSize / 2;
        // Each gain is real, so it scales magnitude and keeps phase. Mirrored bins get the same
        // gain, so the spectrum stays conjugate-symmetric and the inverse is real; only _fftRe is
        // used afterwards.
        for (int bin = 0; bin <= nyq; bin++)
        {
            float g = _gainBin[bin] * emaMul;
            _fftRe[bin] *= g;
            _fftIm[bin] *= g;
            if (bin > 0 && bin < nyq)
            {
                int mirror = _fftSize - bin;
                _fftRe[mirror] *= g;
                _fftIm[mirror] *= g;
            }
        }

        Fft(_fftRe, _fftIm, inverse: true);

        float[] ola = _ola[ch];
        for (int i = 0; i < _fftSize; i++)
            ola[i] += (float)(_fftRe[i] * _window[i] * _colaScale);

        // The first hop of the accumulator is complete because no later frame overlaps it. It is
        // emitted, then the accumulator shifts left by one hop and the freed tail is zeroed.
        for (int i = 0; i < _hop; i++)
            _outQ[ch].Enqueue(AudioMath.FlushDenormal(ola[i]));

        Array.Copy(ola, _hop, ola, 0, _fftSize - _hop);
        Array.Clear(ola, _fftSize - _hop, _hop);
    }

    private void RebuildCurve()
    {
        _curveDirty = false;

        if (_autoMakeup)
        {
            // Makeup is the negated mean of the designed response at 48 log-spaced points from 40
            // Hz to 16 kHz, scaled by 0.85 and held within ±6 dB; for example, a mean boost of 4
            // dB gives −3.4 dB.
            const int samples = 48;
            double sum = 0.0;
            for (int i = 0; i < samples; i++)
            {
                double t = i / (samples - 1.0);
                double freq = 40.0 * Math.Pow(400.0, t);
                sum += DesignResponseDb(freq);
            }
            _autoMakeupDb = Math.Clamp(-(sum / samples) * 0.85, -6.0, 6.0);
            _makeupLinTarget = AudioMath.DbToLinF(_autoMakeupDb);
        }
        else
        {
            _autoMakeupDb = 0.0;
            _makeupLinTarget = 1f;
        }

        _preampLinTarget = AudioMath.DbToLinF(_preampDb);

        if (_gainBinTarget.Length != _fftSize / 2 + 1)
            _gainBinTarget = new float[_fftSize / 2 + 1];

        int nyq = _fftSize / 2;
        for (int bin = 0; bin <= nyq; bin++)
        {
            double freq = bin * (_sampleRate / (double)_fftSize);
            if (bin == 0) freq = 1.0;
            double db = DesignResponseDb(freq);
            _gainBinTarget[bin] = AudioMath.DbToLinF(db);
        }

        // A [0.25, 0.5, 0.25] pass across neighbouring bins softens the curve; the first and last
        // bins keep their values.
        if (nyq >= 4)
        {
            var smooth = new float[nyq + 1];
            smooth[0] = _gainBinTarget[0];
            smooth[nyq] = _gainBinTarget[nyq];
            for (int b = 1; b < nyq; b++)
            {
                smooth[b] = 0.25f * _gainBinTarget[b - 1] + 0.5f * _gainBinTarget[b] + 0.25f * _gainBinTarget[b + 1];
            }
            Array.Copy(smooth, _gainBinTarget, nyq + 1);
        }
    }

    private double DesignResponseDb(double frequencyHz)
    {
        // Preamp is not included in the designed curve; it is applied once through _preampLin.
        double total = 0.0;
        for (int i = 0; i < GraphicEq.BandCount; i++)
        {
            double fc = GraphicEq.BandFrequencies[i];
            double gain = _gainsDb[i];
            if (Math.Abs(gain) < 0.001) continue;

            // The first band is a low shelf, the last a high shelf and the rest are peaking
            // filters. Their dB magnitudes at the frequency are summed, and bands within 0.001 dB
            // of zero are skipped.
            BiquadCoeffs c = i == 0
                ? BiquadDesign.LowShelf(_sampleRate, fc, gain, GraphicEq.ShelfSlope)
                : i == GraphicEq.BandCount - 1
                    ? BiquadDesign.HighShelf(_sampleRate, fc, gain, GraphicEq.ShelfSlope)
                    : BiquadDesign.PeakingEq(_sampleRate, fc, gain, GraphicEq.BandQ);

            total += c.MagnitudeDb(frequencyHz, _sampleRate);
        }
        return total;
    }

    private static float[] DesignKaiserWindow(int n, double beta)
    {
        var w = new float[n];
        double i0Beta = KaiserSinc.BesselI0(beta);
        // x runs from −1 at the first sample to 1 at the last, so the ends get 1 / I0(beta) and
        // the centre gets 1.
        double center = (n - 1) / 2.0;
        for (int k = 0; k < n; k++)
        {
            double x = (k - center) / center;
            if (Math.Abs(x) > 1.0)
            {
                w[k] = 0f;
                continue;
            }

            double arg = beta * Math.Sqrt(1.0 - x * x);
            w[k] = (float)(KaiserSinc.BesselI0(arg) / i0Beta);
        }

        return w;
    }

    private static float MeasureColaScale(float[] window, int hop)
    {
        int fft = window.Length;
        if (hop <= 0 || fft == 0) return 1f;
        double maxSum = 0.0;
        // The window is applied before and after the FFT, so overlapping frames add as w². For
        // each offset within a hop, the squares of all overlapping frames are summed, and the
        // reciprocal of the largest sum brings the peak overlap gain to 1. With the hop at one
        // eighth of the size, eight frames overlap.
        for (int offset = 0; offset < hop; offset++)
        {
            double sum = 0.0;
            for (int i = offset; i < fft; i += hop)
                sum += window[i] * window[i];
            maxSum = Math.Max(maxSum, sum);
        }

        if (maxSum < 1e-12) return 1f;
        return (float)(1.0 / maxSum);
    }

    private static void Fft(double[] re, double[] im, bool inverse)
    {
        int n = re.Length;
        // This in-place radix-2 transform needs n to be a power of two. In this loop j tracks the
        // bit-reversed value of i, and each pair is swapped once, when i < j.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // Each stage doubles the butterfly span. The twiddle factor is advanced by complex
        // multiplication, and the inverse uses the positive angle and then divides by n.
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = 2.0 * Math.PI / len * (inverse ? 1 : -1);
            double wRe = Math.Cos(ang), wIm = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double curRe = 1.0, curIm = 0.0;
                int half = len >> 1;
                for (int j = 0; j < half; j++)
                {
                    double uRe = re[i + j];
                    double uIm = im[i + j];
                    double vRe = re[i + j + half] * curRe - im[i + j + half] * curIm;
                    double vIm = re[i + j + half] * curIm + im[i + j + half] * curRe;
                    re[i + j] = uRe + vRe;
                    im[i + j] = uIm + vIm;
                    re[i + j + half] = uRe - vRe;
                    im[i + j + half] = uIm - vIm;

                    double next = curRe * wRe - curIm * wIm;
                    curIm = curRe * wIm + curIm * wRe;
                    curRe = next;
                }
            }
        }

        if (inverse)
        {
            double inv = 1.0 / n;
            for (int i = 0; i < n; i++)
            {
                re[i] *= inv;
                im[i] *= inv;
            }
        }
    }
}
