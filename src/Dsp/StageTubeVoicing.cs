using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Tube + Stage coupling: each valve gets its own "width fingerprint" on the stage.
///
/// Instead of one fixed widener for every model, we bias how aggressively mismatch,
/// lateral reverb, and psychoacoustic micro-delays express per tube:
/// <list type="bullet">
/// <item>EL34 / Class A — darker, glued, narrow ancillary side</item>
/// <item>KT88 — focused girth, controlled air</item>
/// <item>EL84 — airy, separated, bright magnitude story</item>
/// <item>12AX7 / 12AU7 / 12AT7 — extremes (AU7 most fixed/narrow, AT7 4D air)</item>
/// <item>Rockers — big fixed side / glué spend</item>
/// </list>
/// </summary>
public readonly struct StageTubeVoicing
{
    /// <summary>Scales <c>mismatchAmount</c> in <c>StageProcessor.ApplyToFrame</c> (replacement, not added cloud).</summary>
    public float MismatchScale { get; init; }

    /// <summary>Scales Haas / psychoacoustic micro-delay in MidPsychoacousticDelay + side Haas.</summary>
    public float ItdScale { get; init; }

    /// <summary>Scales mid mono lift (width mid-lift feedback).</summary>
    public float MidWidthScale { get; init; }

    /// <summary>Scales <c>toneContrast</c> → air shelf / pinna (OmniSoundCore air stack).</summary>
    public float AirScale { get; init; }

    /// <summary>One-pole delay time and amount on high FDN taps (air / spatial bite).</summary>
    public float PinnaScale { get; init; }

    /// <summary>Allpass diffuser retune + tail decorrelation strength.</summary>
    public float ApScale { get; init; }

    /// <summary>
    /// Replaces hard-coded SE harmonic/phase romance (0.35 fixed) with per-tube character.
    /// </summary>
    public float SeRomance { get; init; }

    /// <summary>Ancillary side recording cloud (Sony-style), not primary widen.</summary>
    public float BassSideScale { get; init; }

    /// <summary>Diffuse detail side cloud (ultra-wide / block).</summary>
    public float AirSideScale { get; init; }

    /// <summary>
    /// With the tube off, every model maps to Neutral, so the stage keeps its default width.
    /// </summary>
    public static StageTubeVoicing For(TubeModelId id, bool tubeActive)
    {
        if (!tubeActive)
            return Neutral;

        // Aliases are collapsed to a main id first, so the switch lists only main models.
        id = TubeModelProfile.Normalize(id);
        return id switch
        {
            // Early tube gear: tight, glued, classic focus — narrower wavetable + side spend
            TubeModelId.Dj8 => new StageTubeVoicing { MismatchScale = 0.62f, ItdScale = 0.98f, MidWidthScale = 1.04f, AirScale = 1.0f, PinnaScale = 0.98f, ApScale = 1.02f,
                SeRomance = 0.38f, BassSideScale = 0.99f, AirSideScale = 1.02f },

            // Yoke Class A: glued core, darker space, neg real / tight magnitude
            TubeModelId.Au7 => new StageTubeVoicing { MismatchScale = 0.38f, ItdScale = 0.9f, MidWidthScale = 0.97f, AirScale = 0.88f, PinnaScale = 0.85f, ApScale = 0.82f,
                SeRomance = 0.28f, BassSideScale = 1.0f, AirSideScale = 0.98f },

            // Modern 12AT7: 4D air / extreme pole-zero — widest magnitude + zero spend
            TubeModelId.At7 => new StageTubeVoicing { MismatchScale = 0.72f, ItdScale = 1.02f, MidWidthScale = 1.08f, AirScale = 1.02f, PinnaScale = 1.12f, ApScale = 1.08f,
                SeRomance = 0.52f, BassSideScale = 0.97f, AirSideScale = 1.04f },

            // 12AX7 twin mode: maximum loop-gain magnitude — absolute widest wavetable
            TubeModelId.Ax7 => new StageTubeVoicing { MismatchScale = 0.88f, ItdScale = 1.06f, MidWidthScale = 1.14f, AirScale = 1.06f, PinnaScale = 1.18f, ApScale = 1.12f,
                SeRomance = 0.68f, BassSideScale = 0.95f, AirSideScale = 1.06f },

            // Rocker DHT: largest zero-pole magnitude spend
            TubeModelId.B300 => new StageTubeVoicing { MismatchScale = 1.38f, ItdScale = 1.14f, MidWidthScale = 1.18f, AirScale = 0.9f, PinnaScale = 0.96f, ApScale = 1.22f,
                SeRomance = 1.0f, BassSideScale = 0.93f, AirSideScale = 0.92f },
            TubeModelId.A3 => new StageTubeVoicing { MismatchScale = 1.26f, ItdScale = 1.1f, MidWidthScale = 1.14f, AirScale = 0.92f, PinnaScale = 0.94f, ApScale = 1.16f,
                SeRomance = 0.92f, BassSideScale = 0.94f, AirSideScale = 0.94f },
            TubeModelId.B845 => new StageTubeVoicing { MismatchScale = 1.35f, ItdScale = 1.12f, MidWidthScale = 1.16f, AirScale = 0.88f, PinnaScale = 0.95f, ApScale = 1.2f,
                SeRomance = 1.0f, BassSideScale = 0.93f, AirSideScale = 0.9f },

            // Power Class A: darkest HF ITD / narrowest side — EL34 = most tempered
            TubeModelId.El34 => new StageTubeVoicing { MismatchScale = 0.32f, ItdScale = 1.0f, MidWidthScale = 1.07f, AirScale = 1.04f, PinnaScale = 1.0f, ApScale = 0.78f,
                SeRomance = 0.18f, BassSideScale = 0.98f, AirSideScale = 1.02f },
            TubeModelId.El84 => new StageTubeVoicing { MismatchScale = 0.3f, ItdScale = 1.0f, MidWidthScale = 1.06f, AirScale = 1.03f, PinnaScale = 1.0f, ApScale = 0.78f,
                SeRomance = 0.18f, BassSideScale = 0.98f, AirSideScale = 1.02f },

            // KT88: fast focused beam — moderate bite, minimal side spend
            TubeModelId.Kt88 => new StageTubeVoicing { MismatchScale = 0.28f, ItdScale = 0.97f, MidWidthScale = 1.05f, AirScale = 1.06f, PinnaScale = 0.96f, ApScale = 0.74f,
                SeRomance = 0.14f, BassSideScale = 0.99f, AirSideScale = 1.04f },

            // 6550: slightly rounder than KT88, also tight/focused — no extra spend
            TubeModelId.U6550 => new StageTubeVoicing { MismatchScale = 0.28f, ItdScale = 0.97f, MidWidthScale = 1.04f, AirScale = 1.05f, PinnaScale = 0.96f, ApScale = 0.74f,
                SeRomance = 0.14f, BassSideScale = 0.99f, AirSideScale = 1.03f },
            TubeModelId.Kt66 => new StageTubeVoicing { MismatchScale = 0.32f, ItdScale = 1.0f, MidWidthScale = 1.07f, AirScale = 1.02f, PinnaScale = 0.98f, ApScale = 0.8f,
                SeRomance = 0.2f, BassSideScale = 0.98f, AirSideScale = 1.02f },

            TubeModelId.L6Gc => new StageTubeVoicing { MismatchScale = 0.34f, ItdScale = 1.0f, MidWidthScale = 1.08f, AirScale = 1.02f, PinnaScale = 1.0f, ApScale = 0.8f,
                SeRomance = 0.22f, BassSideScale = 0.97f, AirSideScale = 1.02f },

            // SL7 / SN7: brittle clean — wider silicon, still cheaper than class A spend
            TubeModelId.Sl7 => new StageTubeVoicing { MismatchScale = 0.85f, ItdScale = 1.05f, MidWidthScale = 1.12f, AirScale = 1.04f, PinnaScale = 1.14f, ApScale = 1.1f,
                SeRomance = 0.62f, BassSideScale = 0.96f, AirSideScale = 1.05f },
            TubeModelId.Sn7 => new StageTubeVoicing { MismatchScale = 0.7f, ItdScale = 1.0f, MidWidthScale = 1.06f, AirScale = 0.98f, PinnaScale = 1.0f, ApScale = 1.04f,
                SeRomance = 0.45f, BassSideScale = 0.98f, AirSideScale = 1.0f },

            TubeModelId.Ef86 => new StageTubeVoicing { MismatchScale = 0.4f, ItdScale = 1.02f, MidWidthScale = 1.05f, AirScale = 1.0f, PinnaScale = 1.05f, ApScale = 1.0f,
                SeRomance = 0.35f, BassSideScale = 0.97f, AirSideScale = 1.02f },

            TubeModelId.E5687 => new StageTubeVoicing { MismatchScale = 0.55f, ItdScale = 0.95f, MidWidthScale = 1.02f, AirScale = 0.96f, PinnaScale = 0.92f, ApScale = 0.95f,
                SeRomance = 0.35f, BassSideScale = 0.99f, AirSideScale = 1.0f },
            TubeModelId.U7591 => new StageTubeVoicing { MismatchScale = 0.32f, ItdScale = 1.0f, MidWidthScale = 1.07f, AirScale = 1.03f, PinnaScale = 1.0f, ApScale = 0.79f,
                SeRomance = 0.2f, BassSideScale = 0.98f, AirSideScale = 1.02f },

            _ => Neutral
        };
    }

    /// <summary>
    /// Neutral keeps romance at 0.35 and mismatch at 0.55; every other scale is 1.0, meaning no
    /// change.
    /// </summary>
    public static StageTubeVoicing Neutral { get; } = new StageTubeVoicing
    {
        MismatchScale = 0.55f, ItdScale = 1.0f, MidWidthScale = 1.0f, AirScale = 1.0f, PinnaScale = 1.0f, ApScale = 1.0f,
        SeRomance = 0.35f, BassSideScale = 1.0f, AirSideScale = 1.0f
    };
}
