/*
 * Estimates, once per block of interleaved audio, how much masking the mix offers, and turns that
 * into a gain scale in the range 0.44 to 1.25 for a wet signal. Configure must run first to build
 * a 16-band log-spaced band-pass bank and the envelope coefficients. Process then folds the mono
 * mix through the bank, smooths per-band RMS and a peak-driven transient boost, and derives the
 * scale through ComputeScaleFromEma. All smoothing state lives on the instance, so one instance
 * follows one continuous stream, while Analyze uses a fresh instance that jumps straight to the
 * block's values. ApplyToWet multiplies a wet level by a scale limited to 0.44..1.
 */
using System;
using System.Runtime.CompilerServices;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;
public sealed class JalsafenMaskAwareContinuity
{
    public const int BandCount = 16;
    /// <summary>
    /// When false, Process returns 1 without touching any state.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Smoothed scale from the latest Process call; blocks under 8 frames get this value back
    /// unchanged.
    /// </summary>
    public float LastScale { get; private set; } = 1f;
    public string ReportLabel { get; private set; } = "MAC · idle";

    private bool _ready;
    private int _rate = 44100;
    private BiquadCoeffs[] _bp = Array.Empty<BiquadCoeffs>();
    private BiquadState[] _st = Array.Empty<BiquadState>();
    private float[] _ema = Array.Empty<float>();
    /// <summary>
    /// Smoothed scale carried between calls; it falls with step 0.12 and rises with step 0.08 per
    /// call.
    /// </summary>
    private float _scaleEma = 1f;

    /// <summary>
    /// Fast and slow peak envelopes of each whole block; fast above 1.08 times slow counts as a
    /// transient, below 0.92 times slow as a decay.
    /// </summary>
    private float _bodyFast;
    private float _bodySlow;
    /// <summary>
    /// One-pole per-sample coefficients for a 3 ms attack, a 50 ms release and a 160 ms slow
    /// follower, derived from the rate in Configure.
    /// </summary>
    private float _bodyAtk;
    private float _bodyRel;
    private float _bodySlowCoef;
    /// <summary>
    /// Multiplier on the raw scale, driven toward 1.16 on transients, 0.92 in decays and 1
    /// otherwise.
    /// </summary>
    private float _temporalBoost = 1f;
    // Set by Analyze: its one call takes every estimate from the buffer instead of a step from
    // the defaults.
    private bool _oneShot;
    public float LastGritRisk { get; private set; }
    public float LastTemporalBoost => _temporalBoost;

    public void Configure(int sampleRate)
    {
        // Rates outside 8 kHz..384 kHz are clamped, and a repeat call with the same rate keeps all
        // filter and smoothing state.
        sampleRate = Math.Clamp(sampleRate, 8000, 384000);
        if (_ready && _rate == sampleRate)
            return;
        _rate = sampleRate;
        _bp = new BiquadCoeffs[BandCount];
        _st = new BiquadState[BandCount];
        _ema = new float[BandCount];
        // Log-spaced 16-band BPF bank 150 Hz -> 16 kHz.
        double lo = 150.0;
        // The top band sits at 42% of the rate or at 16 kHz, whichever is lower: 16 kHz at 44.1
        // kHz, but 13.44 kHz at 32 kHz.
        double hi = Math.Min(sampleRate * 0.42, 16000.0);
        for (int b = 0; b < BandCount; b++)
        {
            double t = b / (double)(BandCount - 1);
            // Geometric spacing: band 0 is at 150 Hz, band 15 at hi, and each band is the previous
            // one times (hi/150)^(1/15).
            double f0 = lo * Math.Pow(hi / lo, t);
            double q = 1.1;
            _bp[b] = BiquadDesign.BandPass(sampleRate, f0, q);
            _st[b].Reset();
            _ema[b] = 0f;
        }
        _scaleEma = 1f;
        _bodyAtk = 1f - MathF.Exp(-1f / (0.003f * sampleRate));
        _bodyRel = 1f - MathF.Exp(-1f / (0.05f * sampleRate));
        _bodySlowCoef = 1f - MathF.Exp(-1f / (0.16f * sampleRate));
        _bodyFast = _bodySlow = 0f;
        _temporalBoost = 1f;
        _ready = true;
        ReportLabel = $"MAC · ready";
    }

    public void Reset()
    {
        if (_st == null) return;
        for (int b = 0; b < _st.Length; b++)
        {
            _st[b].Reset();
            if (b < _ema.Length) _ema[b] = 0f;
        }
        _scaleEma = 1f;
        LastScale = 1f;
        LastGritRisk = 0f;
        _bodyFast = _bodySlow = 0f;
        _temporalBoost = 1f;
        ReportLabel = "MAC · reset";
    }

    /// <summary>
    /// Singular adaptive masking tolerance across full master bus (no per-track level).
    /// </summary>
    public float Process(ReadOnlySpan<float> interleaved, int channels)
    {
        if (!Enabled || !_ready || interleaved.IsEmpty || channels < 1)
            return 1f;
        // Trailing samples that do not fill a whole frame are ignored.
        int frames = interleaved.Length / channels;
        if (frames < 8)
            return LastScale;
        int blocks = 0;
        float peakBlock = 0f;
        Span<double> sumSq = stackalloc double[BandCount];
        // Every frame is processed, so the filters always run at the configured rate.
        for (int f = 0; f < frames; f++)
        {
            int baseIdx = f * channels;
            // Channels are averaged into one mid signal for the filter bank, while peakBlock
            // tracks the largest absolute sample of any channel.
            float mid = 0f;
            for (int c = 0; c < channels; c++)
            {
                mid += interleaved[baseIdx + c];
                float a = MathF.Abs(interleaved[baseIdx + c]);
                if (a > peakBlock) peakBlock = a;
            }
            mid /= channels;
            for (int b = 0; b < BandCount; b++)
            {
                float k = _st[b].Process(in _bp[b], mid);
                sumSq[b] += k * k;
            }
            blocks++;
        }
        if (blocks < 1)
            return LastScale;
        for (int b = 0; b < BandCount; b++)
        {
            float rms = (float)Math.Sqrt(sumSq[b] / blocks);
            // Per-band RMS over the block; the stored value moves 18% of the way toward it per
            // call, so the band picture shifts over several blocks.
            _ema[b] += (rms - _ema[b]) * (_oneShot ? 1f : 0.18f);
        }
        if (peakBlock > _bodyFast)
            _bodyFast += (peakBlock - _bodyFast) * (1f - MathF.Pow(1f - _bodyAtk, frames));
        else
            _bodyFast += (peakBlock - _bodyFast) * (1f - MathF.Pow(1f - _bodyRel, frames));
        _bodySlow += (peakBlock - _bodySlow) * (1f - MathF.Pow(1f - _bodySlowCoef, frames));
        bool transient = _bodyFast > _bodySlow * 1.08f;
        bool decay = _bodyFast < _bodySlow * 0.92f;
        float boostTarget = 1f;
        if (transient)
            boostTarget = 1.16f;
        else if (decay)
            boostTarget = 0.92f;
        // Moving toward the transient target uses 0.15 per call; every other move uses 0.08.
        _temporalBoost += (boostTarget - _temporalBoost) * (_oneShot ? 1f : transient ? 0.15f : 0.08f);
        float rawScale = ComputeScaleFromEma();
        rawScale *= _temporalBoost;
        // The floor matches WetFloor, and the 1.25 ceiling leaves room for the transient boost
        // above 1.
        rawScale = Math.Clamp(rawScale, WetFloor, 1.25f);
        float slew = _oneShot ? 1f : rawScale < _scaleEma ? 0.12f : 0.08f;
        _scaleEma += (rawScale - _scaleEma) * slew;
        LastScale = _scaleEma;
        ReportLabel = $"MAC · scale {LastScale:0%} · T={_temporalBoost:0%} · grit {LastGritRisk:0%}";
        return LastScale;
    }

    /// <summary>
    /// Offline analyze result (same math as Process).
    /// </summary>
    public readonly struct Result
    {
        public float Scale { get; init; }
        public float GritRisk { get; init; }
        public string Note { get; init; }
    }

    public static Result Analyze(ReadOnlySpan<float> interleaved, int channels, int sampleRate)
    {
        // _oneShot makes every smoothing step 1, so the result reflects only this buffer. With
        // fewer than 8 frames, Scale is 1 and Note holds the ready label.
        var mac = new JalsafenMaskAwareContinuity { _oneShot = true };
        mac.Configure(sampleRate);
        float s = mac.Process(interleaved, channels);
        return new Result { Scale = s, GritRisk = mac.LastGritRisk, Note = mac.ReportLabel };
    }

    public const float WetFloor = 0.44f;

    /// <summary>
    /// The upper limit of 1 means a boosted scale above 1 from Process never raises the wet level
    /// here.
    /// </summary>
    public static float ApplyToWet(float wet, float maskScale)
    {
        float s = Math.Clamp(maskScale, WetFloor, 1f);
        return wet * s;
    }

    /// <summary>
    /// Averages bands 0-4 as mud, 5-9 as harsh and 10-15 as body, then returns a scale in
    /// 0.44..1.0. Tolerance grows as harsh and mud energy rise against body. Grit needs harsh RMS
    /// above 0.04 and body above 0.12 times harsh, and it cuts the scale by up to 75%.
    /// </summary>
    private float ComputeScaleFromEma()
    {
        float mudRms = 0f, harshRms = 0f, bodyRms = 0f;
        int mudN = 0, harshN = 0, bodyN = 0;
        for (int b = 0; b < BandCount; b++)
        {
            float e = _ema[b];
            if (b < 5) { mudRms += e; mudN++; }
            else if (b < 10) { harshRms += e; harshN++; }
            else { bodyRms += e; bodyN++; }
        }
        if (mudN > 0) mudRms /= mudN;
        if (harshN > 0) harshRms /= harshN;
        if (bodyN > 0) bodyRms /= bodyN;
        float headroom = AthLin(0.35f);
        float masked = harshRms * 1.1f + mudRms * 0.35f;
        // headroom is AthLin(0.35) = 0.0008 + 0.0012*0.65^2, about 0.00131, so the divisor is
        // about 0.0052 and tolerance saturates quickly once masked exceeds body.
        float tolerance = Math.Clamp((headroom + masked * 0.85f - bodyRms) / Math.Max(1e-5f, headroom * 4f), 0f, 1f);
        // Grit guard → reduce second stage more
        float harshDen = Math.Max(harshRms, 1e-6f);
        float bodyToHarsh = bodyRms / harshDen;
        // Example: harsh 0.10 gives a first ramp of 0.5, and body 0.05 gives a ratio of 0.5 with a
        // second ramp clamped to 1. Grit is then 0.5, and the scale is tolerance times 0.625.
        float grit = Math.Clamp((harshRms - 0.04f) / 0.12f, 0f, 1f) * Math.Clamp((bodyToHarsh - 0.12f) / 0.25f, 0f, 1f);
        LastGritRisk = grit;
        float scale = tolerance * (1f - grit * 0.75f);
        // Maps 0..1 onto 0.44..1.0: tolerance 1 with no grit yields 1.0, and tolerance 0 yields
        // the 0.44 floor.
        scale = WetFloor + 0.56f * Math.Clamp(scale, 0f, 1f);
        return scale;
    }

    private static float AthLin(float pos)
    {
        // Inverted ATH-style hearing threshold (linear gain): low amplitude tolerance at high freq
        return 0.0008f + 0.0012f * (1f - pos) * (1f - pos);
    }
}
