/*
 * Maps each amplifier identifier to one fixed row of tone offsets, output impedance, damping
 * factor, transient speed and recovery, plus a source label. For normalizes the id through the
 * catalog, picks a switch case, and builds the row through R, which clamps every numeric field
 * into its own range. AsLabBody and AsZoDf each call For and return part of that row, so they
 * share its clamping and its default case. No state is kept; every call builds the row again.
 */
using System;
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Published / industry analogue referents for ALL registry packages (Zo, DF, EQ, transient order).
/// Not music — tone, loudspeaker, and small-signal / output stage data.
/// </summary>
public static class TubePublishedLabData
{
    /// <summary>
    /// Immutable value type whose properties can be set only at creation; in this class every
    /// instance comes from R, which fills all ten.
    /// </summary>
    public readonly record struct Row
    {
        /// <summary>
        /// The five band fields are dB offsets stored after clamping: bass within ±1.8, low-mid
        /// within ±1.2, mid and presence within ±1, and treble from -1.8 up to only +1.2.
        /// </summary>
        public float BassDb { get; init; }
        public float LowMidDb { get; init; }
        public float MidDb { get; init; }
        public float PresenceDb { get; init; }
        public float TrebleDb { get; init; }
        /// <summary>
        /// Clamped to 0.12–5; the largest value in the table, 3.45, and the smallest, 0.28, both
        /// pass through unchanged.
        /// </summary>
        public float ZoOhms { get; init; }
        /// <summary>
        /// Clamped to 1.5–80; the table's values run from 2.3 to 28, so none is altered.
        /// </summary>
        public float DampingFactor { get; init; }
        /// <summary>
        /// Clamped to 0.10–0.98; the highest table value, 0.97, sits just under the ceiling.
        /// </summary>
        public float TransientSpeed01 { get; init; }
        /// <summary>
        /// Clamped to 0.05–0.95; in the table, slow rows carry high recovery, e.g. speed 0.20 with
        /// recovery 0.82.
        /// </summary>
        public float TransientRecovery { get; init; }
        /// <summary>
        /// Free text passed straight through; it is neither clamped nor read anywhere in this
        /// class.
        /// </summary>
        public string Sources { get; init; }
    }

    /// <summary>
    /// Any id that does not match a listed case after normalization, including an undefined enum
    /// value, gets the default row.
    /// </summary>
    public static Row For(TubeAmpId amp)
    {
        // The switch matches the value returned by TubeAmpCatalog.Normalize rather than the
        // caller's raw id, so which row comes back depends on how the catalog maps ids.
        amp = TubeAmpCatalog.Normalize(amp);
        switch (amp)
        {
            // ── GOD MODE · The Brain ───────────────────────────────────────
            case TubeAmpId.ValveKingAi:
                // Arguments run bass, low-mid, mid, presence, treble, Zo, DF, speed, recovery,
                // source; here mid 0.42 and presence 0.68 are within ±1 and are stored as given.
                return R(-0.1f, 0.1f, 0.42f, 0.68f, 0.02f, 0.38f, 22f, 0.97f, 0.04f,
                    "GOD MODE · Valve King AI · vocal presence · mid +0.42 · presence +0.68 · DF~22");

            // ── Sand · Silicon (Zo/FR-matched TX archetypes) ───────────────
            case TubeAmpId.Mc275:
                return R(-0.04f, 0.02f, 0.06f, 0.10f, 0.05f, 0.57f, 14f, 0.94f, 0.08f,
                    "Hero · MC275 Stereophile Zo~0.57Ω DF~14 · flat/lean LF · tight control · black");
            case TubeAmpId.Mc1502:
                return R(-0.02f, 0.02f, 0.05f, 0.07f, 0.03f, 0.50f, 16f, 0.92f, 0.09f,
                    "Hero · Mac UC 150 W · Zo~0.5Ω DF~16 · tight dry bass · flat control");
            case TubeAmpId.Mc240:
                return R(0.02f, 0.06f, 0.12f, 0.10f, 0.02f, 0.60f, 13.3f, 0.90f, 0.10f,
                    "Hero · MC240 UC 6L6 · flat LF + mid colour · DF~13 · tight");
            case TubeAmpId.Mc75:
                return R(-0.06f, 0f, 0.04f, 0.10f, 0.06f, 0.48f, 16.7f, 0.96f, 0.06f,
                    "Hero · Mono MC75 UC · stiffest pin-point · tightest LF · DF~17");
            case TubeAmpId.Kt88UlPp:
                return R(-0.02f, 0.03f, 0.06f, 0.12f, 0.00f, 0.70f, 11.4f, 0.80f, 0.16f,
                    "Hero · KT88 UL stiff · tight controlled LF · clean presence · DF~11");

            // ── SET tube ──────────────────────────────────────────────────
            case TubeAmpId.We300bSe:
                // The largest bass offset in the table, 1.05, lies inside the ±1.8 bass clamp and
                // is stored unchanged.
                return R(1.05f, 0.55f, 0.30f, -0.28f, -0.68f, 3.1f, 2.6f, 0.20f, 0.82f,
                    "Hero · SET 300B · Zo~3Ω DF~2.6 · lush LF · soft air · slow recovery");
            case TubeAmpId.A3Se:
                return R(0.42f, 0.26f, 0.18f, 0.06f, -0.22f, 2.35f, 3.4f, 0.38f, 0.50f,
                    "Hero · SET 2A3 · leaner Zo/FR · open upper mid · elegant · quicker recovery");
            case TubeAmpId.We845Se:
                // Its DF of 2.3 is the lowest in the table and stays above the 1.5 floor.
                return R(1.12f, 0.58f, 0.20f, -0.28f, -0.58f, 3.45f, 2.3f, 0.20f, 0.72f,
                    "Hero · 845 HV SET · highest Zo · grand LF · soft air · slow recovery");
            case TubeAmpId.El34SeTriode:
                return R(0.68f, 0.34f, 0.24f, 0.04f, -0.36f, 2.5f, 3.2f, 0.38f, 0.52f,
                    "Hero · Mono EL34 SE triode · SET Zo · multi-grid presence edge");
            case TubeAmpId.Kt88SeTriode:
                return R(0.80f, 0.42f, 0.18f, -0.08f, -0.46f, 2.7f, 3.0f, 0.32f, 0.58f,
                    "Hero · Mono KT88 SE triode · giant SET scale · soft top");

            // ── PP UL ≤30 DF ──────────────────────────────────────────────
            case TubeAmpId.We300bPp:
                return R(0.42f, 0.22f, 0.12f, -0.02f, -0.18f, 1.42f, 5.6f, 0.48f, 0.44f,
                    "Hero · 300B PP · even cancel · mid Zo · romantic vs UL · firmer LF than SE");
            case TubeAmpId.A3Pp:
                return R(0.28f, 0.14f, 0.12f, 0.02f, -0.12f, 1.35f, 5.9f, 0.52f, 0.40f,
                    "Hero · 2A3 PP · even cancel · leaner than 300B PP · elegant open mid");
            case TubeAmpId.El34UlPp:
                return R(0.48f, 0.30f, 0.14f, 0.12f, -0.22f, 0.95f, 8.4f, 0.55f, 0.40f,
                    "Hero · ST-70/Williamson EL34 UL · DF~8 · warm body · presence · coherent stage");
            case TubeAmpId.Mullard520:
                return R(0.40f, 0.36f, 0.24f, 0.10f, -0.26f, 0.90f, 8.9f, 0.54f, 0.40f,
                    "Hero · Mullard 5-20 · EF86 mid layer · British UL body · DF~9");
            case TubeAmpId.El84Leak:
                return R(0.50f, 0.32f, 0.18f, 0.16f, -0.40f, 1.25f, 6.4f, 0.48f, 0.48f,
                    "Hero · Leak S20 EL84 · Zo~1.25Ω · intimate mid · soft top · small iron");
            case TubeAmpId.QuadII:
                return R(0.54f, 0.38f, 0.18f, 0.04f, -0.28f, 1.08f, 7.4f, 0.50f, 0.44f,
                    "Hero · Quad II KT66 · warm LF · dimensional mid · DF~7");

            // ── ≤30 Cat B / electro-stat ─────────────────────────────────
            case TubeAmpId.Marantz9:
                return R(0.02f, 0.04f, 0.12f, 0.20f, -0.06f, 0.62f, 12.9f, 0.74f, 0.18f,
                    "Hero · Mono Marantz 9 · refined imaging · controlled LF · presence · DF~13");
            case TubeAmpId.ArcVtKt88:
                return R(-0.04f, 0.02f, 0.06f, 0.12f, 0.02f, 0.52f, 15.4f, 0.82f, 0.14f,
                    "Full · ARC VT KT88 · modern stiff · tight bass · focused presence");
            case TubeAmpId.Arc6550:
                // Differs from the ArcVtKt88 row only in mid (0.05 against 0.06), presence (0.11
                // against 0.12) and its source text.
                return R(-0.04f, 0.02f, 0.05f, 0.11f, 0.02f, 0.52f, 15.4f, 0.82f, 0.14f,
                    "Full · 6550 UL beam · modern stiff DF · tight control class");
            case TubeAmpId.Mc6L6:
                return R(0.26f, 0.16f, 0.12f, 0.06f, -0.10f, 0.88f, 9.1f, 0.66f, 0.30f,
                    "Full · 6L6GC UL classic · firm mid-bass · open American tone");
            case TubeAmpId.ZionMb:
                return R(0.30f, 0.20f, 0.14f, 0.06f, -0.12f, 0.76f, 10.5f, 0.66f, 0.28f,
                    "Hero · Mono Citation-V / Zion · firm soundstage FR · DF~10");
            case TubeAmpId.Fisher7591:
                return R(0.28f, 0.18f, 0.14f, 0.06f, -0.18f, 0.90f, 8.9f, 0.58f, 0.36f,
                    "Full · 7591 UL console · intimate mid · soft HF · compact iron");

            // ── Fast-line / modern ───────────────────────────────────────
            case TubeAmpId.Dj8Line:
                return R(0f, 0f, 0.02f, 0.04f, 0.04f, 0.30f, 26.5f, 0.92f, 0.08f,
                    "Hero · 6DJ8 line · flat fast · stiff Zo · high-gm modern class");
            case TubeAmpId.Au7Buffer:
                // Carries the highest DF, 28, and the lowest Zo, 0.28; both lie within R's ranges.
                return R(0.01f, 0f, 0f, 0.01f, 0.02f, 0.28f, 28f, 0.90f, 0.08f,
                    "Full · 12AU7 buffer · flattest · high headroom");
            case TubeAmpId.At7DriverLine:
                return R(0.08f, 0.05f, 0.05f, 0.04f, -0.05f, 0.38f, 21f, 0.74f, 0.20f,
                    "Full · 12AT7 driver · mild warm · driver class");

            // ── Cat B line colour (qualitative → small deltas) ───────────
            case TubeAmpId.Ax7Marantz7:
                return R(0.14f, 0.10f, 0.08f, 0.05f, -0.10f, 0.42f, 19f, 0.68f, 0.26f,
                    "Full · Marantz-7 AX7 cascade · high-μ warmth · classic line colour");
            case TubeAmpId.Sn7Line:
                return R(0.08f, 0.06f, 0.05f, 0.03f, -0.05f, 0.38f, 21f, 0.76f, 0.18f,
                    "Full · 6SN7 line · American dual-triode warmth");
            case TubeAmpId.Ef86Line:
                return R(0.10f, 0.14f, 0.14f, 0.00f, -0.14f, 0.46f, 17.4f, 0.68f, 0.28f,
                    "Hero · EF86 line · pentode mid layer · soft top · Mullard front class");
            case TubeAmpId.Sl7Line:
                // Same numbers as the Ax7Marantz7 row; only the source text differs, so the two
                // ids behave alike everywhere.
                return R(0.14f, 0.10f, 0.08f, 0.04f, -0.10f, 0.42f, 19f, 0.68f, 0.26f,
                    "Full · 6SL7 high-μ · cascade warmth (Marantz-adjacent)");
            case TubeAmpId.E5687Line:
                return R(0.01f, 0f, 0.01f, 0.02f, 0.02f, 0.30f, 26.7f, 0.88f, 0.09f,
                    "Full · 5687 high-gm dual · near-flat stiff");

            default:
                // Fallback row with Zo 1.0 and DF 8; the only case not reached through a matching
                // enum member.
                return R(0.15f, 0.08f, 0.05f, 0f, -0.08f, 1.0f, 8f, 0.60f, 0.30f,
                    "Generic power package · default lab-order");
        }
    }

    /// <summary>IxvoTo EQ body (direct dB, clamped).</summary>
    public static (float Bass, float Treble, float Speed01, float Recovery01) AsLabBody(TubeAmpId amp)
    {
        // Builds the full row and keeps only bass, treble, speed and recovery; the values are
        // already clamped by R, and low-mid, mid, presence, Zo, DF and source are dropped.
        var d = For(amp);
        return (d.BassDb, d.TrebleDb, d.TransientSpeed01, d.TransientRecovery);
    }

    public static (float ZoOhms, float Df) AsZoDf(TubeAmpId amp)
    {
        // Returns only the Zo and DF pair; the row is rebuilt on each call, so the result always
        // agrees with For for the same id.
        var d = For(amp);
        return (d.ZoOhms, d.DampingFactor);
    }

    /// <summary>
    /// Out-of-range input is saturated, not rejected: bass 2.5 would be stored as 1.8, and DF 0.9
    /// would become 1.5.
    /// </summary>
    static Row R(float bass, float lowMid, float mid, float pres, float treble,
        float zo, float df, float spd, float rec, string src) => new()
    {
        BassDb = Math.Clamp(bass, -1.8f, 1.8f),
        LowMidDb = Math.Clamp(lowMid, -1.2f, 1.2f),
        MidDb = Math.Clamp(mid, -1f, 1f),
        PresenceDb = Math.Clamp(pres, -1f, 1f),
        TrebleDb = Math.Clamp(treble, -1.8f, 1.2f),
        ZoOhms = Math.Clamp(zo, 0.12f, 5f),
        DampingFactor = Math.Clamp(df, 1.5f, 80f),
        TransientSpeed01 = Math.Clamp(spd, 0.10f, 0.98f),
        TransientRecovery = Math.Clamp(rec, 0.05f, 0.95f),
        Sources = src,
    };
}
