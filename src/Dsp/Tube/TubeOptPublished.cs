/*
 * Holds per-amp output-transformer constants, built through two factory helpers. SeIron pins
 * SeAmount to 1, while PpIron takes it as an argument. IronFor maps a normalized amp id to one of
 * these rows, or to null when the amp has none. Merge combines that row with a package-supplied
 * AmpIronData, taking every field from the row except SeAmount.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Hero output-transformer iron constants: SE cores with air-gap, softer shelf and more hysteresis;
/// PP DHTs with firmer low end and residual SE colour; big-core PP with wide flat bandwidth and
/// near-zero hysteresis; small compact cores with a softer, warmer top.
/// </summary>
public static class TubeOptPublished
{
    /// <summary>
    /// Heavier-iron constants for the hero amps; null for amps without a measured row.
    /// </summary>
    public static AmpIronData? IronFor(TubeAmpId amp)
    {
        // Each arm uses an empty property pattern with a guard, which matches exactly like a
        // constant pattern on that id. Ids with no arm return null. In the PpIron calls the
        // seventh argument is SeAmount, placed before Amount and Hysteresis, while SeIron calls
        // have one argument fewer.
        amp = TubeAmpCatalog.Normalize(amp);
        return amp switch
        {
            // SE iron: strong air-gap, weak shelf, higher hysteresis.
            { } a when a == TubeAmpId.We300bSe => SeIron(
                32f, 0.72f, 8800f, -0.68f, 0.118f, 48f, 0.82f, 0.32f,
                "Hero · SE 300B OPT · air-gap Lp high · soft shelf · core romance"),
            { } a when a == TubeAmpId.A3Se => SeIron(
                40f, 0.55f, 10500f, -0.42f, 0.09f, 56f, 0.64f, 0.2f,
                "Hero · SE 2A3 OPT · leaner air-gap · tighter BW · less hyst"),
            { } a when a == TubeAmpId.We300bPp => PpIron(
                30f, 0.48f, 10200f, -0.28f, 0.07f, 58f, 0.22f, 0.58f, 0.12f,
                "Hero · 300B PP OT · PP DHT · firmer LF · residual SE-ish iron colour"),
            { } a when a == TubeAmpId.A3Pp => PpIron(
                36f, 0.4f, 11200f, -0.2f, 0.055f, 62f, 0.18f, 0.5f, 0.085f,
                "Hero · 2A3 PP OT · leaner PP DHT · elegant iron"),
            { } a when a == TubeAmpId.We845Se => SeIron(
                28f, 0.78f, 8200f, -0.72f, 0.13f, 44f, 0.88f, 0.34f,
                "Hero · 845 HV OPT · highest Lp air-gap · grand SET · iron romance"),
            { } a when a == TubeAmpId.El34SeTriode => SeIron(
                36f, 0.62f, 9800f, -0.44f, 0.1f, 54f, 0.72f, 0.22f,
                "Hero · Mono EL34 SE triode OPT · SET-pentode air-gap"),
            { } a when a == TubeAmpId.Kt88SeTriode => SeIron(
                32f, 0.7f, 9000f, -0.56f, 0.118f, 48f, 0.8f, 0.26f,
                "Hero · Mono KT88 SE triode OPT · giant SET air-gap"),
            { } a when a == TubeAmpId.El34UlPp => PpIron(
                28f, 0.4f, 11800f, -0.26f, 0.046f, 64f, 0.12f, 0.56f, 0.062f,
                "Hero · ST-70/Williamson OT · UL~43% · warm residual iron"),
            { } a when a == TubeAmpId.Kt88UlPp => PpIron(
                20f, 0.26f, 14500f, -0.08f, 0.028f, 54f, 0.05f, 0.42f, 0.032f,
                "Hero · KT88 UL heavy PP · PAT-class · UL 40% · stiff iron"),
            { } a when a == TubeAmpId.ValveKingAi => PpIron(
                12f, 0.08f, 30000f, 0.04f, 0.010f, 30f, 0.04f, 0.18f, 0.008f,
                "Hero · Valve King AI dual-mono UC OT · silky air · zero hang · black iron"),
            { } a when a == TubeAmpId.Mc275 => PpIron(
                14f, 0.14f, 22000f, -0.02f, 0.016f, 38f, 0.08f, 0.28f, 0.016f,
                "Hero · MC275 UC OT · Stereophile BW~91kHz · bifilar high-k · near-zero hyst"),
            { } a when a == TubeAmpId.Mc1502 => PpIron(
                15f, 0.18f, 20000f, -0.03f, 0.020f, 36f, 0.09f, 0.32f, 0.020f,
                "Hero · MC1502 UC OT 150 W · large bifilar · wide BW"),
            { } a when a == TubeAmpId.Mc240 => PpIron(
                17f, 0.20f, 17500f, -0.04f, 0.024f, 42f, 0.11f, 0.36f, 0.028f,
                "Hero · MC240 UC 6L6 OT · bifilar · mild mid iron colour"),
            { } a when a == TubeAmpId.Mc75 => PpIron(
                14f, 0.14f, 21000f, -0.02f, 0.014f, 36f, 0.07f, 0.26f, 0.014f,
                "Hero · Mono MC75 UC OT · stiffest bifilar · high k"),
            { } a when a == TubeAmpId.ZionMb => PpIron(
                26f, 0.38f, 12000f, -0.18f, 0.044f, 62f, 0.15f, 0.56f, 0.060f,
                "Hero · Mono Citation-V UL OT · 6L6GC · soundstage iron"),
            { } a when a == TubeAmpId.Marantz9 => PpIron(
                20f, 0.26f, 14500f, -0.08f, 0.028f, 50f, 0.08f, 0.42f, 0.036f,
                "Hero · Mono Marantz 9 OT · EL34 UL · refined imaging iron"),
            { } a when a == TubeAmpId.ArcVtKt88 => PpIron(
                20f, 0.24f, 14500f, -0.06f, 0.026f, 52f, 0.05f, 0.40f, 0.028f,
                "Full · ARC VT KT88 · modern stiff CFB/PP iron"),
            { } a when a == TubeAmpId.Arc6550 => PpIron(
                20f, 0.24f, 14200f, -0.06f, 0.027f, 52f, 0.05f, 0.40f, 0.028f,
                "Full · 6550 UL · modern stiff beam iron"),
            { } a when a == TubeAmpId.Mullard520 => PpIron(
                28f, 0.42f, 11000f, -0.34f, 0.054f, 72f, 0.15f, 0.60f, 0.078f,
                "Hero · Mullard 5-20 British iron · EF86 front residual iron"),
            { } a when a == TubeAmpId.QuadII => PpIron(
                30f, 0.46f, 10600f, -0.38f, 0.058f, 76f, 0.17f, 0.64f, 0.086f,
                "Hero · Quad II KT66 · warm British iron · choke-PSU class"),
            { } a when a == TubeAmpId.Mc6L6 => PpIron(
                26f, 0.34f, 12000f, -0.16f, 0.040f, 60f, 0.12f, 0.52f, 0.055f,
                "Full · US 6L6GC UL OT · American mid iron"),
            { } a when a == TubeAmpId.El84Leak => PpIron(
                52f, 0.44f, 9800f, -0.46f, 0.065f, 78f, 0.18f, 0.60f, 0.085f,
                "Hero · Leak S20 compact OT · small core · soft top · warm hyst"),
            { } a when a == TubeAmpId.Fisher7591 => PpIron(
                48f, 0.38f, 10500f, -0.38f, 0.058f, 74f, 0.16f, 0.54f, 0.075f,
                "Compact UL OT class (Fisher · smaller core · demo-warmed)"),
            _ => null
        };
    }

    /// <summary>Use the measured hero constants, keeping the package's SE amount when it has one.</summary>
    public static AmpIronData Merge(AmpIronData? pack, TubeAmpId amp)
    {
        // There are three cases. With no measured row, the package value is returned, or
        // default(AmpIronData) with zeroed numbers and null Source if the package is also null.
        // With no package, the measured row is returned as is.
        var h = IronFor(amp);
        if (h is null) return pack ?? default;
        if (pack is null) return h.Value;
        var p = pack.Value;
        var hv = h.Value;
        // When both exist, only SeAmount can come from the package, and only when it exceeds 0.01.
        // For the 300B PP, a package SE amount of 0.3 is kept over the row's 0.22, while 0 falls
        // back to 0.22.
        return new AmpIronData
        {
            PrimaryLfHz = hv.PrimaryLfHz,
            PrimaryLfAmount = hv.PrimaryLfAmount,
            BandwidthHz = hv.BandwidthHz,
            HighShelfDb = hv.HighShelfDb,
            CoreSat = hv.CoreSat,
            CoreLfHz = hv.CoreLfHz,
            SeAmount = p.SeAmount > 0.01f ? p.SeAmount : hv.SeAmount,
            Amount = hv.Amount,
            Hysteresis = hv.Hysteresis,
            Source = hv.Source
        };
    }

    /// <summary>
    /// Builds a single-ended row with SeAmount fixed at 1. The other arguments map to the fields in
    /// the order they are listed.
    /// </summary>
    static AmpIronData SeIron(float lfHz, float lfAmt, float bw, float shelf, float sat, float coreLf,
        float amt, float hyst, string src) =>
        new()
        {
            PrimaryLfHz = lfHz,
            PrimaryLfAmount = lfAmt,
            BandwidthHz = bw,
            HighShelfDb = shelf,
            CoreSat = sat,
            CoreLfHz = coreLf,
            SeAmount = 1f,
            Amount = amt,
            Hysteresis = hyst,
            Source = src
        };

    /// <summary>
    /// Builds a push-pull row whose single-ended share is passed in explicitly as se. The other
    /// fields keep the same order as in SeIron.
    /// </summary>
    static AmpIronData PpIron(float lfHz, float lfAmt, float bw, float shelf, float sat, float coreLf,
        float se, float amt, float hyst, string src) =>
        new()
        {
            PrimaryLfHz = lfHz,
            PrimaryLfAmount = lfAmt,
            BandwidthHz = bw,
            HighShelfDb = shelf,
            CoreSat = sat,
            CoreLfHz = coreLf,
            SeAmount = se,
            Amount = amt,
            Hysteresis = hyst,
            Source = src
        };
}
