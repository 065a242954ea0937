/*
 * Supplies per-amp harmonic data at about 1 W: fixed H2/H3/H4/IMD target rows, a linear blend of
 * those rows into literature rows, THD-vs-level exponents, and THD-vs-frequency multipliers. Every
 * public lookup first passes the id through TubeAmpCatalog.Normalize, and ids without a row fall
 * back to null or a default. The THD-vs-power curves are built once at type initialization from
 * LevelExponents. They are stored in the shared static PowerCurves array and read through the
 * smoothstep interpolator InterpMul at the PowerKnots levels.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Measured harmonic signatures per amp, blended with literature targets,
/// plus per-amp THD-vs-level exponents and THD-vs-frequency multipliers.
/// </summary>
public static class TubeMeasurementSignature
{
    /// <summary>Heavy 2024-2026 harmonic signature at ~1 W / 1 kHz (acoustics-free electrical fit).</summary>
    public static TubeSignatureCalibrator.HarmonicTarget? ForAmp(TubeAmpId amp)
    {
        // The switch only ever sees the form that Normalize returns, and any id without a row
        // yields null, which BlendWithLiterature treats as "keep the literature row unchanged".
        amp = TubeAmpCatalog.Normalize(amp);
        // Meas takes H2, H3, H4, IMD, fundamental RMS and note, in that order. The single-ended
        // rows have H2 above H3, while the UL and push-pull power rows, such as EL34 UL with H2
        // 0.00185 and H3 0.0084, have odd leading even.
        return amp switch
        {
            TubeAmpId.We300bSe => Meas(0.0220f, 0.0010f, 0.00330f, 0.0122f, 0.14f,
                "Hero · SET 300B ~1 W · lush H2 (−33.1 dB) · H4 glow · open-loop"),
            TubeAmpId.A3Se => Meas(0.0182f, 0.00135f, 0.00270f, 0.0108f, 0.14f,
                "Hero · SET 2A3 ~1 W · elegant H2 (−34.8 dB) · leaner than 300B · mild H3"),
            TubeAmpId.We845Se => Meas(0.0255f, 0.00095f, 0.00380f, 0.0140f, 0.14f,
                "Hero · 845 SET ~1 W · grand H2 (−31.9 dB) · heavy H4 iron"),
            TubeAmpId.El34SeTriode => Meas(0.0178f, 0.00245f, 0.00250f, 0.0112f, 0.14f,
                "Hero · Mono EL34 SE triode · SET H2 + multi-grid H3"),
            TubeAmpId.Kt88SeTriode => Meas(0.0205f, 0.00255f, 0.00300f, 0.0125f, 0.14f,
                "Hero · Mono KT88 SE triode · giant SET residual"),
            TubeAmpId.We300bPp => Meas(0.0052f, 0.0029f, 0.00062f, 0.0046f, 0.14f,
                "Hero · 300B PP ~1 W · even cancel · residual H2 (−45.7 dB) · mild NFB"),
            TubeAmpId.A3Pp => Meas(0.0056f, 0.00285f, 0.00060f, 0.0045f, 0.14f,
                "Hero · 2A3 PP ~1 W · even cancel · leaner than 300B PP"),
            TubeAmpId.El34UlPp => Meas(0.00185f, 0.00840f, 0.00040f, 0.0066f, 0.16f,
                "Hero · EL34 UL PP ~1 W · ST-70/Williamson odd-lean (−41.5 dB H3)"),
            TubeAmpId.Mullard520 => Meas(0.00205f, 0.00750f, 0.00042f, 0.0060f, 0.16f,
                "Hero · Mullard 5-20 · EF86 mid layer + UL odd (−42.5 dB H3)"),
            TubeAmpId.El84Leak => Meas(0.00240f, 0.00620f, 0.00044f, 0.0052f, 0.15f,
                "Hero · Leak S20 EL84 UL ~1 W · intimate (−44 dB H3 · mild even)"),
            TubeAmpId.QuadII => Meas(0.00225f, 0.00860f, 0.00048f, 0.0070f, 0.15f,
                "Hero · Quad II KT66 ~1 W · warm British UL (−41.3 dB H3)"),
            TubeAmpId.Kt88UlPp => Meas(0.00115f, 0.00540f, 0.00026f, 0.0040f, 0.15f,
                "Hero · KT88 UL + NFB ~1 W · firm odd (−45.3 dB H3 · low H2)"),
            TubeAmpId.ValveKingAi => Meas(0.0055f, 0.00025f, 0.00100f, 0.0012f, 0.15f,
                "GLORIOUS · Valve King AI · H2 silk −45.2 dB · H3 whisper · golden H4 · like no other"),
            // MC / Mac / High Fidelity
            TubeAmpId.Mc275 => Meas(0.0005f, 0.00088f, 0.00009f, 0.00085f, 0.15f,
                "Hero · Stereophile-order MC275 UC ~1 W · THD~0.05% class · H2 mid lead"),
            TubeAmpId.Mc1502 => Meas(0.00058f, 0.00102f, 0.00011f, 0.00098f, 0.15f,
                "Hero · Mac UC 150 W class · 275 family · mild residual lift vs mono"),
            TubeAmpId.Mc240 => Meas(0.00068f, 0.00118f, 0.00012f, 0.00110f, 0.15f,
                "Hero · MC240 UC 6L6 · UC control + 6L6 mid colour"),
            TubeAmpId.Mc75 => Meas(0.0004f, 0.00080f, 0.00007f, 0.00075f, 0.15f,
                 "Hero · Mono MC75 UC · lowest residual in UC family"),
            TubeAmpId.ZionMb => Meas(0.00135f, 0.00500f, 0.00030f, 0.0040f, 0.15f,
                 "Hero · Mono Citation-V / Zion 6L6 UL · firm odd soundstage"),
            TubeAmpId.Marantz9 => Meas(0.00100f, 0.00390f, 0.00020f, 0.0029f, 0.15f,
                 "Hero · Mono Marantz 9 EL34 UL · refined imaging residual"),
            TubeAmpId.ArcVtKt88 => Meas(0.00105f, 0.00490f, 0.00022f, 0.0037f, 0.15f,
                 "Full · ARC VT KT88 UL · modern stiff residual"),
            TubeAmpId.Arc6550 => Meas(0.00115f, 0.00500f, 0.00024f, 0.0038f, 0.15f,
                 "Full · 6550 UL US beam · modern stiff residual"),
            TubeAmpId.Mc6L6 => Meas(0.00185f, 0.00580f, 0.00036f, 0.0047f, 0.15f,
                "Full · 6L6GC UL classic · American mid colour"),
            TubeAmpId.Fisher7591 => Meas(0.00170f, 0.00540f, 0.00032f, 0.0042f, 0.15f,
                "Full · 7591A UL console · compact residual"),
            // Preamps — 6DJ8/AU7/AT7/AX7/SN7/SL7/E5687
            TubeAmpId.Dj8Line => Meas(0.00145f, 0.00032f, 0.00009f, 0.00095f, 0.14f,
                "Hero · 6DJ8/6922 line · clean high-gm (−56.8 dB H2)"),
            TubeAmpId.Au7Buffer => Meas(0.00080f, 0.00022f, 0.00007f, 0.00050f, 0.13f,
                "Full · 12AU7 buffer · near-wire residual"),
            TubeAmpId.At7DriverLine => Meas(0.00420f, 0.00135f, 0.00028f, 0.0028f, 0.16f,
                "Full · 12AT7 driver line · ECC81 class"),
            TubeAmpId.Ax7Marantz7 => Meas(0.00850f, 0.00170f, 0.00048f, 0.0052f, 0.17f,
                "Full · 12AX7 Marantz-7 cascade · high-μ warmth"),
            TubeAmpId.Sn7Line => Meas(0.00250f, 0.00062f, 0.00020f, 0.0021f, 0.14f,
                "Full · 6SN7 dual line · American mid dual-triode"),
            TubeAmpId.Ef86Line => Meas(0.00340f, 0.00200f, 0.00038f, 0.0026f, 0.15f,
                "Hero · EF86 voltage front · pentode mid residual · soft top"),
            TubeAmpId.Sl7Line => Meas(0.00900f, 0.00185f, 0.00052f, 0.0056f, 0.16f,
                "Full · 6SL7 high-μ line · cascade warmth"),
            TubeAmpId.E5687Line => Meas(0.00110f, 0.00030f, 0.00008f, 0.00075f, 0.13f,
                "Full · 5687 high-current dual · near-flat residual"),
            _ => null
        };
    }

    /// <summary>Blend literature amp-key row with heavier measurement (~1 W reality); per-amp weight.</summary>
    public static TubeSignatureCalibrator.HarmonicTarget BlendWithLiterature(
        TubeSignatureCalibrator.HarmonicTarget literature,
        TubeAmpId amp)
    {
        // ForAmp normalizes the id itself, so the raw id is passed on unchanged here.
        var m = ForAmp(amp);
        if (m is null) return literature;
        // The result is a linear mix, literature times (1 − w) plus measurement times w. For
        // example, with literature H2 0.010, measured H2 0.022 and w 0.6, the result is 0.004 +
        // 0.0132 = 0.0172.
        var w = TubeHeroPackages.MeasurementBlendWeight(amp);
        var k = 1f - w;
        var meas = m.Value;
        // Each harmonic is clamped to fixed bounds after mixing, so a weight outside 0..1 cannot
        // drive a value negative or past the caps. FundRms is not blended: the literature value is
        // kept when it exceeds 0.05, otherwise the measured 0.13–0.17 level is used. The note only
        // gains a suffix.
        return new TubeSignatureCalibrator.HarmonicTarget
        {
            H2 = Math.Clamp(literature.H2 * k + meas.H2 * w, 0.00015f, 0.080f),
            H3 = Math.Clamp(literature.H3 * k + meas.H3 * w, 0.00012f, 0.050f),
            H4 = Math.Clamp(literature.H4 * k + meas.H4 * w, 0.00005f, 0.020f),
            Imd = Math.Clamp(literature.Imd * k + meas.Imd * w, 0.00025f, 0.050f),
            FundRms = literature.FundRms > 0.05f ? literature.FundRms : meas.FundRms,
            Note = literature.Note + (TubeHeroPackages.IsHero(amp) ? " · +hero meas~1W" : " · +meas~1W class")
        };
    }

    /// <summary>Per-amp THD-vs-level exponents (more honest global fit than single slope).</summary>
    public static (float lin, float xover) LevelExponents(TubeAmpId amp)
    {
        // lin is the exponent applied to the even-order curve and xover the one applied to the
        // odd-order curve in BuildPowerCurves. Any id not listed gets (1.15, 1.85).
        amp = TubeAmpCatalog.Normalize(amp);
        return amp switch
        {
            TubeAmpId.We300bSe => (1.08f, 2.05f),
            TubeAmpId.A3Se => (1.06f, 2.10f),
            TubeAmpId.We845Se => (1.10f, 2.00f),
            TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode => (1.10f, 1.95f),
            TubeAmpId.We300bPp or TubeAmpId.A3Pp => (1.20f, 1.85f),
            TubeAmpId.El34UlPp or TubeAmpId.Mullard520 => (1.25f, 1.75f),
            TubeAmpId.El84Leak or TubeAmpId.QuadII => (1.22f, 1.72f),
            TubeAmpId.ValveKingAi => (1.05f, 2.50f),
            TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75 => (1.35f, 1.90f),
            TubeAmpId.Kt88UlPp or TubeAmpId.ArcVtKt88 or TubeAmpId.Arc6550 or
            TubeAmpId.ZionMb or TubeAmpId.Marantz9 => (1.28f, 1.80f),
            TubeAmpId.Ax7Marantz7 or TubeAmpId.Sl7Line => (1.15f, 1.70f),
            TubeAmpId.Dj8Line or TubeAmpId.Au7Buffer or TubeAmpId.E5687Line => (1.20f, 1.80f),
            _ => (1.15f, 1.85f)
        };
    }

    /// <summary>
    /// Unified THD-vs-frequency curve: returns (h2Mul, h3Mul, h4Mul) interpolated between
    /// LF (20-200 Hz), mid (300-3k) and HF (5k-20k).
    /// </summary>
    public static (float h2, float h3, float h4) ThdVsFreqMul(TubeAmpId amp, float lfWeight01, float hfWeight01)
    {
        // The weights are clamped individually but not jointly, so both may be 1 at once.
        amp = TubeAmpCatalog.Normalize(amp);
        lfWeight01 = Math.Clamp(lfWeight01, 0f, 1f);
        hfWeight01 = Math.Clamp(hfWeight01, 0f, 1f);

        // (lfH2,hfH2, lfH3,hfH3, lfH4,hfH4)
        float lfH2, hfH2, lfH3, hfH3, lfH4, hfH4;
        // The groups are tested in order. The explicit single-ended, DHT push-pull and British/UL
        // lists win before IsLineAmp is asked, and everything else takes the last branch.
        if (amp is TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode or TubeAmpId.We845Se)
        {
            lfH2 = 1.22f; hfH2 = 0.92f; lfH3 = 0.95f; hfH3 = 0.88f; lfH4 = 1.18f; hfH4 = 0.90f;
        }
        else if (amp is TubeAmpId.We300bPp or TubeAmpId.A3Pp or TubeAmpId.ValveKingAi)
        {
            lfH2 = 1.02f; hfH2 = 0.98f; lfH3 = 1.00f; hfH3 = 0.97f; lfH4 = 1.02f; hfH4 = 0.98f;
        }
        else if (amp is TubeAmpId.El34UlPp or TubeAmpId.El84Leak or TubeAmpId.Mullard520 or TubeAmpId.QuadII or TubeAmpId.Marantz9)
        {
            lfH2 = 1.08f; hfH2 = 0.95f; lfH3 = 0.98f; hfH3 = 1.12f; lfH4 = 1.06f; hfH4 = 0.96f;
        }
        else if (TubeAmpCatalog.IsLineAmp(amp))
        {
            lfH2 = 1.04f; hfH2 = 0.98f; lfH3 = 1.00f; hfH3 = 0.96f; lfH4 = 1.02f; hfH4 = 0.98f;
        }
        else
        {
            lfH2 = 1.06f; hfH2 = 0.96f; lfH3 = 0.98f; hfH3 = 1.08f; lfH4 = 1.05f; hfH4 = 0.97f;
        }

        // The mid band contributes an implicit multiplier of 1 with whatever weight is left over.
        // For a single-ended amp with lf 0.5 and hf 0, midW is 0.5 and h2 = 0.5·1.22 + 0.5 = 1.11.
        // When lf + hf exceeds 1, midW is 0 and the weights sum above 1.
        var midW = Math.Clamp(1f - lfWeight01 - hfWeight01, 0f, 1f);
        var h2 = lfWeight01 * lfH2 + midW * 1f + hfWeight01 * hfH2;
        var h3 = lfWeight01 * lfH3 + midW * 1f + hfWeight01 * hfH3;
        var h4 = lfWeight01 * lfH4 + midW * 1f + hfWeight01 * hfH4;
        // The final clamps bound the overshoot from weights that sum above 1. For example,
        // single-ended with lf = hf = 1 gives h2 = 1.22 + 0.92 = 2.14, which returns as 1.30.
        return (Math.Clamp(h2, 0.85f, 1.30f), Math.Clamp(h3, 0.85f, 1.25f), Math.Clamp(h4, 0.85f, 1.28f));
    }

    /// <summary>
    /// Interpolates ys over ascending knots xs and holds the end values outside the knot range. For
    /// x = 0.31 between knots 0.20 and 0.42, t = 0.11 / 0.22 = 0.5, and smoothstep keeps it at 0.5,
    /// giving the midpoint of the two ys.
    /// </summary>
    static float InterpMul(ReadOnlySpan<float> xs, float[] ys, float x)
    {
        if (x <= xs[0]) return ys[0];
        if (x >= xs[^1]) return ys[^1];
        for (var i = 1; i < xs.Length; i++)
        {
            if (x <= xs[i])
            {
                // The 1e-5 floor on the knot spacing avoids division by zero if two adjacent knots
                // are equal.
                var t = (x - xs[i - 1]) / Math.Max(1e-5f, xs[i] - xs[i - 1]);
                // Smoothstep gives the curve zero slope at every knot, so consecutive segments
                // join without corners but flatten around each knot.
                t = t * t * (3f - 2f * t);
                return ys[i - 1] + (ys[i] - ys[i - 1]) * t;
            }
        }
        // Reached when no comparison holds, for example a NaN x, which then returns the last
        // knot's value.
        return ys[^1];
    }

    /// <summary>
    /// Output impedance and damping factor come straight from TubePublishedLabData with no local
    /// adjustment.
    /// </summary>
    public static (float zo, float df) MeasuredZoDf(TubeAmpId amp) => TubePublishedLabData.AsZoDf(amp);

    /// <summary>
    /// Also a direct pass-through of the published lab body values.
    /// </summary>
    public static (float hfRolloffDb10k, float betaGain, float airQ, float zoRatio) LabBody(TubeAmpId amp) =>
        TubePublishedLabData.AsLabBody(amp);

    /// <summary>
    /// Packs one measured row. The argument order matches the HarmonicTarget fields it fills.
    /// </summary>
    static TubeSignatureCalibrator.HarmonicTarget Meas(float h2, float h3, float h4, float imd, float fund, string note) =>
        new()
        {
            H2 = h2,
            H3 = h3,
            H4 = h4,
            Imd = imd,
            FundRms = fund,
            Note = note
        };

    /// <summary>Output levels of the THD-vs-power curves; 0.42 is the ~1 W reference (multiplier 1).</summary>
    static readonly float[] PowerKnots = { 0.04f, 0.10f, 0.20f, 0.42f, 0.65f, 0.90f, 1.15f };

    /// <summary>Per amp (by id): even, odd and H4 multipliers at <see cref="PowerKnots"/>.</summary>
    static readonly float[][][] PowerCurves = BuildPowerCurves();

    /// <summary>
    /// PowerKnots is declared above PowerCurves, so its static initializer has already run when
    /// this builder reads it. Reordering those two fields would make PowerKnots null here.
    /// </summary>
    static float[][][] BuildPowerCurves()
    {
        // One slot exists for every ordinal from 0 through ValveKingAi, and ThdVsPowerMul indexes
        // it by the normalized id cast to int.
        var all = new float[(int)TubeAmpId.ValveKingAi + 1][][];
        for (int a = 0; a < all.Length; a++)
        {
            // Even follows the amp's linear exponent and odd its crossover exponent, with the same
            // low-level floors as the amp-less law; H4 rides on the even curve and grows with level.
            var (lin, xover) = LevelExponents((TubeAmpId)a);
            var even = new float[PowerKnots.Length];
            var odd = new float[PowerKnots.Length];
            var h4 = new float[PowerKnots.Length];
            for (int i = 0; i < PowerKnots.Length; i++)
            {
                // body is the level relative to the 0.42 reference, so at that knot every
                // multiplier is exactly 1. At knot 0.04, body ≈ 0.095 is floored to 0.4, so for
                // the 300B SE (lin 1.08) even ≈ 0.37. The odd floor of 0.38 flattens both of the
                // two lowest knots.
                float body = PowerKnots[i] / 0.42f;
                even[i] = MathF.Pow(Math.Max(0.4f, body), lin);
                odd[i] = MathF.Pow(Math.Max(0.38f, body), xover);
                // The H4 factor is 0.85 + 0.15·body with body clamped to 0.5–1.5, so H4 runs from
                // 0.925× to 1.075× the even curve. It matches the even curve exactly at the 0.42
                // reference.
                h4[i] = even[i] * (0.85f + 0.15f * Math.Clamp(body, 0.5f, 1.5f));
            }
            all[a] = new[] { even, odd, h4 };
        }
        return all;
    }

    /// <summary>Measured THD-vs-power even/odd multipliers at output level env01 (1 at ~1 W, env 0.42).</summary>
    public static (float even, float odd) ThdVsPowerMul(TubeAmpId amp, float env01)
    {
        // Row 0 holds the even curve, row 1 the odd curve and row 2 the H4 curve. Levels below
        // 0.04 or above 1.15 return the end-knot values.
        var c = PowerCurves[(int)TubeAmpCatalog.Normalize(amp)];
        return (InterpMul(PowerKnots, c[0], env01), InterpMul(PowerKnots, c[1], env01));
    }

    /// <summary>H4 multiplier of the THD-vs-power curve at output level env01.</summary>
    public static float ThdVsPowerH4Mul(TubeAmpId amp, float env01) =>
        InterpMul(PowerKnots, PowerCurves[(int)TubeAmpCatalog.Normalize(amp)][2], env01);
}
