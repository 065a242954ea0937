namespace IxvoTo.Core.Dsp.Tube;

/// <summary>Inter-stage coupling (detent).</summary>
public enum TubeInterstageMode
{
    /// <summary>Inter-stage RC coupling (plate→coupling cap→grid).</summary>
    Rc,
    /// <summary>Interstage transformer coupling — the Class-A / SE-OT warmth.</summary>
    Transformer,
}

/// <summary>Biasing flavour.</summary>
public enum TubeBiasMode
{
    /// <summary>
    /// Fixed uses a set grid bias; Cathode derives bias from its own cathode current.
    /// </summary>
    Fixed,
    Cathode,
}

/// <summary>
/// Output-iron model for the per-amp catalog.
/// <see cref="LineRc"/> = transformerless line-drive surrogate.
/// </summary>
public enum TubeOutputIronKind
{
    /// <summary>Line-drive — no transformer.</summary>
    LineRc,

    /// <summary>Single-ended output transformer.</summary>
    SeOt,

    /// <summary>Ultralinear push-pull output transformer.</summary>
    UlPpOt,

    /// <summary>
    /// Cathode-feedback output transformer.
    /// </summary>
    CfbOt,

    /// <summary>
    /// Unity-coupled output transformer.
    /// </summary>
    UnityCoupledOt,
}

/// <summary>
/// Role of a logical stage in an ordered tube circuit.
/// </summary>
public enum TubeCircuitStageRole
{
    /// <summary>
    /// Roles a stage can take in the ordered circuit; power stages split into single-ended and
    /// push-pull.
    /// </summary>
    Gain,
    PhaseSplitter,
    Driver,
    PowerSe,
    PowerPp,
    Buffer,
}

/// <summary>How stage k-1 drives k.</summary>
public enum TubeCoupleKind
{
    /// <summary>
    /// None marks the first stage, which has no driver before it.
    /// </summary>
    None,
    Rc,
    InterstageXfmr,
}

/// <summary>Which tube family we model: sets operating-point defaults,
/// screen scale and grid-conduction severity.</summary>
public enum TubeDeviceClass
{
    /// <summary>
    /// Plain triode operating-point model, with no screen scaling.
    /// </summary>
    Triode,
    /// <summary>Pentode / beam in screen-scale model.</summary>
    Pentode,
    /// <summary>Distinct beam personality (KT88/6550 class).</summary>
    Beam,
}

/// <summary>
/// Output stage connection.
/// </summary>
public enum TubeUlMode { Ultralinear, Pentode, TriodeStrap }

/// <summary>Speaker baffle load. Selected per-session or seeded
/// from the active amp's default.</summary>
public enum TubeSpeakerLoadPreset
{
    /// <summary>Use amp catalog default when speaker target engages.</summary>
    AmpDefault,
    /// <summary>
    /// Nominal 8 Ω and 4 Ω speaker loads.
    /// </summary>
    Easy8Ohm,
    Hard4Ohm,
    /// <summary>Electrostatic — reactance-heavy load.</summary>
    Electrostat,
    /// <summary>Idealised 8 Ω resistive.</summary>
    Resistive8,
}
