/*
 * Decides whether a three-stage polish chain runs on a track, and sets each stage's parameters
 * from a 0-1 strength, the codec family string and the bitrate. The chain runs only when the
 * source is flagged lossy and either the bus is enabled or auto mode is on with a bitrate under a
 * per-codec threshold. Process re-derives the stage settings on every buffer before running
 * de-harsh, then mid/side EQ, then stereo restore in place, so flag and strength changes take
 * effect on the next buffer.
 */
namespace IxvoTo.Core.Dsp;

/// <summary>
/// Lossy polish bundle (dynamic de-harsh + M/S + stereo restore) with per-codec caps.
/// Only engages on lossy sources; can auto-engage at lower bitrates.
/// </summary>
public sealed class LossyMasterBus
{
    private float _strength = 0.8f;
    private string _codec = "";
    private int _bitrateKbps;
    private bool _enabled;
    private bool _auto;
    /// <summary>
    /// Only the SourceIsLossy setter sets this to true; SetTrackQuality and Process can only clear
    /// it.
    /// </summary>
    private bool _sourceIsLossy;

    public LossyDeharsh Deharsh { get; } = new();
    public MidSideEq MidSide { get; } = new();
    public StereoRestore StereoRestore { get; } = new();

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            ApplyStrengthToStages();
        }
    }

    public bool AutoEnable
    {
        get => _auto;
        set => _auto = value;
    }

    public bool SourceIsLossy
    {
        get => _sourceIsLossy;
        set
        {
            if (_sourceIsLossy == value)
                return;
            _sourceIsLossy = value;
            if (!_sourceIsLossy)
            {
                DisarmStagesOnly();
                return;
            }
            ApplyStrengthToStages();
        }
    }

    public float Strength
    {
        get => _strength;
        set
        {
            _strength = Math.Clamp(value, 0f, 1f);
            if (_enabled)
                ApplyStrengthToStages();
        }
    }

    public bool IsActive
    {
        get
        {
            if (!_sourceIsLossy)
                return false;
            bool wantAuto = _auto && ShouldAutoEngage();
            if (!(_enabled || wantAuto))
                return false;
            // Reading IsActive has a side effect: when the bus is enabled but no stage reports
            // active, it re-applies the strength to rearm them.
            if (_enabled && !(Deharsh.IsActive || MidSide.IsActive || StereoRestore.IsActive))
                ApplyStrengthToStages();
            // Returns true whenever the bus is enabled, even if every stage is idle.
            return Deharsh.IsActive || MidSide.IsActive || StereoRestore.IsActive || _enabled;
        }
    }

    public string Label
    {
        get
        {
            if (!_sourceIsLossy)
                return (_enabled || _auto) ? "LOSSY MASTER · ARMED (lossy only)" : "LOSSY MASTER · OFF";
            bool auto = _auto && !_enabled && ShouldAutoEngage();
            if (auto)
                return $"LOSSY MASTER · AUTO ({_strength:0%})";
            return _enabled ? $"LOSSY MASTER · {_strength:0%}" : "LOSSY MASTER · OFF";
        }
    }

    public void SetTrackQuality(int bitrateKbps, string codecFamily)
    {
        _bitrateKbps = bitrateKbps;
        _codec = codecFamily ?? "";
        // A codec family judged lossless turns the lossy flag off and disarms the stages, whatever
        // the bitrate.
        if (IxvoTo.Core.Audio.JalsafenMedia.JalsafenLossyGate.LooksLossless(_codec))
        {
            _sourceIsLossy = false;
            DisarmStagesOnly();
            return;
        }
        if (!_sourceIsLossy)
        {
            DisarmStagesOnly();
            return;
        }
        if (_auto && ShouldAutoEngage() && !_enabled)
            ApplyStrengthToStages();
    }

    /// <summary>
    /// Turns the stages off without touching the bus's own flags, so a later ApplyStrengthToStages
    /// can bring them back.
    /// </summary>
    private void DisarmStagesOnly()
    {
        Deharsh.Enabled = false;
        MidSide.Clear();
        StereoRestore.Enabled = false;
    }

    public bool ShouldAutoEngage()
    {
        // A zero or unknown bitrate never auto-engages. For example, Opus at 160 kbps stays off,
        // Vorbis at 160 engages, and any other codec at 256 engages because it is under 288.
        if (_bitrateKbps <= 0)
            return false;
        if (_codec.Contains("opus", StringComparison.OrdinalIgnoreCase))
            return _bitrateKbps < 160;
        if (_codec.Contains("vorbis", StringComparison.OrdinalIgnoreCase))
            return _bitrateKbps < 192;
        return _bitrateKbps < 288;
    }

    private void ApplyStrengthToStages()
    {
        if (!_sourceIsLossy)
        {
            DisarmStagesOnly();
            return;
        }
        bool allowed = _enabled || (_auto && ShouldAutoEngage());
        if (!allowed)
        {
            DisarmStagesOnly();
            return;
        }
        float t = _strength;
        bool isOpus = _codec.Contains("opus", StringComparison.OrdinalIgnoreCase);
        bool isVorbis = _codec.Contains("vorbis", StringComparison.OrdinalIgnoreCase);
        bool veryLow = _bitrateKbps > 0 && _bitrateKbps < 160;
        bool low = _bitrateKbps > 0 && _bitrateKbps < 256;

        // Per-codec multipliers: Opus/CBR harsh risers need more de-harsh than calm Vorbis.
        float codecGain = isOpus ? 1.05f : isVorbis ? 0.95f : veryLow ? 0.92f : low ? 0.85f : 0.78f;
        // For every codec except Opus, the side and stereo caps follow the bitrate tiers, so
        // Vorbis falls through to them; the presence cap ignores the codec entirely.
        float sideCap = isOpus ? 0.80f : veryLow ? 1.22f : low ? 1.10f : 1.00f;
        float stereoCap = isOpus ? 0.75f : veryLow ? 1.28f : low ? 1.12f : 1.00f;
        float presenceCap = veryLow ? 1.20f : low ? 1.10f : 0.95f;

        Deharsh.Enabled = true;
        // Example: strength 0.8 on Opus gives 0.22 + 0.48 × 0.8 × 1.05 ≈ 0.62; the 0.22 floor
        // keeps de-harsh on at any strength.
        Deharsh.Amount = Math.Clamp(0.22f + 0.48f * t * codecGain, 0f, 1f);

        // The preset enables the EQ and sets its values, then Set overrides those values, and
        // Enabled is finally set from the strength.
        MidSide.ApplyLossyRestorePreset();
        // Example: strength 0.8 on a non-Opus stream at 128 kbps (veryLow, sideCap 1.22) gives a
        // side air shelf of 1.25 × 0.8 × 1.22 ≈ 1.22 dB.
        MidSide.Set(
            midLowDb: 0.65f * t,
            midPresenceDb: 0.48f * t * presenceCap,
            sideAirDb: 1.25f * t * sideCap,
            sideWidthDb: 0.92f * t * sideCap);
        MidSide.Enabled = t > 0.05f;

        StereoRestore.Enabled = t > 0.05f;
        StereoRestore.Strength = Math.Clamp(0.28f + 0.55f * t * stereoCap, 0f, 1f);
    }

    public void Configure(int sampleRate, int channels)
    {
        Deharsh.Configure(sampleRate, channels);
        MidSide.Configure(sampleRate, channels);
        StereoRestore.Configure(sampleRate, channels);
    }

    public void Process(Span<float> interleaved)
    {
        if (!_sourceIsLossy || !IsActive || interleaved.IsEmpty)
            return;
        // The codec is re-checked on every buffer before any audio is touched.
        if (IxvoTo.Core.Audio.JalsafenMedia.JalsafenLossyGate.LooksLossless(_codec))
        {
            _sourceIsLossy = false;
            DisarmStagesOnly();
            return;
        }
        ApplyStrengthToStages();
        if (!IsActive)
            return;

        Deharsh.Process(interleaved);
        MidSide.Process(interleaved);
        StereoRestore.Process(interleaved);
    }
}
