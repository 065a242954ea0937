namespace IxvoTo.Core.Dsp;

/// <summary>
/// Smooth gain envelope based on a half-cosine ramp. A few milliseconds of ramping on every
/// change removes the zipper-click artifacts of digital volume controls, and a short fade to
/// zero gives a tiny dip instead of a hard cut.
/// </summary>
public sealed class RampedGain
{
    private int _sampleRate = 44100;
    private float _gain = 1f;
    private float _target = 1f;

    // Half-cosine ramp between _rampFrom and _target over _rampSamples frames.
    private int _rampSamples;
    private int _rampIndex;
    private float _rampFrom = 1f;

    public float CurrentGain => _gain;

    public void Configure(int sampleRate)
    {
        _sampleRate = Math.Max(8000, sampleRate);
    }

    public void SetImmediate(float gain)
    {
        _gain = Math.Clamp(gain, 0f, 1f);
        _target = _gain;
        _rampFrom = _gain;
        _rampSamples = 0;
        _rampIndex = 0;
    }

    public void FadeTo(float target, double milliseconds)
    {
        _target = Math.Clamp(target, 0f, 1f);
        // Ramp length is at least one sample; 5 ms at 44.1 kHz gives 220 samples.
        _rampSamples = Math.Max(1, (int)(_sampleRate * Math.Max(0.001, milliseconds) / 1000.0));
        _rampIndex = 0;
        _rampFrom = _gain;
        if (Math.Abs(_target - _rampFrom) < 1e-8f)
        {
            _gain = _target;
            _rampSamples = 0;
        }
    }

    /// <summary>
    /// One gain step is taken per sample, not per frame, so interleaved channels advance the ramp
    /// at a multiple of the frame rate.
    /// </summary>
    public void Process(Span<float> samples)
    {
        for (int i = 0; i < samples.Length; i++)
            samples[i] *= NextGain();
    }

    public float NextGain()
    {
        if (_rampSamples > 0)
        {
            _rampIndex++;
            float t = Math.Clamp((float)_rampIndex / _rampSamples, 0f, 1f);
            // Half-cosine ease-in-out - zero derivative at both endpoints so no transient
            // bumps into either end of the ramp.
            float eased = 0.5f * (1f - MathF.Cos(MathF.PI * t));
            _gain = _rampFrom + (_target - _rampFrom) * eased;
            // The final step lands exactly on the target, so easing rounding errors never
            // accumulate.
            if (_rampIndex >= _rampSamples)
            {
                _gain = _target;
                _rampSamples = 0;
            }

            _gain = AudioMath.FlushDenormal(_gain);
        }

        return _gain;
    }
}
