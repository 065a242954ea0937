namespace IxvoTo.Core.Dsp.Upsample;

/// <summary>
/// Off and DeviceMax are flags; every other value is the output rate in Hz itself, so it can be
/// used as a number directly.
/// </summary>
public enum UpsampleTarget
{
    /// <summary>No upsampling — pass through at source rate.</summary>
    Off = 0,

    /// <summary>Use the device's maximum supported sample rate.</summary>
    DeviceMax = 1,

    /// <summary>Force output to 96000 Hz.</summary>
    Rate96k = 96000,

    /// <summary>Force output to 192000 Hz.</summary>
    Rate192k = 192000,

    /// <summary>Force output to 384000 Hz.</summary>
    Rate384k = 384000,

    /// <summary>Force output to 768000 Hz.</summary>
    Rate768k = 768000,
}

/// <summary>Sinc FIR tuning.</summary>
public enum UpsampleQuality
{
    /// <summary>Default — balanced side-lobe rejection vs taps.</summary>
    Balanced = 0,

    /// <summary>Higher rejection for critical listening comparisons.</summary>
    Transparent = 1,

    /// <summary>Fewer taps — stay on the sinc path, not elliptic.</summary>
    Fast = 2,
}

/// <summary>
/// Documented SRC programs. The elliptic design is quarantined to <see cref="Custom"/> only:
/// it traded fidelity for attenuation and aliased.
/// </summary>
public enum SrcProgram
{
    /// <summary>
    /// Off skips sample-rate conversion even when UpsampleTarget asks for a rate.
    /// </summary>
    Off = 0,
    /// <summary>Linear-phase sinc (reference family).</summary>
    RefLin = 1,
    /// <summary>Minimum-phase family (SoX minimum-latency / I21 fast path).</summary>
    AnalogueMin = 2,
    /// <summary>Legacy elliptic — diagnostic only, never default or A/B.</summary>
    Custom = 3,
}

/// <summary>
/// Linear keeps symmetric impulse timing; Minimum removes pre-ringing but shifts phase.
/// </summary>
public enum UpsamplePhase
{
    Linear = 0,
    Minimum = 1,
}
