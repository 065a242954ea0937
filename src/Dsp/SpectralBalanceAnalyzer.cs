/*
 * Tracks a rough relative spectral balance of a stream. Each frame is averaged to mono and run
 * through one band-pass biquad per band, and the squared output feeds a per-band exponential
 * moving average of energy. Configure builds the filters, and Process does nothing until that has
 * happened, since it returns early while _ready is false. Once about 0.8 s of frames has been
 * seen, every Process call invokes Recompute. The published results are read under _gate by the
 * copy and snapshot methods.
 */
using System;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Lightweight relative spectral balance meter (not a scientific frequency analyzer).
/// </summary>
public readonly record struct SpectralBalanceSnapshot(
    float Score,
    float TiltDbPerOctave,
    float BassDb,
    float LowMidDb,
    float PresenceDb,
    float AirDb,
    string Summary,
    double[] BandDbRelative,
    double[] SuggestedEqDb);

public sealed partial class SpectralBalanceAnalyzer
{
    public const int BandCount = 20;

    private int _rate = 44100;
    private int _ch = 2;
    private BiquadCoeffs[] _bp = Array.Empty<BiquadCoeffs>();
    private BiquadState[][] _st = Array.Empty<BiquadState[]>();
    /// <summary>
    /// Smoothed mean-square output per band, seeded at 1e-20 rather than zero.
    /// </summary>
    private double[] _energy = new double[BandCount];
    private double[] _bandDb = new double[BandCount];
    private double[] _suggestDb = new double[BandCount];

    /// <summary>
    /// Overwritten in Configure from a time constant of about 0.3 s of audio (1 - e^(-1/tauSamples)).
    /// </summary>
    private double _emaCoef = 0.02;
    private float _score = 50f;
    private float _tilt;
    private float _bass, _lowMid, _presence, _air;
    private string _summary = "BALANCE · warming up…";
    private bool _ready;
    private long _samplesSeen;
    private readonly object _gate = new();

    public bool Enabled { get; set; } = true;
    public float Score { get { lock (_gate) return _score; } }
    public float TiltDbPerOctave { get { lock (_gate) return _tilt; } }
    public string Summary { get { lock (_gate) return _summary; } }

    public static readonly double[] BandFrequencies = GraphicEq.BandFrequencies;

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Clamp(sampleRate, 8000, 384000);
        channels = Math.Clamp(channels, 1, 8);
        // An unchanged format keeps the existing filter state and energies. Any change rebuilds
        // everything and restarts the warmup.
        if (_ready && _rate == sampleRate && _ch == channels)
            return;

        _rate = sampleRate;
        _ch = channels;
        // At 48000 Hz, tau is 14400 samples, which gives a coefficient of about 6.9e-5 per frame.
        double tauSamples = sampleRate * 0.3;
        _emaCoef = 1.0 - Math.Exp(-1.0 / tauSamples);

        _bp = new BiquadCoeffs[BandCount];
        _st = new BiquadState[BandCount][];
        for (int i = 0; i < BandCount; i++)
        {
            double fc = BandFrequencies[i];
            // Centres too close to Nyquist are pulled down. At 8000 Hz, any centre at or above
            // 3840 Hz becomes 3600 Hz.
            if (fc >= sampleRate * 0.48) fc = sampleRate * 0.45;
            _bp[i] = BiquadDesign.BandPass(sampleRate, fc, 2.2);
            _st[i] = new BiquadState[channels];
            _energy[i] = 1e-20;
        }
        _samplesSeen = 0;
        _ready = true;
        lock (_gate)
            _summary = "BALANCE · measuring…";
    }

    public void Reset()
    {
        for (int i = 0; i < BandCount; i++)
        {
            _energy[i] = 1e-20;
            // Guards against Reset being called before Configure, when _st is still empty.
            if (_st.Length == BandCount)
            {
                for (int c = 0; c < _st[i].Length; c++)
                    _st[i][c].Reset();
            }
        }

        _samplesSeen = 0;
        lock (_gate)
        {
            _score = 50f;
            _summary = "BALANCE · measuring…";
        }
    }

    /// <summary>Analyze monitoring bus (typically Source EQ → DAC).</summary>
    public void Process(ReadOnlySpan<float> interleaved, int frames)
    {
        if (!Enabled || !_ready || frames <= 0 || interleaved.IsEmpty)
            return;

        int ch = _ch;
        // Caps frames at the number of whole frames actually present in the span.
        int frames2 = Math.Min(frames, interleaved.Length / ch);
        if (frames2 < 1) return;

        double coef = _emaCoef;

        for (int i = 0; i < frames2; i++)
        {
            int baseIx = i * ch;
            float mono = 0;
            for (int c = 0; c < ch; c++)
                mono += interleaved[baseIx + c];
            mono /= ch;

            for (int b = 0; b < BandCount; b++)
            {
                // Only the first state slot of each band is used because the input is already
                // mono.
                float y = _st[b][0].Process(_bp[b], mono);
                double e = (double)y * y;
                // Exponential moving average: the energy moves the fraction coef of the way toward
                // the new squared sample.
                _energy[b] += coef * (e - _energy[b]);
            }
        }

        _samplesSeen += frames2;
        // At 48000 Hz, the warmup is 38400 frames.
        if (_samplesSeen < _rate * 4 / 5) // ~0.8 s warmup
            return;

        Recompute();
    }

    private static double Mean(Span<double> rel, int i0, int i1)
    {
        double sum = 0;
        int n = 0;
        // The range i0..i1 is inclusive and clipped at the span end, and an empty range yields 0.
        // For example, Mean(rel, 2, 4) averages rel[2], rel[3] and rel[4].
        for (int i = i0; i <= i1 && i < rel.Length; i++)
        {
            sum += rel[i];
            n++;
        }

        return n > 0 ? sum / n : 0;
    }

    public void CopyBandDb(Span<double> dst)
    {
        lock (_gate)
        {
            // A shorter destination receives only the first bands; extra destination entries are
            // left untouched.
            int n = Math.Min(dst.Length, BandCount);
            for (int i = 0; i < n; i++)
                dst[i] = _bandDb[i];
        }
    }

    public void CopySuggestedEqDb(Span<double> dst)
    {
        lock (_gate)
        {
            int n = Math.Min(dst.Length, BandCount);
            for (int i = 0; i < n; i++)
                dst[i] = _suggestDb[i];
        }
    }

    public SpectralBalanceSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // Fresh arrays are used so the snapshot does not share the analyzer's buffers, which
            // keep changing.
            var bands = new double[BandCount];
            var sugg = new double[BandCount];
            Array.Copy(_bandDb, bands, BandCount);
            Array.Copy(_suggestDb, sugg, BandCount);
            return new SpectralBalanceSnapshot(
                _score, _tilt, _bass, _lowMid, _presence, _air,
                _summary, bands, sugg);
        }
    }
}
