namespace IxvoTo.Core.Dsp;

using System;

/// <summary>
/// STUDIO DE-ESSER — STEREO-LINKED SIBILANCE REDUCTION WITH LOOKAHEAD
///
/// WHAT: Engages only on sibilance (the s/sh/ch hiss of speech and vocals). It reduces
/// only the sibilance band, in just that moment, then gets out of the way.
///
/// HOW: A detector isolates the sibilance band (two high-passes plus two low-passes
/// around the set frequency). When that band rises above the threshold and relative to
/// a band-passed body sidechain, the same band is subtracted from the delayed signal;
/// a soft knee, hold and smooth release keep the dip unobtrusive.
///
/// TECHNICAL DETAIL — stereo-linked (one gain for all channels, detector = max of the
/// per-channel band peaks), a short lookahead delay so the gain lands before the
/// sibilance, and a range ceiling so reduction never exceeds RangeDb.
/// Negligible CPU (a few biquads).
/// </summary>
public sealed class StudioDeEsser
{
    /// <summary>De-esser defaults (−30 dB, 5.5 dB, 0.55).</summary>
    public const double DefaultThresholdDb = -30.0;
    public const double DefaultFrequencyHz = 6800.0;
    public const double DefaultRangeDb = 5.5;
    public const float DefaultAmount = 0.55f;
    /// <summary>
    /// The delay line is capped at 10 ms, so lookahead settings above that are cut to 10 ms.
    /// </summary>
    public const float DefaultLookaheadMs = 2f;
    public const float DefaultAttackMs = 0.7f;
    public const float DefaultReleaseMs = 55f;
    public const double DefaultKneeDb = 8.0;
    public const float DefaultRatio = 3.2f;

    private bool _enabled;
    private int _sampleRate = 48000;
    private int _channels = 2;

    private double _thresholdDb = DefaultThresholdDb;
    private double _frequencyHz = DefaultFrequencyHz;
    private double _rangeDb = DefaultRangeDb;
    private float _amount = DefaultAmount;
    private float _lookaheadMs = DefaultLookaheadMs;
    private float _attackMs = DefaultAttackMs;
    private float _releaseMs = DefaultReleaseMs;
    private double _kneeDb = DefaultKneeDb;
    private float _ratio = DefaultRatio;
    private float _relative = 0.82f; // dynamic vs absolute blend

    private BiquadCoeffs _essHpA = BiquadCoeffs.Identity;
    private BiquadCoeffs _essHpB = BiquadCoeffs.Identity;
    private BiquadCoeffs _essLpA = BiquadCoeffs.Identity;
    private BiquadCoeffs _essLpB = BiquadCoeffs.Identity;

    private BiquadState[] _detHpA = Array.Empty<BiquadState>();
    private BiquadState[] _detHpB = Array.Empty<BiquadState>();
    private BiquadState[] _detLpA = Array.Empty<BiquadState>();
    private BiquadState[] _detLpB = Array.Empty<BiquadState>();
    private BiquadState[] _mainHpA = Array.Empty<BiquadState>();
    private BiquadState[] _mainHpB = Array.Empty<BiquadState>();
    private BiquadState[] _mainLpA = Array.Empty<BiquadState>();
    private BiquadState[] _mainLpB = Array.Empty<BiquadState>();

    private BiquadCoeffs _bodyBp = BiquadCoeffs.Identity;
    private BiquadState[] _bodyState = Array.Empty<BiquadState>();

    private float[] _delay = Array.Empty<float>();
    private int _delayFrames;
    private int _write;
    private int _filled;

    private float _essEnv;
    private float _bodyEnv = 1e-4f;
    private float _grLin = 1f;
    private float _holdSamples;
    private float _holdLeft;
    /// <summary>
    /// These are placeholders; Configure and UpdateCoefs replace them with time-based coefficients.
    /// </summary>
    private float _attackCoef = 0.2f;
    private float _releaseCoef = 0.02f;

    private float _meterGrDb;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool IsActive => _enabled && _amount > 0.02f && _rangeDb > 0.25;

    /// <summary>Threshold for the sibilance-band envelope (dB).</summary>
    public double ThresholdDb
    {
        get => _thresholdDb;
        set => _thresholdDb = Math.Clamp(value, -60.0, 0.0);
    }

    public double FrequencyHz
    {
        get => _frequencyHz;
        set
        {
            var f = Math.Clamp(value, 2000.0, 12000.0);
            if (Math.Abs(f - _frequencyHz) < 0.5) return;
            _frequencyHz = f;
            RebuildFilters();
        }
    }

    public double RangeDb
    {
        get => _rangeDb;
        set => _rangeDb = Math.Clamp(value, 0.5, 24.0);
    }

    public float Amount
    {
        get => _amount;
        set => _amount = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>Fixed lookahead (ms). Changing it rebuilds the delay line.</summary>
    public float LookaheadMs
    {
        get => _lookaheadMs;
        set
        {
            var ms = Math.Clamp(value, 1f, 8f);
            if (Math.Abs(ms - _lookaheadMs) < 0.05f) return;
            _lookaheadMs = ms;
            RebuildDelay();
        }
    }

    public float AttackMs
    {
        get => _attackMs;
        set
        {
            _attackMs = Math.Clamp(value, 0.1f, 20f);
            UpdateCoefs();
        }
    }

    public float ReleaseMs
    {
        get => _releaseMs;
        set
        {
            _releaseMs = Math.Clamp(value, 5f, 400f);
            UpdateCoefs();
        }
    }

    public double KneeDb
    {
        get => _kneeDb;
        set => _kneeDb = Math.Clamp(value, 0.5, 18.0);
    }

    public float Ratio
    {
        get => _ratio;
        set => _ratio = Math.Clamp(value, 1.5f, 20f);
    }

    /// <summary>Blend: 0 = absolute ceiling engine, 1 = dynamic over settled body.</summary>
    public float Relative
    {
        get => _relative;
        set => _relative = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>Metering only: current full-scale sibilance reduction (dB, ≥ 0).</summary>
    public float MeterGrDb => _meterGrDb;

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        // Skips rebuilding only when the per-channel filter states already match the channel
        // count.
        if (_sampleRate == sampleRate && _channels == channels && _detHpA.Length == channels) return;

        _sampleRate = sampleRate;
        _channels = channels;
        AllocStates(channels);
        RebuildFilters();
        RebuildDelay();
        UpdateCoefs();
        _essEnv = 0f;
        _bodyEnv = 1e-4f;
        _grLin = 1f;
        _holdLeft = 0f;
        _meterGrDb = 0f;
    }

    public void Reset()
    {
        for (int ch = 0; ch < _channels; ch++)
        {
            // This guards against _channels changing before the states are allocated again.
            if (ch >= _detHpA.Length) break;
            _detHpA[ch].Reset();
            _detHpB[ch].Reset();
            _detLpA[ch].Reset();
            _detLpB[ch].Reset();
            _mainHpA[ch].Reset();
            _mainHpB[ch].Reset();
            _mainLpA[ch].Reset();
            _mainLpB[ch].Reset();
            _bodyState[ch].Reset();
        }
        if (_delay.Length > 0) Array.Clear(_delay, 0, _delay.Length);
        _write = 0;
        _filled = 0;
        _essEnv = 0f;
        _bodyEnv = 1e-4f;
        _grLin = 1f;
        _holdLeft = 0f;
        _meterGrDb = 0f;
    }

    /// <summary>Vocal preset (stronger sibilance focus).</summary>
    public void ApplyVocalPreset()
    {
        ThresholdDb = -27.0;
        FrequencyHz = 7000.0;
        RangeDb = 9.0;
        Amount = 0.75f;
        Relative = 0.65f;
        Ratio = 5f;
        AttackMs = 0.5f;
        ReleaseMs = 42f;
        KneeDb = 6.0;
        LookaheadMs = 2.5f;
    }

    /// <summary>Music/mix preset for a finished master (very light, stays out of the way).</summary>
    public void ApplyMixPreset()
    {
        ThresholdDb = DefaultThresholdDb;
        FrequencyHz = DefaultFrequencyHz;
        RangeDb = DefaultRangeDb;
        Amount = DefaultAmount;
        Relative = 0.82f;
        Ratio = DefaultRatio;
        AttackMs = DefaultAttackMs;
        ReleaseMs = DefaultReleaseMs;
        KneeDb = DefaultKneeDb;
        LookaheadMs = DefaultLookaheadMs;
    }

    /// <summary>Calmer sibilance for lossy/Bluetooth sources (no "extra top end").</summary>
    public void ApplyLossyAssistPreset()
    {
        ThresholdDb = -31.0;
        FrequencyHz = 7500.0;
        RangeDb = 4.5;
        Amount = 0.5f;
        Relative = 0.9f;
        Ratio = 2.8f;
        AttackMs = 0.9f;
        ReleaseMs = 60f;
        KneeDb = 9.0;
        LookaheadMs = 2f;
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty) return;

        // Processing is bypassed until Configure has allocated states for the current channel
        // count.
        if (_detHpA.Length != _channels || _delay.Length == 0) return;

        int ch = _channels;
        int frames = interleaved.Length / ch;
        if (frames <= 0) return;

        float thrLin = AudioMath.DbToLinF(_thresholdDb);
        float rangeDb = (float)_rangeDb;
        float kneeDb = (float)_kneeDb;
        float kneeHalf = kneeDb * 0.5f;
        float amt = _amount;
        float rel = _relative;
        int delayLen = _delayFrames;
        float atk = _attackCoef;
        float relC = _releaseCoef;
        // At a ratio of 3.2, exp ≈ 0.31 and overSlope ≈ 0.69 dB of reduction per dB over the
        // threshold.
        float exp = 1f / Math.Max(1.5f, _ratio);
        float overSlope = 1f - exp; // dB of reduction per dB over (soft)

        for (int n = 0; n < frames; n++)
        {
            // ---- sibilance-band peak detection (raw input) ----
            float detPeak = 0f;
            float bodyPeak = 0f;
            int baseIn = n * ch;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[baseIn + c];

                float d = x;
                d = _detHpA[c].Process(in _essHpA, d);
                d = _detHpB[c].Process(in _essHpB, d);
                d = _detLpA[c].Process(in _essLpA, d);
                d = _detLpB[c].Process(in _essLpB, d);
                // The detector stays stereo-linked: the loudest channel's band peak drives one
                // gain shared by all channels.
                detPeak = Math.Max(detPeak, MathF.Abs(d));

                float b = _bodyState[c].Process(in _bodyBp, x);
                bodyPeak = Math.Max(bodyPeak, MathF.Abs(b));
            }

            // stereo-linked dynamics use relative sibilance; absolute ceiling stays.
            if (detPeak > _essEnv)
                _essEnv += (detPeak - _essEnv) * Math.Min(1f, atk * 2.2f);
            else
                _essEnv += (detPeak - _essEnv) * relC;
            _essEnv = AudioMath.FlushDenormal(_essEnv);

            // moderate body sidechain: settles on vocal/music, stays blind to sustained
            // static treble that would otherwise anchor "Relative" forever.
            if (bodyPeak > _bodyEnv)
                _bodyEnv += (bodyPeak - _bodyEnv) * 0.07f;
            else
                _bodyEnv += (bodyPeak - _bodyEnv) * 0.018f;
            // The body envelope is floored at 1e-6 because it sits in the relative ratio's
            // denominator.
            _bodyEnv = AudioMath.FlushDenormal(Math.Max(_bodyEnv, 1e-6f));

            float absOver = (float)(AudioMath.LinToDb(_essEnv) - _thresholdDb);
            float bodyFloor = thrLin * 0.25f;

            // Gate relative logic until music exists above the noise floor.
            float bodyGate = AudioMath.SmoothStep(Math.Clamp((_bodyEnv - bodyFloor) / Math.Max(1e-6f, thrLin * 2.5f), 0f, 1f));

            // The ratio is referenced to a mix of 65% body and 35% threshold; 5 dB above that
            // counts as zero, and the result is scaled by the constant 0.7.
            float relOver = (float)(AudioMath.LinToDb(_essEnv / (_bodyEnv * 0.65f + thrLin * 0.35f + 1e-9f)) - 5.0) * 0.7f * bodyGate;

            float mixed;
            if (rel < 0.02f)
            {
                mixed = absOver;
            }
            else if (rel > 0.98f)
            {
                // Near full Relative, the relative amount is used but never more than
                // max(absolute, 35% of relative).
                mixed = Math.Min(relOver, Math.Max(absOver, relOver * 0.35f));
            }
            else
            {
                float slope = AudioMath.SmoothStep(Math.Clamp((relOver + 2f) / 8f, 0f, 1f));
                float tAb = AudioMath.SmoothStep(Math.Clamp((absOver + kneeHalf) / Math.Max(1e-6f, kneeDb + kneeHalf), 0f, 1f));
                mixed = absOver * (1f - rel) * tAb + Math.Max(absOver, 0f) * rel * slope * tAb + relOver * rel * 0.22f * tAb;
            }

            float excess = 0f;
            if (mixed > -kneeHalf)
            {
                float over = mixed;
                if (mixed < kneeHalf)
                {
                    // Across the knee the overshoot is weighted by u² (u from 0 to 1), so
                    // reduction starts gradually.
                    float u = (mixed + kneeHalf) / Math.Max(1e-6f, kneeDb);
                    over = u * u * Math.Max(0f, mixed);
                }
                else
                {
                    over = Math.Max(0f, mixed);
                }
                // With amount 0.55 and ratio 3.2, 10 dB over asks for about 3.8 dB, capped at
                // RangeDb.
                excess = -Math.Min(rangeDb, over * overSlope * amt);
            }

            if (excess > 0f) excess = 0f;
            if (excess < -rangeDb) excess = -rangeDb;

            // tiny deadband: prevent settle/hold from fighting sustained near-threshold noise.
            float gTarget = excess < -0.015f ? AudioMath.DbToLinF(excess) : 1f;

            // hold: attack follows the spike; release is gated by hold count after a spike.
            if (gTarget < _grLin * 0.985f)
            {
                _grLin += (gTarget - _grLin) * atk;
                _holdLeft = _holdSamples;
            }
            else if (_holdLeft > 0f)
            {
                _holdLeft--;
            }
            else
            {
                // Release speeds up with deeper reduction, up to 1.6× extra at full reduction, and
                // is capped at 1.
                float rr = relC * (1f + (1f - _grLin) * 1.6f);
                if (rr > 1f) rr = 1f;
                _grLin += (gTarget - _grLin) * rr;
            }
            // The gain is never allowed below the range floor, e.g. 5.5 dB gives a linear minimum
            // of about 0.53.
            _grLin = AudioMath.FlushDenormal(Math.Clamp(_grLin, AudioMath.DbToLinF(-rangeDb), 1f));

            // display only: calm meter so UI does not chase peak detector ripple.
            float grdB = -(float)AudioMath.LinToDb(_grLin);
            _meterGrDb += (grdB - _meterGrDb) * 0.08f;

            // ---- write dry input into delay line (current frame) ----
            int wBase = _write * ch;
            for (int c = 0; c < ch; c++)
                _delay[wBase + c] = interleaved[baseIn + c];

            // ---- read the delayed frame (lookahead dry) ----
            int rIdx = _write - delayLen + 1;
            while (rIdx < 0) rIdx += delayLen;
            int rBase = rIdx * ch;
            bool delayPrimed = _filled >= delayLen;

            float mainAmt = 1f - _grLin;
            for (int c = 0; c < ch; c++)
            {
                // Until the line fills, the undelayed input is used, so the first block after a
                // reset has no lookahead.
                float baseSample = delayPrimed ? _delay[rBase + c] : interleaved[baseIn + c];

                float y = baseSample;
                y = _mainHpA[c].Process(in _essHpA, y);
                y = _mainHpB[c].Process(in _essHpB, y);
                y = _mainLpA[c].Process(in _essLpA, y);
                y = _mainLpB[c].Process(in _essLpB, y);

                // The band is subtracted in proportion to 1 − gain: full gain leaves the signal
                // dry, and minimum gain removes only part of the band.
                interleaved[baseIn + c] = AudioMath.FlushDenormal(baseSample - mainAmt * y);
            }

            _write++;
            if (_write >= delayLen) _write = 0;
            if (_filled < delayLen) _filled++;
        }
    }

    private void AllocStates(int channels)
    {
        _detHpA = new BiquadState[channels];
        _detHpB = new BiquadState[channels];
        _detLpA = new BiquadState[channels];
        _detLpB = new BiquadState[channels];
        _mainHpA = new BiquadState[channels];
        _mainHpB = new BiquadState[channels];
        _mainLpA = new BiquadState[channels];
        _mainLpB = new BiquadState[channels];
        _bodyState = new BiquadState[channels];
    }

    private void RebuildFilters()
    {
        if (_sampleRate < 8000) return;
        // Sibilance window around the set frequency: 6.8 kHz default → ~5.1–8.3 kHz. The high-pass
        // stays at 2.8 kHz or above, except below about 8.2 kHz, where the 0.34× rate ceiling wins.
        double hp = Math.Min(Math.Max(_frequencyHz * 0.75, 2800), _sampleRate * 0.34);
        // The low-pass is kept at least 1.2× the high-pass and at most 8.8 kHz, so settings above
        // about 7.2 kHz narrow the window; below about 18 kHz the 0.38× rate ceiling wins.
        double lp = Math.Min(Math.Max(_frequencyHz * 1.22, hp * 1.2), Math.Min(8800, _sampleRate * 0.38));
        _essHpA = BiquadDesign.HighPass1(_sampleRate, hp);
        _essHpB = BiquadDesign.HighPass1(_sampleRate, hp);
        _essLpA = BiquadDesign.LowPass(_sampleRate, lp, 0.85);
        _essLpB = BiquadDesign.LowPass(_sampleRate, lp, 0.85);

        // Body band-pass centred at 0.3× the sibilance frequency (700 Hz – 3.2 kHz).
        double bodyCenter = Math.Clamp(_frequencyHz * 0.3, 700, 3200);
        _bodyBp = BiquadDesign.BandPass(_sampleRate, bodyCenter, 0.9);
    }

    private void RebuildDelay()
    {
        int frames = Math.Max(32, (int)(_sampleRate * _lookaheadMs * 0.001f));
        // At 48 kHz the line is 96 frames for 2 ms, capped at 480 frames (10 ms), with a floor of
        // 32.
        frames = Math.Min(frames, Math.Max(32, _sampleRate / 100));
        if (_delayFrames == frames && _delay.Length == frames * _channels && _channels > 0) return;
        _delayFrames = frames;
        _delay = new float[frames * Math.Max(1, _channels)];
        _write = 0;
        _filled = 0;
        // The hold is about 0.6 ms (28 samples at 48 kHz), never fewer than 4.
        _holdSamples = Math.Max(4, (int)(_sampleRate * 0.0006f));
    }

    private void UpdateCoefs()
    {
        int sr = Math.Max(8000, _sampleRate);
        _attackCoef = ExpCoef(_attackMs * 0.001, sr);
        _releaseCoef = ExpCoef(_releaseMs * 0.001, sr);
    }

    private static float ExpCoef(double timeSec, int sampleRate)
    {
        if (timeSec <= 0) return 1f;
        // This coefficient moves about 63% of the way toward the target per time constant; at 48
        // kHz a 55 ms release gives about 0.00038.
        return (float)(1.0 - Math.Exp(-1.0 / (timeSec * sampleRate)));
    }
}
