using System;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Stage 1 — presence recovery (2–6 kHz region).
/// Lossy codecs often soften vocal/air presence without fully cutting treble.
/// This stage measures band deficit and adds a small wet layer.
/// </summary>
public static class JalsafenPresenceContinuity
{
    /// <param name="wetScale">Adaptive wet scale.</param>
    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        float wetScale = 1f)
    {
        // Lossless sources are never changed, whatever the bitrate.
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };

        if (interleaved.IsEmpty || channels < 1 || sampleRate < 32000)
            return new Result { Note = "skip" };

        int frames = interleaved.Length / channels;
        if (frames < 128)
            return new Result { Note = "short" };

        // Bypass when lossy intensity is negligible
        float intensityProof = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily);
        if (intensityProof < 0.1f)
            return new Result { Note = "hi-rate clean", Need = 0f };

        // A single band-pass centered at 5 kHz measures presence energy.
        var coeff = BiquadDesign.BandPass(sampleRate, 5000, 0.85);

        var bp = new BiquadState();
        double accWet = 0, accMain = 0;
        long n = 0;
        float peak = 0;

        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            float mid = 0;
            for (int c = 0; c < channels; c++)
            {
                float v = interleaved[b + c];
                mid += v;
                float av = MathF.Abs(v);
                if (av > peak) peak = av;
            }

            mid /= channels;
            // Every frame is measured, so the band-pass runs at the rate it was designed for.
            float bpx = bp.Process(in coeff, mid);
            accWet += (double)bpx * bpx;
            accMain += (double)mid * mid;
            n++;
        }

        if (n < 8)
            return new Result { Note = "thin" };

        float xmRms = (float)Math.Sqrt(accWet / n);
        float mainRms = (float)Math.Sqrt(accMain / n);
        mainRms = Math.Max(mainRms, 1e-5f);
        float ratio = xmRms / mainRms;

        // Low 5kHz slice vs overall level → presence deficit (lossy tax)
        float deficitRaw = ratio < 0.235f ? Math.Clamp((0.235f - ratio) / 0.155f, 0f, 1f) : 0f;

        // Scale deficit by intensity
        float deficit = deficitRaw * deficitRaw * intensityProof;

        // Near-silent or very low-peak material gets no fill, so noise is not lifted.
        if (mainRms < 0.00025f || peak < 0.01f)
            deficit = 0f;

        if (deficit < 0.025f)
            return new Result { Applied = false, Need = deficit, Ratio = ratio, Note = "presence ok" };

        // Wet amount (linear) — modest
        float wetLin = (0.038f + 0.078f * intensityProof) * deficit;
        wetLin = JalsafenMaskAwareContinuity.ApplyToWet(wetLin, wetScale);

        if (wetLin < 0.0001f)
            return new Result { Need = deficit, Ratio = ratio, Note = "idle" };

        // Each channel has its own filter state, so the per-channel pass does not mix channels as
        // the mono measurement pass did.
        var states = new BiquadState[channels];
        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[b + c];
                float bpx = states[c].Process(in coeff, x);
                float add = bpx * wetLin;
                // soft ceiling — presence is micro-layer only
                const float cap = 0.055f;
                if (add > cap) add = cap;
                else if (add < -cap) add = -cap;
                interleaved[b + c] = AudioMath.FlushDenormal(x + add);
            }
        }

        float wetDb = 20f * MathF.Log10(1f + wetLin);
        return new Result
        {
            Applied = true,
            Need = deficit,
            WetDb = wetDb,
            Ratio = ratio,
            Note = $"fill {wetDb:0.0} dB"
        };
    }

    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Need { get; init; }
        public float WetDb { get; init; }
        public float Ratio { get; init; }
        public string Note { get; init; }
    }
}
