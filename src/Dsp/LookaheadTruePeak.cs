/*
 * Delays interleaved audio through a ring of frames and scales the delayed output by a smoothed
 * gain computed from the newest input frame, so the gain starts falling before a loud frame
 * reaches the output. Each frame's peak is the larger of the raw sample magnitude and the output
 * of a per-channel low-pass biquad, checked against a linear ceiling. Configure must run before
 * Process, because the ring starts empty and Process does nothing until it has a length.
 */
namespace IxvoTo.Core.Dsp;

/// <summary>
/// Small look-ahead dB-TP limiter (4 ms). Disabled by default.
/// </summary>
public sealed class LookaheadTruePeak
{
    public const double DefaultCeilingDbTp = -1.0;
    public const float DefaultLookaheadMs = 4f;

    private int _sampleRate = 48000;
    private int _channels = 2;
    /// <summary>
    /// Ring length in frames; the output lags the input by one frame less than this.
    /// </summary>
    private int _delayFrames = 192;
    private float[] _delay = Array.Empty<float>();
    private int _write;
    private int _filled;
    private float _ceilingLin = AudioMath.DbToLinF(DefaultCeilingDbTp);
    private bool _enabled;
    private float _gr = 1f;
    private float _attackCoef = 0.2f;
    private float _releaseCoef = 0.02f;

    private BiquadCoeffs _osLp = BiquadCoeffs.Identity;
    private BiquadState[] _osState = Array.Empty<BiquadState>();

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool IsActive => _enabled && _delayFrames > 0;

    public void SetCeilingDbTp(double dbTp)
    {
        // The ceiling stays between -6 and 0 dBTP, and the linear floor of 0.0001 keeps the
        // division in Process away from zero.
        dbTp = Math.Clamp(dbTp, -6.0, 0.0);
        _ceilingLin = Math.Max(0.0001f, AudioMath.DbToLinF(dbTp));
    }

    public void Configure(int sampleRate, int channels, float lookaheadMs = DefaultLookaheadMs)
    {
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        lookaheadMs = Math.Clamp(lookaheadMs, 1f, 12f);
        // Example: 44100 Hz at 4 ms gives 176.4, truncated to 176 frames; 32 frames is the minimum
        // at any rate.
        int delay = Math.Max(32, (int)(sampleRate * lookaheadMs * 0.001f));
        // Unchanged settings return early, so the ring contents, filter states and current gain
        // survive a repeated call.
        if (_sampleRate == sampleRate && _channels == channels && _delayFrames == delay && _delay.Length == delay * channels)
            return;

        _sampleRate = sampleRate;
        _channels = channels;
        _delayFrames = delay;
        _delay = new float[delay * channels];
        _write = 0;
        _filled = 0;
        _gr = 1f;
        // One-pole coefficients applied once per frame, with 2.5 ms attack and 70 ms release; at
        // 48 kHz they come to about 0.0083 and 0.0003.
        _attackCoef = 1f - MathF.Exp(-1f / (0.0025f * sampleRate));
        _releaseCoef = 1f - MathF.Exp(-1f / (0.070f * sampleRate));
        _osLp = BiquadDesign.LowPass(sampleRate * 2, sampleRate * 0.45, 0.707);
        _osState = new BiquadState[channels];
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.IsEmpty || _delay.Length == 0)
            return;

        int channels = _channels;
        // A trailing partial frame is left untouched, and the span's layout must match the
        // configured channel count.
        int frames = interleaved.Length / channels;
        if (frames <= 0)
            return;

        float ceiling = _ceilingLin;
        int nd = _delayFrames;

        for (int n = 0; n < frames; n++)
        {
            int bw = _write * channels;
            float peak = 0f;

            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[n * channels + c];
                _delay[bw + c] = x;
                peak = Math.Max(peak, MathF.Abs(x));

                float y2 = _osState[c].Process(in _osLp, x);
                peak = Math.Max(peak, MathF.Abs(y2));
            }

            // This is the gain that brings this frame's peak down to the ceiling, or 1 when the
            // peak is already below it.
            float desired = peak > ceiling ? ceiling / peak : 1f;
            if (desired < _gr)
                _gr += (desired - _gr) * _attackCoef;
            else
                _gr += (desired - _gr) * _releaseCoef;

            // Gain stays within 0.05 to 1, so the stage only attenuates, and never by more than
            // about 26 dB.
            if (_gr > 1f)
                _gr = 1f;
            if (_gr < 0.05f)
                _gr = 0.05f;

            // This works out to (_write + 1) mod nd, the oldest slot, which was written nd - 1
            // frames ago and is overwritten on the next frame.
            int read = _write - nd + 1;
            while (read < 0)
                read += nd;
            int br = read * channels;

            // Until the ring has filled once, the oldest slot holds no real audio, so silence is
            // output to keep the stream at a constant delay of nd - 1 frames.
            if (_filled >= nd - 1)
            {
                for (int c = 0; c < channels; c++)
                    interleaved[n * channels + c] = _delay[br + c] * _gr;
            }
            else
            {
                for (int c = 0; c < channels; c++)
                    interleaved[n * channels + c] = 0f;
            }

            _write++;
            if (_write >= nd)
                _write = 0;
            if (_filled < nd)
                _filled++;
        }
    }

    public void Reset()
    {
        // Clears the ring and the gain, but keeps the low-pass filter states and the
        // configuration.
        Array.Clear(_delay);
        _write = 0;
        _filled = 0;
        _gr = 1f;
    }
}
