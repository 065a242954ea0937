using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxvoTo.Core.Licensing;

/// <summary>
/// 14-day trial with machine-bound HMAC seal and multi-path monotonic UTC high-water mark:
/// home AppData (survives uninstall), user LocalApplicationData, ~/.local/share, TMP, and app folder.
/// Each load/save unions all paths — deleting the bundle or Trash install does not restart the 14 days.
/// Tamper-resistant for honest users; not DRM against root who deletes ~/.local/share/.rvk-trial + user config.
/// </summary>
public static class TrialGuard
{
    public const int TrialDays = 14;

    /// <summary>
    /// Stays FullProduct until EnsureLoaded runs, so gates read before loading see an unexpired
    /// state.
    /// </summary>
    public static TrialSnapshot Current { get; private set; } = TrialSnapshot.FullProduct;

    private static bool _loaded;
    private static readonly object Gate = new();

    /// <summary>This product build uses timed trial (vs professional full-build).</summary>
    public static bool IsTrialBuild => true;

    /// <summary>
    /// True if a valid signed license is present (checked again on each call while expired,
    /// so activation after the trial clock ran out unlocks without restart).
    /// </summary>
    public static bool IsLicensed => ProductLicense.IsLicensed;

    /// <summary>True when full editor + stream work allowed (licensed, or trial clock not exhausted).</summary>
    public static bool IsActive => IsTrialBuild && !IsLicensed ? !Current.IsExpired : true;

    /// <summary>Trial clock exhausted and no valid license.</summary>
    public static bool IsExpired => IsTrialBuild && !IsLicensed ? Current.IsExpired : false;

    /// <summary>Playback is possible, but lossless/hi-res format conversion is blocked on expired trial.</summary>
    public static bool RestrictToLossyPlaylist => !TrialHardening.AllowLosslessAndLibrary();

    /// <summary>Tone / Engine engine kits locked until full product.</summary>
    public static bool LockToneAndEngine => !TrialHardening.AllowToneAndEngine();

    /// <summary>Library features disabled on expired trial (even lossy playlist files).</summary>
    public static bool LibraryDisabled => !TrialHardening.AllowLibrary();

    /// <summary>
    /// Loads once per process under Gate. A licensed install still loads, but read failures fall
    /// back to FullProduct instead of throwing.
    /// </summary>
    public static TrialSnapshot EnsureLoaded()
    {
        if (!IsTrialBuild)
        {
            Current = TrialSnapshot.FullProduct;
            return Current;
        }

        if (ProductLicense.IsLicensed)
        {
            lock (Gate)
                if (!_loaded)
                {
                    try { Current = LoadOrCreate(); }
                    catch { Current = TrialSnapshot.FullProduct; }
                    _loaded = true;
                }

            // A licensed caller always sees IsExpired false. The stored Current keeps the real
            // trial state.
            var fullWhenLicensed = Current with { IsExpired = false };
            return fullWhenLicensed;
        }

        // On an unlicensed trial, LoadOrCreate exceptions propagate to the caller.
        lock (Gate)
        {
            if (_loaded) return Current;
            Current = LoadOrCreate();
            _loaded = true;
            return Current;
        }
    }

    /// <summary>Re-read seal and bump high-water mark (call from workflow Prepare). Licensed installs skip disk writes.</summary>
    public static TrialSnapshot Touch()
    {
        if (!IsTrialBuild) return TrialSnapshot.FullProduct;
        if (ProductLicense.IsLicensed)
        {
            EnsureLoaded();
            var fast = Current with { IsExpired = false };
            return fast;
        }

        // Touch is the only path that advances the clock. EnsureLoaded re-enters Gate, which C#
        // monitors allow on the same thread.
        lock (Gate)
        {
            EnsureLoaded();
            Current = Advance(Current);
            return Current;
        }
    }

    public static string StatusLine()
    {
        if (!IsTrialBuild) return "";
        var lic = ProductLicense.StatusLine();
        if (!string.IsNullOrEmpty(lic)) return lic;
        var s = EnsureLoaded();
        if (s.IsExpired && !IsLicensed)
            return "TRIAL ENDED — enter email + serial to unlock full product";
        // DaysUsed is clamped at 0 or more, so left can reach TrialDays but never exceed it. With
        // 13 days used, left = 1, which shows the last-day text.
        var left = Math.Max(0, TrialDays - s.DaysUsed);
        return left > 1
            ? $"TRIAL · {left} days left · activate anytime"
            : "TRIAL · last day · activate license to keep full access";
    }

    public static void NotifyLicenseChanged()
    {
        ProductLicense.InvalidateCache();
        // Waits for any in-flight load or advance holding Gate to finish.
        lock (Gate) { }
    }

    public static string PublicMachineFingerprint() => MachineIdentity.FingerprintHex();
    public static string PublicMachineIdDisplay() => MachineIdentity.DisplayId();
    public static string NormalizeMachineId(string id) => MachineIdentity.Normalize(id);
    public static bool MachineIdsMatch(string a, string b) => MachineIdentity.Matches(a, b);

    /// <summary>Clipboard-ready request the buyer emails to the vendor.</summary>
    public static string LicenseRequestEmailTemplate(string? customerEmail = null)
    {
        var pc = PublicMachineIdDisplay();
        var em = string.IsNullOrWhiteSpace(customerEmail) ? "(your email)" : customerEmail.Trim();
        return
            "Subject: JalsafenLink Valve King license request\n\n" +
            "Please issue a full product serial locked to this computer only.\n\n" +
            "Email: " + em + "\n" +
            "PC ID: " + pc + "\n\n" +
            "I understand the serial will only activate on this PC and will not work on any other computer.\n";
    }

    /// <summary>True for lossy audio extensions (MP3, AAC/M4A/MP4, Opus, Ogg).</summary>
    public static bool IsLossyExtension(string pathOrExt)
    {
        // Accepts either a bare extension ("mp3" or ".mp3") or a full path. Null is treated as
        // empty, which matches nothing.
        var ext = pathOrExt ?? "";
        if (ext.Contains('.', StringComparison.Ordinal)) ext = Path.GetExtension(ext);
        if (!ext.StartsWith('.')) ext = "." + ext;
        return ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".aac", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".opus", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".oga", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for a path that has an extension which is not one of the lossy extensions.
    /// </summary>
    public static bool IsLosslessOrHiResPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (IsLossyExtension(path)) return false;
        // A path with no extension counts as neither lossy nor lossless.
        return Path.GetExtension(path).Length > 0;
    }

    /// <summary>
    /// Reads every store, folds them into one record, then writes that record back to all paths.
    /// With no readable store, a new record starts the clock at now.
    /// </summary>
    private static TrialSnapshot LoadOrCreate()
    {
        var mid = MachineFingerprint();
        TrialRecord? merged = null;
        // A store that is missing, corrupt or fails its seal yields null and adds nothing to the
        // merge.
        foreach (var p in StorePaths())
        {
            var r = TryRead(p, mid);
            if (r is null) continue;
            merged = MergeOlderFirst(merged, r);
        }

        var nowAll = UtcNowSafe();
        if (merged is null)
        {
            merged = new TrialRecord
            {
                FirstUtc = nowAll,
                LastSeenUtc = nowAll,
                MaxSeenUtc = nowAll,
                Machine = mid,
                InstallId = Guid.NewGuid().ToString("N"),
            };
        }
        else if (string.IsNullOrEmpty(merged.Machine))
            merged.Machine = mid;

        // Writing back to every path refreshes any store that was deleted, so one surviving copy
        // restores all of them.
        PersistAllRecord(merged, nowAll);
        return ToSnapshot(merged, nowAll);
    }

    /// <summary>
    /// Builds the next record from the in-memory snapshot rather than re-reading disk. Tamper flags
    /// carry forward and are only ever added.
    /// </summary>
    private static TrialSnapshot Advance(TrialSnapshot prev)
    {
        var mid = MachineFingerprint();
        var now = UtcNowSafe();
        var r = new TrialRecord
        {
            FirstUtc = prev.FirstUtc,
            LastSeenUtc = prev.LastSeenUtc,
            MaxSeenUtc = prev.MaxSeenUtc,
            Machine = mid,
            InstallId = prev.InstallId,
            Tamper = prev.TamperFlags,
        };

        // Allows 12 hours of backward drift before flagging a rollback. Example: last seen 10:00
        // and now 21:59 the day before is 12h01m back, so it is flagged.
        if (now < r.LastSeenUtc.AddHours(-12))
            r.Tamper |= TrialTamper.ClockRollback;

        // The high-water mark only moves forward, so setting the clock back never gives days back.
        if (now > r.MaxSeenUtc) r.MaxSeenUtc = now;
        if (now > r.LastSeenUtc) r.LastSeenUtc = now;

        PersistAllRecord(r, now);
        return ToSnapshot(r, now);
    }

    /// <summary>
    /// Counts usage from MaxSeenUtc, not from now, so a rolled-back clock still reports the days
    /// already reached.
    /// </summary>
    private static TrialSnapshot ToSnapshot(TrialRecord r, DateTime now)
    {
        var expiryMarkUtc = r.FirstUtc.AddDays(TrialDays);
        var spanDays = (r.MaxSeenUtc - r.FirstUtc).TotalDays;
        var daysUsed = (int)Math.Floor(spanDays);
        // A negative span means MaxSeenUtc is before FirstUtc, which is treated as a fully used
        // trial.
        if (daysUsed < 0)
            daysUsed = TrialDays;
        // Any one of four conditions expires the trial. Example: first use on day 0 at 09:00 and
        // max seen on day 14 at 09:00 gives daysUsed = 14, which is expired.
        bool expired = r.Tamper != TrialTamper.None || daysUsed >= TrialDays || now >= expiryMarkUtc || r.MaxSeenUtc >= expiryMarkUtc;
        return new TrialSnapshot
        {
            FirstUtc = r.FirstUtc,
            LastSeenUtc = r.LastSeenUtc,
            MaxSeenUtc = r.MaxSeenUtc,
            DaysUsed = Math.Clamp(daysUsed, 0, 379),
            IsExpired = expired,
            InstallId = r.InstallId,
            TamperFlags = r.Tamper,
        };
    }

    /// <summary>
    /// The earliest FirstUtc and the latest Last/Max times win, and tamper flags are OR-ed. Merging
    /// in any order therefore never shortens the trial.
    /// </summary>
    private static TrialRecord? MergeOlderFirst(TrialRecord? a, TrialRecord b)
    {
        if (a is null) return b;
        var first = a.FirstUtc <= b.FirstUtc ? a.FirstUtc : b.FirstUtc;
        var max = a.MaxSeenUtc >= b.MaxSeenUtc ? a.MaxSeenUtc : b.MaxSeenUtc;
        var last = a.LastSeenUtc >= b.LastSeenUtc ? a.LastSeenUtc : b.LastSeenUtc;
        return new TrialRecord
        {
            FirstUtc = first,
            LastSeenUtc = last,
            MaxSeenUtc = max,
            Machine = string.IsNullOrEmpty(a.Machine) ? b.Machine : a.Machine,
            InstallId = string.IsNullOrEmpty(a.InstallId) ? b.InstallId : a.InstallId,
            Tamper = a.Tamper | b.Tamper,
        };
    }

    /// <summary>
    /// Mutates rec in place so the caller's snapshot matches what was written. A failure on one
    /// path does not stop the remaining paths.
    /// </summary>
    private static void PersistAllRecord(TrialRecord rec, DateTime now)
    {
        rec.LastSeenUtc = now > rec.LastSeenUtc ? now : rec.LastSeenUtc;
        if (now > rec.MaxSeenUtc) rec.MaxSeenUtc = now;

        foreach (var path in StorePaths())
        {
            // TryWrite overwrites rec.Machine with the current fingerprint before sealing.
            try { TryWrite(path, rec); }
            catch { /* path may be read-only — other paths still hold time */ }
        }
    }

    /// <summary>
    /// Ordered fallback stores for the trial seal. ALL of these are consulted on
    /// load, the oldest FirstUtc wins, and the seal is written to
    /// every path — so deleting any single one cannot restart the trial.
    /// Home > user local > ~/.local/share > per-user temp > app folder (best-effort mirror).
    /// </summary>
    private static IEnumerable<string> StorePaths()
    {
        // All store paths are per-user, so each OS account keeps its own trial.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        yield return Path.Combine(appData, "IxvoTo.Linux", "license", "trial.v2.seal");
        yield return Path.Combine(local, "JalsafenLink.ValveKing", ".trial-state");
        // An empty profile path would otherwise resolve relative to the working directory, so that
        // path is skipped.
        if (!string.IsNullOrEmpty(home))
            yield return Path.Combine(home, ".local", "share", ".rvk-trial", "state.v2");
        yield return Path.Combine(Path.GetTempPath(), ".rvk-trial-" + Environment.UserName, "state.v2");

        string? baseDir = null;
        // BaseDirectory can throw in some hosts, and this store is optional.
        try { baseDir = AppContext.BaseDirectory; } catch { }
        if (!string.IsNullOrEmpty(baseDir)) yield return Path.Combine(baseDir, ".trial-state");
    }

    /// <summary>
    /// Returns the record if its seal verifies with this machine's key or with the
    /// empty-machine key. Missing, corrupt or implausible files return null.
    /// </summary>
    private static TrialRecord? TryRead(string path, string machine)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllBytes(path);
            // The size bounds reject empty or oversized files before parsing.
            if (raw.Length < 40 || raw.Length > 8192) return null;
            var text = Encoding.UTF8.GetString(raw);
            var nl = text.LastIndexOf('\n');
            // File layout is JSON, a newline, then the base64 MAC. The last newline is used, and
            // the MAC part must be at least 8 characters.
            if (nl <= 0 || nl >= text.Length - 8) return null;

            var payload = text[..nl];
            var macB64 = text[(nl + 1)..].Trim();
            var data = Encoding.UTF8.GetBytes(payload);

            byte[] mac;
            try { mac = Convert.FromBase64String(macB64); }
            catch { return null; }

            // The comparison takes the same time whether or not the bytes match.
            var expected = Hmac(data, machine);
            if (!CryptographicOperations.FixedTimeEquals(mac, expected))
            {
                // Also accept seals written with an empty machine key.
                var legacy = Hmac(data, "");
                if (!CryptographicOperations.FixedTimeEquals(mac, legacy))
                    return null;
            }
            var rec = JsonSerializer.Deserialize<TrialRecord>(payload);
            if (rec is null) return null;
            // Rejects records dated before 2020 or more than two days in the future.
            if (rec.FirstUtc.Year < 2020 || rec.FirstUtc > DateTime.UtcNow.AddDays(2)) return null;
            return rec;
        }
        catch
        {
            return null;
        }
    }

    private static void TryWrite(string path, TrialRecord rec)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The seal is bound to the machine the record is being written on.
        rec.Machine = MachineFingerprint();
        var payload = JsonSerializer.Serialize(rec);
        var mac = Convert.ToBase64String(Hmac(Encoding.UTF8.GetBytes(payload), rec.Machine));
        var sealed_ = payload + "\n" + mac;

        // Atomic: write temp then rename, so an interrupted write can't leave a
        // truncated seal behind.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, sealed_);
        try
        {
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
        catch
        {
            // Falls back when Replace or Move fails, for example across volumes or on filesystems
            // without replace support.
            File.Copy(tmp, path, overwrite: true);
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// The key is derived from the machine fingerprint, so a seal copied to another machine fails
    /// verification there.
    /// </summary>
    private static byte[] Hmac(byte[] payload, string machine)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(
            "RVK-TRIAL-v2|" + machine + "|TRIAL_SEAL_SECRET_PLACEHOLDER"));
        using var h = new HMACSHA256(key);
        return h.ComputeHash(payload);
    }

    private static string MachineFingerprint() => MachineIdentity.FingerprintHex();

    /// <summary>
    /// Caps the clock at 2100 so that absurd clock values stay within a bounded range.
    /// </summary>
    private static DateTime UtcNowSafe()
    {
        var u = DateTime.UtcNow;
        if (u.Year > 2100) u = new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return u;
    }

    private sealed class TrialRecord
    {
        public DateTime FirstUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public DateTime MaxSeenUtc { get; set; }
        public TrialTamper Tamper { get; set; }
        public string Machine { get; set; } = "";
        public string InstallId { get; set; } = "";
    }
}
