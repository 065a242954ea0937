using System.Numerics;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// True-peak safety + adaptive output pad for fat / clipping decodes.
///
/// Contract: a fixed 0.88 pad is wrong — one-size-fits-all. Measure the
/// 4x interpolated peak on the decoded block, then define the pad to cap at ~0.87
/// (≈ -1.2 dBFS). If the measured peak ≤ target, pad 1.0 (no gain above safe).
/// NaN / Inf scrub before any scaling.
/// </summary>
public static class JalsafenLossyMaster
{
    /// <summary>Linear true-peak ceiling (≈ -1.2 dBFS).</summary>
    public const float TargetTruePeakLin = 0.8709636f;

    /// <summary>Floor so the pad never pulls material down by more than this.</summary>
    public const float MinPadLin = 0.70794576f; // -3 dB

    /// <summary>
    /// Max true peak on an interleaved *decoded* block, with a short Hermite 4x
    /// interpolation between samples.
    /// </summary>
    public static float MeasureTruePeakLin(ReadOnlySpan<float> interleaved, int channels)
    {
        if (interleaved.IsEmpty || channels < 1) return 0f;
        int frames = interleaved.Length / channels;
        if (frames < 2)
        {
            float p = 0f;
            foreach (var x in interleaved) p = Math.Max(p, Math.Abs(x));
            return p;
        }

        float mx = 0f;
        for (int ch = 0; ch < channels; ch++)
        {
            // Seeds the four-sample window one frame early; the update at the top of the loop
            // shifts it once, so each frame interpolates between its own sample and the next.
            float y0 = interleaved[ch], y1 = y0;
            float y2 = y0;
            float y3 = frames > 1 ? interleaved[channels + ch] : y2;
            for (int f = 0; f < frames; f++)
            {
                float a = Math.Abs(interleaved[f * channels + ch]);
                if (a > mx) mx = a;

                y0 = y1; y1 = y2; y2 = y3;
                // Near the end the last real sample is repeated, so the window never reads past
                // the block.
                y3 = f + 2 < frames ? interleaved[(f + 2) * channels + ch] : y2;
                for (int t4 = 1; t4 <= 3; t4++)
                {
                    // Quarter steps give the three points between samples, making four points per
                    // interval counting the sample itself.
                    float u = (float)t4 * 0.25f;
                    float v = Math.Abs(Hermite(y0, y1, y2, y3, u));
                    if (v > mx) mx = v;
                }
            }
        }
        return mx;
    }

    /// <summary>
    /// Pad lin from the measured true peak of the given block. Replaces a hard 0.88:
    /// lossy may peak just under -1.2 dBFS without a blind static cut.
    /// </summary>
    public static float ComputeAdaptivePadLin(ReadOnlySpan<float> interleaved, int channels)
    {
        float peak = MeasureTruePeakLin(interleaved, channels);
        // Never boosts: content at or below the ceiling always gets unity.
        if (peak <= TargetTruePeakLin || peak < 1e-12f)
            return 1f;
        float pad = TargetTruePeakLin / peak;
        // Peaks above about 1.23 (0.8710/0.7079) are only pulled down 3 dB and still exceed the
        // target.
        if (pad < MinPadLin) pad = MinPadLin;
        if (pad > 1f) pad = 1f;
        return pad;
    }

    /// <summary>
    /// In-place: scrub NaN/Inf, measure true peak from current content, then scale
    /// <paramref name="interleaved"/> by the adaptive pad. Returns
    /// (padLin, measuredTruePeakBeforeApply) so callers can log "cap held" vs "pad".
    /// </summary>
    public static (float PadLin, float TruePeakBeforeApply) Apply(Span<float> interleaved, int channels)
    {
        // Scrubbed first because one NaN or Inf would spoil both the peak measurement and the
        // scaling.
        for (int i = 0; i < interleaved.Length; i++)
        {
            if (float.IsNaN(interleaved[i]) || float.IsInfinity(interleaved[i]))
                interleaved[i] = 0f;
        }

        float tp = MeasureTruePeakLin(interleaved, channels);
        float pad = 1f;
        if (tp > TargetTruePeakLin && tp > 1e-12f)
        {
            pad = TargetTruePeakLin / tp;
            if (pad < MinPadLin) pad = MinPadLin;
        }

        // Gains within 0.05% of unity are skipped, matching the GainToDb threshold.
        if (pad < 0.9995f)
        {
            int n = interleaved.Length;
            int i = 0;
            // Vector path handles whole vector-width chunks; the scalar loop finishes the rest.
            if (Vector.IsHardwareAccelerated && n >= Vector<float>.Count)
            {
                var kv = new Vector<float>(pad);
                for (; i <= n - Vector<float>.Count; i += Vector<float>.Count)
                    (new Vector<float>(interleaved.Slice(i)) * kv).CopyTo(interleaved.Slice(i));
            }
            for (; i < n; i++)
                interleaved[i] = interleaved[i] * pad;
        }

        return (pad, tp);
    }

    /// <summary>dB of the gain that was applied (≤ 0). 0 = unity.</summary>
    public static float GainToDb(float lin) =>
        lin >= 0.9995f ? 0f : 20f * MathF.Log10(MathF.Max(lin, 1e-6f));

    private static float Hermite(float y0, float y1, float y2, float y3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        // Catmull-Rom form: passes through y1 at t=0 and y2 at t=1, and can overshoot between
        // them, which is how inter-sample peaks are seen.
        return 0.5f * (
            2f * y1
            + (-y0 + y2) * t
            + (2f * y0 - 5f * y1 + 4f * y2 - y3) * t2
            + (-y0 + 3f * y1 - 3f * y2 + y3) * t3);
    }
}
