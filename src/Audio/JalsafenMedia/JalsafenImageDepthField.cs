using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// V4 imaging continuity: restores 3D coherence in compressed mid/high bands.
///   * Image strength scales with how wide/correlated the source already is.
///   * Local temporal micro-depth: fast-entry / slow-release
///     per-channel presence so lossy flicker doesn't registers as static.
///   * Mid/side decorrelated echo: inject a short difference-delay into the
///     high band, so the "side width" of the stage stops collapsing.
/// Zero buffer growth. Lossy-only.
/// </summary>
public static class JalsafenImageDepthField
{
    public readonly struct Result
    {
        public bool Applied { get; init; }
        public float Strength { get; init; }
        public string Note { get; init; }
    }

    public static Result Apply(
        Span<float> interleaved,
        int channels,
        int sampleRate,
        int bitrateKbps = 0,
        string? codecFamily = null,
        float scarDepth = 1f,
        float wetScale = 1f,
        bool trustCaller = false)
    {
        if (JalsafenLossyGate.LooksLossless(codecFamily))
            return new Result { Note = "REFUSED lossless" };
        if (!JalsafenLossyGate.LooksLossy(codecFamily) && !trustCaller)
            return new Result { Note = "REFUSED not lossy" };
        // Needs at least two channels; only the first two are read and written, and any others
        // pass through.
        if (channels < 2 || interleaved.IsEmpty || sampleRate < 32000)
            return new Result { Note = "mono/skip" };

        int frames = interleaved.Length / channels;
        if (frames < 64) return new Result { Note = "short" };

        float lossy = JalsafenLossyClarityEnhance.IntensityScale(bitrateKbps, codecFamily)
                     * Math.Clamp(scarDepth, 0.3f, 1.4f)
                     * Math.Clamp(wetScale, 0.44f, 1.2f);
        if (lossy < 0.12f)
            return new Result { Strength = lossy, Note = "hi-rate clean" };

        // ---- 1) How wide / correlated is the source? -------------------------
        double dotLR = 0, nl = 0, nr = 0;
        // Every second frame suffices for the correlation estimate.
        for (int i = 0; i < frames; i += 2)
        {
            int b = i * channels;
            float l = interleaved[b], r = interleaved[b + 1];
            dotLR += l * r; nl += l * l; nr += r * r;
        }
        // The 1e-18 floor makes silence give corr 0, not a division by zero, so silence counts as
        // wide.
        double cohDenom = Math.Sqrt(Math.Max(1e-18, nl * nr));
        float corr = cohDenom > 0 ? (float)(dotLR / cohDenom) : 1f;
        // width appetite: corr <= 0.82 (already wide) -> 0, fully correlated (narrow) -> 1
        float widthNeed = Math.Clamp((corr - 0.82f) / 0.18f, 0f, 1f);
        float strength = lossy * (0.35f + 0.65f * widthNeed);
        if (strength < 0.08f)
            return new Result { Strength = strength, Note = "wide ok" };

        // ---- 2) filters, differential echo, fast envelope --------------------
        int diffDelay = Math.Clamp((int)(sampleRate * (0.00045 + 0.0003 * lossy)), 4, 64);
        var dlyL = new float[diffDelay];
        var dlyR = new float[diffDelay];
        int dpos = 0;

        // Mid feed delay about 6.5–10.5 ms, 32 to 768 samples.
        int fbLen = Math.Clamp((int)(sampleRate * (0.0065 + 0.004 * lossy)), 32, 768);
        var fb2 = new float[fbLen];
        int fbPos = 0;

        // per-channel high band for the differential echo
        var hpSide = BiquadDesign.HighPass1(sampleRate, 2800);
        var hpSideStateL = default(BiquadState);
        var hpSideStateR = default(BiquadState);

        // low-passed mid, delayed and fed into the side
        var lpMid = BiquadDesign.LowPass(sampleRate, 4500, 0.707);
        var lpMidState = default(BiquadState);

        // fast envelope to key the depth off real transients (not HF shred)
        float pkF = 0f, slow = 0f;
        float aFast = 1f - MathF.Exp(-1f / (0.004f * sampleRate));
        float aFall = 1f - MathF.Exp(-1f / (0.08f * sampleRate));
        float aSlow = 1f - MathF.Exp(-1f / (0.2f * sampleRate));

        float sideWet = 0.55f + 0.4f * strength;
        float creepWet = 0.012f + 0.028f * strength;
        bool modified = false;
        for (int i = 0; i < frames; i++)
        {
            int b = i * channels;
            float l = interleaved[b], r = interleaved[b + 1];
            float m = 0.5f * (l + r);
            float peak = Math.Max(MathF.Abs(l), MathF.Abs(r));
            if (peak > pkF) pkF += (peak - pkF) * aFast; else pkF += (peak - pkF) * aFall;
            slow += (peak - slow) * aSlow;
            // On decays the depth effect drops to a quarter.
            float transientV = pkF < slow * 0.92f ? 0.25f : 1f;

            // Differential echo: split each channel into high part, then make a
            // delayed copy. Add (high - delayed) for a decorrelated presence
            // injection per side but not near DC/bass.
            float he_l = hpSideStateL.Process(in hpSide, l);
            float he_r = hpSideStateR.Process(in hpSide, r);
            float dl = dlyL[dpos];
            float dr = dlyR[dpos];
            dlyL[dpos] = he_l;
            dlyR[dpos] = he_r;
            dpos++;
            if (dpos >= diffDelay) dpos = 0;

            float k = sideWet * transientV * strength;
            // decorrelated side-air injection: increases side, stays out of mid evaluation
            float newL = l + (dl - he_l) * k * 0.55f;
            float newR = r + (dr - he_r) * k * 0.55f;

            // Delayed low-passed mid fed into the side.
            float lpLowpass = lpMidState.Process(in lpMid, m);
            float delayedLow = fb2[fbPos];
            fb2[fbPos] = lpLowpass;
            fbPos++;
            if (fbPos >= fbLen) fbPos = 0;
            float creep = delayedLow * creepWet * transientV;
            // Opposite signs on L and R put the delayed mid only into the side; L+R is unchanged
            // by this term.
            newL += creep;
            newR -= creep;

            // A change above 1e-7 on either channel in any frame marks the result Applied.
            if (MathF.Abs(newL - l) > 1e-7f || MathF.Abs(newR - r) > 1e-7f) modified = true;
            interleaved[b] = AudioMath.FlushDenormal(newL);
            interleaved[b + 1] = AudioMath.FlushDenormal(newR);
        }

        return new Result
        {
            Applied = modified,
            Strength = strength,
            Note = modified ? $"depth s={strength:0%} corr={corr:0.00}" : "idle",
        };
    }
}
