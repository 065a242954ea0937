using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Published tube constants — electrode caps, Koren μ/Gg/Gp, US operating points.
///
/// <para><b>Operating points</b> follow US end-stage / driver datasheets (RCA services,
/// Philips EL84 Data Pack, GE UL, Western Electric 300B).</para>
/// </summary>
public static class TubePublishedData
{
    /// <summary>
    /// Capacitances are in pF, as MillerCornerHz reads them.
    /// </summary>
    public readonly struct ElectrodeCap
    {
        public float Ccg { get; init; }
        public float Cpg { get; init; }
        public float Ccp { get; init; }
        public float SocketStray { get; init; }
        public string Source { get; init; }
    }

    public readonly struct DeviceConstants
    {
        public float Mu { get; init; }
        public float Ex { get; init; }
        public float Kg1 { get; init; }
        public float Kg2 { get; init; }
        public float Kp { get; init; }
        public float Kvb { get; init; }
        public float Rgi { get; init; }
        public string Source { get; init; }
    }

    /// <summary>
    /// SI units throughout: volts, ohms, farads. Fields not set on triode entries default to 0.
    /// </summary>
    public readonly struct OperatingPoint
    {
        public float Vb { get; init; }
        public float Rl { get; init; }
        public float VgBias { get; init; }
        public float Vg2 { get; init; }
        public float MuG2 { get; init; }
        public float UlTap { get; init; }
        public float CoupleC { get; init; }
        public float CoupleR { get; init; }
        public float SourceR { get; init; }
        public float NfbBeta { get; init; }
        public string Note { get; init; }
    }

    public static ElectrodeCap Capacitance(TubeModelId id)
    {
        // Normalization happens before lookup, so alias ids share one catalog entry. DefaultOp and
        // the other switches match the raw id and skip this step.
        id = TubeModelProfile.Normalize(id);
        var dev = KorenSpiceCatalog.For(id);
        // A catalog entry wins. The generic caps below apply only when For returns no value.
        if (dev is { } d)
            return d.ToCap();

        // Fallback capacitances are in pF, since MillerCornerHz scales them by 1e-12.
        return new ElectrodeCap { Ccg = 2.5f, Cpg = 2.0f, Ccp = 1.0f, SocketStray = 0.7f, Source = "generic" };
    }

    public static DeviceConstants Device(TubeModelId id)
    {
        id = TubeModelProfile.Normalize(id);
        var dev = KorenSpiceCatalog.For(id);
        if (dev is { } d)
            return d.ToDevice();

        // Fallback constants for any id without a catalog entry. Kg2 of 0 marks it as a triode
        // with no screen term.
        return new DeviceConstants { Mu = 20f, Ex = 1.35f, Kg1 = 1500f, Kg2 = 0f, Kp = 100f, Kvb = 300f, Rgi = 2000f, Source = "default triode" };
    }

    /// <summary>
    /// Published / canonical US operating point per bottle (datasheet typical cells).
    /// Not a UI control — the tube *is* the topology.
    /// </summary>
    public static OperatingPoint DefaultOp(TubeModelId id) => id switch
    {
        // 12AX7/ECC83 — RCA class-A CC triode: Vb 250–300 V, RCA 250 V/100 kΩ sweep, Ic ~0.5 mA
        // Bias ~−1.5 V; 470k grid leak
        TubeModelId.Ax7 => new OperatingPoint
        {
            Vb = 250f, Rl = 100_000f, VgBias = -1.5f,
            CoupleC = 47e-9f, CoupleR = 470_000f, SourceR = 47_000f, NfbBeta = 0.06f,
            Note = "RCA 12AX7 class-A gain ~250 V / 100 kΩ / −1.5 V"
        },
        TubeModelId.Au7 => new OperatingPoint
        {
            Vb = 250f, Rl = 15_000f, VgBias = -8.0f,
            CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 10_000f, NfbBeta = 0.01f,
            Note = "RCA 12AU7 buffer ~250 V / 15 kΩ / −8 V"
        },
        TubeModelId.At7 => new OperatingPoint
        {
            Vb = 250f, Rl = 33_000f, VgBias = -2.0f,
            CoupleC = 47e-9f, CoupleR = 330_000f, SourceR = 22_000f, NfbBeta = 0.04f,
            Note = "12AT7 driver ~250 V / 33 kΩ / −2 V"
        },
        // 6DJ8/ECC88/6922 — ~90–150 V, 10–15 kΩ, high-gm. Ham/Citation line stages (not DC-coupled PP bias)
        TubeModelId.Dj8 => new OperatingPoint
        {
            Vb = 120f, Rl = 15_000f, VgBias = -1.3f,
            CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 10_000f, NfbBeta = 0.03f,
            Note = "6DJ8/ECC88 line ~90–150 V / 10–15 kΩ class-A (high gm)"
        },
        // 300B — WE 205D SE: Vb 325–400 V, Rl 2.5–3.5 kΩ, CC bias ~−61 V
        TubeModelId.B300 => new OperatingPoint
        {
            Vb = 350f, Rl = 3_000f, VgBias = -61f,
            CoupleC = 220e-9f, CoupleR = 220_000f,
            SourceR = 5_000f, NfbBeta = 0.06f,
            Note = "WE 300B SE OP ~350 V / 3 kΩ / −61 V"
        },
        // 2A3 — Vb ~300–325, Rl ~2.5–5 kΩ, bias ~−45 V
        TubeModelId.A3 => new OperatingPoint
        {
            Vb = 300f, Rl = 2_500f, VgBias = -45f,
            CoupleC = 220e-9f, CoupleR = 220_000f,
            SourceR = 5_000f, NfbBeta = 0.05f,
            Note = "RCA 2A3 SE OP ~300 V / 2.5 kΩ / −45 V"
        },
        // EL34 — Philips EL34 sheet family: OP 425 V / 3.4 kΩ, tap ~43%, G2 ≈ 360 V (Ea(G2) ≈ 12.5·Ea(P))
        TubeModelId.El34 => new OperatingPoint
        {
            Vb = 425f, Rl = 3_400f, VgBias = -18.0f, Vg2 = 360f, MuG2 = 12.5f, UlTap = 0.43f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.24f,
            Note = "EL34 UL ~43% OP ~425 V / 3.4 kΩ / −18 V / G2=360 V (Philips sheet family)"
        },
        TubeModelId.Kt88 => new OperatingPoint
        {
            Vb = 450f, Rl = 3_800f, VgBias = -28.0f, Vg2 = 300f, MuG2 = 9.5f, UlTap = 0.40f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.26f,
            Note = "KT88 UL ~40% OP ~450 V / 3.8 kΩ / −28 V / G2=300 V (GEC sheet family)"
        },
        // EL84/6BQ5 — Philips/TFK sheet family: OP 250 V / 5.2 kΩ, tap ~43%, G2=250 V, bias −7.3 V
        // (TFK + 6P14P are the project's anchors; datasheet Rl_a 48–60 kΩ is the *cell* figure, app
        // list 5.2 kΩ is the recommended OP — tuned to match TFK i_plate/v_plate, not the cell max Rl).
        TubeModelId.El84 => new OperatingPoint
        {
            Vb = 250f, Rl = 5_200f, VgBias = -7.3f, Vg2 = 250f, MuG2 = 12.0f, UlTap = 0.43f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.22f,
            Note = "Philips EL84 ~250 V / 5.2 kΩ / −7.3 V / G2=250 V UL≈43% (6P14P uTracer family)"
        },
        // Drivers — uTracer-class operating points (the 5687 DB sweep is NOT a hi-fi bias)
        TubeModelId.Sn7 => new OperatingPoint
        {
            Vb = 250f, Rl = 20_000f, VgBias = -8.0f,
            CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 10_000f, NfbBeta = 0.04f,
            Note = "RCA 6SN7GT class-A ~250 V / 20 kΩ / −8 V"
        },
        TubeModelId.Ef86 => new OperatingPoint
        {
            Vb = 250f, Rl = 100_000f, VgBias = -2.2f, Vg2 = 140f, MuG2 = 20f, UlTap = 0f,
            CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 22_000f, NfbBeta = 0.08f,
            Note = "Mullard EF86 voltage pentode ~250 V / 100 kΩ / −2.2 V / G2=140 V"
        },
        TubeModelId.Kt66 => new OperatingPoint
        {
            Vb = 400f, Rl = 3_500f, VgBias = -32.0f, Vg2 = 300f, MuG2 = 10.0f, UlTap = 0.43f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.22f,
            Note = "GEC KT66 UL ~43% OP ~400 V / 3.5 kΩ / −32 V / G2=300 V"
        },
        TubeModelId.U6550 => new OperatingPoint
        {
            Vb = 450f, Rl = 3_500f, VgBias = -30.0f, Vg2 = 300f, MuG2 = 9.0f, UlTap = 0.40f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.26f,
            Note = "6550 UL ~40% OP ~450 V / 3.5 kΩ / −30 V / G2=300 V"
        },
        TubeModelId.L6Gc => new OperatingPoint
        {
            Vb = 360f, Rl = 4_200f, VgBias = -22.5f, Vg2 = 270f, MuG2 = 9.0f, UlTap = 0.43f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.22f,
            Note = "RCA 6L6GC UL ~43% OP ~360 V / 4.2 kΩ / −22.5 V / G2=270 V"
        },
        TubeModelId.Sl7 => new OperatingPoint
        {
            Vb = 250f, Rl = 100_000f, VgBias = -2.0f,
            CoupleC = 47e-9f, CoupleR = 470_000f, SourceR = 47_000f, NfbBeta = 0.06f,
            Note = "RCA 6SL7GT class-A ~250 V / 100 kΩ / −2 V"
        },
        // 845 — HV directly-heated SET (uTracer 845rmx shape; listening OP ~1 kV class)
        TubeModelId.B845 => new OperatingPoint
        {
            Vb = 1_000f, Rl = 9_000f, VgBias = -100f,
            CoupleC = 220e-9f, CoupleR = 220_000f,
            SourceR = 5_000f, NfbBeta = 0.04f,
            Note = "RCA 845 SE OP ~1000 V / 9 kΩ / −100 V (HV SET class — listening-scaled)"
        },
        // 5687 — high-current dual medium-μ driver (used as driver/buffer in SET & OTL chains).
        // OP ~150 V /10 kΩ·bias −5.5 V is the *current-swing* band (roughly RCA 6SN7/12AT7
        // family at driver Iy) — NOT the uTracer DB sweep (Ia up to ~64 mA), so raw inter-stage
        // swing drives the output stage without pre-clamping.
        TubeModelId.E5687 => new OperatingPoint
        {
            Vb = 150f, Rl = 10_000f, VgBias = -5.5f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 4_700f, NfbBeta = 0.02f,
            Note = "5687 high-current dual ~150 V / 10 kΩ / −5.5 V (driver OP)"
        },
        // 7591SAQ — high-power audio pentode. 7591A datasheet 6-BASE-8 curves:
        // Va=400 V, IDq≈40 mA, Ra≈6–7 kΩ, Vg1 ≈ −17 V (mutual conductance ~12 mA/V).
        // UL ≈ 43 % (7591 is pentode-interconnected UL, not classic 40 % triode UL wiring).
        TubeModelId.U7591 => new OperatingPoint
        {
            Vb = 400f, Rl = 6_600f, VgBias = -17.0f, Vg2 = 300f, MuG2 = 11.0f, UlTap = 0.43f,
            CoupleC = 100e-9f, CoupleR = 220_000f, SourceR = 5_000f, NfbBeta = 0.22f,
            Note = "7591A UL ~43% OP ~400 V / 6.6 kΩ / −17 V / G2=300 V"
        },
        _ => new OperatingPoint
        {
            Vb = 250f, Rl = 22_000f, VgBias = -6.5f,
            CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 10_000f, NfbBeta = 0.02f,
            Note = "default line"
        },
    };

    /// <summary>
    /// Reference **plate-primary preamp** per bottle — real C/R grid network, light OP load, little NFB.
    /// The mask is the interstage R–L–C couple, not a producer of its own harmonics.
    /// </summary>
    public readonly struct RefPreTopology
    {
        /// <summary>
        /// Bottle always equals the id looked up, because each entry sets it from id.
        /// </summary>
        public TubeModelId Bottle { get; init; }
        public OperatingPoint Op { get; init; }
        public float GridScale { get; init; }
        public float OutScale { get; init; }
        public float FullWet { get; init; }
        public float IrWet { get; init; }
        public float OtAmount { get; init; }
        public float CathodeBypass { get; init; }
        public string Name { get; init; }
        public string Note { get; init; }
    }

    /// <summary>Reference line topologies — distinct lines per bottle (measured-derived OPs).</summary>
    public static RefPreTopology? ReferencePre(TubeModelId id) => id switch
    {
        TubeModelId.Dj8 => new RefPreTopology
        {
            Bottle = id,
            Name = "6DJ8 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 150f, Rl = 12_000f, VgBias = -1.5f,
                CoupleC = 220e-9f, CoupleR = 470_000f, SourceR = 10_000f, NfbBeta = 0.06f,
                Note = "6DJ8/ECC88 line ~150 V / 12 kΩ / light NFB (modern hi-fi dual)"
            },
            GridScale = 1.8f, OutScale = 0.011f, FullWet = 0.20f, IrWet = 0.05f, OtAmount = 0.06f,
            CathodeBypass = 1f,
            Note = "Reference 6DJ8 line pre — plate-primary, minimal iron, real couple C/R + uTracer I/V"
        },
        TubeModelId.Au7 => new RefPreTopology
        {
            Bottle = id,
            Name = "12AU7 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 250f, Rl = 12_000f, VgBias = -7.5f,
                CoupleC = 220e-9f, CoupleR = 470_000f, SourceR = 4_700f, NfbBeta = 0.02f,
                Note = "12AU7 low-μ line buffer ~250 V / 12 kΩ"
            },
            GridScale = 3.2f, OutScale = 0.0105f, FullWet = 0.14f, IrWet = 0.04f, OtAmount = 0.05f,
            CathodeBypass = 1f,
            Note = "Reference low-μ buffer pre — high headroom, tiny residual"
        },
        TubeModelId.At7 => new RefPreTopology
        {
            Bottle = id,
            Name = "12AT7 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 250f, Rl = 47_000f, VgBias = -2.0f,
                CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 22_000f, NfbBeta = 0.05f,
                Note = "12AT7 line/driver ~250 V / 47 kΩ · mild NFB (RCA driver OP class)"
            },
            GridScale = 1.5f, OutScale = 0.0125f, FullWet = 0.18f, IrWet = 0.05f, OtAmount = 0.07f,
            CathodeBypass = 0.78f,
            Note = "Reference medium-μ driver pre — presence without AX7 bloom"
        },
        TubeModelId.Ax7 => new RefPreTopology
        {
            Bottle = id,
            Name = "12AX7 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 280f, Rl = 100_000f, VgBias = -1.5f,
                CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 47_000f, NfbBeta = 0.10f,
                Note = "12AX7 line gain ~280 V / 100 kΩ + mild NFB (not RIAA phono)"
            },
            GridScale = 0.95f, OutScale = 0.0135f, FullWet = 0.22f, IrWet = 0.06f, OtAmount = 0.08f,
            CathodeBypass = 0.55f,
            Note = "Reference high-μ line gain — Miller from real C, mild NFB, partial Ck"
        },
        TubeModelId.Sn7 => new RefPreTopology
        {
            Bottle = id,
            Name = "6SN7 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 250f, Rl = 22_000f, VgBias = -8.0f,
                CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 10_000f, NfbBeta = 0.05f,
                Note = "6SN7GT line/driver ~250 V / 22 kΩ · mild NFB (RCA dual class)"
            },
            GridScale = 2.6f, OutScale = 0.011f, FullWet = 0.18f, IrWet = 0.05f, OtAmount = 0.07f,
            CathodeBypass = 0.85f, // mild cathode bias — SN7 has a real but modest CC/bias fraction
            Note = "Reference 6SN7 American dual line — plate-primary, mild NFB"
        },
        TubeModelId.Ef86 => new RefPreTopology
        {
            Bottle = id,
            Name = "EF86 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 250f, Rl = 100_000f, VgBias = -2.2f, Vg2 = 140f, MuG2 = 20f, UlTap = 0f,
                CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 22_000f, NfbBeta = 0.10f,
                Note = "EF86 voltage pentode line ~250 V / 100 kΩ / G2=140 V · mild NFB"
            },
            GridScale = 1.4f, OutScale = 0.012f, FullWet = 0.20f, IrWet = 0.06f, OtAmount = 0.08f,
            CathodeBypass = 0.70f,
            Note = "Reference EF86 Mullard-class voltage amp — quiet, defined mid"
        },
        TubeModelId.Sl7 => new RefPreTopology
        {
            Bottle = id,
            Name = "6SL7 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 250f, Rl = 100_000f, VgBias = -2.0f,
                CoupleC = 100e-9f, CoupleR = 470_000f, SourceR = 47_000f, NfbBeta = 0.08f,
                Note = "6SL7GT line ~250 V / 100 kΩ · mild NFB (Citation-class dual)"
            },
            GridScale = 1.15f, OutScale = 0.013f, FullWet = 0.20f, IrWet = 0.06f, OtAmount = 0.08f,
            CathodeBypass = 0.60f,
            Note = "Reference 6SL7 high-μ American line — bloom without AX7 grit"
        },
        TubeModelId.E5687 => new RefPreTopology
        {
            Bottle = id,
            Name = "5687 REF PRE",
            Op = new OperatingPoint
            {
                Vb = 150f, Rl = 10_000f, VgBias = -5.5f,
                CoupleC = 220e-9f,
                CoupleR = 220_000f,
                SourceR = 4_700f, NfbBeta = 0.02f,
                Note = "5687 driver/buffer ~150 V / 10 kΩ (high current dual)"
            },
            GridScale = 2.8f, OutScale = 0.0108f, FullWet = 0.16f, IrWet = 0.04f, OtAmount = 0.05f,
            CathodeBypass = 1f,
            Note = "Reference 5687 high-current dual — transparent SET-driver line"
        },
        _ => null,
    };

    public readonly struct OtElectrical
    {
        /// <summary>
        /// Henry and farad values feed the knee and bandwidth formulas directly. UlTapPercent is a
        /// percentage (40 or 43), not the 0–1 fraction used by OperatingPoint.UlTap.
        /// </summary>
        public float PrimaryLHenry { get; init; }
        public float LeakageLHenry { get; init; }
        public float PrimaryCFarad { get; init; }
        public float UlTapPercent { get; init; }
        public float TurnsRatio { get; init; }
        public string Source { get; init; }
    }

    /// <summary>
    /// Output transformer from <b>Pat-4006-CFB</b> datasheet electricals (shared by KT88/KT90-class
    /// bottles). Not a universal OPT — PP gets tap 40 % LF knee; SE bottles use the same iron.
    /// </summary>
    public static OtElectrical OutputTransformer(TubeModelId id) => id switch
    {
        TubeModelId.El34 or TubeModelId.Kt88 or TubeModelId.Kt66 or TubeModelId.U6550 or TubeModelId.L6Gc => new OtElectrical
        {
            PrimaryLHenry  = KorenSpiceCatalog.Pat4006Cfb.PrimaryLHenry,
            LeakageLHenry  = KorenSpiceCatalog.Pat4006Cfb.LeakageLHenry,
            PrimaryCFarad  = KorenSpiceCatalog.Pat4006Cfb.PrimaryCFarad,
            UlTapPercent   = id is TubeModelId.Kt88 or TubeModelId.U6550 ? 40f : 43f,
            TurnsRatio     = KorenSpiceCatalog.Pat4006Cfb.TurnsRatio,
            Source         = KorenSpiceCatalog.Pat4006Cfb.Source
                             + (id is TubeModelId.Kt88 or TubeModelId.U6550 ? " · UL 40%" : " · UL ~43% class"),
        },
        // 6P14P-class compact transformers — larger LF knee (lower f0) and stronger knee.
        TubeModelId.El84 or TubeModelId.U7591 => new OtElectrical
        {
            PrimaryLHenry = 140f, LeakageLHenry = 2.5e-3f, PrimaryCFarad = 0.40e-9f, UlTapPercent = 43f, TurnsRatio = 14f,
            Source = "Compact power OT order-of-magnitude (EL84/7591 class; UL~43%)",
        },
        // SE directly-heated — huge magnetising inductance needed for 5 Hz; large air-gap iron.
        TubeModelId.B300 => new OtElectrical
        {
            PrimaryLHenry = 15f, LeakageLHenry = 7.5e-3f, PrimaryCFarad = 0.65e-9f, UlTapPercent = 0f, TurnsRatio = 12.5f,
            Source = "SE 300B OPT class (air-gap Lp~12–20 H · leakage/C datasheet order)",
        },
        TubeModelId.A3 => new OtElectrical
        {
            PrimaryLHenry = 12f, LeakageLHenry = 8.5e-3f, PrimaryCFarad = 0.60e-9f, UlTapPercent = 0f, TurnsRatio = 11f,
            Source = "SE 2A3 OPT class (air-gap monoblock order-of-mag)",
        },
        TubeModelId.B845 => new OtElectrical
        {
            PrimaryLHenry = 22f, LeakageLHenry = 11e-3f, PrimaryCFarad = 0.85e-9f, UlTapPercent = 0f, TurnsRatio = 18f,
            Source = "SE 845 HV OPT class (higher Lp air-gap · grand SET)",
        },
        _ => new OtElectrical
        {
            PrimaryLHenry = 50f, LeakageLHenry = 2e-3f, PrimaryCFarad = 0.2e-9f, UlTapPercent = 0f, TurnsRatio = 1f,
            Source = "line-level interstage-ish (no speaker OT)",
        },
    };

    /// <summary>
    /// Real OT parameters from electricals; blended into presets via push-pull / SE knobs (Tier B).
    /// </summary>
    public static TubeOtParams OtParamsFromElectrical(TubeModelId id, in TubeModelProfile profile)
    {
        // Ids without speaker iron get the line-level entry, with 50 H, so they still produce a
        // knee here.
        var el = OutputTransformer(id);
        // pp is 1 for single-ended and falls to 0 as push-pull amount reaches full; the amount is
        // clamped first so pp stays in 0..1.
        float pp = profile.UsePushPull ? 1f - Math.Clamp(profile.PushPullAmount, 0f, 1f) : 1f;
        // Primary-side reflected R_a' by bottle (Pat-4006-class PP duct): 8 Ω·(Np/Ns)² with Np≈250.
        double rPpPrimary = id switch
        {
            TubeModelId.B300 => 3000d,   // 300B SE class ~3 kΩ
            TubeModelId.A3 => 2500d,     // 2A3 SE ~2.5–3 kΩ
            TubeModelId.El34 => 3400d,   // Philips EL34 UL Rl_a 3.4 k
            TubeModelId.Kt88 => 3800d,
            TubeModelId.El84 => 5200d,
            TubeModelId.Kt66 => 3500d,
            TubeModelId.U6550 => 3500d,
            TubeModelId.L6Gc => 4200d,
            TubeModelId.U7591 => 6600d,  // 7591A 6-BASE-8 UL Ra≈6–7 k
            TubeModelId.B845 => 9000d,
            _ => 22_000d,
        };

        // Low-frequency knee f = R / (2π·Lp), held to 8–120 Hz; the 40 Hz fallback covers a
        // missing or near-zero primary inductance so the division never runs on zero. Example:
        // 300B with 3000 Ω over 15 H gives about 31.8 Hz.
        float lfKnee = el.PrimaryLHenry > 0.1f
            ? (float)Math.Clamp(rPpPrimary / (2 * Math.PI * el.PrimaryLHenry), 8, 120)
            : 40f;

        // 12 kHz applies only when leakage or primary capacitance is effectively zero, where the
        // resonance formula would divide by zero.
        float bw = 12_000f;
        if (el.LeakageLHenry > 1e-9f && el.PrimaryCFarad > 1e-15f)
        {
            // Leakage–capacitance resonance 1/(2π·√(L·C)) scaled by 0.35 and held to 5.5–18 kHz.
            // Example: 300B with 7.5 mH and 0.65 nF resonates near 72 kHz, and ×0.35 gives about
            // 25 kHz, which clamps to 18 kHz.
            bw = (float)Math.Clamp(
                1.0 / (2 * Math.PI * Math.Sqrt(el.LeakageLHenry * el.PrimaryCFarad)) * 0.35,
                5_500, 18_000);
        }

        // SE bottles (300B/2A3): large air-gap / low-μ load line needs a visibly bigger core
        // term than a modest PP iron — otherwise results are ≈ no-OT.
        // Headroom is scaled so the ultra-isolated SE limiter isn't carved by a gratuitous OT.
        float coreSat, coreLf, coreAmt, hyst, sePwr;
        // Every branch must assign all five core values, or the compiler rejects the later reads
        // as unassigned.
        switch (id)
        {
            case TubeModelId.B300:
                coreSat = 0.17f; coreLf = 150f; coreAmt = 0.84f; hyst = 0.28f; sePwr = 0.62f;
                break;
            case TubeModelId.A3:
                coreSat = 0.15f; coreLf = 160f; coreAmt = 0.80f; hyst = 0.24f; sePwr = 0.58f;
                break;
            case TubeModelId.El34:
            case TubeModelId.Kt66:
            case TubeModelId.L6Gc:
                coreSat = 0.012f; coreLf = 140f; coreAmt = 0.48f; hyst = 0.05f; sePwr = 0.36f;
                // Max/Min here override the derived figures, so a power-pentode OT keeps at least
                // 11 kHz bandwidth and a knee no higher than 30 Hz whatever the electricals give.
                bw = Math.Max(bw, 11_000); lfKnee = Math.Min(lfKnee, 30);
                break;
            case TubeModelId.Kt88:
            case TubeModelId.U6550:
                // KT88/6550 UL OT (40% tap) — watch-out "38–42%+" band.
                coreSat = 0.010f; coreLf = 135f; coreAmt = 0.45f; hyst = 0.04f; sePwr = 0.34f;
                bw = Math.Max(bw, 11_500); lfKnee = Math.Min(lfKnee, 28);
                break;
            case TubeModelId.El84:
            case TubeModelId.U7591:
                coreSat = 0.022f; coreLf = 155f; coreAmt = 0.55f; hyst = 0.08f; sePwr = 0.42f;
                bw = Math.Max(bw, 10_000); lfKnee = Math.Min(lfKnee, 40);
                break;
            default:
                coreSat = 0.02f; coreLf = 240f; coreAmt = 0.12f; hyst = 0.06f; sePwr = 0.12f;
                // The default branch leaves lfKnee as derived and only raises bandwidth to at
                // least 14 kHz.
                bw = Math.Max(bw, 14_000);
                break;
        }

        // SE-only must not act like strong iron when PP iron is also enabled (belt warmth only).
        coreSat *= 0.35f + 0.65f * pp;
        // Hysteresis gets a harsher floor of 0.25 at full push-pull, since it is scaled harder
        // than saturation.
        hyst *= 0.25f + 0.75f * pp;

        return new TubeOtParams
        {
            PrimaryLfHz = lfKnee,
            PrimaryLfAmount = sePwr,
            BandwidthHz = bw,
            HighShelfDb = profile.OtHighDb * 0.5f,
            CoreSat = coreSat,
            CoreLfHz = coreLf,
            SeAmount = pp,
            Amount = coreAmt,
            Hysteresis = hyst,
        };
    }

    /// <summary>Miller/output corner from published capacitance + stage gain (Tier A).</summary>
    public static float MillerCornerHz(TubeModelId id, float stageGain, float? sourceROverride = null)
    {
        var c = Capacitance(id);
        var op = DefaultOp(id);
        float rs = sourceROverride ?? op.SourceR;
        // An override replaces the operating-point source resistance, yet is still held to 500
        // Ω–200 kΩ.
        rs = Math.Clamp(rs, 500f, 200_000f);
        // Despite the name gm, this is the voltage gain fed to the Miller term, held to 1–120.
        float gm = Math.Clamp(stageGain, 1f, 120f);
        // C_in ≈ Ccg + Cpg(1+gm) (+ socket strays)
        float cin = c.Ccg + c.SocketStray + c.Cpg * (1f + gm) + c.SocketStray * 0.5f;
        float cinF = cin * 1e-12f;
        // The 1e-15 F floor keeps an all-zero capacitance entry from dividing by zero.
        double fc = 1.0 / (2 * Math.PI * rs * Math.Max(1e-15, cinF));
        // Corner clamped to 1.8–22 kHz. Example: 45.55 pF with the 47 kΩ 12AX7 source gives about
        // 74 kHz, which clamps to 22 kHz.
        return (float)Math.Clamp(fc, 1_800, 22_000);
    }

    public static float EstimateStageGain(TubeModelId id)
    {
        // Koren μ gm estimate, clamped for claim math: uses published datasheet Rl for the preset.
        var dev = Device(id);
        var op = DefaultOp(id);
        // Rl comes from DefaultOp, not from ReferencePre, so a reference-preamp load change does
        // not affect this estimate.
        float rl = op.Rl;
        // These rp figures are fixed per bottle, not read from the device constants; bottles not
        // listed use 10 kΩ.
        float rp = id switch
        {
            TubeModelId.Ax7 => 62_500f,
            TubeModelId.Au7 => 7_700f,
            TubeModelId.At7 => 10_900f,
            TubeModelId.Dj8 => 2_800f,
            TubeModelId.B300 => 700f,
            TubeModelId.A3 => 800f,
            TubeModelId.El34 => 15_000f,
            TubeModelId.Kt88 => 12_000f,
            TubeModelId.El84 => 38_000f,
            _ => 10_000f,
        };
        // Loaded triode gain μ·Rl/(Rl + rp). Example: Ax7 with μ 100, Rl 100 kΩ and rp 62.5 kΩ
        // gives about 61.5; if the catalog has no entry, the default μ of 20 gives about 12.3.
        float gm = dev.Mu * rl / (rl + rp);
        // The 1.5–90 clamp sits inside MillerCornerHz's 1–120 window, so a gain from here never
        // gets clamped again there.
        return Math.Clamp(gm, 1.5f, 90f);
    }

    /// <summary>Human-readable source banner for diagnostics / AccurateDefaults.</summary>
    public static string SourceNote(TubeModelId id)
    {
        var dev = Device(id);
        var cap = Capacitance(id);
        var op = DefaultOp(id);
        // The three parts are joined with " · " in the order device, capacitance, operating point,
        // and each part falls back to its own default text when the catalog has no entry.
        return $"{dev.Source} · {cap.Source} · {op.Note}";
    }
}
