/*
 * Holds a fixed table of tube-amp packages, each a TubeAmpProfile that pairs a bottle
 * (TubeModelId) with circuit settings, a harmonic target and display text, and answers lookups
 * over it by TubeAmpId. BuildAll creates the table once during static initialization. Get scans it
 * in order, and BottleFor, StockDrive and IsLineAmp read fields from whatever Get returns.
 * ForBottle maps a bottle back to one default package, and IsPushPullPower asks TubeCircuitCatalog
 * about the last circuit stage. ListEntries is derived from All through Get, so All must be
 * assigned first; the textual order of the two property initializers ensures this.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Curated amp packages — hero robustness first, then historical/international breadth.
/// Primary aspect is always the complete package: topology + character + bottle + stock dial.
/// </summary>
public static class TubeAmpCatalog
{
    /// <summary>
    /// Returns the profile whose Id equals id, or null when id is None or matches no entry. It
    /// walks All in order and stops at the first match. The 31 entries built by BuildAll have
    /// distinct ids, so that order does not change the result. Callers read the result's fields
    /// through .Value or the null-conditional operator, as BottleFor and StockDrive do. The cost is
    /// linear in the table size, and BuildListEntries pays it once per hero and once per extra id.
    /// </summary>
    public static TubeAmpProfile? Get(TubeAmpId id)
    {
        // None is the "package off" id and no entry in All carries it, so it returns null without
        // scanning. Callers treat this null as "no package active" and fall back; StockDrive, for
        // example, falls back to the 6DJ8 bottle's ideal drive.
        if (id == TubeAmpId.None) return null;
        // All is a static property that C# initializes before ListEntries because it is declared
        // first. If this loop ran while All was still unassigned, the foreach would throw on null.
        // For that reason the All initializer must stay above ListEntries.
        foreach (var a in All)
        {
            // Ids are compared by enum value, so an integer cast to TubeAmpId that has no entry
            // matches nothing and falls through to null. Get does not call Normalize itself.
            if (a.Id == id) return a;
        }
        // Reached for any id absent from the table, including out-of-range values. This is the
        // same outcome as None, so callers cannot tell the two cases apart.
        return null;
    }

    /// <summary>
    /// Maps an arbitrary TubeAmpId into the accepted range by value. Anything numerically below
    /// None or above ValveKingAi becomes None. Every value in between is returned unchanged, even
    /// one that has no catalog entry. The upper bound relies on ValveKingAi being the highest
    /// accepted id, so an id declared above it in the enum would be turned into None here until
    /// this comparison is changed.
    /// </summary>
    public static TubeAmpId Normalize(TubeAmpId id)
    {
        // Example: 999 cast to TubeAmpId lies above ValveKingAi and yields None, while Dj8Line
        // lies between the bounds and is returned as is. The relational pattern compares the
        // underlying integers, so it checks position in the enum, not whether the value is a
        // declared member.
        return id is < TubeAmpId.None or > TubeAmpId.ValveKingAi ? TubeAmpId.None : id;
    }

    /// <summary>
    /// Gives the bottle model of a package. It returns null for None or an unknown id, because the
    /// null-conditional operator passes Get's null through instead of throwing.
    /// </summary>
    public static TubeModelId? BottleFor(TubeAmpId id)
    {
        // For every package that ForBottle returns other than None, the bottle read here equals
        // the bottle that was passed to ForBottle. This holds because each mapped package's Bottle
        // field matches its case label.
        return Get(id)?.Bottle;
    }

    /// <summary>Package's stock drive 0..1 — the designer's intended gain setting.</summary>
    public static float StockDrive(TubeAmpId id)
    {
        // Normalizing first turns out-of-range values into None, so they take the same fallback
        // path as "amp off" rather than an empty scan.
        id = Normalize(id);
        // Null here means no package applies: either None or an id with no entry in the table.
        var amp = Get(id);
        // Without a package, the drive comes from TubeModelProfile.IdealDrive for the 6DJ8 bottle.
        // With one, the profile's Drive is clamped to 0.2..0.92. Every Drive in BuildAll lies
        // between 0.40 and 0.78, so the clamp leaves the catalog values as they are: Dj8Line
        // returns 0.72 and the 845 SE package returns 0.40. The clamp only takes effect for values
        // outside that band; for example, 0.95 would come back as 0.92 and 0.1 as 0.2.
        return amp == null
            ? TubeModelProfile.IdealDrive(TubeModelId.Dj8)
            : Math.Clamp(amp.Value.Drive, 0.2f, 0.92f);
    }

    /// <summary>Bottle-only packages (fallback for bottles without a dedicated amp).</summary>
    public static TubeAmpId ForBottle(TubeModelId bottle)
    {
        // Normalizes the bottle through TubeModelProfile, then picks one default package per
        // bottle. Eighteen bottles have a case, and any other normalized value maps to None. Where
        // several packages share a bottle, this picks one of them. Kt88 gives Kt88UlPp although
        // six other entries use the KT88 bottle. El34 gives El34UlPp over the triode-strap and
        // monoblock packages. B300 gives the single-ended We300bSe rather than We300bPp. Every
        // chosen package's Bottle equals its case label, so BottleFor(ForBottle(b)) returns b.
        return TubeModelProfile.Normalize(bottle) switch
        {
            TubeModelId.Dj8 => TubeAmpId.Dj8Line,
            TubeModelId.Au7 => TubeAmpId.Au7Buffer,
            TubeModelId.At7 => TubeAmpId.At7DriverLine,
            TubeModelId.Ax7 => TubeAmpId.Ax7Marantz7,
            TubeModelId.A3 => TubeAmpId.A3Se,
            TubeModelId.B300 => TubeAmpId.We300bSe,
            TubeModelId.El84 => TubeAmpId.El84Leak,
            TubeModelId.El34 => TubeAmpId.El34UlPp,
            TubeModelId.Kt88 => TubeAmpId.Kt88UlPp,
            TubeModelId.Sn7 => TubeAmpId.Sn7Line,
            TubeModelId.Ef86 => TubeAmpId.Ef86Line,
            TubeModelId.Kt66 => TubeAmpId.QuadII,
            TubeModelId.U6550 => TubeAmpId.Arc6550,
            TubeModelId.L6Gc => TubeAmpId.Mc6L6,
            TubeModelId.Sl7 => TubeAmpId.Sl7Line,
            TubeModelId.B845 => TubeAmpId.We845Se,
            TubeModelId.E5687 => TubeAmpId.E5687Line,
            TubeModelId.U7591 => TubeAmpId.Fisher7591,
            _ => TubeAmpId.None
        };
    }

    /// <summary>
    /// Decides whether a package's power section is push-pull. It gets the package's topology from
    /// TubeCircuitCatalog.ForAmp and looks only at the last element of its Stages array, ignoring
    /// whether earlier stages are push-pull.
    /// </summary>
    public static bool IsPushPullPower(TubeAmpId id)
    {
        // The topology can be null, for example for None or an id without a circuit, which is why
        // the next line pattern-matches instead of dereferencing directly.
        var top = TubeCircuitCatalog.ForAmp(id);
        // The property pattern requires a non-null topology with at least one stage before
        // indexing. A null topology or an empty Stages array therefore returns false instead of
        // throwing. ^1 addresses the final element: with three stages, only Stages[2].PushPull
        // decides the result.
        return top is { Stages.Length: > 0 } t && t.Stages[^1].PushPull;
    }

    /// <summary>
    /// Treats a package as a line amp when its profile sets UseReferencePre. In the table that is
    /// eight entries: the 6DJ8, 12AU7, 12AT7, 12AX7, 6SN7, EF86, 6SL7 and 5687 packages. Those same
    /// eight are the only ones with ValveOnly true and SpeakerLoad 0.
    /// </summary>
    public static bool IsLineAmp(TubeAmpId id)
    {
        // Get supplies null for None and unknown ids, which the pattern below turns into false.
        var amp = Get(id);
        // The pattern matches only a non-null profile whose UseReferencePre is true. None, unknown
        // ids and every power package therefore return false.
        return amp is { UseReferencePre: true };
    }

    /// <summary>
    /// Builds the picker list in a fixed order. First comes the "amp off" entry, then every package
    /// named by TubeHeroPackages.All, in that sequence and with a Hero label. Last come the
    /// remaining packages, taken from a hand-ordered extras array. This runs once, from the
    /// ListEntries initializer, and calls Get, so All must already be built. Reordering here
    /// changes ListEntries directly, while reordering BuildAll does not affect it.
    /// </summary>
    private static TubeAmpListEntry[] BuildListEntries()
    {
        // The off entry is inserted by hand because None has no profile in All. It is always index
        // 0 of the result. Its tooltip comes from TubeAmpTooltip.ForAmpOff rather than Format,
        // because Format takes a profile and there is none.
        var list = new List<TubeAmpListEntry>
        {
            new()
            {
                // Choosing this entry yields None, which Get, BottleFor, StockDrive and IsLineAmp
                // all treat as no package.
                Id = TubeAmpId.None,
                ShortName = "AMP OFF",
                FullName = "Amp package off — free bottle",
                Tooltip = TubeAmpTooltip.ForAmpOff()
            }
        };

        // Records the ids already emitted as heroes so that the extras loop can skip them. Without
        // it, an amp that is both a hero and an extra would appear twice: once with the Hero label
        // and once without.
        var seen = new HashSet<TubeAmpId>();
        // Hero ids keep the order TubeHeroPackages.All gives them. This loop adds to the seen set
        // but does not consult it, so it emits one entry per id the source yields.
        foreach (var id in TubeHeroPackages.All)
        {
            // An id is looked up through the catalog rather than trusted directly, so the entry's
            // names and tooltip always come from the profile table.
            var amp = Get(id);
            // A hero id without a profile, None among them, is skipped rather than producing an
            // entry with no text.
            if (amp == null) continue;
            // The profile's own Id is stored, which equals the loop id because Get matched on it.
            seen.Add(amp.Value.Id);
            // Adds the Hero label unless the short name already starts with "Hero", compared
            // without regard to case. Example: "6DJ8 Line" becomes "Hero 6DJ8 Line", while a name
            // already beginning with "HERO" is kept, so the label is never doubled.
            var heroLabel = amp.Value.ShortName.StartsWith("Hero", StringComparison.OrdinalIgnoreCase)
                ? amp.Value.ShortName
                : "Hero " + amp.Value.ShortName;
            // Applies the same rule to the long name, with a middle-dot separator. "Classic 300B
            // Single-Ended Open-Loop Class" becomes "Hero · Classic 300B Single-Ended Open-Loop
            // Class". The check runs separately from the short name, so each of the two names is
            // prefixed only when it lacks the label itself.
            var heroFull = amp.Value.FullName.StartsWith("Hero", StringComparison.OrdinalIgnoreCase)
                ? amp.Value.FullName
                : "Hero · " + amp.Value.FullName;
            // Hero entries take their tooltip from TubeAmpTooltip.Format of the profile, just as
            // extras do, so hero and extra entries differ only in their displayed names.
            list.Add(new TubeAmpListEntry
            {
                Id = amp.Value.Id,
                ShortName = heroLabel,
                FullName = heroFull,
                Tooltip = TubeAmpTooltip.Format(amp.Value)
            });
        }

        // Lists all 31 ids that BuildAll defines, grouped by bottle family rather than in
        // BuildAll's order. This array, not All, decides where non-hero packages appear in the
        // picker. A package added to BuildAll but missing here, and not among the heroes, gets no
        // list entry, although Get can still find it.
        var extras = new[]
        {
            TubeAmpId.Dj8Line, TubeAmpId.Au7Buffer, TubeAmpId.At7DriverLine, TubeAmpId.Ax7Marantz7,
            TubeAmpId.A3Se, TubeAmpId.A3Pp, TubeAmpId.We300bSe, TubeAmpId.We300bPp,
            TubeAmpId.El84Leak, TubeAmpId.El34UlPp, TubeAmpId.El34SeTriode,
            TubeAmpId.Kt88UlPp, TubeAmpId.Kt88SeTriode, TubeAmpId.ArcVtKt88,
            TubeAmpId.Sn7Line, TubeAmpId.Ef86Line, TubeAmpId.Mullard520, TubeAmpId.QuadII,
            TubeAmpId.Arc6550, TubeAmpId.Mc6L6, TubeAmpId.Sl7Line, TubeAmpId.We845Se,
            TubeAmpId.E5687Line, TubeAmpId.Fisher7591, TubeAmpId.Mc275, TubeAmpId.Mc1502,
            TubeAmpId.Mc240, TubeAmpId.Mc75, TubeAmpId.ZionMb, TubeAmpId.Marantz9,
            TubeAmpId.ValveKingAi
        };

        // Each extra passes two filters before it is listed: it must not already be listed as a
        // hero, and it must have a profile.
        foreach (var id in extras)
        {
            // Skipping seen ids keeps each amp in the list once. The hero form is the one kept,
            // because the hero loop runs first.
            if (seen.Contains(id)) continue;
            // Uses the same lookup as the hero loop, so a package's text is read from one place.
            var amp = Get(id);
            // Guards against an id in this array that has no profile. With the table as built,
            // every extra id resolves.
            if (amp == null) continue;
            // Extras keep the profile's ShortName and FullName exactly as written, with no prefix.
            list.Add(new TubeAmpListEntry
            {
                Id = amp.Value.Id,
                ShortName = amp.Value.ShortName,
                FullName = amp.Value.FullName,
                Tooltip = TubeAmpTooltip.Format(amp.Value)
            });
        }

        // Copies the list into an array of exactly the final length. ListEntries then exposes it
        // as a read-only list.
        return list.ToArray();
    }

    /// <summary>
    /// Built once during static initialization by BuildAll and shared by every lookup in this
    /// class. C# runs static property initializers in textual order, and BuildListEntries reads All
    /// through Get. Moving this line below ListEntries would therefore leave All null while the
    /// list is built.
    /// </summary>
    public static IReadOnlyList<TubeAmpProfile> All { get; } = BuildAll();

    /// <summary>
    /// Computed once from All, TubeHeroPackages.All and the extras array, and never rebuilt.
    /// Changes to any of those sources take effect only when the type is initialized afresh.
    /// </summary>
    public static IReadOnlyList<TubeAmpListEntry> ListEntries { get; } = BuildListEntries();

    /// <summary>
    /// Returns the whole package table as one array literal. Banner comments head a line-stage
    /// group, a single-ended group and a push-pull group, though later entries mix these kinds.
    /// Every entry sets Strength to Medium and HighFidelityOs to true. The order here only affects
    /// Get's scan, not the picker. Ids must stay unique, because Get returns the first match and a
    /// later duplicate would never be found.
    /// </summary>
    private static TubeAmpProfile[] BuildAll()
    {
        // The entries follow field rules that additions should keep. The eight reference-preamp
        // line packages set ValveOnly true, SpeakerLoad 0, StageStrength 0 and NfbScale between
        // 0.25 and 0.5. The five open-loop packages with NfbScale 0 all use cathode bias, a
        // Transformer interstage and StageStrength 2. UlTapPercent is 40 or 43 for the tapped
        // ultralinear push-pull packages, 100 for the two TriodeStrap entries and 0 elsewhere.
        // Only the last seven entries set ValveInventory.
        return new[]
        {
            // ══════════════════════════════════════════════════════════════
            // LINE STAGES — high-end preamp classes (REF PRE, valve only)
            // ══════════════════════════════════════════════════════════════
            new TubeAmpProfile
            {
                // The dB figures in each HarmonicTarget Note match 20·log10 of the stored values.
                // Here H2 = 0.00145 gives 20·log10(0.00145) ≈ −56.8 dB, as the note says, and the
                // 300B SE entry's 0.022 gives ≈ −33.1 dB. Note and ShortSummary are hand-written
                // text, not derived from the fields, so editing a number does not update them; in
                // the 2A3 SE entry, for example, SpeakerLoad 0.90 appears as "Z 90%". Across the
                // table, NfbScale runs from 0 to 1.05 and ResidualPrimacy from 0.88 to 0.99.
                Id = TubeAmpId.Dj8Line,
                ShortName = "6DJ8 Line",
                FullName = "High-gm Dual Linestage (6DJ8 / ECC88 / 6922 class)",
                Bottle = TubeModelId.Dj8,
                Character = "Modern high-gm dual-triode line — fast, linear, low noise, refined even glow. The definitive high-end 6DJ8/ECC88/6922 role: plate-primary line stage with light NFB, fixed bias, schematic OP (not a power chassis).",
                DataSources = "Philips/Amperex ECC88 · 6N23P uTracer I/V · classic ARC/CJ-class dual linestage schematics (topology family, not a product clone) · published line OP ~150 V / 12 kΩ · Glass Audio / hi-fi pre THD class (mild H2)",
                Drive = 0.72f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.5f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00145f, H3 = 0.00032f, H4 = 0.00009f, Imd = 0.00095f,
                    FundRms = 0.14f,
                    Note = "Hero · 6DJ8/6922 line ~−56.8 dB H2 · clean high-gm · light NFB"
                },
                ResidualPrimacy = 0.90f,
                ShortSummary = "Hero 6DJ8 · FIXED · NFB ½ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Au7Buffer,
                ShortName = "12AU7 Buffer",
                FullName = "Low-μ Dual Buffer Line Class (12AU7 / ECC82)",
                Bottle = TubeModelId.Au7,
                Character = "Low-μ high-headroom buffer — the classic transparent tube line out. Tiny residual, fixed bias, minimal NFB, plate-primary. Legendary as cathode-follower / low-μ gain stages in reference preamps and tape monitors.",
                DataSources = "RCA 12AU7 datasheet buffer OP (~250 V / 12 kΩ) · Koren AU7 · classic CF / low-μ line schematics · hi-fi buffer THD class (very low H2/H3)",
                Drive = 0.78f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.25f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0009f, H3 = 0.00025f, H4 = 0.00008f, Imd = 0.0006f,
                    FundRms = 0.13f,
                    Note = "12AU7 buffer class ~−61/−72 dB (RCA buffer OP)"
                },
                ResidualPrimacy = 0.88f,
                ShortSummary = "12AU7 · FIXED · NFB ¼ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.At7DriverLine,
                ShortName = "12AT7 Line",
                FullName = "Medium-μ Driver Line Class (12AT7 / ECC81)",
                Bottle = TubeModelId.At7,
                Character = "Medium-μ driver presence without AX7 bloom — the classic 12AT7 role in Williamson-derived front ends and concertina/phase-splitter class line stages. Partial Ck in REF PRE, mild NFB, refined even/odd balance.",
                DataSources = "RCA 12AT7 driver OP class (~250 V / 47 kΩ) · Koren AT7 · Williamson / Mullard front-end topology family · concertina & driver residual class",
                Drive = 0.68f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.5f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.004f, H3 = 0.0012f, H4 = 0.00025f, Imd = 0.0025f,
                    FundRms = 0.16f,
                    Note = "12AT7 driver-line class ~−48/−58 dB (medium-μ presence)"
                },
                ResidualPrimacy = 0.88f,
                ShortSummary = "12AT7 · FIXED · NFB ½ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Ax7Marantz7,
                ShortName = "AX7 Cascade",
                FullName = "High-μ 12AX7 Cascade Line Class",
                Bottle = TubeModelId.Ax7,
                Character = "The legendary high-μ tube linestage class — cascade gain with mild NFB, classic H2 bloom, Miller from real C. High-μ cascade line topology family (not a product clone): the reference for 12AX7 line colour.",
                DataSources = "RCA 12AX7 datasheet · classic high-μ cascade schematics with published voltages · Koren AX7 · high-μ line THD class (~−38 dB H2 bloom with mild NFB) · REF PRE OP ~280 V / 100 kΩ",
                Drive = 0.60f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.5f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0085f, H3 = 0.0016f, H4 = 0.00045f, Imd = 0.005f,
                    FundRms = 0.17f,
                    Note = "High-μ cascade line ~−41/−56 dB H2/H3 (cascade + mild NFB)"
                },
                ResidualPrimacy = 0.88f,
                ShortSummary = "12AX7 · FIXED · NFB ½ · VALVE ONLY · REF PRE · OS 8×"
            },

            // ══════════════════════════════════════════════════════════════
            // SE — simplest, purest CTLs (no NFB), open-minded, lush H2
            // ══════════════════════════════════════════════════════════════
            new TubeAmpProfile
            {
                Id = TubeAmpId.A3Se,
                ShortName = "2A3 SE",
                FullName = "Classic 2A3 Single-Ended Open-Loop Class",
                Bottle = TubeModelId.A3,
                Character = "Purist SE DHT power — elegant H2, mild H4, open-loop romance. The RCA 2A3 monoblock class that defined early high fidelity: cathode bias, IT driver, air-gap SE iron, speaker load — no global NFB.",
                DataSources = "RCA 2A3 datasheet OP · Koren 2A3 · classic SE monoblock (driver→IT→2A3) · SE OT air-gap class · SE H2-dominant literature (slightly leaner than 300B)",
                Drive = 0.42f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Transformer,
                ValveOnly = false,
                SpeakerLoad = 0.90f,
                HighFidelityOs = true,
                StageStrength = 2,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0182f, H3 = 0.00135f, H4 = 0.0027f, Imd = 0.0108f,
                    FundRms = 0.14f,
                    Note = "Hero · 2A3 SE elegant H2 (−34.8 dB) · leaner than 300B"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero 2A3 · CATHODE · NFB OFF · IT · Z 90% · Stage MED"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.We300bSe,
                ShortName = "300B SE",
                FullName = "Classic 300B Single-Ended Open-Loop Class",
                Bottle = TubeModelId.B300,
                Character = "Open-loop directly heated SE power — liquid midrange, lush H2, elegant H4, no global NFB, IT-coupled driver, SE iron + speaker load. The archetype of high-end DHT monoblock colour.",
                DataSources = "300B datasheet OP · Koren 300B params · Psvane/Shuguang Class A1 H2 OP table (2nd harmonic dB vs Ua/Ia/RL) · Psvane uTracer .utd · LM-210IA complement (12AX7+310A+300B+5U4G) · Tango XE-20S 3.5k / CN SE iron class · open-loop SE",
                Drive = 0.42f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Transformer,
                ValveOnly = false,
                SpeakerLoad = 0.94f,
                HighFidelityOs = true,
                StageStrength = 2,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.022f, H3 = 0.001f, H4 = 0.0033f, Imd = 0.0122f,
                    FundRms = 0.14f,
                    Note = "Hero · 300B SE lush H2 (−33.1 dB) · H4 glow · open-loop"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero 300B · CATHODE · NFB OFF · IT · Z 94% · Stage MED"
            },

            // ══════════════════════════════════════════════════════════════
            // UL PP — NFB-era hi-fi (residual lift with feedback: H3/IMD/H4)
            // ══════════════════════════════════════════════════════════════
            new TubeAmpProfile
            {
                Id = TubeAmpId.El84Leak,
                ShortName = "EL84 Compact",
                FullName = "British Compact EL84 UL Push-Pull Class",
                Bottle = TubeModelId.El84,
                Character = "Compact power pentode UL/PP — lively mid, classic British hi-fi. Compact EL84 and Mullard 5-10 topology family: UL ~43%, global NFB, fixed bias, RC interstage. Slightly more colour than KT88, still controlled.",
                DataSources = "Philips EL84 / 6BQ5 datasheet · real 6P14P uTracer I/V · classic British EL84 UL / Mullard 5-10 class schematics (topology family) · UL ~43% · Koren EL84 multi-grid · compact UL/PP + NFB residual class",
                Drive = 0.48f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.82f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0024f, H3 = 0.0062f, H4 = 0.00044f, Imd = 0.0052f,
                    FundRms = 0.15f,
                    Note = "Hero · Leak S20 EL84 · intimate (−44 dB H3 · mild even)"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero EL84 · FIXED · NFB · UL 43% · Z 82% · Stage S"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.El34UlPp,
                ShortName = "EL34 UL PP",
                FullName = "Williamson-Style EL34 UL Push-Pull Class",
                Bottle = TubeModelId.El34,
                Character = "The definitive hi-fi power pentode amp class — ultralinear OT (~43%), push-pull even cancel, strong global NFB, fixed bias, RC interstage. Firm body, controlled odd edge, classic British/American UL sound.",
                DataSources = "Williamson topology (Wireless World era) · Dynaco ST-70 class schematic (EL34 UL PP + NFB loop) · Koren EL34 multi-grid · Plitron PAT-class OT (UL ~43%, Lp/leakage) · UL/PP + NFB THD class (odd-lean after even cancel)",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.86f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00185f, H3 = 0.0084f, H4 = 0.0004f, Imd = 0.0066f,
                    FundRms = 0.16f,
                    Note = "Hero · ST-70/Williamson odd-lean (−41.5 dB H3)"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero EL34 · FIXED · NFB · UL 43% · Z 86% · Stage S"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Kt88UlPp,
                ShortName = "KT88 UL PP",
                FullName = "American KT88 UL Push-Pull Heavy-NFB Class",
                Bottle = TubeModelId.Kt88,
                Character = "Big beam-power UL/PP with design NFB — solid, controlled, modest even, firm odd. Classic American high-power tube hi-fi topology (unity-coupled and UL families share this residual class). Cleaner and tighter than EL34.",
                DataSources = "GEC/MOV KT88 datasheet · classic beam UL PP + global NFB topology (MC275-class family, not a product clone) · Koren KT88 multi-grid · UL ~40% OT tap class · Plitron-class PP iron · low-even / firm-odd THD class",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 40f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.76f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00115f, H3 = 0.0054f, H4 = 0.00026f, Imd = 0.004f,
                    FundRms = 0.15f,
                    Note = "Hero · KT88 UL ~1 W · firm odd (−45.3 dB H3) · low H2 · stiff NFB"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero KT88 UL · FIXED · NFB ON · UL 40% · FULL · Z 76%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.We300bPp,
                ShortName = "300B PP",
                FullName = "Classic 300B Push-Pull Class",
                Bottle = TubeModelId.B300,
                Character = "Push-pull directly heated 300B — same glass as classic SE monoblocks, but even cancel + PP iron: firmer bass, less SE bloom, refined odd residual. Classic and modern 300B PP topology family (driver → PI → 2×300B), mild global NFB.",
                DataSources = "300B datasheet · classic / modern 300B PP schematics (topology family) · Koren 300B · PP OT class · mild-NFB DHT PP THD class (low even, soft odd)",
                Drive = 0.45f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0.45f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.86f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0052f, H3 = 0.0029f, H4 = 0.00062f, Imd = 0.0046f,
                    FundRms = 0.14f,
                    Note = "Hero · 300B PP ~1 W · even cancel · residual H2 (−45.7 dB) · mild NFB"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero 300B PP · CATHODE · NFB ½ · 2×300B · FULL · Z 88%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Kt88SeTriode,
                ShortName = "KT88 SE TRI",
                FullName = "KT88 SE Triode-Strap Monoblock Class",
                Bottle = TubeModelId.Kt88,
                Character = "Open-loop beam power as a single-ended triode-strap — big SET character from common glass: lush H2, air-gap SE iron, cathode bias, IT driver, screen to plate AC (100% tap). Not UL/PP; romance over control.",
                DataSources = "GEC/MOV KT88 datasheet triode-strap OP · classic SE multi-grid monoblock topology (driver→IT→KT88 SE) · Koren KT88 · SE OT air-gap class · SE H2 literature with multi-grid triode-strap residual",
                Drive = 0.42f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0f,
                UlMode = TubeUlMode.TriodeStrap,
                UlTapPercent = 100f,
                Interstage = TubeInterstageMode.Transformer,
                ValveOnly = false,
                SpeakerLoad = 0.92f,
                HighFidelityOs = true,
                StageStrength = 2,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0205f, H3 = 0.00255f, H4 = 0.003f, Imd = 0.0125f,
                    FundRms = 0.14f,
                    Note = "Hero · Mono KT88 SE triode ~1 W · giant SET H2 + multi-grid H3"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero KT88 SE mono · CATHODE · NFB OFF · TRI · IT · Z 92% · Stage MED"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.El34SeTriode,
                ShortName = "EL34 SE TRI",
                FullName = "EL34 SE Triode-Strap Monoblock Class",
                Bottle = TubeModelId.El34,
                Character = "Single-ended power pentode triode-strapped — Audio Note / SET-pentode family colour: open midrange, SE H2, less bass iron than UL PP, no global NFB. Complements Williamson/ST-70 UL PP on the same bottle.",
                DataSources = "Philips EL34 triode-strap OP class · SE multi-grid monoblock schematics (topology family) · Koren EL34 · SE OT air-gap · SE H2-dominant residual class",
                Drive = 0.42f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0f,
                UlMode = TubeUlMode.TriodeStrap,
                UlTapPercent = 100f,
                Interstage = TubeInterstageMode.Transformer,
                ValveOnly = false,
                SpeakerLoad = 0.90f,
                HighFidelityOs = true,
                StageStrength = 2,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0178f, H3 = 0.00245f, H4 = 0.0025f, Imd = 0.0112f,
                    FundRms = 0.14f,
                    Note = "Hero · Mono EL34 SE triode ~1 W · SET H2 + multi-grid H3"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero EL34 SE mono · CATHODE · NFB OFF · TRI · IT · Z 90% · Stage MED"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.ArcVtKt88,
                ShortName = "DJ8→KT88",
                FullName = "Modern High-gm Front → KT88 UL PP Class",
                Bottle = TubeModelId.Kt88,
                Character = "Modern American high-end integrated path: high-gm 6DJ8 front end into beam-power UL PP. Faster, cleaner midrange than AX7/AT7 Williamson fronts; firm NFB, UL ~40%, regulated-class residual. Topology family of modern stiff VT-series power (not a product clone).",
                DataSources = "6DJ8/ECC88 high-gm driver class · GEC KT88 · classic modern stiff KT88 topology family (6DJ8 front → KT88 UL PP + NFB) · Koren multi-grid · CFB/UL iron residual class",
                Drive = 0.47f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 40f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.72f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0008f, H3 = 0.0036f, H4 = 0.00018f, Imd = 0.0028f,
                    FundRms = 0.15f,
                    Note = "modern stiff KT88 UL class KT88 UL ~−62/−49 dB H2/H3 (6DJ8 front + stiff NFB)"
                },
                ResidualPrimacy = 0.9f,
                ShortSummary = "DJ8→KT88 · FIXED · NFB ON · UL 40% · FULL · Z 76%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.A3Pp,
                ShortName = "2A3 PP",
                FullName = "Classic 2A3 Push-Pull Class",
                Bottle = TubeModelId.A3,
                Character = "Push-pull 2A3 — the other classic DHT power topology: even cancel, PP iron, milder romance than SE monoblocks, still open and elegant. Driver → concertina → 2×2A3, light NFB optional.",
                DataSources = "RCA 2A3 datasheet · classic 2A3 PP monoblock / stereo schematics · Koren 2A3 · PP OT class · mild-NFB DHT PP THD class",
                Drive = 0.45f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0.4f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.84f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0056f, H3 = 0.00285f, H4 = 0.0006f, Imd = 0.0045f,
                    FundRms = 0.14f,
                    Note = "Hero · 2A3 PP ~1 W · even cancel · leaner than 300B PP · light NFB"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero 2A3 PP · CATHODE · NFB ½ · 2×2A3 · FULL · Z 88%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Sn7Line,
                ShortName = "6SN7 Line",
                FullName = "American Medium-μ Dual Line / Driver Class",
                Bottle = TubeModelId.Sn7,
                Character = "The classic American medium-μ dual triode linestage — refined mid, excellent headroom, the historic driver for classic American and DHT monoblocks. Plate-primary, fixed bias, mild NFB, REF PRE OP.",
                DataSources = "RCA 6SN7GT datasheet · classic American dual-line schematics · Koren-form 6SN7 · hi-fi dual line THD class",
                Drive = 0.70f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.5f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0015f, H3 = 0.00038f, H4 = 0.00012f, Imd = 0.001f,
                    FundRms = 0.14f,
                    Note = "6SN7 linestage class ~−56/−68 dB"
                },
                ResidualPrimacy = 0.88f,
                ShortSummary = "6SN7 · FIXED · NFB ½ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Ef86Line,
                ShortName = "EF86 Line",
                FullName = "Voltage-Pentode Line Front Class (EF86)",
                Bottle = TubeModelId.Ef86,
                Character = "Sharp-cutoff voltage pentode linestage — quiet, defined mid, classic Mullard front residual without power chassis. Fixed G2, mild NFB, REF PRE OP.",
                DataSources = "Mullard EF86 / 6267 datasheet · Koren-form voltage pentode · Mullard front THD class (not full 5-20 power chassis)",
                Drive = 0.62f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.5f,
                UlMode = TubeUlMode.Pentode,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0034f, H3 = 0.0020f, H4 = 0.00038f, Imd = 0.0026f,
                    FundRms = 0.15f,
                    Note = "Hero · EF86 line · voltage-pentode mid residual · soft top · Mullard front"
                },
                ResidualPrimacy = 0.90f,
                ShortSummary = "Hero EF86 · FIXED · NFB ½ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Mullard520,
                ShortName = "EF86+EL34",
                FullName = "EF86 Front + EL34 UL Push-Pull Classic Class",
                Bottle = TubeModelId.El34,
                Character = "True Mullard voltage-pentode front into EL34 UL PP — quieter, more defined than AX7 Williamson fronts. EF86 gain, concertina PI, 4×EL34, global NFB. The classic British paper topology (not a product clone).",
                DataSources = "Mullard 5-20 application report · Philips EF86 + EL34 datasheets · Koren-form · UL ~43% · NFB residual class",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.85f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00205f, H3 = 0.0075f, H4 = 0.00042f, Imd = 0.006f,
                    FundRms = 0.16f,
                    Note = "Hero · Mullard 5-20 · EF86 mid layer + UL odd (−42.5 dB H3 class)"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero EF86+EL34 · FIXED · NFB ON · UL 43% · Z 85% · Stage S"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.QuadII,
                ShortName = "KT66 UL",
                FullName = "British KT66 UL Push-Pull Class",
                Bottle = TubeModelId.Kt66,
                Character = "Classic British beam-power UL PP — KT66, cathode-coupled driver class, global NFB, warm body. Topology family of classic British KT66 UL amplifiers (not a product clone).",
                DataSources = "GEC KT66 datasheet · classic British KT66 UL topology family · Koren-form beam · UL ~43% · British UL/PP residual class",
                Drive = 0.47f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.86f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00225f, H3 = 0.0086f, H4 = 0.00048f, Imd = 0.007f,
                    FundRms = 0.15f,
                    Note = "Hero · Quad II KT66 ~1 W · warm British UL (−41.3 dB H3)"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero KT66 UL · FIXED · NFB ON · UL 43% · FULL · Z 86% · Stage S"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Arc6550,
                ShortName = "6550 UL",
                FullName = "American 6550 UL Push-Pull Stiff Class",
                Bottle = TubeModelId.U6550,
                Character = "US beam-power UL PP with modern high-gm front options — solid, controlled, distinct from KT88. Topology family of modern stiff 6550 UL power (not a product clone).",
                DataSources = "Tung-Sol/GE 6550 datasheet · modern stiff KT88 UL class topology family · Koren-form beam · UL ~40% · stiff NFB residual class",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 40f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.72f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0009f, H3 = 0.0038f, H4 = 0.0002f, Imd = 0.003f,
                    FundRms = 0.15f,
                    Note = "US 6550 UL class ~−61/−48 dB H2/H3"
                },
                ResidualPrimacy = 0.9f,
                ShortSummary = "6550 UL · FIXED · NFB ON · UL 40% · 4×6550 · FULL · Z 78%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Mc6L6,
                ShortName = "US 6L6 UL",
                FullName = "Classic American 6L6GC UL Push-Pull Class",
                Bottle = TubeModelId.L6Gc,
                Character = "Classic American beam-power UL PP with 6SN7 front — warm mid, controlled odd, classic American 6L6 UL topology families (not a product clone).",
                DataSources = "RCA 6L6GC datasheet · 6SN7GT driver class · classic American dual-line / UL topology family · Koren-form beam · UL ~43% · NFB residual class",
                Drive = 0.47f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.82f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0015f, H3 = 0.005f, H4 = 0.00032f, Imd = 0.004f,
                    FundRms = 0.15f,
                    Note = "American 6L6GC UL class ~−56/−46 dB H2/H3"
                },
                ResidualPrimacy = 0.9f,
                ShortSummary = "US 6L6 UL · 6SN7→6L6GC · FIXED · NFB ON · UL 43%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Sl7Line,
                ShortName = "6SL7 Line",
                FullName = "High-μ American Dual Line Class (6SL7)",
                Bottle = TubeModelId.Sl7,
                Character = "High-μ American dual cascade — classic American high-μ dual line residual: more bloom than 6SN7, less grit than 12AX7. Mild NFB, REF PRE OP, plate-primary.",
                DataSources = "RCA 6SL7GT datasheet · classic American high-μ dual-line topology family · Koren-form high-μ dual · hi-fi line THD class",
                Drive = 0.62f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.5f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.006f, H3 = 0.0014f, H4 = 0.0004f, Imd = 0.004f,
                    FundRms = 0.16f,
                    Note = "6SL7 line class ~−44/−57 dB (high-μ dual)"
                },
                ResidualPrimacy = 0.88f,
                ShortSummary = "6SL7 · FIXED · NFB ½ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.We845Se,
                ShortName = "845 SE",
                FullName = "845 SE Monoblock Class (HV DHT SET)",
                Bottle = TubeModelId.B845,
                Character = "High-voltage DHT SET royalty — open-loop, cathode bias, IT driver (5687), SE iron + speaker load. Grand midrange, elegant H2 — the classic Chinese/Japanese 845 monoblock residual class (not a product clone).",
                DataSources = "RCA 845 datasheet OP · Koren-form DHT · SE monoblock topology (driver→IT→845) · SE OT air-gap class · H2-dominant literature",
                Drive = 0.40f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Cathode,
                NfbScale = 0f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Transformer,
                ValveOnly = false,
                SpeakerLoad = 0.95f,
                HighFidelityOs = true,
                StageStrength = 2,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0255f, H3 = 0.00095f, H4 = 0.0038f, Imd = 0.014f,
                    FundRms = 0.14f,
                    Note = "Hero · 845 SET ~1 W · grand H2 (−31.9 dB) · heavy H4 iron · open-loop"
                },
                ResidualPrimacy = 0.93f,
                ShortSummary = "Hero 845 · CATHODE · NFB OFF · IT · FULL · Z 95% · Stage MED"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.E5687Line,
                ShortName = "5687 Line",
                FullName = "High-Current Dual Driver Line Class (5687)",
                Bottle = TubeModelId.E5687,
                Character = "Low-μ high-current dual — modern SET driver residual as a line package: high headroom, tiny grit, excellent drive into DHT grids. REF PRE OP, fixed bias, light NFB.",
                DataSources = "5687 / ECC99 datasheet OP class · Koren-form high-gm dual · modern SET driver topology family · clean buffer THD class",
                Drive = 0.74f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.35f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = true,
                SpeakerLoad = 0f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = true,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0010f, H3 = 0.0003f, H4 = 0.0001f, Imd = 0.0007f,
                    FundRms = 0.13f,
                    Note = "5687 line/driver class ~−60/−70 dB"
                },
                ResidualPrimacy = 0.88f,
                ShortSummary = "5687 · FIXED · NFB ⅓ · VALVE ONLY · REF PRE · OS 8×"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Fisher7591,
                ShortName = "7591 UL",
                FullName = "Compact American 7591A UL Push-Pull Class",
                Bottle = TubeModelId.U7591,
                Character = "Compact US beam UL PP — classic American console UL topology family: warm mid, controlled odd, 6SN7/12AX7-class front into 7591A. Global NFB, UL ~43% (not a product clone).",
                DataSources = "Westinghouse/RCA 7591A datasheet · classic American console UL topology family · Koren-form beam · UL ~43% · NFB residual class",
                Drive = 0.47f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.84f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0015f, H3 = 0.0048f, H4 = 0.0003f, Imd = 0.0038f,
                    FundRms = 0.15f,
                    Note = "Fisher/Scott 7591 UL class ~−56/−46 dB H2/H3"
                },
                ResidualPrimacy = 0.9f,
                ShortSummary = "7591 UL · FIXED · NFB ON · UL 43% · FULL · Z 82%"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Mc275,
                ShortName = "Bifilar 75",
                FullName = "Bifilar Plate+Cathode 75 W KT88 Push-Pull Class",
                Bottle = TubeModelId.Kt88,
                Character = "Bifilar plate+cathode KT88 push-pull — plate + cathode bifilar primary load share, heavy global NFB, very low residual (H2 still leads midband but far below classic UL). Firm damping, wide bandwidth, cool-running power bottles. American Mac-class control without claiming a reissue serial clone.",
                DataSources = "Bifilar plate+cathode (unity-style load share) circuit/manuals (bifilar plate+cathode primaries; MC275 trifilar driver winding class) · published lab-class low residual order for bifilar PP (THD 0.05% class, midband H2-dom at very low level, damping >14) · GEC KT88 · topology class only",
                Drive = 0.45f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1.05f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.42f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00050f, H3 = 0.00088f, H4 = 0.00009f, Imd = 0.00085f,
                    FundRms = 0.15f,
                    Note = "Hero · MC275 Stereophile-order UC · H2 mid lead · THD~0.05%"
                },
                ResidualPrimacy = 0.93f,
                ShortSummary = "Hero MC275 · FIXED · NFB · UC OT · Z 42% · Stage OFF · tight LF",
                ValveInventory = "1×12AX7 + 1×12AU7/12BH7-class PI + 4×KT88"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Mc1502,
                ShortName = "Bifilar 150",
                FullName = "Bifilar Plate+Cathode 150 W KT88 Push-Pull Class",
                Bottle = TubeModelId.Kt88,
                Character = "Big stereo bifilar sibling of Bifilar 75 — 150 Wpc class, four KT88 per channel, 12AX7A input/balance + 12AT7 voltage/driver front. Same bifilar plate+cathode OT family, heavy NFB, firm damping; larger iron and quieter S/N class than classic 75 W MC275. Topology class only, not a reissue serial clone.",
                DataSources = "Bifilar 150 W official complement (8×KT88, 4×12AX7A, 4×12AT7) · Unity Coupled circuit manuals · 150 W into 2/4/8 Ω · THD <0.5% rated · S/N quieter-than-MC275 class · residual scaled from published lab-class bifilar family",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1.05f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.40f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00058f, H3 = 0.00102f, H4 = 0.00011f, Imd = 0.00098f,
                    FundRms = 0.15f,
                    Note = "Hero · Mac UC 150 W · 275 family · mild residual lift"
                },
                ResidualPrimacy = 0.93f,
                ShortSummary = "Hero MC1502 · FIXED · NFB · UC OT · Z 40% · Stage OFF · tight LF",
                ValveInventory = "2×12AX7A + 2×12AT7 + 4×KT88 per channel (8×KT88 stereo)"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Mc240,
                ShortName = "Bifilar 6L6",
                FullName = "Bifilar Plate+Cathode 6L6GC Stereo Class",
                Bottle = TubeModelId.L6Gc,
                Character = "Classic 40 Wpc Bifilar stereo — bifilar plate+cathode OT, heavy global NFB, 6L6GC beam power. Slightly warmer residual bloom than KT88 Mac UC, still firm damping and wide bandwidth. The textbook American soundstage control package (topology class, not a reissue serial clone).",
                DataSources = "Bifilar plate+cathode (unity-style load share) manuals (MC240-era 6L6GC complement) · bifilar plate+cathode primary class · published lab-class bifilar residual family scaled for 6L6 mid colour · RCA 6L6GC · topology class only",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1.02f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.45f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00068f, H3 = 0.00118f, H4 = 0.00012f, Imd = 0.0011f,
                    FundRms = 0.15f,
                    Note = "Hero · MC240 UC 6L6 ~1 W · UC control + 6L6 mid colour"
                },
                ResidualPrimacy = 0.93f,
                ShortSummary = "Hero Bifilar 6L6 · FIXED · NFB · UC OT · Z 45% · Stage OFF · 6L6 mid",
                ValveInventory = "1×12AX7 + 1×12AU7 PI + 4×6L6GC"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Mc75,
                ShortName = "Bifilar Mono",
                FullName = "Bifilar Plate+Cathode KT88 Monoblock Class",
                Bottle = TubeModelId.Kt88,
                Character = "Bifilar monoblock sibling of Bifilar 75 — single-channel focus, bifilar plate+cathode OT, heavy NFB, 2×KT88 PP. Monoblock layout class: slightly quieter residual budget and firmer image lock than stereo chassis share. Topology class only.",
                DataSources = "Bifilar KT monoblock Bifilar monoblock class (KT88 pair) · same bifilar UC OT family as MC275 · published lab-class bifilar residual · GEC KT88 · topology class only",
                Drive = 0.45f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1.05f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.38f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00040f, H3 = 0.00080f, H4 = 0.00007f, Imd = 0.00075f,
                    FundRms = 0.15f,
                    Note = "Hero · Mono MC75 UC · lowest residual in UC family · pin-point mono"
                },
                ResidualPrimacy = 0.93f,
                ShortSummary = "Hero Bifilar Mono · FIXED · NFB · UC OT mono · Z 38% · Stage OFF",
                ValveInventory = "1×12AX7 + 1×12AU7 PI + 2×KT88"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.ZionMb,
                ShortName = "6L6 Mono UL",
                FullName = "Wide-Stage 6L6GC Monoblock UL Push-Pull Class",
                Bottle = TubeModelId.L6Gc,
                Character = "High-power Wide-stage 6L6 monoblock residual class — 6SL7 high-μ cascade front, linear PI, 4×6L6GC UL PP with firm American NFB. Wide lateral stage, controlled depth, beam-power punch without Mac Unity Coupled damping. Covers classic American 6L6 monoblock UL topology (not a product clone).",
                DataSources = "Classic American 6L6 monoblock UL topology family (6L6GC/7027A UL monoblock class) · 6SL7 / 6SN7 American dual fronts · RCA 6L6GC · UL ~43% · public classic schematic-class couple/NFB · CN 6P3P kit residual tint · topology class only",
                Drive = 0.47f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 0.95f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 43f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.80f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.00135f, H3 = 0.005f, H4 = 0.0003f, Imd = 0.004f,
                    FundRms = 0.15f,
                    Note = "Hero · Mono 6L6 UL Citation-class · firm odd soundstage residual"
                },
                ResidualPrimacy = 0.92f,
                ShortSummary = "Hero 6L6 Mono UL · FIXED · NFB · UL 43% · Z 80% · Stage S · wide mono",
                ValveInventory = "1×6SL7 + 1×6SN7 PI + 4×6L6GC"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.Marantz9,
                ShortName = "EL34 Mono UL",
                FullName = "Classic EL34 Monoblock UL Imaging Class",
                Bottle = TubeModelId.El34,
                Character = "Classic monoblock imaging class — 6DJ8 input, linear driver/PI, 2×EL34 UL PP, moderate-to-strong NFB, refined British-American iron blend. Deep, stable soundstage with polite residual and EL34 mid bloom — the classic high-end stereo image package (topology class, not a product clone).",
                DataSources = "Classic EL34 monoblock UL topology class (EL34 UL PP) · 6DJ8 / ECC88 front · public Model 8B/9 family residual order · Mullard/Telefunken EL34 · UL ~40% · high-μ cascade line pedigree shared · topology class only",
                Drive = 0.46f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1f,
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 40f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.74f,
                HighFidelityOs = true,
                StageStrength = 1,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0010f, H3 = 0.0039f, H4 = 0.0002f, Imd = 0.0029f,
                    FundRms = 0.15f,
                    Note = "Hero · Mono Marantz-9 class EL34 UL · refined imaging residual"
                },
                ResidualPrimacy = 0.93f,
                ShortSummary = "Hero EL34 Mono UL · FIXED · NFB · UL 40% · Z 74% · Stage S · focus",
                ValveInventory = "1×6DJ8 + 1×12AT7 PI + 2×EL34"
            },
            new TubeAmpProfile
            {
                Id = TubeAmpId.ValveKingAi,
                ShortName = "Valve King AI",
                FullName = "The Valve King AI · Dual-Mono Reference Class",
                Bottle = TubeModelId.Kt88,
                Character = "GOD MODE flagship — ultimate dual-mono reference. Research-backed balance of what makes legendary amps great: H2-dominant musical harmonics that vanish at low level and bloom gently with drive; whisper H3 / golden H4 (mono-decreasing order); Mac-class damping for tight clear bass; presence polish for mid clarity; holographic dual-mono stage with solid centre. No SoftOverload grit — residual colour only. Product archetype, not a trademarked chassis clone.",
                DataSources = "God-mode synthesis · H2-dominant THD-vs-level consensus · UC Zo/DF tight-bass · dual-mono M/S · presence polish · 6DJ8 front · KT88 bifilar OT · black floor · AmpSelfMeasure-locked · Tortarix Studios",
                Drive = 0.44f,
                Strength = TubeStrength.Medium,
                Bias = TubeBiasMode.Fixed,
                NfbScale = 1.02f,   // Mac-class damping — tight, clear bass
                UlMode = TubeUlMode.Ultralinear,
                UlTapPercent = 0f,
                Interstage = TubeInterstageMode.Rc,
                ValveOnly = false,
                SpeakerLoad = 0.24f,
                HighFidelityOs = true,
                StageStrength = 0,
                UseReferencePre = false,
                HarmonicTarget = new TubeSignatureCalibrator.HarmonicTarget
                {
                    H2 = 0.0055f,   // lush H2 silk — HERO SIGNATURE
                    H3 = 0.00025f,  // whisper H3
                    H4 = 0.001f,
                    Imd = 0.0012f,
                    FundRms = 0.15f,
                    Note = "GLORIOUS · Valve King AI · lush H2 silk −45 dB · H3 whisper · golden H4 · like no other"
                },
                ResidualPrimacy = 0.99f,
                ShortSummary = "GOD MODE Valve King AI · vocal presence · glorious H2 · centre lock · dual-mono",
                ValveInventory = "per mono: 1×6DJ8 + 1×12AU7 PI + 2×KT88 · stereo dual mono"
            }
        };
    }
}
