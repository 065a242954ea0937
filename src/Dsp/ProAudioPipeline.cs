namespace IxvoTo.Core.Dsp;

/// <summary>
/// Pro lane policies for Ixvoto Audio Overhaul. Pure math — no file I/O.
/// </summary>
public static class ProAudioPipeline
{
    public const float FullScaleCeiling = 0.70794576f;     // -3 dB
    public const float TubeOffCeiling = 0.5011872f;        // -6 dB
    public const float ProInputTrimLin = 0.53088444f;
    public const float TubeOffStageFloorLin = 0.4466836f;
    public const float ProInputTrimMildLin = 0.7498942f;                 // -2.5 dB
    public const double InterSampleMarginDb = 1.0;
    public static float MeasurePeak(ReadOnlySpan<float> interleaved)
    {
        float peak = 0f;
        for (int i = 0; i < interleaved.Length; i++)
        {
            float v = MathF.Abs(interleaved[i]);
            if (v > peak)
                peak = v;
        }

        return peak;
    }

    /// <summary>
    /// Estimate true peak in linear amplitude using 4x cubic Hermite interpolation between
    /// consecutive samples, so inter-sample peaks that a plain sample-peak scan misses are caught.
    /// </summary>
    public static float MeasureTruePeakLin(ReadOnlySpan<float> interleaved, int channels)
    {
        if (interleaved.IsEmpty || channels < 1)
            return 0f;
        int frames = interleaved.Length / channels;
        if (frames < 2)
            return MeasurePeak(interleaved);

        float peak = 0f;
        // Hermite cubic between each adjacent pair, sampled at 4x.
        for (int c = 0; c < channels; c++)
        {
            // Sliding window of four samples for one channel; the interpolation points fall
            // between p1 and p2.
            float p0 = interleaved[c];
            float p1 = p0;
            float p2 = p0;
            float p3 = interleaved[channels + c];

            for (int n = 0; n < frames; n++)
            {
                float s1 = MathF.Abs(interleaved[n * channels + c]);
                if (s1 > peak) peak = s1;

                // shift for next pair (standard Hermite coefficients).
                p0 = p1;
                p1 = p2;
                p2 = p3;
                // At the end of the buffer the last sample is repeated to supply p3.
                p3 = (n + 2 < frames) ? interleaved[(n + 2) * channels + c] : p2;

                // 4x interpolation points between p1 and p2.
                for (int k = 1; k <= 3 && n + 1 < frames; k++)
                {
                    float t = k * 0.25f;
                    float tt = t * t;
                    float ttt = tt * t;
                    // Catmull-Rom form: tangents are half the difference of the neighbours on
                    // either side.
                    float inter =
                        (2f * ttt - 3f * tt + 1f) * p1 +
                        (ttt - 2f * tt + t) * (p2 - p0) * 0.5f +
                        (-2f * ttt + 3f * tt) * p2 +
                        (ttt - tt) * (p3 - p1) * 0.5f;
                    float s = MathF.Abs(inter);
                    if (s > peak) peak = s;
                }
            }
        }
        return peak;
    }

    /// <summary>
    /// Clean-lane sample-peak pad: scales the buffer down so its peak does not exceed
    /// <paramref name="ceiling"/>. Returns the linear scalar that was applied.
    /// </summary>
    public static float ApplyCleanPeakPad(Span<float> interleaved, float ceiling = FullScaleCeiling)
    {
        float peak = MeasurePeak(interleaved);
        // Buffers already under the ceiling or effectively silent are left alone, and 1 is
        // returned.
        if (peak <= ceiling || peak < 1e-12f)
            return 1f;
        float scale = ceiling / peak;
        for (int i = 0; i < interleaved.Length; i++)
            interleaved[i] *= scale;
        return scale;
    }

    /// <summary>
    /// True-peak aware pad: pads to <paramref name="ceiling"/> on the estimated
    /// inter-sample peak (via 4x Hermite). Returns the linear scalar that was applied.
    /// </summary>
    public static float ApplyCleanTruePeakPad(Span<float> interleaved, int channels, float ceiling = FullScaleCeiling)
    {
        if (interleaved.IsEmpty || channels < 1)
            return 1f;
        float peak = MeasureTruePeakLin(interleaved, channels);
        if (peak <= ceiling || peak < 1e-12f)
            return 1f;
        float scale = ceiling / peak;
        for (int i = 0; i < interleaved.Length; i++)
            interleaved[i] *= scale;
        return scale;
    }

    /// <summary>
    /// Linear headroom for a given boost plus an inter-sample margin, clamped to 12 dB.
    /// </summary>
    public static float HeadroomLinFromBoostDb(double boostDb, double marginDb = InterSampleMarginDb)
    {
        // Boosts up to 0.02 dB need no headroom. Otherwise a 3 dB boost plus the 1 dB margin gives
        // 10^(-4/20) ≈ 0.631.
        if (boostDb <= 0.02)
            return 1f;
        double total = Math.Clamp(boostDb + marginDb, 0.0, 12.0);
        // Keep 0 dB baseline polish untouched; modest attenuation only as boosts accumulate.
        return Math.Clamp(MathF.Pow(10f, (float)(-total / 20.0)), 0.25f, 1f);
    }

    public static bool PreferSoftLimitOnQuantize(int outBits, bool deviceIsFloat, bool bluetoothSafe)
    {
        if (bluetoothSafe)
            return true;
        return false;
    }

    /// <summary>
    /// Attack/release-smoothed clean peak pad. Instead of slamming to a new scalar
    /// every buffer, this tracks the true peak of each buffer, applies a fast attack
    /// when the peak exceeds the pad ceiling (~0.4 ms) and a slow release when peak drops
    /// (~150 ms). The pad ramps cleanly instead of jumping.
    /// </summary>
    public sealed class SmoothedPeakPad
    {
        private float _scale = 1f;
        public float CurrentScale => _scale;

        public void Reset() => _scale = 1f;

        public float Apply(Span<float> interleaved, int frames, int sampleRate, float ceiling = FullScaleCeiling)
        {
            if (interleaved.IsEmpty || frames <= 0)
                return _scale;
            sampleRate = Math.Max(8000, sampleRate);

            // Channel count is inferred from span length over frames, so frames must match the
            // buffer.
            int channels = Math.Max(1, interleaved.Length / frames);
            float truePeak = MeasureTruePeakLin(interleaved, channels);
            float desired = (truePeak > ceiling && truePeak > 1e-12f)
                ? ceiling / truePeak
                : 1f;
            desired = Math.Clamp(desired, 0.05f, 1f);

            // Coefficients scale with buffer length; a 480-frame buffer at 48 kHz gives release
            // 1-exp(-0.0667) ≈ 0.064.
            float attackCoef = 1f - MathF.Exp(-frames / (0.0004f * sampleRate));
            float releaseCoef = 1f - MathF.Exp(-frames / (0.15f * sampleRate));
            // Clamping keeps very small or very large buffers from stalling the envelope or
            // jumping it in one step.
            attackCoef = Math.Clamp(attackCoef, 0.15f, 0.98f);
            releaseCoef = Math.Clamp(releaseCoef, 0.003f, 0.25f);

            if (desired < _scale)
                _scale += (desired - _scale) * attackCoef;
            else
                _scale += (desired - _scale) * releaseCoef;

            // Snap-to-1 once within 0.015% peak change, below human audibility.
            if (MathF.Abs(_scale - 1f) < 0.00015f)
                _scale = 1f;

            // Apply the current smoothed scalar in place.
            if (_scale < 0.9995f)
            {
                float s = _scale;
                for (int i = 0; i < interleaved.Length; i++)
                    interleaved[i] *= s;
            }
            return _scale;
        }
    }
}
