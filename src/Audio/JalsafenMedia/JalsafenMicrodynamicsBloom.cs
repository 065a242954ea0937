/*
 * Adds short upward-expansion bursts to decoded lossy audio so attacks stand out, working in place
 * on an interleaved buffer. Apply first gates on codec family, rate, length and a strength
 * product. It then splits each sample into four bands with per-channel filters and follows fast
 * and slow envelopes of the loudest channel in each band. The band signals, scaled by UpGain, are
 * added back onto the dry sample. A final RMS match pulls the buffer level back within ±0.5 dB of
 * the input, and filter state starts afresh on every call.
 */
using System;
using System.Runtime.CompilerServices;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Transient bloom for LOSSY decode only.
/// Per-band upward expansion on attack ride — Bach / Rossini depth without clip-honk.
/// </summary>
public static class JalsafenMicrodynamicsBloom
{
    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Strength { get; init; }
        public float MakeupDb { get; init; }
        public string Note { get; init; }
    }

    public static Result Apply(Span<float> interleaved, int channels, int sampleRate, int bitrateKbps = 0,
        string? codecFamily = null, float scarBloom = 1f, float wetScale = 1f, bool trustCaller = false)
    {
        // Lossless families are refused outright; families not recognised as lossy pass only when
        // trustCaller is set.
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };
        if (!JalsafenLossyGate.LooksLossy(codecFamily) && !trustCaller)
            return new Result { Note = "REFUSED not lossy" };
        if (interleaved.IsEmpty || channels < 1 || sampleRate < 32000)
            return new Result { Note = "skip" };
        int frames = interleaved.Length / channels;
        // Needs at least 50 ms of frames, e.g. 2400 frames at 48 kHz.
        if (frames < sampleRate / 20)
            return new Result { Note = "short" };
        // Every factor except the codec intensity is bounded. With scarBloom 1 and wetScale 1,
        // strength equals that intensity, and results under 0.10 skip processing.
        float strength = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily)
                         * Math.Clamp(scarBloom, 0.30f, 1.40f)
                         * Math.Clamp(wetScale, 0.44f, 1.25f);
        if (strength < 0.10f)
            return new Result { Strength = strength, Note = "hi-rate clean" };

        var lo = BiquadDesign.LowPass(sampleRate, 200, 0.707);
        var mid = BiquadDesign.BandPass(sampleRate, 900, 0.70);
        var hi = BiquadDesign.BandPass(sampleRate, 3500, 0.85);
        var air = BiquadDesign.HighPass1(sampleRate, 6500);
        var bLo = new BiquadState[channels];
        var bMid = new BiquadState[channels];
        var bHi = new BiquadState[channels];
        var bAir = new BiquadState[channels];
        float aATK = 1f - MathF.Exp(-1f / (0.003f * sampleRate));
        float aREL = 1f - MathF.Exp(-1f / (0.025f * sampleRate));
        float aSlowA = 1f - MathF.Exp(-1f / (0.040f * sampleRate));
        float aSlowR = 1f - MathF.Exp(-1f / (0.180f * sampleRate));
        // Per-band ceilings on added gain; at strength 1 they are 0.22, 0.30, 0.34 and 0.20.
        float maxLo = 0.12f + 0.10f * strength;
        float maxMid = 0.16f + 0.14f * strength;
        float maxHi = 0.18f + 0.16f * strength;
        float maxAir = 0.10f + 0.10f * strength;
        // One fast/slow envelope pair per band, shared by all channels and fed by the largest band
        // magnitude across channels.
        Span<float> envF = stackalloc float[4];
        Span<float> envS = stackalloc float[4];
        double sumIn = 0, sumOut = 0;
        bool didWork = false;
        var pLo = new float[channels];
        var pMid = new float[channels];
        var pHi = new float[channels];
        var pAir = new float[channels];
        for (int f = 0; f < frames; f++)
        {
            int baseIdx = f * channels;
            float peakLo = 0, peakMid = 0, peakHi = 0, peakAir = 0;
            for (int c = 0; c < channels; c++)
            {
                float x = interleaved[baseIdx + c];
                sumIn += (double)x * x;
                pLo[c] = bLo[c].Process(in lo, x);
                pMid[c] = bMid[c].Process(in mid, x);
                pHi[c] = bHi[c].Process(in hi, x);
                pAir[c] = bAir[c].Process(in air, x);
                peakLo = Math.Max(peakLo, MathF.Abs(pLo[c]));
                peakMid = Math.Max(peakMid, MathF.Abs(pMid[c]));
                peakHi = Math.Max(peakHi, MathF.Abs(pHi[c]));
                peakAir = Math.Max(peakAir, MathF.Abs(pAir[c]));
            }
            UpdateEnv(ref envF[0], ref envS[0], peakLo, aATK, aREL, aSlowA, aSlowR);
            UpdateEnv(ref envF[1], ref envS[1], peakMid, aATK, aREL, aSlowA, aSlowR);
            UpdateEnv(ref envF[2], ref envS[2], peakHi, aATK, aREL, aSlowA, aSlowR);
            UpdateEnv(ref envF[3], ref envS[3], peakAir, aATK, aREL, aSlowA, aSlowR);
            float gLo = UpGain(envF[0], envS[0], maxLo);
            float gMid = UpGain(envF[1], envS[1], maxMid);
            float gHi = UpGain(envF[2], envS[2], maxHi);
            float gAir = UpGain(envF[3], envS[3], maxAir);
            // When no band is rising, the frame is left untouched but still counted in the output
            // energy, so the RMS match covers the whole buffer.
            if (gLo + gMid + gHi + gAir < 0.0001f)
            {
                for (int c = 0; c < channels; c++)
                    sumOut += (double)interleaved[baseIdx + c] * interleaved[baseIdx + c];
                continue;
            }
            didWork = true;
            for (int c = 0; c < channels; c++)
            {
                // Parallel expansion: the filtered band copies are added on top of the dry sample,
                // with the added amount limited to ±0.10 per sample.
                float add = pLo[c] * gLo + pMid[c] * gMid + pHi[c] * gHi + pAir[c] * gAir;
                const float kneeCap = 0.10f;
                if (add > kneeCap) add = kneeCap;
                else if (add < -kneeCap) add = -kneeCap;
                float v = AudioMath.FlushDenormal(interleaved[baseIdx + c] + add);
                interleaved[baseIdx + c] = v;
                sumOut += (double)v * v;
            }
        }
        float makeupDb = 0f;
        if (didWork && sumIn > 1e-12 && sumOut > 1e-12)
        {
            // The ratio of input to output RMS is clamped to about 0.944..1.059 (±0.5 dB) and
            // skipped when within 0.2% of unity. It scales every sample, including frames that got
            // no bloom.
            float m = (float)Math.Clamp(Math.Sqrt(sumIn / sumOut),
                                        AudioMath.DbToLin(-0.5), AudioMath.DbToLin(0.5));
            if (MathF.Abs(m - 1f) > 0.002f)
            {
                for (int i = 0; i < interleaved.Length; i++)
                    interleaved[i] *= m;
                makeupDb = 20f * MathF.Log10(m);
            }
        }
        return new Result
        {
            Applied = didWork,
            Strength = strength,
            MakeupDb = makeupDb,
            Note = didWork ? $"bloom s={strength:0%} mk={makeupDb:0.0}dB" : "idle",
        };
    }

    /// <summary>
    /// One-pole followers with separate attack and release steps: the fast pair uses 3 ms and 25
    /// ms, the slow pair 40 ms and 180 ms.
    /// </summary>
    private static void UpdateEnv(ref float fast, ref float slow, float peak,
                                  float atkF, float relF, float atkS, float relS)
    {
        if (peak > fast)
            fast += (peak - fast) * atkF;
        else
            fast += (peak - fast) * relF;
        if (peak > slow)
            slow += (peak - slow) * atkS;
        else
            slow += (peak - slow) * relS;
    }

    /// <summary>
    /// Gain stays zero unless fast is at least about 1.41 times slow, because over/1.8 is squared
    /// and anything below 0.04 (over under 0.36) is dropped. Example: fast twice slow gives over
    /// 0.95 and shaped 0.28, so the high band at strength 1 adds 0.34*0.28, about 0.095. Fast
    /// envelopes under 0.008 fade the gain linearly.
    /// </summary>
    private static float UpGain(float fast, float slow, float maxAdd)
    {
        float denom = Math.Max(slow, 1e-5f);
        float over = (fast - slow * 1.05f) / denom;
        float shaped = Math.Clamp(over / 1.8f, 0f, 1f);
        shaped *= shaped;
        if (shaped < 0.04f) return 0f;
        if (fast < 0.008f) shaped *= fast / 0.008f;
        return maxAdd * shaped;
    }
}
