/*
 * Reshapes a tube amp's passive component pack (output-transformer iron, power supply, inter-stage
 * coupling parts and a descriptive note) using a per-amp recipe of scale factors. Apply looks up
 * the recipe for the normalized amp id through RecipeFor and returns the input unchanged when
 * there is none. Otherwise each section is rebuilt only when both the pack carries that data and
 * the recipe carries a scale for it. Every scaled value is clamped into a fixed range, and each
 * recipe note is appended to the matching Source or Note text with " · ". Fields the recipes do
 * not touch are copied through to a new pack.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

public static class TubeCloneComponentData
{
    /// <summary>
    /// The pack is passed with `in`, a read-only reference, so nothing here writes back into the
    /// caller's value. Any changed section is built as a new object.
    /// </summary>
    public static TubeAmpPassivePack Apply(in TubeAmpPassivePack p)
    {
        // With no amp selected there is nothing to look up, so the original pack is returned as
        // is.
        if (p.AmpId == TubeAmpId.None) return p;
        // Only the recipe lookup uses the normalized id. The returned pack keeps the caller's
        // original AmpId.
        var amp = TubeAmpCatalog.Normalize(p.AmpId);
        var r = RecipeFor(amp);
        // Amp ids with no recipe fall to the `_` arm of RecipeFor and come back unchanged.
        if (r == null) return p;
        var c = r.Value;

        // Iron stays as given when the pack has none or the recipe has no IronScale. Coupling-only
        // recipes such as Sn7Line are the second case.
        var iron = p.Iron;
        // Most fields are multiplied by their factor and then clamped. For example, a PrimaryLfHz
        // of 40 with LfHz 0.95 gives 38, which is inside 18–120 and kept. HighShelfDb is the
        // exception: ShelfDeltaDb is added to it. SeAmount is copied without change.
        if (iron is { } i0 && c.IronScale is { } ironS)
        {
            iron = new AmpIronData
            {
                PrimaryLfHz = Math.Clamp(i0.PrimaryLfHz * ironS.LfHz, 18f, 120f),
                PrimaryLfAmount = Math.Clamp(i0.PrimaryLfAmount * ironS.LfAmt, 0.05f, 0.85f),
                BandwidthHz = Math.Clamp(i0.BandwidthHz * ironS.Bw, 6000f, 16000f),
                HighShelfDb = Math.Clamp(i0.HighShelfDb + ironS.ShelfDeltaDb, -1.2f, 0.2f),
                CoreSat = Math.Clamp(i0.CoreSat * ironS.Sat, 0.01f, 0.20f),
                CoreLfHz = Math.Clamp(i0.CoreLfHz * ironS.CoreLf, 30f, 100f),
                SeAmount = i0.SeAmount,
                Amount = Math.Clamp(i0.Amount * ironS.Amt, 0.04f, 0.95f),
                Hysteresis = Math.Clamp(i0.Hysteresis * ironS.Hyst, 0.02f, 0.4f),
                Source = i0.Source + " · " + c.IronNote,
            };
        }

        // The PSU is handled the same way as the iron. The McIntosh-group, Marantz9 and ArcVtKt88
        // recipes have no PsuScale, so their PSU data passes through untouched.
        var psu = p.Psu;
        // ChokeInput is raised to at least ChokeFloor rather than scaled, then capped at 0.85. For
        // example, 0.30 with a floor of 0.58 becomes 0.58, and 0.90 with any floor becomes 0.85.
        // PreAttackScale, PreReleaseScale and G2SagScale are copied unchanged.
        if (psu is { } u0 && c.PsuScale is { } psuS)
        {
            psu = new AmpPsuData
            {
                SagAmount = Math.Clamp(u0.SagAmount * psuS.Sag, 0.02f, 0.32f),
                PowerAttack = Math.Clamp(u0.PowerAttack * psuS.Atk, 0.003f, 0.020f),
                PowerRelease = Math.Clamp(u0.PowerRelease * psuS.Rel, 0.0004f, 0.0025f),
                PreAttackScale = u0.PreAttackScale,
                PreReleaseScale = u0.PreReleaseScale,
                PowerRailWeight = Math.Clamp(u0.PowerRailWeight * psuS.RailW, 0.2f, 0.92f),
                G2SagScale = u0.G2SagScale,
                ChokeInput = Math.Clamp(Math.Max(u0.ChokeInput, psuS.ChokeFloor), 0f, 0.85f),
                Source = u0.Source + " · " + c.PsuNote,
            };
        }

        // Coupling scales are applied only when the recipe sets StageNote, not merely
        // CoupleCScale. A recipe such as We845Se has a 1.05 coupling scale but no StageNote, so
        // its stages are left as they are.
        var stages = p.Stages;
        if (stages is { Length: > 0 } && c.StageNote != null)
        {
            // The writes below go into this clone, so the caller's Stages array keeps its original
            // elements.
            var copy = (AmpStagePassive[])stages.Clone();
            // Each element is replaced by a freshly built stage, keeping StageIndex and
            // CathodeBypass as they were.
            for (var si = 0; si < copy.Length; si++)
            {
                var s = copy[si];
                // Only a positive CoupleC or CoupleR is scaled. A zero stays zero instead of being
                // clamped up to the 22 nF or 47 kΩ minimum. For example, 1e-7 F × 1.10 gives
                // 1.1e-7 F, inside 2.2e-8–4.7e-7. And 100e3 Ω × 1.15 gives 115e3 Ω, inside
                // 47e3–470e3.
                copy[si] = new AmpStagePassive
                {
                    StageIndex = s.StageIndex,
                    CoupleC = s.CoupleC > 0 ? Math.Clamp(s.CoupleC * c.CoupleCScale, 2.2e-8f, 4.7e-7f) : s.CoupleC,
                    CoupleR = s.CoupleR > 0 ? Math.Clamp(s.CoupleR * c.CoupleRScale, 47e3f, 470e3f) : s.CoupleR,
                    CathodeBypass = s.CathodeBypass,
                };
            }
            // The scaled copy takes the place of the input array in the result.
            stages = copy;
        }

        // An empty or null pack note is replaced by the recipe's PackNote. A non-empty one has it
        // appended after " · ". When the recipe has no PackNote, the note is kept.
        var note = p.Note;
        if (!string.IsNullOrEmpty(c.PackNote))
            note = string.IsNullOrEmpty(note) ? c.PackNote! : note + " · " + c.PackNote;

        // Nfb, G2, Speaker, NfbBeta and SpeakerLoad are not covered by any recipe and are copied
        // directly.
        return new TubeAmpPassivePack
        {
            AmpId = p.AmpId,
            Iron = iron,
            Psu = psu,
            Nfb = p.Nfb,
            G2 = p.G2,
            Speaker = p.Speaker,
            NfbBeta = p.NfbBeta,
            SpeakerLoad = p.SpeakerLoad,
            Stages = stages,
            Note = note,
        };
    }

    /// <summary>
    /// Maps a normalized amp id to its recipe, or to null for any id not listed. Several ids share
    /// one arm and so get identical adjustments. Every recipe sets both coupling scales, and every
    /// recipe with an IronScale or PsuScale also sets the matching note that Apply appends to
    /// Source. Factors near 1 make small changes, and a factor of exactly 1 changes the value only
    /// if the clamp moves it.
    /// </summary>
    private static Recipe? RecipeFor(TubeAmpId amp) => amp switch
    {
        TubeAmpId.We300bSe => new Recipe
        {
            IronScale = new IronScale { LfHz = 0.95f, LfAmt = 1.04f, Bw = 1.08f, ShelfDeltaDb = 0.06f, Sat = 1.06f, CoreLf = 0.96f, Amt = 1.03f, Hyst = 1.08f },
            PsuScale = new PsuScale { Sag = 1.08f, Atk = 0.92f, Rel = 0.90f, RailW = 1.04f, ChokeFloor = 0.58f },
            CoupleCScale = 1.10f, CoupleRScale = 1.15f,
            IronNote = "CN SE 3.5k OPT class (LM EI wide-BW · Tango 3.5S-order)",
            PsuNote = "CN 5U4G dual-rect SE class (LM-210IA complement)",
            StageNote = "high-μ cascade front (12AX7→310A / 6J8P class)",
            PackNote = "CN clone ecosystem: SE 300B · 5U4G · 3.5k iron · open-loop",
        },
        TubeAmpId.A3Se => new Recipe
        {
            IronScale = new IronScale { LfHz = 0.96f, LfAmt = 1.03f, Bw = 1.06f, ShelfDeltaDb = 0.04f, Sat = 1.04f, CoreLf = 0.97f, Amt = 1.02f, Hyst = 1.06f },
            PsuScale = new PsuScale { Sag = 1.06f, Atk = 0.94f, Rel = 0.92f, RailW = 1.03f, ChokeFloor = 0.55f },
            CoupleCScale = 1.08f, CoupleRScale = 1.10f,
            IronNote = "CN SE 2A3/300B kit OPT class (2.5–3.5k air-gap)",
            PsuNote = "CN valve soft SE rect class (5U4G/5Z3P kit)",
            StageNote = "CN DIY driver cascade",
            PackNote = "CN kit ecosystem: SE DHT · soft rect · air-gap iron",
        },
        TubeAmpId.We845Se => new Recipe
        {
            IronScale = new IronScale { LfHz = 0.92f, LfAmt = 1.06f, Bw = 1.05f, ShelfDeltaDb = 0.02f, Sat = 1.05f, CoreLf = 0.94f, Amt = 1.04f, Hyst = 1.07f },
            PsuScale = new PsuScale { Sag = 1.05f, Atk = 0.93f, Rel = 0.91f, RailW = 1.05f, ChokeFloor = 0.60f },
            CoupleCScale = 1.05f, CoupleRScale = 1.08f,
            IronNote = "CN big-SE OPT class (LM-508 / 845-order EI)",
            PsuNote = "CN HV SE valve rect class",
            PackNote = "CN production big-SET iron/PSU class",
        },
        TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode => new Recipe
        {
            IronScale = new IronScale { LfHz = 0.97f, LfAmt = 1.03f, Bw = 1.05f, ShelfDeltaDb = 0.04f, Sat = 1.05f, CoreLf = 0.97f, Amt = 1.02f, Hyst = 1.07f },
            PsuScale = new PsuScale { Sag = 1.05f, Atk = 0.95f, Rel = 0.93f, RailW = 1.02f, ChokeFloor = 0.52f },
            CoupleCScale = 1.05f, CoupleRScale = 1.08f,
            IronNote = "CN SE multi-grid kit OPT class (air-gap EI)",
            PsuNote = "CN SE soft rect kit class",
            PackNote = "CN SE kit: multi-grid triode-strap iron",
        },
        TubeAmpId.Kt88UlPp => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.06f, LfAmt = 1.08f, Bw = 0.96f, ShelfDeltaDb = -0.04f, Sat = 1.08f, CoreLf = 1.04f, Amt = 1.05f, Hyst = 1.12f },
            PsuScale = new PsuScale { Sag = 1.04f, Atk = 0.97f, Rel = 0.96f, RailW = 1.02f, ChokeFloor = 0.22f },
            CoupleCScale = 1.05f, CoupleRScale = 1.05f,
            IronNote = "CN KT88 PP 5k a-a OPT class (kit BOM · LM EI wide-BW)",
            PsuNote = "CN KT88 PP PSU class (toroid/choke hybrid · LM-88 order)",
            StageNote = "CN front 12AU7/AT7 or 6CL8A+12BH7 class",
            PackNote = "CN clone/kit: KT88 UL · 5k iron · moderate NFB",
        },
        TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75 => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.01f, LfAmt = 1.02f, Bw = 0.995f, ShelfDeltaDb = 0f, Sat = 1.02f, CoreLf = 1f, Amt = 1.01f, Hyst = 1.03f },
            CoupleCScale = 1f, CoupleRScale = 1f,
            IronNote = "CN production PP iron whisper (UC character retained)",
            PackNote = "Mac UC class · CN iron tint minimal",
        },
        TubeAmpId.ZionMb => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.04f, LfAmt = 1.06f, Bw = 0.97f, ShelfDeltaDb = -0.04f, Sat = 1.06f, CoreLf = 1.03f, Amt = 1.04f, Hyst = 1.10f },
            PsuScale = new PsuScale { Sag = 1.03f, Atk = 0.97f, Rel = 0.96f, RailW = 1.02f, ChokeFloor = 0.16f },
            CoupleCScale = 1.04f, CoupleRScale = 1.04f,
            IronNote = "Citation/Zion monoblock · 6P3P kit OPT 5k a-a EI class",
            PsuNote = "CN 6P3P monoblock PSU (choke hybrid)",
            StageNote = "CN 6N9P/6N8P front common on Citation clones",
            PackNote = "Citation-V monoblock class · 6L6 UL · 5k iron",
        },
        TubeAmpId.Marantz9 => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.02f, LfAmt = 1.03f, Bw = 0.99f, ShelfDeltaDb = -0.02f, Sat = 1.03f, CoreLf = 1.01f, Amt = 1.02f, Hyst = 1.05f },
            CoupleCScale = 1.02f, CoupleRScale = 1.02f,
            IronNote = "CN EL34 UL production iron tint (Model 9 character retained)",
            PackNote = "Marantz 9 class · refined EL34 UL · light CN iron tint",
        },
        TubeAmpId.ArcVtKt88 => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.02f, LfAmt = 1.03f, Bw = 0.99f, ShelfDeltaDb = -0.02f, Sat = 1.03f, CoreLf = 1.01f, Amt = 1.02f, Hyst = 1.05f },
            CoupleCScale = 1f, CoupleRScale = 1f,
            IronNote = "CN production PP iron tint (still stiff class)",
            PackNote = "CN production iron tint on stiff KT88 UL",
        },
        TubeAmpId.Arc6550 => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.04f, LfAmt = 1.05f, Bw = 0.97f, ShelfDeltaDb = -0.03f, Sat = 1.05f, CoreLf = 1.02f, Amt = 1.03f, Hyst = 1.08f },
            PsuScale = new PsuScale { Sag = 1.03f, Atk = 0.98f, Rel = 0.98f, RailW = 1.01f, ChokeFloor = 0.12f },
            CoupleCScale = 1.03f, CoupleRScale = 1.03f,
            IronNote = "CN US-bottle PP kit iron class (5k-ish a-a)",
            PsuNote = "CN classic PP moderate PSU",
            PackNote = "CN kit US multi-grid PP iron class",
        },
        TubeAmpId.Mc6L6 => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.06f, LfAmt = 1.08f, Bw = 0.95f, ShelfDeltaDb = -0.05f, Sat = 1.08f, CoreLf = 1.04f, Amt = 1.05f, Hyst = 1.14f },
            PsuScale = new PsuScale { Sag = 1.05f, Atk = 0.96f, Rel = 0.95f, RailW = 1.03f, ChokeFloor = 0.18f },
            CoupleCScale = 1.06f, CoupleRScale = 1.06f,
            IronNote = "Shuguang 6P3P/6L6 kit OPT 5k a-a EI class",
            PsuNote = "CN 6P3P kit PSU (choke hybrid)",
            StageNote = "CN 6N8P/6N9P front common",
            PackNote = "CN 6P3P kit: 6L6GC · 5k iron · moderate NFB",
        },
        TubeAmpId.Sn7Line => new Recipe
        {
            CoupleCScale = 1.08f, CoupleRScale = 1.10f,
            StageNote = "Shuguang 6N8P couple class",
            PackNote = "CN 6N8P/6SN7 line couple scale",
        },
        TubeAmpId.Sl7Line => new Recipe
        {
            CoupleCScale = 1.10f, CoupleRScale = 1.12f,
            StageNote = "Shuguang 6N9P high-μ couple class",
            PackNote = "CN 6N9P/6SL7 line couple scale",
        },
        TubeAmpId.Ax7Marantz7 => new Recipe
        {
            CoupleCScale = 1.08f, CoupleRScale = 1.12f,
            StageNote = "Psvane/Shuguang 12AX7 cascade couple",
            PackNote = "CN 12AX7 cascade couple (LM-210 front class)",
        },
        TubeAmpId.At7DriverLine => new Recipe
        {
            CoupleCScale = 1.06f, CoupleRScale = 1.08f,
            StageNote = "CN 12AT7 driver couple class",
            PackNote = "CN 12AT7 driver couple scale",
        },
        TubeAmpId.El34UlPp or TubeAmpId.Mullard520 or TubeAmpId.QuadII => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.03f, LfAmt = 1.04f, Bw = 0.98f, ShelfDeltaDb = -0.03f, Sat = 1.04f, CoreLf = 1.02f, Amt = 1.03f, Hyst = 1.08f },
            PsuScale = new PsuScale { Sag = 1.03f, Atk = 0.98f, Rel = 0.97f, RailW = 1.01f, ChokeFloor = 0.34f },
            CoupleCScale = 1.04f, CoupleRScale = 1.04f,
            IronNote = "CN British-UL clone iron class (EI · warmer hyst)",
            PsuNote = "CN British-UL clone PSU (choke + valve-ish)",
            PackNote = "CN ST-70/Mullard-clone iron/PSU class",
        },
        TubeAmpId.El84Leak or TubeAmpId.Fisher7591 => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.04f, LfAmt = 1.05f, Bw = 0.97f, ShelfDeltaDb = -0.04f, Sat = 1.06f, CoreLf = 1.03f, Amt = 1.04f, Hyst = 1.10f },
            PsuScale = new PsuScale { Sag = 1.04f, Atk = 0.97f, Rel = 0.96f, RailW = 1.02f, ChokeFloor = 0.18f },
            CoupleCScale = 1.03f, CoupleRScale = 1.03f,
            IronNote = "CN compact UL kit iron class",
            PsuNote = "CN compact UL kit PSU",
            PackNote = "CN compact UL kit iron class",
        },
        TubeAmpId.We300bPp or TubeAmpId.A3Pp => new Recipe
        {
            IronScale = new IronScale { LfHz = 1.02f, LfAmt = 1.04f, Bw = 1.02f, ShelfDeltaDb = 0.02f, Sat = 1.04f, CoreLf = 0.99f, Amt = 1.03f, Hyst = 1.06f },
            PsuScale = new PsuScale { Sag = 1.05f, Atk = 0.95f, Rel = 0.94f, RailW = 1.03f, ChokeFloor = 0.38f },
            CoupleCScale = 1.06f, CoupleRScale = 1.08f,
            IronNote = "CN 300B PP 3.3k a-a OPT class (kit)",
            PsuNote = "CN DHT PP valve/choke class",
            StageNote = "CN 300B PP driver cascade",
            PackNote = "CN 300B PP kit: 3.3k iron · light NFB",
        },
        _ => null,
    };

    /// <summary>
    /// Holds the per-recipe factors for the iron section. All of them are multipliers except
    /// ShelfDeltaDb.
    /// </summary>
    private readonly struct IronScale
    {
        public float LfHz { get; init; }
        public float LfAmt { get; init; }
        public float Bw { get; init; }
        /// <summary>
        /// Added in decibels to HighShelfDb, not multiplied. A negative value lowers the shelf, and
        /// the result is clamped to −1.2…0.2 dB.
        /// </summary>
        public float ShelfDeltaDb { get; init; }
        public float Sat { get; init; }
        public float CoreLf { get; init; }
        public float Amt { get; init; }
        public float Hyst { get; init; }
    }

    /// <summary>
    /// Holds the per-recipe factors for the PSU section. Sag, Atk, Rel and RailW multiply their
    /// matching fields.
    /// </summary>
    private readonly struct PsuScale
    {
        public float Sag { get; init; }
        public float Atk { get; init; }
        public float Rel { get; init; }
        public float RailW { get; init; }
        /// <summary>
        /// Acts as a lower bound on ChokeInput through Math.Max, not as a multiplier.
        /// </summary>
        public float ChokeFloor { get; init; }
    }

    /// <summary>
    /// A recipe is a set of optional parts. A null IronScale or PsuScale leaves that section alone
    /// in Apply, and a null note appends nothing to Note.
    /// </summary>
    private readonly struct Recipe
    {
        /// <summary>
        /// When this is set, Apply rebuilds the pack's iron, but only if the pack has iron data.
        /// </summary>
        public IronScale? IronScale { get; init; }
        public PsuScale? PsuScale { get; init; }
        /// <summary>
        /// Unset, these would default to 0. They are read only when StageNote is non-null, and only
        /// for positive coupling values.
        /// </summary>
        public float CoupleCScale { get; init; }
        public float CoupleRScale { get; init; }
        public string? IronNote { get; init; }
        public string? PsuNote { get; init; }
        /// <summary>
        /// This text is never appended to any output. Its only role in Apply is to decide whether
        /// stage coupling is rescaled.
        /// </summary>
        public string? StageNote { get; init; }
        /// <summary>
        /// Goes into the pack-level Note, not into any section's Source.
        /// </summary>
        public string? PackNote { get; init; }
    }
}
