/*
 * Read-only value records holding one amp's passive and analog network data: output-transformer
 * iron, power supply, feedback network, screen-grid network, speaker model and per-stage coupling
 * values. A TubeAmpPassivePack groups them for one amp, with each block optional. AmpIronData
 * turns its numbers into TubeOtParams, and Empty builds a pack in which every block is absent and
 * both scalar overrides hold the "none" sentinel.
 */
namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Measured / research-backed per-amp data blocks (<c>docs/amp-data-sourcing.md</c>).
/// Only fill fields cited as <c>measured</c> or <c>inferred</c>; use sentinel (&lt; 0) for
/// unknown scalar spice and let topology defaults apply.
/// </summary>
public readonly struct AmpIronData
{
    public float PrimaryLfHz { get; init; }
    public float PrimaryLfAmount { get; init; }
    public float BandwidthHz { get; init; }
    public float HighShelfDb { get; init; }
    public float CoreSat { get; init; }
    public float CoreLfHz { get; init; }
    public float SeAmount { get; init; }
    public float Amount { get; init; }
    public float Hysteresis { get; init; }
    public string Source { get; init; }

    /// <summary>
    /// Copies the nine numeric fields one to one into a new TubeOtParams. Values below zero pass
    /// through unchanged, and Source is not carried over.
    /// </summary>
    public TubeOtParams ToOtParams() => new()
    {
        PrimaryLfHz = PrimaryLfHz,
        PrimaryLfAmount = PrimaryLfAmount,
        BandwidthHz = BandwidthHz,
        HighShelfDb = HighShelfDb,
        CoreSat = CoreSat,
        CoreLfHz = CoreLfHz,
        SeAmount = SeAmount,
        Amount = Amount,
        Hysteresis = Hysteresis,
    };
}

public readonly struct AmpPsuData
{
    public float SagAmount { get; init; }
    public float PowerAttack { get; init; }
    public float PowerRelease { get; init; }
    public float PreAttackScale { get; init; }
    public float PreReleaseScale { get; init; }
    public float PowerRailWeight { get; init; }
    public float G2SagScale { get; init; }
    public float ChokeInput { get; init; }
    public string Source { get; init; }
}

public readonly struct AmpNfbNetwork
{
    public float Beta { get; init; }
    public float MidPole { get; init; }
    public float SlowPole { get; init; }
    public float CompAmount { get; init; }
    public string Source { get; init; }
}

public readonly struct AmpG2Network
{
    public float StopperKohm { get; init; }
    public float DecoupleUF { get; init; }
    public float DynamicsScale { get; init; }
    public string Source { get; init; }
}

public readonly struct AmpSpeakerModel
{
    public float FsHz { get; init; }
    public float Qts { get; init; }
    public float BassBoost { get; init; }
    public float MidDip { get; init; }
    public float HfRise { get; init; }
    public string Source { get; init; }

    /// <summary>
    /// An expression-bodied property, so each read builds a fresh struct from these fixed numbers.
    /// </summary>
    public static AmpSpeakerModel Default8Ohm2Way => new()
    {
        FsHz = 42f,
        Qts = 0.55f,
        BassBoost = 0.24f,
        MidDip = 0.11f,
        HfRise = 0.09f,
        Source = "Generic 8 Ω 2-way class (Fs≈42 Hz) — not a product speaker",
    };
}

public readonly struct AmpStagePassive
{
    public int StageIndex { get; init; }
    public float CoupleC { get; init; }
    public float CoupleR { get; init; }
    public float CathodeBypass { get; init; }
}

/// <summary>
/// One amp's passive / analog-network pack. Index by <see cref="TubeAmpId"/> cast to int.
/// Null block = use existing TubeOt/TubePsu/TubeNfb/TubeG2/Tmt2Model defaults only.
/// </summary>
public readonly struct TubeAmpPassivePack
{
    public TubeAmpId AmpId { get; init; }
    /// <summary>
    /// A block whose HasValue is false means this amp has no data for it, and the matching defaults
    /// are used instead.
    /// </summary>
    public AmpIronData? Iron { get; init; }
    public AmpPsuData? Psu { get; init; }
    public AmpNfbNetwork? Nfb { get; init; }
    public AmpG2Network? G2 { get; init; }
    public AmpSpeakerModel? Speaker { get; init; }

    /// <summary>Optional global NFB beta override after design computation (&lt; 0 = none).</summary>
    public float NfbBeta { get; init; }
    /// <summary>Optional speaker-load mismatch 0–1 (&lt; 0 = none).</summary>
    public float SpeakerLoad { get; init; }
    /// <summary>
    /// A pack made with default or a bare new() leaves Stages, Note and every Source string null,
    /// unlike Empty, so readers of such packs must handle null.
    /// </summary>
    public AmpStagePassive[] Stages { get; init; }
    public string Note { get; init; }

    /// <summary>
    /// Sets NfbBeta and SpeakerLoad to -1 because a default pack would hold 0, which is a real
    /// value and not the below-zero "none" sentinel. Stages gets the shared empty array, so callers
    /// can loop over it without a null check.
    /// </summary>
    public static TubeAmpPassivePack Empty(TubeAmpId id) => new()
    {
        AmpId = id,
        Iron = null,
        Psu = null,
        Nfb = null,
        G2 = null,
        Speaker = null,
        NfbBeta = -1f,
        SpeakerLoad = -1f,
        Stages = System.Array.Empty<AmpStagePassive>(),
        Note = "",
    };
}
