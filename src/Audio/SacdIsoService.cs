/*
 * Turns SACD ISO images into track lists and playable cached audio files, using the native engine
 * in JalsafenSacdEngine first and the external sacd_extract program as a fallback. Tracks are
 * addressed by virtual paths of the form "iso#sacd:2ch:N", which MakeVirtualPath builds and
 * TryParseVirtualPath splits back into ISO path and track number. ListTracks reads the track list;
 * EnsureTrackPlayable and EnsureTrackDsf extract one track into a per-ISO folder under the local
 * application data cache. Extraction runs under one shared lock so only one extraction proceeds at
 * a time, and PruneCacheIfNeeded trims the whole cache by last write time around each extraction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxvoTo.Core.Audio.JalsafenSacd;
using IxvoTo.Core.Models;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Reads stereo SACD track lists from a decrypted .iso (sacd_extract -P).
/// </summary>
public static class SacdIsoService
{
    /// <summary>
    /// Guards the cached tool path so concurrent callers of FindSacdExtract do not search or assign
    /// at the same time.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Result of the last successful tool search; it is re-checked with File.Exists before reuse,
    /// so a deleted binary triggers a fresh search.
    /// </summary>
    private static string? _toolPath;

    public static bool IsSacdIsoPath(string path)
    {
        // Only the extension decides: "disc.ISO" is accepted, while a real image without the
        // extension is not.
        if (string.IsNullOrWhiteSpace(path)) return false;
        return Path.GetExtension(path).Equals(".iso", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parses virtual paths of the form iso#sacd:2ch:N into the ISO path and track number.</summary>
    public static bool TryParseVirtualPath(string path, out string isoPath, out int trackNumber)
    {
        isoPath = "";
        trackNumber = 0;
        // The marker must appear after at least one character, so a path beginning with "#sacd:"
        // is rejected because there is no ISO part.
        int marker = path.IndexOf("#sacd:", StringComparison.OrdinalIgnoreCase);
        if (marker <= 0) return false;
        isoPath = path[..marker];
        // Skips the six characters of "#sacd:". Example: "/m/a.iso#sacd:2ch:3" gives isoPath
        // "/m/a.iso" and rest "2ch:3".
        string rest = path[(marker + 6)..];
        // "T:3" or "mch:T:3"
        string[] parts = rest.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With two or more parts only the last one is the track number, so "2ch:3" and "mch:3"
        // both yield 3; the channel tag is not returned.
        if (parts.Length >= 2 && int.TryParse(parts[^1], out int n) && n > 0)
        {
            trackNumber = n;
            return IsoPathUsable(isoPath);
        }
        // A bare number such as "#sacd:5" is also accepted; zero, negative or non-numeric values
        // fail.
        if (parts.Length == 1 && int.TryParse(parts[0], out n) && n > 0)
        {
            trackNumber = n;
            return IsoPathUsable(isoPath);
        }
        return false;
    }

    /// <summary>
    /// Accepts the path if PathSecurity validates it, or if a network or FUSE-style path can
    /// actually be opened for reading, or finally if File.Exists sees it; any exception counts as
    /// unusable.
    /// </summary>
    private static bool IsoPathUsable(string isoPath)
    {
        if (string.IsNullOrWhiteSpace(isoPath)) return false;
        if (PathSecurity.TryValidateMediaFile(isoPath, true) != null) return true;
        if (PathSecurity.LooksLikeNetworkOrFusePath(isoPath))
        {
            try
            {
                using var s = PathSecurity.OpenMediaReadStream(isoPath);
                return true;
            }
            catch { return false; }
        }
        try { return File.Exists(isoPath); } catch { return false; }
    }

    public static string MakeVirtualPath(string isoPath, int trackNumber, bool multiChannel = false)
    {
        // Prefers the validated path, then the normalized path, and only then Path.GetFullPath, so
        // the same ISO tends to produce the same virtual path string.
        string normalized = PathSecurity.TryValidateMediaFile(isoPath, false) ?? (PathSecurity.TryNormalizePath(isoPath, out string? n) ? n! : Path.GetFullPath(isoPath));
        string suffix = multiChannel ? "mch" : "2ch";
        // Example: "/m/a.iso" with track 3 and multiChannel false gives "/m/a.iso#sacd:2ch:3".
        return $"{normalized}#sacd:{suffix}:{trackNumber}";
    }

    /// <summary>
    /// Searches the app folder, its "sacd" and "ffmpeg" subfolders and "native/sacd/linux-x64"
    /// under the app folder and up to five parents, then PATH; the first hit is cached and
    /// returned, or null when nothing is found.
    /// </summary>
    public static string? FindSacdExtract()
    {
        lock (Gate)
        {
            if (_toolPath != null && File.Exists(_toolPath)) return _toolPath;
            List<string> searchDirs = new();
            try
            {
                string baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    searchDirs.Add(baseDir);
                    searchDirs.Add(Path.Combine(baseDir, "sacd"));
                    searchDirs.Add(Path.Combine(baseDir, "ffmpeg"));
                }
            }
            catch { /* base dir */ }

            try
            {
                DirectoryInfo? dir = new(AppContext.BaseDirectory);
                // Six iterations: the app folder itself plus up to five ancestors, stopping early
                // at the filesystem root.
                for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
                {
                    string repoSacd = Path.Combine(dir.FullName, "native", "sacd", "linux-x64");
                    searchDirs.Add(repoSacd);
                }
            }
            catch { /* walk */ }

            // Distinct drops repeated folders; within each folder "sacd_extract" is tried before
            // "sacd-extract".
            foreach (string d in searchDirs.Distinct())
            {
                foreach (string name in new[] { "sacd_extract", "sacd-extract" })
                {
                    string p = Path.Combine(d, name);
                    if (File.Exists(p))
                    {
                        if (OperatingSystem.IsLinux())
                        {
                            try
                            {
                                // Sets mode 755 on Linux so a bundled binary copied without the
                                // execute bit can still be started; a failure here is ignored and
                                // the path is still returned.
                                File.SetUnixFileMode(p,
                                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                            }
                            catch { /* permissions */ }
                        }
                        _toolPath = p;
                        return _toolPath;
                    }
                }
            }

            // The PATH search looks only for "sacd_extract" and does not change file permissions.
            string? path = System.Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string d in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = Path.Combine(d, "sacd_extract");
                if (File.Exists(p)) { _toolPath = p; return _toolPath; }
            }
            return null;
        }
    }

    /// <summary>
    /// Native SACD engine is always available.
    /// </summary>
    public static bool IsAvailable => true;

    /// <summary>
    /// True if the optional <c>sacd_extract</c> CLI is discoverable on disk.
    /// </summary>
    public static bool HasSacdExtractFallback => FindSacdExtract() != null;

    /// <summary>
    /// Validates the ISO, asks the native engine for the track list, and only when that returns
    /// nothing runs sacd_extract and parses its text; throws if neither route yields tracks.
    /// </summary>
    public static IReadOnlyList<TrackItem> ListTracks(string isoPath)
    {
        isoPath = PathSecurity.TryValidateMediaFile(isoPath, true)
            ?? throw new FileNotFoundException("SACD ISO not found or path rejected", isoPath);

        IReadOnlyList<TrackItem>? native = JalsafenSacdEngine.TryListTracks(
            isoPath, out JalsafenSacdFailReason reason, out string? nativeDetail);
        if (native is { Count: > 0 })
            return native;

        string? tool = FindSacdExtract();
        if (tool == null)
        {
            // The native engine's detail text is preferred over the bare enum name in the error
            // message.
            string detail = nativeDetail ?? reason.ToString();
            throw new InvalidOperationException(
                "Could not list SACD stereo tracks natively" +
                (string.IsNullOrWhiteSpace(detail) ? "." : $": {detail}") +
                " Place sacd/sacd_extract next to the app for CLI fallback, " +
                "and ensure the ISO is a decrypted Scarlet Book image.");
        }

        using Process p = ProcessLaunch.Start(ProcessLaunch.Create(tool, new[] { "-P", "-2", "-i", isoPath },
            true, true, Path.GetDirectoryName(tool), false))
            ?? throw new InvalidOperationException("Failed to start sacd_extract");

        // Both pipes are drained asynchronously so the timeout wait is always reached.
        Task<string> outTask = p.StandardOutput.ReadToEndAsync();
        // Reading stderr concurrently keeps either pipe from filling up and blocking the child
        // before the 60-second wait ends.
        Task<string> errTask = p.StandardError.ReadToEndAsync();
        if (!ProcessLaunch.WaitOrKill(p, 60_000))
            throw new TimeoutException("sacd_extract -P timed out");
        string stdout = outTask.GetAwaiter().GetResult();
        string stderr = errTask.GetAwaiter().GetResult();

        // Stdout and stderr are parsed as one text, so header and track lines are found whichever
        // stream they were written to.
        string text = stdout + "\n" + stderr;
        // Defaults used when no header lines match: the ISO file name as album and "SACD" as
        // artist.
        string album = Path.GetFileNameWithoutExtension(isoPath);
        string artist = "SACD";
        ParseAlbumHeader(text, ref album, ref artist);

        List<TrackItem> tracks = ParseTrackList(text, isoPath, album, artist);
        if (tracks.Count == 0)
            throw new InvalidOperationException(
                "No SACD stereo tracks found. Is this a valid decrypted SACD ISO?\n" + TrimForError(text));
        return tracks;
    }

    /// <summary>
    /// Returns a playable WAV path for one track. Tries the native engine first;
    /// falls back to DSF extraction when that fails.
    /// </summary>
    public static string EnsureTrackPlayable(
        string isoPath,
        int trackNumber,
        IProgress<string>? progress = null)
    {
        // The track number must lie in 1..999; with the D2 format track 3 becomes "track_03" and
        // track 123 becomes "track_123".
        isoPath = PathSecurity.TryValidateMediaFile(isoPath, true)
            ?? throw new FileNotFoundException("SACD ISO not found or path rejected", isoPath);
        if (trackNumber < 1 || trackNumber > 999)
            throw new ArgumentOutOfRangeException(nameof(trackNumber));

        // The folder depends on the ISO path and its last write time, so replacing the ISO at the
        // same path starts a fresh cache folder.
        string cacheDir = GetCacheDir(isoPath);
        Directory.CreateDirectory(cacheDir);
        string wavCanon = Path.Combine(cacheDir, $"track_{trackNumber:D2}.44100.s16.wav");
        // Checked once without the lock for a fast cache hit, then again inside the lock because
        // another thread may have finished the same file while this one waited.
        if (IsGoodWav(wavCanon))
        {
            progress?.Report($"SACD cache hit · T{trackNumber}");
            return wavCanon;
        }

        lock (ExtractGate)
        {
            if (IsGoodWav(wavCanon)) return wavCanon;
            PruneCacheIfNeeded();

            progress?.Report($"SACD fast extract · T{trackNumber}…");
            // The native engine is asked for 44.1 kHz PCM written to the canonical WAV name; its
            // returned path is accepted only if it also passes the size check.
            string? native = JalsafenSacdEngine.TryExtractTrackWav(
                isoPath, trackNumber, wavCanon, out JalsafenSacdFailReason reason, out string? nativeDetail,
                progress, pcmRate: 44_100);

            if (native != null && IsGoodWav(native))
            {
                PruneCacheIfNeeded();
                return native;
            }

            // A DST failure reason gets its own progress message; otherwise the native detail text
            // is shown.
            progress?.Report(
                reason == JalsafenSacdFailReason.DstEncoded
                    ? $"SACD DST · T{trackNumber} (sacd_extract)…"
                    : $"SACD fallback DSF · T{trackNumber}… ({nativeDetail})");
            // In this fallback the returned path is a DSF file, not a WAV, and the ExtractGate
            // lock is already held as EnsureTrackDsfLocked expects.
            return EnsureTrackDsfLocked(isoPath, trackNumber, cacheDir, progress);
        }
    }

    private static bool IsGoodWav(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A file counts as good only above 1068 bytes, a 44-byte WAV header plus 1024 bytes,
            // so empty or header-only leftovers are treated as missing.
            return fi.Exists && fi.Length > 44 + 1024;
        }
        catch { return false; }
    }

    /// <summary>Extract one track to DSF under the app cache.</summary>
    public static string EnsureTrackDsf(string isoPath, int trackNumber, IProgress<string>? progress = null)
    {
        // Same validation, range check and two-step cache lookup as EnsureTrackPlayable, but for
        // DSF output only.
        isoPath = PathSecurity.TryValidateMediaFile(isoPath, true)
            ?? throw new FileNotFoundException("SACD ISO not found or path rejected", isoPath);
        if (trackNumber < 1 || trackNumber > 999)
            throw new ArgumentOutOfRangeException(nameof(trackNumber));

        string cacheDir = GetCacheDir(isoPath);
        Directory.CreateDirectory(cacheDir);
        string? cachedPath = FindTrackDsf(cacheDir, trackNumber);
        if (cachedPath != null) return cachedPath;

        lock (ExtractGate)
        {
            return EnsureTrackDsfLocked(isoPath, trackNumber, cacheDir, progress);
        }
    }

    /// <summary>
    /// Must run while ExtractGate is held; it re-checks the cache, tries the native DSF writer, and
    /// otherwise runs sacd_extract into the cache folder.
    /// </summary>
    private static string EnsureTrackDsfLocked(string isoPath, int trackNumber, string cacheDir, IProgress<string>? progress)
    {
        string? cachedPath = FindTrackDsf(cacheDir, trackNumber);
        if (cachedPath != null) return cachedPath;

        PruneCacheIfNeeded();

        string expected = Path.Combine(cacheDir, $"track_{trackNumber:D2}.dsf");
        progress?.Report($"Extracting SACD track {trackNumber}…");

        // Fast path: native engine writes the DSF directly from the ISO.
        string? native = JalsafenSacdEngine.TryExtractTrackDsf(
            isoPath, trackNumber, expected, out JalsafenSacdFailReason reason, out string? nativeDetail, progress);
        // A native result must exceed 1024 bytes; otherwise control falls through to the external
        // tool.
        if (native != null && IsGoodDsf(native))
        {
            PruneCacheIfNeeded();
            return native;
        }

        // Fallback: shell out to the optional sacd_extract tool.
        try
        {
            // Removes any leftover target and its ".partial" file so an earlier failed attempt
            // cannot be taken for this run's output.
            if (File.Exists(expected)) File.Delete(expected);
            string partial = expected + ".partial";
            if (File.Exists(partial)) File.Delete(partial);
        }
        catch { /* ignore */ }

        string? tool = FindSacdExtract();
        if (tool == null)
        {
            string detail = nativeDetail ?? reason.ToString();
            // DST-compressed areas get a message naming sacd_extract as the way to decode them,
            // since no other route remains here.
            if (reason == JalsafenSacdFailReason.DstEncoded)
                throw new InvalidOperationException(
                    "This SACD stereo area is DST-compressed. Install sacd/sacd_extract " +
                    "next to the app for DST→DSF decode. (" + detail + ")");
            throw new InvalidOperationException(
                $"Native SACD extract failed and sacd_extract is not available" +
                (string.IsNullOrWhiteSpace(detail) ? "." : $": {detail}.") +
                " Place sacd/sacd_extract next to the app, or use a plain-DSD (non-DST) decrypted ISO.");
        }

        // Output files are accepted only if written at or after this moment; the two-second margin
        // still admits files stamped just before the recorded start.
        DateTime attemptStartUtc = DateTime.UtcNow.AddSeconds(-2);

        using Process p = ProcessLaunch.Start(ProcessLaunch.Create(
            tool,
            new[]
            {
                "-2", "-s", "-c",
                "-t", trackNumber.ToString(CultureInfo.InvariantCulture),
                "-i", isoPath,
                "-y", cacheDir
            },
            true, true,
            Path.GetDirectoryName(tool), false))
            ?? throw new InvalidOperationException("Failed to start sacd_extract");

        try
        {
            // Idle priority keeps a long extraction from competing with playback; failure to
            // change it is ignored.
            p.PriorityClass = ProcessPriorityClass.Idle;
        }
        catch { /* priority adjust may fail in sandbox */ }

        Task<string> outTask = p.StandardOutput.ReadToEndAsync();
        Task<string> errTask = p.StandardError.ReadToEndAsync();
        // ExtractTimeoutMs is 900,000 ms, so the message reports 900s.
        if (!ProcessLaunch.WaitOrKill(p, ExtractTimeoutMs))
        {
            // Kills the whole process tree in case the tool left children running after the wait.
            try { p.Kill(entireProcessTree: true); } catch { /* exited */ }
            throw new TimeoutException(
                $"SACD extract timed out after {ExtractTimeoutMs / 1000}s (DST decode). " +
                "Try again or use a smaller ISO.");
        }

        string stdout = outTask.GetAwaiter().GetResult();
        string stderr = errTask.GetAwaiter().GetResult();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"sacd_extract failed ({p.ExitCode}): {TrimForError(stdout + stderr)}");

        // First looks for a file named for this track; if the tool named it otherwise, takes the
        // newest DSF written since the attempt began.
        string? produced = FindTrackDsf(cacheDir, trackNumber, attemptStartUtc) ?? FindNewestDsf(cacheDir, attemptStartUtc);
        if (produced == null || !IsGoodDsf(produced))
            throw new InvalidOperationException("SACD extract produced no DSF. " + TrimForError(stdout + stderr));

        // Pruning runs after the new file exists, so it is counted, but it is the newest and is
        // removed last.
        PruneCacheIfNeeded();
        return produced;
    }

    /// <summary>Keep the sacd-cache under ~1.5 GB (oldest last write removed first).</summary>
    public static void PruneCacheIfNeeded()
    {
        try
        {
            // The cache root here must stay the same as the one built in GetCacheDir, or pruning
            // would scan a different folder.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string cacheRoot = Path.Combine(appData, "IxvoTo.Linux", "sacd-cache");
            if (!Directory.Exists(cacheRoot)) return;

            var files = new List<FileInfo>();
            long total = 0;
            // Cached .dsf and .wav files are counted and removed.
            foreach (string f in Directory.EnumerateFiles(cacheRoot, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".dsf", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var fi = new FileInfo(f);
                    files.Add(fi);
                    total += fi.Length;
                }
                catch { /* ignore */ }
            }

            // MaxCacheBytes is 1,572,864,000 bytes; once over it, files are deleted oldest first
            // until the total drops to 85%, about 1,336,934,400 bytes.
            if (total <= MaxCacheBytes) return;
            foreach (var fi in files.OrderBy(f => f.LastWriteTimeUtc))
            {
                if (total <= (long)(MaxCacheBytes * 0.85)) break;
                try
                {
                    // The total is reduced before Delete, so a file that fails to delete is still
                    // counted as freed and the loop may stop early.
                    total -= fi.Length;
                    fi.Delete();
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    public const int ExtractTimeoutMs = 15 * 60 * 1000;
    public const long MaxCacheBytes = 1_500L * 1024 * 1024;
    private static readonly object ExtractGate = new();

    /// <summary>
    /// Only size is checked: more than 1024 bytes.
    /// </summary>
    private static bool IsGoodDsf(string path)
    {
        return File.Exists(path) && new FileInfo(path).Length > 1024;
    }

    /// <summary>track_01.dsf, 01_title.dsf, etc.</summary>
    private static string? FindTrackDsf(string cacheDir, int trackNumber, DateTime? minWriteUtc = null)
    {
        if (!Directory.Exists(cacheDir)) return null;
        string num = trackNumber.ToString("D2", CultureInfo.InvariantCulture);
        string canonical = "track_" + num + ".dsf";
        string? preferred = null;
        long preferredLen = 0;
        foreach (string f in Directory.EnumerateFiles(cacheDir, "*.dsf", SearchOption.AllDirectories))
        {
            try
            {
                var fi = new FileInfo(f);
                if (fi.Length <= 1024) continue;
                if (minWriteUtc is { } mw && fi.LastWriteTimeUtc < mw) continue;
                string name = fi.Name;
                if (!name.Equals(canonical, StringComparison.OrdinalIgnoreCase) &&
                    !name.StartsWith(num + " ", StringComparison.Ordinal) &&
                    !name.StartsWith(num + " -", StringComparison.Ordinal) &&
                    !name.StartsWith(num + "-", StringComparison.Ordinal) &&
                    !name.StartsWith(num + "_", StringComparison.Ordinal) &&
                    !name.StartsWith(num + ".", StringComparison.Ordinal))
                    continue;
                // If several files match, the largest wins, which favours a complete file over a
                // shorter one.
                if (fi.Length > preferredLen)
                {
                    preferredLen = fi.Length;
                    preferred = fi.FullName;
                }
            }
            catch { /* ignore */ }
        }
        return preferred;
    }

    /// <summary>
    /// Returns the most recently written DSF over 1024 bytes in the folder or its subfolders, or
    /// null if none qualifies.
    /// </summary>
    private static string? FindNewestDsf(string cacheDir, DateTime? minWriteUtc = null)
    {
        if (!Directory.Exists(cacheDir)) return null;
        FileInfo? best = null;
        foreach (string f in Directory.EnumerateFiles(cacheDir, "*.dsf", SearchOption.AllDirectories))
        {
            try
            {
                var fi = new FileInfo(f);
                if (fi.Length <= 1024) continue;
                if (minWriteUtc is { } mw && fi.LastWriteTimeUtc < mw) continue;
                if (best == null || fi.LastWriteTimeUtc > best.LastWriteTimeUtc)
                    best = fi;
            }
            catch { /* ignore */ }
        }
        return best?.FullName;
    }

    private static string GetCacheDir(string isoPath)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(appData, "IxvoTo.Linux", "sacd-cache");
        long stamp = 0;
        // If the time cannot be read the stamp stays 0, so the folder then depends on the path
        // alone.
        try { stamp = File.GetLastWriteTimeUtc(isoPath).Ticks; } catch { /* ignore */ }
        // The first 16 hex characters of the SHA-256 of "path|ticks" name the folder, which keeps
        // names short and free of path separators.
        string hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(isoPath + "|" + stamp.ToString()))).ToLowerInvariant()[..16];
        return Path.Combine(root, hash);
    }

    /// <summary>
    /// Collects titles and artists from the CLI text, keeping those found after an "Album
    /// Information" line apart from the rest; section-specific values win, otherwise the first
    /// general value is used, and unchanged defaults remain when nothing matches.
    /// </summary>
    private static void ParseAlbumHeader(string text, ref string album, ref string artist)
    {
        string? discTitle = null;
        string? discArtist = null;
        string? stereoTitle = null;
        string? stereoArtist = null;
        bool inStereo = false;

        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            // An "Album Information" line switches to section mode until an "Area", "Track list"
            // or similar line switches it off.
            if (line.StartsWith("Album Information", StringComparison.OrdinalIgnoreCase))
            {
                inStereo = true;
                continue;
            }
            if (line.StartsWith("Area ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Area Information", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Track list", StringComparison.OrdinalIgnoreCase))
            {
                inStereo = false;
                continue;
            }

            // Indexed track lines such as "Title[0]:" do not match this pattern, because "["
            // follows "Title" rather than optional space and a colon.
            if (Regex.IsMatch(line, @"^Title\s*:", RegexOptions.IgnoreCase))
            {
                string val = line[(line.IndexOf(':') + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(val))
                {
                    // Outside the section only the first non-empty title is kept; inside it each
                    // later title overwrites the previous one.
                    if (inStereo) stereoTitle = val;
                    else if (discTitle == null) discTitle = val;
                }
            }
            else if (Regex.IsMatch(line, @"^Artist\s*:", RegexOptions.IgnoreCase) ||
                     Regex.IsMatch(line, @"^Album Artist\s*:", RegexOptions.IgnoreCase))
            {
                string val = line[(line.IndexOf(':') + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(val))
                {
                    if (inStereo) stereoArtist = val;
                    else if (discArtist == null) discArtist = val;
                }
            }
            else if (line.StartsWith("Album Title:", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("Album:", StringComparison.OrdinalIgnoreCase))
            {
                string val = line[(line.IndexOf(':') + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(val))
                    stereoTitle = val;
            }
        }

        if (!string.IsNullOrWhiteSpace(stereoTitle)) album = stereoTitle!;
        else if (!string.IsNullOrWhiteSpace(discTitle)) album = discTitle!;

        if (!string.IsNullOrWhiteSpace(stereoArtist)) artist = stereoArtist!;
        else if (!string.IsNullOrWhiteSpace(discArtist)) artist = discArtist!;
    }

    /// <summary>
    /// Tries three formats in turn: indexed "Title[n]"/"Performer[n]" metadata, then "TRACK n"
    /// blocks and inline numbered lines, then only a track count that produces placeholder entries.
    /// </summary>
    private static List<TrackItem> ParseTrackList(string text, string isoPath, string album, string artist)
    {
        var list = new List<TrackItem>();
        // Keyed by the zero-based index from the CLI; the sorted dictionary yields tracks in
        // ascending order whatever order the lines came in.
        var byIndex = new SortedDictionary<int, (string Title, string Performer, TimeSpan Duration)>();

        void SetTitle(int zeroBased, string title)
        {
            // Each setter reads the current tuple, or default values if the index is new, and
            // replaces one field, so title, performer and duration lines can arrive in any order.
            byIndex.TryGetValue(zeroBased, out var cur);
            byIndex[zeroBased] = (title, cur.Performer, cur.Duration);
        }

        void SetPerformer(int zeroBased, string perf)
        {
            byIndex.TryGetValue(zeroBased, out var cur);
            byIndex[zeroBased] = (cur.Title, perf, cur.Duration);
        }

        void SetDur(int zeroBased, TimeSpan dur)
        {
            byIndex.TryGetValue(zeroBased, out var cur);
            byIndex[zeroBased] = (cur.Title, cur.Performer, dur);
        }

        int? curNum = null;
        string? curTitle = null;
        var curDur = TimeSpan.Zero;

        // Turns the pending track from the block format into a TrackItem and clears the pending
        // state; nothing is added when no track number, or one below 1, is pending.
        void Flush()
        {
            if (curNum is null or < 1) return;
            string title = string.IsNullOrWhiteSpace(curTitle) ? $"Track {curNum}" : curTitle!.Trim();
            list.Add(new TrackItem
            {
                Path = MakeVirtualPath(isoPath, curNum.Value),
                Title = title,
                Artist = artist,
                Duration = curDur,
                SampleRateHz = 2_822_400,
                BitsPerSample = 1,
                IsDsd = true
            });
            curNum = null;
            curTitle = null;
            curDur = TimeSpan.Zero;
        }

        int? currentIndex = null;

        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;

            var mTitle = Regex.Match(line, @"^Title\[(\d+)\]\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (mTitle.Success)
            {
                int idx = int.Parse(mTitle.Groups[1].Value, CultureInfo.InvariantCulture);
                currentIndex = idx;
                string t = mTitle.Groups[2].Value.Trim();
                if (!string.IsNullOrWhiteSpace(t)) SetTitle(idx, t);
                continue;
            }

            var mPerf = Regex.Match(line, @"^Performer\[(\d+)\]\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (mPerf.Success)
            {
                int idx = int.Parse(mPerf.Groups[1].Value, CultureInfo.InvariantCulture);
                currentIndex = idx;
                string p = mPerf.Groups[2].Value.Trim();
                if (!string.IsNullOrWhiteSpace(p)) SetPerformer(idx, p);
                continue;
            }

            // A duration line attaches to the index of the last Title or Performer line seen;
            // duration lines before any indexed line are ignored.
            if (currentIndex != null &&
                (line.StartsWith("Duration:", StringComparison.OrdinalIgnoreCase) ||
                 line.StartsWith("Time:", StringComparison.OrdinalIgnoreCase)))
            {
                var d = ParseSacdDuration(line);
                if (d > TimeSpan.Zero) SetDur(currentIndex.Value, d);
            }
        }

        foreach (var (idx, (title, performer, dur)) in byIndex)
        {
            // Index 0 becomes track 1, so "Title[2]: Song" turns into the virtual path ending
            // ":3".
            int trackNum = idx + 1;
            if (trackNum < 1) continue;
            string finalTitle = string.IsNullOrWhiteSpace(title) ? $"Track {trackNum:D2}" : title.Trim();
            // An empty or missing performer falls back to the album artist passed in.
            string finalArtist = string.IsNullOrWhiteSpace(performer) ? artist : performer.Trim();
            list.Add(new TrackItem
            {
                Path = MakeVirtualPath(isoPath, trackNum),
                Title = finalTitle,
                Artist = finalArtist,
                Duration = dur,
                SampleRateHz = 2_822_400,
                BitsPerSample = 1,
                IsDsd = true
            });
        }

        // When any indexed metadata was found, the other formats are not tried.
        if (list.Count > 0)
            return list;

        // Fallback legacy TRACK format if metadata lines are missing.
        var trackHeader = new Regex(@"(?:^|\n)\s*(?:TRACK\s+)?(\d{1,2})\s*[:.\-)]\s*(.+?)(?:\s+(\d{1,2}:\d{2}(?::\d{2})?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;
            // Matches headers like "TRACK 3: Name" or "Track 12"; any pending track is flushed
            // first so blocks do not merge.
            var m = Regex.Match(line, @"^(?:TRACK|Track)\s+(\d{1,2})\s*[:.]?\s*(.*)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                Flush();
                curNum = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                curTitle = m.Groups[2].Value.Trim();
                if (string.IsNullOrWhiteSpace(curTitle)) curTitle = null;
                continue;
            }
            // After a header every following line is taken by this branch until the next header,
            // so inline numbered lines are recognised only before the first header.
            if (curNum != null)
            {
                if (Regex.IsMatch(line, @"^Title\s*:", RegexOptions.IgnoreCase))
                    curTitle = line[(line.IndexOf(':') + 1)..].Trim();
                else if (line.StartsWith("Duration:", StringComparison.OrdinalIgnoreCase) ||
                         line.StartsWith("Time:", StringComparison.OrdinalIgnoreCase))
                    curDur = ParseSacdDuration(line);
                continue;
            }
            // The "\n" prefix satisfies the pattern's start alternative. Example: "3. Song 4:12"
            // gives track 3, title "Song" and duration 4 minutes 12 seconds.
            var inline = trackHeader.Match("\n" + line);
            if (inline.Success && int.TryParse(inline.Groups[1].Value, out int legacyNum) && legacyNum > 0)
            {
                Flush();
                curNum = legacyNum;
                curTitle = inline.Groups[2].Value.Trim().Trim('-', '–', ' ');
                if (inline.Groups[3].Success) curDur = ParseSacdDuration(inline.Groups[3].Value);
                // Inline lines describe a whole track, so it is flushed at once instead of waiting
                // for more lines.
                Flush();
            }
        }

        Flush();

        // Only the first entry for each track number is kept; TryParseVirtualPath recovers the
        // number from the path built earlier.
        var dedup = new HashSet<int>();
        var final = new List<TrackItem>();
        foreach (var t in list)
        {
            if (TryParseVirtualPath(t.Path, out _, out int num) && dedup.Add(num))
                final.Add(t);
        }

        if (final.Count == 0)
        {
            // "Track Count: 12" is tried first, then any "12 tracks"; counts from 1 to 99 produce
            // placeholder tracks "Track 01" onward with no duration.
            var countMatch = Regex.Match(text, @"Track\s+Count\s*:\s*(\d+)", RegexOptions.IgnoreCase);
            if (!countMatch.Success)
                countMatch = Regex.Match(text, @"(\d+)\s+tracks?", RegexOptions.IgnoreCase);
            if (countMatch.Success && int.TryParse(countMatch.Groups[1].Value, out int n) && n is > 0 and < 100)
            {
                for (int i = 1; i <= n; i++)
                {
                    final.Add(new TrackItem
                    {
                        Path = MakeVirtualPath(isoPath, i),
                        Title = $"Track {i:D2}",
                        Artist = artist,
                        SampleRateHz = 2_822_400,
                        BitsPerSample = 1,
                        IsDsd = true
                    });
                }
            }
        }

        return final;
    }

    /// <summary>
    /// Reads the first m:ss or m:ss:ff in the text; the third part is counted in 1/75-second units,
    /// and no match gives zero.
    /// </summary>
    private static TimeSpan ParseSacdDuration(string text)
    {
        var m = Regex.Match(text, @"(\d{1,3}):(\d{2})(?::(\d{2}))?");
        if (!m.Success) return TimeSpan.Zero;
        int a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int b = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        if (m.Groups[3].Success)
        {
            int sf = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Example: "4:12:30" becomes 4 × 60 + 12 + 30 / 75 = 252.4 seconds.
            return TimeSpan.FromSeconds(a * 60 + b + sf / 75.0);
        }
        // Two-part values are minutes and seconds, so "3:45" is 3 minutes 45 seconds.
        return new TimeSpan(0, a, b);
    }

    private static string TrimForError(string s)
    {
        s = s.Trim();
        // Keeps only the last 400 characters, where the tool's final messages appear, so error
        // texts stay short.
        if (s.Length > 400) s = s[^400..];
        return s;
    }
}
