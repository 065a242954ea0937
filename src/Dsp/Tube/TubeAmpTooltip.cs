/*
 * Builds the hover text for valve amp presets and single bottles. ForAmp normalises an amp id and
 * either falls back to the amp-off text or hands the catalogue profile to Format. Format turns the
 * profile's numeric and mode fields into short labels and assembles them with a sonic blurb into
 * FUNCTION, SONIC and TOPOLOGY sections. ForBottle defers to Format whenever the active amp
 * resolves to a profile, and otherwise describes the bare bottle. The only shared state is the
 * compiled maker regex that StripMakers uses to scrub free-text character descriptions.
 */
namespace IxvoTo.Core.Dsp.Tube;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Detailed hover text for valve amp circuit topologies. No affiliation — descriptive, manufacturer-neutral.
/// </summary>
public static class TubeAmpTooltip
{
    /// <summary>
    /// Compiled once and shared by every StripMakers call. It matches whole words and ignores case,
    /// so pattern entries such as MC\d+, ST-?70 and VT[- ]?\d+ also remove forms like "mc275",
    /// "ST70" or "VT-100", not just capitalised names.
    /// </summary>
    private static readonly Regex MakerRx = new(
        @"\b(McIntosh|Marantz|Dynaco|Leak|Mullard|Quad|Western\s+Electric|Audio\s+Research|Conrad[- ]?Johnson|Fisher|Scott|Citation|Williamson|Zion|Topping|RME|Holo|WE\b|ARC\b|CJ\b|RCA\b|PAS\b|ST-?70|MC\d+|VT[- ]?\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Period reference blurb — not a clone claim, not an exact nominals identity.</summary>
    public static string SoundsCloseTo(TubeAmpId id) => TubeAmpCatalog.Normalize(id) switch
    {
        TubeAmpId.We300bSe or TubeAmpId.We300bPp or TubeAmpId.We845Se => "Western Electric",
        TubeAmpId.A3Se or TubeAmpId.A3Pp => "RCA",
        TubeAmpId.El34UlPp => "Dynaco",
        TubeAmpId.Mullard520 => "Mullard",
        TubeAmpId.El84Leak => "Leak",
        TubeAmpId.QuadII => "Quad",
        TubeAmpId.Kt88UlPp or TubeAmpId.Kt88SeTriode => "classic American UL",
        TubeAmpId.Dj8Line or TubeAmpId.ArcVtKt88 or TubeAmpId.Arc6550 => "Audio Research",
        TubeAmpId.ValveKingAi => "JalsafenLink Valve King",
        TubeAmpId.Mc6L6 or TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75 => "McIntosh",
        TubeAmpId.Ax7Marantz7 or TubeAmpId.Marantz9 => "Marantz",
        TubeAmpId.Fisher7591 => "Fisher",
        TubeAmpId.Au7Buffer => "RCA",
        TubeAmpId.At7DriverLine => "Williamson-era British",
        TubeAmpId.Sn7Line or TubeAmpId.Sl7Line => "classic American line",
        TubeAmpId.Ef86Line => "Mullard",
        TubeAmpId.E5687Line => "classic high-current line",
        TubeAmpId.El34SeTriode => "classic SET-pentode",
        TubeAmpId.ZionMb => "Citation-class American",
        _ => "this topology class",
    };

    /// <summary>
    /// Returned both for an explicit None and for an id with no catalogue profile. It keeps the
    /// same three section headings as Format but has no "Sounds close to" line.
    /// </summary>
    public static string ForAmpOff() =>
        "FUNCTION\n" +
        "Turns amp packages off. The selected valve runs alone with bottle defaults.\n\n" +
        "SONIC\n" +
        "Colour follows only the bottle (plate curves, bias, mild residual). No multi-stage " +
        "chassis package, OPT reflection, or published amp residual table.\n\n" +
        "TOPOLOGY\n" +
        "Single bottle path · free bias/UL/NFB knobs · no fixed power-chassis map.";

    public static string ForAmp(TubeAmpId id)
    {
        // Normalising first means the None check and the catalogue lookup both see the mapped id.
        id = TubeAmpCatalog.Normalize(id);
        if (id == TubeAmpId.None) return ForAmpOff();
        TubeAmpProfile? pr = TubeAmpCatalog.Get(id);
        // A missing profile gives the amp-off text instead of an exception.
        if (pr is not { } p) return ForAmpOff();
        return Format(p);
    }

    /// <summary>
    /// Each label is derived independently from the profile. The reference-pre flag takes
    /// precedence over push-pull versus single-ended wherever both apply.
    /// </summary>
    public static string Format(in TubeAmpProfile p)
    {
        // The topology may be null. In that case the stage summary at the end is skipped and the
        // valve list comes from the profile.
        TubeCircuitTopology? top = TubeCircuitCatalog.ForAmp(p.Id);
        string valves = top?.ValveInventory ?? p.ValveInventory;
        // The ?? above only replaces a null topology list. An empty or whitespace list, from
        // either source, skips straight to the bottle's short name here.
        if (string.IsNullOrWhiteSpace(valves))
        {
            TubeModelProfile bottle = TubeModelProfile.Get(p.Bottle);
            valves = bottle.ShortName;
        }

        // These are ordered thresholds on NfbScale. For example, 0.02 gives open-loop, 0.3 gives
        // light, 0.4 and 0.74 give moderate, and 0.75 or more gives full.
        string nfb = p.NfbScale <= 0.02f
            ? "open-loop (no global NFB)"
            : p.NfbScale < 0.4f
                ? "light global NFB"
                : p.NfbScale < 0.75f
                    ? "moderate global NFB"
                    : "full design global NFB";

        // Reference-pre wins first, then push-pull picks by UL mode. Single-ended is labelled
        // triode/DHT when the valve is triode-strapped or the bottle is B300, A3 or B845. The tap
        // format "0.#" renders 43 as "~43%" and 42.5 as "~42.5%".
        string drive = p.UseReferencePre
            ? "line / pre stage (no speaker OPT load)"
            : TubeAmpCatalog.IsPushPullPower(p.Id)
                ? p.UlMode == TubeUlMode.TriodeStrap ? "push-pull triode strap"
                    : p.UlMode == TubeUlMode.Pentode ? "push-pull pentode/beam"
                    : $"push-pull ultralinear (~{p.UlTapPercent:0.#}% tap)"
                : p.UlMode == TubeUlMode.TriodeStrap || p.Bottle is TubeModelId.B300 or TubeModelId.A3
                    or TubeModelId.B845
                    ? "single-ended triode / DHT power"
                    : "single-ended power";

        // Only the Cathode and Transformer values are named. Every other bias or interstage mode
        // reads as fixed bias or RC.
        string bias = p.Bias == TubeBiasMode.Cathode ? "cathode bias" : "fixed bias";
        string stages = p.Interstage == TubeInterstageMode.Transformer ? "transformer interstage" : "RC interstage";
        string psu = p.UseReferencePre ? "stiff line PSU class"
            : TubeAmpCatalog.IsPushPullPower(p.Id) ? "stiff PP rectifier / reservoir class"
            : "soft valve-rectified SE PSU sag class";
        // The OPT label also honours ValveOnly, which the PSU label above ignores. A valve-only
        // push-pull profile therefore still reports a push-pull PSU but no output transformer.
        string opt = p.UseReferencePre || p.ValveOnly ? "no power OPT (line / valve-only path)"
            : TubeAmpCatalog.IsPushPullPower(p.Id) ? "PP output transformer (air-gap free class iron)"
            : "SE air-gap output transformer";

        string sonic = SonicBlurb(p.Id, p.Character);

        // 512 is only the starting capacity; the builder grows if the text is longer.
        var sb = new StringBuilder(512);
        sb.Append("Sounds close to a ").Append(SoundsCloseTo(p.Id));
        sb.Append(" (topology class — not a product clone; not affiliated)\n\n");
        sb.Append("FUNCTION\n");
        sb.Append("Loads this full amp topology package: bottle, drive reference, bias, NFB, ");
        sb.Append("coupling, and residual targets as one preset.\n\n");
        sb.Append("SONIC\n");
        sb.Append(sonic).Append("\n\n");
        sb.Append("TOPOLOGY\n");
        sb.Append("Valves: ").Append(valves).Append('\n');
        sb.Append("Architecture: ").Append(drive).Append(" · ").Append(bias).Append(" · ").Append(stages).Append('\n');
        sb.Append("OPT: ").Append(opt).Append('\n');
        sb.Append("PSU: ").Append(psu).Append('\n');
        sb.Append("Feedback: ").Append(nfb);
        // The REF PRE marker extends the Feedback line rather than starting a new one.
        if (p.UseReferencePre)
            sb.Append(" · REF PRE schematic OP");
        if (top is { } t)
            sb.Append("\nStages: ").Append(t.Stages.Length).Append(" · bottles in path: ").Append(t.ValveCount);

        return sb.ToString();
    }

    /// <summary>Single-bottle tooltip when no amp is active.</summary>
    public static string ForBottle(TubeModelId model, TubeAmpId activeAmp)
    {
        // The bottle is normalised before lookup, but activeAmp is passed to the catalogue as
        // given.
        model = TubeModelProfile.Normalize(model);
        TubeModelProfile bottle = TubeModelProfile.Get(model);
        // Any active amp with a profile makes this return exactly the ForAmp-style text, so the
        // bottle model is not described at all.
        if (activeAmp != TubeAmpId.None)
        {
            TubeAmpProfile? ap = TubeAmpCatalog.Get(activeAmp);
            if (ap is { } amp)
                return Format(amp);
        }

        var sb = new StringBuilder(400);
        sb.Append("FUNCTION\n");
        sb.Append("Selects the ").Append(bottle.ShortName).Append(" bottle model for the valve colour engine.\n\n");
        sb.Append("SONIC\n");
        // Bottle character text goes through StripMakers so maker names in it do not reach the
        // tooltip.
        sb.Append(StripMakers(bottle.Character)).Append("\n\n");
        sb.Append("TOPOLOGY\n");
        // Mu uses "0.#", so 100 shows as "100" and 2.54 as "2.5".
        sb.Append("Single bottle · μ ≈ ").Append(bottle.Mu.ToString("0.#"));
        sb.Append(" · free package (no fixed chassis map until an amp is chosen)");
        return sb.ToString();
    }

    /// <summary>
    /// Known ids get fixed hand-written text, and several related ids share one entry. Any other id
    /// falls back to the profile's own character string with maker names removed.
    /// </summary>
    private static string SonicBlurb(TubeAmpId id, string character) => id switch
    {
        TubeAmpId.We300bSe =>
            "Liquid midrange, lush even-order warmth, soft edges, deep soundstage. Open-loop SET romance — music blooms rather than tightens.",
        TubeAmpId.We300bPp =>
            "300B tone with push-pull even-cancel: cleaner bass grip than SE, still warm mids, wider power before grit.",
        TubeAmpId.A3Se =>
            "Elegant early-hi-fi SET: sweet H2, open top, intimate midrange, gentle compression on peaks.",
        TubeAmpId.A3Pp =>
            "2A3 colour with PP iron: warmer than modern stiff amps, firmer bass than pure SE.",
        TubeAmpId.El34UlPp =>
            "Warm British UL body, soft treble, cohesive centre. Classic midrange glow under drive; clips more gracefully than stiff modern beam-power amps.",
        TubeAmpId.Mullard520 =>
            "EF86 front sparkle into EL34 UL power — lively presence, rich lower mids, textbook British multi-stage colour.",
        TubeAmpId.El84Leak =>
            "Compact UL charm: quick, slightly forward mids, polite bass, easy listening density.",
        TubeAmpId.QuadII =>
            "KT66 UL calm: smooth, authoritative, unhurried dynamics, soft-edged treble.",
        TubeAmpId.Kt88UlPp =>
            "Powerful, controlled UL with weighty bass and clean headroom; less romance than SE, more authority and damping.",
        TubeAmpId.Kt88SeTriode =>
            "Giant SET-like KT88 triode strap: big scale, rich even-order, softer damping than UL PP.",
        TubeAmpId.El34SeTriode =>
            "SE-pentode-in-triode glow: mid-forward warmth, slower bass than UL PP, intimate stage.",
        TubeAmpId.Mc6L6 or TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75 =>
            "Very low residual, tight bass, pin-point centre, wide clean power. " +
            "Unity-coupled / bifilar-class damping — controlled rather than lush.",
        TubeAmpId.ArcVtKt88 or TubeAmpId.Arc6550 =>
            "Modern stiff US power: fast, dry-clean, extended top, strong grip. Low romance, high resolution.",
        TubeAmpId.Dj8Line =>
            "Fast, linear, low-noise line colour — refined even glow, little bloom, high clarity.",
        TubeAmpId.Au7Buffer =>
            "Near-transparent tube buffer: tiny residual, open headroom, minimal added body.",
        TubeAmpId.At7DriverLine =>
            "Medium-μ presence without heavy bloom — clear drivers, slight forward mid energy.",
        TubeAmpId.Ax7Marantz7 =>
            "High-μ cascade bloom: classic H2 warmth, thicker mid, softer top than high-gm line stages.",
        TubeAmpId.Sn7Line or TubeAmpId.Sl7Line =>
            "American dual-triode line: full mid body, relaxed top, classic “radio-era” smoothness.",
        TubeAmpId.Ef86Line =>
            "Voltage-pentode front: lively, slightly grain-free sparkle into line level.",
        TubeAmpId.We845Se =>
            "HV DHT SET scale — huge space, dense mid harmonics, soft clip, deep SE bass bloom.",
        TubeAmpId.E5687Line =>
            "High-current dual: firm, low-Z line feel, clean drive, modest even-order sheen.",
        TubeAmpId.Fisher7591 =>
            "US console-era UL: warm, easy, slightly soft bass, pleasant mid density.",
        TubeAmpId.Marantz9 =>
            "Legendary imaging monoblock class: wide stable stage, refined UL power, elegant mids.",
        TubeAmpId.ZionMb =>
            "Soundstage-oriented UL monoblock class: wide field, firm dynamics, controlled colour.",
        _ => StripMakers(character),
    };

    /// <summary>
    /// Removing matches leaves doubled spaces and stray gaps before punctuation, which the next two
    /// replacements repair. The final trim then drops leading or trailing commas, full stops,
    /// spaces and dashes. For example, "Warm, like a Marantz ." becomes "Warm, like a  .", then
    /// "Warm, like a .", then "Warm, like a.", and finally "Warm, like a".
    /// </summary>
    public static string StripMakers(string? text)
    {
        // Null, empty or whitespace input returns an empty string rather than null.
        if (string.IsNullOrWhiteSpace(text)) return "";
        string s = MakerRx.Replace(text, "");
        s = Regex.Replace(s, @"\s{2,}", " ");
        s = Regex.Replace(s, @"\s+([,.;:])", "$1");
        return s.Trim().Trim(',', '.', ' ', '—', '-');
    }
}
