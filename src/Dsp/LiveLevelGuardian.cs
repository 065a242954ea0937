using System;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Program-adaptive digital trim after FIR EQ + limiter.
/// <list type="bullet">
/// <item>Padding: any sustained ring / build-up (hard or multiband) holds peaks and pulls gain down fast,
/// toward unity on quiet or clean material.</item>
/// <item>Makeup: when EQ cuts peaks but TP + hold leave headroom under ceiling, gain comes back toward unity
/// (and may add a small make-up) on a slow release — sustained-level only, no discrete “rapid event detector”.</item>
/// </list>
/// Reach for limits (e.g. safety ceiling): sense / GUI only — this class does not boost across ceiling.
/// </summary>
public sealed class LiveLevelGuardian
{
    /// <summary>
    /// About -1 dB (10^(-1/20)).
    /// </summary>
    public const float DefaultCeilingLin = 0.89125097f;
    public const float DefaultMaxMakeupLin = 1f;

    private float _gain = 1f;
    private float _peakHold;
    private float _rmsSlow;
    private float _lastTp;
    private int _sampleRate = 48_000;

    public bool Enabled { get; set; } = true;
    /// <summary>Ceiling under which peaks may sit — matches Light clip dB (~−1 dBTP).</summary>
    public float CeilingLin { get; set; } = DefaultCeilingLin;
    /// <summary>Max make-up gain above unity (kept at 1 so EQ boosts stay level-neutral).</summary>
    public float MaxMakeupLin { get; set; } = DefaultMaxMakeupLin;
    public float PeakHoldReleaseSec { get; set; } = 4.5f;
    public float AttackSec { get; set; } = 0.003f;
    /// <summary>Release toward unity — shorter so the guardian breathes between notes, not just sits low.</summary>
    public float ReleaseSec { get; set; } = 2.2f;

    /// <summary>Minimum digital gain (~−12 dB) so hold1-style sustained taps can pull peaks down.</summary>
    public const float MinGainLin = 0.251_188_64f;

    public string ReportLabel { get; private set; } = "LVL · idle";

    /// <summary>Current linear gain applied after false-ceiling clears (≤1 on program peaks).</summary>
    public float CurrentGainLin => _gain;
    public float LastTruePeakLin => _lastTp;
    public float PeakHoldLin => _peakHold;
    /// <summary>dB below unity (negative when actively padding).</summary>
    public float GainReductionDb => _gain < 0.9995f ? 20f * MathF.Log10(Math.Max(1e-6f, _gain)) : 0f;
    /// <summary>dB above unity while make-up is restoring level.</summary>
    public float MakeupDb => _gain > 1.0005f ? 20f * MathF.Log10(_gain) : 0f;
    public float CrestDb => _rmsSlow < 1e-8f || _peakHold < 1e-8f
        ? 0f
        : 20f * MathF.Log10(_peakHold / _rmsSlow);

    public void Reset()
    {
        _gain = 1f;
        _peakHold = 0f;
        _rmsSlow = 0f;
        _lastTp = 0f;
        ReportLabel = "LVL · idle";
    }

    public void Configure(int sampleRate)
    {
        sampleRate = Math.Max(8_000, sampleRate);
        _sampleRate = sampleRate;
    }

    public float Apply(Span<float> interleaved, int channels, int sampleRate)
    {
        if (!Enabled || interleaved.IsEmpty || channels < 1) return 1f;
        if (sampleRate > 0 && sampleRate != _sampleRate) Configure(sampleRate);

        int frames = interleaved.Length / channels;
        if (frames <= 0) return _gain;

        // Gain is decided from the block's pre-trim true peak, so the block that sets a peak is
        // trimmed within the same call.
        float tp = ProAudioPipeline.MeasureTruePeakLin(interleaved, channels);
        _lastTp = tp;

        double sq = 0;
        for (int i = 0; i < interleaved.Length; i++)
        {
            float v = interleaved[i];
            sq += (double)v * v;
        }
        float mean = (float)Math.Sqrt(sq / Math.Max(1, interleaved.Length));

        float sr = _sampleRate;
        float holdRel = 1f - MathF.Exp(-frames / (PeakHoldReleaseSec * sr));
        holdRel = Math.Clamp(holdRel, 0.0005f, 0.15f);
        // The hold jumps instantly to a new peak and decays over about 4.5 s, limited to
        // 0.0005…0.15 per block.
        if (tp >= _peakHold)
            _peakHold = tp;
        else
            _peakHold += (tp - _peakHold) * holdRel;

        float rmsRel = 1f - MathF.Exp(-frames / (0.8f * sr));
        _rmsSlow += (mean - _rmsSlow) * Math.Clamp(rmsRel, 0.01f, 0.5f);

        // User settings are clamped: ceiling 0.25…0.999 and make-up 1…2.
        float ceil = Math.Clamp(CeilingLin, 0.25f, 0.999f);
        float makeup = Math.Clamp(MaxMakeupLin, 1f, 2f);
        float denom = Math.Max(_peakHold, 1e-8f);
        // Example: a hold of 1.2 with a ceiling of 0.891 gives a desired gain of ≈0.743 (-2.6 dB).
        float desired = ceil / denom;
        desired = Math.Clamp(desired, MinGainLin, makeup);

        bool pad = desired < _gain;
        float coefA;
        if (pad)
        {
            coefA = 1f - MathF.Exp(-frames / (AttackSec * sr));
            // The attack coefficient is never below 0.12 per block, so padding happens quickly
            // even on short blocks.
            coefA = Math.Clamp(coefA, 0.12f, 0.95f);
        }
        else
        {
            // Slow make-up release: hold low gain until peaks and envelopes agree headroom is real.
            coefA = 1f - MathF.Exp(-frames / (ReleaseSec * sr));
            // Release moves at most 12% per block toward the target, so recovery spans many
            // blocks.
            coefA = Math.Clamp(coefA, 0.002f, 0.12f);
        }

        _gain += (desired - _gain) * coefA;
        _gain = Math.Clamp(_gain, MinGainLin, makeup);
        // Snaps to exactly unity within 2e-4, skipping the multiply and letting the report read
        // "unity".
        if (MathF.Abs(_gain - 1f) < 2e-4f) _gain = 1f;

        if (MathF.Abs(_gain - 1f) >= 2e-4f)
        {
            float g = _gain;
            for (int i = 0; i < interleaved.Length; i++)
                interleaved[i] *= g;
        }

        // After smoothing, the gain may still be too high for this block; a second true-peak check
        // scales it down to the ceiling exactly.
        float tpAfter = ProAudioPipeline.MeasureTruePeakLin(interleaved, channels);
        if (tpAfter > ceil && tpAfter > 1e-12f)
        {
            float rescue = ceil / tpAfter;
            for (int i = 0; i < interleaved.Length; i++)
                interleaved[i] *= rescue;
            // The rescue is folded into the gain and hold so the next block starts from the
            // reduced level.
            _gain = Math.Clamp(_gain * rescue, MinGainLin, makeup);
            _peakHold = Math.Max(_peakHold, tpAfter * rescue);
            _lastTp = tpAfter * rescue;
        }
        else
        {
            _lastTp = tpAfter;
        }

        UpdateReport(ceil);
        return _gain;
    }

    private void UpdateReport(float ceil)
    {
        double tpDb = _lastTp > 1e-9f ? 20.0 * Math.Log10(_lastTp) : -99;
        double holdDb = _peakHold > 1e-9f ? 20.0 * Math.Log10(_peakHold) : -99;
        double ceilDb = 20.0 * Math.Log10(Math.Max(1e-6f, ceil));
        float gr = GainReductionDb;
        float mk = MakeupDb;
        float crestDb = CrestDb;
        // Padding is reported beyond -0.15 dB, make-up above +0.15 dB, otherwise unity.
        string act = gr < -0.15f ? $"pad {gr:0.0}dB" : mk > 0.15f ? $"make +{mk:0.0}dB" : "unity";
        ReportLabel = $"LVL · {act} · TP {tpDb:0.0} · hold {holdDb:0.0} · ceil {ceilDb:0.0} · crest {crestDb:0.0}dB";
    }
}
