using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Loadline parameters and the Koren 3/2 plate-current law.
///
/// <see cref="ForPublished"/> assembles every input from <see cref="TubePublishedData"/>:
/// caps from datasheet electrode C, devices from <see cref="TubePublishedData.Device"/>.
/// <para>
/// <b>REF PRE reference rows</b> use <see cref="ForReferencePre"/> — Op from
/// <see cref="TubePublishedData.ReferencePre"/> with the device constants of <see cref="For"/>.
/// </para>
/// </summary>
public readonly struct KorenParams
{
    public float Mu { get; init; }
    public float Ex { get; init; }
    public float Kg1 { get; init; }
    public float Kp { get; init; }
    public float Kvb { get; init; }
    public float Vb { get; init; }
    public float Rl { get; init; }
    public float VgBias { get; init; }
    /// <summary>Live input scale for the stage's grid swing.</summary>
    public float GridScale { get; init; }
    /// <summary>Live plate scale for the stage's output swing.</summary>
    public float OutScale { get; init; }
    public float Rgi { get; init; }
    /// <summary>Device family (triode / pentode / beam).</summary>
    public TubeDeviceClass DeviceClass { get; init; }
    /// <summary>Screen DC voltage, V (0 for triodes).</summary>
    public float Vg2 { get; init; }
    /// <summary>Screen mu vs control grid (μ₁₂).</summary>
    public float MuG2 { get; init; }
    /// <summary>Ultra-linear screen tap fraction; 0 for triode/pure beam connection.</summary>
    public float UlTap { get; init; }
    /// <summary>Screen constant Kg2 (0 for triodes).</summary>
    public float Kg2 { get; init; }
    /// <summary>Ccg + socket stray, pF.</summary>
    public float CcgPf { get; init; }
    /// <summary>
    /// Cpg is passed through as is; only Ccg and Ccp get socket stray added.
    /// </summary>
    public float CpgPf { get; init; }
    public float CcpPf { get; init; }
    public string Source { get; init; }

    /// <summary>
    /// Pentodes and beam tubes go through the screen-grid formula in AnalyticIp and the wider plate
    /// floor in AnalyticMesh.
    /// </summary>
    public bool IsMultiGrid => DeviceClass is TubeDeviceClass.Pentode or TubeDeviceClass.Beam;

    /// <summary>Same loadline constants, different grid-voltage → normalized swing map (listening gain).</summary>
    public KorenParams WithListeningMaps(float gridScale, float outScale) => new()
    {
        Mu = Mu,
        Ex = Ex,
        Kg1 = Kg1,
        Kp = Kp,
        Kvb = Kvb,
        Vb = Vb,
        Rl = Rl,
        VgBias = VgBias,
        GridScale = gridScale,
        OutScale = outScale,
        Rgi = Rgi,
        DeviceClass = DeviceClass,
        Vg2 = Vg2,
        MuG2 = MuG2,
        UlTap = UlTap,
        Kg2 = Kg2,
        CcgPf = CcgPf,
        CpgPf = CpgPf,
        CcpPf = CcpPf,
        Source = Source
    };

    /// <summary>Published constants, with EX / KG1 replaced by a curve fit when the fit is accepted.</summary>
    public static KorenParams For(TubeModelId id)
    {
        // The published constants are both the fallback and the source of every field the fit
        // doesn't touch.
        var pub = ForPublished(id);
        try
        {
            var fit = KorenCurveFit.FitExKg1(id);
            double seed = KorenCurveFit.SeedRelRmsError(id);
            bool hasActive = KorenCurveFit.ActivePoints(id).FromMeasurement;
            // Only accept the fit when EX stays in a plausible range (1.18…1.58)
            // and the fit error improves on the published seed.
            float fitEx = fit.Ex;
            // The fit only moves Ex and Kg1. Mu, Kp, Kvb and the rest always stay published.
            bool exPlausible = fitEx >= 1.18f && fitEx <= 1.58f;
            // By default the fit must beat the seed error by 8%. With a measured dump, 2% is
            // enough, provided the error is also under 0.28.
            bool improves = fit.RelRmsError < seed * 0.92
                || (hasActive && fit.RelRmsError < seed * 0.98 && fit.RelRmsError < 0.28);
            // At least 4 points and an error under 0.4 are required, so a sparse or poor fit never
            // replaces the published values.
            if (fit.PointCount >= 4 && fit.RelRmsError < 0.4 &&
                exPlausible && improves)
            {
                // Source records whether the fit used measured dump points and the fitted values,
                // so the origin of the numbers can be traced.
                string tag = hasActive ? "uTracer LS" : "LS";
                return new KorenParams
                {
                    Mu = pub.Mu,
                    Ex = fit.Ex,
                    Kg1 = fit.Kg1,
                    Kp = pub.Kp,
                    Kvb = pub.Kvb,
                    Vb = pub.Vb,
                    Rl = pub.Rl,
                    VgBias = pub.VgBias,
                    GridScale = pub.GridScale,
                    OutScale = pub.OutScale,
                    Rgi = pub.Rgi,
                    DeviceClass = pub.DeviceClass,
                    Vg2 = pub.Vg2,
                    MuG2 = pub.MuG2,
                    UlTap = pub.UlTap,
                    Kg2 = pub.Kg2,
                    CcgPf = pub.CcgPf,
                    CpgPf = pub.CpgPf,
                    CcpPf = pub.CcpPf,
                    Source = pub.Source + $" | {tag} EX={fit.Ex:0.000} KG1={fit.Kg1:0} (err={fit.RelRmsError:0.00}, n={fit.PointCount})"
                };
            }
        }
        catch
        {
        }

        // This also returns the published constants when any step of the fit throws.
        return pub;
    }

    /// <summary>Assemble loadline constants from <see cref="TubePublishedData"/> — datasheet only, no fitting.</summary>
    /// <param name="id">Device to look up.</param>
    public static KorenParams ForPublished(TubeModelId id)
    {
        // Normalize runs before every table lookup, so all four lookups and the scale table see
        // the same id.
        id = TubeModelProfile.Normalize(id);

        var dev = TubePublishedData.Device(id);
        var op = TubePublishedData.DefaultOp(id);
        var c = TubePublishedData.Capacitance(id);

        (float gridScale, float outScale, TubeDeviceClass deviceClass) = GridOutAndClass(id);

        return new KorenParams
        {
            Mu = dev.Mu,
            Ex = dev.Ex,
            Kg1 = dev.Kg1,
            Kp = dev.Kp,
            Kvb = dev.Kvb,
            Vb = op.Vb,
            Rl = op.Rl,
            VgBias = op.VgBias,
            GridScale = gridScale,
            OutScale = outScale,
            Rgi = dev.Rgi,
            DeviceClass = deviceClass,
            Vg2 = op.Vg2,
            MuG2 = op.MuG2,
            UlTap = op.UlTap,
            Kg2 = dev.Kg2,
            CcgPf = c.Ccg + c.SocketStray,
            CpgPf = c.Cpg,
            CcpPf = c.Ccp + c.SocketStray * 0.5f,
            Source = TubePublishedData.SourceNote(id)
        };
    }

    /// <summary>REF PRE reference rows — per-family Op, device constants from <see cref="For"/>.</summary>
    /// <param name="id">Device to assemble (REF PRE reference rows).</param>
    public static KorenParams ForReferencePre(TubeModelId id)
    {
        // Uses the fit-gated constants. Without a reference row, this returns them unchanged,
        // along with the default operating point.
        var m = For(id); // fit-gated device
        var topo = TubePublishedData.ReferencePre(id);
        if (topo is null)
        {
            return m;
        }

        var t = topo.Value;
        var op = t.Op;
        var c = TubePublishedData.Capacitance(id);
        return new KorenParams
        {
            Mu = m.Mu,
            Ex = m.Ex,
            Kg1 = m.Kg1,
            Kp = m.Kp,
            Kvb = m.Kvb,
            Vb = op.Vb,
            Rl = op.Rl,
            VgBias = op.VgBias,
            GridScale = t.GridScale,
            OutScale = t.OutScale,
            Rgi = m.Rgi,
            DeviceClass = m.DeviceClass,
            Vg2 = op.Vg2,
            MuG2 = op.MuG2,
            UlTap = op.UlTap,
            Kg2 = m.Kg2,
            CcgPf = c.Ccg + c.SocketStray,
            CpgPf = c.Cpg,
            CcpPf = c.Ccp,
            Source = m.Source + " | REF PRE: " + t.Op.Note
        };
    }

    /// <summary>Per-device grid/output scale and device class.</summary>
    private static (float GridScale, float OutScale, TubeDeviceClass DeviceClass) GridOutAndClass(
        TubeModelId id) => id switch
    {
        // ── Triodes
        TubeModelId.Sn7 => (2.7f, 0.011f, TubeDeviceClass.Triode),
        TubeModelId.Dj8 => (1.85f, 0.011f, TubeDeviceClass.Triode),
        TubeModelId.Ax7 => (1.05f, 0.0142f, TubeDeviceClass.Triode), // 12AX7
        TubeModelId.Au7 => (3.4f, 0.0108f, TubeDeviceClass.Triode), // 12AU7
        TubeModelId.At7 => (1.55f, 0.0128f, TubeDeviceClass.Triode), // 12AT7
        TubeModelId.Sl7 => (1.2f, 0.013f, TubeDeviceClass.Triode),   // 6SL7 dual
        TubeModelId.B300 => (18.5f, 0.0058f, TubeDeviceClass.Triode),
        TubeModelId.B845 => (22f, 0.0052f, TubeDeviceClass.Triode),
        TubeModelId.A3 => (15.5f, 0.0060f, TubeDeviceClass.Triode),
        TubeModelId.E5687 => (2.9f, 0.0108f, TubeDeviceClass.Triode),

        // ── Pentodes
        TubeModelId.El34 => (7.2f, 0.0090f, TubeDeviceClass.Pentode),
        TubeModelId.El84 => (3.8f, 0.0108f, TubeDeviceClass.Pentode),
        TubeModelId.Ef86 => (1.45f, 0.0120f, TubeDeviceClass.Pentode),

        // ── Beam tetrodes
        TubeModelId.Kt88 => (8.5f, 0.0086f, TubeDeviceClass.Beam),
        TubeModelId.U6550 => (8.2f, 0.0085f, TubeDeviceClass.Beam),
        TubeModelId.L6Gc => (7.0f, 0.0092f, TubeDeviceClass.Beam),
        TubeModelId.Kt66 => (7.8f, 0.0088f, TubeDeviceClass.Beam),
        TubeModelId.U7591 => (5.5f, 0.0100f, TubeDeviceClass.Beam),

        // Fallback (unknown IDs)
        _ => (2.9f, 0.0118f, TubeDeviceClass.Triode)
    };

    /// <summary>True if <paramref name="id"/> is a power stage (EL34/KT88/300B/2A3 and the other output tubes).</summary>
    public static bool IsPowerStage(TubeModelId id) =>
        id is TubeModelId.B300 or TubeModelId.A3 or TubeModelId.El34 or TubeModelId.Kt88 or TubeModelId.El84
            or TubeModelId.Kt66 or TubeModelId.U6550 or TubeModelId.L6Gc or TubeModelId.B845 or TubeModelId.U7591;

    /// <summary>
    /// Driver paired with a power stage (12AT7 / E5687).
    /// Returns <paramref name="powerId"/> unchanged when not a power stage.
    /// </summary>
    public static TubeModelId DriverFor(TubeModelId powerId) => powerId switch
    {
        TubeModelId.B300 => TubeModelId.E5687,
        TubeModelId.A3 => TubeModelId.E5687,
        TubeModelId.B845 => TubeModelId.E5687,
        TubeModelId.El34 => TubeModelId.At7,
        TubeModelId.Kt88 => TubeModelId.At7,
        TubeModelId.El84 => TubeModelId.At7,
        TubeModelId.Kt66 => TubeModelId.At7,
        TubeModelId.U6550 => TubeModelId.At7,
        TubeModelId.L6Gc => TubeModelId.At7,
        TubeModelId.U7591 => TubeModelId.At7,
        _ => powerId
    };

    /// <summary>
    /// Smooth plate current as a function of grid + plate voltage (Koren 3/2).
    /// Returns amps, clamped non-negative; zero when the plate is barely above zero.
    /// </summary>
    public static float AnalyticIp(in KorenParams p, float vg, float vp)
    {
        // Each constant is floored at 1 (Ex is clamped to 1.1…1.8) so the formula never divides by
        // zero or blows up on a zero or corrupt parameter.
        float mu = Math.Max(1f, p.Mu);
        float ex = Math.Clamp(p.Ex, 1.1f, 1.8f);
        float kg = Math.Max(1f, p.Kg1);
        float kp = Math.Max(1f, p.Kp);
        float kvb = Math.Max(1f, p.Kvb);
        // Below 0.5 V on the plate, the current is defined as zero before any log or power is
        // computed.
        if (vp < 0.5f)
        {
            return 0f;
        }

        float eTerm = p.IsMultiGrid
            ? KorenPlateState.KorenE1MultiPublic(vp, vg, p.Vg2, mu, Math.Max(1f, p.MuG2), kp, kvb)
            : KorenPlateState.KorenE1Public(vp, vg, mu, kp, kvb);
        // A non-positive E1 means cutoff. Returning here keeps Pow away from negative bases, which
        // would give NaN.
        if (eTerm <= 0f)
        {
            return 0f;
        }

        // Ip = E1^Ex / Kg1, in amps. For example, E1 = 100 and Ex = 1.4 gives about 631 / 1060 ≈
        // 0.6 A for the 12AX7 row.
        float pw = MathF.Pow(eTerm, ex);
        return pw / kg;
    }
}
