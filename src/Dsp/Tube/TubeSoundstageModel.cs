/*
 * Maps each amp id to a fixed set of stereo-character values and applies them to sample pairs. For
 * picks a Profile: reference-pre requests and line amps go to the line table, and all other amps
 * go to the power table. Both tables build their entries through Power, which clamps each numeric
 * field. ApplyMsFrame reshapes one left/right pair in place using mid/side gains and a wet blend.
 * ToDualMono turns the same profile into the mismatch and lag values for a dual-mono processor.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Stereo/soundstage character per real amp signature (width, image floor, centre depth).
/// Heroes: Valve King AI, Mac MC275, Marantz#9, 300B SE, A3 SE, Williamson UL, Mullard, Leak, Mac MC1502.
/// </summary>
public static class TubeSoundstageModel
{
    /// <summary>
    /// Immutable per-amp soundstage values, always built through Power, so each numeric field is
    /// already within that method's clamp ranges.
    /// </summary>
    public readonly record struct Profile
    {
        /// <summary>Ambience and side width coupling.</summary>
        public float Width01 { get; init; }

        /// <summary>Depth / dual-mono lag mix (not gimmick reverb).</summary>
        public float Depth01 { get; init; }

        /// <summary>Center image lock (high = pinpoint, low = open scale).</summary>
        public float CenterFocus01 { get; init; }

        /// <summary>
        /// Held to 0..0.18 by Power; ToDualMono divides it by 0.14, so any lag of 0.14 or more
        /// gives a full depth-lag of 1.
        /// </summary>
        public float LagMix { get; init; }

        /// <summary>
        /// Held to 0..0.40 dB by Power and to 0..0.45 again in ToDualMono.
        /// </summary>
        public float GainMismatchDb { get; init; }

        /// <summary>Extra Mid/Side opening (dB) beyond formal M/S; power signatures sell width without separate L/R limb lag.</summary>
        public float SideLiftDb { get; init; }

        /// <summary>
        /// Only used in ApplyMsFrame, where it is multiplied by Width01, so it does nothing for an
        /// amp with zero width.
        /// </summary>
        public float HfScatter01 { get; init; }

        /// <summary>
        /// Display text only; no arithmetic reads it.
        /// </summary>
        public string Source { get; init; }
    }

    /// <summary>
    /// The referencePre flag overrides the amp's own table entry, so a power amp asked for
    /// reference pre still gets a line-stage profile, usually the generic one.
    /// </summary>
    public static Profile For(TubeAmpId amp, bool referencePre = false)
    {
        // Normalized first so that aliases land on the case labels below and not on the generic
        // fallback.
        amp = TubeAmpCatalog.Normalize(amp);
        if (referencePre || TubeAmpCatalog.IsLineAmp(amp))
            return Line(amp);

        // Any power amp without its own case gets the generic power profile, not an error.
        return amp switch
        {
            // --- Heroes ---
            TubeAmpId.We300bSe => Power(0.86f, 0.62f, 0.36f, 0.055f, 0.16f, 1.10f, 0.62f,
                "Hero · SE 300B monoblock · panoramic · present mid · lush air"),
            TubeAmpId.A3Se => Power(0.70f, 0.42f, 0.55f, 0.04f, 0.10f, 0.72f, 0.55f,
                "Hero · SE 2A3 · elegant width · open upper air · present mid"),
            TubeAmpId.We845Se => Power(0.88f, 0.64f, 0.34f, 0.055f, 0.16f, 1.15f, 0.58f,
                "Hero · 845 monoblock · grand stage · present mid · lush air"),
            TubeAmpId.El34SeTriode => Power(0.72f, 0.46f, 0.52f, 0.04f, 0.10f, 0.78f, 0.40f,
                "Hero · Mono EL34 SE triode · SET width · multi-grid edge"),
            TubeAmpId.Kt88SeTriode => Power(0.78f, 0.50f, 0.48f, 0.038f, 0.11f, 0.88f, 0.36f,
                "Hero · Mono KT88 SE triode · giant SET scale · present"),
            TubeAmpId.We300bPp => Power(0.64f, 0.52f, 0.50f, 0.048f, 0.11f, 0.55f, 0.40f,
                "Hero · 300B PP · romantic width · less scatter than SE · shared chassis"),
            TubeAmpId.A3Pp => Power(0.56f, 0.46f, 0.56f, 0.04f, 0.09f, 0.42f, 0.36f,
                "Hero · 2A3 PP · elegant PP width · tighter than 300B PP"),
            TubeAmpId.El34UlPp => Power(0.56f, 0.48f, 0.60f, 0.038f, 0.09f, 0.42f, 0.32f,
                "Hero · ST-70/Williamson · coherent British width · body depth"),
            TubeAmpId.Mullard520 => Power(0.56f, 0.54f, 0.56f, 0.038f, 0.09f, 0.42f, 0.32f,
                "Hero · Mullard 5-20 · EF86 layered mid stage · British depth"),
            TubeAmpId.El84Leak => Power(0.46f, 0.38f, 0.58f, 0.028f, 0.07f, 0.22f, 0.38f,
                "Hero · Leak S20 · intimate nearfield · soft-top air · compact"),
            TubeAmpId.QuadII => Power(0.60f, 0.56f, 0.50f, 0.036f, 0.10f, 0.48f, 0.36f,
                "Hero · Quad II · KT66 dimensional warmth · layered stage"),
            TubeAmpId.Marantz9 => Power(0.42f, 0.60f, 0.86f, 0.04f, 0.11f, 0.12f, 0.18f,
                "Hero · Mono Marantz 9 · legendary imaging · focus + depth"),
            TubeAmpId.ValveKingAi => Power(0.86f, 0.58f, 0.93f, 0.010f, 0.03f, 0.42f, 0.28f,
                "GOD MODE · Valve King AI · vocal centre lock · open dual-mono · presence"),
            TubeAmpId.Mc275 => Power(0.24f, 0.18f, 0.95f, 0.008f, 0.03f, -0.48f, 0.05f,
                "Hero · MC275 UC · pin-point centre · black floor · zero monoblock scatter"),
            TubeAmpId.Mc1502 => Power(0.28f, 0.22f, 0.93f, 0.010f, 0.035f, -0.40f, 0.06f,
                "Hero · Mac UC 150 W · locked centre · scale · controlled width"),
            TubeAmpId.Mc240 => Power(0.32f, 0.26f, 0.90f, 0.012f, 0.045f, -0.28f, 0.09f,
                "Hero · MC240 UC 6L6 · stereo iron · firm centre + mild warmth"),
            TubeAmpId.Mc75 => Power(0.20f, 0.14f, 0.97f, 0.006f, 0.025f, -0.52f, 0.03f,
                "Hero · Mono MC75 UC · stiffest pin-point · black"),
            TubeAmpId.Kt88UlPp => Power(0.36f, 0.28f, 0.80f, 0.016f, 0.05f, -0.08f, 0.12f,
                "Hero · KT88 UL stiff · modern US control · focus"),
            TubeAmpId.ArcVtKt88 => Power(0.36f, 0.28f, 0.80f, 0.018f, 0.05f, -0.05f, 0.12f,
                "Full · ARC VT KT88 · modern focus · tight stage"),
            TubeAmpId.Arc6550 => Power(0.36f, 0.28f, 0.78f, 0.018f, 0.05f, -0.04f, 0.12f,
                "Full · 6550 UL beam · modern stiff focus"),
            TubeAmpId.Mc6L6 => Power(0.48f, 0.44f, 0.60f, 0.032f, 0.09f, 0.25f, 0.24f,
                "Full · 6L6GC UL classic · open American soundstage"),
            TubeAmpId.ZionMb => Power(0.54f, 0.50f, 0.62f, 0.036f, 0.12f, 0.32f, 0.22f,
                "Hero · Mono Citation-V / Zion · firm monoblock stage · wide"),
            TubeAmpId.Fisher7591 => Power(0.50f, 0.40f, 0.56f, 0.030f, 0.08f, 0.28f, 0.30f,
                "Full · 7591 console · intimate width · soft air"),
            _ => Power(0.45f, 0.40f, 0.55f, 0.030f, 0.08f, 0.15f, 0.22f,
                "Generic power package stage"),
        };
    }

    /// <summary>
    /// Power-side width; <paramref name="intensity01"/> 0..1 blends dry L/R → clinic M/S (full at ~0.42 = Heavy 0.5).
    /// Trims M by focus; lifts S. Called post truth, pre glass/mono (ordering handled upstream).
    /// </summary>
    public static void ApplyMsFrame(
        ref float left, ref float right,
        in Profile p,
        float intensity01)
    {
        // Intensities below 0.05 leave the pair untouched, so the whole frame can be bypassed at
        // low settings without any gain change.
        intensity01 = Math.Clamp(intensity01, 0f, 1f);
        if (intensity01 < 0.05f)
            return;

        // Maps intensity onto 0.55..1: 0.21 gives 0.5, then 0.55 + 0.45 × 0.5 = 0.775; 0.42 and
        // above give 1. The first clamp's 1.15 ceiling is cut back to 1 by the Min.
        float strength = Math.Clamp(intensity01 / 0.42f, 0f, 1.15f);
        strength = Math.Clamp(0.55f + 0.45f * Math.Min(1f, strength), 0.55f, 1f);

        // Halved sum and difference, so mid + side and mid − side rebuild the original left and
        // right exactly when both gains are 1.
        float m = 0.5f * (left + right);
        float s = 0.5f * (left - right);

        // 300B SE at strength 1: 1.10 × (0.65 + 0.35 × 0.86) ≈ 1.046 dB, plus 0.62 × 0.35 ≈ 0.217,
        // giving about +1.26 dB of side gain. A negative SideLiftDb, as in the MC275 profile,
        // narrows the image instead.
        float sideDb = p.SideLiftDb * strength * (0.65f + 0.35f * p.Width01);
        sideDb += p.Depth01 * 0.35f * strength;
        float sideGain = MathF.Pow(10f, sideDb / 20f);

        // Focus above 0.5 raises mid and focus below 0.5 cuts it, and depth always pulls it down.
        // For 300B SE: (0.36 − 0.5) × 0.42 − 0.62 × 0.18 ≈ −0.17 dB.
        float focusTrim = (p.CenterFocus01 - 0.5f) * 0.42f * strength;
        focusTrim -= p.Depth01 * 0.18f * strength;
        float midGain = MathF.Pow(10f, focusTrim / 20f);

        float mid = m * midGain;
        float side = s * sideGain;

        // The blend is clamped to 0.18..0.72 before strength scales it, so the real range runs
        // from about 0.10 to 0.72. For 300B SE at strength 1 it is 0.22 + 0.327 + 0.072 ≈ 0.62.
        float wet = Math.Clamp(0.22f + 0.38f * p.Width01 + 0.20f * p.CenterFocus01, 0.18f, 0.72f);
        wet *= strength;

        float Lm = mid + side;
        float Rm = mid - side;

        // For 300B SE at strength 1: 0.62 × 0.86 × 0.012 ≈ 0.0064. The tilt only runs above
        // 0.0001, so near-zero scatter leaves both channels equal.
        float hf = p.HfScatter01 * p.Width01 * 0.012f * strength;
        if (hf > 0.0001f)
        {
            // Opposite tilts by channel: left drops by 0.55 × hf and right rises by hf, giving a
            // small level skew between the channels.
            Lm *= 1f - hf * 0.55f;
            Rm *= 1f + hf;
        }

        // A linear crossfade between the dry input and the rebuilt pair, so a wet of 0 returns the
        // input exactly.
        left = left * (1f - wet) + Lm * wet;
        right = right * (1f - wet) + Rm * wet;
    }

    /// <summary>4..12 Hz gain mismatch + depth lag for truth processor dual-mono.</summary>
    public static (float MismatchDb, float DepthLag) ToDualMono(in Profile p) =>
        (Math.Clamp(p.GainMismatchDb, 0f, 0.45f), Math.Clamp(p.LagMix / 0.14f, 0f, 1f));

    /// <summary>
    /// Normalizes again, because this method is reached straight from For's referencePre path as
    /// well as the line-amp path. Unlisted line ids get the matched "Line stage" fallback.
    /// </summary>
    private static Profile Line(TubeAmpId amp) =>
        TubeAmpCatalog.Normalize(amp) switch
        {
            TubeAmpId.Ax7Marantz7 => Power(0.22f, 0.18f, 0.70f, 0.012f, 0.04f, 0.08f, 0.12f,
                "Full · AX7 cascade line · mild width · classic pre stage"),
            TubeAmpId.Sl7Line => Power(0.20f, 0.16f, 0.72f, 0.010f, 0.04f, 0.06f, 0.10f,
                "Full · 6SL7 high-μ line · mild cascade stage"),
            TubeAmpId.Sn7Line => Power(0.18f, 0.14f, 0.74f, 0.008f, 0.03f, 0.04f, 0.08f,
                "Full · 6SN7 line · mild dual-triode stage"),
            TubeAmpId.Ef86Line => Power(0.22f, 0.22f, 0.66f, 0.010f, 0.04f, 0.10f, 0.16f,
                "Hero · EF86 line · layered mid stage · soft air"),
            TubeAmpId.At7DriverLine => Power(0.16f, 0.12f, 0.76f, 0.006f, 0.03f, 0.02f, 0.06f,
                "Full · 12AT7 driver · tight line stage"),
            TubeAmpId.Dj8Line => Power(0.10f, 0.06f, 0.88f, 0.003f, 0.018f, -0.08f, 0.03f,
                "Hero · 6DJ8 line · fast tight image · near-wire focus"),
            TubeAmpId.E5687Line => Power(0.12f, 0.08f, 0.86f, 0.004f, 0.020f, -0.06f, 0.03f,
                "Full · 5687 · stiff high-gm image"),
            TubeAmpId.Au7Buffer => Power(0.08f, 0.05f, 0.90f, 0.002f, 0.015f, -0.10f, 0.02f,
                "Full · 12AU7 buffer · near-wire image"),
            _ => Power(0.14f, 0.10f, 0.80f, 0.005f, 0.025f, 0f, 0.05f,
                "Line stage · matched stereo"),
        };

    /// <summary>
    /// Positional builder shared by both tables. Argument order is width, depth, focus, lag,
    /// mismatch, side dB and HF scatter, and each value is clamped to the range its consumer
    /// expects.
    /// </summary>
    private static Profile Power(
        float width, float depth, float focus,
        float lag, float mismatchDb,
        float sideDb, float hfSc,
        string src) =>
        new()
        {
            Width01 = Math.Clamp(width, 0f, 1f),
            Depth01 = Math.Clamp(depth, 0f, 1f),
            CenterFocus01 = Math.Clamp(focus, 0f, 1f),
            LagMix = Math.Clamp(lag, 0f, 0.18f),
            GainMismatchDb = Math.Clamp(mismatchDb, 0f, 0.40f),
            SideLiftDb = Math.Clamp(sideDb, -1.5f, 2.5f),
            HfScatter01 = Math.Clamp(hfSc, 0f, 1f),
            Source = src,
        };
}
