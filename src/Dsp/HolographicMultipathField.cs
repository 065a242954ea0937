/*
 * Adds a few short, filtered echoes to the left and right channels of interleaved audio.
 * SyncFromStage, SetTubeVoicing and the Distance setter pick the strength and voicing, and
 * RebuildTaps turns them into four delay pairs and gains. Configure sizes a shared delay ring for
 * the sample rate. Process then works frame by frame: it writes the dry pair into the ring, uses
 * two envelopes to steer a smoothed wet level, sums the taps with cross-feed, filters the echo and
 * adds it through a soft cap. Only channels 0 and 1 of each frame change.
 */
using System;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Holographic Multipath Field: subtle prepended early echoes with “far-wall” distance and stage-driven air.
/// Normal State–safe defaults; Standard+ strengthens overlap.
/// </summary>
public sealed class HolographicMultipathField
{
    private bool _enabled;
    private int _rate = 44100;
    private int _ch = 2;
    private HmfDistance _distance = HmfDistance.Mid;
    private StageTubeVoicing _voicing = StageTubeVoicing.Neutral;
    private float _strength = 0.55f;

    // Interleaved L/R delay ring shared by all tap pairs.
    private float[] _delay = Array.Empty<float>();
    private int _delayFrames;
    /// <summary>
    /// Next frame slot to write; after WriteDelay it points one past the newest sample.
    /// </summary>
    private int _write;

    private readonly int[] _tapL = new int[TapCount];
    private readonly int[] _tapR = new int[TapCount];
    private readonly float[] _gain = new float[TapCount];

    /// <summary>
    /// Fast and slow envelopes of the louder dry channel, plus the smoothed wet level, carried
    /// across Process calls; Reset zeroes them.
    /// </summary>
    private float _envFast;
    private float _envSlow;
    private float _wetSmooth;
    private float _valveWarm;

    private BiquadCoeffs _airLp;
    private BiquadState _airL, _airR;
    private BiquadCoeffs _bassHp;
    private BiquadState _hpL, _hpR;

    private const int TapCount = 4;
    private const int MaxDelayMs = 16;

    public string ReportLabel { get; private set; } = "HMF · off";

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public HmfDistance Distance
    {
        get => _distance;
        set
        {
            if (_distance == value) return;
            _distance = value;
            RebuildTaps();
        }
    }

    public float Strength { get => _strength; set => _strength = Math.Clamp(value, 0f, 1f); }
    public float ValveWarm { get => _valveWarm; set => _valveWarm = Math.Clamp(value, 0f, 1f); }

    /// <summary>
    /// False below about 2% strength or with mono audio, and then Process returns without touching
    /// the buffer.
    /// </summary>
    public bool IsActive => _enabled && _strength > 0.02f && _ch >= 2;

    public void SetTubeVoicing(StageTubeVoicing voicing)
    {
        _voicing = voicing;
        RebuildTaps();
    }

    public void SyncFromStage(StageStrength stage, StageTubeVoicing voicing, float valveWarm)
    {
        _voicing = voicing;
        _valveWarm = Math.Clamp(valveWarm, 0f, 1f);
        // Off returns before RebuildTaps, so the taps keep their last layout.
        if (stage == StageStrength.Off)
        {
            _enabled = false;
            _strength = 0f;
            ReportLabel = "HMF · off";
            return;
        }

        _enabled = true;
        // Subtle sits closer to Normal State so HMF is audible on single-ended Stage I.
        _strength = stage == StageStrength.Subtle ? 0.42f : 0.72f;
        RebuildTaps();
        ReportLabel = $"HMF · {_distance} · wet {_strength:0%} · air {_voicing.AirScale:0.00}";
    }

    public void Configure(int sampleRate, int channels)
    {
        // Inputs are clamped first, and nothing is reallocated when the settings are unchanged and
        // a ring already exists.
        sampleRate = Math.Clamp(sampleRate, 8000, 384000);
        channels = Math.Clamp(channels, 1, 8);
        if (_rate == sampleRate && _ch == channels && _delay.Length != 0)
            return;
        _rate = sampleRate;
        _ch = channels;
        // The ring holds 16 ms plus 16 spare frames, at least 64, with two floats per frame: at
        // 48000 Hz that is 768 + 16 = 784 frames.
        _delayFrames = Math.Max(64, (int)(_rate * (MaxDelayMs / 1000.0)) + MaxDelayMs);
        _delay = new float[_delayFrames * 2];
        _write = 0;
        _airLp = BiquadDesign.LowPass(_rate, 4200, 0.707);
        _bassHp = BiquadDesign.HighPass1(_rate, 180.0);
        _airL = default;
        _airR = default;
        _hpL = default;
        _hpR = default;
        Array.Clear(_delay, 0, _delay.Length);
        // Taps depend on _rate and _delayFrames, so they are rebuilt after both are set; before
        // any Configure, _delayFrames is zero and every tap clamps to 1 frame.
        RebuildTaps();
    }

    public void Reset()
    {
        if (_delay.Length != 0)
            Array.Clear(_delay, 0, _delay.Length);
        _write = 0;
        _envFast = _envSlow = 0f;
        _wetSmooth = 0f;
        _airL.Reset();
        _airR.Reset();
        _hpL.Reset();
        _hpR.Reset();
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty || _ch < 2)
            return;
        if (_delay.Length == 0) Configure(_rate, _ch);

        int frames = interleaved.Length / _ch;
        StageTubeVoicing voice = _voicing;

        // Defaults stay Normal-State thin but audible; Standard stage adds overlap.
        float wet = _strength * (0.42f + 0.32f * Math.Clamp(voice.AirScale, 0.5f, 1.4f));
        wet *= 1f + _valveWarm * 0.08f * voice.SeRomance;
        wet = Math.Clamp(wet, 0f, 0.55f);

        float baseWet = wet;

        float distScale = _distance switch
        {
            HmfDistance.Near => 0.70f,
            HmfDistance.Hall => 1.05f,
            _ => 1.00f
        };
        // Distance scaling comes after the 0.55 clamp, so Hall can lift the level a little above
        // it (0.55 × 1.05 ≈ 0.58).
        wet = baseWet * distScale;

        for (int i = 0; i < frames; i++)
        {
            int b = i * _ch;
            float l0 = interleaved[b];
            float r0 = interleaved[b + 1];
            float dryMag = MathF.Max(MathF.Abs(l0), MathF.Abs(r0));

            // The fast envelope closes 18% of the gap per frame when rising and 4% when falling;
            // the slow one moves 1.2% either way.
            _envFast += (dryMag > _envFast ? (dryMag - _envFast) * 0.18f : (dryMag - _envFast) * 0.04f);
            _envSlow += (dryMag - _envSlow) * 0.012f;
            // True while the fast envelope sits under 90% of the slow one, as after a burst
            // decays; the target is then cut to 18%.
            bool transient = _envFast < _envSlow * 0.9f;

            // A fast envelope of 0.1 gives ((0.1 − 0.012) / 0.18)² ≈ 0.24; at 0.192 or more the
            // gate is fully open.
            float levelGate = Math.Clamp((_envFast - 0.012f) / 0.18f, 0f, 1f);
            levelGate *= levelGate;
            // Mild ducking when slam/harsh (high fast env) so bad tracks stay intelligible
            float slamDuck = 1f - Math.Clamp((_envFast - 0.35f) / 0.45f, 0f, 0.75f);
            float target = wet * levelGate * slamDuck;
            if (transient) target *= 0.18f;

            // The wet level closes 22% of the gap per frame when rising and 10% when falling,
            // which spreads gate and duck changes over several frames.
            float smooth = target > _wetSmooth ? 0.22f : 0.10f;
            _wetSmooth += (target - _wetSmooth) * smooth;
            float m = _wetSmooth;
            // The dry pair is still written when the wet level is negligible, so the ring holds
            // recent audio when echoes resume.
            if (m < 0.0001f)
            {
                WriteDelay(l0, r0);
                continue;
            }

            // Because the write comes before the reads, a tap of 1 frame returns the sample just
            // written.
            WriteDelay(l0, r0);

            float echoL = 0f, echoR = 0f;
            for (int t = 0; t < TapCount; t++)
            {
                float g = _gain[t];
                echoL += ReadDelay(_tapL[t], 0) * g;
                echoR += ReadDelay(_tapR[t], 1) * g;
                // Light cross-feed for HRTF-like spread
                echoL += ReadDelay(_tapR[t], 1) * g * 0.22f;
                echoR += ReadDelay(_tapL[t], 0) * g * 0.20f;
            }

            // Only the echo is filtered: low-pass at 4200 Hz, then high-pass at 180 Hz.
            echoL = _airL.Process(_airLp, echoL);
            echoR = _airR.Process(_airLp, echoR);
            echoL = _hpL.Process(_bassHp, echoL);
            echoR = _hpR.Process(_bassHp, echoR);

            float addL = SoftCapAdd(echoL * m);
            float addR = SoftCapAdd(echoR * m);

            interleaved[b] = AudioMath.FlushDenormal(l0 + addL);
            interleaved[b + 1] = AudioMath.FlushDenormal(r0 + addR);
        }

        ReportLabel = $"HMF · {_distance} · wet {_wetSmooth:0%} · {_voicing.AirScale:0.00}air";
    }

    private void RebuildTaps()
    {
        if (_rate < 8000) return;
        StageTubeVoicing v = _voicing;
        float baseMs, far2, far3, far4;
        switch (_distance)
        {
            case HmfDistance.Near:
                baseMs = 0.45f; far2 = 1.8f; far3 = 3.6f; far4 = 6.2f;
                break;
            case HmfDistance.Hall:
                baseMs = 1.1f; far2 = 3.4f; far3 = 7.2f; far4 = 11.5f;
                break;
            default:
                baseMs = 0.7f; far2 = 2.5f; far3 = 5.1f; far4 = 8.8f;
                break;
        }

        // itdScale stretches all delays together, and spread (in ms) offsets each right tap from
        // its left one.
        float itdScale = 1f + 0.18f * v.SeRomance + 0.08f * Math.Clamp(v.ItdScale - 1f, -0.3f, 0.5f);
        float spread = 0.08f + 0.14f * v.MismatchScale;

        // Example at 48000 Hz, Mid distance and itdScale 1: the first left tap is 0.7 ms → 33.6 →
        // 34 frames and the last is 8.8 ms → 422 frames, inside a 784-frame ring.
        _tapL[0] = MsToFrames(baseMs * itdScale);
        _tapR[0] = MsToFrames(baseMs * itdScale + spread);
        _tapL[1] = MsToFrames(far2 * itdScale - spread * 0.4f);
        _tapR[1] = MsToFrames(far2 * itdScale + spread * 0.6f);
        _tapL[2] = MsToFrames(far3 * itdScale + spread * 0.3f);
        _tapR[2] = MsToFrames(far3 * itdScale - spread * 0.2f);
        _tapL[3] = MsToFrames(far4 * itdScale);
        _tapR[3] = MsToFrames(far4 * itdScale + spread * 0.5f);

        float airMul = Math.Clamp(v.AirScale, 0.6f, 1.45f);
        // AirScale, clamped to 0.6–1.45, leaves the first gain fixed and scales later taps more
        // strongly.
        _gain[0] = 0.38f;
        _gain[1] = 0.26f * (0.9f + 0.1f * airMul);
        _gain[2] = 0.16f * airMul;
        _gain[3] = 0.10f * airMul;
    }

    /// <summary>
    /// The clamp to 1 .. _delayFrames − 2 keeps every tap inside the ring.
    /// </summary>
    private int MsToFrames(float ms) =>
        Math.Clamp((int)MathF.Round(_rate * ms / 1000f), 1, Math.Max(1, _delayFrames - 2));

    private void WriteDelay(float l, float r)
    {
        int i = _write * 2;
        _delay[i] = l;
        _delay[i + 1] = r;
        _write++;
        if (_write >= _delayFrames) _write = 0;
    }

    private float ReadDelay(int delayFrames, int ch)
    {
        int idx = _write - delayFrames;
        while (idx < 0) idx += _delayFrames;
        return _delay[idx * 2 + ch];
    }

    /// <summary>Soft cap on the added echo — smoothstep shoulder above a small knee, zero hard clipping.</summary>
    private static float SoftCapAdd(float x)
    {
        float ax = MathF.Abs(x);
        const float knee = 0.045f;
        if (ax <= knee) return x;
        // Smooth shoulder — rolls on a curve, never hard-clips
        float sign = MathF.Sign(x);
        float over = Math.Clamp((ax - knee) / 0.0225f, 0f, 1f);
        over = over * over * (3f - 2f * over); // smoothstep shoulder
        // Above the 0.045 knee the output rises smoothly to 0.05175, reached at |x| = 0.0675, and
        // stays there; for example, x = 0.05625 gives over 0.5 and an output of 0.048375.
        return sign * (knee + (0.15f * 0.045f) * over);
    }
}
