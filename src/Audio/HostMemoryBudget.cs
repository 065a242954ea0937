namespace IxvoTo.Core.Audio;

/// <summary>
/// Memory ceilings derived once from the machine's usable memory (container limits included):
/// warn &lt; refuse-decode &lt; process trip, with single buffers kept under 2 GiB so int casts hold.
/// </summary>
public static class HostMemoryBudget
{
    private const long MiB = 1024L * 1024;
    private const long GiB = 1024 * MiB;

    /// <summary>Usable physical memory; 4 GiB when the runtime cannot tell.</summary>
    public static long TotalMemoryBytes { get; } = ReadTotalMemory();

    /// <summary>Process RSS at which ProcessSafetyGuard ends the process: half the machine, 1.5 to 12 GiB.</summary>
    public static long MaxProcessRssBytes { get; } = Math.Clamp(TotalMemoryBytes / 2, 1536 * MiB, 12 * GiB);

    public static long WarnRssBytes => MaxProcessRssBytes * 6 / 10;

    public static long RefuseDecodeRssBytes => MaxProcessRssBytes * 3 / 4;

    /// <summary>Largest decoded PCM buffer: a quarter of the trip, 256 MiB to 1.5 GiB.</summary>
    public static long MaxPcmBytes => Math.Clamp(MaxProcessRssBytes / 4, 256 * MiB, 1536 * MiB);

    public static long MaxNativeReadFileBytes => MaxPcmBytes + 4 * MiB;

    public static long MaxSingleAllocBytes => Math.Min(2 * GiB - 64 * MiB, MaxNativeReadFileBytes + 4 * MiB);

    /// <summary>Small machines (under 4 GiB) keep smaller caches and release buffers early.</summary>
    public static bool PreferAggressiveRelease => TotalMemoryBytes < 4 * GiB;

    public static string Describe() =>
        $"memory {TotalMemoryBytes / MiB} MiB · RSS warn {WarnRssBytes / MiB} / refuse {RefuseDecodeRssBytes / MiB} / trip {MaxProcessRssBytes / MiB} MiB" +
        $" · PCM max {MaxPcmBytes / MiB} MiB · read max {MaxNativeReadFileBytes / MiB} MiB{(PreferAggressiveRelease ? " · aggressive release" : "")}";

    private static long ReadTotalMemory()
    {
        try
        {
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (total > 0) return total;
        }
        catch { }
        return 4 * GiB;
    }
}
