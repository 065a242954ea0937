namespace IxvoTo.Core.Dsp;

/// <summary>
/// M/S width + balance on the master bus.
///
/// Accurate M/S width: mid = 0.5*(L+R) is invariant; side' = w * 0.5*(L−R).
/// Balance shifts level without touching the image. Width is the listener knob.
/// </summary>
public sealed class StereoImage
{
    private int _channels = 2;
    private bool _enabled;
    private float _width = 1f;
    private float _balance;

    public bool Enabled { get => _enabled; set => _enabled = value; }

    /// <summary>0 = mono, 1 = unchanged, 2 = extra-wide.</summary>
    public float Width { get => _width; set => _width = Math.Clamp(value, 0f, 2f); }

    /// <summary>−1 = all left, 1 = all right.</summary>
    public float Balance { get => _balance; set => _balance = Math.Clamp(value, -1f, 1f); }

    /// <summary>
    /// A width or balance within 0.002 of neutral counts as off, so the loop is skipped entirely.
    /// </summary>
    public bool IsActive => _enabled && _channels >= 2 &&
                            (MathF.Abs(_width - 1f) >= 0.002f || MathF.Abs(_balance) >= 0.002f);

    public void Configure(int sampleRate, int channels) => _channels = Math.Max(1, channels);

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.Length < 2) return;

        // Only the side being moved away from is attenuated; the other channel stays at unity, so
        // centre balance loses nothing.
        var gainL = _balance <= 0f ? 1f : 1f - _balance;
        var gainR = _balance >= 0f ? 1f : 1f + _balance;

        // Only the first two channels of each frame are processed; any extra channels pass through
        // unchanged.
        var frames = interleaved.Length / _channels;
        var w = _width;
        for (int i = 0; i < frames; i++)
        {
            int baseIdx = i * _channels;
            int r = baseIdx + 1;

            var L = interleaved[baseIdx];
            var R = interleaved[r];

            var mid = 0.5f * (L + R);
            // A width of 0 removes the side and leaves mid on both channels; 2 doubles the side.
            var side = 0.5f * (L - R) * w;

            interleaved[baseIdx] = AudioMath.FlushDenormal((mid + side) * gainL);
            interleaved[r] = AudioMath.FlushDenormal((mid - side) * gainR);
        }
    }
}
