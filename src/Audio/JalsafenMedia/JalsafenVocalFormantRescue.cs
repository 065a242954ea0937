/*
 * Measures how much energy a mono mix holds in the vocal bands and, where both the formants and
 * the 5 kHz band look weak against a 450 Hz band, adds band-passed 1.1 kHz and 2.4 kHz content
 * back into every channel. The probe pass averages the channels into a mid signal, runs four
 * filters on it, and accumulates sums of squares and the absolute peak. RMS ratios from the probe
 * become a formant deficit and an air deficit, and their product with intensity decides whether to
 * act. The repair pass uses fresh per-channel filter states and a gain passed through
 * JalsafenMaskAwareContinuity.ApplyToWet.
 */
using System;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Re-band vocal formants (800 Hz–3 kHz) lost by AAC DSE when preserving air/presence.
/// Mid-side vocal proxy; wet band separate from the high air rescue. Lossy only.
/// </summary>
public static class JalsafenVocalFormantRescue
{
    /// <summary>
    /// Need is zero on early refusals, and WetDb is set only when the repair pass ran.
    /// </summary>
    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Need { get; init; }
        public float WetDb { get; init; }
        public string? Note { get; init; }
    }

    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        float scarFormant = 1f,
        float wetScale = 1f,
        bool trustCaller = false)
    {
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };
        if (!JalsafenLossyGate.LooksLossy(codecFamily) && !trustCaller)
            return new Result { Note = "REFUSED not lossy" };
        if (interleaved.IsEmpty || channels < 1 || sampleRate < 32000)
            return new Result { Note = "skip" };

        int frames = interleaved.Length / channels;
        // Needs at least 256 frames so the probe below collects enough points for its
        // RMS estimates.
        if (frames < 256)
            return new Result { Note = "short" };

        float intensity = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily) *
                           Math.Clamp(scarFormant, 0.3f, 1.4f);
        if (intensity < 0.10f)
            return new Result { Note = "hi-rate clean" };

        // Vocal core: band 450 Hz, midband 1.1k/2.4k body/presence, HP 5k = air mask (vocal only).
        var bp450 = BiquadDesign.BandPass(sampleRate, 450.0, 0.7);
        var mid1 = BiquadDesign.BandPass(sampleRate, 1100, 1.1);
        var mid2 = BiquadDesign.BandPass(sampleRate, 2400, 1.0);
        var air = BiquadDesign.HighPass1(sampleRate, 5000);

        // These states span the whole probe because it filters a single mono signal; the repair
        // pass has its own per-channel arrays.
        BiquadState hA = default, mA = default, hmc = default, airA = default;
        double sumMid = 0, sumHi = 0, sumLow = 0, sumOut = 0;
        long n = 0;
        float peak = 0f;

        // Probe every frame.
        for (int f = 0; f < frames; f++)
        {
            int b = f * channels;
            float mid = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                float v = interleaved[b + ch];
                mid += v;
                float a = MathF.Abs(v);
                if (a > peak) peak = a;
            }
            // For stereo this is (L+R)/2.
            mid /= channels;
            float m1 = mA.Process(in mid1, mid);
            float h1 = hmc.Process(in mid2, mid);
            float low = hA.Process(in bp450, mid);
            float ah = airA.Process(in air, mid);
            sumMid += (double)m1 * m1;
            sumHi += (double)h1 * h1;
            sumLow += (double)low * low;
            sumOut += (double)ah * ah;
            n++;
        }

        if (n < 16)
            return new Result { Note = "thin" };
        float rms1 = (float)Math.Sqrt(sumMid / n);
        float rms2 = (float)Math.Sqrt(sumHi / n);
        float lowLvl = (float)Math.Sqrt(sumLow / n) + 1e-6f;
        float airLvl = (float)Math.Sqrt(sumOut / n);
        // Mean of the two formant RMS values over the 450 Hz level; the 1e-6 added to lowLvl keeps
        // silence from dividing by zero. Example: 0.02 and 0.01 over 0.1 give 0.15, so the deficit
        // is (0.30 − 0.15) / 0.20 = 0.75.
        float presence = (rms1 + rms2) * 0.5f / lowLvl;
        float deficit = presence < 0.30f ? Math.Clamp((0.30f - presence) / 0.20f, 0f, 1f) : 0f;
        float ratio = airLvl / Math.Max(lowLvl, 1e-6f);
        // An air ratio of 0.35 gives 0.5; a ratio at or above 0.55 gives 0, and one at or below
        // 0.15 gives 1.
        float airDeficit = Math.Clamp((0.55f - ratio) / 0.40f, 0f, 1f);
        // On very quiet material the air deficit is forced to zero, which makes need zero and ends
        // processing at the next check.
        if (lowLvl < 0.0004f || peak < 0.015f)
            airDeficit = 0f;
        // Vocal repair only when formants low AND AAC already trimmed the 5k air band.
        float need = deficit * deficit * intensity * airDeficit;
        // Example: a deficit of 0.75, intensity 1 and an air deficit of 0.5 give 0.5625 × 0.5 ≈
        // 0.28, which passes.
        if (need < 0.03f)
            return new Result { Need = need, Note = "formant ok" };

        // A linear gain factor; it becomes dB only in the result below.
        float wetLin = (0.032f + 0.07f * intensity) * need;
        // With intensity 1 and need 0.28, the factor before this call is 0.102 × 0.28 ≈ 0.0286.
        wetLin = JalsafenMaskAwareContinuity.ApplyToWet(wetLin, wetScale);
        if (wetLin < 0.0001f)
            return new Result { Need = need, Note = "idle" };

        var stL = new BiquadState[channels];
        var stH = new BiquadState[channels];
        for (int f = 0; f < frames; f++)
        {
            int b = f * channels;
            for (int ch = 0; ch < channels; ch++)
            {
                float x = interleaved[b + ch];
                // The repair filters each channel's own samples, not the mid, and reuses only the
                // two formant designs.
                float l = stL[ch].Process(in mid1, x);
                float h = stH[ch].Process(in mid2, x);
                // Body and presence are weighted 55/45, and each added sample is capped at ±0.045.
                float add = (l * 0.55f + h * 0.45f) * wetLin;
                if (add > 0.045f) add = 0.045f;
                else if (add < -0.045f) add = -0.045f;
                interleaved[b + ch] = AudioMath.FlushDenormal(x + add);
            }
        }

        // This is a nominal level taken from the gain factor, not a measured change: a factor of
        // 0.0286 gives about 0.25 dB.
        float db = 20f * MathF.Log10(1f + wetLin);
        return new Result
        {
            Applied = true,
            Need = need,
            WetDb = db,
            Note = $"formant +{db:0.0} dB"
        };
    }
}
