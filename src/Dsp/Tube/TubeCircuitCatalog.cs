/*
 * Builds and checks fixed descriptions of tube amplifier circuits, keyed by TubeAmpId. ForAmp
 * normalizes the id and picks one private factory, which builds a TubeCircuitTopology:
 * circuit-wide values (valve count, output iron kind, tap percent, NFB beta, note) plus an ordered
 * array of stages. Each stage's CoupleToNext gives its link to the following stage. The factory
 * result goes through TubePublishedCircuitData.ApplyTopology, and then Validate, before it is
 * returned. Validate throws InvalidOperationException on any broken structural rule. Ids the
 * switch does not list give null, and that null skips both ApplyTopology and Validate.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// The class holds no state apart from the MaxStages constant. Each factory is expression-bodied,
/// so every ForAmp call builds a new topology and a new stage array instead of handing out a shared
/// instance.
/// </summary>
public static class TubeCircuitCatalog
{
    /// <summary>
    /// Upper bound on stage count that Validate enforces; six stages is still accepted. The longest
    /// stage list among these factories has four entries. This is a public const, so other
    /// assemblies compile its value into their own code and must be rebuilt to see a change.
    /// </summary>
    public const int MaxStages = 6;

    /// <summary>
    /// Returns the adjusted and validated topology for a known amp id, or null when the normalized
    /// id has no switch arm. It throws InvalidOperationException, rather than returning, if the
    /// adjusted topology breaks a rule in Validate.
    /// </summary>
    public static TubeCircuitTopology? ForAmp(TubeAmpId amp)
    {
        // The switch below matches on the normalized value, not on what the caller passed. An id
        // that Normalize maps onto a listed one therefore gets that listed circuit.
        amp = TubeAmpCatalog.Normalize(amp);
        // Each arm calls a factory that builds a new value. The default arm's cast gives the
        // switch expression the nullable type TubeCircuitTopology?, which every factory result
        // converts to; without it, var would have no type to infer from a plain null arm. Two ids,
        // Kt88UlPp and Mc275, have separate factories with different stage values, so they are not
        // aliases here.
        var c = amp switch
        {
            TubeAmpId.Dj8Line => Dj8Line(),
            TubeAmpId.Au7Buffer => Au7Buffer(),
            TubeAmpId.At7DriverLine => At7Line(),
            TubeAmpId.Ax7Marantz7 => Ax7Marantz7(),
            TubeAmpId.A3Se => A3Se(),
            TubeAmpId.A3Pp => A3Pp(),
            TubeAmpId.We300bSe => We300bSe(),
            TubeAmpId.We300bPp => We300bPp(),
            TubeAmpId.El84Leak => El84Leak(),
            TubeAmpId.El34UlPp => El34St70(),
            TubeAmpId.El34SeTriode => El34SeTriode(),
            TubeAmpId.Kt88UlPp => Kt88Mc275(),
            TubeAmpId.Mc275 => Mc275Unity(),
            TubeAmpId.Mc1502 => Mc1502Unity(),
            TubeAmpId.Mc240 => Mc240Unity(),
            TubeAmpId.Mc75 => Mc75Unity(),
            TubeAmpId.ZionMb => ZionMbCitation(),
            TubeAmpId.Marantz9 => Marantz9Mono(),
            TubeAmpId.ValveKingAi => ValveKingAiDualMono(),
            TubeAmpId.Kt88SeTriode => Kt88SeTriode(),
            TubeAmpId.ArcVtKt88 => ArcVtKt88(),
            TubeAmpId.Sn7Line => Sn7Line(),
            TubeAmpId.Ef86Line => Ef86Line(),
            TubeAmpId.Mullard520 => Mullard520(),
            TubeAmpId.QuadII => QuadII(),
            TubeAmpId.Arc6550 => Arc6550(),
            TubeAmpId.Mc6L6 => Mc6L6(),
            TubeAmpId.Sl7Line => Sl7Line(),
            TubeAmpId.We845Se => We845Se(),
            TubeAmpId.E5687Line => E5687Line(),
            TubeAmpId.Fisher7591 => Fisher7591(),
            _ => (TubeCircuitTopology?)null
        };

        // Only a topology that the switch actually produced is adjusted and checked. The null path
        // returns directly.
        if (c is not null)
        {
            // ApplyTopology receives the raw factory value. Whatever it returns is what Validate
            // checks and what the caller gets, so the values in the factories below are not
            // necessarily the final ones.
            var ct = TubePublishedCircuitData.ApplyTopology(c.Value);
            // Checking happens after the adjustment, so Validate sees the adjusted values. If it
            // throws, ForAmp returns nothing for this id.
            Validate(in ct);
            return ct;
        }

        // Reached only when the switch took its default arm, so this returns null without calling
        // Validate.
        return c;
    }

    /// <summary>
    /// Checks a topology's structure and throws InvalidOperationException, naming the circuit and
    /// often the stage label, at the first rule it finds broken. The in parameter passes the
    /// topology by read-only reference. It is public, so it also works on topologies built outside
    /// ForAmp. It does not check the topology-level SectionCount, UlTapPercent, NfbBeta, OutScale,
    /// ChassisAmt, CathodeBypass, CoupleC, CoupleR, Role, LinearOnly or ParallelPairs.
    /// </summary>
    public static void Validate(in TubeCircuitTopology t)
    {
        // This null-or-empty check must run first: the loop below and the Stages[^1] read after it
        // would otherwise fail on a null or empty array.
        if (t.Stages is null || t.Stages.Length == 0)
            throw new InvalidOperationException($"Circuit {t.Name}: no stages");
        // Six stages pass and a seventh is rejected. The message gives the circuit name but not
        // the count.
        if (t.Stages.Length > MaxStages)
            throw new InvalidOperationException($"Circuit {t.Name}: too many stages");
        // Running total of BottleCount over all stages. It is compared with ValveCount only after
        // every stage has passed its own checks.
        var sum = 0;
        // Stages are checked in array order. The first failing stage throws, so later stages, and
        // the bottle-sum check, are not reached.
        for (var i = 0; i < t.Stages.Length; i++)
        {
            var s = t.Stages[i];
            // Both counts must be at least one; zero or negative values throw "bad counts". For
            // example, a push-pull stage with BottleCount 4 and SectionCount 4 passes this check.
            if (s.BottleCount < 1 || s.SectionCount < 1)
                throw new InvalidOperationException($"Circuit {t.Name} stage {s.Label}: bad counts");
            // Both scales must be strictly positive, so 0f throws while small values such as the
            // 0.45f drive scales used below pass. CathodeBypass is not checked here, which is why
            // the stages with CathodeBypass 0f are allowed.
            if (s.GridScale <= 0f || s.DriveScale <= 0f)
                throw new InvalidOperationException($"Circuit {t.Name} stage {s.Label}: bad scales");
            // Push-pull is allowed only on a power stage. The reverse is not required:
            // single-ended power stages set IsPower true with PushPull false.
            if (s.PushPull && !s.IsPower)
                throw new InvalidOperationException($"Circuit {t.Name} stage {s.Label}: PP only on power");
            // Every stage except the last needs a link kind other than None. In a one-stage
            // topology the only stage is also the last, so this check never fires there.
            if (s.CoupleToNext == TubeCoupleKind.None && i < t.Stages.Length - 1)
                throw new InvalidOperationException($"Circuit {t.Name} stage {s.Label}: missing couple");
            // The last stage must end the chain with None. In a two-stage topology, stage 0 must
            // carry Rc or InterstageXfmr and stage 1 must carry None.
            if (i == t.Stages.Length - 1 && s.CoupleToNext != TubeCoupleKind.None)
                throw new InvalidOperationException($"Circuit {t.Name} last stage must CoupleToNext=None");
            // Only stages that reach this line add to the sum, so any stage that threw earlier
            // never contributes.
            sum += s.BottleCount;
        }
        // Example: bottle counts of 1, 1 and 4 give a sum of 6, which must equal ValveCount 6. Any
        // mismatch throws with both numbers in the message.
        if (sum != t.ValveCount)
            throw new InvalidOperationException($"Circuit {t.Name}: ValveCount {t.ValveCount} != sum BottleCount {sum}");
        // Indexing from the end is valid here because the first check guaranteed at least one
        // stage.
        var last = t.Stages[^1];
        // The is-pattern binds tighter than &&, so this reads as "last stage not power" AND "iron
        // is one of the four listed kinds". LineRc is not listed, so line circuits may end on a
        // Buffer, Gain or Driver stage with IsPower false.
        var powerIronWithoutPower = !last.IsPower
            && t.OutputIron is TubeOutputIronKind.UlPpOt or TubeOutputIronKind.CfbOt or TubeOutputIronKind.UnityCoupledOt or TubeOutputIronKind.SeOt;
        // For example, a SeOt or UlPpOt topology whose final stage has IsPower false throws here,
        // while a LineRc topology ending in a buffer passes.
        if (powerIronWithoutPower)
            throw new InvalidOperationException($"Circuit {t.Name}: power iron requires last IsPower");
    }

    /// <summary>
    /// Two-stage line circuit: a Gain stage feeds a Buffer stage over an Rc link. Each stage is one
    /// Dj8 bottle with two sections. LineRc iron lets the non-power last stage pass the iron check,
    /// and the bottle sum 1 + 1 equals ValveCount 2.
    /// </summary>
    private static TubeCircuitTopology Dj8Line() => new()
    {
        AmpId = TubeAmpId.Dj8Line,
        Name = "6DJ8/6922 Dual Cascade Line",
        ValveInventory = "2×6DJ8 (4 triode sections)",
        ValveCount = 2,
        SectionCount = 4,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.06f,
        Note = "Cascade dual high-gm line — two bottles, plate-primary, light NFB",
        Stages =
        [
            new()
            {
                // The two stages differ mainly in CoupleR (470_000 against 100_000), GridScale
                // (1.35 against 1.25) and ChassisAmt. Both keep CathodeBypass 1f and DriveScale
                // above 0.7.
                Bottle = TubeModelId.Dj8, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.05f, GridScale = 1.35f, OutScale = 0.011f,
                CoupleC = 220e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 1f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.72f
            },
            new()
            {
                Bottle = TubeModelId.Dj8, Label = "V2 buffer", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Buffer, ChassisAmt = 0.04f, GridScale = 1.25f, OutScale = 0.0105f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.70f
            }
        ]
    };

    /// <summary>
    /// Shortest form of a line circuit: one two-section Au7 Buffer stage. Being both first and
    /// last, its CoupleToNext must be None. With LineRc iron, IsPower false is accepted.
    /// </summary>
    private static TubeCircuitTopology Au7Buffer() => new()
    {
        AmpId = TubeAmpId.Au7Buffer,
        Name = "12AU7 Buffer Line",
        ValveInventory = "1×12AU7 (2 triode sections)",
        ValveCount = 1,
        SectionCount = 2,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.02f,
        Note = "Single dual-triode low-μ buffer — transparent line out",
        Stages =
        [
            new()
            {
                // GridScale 2.8f is the largest grid scale among the buffer stages here.
                // DriveScale 0.85f is the largest drive scale in the whole catalog.
                Bottle = TubeModelId.Au7, Label = "V1 buffer", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Buffer, ChassisAmt = 0.03f, GridScale = 2.8f, OutScale = 0.0105f,
                CoupleC = 220e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.85f
            }
        ]
    };

    /// <summary>
    /// Two At7 stages, Gain then Driver, joined by an Rc link and ending with None. LineRc iron,
    /// two bottles, and NFB beta 0.05.
    /// </summary>
    private static TubeCircuitTopology At7Line() => new()
    {
        AmpId = TubeAmpId.At7DriverLine,
        Name = "12AT7 Driver-Line Cascade",
        ValveInventory = "2×12AT7 (4 triode sections)",
        ValveCount = 2,
        SectionCount = 4,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.05f,
        Note = "Medium-μ cascade — presence of classic Williamson-driver line",
        Stages =
        [
            new()
            {
                // Both stages use CoupleC 100e-9f and partial CathodeBypass 0.78f. CoupleR steps
                // down from 470_000 on the first stage to 220_000 on the last.
                Bottle = TubeModelId.At7, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.06f, GridScale = 1.15f, OutScale = 0.012f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.78f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.70f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.06f, GridScale = 1.10f, OutScale = 0.0115f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0.78f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.68f
            }
        ]
    };

    /// <summary>
    /// Three single-bottle Ax7 stages: Gain, Gain, then Buffer. The first two carry Rc links and
    /// the third ends the chain. The bottle sum 1 + 1 + 1 matches ValveCount 3 on LineRc iron.
    /// </summary>
    private static TubeCircuitTopology Ax7Marantz7() => new()
    {
        AmpId = TubeAmpId.Ax7Marantz7,
        Name = "Marantz 7 / PAS-Class 12AX7 Cascade",
        ValveInventory = "3×12AX7 line cascade (gain·gain·CF)",
        ValveCount = 3,
        SectionCount = 6,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.10f,
        Note = "Three high-μ stages — cool cascade + mild NFB (no stacked grit)",
        Stages =
        [
            new()
            {
                // GridScale falls stage by stage, 0.52f, 0.50f, 0.48f. The final Buffer switches
                // to CoupleC 220e-9f and CoupleR 100_000, and raises CathodeBypass to 0.70f.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.08f, GridScale = 0.52f, OutScale = 0.012f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            },
            new()
            {
                Bottle = TubeModelId.Ax7, Label = "V2 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.08f, GridScale = 0.50f, OutScale = 0.0115f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.52f
            },
            new()
            {
                Bottle = TubeModelId.Ax7, Label = "V3 CF/out", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Buffer, ChassisAmt = 0.05f, GridScale = 0.48f, OutScale = 0.011f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0.70f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            }
        ]
    };

    /// <summary>
    /// Single-ended power circuit with SeOt iron: a two-section E5687 Driver feeds a one-section A3
    /// PowerSe stage over an InterstageXfmr link, and NFB beta is 0. Because SeOt is a power iron
    /// kind, Validate needs IsPower on the last stage, which it has.
    /// </summary>
    private static TubeCircuitTopology A3Se() => new()
    {
        AmpId = TubeAmpId.A3Se,
        Name = "RCA 2A3 SE Monoblock",
        ValveInventory = "1×5687 driver + 1×2A3",
        ValveCount = 2,
        SectionCount = 3,
        OutputIron = TubeOutputIronKind.SeOt,
        UlTapPercent = 0f,
        NfbBeta = 0.0f,
        Note = "Open-loop SE: high-current dual driver → IT → 2A3 → SE OT",
        Stages =
        [
            new()
            {
                // Both stages use CathodeBypass 0f, which Validate does not restrict. The power
                // stage's GridScale 9.5f is far above the driver's 2.5f. PushPull stays false on
                // the power stage, as a single-ended stage needs.
                Bottle = TubeModelId.E5687, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.12f, GridScale = 2.5f, OutScale = 0.0108f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.InterstageXfmr, CathodeBypass = 0f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.72f
            },
            new()
            {
                Bottle = TubeModelId.A3, Label = "V2 2A3", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.PowerSe, ChassisAmt = 0.22f, GridScale = 9.5f, OutScale = 0.006f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.58f
            }
        ]
    };

    /// <summary>
    /// Same two-stage layout as the A3 single-ended circuit, with a B300 bottle in the PowerSe
    /// stage: E5687 driver, InterstageXfmr link, SeOt iron, and NFB beta 0.
    /// </summary>
    private static TubeCircuitTopology We300bSe() => new()
    {
        AmpId = TubeAmpId.We300bSe,
        Name = "Western Electric 300B SE Monoblock",
        ValveInventory = "1×5687 driver + 1×300B",
        ValveCount = 2,
        SectionCount = 3,
        OutputIron = TubeOutputIronKind.SeOt,
        UlTapPercent = 0f,
        NfbBeta = 0.0f,
        Note = "Open-loop SE: high-current dual driver → IT → 300B → SE OT",
        Stages =
        [
            new()
            {
                // The driver values match the A3 single-ended driver exactly. Only the power stage
                // differs: GridScale 11.0f, OutScale 0.0058f and DriveScale 0.55f.
                Bottle = TubeModelId.E5687, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.12f, GridScale = 2.5f, OutScale = 0.0108f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.InterstageXfmr, CathodeBypass = 0f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.72f
            },
            new()
            {
                Bottle = TubeModelId.B300, Label = "V2 300B", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.PowerSe, ChassisAmt = 0.22f, GridScale = 11.0f, OutScale = 0.0058f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            }
        ]
    };

    /// <summary>
    /// Three-stage push-pull circuit: a one-section Ax7 Gain stage, a two-section At7 PhaseSplitter
    /// and a PowerPp stage with two El84 bottles. The iron is UlPpOt with a 43 percent tap. Bottle
    /// sum 1 + 1 + 2 equals 4, and section sum 1 + 2 + 2 equals SectionCount 5.
    /// </summary>
    private static TubeCircuitTopology El84Leak() => new()
    {
        AmpId = TubeAmpId.El84Leak,
        Name = "Leak Stereo 20 / Mullard 5-10 Class",
        ValveInventory = "1×12AX7 + 1×12AT7 PI + 2×EL84",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.28f,
        Note = "Compact UL PP: cool cascade + linear PI → 2×EL84 (no grit)",
        Stages =
        [
            new()
            {
                // Only the PhaseSplitter sets LinearOnly true, and only the power stage sets
                // PushPull. With two bottles in one push-pull stage, ParallelPairs is 1; the
                // four-bottle push-pull stages below use 2.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.08f, GridScale = 0.48f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.6f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.45f
            },
            new()
            {
                Bottle = TubeModelId.El84, Label = "V3–4 EL84 PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 2.8f, OutScale = 0.0105f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.45f
            }
        ]
    };

    /// <summary>
    /// Same three-role chain as the two-El84 circuit, but with four El34 bottles in the PowerPp
    /// stage. The bottle sum becomes 1 + 1 + 4 = 6 and the section sum 1 + 2 + 4 = 7.
    /// </summary>
    private static TubeCircuitTopology El34St70() => new()
    {
        AmpId = TubeAmpId.El34UlPp,
        Name = "Williamson / Dynaco ST-70 Class",
        ValveInventory = "1×12AX7 + 1×12AT7 PI + 4×EL34",
        ValveCount = 6,
        SectionCount = 7,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.28f,
        Note = "UL PP + NFB: cool cascade + linear PI → 4×EL34 (same fix as KT88)",
        Stages =
        [
            new()
            {
                // Doubling the power bottles goes with ParallelPairs 2, GridScale 4.5f and a lower
                // OutScale of 0.0088f. The gain and phase-splitter stages keep the same values as
                // the El84 circuit, apart from CathodeBypass 0.55f on the first stage.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.08f, GridScale = 0.48f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.45f
            },
            new()
            {
                Bottle = TubeModelId.El34, Label = "V3–6 EL34 PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 4.5f, OutScale = 0.0088f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.45f
            }
        ]
    };

    /// <summary>
    /// Ax7 Gain, At7 PhaseSplitter and four Kt88 bottles in push-pull, with CfbOt iron. CfbOt is
    /// one of the power iron kinds, so the PowerPp last stage is required. UlTapPercent is 40 and
    /// NfbBeta 0.30.
    /// </summary>
    private static TubeCircuitTopology Kt88Mc275() => new()
    {
        AmpId = TubeAmpId.Kt88UlPp,
        Name = "KT88 UL PP Class (MC275-topology family)",
        ValveInventory = "1×12AX7 + 1×12AT7 PI + 4×KT88",
        ValveCount = 6,
        SectionCount = 7,
        OutputIron = TubeOutputIronKind.CfbOt,
        UlTapPercent = 40f,
        NfbBeta = 0.30f,
        Note = "Beam UL PP + heavy NFB: gain-staged cascade (no cascade grit) → 4×KT88",
        Stages =
        [
            new()
            {
                // The power stage's GridScale 5.8f is the highest among these push-pull stages.
                // ParallelPairs 2 again goes with four bottles.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.08f, GridScale = 0.50f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.50f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.05f, OutScale = 0.0108f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.50f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V3–6 KT88 PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 5.8f, OutScale = 0.0084f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.48f
            }
        ]
    };

    /// <summary>
    /// UnityCoupledOt variant of the four-Kt88 push-pull chain: an Ax7 Gain stage and an Au7
    /// PhaseSplitter feed the PowerPp stage, with UlTapPercent 0 and NfbBeta 0.34. UnityCoupledOt
    /// is also a power iron kind, so the last stage must be IsPower.
    /// </summary>
    private static TubeCircuitTopology Mc275Unity() => new()
    {
        AmpId = TubeAmpId.Mc275,
        Name = "275Mc Unity Coupled KT88 PP Class",
        ValveInventory = "1×12AX7 + 1×12AU7 PI + 4×KT88",
        ValveCount = 6,
        SectionCount = 7,
        OutputIron = TubeOutputIronKind.UnityCoupledOt,
        UlTapPercent = 0f,
        NfbBeta = 0.34f,
        Note = "Unity Coupled PP: AX7 gain → AU7 linear PI → 4×KT88 · heavy NFB · UC OT",
        Stages =
        [
            new()
            {
                // Compared with the CfbOt Kt88 circuit, the values are slightly lower throughout:
                // ChassisAmt 0.06f and 0.12f, power GridScale 5.5f, and OutScale 0.0080f.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.06f, GridScale = 0.48f, OutScale = 0.0100f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.60f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.Au7, Label = "V2 PI / CF driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.06f, GridScale = 1.0f, OutScale = 0.0110f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.46f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V3–6 KT88 UC PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.12f, GridScale = 5.5f, OutScale = 0.0080f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.45f
            }
        ]
    };

    /// <summary>
    /// The only four-stage circuit here, and the longest in the catalog, still below MaxStages. Two
    /// single-bottle Ax7 Gain stages feed a two-bottle At7 PhaseSplitter, which feeds four Kt88
    /// bottles. The bottle sum 1 + 1 + 2 + 4 equals ValveCount 8.
    /// </summary>
    private static TubeCircuitTopology Mc1502Unity() => new()
    {
        AmpId = TubeAmpId.Mc1502,
        Name = "1502Mc Unity Coupled 150 W KT88 PP Class",
        ValveInventory = "2×12AX7A + 2×12AT7 + 4×KT88 (per channel path)",
        ValveCount = 8,
        SectionCount = 8,
        OutputIron = TubeOutputIronKind.UnityCoupledOt,
        UlTapPercent = 0f,
        NfbBeta = 0.33f,
        Note = "Unity Coupled 150 W: AX7×2 → AT7 voltage/driver → 4×KT88 UC PP · heavy NFB",
        Stages =
        [
            new()
            {
                // Every non-last stage carries an Rc link. CoupleR steps 470_000, 330_000,
                // 220_000, 100_000 along the chain. The PhaseSplitter shows that BottleCount 2
                // with SectionCount 2 is allowed.
                Bottle = TubeModelId.Ax7, Label = "V1 input / bal", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.05f, GridScale = 0.46f, OutScale = 0.0098f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.62f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.46f
            },
            new()
            {
                Bottle = TubeModelId.Ax7, Label = "V2 voltage", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.05f, GridScale = 0.52f, OutScale = 0.0102f,
                CoupleC = 100e-9f, CoupleR = 330_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.58f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.47f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V3–4 AT7 driver / PI", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.06f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.52f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.46f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V5–8 KT88 UC PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.12f, GridScale = 5.4f, OutScale = 0.0078f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.46f
            }
        ]
    };

    /// <summary>
    /// Unity-coupled push-pull with four L6Gc bottles, fed by an Ax7 Gain stage and an Au7
    /// PhaseSplitter. Bottle sum 1 + 1 + 4 equals 6; NfbBeta is 0.32.
    /// </summary>
    private static TubeCircuitTopology Mc240Unity() => new()
    {
        AmpId = TubeAmpId.Mc240,
        Name = "240Mc Unity Coupled 6L6GC Stereo Class",
        ValveInventory = "1×12AX7 + 1×12AU7 PI + 4×6L6GC",
        ValveCount = 6,
        SectionCount = 7,
        OutputIron = TubeOutputIronKind.UnityCoupledOt,
        UlTapPercent = 0f,
        NfbBeta = 0.32f,
        Note = "Unity Coupled stereo: AX7 gain → AU7 linear PI → 4×6L6GC · heavy NFB · UC OT",
        Stages =
        [
            new()
            {
                // The stage values fall between the two unity-coupled Kt88 circuits: power
                // GridScale 5.0f, OutScale 0.0084f and ParallelPairs 2 for the four bottles.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.06f, GridScale = 0.49f, OutScale = 0.0102f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.58f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.49f
            },
            new()
            {
                Bottle = TubeModelId.Au7, Label = "V2 PI / CF driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.06f, GridScale = 1.0f, OutScale = 0.011f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.47f
            },
            new()
            {
                Bottle = TubeModelId.L6Gc, Label = "V3–6 6L6GC UC PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.13f, GridScale = 5.0f, OutScale = 0.0084f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.47f
            }
        ]
    };

    /// <summary>
    /// Two-bottle version of the unity-coupled chain: Ax7 Gain, Au7 PhaseSplitter, then a single
    /// Kt88 push-pull pair with ParallelPairs 1. Bottle sum 1 + 1 + 2 equals ValveCount 4.
    /// </summary>
    private static TubeCircuitTopology Mc75Unity() => new()
    {
        AmpId = TubeAmpId.Mc75,
        Name = "75Mc Unity Coupled KT88 Monoblock Class",
        ValveInventory = "1×12AX7 + 1×12AU7 PI + 2×KT88",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UnityCoupledOt,
        UlTapPercent = 0f,
        NfbBeta = 0.34f,
        Note = "Unity Coupled mono: AX7 gain → AU7 linear PI → 2×KT88 · heavy NFB · UC OT",
        Stages =
        [
            new()
            {
                // ChassisAmt stays at or below 0.11f on every stage. The power stage's GridScale
                // 5.6f is near that of the four-bottle Kt88 circuits, even though it drives half
                // the bottles.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.05f, GridScale = 0.47f, OutScale = 0.0098f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.62f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.47f
            },
            new()
            {
                Bottle = TubeModelId.Au7, Label = "V2 PI / CF driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.05f, GridScale = 1.0f, OutScale = 0.0112f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.45f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V3–4 KT88 UC PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.11f, GridScale = 5.6f, OutScale = 0.0079f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.45f
            }
        ]
    };

    /// <summary>
    /// A two-section Sl7 Gain stage feeds a two-section Sn7 PhaseSplitter, which feeds four L6Gc
    /// bottles in push-pull on UlPpOt iron with a 43 percent tap. Section sum 2 + 2 + 4 equals
    /// SectionCount 8, and bottle sum 1 + 1 + 4 equals ValveCount 6.
    /// </summary>
    private static TubeCircuitTopology ZionMbCitation() => new()
    {
        AmpId = TubeAmpId.ZionMb,
        Name = "ZionMb Citation-V Monoblock 6L6GC UL Class",
        ValveInventory = "1×6SL7 + 1×6SN7 PI + 4×6L6GC",
        ValveCount = 6,
        SectionCount = 8,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.27f,
        Note = "Citation monoblock: 6SL7 cascade → 6SN7 linear PI → 4×6L6GC UL · firm US NFB",
        Stages =
        [
            new()
            {
                // The first stage uses CoupleR 330_000 instead of the 470_000 common elsewhere.
                // The power stage has GridScale 4.8f and OutScale 0.0088f.
                Bottle = TubeModelId.Sl7, Label = "V1 6SL7 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.07f, GridScale = 0.72f, OutScale = 0.0115f,
                CoupleC = 100e-9f, CoupleR = 330_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.6f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.52f
            },
            new()
            {
                Bottle = TubeModelId.Sn7, Label = "V2 6SN7 PI / driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.07f, GridScale = 1.05f, OutScale = 0.0108f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.L6Gc, Label = "V3–6 6L6GC UL PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.14f, GridScale = 4.8f, OutScale = 0.0088f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.48f
            }
        ]
    };

    /// <summary>
    /// A Dj8 Gain stage, an Au7 PhaseSplitter and a two-Kt88 push-pull stage on UnityCoupledOt
    /// iron. NfbBeta 0.38 is the highest feedback value in the catalog, and the bottle sum 1 + 1 +
    /// 2 equals ValveCount 4.
    /// </summary>
    private static TubeCircuitTopology ValveKingAiDualMono() => new()
    {
        AmpId = TubeAmpId.ValveKingAi,
        Name = "Valve King AI Dual-Mono Reference Class",
        ValveInventory = "1×6DJ8 + 1×12AU7 PI + 2×KT88 per mono · dual-mono stereo pair",
        ValveCount = 4,
        SectionCount = 6,
        OutputIron = TubeOutputIronKind.UnityCoupledOt,
        UlTapPercent = 0f,
        NfbBeta = 0.38f,
        Note = "Dual mono: cool 6DJ8 gain → linear AU7 PI → 2×KT88 UC per monoblock · tight LF · open stage",
        Stages =
        [
            new()
            {
                // ChassisAmt values (0.04f, 0.04f, 0.10f) are among the lowest of the power
                // circuits. The power stage has OutScale 0.0076f and ParallelPairs 1 for its two
                // bottles.
                Bottle = TubeModelId.Dj8, Label = "V1 6DJ8 gain (per mono)", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.04f, GridScale = 1.10f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 330_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.52f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.Au7, Label = "V2 AU7 PI / CF (per mono)", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.04f, GridScale = 1.0f, OutScale = 0.0110f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.50f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.46f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V3–4 KT88 UC PP (per mono)", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.10f, GridScale = 5.5f, OutScale = 0.0076f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.45f
            }
        ]
    };

    /// <summary>
    /// A Dj8 Gain stage, an At7 PhaseSplitter and two El34 bottles in push-pull on CfbOt iron, with
    /// a 40 percent tap. The bottle sum 1 + 1 + 2 matches ValveCount 4, the total that Validate
    /// compares.
    /// </summary>
    private static TubeCircuitTopology Marantz9Mono() => new()
    {
        AmpId = TubeAmpId.Marantz9,
        Name = "Marantz9 Model 9 EL34 UL Monoblock Class",
        ValveInventory = "1×6DJ8 + 1×12AT7 PI + 2×EL34",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.CfbOt,
        UlTapPercent = 40f,
        NfbBeta = 0.30f,
        Note = "Marantz mono imaging: 6DJ8 cool gain → AT7 linear PI → 2×EL34 UL · refined NFB",
        Stages =
        [
            new()
            {
                // The power stage uses GridScale 5.2f and OutScale 0.0082f, with ParallelPairs 1
                // for the pair. The phase splitter keeps GridScale 1.0f and LinearOnly true.
                Bottle = TubeModelId.Dj8, Label = "V1 6DJ8 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.06f, GridScale = 1.15f, OutScale = 0.0108f,
                CoupleC = 100e-9f, CoupleR = 330_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.50f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI / driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.06f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.47f
            },
            new()
            {
                Bottle = TubeModelId.El34, Label = "V3–4 EL34 UL PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.12f, GridScale = 5.2f, OutScale = 0.0082f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.47f
            }
        ]
    };

    /// <summary>
    /// Push-pull circuit on UlPpOt iron with UlTapPercent 0: a Dj8 Driver, an At7 PhaseSplitter and
    /// two B300 bottles. UlPpOt is in Validate's power list, so the PowerPp last stage is required.
    /// The bottle sum is 1 + 1 + 2 = 4.
    /// </summary>
    private static TubeCircuitTopology We300bPp() => new()
    {
        AmpId = TubeAmpId.We300bPp,
        Name = "300B PP Class (WE / modern)",
        ValveInventory = "1×6DJ8 driver + 1×12AT7 PI + 2×300B",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 0f,
        NfbBeta = 0.12f,
        Note = "DHT PP: cool driver + linear PI → 2×300B (even cancel, mild NFB)",
        Stages =
        [
            new()
            {
                // The Driver and power stages use low cathode bypass (0.35f and 0f). The Driver's
                // DriveScale of 0.68f is higher than the 0.48f to 0.50f on the later stages.
                Bottle = TubeModelId.Dj8, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.10f, GridScale = 1.25f, OutScale = 0.011f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.35f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.68f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 0.95f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.45f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.B300, Label = "V3–4 300B PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.18f, GridScale = 6.2f, OutScale = 0.0055f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.50f
            }
        ]
    };

    /// <summary>
    /// Same layout as the B300 push-pull circuit, with A3 bottles in the power pair and NfbBeta
    /// 0.10. The tap is again 0 on UlPpOt iron.
    /// </summary>
    private static TubeCircuitTopology A3Pp() => new()
    {
        AmpId = TubeAmpId.A3Pp,
        Name = "2A3 PP Class (RCA / classic)",
        ValveInventory = "1×6DJ8 driver + 1×12AT7 PI + 2×2A3",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 0f,
        NfbBeta = 0.10f,
        Note = "DHT PP: cool driver + linear PI → 2×2A3 (even cancel, light NFB)",
        Stages =
        [
            new()
            {
                // The driver and phase-splitter values are identical to the B300 push-pull
                // circuit. Only the power stage changes: GridScale 5.5f, OutScale 0.0058f and
                // DriveScale 0.52f.
                Bottle = TubeModelId.Dj8, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.10f, GridScale = 1.25f, OutScale = 0.011f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.35f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.68f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 0.95f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.45f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.A3, Label = "V3–4 2A3 PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.18f, GridScale = 5.5f, OutScale = 0.0058f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.52f
            }
        ]
    };

    /// <summary>
    /// Single-ended circuit: a two-section Dj8 Driver feeds a one-section Kt88 PowerSe stage over
    /// an InterstageXfmr link, on SeOt iron with NfbBeta 0. UlTapPercent is 100 here, a value
    /// Validate does not check.
    /// </summary>
    private static TubeCircuitTopology Kt88SeTriode() => new()
    {
        AmpId = TubeAmpId.Kt88SeTriode,
        Name = "KT88 SE Triode-Strap Monoblock",
        ValveInventory = "1×6DJ8 driver + 1×KT88 SE triode",
        ValveCount = 2,
        SectionCount = 3,
        OutputIron = TubeOutputIronKind.SeOt,
        UlTapPercent = 100f,
        NfbBeta = 0f,
        Note = "Open-loop SE: dual driver → IT → KT88 triode-strap → SE OT",
        Stages =
        [
            new()
            {
                // The Driver has CathodeBypass 0f and DriveScale 0.72f. On the power stage,
                // IsPower true with PushPull false is the combination Validate expects for
                // single-ended use.
                Bottle = TubeModelId.Dj8, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.12f, GridScale = 1.35f, OutScale = 0.0110f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.InterstageXfmr, CathodeBypass = 0f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.72f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V2 KT88 SE TRI", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.PowerSe, ChassisAmt = 0.22f, GridScale = 5.7f, OutScale = 0.0080f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.52f
            }
        ]
    };

    /// <summary>
    /// Same two-stage single-ended layout as the Kt88 version, with an El34 bottle in the PowerSe
    /// stage. UlTapPercent is again 100, with SeOt iron.
    /// </summary>
    private static TubeCircuitTopology El34SeTriode() => new()
    {
        AmpId = TubeAmpId.El34SeTriode,
        Name = "EL34 SE Triode-Strap Monoblock",
        ValveInventory = "1×6DJ8 driver + 1×EL34 SE triode",
        ValveCount = 2,
        SectionCount = 3,
        OutputIron = TubeOutputIronKind.SeOt,
        UlTapPercent = 100f,
        NfbBeta = 0f,
        Note = "Open-loop SE: dual driver → IT → EL34 triode-strap → SE OT",
        Stages =
        [
            new()
            {
                // The driver values match the Kt88 single-ended driver. The power stage differs
                // only in GridScale, 5.8f against 5.7f.
                Bottle = TubeModelId.Dj8, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.12f, GridScale = 1.35f, OutScale = 0.0110f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.InterstageXfmr, CathodeBypass = 0f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.72f
            },
            new()
            {
                Bottle = TubeModelId.El34, Label = "V2 EL34 SE TRI", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.PowerSe, ChassisAmt = 0.22f, GridScale = 5.8f, OutScale = 0.0080f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.52f
            }
        ]
    };

    /// <summary>
    /// Two Dj8 bottles, one as Gain and one as PhaseSplitter, feed four Kt88 bottles in push-pull
    /// on CfbOt iron. Bottle sum 1 + 1 + 4 = 6, and section sum 2 + 2 + 4 = 8.
    /// </summary>
    private static TubeCircuitTopology ArcVtKt88() => new()
    {
        AmpId = TubeAmpId.ArcVtKt88,
        Name = "ARC VT-Class (6DJ8 → KT88 UL PP)",
        ValveInventory = "2×6DJ8 + 4×KT88 UL PP",
        ValveCount = 6,
        SectionCount = 8,
        OutputIron = TubeOutputIronKind.CfbOt,
        UlTapPercent = 40f,
        NfbBeta = 0.32f,
        Note = "Modern VT path: cool 6DJ8 cascade + linear PI → 4×KT88 UL (stiff NFB)",
        Stages =
        [
            new()
            {
                // The first stage's CathodeBypass of 0.85f is higher than the 0.55f on the phase
                // splitter. The power stage uses ParallelPairs 2, GridScale 5.5f and OutScale
                // 0.0082f.
                Bottle = TubeModelId.Dj8, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.07f, GridScale = 1.15f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.85f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            },
            new()
            {
                Bottle = TubeModelId.Dj8, Label = "V2 PI/driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.07f, GridScale = 1.05f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.Kt88, Label = "V3–6 KT88 PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.14f, GridScale = 5.5f, OutScale = 0.0082f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.46f
            }
        ]
    };

    /// <summary>
    /// Two-stage line circuit with two-section Sn7 bottles, Gain then Buffer, joined by an Rc link
    /// on LineRc iron. Bottle sum 1 + 1 equals 2.
    /// </summary>
    private static TubeCircuitTopology Sn7Line() => new()
    {
        AmpId = TubeAmpId.Sn7Line,
        Name = "6SN7 American Dual Cascade Line",
        ValveInventory = "2×6SN7 (4 triode sections)",
        ValveCount = 2,
        SectionCount = 4,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.05f,
        Note = "Classic dual cascade — two bottles, plate-primary, mild NFB",
        Stages =
        [
            new()
            {
                // GridScale 2.4f and 2.2f are high compared with the other line stages here. The
                // Buffer moves to CoupleC 220e-9f and CoupleR 100_000, with full CathodeBypass.
                Bottle = TubeModelId.Sn7, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.05f, GridScale = 2.4f, OutScale = 0.011f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.85f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.72f
            },
            new()
            {
                Bottle = TubeModelId.Sn7, Label = "V2 buffer", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Buffer, ChassisAmt = 0.04f, GridScale = 2.2f, OutScale = 0.0105f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.7f
            }
        ]
    };

    /// <summary>
    /// One-stage line circuit with a single-section Ef86 Gain stage. As the only stage it is also
    /// the last, so CoupleToNext is None, and LineRc iron allows IsPower false.
    /// </summary>
    private static TubeCircuitTopology Ef86Line() => new()
    {
        AmpId = TubeAmpId.Ef86Line,
        Name = "EF86 Mullard-Class Voltage Line",
        ValveInventory = "1×EF86 voltage pentode",
        ValveCount = 1,
        SectionCount = 1,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.08f,
        Note = "Single voltage-pentode front — fixed G2, mild NFB",
        Stages =
        [
            new()
            {
                // The bottle and section counts of 1 are the minimum that Validate accepts.
                // DriveScale 0.70f and GridScale 1.35f satisfy the strictly-positive rule.
                Bottle = TubeModelId.Ef86, Label = "V1 EF86", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.05f, GridScale = 1.35f, OutScale = 0.012f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0.7f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.70f
            }
        ]
    };

    /// <summary>
    /// An Ef86 Gain stage, an At7 PhaseSplitter and four El34 bottles in push-pull on UlPpOt iron
    /// with a 43 percent tap. Bottle sum 1 + 1 + 4 = 6 and section sum 1 + 2 + 4 = 7.
    /// </summary>
    private static TubeCircuitTopology Mullard520() => new()
    {
        AmpId = TubeAmpId.Mullard520,
        Name = "Mullard 5-20 Class",
        ValveInventory = "1×EF86 + 1×12AT7 PI + 4×EL34",
        ValveCount = 6,
        SectionCount = 7,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.30f,
        Note = "EF86 voltage front + linear PI → 4×EL34 UL (true Mullard path)",
        Stages =
        [
            new()
            {
                // The power and phase-splitter stages repeat the four-El34 values from the
                // Ax7-fronted circuit. Only the first stage differs: GridScale 0.95f, OutScale
                // 0.0115f and CathodeBypass 0.65f.
                Bottle = TubeModelId.Ef86, Label = "V1 EF86", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.07f, GridScale = 0.95f, OutScale = 0.0115f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.65f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.50f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.45f
            },
            new()
            {
                Bottle = TubeModelId.El34, Label = "V3–6 EL34 PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 4.5f, OutScale = 0.0088f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.45f
            }
        ]
    };

    /// <summary>
    /// A two-section Sn7 Driver feeds an At7 PhaseSplitter and then two Kt66 bottles in push-pull
    /// on UlPpOt iron. The bottle sum 1 + 1 + 2 equals ValveCount 4.
    /// </summary>
    private static TubeCircuitTopology QuadII() => new()
    {
        AmpId = TubeAmpId.QuadII,
        Name = "Quad II / Leak TL-Class KT66",
        ValveInventory = "1×6SN7 driver + 1×12AT7 PI + 2×KT66",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.26f,
        Note = "British beam UL: 6SN7 + PI → 2×KT66",
        Stages =
        [
            new()
            {
                // The first stage has the Driver role but still links to the next stage over Rc,
                // as every non-last stage must. The power stage uses GridScale 4.8f and
                // ParallelPairs 1.
                Bottle = TubeModelId.Sn7, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.08f, GridScale = 2.0f, OutScale = 0.0110f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.7f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.58f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.46f
            },
            new()
            {
                Bottle = TubeModelId.Kt66, Label = "V3–4 KT66 PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 4.8f, OutScale = 0.0088f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            }
        ]
    };

    /// <summary>
    /// Same shape as the Dj8-fronted four-Kt88 circuit, on CfbOt iron, with U6550 bottles in the
    /// four-bottle push-pull stage. Bottle sum 1 + 1 + 4 = 6.
    /// </summary>
    private static TubeCircuitTopology Arc6550() => new()
    {
        AmpId = TubeAmpId.Arc6550,
        Name = "ARC-Class 6550 UL PP",
        ValveInventory = "2×6DJ8 + 4×6550 UL PP",
        ValveCount = 6,
        SectionCount = 8,
        OutputIron = TubeOutputIronKind.CfbOt,
        UlTapPercent = 40f,
        NfbBeta = 0.32f,
        Note = "Modern US beam: cool 6DJ8 cascade → 4×6550 UL",
        Stages =
        [
            new()
            {
                // The first two stages copy the Dj8 values of that circuit. The power stage has
                // GridScale 5.4f, OutScale 0.0082f and ParallelPairs 2.
                Bottle = TubeModelId.Dj8, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.07f, GridScale = 1.15f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.85f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            },
            new()
            {
                Bottle = TubeModelId.Dj8, Label = "V2 PI/driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.07f, GridScale = 1.05f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.U6550, Label = "V3–6 6550 PP×2", SectionCount = 4, BottleCount = 4,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.14f, GridScale = 5.4f, OutScale = 0.0082f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 2, LinearOnly = false, DriveScale = 0.46f
            }
        ]
    };

    /// <summary>
    /// An Sn7 Driver, an At7 PhaseSplitter and two L6Gc bottles in push-pull on UlPpOt iron, with
    /// NfbBeta 0.28. The bottle sum 1 + 1 + 2 equals ValveCount 4.
    /// </summary>
    private static TubeCircuitTopology Mc6L6() => new()
    {
        AmpId = TubeAmpId.Mc6L6,
        Name = "McIntosh / Classic US 6L6GC Class",
        ValveInventory = "1×6SN7 + 1×12AT7 PI + 2×6L6GC",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.28f,
        Note = "American classic: 6SN7 driver + PI → 2×6L6GC UL",
        Stages =
        [
            new()
            {
                // The driver and phase-splitter values match the Kt66 circuit. The power stage
                // uses GridScale 4.6f and OutScale 0.0090f.
                Bottle = TubeModelId.Sn7, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.08f, GridScale = 2.0f, OutScale = 0.0110f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.7f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.58f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.46f
            },
            new()
            {
                Bottle = TubeModelId.L6Gc, Label = "V3–4 6L6GC PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 4.6f, OutScale = 0.0090f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            }
        ]
    };

    /// <summary>
    /// Two-stage line circuit with two-section Sl7 bottles, Gain then Buffer, on LineRc iron. The
    /// bottle sum 1 + 1 = 2 and section sum 2 + 2 = 4 match the circuit-level counts.
    /// </summary>
    private static TubeCircuitTopology Sl7Line() => new()
    {
        AmpId = TubeAmpId.Sl7Line,
        Name = "Citation-Class 6SL7 Dual Cascade",
        ValveInventory = "2×6SL7 (4 triode sections)",
        ValveCount = 2,
        SectionCount = 4,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.08f,
        Note = "High-μ American dual cascade — cool stages + mild NFB",
        Stages =
        [
            new()
            {
                // OutScale 0.0125f on the Gain stage is the highest in the catalog. The Buffer
                // ends the chain with None and CathodeBypass 0.7f.
                Bottle = TubeModelId.Sl7, Label = "V1 gain", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.07f, GridScale = 0.95f, OutScale = 0.0125f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            },
            new()
            {
                Bottle = TubeModelId.Sl7, Label = "V2 buffer", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Buffer, ChassisAmt = 0.05f, GridScale = 0.9f, OutScale = 0.012f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0.7f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.55f
            }
        ]
    };

    /// <summary>
    /// Single-ended circuit: an E5687 Driver feeds a one-section B845 PowerSe stage over an
    /// InterstageXfmr link, on SeOt iron with NfbBeta 0. The bottle sum 1 + 1 equals ValveCount 2.
    /// </summary>
    private static TubeCircuitTopology We845Se() => new()
    {
        AmpId = TubeAmpId.We845Se,
        Name = "845 SE Monoblock Class",
        ValveInventory = "1×5687 driver + 1×845",
        ValveCount = 2,
        SectionCount = 3,
        OutputIron = TubeOutputIronKind.SeOt,
        UlTapPercent = 0f,
        NfbBeta = 0f,
        Note = "Open-loop HV SE: high-current dual → IT → 845 → SE OT",
        Stages =
        [
            new()
            {
                // The power stage's GridScale of 12.0f is the largest in the catalog, and its
                // OutScale of 0.0050f is the smallest. The driver's GridScale is 2.4f, slightly
                // lower than in the other E5687-driven circuits.
                Bottle = TubeModelId.E5687, Label = "V1 driver", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Driver, ChassisAmt = 0.12f, GridScale = 2.4f, OutScale = 0.0108f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.InterstageXfmr, CathodeBypass = 0f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.70f
            },
            new()
            {
                Bottle = TubeModelId.B845, Label = "V2 845", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.PowerSe, ChassisAmt = 0.22f, GridScale = 12.0f, OutScale = 0.0050f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 0f,
                IsPower = true, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.52f
            }
        ]
    };

    /// <summary>
    /// One-stage line circuit: a single two-section E5687 Buffer on LineRc iron, with CoupleToNext
    /// None because it is also the last stage.
    /// </summary>
    private static TubeCircuitTopology E5687Line() => new()
    {
        AmpId = TubeAmpId.E5687Line,
        Name = "5687 High-Current Dual Line",
        ValveInventory = "1×5687 (2 triode sections)",
        ValveCount = 1,
        SectionCount = 2,
        OutputIron = TubeOutputIronKind.LineRc,
        UlTapPercent = 0f,
        NfbBeta = 0.02f,
        Note = "Single high-current dual buffer / driver line",
        Stages =
        [
            new()
            {
                // This stage uses CoupleC 220e-9f with CoupleR 220_000, together with full
                // CathodeBypass and DriveScale 0.82f.
                Bottle = TubeModelId.E5687, Label = "V1 buffer", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.Buffer, ChassisAmt = 0.04f, GridScale = 2.6f, OutScale = 0.0108f,
                CoupleC = 220e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.82f
            }
        ]
    };

    /// <summary>
    /// An Ax7 Gain stage, an At7 PhaseSplitter and two U7591 bottles in push-pull on UlPpOt iron
    /// with a 43 percent tap. Bottle sum 1 + 1 + 2 = 4 and section sum 1 + 2 + 2 = 5.
    /// </summary>
    private static TubeCircuitTopology Fisher7591() => new()
    {
        AmpId = TubeAmpId.Fisher7591,
        Name = "Fisher / Scott-Class 7591A UL PP",
        ValveInventory = "1×12AX7 + 1×12AT7 PI + 2×7591A",
        ValveCount = 4,
        SectionCount = 5,
        OutputIron = TubeOutputIronKind.UlPpOt,
        UlTapPercent = 43f,
        NfbBeta = 0.26f,
        Note = "Compact US UL: cool AX7 + linear PI → 2×7591A",
        Stages =
        [
            new()
            {
                // The first two stages repeat the two-El84 circuit's values, apart from
                // CathodeBypass 0.55f on the first stage. The power pair uses GridScale 3.8f,
                // OutScale 0.0095f and ParallelPairs 1.
                Bottle = TubeModelId.Ax7, Label = "V1 gain", SectionCount = 1, BottleCount = 1,
                Role = TubeCircuitStageRole.Gain, ChassisAmt = 0.08f, GridScale = 0.48f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 470_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.55f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.48f
            },
            new()
            {
                Bottle = TubeModelId.At7, Label = "V2 PI", SectionCount = 2, BottleCount = 1,
                Role = TubeCircuitStageRole.PhaseSplitter, ChassisAmt = 0.08f, GridScale = 1.0f, OutScale = 0.0105f,
                CoupleC = 100e-9f, CoupleR = 220_000f, CoupleToNext = TubeCoupleKind.Rc, CathodeBypass = 0.5f,
                IsPower = false, PushPull = false, ParallelPairs = 1, LinearOnly = true, DriveScale = 0.45f
            },
            new()
            {
                Bottle = TubeModelId.U7591, Label = "V3–4 7591 PP", SectionCount = 2, BottleCount = 2,
                Role = TubeCircuitStageRole.PowerPp, ChassisAmt = 0.15f, GridScale = 3.8f, OutScale = 0.0095f,
                CoupleC = 220e-9f, CoupleR = 100_000f, CoupleToNext = TubeCoupleKind.None, CathodeBypass = 1f,
                IsPower = true, PushPull = true, ParallelPairs = 1, LinearOnly = false, DriveScale = 0.46f
            }
        ]
    };
}
