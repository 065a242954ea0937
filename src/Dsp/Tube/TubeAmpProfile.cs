namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// A complete, curated recipe for one tube amp: bottle, bias, NFB ratio, UL tap,
/// interstage and harmonic shaping.
/// </summary>
public readonly struct TubeAmpProfile
{
    /// <summary>Stable id of the amp.</summary>
    public TubeAmpId Id { get; init; }

    /// <summary>Short chassis name for the picker list (e.g. "5881 Ultra-Linear PP").</summary>
    public string ShortName { get; init; }

    /// <summary>
    /// Full panel name (e.g. "EL84 Ultra-Linear PP (Leak TL/25)").
    /// </summary>
    public string FullName { get; init; }
    /// <summary>
    /// Output valve model used by this amp.
    /// </summary>
    public TubeModelId Bottle { get; init; }
    public string Character { get; init; }
    public string DataSources { get; init; }

    /// <summary>
    /// Input drive level into the tube stage.
    /// </summary>
    public float Drive { get; init; }
    public TubeStrength Strength { get; init; }
    /// <summary>Cathode Bias, Fixed Bias, or Auto.</summary>
    public TubeBiasMode Bias { get; init; }
    /// <summary>
    /// Scale on the negative feedback amount.
    /// </summary>
    public float NfbScale { get; init; }
    public TubeUlMode UlMode { get; init; }
    /// <summary>
    /// Screen tap position on the output transformer, in percent.
    /// </summary>
    public float UlTapPercent { get; init; }
    /// <summary>Transformer interstage mode.</summary>
    public TubeInterstageMode Interstage { get; init; }
    /// <summary>
    /// Restricts processing to the valve path only.
    /// </summary>
    public bool ValveOnly { get; init; }
    /// <summary>
    /// Speaker load setting for the output stage.
    /// </summary>
    public float SpeakerLoad { get; init; }
    public bool HighFidelityOs { get; init; }

    /// <summary>Paired gain-stage count (2 = long-tail pair, typical of push-pull amps).</summary>
    public int StageStrength { get; init; }

    /// <summary>For 12AX7 units, use the reference circuit bias + grid math
    /// instead of the legacy triode operating point.</summary>
    public bool UseReferencePre { get; init; }

    /// <summary>Tube-specific 2H/3H shaping applied to the final voiced output.</summary>
    public TubeSignatureCalibrator.HarmonicTarget HarmonicTarget { get; init; }

    /// <summary>How strongly Even/Odd/4H from the residual path
    /// override the stack tilt while playing (0..1).</summary>
    public float ResidualPrimacy { get; init; }

    /// <summary>Picker hover tooltip — circuit plus source.</summary>
    public string ShortSummary { get; init; }

    /// <summary>Physical count suffix on the collapsed picker row (e.g. "20 tubes").</summary>
    public string ValveInventory { get; init; }
}

/// <summary>One row in the tube-amp picker.</summary>
public readonly struct TubeAmpListEntry
{
    public TubeAmpId Id { get; init; }
    public string ShortName { get; init; }
    public string FullName { get; init; }
    public string Tooltip { get; init; }
}
