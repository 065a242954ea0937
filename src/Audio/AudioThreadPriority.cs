using System;
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Elevates the calling thread (playback) priority on Linux.
/// </summary>
public static class AudioThreadPriority
{
    private const int PRIO_PROCESS = 0;

    [DllImport("libc", SetLastError = true)]
    private static extern int setpriority(int which, int who, int prio);

    [DllImport("libc", SetLastError = true)]
    private static extern int nice(int incr);

    /// <summary>Call once from the playback thread.</summary>
    public static void TryElevatePlaybackThread()
    {
        // setpriority and nice are called through libc only on Linux; other platforms return
        // without changes.
        if (!OperatingSystem.IsLinux())
            return;
        try
        {
            // Highest non-RT priority that does not preempt the whole session.
            setpriority(PRIO_PROCESS, 0, -5);
        }
        catch { /* no CAP_SYS_NICE — survivable */ }
        // nice(0) leaves the priority unchanged.
        try { nice(0); } catch { }
    }
}
