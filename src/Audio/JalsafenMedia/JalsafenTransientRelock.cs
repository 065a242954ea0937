/*
 * Adds a short burst of high-band signal to interleaved float audio, in place, at frames where a
 * fast peak envelope climbs above a slow one. Apply first refuses lossless or unflagged codecs
 * (unless trustCaller is set), tiny buffers and rates below 32 kHz. It then derives a strength
 * from the bitrate intensity scale and two clamped user scales. In one pass it filters every
 * channel through a 3.2 kHz high-pass and a 5.2 kHz band-pass, and tracks an envelope and a gate
 * shared by all channels. Filtered signal is mixed in only while the envelope leads the gate.
 */
using System;
using System.Runtime.CompilerServices;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Transient scar re-lock on lossy AAC. Spectral re-band can start the front-cut slightly early or late;
/// a short detector aligns wet injection with real attacks without smearing decay tails.
/// Lossy only.
/// </summary>
public static class JalsafenTransientRelock
{
    /// <summary>
    /// Applied is true only when at least one frame was altered, and Strength is left at zero on
    /// every refusal path.
    /// </summary>
    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Strength { get; init; }
        public string? Note { get; init; }
    }

    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        float scarTransient = 1f,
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
        if (frames < 128)
            return new Result { Note = "short" };

        // For example, an intensity of 0.8 with both scales at 1 gives 0.8, while a scarTransient
        // of 2 is clamped to 1.4 and yields 1.12.
        float strength = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily) *
                           Math.Clamp(scarTransient, 0.3f, 1.4f) *
                           Math.Clamp(wetScale, 0.44f, 1.2f);
        if (strength < 0.10f)
            return new Result { Strength = strength, Note = "hi-rate clean" };

        var hp = BiquadDesign.HighPass1(sampleRate, 3200);
        var bp = BiquadDesign.BandPass(sampleRate, 5200, 0.9);
        var st = new BiquadState[channels];
        var bp2 = new BiquadState[channels];
        float[] prev = new float[channels];
        float env = 0f;
        float gate = 0f;
        // One-pole smoothing coefficients of the form 1 - exp(-1/(τ·fs)). At 48 kHz the 1 ms
        // attack gives about 0.0206 per sample, and the 160 ms gate gives a much slower baseline.
        float atkA = 1f - MathF.Exp(-1f / (0.001f * sampleRate));
        float relA = 1f - MathF.Exp(-1f / (0.040f * sampleRate));
        float gateA = 1f - MathF.Exp(-1f / (0.160f * sampleRate));
        // At strength 1 the wet gain is 0.14, and at the 0.10 floor it is 0.0635.
        float wet = 0.055f + 0.085f * strength;
        bool any = false;
        // The filtered value is refreshed for every frame, even for skipped ones, so the filter
        // states run continuously and never jump when injection starts.
        float[] hpf = new float[channels];

        for (int f = 0; f < frames; f++)
        {
            int b = f * channels;
            float peak = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                float x = interleaved[b + ch];
                float y = st[ch].Process(in hp, x);
                y = bp2[ch].Process(in bp, y);
                float d = y - prev[ch];
                prev[ch] = y;
                // Blends 72% band-passed signal with 28% of its sample-to-sample difference, which
                // tilts the injected signal further toward highs.
                hpf[ch] = y * 0.72f + d * 0.28f;
                // The peak follows the raw input, not the filtered signal, so detection does not
                // depend on the filters.
                peak = Math.Max(peak, MathF.Abs(x));
            }

            if (peak > env)
                env += (peak - env) * atkA;
            else
                env += (peak - env) * relA;

            gate += (peak - gate) * gateA;
            // The 0.95 test only gates the branch; the numerator stays positive only above
            // 1.12·gate. For example, gate 0.2 and env 0.3 give (0.3 − 0.224) / 0.22 ≈ 0.345.
            float attack = env >= gate * 0.95f
                ? Math.Clamp((env - gate * 1.12f) / Math.Max(0.03f, gate + 0.02f), 0f, 1f)
                : 0f;
            // Squaring favours strong onsets: 0.345 becomes 0.119, and any raw value below about
            // 0.316 falls under the 0.10 cutoff.
            attack *= attack;
            if (attack < 0.10f)
                continue;

            float inj = wet * attack * strength;
            if (inj < 0.0001f)
                continue;

            any = true;
            for (int ch = 0; ch < channels; ch++)
            {
                float add = hpf[ch] * inj;
                // Each added sample is capped at ±0.08, whatever the signal level.
                if (add > 0.08f)
                    add = 0.08f;
                else if (add < -0.08f)
                    add = -0.08f;
                interleaved[b + ch] = AudioMath.FlushDenormal(interleaved[b + ch] + add);
            }
        }

        return new Result
        {
            Applied = any,
            Strength = strength,
            Note = any ? $"re-lock s={strength:0%}" : "idle"
        };
    }
}
