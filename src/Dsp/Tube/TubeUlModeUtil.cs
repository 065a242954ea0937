using System;

namespace IxvoTo.Core.Dsp.Tube;

public static class TubeUlModeUtil
{
    /// <summary>
    /// Any unknown or out-of-range value maps to Ultralinear.
    /// </summary>
    public static TubeUlMode Normalize(TubeUlMode m) => m switch
    {
        TubeUlMode.Pentode or TubeUlMode.TriodeStrap => m,
        _ => TubeUlMode.Ultralinear,
    };

    /// <summary>
    /// Cycles Ultralinear → Pentode → TriodeStrap → Ultralinear; unknown values restart at
    /// Ultralinear.
    /// </summary>
    public static TubeUlMode Next(TubeUlMode m) => m switch
    {
        TubeUlMode.Ultralinear => TubeUlMode.Pentode,
        TubeUlMode.Pentode => TubeUlMode.TriodeStrap,
        _ => TubeUlMode.Ultralinear,
    };

    public static string ShortLabel(TubeUlMode m) => m switch
    {
        TubeUlMode.Pentode => "PENTODE",
        TubeUlMode.TriodeStrap => "TRIODE",
        _ => "UL",
    };

    public static string LcdToken(TubeUlMode m) => m switch
    {
        TubeUlMode.Pentode => "PENT",
        TubeUlMode.TriodeStrap => "TRI",
        _ => "UL",
    };

    /// <summary>UI percent for the chosen model (40% for KT88/6550, 43% otherwise).</summary>
    public static float PercentFor(TubeModelId id, TubeUlMode mode)
    {
        // Normalized first so an invalid mode is treated as Ultralinear below.
        mode = Normalize(mode);
        switch (id)
        {
            case TubeModelId.El34:
            case TubeModelId.Kt88:
            case TubeModelId.El84:
            case TubeModelId.Ef86:
            case TubeModelId.Kt66:
            case TubeModelId.U6550:
            case TubeModelId.L6Gc:
            case TubeModelId.U7591:
                break;
            default:
                // Unlisted models return 0 for every mode, including TriodeStrap.
                return 0f; // pentode-only models: no UL taps
        }
        return mode switch
        {
            TubeUlMode.Pentode => 0f,
            TubeUlMode.TriodeStrap => 100f,
            _ when id is TubeModelId.Kt88 or TubeModelId.U6550 => 40f,
            _ => 43f,
        };
    }

    /// <summary>
    /// Percent 43 gives a tap of 0.43; values outside 0–100 are clamped first.
    /// </summary>
    public static float UlTapFromPercent(float percent) =>
        Math.Clamp(percent, 0f, 100f) / 100f;

    /// <summary>Nearest mode for LCD when user types a custom percent.</summary>
    public static TubeUlMode NearestMode(float percent)
    {
        percent = Math.Clamp(percent, 0f, 100f);
        // Thresholds split 0–100 into pentode below 15, triode above 75, UL between; 15 and 75
        // themselves count as UL.
        if (percent < 15f) return TubeUlMode.Pentode;
        if (percent > 75f) return TubeUlMode.TriodeStrap;
        return TubeUlMode.Ultralinear;
    }

    public static float UlTapFor(TubeModelId id, TubeUlMode mode) =>
        UlTapFromPercent(PercentFor(id, mode));

    /// <summary>
    /// P-P even-k cancel: pentode screens track plate (full −); UL/triode taps keep more control-grid
    /// asymmetry. UL stays mild (triode strapping has no screen compensation).
    /// </summary>
    public static float PpEvenCancelScaleFromTap(float ulTap01)
    {
        // Clamped so the scale always stays between 0.82 and 1.05.
        float t = Math.Clamp(ulTap01, 0f, 1f);
        // tap=0 pentode → 1.05 · tap=0.43 UL → ~0.95 · tap=1 triode → ~0.82
        return 1.05f - t * 0.23f;
    }

    /// <summary>
    /// Fixed UL tap of 0.42 gives 1.05 − 0.42·0.23 ≈ 0.953; this does not use the per-model 40/43
    /// percent from PercentFor.
    /// </summary>
    public static float PpEvenCancelScale(TubeUlMode mode) => PpEvenCancelScaleFromTap(mode switch
    {
        TubeUlMode.Pentode => 0f,
        TubeUlMode.TriodeStrap => 1f,
        _ => 0.42f,
    });
}
