namespace IxvoTo.Core.Dsp;

/// <summary>
/// Listens only for the peak shape of the *current* buffer and drops output gain
/// by a proportional amount when a transient is detected.
/// <para>No global gain changes — only a smoothed scalar in [0.55, 1] that the caller
/// applies before quantisation, preserving attack while easing signal peaks.</para>
/// </summary>
public sealed class TransientAwareDrive
{
    private int _sampleRate = 48_000;
    private int _channels = 2;
    private bool _enabled = true;
    private float _amount = 0.45f;
    private float _envFast, _envSlow;
    private float _driveScale = 1f;

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public float Amount { get => _amount; set => _amount = Math.Clamp(value, 0f, 1f); }

    /// <summary>Last computed drive scale ∈ [0.55,1].</summary>
    public float DriveScale => _driveScale;

    /// <summary>
    /// A tiny amount counts as off, which also resets the scale to unity.
    /// </summary>
    public bool IsActive => _enabled && _amount > 0.02f;

    public void Configure(int sampleRate, int channels)
    {
        _sampleRate = Math.Max(8000, sampleRate);
        _channels = Math.Max(1, channels);
    }

    /// <summary>
    /// Analyse an interleaved buffer and update
    /// <see cref="DriveScale"/>. Caller must hold this object exclusively.
    /// </summary>
    public void Analyze(ReadOnlySpan<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty)
        {
            // Reset to unity when inactive so a re-configure starts clean
            _driveScale = 1f;
            return;
        }

        // Trailing samples that do not form a whole frame are ignored.
        int frames = interleaved.Length / _channels;
        float peak = 0f;
        double sumSq = 0d;
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < _channels; c++)
            {
                float s = interleaved[i * _channels + c];
                float a = MathF.Abs(s);
                if (a > peak) peak = a;
                sumSq += s * s;
            }

        // RMS to distinguish a dense transient from a quiet pad at the same peak
        float rms = MathF.Sqrt((float)(sumSq / Math.Max(1, frames * _channels)));

        // Attack: 3 ms or under — catches the single fastest impulse
        float atkCoef = 1f - MathF.Exp(-frames / (0.003f * _sampleRate));
        // Release: hold the gap-reduction for ~80 ms — spans a short transient hold
        float relCoef = 1f - MathF.Exp(-frames / (0.080f * _sampleRate));

        if (peak > _envFast) _envFast += (peak - _envFast) * atkCoef;
        else _envFast += (peak - _envFast) * relCoef;

        _envSlow += (peak - _envSlow) * (1f - MathF.Exp(-frames / (0.200f * _sampleRate)));

        // Crest factor: how much the peak stands above the body
        float crest = _envFast - _envSlow * 1.05f;
        float crestNorm = crest > 0f
            ? Math.Clamp(crest / Math.Max(0.0001f, _envSlow + 0.05f), 0f, 1f)
            : 0f;

        // Peak-to-RMS ratio normalised so that a ratio of 8 or more counts as fully impulsive.
        float density = rms > 1e-6f
            ? Math.Clamp(peak / rms / 8f, 0f, 1f)
            : 0f;

        // Combined scale: crest dominates, density adds a floor at mid crest
        float intensity = Math.Max(crestNorm, density * 0.5f) * _amount * 0.45f;  // 0.45 cap
        float target = 1f - intensity;
        // Slow hold so the scale decays into the peak rather than snapping back,
        // avoiding a “pop” at the trough of the transient
        _driveScale += (target - _driveScale) * 0.15f;
        _driveScale = Math.Clamp(_driveScale, 0.55f, 1f);
    }
}
