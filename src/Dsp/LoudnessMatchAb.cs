namespace IxvoTo.Core.Dsp;

/// <summary>
/// Taste A/B for quality polish: colour stages on/off with RMS level match so A/B is fair.
/// </summary>
public sealed class LoudnessMatchAb
{
    private bool _enabled = true;
    private bool _bypassColour;
    private float _wetRms = 1e-4f;
    private float _dryRms = 1e-4f;
    private float _makeup = 1f;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>When true, the dry reference is played with level-matching makeup.</summary>
    public bool BypassColour
    {
        get => _bypassColour;
        set => _bypassColour = value;
    }

    public bool IsBypassing => _enabled && _bypassColour;

    /// <summary>Makeup applied while colour is bypassed.</summary>
    public float MakeupLin => _makeup;

    public string Label
    {
        get
        {
            if (!_enabled)
                return "A/B off";
            return _bypassColour ? $"A/B DRY (match {_makeup:0.00}×)" : "A/B WET (colour)";
        }
    }

    /// <summary>
    /// Observe coloured (wet) audio for A/B level matching.
    /// </summary>
    public void ObserveWet(ReadOnlySpan<float> interleaved)
    {
        if (interleaved.IsEmpty)
            return;
        float rms = Rms(interleaved);
        // Wet and dry levels are smoothed with a factor of 0.04 per observed buffer; both must be
        // observed for the match to converge.
        _wetRms += (rms - _wetRms) * 0.04f;
        UpdateMakeup();
    }

    public void ObserveDry(ReadOnlySpan<float> interleaved)
    {
        if (interleaved.IsEmpty)
            return;
        float rms = Rms(interleaved);
        _dryRms += (rms - _dryRms) * 0.04f;
        UpdateMakeup();
    }

    public void ApplyMakeup(Span<float> interleaved)
    {
        if (!IsBypassing || interleaved.IsEmpty)
            return;
        float g = _makeup;
        if (MathF.Abs(g - 1f) < 0.0001f)
            return;
        for (int i = 0; i < interleaved.Length; i++)
            interleaved[i] *= g;
    }

    private void UpdateMakeup()
    {
        // When the dry level is near silence, makeup resets to unity instead of producing a huge
        // ratio.
        if (_dryRms < 1e-6f)
        {
            _makeup = 1f;
            return;
        }
        float desired = _wetRms / _dryRms;
        // Makeup is limited to ±12 dB, then approached at 8% per update; wet RMS 0.2 against dry
        // 0.1 heads toward 2×.
        desired = Math.Clamp(desired, 0.25f, 4f);
        _makeup += (desired - _makeup) * 0.08f;
    }

    private static float Rms(ReadOnlySpan<float> x)
    {
        double sum = 0.0;
        for (int i = 0; i < x.Length; i++)
            sum += x[i] * x[i];
        return MathF.Sqrt((float)(sum / Math.Max(1, x.Length)));
    }
}
