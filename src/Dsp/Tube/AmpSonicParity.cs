/*
 * Builds a per-amp voicing profile and provides small stateless shaping functions that read it.
 * For seeds a Profile from the measured exponents, Zo/DF and lab body of the normalized amp. It
 * then applies the first matching topology branch and returns at once, so branches never stack:
 * line stage, SE triode, 300B/A3 push-pull, ValveKingAi, the Mc group, the beam PP group, other
 * PP, DHT, then a bottle fallback. Every other method takes that Profile by `in` with an envelope
 * or sample level and returns clamped multipliers. These cover harmonic level, IMD ducking,
 * overload bloom, speaker loading, NFB merging, line drive law and clip shaping.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Universal low-level class parity: SE triodes sound like SE triodes; PP tetrodes like PP; tight Hi-Fi PP like tight Hi-Fi PP — regardless of power bottle.
/// Applied on top of model + per-amp tweaks so the A/B bypass differs by amp/power topology, not only El34 vs KT88 vs 6L6 vs 300B.
/// </summary>
public static class AmpSonicParity
{
    /// <summary>
    /// Immutable bag of float knobs with init-only setters, so For changes it only through `with`
    /// copies. A default-constructed Profile has every field at 0, which gives a zero knee and zero
    /// bloom rather than neutral voicing.
    /// </summary>
    public readonly struct Profile
    {
        /// <summary>
        /// Used as exponents in LevelMultipliers only when no amp id is passed. Values above 1 make
        /// the multiplier rise faster than the envelope once the envelope passes 0.42.
        /// </summary>
        public float EvenLevelExp { get; init; }
        public float OddLevelExp { get; init; }
        public float LfEvenMul { get; init; }
        public float HfOddMul { get; init; }

        /// <summary>
        /// OverloadKnee is read by OverloadScale, which floors it at 0.35, and by ClipShape, which
        /// floors it at 0.4. OverloadBloom sets how far OverloadScale rises past the knee and adds
        /// the extra high-envelope boost in LevelMultipliers.
        /// </summary>
        public float OverloadKnee { get; init; }
        public float OverloadBloom { get; init; }
        /// <summary>
        /// ImdCeiling picks the strength tier in ImdOddRelief (below 0.002 or above 0.008) and
        /// scales ImdEvenScale relative to 0.010. ImdDensityDuck is the base strength of the
        /// odd-partial duck.
        /// </summary>
        public float ImdCeiling { get; init; }
        public float ImdDensityDuck { get; init; }

        /// <summary>
        /// ZoOhms feeds SpeakerColourFromZo. Damping01 feeds SpeakerLoadFromDamping and selects the
        /// floor and cap in CombinedSpeakerLoadAmount. DampingFactor keeps the raw factor that
        /// Damping01 is derived from in most branches of For.
        /// </summary>
        public float ZoOhms { get; init; }
        public float DampingFactor { get; init; }
        public float Damping01 { get; init; }
        /// <summary>
        /// The Load variants start as fixed fractions of the unloaded values (0.7 and 0.55).
        /// Branches that override only FrLfDb or FrHfDb leave them tied to the lab values.
        /// </summary>
        public float FrLfDb { get; init; }
        public float FrHfDb { get; init; }
        public float FrLfDbLoad { get; init; }
        public float FrHfDbLoad { get; init; }

        /// <summary>
        /// Beta and the two poles become the class NFB network in MergeNfb. There they act as
        /// fallbacks for a caller pack and are clamped to 0–0.45, 0.05–0.35 and 0.02–0.15.
        /// </summary>
        public float NfbBeta { get; init; }
        public float NfbMidPole { get; init; }
        public float NfbSlowPole { get; init; }
        public float NfbComp { get; init; }

        public float ChassisHum01 { get; init; }
        public float HumFundMul { get; init; }
        public float HumH2Mul { get; init; }

        public float TransientSpeed01 { get; init; }
        public float TransientOvershoot { get; init; }
        public float TransientRecovery { get; init; }

        public float NoiseFloor01 { get; init; }
        public float NoiseFlicker01 { get; init; }

        public float DualMonoDb { get; init; }
        public float DualMonoLag01 { get; init; }

        public float PowerBwLfScale { get; init; }
        public float PowerBwHfScale { get; init; }

        /// <summary>
        /// Read by ClipShape: each bias scales how much its partial family grows past the knee, and
        /// ClipBlend sets the peak blend weight.
        /// </summary>
        public float ClipEvenBias { get; init; }
        public float ClipOddBias { get; init; }
        public float ClipBlend { get; init; }

        /// <summary>
        /// Stays 0 except in the line-voiced branch, which sets 0.45–0.85. MapLineDriveLaw treats
        /// anything below 0.02 as no bend.
        /// </summary>
        public float LineDriveLaw { get; init; }
    }

    /// <summary>
    /// bottle is consulted only by the final fallback switch. targetImd becomes ImdCeiling when it
    /// is above 1e-6; otherwise the fallback is 0.004, or 0.0012 for ValveKingAi. Branch order
    /// decides the outcome: an amp meeting several tests takes the first one and returns.
    /// </summary>
    public static Profile For(
        TubeAmpId amp,
        TubeModelId bottle,
        bool powerIsPp,
        bool isDht,
        bool isLine,
        float targetImd)
    {
        // Normalizing before any lookup lets aliases reach the same measurement tables and the
        // `is` patterns below.
        amp = TubeAmpCatalog.Normalize(amp);
        bottle = TubeModelProfile.Normalize(bottle);

        // These measured values seed the default profile. Any field a branch does not override
        // keeps the measured or default value.
        var (lvE, lvO) = TubeMeasurementSignature.LevelExponents(amp);
        var (measZo, measDf) = TubeMeasurementSignature.MeasuredZoDf(amp);
        var (labFrLf, labFrHf, labSpeed, labRec) = TubeMeasurementSignature.LabBody(amp);

        // Damping01 here is measDf / 20 clamped to 0.12–0.95. For example, a measured DF of 8
        // gives 0.40, and a DF of 30 gives 1.5, clamped to 0.95.
        var p = new Profile
        {
            EvenLevelExp = lvE,
            OddLevelExp = lvO,
            FrLfDb = labFrLf,
            FrHfDb = labFrHf,
            FrLfDbLoad = labFrLf * 0.7f,
            FrHfDbLoad = labFrHf * 0.55f,
            TransientSpeed01 = labSpeed,
            TransientRecovery = labRec,
            LfEvenMul = 1f,
            HfOddMul = 1f,
            OverloadKnee = 0.72f,
            OverloadBloom = 0.35f,
            ImdCeiling = targetImd > 1e-6f ? targetImd : 0.004f,
            ImdDensityDuck = 0.28f,
            ZoOhms = measZo,
            DampingFactor = measDf,
            Damping01 = Math.Clamp(measDf / 20f, 0.12f, 0.95f),
            TransientOvershoot = 0.06f,
            NfbBeta = 0.18f,
            NfbMidPole = 0.17f,
            NfbSlowPole = 0.055f,
            NfbComp = 0.20f,
            ChassisHum01 = 0.30f,
            HumFundMul = 1f,
            HumH2Mul = 0.85f,
            NoiseFloor01 = 0.35f,
            NoiseFlicker01 = 0.45f,
            DualMonoDb = 0.08f,
            DualMonoLag01 = 0.15f,
            PowerBwLfScale = 0.35f,
            PowerBwHfScale = 0.30f,
            ClipEvenBias = 0.4f,
            ClipOddBias = 0.4f,
            ClipBlend = 0.55f,
            LineDriveLaw = 0f,
        };

        // Either the caller's isLine flag or one of the listed line amp ids triggers line voicing,
        // whatever powerIsPp and isDht say.
        bool isLineVoiced = isLine
            || amp is TubeAmpId.Dj8Line or TubeAmpId.Au7Buffer or TubeAmpId.At7DriverLine
                or TubeAmpId.Ax7Marantz7 or TubeAmpId.Sn7Line or TubeAmpId.Ef86Line
                or TubeAmpId.Sl7Line or TubeAmpId.E5687Line;

        if (isLineVoiced)
        {
            // Feedback fraction per line amp. Any other amp reaching this branch through isLine
            // gets 0.05.
            float lineNfb = amp switch
            {
                TubeAmpId.Au7Buffer => 0.02f,
                TubeAmpId.Dj8Line => 0.06f,
                TubeAmpId.At7DriverLine => 0.05f,
                TubeAmpId.Ax7Marantz7 => 0.10f,
                TubeAmpId.Sn7Line => 0.05f,
                TubeAmpId.Sl7Line => 0.08f,
                TubeAmpId.Ef86Line => 0.08f,
                TubeAmpId.E5687Line => 0.02f,
                _ => 0.05f,
            };
            // Nested ternary law: Ax7Marantz7 and Sl7Line give 0.85, Dj8Line and At7DriverLine
            // give 0.65, Au7Buffer and E5687Line give 0.45, Ef86Line gives 0.72, and anything else
            // gives 0.7.
            float lineLaw = amp is TubeAmpId.Ax7Marantz7 or TubeAmpId.Sl7Line
                ? 0.85f
                : amp is TubeAmpId.Dj8Line or TubeAmpId.At7DriverLine
                    ? 0.65f
                    : amp is TubeAmpId.Au7Buffer or TubeAmpId.E5687Line
                        ? 0.45f
                        : amp is TubeAmpId.Ef86Line ? 0.72f : 0.7f;
            bool isDj8 = amp == TubeAmpId.Dj8Line;
            bool isEf86 = amp == TubeAmpId.Ef86Line;

            // ZoOhms and DampingFactor are replaced by fixed values instead of the measured ones.
            // FrLfDbLoad and FrHfDbLoad are not set, so they keep the 0.7/0.55 fractions of the
            // lab values. NfbComp steps with lineNfb: Au7Buffer (0.02) gets 0.04, and Dj8Line
            // (0.06) gets 0.12.
            p = p with
            {
                EvenLevelExp = isEf86 ? 1.08f : 1.05f,
                OddLevelExp = isEf86 ? 1.62f : 1.55f,
                LfEvenMul = isEf86 ? 1.10f : isDj8 ? 1.02f : 1.05f,
                HfOddMul = isEf86 ? 0.88f : isDj8 ? 0.96f : 0.92f,
                FrLfDb = isEf86 ? 0.14f : isDj8 ? 0.02f : 0.12f,
                FrHfDb = isEf86 ? -0.10f : isDj8 ? 0.06f : 0.08f,
                Damping01 = isDj8 ? 0.88f : isEf86 ? 0.70f : 0.75f,
                ZoOhms = isDj8 ? 0.30f : isEf86 ? 0.46f : 0.35f,
                DampingFactor = isDj8 ? 26.5f : isEf86 ? 17.4f : 22f,
                OverloadKnee = isDj8 ? 0.90f : isEf86 ? 0.82f : 0.85f,
                OverloadBloom = isEf86 ? 0.24f : isDj8 ? 0.12f : 0.18f,
                ImdDensityDuck = 0.22f,
                NfbBeta = lineNfb,
                NfbMidPole = 0.16f,
                NfbSlowPole = 0.05f,
                NfbComp = lineNfb > 0.04f ? 0.12f : 0.04f,
                ChassisHum01 = isEf86 ? 0.12f : 0.08f,
                HumFundMul = 0.4f,
                HumH2Mul = 0.5f,
                TransientSpeed01 = isDj8 ? 0.90f : isEf86 ? 0.66f : 0.72f,
                TransientOvershoot = isDj8 ? 0.02f : 0.03f,
                TransientRecovery = isDj8 ? 0.10f : isEf86 ? 0.28f : 0.18f,
                NoiseFloor01 = isDj8 ? 0.08f : isEf86 ? 0.16f : 0.12f,
                NoiseFlicker01 = isEf86 ? 0.32f : 0.25f,
                DualMonoDb = 0.04f,
                DualMonoLag01 = isEf86 ? 0.08f : 0.05f,
                PowerBwLfScale = 0.08f,
                PowerBwHfScale = 0.06f,
                ClipEvenBias = isEf86 ? 0.42f : 0.35f,
                ClipOddBias = isEf86 ? 0.38f : 0.30f,
                ClipBlend = isEf86 ? 0.46f : isDj8 ? 0.32f : 0.40f,
                LineDriveLaw = lineLaw,
            };
            return p;
        }

        // Needs both flags false: an SE amp passed with isDht true skips this branch. It then
        // lands in the DHT branch further down, because powerIsPp is false.
        if (!powerIsPp && !isDht
            && amp is TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.Kt88SeTriode
                or TubeAmpId.El34SeTriode or TubeAmpId.We845Se)
        {
            bool is300bSe = amp == TubeAmpId.We300bSe;
            bool isA3Se = amp == TubeAmpId.A3Se;
            bool isWe845Se = amp == TubeAmpId.We845Se;
            bool isSeKt88 = amp == TubeAmpId.Kt88SeTriode;
            bool isSeEl34 = amp == TubeAmpId.El34SeTriode;
            // Per-amp unloaded low-frequency tilt; FrLfDbLoad takes 0.55 of it below.
            float seLfEven = amp switch
            {
                TubeAmpId.A3Se => 0.42f,
                TubeAmpId.We300bSe => 0.95f,
                TubeAmpId.We845Se => 1.10f,
                TubeAmpId.El34SeTriode => 0.66f,
                TubeAmpId.Kt88SeTriode => 0.78f,
                _ => 0.7f,
            };
            // Per-amp high-frequency tilt, all negative; FrHfDbLoad takes 0.4 of it.
            float seHfEven = amp switch
            {
                TubeAmpId.A3Se => -0.06f,
                TubeAmpId.We300bSe => -0.28f,
                TubeAmpId.We845Se => -0.30f,
                TubeAmpId.El34SeTriode => -0.16f,
                TubeAmpId.Kt88SeTriode => -0.22f,
                _ => -0.2f,
            };
            // Transient speed table. The SE values (0.24–0.52) sit below most PP branches.
            float seSpeed = amp switch
            {
                TubeAmpId.A3Se => 0.52f,
                TubeAmpId.We300bSe => 0.32f,
                TubeAmpId.We845Se => 0.24f,
                TubeAmpId.El34SeTriode => 0.44f,
                TubeAmpId.Kt88SeTriode => 0.36f,
                _ => 0.38f,
            };
            float seRec = amp switch
            {
                TubeAmpId.A3Se => 0.28f,
                TubeAmpId.We300bSe => 0.42f,
                TubeAmpId.We845Se => 0.52f,
                TubeAmpId.El34SeTriode => 0.38f,
                TubeAmpId.Kt88SeTriode => 0.46f,
                _ => 0.36f,
            };
            // SE keeps the measured ZoOhms and DampingFactor but clamps Damping01 = measDf / 12 to
            // 0.15–0.4. For example, DF 3 gives 0.25, and DF 6 gives 0.5, clamped to 0.4. NfbBeta
            // and NfbComp are 0, so MergeNfb keeps a pack's comp as given for this class.
            p = p with
            {
            LfEvenMul = isWe845Se ? 1.48f : is300bSe ? 1.42f : isSeKt88 ? 1.30f : isA3Se ? 1.18f : isSeEl34 ? 1.22f : 1.20f,
            HfOddMul = isA3Se ? 0.92f : isSeEl34 ? 0.94f : isWe845Se ? 0.84f : isSeKt88 ? 0.88f : 0.86f,
            FrLfDb = seLfEven,
            FrHfDb = seHfEven,
            FrLfDbLoad = seLfEven * 0.55f,
            FrHfDbLoad = seHfEven * 0.4f,
            Damping01 = Math.Clamp(measDf / 12f, 0.15f, 0.4f),
            OverloadKnee = isA3Se ? 0.74f : is300bSe ? 0.70f : isWe845Se ? 0.68f : isSeEl34 ? 0.72f : isSeKt88 ? 0.70f : 0.72f,
            OverloadBloom = isWe845Se ? 0.50f : is300bSe ? 0.42f : isSeKt88 ? 0.44f : isA3Se ? 0.36f : isSeEl34 ? 0.38f : 0.40f,
            ImdDensityDuck = 0.20f,
            NfbBeta = 0f,
            NfbMidPole = 0.12f,
            NfbSlowPole = 0.04f,
            NfbComp = 0f,
            ChassisHum01 = isWe845Se ? 0.80f : is300bSe || isSeKt88 ? 0.72f : 0.65f,
            HumFundMul = 1.35f,
            HumH2Mul = 1.15f,
            TransientSpeed01 = seSpeed,
            TransientOvershoot = isA3Se || isSeEl34 ? 0.03f : 0.02f,
            TransientRecovery = seRec,
            NoiseFloor01 = isWe845Se ? 0.70f : is300bSe || isSeKt88 ? 0.66f : isA3Se ? 0.58f : 0.60f,
            NoiseFlicker01 = isWe845Se || is300bSe || isSeKt88 ? 0.74f : 0.68f,
            DualMonoDb = isWe845Se ? 0.18f : is300bSe || isSeKt88 ? 0.16f : isA3Se ? 0.10f : 0.12f,
            DualMonoLag01 = isWe845Se ? 0.30f : is300bSe || isSeKt88 ? 0.28f : isA3Se ? 0.18f : 0.20f,
            PowerBwLfScale = isWe845Se ? 0.64f : is300bSe || isSeKt88 ? 0.55f : 0.45f,
            PowerBwHfScale = is300bSe ? 0.32f : isA3Se || isSeEl34 ? 0.26f : isWe845Se ? 0.30f : 0.28f,
            ClipEvenBias = isWe845Se ? 0.86f : is300bSe || isSeKt88 ? 0.82f : isA3Se ? 0.72f : 0.76f,
            ClipOddBias = isA3Se || isSeEl34 ? 0.30f : 0.22f,
            ClipBlend = isWe845Se ? 0.58f : is300bSe || isSeKt88 ? 0.55f : 0.48f,
            LineDriveLaw = 0f,
            };
            return p;
        }

        // Only push-pull 300B/A3 without the DHT flag reach this branch. LineDriveLaw is not set,
        // so it stays at the default 0.
        if (powerIsPp && !isDht
            && amp is TubeAmpId.We300bPp or TubeAmpId.A3Pp)
        {
            bool is300bPp = amp == TubeAmpId.We300bPp;
            bool isA3Pp = amp == TubeAmpId.A3Pp;
            p = p with
            {
                LfEvenMul = is300bPp ? 1.18f : 1.10f,
                HfOddMul = isA3Pp ? 0.96f : 0.93f,
                FrLfDb = is300bPp ? 0.42f : 0.28f,
                FrHfDb = is300bPp ? -0.18f : -0.12f,
                FrLfDbLoad = is300bPp ? 0.34f : 0.24f,
                FrHfDbLoad = is300bPp ? -0.10f : -0.06f,
                Damping01 = Math.Clamp(measDf / 14f, 0.32f, 0.55f),
                OverloadKnee = isA3Pp ? 0.72f : 0.70f,
                OverloadBloom = is300bPp ? 0.40f : 0.34f,
                ImdDensityDuck = 0.24f,
                NfbBeta = is300bPp ? 0.09f : 0.07f,
                NfbMidPole = 0.14f,
                NfbSlowPole = 0.045f,
                NfbComp = 0.08f,
                ChassisHum01 = is300bPp ? 0.52f : 0.48f,
                HumFundMul = 1.12f,
                HumH2Mul = 0.95f,
                TransientSpeed01 = is300bPp ? 0.48f : 0.54f,
                TransientOvershoot = 0.035f,
                TransientRecovery = is300bPp ? 0.42f : 0.36f,
                NoiseFloor01 = is300bPp ? 0.46f : 0.42f,
                NoiseFlicker01 = is300bPp ? 0.52f : 0.48f,
                DualMonoDb = is300bPp ? 0.12f : 0.09f,
                DualMonoLag01 = is300bPp ? 0.24f : 0.18f,
                PowerBwLfScale = is300bPp ? 0.48f : 0.40f,
                PowerBwHfScale = isA3Pp ? 0.36f : 0.38f,
                ClipEvenBias = is300bPp ? 0.56f : 0.48f,
                ClipOddBias = 0.36f,
                ClipBlend = is300bPp ? 0.52f : 0.46f,
            };
            return p;
        }

        // No topology flags are checked, so ValveKingAi lands here unless the line test matched
        // first.
        if (amp == TubeAmpId.ValveKingAi)
        {
            // Ultra-clean voicing: high damping, instant transients, quiet power and minimal audible THD.
            p = p with
            {
                EvenLevelExp = 1.04f,
                OddLevelExp = 2.55f,
                LfEvenMul = 1.22f,
                HfOddMul = 0.55f,
                FrLfDb = -0.08f,
                FrHfDb = 0.08f,
                FrLfDbLoad = 0f,
                FrHfDbLoad = 0.03f,
                Damping01 = 0.97f,
                ZoOhms = Math.Min(measZo, 0.38f),
                DampingFactor = Math.Max(measDf, 22f),
                OverloadKnee = 0.99f,
                OverloadBloom = 0.01f,
                ImdCeiling = targetImd > 1e-6f ? targetImd : 0.0012f,
                ImdDensityDuck = 0.55f,
                NfbBeta = 0.30f,
                NfbMidPole = 0.18f,
                NfbSlowPole = 0.05f,
                NfbComp = 0.26f,
                ChassisHum01 = 0.03f,
                HumFundMul = 0.22f,
                HumH2Mul = 0.25f,
                TransientSpeed01 = 0.98f,
                TransientOvershoot = 0.012f,
                TransientRecovery = 0.025f,
                NoiseFloor01 = 0.025f,
                NoiseFlicker01 = 0.07f,
                DualMonoDb = 0.04f,
                DualMonoLag01 = 0.05f,
                PowerBwLfScale = 0.012f,
                PowerBwHfScale = 0.03f,
                ClipEvenBias = 0.72f,
                ClipOddBias = 0.10f,
                ClipBlend = 0.02f,
                LineDriveLaw = 0f,
            };
            return p;
        }

        // The four Mc amps share this branch without any powerIsPp check. Each flag chooses among
        // the per-amp values in the ternaries.
        if (amp is TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75)
        {
            bool is1502 = amp == TubeAmpId.Mc1502;
            bool is275 = amp == TubeAmpId.Mc275;
            bool is240 = amp == TubeAmpId.Mc240;
            bool is75 = amp == TubeAmpId.Mc75;
            p = p with
            {
                LfEvenMul = is240 ? 0.94f : is1502 ? 0.9f : 0.88f,
                HfOddMul = is240 ? 0.92f : 0.9f,
                FrLfDb = is1502 ? -0.04f : is240 ? 0f : is275 ? -0.06f : -0.08f,
                FrHfDb = is275 || is75 ? 0.05f : is240 ? 0.02f : 0.03f,
                FrLfDbLoad = 0f,
                FrHfDbLoad = 0.02f,
                Damping01 = Math.Clamp(measDf / 16f, 0.82f, 0.98f),
                ZoOhms = Math.Min(measZo, is1502 || is75 ? 0.50f : is275 ? 0.55f : 0.60f),
                DampingFactor = Math.Max(measDf, is1502 || is75 ? 16f : is240 ? 13.3f : 14f),
                OverloadKnee = is1502 || is75 ? 0.91f : is240 ? 0.88f : 0.89f,
                OverloadBloom = is240 ? 0.14f : is1502 ? 0.09f : 0.10f,
                ImdDensityDuck = 0.42f,
                NfbBeta = is1502 ? 0.37f : is75 ? 0.36f : is240 ? 0.34f : 0.35f,
                NfbMidPole = 0.20f,
                NfbSlowPole = 0.07f,
                NfbComp = 0.30f,
                ChassisHum01 = is75 || is275 ? 0.08f : 0.10f,
                HumFundMul = 0.32f,
                HumH2Mul = 0.40f,
                TransientSpeed01 = is75 ? 0.96f : is275 ? 0.95f : is1502 ? 0.92f : 0.90f,
                TransientOvershoot = is75 || is275 ? 0.04f : 0.05f,
                TransientRecovery = is75 ? 0.05f : is275 ? 0.06f : is240 ? 0.10f : 0.09f,
                NoiseFloor01 = is75 ? 0.05f : is275 ? 0.06f : is240 ? 0.09f : 0.08f,
                NoiseFlicker01 = is240 ? 0.24f : 0.18f,
                DualMonoDb = is75 ? 0.03f : is240 ? 0.06f : 0.05f,
                DualMonoLag01 = is75 ? 0.04f : is240 ? 0.08f : 0.06f,
                PowerBwLfScale = is1502 ? 0.04f : is75 ? 0.03f : is240 ? 0.07f : 0.05f,
                PowerBwHfScale = 0.08f,
                ClipEvenBias = is240 ? 0.28f : 0.20f,
                ClipOddBias = 0.55f,
                ClipBlend = is1502 || is75 ? 0.44f : is240 ? 0.48f : 0.46f,
                LineDriveLaw = 0f,
            };
            return p;
        }

        // Beam PP group, also reached without checking powerIsPp. In the ternaries the last
        // fallback covers whichever of the five amps is not tested earlier in that chain.
        if (amp is TubeAmpId.El34UlPp or TubeAmpId.El84Leak or TubeAmpId.Mullard520 or TubeAmpId.QuadII or TubeAmpId.Marantz9)
        {
            bool isEl84Leak = amp == TubeAmpId.El84Leak;
            bool isEl34Ul = amp == TubeAmpId.El34UlPp;
            bool isMullard = amp == TubeAmpId.Mullard520;
            bool isQuadII = amp == TubeAmpId.QuadII;
            bool isMarantz = amp == TubeAmpId.Marantz9;
            // Mullard520 gets the most feedback (0.30) and El84Leak the least (0.23); El34UlPp
            // takes the 0.28 fallback.
            float beamNfb = isMullard ? 0.30f : isMarantz ? 0.26f : isEl84Leak ? 0.23f : isQuadII ? 0.26f : 0.28f;
            p = p with
            {
                LfEvenMul = isQuadII ? 1.16f : isEl84Leak ? 1.14f : isMullard ? 1.12f : isMarantz ? 1.02f : 1.10f,
                HfOddMul = isEl34Ul ? 1.16f : isMarantz ? 1.08f : isEl84Leak ? 1.10f : isQuadII ? 1.12f : 1.14f,
                FrLfDb = isEl84Leak ? 0.44f : isQuadII ? 0.52f : isMullard ? 0.42f : isEl34Ul ? 0.40f : 0.06f,
                FrHfDb = isEl84Leak ? -0.30f : isQuadII ? -0.26f : isMarantz ? -0.08f : isEl34Ul ? -0.16f : -0.18f,
                FrLfDbLoad = isMarantz ? 0.06f : isEl84Leak || isQuadII ? 0.38f : 0.32f,
                FrHfDbLoad = isEl84Leak ? -0.16f : isMarantz ? -0.06f : -0.10f,
                Damping01 = Math.Clamp(measDf / 14f, isMarantz ? 0.62f : 0.48f, isMarantz ? 0.88f : 0.80f),
                OverloadKnee = isEl84Leak ? 0.68f : isMarantz ? 0.76f : isQuadII ? 0.71f : 0.70f,
                OverloadBloom = isEl84Leak ? 0.44f : isQuadII ? 0.46f : isEl34Ul ? 0.42f : isMarantz ? 0.28f : 0.40f,
                ImdDensityDuck = 0.30f,
                NfbBeta = beamNfb,
                NfbMidPole = 0.18f,
                NfbSlowPole = isEl84Leak || isQuadII ? 0.07f : 0.06f,
                NfbComp = isEl84Leak ? 0.20f : isMarantz ? 0.24f : 0.22f,
                ChassisHum01 = isEl84Leak || isQuadII ? 0.36f : 0.32f,
                HumFundMul = 0.90f,
                HumH2Mul = 0.95f,
                TransientSpeed01 = isMarantz ? 0.70f : isEl34Ul ? 0.58f : isEl84Leak ? 0.50f : isQuadII ? 0.50f : 0.52f,
                TransientOvershoot = 0.07f,
                TransientRecovery = isEl84Leak || isQuadII ? 0.42f : isMarantz ? 0.22f : isEl34Ul ? 0.36f : 0.40f,
                NoiseFloor01 = isEl84Leak || isQuadII ? 0.34f : isMarantz ? 0.24f : 0.30f,
                NoiseFlicker01 = 0.40f,
                DualMonoDb = isMarantz ? 0.12f : 0.08f,
                DualMonoLag01 = isMarantz ? 0.18f : isEl84Leak ? 0.16f : isQuadII ? 0.15f : 0.14f,
                PowerBwLfScale = isMarantz ? 0.12f : isEl84Leak || isQuadII ? 0.44f : 0.38f,
                PowerBwHfScale = isEl84Leak ? 0.36f : isMarantz ? 0.22f : 0.32f,
                ClipEvenBias = isEl84Leak || isQuadII ? 0.48f : isMarantz ? 0.32f : 0.42f,
                ClipOddBias = isMarantz ? 0.52f : 0.48f,
                ClipBlend = isMarantz ? 0.48f : 0.55f,
                LineDriveLaw = 0f,
            };
            return p;
        }

        // Catch-all for any other push-pull amp. Only five ids are flagged; any other PP amp takes
        // the trailing fallback in each ternary.
        if (powerIsPp)
        {
            bool isKt88Ff = amp == TubeAmpId.Kt88UlPp;
            bool isArc = amp == TubeAmpId.ArcVtKt88 || amp == TubeAmpId.Arc6550;
            bool is6l6Ff = amp == TubeAmpId.Mc6L6;
            bool isZion = amp == TubeAmpId.ZionMb;
            bool isFisher = amp == TubeAmpId.Fisher7591;
            float ffNfb = isKt88Ff ? 0.31f : isArc ? 0.28f : isZion ? 0.25f : 0.26f;
            p = p with
            {
                LfEvenMul = is6l6Ff || isZion || isFisher ? 1.06f : isArc || isKt88Ff ? 0.92f : 1.00f,
                HfOddMul = isArc ? 1.06f : isKt88Ff ? 1.12f : 1.10f,
                FrLfDb = is6l6Ff || isZion ? 0.24f : isFisher ? 0.26f : isArc ? -0.04f : isKt88Ff ? -0.02f : 0.14f,
                FrHfDb = isFisher ? -0.12f : is6l6Ff || isZion ? -0.08f : isArc ? 0.02f : isKt88Ff ? 0.02f : 0.0f,
                FrLfDbLoad = is6l6Ff || isZion || isFisher ? 0.18f : isArc || isKt88Ff ? 0.02f : 0.10f,
                FrHfDbLoad = isFisher ? -0.08f : 0.04f,
                Damping01 = Math.Clamp(measDf / 16f, isArc || isKt88Ff ? 0.72f : 0.55f, 0.94f),
                OverloadKnee = isArc || isKt88Ff ? 0.78f : isFisher ? 0.70f : 0.74f,
                OverloadBloom = isFisher || is6l6Ff || isZion ? 0.38f : isArc || isKt88Ff ? 0.22f : 0.30f,
                ImdDensityDuck = 0.34f,
                NfbBeta = ffNfb,
                NfbMidPole = 0.19f,
                NfbSlowPole = isFisher ? 0.07f : 0.065f,
                NfbComp = isArc ? 0.26f : 0.24f,
                ChassisHum01 = isArc ? 0.16f : isFisher || is6l6Ff ? 0.28f : 0.22f,
                HumFundMul = 0.70f,
                HumH2Mul = 0.75f,
                TransientSpeed01 = isArc ? 0.82f : isKt88Ff ? 0.78f : isZion ? 0.64f : isFisher ? 0.58f : 0.66f,
                TransientOvershoot = 0.08f,
                TransientRecovery = isArc ? 0.14f : isKt88Ff ? 0.16f : isFisher ? 0.34f : 0.22f,
                NoiseFloor01 = isArc ? 0.14f : isFisher || is6l6Ff ? 0.24f : 0.18f,
                NoiseFlicker01 = isFisher || is6l6Ff ? 0.34f : 0.28f,
                DualMonoDb = isZion ? 0.11f : 0.06f,
                DualMonoLag01 = isZion ? 0.16f : 0.10f,
                PowerBwLfScale = isFisher || is6l6Ff || isZion ? 0.30f : isArc ? 0.08f : isKt88Ff ? 0.10f : 0.22f,
                PowerBwHfScale = isFisher ? 0.28f : isArc || isKt88Ff ? 0.14f : 0.20f,
                ClipEvenBias = is6l6Ff || isZion || isFisher ? 0.38f : 0.28f,
                ClipOddBias = 0.55f,
                ClipBlend = isArc || isKt88Ff ? 0.48f : 0.52f,
                LineDriveLaw = 0f,
            };
            return p;
        }

        // Reached by non-PP amps with the DHT flag, including SE ids passed with isDht. Exponents,
        // HfOddMul, ImdDensityDuck and the NFB poles keep their default or measured values.
        if (isDht)
        {
            p = p with
            {
                LfEvenMul = 1.22f,
                FrLfDb = 0.70f,
                FrHfDb = -0.35f,
                FrLfDbLoad = 0.50f,
                FrHfDbLoad = -0.20f,
                Damping01 = 0.25f,
                ZoOhms = 2.7f,
                DampingFactor = 3.0f,
                OverloadKnee = 0.60f,
                OverloadBloom = 0.50f,
                NfbBeta = 0f,
                NfbComp = 0f,
                ChassisHum01 = 0.65f,
                HumFundMul = 1.25f,
                HumH2Mul = 1.10f,
                TransientSpeed01 = 0.30f,
                TransientRecovery = 0.68f,
                NoiseFloor01 = 0.58f,
                NoiseFlicker01 = 0.65f,
                DualMonoDb = 0.20f,
                DualMonoLag01 = 0.50f,
                PowerBwLfScale = 0.65f,
                PowerBwHfScale = 0.50f,
                ClipEvenBias = 0.72f,
                ClipOddBias = 0.25f,
                ClipBlend = 0.60f,
            };
            return p;
        }

        // Last resort for non-PP, non-DHT amps not matched above, keyed on the power bottle. Only
        // the listed beam bottles are changed.
        switch (bottle)
        {
            case TubeModelId.El34:
            case TubeModelId.Kt88:
            case TubeModelId.El84:
            case TubeModelId.Kt66:
            case TubeModelId.U6550:
            case TubeModelId.L6Gc:
            case TubeModelId.U7591:
            {
                p = p with
                {
                    // beam backup
                    HfOddMul = 1.06f,
                    Damping01 = powerIsPp ? 0.70f : 0.35f,
                    ZoOhms = powerIsPp ? 0.85f : 2.2f,
                    DampingFactor = powerIsPp ? 9.5f : 3.6f,
                    OverloadKnee = 0.68f,
                    OverloadBloom = 0.40f,
                    NfbBeta = powerIsPp ? 0.26f : 0f,
                    NfbComp = powerIsPp ? 0.20f : 0f,
                    ChassisHum01 = powerIsPp ? 0.28f : 0.55f,
                    TransientSpeed01 = powerIsPp ? 0.65f : 0.32f,
                    TransientRecovery = powerIsPp ? 0.28f : 0.65f,
                    NoiseFloor01 = powerIsPp ? 0.25f : 0.55f,
                    DualMonoDb = powerIsPp ? 0.07f : 0.18f,
                    DualMonoLag01 = powerIsPp ? 0.12f : 0.45f,
                    PowerBwLfScale = powerIsPp ? 0.30f : 0.60f,
                    PowerBwHfScale = powerIsPp ? 0.28f : 0.50f,
                    ClipEvenBias = powerIsPp ? 0.35f : 0.70f,
                    ClipOddBias = powerIsPp ? 0.52f : 0.25f,
                    ClipBlend = 0.55f,
                };
                // Break leads to the shared return below, so the fallback edits are kept.
                break;
            }
        }

        // Any bottle not listed returns the measured default profile unchanged.
        return p;
    }

    /// <summary>
    /// power-driven even/odd body multipliers from package + class.
    /// </summary>
    public static (float evenMul, float oddMul, float h4Mul) LevelMultipliers(in Profile p, float env01, TubeAmpId amp = TubeAmpId.None)
    {
        // The envelope is limited to 0.04–1.15 so the power tables and the exponent path never see
        // zero or runaway drive.
        env01 = Math.Clamp(env01, 0.04f, 1.15f);

        float evenMul;
        float oddMul;
        // A known amp uses its measured THD-vs-power multipliers. Without one, the profile
        // exponents are applied to a normalized body instead.
        if (amp != TubeAmpId.None)
        {
            var (evenT, oddT) = TubeMeasurementSignature.ThdVsPowerMul(amp, env01);
            evenMul = evenT;
            oddMul = oddT;
            if (env01 > 0.78f)
            {
                // Bloom ramps from 0 at env 0.78 to 1 at env 1.08. Example: env 0.93 gives bloom
                // 0.5; with OverloadBloom 0.4, odd becomes ×1.04 and even ×1.016.
                float bloom = Math.Clamp((env01 - 0.78f) / 0.30f, 0f, 1f);
                oddMul *= 1f + 0.20f * bloom * p.OverloadBloom;
                evenMul *= 1f + 0.08f * bloom * p.OverloadBloom;
            }
        }
        else
        {
            // An envelope of 0.42 is the unity point. Example: env 0.1 gives body 0.238, floored
            // to 0.4 for even and 0.38 for odd before the exponent.
            float body = env01 / 0.42f;
            evenMul = MathF.Pow(Math.Max(0.4f, body), p.EvenLevelExp);
            oddMul = MathF.Pow(Math.Max(0.38f, body), p.OddLevelExp);
        }

        // These clamps cover both paths, so table values outside 0.28–1.75 and 0.25–2.0 are also
        // limited.
        evenMul = Math.Clamp(evenMul, 0.28f, 1.75f);
        oddMul = Math.Clamp(oddMul, 0.25f, 2.00f);

        float h4Mul;
        if (amp != TubeAmpId.None)
        {
            // The measured H4 table replaces the derived H4 whenever an amp id is given.
            h4Mul = TubeMeasurementSignature.ThdVsPowerH4Mul(amp, env01);
        }
        else
        {
            // H4 follows the even body and grows with drive.
            h4Mul = evenMul * (0.85f + 0.18f * Math.Clamp(env01 / 0.42f, 0.5f, 1.5f));
        }
        // Clamped to 0.28–1.70 in both paths before the tuple is returned.
        h4Mul = Math.Clamp(h4Mul, 0.28f, 1.70f);

        return (evenMul, oddMul, h4Mul);
    }

    /// <summary>
    /// dual-tone density duck on the odd partials.
    /// </summary>
    public static float ImdOddRelief(in Profile p, float midEnv, float hfEnv)
    {
        // HF is weighted more than mid. The sum is capped at 1.25, so the square below stays at or
        // below 1.5625.
        float dual = Math.Clamp(0.50f * midEnv + 0.70f * hfEnv, 0f, 1.25f);
        float shaped = dual * dual;
        // Linear and squared parts are mixed so light dual-tone density ducks gently and dense
        // material ducks faster. Example: mid 0.5 and hf 0.5 give dual 0.6 and shaped 0.36; with
        // duck 0.28, strength is 0.138 and relief is 0.862.
        float strength = p.ImdDensityDuck * (0.55f * dual + 0.45f * shaped);

        // A tight ceiling (cleaner amp) ducks harder, and a loose one ducks less. Ceilings from
        // 0.002 to 0.008 are left unscaled.
        if (p.ImdCeiling < 0.002f)
            strength *= 1.35f;
        else if (p.ImdCeiling > 0.008f)
            strength *= 0.70f;

        // The 0.42 floor limits the cut to 58% of the odd partials, however large strength gets.
        float relief = 1f - strength;
        return Math.Clamp(relief, 0.42f, 1.00f);
    }

    /// <summary>
    /// H2- vs odd-leader body colours the partial cloud — SE classes get the strongest shape, scaled by the IMD ceiling.
    /// </summary>
    public static float ImdEvenScale(in Profile p, float midEnv, float hfEnv, TubeAmpId amp = TubeAmpId.None)
    {
        // Weak dual-tone activity below 0.08 returns unity before any lookup.
        float dual = Math.Clamp(0.45f * midEnv + 0.55f * hfEnv, 0f, 1.2f);
        if (dual < 0.08f)
            return 1f;

        amp = TubeAmpCatalog.Normalize(amp);

        // Stronger even shaping for SE triodes, less for 300B/A3 push-pull, and least for the Mc
        // group. Line amps are identified through the catalog rather than this class's own list.
        float shape = amp switch
        {
            TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode or TubeAmpId.We845Se
                => 0.22f,
            TubeAmpId.We300bPp or TubeAmpId.A3Pp => 0.10f,
            TubeAmpId.Mc75 or TubeAmpId.Mc240 or TubeAmpId.Mc275 or TubeAmpId.Mc1502
                => 0.03f,
            _ when TubeAmpCatalog.IsLineAmp(amp) => 0.05f,
            _ => 0.08f,
        };
        // Example: the default ceiling 0.004 gives 0.4. A ceiling of 0.002 gives 0.2, raised to
        // the 0.35 floor.
        float ceilingScale = Math.Clamp(p.ImdCeiling / 0.010f, 0.35f, 1.25f);
        // Example: SE shape 0.22, ceilingScale 0.4 and dual 1 give 1 + 0.088 = 1.088.
        return Math.Clamp(1f + shape * ceilingScale * dual * dual, 0.92f, 1.28f);
    }

    public static float ImdH4Scale(in Profile p, float midEnv, float hfEnv, TubeAmpId amp = TubeAmpId.None)
    {
        // Only 45% of the even deviation reaches H4. Example: even 1.088 gives 0.55 + 0.49 = 1.04,
        // and even 1 gives exactly 1.
        float even = ImdEvenScale(p, midEnv, hfEnv, amp);
        return Math.Clamp(0.55f + 0.45f * even, 0.9f, 1.2f);
    }

    /// <summary>
    /// Smooth drive bloom past the knee (<c>absDry</c> 0–1) so PP beam sag doesn't cliff.
    /// </summary>
    public static float OverloadScale(in Profile p, float absDry)
    {
        // The knee is floored at 0.35, so a zero or missing knee cannot start bloom at silence.
        float knee = Math.Max(0.35f, p.OverloadKnee);
        if (absDry <= knee)
            return 1f;

        // Ramps from the knee to 1.05. The 0.05 floor on the span avoids dividing by a near-zero
        // or negative span when the knee is 1 or above.
        float t = Math.Clamp((absDry - knee) / Math.Max(0.05f, 1.05f - knee), 0f, 1f);
        t = t * t * (3f - 2f * t);
        // Example: knee 0.72 and absDry 0.885 give t = 0.5, smoothstep 0.5, and 1 + 0.4 × 0.5 ×
        // 1.35 = 1.27 for bloom 0.4. Past 1.05 the result holds at 1 + 1.35 × bloom.
        return 1f + p.OverloadBloom * t * 1.35f;
    }

    /// <summary>
    /// Speaker body colour from output impedance (0.22–1, rising with Zo).
    /// </summary>
    public static float SpeakerColourFromZo(float zoOhms)
    {
        // Zo is clamped to 0.12–5 Ω, and 0.8 Ω maps to z01 = 1, a colour of 0.70. Example: Zo 2.7
        // (the DHT value) gives about 1.21, clamped to 1, while Zo 0.12 gives about 0.40.
        zoOhms = Math.Clamp(zoOhms, 0.12f, 5f);
        float z01 = zoOhms / 0.8f;
        float colour = 0.28f + 0.42f * MathF.Pow(z01, 0.65f);
        return Math.Clamp(colour, 0.22f, 1f);
    }

    /// <summary>
    /// Speaker-side loading amount from damping: 0.95 when undamped down to 0.17 when fully damped.
    /// Used as the baseline for <see cref="CombinedSpeakerLoadAmount"/>.
    /// </summary>
    public static float SpeakerLoadFromDamping(float damping01)
    {
        // Linear in the clamped damping: 0 gives 0.95, 0.5 gives 0.56, and 1 gives 0.17.
        return Math.Clamp(0.95f - 0.78f * Math.Clamp(damping01, 0f, 1f), 0.08f, 0.95f);
    }

    /// <summary>
    /// Combines package catalog speaker load with <see cref="Profile.Damping01"/> and Zo colour;
    /// returns 0 when the catalog load is negligible.
    /// </summary>
    public static float CombinedSpeakerLoadAmount(in Profile p, float catalogSpeakerLoad)
    {
        // Catalog loads below 0.04 switch speaker interaction off entirely instead of blending a
        // small value.
        if (catalogSpeakerLoad < 0.04f)
            return 0f;

        float fromDamping = SpeakerLoadFromDamping(p.Damping01);
        float fromZo = SpeakerColourFromZo(p.ZoOhms);
        // Example: catalog 0.5, Damping01 0.9 and Zo 0.5 give fromDamping 0.248 and fromZo about
        // 0.589. The blend is 0.2 + 0.206 + 0.062 = 0.468, which the 0.42 cap then limits.
        float blend = 0.40f * Math.Clamp(catalogSpeakerLoad, 0f, 1f)
                    + 0.35f * fromZo
                    + 0.25f * fromDamping;
        // The floor steps down as damping rises, from 0.12 to 0.08 to 0.04, so loosely damped amps
        // keep some speaker interaction.
        float floor = p.Damping01 >= 0.78f ? 0.04f : p.Damping01 >= 0.65f ? 0.08f : 0.12f;
        float cap = p.Damping01 >= 0.78f ? 0.42f : 1f; // well-damped amps must not depend on speaker loading for identity
        return Math.Clamp(blend, floor, cap);
    }

    /// <summary>True for high-damping gear that hits hard but stays short on the note.</summary>
    public static bool IsTightBassClass(TubeAmpId amp)
    {
        // Normalizing first lets aliases match. The list overlaps the Mc, Marantz9, Arc/Kt88 and
        // ValveKingAi branches of For, but it is kept separately.
        amp = TubeAmpCatalog.Normalize(amp);
        return amp is TubeAmpId.Kt88UlPp or TubeAmpId.ArcVtKt88 or TubeAmpId.Arc6550
            or TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75
            or TubeAmpId.Marantz9 or TubeAmpId.ValveKingAi;
    }

    /// <summary>
    /// Merges a caller NFB network (beta + filter poles) with the class profile: unset fields fall back
    /// to the profile, and class comp is blended in when the pack has none but the class uses feedback.
    /// Without a pack the profile's class network is returned.
    /// </summary>
    public static AmpNfbNetwork MergeNfb(in Profile p, AmpNfbNetwork? pack)
    {
        // A pack field counts as unset when it is negative for Beta, 0.04 or less for MidPole, and
        // 0.015 or less for SlowPole. Unset fields take the class value.
        if (pack is { } n)
        {
            float beta = n.Beta >= 0f ? n.Beta : p.NfbBeta;
            float mid = n.MidPole > 0.04f ? n.MidPole : p.NfbMidPole;
            float slow = n.SlowPole > 0.015f ? n.SlowPole : p.NfbSlowPole;
            // A pack comp above 0.01 is kept as is, and so is any pack comp when the class has
            // almost no feedback. Otherwise the class comp acts as a minimum. Example: the Mc
            // class (β 0.35) with pack comp 0 gives 0.30, while an SE class keeps 0.
            float comp = (n.CompAmount > 0.01f || p.NfbBeta < 0.02f)
                ? n.CompAmount
                : Math.Max(n.CompAmount, p.NfbComp);
            // All four values are clamped after merging. The label reports the unclamped beta.
            return new AmpNfbNetwork
            {
                Beta = Math.Clamp(beta, 0f, 0.45f),
                MidPole = Math.Clamp(mid, 0.05f, 0.35f),
                SlowPole = Math.Clamp(slow, 0.02f, 0.15f),
                CompAmount = Math.Clamp(comp, 0f, 0.55f),
                Source = string.IsNullOrEmpty(n.Source)
                    ? $"System class β={beta:0.00}"
                    : n.Source + " · class poles",
            };
        }

        // Without a pack only beta is clamped; the poles and comp come straight from the profile.
        return new AmpNfbNetwork
        {
            Beta = Math.Clamp(p.NfbBeta, 0f, 0.45f),
            MidPole = p.NfbMidPole,
            SlowPole = p.NfbSlowPole,
            CompAmount = p.NfbComp,
            Source = $"AmpSonicParity NFB class β={p.NfbBeta:0.00}",
        };
    }

    /// <summary>
    /// Bends a drive intensity by the line-stage law. <paramref name="law01"/> comes from
    /// <see cref="Profile.LineDriveLaw"/> — 0 leaves the intensity unchanged.
    /// </summary>
    /// <param name="intensity01">raw 0..1 drive intensity.</param>
    /// <param name="law01">how aggressively to bend the intensity.</param>
    public static float MapLineDriveLaw(float intensity01, float law01)
    {
        // Inputs outside 0–1 are clamped first, so the power below never sees a negative base.
        intensity01 = Math.Clamp(intensity01, 0f, 1f);
        law01 = Math.Clamp(law01, 0f, 1f);
        // Laws below 0.02, including the 0 set by every non-line branch, return the intensity
        // unchanged.
        if (law01 < 0.02f)
            return intensity01;

        // exponent holds back the dial on line stages
        float exponent = 1f + 0.55f * law01;
        // The exponent runs from 1 to 1.55, and the endpoints 0 and 1 stay fixed. Example: law
        // 0.85 gives exponent 1.4675, so intensity 0.5 maps to about 0.36.
        return MathF.Pow(intensity01, exponent);
    }

    /// <summary>
    /// Clip shaping past the knee: smoothstep blend weight <c>[0,1]</c> plus even/odd multipliers.
    /// </summary>
    public static (float blend, float evenMul, float oddMul) ClipShape(in Profile p, float absSample)
    {
        // The knee is floored at 0.4, and samples at or below it return neutral (0, 1, 1).
        float knee = Math.Max(0.4f, p.OverloadKnee);
        if (absSample <= knee)
            return (0f, 1f, 1f);

        // The span floor of 0.08 guards knees at or above 0.97 (ValveKingAi's 0.99 gives exactly
        // 0.06, raised to 0.08). t then goes through the same smoothstep as OverloadScale.
        float t = Math.Clamp((absSample - knee) / Math.Max(0.08f, 1.05f - knee), 0f, 1f);
        t = t * t * (3f - 2f * t);

        // ClipBlend is scaled by 0.55–1.0, clamped to 0.25–0.95, then multiplied by t, so the
        // weight starts at 0 at the knee. Example: knee 0.7, sample 0.875 and ClipBlend 0.55 give
        // t 0.5 and a blend of 0.213.
        float blend = Math.Clamp(p.ClipBlend * (0.55f + 0.45f * t), 0.25f, 0.95f) * t;
        // At that same t of 0.5, biases of 0.4 give even 1.17 and odd 1.18. At full clip they
        // reach 1 + 0.85 × bias and 1 + 0.90 × bias.
        float even = 1f + p.ClipEvenBias * t * 0.85f;
        float odd = 1f + p.ClipOddBias * t * 0.90f;
        return (blend, even, odd);
    }
}
