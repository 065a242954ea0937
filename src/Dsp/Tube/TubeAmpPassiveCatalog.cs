/*
 * Turns an amp identifier into a pack of passive-circuit parameters: output iron, power-supply
 * sag, global feedback, G2 network, speaker load and per-stage coupling. Private factories hold
 * curated values for each supported amp, and For picks one by the normalized identifier. Enrich
 * then fills what the pack leaves open with class defaults, chosen from two flags derived from the
 * pack: a line-stage flag and a single-ended topology flag. After that, the result goes through
 * the external iron merges, supply and stability cookbooks and three published-data passes in a
 * fixed order. Enrich is public, so a caller can run a hand-built pack through the same steps.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Per-amp passive voicing pack. Curated per-amp bundles are enriched with class defaults
/// (iron, PSU data G2-sag mapping, NFB network, G2 stopper/decouple, speaker load).
/// </summary>
public static class TubeAmpPassiveCatalog
{
    /// <summary>
    /// Returns the enriched pack for an amp, or null when the normalized identifier has no curated
    /// factory. Each call builds a new pack and runs it through Enrich, so callers never get a
    /// shared cached instance from here.
    /// </summary>
    public static TubeAmpPassivePack? For(TubeAmpId amp)
    {
        // Normalization runs before the switch, so the switch only ever sees the form
        // TubeAmpCatalog.Normalize returns; an identifier that normalizes to one without a case
        // falls to the default arm.
        amp = TubeAmpCatalog.Normalize(amp);
        // The switch yields a nullable pack, and the default arm gives null; the `is { } p`
        // pattern runs Enrich only on a real pack and otherwise returns null without calling it.
        return amp switch
        {
            TubeAmpId.Dj8Line => Dj8Line(),
            TubeAmpId.Au7Buffer => Au7Buffer(),
            TubeAmpId.At7DriverLine => At7DriverLine(),
            TubeAmpId.Ax7Marantz7 => Ax7Marantz7(),
            TubeAmpId.Sn7Line => Sn7Line(),
            TubeAmpId.Sl7Line => Sl7Line(),
            TubeAmpId.Ef86Line => Ef86Line(),
            TubeAmpId.E5687Line => E5687Line(),
            TubeAmpId.We300bSe => We300bSe(),
            TubeAmpId.We845Se => We845Se(),
            TubeAmpId.A3Se => A3Se(),
            TubeAmpId.We300bPp => We300bPp(),
            TubeAmpId.A3Pp => A3Pp(),
            TubeAmpId.El34SeTriode => El34SeTriode(),
            TubeAmpId.Kt88SeTriode => Kt88SeTriode(),
            TubeAmpId.El34UlPp => El34UlPp(),
            TubeAmpId.Kt88UlPp => Kt88UlPp(),
            TubeAmpId.Mc275 => Mc275(),
            TubeAmpId.Mc1502 => Mc1502(),
            TubeAmpId.Mc240 => Mc240(),
            TubeAmpId.Mc75 => Mc75(),
            TubeAmpId.ZionMb => ZionMb(),
            TubeAmpId.Marantz9 => Marantz9(),
            TubeAmpId.Mullard520 => Mullard520(),
            TubeAmpId.QuadII => QuadII(),
            TubeAmpId.El84Leak => El84Leak(),
            TubeAmpId.ArcVtKt88 => ArcVtKt88(),
            TubeAmpId.Arc6550 => Arc6550(),
            TubeAmpId.Mc6L6 => Mc6L6(),
            TubeAmpId.Fisher7591 => Fisher7591(),
            _ => default(TubeAmpPassivePack?)
        } is { } p ? Enrich(p) : null;
    }

    /// <summary>
    /// Fills each missing passive section from a class default, then hands the pack to the external
    /// merge and cookbook passes. The order matters. The two flags set first decide every default.
    /// The choke blend and the speaker family swap act on values chosen earlier in the method. The
    /// published-data passes at the end each receive the output of the one before, and literature
    /// voicing always runs last.
    /// </summary>
    public static TubeAmpPassivePack Enrich(in TubeAmpPassivePack p)
    {
        // A pack counts as a line stage when SpeakerLoad is at least 0 and below 0.05, or when its
        // iron Amount is below 0.12. Example: a pack with SpeakerLoad 0 is a line stage; an SE
        // pack with SpeakerLoad 0.92 and Amount 0.72 is not. A missing Iron reads as Amount 1, so
        // a null Iron alone never makes a pack a line stage, and a negative SpeakerLoad skips the
        // first test.
        var earlyStage = (p.SpeakerLoad >= 0f && p.SpeakerLoad < 0.05f) || (p.Iron?.Amount ?? 1f) < 0.12f;
        // Single-ended topology means an iron SeAmount above 0.65. A missing Iron reads as 0.15
        // and so counts as push-pull. Line packs here have SeAmount 1 and therefore also set this
        // flag, but the line-stage flag is tested first wherever both matter.
        var seTopology = (p.Iron?.SeAmount ?? 0.15f) > 0.65f;
        // A negative NfbBeta marks the feedback amount as unset and becomes 0.12; zero stays zero,
        // which keeps open-loop packs at no feedback.
        var beta = p.NfbBeta >= 0f ? p.NfbBeta : 0.12f;
        // Used only when the pack has no Nfb of its own. Line stages get compensation 0.12 when
        // beta exceeds 0.04, or 0.04 otherwise. SE gets 0.1 above beta 0.02, or 0 otherwise.
        // Push-pull gets 0.18 + beta/2, capped at 0.42. Example: beta 0.28 gives 0.18 + 0.14 =
        // 0.32; any beta above 0.48 hits the 0.42 cap.
        var nfb = p.Nfb ?? (earlyStage
            ? new AmpNfbNetwork { Beta = beta, MidPole = 0.16f, SlowPole = 0.05f, CompAmount = beta > 0.04f ? 0.12f : 0.04f, Source = "Line-stage NFB class (mild compensation)" }
            : seTopology
                ? new AmpNfbNetwork { Beta = beta <= 0f ? 0f : beta, MidPole = 0.14f, SlowPole = 0.045f, CompAmount = beta > 0.02f ? 0.1f : 0f, Source = "SE open-loop / light NFB class" }
                : new AmpNfbNetwork { Beta = beta, MidPole = 0.18f, SlowPole = 0.06f, CompAmount = MathF.Min(0.42f, MathF.Max(0.15f, 0.18f + beta * 0.5f)), Source = "UL/PP global NFB + HF compensation class" });

        // Packs built in this class set no G2, so for them the network always comes from the
        // defaults below; a caller's own G2 passes through untouched.
        var g2 = p.G2;
        // Every push-pull, non-line pack without a G2 gets the 0.47 kΩ stopper, 10 µF decoupling
        // and unit dynamics scale here.
        if (g2 == null && !earlyStage && !seTopology)
        {
            // StopperKohm is in kilohms, so 0.47 matches the 470 Ω named in the Source text.
            g2 = new AmpG2Network { StopperKohm = 0.47f, DecoupleUF = 10f, DynamicsScale = 1f, Source = "Classic multi-grid G2 stopper ~470 Ω + 10 µF class" };
        }
        else if (g2 == null && seTopology && p.Iron is { } irSe && irSe.Amount > 0.4f)
        {
            // Only SE packs whose iron Amount is above 0.4 reach this branch, and they get the
            // lighter 0.22 kΩ / 4.7 µF network with dynamics scaled to 0.9. Line packs fail it
            // because their Amount stays below 0.12.
            g2 = new AmpG2Network { StopperKohm = 0.22f, DecoupleUF = 4.7f, DynamicsScale = 0.9f, Source = "SE multi-grid G2 network class (triode-strap)" };
        }

        // An explicit Speaker on the pack is kept as the base model; the family swap further down
        // may still replace it.
        var speaker = p.Speaker;
        // The default 8 Ω two-way model is added only for non-line packs whose SpeakerLoad is
        // above 0.05. A non-line pack with load exactly 0.05, or below 0 with small iron excluded,
        // stays without a speaker.
        if (speaker == null && !earlyStage && p.SpeakerLoad > 0.05f)
            speaker = AmpSpeakerModel.Default8Ohm2Way;

        // psu starts as the pack's own supply data and is only ever replaced with a non-null copy,
        // so it is null here and below only when the pack had no supply.
        var psu = p.Psu;
        // The choke-input blend applies only when ChokeInput is at or below zero, the pack is not
        // a line stage, and it is either SE or one of the five listed push-pull ids. Any positive
        // ChokeInput already on the pack is left alone.
        if (psu is { ChokeInput: <= 0f } && !earlyStage && (seTopology || p.AmpId == TubeAmpId.El84Leak ||
                                                            p.AmpId == TubeAmpId.We300bPp || p.AmpId == TubeAmpId.A3Pp ||
                                                            p.AmpId == TubeAmpId.Mullard520 || p.AmpId == TubeAmpId.QuadII))
        {
            // Rebuilds the supply with the listed fields copied from the original, ChokeInput set
            // to 0.55 for SE or 0.35 for the listed push-pull ids, and the Source extended so the
            // blend shows in the provenance text.
            psu = new AmpPsuData
            {
                SagAmount = psu.Value.SagAmount,
                PowerAttack = psu.Value.PowerAttack,
                PowerRelease = psu.Value.PowerRelease,
                PreAttackScale = psu.Value.PreAttackScale,
                PreReleaseScale = psu.Value.PreReleaseScale,
                PowerRailWeight = psu.Value.PowerRailWeight,
                G2SagScale = psu.Value.G2SagScale,
                ChokeInput = seTopology ? 0.55f : 0.35f,
                Source = psu.Value.Source + " · choke-input class blend"
            };
        }

        // Any speaker present on a non-line pack, whether default or caller-supplied, is re-voiced
        // by literature family. Only its Source text survives into the new model; every other
        // field is replaced.
        if (speaker is { } baseSpk && !earlyStage)
        {
            // The family comes from TubeLiteratureSignature for the pack's id, and it decides
            // which of the three loaded-speaker models applies.
            var fam = TubeLiteratureSignature.FamilyForAmp(p.AmpId);
            // Both SE families share one model with the lowest resonance (40 Hz) and the most bass
            // boost (0.28). The British push-pull family gets 42 Hz, and the American family gets
            // 44 Hz with the lowest Qts (0.50) and the least boost. Any other family keeps the
            // base speaker unchanged.
            speaker = fam switch
            {
                TubeLiteratureSignature.Family.SeDht or TubeLiteratureSignature.Family.SeTriodeStrap =>
                    new AmpSpeakerModel { FsHz = 40f, Qts = 0.62f, BassBoost = 0.28f, MidDip = 0.14f, HfRise = 0.08f, Source = baseSpk.Source + " · SE load hang class" },
                TubeLiteratureSignature.Family.UlPpBritish =>
                    new AmpSpeakerModel { FsHz = 42f, Qts = 0.58f, BassBoost = 0.26f, MidDip = 0.12f, HfRise = 0.09f, Source = baseSpk.Source + " · British UL load class" },
                TubeLiteratureSignature.Family.UlPpAmerican =>
                    new AmpSpeakerModel { FsHz = 44f, Qts = 0.50f, BassBoost = 0.20f, MidDip = 0.09f, HfRise = 0.10f, Source = baseSpk.Source + " · US stiff UL load class" },
                _ => baseSpk,
            };
        }

        // The iron goes through two merges in sequence, and the second receives the first's
        // result. Here the nullable pack iron becomes a non-nullable value, which is later checked
        // for emptiness before it is used.
        var iron = TubeOptPublished.Merge(p.Iron, p.AmpId);
        // Runs after the first merge, so anything it sets is final over the first merge's values
        // for the same amp.
        iron = TubeChinesePublishedData.MergeIron(iron, p.AmpId);
        // The cookbook pass runs on the supply after the choke blend. A pack with no supply keeps
        // a null Psu and skips the cookbook.
        psu = (psu ?? p.Psu) is { } psuBase ? TubePsuCookbook.Apply(psuBase, p.AmpId) : null;
        // The stability pass runs on the feedback network after it has been chosen above, so it
        // also sees a caller's own Nfb.
        nfb = TubePsuCookbook.ApplyStability(nfb, p.AmpId);
        // Late fallback for a non-line pack still lacking a G2 network after the class defaults
        // above. SE takes the 0.22 kΩ / 4.7 µF network, and otherwise the family picks the
        // stopper, decoupling and dynamics scale.
        if (g2 == null && !earlyStage)
        {
            // When the family is the American push-pull one, the fallback uses 0.33 kΩ, 22 µF and
            // scale 0.85; every other family keeps the 0.47 kΩ, 10 µF and scale 1 defaults.
            g2 = seTopology
                ? new AmpG2Network { StopperKohm = 0.22f, DecoupleUF = 4.7f, DynamicsScale = 0.9f, Source = "SE multi-grid G2 class" }
                : new AmpG2Network
                {
                    StopperKohm = TubeLiteratureSignature.FamilyForAmp(p.AmpId) == TubeLiteratureSignature.Family.UlPpAmerican ? 0.33f : 0.47f,
                    DecoupleUF = TubeLiteratureSignature.FamilyForAmp(p.AmpId) == TubeLiteratureSignature.Family.UlPpAmerican ? 22f : 10f,
                    DynamicsScale = TubeLiteratureSignature.FamilyForAmp(p.AmpId) == TubeLiteratureSignature.Family.UlPpAmerican ? 0.85f : 1f,
                    Source = "UL multi-grid G2 stopper/decouple class",
                };
        }

        // Builds the enriched pack from the merged pieces. AmpId, SpeakerLoad, Stages and Note
        // pass through from the input unchanged.
        var result = new TubeAmpPassivePack
        {
            AmpId = p.AmpId,
            Iron = iron.Amount > 0.01f || iron.PrimaryLfHz > 1f ? iron : p.Iron,
            Psu = psu,
            Nfb = nfb,
            G2 = g2,
            Speaker = speaker,
            NfbBeta = nfb.Beta >= 0f ? nfb.Beta : p.NfbBeta,
            SpeakerLoad = p.SpeakerLoad,
            Stages = p.Stages,
            Note = p.Note,
        };
        // Three published-data passes run in a fixed chain, each taking the previous result by
        // reference; swapping them changes which pass has the final word on a field.
        result = TubePublishedCircuitData.Apply(in result);
        // Sees the published-circuit result, so any values it sets override those from the
        // previous pass.
        result = TubeCloneComponentData.Apply(in result);
        // Literature voicing always runs last, so its adjustments sit on top of every earlier
        // default and merge.
        return TubeLiteratureSignature.ApplyPassiveVoicing(in result);
    }

    /// <summary>
    /// Dual line-stage pack. SpeakerLoad 0 makes Enrich treat it as a line stage, so it gets no G2,
    /// speaker or choke blend. Beta 0.06 is above 0.04, which gives feedback compensation 0.12.
    /// Both coupling stages are fully bypassed.
    /// </summary>
    private static TubeAmpPassivePack Dj8Line() => new()
    {
        AmpId = TubeAmpId.Dj8Line,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 90f, PrimaryLfAmount = 0.06f, BandwidthHz = 18500f, HighShelfDb = 0f,
            CoreSat = 0.008f, CoreLfHz = 50f, SeAmount = 1f, Amount = 0.06f, Hysteresis = 0.025f,
            Source = "Line interstage-class residual (no speaker OT) · ARC/CJ dual line family"
        },
        Psu = new AmpPsuData { SagAmount = 0.02f, PowerAttack = 0.012f, PowerRelease = 0.002f,
            PreAttackScale = 1.4f, PreReleaseScale = 1.5f, PowerRailWeight = 0.25f, G2SagScale = 0f,
            Source = "Regulated / stiff B+ line pre class (minimal sag)" },
        NfbBeta = 0.06f, SpeakerLoad = 0f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 220e-9f, CoupleR = 470e3f, CathodeBypass = 1f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "6DJ8 dual line · light NFB · stiff supply · tiny iron residual",
    };

    /// <summary>
    /// Single-stage buffer pack treated as a line stage. Beta 0.02 is not above 0.04, so its
    /// default feedback compensation is 0.04. It has the lowest supply sag (0.015) and the smallest
    /// iron amount (0.05) of any pack here.
    /// </summary>
    private static TubeAmpPassivePack Au7Buffer() => new()
    {
        AmpId = TubeAmpId.Au7Buffer,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 100f, PrimaryLfAmount = 0.05f, BandwidthHz = 19000f, HighShelfDb = 0f,
            CoreSat = 0.006f, CoreLfHz = 55f, SeAmount = 1f, Amount = 0.05f, Hysteresis = 0.02f,
            Source = "Line buffer residual (RCA CF / low-μ class)"
        },
        Psu = new AmpPsuData { SagAmount = 0.015f, PowerAttack = 0.014f, PowerRelease = 0.0022f,
            PreAttackScale = 1.5f, PreReleaseScale = 1.6f, PowerRailWeight = 0.2f, G2SagScale = 0f,
            Source = "Stiff buffer B+" },
        NfbBeta = 0.02f, SpeakerLoad = 0f,
        Stages = new[] { new AmpStagePassive { StageIndex = 0, CoupleC = 220e-9f, CoupleR = 470e3f, CathodeBypass = 1f } },
        Note = "12AU7 buffer · near open · dry iron",
    };

    /// <summary>
    /// Three-stage cascade line pack with partial cathode bypass (0.55, 0.55, 0.70). Beta 0.10
    /// gives line-class compensation 0.12. Its supply sag of 0.04 is the highest among the line
    /// packs.
    /// </summary>
    private static TubeAmpPassivePack Ax7Marantz7() => new()
    {
        AmpId = TubeAmpId.Ax7Marantz7,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 85f, PrimaryLfAmount = 0.09f, BandwidthHz = 17500f, HighShelfDb = -0.1f,
            CoreSat = 0.012f, CoreLfHz = 48f, SeAmount = 1f, Amount = 0.09f, Hysteresis = 0.035f,
            Source = "Marantz 7 / PAS-class line iron residual (cascade pre, no speaker OT)"
        },
        Psu = new AmpPsuData { SagAmount = 0.04f, PowerAttack = 0.010f, PowerRelease = 0.0016f,
            PreAttackScale = 1.3f, PreReleaseScale = 1.4f, PowerRailWeight = 0.3f, G2SagScale = 0f,
            Source = "Classic tube pre B+ (mild sag under cascade)" },
        NfbBeta = 0.10f, SpeakerLoad = 0f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0.70f },
        },
        Note = "Marantz 7 / PAS cascade · mild NFB · partial Ck · light pre sag",
    };

    /// <summary>
    /// Two-stage driver line pack, treated as a line stage. Beta 0.05 is just above the 0.04
    /// threshold, so compensation is 0.12. Both stages use 0.78 partial cathode bypass.
    /// </summary>
    private static TubeAmpPassivePack At7DriverLine() => new()
    {
        AmpId = TubeAmpId.At7DriverLine,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 88f, PrimaryLfAmount = 0.07f, BandwidthHz = 17800f, HighShelfDb = 0f,
            CoreSat = 0.010f, CoreLfHz = 50f, SeAmount = 1f, Amount = 0.07f, Hysteresis = 0.03f,
            Source = "Williamson-driver line residual · medium-μ dual cascade"
        },
        Psu = new AmpPsuData { SagAmount = 0.03f, PowerAttack = 0.011f, PowerRelease = 0.0018f,
            PreAttackScale = 1.35f, PreReleaseScale = 1.45f, PowerRailWeight = 0.28f, G2SagScale = 0f,
            Source = "Stiff line B+ (driver-stage class)" },
        NfbBeta = 0.05f, SpeakerLoad = 0f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.78f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.78f },
        },
        Note = "12AT7 driver line · mild NFB · partial Ck · dry iron",
    };

    /// <summary>
    /// Two-stage dual line pack. Beta 0.05 gives compensation 0.12. The first stage is bypassed to
    /// 0.85 and the second fully.
    /// </summary>
    private static TubeAmpPassivePack Sn7Line() => new()
    {
        AmpId = TubeAmpId.Sn7Line,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 88f, PrimaryLfAmount = 0.065f, BandwidthHz = 18000f, HighShelfDb = 0f,
            CoreSat = 0.009f, CoreLfHz = 52f, SeAmount = 1f, Amount = 0.065f, Hysteresis = 0.028f,
            Source = "Classic American dual line residual · 6SN7 cascade"
        },
        Psu = new AmpPsuData { SagAmount = 0.025f, PowerAttack = 0.012f, PowerRelease = 0.0019f,
            PreAttackScale = 1.4f, PreReleaseScale = 1.5f, PowerRailWeight = 0.26f, G2SagScale = 0f,
            Source = "Stiff dual-line B+" },
        NfbBeta = 0.05f, SpeakerLoad = 0f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.85f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "6SN7 American dual line · mild NFB · classic couple",
    };

    /// <summary>
    /// Two-stage high-gain line pack with a slight −0.08 dB high shelf. Beta 0.08 gives line-class
    /// compensation 0.12. Iron Amount 0.085 stays under 0.12, so the line-stage flag still holds.
    /// </summary>
    private static TubeAmpPassivePack Sl7Line() => new()
    {
        AmpId = TubeAmpId.Sl7Line,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 82f, PrimaryLfAmount = 0.08f, BandwidthHz = 17200f, HighShelfDb = -0.08f,
            CoreSat = 0.011f, CoreLfHz = 48f, SeAmount = 1f, Amount = 0.085f, Hysteresis = 0.032f,
            Source = "Citation-class high-μ dual line residual · 6SL7 cascade"
        },
        Psu = new AmpPsuData { SagAmount = 0.035f, PowerAttack = 0.010f, PowerRelease = 0.0016f,
            PreAttackScale = 1.3f, PreReleaseScale = 1.4f, PowerRailWeight = 0.3f, G2SagScale = 0f,
            Source = "Classic high-μ pre B+ (mild cascade sag)" },
        NfbBeta = 0.08f, SpeakerLoad = 0f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0.70f },
        },
        Note = "6SL7 Citation line · mild NFB · partial Ck · light pre sag",
    };

    /// <summary>
    /// Single-stage line front and the only line pack here with a nonzero G2SagScale (0.4). Because
    /// Enrich treats it as a line stage, it still receives no G2 network.
    /// </summary>
    private static TubeAmpPassivePack Ef86Line() => new()
    {
        AmpId = TubeAmpId.Ef86Line,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 92f, PrimaryLfAmount = 0.06f, BandwidthHz = 16800f, HighShelfDb = -0.05f,
            CoreSat = 0.009f, CoreLfHz = 55f, SeAmount = 1f, Amount = 0.07f, Hysteresis = 0.028f,
            Source = "Mullard voltage-pentode line residual · fixed G2 front"
        },
        Psu = new AmpPsuData { SagAmount = 0.03f, PowerAttack = 0.011f, PowerRelease = 0.0017f,
            PreAttackScale = 1.35f, PreReleaseScale = 1.45f, PowerRailWeight = 0.28f, G2SagScale = 0.4f,
            Source = "Quiet pre B+ · light G2 rail sense" },
        NfbBeta = 0.08f, SpeakerLoad = 0f,
        Stages = new[] { new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.70f } },
        Note = "EF86 line front · mild NFB · voltage-pentode couple",
    };

    /// <summary>
    /// Single-stage driver line pack with a stiff supply (sag 0.018). Beta 0.02 gives the lower
    /// line compensation of 0.04.
    /// </summary>
    private static TubeAmpPassivePack E5687Line() => new()
    {
        AmpId = TubeAmpId.E5687Line,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 95f, PrimaryLfAmount = 0.055f, BandwidthHz = 18800f, HighShelfDb = 0f,
            CoreSat = 0.007f, CoreLfHz = 55f, SeAmount = 1f, Amount = 0.055f, Hysteresis = 0.022f,
            Source = "High-current dual buffer residual · SET driver line class"
        },
        Psu = new AmpPsuData { SagAmount = 0.018f, PowerAttack = 0.013f, PowerRelease = 0.0021f,
            PreAttackScale = 1.45f, PreReleaseScale = 1.55f, PowerRailWeight = 0.22f, G2SagScale = 0f,
            Source = "Stiff driver B+ (minimal sag)" },
        NfbBeta = 0.02f, SpeakerLoad = 0f,
        Stages = new[] { new AmpStagePassive { StageIndex = 0, CoupleC = 220e-9f, CoupleR = 220e3f, CathodeBypass = 1f } },
        Note = "5687 driver line · near open · dry iron · stiff supply",
    };

    /// <summary>
    /// SE open-loop pack. SeAmount 1 sets the SE flag, and SpeakerLoad 0.92 clears the line flag.
    /// Iron Amount 0.72 is above 0.4, so it gets the 0.22 kΩ G2 network. Beta 0 leaves compensation
    /// at 0, and ChokeInput becomes 0.55 if not already positive. No stage is cathode-bypassed.
    /// </summary>
    private static TubeAmpPassivePack We300bSe() => new()
    {
        AmpId = TubeAmpId.We300bSe,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 38f, PrimaryLfAmount = 0.62f, BandwidthHz = 9200f, HighShelfDb = -0.6f,
            CoreSat = 0.11f, CoreLfHz = 55f, SeAmount = 1f, Amount = 0.72f, Hysteresis = 0.26f,
            Source = "SE 300B OT order-of-mag (air-gap Lp ~10–20 H class) · WE monoblock family"
        },
        Psu = new AmpPsuData { SagAmount = 0.18f, PowerAttack = 0.0055f, PowerRelease = 0.00065f, PreAttackScale = 1.2f,
            PreReleaseScale = 1.3f, PowerRailWeight = 0.82f, G2SagScale = 0f,
            Source = "Classic SE DHT supply · slow recovery (valve rectifier class)" },
        NfbBeta = 0f, SpeakerLoad = 0.92f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "WE 300B SE · open loop · SE iron · slow B+ bloom · full speaker Z",
    };

    /// <summary>
    /// SE open-loop pack with the lowest primary corner among the SE packs (32 Hz) and the largest
    /// iron Amount in this file (0.78). Enrich gives it the same SE defaults: the 0.22 kΩ G2
    /// network, zero compensation and the 0.55 choke blend.
    /// </summary>
    private static TubeAmpPassivePack We845Se() => new()
    {
        AmpId = TubeAmpId.We845Se,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 32f, PrimaryLfAmount = 0.68f, BandwidthHz = 8800f, HighShelfDb = -0.75f,
            CoreSat = 0.12f, CoreLfHz = 48f, SeAmount = 1f, Amount = 0.78f, Hysteresis = 0.30f,
            Source = "SE 845 HV OT order-of-mag (higher Lp / air-gap) · SET royalty class"
        },
        Psu = new AmpPsuData { SagAmount = 0.16f, PowerAttack = 0.005f, PowerRelease = 0.0006f, PreAttackScale = 1.15f,
            PreReleaseScale = 1.25f, PowerRailWeight = 0.85f, G2SagScale = 0f,
            Source = "HV SE supply · slow recovery" },
        NfbBeta = 0f, SpeakerLoad = 0.9f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "845 SE · open loop · grand SE iron · speaker load",
    };

    /// <summary>
    /// SE open-loop pack with the smallest SE iron Amount (0.68). That is still above 0.4, so it
    /// gets the triode-strap G2 network and the SE choke-input value of 0.55.
    /// </summary>
    private static TubeAmpPassivePack A3Se() => new()
    {
        AmpId = TubeAmpId.A3Se,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 42f, PrimaryLfAmount = 0.58f, BandwidthHz = 9800f, HighShelfDb = -0.55f,
            CoreSat = 0.10f, CoreLfHz = 52f, SeAmount = 1f, Amount = 0.68f, Hysteresis = 0.24f,
            Source = "SE 2A3 OT order-of-mag · RCA monoblock family"
        },
        Psu = new AmpPsuData { SagAmount = 0.15f, PowerAttack = 0.006f, PowerRelease = 0.00075f, PreAttackScale = 1.2f,
            PreReleaseScale = 1.3f, PowerRailWeight = 0.8f, G2SagScale = 0f,
            Source = "RCA SE DHT supply class" },
        NfbBeta = 0f, SpeakerLoad = 0.9f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "2A3 SE · open loop · SE iron · elegant H2 class",
    };

    /// <summary>
    /// Push-pull pack: SeAmount 0.10 and SpeakerLoad 0.85 put it in the push-pull branch. It gets
    /// the 0.47 kΩ / 10 µF G2 default and compensation 0.18 + 0.28/2 = 0.32. Its id is not in the
    /// choke list, so its supply is not blended.
    /// </summary>
    private static TubeAmpPassivePack El34UlPp() => new()
    {
        AmpId = TubeAmpId.El34UlPp,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 28f, PrimaryLfAmount = 0.34f, BandwidthHz = 12500f, HighShelfDb = -0.18f,
            CoreSat = 0.04f, CoreLfHz = 65f, SeAmount = 0.10f, Amount = 0.5f, Hysteresis = 0.05f,
            Source = "Plitron PAT-4006-CFB (Koren Table 2 SPICE OT) · UL ~43% · Williamson/ST-70 class"
        },
        Psu = new AmpPsuData { SagAmount = 0.12f, PowerAttack = 0.012f, PowerRelease = 0.0015f, PreAttackScale = 1.35f,
            PreReleaseScale = 1.45f, PowerRailWeight = 0.78f, G2SagScale = 1.15f,
            Source = "ST-70 / Williamson B+ · SS or stiff valve rect class" },
        NfbBeta = 0.28f, SpeakerLoad = 0.85f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "EL34 UL PP · design NFB · Plitron-class iron · firm PSU",
    };

    /// <summary>
    /// Push-pull pack with beta 0.30, giving compensation 0.18 + 0.15 = 0.33. The 0.47 kΩ G2
    /// default applies, and the supply keeps its ChokeInput.
    /// </summary>
    private static TubeAmpPassivePack Kt88UlPp() => new()
    {
        AmpId = TubeAmpId.Kt88UlPp,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 26f, PrimaryLfAmount = 0.32f, BandwidthHz = 12800f, HighShelfDb = -0.12f,
            CoreSat = 0.035f, CoreLfHz = 60f, SeAmount = 0.08f, Amount = 0.46f, Hysteresis = 0.04f,
            Source = "Plitron PAT-4006-CFB (Koren Table 2) · UL 40% · heavy PP / MC275-topology family"
        },
        Psu = new AmpPsuData { SagAmount = 0.11f, PowerAttack = 0.014f, PowerRelease = 0.0017f, PreAttackScale = 1.4f,
            PreReleaseScale = 1.5f, PowerRailWeight = 0.8f, G2SagScale = 1.1f,
            Source = "Stiff American high-power B+ class" },
        NfbBeta = 0.30f, SpeakerLoad = 0.78f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "KT88 UL PP · heavy NFB · tight iron · stiff rails",
    };

    /// <summary>
    /// Push-pull pack with low iron residual (Amount 0.28, still at least 0.12). SpeakerLoad 0.42
    /// is above 0.05, so it gets the default speaker before the family swap. Beta 0.35 gives
    /// compensation 0.355.
    /// </summary>
    private static TubeAmpPassivePack Mc275() => new()
    {
        AmpId = TubeAmpId.Mc275,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 28f, PrimaryLfAmount = 0.08f, BandwidthHz = 16500f, HighShelfDb = -0.05f,
            CoreSat = 0.018f, CoreLfHz = 55f, SeAmount = 0.06f, Amount = 0.28f, Hysteresis = 0.02f,
            Source = "MC275-class Unity Coupled OT (bifilar · high k · tight LF · wide BW)"
        },
        Psu = new AmpPsuData { SagAmount = 0.07f, PowerAttack = 0.016f, PowerRelease = 0.0017f, PreAttackScale = 1.45f,
            PreReleaseScale = 1.55f, PowerRailWeight = 0.78f, G2SagScale = 0.95f,
            Source = "MC275-class stiff high-power B+ (low sag · firm rails)" },
        NfbBeta = 0.35f, SpeakerLoad = 0.42f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.60f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "275Mc · Unity Coupled · heavy NFB · stiff rails · low residual",
    };

    /// <summary>
    /// The only four-stage pack in this file. Beta 0.36 gives compensation 0.18 + 0.18 = 0.36.
    /// SpeakerLoad 0.40 still earns the default speaker.
    /// </summary>
    private static TubeAmpPassivePack Mc1502() => new()
    {
        AmpId = TubeAmpId.Mc1502,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 26f, PrimaryLfAmount = 0.09f, BandwidthHz = 15800f, HighShelfDb = -0.06f,
            CoreSat = 0.020f, CoreLfHz = 52f, SeAmount = 0.06f, Amount = 0.30f, Hysteresis = 0.022f,
            Source = "MC1502-class Unity Coupled OT 150 W (bifilar · tight LF · stiff core)"
        },
        Psu = new AmpPsuData { SagAmount = 0.065f, PowerAttack = 0.0165f, PowerRelease = 0.0018f, PreAttackScale = 1.48f,
            PreReleaseScale = 1.58f, PowerRailWeight = 0.8f, G2SagScale = 0.92f,
            Source = "MC1502-class stiff high-power B+ (quieter / stiffer than classic 75 W UC)" },
        NfbBeta = 0.36f, SpeakerLoad = 0.40f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.62f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 330e3f, CathodeBypass = 0.58f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.52f },
            new AmpStagePassive { StageIndex = 3, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "1502Mc · Unity Coupled 150 W · heavy NFB · stiff rails · low residual",
    };

    /// <summary>
    /// Push-pull pack with beta 0.34, giving compensation 0.35. SpeakerLoad 0.45 and three coupling
    /// stages, the last fully bypassed.
    /// </summary>
    private static TubeAmpPassivePack Mc240() => new()
    {
        AmpId = TubeAmpId.Mc240,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 28f, PrimaryLfAmount = 0.10f, BandwidthHz = 16000f, HighShelfDb = -0.06f,
            CoreSat = 0.020f, CoreLfHz = 54f, SeAmount = 0.07f, Amount = 0.30f, Hysteresis = 0.022f,
            Source = "MC240-class Unity Coupled OT (bifilar · tight LF · 6L6 stereo)"
        },
        Psu = new AmpPsuData { SagAmount = 0.075f, PowerAttack = 0.0155f, PowerRelease = 0.0017f, PreAttackScale = 1.42f,
            PreReleaseScale = 1.52f, PowerRailWeight = 0.77f, G2SagScale = 0.98f,
            Source = "MC240-class stiff UC B+ (classic stereo chassis rails)" },
        NfbBeta = 0.34f, SpeakerLoad = 0.45f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.58f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "240Mc · Unity Coupled 6L6 · heavy NFB · stiff rails · soundstage control",
    };

    /// <summary>
    /// Push-pull pack with the lowest non-line SpeakerLoad here (0.38) and the lowest sag (0.06)
    /// among the power packs. Beta 0.36 gives compensation 0.36.
    /// </summary>
    private static TubeAmpPassivePack Mc75() => new()
    {
        AmpId = TubeAmpId.Mc75,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 30f, PrimaryLfAmount = 0.06f, BandwidthHz = 17000f, HighShelfDb = -0.04f,
            CoreSat = 0.016f, CoreLfHz = 55f, SeAmount = 0.05f, Amount = 0.26f, Hysteresis = 0.018f,
            Source = "MC75-class Unity Coupled monoblock OT (bifilar · tightest LF · mono)"
        },
        Psu = new AmpPsuData { SagAmount = 0.06f, PowerAttack = 0.017f, PowerRelease = 0.0016f, PreAttackScale = 1.48f,
            PreReleaseScale = 1.58f, PowerRailWeight = 0.79f, G2SagScale = 0.92f,
            Source = "MC75-class stiff monoblock B+ (quiet rails · lowest sag)" },
        NfbBeta = 0.36f, SpeakerLoad = 0.38f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.62f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "75Mc · Unity Coupled mono · heavy NFB · stiff rails · image lock",
    };

    /// <summary>
    /// Push-pull pack whose first stage uses a 330 kΩ coupling resistor. Beta 0.27 gives
    /// compensation 0.315, and the 0.47 kΩ G2 default applies.
    /// </summary>
    private static TubeAmpPassivePack ZionMb() => new()
    {
        AmpId = TubeAmpId.ZionMb,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 28f, PrimaryLfAmount = 0.34f, BandwidthHz = 12500f, HighShelfDb = -0.16f,
            CoreSat = 0.04f, CoreLfHz = 58f, SeAmount = 0.12f, Amount = 0.52f, Hysteresis = 0.055f,
            Source = "Citation-V monoblock UL OT class · 6L6GC / 7027A iron · ~5k a-a"
        },
        Psu = new AmpPsuData { SagAmount = 0.11f, PowerAttack = 0.012f, PowerRelease = 0.0015f, PreAttackScale = 1.35f,
            PreReleaseScale = 1.45f, PowerRailWeight = 0.78f, G2SagScale = 1.08f,
            Source = "Citation monoblock high-power B+ (American moderate-stiff rails)" },
        NfbBeta = 0.27f, SpeakerLoad = 0.82f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 330e3f, CathodeBypass = 0.60f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "ZionMb · Citation-V mono UL · 4×6L6 · firm NFB · wide stage",
    };

    /// <summary>
    /// Push-pull pack with a 330 kΩ first-stage resistor and beta 0.30, giving compensation 0.33.
    /// Its supply is not on the choke-blend list.
    /// </summary>
    private static TubeAmpPassivePack Marantz9() => new()
    {
        AmpId = TubeAmpId.Marantz9,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 26f, PrimaryLfAmount = 0.32f, BandwidthHz = 13000f, HighShelfDb = -0.14f,
            CoreSat = 0.036f, CoreLfHz = 56f, SeAmount = 0.10f, Amount = 0.48f, Hysteresis = 0.048f,
            Source = "Marantz Model 9 monoblock OT class · EL34 UL · refined imaging iron"
        },
        Psu = new AmpPsuData { SagAmount = 0.10f, PowerAttack = 0.013f, PowerRelease = 0.0016f, PreAttackScale = 1.38f,
            PreReleaseScale = 1.48f, PowerRailWeight = 0.76f, G2SagScale = 1.05f,
            Source = "Marantz 9-class monoblock B+ (quiet rails · moderate sag)" },
        NfbBeta = 0.30f, SpeakerLoad = 0.80f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 330e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "Marantz9 · EL34 UL mono · refined NFB · legendary imaging residual",
    };

    /// <summary>
    /// Push-pull pack whose id is on the choke-blend list, so ChokeInput becomes 0.35 if not
    /// already positive. It has the highest G2SagScale here (1.2). Beta 0.3 gives compensation
    /// 0.33.
    /// </summary>
    private static TubeAmpPassivePack Mullard520() => new()
    {
        AmpId = TubeAmpId.Mullard520,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 50f, PrimaryLfAmount = 0.40f, BandwidthHz = 11500f, HighShelfDb = -0.30f,
            CoreSat = 0.055f, CoreLfHz = 72f, SeAmount = 0.14f, Amount = 0.58f, Hysteresis = 0.075f,
            Source = "Mullard 5-20 application OT class · UL ~43% · British PP iron"
        },
        Psu = new AmpPsuData { SagAmount = 0.13f, PowerAttack = 0.011f, PowerRelease = 0.0014f, PreAttackScale = 1.3f,
            PreReleaseScale = 1.4f, PowerRailWeight = 0.76f, G2SagScale = 1.2f,
            Source = "Mullard 5-20 paper supply class (valve rect bloom mild)" },
        NfbBeta = 0.3f, SpeakerLoad = 0.84f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.65f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "Mullard 5-20 · EF86 couple network · UL iron · design NFB",
    };

    /// <summary>
    /// Push-pull pack on the choke-blend list (ChokeInput 0.35 when unset). It has the warmest
    /// push-pull supply attack (0.010). Beta 0.26 gives compensation 0.31. Both driver stages use
    /// 220 kΩ resistors.
    /// </summary>
    private static TubeAmpPassivePack QuadII() => new()
    {
        AmpId = TubeAmpId.QuadII,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 52f, PrimaryLfAmount = 0.42f, BandwidthHz = 10800f, HighShelfDb = -0.35f,
            CoreSat = 0.058f, CoreLfHz = 68f, SeAmount = 0.16f, Amount = 0.6f, Hysteresis = 0.08f,
            Source = "Quad II / Leak TL OT class · KT66 UL · British iron warmth"
        },
        Psu = new AmpPsuData { SagAmount = 0.14f, PowerAttack = 0.010f, PowerRelease = 0.0013f, PreAttackScale = 1.25f,
            PreReleaseScale = 1.35f, PowerRailWeight = 0.75f, G2SagScale = 1.12f,
            Source = "Classic British PP supply (milder rails than US stiff)" },
        NfbBeta = 0.26f, SpeakerLoad = 0.84f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.70f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "Quad II class · warm UL iron · moderate NFB · classic couple",
    };

    /// <summary>
    /// Compact push-pull pack on the choke-blend list. Its −0.4 dB high shelf is the steepest among
    /// the non-SE packs. Beta 0.28 gives compensation 0.32.
    /// </summary>
    private static TubeAmpPassivePack El84Leak() => new()
    {
        AmpId = TubeAmpId.El84Leak,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 55f, PrimaryLfAmount = 0.36f, BandwidthHz = 10500f, HighShelfDb = -0.4f,
            CoreSat = 0.06f, CoreLfHz = 75f, SeAmount = 0.15f, Amount = 0.52f, Hysteresis = 0.07f,
            Source = "Leak Stereo 20 / Mullard 5-10 compact OT · UL ~43%"
        },
        Psu = new AmpPsuData { SagAmount = 0.13f, PowerAttack = 0.011f, PowerRelease = 0.0014f, PreAttackScale = 1.3f,
            PreReleaseScale = 1.4f, PowerRailWeight = 0.76f, G2SagScale = 1.18f,
            Source = "Compact British UL supply class" },
        NfbBeta = 0.28f, SpeakerLoad = 0.8f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.6f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "Leak S20 class · compact UL iron · design NFB",
    };

    /// <summary>
    /// SE pack with a strapped multi-grid output. Unlike the other SE packs, its G2SagScale is
    /// nonzero (0.9). Iron Amount 0.70 is above 0.4, so it gets the 0.22 kΩ G2 network, zero
    /// compensation and the 0.55 choke blend.
    /// </summary>
    private static TubeAmpPassivePack El34SeTriode() => new()
    {
        AmpId = TubeAmpId.El34SeTriode,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 40f, PrimaryLfAmount = 0.60f, BandwidthHz = 9500f, HighShelfDb = -0.5f,
            CoreSat = 0.10f, CoreLfHz = 55f, SeAmount = 1f, Amount = 0.70f, Hysteresis = 0.22f,
            Source = "SE multi-grid triode-strap OT (air-gap class) · SET-pentode family"
        },
        Psu = new AmpPsuData { SagAmount = 0.16f, PowerAttack = 0.0065f, PowerRelease = 0.0008f, PreAttackScale = 1.2f,
            PreReleaseScale = 1.3f, PowerRailWeight = 0.82f, G2SagScale = 0.9f,
            Source = "SE power supply · slow recovery (triode-strap G2 follows plate)" },
        NfbBeta = 0f, SpeakerLoad = 0.9f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "EL34 SE TRI · open loop · SE iron · slow sag",
    };

    /// <summary>
    /// Strapped SE pack like the one above, with G2SagScale 0.85 and iron Amount 0.74. It gets the
    /// same SE G2 network and choke-input value.
    /// </summary>
    private static TubeAmpPassivePack Kt88SeTriode() => new()
    {
        AmpId = TubeAmpId.Kt88SeTriode,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 36f, PrimaryLfAmount = 0.64f, BandwidthHz = 9000f, HighShelfDb = -0.55f,
            CoreSat = 0.115f, CoreLfHz = 52f, SeAmount = 1f, Amount = 0.74f, Hysteresis = 0.25f,
            Source = "SE multi-grid triode-strap OT (giant SET class) · KT88 air-gap iron"
        },
        Psu = new AmpPsuData { SagAmount = 0.17f, PowerAttack = 0.0058f, PowerRelease = 0.0007f, PreAttackScale = 1.2f,
            PreReleaseScale = 1.3f, PowerRailWeight = 0.84f, G2SagScale = 0.85f,
            Source = "SE power supply · slow recovery (triode-strap G2 follows plate)" },
        NfbBeta = 0f, SpeakerLoad = 0.9f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "KT88 SE TRI · open loop · SE iron · slow sag",
    };

    /// <summary>
    /// Stiff push-pull pack with a heavily bypassed first stage (0.85). Beta 0.32 gives
    /// compensation 0.34. It is not on the choke list, so its supply keeps its ChokeInput.
    /// </summary>
    private static TubeAmpPassivePack ArcVtKt88() => new()
    {
        AmpId = TubeAmpId.ArcVtKt88,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 40f, PrimaryLfAmount = 0.30f, BandwidthHz = 13200f, HighShelfDb = -0.10f,
            CoreSat = 0.035f, CoreLfHz = 62f, SeAmount = 0.07f, Amount = 0.45f, Hysteresis = 0.045f,
            Source = "Modern CFB / stiff PP iron · ARC VT-class · UL ~40%"
        },
        Psu = new AmpPsuData { SagAmount = 0.09f, PowerAttack = 0.015f, PowerRelease = 0.0019f, PreAttackScale = 1.45f,
            PreReleaseScale = 1.55f, PowerRailWeight = 0.72f, G2SagScale = 1.05f,
            Source = "Regulated / stiff modern high-end supply class" },
        NfbBeta = 0.32f, SpeakerLoad = 0.76f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.85f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "ARC VT class · stiff iron + rails · heavy NFB · modern couple",
    };

    /// <summary>
    /// Push-pull pack with SeAmount 0.18, below 0.65, so it takes the push-pull G2 default even
    /// though its G2SagScale is 0. It is on the choke list. Beta 0.12 gives compensation 0.24, and
    /// its last stage is unbypassed.
    /// </summary>
    private static TubeAmpPassivePack We300bPp() => new()
    {
        AmpId = TubeAmpId.We300bPp,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 45f, PrimaryLfAmount = 0.36f, BandwidthHz = 10500f, HighShelfDb = -0.35f,
            CoreSat = 0.055f, CoreLfHz = 60f, SeAmount = 0.18f, Amount = 0.58f, Hysteresis = 0.09f,
            Source = "300B PP OT class · DHT push-pull iron (even cancel, residual SE air)"
        },
        Psu = new AmpPsuData { SagAmount = 0.14f, PowerAttack = 0.0075f, PowerRelease = 0.00095f, PreAttackScale = 1.25f,
            PreReleaseScale = 1.35f, PowerRailWeight = 0.78f, G2SagScale = 0f,
            Source = "DHT PP supply · moderate bloom (between SE slow and UL stiff)" },
        NfbBeta = 0.12f, SpeakerLoad = 0.88f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.35f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.45f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "300B PP · light NFB · PP iron · mild DHT sag",
    };

    /// <summary>
    /// Push-pull pack with the highest non-SE SeAmount (0.20) and the lowest push-pull beta (0.10),
    /// giving compensation 0.23. It is on the choke list, so ChokeInput becomes 0.35 when unset.
    /// </summary>
    private static TubeAmpPassivePack A3Pp() => new()
    {
        AmpId = TubeAmpId.A3Pp,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 48f, PrimaryLfAmount = 0.38f, BandwidthHz = 10200f, HighShelfDb = -0.38f,
            CoreSat = 0.052f, CoreLfHz = 62f, SeAmount = 0.20f, Amount = 0.56f, Hysteresis = 0.085f,
            Source = "2A3 PP OT class · classic DHT push-pull iron"
        },
        Psu = new AmpPsuData { SagAmount = 0.135f, PowerAttack = 0.008f, PowerRelease = 0.001f, PreAttackScale = 1.25f,
            PreReleaseScale = 1.35f, PowerRailWeight = 0.77f, G2SagScale = 0f,
            Source = "Classic 2A3 PP supply class" },
        NfbBeta = 0.10f, SpeakerLoad = 0.88f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.35f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.45f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 0f },
        },
        Note = "2A3 PP · light NFB · PP iron · mild DHT sag",
    };

    /// <summary>
    /// Push-pull pack with the lowest primary corner in this file (25 Hz) and the lowest supply
    /// rail weight (0.7). Beta 0.32 gives compensation 0.34.
    /// </summary>
    private static TubeAmpPassivePack Arc6550() => new()
    {
        AmpId = TubeAmpId.Arc6550,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 25f, PrimaryLfAmount = 0.28f, BandwidthHz = 13200f, HighShelfDb = -0.08f,
            CoreSat = 0.03f, CoreLfHz = 58f, SeAmount = 0.06f, Amount = 0.42f, Hysteresis = 0.035f,
            Source = "Plitron PAT-4006-CFB (Koren Table 2) · stiff modern PP · ARC 6550-class UL 40%"
        },
        Psu = new AmpPsuData { SagAmount = 0.085f, PowerAttack = 0.0155f, PowerRelease = 0.002f, PreAttackScale = 1.5f,
            PreReleaseScale = 1.55f, PowerRailWeight = 0.7f, G2SagScale = 1.08f,
            Source = "Regulated modern high-end supply (stiffer than classic UL)" },
        NfbBeta = 0.32f, SpeakerLoad = 0.76f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.85f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "ARC 6550 · stiff iron + rails · heavy NFB · modern couple",
    };

    /// <summary>
    /// Push-pull pack with 220 kΩ on both driver stages and beta 0.28, giving compensation 0.32. It
    /// is not on the choke list, so its supply passes through unblended.
    /// </summary>
    private static TubeAmpPassivePack Mc6L6() => new()
    {
        AmpId = TubeAmpId.Mc6L6,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 50f, PrimaryLfAmount = 0.40f, BandwidthHz = 11000f, HighShelfDb = -0.32f,
            CoreSat = 0.055f, CoreLfHz = 70f, SeAmount = 0.15f, Amount = 0.56f, Hysteresis = 0.075f,
            Source = "McIntosh / classic US 6L6GC OT class · UL ~43% · warm American iron"
        },
        Psu = new AmpPsuData { SagAmount = 0.125f, PowerAttack = 0.0115f, PowerRelease = 0.00145f, PreAttackScale = 1.3f,
            PreReleaseScale = 1.4f, PowerRailWeight = 0.77f, G2SagScale = 1.12f,
            Source = "Classic American PP supply (moderate rails)" },
        NfbBeta = 0.28f, SpeakerLoad = 0.85f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.7f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "MC 6L6 · warm UL iron · design NFB · 6SN7 couple class",
    };

    /// <summary>
    /// Compact push-pull pack with beta 0.26, giving compensation 0.31. SpeakerLoad 0.82 earns the
    /// default speaker before the family swap, and the 0.47 kΩ G2 default applies.
    /// </summary>
    private static TubeAmpPassivePack Fisher7591() => new()
    {
        AmpId = TubeAmpId.Fisher7591,
        Iron = new AmpIronData
        {
            PrimaryLfHz = 54f, PrimaryLfAmount = 0.37f, BandwidthHz = 10800f, HighShelfDb = -0.35f,
            CoreSat = 0.058f, CoreLfHz = 72f, SeAmount = 0.16f, Amount = 0.54f, Hysteresis = 0.07f,
            Source = "Fisher / Scott compact OT class · 7591A UL ~43%"
        },
        Psu = new AmpPsuData { SagAmount = 0.13f, PowerAttack = 0.011f, PowerRelease = 0.0014f, PreAttackScale = 1.3f,
            PreReleaseScale = 1.4f, PowerRailWeight = 0.76f, G2SagScale = 1.15f,
            Source = "Compact US console UL supply class" },
        NfbBeta = 0.26f, SpeakerLoad = 0.82f,
        Stages = new[]
        {
            new AmpStagePassive { StageIndex = 0, CoupleC = 0.10e-6f, CoupleR = 470e3f, CathodeBypass = 0.55f },
            new AmpStagePassive { StageIndex = 1, CoupleC = 0.10e-6f, CoupleR = 220e3f, CathodeBypass = 0.5f },
            new AmpStagePassive { StageIndex = 2, CoupleC = 220e-9f, CoupleR = 100e3f, CathodeBypass = 1f },
        },
        Note = "Fisher 7591 · compact UL iron · design NFB · classic couple",
    };
}
