/*
 * Converts the first two channels of each frame to mid and side, shapes mid with a 140 Hz low
 * shelf and a 2.2 kHz peak, shapes side with a 7.5 kHz high shelf and a flat gain, and then
 * converts back. With all four values near zero it reports inactive and leaves the buffer alone;
 * any channels past the second pass through unchanged.
 */
namespace IxvoTo.Core.Dsp;

public sealed class MidSideEq
{
    private int _channels = 2;
    private int _sampleRate = 48000;
    private bool _enabled;
    private float _midLowDb;
    private float _midPresenceDb;
    private float _sideAirDb;
    private float _sideWidthDb;

    /// <summary>
    /// There is one filter history per path rather than per channel, since only the mid and side
    /// signals are filtered.
    /// </summary>
    private BiquadState _ml;
    private BiquadState _mp;
    private BiquadState _sa;
    private BiquadCoeffs _midLow = BiquadCoeffs.Identity;
    private BiquadCoeffs _midPres = BiquadCoeffs.Identity;
    private BiquadCoeffs _sideAir = BiquadCoeffs.Identity;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool IsActive =>
        _enabled && _channels >= 2 && (MathF.Abs(_midLowDb) > 0.02f
            || MathF.Abs(_midPresenceDb) > 0.02f
            || MathF.Abs(_sideAirDb) > 0.02f
            || MathF.Abs(_sideWidthDb) > 0.02f);

    /// <summary>Gentle mono-safe lossy restore preset.</summary>
    public void ApplyLossyRestorePreset()
    {
        _midLowDb = 0.6f;
        _midPresenceDb = 0.35f;
        _sideAirDb = 1.1f;
        _sideWidthDb = 0.8f;
        _enabled = true;
        Rebuild();
    }

    public void Clear()
    {
        _midLowDb = _midPresenceDb = _sideAirDb = _sideWidthDb = 0f;
        _enabled = false;
        Rebuild();
    }

    public void Set(float midLowDb, float midPresenceDb, float sideAirDb, float sideWidthDb)
    {
        // Each setting is limited to ±4 dB.
        _midLowDb = Math.Clamp(midLowDb, -4f, 4f);
        _midPresenceDb = Math.Clamp(midPresenceDb, -4f, 4f);
        _sideAirDb = Math.Clamp(sideAirDb, -4f, 4f);
        _sideWidthDb = Math.Clamp(sideWidthDb, -4f, 4f);
        Rebuild();
    }

    public void Configure(int sampleRate, int channels)
    {
        _sampleRate = Math.Max(8000, sampleRate);
        _channels = Math.Max(1, channels);
        Rebuild();
    }

    private void Rebuild()
    {
        int sr = _sampleRate;
        _midLow = Math.Abs(_midLowDb) < 0.02f
            ? BiquadCoeffs.Identity
            : BiquadDesign.LowShelf(sr, 140.0, _midLowDb, 0.8);
        _midPres = Math.Abs(_midPresenceDb) < 0.02f
            ? BiquadCoeffs.Identity
            : BiquadDesign.PeakingEq(sr, 2200.0, _midPresenceDb, 0.9);
        _sideAir = Math.Abs(_sideAirDb) < 0.02f
            ? BiquadCoeffs.Identity
            : BiquadDesign.HighShelf(sr, 7500.0, _sideAirDb, 0.75);
        // Every rebuild zeroes the filter histories, so each Set, Clear, preset or Configure call
        // restarts them.
        _ml = _mp = _sa = default;
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.Length < 2)
            return;
        int frames = interleaved.Length / _channels;
        float sideLin = AudioMath.DbToLinF(_sideWidthDb);
        for (int n = 0; n < frames; n++)
        {
            int i = n * _channels;
            float l = interleaved[i], r = interleaved[i + 1];
            // Halving means mid + side and mid - side rebuild l and r exactly. Example with
            // identity filters: l 0.6 and r 0.2 give mid 0.4 and side 0.2; a 0.8 dB width
            // (×1.0965) makes side ≈ 0.219, so l ≈ 0.619 and r ≈ 0.181.
            float mid = 0.5f * (l + r);
            float side = 0.5f * (l - r);

            mid = _ml.Process(in _midLow, mid);
            mid = _mp.Process(in _midPres, mid);
            side = _sa.Process(in _sideAir, side) * sideLin;

            interleaved[i] = AudioMath.FlushDenormal(mid + side);
            interleaved[i + 1] = AudioMath.FlushDenormal(mid - side);
        }
    }
}
