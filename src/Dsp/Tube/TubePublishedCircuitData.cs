/*
 * Picks a fixed circuit recipe for a tube amplifier (feedback, screen-grid, output-transformer,
 * supply and per-stage coupling values) and overlays it onto an existing passive pack or circuit
 * topology. RecipeFor matches the catalog-normalized id against a table whose rows are built by
 * one of five family factories. Ids not in the table yield null, and both Apply and ApplyTopology
 * then return their input unchanged. Apply always replaces the feedback network, rebuilds the G2,
 * iron and supply data only when recipe values pass small thresholds, and merges stage lists by
 * index. ApplyTopology patches matching stages in a cloned stage array; no state is kept between
 * calls.
 */
using IxvoTo.Core;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Schematic class: NFB node, G2 network, OPT ratio, PSU/choke class per amp —
/// published circuit patterns (Stereophile measurements, Mullard/Marantz-class service docs, kit literature),
/// not exact factory serial redraw.
/// </summary>
public static class TubePublishedCircuitData
{
    /// <summary>
    /// The id goes through TubeAmpCatalog.Normalize before matching, so only the normalized value
    /// selects a row. Each call builds a fresh recipe and fresh stage arrays. St arguments are
    /// stage index, coupling capacitance, coupling resistance and cathode bypass; the 1e-7 and
    /// 2.2e-7 values match the 0.1/0.22 µF in the source strings.
    /// </summary>
    public static CircuitRecipe? RecipeFor(TubeAmpId amp) => TubeAmpCatalog.Normalize(amp) switch
    {
        TubeAmpId.We300bSe => SeDht(3500f, [St(0, 1e-7f, 220000f, 0f), St(1, 2.2e-7f, 100000f, 0f)],
            "SE 300B open-loop · OPT 3.5 kΩ · couple 0.1/0.22 µF · no GNFB (Morrison / LM-210 class)"),
        TubeAmpId.A3Se => SeDht(2500f, [St(0, 1e-7f, 220000f, 0f), St(1, 2.2e-7f, 100000f, 0f)],
            "SE 2A3 open-loop · OPT 2.5 kΩ class · no GNFB"),
        TubeAmpId.We845Se => SeDht(10000f, [St(0, 1e-7f, 220000f, 0f), St(1, 2.2e-7f, 100000f, 0f)],
            "SE 845 HV open-loop · high-Z OPT class · no GNFB"),
        TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode => SeDht(3500f, [St(0, 1e-7f, 220000f, 0f), St(1, 2.2e-7f, 100000f, 0.2f)],
            "SE multi-grid triode-strap · open-loop · 3.5 kΩ air-gap class", g2Stop: 0.22f, g2Uf: 4.7f),

        TubeAmpId.Mullard520 => BritishUl(0.3f, 5600f, 330f, 6600f, 43f, 0.47f, 50f, 1.0f,
            [St(0, 1e-7f, 470000f, 0.85f), St(1, 1e-7f, 220000f, 0.55f), St(2, 2.2e-7f, 100000f, 1f)],
            0.38f, 1.02f, "Mullard 5-20 class · NFB 5.6k+330pF · OPT ~6.6k a-a · UL~43% · G2 470Ω/50µF class"),
        TubeAmpId.El34UlPp => BritishUl(0.28f, 2700f, 100f, 4300f, 43f, 0.47f, 20f, 1f,
            [St(0, 1e-7f, 470000f, 0.55f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.12f, 1f, "Dynaco ST-70 / Williamson-class · OPT ~4.3k a-a · UL~43% · NFB secondary class"),
        TubeAmpId.El84Leak => BritishUl(0.28f, 4700f, 220f, 8000f, 43f, 0.1f, 50f, 1.05f,
            [St(0, 1e-7f, 470000f, 0.6f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.18f, 1.04f, "Leak Stereo 20 class · EL84 UL · OPT ~8k a-a · compact NFB network"),
        TubeAmpId.QuadII => BritishUl(0.26f, 3300f, 150f, 6000f, 43f, 0.47f, 32f, 1.05f,
            [St(0, 1e-7f, 220000f, 0.7f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.35f, 1.05f, "Quad II class · KT66 · CFB/British NFB · choke-ish PSU"),

        TubeAmpId.Kt88UlPp => AmericanUl(0.3f, 2200f, 47f, 5000f, 40f, 0.33f, 22f, 0.88f,
            [St(0, 1e-7f, 470000f, 0.55f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.1f, 0.98f, "KT88 UL PP class · OPT 5k a-a · UL~40% · stiff NFB (MC275-topology family / LM-88 kit)"),
        TubeAmpId.Mc275 => AmericanUl(0.34f, 1500f, 22f, 4000f, 0f, 0.1f, 40f, 0.75f,
            [St(0, 1e-7f, 470000f, 0.6f), St(1, 1e-7f, 220000f, 0.55f), St(2, 2.2e-7f, 100000f, 1f)],
            0.05f, 0.9f, "275Mc Unity Coupled class · bifilar plate+cathode · heavy NFB · stiff rails · Stereophile residual"),
        TubeAmpId.Mc1502 => AmericanUl(0.33f, 1600f, 27f, 3800f, 0f, 0.1f, 47f, 0.72f,
            [St(0, 1e-7f, 470000f, 0.62f), St(1, 1e-7f, 330000f, 0.58f), St(2, 1e-7f, 220000f, 0.52f), St(3, 2.2e-7f, 100000f, 1f)],
            0.04f, 0.88f, "1502Mc Unity Coupled 150 W · AX7×2+AT7 · bifilar plate+cathode · heavy NFB"),
        TubeAmpId.Mc240 => AmericanUl(0.32f, 1800f, 33f, 4500f, 0f, 0.12f, 33f, 0.8f,
            [St(0, 1e-7f, 470000f, 0.58f), St(1, 1e-7f, 220000f, 0.55f), St(2, 2.2e-7f, 100000f, 1f)],
            0.06f, 0.92f, "240Mc Unity Coupled 6L6 stereo · bifilar plate+cathode · heavy NFB · soundstage"),
        TubeAmpId.Mc75 => AmericanUl(0.34f, 1500f, 22f, 4000f, 0f, 0.1f, 40f, 0.74f,
            [St(0, 1e-7f, 470000f, 0.62f), St(1, 1e-7f, 220000f, 0.55f), St(2, 2.2e-7f, 100000f, 1f)],
            0.04f, 0.88f, "75Mc Unity Coupled KT88 monoblock · bifilar plate+cathode · heavy NFB"),
        TubeAmpId.ZionMb => AmericanUl(0.27f, 2700f, 68f, 5000f, 43f, 0.39f, 22f, 0.95f,
            [St(0, 1e-7f, 330000f, 0.6f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.14f, 1f, "ZionMb Citation-V monoblock · 6SL7+6SN7 · 4×6L6GC UL~43% · OPT 5k a-a"),
        TubeAmpId.Marantz9 => AmericanUl(0.3f, 2200f, 47f, 4300f, 40f, 0.33f, 22f, 0.88f,
            [St(0, 1e-7f, 330000f, 0.55f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.08f, 0.96f, "Marantz9 Model 9 monoblock · 6DJ8+AT7 · 2×EL34 UL~40% · refined NFB imaging"),
        TubeAmpId.ArcVtKt88 => AmericanUl(0.34f, 1800f, 33f, 4500f, 40f, 0.33f, 33f, 0.82f,
            [St(0, 4.7e-8f, 470000f, 0.7f), St(1, 1e-7f, 220000f, 0.55f), St(2, 2.2e-7f, 100000f, 1f)],
            0f, 0.92f, "Modern stiff KT88 UL class · heavy NFB · regulated-ish rails"),
        TubeAmpId.Arc6550 => AmericanUl(0.32f, 2000f, 47f, 4500f, 40f, 0.33f, 33f, 0.85f,
            [St(0, 1e-7f, 470000f, 0.65f), St(1, 1e-7f, 220000f, 0.55f), St(2, 2.2e-7f, 100000f, 1f)],
            0f, 0.94f, "6550 UL stiff American class · heavy NFB"),
        TubeAmpId.Mc6L6 => AmericanUl(0.26f, 3300f, 100f, 5000f, 43f, 0.47f, 20f, 1f,
            [St(0, 1e-7f, 220000f, 0.7f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.18f, 1.04f, "6L6GC / 6P3P kit class · OPT 5k a-a · UL~43% · moderate NFB"),
        TubeAmpId.Fisher7591 => AmericanUl(0.26f, 3900f, 150f, 6600f, 43f, 0.47f, 10f, 1f,
            [St(0, 1e-7f, 470000f, 0.55f), St(1, 1e-7f, 220000f, 0.5f), St(2, 2.2e-7f, 100000f, 1f)],
            0.15f, 1.03f, "7591A compact console UL class · smaller iron NFB network"),

        TubeAmpId.We300bPp => DhtPp(0.12f, 8200f, 47f, 3300f, [St(0, 1e-7f, 220000f, 0.35f), St(1, 1e-7f, 220000f, 0.45f), St(2, 2.2e-7f, 100000f, 0f)],
            0.38f, "300B PP class · OPT ~3.3k a-a · light NFB · residual H2 kept"),
        TubeAmpId.A3Pp => DhtPp(0.1f, 10000f, 33f, 3000f, [St(0, 1e-7f, 220000f, 0.35f), St(1, 1e-7f, 220000f, 0.45f), St(2, 2.2e-7f, 100000f, 0f)],
            0.35f, "2A3 PP class · light NFB · elegant residual H2"),

        TubeAmpId.Ax7Marantz7 => Line(0.1f, 22000f, 22f,
            [St(0, 1e-7f, 470000f, 0.55f), St(1, 1e-7f, 470000f, 0.55f), St(2, 2.2e-7f, 100000f, 0.7f)],
            "Marantz 7 / PAS cascade class · 0.1 µF couples · mild NFB"),
        TubeAmpId.Sn7Line => Line(0.05f, 47000f, 10f,
            [St(0, 1e-7f, 470000f, 0.85f), St(1, 2.2e-7f, 100000f, 1f)],
            "6SN7 / 6N8P dual line class · classic couple · light NFB"),
        TubeAmpId.Sl7Line => Line(0.08f, 33000f, 15f,
            [St(0, 1e-7f, 470000f, 0.55f), St(1, 2.2e-7f, 100000f, 0.7f)],
            "6SL7 / 6N9P high-μ dual line class"),
        TubeAmpId.Dj8Line => Line(0.06f, 39000f, 10f,
            [St(0, 2.2e-7f, 470000f, 1f), St(1, 2.2e-7f, 100000f, 1f)],
            "6DJ8 / 6N23P line class · light NFB"),
        TubeAmpId.At7DriverLine => Line(0.05f, 47000f, 10f,
            [St(0, 1e-7f, 470000f, 0.78f), St(1, 1e-7f, 220000f, 0.78f)],
            "12AT7 driver line class · CN kit front common"),
        TubeAmpId.Au7Buffer => Line(0.02f, 0f, 0f,
            [St(0, 2.2e-7f, 470000f, 1f)],
            "12AU7 buffer class · near-wire · minimal NFB"),
        TubeAmpId.Ef86Line => Line(0.08f, 27000f, 47f,
            [St(0, 1e-7f, 470000f, 0.7f)],
            "EF86 voltage front class · Mullard front topology"),
        TubeAmpId.E5687Line => Line(0.02f, 0f, 0f,
            [St(0, 2.2e-7f, 220000f, 1f)],
            "5687 high-current dual driver class"),
        _ => null
    };

    /// <summary>
    /// Immutable value bundle produced only by the factory methods below. NfbSeriesOhm and
    /// NfbCompPf are stored as given; NfbCompPf and NfbBeta feed CompFromNfbC to derive
    /// NfbCompAmount.
    /// </summary>
    public readonly struct CircuitRecipe
    {
        public float NfbBeta { get; init; }
        public float NfbSeriesOhm { get; init; }
        public float NfbCompPf { get; init; }
        public float NfbMidPole { get; init; }
        public float NfbSlowPole { get; init; }
        public float NfbCompAmount { get; init; }
        /// <summary>
        /// Apply rescales iron data only when this exceeds 500, so line-stage recipes, which set 0,
        /// never touch the transformer.
        /// </summary>
        public float OptPrimaryZ { get; init; }
        /// <summary>
        /// ApplyTopology copies this unconditionally, so SE, DHT push-pull and line recipes force
        /// the topology's UL tap to 0.
        /// </summary>
        public float UlTapPercent { get; init; }
        /// <summary>
        /// Either this or G2DecoupleUF above 0.01 makes Apply build a new G2 network; recipes with
        /// both at 0 keep the pack's own G2.
        /// </summary>
        public float G2StopperKohm { get; init; }
        public float G2DecoupleUF { get; init; }
        public float G2Dynamics { get; init; }
        /// <summary>
        /// Lower bound merged into the supply's ChokeInput with Math.Max, so a recipe can raise but
        /// never lower the pack value.
        /// </summary>
        public float ChokeFloor { get; init; }
        /// <summary>
        /// Multiplier on the supply sag amount; exactly 1 (within 0.01) together with a zero choke
        /// floor leaves the supply untouched.
        /// </summary>
        public float SagNudge { get; init; }
        /// <summary>
        /// Entries are keyed by StageIndex, not by array position, in both MergeStages and
        /// ApplyTopology.
        /// </summary>
        public AmpStagePassive[] Stages { get; init; }
        public string Source { get; init; }
        public string Note { get; init; }
    }

    /// <summary>
    /// Returns a new pack built from the input plus the recipe; the input is passed by readonly
    /// reference and not modified.
    /// </summary>
    public static TubeAmpPassivePack Apply(in TubeAmpPassivePack p)
    {
        var r = RecipeFor(p.AmpId);
        if (r is null)
            return p;
        var recipe = r.Value;

        // The feedback network is always replaced, even for zero-beta SE recipes; only the old
        // Source text survives, with "pack" substituted when the pack has no network.
        var nfb = new AmpNfbNetwork
        {
            Beta = recipe.NfbBeta,
            MidPole = recipe.NfbMidPole,
            SlowPole = recipe.NfbSlowPole,
            CompAmount = recipe.NfbCompAmount,
            Source = (p.Nfb?.Source ?? "pack") + " · schematic NFB: " + recipe.Source
        };

        AmpG2Network? g2 = p.G2;
        // Recipe fields at or below their thresholds fall back to the pack's G2 values, then to
        // 0.47, 10 and 1. DynamicsScale uses a 0.1 threshold rather than 0.01. For example,
        // El34SeTriode supplies 0.22, 4.7 and the default 0.9, so all three come from the recipe.
        if (recipe.G2StopperKohm > 0.01f || recipe.G2DecoupleUF > 0.01f)
        {
            g2 = new AmpG2Network
            {
                StopperKohm = recipe.G2StopperKohm > 0.01f ? recipe.G2StopperKohm : p.G2?.StopperKohm ?? 0.47f,
                DecoupleUF = recipe.G2DecoupleUF > 0.01f ? recipe.G2DecoupleUF : p.G2?.DecoupleUF ?? 10f,
                DynamicsScale = recipe.G2Dynamics > 0.1f ? recipe.G2Dynamics : p.G2?.DynamicsScale ?? 1f,
                Source = (p.G2?.Source ?? "G2") + " · schematic G2 class"
            };
        }

        AmpIronData? iron = p.Iron;
        // Needs both existing iron data and a real transformer impedance; without iron, nothing is
        // invented.
        if (iron is { } ir && recipe.OptPrimaryZ > 500f)
        {
            // Iron that is mostly single-ended (SeAmount above 0.65) is compared against 3500,
            // anything else against 5000.
            var zRef = iron.Value.SeAmount > 0.65f ? 3500f : 5000f;
            // Example: Mullard520 gives 6600/5000 = 1.32, so PrimaryLfHz is multiplied by 0.92 +
            // 0.08·1.32 ≈ 1.026. We845Se gives 10000/3500 ≈ 2.86, which clamps to 1.8.
            var zScale = Math.Clamp(recipe.OptPrimaryZ / zRef, 0.55f, 1.8f);
            // Only PrimaryLfHz, PrimaryLfAmount and CoreSat are scaled, each within a fixed clamp
            // range. With zScale 1 their factors are exactly 1, so only the clamps can change
            // them. All other iron fields are copied.
            iron = new AmpIronData
            {
                PrimaryLfHz = Math.Clamp(ir.PrimaryLfHz * (0.92f + 0.08f * zScale), 18f, 120f),
                PrimaryLfAmount = Math.Clamp(ir.PrimaryLfAmount * (0.95f + 0.05f * zScale), 0.05f, 0.85f),
                BandwidthHz = ir.BandwidthHz,
                HighShelfDb = ir.HighShelfDb,
                CoreSat = Math.Clamp(ir.CoreSat * (0.96f + 0.04f * zScale), 0.01f, 0.2f),
                CoreLfHz = ir.CoreLfHz,
                SeAmount = ir.SeAmount,
                Amount = ir.Amount,
                Hysteresis = ir.Hysteresis,
                Source = ir.Source + $" · schematic OPT Z≈{recipe.OptPrimaryZ:F0} Ω"
            };
        }

        AmpPsuData? psu = p.Psu;
        // Example: ArcVtKt88 has a choke floor of 0 but a sag nudge of 0.92, so the supply is
        // still rebuilt: sag is scaled and clamped to 0.02–0.32, and ChokeInput keeps the pack
        // value clamped to 0–0.85.
        if (psu is { } pp && (recipe.ChokeFloor > 0.01f || Math.Abs(recipe.SagNudge - 1f) > 0.01f))
        {
            psu = new AmpPsuData
            {
                SagAmount = Math.Clamp(pp.SagAmount * recipe.SagNudge, 0.02f, 0.32f),
                PowerAttack = pp.PowerAttack,
                PowerRelease = pp.PowerRelease,
                PreAttackScale = pp.PreAttackScale,
                PreReleaseScale = pp.PreReleaseScale,
                PowerRailWeight = pp.PowerRailWeight,
                G2SagScale = pp.G2SagScale,
                ChokeInput = Math.Clamp(Math.Max(pp.ChokeInput, recipe.ChokeFloor), 0f, 0.85f),
                Source = pp.Source + " · schematic PSU/choke class"
            };
        }

        // Recipe stages override pack stages that have the same index; pack stages at other
        // indices survive.
        var stages = MergeStages(p.Stages, recipe.Stages);
        // Notes are chained with " · " rather than replaced, so repeated application keeps growing
        // the text.
        var note = string.IsNullOrEmpty(p.Note) ? recipe.Note : p.Note + " · " + recipe.Note;

        // NfbBeta is written both here and inside the new feedback network. Speaker and
        // SpeakerLoad pass through unchanged.
        return new TubeAmpPassivePack
        {
            AmpId = p.AmpId,
            Iron = iron,
            Psu = psu,
            Nfb = nfb,
            G2 = g2,
            Speaker = p.Speaker,
            NfbBeta = recipe.NfbBeta,
            SpeakerLoad = p.SpeakerLoad,
            Stages = stages,
            Note = note
        };
    }

    /// <summary>
    /// Same recipe lookup as Apply, but it writes coupling and bypass values into the topology's
    /// stage objects and updates the UL tap and beta.
    /// </summary>
    public static TubeCircuitTopology ApplyTopology(in TubeCircuitTopology t)
    {
        var r = RecipeFor(t.AmpId);
        if (r is null)
            return t;
        var recipe = r.Value;

        // Cloning keeps the input topology's array from being written when stages are replaced
        // below.
        var stages = (TubeCircuitStage[])t.Stages.Clone();
        for (var i = 0; i < stages.Length; i++)
        {
            var st = stages[i];
            AmpStagePassive? patch = null;
            // The first recipe entry whose StageIndex equals the position wins. Topology stages
            // with no matching entry, such as a fourth stage under a three-entry recipe, keep
            // their values.
            if (recipe.Stages is { Length: > 0 } ss)
                foreach (var x in ss)
                {
                    if (x.StageIndex != i) continue;
                    patch = x;
                    break;
                }
            if (patch is null) continue;
            var cp = patch.Value;
            // CoupleC applies only above 1e-12 and CoupleR only above 1000; otherwise the stage
            // value stays. Any bypass of 0 or more is applied, clamped to 0–1, so a recipe bypass
            // of 0 actively clears the stage's bypass.
            stages[i] = new TubeCircuitStage
            {
                Bottle = st.Bottle,
                Label = st.Label,
                SectionCount = st.SectionCount,
                BottleCount = st.BottleCount,
                Role = st.Role,
                ChassisAmt = st.ChassisAmt,
                GridScale = st.GridScale,
                OutScale = st.OutScale,
                CoupleC = cp.CoupleC > 1e-12f ? cp.CoupleC : st.CoupleC,
                CoupleR = cp.CoupleR > 1000f ? cp.CoupleR : st.CoupleR,
                CoupleToNext = st.CoupleToNext,
                CathodeBypass = cp.CathodeBypass >= 0f ? Math.Clamp(cp.CathodeBypass, 0f, 1f) : st.CathodeBypass,
                IsPower = st.IsPower,
                PushPull = st.PushPull,
                ParallelPairs = st.ParallelPairs,
                LinearOnly = st.LinearOnly,
                DriveScale = st.DriveScale
            };
        }

        // Every table recipe has a non-negative beta, so the topology's NfbBeta is replaced; only
        // a negative beta would keep the old value.
        return new TubeCircuitTopology
        {
            AmpId = t.AmpId,
            Name = t.Name,
            ValveInventory = t.ValveInventory,
            ValveCount = t.ValveCount,
            SectionCount = t.SectionCount,
            Stages = stages,
            OutputIron = t.OutputIron,
            UlTapPercent = recipe.UlTapPercent,
            NfbBeta = recipe.NfbBeta >= 0f ? recipe.NfbBeta : t.NfbBeta,
            Note = t.Note + " · schematic circuit class"
        };
    }

    /// <summary>
    /// Single-ended recipes carry no feedback (beta and comp amount 0) and a fixed 0.55 choke
    /// floor. Sag stays at 1, so the supply changes only through the choke floor. G2 stays
    /// untouched unless a triode-strap row passes a stopper or decoupling value.
    /// </summary>
    private static CircuitRecipe SeDht(float optZ, AmpStagePassive[] stages, string src,
        float g2Stop = 0f, float g2Uf = 0f, float g2Dyn = 0.9f) => new()
    {
        NfbBeta = 0f, NfbSeriesOhm = 0f, NfbCompPf = 0f,
        NfbMidPole = 0.14f, NfbSlowPole = 0.045f, NfbCompAmount = 0f,
        OptPrimaryZ = optZ, UlTapPercent = 0f,
        G2StopperKohm = g2Stop, G2DecoupleUF = g2Uf, G2Dynamics = g2Dyn,
        ChokeFloor = 0.55f, SagNudge = 1.0f,
        Stages = stages, Source = src, Note = "published SE circuit class"
    };

    /// <summary>
    /// Fixed British pole constants; the compensation amount is derived from the feedback capacitor
    /// and beta, not passed in.
    /// </summary>
    private static CircuitRecipe BritishUl(float beta, float nfbR, float nfbCpf, float optZ, float ul,
        float g2Stop, float g2Uf, float g2Dyn,
        AmpStagePassive[] stages,
        float choke, float sag, string src) => new()
    {
        NfbBeta = beta, NfbSeriesOhm = nfbR, NfbCompPf = nfbCpf,
        NfbMidPole = 0.18f, NfbSlowPole = 0.065f,
        NfbCompAmount = CompFromNfbC(nfbCpf, beta),
        OptPrimaryZ = optZ, UlTapPercent = ul,
        G2StopperKohm = g2Stop, G2DecoupleUF = g2Uf, G2Dynamics = g2Dyn,
        ChokeFloor = choke, SagNudge = sag,
        Stages = stages, Source = src, Note = "published British UL circuit class"
    };

    /// <summary>
    /// Same shape as BritishUl with slightly higher pole constants. Rows with ul 0 still go through
    /// here and end with a zero UL tap.
    /// </summary>
    private static CircuitRecipe AmericanUl(float beta, float nfbR, float nfbCpf, float optZ, float ul,
        float g2Stop, float g2Uf, float g2Dyn,
        AmpStagePassive[] stages,
        float choke, float sag, string src) => new()
    {
        NfbBeta = beta, NfbSeriesOhm = nfbR, NfbCompPf = nfbCpf,
        NfbMidPole = 0.20f, NfbSlowPole = 0.06f,
        NfbCompAmount = CompFromNfbC(nfbCpf, beta),
        OptPrimaryZ = optZ, UlTapPercent = ul,
        G2StopperKohm = g2Stop, G2DecoupleUF = g2Uf, G2Dynamics = g2Dyn,
        ChokeFloor = choke, SagNudge = sag,
        Stages = stages, Source = src, Note = "published American UL circuit class"
    };

    /// <summary>
    /// No screen grid and no UL tap. The fixed 1.02 sag nudge means any pack that has supply data
    /// always gets it rebuilt.
    /// </summary>
    private static CircuitRecipe DhtPp(float beta, float nfbR, float nfbCpf, float optZ,
        AmpStagePassive[] stages,
        float choke, string src) => new()
    {
        NfbBeta = beta, NfbSeriesOhm = nfbR, NfbCompPf = nfbCpf,
        NfbMidPole = 0.17f, NfbSlowPole = 0.055f,
        NfbCompAmount = CompFromNfbC(nfbCpf, beta),
        OptPrimaryZ = optZ, UlTapPercent = 0f,
        G2StopperKohm = 0f, G2DecoupleUF = 0f, G2Dynamics = 1f,
        ChokeFloor = choke, SagNudge = 1.02f,
        Stages = stages, Source = src, Note = "published DHT PP circuit class"
    };

    /// <summary>
    /// No transformer, choke or sag change, so Apply leaves iron and supply alone. Example:
    /// Au7Buffer's beta of 0.02 takes the fixed 0.04. Sn7Line's 0.05 beta with at least 10 pF gives
    /// about 0.143.
    /// </summary>
    private static CircuitRecipe Line(float beta, float nfbR, float nfbCpf,
        AmpStagePassive[] stages,
        string src) => new()
    {
        NfbBeta = beta, NfbSeriesOhm = nfbR, NfbCompPf = nfbCpf,
        NfbMidPole = 0.16f, NfbSlowPole = 0.05f,
        NfbCompAmount = beta > 0.03f ? CompFromNfbC(Math.Max(nfbCpf, 10f), beta) : 0.04f,
        OptPrimaryZ = 0f, UlTapPercent = 0f,
        G2StopperKohm = 0f, G2DecoupleUF = 0f, G2Dynamics = 1f,
        ChokeFloor = 0f, SagNudge = 1f,
        Stages = stages, Source = src, Note = "published line-stage circuit class"
    };

    /// <summary>
    /// Capacitance is normalized by 400 and beta by 0.35, each capped at 1.2, then weighted and
    /// clamped to 0.05–0.48. Example: 330 pF and beta 0.3 give c 0.825 and b ≈ 0.857, so 0.12 +
    /// 0.1815 + 0.1029 ≈ 0.404.
    /// </summary>
    private static float CompFromNfbC(float cPf, float beta)
    {
        float c = Math.Clamp(cPf / 400f, 0f, 1.2f);
        float b = Math.Clamp(beta / 0.35f, 0f, 1.2f);
        return Math.Clamp(0.12f + 0.22f * c + 0.12f * b, 0.05f, 0.48f);
    }

    private static AmpStagePassive St(int idx, float c, float r, float bypass) =>
        new() { StageIndex = idx, CoupleC = c, CoupleR = r, CathodeBypass = bypass };

    /// <summary>
    /// When pack is empty, pub is returned as is rather than copied. Duplicate indices within one
    /// list resolve to the later entry. The result is sorted by StageIndex, not by input order.
    /// </summary>
    private static AmpStagePassive[] MergeStages(AmpStagePassive[] pack, AmpStagePassive[] pub)
    {
        if (pub is null || pub.Length == 0)
            return pack ?? [];
        if (pack is null || pack.Length == 0)
            return pub;
        var d = new Dictionary<int, AmpStagePassive>();
        foreach (var s in pack) d[s.StageIndex] = s;
        foreach (var s in pub) d[s.StageIndex] = s;
        var keys = d.Keys.OrderBy(k => k).ToArray();
        var o = new AmpStagePassive[keys.Length];
        for (var i = 0; i < keys.Length; i++)
            o[i] = d[keys[i]];
        return o;
    }
}
