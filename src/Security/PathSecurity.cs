/*
 * Checks paths and device names before the player touches files or child processes. Paths are
 * normalized, then rejected for control characters, excess length, blocked system trees or
 * per-user session sockets. The media checks and read helpers treat paths that look like network
 * or FUSE mounts differently, judged from the path text alone. Those paths get retries with short
 * sleeps, larger buffers and a media-extension fallback, because their metadata calls can fail
 * while reads still work. The readers open streams through OpenMediaReadStream, enforce byte
 * ceilings and elapsed-time limits, and report problems through an out error string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace IxvoTo.Core.Security;

public static class PathSecurity
{
    /// <summary>
    /// MaxPathLength applies to both the raw input and the normalized result. MaxFileNameLength
    /// applies only to the final path segment.
    /// </summary>
    public const int MaxPathLength = 4096;
    public const int MaxFileNameLength = 512;

    /// <summary>Fail-closed cap on files we will open for probe/decode (DoS / log flood / RAM).</summary>
    public const long MaxMediaFileBytes = 32L * 1024 * 1024 * 1024;

    /// <summary>
    /// Matched case-insensitively, and only as a whole segment: a path must equal the prefix or
    /// continue with a separator, so "/devices" is not caught by "/dev". IsDangerousReparse checks
    /// link targets against the same set.
    /// </summary>
    private static readonly HashSet<string> BlockedPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "/proc", "/sys", "/dev", "/run/systemd",
    };

    /// <summary>Per-user runtime dirs that commonly hold sockets/Wayland — not normal music roots.</summary>
    private static readonly HashSet<string> BlockedRunUserLeaves = new(StringComparer.OrdinalIgnoreCase)
    {
        "bus", "wayland-0", "wayland-1", "pulse", "pipewire-0",
        "pipewire-0-manager", "pk-debconf-socket", "at-spi", "dconf",
        "containers",
    };

    /// <summary>
    /// Normalizes an absolute path; rejects traversal tricks (.., NUL, control chars, extreme length).
    /// </summary>
    public static bool TryNormalizePath(string? path, out string fullPath)
    {
        // Callers must rely on the return value: rejections after normalization return false with
        // fullPath already holding the normalized path.
        fullPath = "";
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (path.Length > MaxPathLength)
            return false;
        if (path.Contains('\0'))
            return false;

        // Rejects every C0 control character (tab and newline included) and DEL before GetFullPath
        // ever sees the string.
        foreach (var ch in path)
        {
            if (ch < 0x20 || ch == 0x7F)
                return false;
        }

        try
        {
            // GetFullPath resolves relative paths against the current directory and collapses "."
            // and ".." segments. Any exception it throws turns into a false result.
            fullPath = Path.GetFullPath(path.Trim());
        }
        catch
        {
            return false;
        }

        // Checked again because resolving a relative path can make it longer than the input.
        if (fullPath.Length > MaxPathLength)
            return false;
        if (fullPath.Contains('\0'))
            return false;

        // Runs on the normalized form, so "/tmp/../proc/self" is caught once ".." has been
        // collapsed.
        foreach (var prefix in BlockedPrefixes)
        {
            if (fullPath.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(prefix + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!IsAllowedRunUserPath(fullPath))
            return false;

        // A path ending in a separator yields an empty name here, which passes the length check.
        var name = Path.GetFileName(fullPath);
        if (name.Length > MaxFileNameLength)
            return false;

        return true;
    }

    /// <summary>Allow music under /run/user/UID/... but block per-user session sockets.</summary>
    private static bool IsAllowedRunUserPath(string fullPath)
    {
        // Normalize to unix separators for prefix checks
        var u = fullPath.Replace('\\', '/');
        // Any path outside /run/user passes unchanged. "/run/user" itself and "/run/user/<uid>"
        // have fewer than four segments and are rejected below.
        if (!u.StartsWith("/run/user/", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(u, "/run/user", StringComparison.OrdinalIgnoreCase))
            return true;

        // /run/user/1000/<leaf> — block specific leaf dirs only; other leaves may be mount dirs (FUSE only)
        var rest = u.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Expect: run, user, <uid>, <leaf?>
        if (rest.Length < 4)
            return false;

        // Only the fourth segment is compared. "/run/user/1000/bus/x" is rejected through its
        // "bus" leaf, while "/run/user/1000/gvfs/share" passes.
        var leaf = rest[3];
        if (BlockedRunUserLeaves.Contains(leaf))
            return false;

        return true;
    }

    /// <summary>Allow only safe PulseAudio/PipeWire sink names from child processes (no shell metachars).</summary>
    public static string? TryValidateAudioDeviceId(string? deviceId)
    {
        // Blank input maps to "default", so a null result always means the id was rejected.
        if (string.IsNullOrWhiteSpace(deviceId))
            return "default";

        var d = deviceId.Trim();
        // The 160-character cap counts the trimmed string.
        if (d.Length > 160)
            return null;

        // Allows ASCII letters and digits plus the listed punctuation. Any other character rejects
        // the id, including spaces and non-ASCII letters.
        foreach (var ch in d)
        {
            if (char.IsAsciiLetterOrDigit(ch))
                continue;
            if (ch is '_' or '-' or '.' or ':' or '/' or '@' or '+' or ',' or '=')
                continue;
            return null;
        }

        // Single dots are allowed, but any run of two, as in "../x", rejects the id.
        if (d.Contains("..", StringComparison.Ordinal))
            return null;
        // An explicit pass over shell metacharacters and whitespace: a non-null result contains
        // none of them.
        if (d.Contains(';') || d.Contains('|') || d.Contains('&') || d.Contains('`') ||
            d.Contains('$') || d.Contains('(') || d.Contains(')') || d.Contains(' ') ||
            d.Contains('\t') || d.Contains('\n') || d.Contains('\r') || d.Contains('"') ||
            d.Contains('\'') || d.Contains('<') || d.Contains('>'))
            return null;

        return d;
    }

    /// <summary>
    /// Returns the normalized path or null. With mustExist false, only TryNormalizePath's rules
    /// apply.
    /// </summary>
    public static string? TryValidateMediaFile(string? path, bool mustExist = true)
    {
        if (!TryNormalizePath(path, out var full))
            return null;

        if (mustExist)
        {
            // Network FUSE mounts can reject FileInfo/Exists/Length while a slow open + read still work.
            var network = LooksLikeNetworkOrFusePath(full);
            // Network-looking paths get three attempts, sleeping 80 ms before the second and 160
            // ms before the third. Local paths get one attempt.
            var attempts = network ? 3 : 1;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    if (attempt > 0)
                        Thread.Sleep(80 * attempt);

                    try
                    {
                        // Errors from the attribute probe are swallowed, so a mount that refuses
                        // GetAttributes still goes on to the open. Device files are rejected, and
                        // reparse points only when their final target lies in a blocked tree.
                        var attrs = File.GetAttributes(full);
                        if (attrs.HasFlag(FileAttributes.Device) ||
                            (attrs.HasFlag(FileAttributes.ReparsePoint) && IsDangerousReparse(full)))
                            return null;
                    }
                    catch { }

                    // A failed open throws into the catch below and uses up this attempt.
                    using var fs = OpenMediaReadStream(full, network, preferSequential: false);
                    long len = 0;
                    // An unreadable Length counts as zero and sends the file to the head peek.
                    try { len = fs.Length; } catch { len = 0; }
                    if (len > MaxMediaFileBytes)
                        return null;
                    // A zero length is accepted only if at least one byte can be read. Otherwise
                    // the IOException ends this attempt.
                    if (len == 0)
                    {
                        // Length can read 0 on CIFS while content exists — bounded head peek
                        var peek = new byte[16];
                        var peekRead = ReadWithTimeout(fs, peek, 0, peek.Length, network ? 15_000 : 5_000);
                        if (peekRead <= 0)
                            throw new IOException("empty or unreadable (Length=0)");
                    }
                    return full;
                }
                catch (Exception ex)
                {
                    _ = ex; // try FileInfo / next attempt
                }
            }

            // Reached when every open attempt failed. On network paths, a media extension alone
            // lets the path through when Exists reports false or throws (for example
            // "/mnt/nas/a.flac"). A file that exists and passes the attribute, size and directory
            // checks is also returned.
            try
            {
                if (!File.Exists(full))
                {
                    if (network && HasMediaExtension(full))
                        return full;
                    return null;
                }

                var fi = new FileInfo(full);
                if (!fi.Exists)
                {
                    if (network && HasMediaExtension(full))
                        return full;
                    return null;
                }

                if (fi.Attributes.HasFlag(FileAttributes.Device))
                    return null;

                if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                    IsDangerousReparse(full))
                    return null;

                // Rejects negative lengths and files over the 32 GiB MaxMediaFileBytes cap.
                if (fi.Length < 0 || fi.Length > MaxMediaFileBytes)
                    return null;

                if ((fi.Attributes & FileAttributes.Directory) != 0)
                    return null;
            }
            catch
            {
                if (network && HasMediaExtension(full))
                    return full;
                return null;
            }
        }

        return full;
    }

    /// <summary>
    /// One-shot read of entire file with hard byte ceiling.
    /// For cover art and metadata — prevents unbounded reads.
    /// </summary>
    public static byte[] ReadMediaFileBytes(string? path, long maxBytes, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "empty path";
            return Array.Empty<byte>();
        }

        // A zero or negative ceiling means the 32 GiB default.
        if (maxBytes <= 0)
            maxBytes = MaxMediaFileBytes;

        var network = LooksLikeNetworkOrFusePath(path);
        // sshfs/SMB fuse often rejects huge reads — use bounded chunks for network
        var readChunk = network ? 1024 * 1024 : 256 * 1024;
        var attempts = network ? 3 : 1;
        Exception? lastEx = null;

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                if (attempt > 0)
                    Thread.Sleep(120 * attempt);

                using var fs = OpenMediaReadStream(path, network, preferSequential: false);
                long len = -1;
                // An unreadable length stays -1, which skips both the upfront ceiling check and
                // the truncation check below.
                try { len = fs.Length; } catch { }
                if (len > maxBytes)
                {
                    // Sizes are shown as whole MiB by integer division: a 40 MiB file against a 32
                    // MiB ceiling reads "file 40 MiB exceeds 32 MiB read ceiling".
                    error = $"file {len / (1024 * 1024)} MiB exceeds {maxBytes / (1024 * 1024)} MiB read ceiling";
                    return Array.Empty<byte>();
                }

                // The initial capacity is the known length, held just below int.MaxValue. Without
                // a length it is four chunks (4 MiB network, 1 MiB local), capped at 16 MiB. It is
                // never below 64 KiB.
                using var ms = new MemoryStream(Math.Max(len > 0 ? (int)Math.Min(len, int.MaxValue - 64) : Math.Min(readChunk * 4, 16 * 1024 * 1024), 64 * 1024));
                var buf = new byte[readChunk];
                long total = 0;
                var started = Environment.TickCount64;
                var timeoutMs = network ? 600_000 : 120_000; // 10m network, 2m local

                for (;;)
                {
                    var n = fs.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    total += n;
                    // The running total is checked before each write, so the ceiling holds even
                    // when Length was unknown or the file grows during the read.
                    if (total > maxBytes)
                    {
                        error = $"read exceeded {maxBytes / (1024 * 1024)} MiB ceiling";
                        return Array.Empty<byte>();
                    }
                    // The clock is checked only after each Read returns. A time-limit failure
                    // returns at once without another attempt.
                    if (Environment.TickCount64 - started > timeoutMs)
                    {
                        error = network ? "network read timeout — check VPN/NAS or copy locally" : "file read timeout";
                        return Array.Empty<byte>();
                    }
                    ms.Write(buf, 0, n);
                }

                // For files over 64 KiB, getting less than 95% of the reported length counts as
                // truncation (1,000,000 bytes needs at least 950,000). The next attempt runs, or
                // after the last one the recorded error is returned with an empty array.
                if (len > 64 * 1024 && total < len * 95 / 100)
                {
                    error = network
                        ? $"network truncated read: got {total / 1024} KiB of {len / 1024} KiB"
                        : $"truncated read: got {total} of {len} bytes";
                    lastEx = new IOException(error);
                    continue;
                }

                if (ms.Length == 0)
                {
                    error = network ? "network open returned no data (mount offline?)" : "empty file";
                    lastEx = new IOException(error);
                    continue;
                }

                return ms.ToArray();
            }
            catch (IOException ioEx)
            {
                lastEx = ioEx;
                error = network ? "network read failed: " + ioEx.Message : "read failed: " + ioEx.Message;
            }
            catch (UnauthorizedAccessException uaEx)
            {
                error = "access denied: " + uaEx.Message;
                return Array.Empty<byte>();
            }
            catch (TimeoutException tex)
            {
                lastEx = tex;
                error = "read timeout: " + tex.Message;
            }
        }

        // Guarantees a non-empty error whenever the empty array is returned from here.
        if (string.IsNullOrEmpty(error))
            error = lastEx?.Message ?? (network ? "network open failed" : "open failed");
        return Array.Empty<byte>();
    }

    /// <summary>Small head slice for codec probe (ID3 tags etc.) without reading entire file.</summary>
    public static byte[] ReadMediaHeadBytes(string path, int maxBytes, out string error)
    {
        error = "";
        // Requests are clamped to between 64 bytes and 16 MiB, so asking for 10 bytes reads up to
        // 64.
        maxBytes = Math.Clamp(maxBytes, 64, 16 * 1024 * 1024);
        var network = LooksLikeNetworkOrFusePath(path);
        try
        {
            using var fs = OpenMediaReadStream(path, network, preferSequential: false);
            var want = maxBytes;
            try
            {
                // A known, shorter length shrinks the buffer to the file size. An unknown length
                // keeps the full request.
                if (fs.Length > 0)
                    want = (int)Math.Min(fs.Length, maxBytes);
            }
            catch { }

            var buf = new byte[want];
            var totalRead = 0;
            var started = Environment.TickCount64;
            var timeoutMs = network ? 60_000 : 10_000;
            // Loops because Read may return fewer bytes than asked. On timeout (60 s network, 10 s
            // local, checked between reads), the bytes read so far are still returned along with
            // the error.
            while (totalRead < buf.Length)
            {
                if (Environment.TickCount64 - started > timeoutMs)
                {
                    error = "head read timeout";
                    break;
                }
                var n = fs.Read(buf, totalRead, buf.Length - totalRead);
                if (n <= 0) break;
                totalRead += n;
            }

            if (totalRead <= 0)
            {
                error = network ? "network head empty" : "head empty";
                return Array.Empty<byte>();
            }

            // Trimmed so the array length equals the bytes actually read.
            if (totalRead < buf.Length)
                Array.Resize(ref buf, totalRead);
            return buf;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Uses the same normalization rules as files, then only an existence test. Any exception from
    /// that test gives null.
    /// </summary>
    public static string? TryValidateDirectory(string? path, bool mustExist = true)
    {
        if (!TryNormalizePath(path, out var full))
            return null;

        if (mustExist)
        {
            try { if (!Directory.Exists(full)) return null; }
            catch { return null; }
        }

        return full;
    }

    /// <summary>Extension fallback for network paths whose metadata say "does not exist".</summary>
    private static bool HasMediaExtension(string? path)
    {
        // Path.GetExtension returns null for null input, hence the fallback. Only the last
        // extension counts, so "a.flac.part" does not match.
        var ext = Path.GetExtension(path) ?? "";
        return ext.Equals(".flac", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".wave", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".aiff", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".aif", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".wv", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".opus", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".dsf", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".dff", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>GVFS / KIO / SMB / NFS / SSHFS — metadata can lie while reads will work.</summary>
    public static bool LooksLikeNetworkOrFusePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Decides from string content alone, with no file system calls, so any path containing a
        // listed marker such as "sshfs" counts as network.
        var s = path.Replace('\\', '/');
        if (s.StartsWith("//", StringComparison.Ordinal) || s.StartsWith("\\\\", StringComparison.Ordinal))
            return true;
        // GVFS / KIO / FUSE mounts (never require trailing slash after "gvfs")
        if (s.Contains("/gvfs/", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("/gvfs", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("/kio-fuse", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("smb-share:", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("sftp:", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("ftp:", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("afp-", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("dav:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("davs:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("webdav", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("sshfs", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains("fuse.", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("fuse/", StringComparison.OrdinalIgnoreCase)) return true;
        // Common removable / user mounts
        if (s.Contains("/run/media/", StringComparison.OrdinalIgnoreCase))
            return true;
        // Matches "/media/<user>/<volume>" and deeper paths. "/media/x" alone does not match.
        if (s.StartsWith("/media/", StringComparison.OrdinalIgnoreCase))
        {
            var seg = s.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (seg.Length >= 3)
                return true;
        }
        // Any path below "/mnt/" matches. The cifs/nfs/smb test that follows therefore only adds
        // paths where "/mnt/" appears further in, such as "/srv/mnt/cifs".
        if (s.StartsWith("/mnt/", StringComparison.OrdinalIgnoreCase))
        {
            var seg = s.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (seg.Length >= 2)
                return true;
        }
        if (s.Contains("/mnt/", StringComparison.OrdinalIgnoreCase) &&
            (s.Contains("cifs", StringComparison.OrdinalIgnoreCase) ||
             s.Contains("nfs", StringComparison.OrdinalIgnoreCase) ||
             s.Contains("smb", StringComparison.OrdinalIgnoreCase)))
            return true;
        // Per-user GVFS / FUSE under Wayland runtime (narrow: not whole /run/user/*)
        if (s.Contains("/run/user/", StringComparison.OrdinalIgnoreCase))
        {
            if (s.Contains("/gvfs", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("/doc/", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("/kio-fuse", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// True when the path looks like a FUSE/SMB/NFS/SSHFS share (not a normal local disk library).
    /// </summary>
    public static bool IsRemoteSharePath(string? path)
    {
        // Stricter than LooksLikeNetworkOrFusePath: /media, /run/media and plain /mnt paths are
        // not treated as remote here. It also adds "smb:", "cifs" anywhere, and "nfs" together
        // with "/mnt/", "fuse" or a colon.
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var s = path.Replace('\\', '/');
        if (s.StartsWith("//", StringComparison.Ordinal) || s.StartsWith("\\\\", StringComparison.Ordinal))
            return true;
        if (s.Contains("/gvfs/", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("/gvfs", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.Contains("/kio-fuse", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.Contains("smb-share:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("smb:", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.Contains("sftp:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("sshfs", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.Contains("ftp:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("afp-", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.Contains("dav:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("davs:", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("webdav", StringComparison.OrdinalIgnoreCase))
            return true;
        // "/mnt/nfs/music" matches, while "/home/u/nfsnotes" does not, since it has no "/mnt/",
        // "fuse" or colon.
        if (s.Contains("nfs", StringComparison.OrdinalIgnoreCase) &&
            (s.Contains("/mnt/", StringComparison.OrdinalIgnoreCase) ||
             s.Contains("fuse", StringComparison.OrdinalIgnoreCase) ||
             s.Contains(":", StringComparison.Ordinal)))
            return true;
        if (s.Contains("cifs", StringComparison.OrdinalIgnoreCase))
            return true;
        if (s.Contains("/run/user/", StringComparison.OrdinalIgnoreCase))
        {
            if (s.Contains("/gvfs", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("/doc/", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("/kio-fuse", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (s.Contains("fuse.sshfs", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("fuse.rclone", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("fuse.smb", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("fuse.nfs", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>Tag or file-name text for display: control characters out, trimmed, cut to maxLength; never null.</summary>
    public static string SanitizeUserString(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Control characters are dropped rather than replaced, so "a\tb" becomes "ab".
            if (!char.IsControl(c))
                sb.Append(c);
        }
        var s = sb.ToString().Trim();
        // The cut happens after trimming, and the trailing spaces it exposes are trimmed too, so
        // the result can be shorter than maxLength. A negative maxLength yields "".
        return s.Length > maxLength ? s[..Math.Max(0, maxLength)].TrimEnd() : s;
    }

    /// <summary>True when the path is not an obvious FUSE/SMB/NFS mount.</summary>
    public static bool IsLocalLibraryPath(string? path)
    {
        // Blank input counts as neither local nor remote.
        if (string.IsNullOrWhiteSpace(path))
            return false;
        return !IsRemoteSharePath(path);
    }

    /// <summary>Open read stream with network-aware buffers and FUSE-safe flags.</summary>
    public static FileStream OpenMediaReadStream(
        string fullPath,
        bool? networkHint = null,
        bool preferSequential = false)
    {
        // An explicit hint skips path detection, so callers that already classified the path do
        // not repeat the string tests.
        var network = networkHint ?? LooksLikeNetworkOrFusePath(fullPath);
        // SequentialScan is used locally or on request. Network paths otherwise get no hint. The
        // buffer is 4 MiB when sequential, else 1 MiB for network and 64 KiB locally.
        var options = preferSequential || !network ? FileOptions.SequentialScan : FileOptions.None;

        // Network FUSE (GVFS/sshfs/SMB): larger buffer and no scan hint.
        var bufferSize = preferSequential
            ? 4 * 1024 * 1024
            : network ? 1024 * 1024 : 64 * 1024;
        // FileMode.Open throws if the file is missing. The share flags let other processes write,
        // rename or delete the file while it is open. The caller owns and must dispose the stream.
        return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize, options);
    }

    /// <summary>Reads up to count bytes; timeoutMs is accepted but not enforced.</summary>
    public static int ReadWithTimeout(Stream stream, byte[] buffer, int offset, int count, int timeoutMs)
    {
        // Direct path: do not timeout or sleep — custom(gvfs) reads must stay inline.
        return stream.Read(buffer, offset, count);
    }

    /// <summary>
    /// Following the full link chain to its final target. A null result means the path is not a
    /// link.
    /// </summary>
    private static bool IsDangerousReparse(string full)
    {
        try
        {
            var target = File.ResolveLinkTarget(full, returnFinalTarget: true);
            if (target == null)
                return false;

            var resolved = target.FullName;
            foreach (var prefix in BlockedPrefixes)
            {
                // A link resolving into a blocked tree, such as "/proc/self", is rejected by
                // TryValidateMediaFile.
                if (resolved.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    resolved.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Unresolvable links are not treated as dangerous.
        }

        return false;
    }
}
