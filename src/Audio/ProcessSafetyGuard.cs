/*
 * Watches this process's resident memory, virtual size, thread count and CPU use on a timer, and
 * ends the process when a hard limit is crossed. Start records a CPU baseline and creates a
 * System.Threading.Timer. The timer calls CheckAndEnforce every period, and Start also runs it
 * once right away. CheckAndEnforce stores each reading in static fields, which the public Last*
 * properties read through Interlocked or Volatile, and then compares the readings with the limits.
 * RSS or thread limits trip on one sample, but CPU must stay at or above MaxCpuPercent for
 * CpuTripConsecutive samples in a row. Warnings only append to the log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IxvoTo.Core.Audio;

public static class ProcessSafetyGuard
{
    public const long MaxVirtualBytes = long.MaxValue;
    public const int MaxThreadCount = 384;        // real HANG / runaway spawn storms
    public const int WarnThreadCount = 128;
    public const double WarnCpuPercent = 280;     // log + ping only (DSP peak)
    public const double MaxCpuPercent = 750;      // abort only if pinned this high
    public const int CpuTripConsecutive = 8;      // ~8s at 1Hz above MaxCpuPercent

    private static Timer? _timer;
    /// <summary>
    /// Set to 1 by Start and back to 0 by Stop, so only one timer is created per Start/Stop cycle.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Never reset, so Trip only acts on its first call.
    /// </summary>
    private static int _tripped;
    private static readonly object Gate = new();
    private static string _logPath = ResolveLogPath();

    /// <summary>
    /// If the local application data folder cannot be created, it falls back to a file in the temp
    /// folder named with the process id.
    /// </summary>
    private static string ResolveLogPath()
    {
        try
        {
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTo.Linux", "logs");
            Directory.CreateDirectory(baseDir);
            return Path.Combine(baseDir, "safety.log");
        }
        catch
        {
            return Path.Combine(Path.GetTempPath(), $"ixvoto-safety-{Environment.ProcessId}.log");
        }
    }

    /// <summary>
    /// Read from HostMemoryBudget on every access, so each check uses the current budget.
    /// </summary>
    public static long MaxRssBytes => HostMemoryBudget.MaxProcessRssBytes;
    public static long WarnRssBytes => HostMemoryBudget.WarnRssBytes;

    private static long _lastRss;
    private static long _lastVirt;
    private static int _lastThreads;
    private static int _warnRssStreak;
    private static int _highCpuStreak;
    /// <summary>
    /// Previous CPU time and tick stamp, kept so TryReadCpuPercent can compute the change since the
    /// last sample.
    /// </summary>
    private static TimeSpan _lastCpuTime;
    private static long _lastCpuStampMs;
    /// <summary>
    /// The CPU percentage is stored as the raw bits of a double in a long, so Interlocked can read
    /// and write it as one atomic value.
    /// </summary>
    private static long _lastCpuBits;

    public static long LastRssBytes => Interlocked.Read(ref _lastRss);
    public static long LastVirtualBytes => Interlocked.Read(ref _lastVirt);
    public static int LastThreadCount => Volatile.Read(ref _lastThreads);
    public static double LastCpuPercent => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _lastCpuBits));
    public static bool IsRunning => Volatile.Read(ref _started) != 0;
    public static string LogPath => _logPath;

    public static void Start(TimeSpan? period = null)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        var p = period ?? TimeSpan.FromSeconds(1);
        // If the baseline cannot be read, the stamp stays 0 and the first CPU sample reports 0.
        try
        {
            using var proc = Process.GetCurrentProcess();
            _lastCpuTime = proc.TotalProcessorTime;
            _lastCpuStampMs = Environment.TickCount64;
        }
        catch
        {
        }

        // The first tick fires after one period and then repeats every period. Exceptions are
        // swallowed so a failed check cannot throw on a timer thread.
        _timer = new Timer(_ =>
        {
            try { CheckAndEnforce("timer"); } catch { }
        }, null, p, p);

        // Fills the Last* values at once instead of after the first period.
        try { CheckAndEnforce("start"); } catch { }
        Log($"safety guard started · " + ProductInfo.Banner);
        Log("  " + HostMemoryBudget.Describe());
        Log($"  max threads {MaxThreadCount} · CPU warn {WarnCpuPercent:0}% trip {MaxCpuPercent:0}%×{CpuTripConsecutive}");
    }

    public static void Stop()
    {
        lock (Gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
        // _tripped is left untouched, so after Stop a later Start can run again, but a trip can
        // never happen twice.
        Interlocked.Exchange(ref _started, 0);
    }

    public static void CheckNow(string reason = "manual")
    {
        try { CheckAndEnforce(reason); } catch { }
    }

    public static void Trip(string reason)
    {
        if (Interlocked.Exchange(ref _tripped, 1) != 0)
            return;

        // Uses the last stored sample, which may predate the reason when Trip is called from
        // outside CheckAndEnforce.
        var msg = $"SAFETY TRIP: {reason} · RSS={Format(_lastRss)} VIRT={Format(_lastVirt)} " +
                  $"threads={_lastThreads} cpu={BitConverter.Int64BitsToDouble(Interlocked.Read(ref _lastCpuBits)):0.0}%";
        try
        {
            Log(msg);
            Console.Error.WriteLine($"[IxvoTo SAFETY] Aborting to protect the system: {reason} " +
                                    $"(RSS={Format(_lastRss)}, threads={_lastThreads})");
            Console.Error.WriteLine("[IxvoTo] " + ProductInfo.CreditLine);
        }
        catch
        {
        }

        try
        {
            // crash.log is always written under local application data, even when the safety log
            // fell back to the temp folder. If that folder fails, the write is skipped.
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTo.Linux", "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "crash.log"),
                $"\n[SAFETY-KILL] {DateTime.Now:O}\n{msg}\n{ProductInfo.CreditLine}\n");
        }
        catch
        {
        }

        try
        {
            // If Exit throws, FailFast is tried so the process still ends.
            Environment.ExitCode = 137;
            Environment.Exit(137);
        }
        catch
        {
            try { Environment.FailFast("IxvoTo safety trip: " + reason); } catch { }
        }
    }

    private static void CheckAndEnforce(string reason)
    {
        // When memory cannot be read, none of the readings, streaks or limits are touched for this
        // sample.
        if (!TryReadMem(out var rss, out var virt))
            return;

        Interlocked.Exchange(ref _lastRss, rss);
        Interlocked.Exchange(ref _lastVirt, virt);

        var threads = TryReadThreadCount();
        // A failed read returns 0, which keeps the previously stored thread count.
        if (threads > 0)
            Volatile.Write(ref _lastThreads, threads);

        var cpu = TryReadCpuPercent();
        // A failed read returns -1, which keeps the stored value. Because -1 is below
        // MaxCpuPercent, it also resets the CPU streak below.
        if (cpu >= 0)
            Interlocked.Exchange(ref _lastCpuBits, BitConverter.DoubleToInt64Bits(cpu));

        // Hard limits are checked in a fixed order: RSS, then threads, then CPU. The first one hit
        // trips and ends the check.
        if (rss >= MaxRssBytes)
        {
            Trip($"RSS {Format(rss)} ≥ hard limit {Format(MaxRssBytes)} ({reason})");
            return;
        }

        if (threads >= MaxThreadCount)
        {
            Trip($"threads {threads} ≥ hard limit {MaxThreadCount} ({reason})");
            return;
        }

        // Sustained pin at MaxCpuPercent only.
        if (cpu >= MaxCpuPercent)
        {
            // At the default one-second period, the eighth consecutive sample at or above 750%
            // trips. Any single sample below resets the count to 0.
            _highCpuStreak++;
            if (_highCpuStreak >= CpuTripConsecutive)
            {
                Trip($"CPU {cpu:0.0}% ≥ {MaxCpuPercent:0}% for {_highCpuStreak} samples ({reason})");
                return;
            }
        }
        else
        {
            _highCpuStreak = 0;
        }

        if (rss >= WarnRssBytes)
        {
            _warnRssStreak++;
            // Logs on the 1st, 10th, 20th and so on sample of a high-RSS streak, to keep the log
            // from growing every second.
            if (_warnRssStreak == 1 || (_warnRssStreak % 10) == 0)
            {
                Log($"WARN high RSS {Format(rss)} VIRT={Format(virt)} threads={threads} " +
                    $"cpu={cpu:0.0}% streak={_warnRssStreak} (reason={reason}) — log only, no GC");
            }
        }
        else
        {
            _warnRssStreak = 0;
        }

        // Thread and CPU warnings are not throttled and log on every sample that is high.
        if (threads >= WarnThreadCount)
            Log($"WARN high thread count {threads} (reason={reason})");
        if (cpu >= WarnCpuPercent)
            Log($"WARN high CPU {cpu:0.0}% (reason={reason}) — DSP may be busy; not a trip");
    }

    /// <summary>Resident and virtual size of this process, from /proc on Linux or from the process otherwise.</summary>
    private static bool TryReadMem(out long rssBytes, out long virtBytes)
    {
        rssBytes = 0;
        virtBytes = 0;
        try
        {
            // /proc/self/status reports these fields in kB, hence the multiplication by 1024
            // below.
            if (OperatingSystem.IsLinux() && File.Exists("/proc/self/status"))
            {
                long vmRss = 0, vmSize = 0;
                foreach (var line in File.ReadLines("/proc/self/status"))
                {
                    if (line.StartsWith("VmRSS:", StringComparison.Ordinal))
                        vmRss = ParseKb(line);
                    else if (line.StartsWith("VmSize:", StringComparison.Ordinal))
                        vmSize = ParseKb(line);
                }

                // If both fields are missing or unparsable, it falls through to the Process
                // values.
                if (vmRss > 0 || vmSize > 0)
                {
                    rssBytes = vmRss * 1024;
                    virtBytes = vmSize * 1024;
                    return true;
                }
            }

            using var proc = Process.GetCurrentProcess();
            rssBytes = proc.WorkingSet64;
            virtBytes = proc.VirtualMemorySize64;
            // A working set of 0 counts as a failed read.
            return rssBytes > 0;
        }
        catch
        {
            return false;
        }
    }

    private static int TryReadThreadCount()
    {
        try
        {
            if (OperatingSystem.IsLinux() && File.Exists("/proc/self/status"))
            {
                foreach (var line in File.ReadLines("/proc/self/status"))
                {
                    if (line.StartsWith("Threads:", StringComparison.Ordinal))
                    {
                        // A null separator splits on any whitespace, so "Threads:\t12" yields
                        // ["Threads:", "12"].
                        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2 && int.TryParse(parts[1], out var n))
                            return n;
                    }
                }
            }
            using var proc = Process.GetCurrentProcess();
            return proc.Threads.Count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>CPU % of one core for this process (100 = one core flat out).</summary>
    private static double TryReadCpuPercent()
    {
        try
        {
            // Every call moves the baseline forward, so a CheckNow between ticks shortens the
            // window of the next timer sample.
            using var proc = Process.GetCurrentProcess();
            var cpu = proc.TotalProcessorTime;
            var now = Environment.TickCount64;
            var last = _lastCpuTime;
            var lastStamp = _lastCpuStampMs;
            _lastCpuTime = cpu;
            _lastCpuStampMs = now;

            // The first sample without a baseline, or a clock that did not advance, reports 0.
            if (lastStamp <= 0 || now <= lastStamp)
                return 0;

            var wallMs = now - lastStamp;
            var cpuMs = (cpu - last).TotalMilliseconds;
            // Windows shorter than 50 ms report 0 instead of a ratio taken over a tiny interval.
            if (wallMs < 50)
                return 0;

            // For example, 2000 ms of CPU over 1000 ms of wall time gives 200, meaning two cores
            // busy. Values above 100 are normal, which is why the thresholds are 280 and 750.
            return 100.0 * cpuMs / wallMs;
        }
        catch
        {
            return -1;
        }
    }

    private static long ParseKb(string line)
    {
        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A missing or non-numeric value field yields 0.
        if (parts.Length >= 2 && long.TryParse(parts[1], out var kb))
            return kb;
        return 0;
    }

    private static string Format(long bytes)
    {
        // For example, 1536 bytes gives "1.5 KiB", and 3221225472 bytes gives "3 GiB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KiB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MiB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GiB";
    }

    private static void Log(string msg)
    {
        try
        {
            // Uses local time, and any write failure is swallowed so logging never throws into a
            // check or a trip.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}\n";
            File.AppendAllText(_logPath, line);
        }
        catch
        {
        }
    }
}
