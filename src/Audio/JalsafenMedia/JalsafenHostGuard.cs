namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Pre-flight budgets before any native read, decode, or DSD PCM expansion.
/// Refuses up front (does not consume file and does not allocate) rather than
/// letting the .NET GC reserve 1–2 GiB and starve the whole system.
/// </summary>
public static class JalsafenHostGuard
{
    /// <summary>Largest DSD-style raw container we will fully read + expand (512 MiB).</summary>
    public const long MaxDsdRawConvertBytes = 512L * 1024 * 1024;
    /// <summary>Wall-clock ceiling for a single native decode call.</summary>
    public const int MaxNativeDecodeMs = 120_000;
    /// <summary>Wall-clock ceiling for a single native DSD PCM conversion.</summary>
    public const int MaxDsdConvertMs = 600_000;

    /// <summary>Refuse decode when process RSS is already above this bar.</summary>
    public static long RefuseDecodeRssBytes => HostMemoryBudget.RefuseDecodeRssBytes;
    /// <summary>Never allocate a single managed buffer larger than this.</summary>
    public static long MaxSingleAllocBytes => HostMemoryBudget.MaxSingleAllocBytes;
    public static long MaxNativeReadFileBytes => HostMemoryBudget.MaxNativeReadFileBytes;

    /// <summary>
    /// Shared static state: concurrent callers can overwrite each other's reason.
    /// </summary>
    public static string? LastRefuseReason { get; private set; } = "";

    /// <summary>True if RSS is already dangerously high before opening a big file.</summary>
    public static bool IsMemoryPressureHigh()
    {
        ProcessSafetyGuard.CheckNow("host-guard");
        long rss = ProcessSafetyGuard.LastRssBytes;
        if (rss >= RefuseDecodeRssBytes)
        {
            LastRefuseReason = $"RSS already high ({rss / (1024 * 1024)} MiB) — refuse decode to protect host";
            return true;
        }
        return false;
    }

    /// <summary>Estimated peak extra bytes vs current working set; refuse when too tight.</summary>
    public static bool WouldExceedBudget(long estimatedPeakBytes, string what)
    {
        // A zero or negative estimate is never refused.
        if (estimatedPeakBytes <= 0) return false;
        if (estimatedPeakBytes > MaxSingleAllocBytes)
        {
            LastRefuseReason = $"{what} would allocate ~{estimatedPeakBytes / (1024 * 1024)} MiB " +
                               $"(>{MaxSingleAllocBytes / (1024 * 1024)} MiB single-alloc ceiling)";
            return true;
        }
        ProcessSafetyGuard.CheckNow("host-guard-budget");
        long rss = ProcessSafetyGuard.LastRssBytes;
        // Keeps 400 MiB of headroom when aggressive release is preferred, otherwise 700 MiB, below
        // the RSS trip.
        long keep = HostMemoryBudget.PreferAggressiveRelease ? 400L * 1024 * 1024 : 700L * 1024 * 1024;
        // rss 0 means no reading is available, and only the single-allocation ceiling applies.
        if (rss > 0 && rss + estimatedPeakBytes + keep >= ProcessSafetyGuard.MaxRssBytes)
        {
            LastRefuseReason = $"{what} peak ~{estimatedPeakBytes / (1024 * 1024)} MiB + RSS {rss / (1024 * 1024)} MiB " +
                               "would approach safety trip — refused";
            return true;
        }
        return false;
    }

    public static bool TryReadFileBytes(string path, out byte[] data, out string error,
        long maxBytes = 0)
    {
        data = Array.Empty<byte>();
        // maxBytes 0 or less means the native read ceiling.
        if (maxBytes <= 0) maxBytes = MaxNativeReadFileBytes;
        if (!CanReadFileFully(path, out long len, out error)) return false;
        if (len > maxBytes)
        {
            error = $"file {len / (1024 * 1024)} MiB exceeds read ceiling ({maxBytes / (1024 * 1024)} MiB)";
            return false;
        }
        // Network/FUSE + browse metadata can underestimate length. Read past EOF
        // (up to [maxBytes]) until the stream returns empty so we never truncate.
        long wantTotal = len > 0 ? Math.Min(len + 64L * 1024, maxBytes) : maxBytes;
        data = Security.PathSecurity.ReadMediaFileBytes(path, wantTotal, out error);
        if (data.Length == 0)
        {
            if (string.IsNullOrEmpty(error)) error = "empty read";
            return false;
        }
        return true;
    }

    /// <summary>Refuse before [new byte[size]] when it would threaten the host.</summary>
    public static bool CanReadFileFully(string path, out long length, out string error)
    {
        length = 0;
        error = "";
        try
        {
            var looksNetwork = Security.PathSecurity.LooksLikeNetworkOrFusePath(path);
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                if (!looksNetwork) { error = "file missing"; return false; }
                // Network mount: Exists/Length can lie until the mount is ready.
                try
                {
                    using var netFs = Security.PathSecurity.OpenMediaReadStream(path, networkHint: true);
                    // Some network streams throw on Length, which is treated as unknown (0).
                    try { length = netFs.Length; } catch { length = 0; }
                    if (length <= 0)
                    {
                        var pb = new byte[16];
                        // With no length, a 16-byte probe read bounded to 15 s decides whether the
                        // file exists at all.
                        if (Security.PathSecurity.ReadWithTimeout(netFs, pb, 0, pb.Length, 15_000) <= 0)
                        {
                            error = "network file missing or empty";
                            return false;
                        }
                        length = 0;
                    }
                }
                catch (Exception nex)
                {
                    error = "network file open: " + nex.Message;
                    return false;
                }
            }
            else
                length = fi.Length;
            // A network path with unknown length is allowed through; reading discovers the real
            // size.
            if (length <= 0 && !looksNetwork) { error = "empty file"; return false; }
            if (length > MaxNativeReadFileBytes)
            {
                error = $"file {length / (1024 * 1024)} MiB exceeds native read ceiling " +
                        $"({MaxNativeReadFileBytes / (1024 * 1024)} MiB) — use shorter track or compat";
                return false;
            }
            if (IsMemoryPressureHigh()) { error = LastRefuseReason!; return false; }
            // PCM is often ≥ input; leave headroom to avoid driving RSS over the safety trip.
            if (length > 0 && WouldExceedBudget(length + length / 4, "file read"))
            {
                error = LastRefuseReason!;
                return false;
            }
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>Allocates a buffer only when the memory budget allows; null when refused.</summary>
    public static byte[]? TryAllocBytes(int size, string what)
    {
        // Zero or negative sizes get a shared empty array, not null.
        if (size <= 0) return Array.Empty<byte>();
        // null always means refused; LastRefuseReason holds why.
        if (WouldExceedBudget(size, what) || IsMemoryPressureHigh()) return null;
        try
        {
            return new byte[size];
        }
        catch (OutOfMemoryException)
        {
            LastRefuseReason = $"OOM allocating {size / (1024.0 * 1024.0):0.#} MiB for {what}";
            ProcessSafetyGuard.CheckNow("oom-alloc");
            return null;
        }
    }

    /// <summary>Bounded wait for native/heavy async work (avoid infinite stall).</summary>
    public static bool TryRunBounded(Action work, int timeoutMs, out string error)
    {
        error = "";
        if (timeoutMs <= 0) timeoutMs = MaxNativeDecodeMs;
        try
        {
            // On timeout the task keeps running in the background; only the wait is abandoned.
            var task = Task.Run(work);
            if (!task.Wait(timeoutMs))
            {
                error = $"native work exceeded {timeoutMs} ms — aborted to protect host";
                return false;
            }
            // A task that completed within the wait is either faulted or ran to completion, so no
            // other state needs checking.
            if (task.IsFaulted)
            {
                error = task.Exception?.GetBaseException().Message ?? "native work failed";
                return false;
            }
            return true;
        }
        catch (OutOfMemoryException)
        {
            error = "out of memory";
            ProcessSafetyGuard.CheckNow("oom-run");
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
