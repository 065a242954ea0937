using System.Numerics;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Synthetic treble bandwidth extension for weak lossy program.
///
/// Contract:
/// - NEVER acts on genuinely lossless material (FLAC/ALAC/WAV/PCM/etc.).
/// - Injection must be <b>subtle</b>: a blend of harmonic excitation of the existing
///   high band plus a modest re-injection of high-band support, gated by how much
///   treble is actually missing in the track (not by music labels — no "brown" heuristics).
/// - The wet level is hard-capped so encoder-damaged / hissy sources do not get
///   noisier, harsher or more "aluminium" from the algorithm.
/// - Bitrate scales the wet amount (lower bitrate → more restoration, still capped).
/// </summary>
public static class JalsafenLossyBandwidthExtension
{
    /// <summary>0..1 intensity applied to the wet ceiling.</summary>
    public const float Subtlety = 0.58f;
    /// <summary>Hard wet cap as linear gain, before the subtlety factor.</summary>
    public const float MaxWetLin = 0.098f;

    /// <summary>Average mid-band RMS below which we stay dark (avoids amplifying pure noise).</summary>
    private const float MinMidRms = 0.00025f;
    /// <summary>High/mid RMS ratio that is already "healthy" — at or above this, never wet.</summary>
    private const float HealthyTilt = 0.16f;
    /// <summary>High/mid RMS ratio that is effectively "dead air" — fully eligible for wet.</summary>
    private const float DeadTilt = 0.035f;

    public readonly struct Result
    {
        /// <summary>0..1 eligibility (how badly treble was missing), after everything.</summary>
        public float Need { get; init; }
        /// <summary>Attempted wet level in dB (negative). 0 if not applied.</summary>
        public float WetDb { get; init; }
        /// <summary>True if BWE actually ran (not lossless, not dark, above tilt).</summary>
        public bool Applied { get; init; }
        public float MidRms { get; init; }
        public float HighRms { get; init; }
        public float BitrateScale { get; init; }
    }

    // Opus is perceptually optimised for voice at low rates — its error often lives
    // where vocal timbre and room/reverb tail meet, so it needs *more* help, not
    // less, in the 85–115 kbps band than its big-MP3 figure suggested.
    public static float BitrateWetScale(int bitrateKbps, string codecFamily)
    {
        bool opus = (codecFamily ?? "").Contains("opus", StringComparison.OrdinalIgnoreCase);
        if (opus)
        {
            // A non-positive bitrate means it is unknown and gets a middle value.
            if (bitrateKbps <= 0) return 0.92f;
            if (bitrateKbps < 96)  return 1.28f;
            if (bitrateKbps < 128) return 1.12f;
            if (bitrateKbps < 160) return 0.95f;
            if (bitrateKbps < 192) return 0.78f;
            if (bitrateKbps < 256) return 0.62f;
            return 0.50f;
        }
        // Tables are checked from the lowest bracket up; each bound is exclusive, so exactly 128
        // kbps takes the 128–191 value.
        if (bitrateKbps <= 0) return 1.14f;
        if (bitrateKbps < 128) return 1.35f;
        if (bitrateKbps < 192) return 1.22f;
        if (bitrateKbps < 256) return 1.10f;
        if (bitrateKbps < 320) return 0.96f;
        return 0.68f;
    }

    /// <summary>
    /// Apply subtle, damage-safe treble support in-place.
    /// <paramref name="bitrateKbps"/> and <paramref name="codecFamily"/> are optional hints.
    /// </summary>
    public static Result Apply(Span<float> interleaved, int channels, int sampleRate,
        int bitrateKbps = 0, string codecFamily = null)
    {
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return default;
        if (interleaved.IsEmpty || channels < 1 || sampleRate < 36000)
            return default;
        int frames = interleaved.Length / channels;
        if (frames < 64) return default;

        // Every derived frequency hangs off this 0.49 × rate; at 48 kHz nyq is 23520, so highCut =
        // min(6200, 6585.6) = 6200.
        double nyq = sampleRate * 0.49;
        const double lowCut = 2400.0;
        double highCut = Math.Min(6200.0, nyq * 0.28);
        // Needs highCut above 2880 Hz, so the mid band has room; with the 36 kHz floor above,
        // nyq*0.28 is at least 4939, so this only matters if the constants change.
        if (highCut <= lowCut * 1.2) return default;

        // The arguments are (value, min, max): 9800 is pushed up to at least highCut*1.35 and down
        // to nyq*0.42. At 48 kHz: min 8370, max 9878, result 9800. Math.Clamp throws if min
        // exceeds max.
        double excitefrom = Math.Clamp(9800.0, highCut * 1.35, nyq * 0.42);
        // At 48 kHz: min 9800, max 10819, so 12500 is clamped down to 10819.
        double injectFrom = Math.Clamp(12500.0, excitefrom, nyq * 0.46);

        var mid = BiquadDesign.BandPass(sampleRate, Math.Sqrt(lowCut * highCut), 0.85);
        var lowTighten = BiquadDesign.LowPass(sampleRate, highCut, 0.707);
        var hp = BiquadDesign.HighPass1(sampleRate, excitefrom);
        var hp2 = BiquadDesign.HighPass1(sampleRate, excitefrom * 1.12);
        var injHp = BiquadDesign.HighPass1(sampleRate, injectFrom);

        var stMid = new BiquadState[channels];
        var stLp = new BiquadState[channels];
        var stInj = new BiquadState[channels];

        // First pass only measures; the buffer is not written until the second loop.
        double midAcc = 0, hiAcc = 0;
        long n = 0;
        for (int f = 0; f < frames; f++)
        {
            int b = f * channels;
            for (int ch = 0; ch < channels; ch++)
            {
                float x = interleaved[b + ch];
                // Mid energy is the 2400–6200 Hz region: band-pass centred on the geometric mean
                // (about 3857 Hz at 48 kHz), then a low-pass at highCut.
                float m = stMid[ch].Process(in mid, x);
                m = stLp[ch].Process(in lowTighten, m);
                float hi = stInj[ch].Process(in injHp, x);
                // Sums run across all channels, so the RMS values below are pooled over every
                // sample rather than kept per channel.
                midAcc += m * (double)m;
                hiAcc += hi * (double)hi;
                n++;
            }
        }
        if (n < 1) return default;

        float midRms = (float)Math.Sqrt(midAcc / n);
        float hiRms = (float)Math.Sqrt(hiAcc / n);

        // Genuinely dark program (silence / noise floor): never "fix" it with hiss.
        if (midRms < MinMidRms)
            return new Result { MidRms = midRms, HighRms = hiRms };

        // Safe to divide: midRms is at least MinMidRms here.
        float tilt = hiRms / midRms;

        // 1) Need: how much is actually missing *treble* for this track, 0 at healthy tilt, 1 at dead air.
        float wNeed = 0f;
        if (tilt < HealthyTilt)
        {
            float span = HealthyTilt - DeadTilt;
            // Example: tilt 0.0975 lies halfway between 0.16 and 0.035, giving 0.5 before
            // smoothstep, which leaves it at 0.5; tilt 0.06 gives 0.8 → 0.896.
            wNeed = Math.Clamp((HealthyTilt - tilt) / span, 0f, 1f);
        }
        // smoothstep
        wNeed = wNeed * wNeed * (3f - 2f * wNeed);

        // 2) Bitrate: lower encode rate → we may restore a bit more; never uncap.
        float bScale = BitrateWetScale(bitrateKbps, codecFamily);
        // Inner clamp bounds bScale even if the table changes; the outer clamp keeps Need within
        // 0..1 after scales above 1 (1.35 × 0.896 = 1.21 → 1).
        wNeed = Math.Clamp(wNeed * Math.Clamp(bScale, 0.25f, 1.35f), 0f, 1f);

        if (wNeed < 0.04f)
            return new Result { Need = wNeed, MidRms = midRms, HighRms = hiRms, Applied = false, BitrateScale = bScale };

        // 3) Subtlety + hard wet ceiling.
        //    Ceiling must stay low — "aluminium" comes from too-high synthetic HF.
        float ceil = MaxWetLin * Subtlety;
        // Ceiling is 0.098 × 0.58 ≈ 0.0568 linear (about -24.9 dB) at Need 1.
        float wetBase = ceil * wNeed;
        // ADDITIONAL guard: derive wet against actual mid level so silence never gets noise.
        float maxRelHiRms = midRms * 0.12f; // ≈ -18 dB below mid
        // Example: midRms 0.1 caps wet at 0.012 even when the ceiling allows 0.0568.
        if (wetBase > maxRelHiRms && maxRelHiRms > 1e-6f) wetBase = maxRelHiRms;
        if (wetBase < 1e-5f)
            return new Result { Need = wNeed, MidRms = midRms, HighRms = hiRms, Applied = false, BitrateScale = bScale };

        // 4) Two support paths, both post-filtered by the same high-pass pair:
        //    - odd-harmonic excitation of the mid body (natural, vintage air)
        //    - a low-level rectified copy of the mid body
        for (int ch = 0; ch < channels; ch++) { stMid[ch].Reset(); stLp[ch].Reset(); }

        var hpL = new BiquadState[channels];
        var hpL2 = new BiquadState[channels];
        var injL = new BiquadState[channels];
        var injL2 = new BiquadState[channels];

        // Envelopes and smoothing are shared by all channels so every channel gets the same wet
        // gain in each frame.
        float envLp = 0f, envSl = 0f;
        float smooth = 1f;
        const float relRelease = 0.0025f;  // fast re-activation when new mid energy appears
        const float relHold = 0.06f;       // hold on during brief sustains
        const float treadB = 0.12f;

        // One-pole coefficients from time constants; 2.5 ms at 48 kHz gives 1 - e^(-1/120) ≈
        // 0.0083.
        float oneRel = 1f - MathF.Exp(-1f / (relRelease * sampleRate));
        float oneHold = 1f - MathF.Exp(-1f / (relHold * sampleRate));
        float oneT = 1f - MathF.Exp(-1f / (treadB * sampleRate));

        // Per-call scratch (no allocs in loop)
        float[] excOnly = new float[channels];

        for (int f = 0; f < frames; f++)
        {
            int b = f * channels;
            float absMax = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                float x = interleaved[b + ch];
                float m = stMid[ch].Process(in mid, x);
                m = stLp[ch].Process(in lowTighten, m);
                absMax = Math.Max(absMax, Math.Abs(m));

                // Excitation path: odd soft clip in the mid body, re-exposed above the dull zone.
                float shaped = MathF.Tanh(m * 1.65f) - m * 0.78f;
                float e1 = hpL[ch].Process(in hp, shaped);
                float e2 = hpL2[ch].Process(in hp2, e1);

                // Rectified support path through the same high-pass pair.
                float inj = injL[ch].Process(in hp, Math.Abs(m) * 0.32f);
                inj = injL2[ch].Process(in hp2, inj);

                excOnly[ch] = e2 + inj * 0.16f;
            }

            // Envelope: fast rise, slow tread
            if (absMax > envSl) envSl += (absMax - envSl) * oneRel;
            else                envSl += (absMax - envSl) * oneHold;
            envLp += (absMax - envLp) * oneT;

            // The gate opens only when the fast envelope rises more than 8% above the slow one;
            // the denominator floor of 0.04 keeps quiet passages from opening it fully.
            float gate = Math.Clamp((envSl - envLp * 1.08f) / Math.Max(1e-4f, envLp + 0.04f), 0f, 1f);
            // This uses smooth from the previous frame, so the gate acts one frame late.
            float wet = wetBase * smooth;
            // Range is 0.28..1: a fully open gate cuts the wet level by 72%.
            smooth = 1f - gate * 0.72f;

            for (int ch = 0; ch < channels; ch++)
            {
                ref float w = ref interleaved[b + ch];
                w = w + excOnly[ch] * wet;
            }
        }

        return new Result
        {
            Need = wNeed,
            WetDb = 20f * MathF.Log10(MathF.Max(wetBase, 1e-6f)),
            Applied = true,
            MidRms = midRms,
            HighRms = hiRms,
            BitrateScale = bScale
        };
    }
}
