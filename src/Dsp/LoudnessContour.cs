namespace IxvoTo.Core.Dsp;

/// <summary>
/// Fletcher-Munson loudness compensation ("LOUD CURVE").
///
/// Boosts the bass and the upper-presence/air region slightly when blended toward 1.0,
/// matching how human hearing changes at lower perceived levels (we need more low-end extension
/// and trebles to sound "natural" at low playback volumes). At amount = 0 the filters are
/// exactly identity (IsActive is false), so turning it off introduces zero coloration.
/// </summary>
public sealed class LoudnessContour
{
    // Reference values at amount = 1.0. Changing these is the only product-feel knob.
    private const double BassShelfHz = 105.0;
    private const double BassShelfDbFull = 5.5;

    private const double PresenceHz = 3200.0;
    private const double PresenceDbFull = 1.6;
    private const double PresenceQ = 0.85;

    private const double AirShelfHz = 9000.0;
    private const double AirShelfDbFull = 3.4;

    private const double ShelfSlope = 0.85;

    private int _sampleRate = 44100;
    private int _channels = 2;
    private float _amount = 0.65f;
    private bool _enabled;

    private float _appliedAmount = -1f;

    private BiquadCoeffs _bass = BiquadCoeffs.Identity;
    private BiquadCoeffs _presence = BiquadCoeffs.Identity;
    private BiquadCoeffs _air = BiquadCoeffs.Identity;
    private BiquadState[] _bassState = Array.Empty<BiquadState>();
    private BiquadState[] _presenceState = Array.Empty<BiquadState>();
    private BiquadState[] _airState = Array.Empty<BiquadState>();

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public float Amount
    {
        get => _amount;
        set => _amount = Math.Clamp(value, 0f, 1f);
    }

    public bool IsActive => _enabled && _amount >= 0.01f;

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        // Filter state is reallocated only when rate or channel count changes, so history survives
        // repeated calls.
        if (_sampleRate == sampleRate && _channels == channels && _bassState.Length == channels)
            return;

        _sampleRate = sampleRate;
        _channels = channels;
        _bassState = new BiquadState[channels];
        _presenceState = new BiquadState[channels];
        _airState = new BiquadState[channels];
        _appliedAmount = -1f; // Force a coefficient rebuild on the next process call.
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty)
            return;

        // Coefficients follow the amount so it can slide in real time; the filter state
        // keeps its own history independently.
        EnsureCoeffs(_amount);

        for (int i = 0; i < interleaved.Length; i++)
        {
            // Channel comes from the interleaved index, so the span must hold whole frames for
            // channels to stay aligned.
            int channel = i % _channels;
            float x = interleaved[i];

            // Run 3 cascaded biquads - low shelf first, then presence peak, then high shelf.
            x = _bassState[channel].Process(in _bass, x);
            x = _presenceState[channel].Process(in _presence, x);
            x = _airState[channel].Process(in _air, x);

            // Denormals are flushed after the cascade because three feedback filters can decay
            // into very small values.
            interleaved[i] = AudioMath.FlushDenormal(x);
        }
    }

    private void EnsureCoeffs(float amount)
    {
        // Only rebuild if amount changed meaningfully (>0.5%).
        if (MathF.Abs(amount - _appliedAmount) < 0.005f)
            return;
        _appliedAmount = amount;

        // Smoothstep the amount so the first ~20% of the slider range is gentler.
        double a = amount;
        // Smoothstep: amount 0.2 gives 0.104, 0.5 gives 0.5, 1 gives 1.
        double smoothed = a * a * (3.0 - 2.0 * a);

        _bass = BiquadDesign.LowShelf(_sampleRate, BassShelfHz, BassShelfDbFull * smoothed, ShelfSlope);
        _presence = BiquadDesign.PeakingEq(_sampleRate, PresenceHz, PresenceDbFull * smoothed, PresenceQ);
        _air = BiquadDesign.HighShelf(_sampleRate, AirShelfHz, AirShelfDbFull * smoothed, ShelfSlope);
    }
}
