namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Clinic UX: pick an exact amp / generation / topology and see one <see cref="TubeProcessor"/>.
/// No Merlin-style neutral mixer — every id maps to a named amp or generation.
/// </summary>
public readonly struct TubeSignatureDefaults
{
    /// <summary>Exact catalog amp (back-compat alias of <see cref="TubeAmpId"/>).</summary>
    public TubeModelId Id { get; init; }

    /// <summary>Genre-independent. Hero CF 0.25–0.65 (never silent-off sweet spot).</summary>
    public float Drive { get; init; }

    /// <summary>
    /// Together with Drive, this sets how hard the signature is pushed.
    /// </summary>
    public TubeStrength Strength { get; init; }

    public TubeBiasMode Bias { get; init; }

    public float NfbScale { get; init; }

    public TubeUlMode UlMode { get; init; }

    public TubeInterstageMode Interstage { get; init; }

    public bool ValveOnly { get; init; }

    /// <summary>Speaker-load knob 0..1 (0=off/line, 1=hard class).</summary>
    public float SpeakerLoad { get; init; }

    /// <summary>
    /// When true, TubeSoundstageModel.For uses the line-stage table even for power amps.
    /// </summary>
    public bool ReferencePre { get; init; }

    public bool HighFidelityOs { get; init; }

    /// <summary>Gain stages (1 or 2).</summary>
    public int StageStrength { get; init; }

    // ---- Read-only teaching ----
    public bool UlApplicable { get; init; }

    public bool InterstageApplicable { get; init; }

    /// <summary>
    /// Teaching flag: when false, the SpeakerLoad value has no audible role for this id.
    /// </summary>
    public bool SpeakerLoadApplicable { get; init; }

    public bool ReferencePreAvailable { get; init; }

    public bool NfbMeaningful { get; init; }

    public string ShortSummary { get; init; }

    public string Note { get; init; }
}

/// <summary>
/// These predicates classify tube ids so the defaults can set the Applicable flags.
/// </summary>
public static class TubeSignaturePackage
{
    /// <summary>Multi-grid power bottles (UL / UC 6L6+).</summary>
    public static bool IsMultiGridPower(TubeModelId id) => id is
        TubeModelId.El34 or TubeModelId.Kt88 or TubeModelId.El84 or
        TubeModelId.Kt66 or TubeModelId.U6550 or TubeModelId.L6Gc or TubeModelId.U7591;

    /// <summary>SE/PP two-stage driver + output (300B/2A3).</summary>
    public static bool IsTwoStagePower(TubeModelId id) =>
        KorenParams.IsPowerStage(id);

    /// <summary>
    /// Line or preamp small-signal tubes. This list does not overlap IsMultiGridPower.
    /// </summary>
    public static bool IsLinePre(TubeModelId id) =>
        id is TubeModelId.Dj8 or TubeModelId.Au7 or TubeModelId.At7 or TubeModelId.Ax7
            or TubeModelId.Sn7 or TubeModelId.Ef86 or TubeModelId.Sl7 or TubeModelId.E5687;

    /// <summary>
    /// Directly heated single-ended ids: 300B and both 845 variants.
    /// </summary>
    public static bool IsDhtSe(TubeModelId id) =>
        id is TubeModelId.B300 or TubeModelId.B845;

    /// <summary>
    /// Stock settings for a bare bottle: bias, feedback, UL and interstage from the bottle
    /// profile; strength, valve-only, speaker load and oversampling from the bottle's own amp
    /// package; Reference Pre only where published reference data exists.
    /// </summary>
    public static TubeSignatureDefaults For(TubeModelId id)
    {
        id = TubeModelProfile.Normalize(id);
        var p = TubeModelProfile.Get(id);
        TubeAmpProfile? amp = TubeAmpCatalog.Get(TubeAmpCatalog.ForBottle(id));
        bool refAvailable = TubePublishedData.ReferencePre(id).HasValue;
        bool refPre = refAvailable && (amp?.UseReferencePre ?? IsLinePre(id));
        return new TubeSignatureDefaults
        {
            Id = id,
            Drive = refPre ? TubeModelProfile.IdealDriveReferencePre(id) : TubeModelProfile.IdealDrive(id),
            Strength = amp?.Strength ?? TubeStrength.Medium,
            Bias = p.DefaultBias,
            NfbScale = p.DefaultNfbScale,
            UlMode = p.DefaultUlMode,
            Interstage = p.DefaultInterstage,
            ValveOnly = amp?.ValveOnly ?? IsLinePre(id),
            SpeakerLoad = amp?.SpeakerLoad ?? (IsLinePre(id) ? 0f : 0.85f),
            ReferencePre = refPre,
            HighFidelityOs = amp?.HighFidelityOs ?? true,
            StageStrength = amp?.StageStrength ?? (IsTwoStagePower(id) ? 2 : 1),
            UlApplicable = IsMultiGridPower(id),
            InterstageApplicable = IsTwoStagePower(id),
            SpeakerLoadApplicable = IsTwoStagePower(id) || IsMultiGridPower(id),
            ReferencePreAvailable = refAvailable,
            NfbMeaningful = p.NfbAmount > 0f && p.DefaultNfbScale > 0f,
            ShortSummary = amp?.ShortSummary ?? p.ShortName,
            Note = p.Character,
        };
    }
}
