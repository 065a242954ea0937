namespace IxvoTo.Core.Dsp;

/// <summary>
/// Output protection at <c>-1&nbsp;dBTP</c> by default.
///
/// Architecture:
/// <list type="number">
///   <item><b>Inter-sample detection</b> — estimated peak uses per-channel zero-stuffed
///     oversampling through a biquad low-pass (4× below 88.2&nbsp;kHz, 2× below
///     176.4&nbsp;kHz), catching peaks between samples.</item>
///   <item><b>Two-stage gain computation</b> — at or above the ceiling the gain is
///     clamped onto the ceiling; in the knee region (starting 2&nbsp;dB below the ceiling)
///     a quadratic ease blends from unity gain.</item>
///   <item><b>Gain smoothing</b> — reduction is applied with asymmetric attack/release
///     (0.3&nbsp;ms / 80&nbsp;ms).</item>
///   <item><b>No oversampling</b> at 176.4&nbsp;kHz and above, or in light mode.</item>
/// </list>
/// </summary>
public sealed class TruePeakSoftCeiling
{
    // Soft-knee: knee start is 2 dB below ceiling.
    public const double DefaultCeilingDbTp = -1.0;

    private bool _enabled;
    private bool _lightMode;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool IsActive => _enabled;

    public void SetCeilingDbTp(double dbTp)
    {
        dbTp = Math.Clamp(dbTp, -6.0, 0.0);
        // The ceiling is clamped to -6..0 dBTP, and the knee always sits 2 dB lower, e.g. -1 dBTP
        // gives ≈0.891 with the knee at ≈0.708.
        _ceilingLin = Math.Max(1e-4f, AudioMath.DbToLinF(dbTp));
        _kneeStartLin = Math.Max(1e-4f, AudioMath.DbToLinF(dbTp - 2.0));
    }

    /// <summary>
    /// Force 1× peak detection (no oversampling) at any sample rate.
    /// </summary>
    public void ForceLightMode(bool light)
    {
        if (_lightMode == light) return;
        _lightMode = light;
        // An empty state array makes Process see a desync and call Configure, which then picks the
        // new oversampling factor.
        _osState = Array.Empty<BiquadState>(); // force Configure() on next Process
    }

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        int desiredFactor = ResolveOsFactor(sampleRate);
        // Skipping a rebuild here keeps the filter state and the gain envelope, so calling this
        // per buffer does not reset the filter.
        if (_sampleRate == sampleRate && _channels == channels && _osState.Length == channels && _osFactor == desiredFactor) return;

        _sampleRate = sampleRate;
        _channels = channels;
        _osFactor = desiredFactor;
        int oversampledRate = _sampleRate * _osFactor;
        // Anti-alias LP at 45% of original sample rate
        _osLp = _osFactor > 1
            ? BiquadDesign.LowPass(oversampledRate, _sampleRate * 0.45, 0.707)
            : BiquadCoeffs.Identity;
        _osState = new BiquadState[_channels];
        // Attack 0.3 ms, release 80 ms
        _attackCoef = ExpCoef(0.0003, _sampleRate);
        _releaseCoef = ExpCoef(0.080, _sampleRate);
    }

    /// <summary>
    /// Oversampling factor: 4× below 88.2&nbsp;kHz, 2× below 176.4&nbsp;kHz, otherwise 1×.
    /// Light mode forces 1× at any rate.
    /// </summary>
    private int ResolveOsFactor(int sampleRate)
    {
        if (_lightMode) return 1;
        if (sampleRate >= 176_400) return 1;
        if (sampleRate >= 88_200)  return 2;
        return 4;
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty) return;
        if (_osState.Length < _channels || _channels < 1)
            Configure(_sampleRate > 0 ? _sampleRate : 44100, Math.Max(1, _channels));
        int frames = interleaved.Length / Math.Max(1, _channels);
        if (frames <= 0) return;

        float ceiling = _ceilingLin;
        float kneeStart = _kneeStartLin;
        int ch = _channels;
        // The channel count used for detection is capped at the state array length, while Step 4
        // still applies gain to every channel.
        if (ch > _osState.Length) ch = _osState.Length;

        for (int f = 0; f < frames; f++)
        {
            // Step 1: estimate inter-sample peak via oversampling matched to OS_FACTOR.
            float peak = 0f;
            for (int c = 0; c < ch; c++)
            {
                float s0 = interleaved[f * _channels + c];
                peak = Math.Max(peak, MathF.Abs(s0));
                if (_osFactor > 1 && c < _osState.Length) // guard against state array desync
                {
                    // Zero-stuffing lowers the mean level by the oversampling factor, so the real
                    // sample is multiplied by _osFactor to keep unity passband gain.
                    float up0 = _osState[c].Process(in _osLp, s0 * _osFactor);
                    peak = Math.Max(peak, MathF.Abs(up0));
                    for (int k = 1; k < _osFactor; k++)
                    {
                        float zero = _osState[c].Process(in _osLp, 0f);
                        peak = Math.Max(peak, MathF.Abs(zero));
                    }
                }
            }

            // Step 2: compute target gain using the soft knee.
            float gain = 1f;
            if (peak > kneeStart)
            {
                if (peak >= ceiling)
                {
                    // At or above the ceiling the gain maps the detected peak exactly onto the
                    // ceiling, e.g. a peak of 1.2 with a ceiling of 0.891 gives ≈0.743.
                    gain = ceiling / Math.Max(peak, 1e-12f);
                }
                else
                {
                    // Quadratic easing from unity gain in the knee region
                    float t = (peak - kneeStart) / Math.Max(1e-12f, ceiling - kneeStart);
                    // With squared t the knee starts with zero slope, so gain reduction eases in
                    // without a step.
                    t *= t;
                    float limitedGain = ceiling / Math.Max(peak, 1e-12f);
                    gain = 1f + t * (limitedGain - 1f);
                }
            }

            // Step 3: asymmetric gain smoothing → fast attack (0.3 ms) releases slowly (80 ms).
            if (gain < _env)
                _env += _attackCoef * (gain - _env);
            else
                _env += _releaseCoef * (gain - _env);
            // The floor of 0.05 limits reduction to about -26 dB even on extreme detected peaks.
            _env = AudioMath.FlushDenormal(Math.Clamp(_env, 0.05f, 1f));

            // Step 4: apply gain to interleaved buffer.
            for (int c = 0; c < _channels; c++)
            {
                int i = f * _channels + c;
                if (i >= interleaved.Length) break; // safety against short/desynced buffers
                interleaved[i] = AudioMath.FlushDenormal(interleaved[i] * _env);
            }
        }
    }

    private static float ExpCoef(double timeSec, int sampleRate) =>
        timeSec <= 0 ? 1f : (float)(1.0 - Math.Exp(-1.0 / (timeSec * sampleRate)));

    // Configuration
    private int _sampleRate = 44_100;
    private int _channels = 2;
    private int _osFactor = 4;
    private float _ceilingLin = AudioMath.DbToLinF(DefaultCeilingDbTp);
    private float _kneeStartLin = AudioMath.DbToLinF(DefaultCeilingDbTp - 2.0);
    private BiquadCoeffs _osLp = BiquadCoeffs.Identity;
    private BiquadState[] _osState = Array.Empty<BiquadState>();
    private float _env = 1f;
    private float _attackCoef = 0.1f;
    private float _releaseCoef = 0.01f;
}
