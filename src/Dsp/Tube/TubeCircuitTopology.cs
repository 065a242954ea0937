namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// <b>真实电路拓扑（Real circuit topology）</b> — the chassis <i>schematic</i>, distinct from
/// <see cref="TubeTopologyCatalog"/> (the valve-count dropdown). To model tonality from <b>how many
/// bottles and which stages</b>, each amp is an explicit ordered pipeline of
/// <see cref="TubeCircuitStage"/> wired in series — driver coupled into power.
///
/// Design: <list type="bullet">
/// <item>Identical bottles <b>stack in parallel</b> (multi-bottle push-pull gets its even-order smoothing).</item>
/// <item><b>SE → PP</b>: the same bottle type (e.g. EL34-triode) runs as a single-ended stage AND plugs
/// into a push-pull stage — <b>state continues</b> across the stage boundary (driver→power coupling).</item>
/// <item>Composable <i>or intrinsic</i> both supported: a Quad-II-style fixed chain vs a multi-branch
/// road map assembled from these recipes.</item>
/// </list>
/// This is an <b>approximation harness, not a tube simulator</b>: what it changes is
/// which bottles exist and how they're wired (headroom, stacked sections, coupling memory, LF
/// nonlinearity, OPT) — that's what shifts tonality.
/// </summary>
public readonly struct TubeCircuitStage
{
    /// <summary>Tube type in this chassis stage (drives iData, drive scaling, and which bottle warm cap applies).</summary>
    public TubeModelId Bottle { get; init; }

    /// <summary>
    /// Display label for the stage.
    /// </summary>
    public string Label { get; init; }

    /// <summary>Oversampled-cascade sections this stage occupies.</summary>
    public int SectionCount { get; init; }

    /// <summary>Identical bottles stacked in parallel in this stage (PP pair etc.) — more headroom.</summary>
    public int BottleCount { get; init; }

    /// <summary>Where it sits in the G1/G2 window: ~0.1 linear … 0.55 warm, ≈ 0.3 cathode-biased pentode.</summary>
    public float GridScale { get; init; }

    /// <summary>
    /// Output gain of this stage into the next.
    /// </summary>
    public float OutScale { get; init; }

    /// <summary>
    /// Coupling capacitor value for the inter-stage link.
    /// </summary>
    public float CoupleC { get; init; }

    /// <summary>
    /// Coupling resistor value for the inter-stage link.
    /// </summary>
    public float CoupleR { get; init; }

    /// <summary>Feeds this stage into the next. <see cref="TubeCoupleKind.Direct"/> = DC-coupled.</summary>
    public TubeCoupleKind CoupleToNext { get; init; }

    /// <summary>
    /// Cathode bypass amount for this stage.
    /// </summary>
    public float CathodeBypass { get; init; }

    /// <summary>True for the power stage driving the iron — keeps the SE/PP family picker + post-tap warmth.</summary>
    public bool IsPower { get; init; }

    /// <summary>Power stage only: run the fixed even-mu-tuned PP cancellation (vs SE).</summary>
    public bool PushPull { get; init; }

    /// <summary>
    /// Number of parallel output pairs in a push-pull stage.
    /// </summary>
    public int ParallelPairs { get; init; }

    /// <summary>Force linear drive even when a unified power pipeline is used (e.g. SE-driver → PP-power experiments).</summary>
    public bool LinearOnly { get; init; }

    /// <summary>Swing multiplier applied when a unified power pipeline follows a driver stage with a different iData (PP needs bigger swing).</summary>
    public float DriveScale { get; init; }

    /// <summary>
    /// Role of this stage in the chain.
    /// </summary>
    public TubeCircuitStageRole Role { get; init; }

    /// <summary>Vintage driver-stage coupling tint (0 pure / 1 full).</summary>
    public float ChassisAmt { get; init; }
}

/// <summary>An ordered stage chain = one chassis. Stages run IN SERIES: stage N's plate drives stage N+1's grid.</summary>
public readonly struct TubeCircuitTopology
{
    /// <summary>The catalog chassis this schematic belongs to — used to vet against <see cref="TubeTopologyCatalog"/>'s valve count.</summary>
    public TubeAmpId AmpId { get; init; }

    /// <summary>
    /// Display name of the chassis.
    /// </summary>
    public string Name { get; init; }

    /// <summary>Plain-language valve inventory, e.g. "2× ECC83 + 2× EL34" — what the panel reads instead of a transfer curve.</summary>
    public string ValveInventory { get; init; }

    /// <summary>
    /// Should match the catalog valve count for AmpId.
    /// </summary>
    public int ValveCount { get; init; }

    /// <summary>
    /// Total cascade sections; expected to equal the sum of the stages' SectionCount.
    /// </summary>
    public int SectionCount { get; init; }

    /// <summary>Ordered signal path: first stage near the input, last drives the output iron.</summary>
    public TubeCircuitStage[] Stages { get; init; }

    /// <summary>
    /// Kind of output transformer on the last stage.
    /// </summary>
    public TubeOutputIronKind OutputIron { get; init; }

    /// <summary>Ultra-linear screen-tap percentage (see <see cref="TubePolarity.UlTapPercent"/>).</summary>
    public float UlTapPercent { get; init; }

    /// <summary>Global negative feedback back to the input cathode (0 = none).</summary>
    public float NfbBeta { get; init; }

    /// <summary>
    /// Free-text note for the panel.
    /// </summary>
    public string Note { get; init; }
}
