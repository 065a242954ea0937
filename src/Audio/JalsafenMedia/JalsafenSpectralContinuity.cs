/*
 * Measures how much high-band energy a lossy-decoded buffer has relative to a mid band, and when
 * that ratio is low mixes a small, frame-gated harmonic layer back into the samples in place. A
 * first pass filters every sample to get mid and high RMS and a need value in [0, 1], scaled by
 * codec bitrate. A second pass builds per-channel excitation from a delayed, high-passed mid band
 * plus a saturation residue with deterministic noise. Envelope followers over the per-frame mid
 * peak decide how much of that layer each frame receives. Lossless codec families, rates below 36
 * kHz and buffers under 128 frames are left untouched.
 */
using System;
using System.Runtime.CompilerServices;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Spectral continuity layer — silk-style high-frequency fill.
///
/// Lossy codecs (Opus, AAC, Vorbis) remove micro-detail and high air.
/// This detects the high-band deficit and adds a small gated harmonic layer.
/// </summary>
public static class JalsafenSpectralContinuity
{
    // Wet budget at unit scale.
    public const float MaxWetLin = 0.098f;

    public const float SilkMix = 0.38f;
    public const float FoldMix = 0.62f;

    public readonly struct Result
    {
        public float Need { get; init; }
        public float WetDb { get; init; }
        public bool Applied { get; init; }
        public float MidRms { get; init; }
        public float HighRms { get; init; }
        public float BitrateScale { get; init; }
        public string Note { get; init; }
    }

    /// <summary>
    /// <paramref name="wetScale"/>: adaptive wet scale.
    /// </summary>
    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        float wetScale = 1f)
    {
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };

        if (interleaved.IsEmpty || channels < 1 || sampleRate < 36000)
            return default;

        int frames = interleaved.Length / channels;
        if (frames < 128) return default;

        double nyq = sampleRate * 0.49;
        double mixLo = 2200;
        double mixHi = System.Math.Min(5800, nyq * 0.26);
        // mixHi is at most 26% of 0.49·fs; at 48 kHz it is min(5800, 6115) = 5800 Hz, and the
        // method stops when mixHi is not above 2640 Hz.
        if (mixHi <= mixLo * 1.2) return default;

        // The arguments follow the Clamp(value, min, max) order. At 48 kHz, excHi = clamp(9200,
        // 8120, 9408) = 9200 and detHi = clamp(12000, 9200, 10584) = 10584 Hz; at 44.1 kHz both
        // land on their upper bounds, 8644 and 9724 Hz. The minimum never exceeds the maximum,
        // because mixHi·1.4 stays below 0.40·nyq.
        double excHi = System.Math.Clamp(9200, mixHi * 1.40, nyq * 0.40);
        double detHi = System.Math.Clamp(12000, excHi, nyq * 0.45);

        var midRef = BiquadDesign.BandPass(sampleRate, System.Math.Sqrt(mixLo * mixHi), 0.9);
        var mid = BiquadDesign.LowPass(sampleRate, mixHi, 0.707);
        var airDet = BiquadDesign.HighPass1(sampleRate, excHi); // exciter
        var airGuard = BiquadDesign.HighPass1(sampleRate, excHi * 1.08);
        var airRef = BiquadDesign.HighPass1(sampleRate, detHi); // high-band detect
        var midRefState = new BiquadState[channels];
        var midState = new BiquadState[channels];
        var airRefState = new BiquadState[channels];

        double mAcc = 0, hAcc = 0;
        long n = 0;

        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[b + c];
                float v = midRefState[c].Process(in midRef, x);
                v = midState[c].Process(in mid, v);
                var ar = airRefState[c].Process(in airRef, x);
                mAcc += (double)v * v;
                hAcc += (double)ar * ar;
                // n counts samples, not frames, so the RMS values pool all channels.
                n++;
            }
        }

        if (n < 1) return default;

        float mr = (float)Math.Sqrt(mAcc / n);
        float hr = (float)Math.Sqrt(hAcc / n);

        if (mr < 0.00028f)
            return new Result { MidRms = mr, HighRms = hr, Note = "quiet" };

        float ratio = hr / Math.Max(mr, 1e-8f);
        float need = 0f;
        // need reaches 1 when the ratio falls to 0.036; for a ratio of 0.1 it is 0.648, which the
        // curve below maps to about 0.59.
        if (ratio < 0.218f)
            need = Math.Clamp((0.218f - ratio) / 0.182f, 0f, 1f);

        // Shape the need curve upward so thin lossy treble gets a wetter fill.
        need = need * need * (2.15f - 1.15f * need);

        float bitrateWet = JalsafenLossyBandwidthExtension.BitrateWetScale(bitrateKbps, codecFamily);
        // The bitrate factor is bounded to 0.30–1.40 and multiplied by 1.14 before the final clamp
        // to [0, 1].
        need = Math.Clamp(need * Math.Clamp(bitrateWet, 0.30f, 1.40f) * 1.14f, 0f, 1f);

        if (need < 0.018f)
            return new Result
            {
                Need = need, MidRms = mr, HighRms = hr,
                Applied = false, BitrateScale = bitrateWet, Note = "HF ok"
            };

        float wetLin = MaxWetLin * need;
        wetLin *= Math.Clamp(wetScale, 0.44f, 1.25f);
        float wetCap = mr * 0.20f;
        // The wet level may not exceed 20% of the mid RMS, and this cap is skipped when that limit
        // is essentially zero.
        if (wetLin > wetCap && wetCap > 1e-6f) wetLin = wetCap;
        if (wetLin < 1e-5f) return new Result { Need = need, MidRms = mr, HighRms = hr, BitrateScale = bitrateWet };

        // This is about 0.7 ms of delay: 33 frames at 48 kHz and 30 at 44.1 kHz, bounded to 8–96.
        int lag = Math.Clamp(sampleRate * 7 / 10000, 8, 96);
        var ring = new float[channels * lag];
        int rp = 0;

        var xMidR = new BiquadState[channels];
        var xMidL = new BiquadState[channels];
        var airSilk = new BiquadState[channels];
        var airSilkH = new BiquadState[channels];
        var miceHP1 = new BiquadState[channels];
        var miceHP2 = new BiquadState[channels];
        var harm = new float[channels];

        float env = 0f;
        float midSlow = 0f;
        float mref = 0.0001f;
        const float attC = 2.0f / 1000f;
        // These are one-pole smoothing coefficients 1 − e^(−1/(τ·fs)) for a 2 ms attack, a 55 ms
        // release and a 140 ms slow mid reference.
        float aC = 1f - MathF.Exp(-1f / (attC * sampleRate));
        const float relC = 55f / 1000f;
        float rC = 1f - MathF.Exp(-1f / (relC * sampleRate));
        const float relMref = 140f / 1000f;
        float rMref = 1f - MathF.Exp(-1f / (relMref * sampleRate));

        // Deterministic LCG seed for micro dither.
        uint mic = unchecked(0xA5A5u ^ (uint)(frames * 2654435761L));

        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            float lmic = 0f;
            float maxMid = 0f;

            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[b + c];
                maxMid = MathF.Max(maxMid, MathF.Abs(x));

                // Mid-band reference
                float md = xMidR[c].Process(in midRef, x);
                md = xMidL[c].Process(in mid, md);
                lmic = MathF.Max(lmic, MathF.Abs(md));

                // Delay line: excitation from the lagged mid band
                int ri = c * lag + rp;
                float xm = ring[ri];
                // Reading before writing returns the mid-band value stored lag frames earlier; rp
                // advances once per frame, after all channels.
                ring[ri] = md;

                float exc = airSilk[c].Process(in airDet, xm);
                exc = airSilkH[c].Process(in airGuard, exc);

                // Memoryless saturation residue, then high-passed
                float pre = MathF.Tanh(md * 1.18f) - md * 0.86f;
                // tanh(1.18·md) − 0.86·md leaves a linear part of about 0.32·md plus odd-order
                // saturation terms, and two high-pass stages keep only the content above excHi.
                float silk = miceHP1[c].Process(in airDet, pre);
                silk = miceHP2[c].Process(in airGuard, silk);

                // Deterministic dither scaled by mid level
                mic = unchecked(mic * 1664525u + 1013904223u + (uint)c);
                // The generator advances once per sample and is seeded only from the frame count,
                // so buffers of equal length get identical noise. Bits 9–23 give 0..32767, which
                // maps to roughly -1..+1.
                float noise = ((float)((mic >> 9) & 0x7FFF) / 16384f) - 1f;
                float miceDither = silk * 0.78f + MathF.Abs(md) * noise * 0.06f;

                // Cap pre-harmonic so micro-fill stays tiny
                if (miceDither > 0.09f) miceDither = 0.09f;
                else if (miceDither < -0.09f) miceDither = -0.09f;

                harm[c] = exc * FoldMix + miceDither * SilkMix;
            }

            rp++;
            if (rp >= lag) rp = 0;

            if (lmic > env)
                env += (lmic - env) * aC;
            else
                env += (lmic - env) * rC;

            midSlow += (lmic - midSlow) * rMref; // slow mid reference

            // mref holds the recent per-frame peak and decays by 0.9994 each frame, so presence
            // compares this frame's peak against it.
            if (maxMid > mref) mref = maxMid;
            else mref *= 0.9994f;

            bool overSilk = env > midSlow * 1.05f;
            bool overSilence = env < midSlow * 0.93f;

            // Gate: enough program + enough detail
            float mdb = mref > 1e-5f ? maxMid / mref : 0f;
            // presence is 0 until the frame peak reaches 18% of mref and 1 from 68%; both gates
            // are squared, so halfway gives 0.25.
            float presence = Math.Clamp((mdb - 0.18f) / 0.50f, 0f, 1f);
            presence *= presence;

            float detail = Math.Clamp(lmic / Math.Max(0.0001f, midSlow + 0.02f), 0f, 1f);
            detail *= detail;

            float wetFrame = wetLin * presence * detail;
            if (overSilence) wetFrame *= (0.2f);
            else if (overSilk) wetFrame *= 0.68f;

            if (maxMid < 0.012f) wetFrame *= maxMid / 0.012f;

            // Skipping a frame only skips the mix, because every filter, delay and envelope above
            // has already been updated for it.
            if (wetFrame < 1e-6f) continue;

            for (int c = 0; c < channels; c++)
            {
                float add = harm[c] * wetFrame;
                if (add > 0.07f) add = 0.07f;
                else if (add < -0.07f) add = -0.07f;
                interleaved[b + c] = AudioMath.FlushDenormal(interleaved[b + c] + add);
            }
        }

        // WetDb reports the ungated wet level in dB, not the per-frame amount; for example, a
        // wetLin of 0.05 gives about −26 dB.
        return new Result
        {
            Need = need, WetDb = 20 * MathF.Log10(MathF.Max(wetLin, 1e-6f)),
            Applied = true, MidRms = mr, HighRms = hr, BitrateScale = bitrateWet,
            Note = "SC-v3 silk"
        };
    }
}
