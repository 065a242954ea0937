/*
 * Groups amp identifiers into tuned packages: a fixed list of 21 ids, predicates that classify an
 * id as a mono-linked package or as a hero, a blend weight chosen from that classification, and a
 * short descriptive string per id. The predicates and ShortReason pass their argument through
 * TubeAmpCatalog.Normalize first, so an id that normalizes to a listed one gets that listed id's
 * answer.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Separate, highly-tuned electrical packages per amp (circuit + IR + class character).
/// </summary>
public static class TubeHeroPackages
{
    /// <summary>
    /// Every id in this list passes IsHero: the nine mono packages plus twelve more accepted there
    /// make up all 21 entries.
    /// </summary>
    static readonly TubeAmpId[] _all =
    [
        TubeAmpId.ValveKingAi,   // flagship: GOD MODE presence + lush silk blend
        TubeAmpId.We300bSe,
        TubeAmpId.A3Se,
        TubeAmpId.We845Se,
        TubeAmpId.Kt88SeTriode,
        TubeAmpId.El34SeTriode,
        TubeAmpId.Mc75,
        TubeAmpId.ZionMb,
        TubeAmpId.Marantz9,
        TubeAmpId.Mc275,
        TubeAmpId.Mc1502,
        TubeAmpId.Mc240,
        TubeAmpId.El34UlPp,
        TubeAmpId.El84Leak,
        TubeAmpId.Mullard520,
        TubeAmpId.QuadII,
        TubeAmpId.Kt88UlPp,
        TubeAmpId.We300bPp,
        TubeAmpId.A3Pp,
        TubeAmpId.Dj8Line,
        TubeAmpId.Ef86Line,
    ];

    /// <summary>
    /// A read-only span over the static array, so callers cannot replace entries.
    /// </summary>
    public static ReadOnlySpan<TubeAmpId> All => _all;

    /// <summary>SET + 845 + triode SE — mono stereo-linked packages.</summary>
    public static bool IsMonoPackage(TubeAmpId amp)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        return amp is
            TubeAmpId.We300bSe
            or TubeAmpId.A3Se
            or TubeAmpId.Kt88SeTriode
            or TubeAmpId.El34SeTriode
            or TubeAmpId.We845Se
            or TubeAmpId.Mc75
            or TubeAmpId.ZionMb
            or TubeAmpId.Marantz9
            or TubeAmpId.ValveKingAi;
    }

    /// <summary>Minimum physical heroes (SET + UL entries).</summary>
    public static bool IsHero(TubeAmpId amp)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        // Mono packages count as heroes, so every id accepted by IsMonoPackage returns true here
        // too.
        return IsMonoPackage(amp) || amp is
            TubeAmpId.El34UlPp or TubeAmpId.Kt88UlPp or TubeAmpId.Dj8Line or TubeAmpId.El84Leak or
            TubeAmpId.We300bPp or TubeAmpId.A3Pp or TubeAmpId.Mullard520 or TubeAmpId.QuadII or
            TubeAmpId.Ef86Line or TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240;
    }

    /// <summary>
    /// Check order sets the result: the flagship gets 0.88 before the hero test, and a line amp
    /// gets 0.70 only when it is not a hero, so Dj8Line and Ef86Line get 0.82. Every other id gets
    /// 0.76.
    /// </summary>
    public static float MeasurementBlendWeight(TubeAmpId amp)
    {
        if (TubeAmpCatalog.Normalize(amp) == TubeAmpId.ValveKingAi)
            return 0.88f;
        return IsHero(amp) ? 0.82f : TubeAmpCatalog.IsLineAmp(amp) ? 0.70f : 0.76f;
    }

    /// <summary>
    /// Any id without its own arm after normalization maps to an empty string.
    /// </summary>
    public static string ShortReason(TubeAmpId amp) =>
        TubeAmpCatalog.Normalize(amp) switch
        {
            TubeAmpId.ValveKingAi => "GOD MODE vocal presence · mid/presence polish · lush H2 silk · centre lock · dual-mono · DF~22",
            TubeAmpId.We300bSe => "Mono SET 300B · high Zo · lush H2/H4 · soft air · monoblock width · slow recovery",
            TubeAmpId.A3Se => "Mono SET 2A3 · leaner H2 than 300B · elegant mid air · quicker recovery",
            TubeAmpId.We845Se => "Mono 845 HV SET · highest Zo · grand H2/H4 · softest air · monoblock scale",
            TubeAmpId.Kt88SeTriode => "Mono KT88 SE triode · giant SET scale · multi-grid edge · air-gap iron",
            TubeAmpId.El34SeTriode => "Mono EL34 SE triode · SET-pentode mid · open H2 · leaner than KT88 SE",
            TubeAmpId.Mc75 => "Mono Mac UC KT88 · stiffest pin-point · black floor · monoblock lock",
            TubeAmpId.ZionMb => "Mono 6L6 UL · wide Citation-class stage · firm American punch · DF~10",
            TubeAmpId.Marantz9 => "Mono EL34 UL imaging · deep focus · refined residual · legendary centre",
            TubeAmpId.Mc275 => "Mac UC stereo · Stereophile Zo~0.57Ω DF~14 · flat FR · pin-point stage",
            TubeAmpId.Mc1502 => "Mac UC 150 W scale · same family as 275 · stiffer iron · black floor",
            TubeAmpId.Mc240 => "Mac UC 6L6 stereo · bifilar control + 6L6 mid colour · DF~13",
            TubeAmpId.El34UlPp => "ST-70/Williamson · UL+NFB odd-lean · DF~9 · warm body · coherent stage",
            TubeAmpId.El84Leak => "Leak S20 · EL84 UL compact · intimate mid · soft top · small iron",
            TubeAmpId.Mullard520 => "Mullard 5-20 · EF86 front + EL34 UL · British body · layered mid",
            TubeAmpId.QuadII => "Quad II KT66 UL · warm British LF · dimensional mid · DF~7",
            TubeAmpId.Kt88UlPp => "KT88 UL stiff · firm odd residual · DF~11 · tight controlled LF",
            TubeAmpId.We300bPp => "300B PP · even cancel · mid Zo · romantic vs UL · firmer bass than SE",
            TubeAmpId.A3Pp => "2A3 PP · even cancel · leaner than 300B PP · open elegant PP DHT",
            TubeAmpId.Dj8Line => "6DJ8/6922 high-gm line · fast flat · stiff Zo · near-wire residual",
            TubeAmpId.Ef86Line => "EF86 voltage-pentode line · defined mid layer · soft top · Mullard front",
            _ => "",
        };

    /// <summary>
    /// A fixed list of factor names separated by middle dots, in the same style as the ShortReason
    /// strings.
    /// </summary>
    public static string FactorManifest =>
        "residual Hn · THD-vs-power · Zo/DF · FR/tone · iron · PSU · NFB · transient · noise · dual-mono · soundstage · Stage · speaker-Z";
}
