/*
 * Helpers for the upsampling target setting: fixed-rate lookup in Hz, range normalization, cycle
 * order and display labels, plus the quality label used in the resampler report.
 */
namespace IxvoTo.Core.Dsp.Upsample;

public static class UpsampleTargetUtil
{
    /// <summary>
    /// Only the four fixed-rate members map to Hz; Off, DeviceMax and any other value give null.
    /// </summary>
    public static int? FixedRateHz(UpsampleTarget t) => t switch
    {
        UpsampleTarget.Rate96k => 96_000,
        UpsampleTarget.Rate192k => 192_000,
        UpsampleTarget.Rate384k => 384_000,
        UpsampleTarget.Rate768k => 768_000,
        _ => null
    };

    /// <summary>
    /// A member whose underlying integer is negative or above 768000 becomes Off; all other values
    /// pass through unchanged.
    /// </summary>
    public static UpsampleTarget Normalize(UpsampleTarget t) =>
        (int)t is < 0 or > 768_000 ? UpsampleTarget.Off : t;

    /// <summary>
    /// The cycle runs Off, DeviceMax, then 96k up to 768k, and wraps back to Off.
    /// </summary>
    public static UpsampleTarget Next(UpsampleTarget t) => t switch
    {
        UpsampleTarget.Off => UpsampleTarget.DeviceMax,
        UpsampleTarget.DeviceMax => UpsampleTarget.Rate96k,
        UpsampleTarget.Rate96k => UpsampleTarget.Rate192k,
        UpsampleTarget.Rate192k => UpsampleTarget.Rate384k,
        UpsampleTarget.Rate384k => UpsampleTarget.Rate768k,
        _ => UpsampleTarget.Off
    };

    public static string Label(UpsampleTarget t) => t switch
    {
        UpsampleTarget.Off => "SRC OFF",
        UpsampleTarget.DeviceMax => "SRC MAX",
        UpsampleTarget.Rate96k => "SRC 96k",
        UpsampleTarget.Rate192k => "SRC 192k",
        UpsampleTarget.Rate384k => "SRC 384k",
        UpsampleTarget.Rate768k => "SRC 768k",
        _ => "SRC OFF"
    };

    /// <summary>
    /// Transparent is labelled XHQ, and unknown qualities fall back to HQ.
    /// </summary>
    public static string QualityLabel(UpsampleQuality q) => q switch
    {
        UpsampleQuality.Balanced => "HQ",
        UpsampleQuality.Transparent => "XHQ",
        UpsampleQuality.Fast => "FAST",
        _ => "HQ"
    };
}
