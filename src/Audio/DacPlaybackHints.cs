using System;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Optional per-output-device playback policy (same idea as IxvoTo WASAPI WinExclusive).
/// Platform layers (e.g. ALSA on Linux) call <see cref="SetResolver" /> with catalog + helper logic.
/// When no resolver is registered, behaviour matches HiFi macOS <see cref="Default" />.
/// </summary>
public static class DacPlaybackHints
{
    private static bool _enabled = true;
    private static Func<string, Policy?>? _resolver;

    public static bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public static void SetResolver(Func<string, Policy?>? resolver) => _resolver = resolver;

    public static Policy? Get(string? deviceId)
    {
        if (!_enabled)
            return null;
        try
        {
            // An exception thrown by the resolver is swallowed and treated as "no policy", so
            // Resolve falls back to Default.
            return _resolver?.Invoke(deviceId!);
        }
        catch
        {
            return null;
        }
    }

    public static Policy Resolve(string? deviceId) => Get(deviceId) ?? Default;

    /// <summary>
    /// At least source rate; optionally one rung above <paramref name="requestedTargetHz"/> for presets while respecting device max.
    /// Used by DSP graph and by UI helper summaries.
    /// </summary>
    public static int ResolveSrcTargetRate(int sourceRate, int requestedTargetHz, Policy? policy)
    {
        // Below helper level 2 the device ceiling is ignored, and the result is simply the higher
        // of the source rate and the requested rate.
        if (policy is null || policy.HelperLevel < 2)
            return Math.Max(sourceRate, requestedTargetHz);
        // Uses the probed hard ceiling when it is set; otherwise it is derived from the catalog
        // max and the soft cap.
        int eff = policy.EffectiveDeviceMaxHz > 0
            ? policy.EffectiveDeviceMaxHz
            : DacRateLadder.EffectiveDeviceMax(policy.MaxPcmHz, policy.DeviceMaxSoftCapHz, 0);
        // The clamp needs min ≤ max, which Math.Max guarantees even when the source rate is
        // already above the device ceiling.
        int wantHz = Math.Clamp(requestedTargetHz, sourceRate, Math.Max(sourceRate, eff));
        // At hardware/probe ceiling: follow this stream's own rate ladder (44.1 ↔ 48), not a fixed 192k→176 rule.
        if (wantHz >= eff - 1 || wantHz == eff)
            return DacRateLadder.PickUpsampleRate(sourceRate, eff, policy.ProbedRatesHz, policy.PreferRateFamily);
        int ladder = DacRateLadder.PickUpsampleRate(sourceRate, wantHz, policy.ProbedRatesHz, policy.PreferRateFamily);
        // If the ladder cannot find a rate at or above the source rate, the clamped request is
        // used instead.
        if (ladder < sourceRate)
            return wantHz;
        return ladder;
    }

    public static string FormatSummary(Policy p)
    {
        string fam = p.PreferRateFamily switch
        {
            1 => "44.1↕",
            2 => "48↕",
            _ => "auto↕",
        };
        string slot = p.PreferContainerBits switch
        {
            24 => "S24",
            32 => "S32",
            _ => "auto-pack",
        };
        string probe = p.ProbedRatesHz is { Length: > 0 }
            ? $" · probe {p.ProbedRatesHz.Length}r"
            : p.FromProbeCache ? " · cache" : "";
        string srcNote = string.IsNullOrWhiteSpace(p.HelperNote)
            ? ""
            : " · " + p.HelperNote;
        return
            $"L{p.HelperLevel} {p.DacLabel} · max {p.EffectiveDeviceMaxHz / 1000}k · OS≤{p.ColourOsCeilingHz / 1000}k · " +
            $"{fam} · {slot} · buf×{p.BufferPeriods}{probe}{srcNote}";
    }

    /// <summary>
    /// This shared instance is returned by every Resolve miss, and its init-only properties keep it
    /// from being altered.
    /// </summary>
    private static readonly Policy _default = new()
    {
        DacLabel = "Generic",
        HelperLevel = 2,
        MaxPcmHz = 192_000,
        DeviceMaxSoftCapHz = 192_000,
        EffectiveDeviceMaxHz = 192_000,
        ColourOsCeilingHz = 96_000,
        PeriodDivisor = 50,
        BufferPeriods = 8,
        HelperNote = "L2 generic defaults",
    };

    public static Policy Default => _default;

    public sealed class Policy
    {
        public string DacLabel { get; init; } = "DAC";
        public int HelperLevel { get; init; } = 2;

        public int MaxPcmHz { get; init; } = 192_000;

        /// <summary>Advertised ceiling (catalog max_pcm_hz after manufacturer spec CSV, matrix, EA IP, and manual/OTA override).</summary>
        public int DeviceMaxSoftCapHz { get; init; } = 192_000;

        /// <summary>Hard DAC ceiling after probe; SRC nominal target must not exceed this.</summary>
        public int EffectiveDeviceMaxHz { get; init; } = 192_000;

        /// <summary>Colour OS EA output cap from alsa_device.xml; 0 = not restricted (Linux catalog path).</summary>
        public int ColourOsCeilingHz { get; init; } = 96_000;
        public int[] ProbedRatesHz { get; init; } = Array.Empty<int>();
        public int PeriodDivisor { get; init; } = 50;
        public int BufferPeriods { get; init; } = 8;

        /// <summary>0 = any family, 1 = 44.1 kHz family, 2 = 48 kHz family.</summary>
        public int PreferRateFamily { get; init; }

        /// <summary>Prefer native DSD/DoP where supported (legacy xmos skip removed).</summary>
        public bool PreferNativeDsd { get; init; } = true;

        /// <summary>Prefer DoP when native DSD open fails.</summary>
        public bool PreferDop { get; init; } = true;

        /// <summary>Minimum PCM fallback rate for DSD-only paths (0 = no floor).</summary>
        public int PcmFallbackRateHz { get; init; } = 176_400;

        /// <summary>0 = media default, 8/16 = bits_per_sample, 24/32 = physical container.</summary>
        public int PreferContainerBits { get; init; }

        public bool PreferLinearSrcPhase { get; init; } = true;

        /// <summary>DSD open order hint: 0 native first, 1 DoP first, 2 PCM fallback first.</summary>
        public int DsdOpenOrder { get; init; }

        /// <summary>GUI: persistent server; RAOP/UD1; ARC/HDMI only.</summary>
        public bool IsDisplayAudio { get; init; }

        public bool PreferUnityVolume { get; init; } = true;
        public string HelperNote { get; init; } = "";
        public bool FromCatalog { get; init; }
        public bool FromProbeCache { get; init; }
    }
}
