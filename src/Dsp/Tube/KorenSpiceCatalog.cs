/*
 * Holds a fixed table of Koren plate-law constants and electrode capacitances per tube id, tagged
 * with one of three provenance tiers, plus converters into the published-data shapes. For
 * normalizes the id and returns a fresh row or null, and ReportLine formats that row with its tier
 * label. AnalyticMesh works separately from the table: it sweeps grid and plate voltages around
 * the device's default operating point and evaluates KorenParams.AnalyticIp with the
 * datasheet-only parameters from KorenParams.ForPublished. The points it keeps fall inside a
 * plate-current window.
 */
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Frozen Koren <c>3/2</c> pack per <see cref="TubeModelId"/> — SPICE-oriented ladder.
/// <list type="bullet">
/// <item><see cref="SpiceTier.KorenTable1"/> — Koren Table 1 literals</item>
/// <item><see cref="SpiceTier.CommunityKoren"/> — community Koren-form family seeds</item>
/// <item><see cref="SpiceTier.DatasheetKoren"/> — Koren-form extrapolation where Table 1 is absent</item>
/// </list>
/// Electrode caps (<c>Ccg/Cpg/Ccp</c> and socket stray) are carried per row.
/// All rows are seeds for <see cref="KorenCurveFit"/> on uTracer captures.
/// </summary>
public static class KorenSpiceCatalog
{
    /// <summary>
    /// Records where a row's constants came from; ReportLine prints it through TierLabel.
    /// </summary>
    public enum SpiceTier
    {
        KorenTable1,
        CommunityKoren,
        DatasheetKoren
    }

    /// <summary>
    /// One catalog row, with capacitances in pF; every triode row in this table has Kg2 = 0, and
    /// the pentode and beam rows carry a positive Kg2.
    /// </summary>
    public readonly struct SpiceDevice
    {
        public float Mu { get; init; }
        public float Ex { get; init; }
        public float Kg1 { get; init; }
        public float Kg2 { get; init; }
        public float Kp { get; init; }
        public float Kvb { get; init; }
        public float Rgi { get; init; }
        public float CcgPf { get; init; }
        public float CpgPf { get; init; }
        public float CcpPf { get; init; }
        /// <summary>
        /// Kept apart from the electrode caps; KorenParams.ForPublished adds all of the stray to
        /// Ccg and half of it to Ccp, so Ccg 2.3, Ccp 0.9 and stray 0.7 become 3.0 and 1.25 pF
        /// there.
        /// </summary>
        public float SocketStrayPf { get; init; }
        public SpiceTier Tier { get; init; }
        public string Source { get; init; }

        /// <summary>
        /// Copies only the Koren constants, Rgi and Source; the capacitances and Tier travel
        /// through ToCap or not at all.
        /// </summary>
        public TubePublishedData.DeviceConstants ToDevice() => new()
        {
            Mu = Mu, Ex = Ex, Kg1 = Kg1, Kg2 = Kg2, Kp = Kp, Kvb = Kvb, Rgi = Rgi, Source = Source
        };

        /// <summary>
        /// The suffix on Source keeps the capacitance entry's note distinct from the device note
        /// built by ToDevice.
        /// </summary>
        public TubePublishedData.ElectrodeCap ToCap() => new()
        {
            Ccg = CcgPf,
            Cpg = CpgPf,
            Ccp = CcpPf,
            SocketStray = SocketStrayPf,
            Source = Source + " · electrode C"
        };
    }

    /// <summary>Output transformer electrical data from Koren Table 2.</summary>
    public static TubePublishedData.OtElectrical Pat4006Cfb => new()
    {
        PrimaryLHenry = 392.5f,
        LeakageLHenry = 0.000972f,
        PrimaryCFarad = 3.42e-10f,
        UlTapPercent = 40f,
        TurnsRatio = 20f,
        Source = "Plitron PAT-4006-CFB (Koren Table 2): Lp=392.5 H · Lσ=0.972 mH · Cip=342 pF · UL 40% · n=20"
    };

    /// <summary>Frozen SPICE pack, or null for unknown (caller uses published seed).</summary>
    public static SpiceDevice? For(TubeModelId id)
    {
        // Normalizing first means the switch sees the id that TubeModelProfile.Normalize maps to,
        // so aliases share one row.
        id = TubeModelProfile.Normalize(id);
        // Each call builds a new struct, so callers can't alter the table.
        return id switch
        {
            // ─── Koren Table 1 ───
            TubeModelId.Ax7 => new SpiceDevice
            {
                Mu = 100f, Ex = 1.4f, Kg1 = 1060f, Kg2 = 0f, Kp = 600f, Kvb = 300f, Rgi = 2000f,
                CcgPf = 2.3f, CpgPf = 2.4f, CcpPf = 0.9f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.KorenTable1,
                Source = "Koren Table 1 12AX7 (Glass Audio 1996 / Tubemodspice)"
            },
            TubeModelId.Au7 => new SpiceDevice
            {
                Mu = 21.5f, Ex = 1.3f, Kg1 = 1180f, Kg2 = 0f, Kp = 84f, Kvb = 300f, Rgi = 2000f,
                CcgPf = 2.3f, CpgPf = 2.2f, CcpPf = 1.0f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.KorenTable1,
                Source = "Koren Table 1 12AU7"
            },
            TubeModelId.Dj8 => new SpiceDevice
            {
                Mu = 28f, Ex = 1.3f, Kg1 = 330f, Kg2 = 0f, Kp = 320f, Kvb = 300f, Rgi = 2000f,
                CcgPf = 2.3f, CpgPf = 2.1f, CcpPf = 0.7f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.KorenTable1,
                Source = "Koren Table 1 6DJ8 · real 6N23P uTracer dump preferred when present"
            },
            TubeModelId.Kt88 => new SpiceDevice
            {
                Mu = 8.8f, Ex = 1.35f, Kg1 = 730f, Kg2 = 4200f, Kp = 32f, Kvb = 16f, Rgi = 1000f,
                CcgPf = 14f, CpgPf = 0.85f, CcpPf = 12f, SocketStrayPf = 1.0f,
                Tier = SpiceTier.KorenTable1,
                Source = "Koren Table 1 KT88"
            },
            TubeModelId.U6550 => new SpiceDevice
            {
                Mu = 7.9f, Ex = 1.35f, Kg1 = 890f, Kg2 = 4800f, Kp = 60f, Kvb = 24f, Rgi = 1000f,
                CcgPf = 14f, CpgPf = 0.85f, CcpPf = 12f, SocketStrayPf = 1.0f,
                Tier = SpiceTier.KorenTable1,
                Source = "Koren Table 1 6550 (Glass Audio / Tubemodspice)"
            },
            TubeModelId.L6Gc => new SpiceDevice
            {
                Mu = 8.7f, Ex = 1.35f, Kg1 = 1460f, Kg2 = 4500f, Kp = 48f, Kvb = 12f, Rgi = 1000f,
                CcgPf = 14f, CpgPf = 0.85f, CcpPf = 12f, SocketStrayPf = 1.0f,
                Tier = SpiceTier.KorenTable1,
                Source = "Koren Table 1 6L6CG → 6L6GC family seed"
            },

            // ─── Community / SPICE-derived Koren-form ───
            TubeModelId.At7 => new SpiceDevice
            {
                Mu = 60f, Ex = 1.35f, Kg1 = 460f, Kg2 = 0f, Kp = 300f, Kvb = 300f, Rgi = 2000f,
                CcgPf = 2.2f, CpgPf = 1.6f, CcpPf = 0.5f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.CommunityKoren,
                Source = "Effectrode / community Koren-form 12AT7 + RCA electrode C"
            },
            TubeModelId.El34 => new SpiceDevice
            {
                Mu = 11f, Ex = 1.35f, Kg1 = 650f, Kg2 = 4200f, Kp = 60f, Kvb = 24f, Rgi = 1000f,
                CcgPf = 15f, CpgPf = 1.1f, CcpPf = 9f, SocketStrayPf = 1f,
                Tier = SpiceTier.CommunityKoren,
                Source = "Koren-form EL34 (community / Audiomatica lineage) · Philips C"
            },
            TubeModelId.El84 => new SpiceDevice
            {
                Mu = 19.5f, Ex = 1.35f, Kg1 = 538f, Kg2 = 4500f, Kp = 112f, Kvb = 17f, Rgi = 1000f,
                CcgPf = 10.5f, CpgPf = 0.8f, CcpPf = 6.5f, SocketStrayPf = 0.8f,
                Tier = SpiceTier.CommunityKoren,
                Source = "Koren-form EL84/6BQ5 community pack · real 6P14P uTracer preferred"
            },
            TubeModelId.B300 => new SpiceDevice
            {
                Mu = 3.95f, Ex = 1.40f, Kg1 = 1550f, Kg2 = 0f, Kp = 65f, Kvb = 300f, Rgi = 1000f,
                CcgPf = 9f, CpgPf = 15f, CcpPf = 4.5f, SocketStrayPf = 1f,
                Tier = SpiceTier.CommunityKoren,
                Source = "WE 300B μ≈3.95 + Koren-form DHT · real PSVane dump preferred"
            },
            TubeModelId.A3 => new SpiceDevice
            {
                Mu = 4.2f, Ex = 1.40f, Kg1 = 1480f, Kg2 = 0f, Kp = 60f, Kvb = 300f, Rgi = 1000f,
                CcgPf = 8f, CpgPf = 14f, CcpPf = 4f, SocketStrayPf = 1f,
                Tier = SpiceTier.CommunityKoren,
                Source = "RCA 2A3 μ=4.2 + Koren-form DHT · digitized RCA sheet available"
            },
            TubeModelId.Sn7 => new SpiceDevice
            {
                Mu = 20f, Ex = 1.35f, Kg1 = 1350f, Kg2 = 0f, Kp = 95f, Kvb = 300f, Rgi = 2000f,
                CcgPf = 2.8f, CpgPf = 3.8f, CcpPf = 0.7f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.CommunityKoren,
                Source = "RCA 6SN7GT μ=20 + community Koren-form dual"
            },
            TubeModelId.Ef86 => new SpiceDevice
            {
                Mu = 38f, Ex = 1.35f, Kg1 = 10500f, Kg2 = 4500f, Kp = 220f, Kvb = 20f, Rgi = 1500f,
                CcgPf = 3.8f, CpgPf = 0.05f, CcpPf = 5.5f, SocketStrayPf = 0.8f,
                Tier = SpiceTier.CommunityKoren,
                Source = "Mullard EF86 voltage-pentode Koren-form community pack"
            },
            TubeModelId.Kt66 => new SpiceDevice
            {
                Mu = 9f, Ex = 1.35f, Kg1 = 900f, Kg2 = 4300f, Kp = 42f, Kvb = 14f, Rgi = 1000f,
                CcgPf = 14f, CpgPf = 1f, CcpPf = 10f, SocketStrayPf = 1f,
                Tier = SpiceTier.CommunityKoren,
                Source = "GEC KT66 beam Koren-form (6L6/KT88 Table 1 neighbourhood)"
            },

            // ─── Datasheet-only: Koren-form extrapolation (no Table 1 / community SKU) ───
            TubeModelId.Sl7 => new SpiceDevice
            {
                Mu = 70f, Ex = 1.4f, Kg1 = 950f, Kg2 = 0f, Kp = 420f, Kvb = 300f, Rgi = 2000f,
                CcgPf = 3.0f, CpgPf = 2.8f, CcpPf = 0.9f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.DatasheetKoren,
                Source = "RCA 6SL7GT μ≈70 + Koren-form high-μ dual (datasheet neighbourhood)"
            },
            TubeModelId.B845 => new SpiceDevice
            {
                Mu = 5.3f, Ex = 1.4f, Kg1 = 1600f, Kg2 = 0f, Kp = 55f, Kvb = 300f, Rgi = 1000f,
                CcgPf = 7f, CpgPf = 14f, CcpPf = 5f, SocketStrayPf = 1.2f,
                Tier = SpiceTier.DatasheetKoren,
                Source = "RCA 845 μ≈5.3 + Koren-form DHT (HV SET)"
            },
            TubeModelId.E5687 => new SpiceDevice
            {
                Mu = 17f, Ex = 1.35f, Kg1 = 1050f, Kg2 = 0f, Kp = 110f, Kvb = 300f, Rgi = 1500f,
                CcgPf = 3.5f, CpgPf = 2.0f, CcpPf = 1.8f, SocketStrayPf = 0.7f,
                Tier = SpiceTier.CommunityKoren,
                Source = "5687 / ECC99-class high-gm dual Koren-form community pack"
            },
            TubeModelId.U7591 => new SpiceDevice
            {
                Mu = 17f, Ex = 1.35f, Kg1 = 580f, Kg2 = 4500f, Kp = 80f, Kvb = 14f, Rgi = 1000f,
                CcgPf = 11f, CpgPf = 0.6f, CcpPf = 7.5f, SocketStrayPf = 0.9f,
                Tier = SpiceTier.CommunityKoren,
                Source = "7591A beam Koren-form community pack + datasheet OP"
            },
            _ => null
        };
    }

    /// <summary>
    /// The default arm is reached only by values outside the enum, such as an int cast to
    /// SpiceTier.
    /// </summary>
    public static string TierLabel(SpiceTier t) => t switch
    {
        SpiceTier.KorenTable1 => "Koren Table 1",
        SpiceTier.CommunityKoren => "community Koren-form",
        SpiceTier.DatasheetKoren => "datasheet Koren-form",
        _ => "unknown"
    };

    /// <summary>
    /// Circuit-independent curve-tracer grid: plate from a floor up past B+, grid around DC bias.
    /// Points with implausibly small or large plate current are skipped.
    /// </summary>
    public static KorenCurveFit.CurvePoint[] AnalyticMesh(
        TubeModelId id,
        int vaSteps = 14,
        int vgSteps = 10)
    {
        id = TubeModelProfile.Normalize(id);
        // The mesh comes from datasheet constants, not from the fit-gated KorenParams.For.
        var p = KorenParams.ForPublished(id);
        var op = TubePublishedData.DefaultOp(id);

        // The plate floor is 20% of B+ but at least 30 V. The ceiling is 135% of B+ and at least
        // 80 V above the floor; Vb = 250 gives 50 to 337.5 V, and Vb = 100 gives 30 to 135 V.
        float vaMin = Math.Max(30f, op.Vb * 0.2f);
        float vaMax = Math.Max(op.Vb * 1.35f, vaMin + 80f);
        if (p.IsMultiGrid)
        {
            // Multi-grid devices may lower the floor to 15% of the screen voltage, never below 20
            // V and never above the triode floor; Vb = 400 and Vg2 = 300 give min(80, 45) = 45 V.
            vaMin = Math.Max(20f, Math.Min(vaMin, p.Vg2 * 0.15f));
        }

        float vgHi = op.VgBias;
        // Assuming a negative bias, the low grid end is the more negative of 1.75 × bias and bias
        // − 3 V; bias −2 gives −5, and bias −20 gives −35.
        float vgLo = Math.Min(vgHi * 1.75f, vgHi - 3f);
        // The top end is 12% of the bias but no higher than −0.05 V; bias −2 gives −0.24, and bias
        // −20 gives −2.4.
        float vgTop = Math.Min(-0.05f, vgHi * 0.12f);
        // Tracing both formulas, this branch is taken only for a bias of about +2.95 V or more.
        if (vgLo >= vgTop)
        {
            // The replacement values then run the sweep from 1.6 × bias down to −0.1 V.
            vgLo = vgHi * 1.6f;
            vgTop = Math.Min(-0.1f, vgHi * 0.2f);
        }

        // A negative product of the step counts makes the List constructor throw; skipped points
        // leave some capacity unused.
        var list = new List<KorenCurveFit.CurvePoint>(vaSteps * vgSteps);
        for (int c = 0; c < vgSteps; c++)
        {
            // u runs from 0 to 1 inclusive; a single grid step gives only the low end, and zero or
            // negative steps give an empty array.
            float u = vgSteps <= 1 ? 0f : c / (float)(vgSteps - 1);
            float vg = vgLo + (vgTop - vgLo) * u;
            for (int r = 0; r < vaSteps; r++)
            {
                float t = vaSteps <= 1 ? 0f : r / (float)(vaSteps - 1);
                // Maps 0 to 0 and 1 to 1 but bends toward the floor: t = 0.5 gives 0.4125, so
                // plate points crowd into the low-voltage region.
                float tilt = t * t * 0.35f + t * 0.65f;
                float vp = vaMin + (vaMax - vaMin) * tilt;
                // Evaluated with the ForPublished parameters; it returns 0 for plate voltages
                // below 0.5 V or a non-positive Koren term.
                float ip = KorenParams.AnalyticIp(in p, vg, vp);
                // Keeps only 8 µA to 350 mA, which also drops every zero-current point from
                // cutoff.
                if (ip is < 8e-6f or > 0.35f)
                {
                    continue;
                }

                // Voltages are in volts and current in amps, matching what AnalyticIp returns.
                list.Add(new KorenCurveFit.CurvePoint { Vp = vp, Vg = vg, Ip = ip });
            }
        }

        return list.ToArray();
    }

    /// <summary>One-line summary of the SPICE pack for a device.</summary>
    public static string ReportLine(TubeModelId id)
    {
        // For normalizes internally, while the short name below is looked up with the id as
        // passed.
        var pack = For(id);
        if (!pack.HasValue)
        {
            // Unknown ids still produce a line, showing the raw enum name.
            return $"{id}: (no SPICE pack)";
        }

        var d = pack.Value;
        // KG2 appears only when positive, which in this table means the pentode and beam rows.
        string g2 = d.Kg2 > 0f ? $" KG2={d.Kg2:0}" : "";
        // The −6 and −22 widths left-justify the name and tier so successive lines line up as
        // columns.
        return $"{TubeModelProfile.Get(id).ShortName,-6} {TierLabel(d.Tier),-22} " +
            $"μ={d.Mu:0.##} EX={d.Ex:0.##} KG1={d.Kg1:0} KP={d.Kp:0} KVB={d.Kvb:0}{g2}";
    }
}
