/*
 * Reshapes power-supply sag data and feedback-network data for a chosen amp. ClassFor sorts the
 * normalized amp into one of five rectifier classes. Apply then builds a new AmpPsuData by
 * flooring, capping or clamping each field of the base data toward that class, and appends a class
 * tag to Source. ApplyStability trims the feedback network in the same way, keyed by the
 * literature family from TubeLiteratureSignature rather than by rectifier class.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>Rectifier / PSU cookbook — sag map per amp class.</summary>
public static class TubePsuCookbook
{
    /// <summary>
    /// LineStiff is also the catch-all: every amp not named in a ClassFor arm lands there.
    /// </summary>
    public enum RectClass { ValveSoftSe, ValveBritish, SsStiff, SsModerate, LineStiff }

    /// <summary>
    /// Matching runs on TubeAmpCatalog.Normalize's result rather than the raw id.
    /// </summary>
    public static RectClass ClassFor(TubeAmpId amp) => TubeAmpCatalog.Normalize(amp) switch
    {
        TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode or TubeAmpId.We845Se =>
            RectClass.ValveSoftSe,
        TubeAmpId.El84Leak or TubeAmpId.We300bPp or TubeAmpId.A3Pp or TubeAmpId.Mullard520 or TubeAmpId.QuadII =>
            RectClass.ValveBritish,
        TubeAmpId.ArcVtKt88 or TubeAmpId.Arc6550 or TubeAmpId.Mc275 or TubeAmpId.Mc1502
            or TubeAmpId.Mc240 or TubeAmpId.Mc75 or TubeAmpId.Marantz9 =>
            RectClass.SsStiff,
        TubeAmpId.El34UlPp or TubeAmpId.Kt88UlPp or TubeAmpId.Mc6L6
            or TubeAmpId.Fisher7591 or TubeAmpId.ZionMb =>
            RectClass.SsModerate,
        _ => RectClass.LineStiff,
    };

    /// <summary>
    /// ValveSoftSe floors SagAmount before clamping it: a base of 0.12 rises to 0.17, and a base of
    /// 0.40 clamps to 0.30. ValveBritish scales before clamping, so a base of 0.15 × 1.08 gives
    /// 0.162, which is inside 0.11–0.22. SsStiff and the line-stiff fallback force ChokeInput to 0,
    /// and the fallback also zeroes G2SagScale. Other fields are copied straight from basePsu.
    /// </summary>
    public static AmpPsuData Apply(AmpPsuData basePsu, TubeAmpId amp)
    {
        var cls = ClassFor(amp);
        // Every arm sets all nine fields on a fresh object. A field added to AmpPsuData would keep
        // its default value unless each arm sets it. A null base Source concatenates to just the
        // suffix.
        return cls switch
        {
            RectClass.ValveSoftSe => new AmpPsuData
            {
                SagAmount = Math.Clamp(Math.Max(basePsu.SagAmount, 0.17f), 0.15f, 0.30f),
                PowerAttack = Math.Min(basePsu.PowerAttack, 0.0055f),
                PowerRelease = Math.Min(basePsu.PowerRelease, 0.00065f),
                PreAttackScale = basePsu.PreAttackScale,
                PreReleaseScale = basePsu.PreReleaseScale,
                PowerRailWeight = Math.Max(basePsu.PowerRailWeight, 0.82f),
                G2SagScale = basePsu.G2SagScale,
                ChokeInput = Math.Max(basePsu.ChokeInput, 0.58f),
                Source = basePsu.Source + " · rect cookbook: valve soft SE (5U4G/5AR4-class)",
            },
            RectClass.ValveBritish => new AmpPsuData
            {
                SagAmount = Math.Clamp(basePsu.SagAmount * 1.08f, 0.11f, 0.22f),
                PowerAttack = Math.Clamp(basePsu.PowerAttack * 0.92f, 0.0075f, 0.013f),
                PowerRelease = Math.Clamp(basePsu.PowerRelease * 0.92f, 0.00085f, 0.0015f),
                PreAttackScale = basePsu.PreAttackScale,
                PreReleaseScale = basePsu.PreReleaseScale,
                PowerRailWeight = basePsu.PowerRailWeight,
                G2SagScale = basePsu.G2SagScale,
                ChokeInput = Math.Max(basePsu.ChokeInput, 0.35f),
                Source = basePsu.Source + " · rect cookbook: GZ34 British PP class",
            },
            RectClass.SsStiff => new AmpPsuData
            {
                SagAmount = Math.Clamp(Math.Min(basePsu.SagAmount, 0.09f), 0.04f, 0.11f),
                PowerAttack = Math.Max(basePsu.PowerAttack, 0.015f),
                PowerRelease = Math.Max(basePsu.PowerRelease, 0.002f),
                PreAttackScale = Math.Max(basePsu.PreAttackScale, 1.45f),
                PreReleaseScale = Math.Max(basePsu.PreReleaseScale, 1.55f),
                PowerRailWeight = Math.Min(basePsu.PowerRailWeight, 0.70f),
                G2SagScale = basePsu.G2SagScale,
                ChokeInput = 0f,
                Source = basePsu.Source + " · rect cookbook: SS/regulated stiff",
            },
            RectClass.SsModerate => new AmpPsuData
            {
                SagAmount = Math.Clamp(basePsu.SagAmount, 0.10f, 0.16f),
                PowerAttack = Math.Clamp(basePsu.PowerAttack, 0.010f, 0.015f),
                PowerRelease = Math.Clamp(basePsu.PowerRelease, 0.0013f, 0.0019f),
                PreAttackScale = basePsu.PreAttackScale,
                PreReleaseScale = basePsu.PreReleaseScale,
                PowerRailWeight = basePsu.PowerRailWeight,
                G2SagScale = basePsu.G2SagScale,
                ChokeInput = basePsu.ChokeInput,
                Source = basePsu.Source + " · rect cookbook: classic US PP moderate",
            },
            _ => new AmpPsuData
            {
                SagAmount = Math.Min(basePsu.SagAmount, 0.04f),
                PowerAttack = Math.Max(basePsu.PowerAttack, 0.012f),
                PowerRelease = Math.Max(basePsu.PowerRelease, 0.0018f),
                PreAttackScale = Math.Max(basePsu.PreAttackScale, 1.35f),
                PreReleaseScale = Math.Max(basePsu.PreReleaseScale, 1.45f),
                PowerRailWeight = Math.Min(basePsu.PowerRailWeight, 0.30f),
                G2SagScale = 0f,
                ChokeInput = 0f,
                Source = basePsu.Source + " · rect cookbook: line stiff",
            },
        };
    }

    /// <summary>Stability trim per amp literature family.</summary>
    public static AmpNfbNetwork ApplyStability(AmpNfbNetwork nfb, TubeAmpId amp)
    {
        // Because the family decides the trim, an amp's stability arm need not match its rectifier
        // class.
        var fam = TubeLiteratureSignature.FamilyForAmp(amp);
        // For UlPpAmerican, a MidPole of 0.34 becomes 0.36 and then clamps to 0.35. CompAmount is
        // raised to at least 0.30 and capped at 0.52. Both SE families cap Beta at 0.020 and zero
        // CompAmount. Any other family returns nfb itself, with no new object and no Source tag.
        return fam switch
        {
            TubeLiteratureSignature.Family.UlPpAmerican => new AmpNfbNetwork
            {
                Beta = nfb.Beta,
                MidPole = Math.Clamp(nfb.MidPole + 0.02f, 0.05f, 0.35f),
                SlowPole = nfb.SlowPole,
                CompAmount = Math.Clamp(Math.Max(nfb.CompAmount, 0.30f), 0f, 0.52f),
                Source = nfb.Source + " · stability: stiff UL HF comp class",
            },
            TubeLiteratureSignature.Family.UlPpBritish => new AmpNfbNetwork
            {
                Beta = nfb.Beta,
                MidPole = nfb.MidPole,
                SlowPole = Math.Clamp(nfb.SlowPole + 0.012f, 0.02f, 0.15f),
                CompAmount = Math.Clamp(Math.Max(nfb.CompAmount, 0.24f), 0f, 0.50f),
                Source = nfb.Source + " · stability: British UL compensation class",
            },
            TubeLiteratureSignature.Family.SeDht or TubeLiteratureSignature.Family.SeTriodeStrap => new AmpNfbNetwork
            {
                Beta = Math.Min(nfb.Beta, 0.020f),
                MidPole = nfb.MidPole,
                SlowPole = nfb.SlowPole,
                CompAmount = 0f,
                Source = nfb.Source + " · stability: open-loop SE (no HF β-comp)",
            },
            _ => nfb,
        };
    }
}
