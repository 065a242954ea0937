/*
 * Declares a three-way distance choice and an Off, Subtle or Medium strength level.
 */
namespace IxvoTo.Core.Dsp;

/// <summary>HFM distance.</summary>
public enum HmfDistance { Near, Mid, Hall }

public enum StageStrength
{
    Off = 0,
    Subtle = 1,
    Medium = 2,
}
