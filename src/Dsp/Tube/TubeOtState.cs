namespace IxvoTo.Core.Dsp.Tube;

/// <summary>Static OT response — coefficients precomputed per model, not per sample.</summary>
public readonly struct TubeOtParams
{
    public float PrimaryLfHz { get; init; }
    public float PrimaryLfAmount { get; init; }
    public float BandwidthHz { get; init; }
    public float HighShelfDb { get; init; }
    public float CoreSat { get; init; }
    public float CoreLfHz { get; init; }
    public float SeAmount { get; init; }
    public float Amount { get; init; }
    public float Hysteresis { get; init; }

    /// <summary>
    /// Builds per-model coefficients once; the per-sample path reads only the clamped results.
    /// </summary>
    public static TubeOtParams FromProfile(in TubeModelProfile p)
    {
        var el = TubePublishedData.OtParamsFromElectrical(p.Id, in p);
        // pp is the single-ended share: 1 with push-pull off, and 1 minus the clamped push-pull
        // amount otherwise, so full push-pull gives 0.
        float pp = p.UsePushPull ? 1f - Math.Clamp(p.PushPullAmount, 0f, 1f) : 1f;
        // Takes the larger of the electrical hysteresis and half the profile value, capped at 0.4
        // before the push-pull scaling.
        float hys = Math.Clamp(Math.Max(el.Hysteresis, p.OtHysteresis * 0.5f), 0f, 0.4f);

        float primaryLf = el.PrimaryLfHz;
        // Positive OtLowDb lowers the corner by 6% per dB (+3 dB gives 0.94^3 ≈ 0.83), and
        // negative OtLowDb raises it by 5% per dB.
        if (p.OtLowDb > 0f) primaryLf *= MathF.Pow(0.94f, p.OtLowDb);
        if (p.OtLowDb < 0f) primaryLf *= MathF.Pow(1.05f, -p.OtLowDb);
        primaryLf = Math.Clamp(primaryLf, 8f, 120f);

        float bw = el.BandwidthHz;
        // A cut narrows bandwidth faster (dB/48) than a boost widens it (dB/60); a -6 dB cut
        // scales it by about 0.75.
        if (p.OtHighDb < 0f) bw *= MathF.Pow(10f, p.OtHighDb / 48f);
        else if (p.OtHighDb > 0f) bw = Math.Min(18000f, bw * MathF.Pow(10f, p.OtHighDb / 60f));
        bw = Math.Clamp(bw, 5500f, 18000f);

        float core = el.CoreSat;
        float amount = el.Amount;
        float lf = el.PrimaryLfAmount;
        float coreLf = el.CoreLfHz;

        // Even full push-pull keeps 35% of core saturation and 25% of hysteresis, so push-pull
        // softens these terms but never removes them.
        core *= 0.35f + 0.65f * pp;
        hys *= 0.25f + 0.75f * pp;

        return new TubeOtParams
        {
            PrimaryLfHz = primaryLf,
            PrimaryLfAmount = lf,
            BandwidthHz = bw,
            HighShelfDb = Math.Clamp(p.OtHighDb * 0.35f, -1.2f, 0.4f),
            CoreSat = Math.Clamp(core, 0f, 0.18f),
            CoreLfHz = coreLf,
            SeAmount = pp,
            Amount = Math.Clamp(amount, 0.1f, 0.95f),
            Hysteresis = Math.Clamp(hys, 0f, 0.35f),
        };
    }
}

/// <summary>
/// Output transformer magnetization — guitar tube amps only.
/// LF stress + core saturation; push-pull capable (SE modestly more core distortion).
/// Fixed one-pole LPs + parallel hysteresis (no orbit).
/// </summary>
public struct TubeOtState
{
    private float _lpHf;
    private float _lpMag;
    private float _lpCore;
    private float _coreEnv;
    private float _lpTilt;
    private float _hystZ;
    private bool _init;
    private float _aHf;
    private float _aMag;
    private float _aCore;
    private float _aTilt;
    private TubeOtParams _p;

    public void Configure(int sampleRate, in TubeOtParams p)
    {
        _p = p;
        // Rates below 8000 are treated as 8000, so a zero or negative rate cannot reach the alpha
        // division.
        int sr = Math.Max(8000, sampleRate);
        _aHf = OnePoleAlpha(sr, Math.Clamp(p.BandwidthHz, 2000f, 20000f));
        _aMag = OnePoleAlpha(sr, Math.Clamp(p.PrimaryLfHz, 8f, 200f));
        _aCore = OnePoleAlpha(sr, Math.Clamp(p.CoreLfHz, 40f, 800f));
        _aTilt = OnePoleAlpha(sr, Math.Clamp(p.BandwidthHz * 0.55f, 2500f, 12000f));
        // Filter state survives reconfiguration and is zeroed only on the first call after
        // construction or Reset, so a parameter change does not click.
        if (!_init)
        {
            _lpHf = _lpMag = _lpCore = _coreEnv = _lpTilt = _hystZ = 0f;
            _init = true;
        }
    }

    public void Reset()
    {
        _lpHf = _lpMag = _lpCore = _coreEnv = _lpTilt = _hystZ = 0f;
        _init = false;
    }

    /// <param name="bassEnergy">0..1 — preserve amp bass / mid note weight</param>
    /// <param name="powerDrive">0..1 — PWR drive feeding OT</param>
    /// <param name="powerBwLf">0..1 — Power BW &lt;0.5 protects bass fundamentals</param>
    /// <param name="powerBwHf">0..1 — Power BW &lt;0.5 softens harsh OT harmonics</param>
    public float Process(
        float x,
        float bassEnergy = 0f,
        float powerDrive = 0f,
        float powerBwLf = 0.35f,
        float powerBwHf = 0.3f)
    {
        float amount = Math.Clamp(_p.Amount, 0f, 1f);
        if (amount < 0.001f)
            return x;

        bassEnergy = Math.Clamp(bassEnergy, 0f, 1f);
        powerDrive = Math.Clamp(powerDrive, 0f, 1f);
        powerBwLf = Math.Clamp(powerBwLf, 0f, 1f);
        powerBwHf = Math.Clamp(powerBwHf, 0f, 1f);

        // Bass-heavy mix / hot power: OT sees damped LF drive so single low notes
        // do not hammer core transient + odd sat every swing.
        float aMagEff = _aMag * (1f - 0.28f * bassEnergy - 0.22f * powerDrive * powerBwLf);
        float aHfEff = _aHf * (1f + 0.1f * bassEnergy) * (1f - 0.38f * powerDrive * powerBwHf);
        // Bounds the HF corner at 45%..115% of the configured alpha whatever the control mix.
        aHfEff = Math.Clamp(aHfEff, _aHf * 0.45f, _aHf * 1.15f);

        _lpHf += aHfEff * (x - _lpHf);
        _lpHf = AudioMath.FlushDenormal(_lpHf);
        float hf = _lpHf;

        _lpMag += aMagEff * (hf - _lpMag);
        _lpMag = AudioMath.FlushDenormal(_lpMag);
        // Primary LF stress: subtract part of the magnetizing LF component
        float lfMag = Math.Clamp(
            _p.PrimaryLfAmount * (1f + 0.35f * bassEnergy + 0.4f * powerDrive * powerBwLf),
            0f,
            1f);
        // Subtracting the low-passed magnetizing part thins LF by up to 92% of lfMag, which models
        // primary inductance loss.
        hf -= _lpMag * lfMag * 0.92f;

        _lpCore += _aCore * (hf - _lpCore);
        _lpCore = AudioMath.FlushDenormal(_lpCore);

        float rms = MathF.Abs(_lpCore);
        // Fast attack (0.12) and slow release (0.02) let the envelope follow peaks and hold
        // through the swing between notes.
        float envCoef = rms > _coreEnv ? 0.12f : 0.02f;
        _coreEnv += envCoef * (rms - _coreEnv);
        _coreEnv = AudioMath.FlushDenormal(_coreEnv);

        float coreAmt = Math.Clamp(_p.CoreSat, 0f, 0.22f);
        // Below this threshold the whole core and hysteresis block is skipped, so hysteresis needs
        // nonzero CoreSat to act at all.
        if (coreAmt > 0.0005f)
        {
            float se = Math.Clamp(_p.SeAmount, 0f, 1f);
            // Bass-heavy OT: LF/transient split — low correlation raises perceived volume
            // without adding THD; bass notes are not limited like treble.
            float coreEnvCap = Math.Clamp(
                _coreEnv * 2.4f * (1f + 0.45f * bassEnergy),
                0f,
                1.15f);
            float coreEff = coreAmt
                * (0.55f + 0.45f * se)
                * (0.3f + 0.7f * coreEnvCap);
            // x·|x| gives an even-order-shaped but sign-preserving term; the cubic below adds odd
            // asymmetry only in proportion to the single-ended share.
            float nl = SoftLimit(_lpCore * MathF.Abs(_lpCore) * coreEff * 1.9f, 0.14f);
            float asym = SoftLimit(_lpCore * _lpCore * _lpCore * coreEff * se * 0.35f, 0.06f);
            hf += nl + asym;
            hf += _lpCore * coreAmt * se * 0.1f * (1f + 0.25f * bassEnergy);
            // Keep LP envelope fed by correlated LF core only (avoid HF feedback
            // that energy-limits bass as much as treble).
            hf -= (hf - _lpCore) * coreAmt * coreEnvCap * se * 0.06f;

            float hys = Math.Clamp(
                _p.Hysteresis * (1f + 0.55f * bassEnergy),
                0f,
                0.42f);
            if (hys > 0.001f)
            {
                float magTarget = _lpCore * hys * (0.5f + 0.5f * se);
                float hc = 0.08f * (1f - 0.35f * bassEnergy);
                // One-pole lag toward the scaled core signal; the difference from _lpCore added
                // next gives a memory-dependent term without a state orbit.
                _hystZ += hc * (magTarget - _hystZ);
                _hystZ = AudioMath.FlushDenormal(_hystZ);
                hf += (_lpCore - _hystZ) * hys * 0.45f;
            }
        }

        _lpTilt += _aTilt * (hf - _lpTilt);
        _lpTilt = AudioMath.FlushDenormal(_lpTilt);
        float shelf = Math.Clamp(_p.HighShelfDb / 6f, -0.35f, 0.15f);
        // A negative shelf pulls the output toward the tilt low-pass (darker), and a positive one
        // pushes it away (brighter); the ratio is limited to -0.35..0.15.
        float outp = hf + shelf * (_lpTilt - hf) * -1f;

        // Amount sets a dry/wet blend; at 0 the early return above already passed input through
        // unchanged.
        return AudioMath.FlushDenormal(x * (1f - amount) + outp * amount);
    }

    private static float SoftLimit(float x, float lim)
    {
        float ax = MathF.Abs(x);
        if (ax <= lim)
            return x;
        int sign = MathF.Sign(x);
        float over = ax - lim;
        // Above lim the excess is compressed toward an asymptote of lim + 0.25; for example over =
        // 1 adds 0.2.
        return sign * (lim + over / (1f + over * 4f));
    }

    private static float OnePoleAlpha(int sr, float fc)
    {
        fc = Math.Clamp(fc, 5f, sr * 0.45f);
        // Standard one-pole coefficient 1 - e^(-2πfc/fs); for example 1 kHz at 48 kHz gives about
        // 0.123. fc is capped at 0.45·fs to keep alpha below 1.
        return 1f - MathF.Exp(-2f * MathF.PI * fc / sr);
    }
}
