namespace IxvoTo.Core.Dsp;

using System;

/// <summary>
/// Pre-final mono-source restoration: when the source or decode path produces
/// mono or near-mono "fake" stereo, mild side reinsertion restores width without
/// duplicating the main StereoImage (balance + base width live there).
///
/// Engages only when channel correlation is very high (0.92–1.00) and the side/mid ratio
/// signals a near-mono source.
/// </summary>
public sealed class StereoRestore
{
    private int _channels = 2;
    private bool _enabled;
    private float _strength = 0.35f;
    // Short-time tracking so we do not chase a single sample.
    private float _corrEma = 1f;
    private float _sideEma;
    private float _midEma;

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public float Strength { get => _strength; set => _strength = Math.Clamp(value, 0f, 1f); }
    public bool IsActive => _enabled && _channels >= 2 && _strength > 0.02f;

    public void Configure(int sampleRate, int channels) => _channels = Math.Max(1, channels);

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.Length < 2) return;
        var frames = interleaved.Length / _channels;

        // The correlation and energies are measured over the whole block before anything is
        // written.
        double dot = 0, lg = 0, rg = 0, midE = 0, sideE = 0;
        for (int n = 0; n < frames; n++)
        {
            int o = n * _channels;
            float l = interleaved[o];
            float rr = interleaved[o + 1];
            dot += l * rr; lg += l * l; rg += rr * rr;
            float mid = 0.5f * (l + rr);
            float side = 0.5f * (l - rr);
            midE += mid * mid;
            sideE += side * side;
        }

        // The floor stops an all-silent block dividing by zero; silence then gives a correlation
        // of 0.
        var denom = Math.Sqrt(Math.Max(1e-18, lg * rg));
        var corr = denom > 0 ? (float)(dot / denom) : 1f;
        corr = Math.Clamp(corr, -1f, 1f);

        // smooth toward current block
        const float a = 0.08f;
        // Each block moves the average 8% of the way, so several blocks are needed before the gate
        // opens.
        _corrEma = _corrEma + (corr - _corrEma) * a;
        var sideRms = MathF.Sqrt((float)(sideE / Math.Max(1, frames)));
        var midRms = MathF.Sqrt((float)(midE / Math.Max(1, frames)));
        _sideEma = _sideEma + (sideRms - _sideEma) * a;
        _midEma = _midEma + (midRms - _midEma) * a;

        // Engage: near-mono correlation (0.92..1) and side energy well below mid.
        var corrGate = Math.Clamp((_corrEma - 0.92f) / 0.08f, 0f, 1f);
        var sideToMid = _midEma > 1e-6f ? _sideEma / _midEma : 0f;
        // A side/mid ratio of 0 gives full engagement, and the gate closes at 0.18.
        var monoGate = Math.Clamp((0.18f - sideToMid) / 0.18f, 0f, 1f);

        var engage = corrGate * monoGate * _strength;
        if (engage < 0.02f) return;

        // Reinsert a little side (not full restore) — up to 33% extra side.
        var extraSide = 1f + engage * 0.33f;
        for (int n = 0; n < frames; n++)
        {
            int o = n * _channels;
            var l = interleaved[o];
            var r = interleaved[o + 1];
            var mid = 0.5f * (l + r);
            var side = 0.5f * (l - r) * extraSide;
            interleaved[o] = AudioMath.FlushDenormal(mid + side);
            interleaved[o + 1] = AudioMath.FlushDenormal(mid - side);
        }
    }
}
