/*
 * Loads a native AAC decoder library by probing file paths near the application directory, then
 * hands a whole AAC stream to it in one call and copies back interleaved float PCM. EnsureResolved
 * runs once under a lock, installs a DllImport resolver and sets the availability flag that
 * IsAvailable and TryDecode read; TryDecode calls it itself, so callers need no setup order.
 * Access units are joined into one buffer, with a parallel size array that lets the native side
 * split them again. Once Decode returns a non-null pointer, TryDecode hands the buffer back
 * through Free on each path it takes.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Jalsafen-owned AAC core (librenni_aac.so), replacing third-party fdk-aac.
/// </summary>
internal static class JalsafenAacNative
{
    private const string Lib = "jalsafen_aac";
    /// <summary>
    /// Gate serializes the one-time probe. _resolved is set before probing, so a failed probe is
    /// never retried and _available stays false for the process.
    /// </summary>
    private static readonly object Gate = new object();
    private static bool _resolved;
    private static bool _available;

    [DllImport(Lib, EntryPoint = "jalsafen_aac_decode", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int Decode(
        byte* asc, int ascLen,
        byte* payload, int* sizes, int count,
        float** outPcm, int* outSamples, int* outRate, int* outCh);

    [DllImport(Lib, EntryPoint = "jalsafen_aac_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void Free(float* p);

    public static bool IsAvailable
    {
        get { EnsureResolved(); return _available; }
    }

    private static void EnsureResolved()
    {
        lock (Gate)
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                TrySetResolver();
                foreach (var path in CandidatePaths())
                {
                    if (File.Exists(path) && NativeLibrary.TryLoad(path, out _))
                    {
                        _available = true;
                        return;
                    }
                }
                // Reached only when no candidate file loads; it falls back to the system's own
                // search by bare library name.
                _available = NativeLibrary.TryLoad("librenni_aac", out _) || NativeLibrary.TryLoad(Lib, out _);
            }
            catch { _available = false; }
        }
    }

    private static void TrySetResolver()
    {
        try
        {
            NativeLibrary.SetDllImportResolver(
                typeof(JalsafenAacNative).Assembly,
                (name, ass, path) =>
                {
                    // The resolver answers only for this library or fdk-aac names; returning
                    // IntPtr.Zero hands every other import back to the runtime's default probing.
                    if (!name.Contains(Lib, StringComparison.OrdinalIgnoreCase) &&
                        !name.Contains("fdk-aac", StringComparison.OrdinalIgnoreCase))
                        return IntPtr.Zero;
                    foreach (var p in CandidatePaths())
                    {
                        // An fdk-aac request is served by libfdk-aac.so from the same directory as
                        // each candidate, so the two libraries are looked for side by side.
                        var toLoad = name.Contains("fdk", StringComparison.OrdinalIgnoreCase)
                            ? Path.Combine(Path.GetDirectoryName(p) ?? "", "libfdk-aac.so")
                            : p;
                        if (File.Exists(toLoad) && NativeLibrary.TryLoad(toLoad, out IntPtr h))
                            return h;
                    }
                    return IntPtr.Zero;
                });
        }
        catch { }
    }

    private static IEnumerable<string> CandidatePaths()
    {
        string[] names = ["librenni_aac.so", "jalsafen_aac.so"];
        var roots = new List<string>();
        try
        {
            var app = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(app))
            {
                roots.Add(app);
                roots.Add(Path.Combine(app, "jalsafen-aac"));
                roots.Add(Path.Combine(app, "native", "jalsafen-aac", "linux-x64"));
            }
        }
        catch { }
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks the base directory and up to seven of its ancestors, adding
            // native/jalsafen-aac/linux-x64 under each, so a build output folder nested inside a
            // source tree still finds the library.
            for (int depth = 0; depth < 8 && dir != null; depth++, dir = dir.Parent)
                roots.Add(Path.Combine(dir.FullName, "native", "jalsafen-aac", "linux-x64"));
        }
        catch { }

        // Distinct removes repeated roots (the base directory's own native path is added twice);
        // each remaining root yields both file names.
        foreach (var root in roots.Distinct())
            foreach (var n in names)
                yield return Path.Combine(root, n);
    }

    public static unsafe bool TryDecode(
        ReadOnlySpan<byte> asc,
        IReadOnlyList<byte[]> accessUnits,
        out float[] interleaved,
        out int sampleRate,
        out int channels,
        out string error)
    {
        interleaved = Array.Empty<float>();
        sampleRate = 0; channels = 0; error = "";
        EnsureResolved();
        if (!_available)
        {
            error = "librenni_aac / FDK not found — build native/jalsafen-aac.";
            return false;
        }
        if (asc.IsEmpty || accessUnits.Count == 0)
        {
            error = "empty AAC bitstream.";
            return false;
        }

        var sizes = new int[accessUnits.Count];
        long total = 0;
        // Null units count as size 0. The running total is a long so a large list cannot overflow
        // before the int.MaxValue check.
        for (int i = 0; i < accessUnits.Count; i++) { sizes[i] = accessUnits[i]?.Length ?? 0; total += sizes[i]; }
        if (total <= 0 || total > int.MaxValue)
        {
            error = "AAC payload invalid.";
            return false;
        }

        var concat = new byte[(int)total];
        int off = 0;
        for (int i = 0; i < accessUnits.Count; i++)
        {
            var b = accessUnits[i];
            // Skipped units still keep their zero entry in sizes, so sizes stays aligned with
            // accessUnits by index.
            if (b == null || b.Length == 0) continue;
            Buffer.BlockCopy(b, 0, concat, off, b.Length);
            off += b.Length;
        }

        fixed (byte* ascPtr = &asc.GetPinnableReference())
        fixed (byte* concatPtr = concat)
        fixed (int* sizesPtr = sizes)
        {
            float* outPtr = null;
            int outSamples = 0, sr = 0, ch = 0;
            int rc;
            try
            {
                rc = Decode(ascPtr, asc.Length, concatPtr, sizesPtr, accessUnits.Count,
                    &outPtr, &outSamples, &sr, &ch);
            }
            catch (Exception ex)
            {
                // An exception from the call itself, such as a missing entry point, marks the
                // library unavailable for all later calls.
                error = "JalsafenAac native: " + ex.Message;
                _available = false;
                return false;
            }

            // A non-positive return code, null buffer or zero sample count, rate or channel count
            // is a failure. outSamples counts floats across all channels, not frames.
            if (rc <= 0 || outPtr == null || outSamples <= 0 || sr <= 0 || ch <= 0)
            {
                if (outPtr != null) Free(outPtr);
                error = "JalsafenAac/FDK: decode produced no PCM.";
                return false;
            }

            try
            {
                // The copy sits inside try so the native buffer is released even if the managed
                // allocation throws.
                interleaved = new float[outSamples];
                new ReadOnlySpan<float>(outPtr, outSamples).CopyTo(interleaved);
            }
            finally { Free(outPtr); }

            sampleRate = sr;
            channels = ch;
            return true;
        }
    }
}
