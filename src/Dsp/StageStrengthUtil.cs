namespace IxvoTo.Core.Dsp;

/// <summary>Reserved soundstage width — only Subtle or Medium (no full-strength Stage).</summary>
public static class StageStrengthUtil
{
    /// <summary>
    /// Any strength other than Subtle or Medium, including larger enum values, becomes Off.
    /// </summary>
    public static StageStrength Normalize(StageStrength s) =>
        s is StageStrength.Subtle or StageStrength.Medium
            ? s
            : StageStrength.Off;

    /// <summary>Cycle: Off → Subtle → Medium → Off (Stage = Medium).</summary>
    public static StageStrength Next(StageStrength s) =>
        s switch
        {
            StageStrength.Off => StageStrength.Subtle,
            StageStrength.Subtle => StageStrength.Medium,
            _ => StageStrength.Off,
        };

    /// <summary>
    /// Values outside Subtle and Medium read as off, to match Normalize.
    /// </summary>
    public static string ShortLabel(StageStrength s) => s switch
    {
        StageStrength.Subtle => "STAGE · S",
        StageStrength.Medium => "STAGE · M",
        _ => "STAGE OFF",
    };
}
