/*
 * Widens and colours stereo audio in place, working on the first two channels of each interleaved
 * frame and leaving any further channels untouched. Configure derives the filter coefficients from
 * the sample rate and sizes the delay line. Strength and SetTubeLink set the interaural delay
 * geometry. Process reads the current strength, voicing and warmth once per block to fix gains and
 * tap lengths, then runs each frame through envelope, taps, delay, all-pass, drive, shelf and
 * side-band stages. State persists between blocks, and switching Strength to Off clears it.
 */
namespace IxvoTo.Core.Dsp;

using IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Active stereo stage: short early-reflection taps with air damping, a fractional Haas
/// delay on the right channel, all-pass colouring, slight L/R drive mismatch, opposite
/// pinna shelves and mono-safe three-band side gain. Tube voicing (StageTubeVoicing)
/// and valve warmth scale the amounts.
///
/// Pipeline per sample:
/// 1. Early-reflection taps from a stereo delay line, damped by a one-pole low-pass
/// 2. Fractional ITD on the right channel
/// 3. All-pass blend (mirrored on the right)
/// 4. L/R drive mismatch
/// 5. Pinna shelf above 4.8 kHz: lift on the left, cut on the right
/// 6. M/S with the side split at 280 Hz / 2200 Hz, per-band side gains and a soft
///    overflow at moderate levels
/// </summary>
public sealed class StageFx
{
    private int _channels = 2;
    private int _sampleRate = 44100;

    private StageStrength _strength = StageStrength.Off;
    private float _valveWarm;

    /// <summary>Per-model stage voicing (neutral when tube kind is Off).</summary>
    private StageTubeVoicing _voicing = StageTubeVoicing.Neutral;
    private IxvoTo.Core.Dsp.Tube.TubeModelId _tubeModel;

    private bool _tubeActive;

    // 3-band side weighting
    private float _lpLowA;     // low | rest
    private float _lpMidA;     // mid | treble
    private float _sideLowZ;   // side state at low|rest cut
    private float _sideMidZ;   // side state at mid|treble cut

    // All-pass colouring
    private float _apA;
    private float _apZL, _apZR;

    // Fractional ITD (Medium=0.38 ms; Subtle=0.22 ms)
    private float _itdFrac;
    private int _itdWhole;
    private float _itdBaseMs = 0.28f;
    private float[] _itdRing = System.Array.Empty<float>();
    private int _itdRingPos;

    // Pinna shelf, early-reflection delay line and air damping
    private float _pinnaA, _pinnaZL, _pinnaZR;
    /// <summary>
    /// Length of the early-reflection line in frames; _delay holds two floats per frame, left then
    /// right.
    /// </summary>
    private int _delayFrames;
    private int _write;
    private float _airLpA, _airLpZL, _airLpZR;
    private float[] _delay = System.Array.Empty<float>();

    private const float BandLowHz = 280f;
    private const float BandHighHz = 2200f;
    private const float AirDampHz = 3400f;
    private const float PinnaHz = 4800f;

    private const int MaxDelayMs = 14;
    private readonly float _driveL = 1.012f;
    private readonly float _driveR = 0.988f;
    private float _env;

    public StageStrength Strength
    {
        get => _strength;
        set
        {
            // Unchanged values return early, so repeated sets keep the filter history. Off wipes
            // all state, so re-enabling starts from silence; any other value recomputes the ITD,
            // which also clears the ITD ring.
            var normalized = StageStrengthUtil.Normalize(value);
            if (_strength == normalized) return;
            _strength = normalized;
            if (normalized == StageStrength.Off)
            {
                ClearState();
                return;
            }
            ApplyStrengthGeometry(normalized);
        }
    }

    public float ValveWarm
    {
        get => _valveWarm;
        set => _valveWarm = Math.Clamp(value, 0f, 1f);
    }

    public void SetTubeLink(IxvoTo.Core.Dsp.Tube.TubeModelId model, bool tubeActive)
    {
        model = IxvoTo.Core.Dsp.Tube.TubeModelProfile.Normalize(model);
        // Voicing is rebuilt only when the model or the active flag actually changes.
        if (_tubeModel == model && _tubeActive == tubeActive) return;
        _tubeModel = model;
        _tubeActive = tubeActive;
        _voicing = StageTubeVoicing.For(model, tubeActive);
        // Re-apply ITD/pinna geometry so voicing change is audible while strength is held.
        if (_strength != StageStrength.Off)
            ApplyStrengthGeometry(_strength);
    }

    public IxvoTo.Core.Dsp.Tube.TubeModelId TubeModel => _tubeModel;
    public bool TubeActive => _tubeActive;
    public StageTubeVoicing CurrentVoicing => _voicing;

    public bool IsActive => _strength != StageStrength.Off;

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Clamp(sampleRate, 8000, 384000);
        channels = Math.Max(1, channels);
        // The check on _delay.Length makes the first call always build the buffers, even when rate
        // and channels match the defaults.
        if (_sampleRate == sampleRate && _channels == channels && _delay.Length > 0) return;
        _sampleRate = sampleRate;
        _channels = channels;

        _lpLowA = OnePoleAlpha(_sampleRate, BandLowHz);
        _lpMidA = OnePoleAlpha(_sampleRate, BandHighHz);
        _apA = AllPassCoeff(_sampleRate, 2500f);
        _pinnaA = OnePoleAlpha(_sampleRate, PinnaHz);
        _airLpA = OnePoleAlpha(_sampleRate, AirDampHz);

        // At 48 kHz this gives 672 + 8 = 680 frames (1360 floats), and never fewer than 64.
        _delayFrames = Math.Max(64, (int)(_sampleRate * (MaxDelayMs / 1000.0)) + 8);
        _delay = new float[_delayFrames * 2];
        ClearState();

        if (_strength != StageStrength.Off)
            ApplyStrengthGeometry(_strength);
    }

    public void Process(Span<float> interleaved)
    {
        // Mono input passes through unchanged.
        if (_strength == StageStrength.Off || _channels < 2 || interleaved.IsEmpty) return;
        // Lazily configures with the current or default rate and channels when Configure was never
        // called.
        if (_delay.Length == 0)
            Configure(_sampleRate, _channels);

        // Tube voicing, modulated by the valve-warmth knob.
        var v = _voicing;

        float bassGain;
        float midGain;
        float airGain;
        float apScale;
        float pinnaDb;
        float airCut;
        float pinnaCut;
        float airScatter;
        float overflowDepth;
        int sideDelay1;
        int sideDelay1R;
        int lateDelay;
        int lateDelayR;
        int pinnaDelayL;
        int pinnaDelayR;

        // Off has already returned, so any other strength takes the Medium branch.
        if (_strength == StageStrength.Subtle)
        {
            // Body hold + presence/air width "lift"
            bassGain = 0.98f;
            midGain = 1.04f;
            airGain = 1.10f;
            apScale = 0.16f;
            pinnaDb = 0.35f;
            airCut = 0.014f;
            pinnaCut = 0.0085f;
            airScatter = 0.28f;
            overflowDepth = 0.12f;
            sideDelay1 = MsToFrames(4.2f);
            sideDelay1R = MsToFrames(4.9f);
            lateDelay = MsToFrames(6.6f);
            lateDelayR = MsToFrames(7.3f);
            pinnaDelayL = MsToFrames(9.1f);
            pinnaDelayR = MsToFrames(8.4f);
        }
        else // Medium
        {
            bassGain = 0.95f;
            midGain = 1.06f;
            airGain = 1.12f;
            apScale = 0.24f;
            pinnaDb = 0.48f;
            airCut = 0.018f;
            pinnaCut = 0.011f;
            airScatter = 0.34f;
            overflowDepth = 0.15f;
            sideDelay1 = MsToFrames(3.9f);
            sideDelay1R = MsToFrames(5.1f);
            lateDelay = MsToFrames(6.2f);
            lateDelayR = MsToFrames(7.5f);
            pinnaDelayL = MsToFrames(8.8f);
            pinnaDelayR = MsToFrames(9.4f);
        }

        // Voicing multiplies each base amount, then the clamps keep every tube model inside fixed
        // ranges.
        bassGain = Math.Clamp(bassGain * v.BassSideScale, 0.85f, 1.08f);
        midGain = Math.Clamp(midGain * v.MidWidthScale, 0.9f, 1.35f);
        airGain = Math.Clamp(airGain * v.AirSideScale, 0.9f, 1.4f);
        apScale = Math.Clamp(apScale * v.ApScale, 0.05f, 0.5f);
        pinnaDb = Math.Clamp(pinnaDb * v.PinnaScale, 0.1f, 1.0f);
        airCut = Math.Clamp(airCut * v.AirScale, 0.004f, 0.04f);
        pinnaCut = Math.Clamp(pinnaCut * v.AirScale, 0.003f, 0.028f);
        var airScatter2 = Math.Clamp(airScatter * (0.85f + 0.15f * v.SeRomance), 0.15f, 0.5f);

        var warm = _valveWarm;
        // SE warm adds liquid: push AP/pinna forward slightly (romance only)
        var romance = v.SeRomance;
        // The warmth additions to airGain and pinnaDb come after their clamps, so they are not
        // bounded by them; apScale is re-clamped.
        apScale = Math.Clamp(apScale + warm * 0.08f * romance, 0f, 0.5f);
        airGain = airGain + warm * 0.03f * romance;
        pinnaDb = pinnaDb + warm * 0.12f * romance;

        // Dry drive mismatch
        var mismatch = v.MismatchScale * (1f + warm * 0.45f * romance);
        // With mismatch 1 and no warmth, dL = 1.012 and dR = 0.988, roughly ±0.1 dB.
        float dL = 1f + (_driveL - 1f) * mismatch + warm * 0.006f * romance;
        float dR = 1f + (_driveR - 1f) * mismatch - warm * 0.006f * romance;

        // For pinnaDb 0.48, the lift is about 1.057 and the cut about 0.946.
        var pinnaLift = AudioMath.DbToLinF(pinnaDb);
        var pinnaMul = AudioMath.DbToLinF(-pinnaDb);
        var pinnaLin = pinnaCut * 0.55f;

        // Integer division drops any trailing partial frame.
        var frames = interleaved.Length / _channels;
        for (int n = 0; n < frames; n++)
        {
            var iL = n * _channels;
            var iR = iL + 1;
            var xL = interleaved[iL];
            var xR = interleaved[iR];

            // level envelope (fast attack, slow release)
            _env += (MathF.Max(MathF.Abs(xL), MathF.Abs(xR)) > _env ? 0.12f : 0.008f) * (MathF.Max(MathF.Abs(xL), MathF.Abs(xR)) - _env);
            _env = AudioMath.FlushDenormal(_env);

            // The envelope follows the louder channel, rising with coefficient 0.12 and falling
            // with 0.008. Worked Medium example at env 0.32: bell = 1, fade = (0.32 − 0.22) / 0.45
            // ≈ 0.22, so the side multiplier = 1 + 0.15 · 0.78 ≈ 1.117. Above env 0.67 the fade
            // reaches 1 and the multiplier is 1.
            var bell = SoftBell(_env, 0.32f, 0.28f);
            // soft side overflow around moderate levels, fading out when loud
            var sum = 1f + overflowDepth * bell * (1f - Math.Clamp((_env - 0.22f) / 0.45f, 0f, 1f));

            // The current frame is stored before the taps are read. Every tap is at least one
            // frame back, so no tap reads the sample just written.
            var w = _write;
            var w2 = w * 2;
            _delay[w2] = xL;
            _delay[w2 + 1] = xR;

            // Each side sums three of its own taps plus one cross-fed tap from the opposite
            // channel, weighted by airScatter2.
            float delayedL = ReadDelay(w, sideDelay1, 0) * airCut +
                             ReadDelay(w, lateDelay, 0) * pinnaCut +
                             ReadDelay(w, pinnaDelayL, 0) * pinnaLin +
                             ReadDelay(w, sideDelay1R, 1) * (airCut * airScatter2);

            float delayedR = ReadDelay(w, sideDelay1R, 1) * airCut +
                             ReadDelay(w, lateDelayR, 1) * pinnaCut +
                             ReadDelay(w, pinnaDelayR, 1) * pinnaLin +
                             ReadDelay(w, sideDelay1, 0) * (airCut * airScatter2);

            // side-band air damping on delayed branch (cheap psychoacoustic blur)
            _airLpZL = AudioMath.FlushDenormal(_airLpZL + _airLpA * (delayedL - _airLpZL));
            // Only the tap sum is low-passed at 3.4 kHz; the dry signal added below is unfiltered.
            _airLpZR = AudioMath.FlushDenormal(_airLpZR + _airLpA * (delayedR - _airLpZR));
            delayedL = _airLpZL;
            delayedR = _airLpZR;

            // The write index advances only after all eight reads of this frame.
            _write = w + 1;
            if (_write >= _delayFrames) _write = 0;

            var mixedL = xL + delayedL;
            var mixedR = xR + delayedR;

            // Fractional ITD on the right channel
            mixedR = FracDelayR(mixedR);

            var chromL = AllPass(ref _apZL, mixedL);
            var chromR = AllPass(ref _apZR, mixedR);
            mixedL = mixedL * (1f - apScale) + chromL * apScale;
            // Left moves toward the all-pass output by apScale · (A − x) and right moves away from
            // it by the same amount, mirroring the colouring.
            mixedR = mixedR * (1f - apScale) + (2 * mixedR - chromR) * apScale;

            // drive mismatch
            mixedL *= dL;
            mixedR *= dR;

            // pinna: opposite high-shelf tilt per side
            var loL = _pinnaZL = AudioMath.FlushDenormal(_pinnaZL + _pinnaA * (mixedL - _pinnaZL));
            var loR = _pinnaZR = AudioMath.FlushDenormal(_pinnaZR + _pinnaA * (mixedR - _pinnaZR));
            mixedL = loL + (mixedL - loL) * pinnaLift;
            mixedR = loR + (mixedR - loR) * pinnaMul;

            // mono-safe widening: mid unchanged, 3-band side gain
            float mid = 0.5f * (mixedL + mixedR);
            float sd = 0.5f * (mixedL - mixedR);

            // Low|rest crossover
            _sideLowZ = AudioMath.FlushDenormal(_sideLowZ + _lpLowA * (sd - _sideLowZ));
            float sdLow = _sideLowZ;
            float above = sd - sdLow;

            // mid/treble split of the rest
            _sideMidZ = AudioMath.FlushDenormal(_sideMidZ + _lpMidA * (above - _sideMidZ));
            float sdMid = _sideMidZ;
            float sdHi = above - sdMid;

            sd = (sdLow * bassGain + sdMid * midGain + sdHi * airGain) * sum;

            var eL = mid + sd;
            var eR = mid - sd;

            interleaved[iL] = AudioMath.FlushDenormal(eL);
            interleaved[iR] = AudioMath.FlushDenormal(eR);
        }
    }

    /// <summary>
    /// Medium uses 0.38 ms and every other strength 0.22 ms. The voicing scale is clamped to
    /// 0.7–1.35 before it is applied.
    /// </summary>
    private void ApplyStrengthGeometry(StageStrength s)
    {
        _itdBaseMs = s == StageStrength.Medium ? 0.38f : 0.22f;
        var ms = _itdBaseMs * Math.Clamp(_voicing.ItdScale, 0.7f, 1.35f);
        SetItdMs(ms);
    }

    private void SetItdMs(float ms)
    {
        // For example, 0.38 ms at 48 kHz gives t = 18.24, so 18 whole frames and a fraction of
        // 0.24.
        var t = _sampleRate * (ms / 1000f);
        _itdWhole = Math.Clamp((int)MathF.Floor(t), 0, 32);
        _itdFrac = Math.Clamp(t - _itdWhole, 0f, 0.999f);
        _itdRingPos = 0;
        // The ring is fixed at 34 entries because the whole-frame part is clamped to 32.
        if (_itdRing is null || _itdRing.Length != 34) _itdRing = new float[34];
        Array.Clear(_itdRing, 0, _itdRing.Length);
    }

    /// <summary>Fractional Haas delay on the right channel (no integer stair-step comb).</summary>
    private float FracDelayR(float x)
    {
        // The new sample is written first. The output then interpolates between the samples whole
        // + 2 and whole + 1 frames back, with the nearer one weighted by _itdFrac.
        var ring = _itdRing;
        var n = ring.Length;
        ring[_itdRingPos] = x;
        var wThis = _itdWhole;
        var wPrev = wThis + 1;
        var iThis = _itdRingPos - wPrev;
        if (iThis < 0) iThis += n;
        var iPrev = iThis - 1;
        if (iPrev < 0) iPrev += n;
        var y = ring[iPrev] + _itdFrac * (ring[iThis] - ring[iPrev]);
        _itdRingPos++;
        if (_itdRingPos >= n) _itdRingPos = 0;
        return y;
    }

    /// <summary>First-order all-pass section.</summary>
    private float AllPass(ref float z, float x)
    {
        // First-order all-pass section: y = c·x + z and z = x − c·y. At 48 kHz with 2.5 kHz,
        // tan(π·2500/48000) ≈ 0.165, so c ≈ −0.717.
        var c = _apA;
        var y = c * x + z;
        z = AudioMath.FlushDenormal(x - c * y);
        return AudioMath.FlushDenormal(y);
    }

    /// <summary>
    /// Keeps taps between 1 and _delayFrames − 2, so ReadDelay needs at most one wrap and never
    /// lands on the current write slot.
    /// </summary>
    private int MsToFrames(float ms) =>
        Math.Clamp((int)MathF.Round(_sampleRate * (ms / 1000f)), 1, Math.Max(1, _delayFrames - 2));

    private float ReadDelay(int write, int framesBack, int ch)
    {
        // The loop adds the buffer length until the index is non-negative.
        var idx = write - framesBack;
        while (idx < 0) idx += _delayFrames;
        return _delay[idx * 2 + ch];
    }

    private void ClearState()
    {
        // Zeroes every filter state, the envelope, the delay line and the ITD ring, and rewinds
        // both write positions. Coefficients and geometry are kept.
        _sideLowZ = _sideMidZ = 0f;
        _apZL = _apZR = 0f;
        _pinnaZL = _pinnaZR = 0f;
        _airLpZL = _airLpZR = 0f;
        _env = 0f;
        if (_delay.Length > 0) Array.Clear(_delay, 0, _delay.Length);
        _write = 0;
        if (_itdRing is not null) Array.Clear(_itdRing, 0, _itdRing.Length);
        _itdRingPos = 0;
    }

    private static float SoftBell(float x, float centre, float width)
    {
        // Gaussian bump: 1 at the centre, exp(−1) ≈ 0.37 one width away. The width is floored at
        // 0.05 so the division stays bounded.
        var d = (x - centre) / Math.Max(0.05f, width);
        return MathF.Exp(-d * d);
    }

    private static float OnePoleAlpha(int sampleRate, float hz)
    {
        // The cutoff is clamped to 20 Hz – 0.45·fs. For 280 Hz at 48 kHz, w ≈ 0.0367 and alpha = 1
        // − e^−w ≈ 0.036.
        double w = 2 * Math.PI * Math.Clamp((double)hz, 20, sampleRate * 0.45) / sampleRate;
        return (float)Math.Clamp(1 - Math.Exp(-w), 1e-4, 0.999);
    }

    private static float AllPassCoeff(int sampleRate, float hz)
    {
        // The frequency is clamped to 100 Hz – 0.4·fs, and the coefficient (tan − 1)/(tan + 1) is
        // limited to ±0.99 to keep the section stable.
        double w = Math.PI * Math.Clamp((double)hz, 100, sampleRate * 0.4) / sampleRate;
        double t = Math.Tan(w);
        return (float)Math.Clamp((t - 1) / (t + 1), -0.99, 0.99);
    }
}
