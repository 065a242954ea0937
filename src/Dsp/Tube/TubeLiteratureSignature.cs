/*
 * Maps tube bottles and amplifier models onto a small set of families, each with fixed harmonic
 * levels (H2, H3, H4, IMD, fundamental RMS) and scalars for feedback, supply sag and output-iron
 * colour. BottleTarget and AmpTarget pick a family and adjust its levels; AmpTarget does this per
 * amp, either scaling them or replacing them. Both then blend the result with a seed target from
 * the calibrator or the amp catalog, weighting the family side more heavily. ApplyPassiveVoicing
 * uses the same family scalars to rebuild the PSU, NFB and iron parts of a passive pack and
 * carries the other parts over as given. Ids are normalized before any family matching, and the
 * class holds no state between calls.
 */
using System;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Literature-derived harmonic intent + topology scalars per tube/amp family.
/// </summary>
public static class TubeLiteratureSignature
{
    /// <summary>
    /// Families fall into line-stage, single-ended, push-pull DHT and UL push-pull groups.
    /// FamilyForBottle never returns SeTriodeStrap or PpDht, so those two are reached only through
    /// amp ids.
    /// </summary>
    public enum Family
    {
        // Low-distortion line — transparent / wire-like
        LineCleanHighGm,
        LineBuffer,
        LineDriverMedMu,
        // Line cascade — tube colour on surface
        LineHighMu,
        LineDualMed,
        LineVoltagePent,
        // Direct heat class A
        SeDht,
        // SE pentode with triode strap / multi-grid
        SeTriodeStrap,
        // Push-pull DHT class A
        PpDht,
        // UL pentode PP — British / Mullard / quad warm-firm
        UlPpBritish,
        // UL pentode PP — American KT88/KT66/6550 firm-clean
        UlPpAmerican,
        UlPpCompact,
    }

    /// <summary>
    /// Immutable per-family value set. Fam builds a new one on each call with an object
    /// initializer, so any property left unset reads as zero or null.
    /// </summary>
    public readonly struct Signature
    {
        /// <summary>
        /// Fam sets this to the requested family, except in its discard arm, which reports
        /// LineDualMed.
        /// </summary>
        public Family Family { get; init; }
        /// <summary>
        /// H2, H3, H4 and Imd are copied into harmonic targets. AmpTarget and BlendTargets later
        /// clamp them to fixed ranges, so a value outside those ranges here would not survive.
        /// </summary>
        public float H2 { get; init; }
        public float H3 { get; init; }
        public float H4 { get; init; }
        public float Imd { get; init; }
        /// <summary>
        /// Becomes the target's FundRms. BlendTargets uses it only when the seed's own FundRms is
        /// 0.05 or below.
        /// </summary>
        public float FundRms { get; init; }
        /// <summary>NFB multiplier on β (0 = open loop, 1 = library listening β).</summary>
        public float NfbScale { get; init; }
        /// <summary>Sag amount multiplier (0.6 = stiff American rail, 1.2 = compliant).</summary>
        public float SagScale { get; init; }
        /// <summary>Iron low-shelf depth multiplier.</summary>
        public float IronColourScale { get; init; }
        /// <summary>Extra HF compensation added to the NFB network — stiff circuits get bite.</summary>
        public float ExtraNfbComp { get; init; }
        /// <summary>
        /// Descriptors and Source are joined with " · " into target notes, passive-pack notes and
        /// the DescribeAmp string.
        /// </summary>
        public string Descriptors { get; init; }
        public string Source { get; init; }

        /// <summary>
        /// Copies the four harmonic levels and FundRms into a calibrator target. The note is
        /// Descriptors · Source, and the suffix is appended only when it is neither null nor empty,
        /// so ToTarget("bottle") ends in " · bottle".
        /// </summary>
        public TubeSignatureCalibrator.HarmonicTarget ToTarget(string noteSuffix = null)
        {
            return new TubeSignatureCalibrator.HarmonicTarget
            {
                H2 = H2,
                H3 = H3,
                H4 = H4,
                Imd = Imd,
                FundRms = FundRms,
                Note = string.IsNullOrEmpty(noteSuffix)
                    ? $"{Descriptors} · {Source}"
                    : $"{Descriptors} · {Source} · {noteSuffix}",
            };
        }
    }

    /// <summary>
    /// Returns the fixed values for a family. Every declared Family has its own arm, so the discard
    /// arm is hit only by a value cast from an undefined number. That arm reports LineDualMed but
    /// carries its own generic numbers, not those of the LineDualMed arm.
    /// </summary>
    static Signature Fam(Family f) => f switch
    {
        Family.LineCleanHighGm => new Signature
        {
            Family = f,
            H2 = 0.0018f, H3 = 0.0004f, H4 = 0.00012f, Imd = 0.0011f,
            FundRms = 0.14f,
            NfbScale = 0.95f,
            SagScale = 0.75f,
            IronColourScale = 0.7f,
            ExtraNfbComp = 0.04f,
            Descriptors = "clean high-gm line · low residual · transparent · slight H2",
            Source = "ECC88/6DJ8 hi-fi consensus · Glass Audio class",
        },
        Family.LineBuffer => new Signature
        {
            Family = f,
            H2 = 0.00095f, H3 = 0.00028f, H4 = 0.00008f, Imd = 0.0006f,
            FundRms = 0.13f,
            NfbScale = 0.85f,
            SagScale = 0.7f,
            IronColourScale = 0.6f,
            ExtraNfbComp = 0.02f,
            Descriptors = "buffer class · near-wire · minimal colour",
            Source = "RCA 12AU7 buffer OP class",
        },
        Family.LineDriverMedMu => new Signature
        {
            Family = f,
            H2 = 0.0048f, H3 = 0.0015f, H4 = 0.00030f, Imd = 0.0030f,
            FundRms = 0.16f,
            NfbScale = 1.0f,
            SagScale = 0.85f,
            IronColourScale = 0.75f,
            ExtraNfbComp = 0.06f,
            Descriptors = "medium-μ driver · presence · moderate H2",
            Source = "12AT7 driver literature class",
        },
        Family.LineHighMu => new Signature
        {
            Family = f,
            H2 = 0.0095f, H3 = 0.0019f, H4 = 0.00050f, Imd = 0.0055f,
            FundRms = 0.17f,
            NfbScale = 1.05f,
            SagScale = 0.9f,
            IronColourScale = 0.8f,
            ExtraNfbComp = 0.08f,
            Descriptors = "high-μ line · earlier H2 bloom · classic cascade character",
            Source = "12AX7/6SL7 PAS/Marantz 7 class · Morgan Jones-type notes",
        },
        Family.LineDualMed => new Signature
        {
            Family = f,
            H2 = 0.0022f, H3 = 0.00048f, H4 = 0.00014f, Imd = 0.0014f,
            FundRms = 0.14f,
            NfbScale = 0.95f,
            SagScale = 0.8f,
            IronColourScale = 0.75f,
            ExtraNfbComp = 0.05f,
            Descriptors = "medium-μ dual · smooth · classic American dual-triode line",
            Source = "RCA 6SN7GT dual OP class",
        },
        Family.LineVoltagePent => new Signature
        {
            Family = f,
            H2 = 0.0032f, H3 = 0.0019f, H4 = 0.00035f, Imd = 0.0024f,
            FundRms = 0.15f,
            NfbScale = 1.05f,
            SagScale = 0.85f,
            IronColourScale = 0.78f,
            ExtraNfbComp = 0.07f,
            Descriptors = "voltage-pentode front · defined mid · quiet · mild residual",
            Source = "Mullard EF86 application class",
        },
        Family.SeDht => new Signature
        {
            Family = f,
            H2 = 0.022f, H3 = 0.0009f, H4 = 0.0029f, Imd = 0.012f,
            FundRms = 0.14f,
            NfbScale = 0.15f,
            SagScale = 1.25f,
            IronColourScale = 1.18f,
            ExtraNfbComp = 0.0f,
            Descriptors = "SE DHT · H2-dominant · romantic bloom · open-loop · slow recovery",
            Source = "WE 300B / RCA 2A3 / 845 SET consensus",
        },
        Family.SeTriodeStrap => new Signature
        {
            Family = f,
            H2 = 0.018f, H3 = 0.002f, H4 = 0.0025f, Imd = 0.010f,
            FundRms = 0.14f,
            NfbScale = 0.20f,
            SagScale = 1.15f,
            IronColourScale = 1.12f,
            ExtraNfbComp = 0.0f,
            Descriptors = "SE triode-strap multi-grid · SET-ish H2 · open-loop giant",
            Source = "EL34/KT88 SE triode-strap class notes",
        },
        Family.PpDht => new Signature
        {
            Family = f,
            H2 = 0.0040f, H3 = 0.0026f, H4 = 0.00055f, Imd = 0.0042f,
            FundRms = 0.14f,
            NfbScale = 0.55f,
            SagScale = 1.05f,
            IronColourScale = 1.0f,
            ExtraNfbComp = 0.10f,
            Descriptors = "DHT PP · even cancel · residual H2 still present · light NFB",
            Source = "300B/2A3 PP class literature",
        },
        Family.UlPpBritish => new Signature
        {
            Family = f,
            H2 = 0.0017f, H3 = 0.0068f, H4 = 0.00034f, Imd = 0.0050f,
            FundRms = 0.16f,
            NfbScale = 1.05f,
            SagScale = 1.05f,
            IronColourScale = 1.08f,
            ExtraNfbComp = 0.12f,
            Descriptors = "British UL PP · firm odd · mild body · NFB control · warm iron class",
            Source = "Williamson / ST-70 / Mullard 5-20 / Leak / Quad consensus",
        },
        Family.UlPpAmerican => new Signature
        {
            Family = f,
            H2 = 0.00105f, H3 = 0.0052f, H4 = 0.00024f, Imd = 0.0038f,
            FundRms = 0.15f,
            NfbScale = 1.12f,
            SagScale = 0.88f,
            IronColourScale = 0.92f,
            ExtraNfbComp = 0.14f,
            Descriptors = "American high-power UL · cleaner even · firm odd · stiff rails · controlled",
            Source = "KT88/6550/6L6 UL + CFB-class NFB consensus",
        },
        Family.UlPpCompact => new Signature
        {
            Family = f,
            H2 = 0.0016f, H3 = 0.0050f, H4 = 0.00030f, Imd = 0.0039f,
            FundRms = 0.15f,
            NfbScale = 1.05f,
            SagScale = 1.0f,
            IronColourScale = 1.02f,
            ExtraNfbComp = 0.11f,
            Descriptors = "compact UL PP · mild colour · classic console/receiver power",
            Source = "7591A Fisher/Scott class",
        },
        _ => new Signature
        {
            Family = Family.LineDualMed,
            H2 = 0.0030f, H3 = 0.0010f, H4 = 0.00020f, Imd = 0.0020f,
            FundRms = 0.15f,
            NfbScale = 1.0f,
            SagScale = 1.0f,
            IronColourScale = 1.0f,
            ExtraNfbComp = 0.05f,
            Descriptors = "default line",
            Source = "literature default",
        },
    };

    /// <summary>
    /// Matching is done on the normalized id, so the result follows whatever Normalize returns. Ids
    /// with no arm fall back to LineDualMed.
    /// </summary>
    public static Family FamilyForBottle(TubeModelId id)
    {
        id = TubeModelProfile.Normalize(id);
        return id switch
        {
            TubeModelId.Dj8 => Family.LineCleanHighGm,
            TubeModelId.E5687 => Family.LineCleanHighGm,
            TubeModelId.Au7 => Family.LineBuffer,
            TubeModelId.At7 => Family.LineDriverMedMu,
            TubeModelId.Ax7 => Family.LineHighMu,
            TubeModelId.Sl7 => Family.LineHighMu,
            TubeModelId.Sn7 => Family.LineDualMed,
            TubeModelId.Ef86 => Family.LineVoltagePent,
            TubeModelId.B300 or TubeModelId.A3 or TubeModelId.B845 => Family.SeDht,
            TubeModelId.El34 or TubeModelId.El84 or TubeModelId.Kt66 => Family.UlPpBritish,
            TubeModelId.Kt88 or TubeModelId.U6550 or TubeModelId.L6Gc => Family.UlPpAmerican,
            TubeModelId.U7591 => Family.UlPpCompact,
            _ => Family.LineDualMed,
        };
    }

    /// <summary>
    /// Works the same way for amp ids, with several amp ids sharing one family; per-amp differences
    /// come later, in AmpTarget's switch. Any id without an arm, including None if it survives
    /// normalization, gets LineDualMed.
    /// </summary>
    public static Family FamilyForAmp(TubeAmpId amp)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        return amp switch
        {
            TubeAmpId.Dj8Line or TubeAmpId.E5687Line => Family.LineCleanHighGm,
            TubeAmpId.Au7Buffer => Family.LineBuffer,
            TubeAmpId.At7DriverLine => Family.LineDriverMedMu,
            TubeAmpId.Ax7Marantz7 or TubeAmpId.Sl7Line => Family.LineHighMu,
            TubeAmpId.Sn7Line => Family.LineDualMed,
            TubeAmpId.Ef86Line => Family.LineVoltagePent,
            TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.We845Se => Family.SeDht,
            TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode => Family.SeTriodeStrap,
            TubeAmpId.We300bPp or TubeAmpId.A3Pp => Family.PpDht,
            TubeAmpId.El34UlPp or TubeAmpId.El84Leak or TubeAmpId.Mullard520 or TubeAmpId.QuadII => Family.UlPpBritish,
            TubeAmpId.Kt88UlPp or TubeAmpId.ArcVtKt88 or TubeAmpId.Arc6550 or TubeAmpId.Mc6L6
                or TubeAmpId.Mc275 or TubeAmpId.Mc1502 or TubeAmpId.Mc240 or TubeAmpId.Mc75
                or TubeAmpId.ZionMb or TubeAmpId.Marantz9 or TubeAmpId.ValveKingAi => Family.UlPpAmerican,
            TubeAmpId.Fisher7591 => Family.UlPpCompact,
            _ => Family.LineDualMed,
        };
    }

    /// <summary>
    /// Builds the target for a bare bottle: family values weighted 0.72 against the calibrator's
    /// published seed at 0.28.
    /// </summary>
    public static TubeSignatureCalibrator.HarmonicTarget BottleTarget(TubeModelId id)
    {
        id = TubeModelProfile.Normalize(id);
        // The id is normalized both here and again inside FamilyForBottle. The seed lookup
        // receives the normalized id.
        var sig = Fam(FamilyForBottle(id));
        // The note built here does not carry through, because BlendTargets writes its note
        // argument instead.
        var lit = sig.ToTarget("bottle");
        var seed = TubeSignatureCalibrator.TargetForPublishedSeed(id);
        // Example: a seed H2 of 0.003 blended with LineHighMu's 0.0095 gives 0.003×0.28 +
        // 0.0095×0.72 = 0.00768, which is inside the H2 clamp of 0.00015–0.08.
        return BlendTargets(seed, lit, 0.72f, sig.Descriptors + " · " + sig.Source + " · bottle path");
    }

    /// <summary>Literature target for full amp path (bottle + CKT + iron + NFB context).</summary>
    public static TubeSignatureCalibrator.HarmonicTarget AmpTarget(TubeAmpId amp)
    {
        amp = TubeAmpCatalog.Normalize(amp);
        // None has no amp family of its own, so the full-amp target falls back to the Dj8 bottle
        // target.
        if (amp == TubeAmpId.None)
            return BottleTarget(TubeModelId.Dj8);

        var sig = Fam(FamilyForAmp(amp));
        // The seed is the catalog entry's own harmonic target when Get returns an entry. Otherwise
        // it is the published seed for the amp's bottle, and GetValueOrDefault supplies the enum's
        // default value when BottleFor has none.
        var bottleSeed = TubeAmpCatalog.Get(amp)?.HarmonicTarget
                         ?? TubeSignatureCalibrator.TargetForPublishedSeed(TubeAmpCatalog.BottleFor(amp).GetValueOrDefault());
        var lit = sig.ToTarget("CKT + amp path");
        // These are working copies of the family levels, which the switch below edits. Amps
        // without a case keep the family values unchanged and get an empty note.
        var h2 = sig.H2; var h3 = sig.H3; var h4 = sig.H4; var imd = sig.Imd;
        var note = "";
        // Cases take two forms. The line packages scale the family levels down: Dj8Line H2 becomes
        // 0.0018×0.85 = 0.00153. The rest replace some or all levels with fixed numbers. Any level
        // a case leaves unset keeps its family value; Au7Buffer, for instance, scales only H2 and
        // H3 and keeps LineBuffer's H4 of 0.00008 and IMD of 0.0006.
        switch (amp)
        {
            // Line-only packages: seed mostly bottle; keep gentle literature nudge
            case TubeAmpId.Dj8Line: h2 *= 0.85f; h3 *= 0.8f; h4 *= 0.75f; imd *= 0.82f; note = "linestage package (light NFB)"; break;
            case TubeAmpId.Au7Buffer: h2 *= 0.8f; h3 *= 0.78f; note = "buffer package"; break;
            case TubeAmpId.Ax7Marantz7: h2 *= 0.9f; h3 *= 0.85f; note = "cascade line + mild NFB"; break;

            // SE classics — published scalars
            case TubeAmpId.We300bSe: h2 = 0.0225f; h3 = 0.00085f; h4 = 0.0030f; note = "WE 300B SE open-loop"; break;
            case TubeAmpId.A3Se: h2 = 0.0195f; h3 = 0.00095f; h4 = 0.0026f; note = "RCA 2A3 SE elegant"; break;

            // UL PP — published scalars
            case TubeAmpId.El34UlPp: h2 = 0.00165f; h3 = 0.0070f; h4 = 0.00034f; imd = 0.0052f; note = "Williamson/ST-70 UL class"; break;
            case TubeAmpId.Mullard520: h2 = 0.0015f; h3 = 0.0066f; note = "Mullard 5-20 EF86+UL"; break;
            case TubeAmpId.El84Leak: h2 = 0.0017f; h3 = 0.0055f; note = "Leak EL84 compact UL"; break;
            case TubeAmpId.QuadII: h2 = 0.0017f; h3 = 0.0065f; note = "Quad II KT66 British warm UL"; break;
            case TubeAmpId.Kt88UlPp: h2 = 0.0010f; h3 = 0.0050f; h4 = 0.00022f; imd = 0.0036f; note = "KT88 UL heavy NFB class"; break;
            case TubeAmpId.ValveKingAi:
                h2 = 0.0055f; h3 = 0.00025f; h4 = 0.0010f; imd = 0.0012f;
                note = "GLORIOUS Valve King AI · lush H2 silk · H3 whisper · golden H4 · like no other";
                break;
            case TubeAmpId.Mc275:
                h2 = 0.00048f; h3 = 0.00095f; h4 = 0.00010f; imd = 0.00090f;
                note = "275Mc Unity Coupled · Stereophile-class low residual";
                break;
            case TubeAmpId.Mc1502:
                h2 = 0.00055f; h3 = 0.0011f; h4 = 0.00012f; imd = 0.00105f;
                note = "1502Mc Unity Coupled 150 W · Mac UC family residual";
                break;
            case TubeAmpId.Mc240:
                h2 = 0.00062f; h3 = 0.00115f; h4 = 0.00012f; imd = 0.00105f; note = "240Mc Unity Coupled 6L6 · Mac UC + 6L6 mid colour";
                break;
            case TubeAmpId.Mc75:
                h2 = 0.00042f; h3 = 0.00088f; h4 = 0.00009f; imd = 0.00082f;
                note = "75Mc Unity Coupled monoblock · Mac UC image lock";
                break;
            case TubeAmpId.ZionMb:
                h2 = 0.00125f; h3 = 0.0046f; h4 = 0.00026f; imd = 0.0036f;
                note = "ZionMb Citation-V monoblock · 6L6 UL soundstage";
                break;
            case TubeAmpId.Marantz9:
                h2 = 0.0011f; h3 = 0.0042f; h4 = 0.00022f; imd = 0.0032f;
                note = "Marantz9 EL34 UL monoblock · legendary imaging residual";
                break;
            case TubeAmpId.ArcVtKt88:
                h2 = 0.00075f; h3 = 0.0045f; h4 = 0.00016f; imd = 0.0030f;
                note = "ARC VT-class stiff NFB · cleaner than classic KT88 UL";
                break;
            case TubeAmpId.Arc6550:
                h2 = 0.00105f; h3 = 0.0049f; h4 = 0.00022f; imd = 0.0035f;
                note = "6550 US beam UL · firmer than EL34, fuller than ARC VT";
                break;
            case TubeAmpId.Mc6L6:
                h2 = 0.00155f; h3 = 0.0055f; h4 = 0.0003f; imd = 0.0042f; note = "6L6GC UL mild American colour (warmer than KT88)"; break;
            case TubeAmpId.Fisher7591:
                h2 = 0.00165f; h3 = 0.0052f; h4 = 0.0003f; imd = 0.0040f; note = "7591A console UL · polite compact power"; break;
            // Both amps mapped to SeTriodeStrap replace all four levels, so that family's own
            // harmonic values never reach these targets. Only its FundRms, descriptors and source
            // still apply.
            case TubeAmpId.El34SeTriode:
                h2 = 0.0195f; h3 = 0.0019f; h4 = 0.0027f; imd = 0.0105f; note = "EL34 SE triode-strap · open-loop SET-ish mid drama"; break;
            case TubeAmpId.Kt88SeTriode:
                h2 = 0.0205f; h3 = 0.0020f; h4 = 0.0029f; imd = 0.0110f; note = "KT88 SE triode-strap · giant SET scale + H2 bloom"; break;
            // PpDht behaves the same way: both of its amps set all four levels, leaving only the
            // family's FundRms and text in use.
            case TubeAmpId.We300bPp:
                h2 = 0.0042f; h3 = 0.0026f; h4 = 0.00060f; imd = 0.0045f; note = "300B PP even cancel · residual H2 romance retained"; break;
            case TubeAmpId.A3Pp:
                h2 = 0.0038f; h3 = 0.0024f; h4 = 0.00052f; imd = 0.0040f; note = "2A3 PP light NFB · elegant residual H2"; break;
            // Sn7Line, Ef86Line, Sl7Line and E5687Line likewise replace all four levels with
            // numbers near their family's, so only the family FundRms and text carry through for
            // them.
            case TubeAmpId.Sn7Line: h2 = 0.0024f; h3 = 0.00052f; h4 = 0.00015f; imd = 0.0015f; note = "6SN7 smooth dual · less glass than 6DJ8"; break;
            case TubeAmpId.Ef86Line: h2 = 0.0034f; h3 = 0.0020f; h4 = 0.00038f; imd = 0.0025f; note = "EF86 voltage front · focused mid · quiet"; break;
            case TubeAmpId.Sl7Line: h2 = 0.0088f; h3 = 0.0018f; h4 = 0.00048f; imd = 0.0052f; note = "6SL7 high-μ dual · Citation-class bloom"; break;
            case TubeAmpId.E5687Line:
                h2 = 0.0013f; h3 = 0.00035f; h4 = 0.00010f; imd = 0.00085f; note = "5687 high-current dual · transparent driver"; break;
            case TubeAmpId.We845Se:
                h2 = 0.023f; h3 = 0.00088f; h4 = 0.0031f; imd = 0.0125f; note = "845 HV SET · grand scale · slow monumental bloom"; break;
        }
        // Clamps the edited levels before blending. The H2 and H3 floors here (0.0002 and 0.00015)
        // sit above those in BlendTargets (0.00015 and 0.00012), so this step bounds the
        // literature side.
        var final = new TubeSignatureCalibrator.HarmonicTarget
        {
            H2 = Math.Clamp(h2, 0.0002f, 0.08f),
            H3 = Math.Clamp(h3, 0.00015f, 0.05f),
            H4 = Math.Clamp(h4, 0.00005f, 0.02f),
            Imd = Math.Clamp(imd, 0.0003f, 0.05f),
            FundRms = sig.FundRms,
            Note = $"{sig.Descriptors} · {note} · {sig.Source}",
        };
        // Weights literature at 0.78 and the seed at 0.22. Example: a seed H3 of 0.004 and a final
        // H3 of 0.0070 give 0.00088 + 0.00546 = 0.00634.
        return BlendTargets(bottleSeed, final, 0.78f, final.Note);
    }

    /// <summary>Apply literature iron + NFB + sag scalars to passive pack.</summary>
    public static TubeAmpPassivePack ApplyPassiveVoicing(in TubeAmpPassivePack p)
    {
        // A None pack is returned unchanged, before any normalization, so no family scalars or
        // notes are added.
        if (p.AmpId == TubeAmpId.None)
            return p;
        // The pack's AmpId is normalized only inside FamilyForAmp. The AmpId written into the new
        // pack is the original value.
        var sig = Fam(FamilyForAmp(p.AmpId));

        AmpPsuData? psu = p.Psu;
        // Each part is rebuilt only when present. A null part stays null, and the "?? p.X"
        // fallbacks below then keep the original.
        if (psu is { } pp)
        {
            // Sag is multiplied by SagScale and clamped to 0.01–0.32. A sag of 0.2 under SeDht's
            // 1.25 gives 0.25, while 0.3 would give 0.375 and clamp to 0.32. PowerRelease is
            // multiplied by 0.92 for the two SE families and by 1.08 for UlPpAmerican, both
            // clamped to 0.0004–0.004. Other families' release and all other fields are copied.
            psu = new AmpPsuData
            {
                SagAmount = Math.Clamp(pp.SagAmount * sig.SagScale, 0.01f, 0.32f),
                PowerAttack = pp.PowerAttack,
                PowerRelease = sig.Family is Family.SeDht or Family.SeTriodeStrap
                    ? Math.Clamp(pp.PowerRelease * 0.92f, 0.0004f, 0.004f)
                    : sig.Family == Family.UlPpAmerican
                        ? Math.Clamp(pp.PowerRelease * 1.08f, 0.0004f, 0.004f)
                        : pp.PowerRelease,
                PreAttackScale = pp.PreAttackScale,
                PreReleaseScale = pp.PreReleaseScale,
                PowerRailWeight = pp.PowerRailWeight,
                G2SagScale = pp.G2SagScale,
                ChokeInput = pp.ChokeInput,
                Source = pp.Source + " · lit sag×" + sig.SagScale.ToString("0.00"),
            };
        }

        AmpNfbNetwork? nfb = p.Nfb;
        if (nfb is { } n)
        {
            // A negative Beta is kept as is. A non-negative Beta is scaled by NfbScale and capped
            // at 0.42, so SeDht's 0.15 turns a beta of 0.2 into 0.03.
            var beta = n.Beta >= 0f ? Math.Clamp(n.Beta * sig.NfbScale, 0f, 0.42f) : n.Beta;
            // CompAmount gets the family's ExtraNfbComp added to it, capped at 0.5. The two poles
            // are copied.
            nfb = new AmpNfbNetwork
            {
                Beta = beta,
                MidPole = n.MidPole,
                SlowPole = n.SlowPole,
                CompAmount = Math.Clamp(n.CompAmount + sig.ExtraNfbComp, 0f, 0.50f),
                Source = n.Source + " · lit NFB",
            };
        }

        AmpIronData? iron = p.Iron;
        // Iron is rebuilt only when IronColourScale differs from 1 by more than 0.02, so a family
        // such as PpDht at 1.0 leaves iron untouched, note included. When applied, the LF amount,
        // core saturation, overall amount and hysteresis are each scaled by the same factor under
        // their own clamps. Frequencies, the shelf and the SE amount are copied.
        if (iron is { } ir && Math.Abs(sig.IronColourScale - 1f) > 0.02f)
        {
            iron = new AmpIronData
            {
                PrimaryLfHz = ir.PrimaryLfHz,
                PrimaryLfAmount = Math.Clamp(ir.PrimaryLfAmount * sig.IronColourScale, 0.04f, 0.85f),
                BandwidthHz = ir.BandwidthHz,
                HighShelfDb = ir.HighShelfDb,
                CoreSat = Math.Clamp(ir.CoreSat * sig.IronColourScale, 0.005f, 0.25f),
                CoreLfHz = ir.CoreLfHz,
                SeAmount = ir.SeAmount,
                Amount = Math.Clamp(ir.Amount * sig.IronColourScale, 0.04f, 0.90f),
                Hysteresis = Math.Clamp(ir.Hysteresis * sig.IronColourScale, 0.01f, 0.4f),
                Source = ir.Source + " · lit iron×" + sig.IronColourScale.ToString("0.00"),
            };
        }

        // NfbBeta is taken from the rebuilt network only when that network exists with a
        // non-negative Beta; otherwise the pack's previous NfbBeta stays. Feeding this method's
        // output back in scales sag, beta and iron a second time and appends the descriptors
        // again.
        return new TubeAmpPassivePack
        {
            AmpId = p.AmpId,
            Iron = iron ?? p.Iron,
            Psu = psu ?? p.Psu,
            Nfb = nfb ?? p.Nfb,
            G2 = p.G2,
            Speaker = p.Speaker,
            NfbBeta = nfb is { Beta: >= 0f } ? nfb.Value.Beta : p.NfbBeta,
            SpeakerLoad = p.SpeakerLoad,
            Stages = p.Stages,
            Note = string.IsNullOrEmpty(p.Note) ? sig.Descriptors : p.Note + " · " + sig.Descriptors,
        };
    }

    /// <summary>
    /// The printed name is the argument as passed, while the family comes from its normalized form.
    /// </summary>
    public static string DescribeAmp(TubeAmpId amp)
    {
        var sig = Fam(FamilyForAmp(amp));
        return $"{amp}: {sig.Descriptors} [{sig.Source}]";
    }

    /// <summary>
    /// Linear mix of two targets: each level is seed×(1−litWeight) + lit×litWeight, then clamped.
    /// litWeight is first clamped to 0–1, so 1 yields the literature levels and 0 the seed levels,
    /// both still subject to the clamps.
    /// </summary>
    static TubeSignatureCalibrator.HarmonicTarget BlendTargets(
        TubeSignatureCalibrator.HarmonicTarget seed,
        TubeSignatureCalibrator.HarmonicTarget lit,
        float litWeight,
        string note)
    {
        litWeight = Math.Clamp(litWeight, 0f, 1f);
        var seedW = 1f - litWeight;
        // FundRms is not mixed: the seed's value wins when it is above 0.05, and lit's is used
        // otherwise, so a zeroed seed still gives a nonzero fundamental. Note comes only from the
        // argument, never from either input.
        return new TubeSignatureCalibrator.HarmonicTarget
        {
            H2 = Math.Clamp(seed.H2 * seedW + lit.H2 * litWeight, 0.00015f, 0.08f),
            H3 = Math.Clamp(seed.H3 * seedW + lit.H3 * litWeight, 0.00012f, 0.05f),
            H4 = Math.Clamp(seed.H4 * seedW + lit.H4 * litWeight, 0.00005f, 0.02f),
            Imd = Math.Clamp(seed.Imd * seedW + lit.Imd * litWeight, 0.00025f, 0.05f),
            FundRms = seed.FundRms > 0.05f ? seed.FundRms : lit.FundRms,
            Note = note,
        };
    }
}
