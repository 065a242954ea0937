/*
 * Maps the two strength settings to a wet-chain gain, a canonical value, the next setting for
 * cycling, and a label. Any unknown value normalizes to Medium and gets a gain of 1.
 */
namespace IxvoTo.Core.Dsp.Tube;

public static class TubeStrengthUtil
{
    /// <summary>Wet-chain scale — Subtle 0.55, Medium full (1).</summary>
    public static float WetScale(TubeStrength s) => s == TubeStrength.Subtle ? 0.55f : 1f;

    public static TubeStrength Normalize(TubeStrength s) =>
        s switch { TubeStrength.Subtle or TubeStrength.Medium => s, _ => TubeStrength.Medium };

    public static TubeStrength Next(TubeStrength s) =>
        s == TubeStrength.Subtle ? TubeStrength.Medium : TubeStrength.Subtle;

    public static string Label(TubeStrength s) =>
        s == TubeStrength.Subtle ? "SUBTLE" : "MEDIUM";
}
