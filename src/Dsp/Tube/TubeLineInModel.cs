/*
 * Builds parameter profiles for a balanced line input feeding a tube amplifier model, and turns
 * those profiles plus live envelope values into gains and scale factors. For resolves an amp id
 * into a Profile. Line stages and reference preamps take the LinePre path. Power amps combine a
 * demo listening target, circuit recipe data, measured output impedance and published input
 * sensitivity, then a per-amp switch supplies voicing constants through Power. The other methods
 * are pure functions of a Profile and envelope inputs, clamping their inputs and results to fixed
 * ranges, and no state is kept between calls.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube
{
    /// <summary>
    /// Balanced XLR LIN → full chain. Per-amp circuit + voice in one block.
    /// </summary>
    public static class TubeLineInModel
    {
        /// <summary>
        /// The +4 dBu reference level in volts RMS; the peak constant below is this value times √2.
        /// </summary>
        public const float Plus4dBuVrms  = 1.228f;
        public const float Plus4dBuVpeak = 1.7366543f;
        public const float DigitalPeakAtPlus4dBu = 0.282f;

        /// <summary>
        /// Used as RefPeakLin for every line and reference-preamp profile built by LinePre, instead
        /// of a value taken from the demo target.
        /// </summary>
        public const float SystemListenPeak = 0.198f;

        /// <summary>Vin(1 W) for sensitivity reference (~0.28 V RMS).</summary>
        public const float RefVin1WRms = 0.28f;

        /// <summary>
        /// Default multipliers copied into every profile; BalancedChassisMul and BalancedNoiseMul
        /// later clamp them to 0.35–0.75 and 0.5–0.85.
        /// </summary>
        public const float BalancedChassisScale = 0.52f;
        public const float BalancedNoiseScale   = 0.68f;

        public const bool AssumeBalancedInterconnect = true;

        /// <summary>
        /// Immutable per-amp parameter set; For fills it through LinePre or Power, and the mapping
        /// methods below read it by in-reference.
        /// </summary>
        public readonly record struct Profile
        {
            /// <summary>
            /// Reference peak level that InputMapGain uses to set its limiting threshold.
            /// </summary>
            public float RefPeakLin { get; init; }
            /// <summary>
            /// GridDriveAtMid is the drive reached at the intensity knee of MapGridDrive, and
            /// GridDriveSpan is added on top as intensity rises past that knee.
            /// </summary>
            public float GridDriveAtMid { get; init; }
            public float GridDriveSpan { get; init; }
            public float SensitivityScale { get; init; }
            public float RatedWatts { get; init; }
            public float VinFullRms { get; init; }
            public float Vin1WRms { get; init; }
            /// <summary>
            /// Open-loop feedback fraction and how much of it can collapse under burst level and HF
            /// content; both are read by EffectiveNfbBeta.
            /// </summary>
            public float NfbBeta0 { get; init; }
            public float NfbCollapse { get; init; }
            public float OptPrimaryZ { get; init; }
            public float ZoOhms { get; init; }
            /// <summary>
            /// Speaker-load voicing terms; SpeakerZScale reads the bass, mid and HF coefficients,
            /// and OptPrimaryZ adds an extra bass term above 2000 ohms.
            /// </summary>
            public float SpkFsHz { get; init; }
            public float SpkQts { get; init; }
            public float SpkLeRise { get; init; }
            public float SpkMidDip { get; init; }
            public float SpkBassBoost { get; init; }
            public float SagUnderDrive { get; init; }
            public float WetBodyScale { get; init; }
            public float BalancedChassisMul { get; init; }
            public float BalancedNoiseMul { get; init; }
            public string Source { get; init; }
        }

        /// <summary>
        /// Line amps, or any amp when referencePre is set, skip the power-amp path entirely and get
        /// a LinePre profile.
        /// </summary>
        public static Profile For(TubeAmpId amp, bool referencePre = false)
        {
            amp = TubeAmpCatalog.Normalize(amp);
            if (referencePre || TubeAmpCatalog.IsLineAmp(amp))
                return LinePre(amp);

            // With no catalog entry, the tube type falls back to El84 for the target lookup.
            var bottle = TubeAmpCatalog.Get(amp)?.Bottle ?? TubeModelId.El84;
            var target = TubeDemoTargetCatalog.EffectiveTarget(amp, bottle, false);
            // Converts the target's fundamental RMS to a peak and limits it to 0.12–0.32, so a
            // target RMS of 0.15 gives a reference peak of about 0.212.
            float listenPeak = Math.Clamp(target.FundRms * 1.4142135f, 0.12f, 0.32f);

            var circ = TubePublishedCircuitData.RecipeFor(amp);
            float zo = TubeMeasurementSignature.MeasuredZoDf(amp).Item1;
            float optZ = circ?.OptPrimaryZ ?? DefaultOptZ(amp);
            // Uses the recipe's feedback only when a recipe exists and its NfbBeta exceeds 1e-6; a
            // null recipe or zero feedback falls back to DefaultNfb.
            float nfb0 = circ is { NfbBeta: > 1e-6f } recipe ? recipe.NfbBeta : DefaultNfb(amp);

            var (vinFull, ratedW) = PublishedSensitivity(amp);
            // Example for We300bSe with (0.9 V, 8 W): Vin at 1 W = 0.9·√(1/8) ≈ 0.318 V, and the
            // scale 0.28/0.318 ≈ 0.880 sits right at the 0.88 floor.
            float vin1W = VinAtListeningWatt(vinFull, ratedW, 1f);
            float sens = SensitivityScaleFromVin1W(vin1W);

            // Arguments follow Power's parameter order. Single-ended arms pass zero feedback and
            // zero collapse, making them open-loop. Some arms ignore the recipe's OPT impedance or
            // feedback and use fixed values. The McIntosh-style arms pass an OPT impedance of 0,
            // which disables the extra bass term in SpeakerZScale. The default arm passes nfb0 and
            // optZ through unchanged.
            return amp switch
            {
                TubeAmpId.We300bSe => Power(
                    listenPeak, gridMid: 1.02f, gridSpan: 0.22f, sens, vinFull, ratedW, vin1W,
                    0f, 0f, optZ > 0 ? optZ : 3500f, zo,
                    42f, 0.58f, 0.12f, 0.10f, 0.28f, 1.15f, 1.04f,
                    $"Bal XLR · SE 300B · Vin@1W≈{vin1W:0.00} V · listen pk={listenPeak:0.00} · OPT 3.5k open-loop"),
                TubeAmpId.A3Se => Power(
                    listenPeak, 0.98f, 0.20f, sens, vinFull, ratedW, vin1W,
                    0f, 0f, optZ > 0 ? optZ : 2500f, zo,
                    45f, 0.55f, 0.10f, 0.09f, 0.24f, 1.10f, 1.03f,
                    $"Bal XLR · SE 2A3 · Vin@1W≈{vin1W:0.00} V · listen pk={listenPeak:0.00}"),
                TubeAmpId.We845Se => Power(
                    listenPeak, 1.05f, 0.24f, sens, vinFull, ratedW, vin1W,
                    0f, 0f, optZ > 0 ? optZ : 10000f, zo,
                    38f, 0.62f, 0.14f, 0.11f, 0.32f, 1.20f, 1.05f,
                    $"Bal XLR · SE 845 · Vin@1W≈{vin1W:0.00} V · listen pk={listenPeak:0.00}"),
                TubeAmpId.El34SeTriode => Power(
                    listenPeak, gridMid: 1.0f, gridSpan: 0.22f, sens, vinFull, ratedW, vin1W,
                    0f, 0f, 3500f, zo,
                    42f, 0.56f, 0.11f, 0.10f, 0.26f, 1.12f, 1.03f,
                    $"Bal XLR · EL34 SE triode · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Kt88SeTriode => Power(
                    listenPeak, gridMid: 1.03f, gridSpan: 0.23f, sens, vinFull, ratedW, vin1W,
                    0f, 0f, 3500f, zo,
                    40f, 0.57f, 0.12f, 0.10f, 0.27f, 1.14f, 1.04f,
                    $"Bal XLR · KT88 SE triode · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.We300bPp or TubeAmpId.A3Pp => Power(
                    listenPeak, 0.95f, 0.18f, sens, vinFull, ratedW, vin1W,
                    Math.Max(nfb0, 0.08f), 0.35f, 5000f, zo,
                    48f, 0.5f, 0.09f, 0.08f, 0.18f, 1f, 1f,
                    $"Bal XLR · DHT PP · Vin@1W≈{vin1W:0.00} V · light NFB"),
                TubeAmpId.El34UlPp => Power(
                    listenPeak, 0.92f, 0.16f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.28f, 0.45f, optZ > 0 ? optZ : 4300f, zo,
                    50f, 0.48f, 0.08f, 0.08f, 0.16f, 0.95f, 1f,
                    $"Bal XLR · EL34 UL · ST-70 class · Vin@full≈{vinFull:0.00} V / {ratedW:0} W"),
                TubeAmpId.Mullard520 => Power(listenPeak, 0.9f, 0.15f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.30f, 0.48f, 6600f, zo,
                    48f, 0.50f, 0.09f, 0.09f, 0.18f, 0.98f, 1.01f,
                    $"Bal XLR · Mullard 5-20 · high sens Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.El84Leak => Power(listenPeak, 0.93f, 0.17f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.24f, 0.42f, 8000f, zo,
                    55f, 0.52f, 0.10f, 0.10f, 0.20f, 1f, 1f,
                    $"Bal XLR · EL84 Leak S20 · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.QuadII => Power(listenPeak, 0.91f, 0.16f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.26f, 0.44f, 6000f, zo,
                    52f, 0.50f, 0.09f, 0.09f, 0.19f, 1f, 1.01f,
                    $"Bal XLR · Quad II KT66 · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Marantz9 => Power(listenPeak, 0.90f, 0.14f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.26f, 0.40f, 4300f, zo,
                    48f, 0.46f, 0.07f, 0.07f, 0.14f, 0.90f, 0.99f,
                    $"Bal XLR · Marantz 9 · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Mc275 => Power(listenPeak, 0.88f, 0.10f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.34f, 0.25f, 0f, zo,
                    55f, 0.40f, 0.05f, 0.05f, 0.08f, 0.70f, 0.98f,
                    $"Bal XLR · MC275 UC · Vin@full≈{vinFull:0.00} V / {ratedW:0} W · stiff"),
                TubeAmpId.Mc1502 => Power(listenPeak, 0.88f, 0.10f, sens, vinFull, ratedW, vin1W,
                    0.34f, 0.24f, 0f, zo,
                    52f, 0.40f, 0.05f, 0.05f, 0.08f, 0.68f, 0.98f,
                    $"Bal XLR · Mac UC 150 W · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Mc240 => Power(listenPeak, 0.89f, 0.11f, sens, vinFull, ratedW, vin1W,
                    0.32f, 0.26f, 0f, zo,
                    54f, 0.42f, 0.06f, 0.06f, 0.09f, 0.72f, 0.98f,
                    $"Bal XLR · Mac UC 6L6 · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Mc75 => Power(listenPeak, 0.87f, 0.09f, sens, vinFull, ratedW, vin1W,
                    0.35f, 0.22f, 0f, zo,
                    55f, 0.38f, 0.04f, 0.04f, 0.07f, 0.65f, 0.97f,
                    $"Bal XLR · Mac UC mono · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Kt88UlPp or TubeAmpId.ArcVtKt88 => Power(
                    listenPeak, 0.90f, 0.14f, sens, vinFull, ratedW, vin1W,
                    nfb0 > 0 ? nfb0 : 0.30f, 0.38f, optZ > 0 ? optZ : 5000f, zo,
                    50f, 0.45f, 0.07f, 0.07f, 0.12f, 0.85f, 0.99f,
                    $"Bal XLR · KT88 UL · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Arc6550 => Power(
                    listenPeak, 0.90f, 0.14f, sens, vinFull, ratedW, vin1W,
                    0.28f, 0.36f, 5000f, zo,
                    50f, 0.45f, 0.07f, 0.07f, 0.12f, 0.85f, 0.99f,
                    $"Bal XLR · 6550 UL · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Mc6L6 or TubeAmpId.ZionMb => Power(
                    listenPeak, 0.92f, 0.15f, sens, vinFull, ratedW, vin1W,
                    0.26f, 0.40f, 5000f, zo,
                    52f, 0.48f, 0.08f, 0.08f, 0.15f, 0.92f, 0.99f,
                    $"Bal XLR · 6L6GC UL · Vin@1W≈{vin1W:0.00} V"),
                TubeAmpId.Fisher7591 => Power(listenPeak, 0.93f, 0.16f, sens, vinFull, ratedW, vin1W,
                    0.24f, 0.42f, 6600f, zo,
                    55f, 0.50f, 0.09f, 0.09f, 0.17f, 0.95f, 1f,
                    $"Bal XLR · 7591 UL · Vin@1W≈{vin1W:0.00} V"),
                _ => Power(listenPeak, 0.95f, 0.18f, sens, vinFull, ratedW, vin1W,
                    nfb0, 0.35f, optZ, zo,
                    48f, 0.50f, 0.09f, 0.09f, 0.16f, 1f, 1f,
                    $"Bal XLR · generic · Vin@1W≈{vin1W:0.00} V · listen pk={listenPeak:0.00}"),
            };
        }

        /// <summary>Published sensitivity: Vin (RMS) and rated power where known.</summary>
        public static (float VinFullRms, float RatedWatts) PublishedSensitivity(TubeAmpId amp)
        {
            // Normalizes the id first so that aliases resolve to the same pair; amps without an
            // entry get 1.0 V for 25 W.
            amp = TubeAmpCatalog.Normalize(amp);
            return amp switch
            {
                TubeAmpId.A3Se                             => (0.7f,  3.5f),
                TubeAmpId.We300bSe                         => (0.9f,  8f),
                TubeAmpId.We845Se                          => (1.0f,  20f),
                TubeAmpId.El34SeTriode                     => (0.85f, 8f),
                TubeAmpId.Kt88SeTriode                     => (0.9f,  12f),
                TubeAmpId.We300bPp                         => (1.0f,  20f),
                TubeAmpId.A3Pp                             => (0.85f, 10f),
                TubeAmpId.El34UlPp                         => (1.34f, 35f),
                TubeAmpId.Mullard520                       => (0.55f, 20f),
                TubeAmpId.El84Leak                         => (0.7f,  12f),
                TubeAmpId.QuadII                           => (0.8f,  15f),
                TubeAmpId.Marantz9                         => (1.1f,  40f),
                TubeAmpId.Mc275                            => (1.7f,  75f),
                TubeAmpId.Mc1502                           => (1.8f, 150f),
                TubeAmpId.Mc240                            => (1.4f,  40f),
                TubeAmpId.Mc75                             => (1.5f,  75f),
                TubeAmpId.Kt88UlPp                         => (1.2f,  50f),
                TubeAmpId.ArcVtKt88                        => (1.15f,  60f),
                TubeAmpId.Arc6550                          => (1.15f, 50f),
                TubeAmpId.Mc6L6                            => (1.0f,  30f),
                TubeAmpId.ZionMb                           => (1.0f,  30f),
                TubeAmpId.Fisher7591                       => (0.9f,  20f),
                _                                          => (1.0f,  25f),
            };
        }

        /// <summary>
        /// Power scales with voltage squared, so the input needed for a lower output is
        /// Vfull·√(P/Prated). For example, 1.34 V at 35 W needs about 0.227 V at 1 W.
        /// </summary>
        public static float VinAtListeningWatt(float vinFullRms, float ratedWatts, float listenWatts = 1f)
        {
            // Floors on both inputs keep the square root finite and non-zero when published data
            // is missing or zero.
            vinFullRms = Math.Max(0.05f, vinFullRms);
            ratedWatts = Math.Max(0.5f, ratedWatts);
            // Listening power is capped at the rated power, so the result never exceeds
            // vinFullRms.
            listenWatts = Math.Clamp(listenWatts, 0.05f, ratedWatts);
            return vinFullRms * MathF.Sqrt(listenWatts / ratedWatts);
        }

        /// <summary>
        /// A more sensitive amp, needing less input for 1 W, gets a scale above 1. For example,
        /// 0.227 V gives 0.28/0.227 ≈ 1.23, which is clamped to 1.14.
        /// </summary>
        public static float SensitivityScaleFromVin1W(float vin1WRms)
        {
            vin1WRms = Math.Clamp(vin1WRms, 0.08f, 0.8f);
            return Math.Clamp(RefVin1WRms / vin1WRms, 0.88f, 1.14f);
        }

        /// <summary>
        /// Combines the knob position, signal envelope and thermal state into a grid-drive factor
        /// limited to 0.55–1.35.
        /// </summary>
        public static float MapGridDrive(in Profile p, float intensity01, float env01, float thermal01 = 1f)
        {
            intensity01 = Math.Clamp(intensity01, 0f, 1f);
            env01 = Math.Clamp(env01, 0f, 1.2f);
            thermal01 = Math.Clamp(thermal01, 0.08f, 1f);

            float mid = p.GridDriveAtMid;
            float span = p.GridDriveSpan;
            // Piecewise mapping: intensity 0–0.42 maps to t 0–1, and 0.42–1 maps to t 1–2, so the
            // lower 42% of travel covers the ramp up to the mid drive.
            float t = intensity01 <= 0.42f
                ? intensity01 / 0.42f
                : 1f + (intensity01 - 0.42f) / 0.58f;

            // Drive starts at 55% of mid when t is 0 and reaches mid at t = 1; past that, span is
            // added linearly. With mid 1.02, span 0.22 and intensity 1, the drive is 1.24.
            float drive = mid * (0.55f + 0.45f * Math.Min(1f, t));
            if (t > 1f) drive += span * (t - 1f);
            // The sensitivity clamp is repeated here, so hand-built profiles with out-of-range
            // scales stay bounded.
            drive *= Math.Clamp(p.SensitivityScale, 0.88f, 1.14f);

            // Envelopes above 0.55 reduce drive by up to 8%, reached at 1.1. Low thermal state
            // also trims drive, down to about 0.93 at the 0.08 floor.
            float burst = Math.Clamp((env01 - 0.55f) / 0.55f, 0f, 1f);
            drive *= 1f - 0.08f * burst;
            drive *= 0.92f + 0.08f * thermal01;

            return Math.Clamp(drive, 0.55f, 1.35f);
        }

        public static float EffectiveNfbBeta(in Profile p, float env01, float hfSense01) =>
            EffectiveNfbBeta(p.NfbBeta0, p.NfbCollapse, env01, hfSense01);

        /// <summary>
        /// Returns zero for open-loop profiles. Otherwise it lowers the static feedback by a
        /// collapse term that grows with level bursts and high-frequency content.
        /// </summary>
        public static float EffectiveNfbBeta(float nfbBeta0, float nfbCollapse, float env01, float hfSense01)
        {
            if (nfbBeta0 < 1e-5f) return 0f;
            env01 = Math.Clamp(env01, 0f, 1.2f);
            hfSense01 = Math.Clamp(hfSense01, 0f, 1.2f);
            nfbCollapse = Math.Clamp(nfbCollapse, 0f, 0.85f);
            // The burst weight starts at envelope 0.5, reaches 1 at 1.05, and enters squared, so
            // moderate levels barely affect feedback. hfSense is effectively capped at 1.
            float burst = Math.Clamp((env01 - 0.5f) / 0.55f, 0f, 1f);
            float sense = Math.Clamp(hfSense01, 0f, 1f);
            // Example: beta0 0.28, collapse 0.45, full burst and sense give collapse 0.45, so the
            // feedback becomes 0.28·0.55 = 0.154.
            float collapse = nfbCollapse * (0.55f * burst * burst + 0.45f * sense);
            collapse = Math.Clamp(collapse, 0f, 0.85f);
            return Math.Clamp(nfbBeta0 * (1f - collapse), 0f, 0.45f);
        }

        /// <summary>
        /// Returns a multiplier that mimics the speaker impedance curve seen through the amp's
        /// output impedance, limited to 0.64–1.68.
        /// </summary>
        public static float SpeakerZScale(in Profile p, float bassEnv, float midEnv, float hfEnv,
            float speakerLoadAmt)
        {
            speakerLoadAmt = Math.Clamp(speakerLoadAmt, 0f, 1f);
            // A load amount under 0.02 is treated as no speaker interaction and returns exactly 1.
            if (speakerLoadAmt < 0.02f) return 1f;
            bassEnv = Math.Clamp(bassEnv, 0f, 1f);
            midEnv = Math.Clamp(midEnv, 0f, 1f);
            hfEnv = Math.Clamp(hfEnv, 0f, 1f);

            // A higher output impedance makes the amp more sensitive to the load; ZoOhms/1.1 is
            // limited to 0.5–2.4, so a line profile's 500 ohms lands at 2.4.
            float scale = Math.Clamp(p.ZoOhms / 1.1f, 0.5f, 2.4f);
            // The bass response is curved so that it equals 1 at full envelope but only about 0.39
            // at 0.5.
            float bassResp = bassEnv * (0.55f + 0.45f * bassEnv);
            float z = 1f
                + speakerLoadAmt * scale * (p.SpkBassBoost * bassResp - p.SpkMidDip * midEnv + p.SpkLeRise * hfEnv);
            // Only transformers above 2000 ohms add extra bass. The weight (Z−2500)/8000 is zero
            // up to 2500 ohms and about 0.94 at 10000 ohms, adding up to about 0.094.
            if (p.OptPrimaryZ > 2000f)
            {
                float opt = Math.Clamp((p.OptPrimaryZ - 2500f) / 8000f, 0f, 1f);
                z += speakerLoadAmt * opt * 0.1f * bassResp;
            }
            return Math.Clamp(z, 0.64f, 1.68f);
        }

        /// <summary>
        /// Scales the profile's sag by 70–100% according to the envelope. A LinePre profile's 0.35
        /// always clamps up to the 0.5 floor.
        /// </summary>
        public static float SagScale(in Profile p, float env01)
        {
            return Math.Clamp(p.SagUnderDrive * (0.7f + 0.3f * Math.Clamp(env01, 0f, 1f)), 0.5f, 1.35f);
        }

        public static float WetBodyScale(in Profile p) =>
            Math.Clamp(p.WetBodyScale, 0.92f, 1.12f);

        /// <summary>
        /// Gentle input limiter. The threshold is 0.1089 + 0.45·refPeak, limited to 0.16–0.26, so a
        /// refPeak of 0.198 gives a limit of 0.198.
        /// </summary>
        public static float InputMapGain(in Profile p, float dryAbsEnv)
        {
            float refPeak = Math.Max(0.1f, p.RefPeakLin);
            float limit = 0.1089f + 0.45f * refPeak;
            limit = Math.Clamp(limit, 0.16f, 0.26f);
            // The tiny floor keeps the division finite for silent input.
            dryAbsEnv = Math.Max(1e-5f, dryAbsEnv);
            if (dryAbsEnv <= limit * 1.12f) return 1f;
            // Because the ratio is clamped to 1, the gain stays at unity until the envelope
            // exceeds limit·1.2. For example, an envelope of 0.3 with limit 0.198 gives about
            // 0.79, and the gain never goes below 0.62.
            return Math.Clamp(limit * 1.2f / dryAbsEnv, 0.62f, 1f);
        }

        /// <summary>
        /// Uses the sample's own magnitude as the envelope, so the result is a per-sample
        /// soft-limited absolute value.
        /// </summary>
        public static float MappedAbs(in Profile p, float drySample)
        {
            float a = MathF.Abs(drySample);
            return a * InputMapGain(in p, a);
        }

        public static float BalancedChassisMul(in Profile p) =>
            Math.Clamp(p.BalancedChassisMul, 0.35f, 0.75f);

        public static float BalancedNoiseMul(in Profile p) =>
            Math.Clamp(p.BalancedNoiseMul, 0.5f, 0.85f);

        /// <summary>
        /// Builds a profile for line stages and reference preamps. It has no rated power, no
        /// transformer and near-neutral speaker terms, so the power-amp voicing has almost no
        /// effect.
        /// </summary>
        private static Profile LinePre(TubeAmpId amp)
        {
            var bottle = TubeAmpCatalog.Get(amp)?.Bottle ?? TubeModelId.El84;
            _ = TubeDemoTargetCatalog.EffectiveTarget(amp, bottle, referencePre: true);
            float refPeak = SystemListenPeak;

            // Per-tube tuple of grid mid, grid span, wet body and Vin at 1 W; unknown line amps
            // get the default row.
            var (gmid, gspan, wetBody, vin1W) = amp switch
            {
                TubeAmpId.Au7Buffer        => (0.92f, 0.08f, 0.97f, 0.50f),
                TubeAmpId.Dj8Line          => (0.94f, 0.10f, 0.97f, 0.45f),
                TubeAmpId.E5687Line        => (0.94f, 0.10f, 0.97f, 0.45f),
                TubeAmpId.At7DriverLine    => (0.96f, 0.12f, 0.98f, 0.40f),
                TubeAmpId.Sn7Line          => (0.95f, 0.11f, 0.98f, 0.48f),
                TubeAmpId.Ef86Line         => (0.97f, 0.13f, 0.99f, 0.35f),
                TubeAmpId.Ax7Marantz7      => (1.0f, 0.16f, 1.0f, 0.30f),
                TubeAmpId.Sl7Line          => (1.0f, 0.16f, 1.0f, 0.32f),
                _                          => (0.95f, 0.12f, 0.98f, 0.45f),
            };

            // Only these two line stages get the higher static feedback.
            float nfb = amp == TubeAmpId.Ax7Marantz7 || amp == TubeAmpId.Sl7Line
                ? 0.12f
                : 0.08f;

            return new Profile
            {
                RefPeakLin = refPeak,
                GridDriveAtMid = gmid,
                GridDriveSpan = gspan,
                SensitivityScale = SensitivityScaleFromVin1W(vin1W * 0.55f),
                RatedWatts = 0f,
                VinFullRms = vin1W,
                Vin1WRms = vin1W,
                NfbBeta0 = nfb,
                NfbCollapse = 0.20f * TubePreampNfbProfiles.HfCollapseMul(amp),
                OptPrimaryZ = 0f,
                ZoOhms = 500f,
                SpkFsHz = 50f,
                SpkQts = 0.40f,
                SpkLeRise = 0.02f,
                SpkMidDip = 0.02f,
                SpkBassBoost = 0.02f,
                SagUnderDrive = 0.35f,
                WetBodyScale = wetBody,
                BalancedChassisMul = BalancedChassisScale,
                BalancedNoiseMul = BalancedNoiseScale,
                Source = $"Bal XLR · REF PRE / line · listen pk={refPeak:0.00} · stiff B+",
            };
        }

        /// <summary>
        /// Packs the arguments into a Profile, clamping only sensitivity, feedback, collapse and
        /// output impedance; the voicing terms are stored as given.
        /// </summary>
        private static Profile Power(float refPeak, float gridMid, float gridSpan, float sens,
            float vinFull, float ratedW, float vin1W, float nfb0, float nfbCollapse,
            float optZ, float zo, float fs, float qts, float le, float midDip, float bass, float sag,
            float wetBody, string src) =>
            new()
            {
                RefPeakLin = refPeak,
                GridDriveAtMid = gridMid,
                GridDriveSpan = gridSpan,
                SensitivityScale = Math.Clamp(sens, 0.88f, 1.14f),
                RatedWatts = ratedW,
                VinFullRms = vinFull,
                Vin1WRms = vin1W,
                NfbBeta0 = Math.Clamp(nfb0, 0f, 0.45f),
                NfbCollapse = Math.Clamp(nfbCollapse, 0f, 0.85f),
                OptPrimaryZ = optZ,
                ZoOhms = Math.Clamp(zo, 0.12f, 5f),
                SpkFsHz = fs,
                SpkQts = qts,
                SpkLeRise = le,
                SpkMidDip = midDip,
                SpkBassBoost = bass,
                SagUnderDrive = sag,
                WetBodyScale = wetBody,
                BalancedChassisMul = BalancedChassisScale,
                BalancedNoiseMul = BalancedNoiseScale,
                Source = src,
            };

        /// <summary>
        /// Fallback transformer primary impedance used when no circuit recipe provides one.
        /// </summary>
        private static float DefaultOptZ(TubeAmpId amp) => amp switch
        {
            TubeAmpId.A3Se => 2500f,
            TubeAmpId.We300bSe or TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode => 3500f,
            TubeAmpId.We845Se => 10000f,
            TubeAmpId.El84Leak => 8000f,
            TubeAmpId.El34UlPp or TubeAmpId.Marantz9 => 4300f,
            TubeAmpId.Mullard520 => 6600f,
            _ => 5000f,
        };

        /// <summary>
        /// Fallback feedback when the recipe is missing or has none; single-ended amps return 0, so
        /// they stay open-loop.
        /// </summary>
        private static float DefaultNfb(TubeAmpId amp) => amp switch
        {
            TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.Kt88SeTriode
                or TubeAmpId.El34SeTriode or TubeAmpId.We845Se => 0f,
            TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75 => 0.34f,
            TubeAmpId.El34UlPp or TubeAmpId.Mullard520 => 0.28f,
            TubeAmpId.Kt88UlPp => 0.30f,
            _ => 0.22f,
        };
    }
}
