/*
 * Launches helper programs as child processes. Create checks that the executable exists, builds an
 * explicit argument list with no shell and removes loader and runtime injection variables from the
 * child environment. Start and WaitOrKill share one counter that caps live children at
 * MaxConcurrentChildren. The expected order is Create, then Start, then WaitOrKill exactly once
 * per started process, which releases its slot. A process that is never passed to WaitOrKill keeps
 * its slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IxvoTo.Core.Security;

public static class ProcessLaunch
{
    /// <summary>Dangerous loader/runtime injection vectors — always removed from child env.</summary>
    private static readonly string[] DangerousEnv =
    {
        "LD_PRELOAD", "LD_AUDIT", "DYLD_INSERT_LIBRARIES",
        "DOTNET_STARTUP_HOOKS", "DOTNET_ADDITIONAL_DEPS",
        "COMPlus_GCName", "COMPlus_ZapDisable",
        "PYTHONPATH", "PERL5OPT", "RUBYOPT", "NODE_OPTIONS",
        "BASH_ENV", "ENV", "IFS", "CDPATH", "GCONV_PATH",
        "SSLKEYLOGFILE",
    };

    /// <summary>Library search paths — stripped only when requested by the caller.</summary>
    private static readonly string[] OptionalLibraryPathEnv =
    {
        "LD_LIBRARY_PATH", "DYLD_LIBRARY_PATH",
    };

    /// <summary>Bounded concurrent ffmpeg/mpv/ffprobe spawns (defense in depth vs runaway loops).</summary>
    public const int MaxConcurrentChildren = 4;

    /// <summary>
    /// Shared across threads and changed only through Interlocked. It counts children started by
    /// Start and not yet released by WaitOrKill.
    /// </summary>
    private static int _liveChildren;

    /// <summary>Build a hardened ProcessStartInfo — no shell, explicit argv, sanitized env.</summary>
    public static ProcessStartInfo Create(
        string executablePath,
        IEnumerable<string> arguments,
        bool redirectStdout = true,
        bool redirectStderr = true,
        string? workingDirectory = null,
        bool stripLdLibraryPath = false)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new ArgumentException("Executable path required", nameof(executablePath));

        // A relative executable path resolves against the current directory. It must exist when
        // Create runs, or FileNotFoundException is thrown.
        string exeFull;
        try { exeFull = Path.GetFullPath(executablePath); }
        catch (Exception ex) { throw new ArgumentException("Invalid executable path", nameof(executablePath), ex); }

        if (!File.Exists(exeFull))
            throw new FileNotFoundException("Executable not found", exeFull);

        var psi = new ProcessStartInfo
        {
            FileName = exeFull,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = redirectStdout,
            RedirectStandardError = redirectStderr,
            ErrorDialog = false,
        };

        // A working directory that is invalid or missing is silently ignored, leaving the child in
        // this process's current directory.
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            try
            {
                var wd = Path.GetFullPath(workingDirectory);
                if (Directory.Exists(wd))
                    psi.WorkingDirectory = wd;
            }
            catch { /* ignore invalid cwd */ }
        }

        // Null arguments are skipped and NUL throws. Each ArgumentList entry reaches the child as
        // its own argv item, with no quoting needed.
        foreach (var a in arguments)
        {
            if (a == null) continue;
            if (a.Contains('\0')) throw new ArgumentException("Argument contains NUL");
            psi.ArgumentList.Add(a);
        }

        // Removing from psi.Environment edits only the child's copy of the environment, not this
        // process's.
        foreach (var v in DangerousEnv)
        {
            try
            {
                psi.Environment.Remove(v);
            }
            catch { /* ProcessEnvironmentVariables missing key is OK */ }
        }

        // Library search paths are inherited unless the caller asks for them to be stripped.
        if (stripLdLibraryPath)
        {
            foreach (var v in OptionalLibraryPathEnv)
            {
                try
                {
                    psi.Environment.Remove(v);
                }
                catch { }
            }
        }

        return psi;
    }

    /// <summary>Start with concurrent-child budget; returns null if at limit.</summary>
    public static Process? Start(ProcessStartInfo psi)
    {
        // Incrementing first reserves a slot atomically. With four children live, a fifth caller
        // sees 5, undoes its increment and gets null.
        if (Interlocked.Increment(ref _liveChildren) > MaxConcurrentChildren)
        {
            Interlocked.Decrement(ref _liveChildren);
            return null;
        }

        try
        {
            // A null result or an exception gives the slot back, so a null return means either the
            // limit was reached or the start failed.
            var p = Process.Start(psi);
            if (p == null)
                Interlocked.Decrement(ref _liveChildren);
            return p;
        }
        catch
        {
            Interlocked.Decrement(ref _liveChildren);
            return null;
        }
    }

    /// <summary>WaitForExit; kills the process tree if stuck, then releases the child slot.</summary>
    public static bool WaitOrKill(Process proc, int timeoutMs)
    {
        var exited = false;
        try
        {
            try
            {
                // Only an exit within the timeout returns true. A process that had to be killed
                // returns false.
                if (proc.WaitForExit(timeoutMs))
                    exited = true;
            }
            catch { }

            if (!exited)
            {
                // Kills the whole process tree, then waits up to 2 s. Errors from either step are
                // ignored.
                try { proc.Kill(entireProcessTree: true); } catch { }
                try { proc.WaitForExit(2000); } catch { }
            }
        }
        finally
        {
            // The finally block releases the slot even if waiting throws. A count driven below
            // zero, from more calls than successful starts, is reset to zero.
            if (Interlocked.Decrement(ref _liveChildren) < 0)
                Interlocked.Exchange(ref _liveChildren, 0);
        }

        return exited;
    }
}
