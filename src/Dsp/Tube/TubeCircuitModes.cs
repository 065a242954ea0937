/*
 * Maps the two-way bias and interstage settings to a canonical value, the other setting for
 * cycling, and a short display label.
 */
namespace IxvoTo.Core.Dsp.Tube;

public static class TubeBiasModeUtil
{
    /// <summary>
    /// Any value other than Cathode, including an undefined enum value, folds to Fixed.
    /// </summary>
    public static TubeBiasMode Normalize(TubeBiasMode m) =>
        m == TubeBiasMode.Cathode ? TubeBiasMode.Cathode : TubeBiasMode.Fixed;

    public static TubeBiasMode Next(TubeBiasMode m) =>
        m == TubeBiasMode.Fixed ? TubeBiasMode.Cathode : TubeBiasMode.Fixed;

    public static string ShortLabel(TubeBiasMode m) =>
        m == TubeBiasMode.Cathode ? "CATHODE" : "FIXED";
}

public static class TubeInterstageModeUtil
{
    /// <summary>
    /// Anything but Transformer becomes Rc.
    /// </summary>
    public static TubeInterstageMode Normalize(TubeInterstageMode m) =>
        m == TubeInterstageMode.Transformer ? TubeInterstageMode.Transformer : TubeInterstageMode.Rc;

    public static TubeInterstageMode Next(TubeInterstageMode m) =>
        m == TubeInterstageMode.Rc ? TubeInterstageMode.Transformer : TubeInterstageMode.Rc;

    public static string ShortLabel(TubeInterstageMode m) =>
        m == TubeInterstageMode.Transformer ? "IT XFMR" : "IT RC";
}
