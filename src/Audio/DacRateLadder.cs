namespace IxvoTo.Core.Audio;

/// <summary>Picks a DAC hardware rate so resampling stays integer-aligned (e.g. 44.1k up to 705.6k).</summary>
public static class DacRateLadder
{
    public static readonly int[] Family441 = { 44_100, 88_200, 176_400, 352_800, 705_600, 1_411_200 };
    public static readonly int[] Family48 = { 48_000, 96_000, 192_000, 384_000, 768_000, 1_536_000 };

    public static bool Is441Family(int rateHz)
    {
        return rateHz switch
        {
            44_100 or 88_200 or 176_400 or 352_800 or 705_600 or 1_411_200 => true,
            _ => rateHz > 0 && rateHz % 44_100 == 0 && rateHz % 48_000 != 0,
        };
    }

    /// <summary>
    /// Highest ladder rate ≤ maxHz, ≥ sourceRate, same family when possible.
    /// If <paramref name="probedRatesHz"/> is non-empty, only pick rates the DAC reported.
    /// </summary>
    public static int PickUpsampleRate(
        int sourceRate,
        int maxHz,
        IReadOnlyList<int> probedRatesHz,
        int preferRateFamily = 0)
    {
        // Source rates below 8000, including zero or negative, are lifted to 8000.
        sourceRate = Math.Max(8000, sourceRate);
        // A non-positive maxHz means no headroom, so every step misses and the source rate is
        // returned.
        maxHz = Math.Max(sourceRate, maxHz > 0 ? maxHz : sourceRate);

        var family = preferRateFamily switch
        {
            1 => Family441,
            2 => Family48,
            _ => Is441Family(sourceRate) ? Family441 : Family48,
        };

        // 1) Same family, must be on DAC's reported rate list.
        var picked = PickOnLadder(sourceRate, maxHz, family, probedRatesHz);
        // PickOnLadder returns sourceRate when no rate qualifies, so only a strictly higher rate
        // counts as a hit. A ladder rate equal to the source also falls through to the next step.
        if (picked > sourceRate)
            return picked;

        // 2) Same family, trust catalog, only when the DAC reported no rates.
        bool trustCatalog = probedRatesHz.Count == 0;
        picked = trustCatalog ? PickOnLadder(sourceRate, maxHz, family, null) : sourceRate;
        if (picked > sourceRate)
            return picked;

        // 3) Cross family, probed only.
        var other = family == Family441 ? Family48 : Family441;
        picked = PickOnLadder(sourceRate, maxHz, other, probedRatesHz);
        if (picked > sourceRate)
            return picked;

        // 4) Cross family, catalog, only when the DAC reported no rates.
        picked = trustCatalog ? PickOnLadder(sourceRate, maxHz, other, null) : sourceRate;
        return picked > sourceRate ? picked : sourceRate;
    }

    private static int PickOnLadder(int sourceRate, int maxHz, int[] family, IReadOnlyList<int>? probed)
    {
        var best = sourceRate;
        foreach (var rate in family)
        {
            if (rate < sourceRate)
                continue;
            // The break relies on each family array being sorted ascending.
            if (rate > maxHz)
                break;
            // An empty or null probe list disables filtering, so with no probed rates step 1
            // behaves exactly like step 2.
            if (probed is { Count: > 0 } && !ContainsRate(probed, rate))
                continue;
            best = rate;
        }

        return best;
    }

    private static bool ContainsRate(IReadOnlyList<int> probed, int rate)
    {
        for (var i = 0; i < probed.Count; i++)
        {
            if (probed[i] == rate)
                return true;
        }

        return false;
    }

    public static int EffectiveDeviceMax(int catalogMaxHz, int softCapHz, int probedMaxHz = 0)
    {
        var limit = catalogMaxHz > 0 ? catalogMaxHz : 192_000;
        if (softCapHz > 0)
            limit = Math.Min(limit, softCapHz);
        if (probedMaxHz > 0)
            limit = Math.Min(limit, probedMaxHz);
        // A tiny probed max is still raised, e.g. catalog 0, soft cap 96_000 and probed 22_050
        // gives 44_100.
        return Math.Clamp(limit, 44_100, 1_536_000);
    }
}
