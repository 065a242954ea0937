/*
 * Holds factory operating data for several Chinese-made tubes and turns it into harmonic residual
 * targets and output-transformer hints for the tube models. InterpolateFullPowerH2 blends the rows
 * of B300ClassA1Table by inverse distance to get a full-power second-harmonic ratio and power.
 * ListeningH2Ratio scales that ratio down to a listening level, and the single-ended and push-pull
 * builders derive their targets from it. ResidualForAmp picks a builder or a literal target for
 * each normalized amp, and Blend mixes that target into a caller's prior. OptIronHint and
 * MergeIron do the same for transformer data, with a fixed 60/40 mix. All data is const or static
 * readonly, so nothing here holds mutable state.
 */
using System;
using HarmonicTarget = IxvoTo.Core.Dsp.Tube.TubeSignatureCalibrator.HarmonicTarget;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// China manufacturer fill — complements <see cref="TubePublishedData"/> & <see cref="TubeSignatureCalibrator"/>.
/// Static figures from Psvane / Shuguang factory sheets; dynamic H₂ from
/// Psvane T-300B class A₁ harmonic table (2nd-order below fundamental, dB).
/// </summary>
public static class TubeChinesePublishedData
{
    // -------------------------------------------------------------------------
    // Dynamic H₂: Psvane T-300B / CV181 class A₁ (European ratings) — interpolated RiNo residual.
    // Keys: (UaV, UgAbsV, IaMa, RlOhm) → H2 below fund (dB) + Pout.
    // -------------------------------------------------------------------------
    public readonly struct H2OpRow
    {
        /// <summary>
        /// Plate voltage of the operating point. InterpolateFullPowerH2 measures distance along
        /// this axis in steps of 80 V.
        /// </summary>
        public float UaV {
            get;
            init;
        }

        /// <summary>
        /// Grid bias as a positive magnitude. The interpolation does not use it: only plate
        /// voltage, current and load set a row's weight.
        /// </summary>
        public float UgAbsV {
            get;
            init;
        }

        /// <summary>
        /// Plate current in mA. The interpolation measures distance along this axis in steps of 25
        /// mA.
        /// </summary>
        public float IaMa {
            get;
            init;
        }

        /// <summary>
        /// Load resistance in ohms. The interpolation compares it on a log scale with a 500 Ω
        /// floor, so equal ratios of load count as equal distances.
        /// </summary>
        public float RlOhm {
            get;
            init;
        }

        /// <summary>
        /// Output power at this point. It is averaged with the same weights as H2 and becomes the
        /// full-power reference in ListeningH2Ratio.
        /// </summary>
        public float PoutW {
            get;
            init;
        }

        /// <summary>
        /// A positive dB figure below the fundamental. The interpolation converts it to a linear
        /// ratio as 10^(−dB/20), so 26 dB becomes about 0.050 and 20 dB becomes 0.1.
        /// </summary>
        public float H2BelowDb {
            get;
            init;
        }

        public string Brand {
            get;
            init;
        }
    }

    /// <summary>
    /// Positional factory that keeps each table row on one line. Its arguments follow the property
    /// order: voltage, bias, current, load, power, dB, brand.
    /// </summary>
    private static H2OpRow R(
        float ua,
        float ug,
        float ia,
        float rl,
        float pout,
        float h2db,
        string brand) => new()
    {
        UaV = ua,
        UgAbsV = ug,
        IaMa = ia,
        RlOhm = rl,
        PoutW = pout,
        H2BelowDb = h2db,
        Brand = brand,
    };

    /// <summary>Factory A₁ chart (200–450 V · 30–80 mA · 2–7 k). Psvane operating examples rows.</summary>
    public static readonly H2OpRow[] B300ClassA1Table =
    {
        // 200 V
        R(200, 42, 30, 2000, 3.0f, 20, "Psvane/Shuguang"),
        R(200, 39, 40, 2500, 2.6f, 26, "Psvane/Shuguang"),
        // 250 V
        R(250, 55, 30, 2000, 4.9f, 18, "Psvane/Shuguang"),
        R(250, 52, 40, 3000, 4.0f, 26, "Psvane/Shuguang"),
        R(250, 50, 50, 2500, 4.4f, 26, "Psvane/Shuguang"),
        R(250, 48, 60, 2000, 4.7f, 26, "Psvane/Shuguang"),
        R(250, 48, 60, 2700, 4.1f, 30, "Psvane/Shuguang"),
        R(250, 45, 80, 1500, 5.0f, 26, "Psvane/Shuguang"),
        // 300 V
        R(300, 65, 40, 2500, 6.7f, 20, "Psvane/Shuguang"),
        R(300, 63, 50, 2000, 7.2f, 21, "Psvane/Shuguang"),
        R(300, 63, 50, 3000, 6.1f, 26, "Psvane/Shuguang"),
        R(300, 61, 60, 2400, 6.6f, 26, "Psvane/Shuguang"),
        R(300, 58, 80, 1700, 7.5f, 26, "Psvane/Shuguang"),
        // 350 V
        R(350, 76, 50, 3600, 7.8f, 26, "Psvane/Shuguang"),
        R(350, 74, 60, 2000, 10.2f, 21, "Psvane/Shuguang"),
        R(350, 74, 60, 3000, 8.3f, 26, "Psvane/Shuguang"),
        R(350, 74, 60, 4000, 7.0f, 30, "Psvane/Shuguang"),
        R(350, 71, 80, 2200, 9.6f, 26, "Psvane/Shuguang"),
        // 400 V
        R(400, 91, 40, 5000, 8.4f, 26, "Psvane/Shuguang"),
        R(400, 89, 50, 4000, 9.4f, 25, "Psvane/Shuguang"),
        R(400, 87, 60, 3500, 10.5f, 26, "Psvane/Shuguang"),
        R(400, 84, 80, 2500, 12.5f, 25, "Psvane/Shuguang"),
        // 450 V (CV181 class)
        R(450, 104, 40, 6000, 9.5f, 26, "Psvane/Shuguang"),
        R(450, 102, 50, 5000, 10.7f, 27, "Shuguang"),
        R(450, 100, 60, 4000, 12.5f, 26, "Shuguang"),
        R(450, 100, 60, 5500, 10.1f, 30, "Shuguang"),
        R(450, 97, 80, 4500, 11.5f, 31, "Shuguang"),
    };


    /// <summary>Psvane T-300B class A₁ static (300 V–60 mA): ra ≈ 0.7 kΩ, Cin ≈ 9 pF.</summary>
    public static class B300Static
    {
        /// <summary>
        /// Single operating point of the 300B, kept separate from the dynamic table. The values
        /// match the table row at 300 V and 60 mA, which lists 6.6 W.
        /// </summary>
        public const float UaV = 300f;
        public const float UgAbsV = 60f;
        public const float IaMa = 60f;
        public const float GmMaPerV = 5.5f;
        public const float RiKohm = 0.7f;
        /// <summary>
        /// Consistent with gm × ri: 5.5 mA/V × 0.7 kΩ = 3.85.
        /// </summary>
        public const float Mu = 3.85f;
        public const float PoutW = 6.6f;
        public const float CinPf = 9f;
        public const float CoutPf = 4.3f;
        public const float CgpPf = 15f;
        /// <summary>
        /// Descriptive text only. The code in this class does not parse it.
        /// </summary>
        public const string Source = "Psvane 300B-N / Shuguang 300B-98 static @ 300 V/−60 V/60 mA";
    }

    /// <summary>Psvane / Shuguang 12AT7 (ECC81) class A driver static.</summary>
    public static class At7Cn
    {
        public const float UaV = 250f;
        public const float UgAbsV = 2f;
        public const float IaMa = 10f;
        public const float GmMaPerV = 5.5f;
        public const float RiKohm = 11f;
        /// <summary>
        /// Close to gm × ri: 5.5 mA/V × 11 kΩ ≈ 60.5.
        /// </summary>
        public const float Mu = 60f;
        public const string Source = "Psvane/Shuguang 12AT7/ECC81 static @ 250 V class";
    }

    /// <summary>Psvane / Shuguang 12AX7 (ECC83) low-current LTP/PI.</summary>
    public static class Ax7Cn
    {
        public const float UaV = 250f;
        public const float UgAbsV = 2f;
        public const float IaMa = 1.2f;
        public const float GmMaPerV = 1.6f;
        public const float RiKohm = 62.5f;
        /// <summary>
        /// Equals gm × ri: 1.6 mA/V × 62.5 kΩ = 100.
        /// </summary>
        public const float Mu = 100f;
        public const string Source = "Psvane/Shuguang 12AX7/ECC83 static @ 250 V/−2 V/1.2 mA";
    }

    /// <summary>Shuguang EL34-B class A maxima (Ua 800 V, PA 25 W casewatt, Pout class A 11 W).</summary>
    public static class El34B
    {
        public const float UaMaxV = 800f;
        public const float Ug2MaxV = 500f;
        public const float PaW = 25f;
        public const float ClassAPoutW = 11f;
        /// <summary>
        /// Push-pull ultra-linear rating of 35 W at 1 % THD. The El34UlPp case in ResidualForAmp
        /// passes the same 1 % and 35 W as literals, so editing these constants does not change
        /// that target.
        /// </summary>
        public const float UlPpThdPct = 1f;
        public const float UlPpPowerW = 35f;
        public const string Source = "Shuguang EL34-B class · CN ST-70 / Mullard-clone production";
    }

    /// <summary>
    /// Reference figures for two complete amplifiers. The Kt88UlPp case in ResidualForAmp passes 1
    /// % and 42 W as literals, matching Lm88ThdPct and Lm88PowerFixedW without reading them.
    /// </summary>
    public static class LineMagnetic
    {
        /// <summary>LM-210 datum: 8 W @ 1 % THD, −1.5 dB @ 10 Hz/50 kHz.</summary>
        public const float Lm210PowerW = 8f;
        public const float Lm210ThdPct = 1f;
        public const float Lm210FrLoHz = 10f;
        public const float Lm210FrHiHz = 50000f;
        public const float Lm210FrDb = -1.5f;
        /// <summary>
        /// A human-readable tube complement, with × used as the count separator. Nothing in this
        /// class reads it.
        /// </summary>
        public const string Lm210Complement = "12AX7×2 · 310A×2 · 300B×2 · 5U4G×2";

        /// <summary>LM-88IA datum: 42 W @ 1 % (30 W cathode bias), 20 Hz–50 kHz.</summary>
        public const float Lm88PowerFixedW = 42f;
        public const float Lm88PowerCathodeW = 30f;
        public const float Lm88ThdPct = 1f;
        public const float Lm88FrLoHz = 20f;
        public const float Lm88FrHiHz = 50000f;
        public const string Lm88Complement = "6CL8A×2 · 12BH7×2 · KT88×4";
    }

    /// <summary>Shuguang 6N8P (≈6SN7) line stage static.</summary>
    public static class N8P_6Sn7
    {
        public const float UaV = 250f;
        public const float UgAbsV = 8f;
        public const float IaMa = 9f;
        public const float GmMaPerV = 2.6f;
        public const float RiKohm = 7.7f;
        /// <summary>
        /// Close to gm × ri: 2.6 mA/V × 7.7 kΩ ≈ 20.
        /// </summary>
        public const float Mu = 20f;
        public const string Source = "Shuguang 6N8P (6SN7GT) static @ 250 V/−8 V/9 mA";
    }

    /// <summary>Shuguang 6N9P (6SL7 class) — line / preamp stages inside 6SL7-clone amps.</summary>
    public static class N9P_6Sl7
    {
        public const float UaV = 250f;
        public const float UgAbsV = 2f;
        public const float IaMa = 2.3f;
        public const float GmMaPerV = 1.6f;
        public const float RiKohm = 44f;
        /// <summary>
        /// Close to gm × ri: 1.6 mA/V × 44 kΩ ≈ 70.
        /// </summary>
        public const float Mu = 70f;
        public const string Source = "Shuguang 6N9P (6SL7GT) static @ 250 V/−2 V/2.3 mA";
    }

    /// <summary>China OPT class references (primary Z, saturation remanence, safe Imax).</summary>
    public static class OptClass
    {
        // Tango XE-20S single-ended interstage (high-Zp class A).
        public const float TangoXe20sPrimaryZ = 3_500f;
        /// <summary>
        /// OptIronHint names these transformer classes in its Source strings but carries its own
        /// numbers, so changing these constants does not alter the iron hints.
        /// </summary>
        public const float TangoXe20sFrLoHz = 25f;
        public const float TangoXe20sFrHiHz = 90_000f;
        public const float TangoXe20sImaxMa = 80f;
        // Hashimoto H-203S analogue (2.5 k SE, 65–70 mA) remanence class.
        public const float HashimotoH203sLpH = 6.5f;
        public const float HashimotoH203sIma = 70f;
        public const float HashimotoH203sZ = 2_500f;
        // KT88 / EL34 / EL84 / 6P3P push-pull output iron (CN kit class).
        public const float CnKt88PpAaZ = 5_000f;
        public const float CnChokeH = 5f;
        public const float CnEl34PpAaZ = 6_600f;
        public const float CnEl84PpAaZ = 8_000f;
        public const float Cn6P3pPpAaZ = 5_000f;
    }

    /// <summary>6P14P / EL84 Class A UL (250 V / 48 mA class A operating point).</summary>
    public static class P14P_El84
    {
        public const float UaV = 250f;
        public const float Ug2V = 250f;
        public const float UgAbsV = 7.3f;
        public const float IaMa = 48f;
        public const float PoutClassAW = 5.7f;
        public const float UlPpThdPct = 1f;
        /// <summary>
        /// The El84Leak case passes 1 % and 12 W to UlFromThdEnvelope as literals, matching these
        /// two constants.
        /// </summary>
        public const float UlPpPowerW = 12f;
        public const string Source = "6P14P / EL84 Class A OP · CN compact UL kit class";
    }

    /// <summary>Shuguang 6P3P (6L6GC) Class A Pout and class-order fixed-bias AB1.</summary>
    public static class P3P_6L6
    {
        public const float UaV = 250f;
        public const float Ug2V = 250f;
        public const float UgAbsV = 14f;
        public const float IaMa = 72f;
        public const float PoutClassAW = 6.5f;
        /// <summary>
        /// Push-pull AB1 power. The Mc6L6 case uses 26 W as a literal, with 1.2 % THD instead of a
        /// value from this class.
        /// </summary>
        public const float PpAb1W = 26f;
        public const float Mu = 8f;
        public const string Source = "Shuguang 6P3P Class A ~6.5 W @ 250 V; AB1 PP kit class";
    }

    /// <summary>
    /// Interpolate full-power H₂ (dB) onto current Ua/Ia/Rl using inverse-distance on
    /// the Psvane class-A₁ table. Used to scale calibrator H₂ toward published class-A SE RiNo.
    /// </summary>
    public static (float H2Db, float PoutW) InterpolateFullPowerH2(float uaV, float iaMa, float rlOhm)
    {
        // These accumulate the weight sum, the weighted linear H2 and the weighted power. The
        // results are normalized by the weight sum at the end.
        double wsum = 0,
               h2Lin = 0,
               poutSum = 0;
        // Visits every row, so each row gets a nonzero weight and a far row still adds a little.
        foreach (H2OpRow row in B300ClassA1Table)
        {
            // Each axis is scaled so that one unit of distance means 80 V, 25 mA, or a load ratio
            // of e^0.45 ≈ 1.57.
            float du = (row.UaV - uaV) / 80f;
            float di = (row.IaMa - iaMa) / 25f;
            // The 500 Ω floor keeps Log away from zero or negative loads. Any load at or below 500
            // Ω counts as 500 Ω.
            float dr = (MathF.Log(MathF.Max(500f, row.RlOhm)) - MathF.Log(MathF.Max(500f, rlOhm))) / 0.45f;
            float d2 = du * du + di * di + dr * dr;
            // Inverse squared distance, softened by 0.08. An exact match gets weight 12.5 instead
            // of infinity. For a query of 350 V, 60 mA, 3 kΩ, the 2 kΩ row at the same voltage and
            // current has dr ≈ −0.90, d2 ≈ 0.81 and w ≈ 1.12, so it still adds to the result.
            double w = 1.0 / (0.08 + d2);
            // Averaging happens in linear amplitude, not in dB. The first returned value is
            // therefore a ratio, such as 0.05, even though its tuple name says dB.
            float lin = MathF.Pow(10f, -row.H2BelowDb / 20f);
            wsum += w;
            h2Lin += w * lin;
            poutSum += w * row.PoutW;
        }

        // Guards against a vanishing weight sum. The fallback is a ratio of 0.05 (about −26 dB)
        // and 8 W.
        if (wsum < 1e-12)
            return (0.05f, 8f);
        float h2 = (float)(h2Lin / wsum);
        float pout = (float)(poutSum / wsum);
        return (h2, pout);
    }

    public static HarmonicTarget? ResidualForAmp(TubeAmpId amp)
    {
        // Normalizing first lets alias ids reach the same case. Amps without a case return null,
        // which makes Blend return its prior unchanged.
        amp = TubeAmpCatalog.Normalize(amp);
        switch (amp)
        {
            case TubeAmpId.We300bSe:
                // Single-ended cases: the 1 W H2 comes from the table at the given operating
                // point. H4 and IMD scale from that H2, and H3 is a fixed value per amp.
                return ListeningSeFromPreferred(350f, 60f, 3500f, h3: 0.00085f, h4Scale: 0.14f, imdScale: 0.52f,
                    note: "CN mfr Class A1 H2 table (Psvane/Shuguang) · ~1 W from 3.5k SE OP");
            case TubeAmpId.A3Se:
                return ListeningSeFromPreferred(250f, 60f, 2500f, h3: 0.00095f, h4Scale: 0.13f, imdScale: 0.50f,
                    note: "CN mfr H2 table scaled 2A3-ish SE OP (250 V/2.5k class) · ~1 W");
            case TubeAmpId.We845Se:
                return ListeningSeFromPreferred(400f, 60f, 3500f, h3: 0.00088f, h4Scale: 0.145f, imdScale: 0.53f,
                    note: "CN mfr H2 table high-V SE rows · ~1 W (845-class scale)");
            case TubeAmpId.Kt88SeTriode:
            // Both triode-strapped pentodes share one target. The only difference from the 300B
            // case is a higher fixed H3 (0.0019) and slightly smaller H4 and IMD factors.
            case TubeAmpId.El34SeTriode:
                return ListeningSeFromPreferred(350f, 60f, 3500f, h3: 0.0019f, h4Scale: 0.12f, imdScale: 0.50f,
                    note: "CN SE H2 law · multi-grid triode-strap (higher H3 than DHT)");
            case TubeAmpId.We300bPp:
                // Push-pull keeps 22 % of the single-ended H2, which models even-order
                // cancellation. H3 is set higher than in the single-ended cases.
                return PpFromSe(350f, 60f, 3300f, evenKeep: 0.22f, h3: 0.0025f, h4Scale: 0.04f, imdScale: 0.35f,
                    note: "CN 300B H2 table · PP even-cancel residual (~0.22× SE)");
            case TubeAmpId.A3Pp:
                return PpFromSe(250f, 60f, 2500f, evenKeep: 0.22f, h3: 0.0023f, h4Scale: 0.04f, imdScale: 0.34f,
                    note: "CN SE H2 law · 2A3 PP even-cancel residual");
            case TubeAmpId.Kt88UlPp:
                // Derived from a THD figure and a rated power instead of the 300B table. The
                // shares split one residual level across the harmonic orders.
                return UlFromThdEnvelope(thdPct: 1f, powerW: 42f, h2Share: 0.18f, h3Share: 0.72f, h4Share: 0.04f,
                    note: "LM-88IA-class THD 1% envelope · KT88 UL odd-lean ~1 W");
            case TubeAmpId.Mc275:
                // The Unity Coupled amps get literal targets that are not derived from any table
                // in this class. Their FundRms is 0.15, against 0.14 for the table-derived and
                // line-stage targets.
                return new HarmonicTarget
                {
                    H2 = 0.00048f,
                    H3 = 0.00095f,
                    H4 = 0.000100f,
                    Imd = 0.00090f,
                    FundRms = 0.15f,
                    Note = "Stereophile MC275-class residual · Unity Coupled · THD~0.05% order"
                };
            case TubeAmpId.Mc1502:
                return new HarmonicTarget
                {
                    H2 = 0.00055f,
                    H3 = 0.0011f,
                    H4 = 0.00012f,
                    Imd = 0.00105f,
                    FundRms = 0.15f,
                    Note = "MC1502-class residual · Unity Coupled 150 W · Mac UC family (from 275 scale)"
                };
            case TubeAmpId.Mc240:
                return new HarmonicTarget
                {
                    H2 = 0.00062f,
                    H3 = 0.00115f,
                    H4 = 0.00012f,
                    Imd = 0.00105f,
                    FundRms = 0.15f,
                    Note = "MC240-class residual · Unity Coupled 6L6 · Mac UC family + 6L6 mid"
                };
            case TubeAmpId.Mc75:
                return new HarmonicTarget
                {
                    H2 = 0.00042f,
                    H3 = 0.00088f,
                    H4 = 0.000090f,
                    Imd = 0.00082f,
                    FundRms = 0.15f,
                    Note = "MC75-class residual · Unity Coupled monoblock · Mac UC family"
                };
            case TubeAmpId.ZionMb:
                return UlFromThdEnvelope(thdPct: 0.9f, powerW: 41.6f, h2Share: 0.24f, h3Share: 0.66f, h4Share: 0.05f,
                    note: "Citation-V / Zion monoblock · 6P3P/6L6 UL residual · firm soundstage");
            case TubeAmpId.Marantz9:
                return UlFromThdEnvelope(thdPct: 0.7f, powerW: 70f, h2Share: 0.22f, h3Share: 0.68f, h4Share: 0.05f,
                    note: "Marantz 9-class EL34 UL mono · refined imaging THD envelope");
            case TubeAmpId.El34UlPp:
            case TubeAmpId.Mullard520:
                return UlFromThdEnvelope(thdPct: 1f, powerW: 35f, h2Share: 0.20f, h3Share: 0.70f, h4Share: 0.05f,
                    note: "Shuguang EL34-B / CN ST-70-clone THD~1% · odd-lean ~1 W");
            case TubeAmpId.QuadII:
                return UlFromThdEnvelope(thdPct: 1f, powerW: 15f, h2Share: 0.22f, h3Share: 0.68f, h4Share: 0.05f,
                    note: "CN British KT66/Quad-clone THD~1% · warm UL ~1 W");
            case TubeAmpId.Sn7Line:
                // Line stages use fixed literals, in the order H2, H3, H4, IMD. Their H2 roughly
                // follows the stage mu listed in the note.
                return LineStage(0.00235f, 0.00052f, 0.00015f, 0.0015f,
                    "Shuguang 6N8P/6SN7 line residual class (μ≈20 medium dual)");
            case TubeAmpId.Sl7Line:
                return LineStage(0.0086f, 0.00175f, 0.00048f, 0.0052f,
                    "Shuguang 6N9P/6SL7 high-μ line residual (μ≈70 bloom)");
            case TubeAmpId.Ax7Marantz7:
                return LineStage(0.0078f, 0.00155f, 0.00042f, 0.0048f,
                    "Psvane/Shuguang 12AX7 cascade line residual (μ≈100)");
            case TubeAmpId.At7DriverLine:
                return LineStage(0.0043f, 0.00135f, 0.00028f, 0.0027f,
                    "Psvane/Shuguang 12AT7 driver residual (μ≈60)");
            case TubeAmpId.Dj8Line:
                return LineStage(0.00155f, 0.00034f, 0.00010f, 0.0010f,
                    "CN 6N23P/6DJ8 line residual tint (real uTracer plate preferred)");
            case TubeAmpId.Mc6L6:
                return UlFromThdEnvelope(thdPct: 1.2f, powerW: 26f, h2Share: 0.28f, h3Share: 0.62f, h4Share: 0.05f,
                    note: "Shuguang 6P3P / 6L6GC CN kit UL · milder even residual ~1 W");
            case TubeAmpId.El84Leak:
                return UlFromThdEnvelope(thdPct: 1f, powerW: 12f, h2Share: 0.22f, h3Share: 0.68f, h4Share: 0.05f,
                    note: "6P14P/EL84 CN compact UL THD~1% · ~1 W (real 6P14P plate preferred)");
            case TubeAmpId.Fisher7591:
                return UlFromThdEnvelope(thdPct: 1f, powerW: 20f, h2Share: 0.24f, h3Share: 0.66f, h4Share: 0.05f,
                    note: "CN compact console UL kit envelope (7591A class)");
            case TubeAmpId.Arc6550:
                return UlFromThdEnvelope(thdPct: 0.8f, powerW: 50f, h2Share: 0.15f, h3Share: 0.75f, h4Share: 0.04f,
                    note: "CN 6550 production UL tint (stiff US character retained)");
            default:
                return null;
        }
    }

    public static HarmonicTarget? ResidualForBottle(TubeModelId bottle)
    {
        // Maps each normalized bottle to one representative amp and returns that amp's residual.
        // For example, El34 gets the El34UlPp push-pull target, not the single-ended triode one.
        // Bottles not listed give null.
        bottle = TubeModelProfile.Normalize(bottle);
        return bottle switch
        {
            TubeModelId.B300 => ResidualForAmp(TubeAmpId.We300bSe),
            TubeModelId.A3 => ResidualForAmp(TubeAmpId.A3Se),
            TubeModelId.B845 => ResidualForAmp(TubeAmpId.We845Se),
            TubeModelId.Sn7 => ResidualForAmp(TubeAmpId.Sn7Line),
            TubeModelId.Sl7 => ResidualForAmp(TubeAmpId.Sl7Line),
            TubeModelId.Ax7 => ResidualForAmp(TubeAmpId.Ax7Marantz7),
            TubeModelId.At7 => ResidualForAmp(TubeAmpId.At7DriverLine),
            TubeModelId.Dj8 => ResidualForAmp(TubeAmpId.Dj8Line),
            TubeModelId.L6Gc => ResidualForAmp(TubeAmpId.Mc6L6),
            TubeModelId.El34 => ResidualForAmp(TubeAmpId.El34UlPp),
            TubeModelId.Kt88 => ResidualForAmp(TubeAmpId.Kt88UlPp),
            TubeModelId.El84 => ResidualForAmp(TubeAmpId.El84Leak),
            TubeModelId.Kt66 => ResidualForAmp(TubeAmpId.QuadII),
            TubeModelId.U6550 => ResidualForAmp(TubeAmpId.Arc6550),
            TubeModelId.U7591 => ResidualForAmp(TubeAmpId.Fisher7591),
            _ => null,
        };
    }

    /// <summary>Blend CN mfr residual into NG prior (exists-but-usable bottle/amp).</summary>
    public static HarmonicTarget Blend(HarmonicTarget prior, TubeAmpId amp)
    {
        // When ResidualForAmp returns null, the prior is returned unchanged, including its Note.
        HarmonicTarget? cn = ResidualForAmp(amp);
        if (cn is not { } c)
            return prior;
        // w is the share given to the manufacturer residual. For We300bSe, w = 0.52 and k = 0.48,
        // so a prior H2 of 0.010 mixed with a residual of 0.020 gives 0.0152.
        float w = ChineseBlendWeight(amp);
        float k = 1f - w;
        return new HarmonicTarget
        {
            H2 = Math.Clamp(prior.H2 * k + c.H2 * w, 0.00015f, 0.080f),
            H3 = Math.Clamp(prior.H3 * k + c.H3 * w, 0.00012f, 0.050f),
            H4 = Math.Clamp(prior.H4 * k + c.H4 * w, 0.00005f, 0.020f),
            Imd = Math.Clamp(prior.Imd * k + c.Imd * w, 0.00025f, 0.050f),
            FundRms = prior.FundRms > 0.05f ? prior.FundRms : c.FundRms,
            Note = prior.Note + " · +CN mfr residual",
        };
    }

    /// <summary>
    /// Every amp that has a case in ResidualForAmp also has an explicit weight here. The 0.18
    /// default only covers amps that have no residual. Single-ended amps lean hardest on the
    /// manufacturer data, and the Unity Coupled amps lean least.
    /// </summary>
    private static float ChineseBlendWeight(TubeAmpId amp) =>
        TubeAmpCatalog.Normalize(amp) switch
        {
            TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.We845Se => 0.52f,
            TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode => 0.42f,
            TubeAmpId.We300bPp or TubeAmpId.A3Pp => 0.40f,
            TubeAmpId.At7DriverLine or TubeAmpId.Ax7Marantz7 or TubeAmpId.Sn7Line or TubeAmpId.Sl7Line => 0.36f,
            TubeAmpId.Dj8Line => 0.22f,
            TubeAmpId.El84Leak or TubeAmpId.Mc6L6 => 0.22f,
            TubeAmpId.El34UlPp or TubeAmpId.Kt88UlPp or TubeAmpId.Mullard520 or TubeAmpId.QuadII => 0.18f,
            TubeAmpId.Mc275 => 0.12f,
            TubeAmpId.Mc1502 => 0.12f,
            TubeAmpId.Mc240 => 0.14f,
            TubeAmpId.Mc75 => 0.12f,
            TubeAmpId.ZionMb => 0.20f,
            TubeAmpId.Marantz9 => 0.18f,
            TubeAmpId.Fisher7591 => 0.18f,
            TubeAmpId.Arc6550 => 0.12f,
            _ => 0.18f,
        };

    /// <summary>SE listening H₂ from preferred operating point × list power scale.</summary>
    public static float ListeningH2Ratio(float uaV, float iaMa, float rlOhm, float listenW = 1f)
    {
        (float h2Full, float pout) = InterpolateFullPowerH2(uaV, iaMa, rlOhm);
        // Flooring the power at 0.5 W keeps the ratio below from blowing up if the interpolated
        // power is near zero.
        float pFull = pout;
        if (pFull < 0.5f)
            pFull = 0.5f;
        // H2 amplitude scales with the square root of the power ratio, which means linearly with
        // signal voltage. With 8 W full power and a 1 W listening level, the ratio 0.125 gives a
        // scale of about 0.354, so 0.05 becomes 0.0177. Listening levels above full power give a
        // scale of 1, and the ratio floor of 0.02 limits the scale to at least about 0.141.
        float scale = MathF.Sqrt(Math.Clamp(listenW / pFull, 0.02f, 1f));
        // The 0.002 floor keeps the result positive, so callers can safely take its log.
        return Math.Clamp(h2Full * scale, 0.002f, 0.08f);
    }

    private static HarmonicTarget ListeningSeFromPreferred(
        float preferredUa,
        float preferredIa,
        float preferredRl,
        float h3,
        float h4Scale,
        float imdScale,
        string note)
    {
        // Every caller passes a 1 W listening level, which matches the "@1 W" in the note text.
        float h2 = ListeningH2Ratio(preferredUa, preferredIa, preferredRl, 1f);
        // H4 and IMD follow H2 through per-amp factors, then get clamped to their own ranges.
        float h4 = Math.Clamp(h2 * h4Scale, 0.0004f, 0.008f);
        float imd = Math.Clamp(h2 * imdScale, 0.002f, 0.040f);
        return new HarmonicTarget
        {
            H2 = h2,
            H3 = h3,
            H4 = h4,
            Imd = imd,
            FundRms = 0.14f,
            Note = note + $" · H2≈{h2:F4} ({20f * MathF.Log10(h2):F0} dB class @1 W)"
        };
    }

    private static HarmonicTarget PpFromSe(
        float preferredUa,
        float preferredIa,
        float preferredRl,
        float evenKeep,
        float h3,
        float h4Scale,
        float imdScale,
        string note)
    {
        // The single-ended listening H2 is scaled by evenKeep, then clamped between 0.0008 and
        // 0.020.
        float h2 = Math.Clamp(ListeningH2Ratio(preferredUa, preferredIa, preferredRl, 1f) * evenKeep, 0.0008f, 0.020f);
        return new HarmonicTarget
        {
            H2 = h2,
            H3 = h3,
            H4 = Math.Clamp(h2 * h4Scale / Math.Max(0.05f, evenKeep), 0.0002f, 0.003f),
            Imd = Math.Clamp(h2 * imdScale / Math.Max(0.1f, evenKeep), 0.001f, 0.020f),
            FundRms = 0.14f,
            Note = note
        };
    }

    /// <summary>Power run: odd-lean residual derived from published THD envelope @ ~1 W listen.</summary>
    private static HarmonicTarget UlFromThdEnvelope(
        float thdPct,
        float powerW,
        float h2Share,
        float h3Share,
        float h4Share,
        string note)
    {
        // THD is converted from percent to a ratio and limited to between 0.2 % and 5 %.
        float thd = Math.Clamp(thdPct / 100f, 0.002f, 0.05f);
        // Power is floored at 4 W, and the 0.04 lower clamp makes every rating of 25 W or more
        // count the same. For 42 W, 1/42 ≈ 0.024 becomes 0.04.
        float powerLoss = Math.Clamp(1f / Math.Max(4f, powerW), 0.04f, 0.50f);
        // Tracing 1 % at 42 W: 0.01 × 0.04^0.35 (≈ 0.324) × 0.85 ≈ 0.0028.
        float residual = thd * MathF.Pow(powerLoss, 0.35f) * 0.85f;
        // With the arguments ResidualForAmp passes, the raw value always stays below 0.004, so
        // this floor sets the residual. The shares alone then tell the amps apart: H2 = 0.004 ×
        // 0.18 = 0.00072, H3 = 0.00288, and IMD = 0.002.
        residual = Math.Clamp(residual, 0.004f, 0.025f);
        return new HarmonicTarget
        {
            H2 = Math.Clamp(residual * h2Share, 0.0006f, 0.008f),
            H3 = Math.Clamp(residual * h3Share, 0.0025f, 0.015f),
            H4 = Math.Clamp(residual * h4Share, 0.00015f, 0.003f),
            Imd = Math.Clamp(residual * 0.5f, 0.002f, 0.015f),
            FundRms = 0.15f,
            Note = note + " · THD→1W lab-order law"
        };
    }

    /// <summary>
    /// Wraps fixed line-stage figures into a target with FundRms 0.14. It applies no clamping.
    /// </summary>
    private static HarmonicTarget LineStage(float h2, float h3, float h4, float imd, string note) =>
        new()
        {
            H2 = h2,
            H3 = h3,
            H4 = h4,
            Imd = imd,
            FundRms = 0.14f,
            Note = note
        };

    /// <summary>Optional OPT remanence hint merged into <see cref="TubeAmpProfile.Iron"/>.</summary>
    public static AmpIronData? OptIronHint(TubeAmpId amp)
    {
        // Only the single-ended amps and a few push-pull amps get hints; the others return null,
        // which leaves MergeIron using the pack alone.
        amp = TubeAmpCatalog.Normalize(amp);
        return amp switch
        {
            TubeAmpId.We300bSe => new AmpIronData
            {
                PrimaryLfHz = 34f,
                PrimaryLfAmount = 0.66f,
                BandwidthHz = 10_800f,
                HighShelfDb = -0.48f,
                CoreSat = 0.112f,
                CoreLfHz = 50f,
                SeAmount = 1f,
                Amount = 0.76f,
                Hysteresis = 0.28f,
                Source = "Tango XE-20S 3.5k / Hashimoto H-203S-order (CN DIY SE OPT class)",
            },
            TubeAmpId.A3Se => new AmpIronData
            {
                PrimaryLfHz = 38f,
                PrimaryLfAmount = 0.62f,
                BandwidthHz = 10_500f,
                HighShelfDb = -0.45f,
                CoreSat = 0.105f,
                CoreLfHz = 52f,
                SeAmount = 1f,
                Amount = 0.72f,
                Hysteresis = 0.25f,
                Source = "CN SE 2.5–3.5k OPT class (Tango/Hashimoto-order)",
            },
            TubeAmpId.We845Se => new AmpIronData
            {
                PrimaryLfHz = 28f,
                PrimaryLfAmount = 0.72f,
                BandwidthHz = 9_800f,
                HighShelfDb = -0.65f,
                CoreSat = 0.128f,
                CoreLfHz = 44f,
                SeAmount = 1f,
                Amount = 0.82f,
                Hysteresis = 0.32f,
                Source = "CN big-SE OPT (LM-508 / high-V SE iron class)",
            },
            TubeAmpId.Kt88UlPp => new AmpIronData
            {
                PrimaryLfHz = 26f,
                PrimaryLfAmount = 0.34f,
                BandwidthHz = 12_200f,
                HighShelfDb = -0.16f,
                CoreSat = 0.038f,
                CoreLfHz = 60f,
                SeAmount = 0.09f,
                Amount = 0.52f,
                Hysteresis = 0.055f,
                Source = "LM-88IA EI wide-BW + CN KT88 5k a-a OPT class",
            },
            TubeAmpId.El34UlPp or TubeAmpId.Mullard520 => new AmpIronData
            {
                PrimaryLfHz = 28f,
                PrimaryLfAmount = 0.38f,
                BandwidthHz = 11_800f,
                HighShelfDb = -0.26f,
                CoreSat = 0.048f,
                CoreLfHz = 66f,
                SeAmount = 0.13f,
                Amount = 0.56f,
                Hysteresis = 0.072f,
                Source = "CN EL34/ST-70 clone OPT ~6.6k a-a EI class",
            },
            TubeAmpId.Mc6L6 => new AmpIronData
            {
                PrimaryLfHz = 30f,
                PrimaryLfAmount = 0.36f,
                BandwidthHz = 11_200f,
                HighShelfDb = -0.28f,
                CoreSat = 0.050f,
                CoreLfHz = 68f,
                SeAmount = 0.12f,
                Amount = 0.54f,
                Hysteresis = 0.075f,
                Source = "CN 6P3P/6L6 kit OPT ~5k a-a EI class",
            },
            TubeAmpId.El84Leak => new AmpIronData
            {
                PrimaryLfHz = 46f,
                PrimaryLfAmount = 0.38f,
                BandwidthHz = 10_500f,
                HighShelfDb = -0.36f,
                CoreSat = 0.058f,
                CoreLfHz = 72f,
                SeAmount = 0.15f,
                Amount = 0.54f,
                Hysteresis = 0.078f,
                Source = "CN EL84/6P14P compact UL OPT ~8k a-a class",
            },
            _ => null,
        };
    }

    public static AmpIronData MergeIron(AmpIronData? pack, TubeAmpId amp)
    {
        AmpIronData? hint = OptIronHint(amp);
        // With no hint, the pack is returned as it is, or default when both are absent.
        if (hint is not { } h)
            return pack ?? default;
        // With a hint and no pack, the hint is used directly, with no weighting.
        if (pack is not { } p)
            return h;
        return new AmpIronData
        {
            PrimaryLfHz = p.PrimaryLfHz * 0.6f + h.PrimaryLfHz * 0.4f,
            PrimaryLfAmount = p.PrimaryLfAmount * 0.6f + h.PrimaryLfAmount * 0.4f,
            BandwidthHz = p.BandwidthHz * 0.6f + h.BandwidthHz * 0.4f,
            HighShelfDb = p.HighShelfDb * 0.6f + h.HighShelfDb * 0.4f,
            CoreSat = p.CoreSat * 0.6f + h.CoreSat * 0.4f,
            CoreLfHz = p.CoreLfHz * 0.6f + h.CoreLfHz * 0.4f,
            SeAmount = p.SeAmount > 0.01f ? p.SeAmount : h.SeAmount,
            Amount = p.Amount * 0.6f + h.Amount * 0.4f,
            Hysteresis = p.Hysteresis * 0.6f + h.Hysteresis * 0.4f,
            Source = p.Source + " · +CN OPT " + h.Source,
        };
    }
}
