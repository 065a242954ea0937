/*
 * Calibrates residual harmonic gains for a tube model, optionally inside an amp, by synthesising 1
 * kHz test tones at 48 kHz through a plate model and a polynomial residual, then reading H2/H3/H4
 * with single-bin DFT sums. Calibrate normalises its inputs and lets an amp profile override the
 * reference-pre flag before keying the cache, so CalibrateCore runs once per key until ClearCache
 * empties it. CalibrateCore solves gains at each drive level, takes a weighted average, then
 * applies in turn plate-primacy trims, class floors, an IMD limit and amp-profile scaling, and
 * finally solves the basis gains. At run time InterpolateLevels3 blends the per-level anchors by
 * envelope, and ResidualHarmonics, ResidualForStageRole and MeasurementClassResidual produce the
 * residual sample by sample.
 */
using System.Collections.Concurrent;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Closed-loop calibration toward published bottle-tube targets (see TubeLiteratureSignature).
/// <para>Per-level gains fill the gap between the bare plate harmonics and the target;
/// the averaged gains are then trimmed for plate primacy, IMD and the amp profile.</para>
/// </summary>
public static class TubeSignatureCalibrator
{
    /// <summary>
    /// Test-tone frequency for every single-tone measurement. At 48 kHz one cycle is exactly 48
    /// samples, so the period trim in MeasureResidualSpectrum and MeasureComposite leaves whole
    /// cycles.
    /// </summary>
    private const float ToneHz = 1000f;
    /// <summary>
    /// Sine peak amplitudes, each calibrated separately. Their envelope anchors are clamp(2.15·amp)
    /// = 0.215, 0.387, 0.602 and 0.903. Indices 1 and 2 count double in the average, and index 1
    /// (0.18) supplies the plate values shown in the report.
    /// </summary>
    private static readonly float[] DriveAmps = { 0.10f, 0.18f, 0.28f, 0.42f };
    /// <summary>
    /// Keyed by CalKey. If two threads miss the same key at once, both run CalibrateCore and the
    /// later write replaces the earlier one. Entries stay until ClearCache runs.
    /// </summary>
    private static readonly ConcurrentDictionary<long, ResidualGains> CalCache = new();

    /// <summary>
    /// H2, H3 and H4 are linear amplitude ratios to the fundamental; Db turns 0.01 into −40 dB. Imd
    /// is compared against the difference-tone ratio returned by MeasureCompositeImd.
    /// </summary>
    public readonly struct HarmonicTarget
    {
        public float H2 { get; init; }
        public float H3 { get; init; }
        public float H4 { get; init; }
        public float Imd { get; init; }
        /// <summary>Measurable plate fundamental (headroom / out guard), not gain calibration.</summary>
        public float FundRms { get; init; }
        /// <summary>
        /// Free text: it is carried into the report chain and extended by TargetForReferencePre,
        /// but it never enters the gain arithmetic here.
        /// </summary>
        public string Note { get; init; }
    }

    /// <summary>
    /// One calibration anchor per drive level. InterpolateLevels3 expects Env to rise from one
    /// element to the next, which holds because DriveAmps is ascending.
    /// </summary>
    public readonly struct LevelGain
    {
        public float Env { get; init; }
        public float EvenGain { get; init; }
        public float OddGain { get; init; }
        public float H4Gain { get; init; }
    }

    public readonly struct ResidualGains
    {
        public float EvenGain { get; init; }
        public float OddGain { get; init; }
        public float H4Gain { get; init; }
        /// <summary>
        /// CalibrateCore always writes 1 here; the computed plate weight is returned in
        /// PlatePrimacy.
        /// </summary>
        public float PlateWeight { get; init; }
        /// <summary>
        /// Target FundRms divided by the bare-plate RMS at drive index 1, clamped to [0.55, 1.75].
        /// </summary>
        public float OutScaleMul { get; init; }
        public float IrWet { get; init; }
        public float OtWet { get; init; }
        /// <summary>
        /// Bare-plate H2 ratio measured at DriveAmps[1], taken before any residual is added.
        /// </summary>
        public float MeasuredH2 { get; init; }
        public float MeasuredH3 { get; init; }
        /// <summary>
        /// Composite IMD after any IMD rescale, so it reflects the final averaged gains.
        /// </summary>
        public float MeasuredImd { get; init; }
        public float TargetH2 { get; init; }
        public float TargetH3 { get; init; }
        public float TargetH4 { get; init; }
        /// <summary>RMS-domain orthogonal measurement-class trims (even z²−½m², odd z³−¾mz, h4 z⁴−m²z²+⅛m⁴).</summary>
        public float AuthEvenGain { get; init; }
        public float AuthOddGain { get; init; }
        public float AuthH4Gain { get; init; }
        /// <summary>Amp sonic parity (damping / overload), distinct from metric harmonic trims.</summary>
        public AmpSonicParity.Profile Parity { get; init; }
        public float QPointMa { get; init; }
        /// <summary>Plate harmonic primacy weight; higher when the bare plate already reaches the target.</summary>
        public float PlatePrimacy { get; init; }
        /// <summary>
        /// Per-level anchors, rescaled together with the averages whenever the IMD, primacy or amp
        /// trims run.
        /// </summary>
        public LevelGain[] Levels { get; init; }
        public string Report { get; init; }
    }

    /// <summary>Legacy published seeds.</summary>
    public static HarmonicTarget TargetForPublishedSeed(TubeModelId id) => id switch
    {
        TubeModelId.Au7 => new HarmonicTarget { H2 = 0.0012f, H3 = 0.00035f, H4 = 0.0001f, Imd = 0.0008f, FundRms = 0.13f, Note = "12AU7 class-A ~−58/−69 dB (RCA buffer OP)" },
        TubeModelId.Dj8 => new HarmonicTarget { H2 = 0.0022f, H3 = 0.00045f, H4 = 0.00015f, Imd = 0.0014f, FundRms = 0.14f, Note = "6DJ8/ECC88 line ~−53/−67 dB class-A (high gm)" },
        TubeModelId.At7 => new HarmonicTarget { H2 = 0.0055f, H3 = 0.0018f, H4 = 0.00035f, Imd = 0.0035f, FundRms = 0.16f, Note = "12AT7 driver ~−45/−55 dB" },
        TubeModelId.Ax7 => new HarmonicTarget { H2 = 0.012f, H3 = 0.0025f, H4 = 0.0007f, Imd = 0.0075f, FundRms = 0.17f, Note = "12AX7 line gain ~−38/−52 dB H2 bloom" },
        TubeModelId.B300 => new HarmonicTarget { H2 = 0.024f, H3 = 0.00085f, H4 = 0.0032f, Imd = 0.013f, FundRms = 0.14f, Note = "300B SE H2-dominant + H4 (WE OP)" },
        TubeModelId.A3 => new HarmonicTarget { H2 = 0.019f, H3 = 0.001f, H4 = 0.0026f, Imd = 0.010f, FundRms = 0.14f, Note = "2A3 SE elegant H2 + mild H4 (RCA OP)" },
        TubeModelId.El34 => new HarmonicTarget { H2 = 0.0016f, H3 = 0.0065f, H4 = 0.00035f, Imd = 0.005f, FundRms = 0.16f, Note = "EL34 UL/PP + NFB odd-lean" },
        TubeModelId.Kt88 => new HarmonicTarget { H2 = 0.0012f, H3 = 0.0054f, H4 = 0.00028f, Imd = 0.0042f, FundRms = 0.16f, Note = "KT88 UL/PP clean even, firm odd (Koren KT88)" },
        TubeModelId.El84 => new HarmonicTarget { H2 = 0.0016f, H3 = 0.0048f, H4 = 0.00032f, Imd = 0.0038f, FundRms = 0.15f, Note = "EL84 UL/PP mild odd + soft even (Philips/6P14P hi-fi class)" },
        TubeModelId.Sn7 => new HarmonicTarget { H2 = 0.0020f, H3 = 0.00050f, H4 = 0.00014f, Imd = 0.0013f, FundRms = 0.14f, Note = "6SN7 class-A dual ~−54/−66 dB (RCA dual OP)" },
        TubeModelId.Ef86 => new HarmonicTarget { H2 = 0.0035f, H3 = 0.0022f, H4 = 0.00040f, Imd = 0.0028f, FundRms = 0.15f, Note = "EF86 voltage pentode ~−49/−53 dB (Mullard front OP)" },
        TubeModelId.Kt66 => new HarmonicTarget { H2 = 0.0015f, H3 = 0.0058f, H4 = 0.00032f, Imd = 0.0045f, FundRms = 0.16f, Note = "KT66 UL/PP + NFB odd-lean (GEC / Quad class)" },
        TubeModelId.U6550 => new HarmonicTarget { H2 = 0.0011f, H3 = 0.0050f, H4 = 0.00026f, Imd = 0.0039f, FundRms = 0.16f, Note = "6550 UL/PP clean even, firm odd (US beam class)" },
        TubeModelId.L6Gc => new HarmonicTarget { H2 = 0.0017f, H3 = 0.0055f, H4 = 0.00034f, Imd = 0.0044f, FundRms = 0.15f, Note = "6L6GC UL/PP mild colour (McIntosh/Fisher class)" },
        TubeModelId.Sl7 => new HarmonicTarget { H2 = 0.0085f, H3 = 0.0020f, H4 = 0.00055f, Imd = 0.0055f, FundRms = 0.16f, Note = "6SL7 high-μ dual ~−41/−54 dB (Citation-class line)" },
        TubeModelId.B845 => new HarmonicTarget { H2 = 0.022f, H3 = 0.0009f, H4 = 0.0030f, Imd = 0.012f, FundRms = 0.14f, Note = "845 SE H2-dominant + H4 (HV SET class)" },
        TubeModelId.E5687 => new HarmonicTarget { H2 = 0.0014f, H3 = 0.00040f, H4 = 0.00012f, Imd = 0.0009f, FundRms = 0.13f, Note = "5687 driver dual ~−57/−68 dB (high current, clean)" },
        TubeModelId.U7591 => new HarmonicTarget { H2 = 0.0016f, H3 = 0.0052f, H4 = 0.00032f, Imd = 0.0040f, FundRms = 0.15f, Note = "7591A UL/PP mild colour (Fisher/Scott class)" },
        _ => new HarmonicTarget { H2 = 0.004f, H3 = 0.001f, H4 = 0.0002f, Imd = 0.0025f, FundRms = 0.15f, Note = "default" },
    };

    /// <summary>
    /// Calibration does not use this; CalibrateCore reads its target from
    /// TubeDemoTargetCatalog.EffectiveTarget.
    /// </summary>
    public static HarmonicTarget TargetFor(TubeModelId id) => TubeLiteratureSignature.BottleTarget(id);

    /// <summary>
    /// Scales the bottle target down and keeps FundRms. For example H2 0.010 becomes 0.0072 and Imd
    /// 0.005 becomes 0.00325.
    /// </summary>
    public static HarmonicTarget TargetForReferencePre(TubeModelId id)
    {
        HarmonicTarget b = TubeLiteratureSignature.BottleTarget(id);
        return new HarmonicTarget
        {
            H2 = b.H2 * 0.72f,
            H3 = b.H3 * 0.62f,
            H4 = b.H4 * 0.55f,
            Imd = b.Imd * 0.65f,
            FundRms = b.FundRms,
            Note = b.Note + " · REF PRE (NFB-clean)",
        };
    }

    /// <summary>
    /// Shorthand for the bottle target with no amp profile.
    /// </summary>
    public static ResidualGains Calibrate(TubeModelId id) => Calibrate(id, referencePre: false);

    public static ResidualGains Calibrate(TubeModelId id, bool referencePre) =>
        Calibrate(id, referencePre, TubeAmpId.None);

    /// <summary>
    /// Clears the colour engine's trim cache as well, so both layers recompute on their next use.
    /// </summary>
    public static void ClearCache()
    {
        CalCache.Clear();
        Dsp.Tube.TubeColorEngine.ClearAuthTrimCache();
    }

    /// <summary>
    /// Puts the id in the upper 32 bits, the flag at bit 16 and the amp in the low bits. Keys stay
    /// distinct only while the amp's integer value lies in 0..65535.
    /// </summary>
    private static long CalKey(TubeModelId id, bool referencePre, TubeAmpId amp) =>
        ((long)(int)id << 32) | ((long)(referencePre ? 1 : 0) << 16) | (long)(int)amp;

    public static ResidualGains Calibrate(TubeModelId id, bool referencePre, TubeAmpId amp)
    {
        // Normalising before building the key lets aliases of one model or amp share a single
        // cache entry.
        id = TubeModelProfile.Normalize(id);
        amp = TubeAmpCatalog.Normalize(amp);
        TubeAmpProfile? ampProf = TubeAmpCatalog.Get(amp);
        // When an amp profile exists, its UseReferencePre replaces the caller's flag, and the key
        // below is built from the replaced value.
        if (ampProf.HasValue)
            referencePre = ampProf.Value.UseReferencePre;

        long cacheKey = CalKey(id, referencePre, amp);
        if (CalCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var result = CalibrateCore(id, referencePre, amp, ampProf);
        CalCache[cacheKey] = result;
        return result;
    }

    private static ResidualGains CalibrateCore(
        TubeModelId id,
        bool referencePre,
        TubeAmpId amp,
        TubeAmpProfile? ampProf)
    {
        // The reference-pre plate parameters pair with the reference-pre target, so the deficits
        // below compare like with like.
        var plateKp = referencePre ? KorenParams.ForReferencePre(id) : KorenParams.For(id);
        HarmonicTarget target = TubeDemoTargetCatalog.EffectiveTarget(amp, id, referencePre);

        var profile = TubeModelProfile.Get(id);
        // One zero-input step from a fresh state gives the quiescent plate current. The factor
        // 1000 converts it to the mA value shown in the report.
        var qState = default(KorenPlateState);
        qState.EnsureInit(in plateKp);
        _ = qState.Process(0f, in plateKp, 1f, 1f, 1f, -1f, 0f, 0f);
        float qPointMa = qState.LastIp * 1000f;

        var levels = new LevelGain[DriveAmps.Length];
        // Weighted sums of the per-level gains; w collects the weights 1, 2, 2 and 1, which total
        // 6.
        double sumEven = 0, sumOdd = 0, sumH4 = 0, w = 0;
        float plateH2At035 = 0f, plateH3At035 = 0f, plateFundAt035 = 0f;
        // An amp profile decides the topology through the amp catalog; with no profile, the tube
        // profile's own flag is used.
        bool pushPull = ampProf.HasValue ? TubeAmpCatalog.IsPushPullPower(amp) : profile.UsePushPull;

        for (int i = 0; i < DriveAmps.Length; i++)
        {
            float driveAmp = DriveAmps[i];

            // Bare plate with no residual, drive 1 and 12 cycles (576 samples). The floors that
            // follow keep every later division finite.
            var (pH2, pH3, pH4, pFund) = MeasurePlateSpectrum4(in plateKp, 1.0f, driveAmp, nCycles: 12);
            pH2 = MathF.Max(pH2, 1e-8f);
            pH3 = MathF.Max(pH3, 1e-8f);
            pH4 = MathF.Max(pH4, 1e-8f);
            pFund = MathF.Max(pFund, 1e-8f);

            float delE;
            float delO;
            float delH4;
            // The same scale as the envelope anchor, but capped at 1.10 instead of 1; for drive
            // 0.28 it gives 0.602.
            float ampPeak = Math.Clamp(2.15f * driveAmp, 0.05f, 1.10f);
            if (amp != TubeAmpId.None)
            {
                // The amp's THD-versus-power multipliers shape the desired levels. H4 follows a
                // blend weighted 85% to the even multiplier and 15% to the odd one.
                var (sH2, sH3) = TubeMeasurementSignature.ThdVsPowerMul(amp, ampPeak);
                delE = target.H2 * sH2;
                delO = target.H3 * sH3;
                delH4 = target.H4 * (0.85f * sH2 + 0.15f * sH3);
            }
            else
            {
                // Power laws around drive 0.22. At 0.42 the scale is 1.909, so H2 grows ×2.06, H3
                // ×3.53 and H4 ×4.72. The 0.25 floor only applies below drive 0.055, which no
                // entry in DriveAmps reaches.
                float ampScale = driveAmp / 0.22f;
                delE = target.H2 * MathF.Pow(MathF.Max(0.25f, ampScale), 1.12f);
                delO = target.H3 * MathF.Pow(MathF.Max(0.25f, ampScale), 1.95f);
                delH4 = target.H4 * MathF.Pow(MathF.Max(0.25f, ampScale), 2.40f);
            }

            if (pushPull)
            {
                delE *= 0.75f;
                delH4 *= 0.40f;
            }

            // Only the part the plate falls short of needs residual. Each deficit is zero once the
            // plate meets or passes the desired level.
            float dE = MathF.Max(0f, delE - pH2);
            float dO = MathF.Max(0f, delO - pH3);
            float dH4 = MathF.Max(0f, delH4 - pH4);

            // Residual alone at unit gains. Ten cycles give 480 samples, clamped up to 512 and
            // then trimmed back to 480, a whole number of periods.
            var (uH2, uH3Raw, uH4Raw, uFund) = MeasureResidualSpectrum(
                in profile,
                driveAmp,
                1f,
                1f,
                1f,
                nCycles: 10);
            // The residual's ratios are relative to its own fundamental. Multiplying by residual
            // RMS over plate RMS expresses each unit contribution on the plate's scale, so that
            // deficit divided by contribution gives a gain.
            uFund = MathF.Max(uFund, 1e-8f);
            float uE = uH2 * uFund / pFund;
            float uO = uH3Raw * uFund / pFund;
            float uH4 = uH4Raw * uFund / pFund;

            uE = MathF.Max(uE, 1e-8f);
            uO = MathF.Max(uO, 1e-8f);
            uH4 = MathF.Max(uH4, 1e-8f);

            // For example a deficit of 0.004 over a unit contribution of 0.002 gives a gain of
            // 2.0, capped at 4.5 (3.5 for H4).
            float evenGain = Math.Clamp(dE / uE, 0f, 4.5f);
            float oddGain = Math.Clamp(dO / uO, 0f, 4.5f);
            float h4Gain = Math.Clamp(dH4 / uH4, 0f, 3.5f);

            // A plate already more than 8% above the desired level has a zero deficit, so the gain
            // becomes the topology floor: for even 0.04 push-pull and 0.10 otherwise. Between 0%
            // and 8% over, the gain stays 0.
            if (pH2 > delE * 1.08f)
                evenGain = MathF.Max(evenGain * 0.12f, pushPull ? 0.04f : 0.10f);
            if (pH3 > delO * 1.08f)
                oddGain = MathF.Max(oddGain * 0.18f, pushPull ? 0.22f : 0.08f);
            if (pH4 > delH4 * 1.08f)
                h4Gain = MathF.Max(h4Gain * 0.12f, profile.IsDht ? 0.12f : 0.04f);

            // Applied after the floor, so the push-pull even floor ends at 0.04 × 0.18 = 0.0072.
            if (pushPull)
                evenGain *= 0.18f;

            // Plate plus residual at the solved gains, checking what the two produce together.
            var (cH2, cH3, cH4, _) = MeasureComposite(
                in plateKp,
                in profile,
                driveAmp,
                evenGain,
                oddGain,
                h4Gain,
                nCycles: 10);

            // One proportional correction with no remeasure. For example a desired 0.01 against a
            // measured 0.015 scales the gain by 0.667. The 15% margin leaves small overshoots
            // alone.
            if (cH2 > delE * 1.15f && evenGain > 0f)
                evenGain *= delE / MathF.Max(1e-8f, cH2);
            if (cH3 > delO * 1.15f && oddGain > 0f)
                oddGain *= delO / MathF.Max(1e-8f, cH3);
            if (cH4 > delH4 * 1.15f && h4Gain > 0f)
                h4Gain *= delH4 / MathF.Max(1e-8f, cH4);

            evenGain = Math.Clamp(evenGain, 0f, 4.5f);
            oddGain = Math.Clamp(oddGain, 0f, 4.5f);
            h4Gain = Math.Clamp(h4Gain, 0f, 3.5f);

            // Envelope at which this anchor applies; see the anchors listed for DriveAmps.
            float env = Math.Clamp(driveAmp * 2.15f, 0.05f, 1f);
            levels[i] = new LevelGain { Env = env, EvenGain = evenGain, OddGain = oddGain, H4Gain = h4Gain };

            // The two middle levels count double, so the average leans toward moderate drive.
            double mid = i == 1 || i == 2 ? 2.0 : 1.0;
            sumEven += evenGain * mid;
            sumOdd += oddGain * mid;
            sumH4 += h4Gain * mid;
            w += mid;

            // Only index 1 is kept for the primacy trims, the output scale and the report.
            if (i == 1)
            {
                plateH2At035 = pH2;
                plateH3At035 = pH3;
                plateFundAt035 = pFund;
            }
        }

        // The averages are capped at 4, tighter than the 4.5 per-level cap for even and odd.
        float avgE = Math.Clamp((float)(sumEven / Math.Max(1e-9, w)), 0f, 4f);
        float avgO = Math.Clamp((float)(sumOdd / Math.Max(1e-9, w)), 0f, 4f);
        float avgH4 = Math.Clamp((float)(sumH4 / Math.Max(1e-9, w)), 0f, 3.5f);

        float plateWeight = 1f;
        // Plate primacy. Plate H2 0.008 against a target of 0.01 gives ratio 0.8 and scale
        // (0.8−0.55)/0.45 = 0.556, so avgE ×0.656, avgH4 ×0.733 and plateWeight becomes 0.91.
        if (plateH2At035 > 1e-8f && target.H2 > 1e-8f)
        {
            float plateRatio = Math.Clamp(plateH2At035 / target.H2, 0f, 1.25f);
            if (plateRatio >= 0.55f)
            {
                float primacyScale = Math.Clamp((plateRatio - 0.55f) / 0.45f, 0f, 1f);
                avgE *= 1f - 0.62f * primacyScale;
                avgH4 *= 1f - 0.48f * primacyScale;
                plateWeight = Math.Clamp(0.55f + 0.45f * plateRatio, 0.55f, 1f);
            }
            else
            {
                // A weaker plate gets a weight of 0.40 to 0.70. For ratio 0.3 that is 0.52.
                plateWeight = Math.Clamp(0.40f + 0.40f * plateRatio, 0.40f, 0.70f);
            }
        }

        // Push-pull only: a plate already close to the H3 target cuts the odd residual. The weight
        // takes the larger of the even and odd estimates.
        if (pushPull && plateH3At035 > 1e-8f && target.H3 > 1e-8f)
        {
            float h3Ratio = Math.Clamp(plateH3At035 / target.H3, 0f, 1.25f);
            if (h3Ratio >= 0.55f)
            {
                float primacyScale = Math.Clamp((h3Ratio - 0.55f) / 0.45f, 0f, 1f);
                avgO *= 1f - 0.55f * primacyScale;
                plateWeight = MathF.Max(plateWeight, Math.Clamp(0.55f + 0.40f * h3Ratio, 0.55f, 1f));
            }
        }

        // Amp-profile floors stop the averages from collapsing toward zero after the trims.
        // Single-ended DHT and the listed amps get the highest even and H4 floors, and the listed
        // coloured push-pull amps get a higher odd floor.
        if (ampProf.HasValue)
        {
            float floorE;
            float floorO;
            float floorH4;
            if (!pushPull
                && (profile.IsDht
                    || amp is TubeAmpId.Sn7Line or TubeAmpId.Ef86Line
                    || amp is TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.We845Se))
            {
                floorE = 0.28f;
                floorO = 0.06f;
                floorH4 = 0.18f;
            }
            else if (pushPull)
            {
                bool colouredPp = amp is TubeAmpId.El34UlPp or TubeAmpId.El84Leak
                    or TubeAmpId.Kt88UlPp or TubeAmpId.QuadII;
                floorE = colouredPp ? 0.08f : 0.05f;
                floorO = colouredPp ? 0.38f : 0.32f;
                floorH4 = 0.06f;
            }
            else
            {
                floorE = 0.10f;
                floorO = 0.05f;
                floorH4 = 0.04f;
            }

            avgE = MathF.Max(avgE, floorE);
            avgO = MathF.Max(avgO, floorO);
            avgH4 = MathF.Max(avgH4, floorH4);
        }

        // Two tones at 700 and 1900 Hz, 0.14 each. Eight cycles of the 1200 Hz difference give 320
        // samples, which the clamp raises to 1024.
        float measImd = MeasureCompositeImd(in plateKp, in profile, avgE, avgO, avgH4, 700f, 1900f, 0.14f, 8);
        float imdScale = 1f;
        // Above 118% of the target, the scale is target/measured, limited to [0.35, 1]. Measured
        // 0.02 against 0.01 gives 0.5: even and H4 ×0.5, odd ×√0.5 ≈ 0.707. The remeasure only
        // feeds the report and is not iterated.
        if (target.Imd > 1e-8f && measImd > target.Imd * 1.18f)
        {
            imdScale = Math.Clamp(target.Imd / MathF.Max(1e-8f, measImd), 0.35f, 1f);
            avgE *= imdScale;
            avgO *= MathF.Sqrt(imdScale);
            avgH4 *= imdScale;
            measImd = MeasureCompositeImd(in plateKp, in profile, avgE, avgO, avgH4, 700f, 1900f, 0.14f, 6);
        }

        // Runs when the IMD trim applied or plateWeight is above 0.7, which only the primacy
        // branches produce. Each level is multiplied by final average over raw unclamped mean, so
        // the per-level gains take on every change made above, floors included.
        if (imdScale < 0.999f || plateWeight > 0.7f)
        {
            float rawE = (float)(sumEven / Math.Max(1e-9, w));
            float rawO = (float)(sumOdd / Math.Max(1e-9, w));
            float rawH4 = (float)(sumH4 / Math.Max(1e-9, w));
            for (int i = 0; i < levels.Length; i++)
            {
                var lv = levels[i];
                levels[i] = new LevelGain
                {
                    Env = lv.Env,
                    EvenGain = Math.Clamp(lv.EvenGain * (avgE / MathF.Max(1e-6f, rawE)), 0f, 4.5f),
                    OddGain = Math.Clamp(lv.OddGain * (avgO / MathF.Max(1e-6f, rawO)), 0f, 4.5f),
                    H4Gain = Math.Clamp(lv.H4Gain * (avgH4 / MathF.Max(1e-6f, rawH4)), 0f, 3.5f),
                };
            }
        }

        // With no FundRms target the plate's own RMS is used, so outScale stays 1. A target of
        // 0.15 against a plate RMS of 0.12 gives 1.25.
        float fundTgt = target.FundRms > 1e-6f ? target.FundRms : plateFundAt035;
        float outScale = 1f;
        if (plateFundAt035 > 1e-6f && fundTgt > 1e-6f)
            outScale = Math.Clamp(fundTgt / plateFundAt035, 0.55f, 1.75f);

        // Default wet amounts by class, checked in order: DHT, then push-pull, then the Au7 id,
        // then all other models.
        float irWet = profile.IsDht ? 0.16f : pushPull ? 0.22f : profile.Id == TubeModelId.Au7 ? 0.08f : 0.14f;
        float otWet = profile.IsDht ? 0.58f : pushPull ? 0.42f : profile.Id == TubeModelId.Au7 ? 0.26f : 0.38f;
        // Single-ended power-pentode ids used inside an amp profile replace the class defaults
        // just chosen.
        bool sePowerPentode =
            ampProf.HasValue && !pushPull && !profile.IsDht
            && profile.Id is TubeModelId.El34 or TubeModelId.Kt88 or TubeModelId.El84
                or TubeModelId.Kt66 or TubeModelId.U6550 or TubeModelId.L6Gc;
        if (sePowerPentode)
        {
            irWet = 0.18f;
            otWet = 0.55f;
        }

        if (ampProf.HasValue)
        {
            TubeAmpProfile apF = ampProf.Value;
            // Primacy is clamped to [0.55, 1.05] and scales the averages and every level alike; H4
            // uses primacy + 0.04.
            float primacy = Math.Clamp(apF.ResidualPrimacy, 0.55f, 1.05f);
            if (apF.UseReferencePre)
            {
                // A reference-pre amp caps the wet amounts; a single-ended DHT amp raises them
                // instead.
                irWet = MathF.Min(irWet, 0.05f);
                otWet = MathF.Min(otWet, 0.12f);
            }
            else if (!pushPull && profile.IsDht)
            {
                irWet = MathF.Max(irWet, 0.17f);
                otWet = MathF.Max(otWet, 0.60f);
            }

            avgE *= primacy;
            avgO *= primacy;
            avgH4 *= Math.Clamp(primacy + 0.04f, 0.55f, 1.05f);

            // Floors are applied again after the primacy scaling, so a primacy below 1 cannot push
            // a push-pull odd average under 0.28.
            if (pushPull)
            {
                avgO = MathF.Max(avgO, 0.28f);
                avgE = MathF.Max(avgE, 0.04f);
            }
            else if (profile.IsDht
                     || amp is TubeAmpId.Sn7Line or TubeAmpId.Ef86Line)
            {
                avgE = MathF.Max(avgE, 0.25f);
                avgH4 = MathF.Max(avgH4, 0.15f);
            }

            // The calibrated weight is softened slightly and kept inside [0.52, 0.98].
            plateWeight = Math.Clamp(plateWeight * 0.97f, 0.52f, 0.98f);

            // Per-level floors mirror the average floors, so interpolation never reaches zero at
            // any envelope.
            for (int i = 0; i < levels.Length; i++)
            {
                var lv = levels[i];
                levels[i] = new LevelGain
                {
                    Env = lv.Env,
                    EvenGain = MathF.Max(lv.EvenGain * primacy, pushPull ? 0.03f : 0.08f),
                    OddGain = MathF.Max(lv.OddGain * primacy, pushPull ? 0.20f : 0.04f),
                    H4Gain = MathF.Max(lv.H4Gain * Math.Clamp(primacy + 0.04f, 0.55f, 1.05f), 0.03f),
                };
            }
        }
        else if (referencePre)
        {
            irWet = MathF.Min(irWet, 0.05f);
            otWet = MathF.Min(otWet, 0.12f);
            avgE *= 0.88f;
            avgO *= 0.85f;
            avgH4 *= 0.80f;
            plateWeight = Math.Clamp(plateWeight + 0.08f, 0.55f, 1f);
            for (int i = 0; i < levels.Length; i++)
            {
                var lv = levels[i];
                levels[i] = new LevelGain
                {
                    Env = lv.Env,
                    EvenGain = lv.EvenGain * 0.88f,
                    OddGain = lv.OddGain * 0.85f,
                    H4Gain = lv.H4Gain * 0.80f,
                };
            }
        }

        // FundRms × √2 turns a sine RMS into its peak. For example 0.15 gives 0.212, within the
        // [0.08, 0.45] clamp.
        float ampPeakCal = Math.Clamp(target.FundRms * 1.41421356f, 0.08f, 0.45f);
        var (authE, authO, authH4) = SolveAuthGains(in profile, target.H2, target.H3, target.H4, ampPeakCal);
        // Push-pull keeps only 35% of the even basis gain and 25% of the H4 basis gain.
        if (pushPull)
        {
            authE *= 0.35f;
            authH4 *= 0.25f;
        }

        // Per-amp multipliers, clamped to 18 (12 for H4) after scaling.
        var live = ResidualLiveSauce.For(amp);
        authE = Math.Clamp(authE * live.Even, 0f, 18f);
        authO = Math.Clamp(authO * live.Odd, 0f, 18f);
        authH4 = Math.Clamp(authH4 * live.H4, 0f, 12f);

        // Counts as line when the amp runs as reference-pre, or when a listed small-signal id is
        // used with no push-pull and no DHT.
        bool isLine = (ampProf.HasValue && ampProf.Value.UseReferencePre)
            || (!pushPull && !profile.IsDht && profile.Id is
                TubeModelId.Dj8 or TubeModelId.Au7 or TubeModelId.At7 or TubeModelId.Ax7 or TubeModelId.Sn7
                    or TubeModelId.Ef86 or TubeModelId.Sl7 or TubeModelId.E5687);
        AmpSonicParity.Profile parity = AmpSonicParity.For(
            amp, id, pushPull, profile.IsDht, isLine, target.Imd);

        // The report shows the amp's short name, " REF" for reference-pre without an amp, and
        // nothing otherwise.
        string ampTag = ampProf.HasValue
            ? $" [{ampProf.Value.ShortName}]"
            : referencePre ? " REF" : "";
        // Root-sum-square of the three target ratios, shown as a percentage in the report.
        float thd = MathF.Sqrt(target.H2 * target.H2 + target.H3 * target.H3 + target.H4 * target.H4);
        string report =
            $"{profile.ShortName}{ampTag}  Q≈{qPointMa:0.0} mA  ·  plate H2 {Db(plateH2At035)} / H3 {Db(plateH3At035)}  "
            + $"(tgt {Db(target.H2)} / {Db(target.H3)} / {Db(target.H4)} · THD≈{thd * 100f:0.00}%)  ·  "
            + $"IMD {Db(measImd)}  ·  plate {plateWeight * 100f:0}%  ·  out×{outScale:0.00}  ·  "
            + $"res e/o/4 {avgE:0.00}/{avgO:0.00}/{avgH4:0.00}  ·  auth e/o/4 {authE:0.00}/{authO:0.00}/{authH4:0.00}  ·  "
            + $"parity damp={parity.Damping01:0.00} knee={parity.OverloadKnee:0.00}";

        return new ResidualGains
        {
            EvenGain = avgE,
            OddGain = avgO,
            H4Gain = avgH4,
            PlateWeight = 1f,
            OutScaleMul = outScale,
            IrWet = irWet,
            OtWet = otWet,
            MeasuredH2 = plateH2At035,
            MeasuredH3 = plateH3At035,
            MeasuredImd = measImd,
            TargetH2 = target.H2,
            TargetH3 = target.H3,
            TargetH4 = target.H4,
            AuthEvenGain = authE,
            AuthOddGain = authO,
            AuthH4Gain = authH4,
            Parity = parity,
            QPointMa = qPointMa,
            PlatePrimacy = plateWeight,
            Levels = levels,
            Report = report,
        };
    }

    /// <summary>
    /// For example 0.01 gives "−40.0 dB". Ratios at or below 1e-9 print as minus infinity so the
    /// log is never taken of zero.
    /// </summary>
    internal static string Db(float r) =>
        r <= 1e-9f ? "—∞" : $"{20.0 * Math.Log10(r):0.0} dB";

    /// <summary>
    /// RMS-domain solve against the measured harmonic ratio of each orthogonal basis term at
    /// <paramref name="ampPeak"/> → gains for
    /// <c>G₂(z²−½m²)</c>, <c>G₃(z³−¾mz)</c>, <c>G₄(z⁴−m²z²+⅛m⁴)</c>.
    /// </summary>
    public static (float authEven, float authOdd, float authH4) SolveAuthGains(
        in TubeModelProfile profile,
        float targetH2,
        float targetH3,
        float targetH4,
        float ampPeak)
    {
        // The clamp keeps the measured transfer away from zero. The transfer is roughly a/2 for
        // H2, a²/4 for H3 and a³/8 for H4, so at a = 0.2 a target H2 of 0.01 needs a gain of about
        // 0.1.
        ampPeak = Math.Clamp(ampPeak, 0.05f, 0.5f);

        var (tH2, tH3, tH4) = MeasureBasisTransfer(ampPeak, nCycles: 16);
        tH2 = MathF.Max(tH2, 1e-8f);
        tH3 = MathF.Max(tH3, 1e-8f);
        tH4 = MathF.Max(tH4, 1e-8f);

        // Each gain is target over the measured transfer per unit gain, capped at 16 (12 for H4).
        float gE = Math.Clamp(targetH2 / tH2, 0f, 16f);
        float gO = Math.Clamp(targetH3 / tH3, 0f, 16f);
        float gH4 = Math.Clamp(targetH4 / tH4, 0f, 12f);
        return (gE, gO, gH4);
    }

    /// <summary>Orthogonal class-basis residual for one sample: gains × intensity × basis terms at envelope m.</summary>
    public static float MeasurementClassResidual(
        float dry,
        float scale2,
        float scale3,
        float scale4,
        float intensity,
        float envAbs)
    {
        // Zero intensity or all-zero scales skip the polynomial work.
        if (intensity < 1e-5f || MathF.Abs(scale2) + MathF.Abs(scale3) + MathF.Abs(scale4) < 1e-8f)
            return 0f;

        // The clamp to ±1.8 bounds the fourth-power term on hot input.
        float z=dry;
        if(z>1.80f)z=1.80f;
        else if(z < -1.80f)z=-1.80f;
        float z2 = z * z;
        // The floor keeps m positive when the envelope is silent.
        float m = MathF.Max(envAbs, 0.0001f);
        float m2 = m * m;
        float m4 = m2 * m2;

        // For z = m·sin x these expand to −½m²cos2x, −¼m³sin3x and ⅛m⁴cos4x. When envAbs tracks
        // the peak, each term is therefore a single harmonic with no DC or fundamental.
        float e2 = z2 - 0.5f * m2;
        float e3 = z * z2 - 0.75f * m2 * z;
        float e4 = z2 * z2 - 0.375f * m4 - m2 * e2;

        float c2 = scale2 * intensity * e2;
        float c3 = scale3 * intensity * e3;
        float c4 = scale4 * intensity * e4;
        return c2 + c3 + c4;
    }

    /// <summary>Measured harmonic fraction of nominal residual basis (for scale inversion).</summary>
    public static float BasisUnitH2(float ampPeak)
    {
        // Sweeps 12 cycles (576 samples, raised to 1024 by the clamp) and keeps only the H2 ratio.
        // The other two BasisUnit methods work the same way.
        var (h2, _, _) = MeasureBasisTransfer(Math.Clamp(ampPeak, 0.05f, 0.5f), 12);
        return MathF.Max(h2, 1e-8f);
    }

    public static float BasisUnitH3(float ampPeak)
    {
        var (_, h3, _) = MeasureBasisTransfer(Math.Clamp(ampPeak, 0.05f, 0.5f), 12);
        return MathF.Max(h3, 1e-8f);
    }

    public static float BasisUnitH4(float ampPeak)
    {
        var (_, _, h4) = MeasureBasisTransfer(Math.Clamp(ampPeak, 0.05f, 0.5f), 12);
        return MathF.Max(h4, 1e-8f);
    }

    /// <summary>
    /// Measures how much of each basis term appears at its own harmonic, as RMS relative to the dry
    /// tone's RMS. SolveAuthGains and the BasisUnit methods divide targets by these values.
    /// </summary>
    private static (float even, float odd, float h4) MeasureBasisTransfer(float ampPeak, int nCycles)
    {
        double sr = 48000.0;
        int N = (int)(sr * nCycles / ToneHz);
        N = Math.Clamp(N, 1024, 8192);

        double a = ampPeak;
        // Here m already holds the squared peak and m2 its square, matching m² and m⁴ in
        // MeasurementClassResidual.
        double m = a * a;
        double m2 = m * m;

        double sum2 = 0;
        double c2 = 0, s2 = 0;
        double c3 = 0, s3 = 0;
        double c4 = 0, s4 = 0;

        for (int n = 0; n < N; n++)
        {
            float td = ampPeak * MathF.Sin(2f * MathF.PI * ToneHz * n / (float)sr);
            sum2 += (double)td * td;

            double z = td;
            double z2 = z * z;
            double e2 = z2 - 0.5 * m;
            double e3 = z * z2 - 0.75 * m * z;
            double e4 = z2 * z2 - 0.375 * m2 - m * e2;

            double ph = 2.0 * Math.PI * ToneHz * n / sr;
            double k2 = 2.0 * ph;
            double k3 = 3.0 * ph;
            double k4 = 4.0 * ph;

            c2 += e2 * Math.Cos(k2);
            s2 += e2 * Math.Sin(k2);
            c3 += e3 * Math.Cos(k3);
            s3 += e3 * Math.Sin(k3);
            c4 += e4 * Math.Cos(k4);
            s4 += e4 * Math.Sin(k4);
        }

        double rmsDry = Math.Sqrt(sum2 / N);
        // A silent tone returns unit transfers, so callers never divide by zero.
        if (rmsDry < 1e-12)
            return (1f, 1f, 1f);

        const double invSqrt2 = 0.70710678118;
        // Twice the bin magnitude over N gives the peak amplitude, and ×1/√2 turns it into RMS.
        double mh2 = 2.0 * Math.Sqrt(c2 * c2 + s2 * s2) / N * invSqrt2;
        double mh3 = 2.0 * Math.Sqrt(c3 * c3 + s3 * s3) / N * invSqrt2;
        double mh4 = 2.0 * Math.Sqrt(c4 * c4 + s4 * s4) / N * invSqrt2;
        return ((float)(mh2 / rmsDry), (float)(mh3 / rmsDry), (float)(mh4 / rmsDry));
    }

    /// <summary>Smoothstep interpolation between measured level anchors.</summary>
    public static (float even, float odd, float h4) InterpolateLevels3(LevelGain[] levels, float env)
    {
        // With no anchors the result is neutral unit even and odd with no H4.
        if (levels == null || levels.Length == 0)
            return (1f, 1f, 0f);

        env = Math.Clamp(env, 0f, 1f);
        // Envelopes below the first anchor or above the last hold that end's gains, with no
        // extrapolation.
        if (env <= levels[0].Env)
            return (levels[0].EvenGain, levels[0].OddGain, levels[0].H4Gain);

        for (int i = 1; i < levels.Length; i++)
        {
            if (env <= levels[i].Env)
            {
                var a = levels[i - 1];
                var b = levels[i];
                // Smoothstep for an envelope between anchors. Env 0.5 between 0.387 and 0.602
                // gives t = 0.526, eased to 0.539.
                float t = (env - a.Env) / MathF.Max(1e-5f, b.Env - a.Env);
                t = t * t * (3f - 2f * t);
                return (
                    a.EvenGain + (b.EvenGain - a.EvenGain) * t,
                    a.OddGain + (b.OddGain - a.OddGain) * t,
                    a.H4Gain + (b.H4Gain - a.H4Gain) * t);
            }
        }

        var lastAnchor = levels[^1];
        return (lastAnchor.EvenGain, lastAnchor.OddGain, lastAnchor.H4Gain);
    }

    public static (float even, float odd) InterpolateLevels(LevelGain[] levels, float env)
    {
        var (e, o, _) = InterpolateLevels3(levels, env);
        return (e, o);
    }

    /// <summary>
    /// Per-sample residual. colourAmt scales the even and H4 terms linearly, while the odd term
    /// keeps 60% at colourAmt 0. H4 is weighted by class: full for DHT, 0.15 for push-pull, 0.45
    /// otherwise.
    /// </summary>
    public static float ResidualHarmonics(
        float dry,
        in TubeModelProfile p,
        float colourAmt,
        float evenGain,
        float oddGain,
        float h4Gain)
    {
        // The bias is added before the ±2.4 clamp and removed after, so it only shifts the clamp
        // window to [−2.4−bias, 2.4−bias].
        float bias = p.Asymmetry * 0.22f;
        float z = AudioMath.SoftSaturate((Math.Clamp(dry * p.Drive * (0.92f + 0.12f * colourAmt) + bias, -2.4f, 2.4f) - bias) * 0.85f);
        // z·|z| keeps the sign of z while growing with its square.
        float even = p.EvenK * colourAmt * evenGain * z * MathF.Abs(z);
        float odd = p.OddK * (0.6f + 0.4f * colourAmt) * oddGain * z * z * z;
        float h4Scale = p.IsDht ? 1f : p.UsePushPull ? 0.15f : 0.45f;
        float h4 = p.EvenK * 0.35f * h4Scale * colourAmt * h4Gain * z * MathF.Abs(z) * z * z;
        return (even + odd + h4) * p.Makeup;
    }

    /// <summary>Stage-aware residual colour (driver/buffer/power sub-signatures).</summary>
    public static float ResidualForStageRole(
        float dry,
        in TubeModelProfile p,
        float colourAmt,
        float baseEven,
        float baseOdd,
        float baseH4,
        TubeCircuitStageRole role,
        float stageMix = 1f)
    {
        // The role picks the base-gain mix and an overall weight. Phase-splitter and push-pull
        // power roles drop the even and H4 terms, and unlisted roles pass the bases through at
        // weight stageMix.
        var (even, odd, h4, weight) = role switch
        {
            TubeCircuitStageRole.Gain => (baseEven * 0.35f, baseOdd * 0.25f, baseH4 * 0.15f, 0.22f * stageMix),
            TubeCircuitStageRole.Driver => (baseEven * 0.45f, baseOdd * 0.30f, baseH4 * 0.20f, 0.28f * stageMix),
            TubeCircuitStageRole.PhaseSplitter => (0f, baseOdd * 0.18f, 0f, 0.10f * stageMix),
            TubeCircuitStageRole.Buffer => (baseEven * 0.12f, baseOdd * 0.10f, baseH4 * 0.05f, 0.08f * stageMix),
            TubeCircuitStageRole.PowerSe => (baseEven * 1.05f, baseOdd * 0.55f, baseH4 * 1.15f, 0.85f * stageMix),
            TubeCircuitStageRole.PowerPp => (0f, baseOdd * 1.00f, 0f, 0.80f * stageMix),
            _ => (baseEven, baseOdd, baseH4, stageMix),
        };
        // For example stageMix 0 returns silence without evaluating the residual.
        if (weight < 1e-5f)
            return 0f;
        return ResidualHarmonics(dry, in p, colourAmt, even, odd, h4) * weight;
    }

    /// <summary>
    /// Per-role multipliers; roles not listed get 1.
    /// </summary>
    public static float BiasRecoveryScale(TubeCircuitStageRole role) => role switch
    {
        TubeCircuitStageRole.PowerSe => 1.15f,
        TubeCircuitStageRole.PowerPp => 0.85f,
        TubeCircuitStageRole.Driver => 1.05f,
        TubeCircuitStageRole.Gain => 1.00f,
        TubeCircuitStageRole.PhaseSplitter => 0.75f,
        TubeCircuitStageRole.Buffer => 0.70f,
        _ => 1.0f,
    };

    private static (float h2, float h3, float h4, float fund) MeasureResidualSpectrum(
        in TubeModelProfile profile,
        float amp,
        float evenG,
        float oddG,
        float h4G,
        int nCycles)
    {
        double sr = 48000.0;
        int N = (int)(sr * nCycles / ToneHz);
        N = Math.Clamp(N, 512, 4096);
        // Trims to whole 48-sample periods, so for this stateless, periodic signal each bin sum
        // reads its harmonic without leakage.
        N -= N % (int)(sr / ToneHz);

        double sumC1 = 0, sumS1 = 0, sumC2 = 0, sumS2 = 0, sumC3 = 0, sumS3 = 0, sumC4 = 0, sumS4 = 0;
        double sumY2 = 0;

        for (int n = 0; n < N; n++)
        {
            float t = n / (float)sr;
            float y = ResidualHarmonics(amp * MathF.Sin(2f * MathF.PI * ToneHz * t), in profile, 1f, evenG, oddG, h4G);
            sumY2 += y * y;

            double ph = 2.0 * Math.PI * ToneHz * n / sr;
            double k2 = 2.0 * ph;
            double k3 = 3.0 * ph;
            double k4 = 4.0 * ph;

            sumC1 += y * Math.Cos(ph);
            sumS1 += y * Math.Sin(ph);
            sumC2 += y * Math.Cos(k2);
            sumS2 += y * Math.Sin(k2);
            sumC3 += y * Math.Cos(k3);
            sumS3 += y * Math.Sin(k3);
            sumC4 += y * Math.Cos(k4);
            sumS4 += y * Math.Sin(k4);
        }

        double rawFund = Math.Sqrt(sumC1 * sumC1 + sumS1 * sumS1) / (N * 0.5);
        double mh2 = Math.Sqrt(sumC2 * sumC2 + sumS2 * sumS2) / (N * 0.5);
        double mh3 = Math.Sqrt(sumC3 * sumC3 + sumS3 * sumS3) / (N * 0.5);
        double mh4 = Math.Sqrt(sumC4 * sumC4 + sumS4 * sumS4) / (N * 0.5);

        double fundRms = Math.Sqrt(sumY2 / N);
        // A residual with no fundamental component uses its RMS instead, keeping the ratios
        // finite.
        if (rawFund < 1e-9)
        {
            rawFund = fundRms + 1e-9;
        }

        return ((float)(mh2 / rawFund), (float)(mh3 / rawFund), (float)(mh4 / rawFund), (float)fundRms);
    }

    private static (float h2, float h3, float h4, float fund) MeasureComposite(
        in KorenParams p,
        in TubeModelProfile profile,
        float amp,
        float evenG,
        float oddG,
        float h4G,
        int nCycles)
    {
        double sr = 48000.0;
        int N = (int)(sr * nCycles / ToneHz);
        N = Math.Clamp(N, 512, 4096);
        N -= N % (int)(sr / ToneHz);

        // A fresh plate state is stepped 96 times at zero input so it settles before the tone
        // starts.
        var warm = default(KorenPlateState);
        warm.EnsureInit(in p);
        for (int i = 0; i < 96; i++)
            warm.Process(0f, in p, 1f, 1f, 1f, -1f, 0f, 0f);

        double sCos = 0, sSin = 0, s2Cos = 0, s2Sin = 0, s3Cos = 0, s3Sin = 0, s4Cos = 0, s4Sin = 0, sum2 = 0;
        for (int n = 0; n < N; n++)
        {
            float t = n / (float)sr;
            float dry = amp * MathF.Sin(2f * MathF.PI * ToneHz * t);
            // The residual is driven by the same dry tone and summed with the plate output, as a
            // plate followed by a residual stage would give.
            float wet = warm.Process(dry, in p, 1f, 1f, 1f, -1f, 0f, 0f) + ResidualHarmonics(dry, in profile, 1f, evenG, oddG, h4G);
            sum2 += wet * wet;
            double ph = 2.0 * Math.PI * ToneHz * n / sr;
            double k2 = 2.0 * ph;
            double k3 = 3.0 * ph;
            double k4 = 4.0 * ph;
            sCos += wet * Math.Cos(ph);
            sSin += wet * Math.Sin(ph);
            s2Cos += wet * Math.Cos(k2);
            s2Sin += wet * Math.Sin(k2);
            s3Cos += wet * Math.Cos(k3);
            s3Sin += wet * Math.Sin(k3);
            s4Cos += wet * Math.Cos(k4);
            s4Sin += wet * Math.Sin(k4);
        }

        double mag = Math.Sqrt(sCos * sCos + sSin * sSin) / (N * 0.5);
        double mag2 = Math.Sqrt(s2Cos * s2Cos + s2Sin * s2Sin) / (N * 0.5);
        double mag3 = Math.Sqrt(s3Cos * s3Cos + s3Sin * s3Sin) / (N * 0.5);
        double mag4 = Math.Sqrt(s4Cos * s4Cos + s4Sin * s4Sin) / (N * 0.5);
        double fundRms = Math.Sqrt(sum2 / N);
        // With no fundamental the harmonic ratios return as zeros rather than infinities.
        if (mag < 1e-9)
            return (0f, 0f, 0f, (float)fundRms);
        return ((float)(mag2 / mag), (float)(mag3 / mag), (float)(mag4 / mag), (float)fundRms);
    }

    /// <summary>
    /// Same as MeasurePlateSpectrum4 without H4.
    /// </summary>
    public static (float h2, float h3, float fund) MeasurePlateSpectrum(
        in KorenParams p,
        float drive,
        float amp,
        int nCycles)
    {
        var (h2, h3, _, fund) = MeasurePlateSpectrum4(in p, drive, amp, nCycles);
        return (h2, h3, fund);
    }

    /// <summary>Plate spectrum incl. H4 at a 1 kHz test tone.</summary>
    public static (float h2, float h3, float h4, float fund) MeasurePlateSpectrum4(
        in KorenParams p,
        float drive,
        float amp,
        int nCycles)
    {
        // N is not trimmed to whole periods; 12 cycles (576 samples) happen to be whole, but other
        // counts may not be.
        double sr = 48000.0;
        int N = (int)(sr * nCycles / ToneHz);
        N = Math.Clamp(N, 512, 8192);

        var kp = p;
        var st = default(KorenPlateState);
        st.EnsureInit(in kp);
        // The warm-up uses the caller's drive, so the quiescent state matches the drive used
        // during the tone.
        for (int i = 0; i < 96; i++)
            _ = st.Process(0f, in kp, drive, 1f, 1f, -1f, 0f, 0f);

        double sCos = 0, sSin = 0, s2Cos = 0, s2Sin = 0, s3Cos = 0, s3Sin = 0, s4Cos = 0, s4Sin = 0, sum2 = 0;
        for (int n = 0; n < N; n++)
        {
            float t = n / (float)sr;
            float dry = amp * MathF.Sin(2f * MathF.PI * ToneHz * t);
            float wet = st.Process(dry, in kp, drive, 1f, 1f, -1f, 0f, 0f);
            sum2 += wet * wet;
            double ph = 2.0 * Math.PI * ToneHz * n / sr;
            double k2 = 2.0 * ph;
            double k3 = 3.0 * ph;
            double k4 = 4.0 * ph;
            sCos += wet * Math.Cos(ph);
            sSin += wet * Math.Sin(ph);
            s2Cos += wet * Math.Cos(k2);
            s2Sin += wet * Math.Sin(k2);
            s3Cos += wet * Math.Cos(k3);
            s3Sin += wet * Math.Sin(k3);
            s4Cos += wet * Math.Cos(k4);
            s4Sin += wet * Math.Sin(k4);
        }

        double mag = Math.Sqrt(sCos * sCos + sSin * sSin) / (N * 0.5);
        double mag2 = Math.Sqrt(s2Cos * s2Cos + s2Sin * s2Sin) / (N * 0.5);
        double mag3 = Math.Sqrt(s3Cos * s3Cos + s3Sin * s3Sin) / (N * 0.5);
        double mag4 = Math.Sqrt(s4Cos * s4Cos + s4Sin * s4Sin) / (N * 0.5);
        double fundRms = Math.Sqrt(sum2 / N);
        if (mag < 1e-9)
            return (0f, 0f, 0f, (float)fundRms);
        return ((float)(mag2 / mag), (float)(mag3 / mag), (float)(mag4 / mag), (float)fundRms);
    }

    /// <summary>
    /// Same measurement keeping only H2 and H3.
    /// </summary>
    public static (float h2, float h3) MeasurePlateHarmonics(
        in KorenParams p,
        float drive,
        float amp,
        int nCycles)
    {
        var (h2, h3, _, _) = MeasurePlateSpectrum4(in p, drive, amp, nCycles);
        return (h2, h3);
    }

    public static float MeasureCompositeImd(
        in KorenParams p,
        in TubeModelProfile profile,
        float evenG,
        float oddG,
        float h4G,
        float f1,
        float f2,
        float ampEach,
        int nCycles)
    {
        double sr = 48000.0;
        // Tones closer than 20 Hz fall back to a 200 Hz difference so N stays finite.
        float fd = MathF.Abs(f2 - f1);
        if (fd < 20f)
            fd = 200f;
        int N = (int)(sr * nCycles / fd);
        N = Math.Clamp(N, 1024, 8192);

        var kp = p;
        var st = default(KorenPlateState);
        st.EnsureInit(in kp);
        // Longer warm-up than the single-tone meters: 128 zero samples.
        for (int i = 0; i < 128; i++)
            _ = st.Process(0f, in kp, 1f, 1f, 1f, -1f, 0f, 0f);

        double c1 = 0, s1 = 0, c2 = 0, s2 = 0, c3 = 0, s3 = 0;
        double w1 = 2.0 * Math.PI * f1 / sr;
        double w2 = 2.0 * Math.PI * f2 / sr;
        double wd = 2.0 * Math.PI * fd / sr;

        for (int n = 0; n < N; n++)
        {
            float dry = ampEach * (MathF.Sin((float)(w1 * n)) + MathF.Sin((float)(w2 * n)));
            float wet = st.Process(dry, in kp, 1f, 1f, 1f, -1f, 0f, 0f) + ResidualHarmonics(dry, in profile, 1f, evenG, oddG, h4G);
            // A Hann window limits leakage because N is not a whole number of periods of either
            // tone. The window's gain cancels in the final ratio.
            double wh = wet * (0.5 - 0.5 * Math.Cos(2.0 * Math.PI * n / N));
            c1 += wh * Math.Cos(w1 * n);
            s1 += wh * Math.Sin(w1 * n);
            c2 += wh * Math.Cos(w2 * n);
            s2 += wh * Math.Sin(w2 * n);
            c3 += wh * Math.Cos(wd * n);
            s3 += wh * Math.Sin(wd * n);
        }

        double m1 = Math.Sqrt(c1 * c1 + s1 * s1) / (N * 0.5);
        double m2 = Math.Sqrt(c2 * c2 + s2 * s2) / (N * 0.5);
        double md = Math.Sqrt(c3 * c3 + s3 * s3) / (N * 0.5);
        // IMD is the difference-frequency magnitude over the mean of the two tone magnitudes. A
        // silent output returns 0.
        double tone = 0.5 * (m1 + m2);
        if (tone < 1e-9)
            return 0f;
        return (float)(md / tone);
    }
}
