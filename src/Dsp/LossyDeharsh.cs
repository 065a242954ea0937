/*
 * For each buffer, measures how much of the signal's RMS lies above a first-order 11.2 kHz
 * high-pass and turns an excess of that ratio into a small high-shelf cut at 10.5 kHz. Both RMS
 * figures and the resulting cut are smoothed once per buffer, so their response time depends on
 * buffer length. The probe filters always see the unshelved input, and the shelf coefficients are
 * rebuilt from the smoothed dB value on every call.
 */
namespace IxvoTo.Core.Dsp;

/// <summary>
/// Dynamic high-shelf cut for harsh AAC/Opus/MP3 tops, driven by the ratio of
/// high-passed energy to full-band energy.
/// </summary>
public sealed class LossyDeharsh
{
    private int _sampleRate = 48000;
    private int _channels = 2;
    private float _amount = 0.48f;
    private bool _enabled;
    private BiquadCoeffs _hpProbe = BiquadCoeffs.Identity;
    private BiquadCoeffs _shelf = BiquadCoeffs.Identity;
    private BiquadState[] _probe = Array.Empty<BiquadState>();
    private BiquadState[] _sh = Array.Empty<BiquadState>();
    private float _harshEma;
    /// <summary>
    /// Starts above zero so the first ratio is finite.
    /// </summary>
    private float _bodyEma = 1e-4f;
    private float _smoothDb;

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

    public bool IsActive => _enabled && _amount > 0.02f;

    public void Configure(int sampleRate, int channels)
    {
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        // A repeat call with the same layout keeps the filter histories and smoothed levels.
        if (_sampleRate == sampleRate && _channels == channels && _probe.Length == channels)
            return;

        _sampleRate = sampleRate;
        _channels = channels;
        _hpProbe = BiquadDesign.HighPass1(sampleRate, 11200.0);
        _probe = new BiquadState[channels];
        _sh = new BiquadState[channels];
        RebuildShelf(0f);
    }

    private void RebuildShelf(float db)
    {
        _shelf = Math.Abs(db) < 0.04f
            ? BiquadCoeffs.Identity
            : BiquadDesign.HighShelf(_sampleRate, 10500.0, db, 0.65);
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty)
            return;

        int channels = _channels;
        int frames = interleaved.Length / channels;
        double harshSum = 0.0;
        double bodySum = 0.0;

        for (int n = 0; n < frames; n++)
        {
            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[n * channels + c];
                bodySum += x * x;
                float hp = _probe[c].Process(in _hpProbe, x);
                harshSum += hp * hp;
            }
        }

        int count = Math.Max(1, frames * channels);
        float harshRms = MathF.Sqrt((float)(harshSum / count));
        float bodyRms = MathF.Sqrt((float)(bodySum / count)) + 1e-6f;

        // Each buffer moves both averages 5% of the way toward the new RMS.
        _harshEma += (harshRms - _harshEma) * 0.05f;
        _bodyEma += (bodyRms - _bodyEma) * 0.05f;

        float harshRatio = _harshEma / _bodyEma;
        // Start cutting above ~0.155 hp/body; full depth near ~0.435.
        float excess = Math.Clamp((harshRatio - 0.155f) / 0.28f, 0f, 1f);
        // Example: a smoothed ratio of 0.3 gives an excess of (0.3 - 0.155) / 0.28 ≈ 0.52; with
        // Amount 0.48 the target is about -0.31 dB, and the deepest cut, at Amount 1, is -1.25 dB.
        float wantDb = -excess * _amount * 1.25f;

        _smoothDb += (wantDb - _smoothDb) * 0.035f;
        RebuildShelf(_smoothDb);
        // When the cut is below 0.05 dB the shelf pass is skipped and the buffer leaves as it came
        // in.
        if (MathF.Abs(_smoothDb) < 0.05f)
            return;

        for (int frame = 0; frame < frames; frame++)
        {
            for (int c = 0; c < channels; c++)
            {
                int i = frame * channels + c;
                interleaved[i] = _sh[c].Process(in _shelf, interleaved[i]);
            }
        }
    }
}
