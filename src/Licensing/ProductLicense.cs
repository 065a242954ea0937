/*
 * Decides whether a trial build is licensed, using signed serial keys and store files sealed to
 * this PC. On trial builds, TryActivate checks a serial with TryParseAndVerify, then matches its
 * email, product, edition, expiry and machine lock against this PC, and writes a sealed record to
 * every path StorePaths yields. Current reads those paths in the same order through LoadAndVerify
 * and accepts the first record whose seal matches this machine and whose embedded serial still
 * passes every check. It caches that result for a short time under a lock. Non-trial builds skip
 * all of this and report a valid full license.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace IxvoTo.Core.Licensing;

public static class ProductLicense
{
    public const string ProductId = "RVK";
    public const string EditionFull = "full";
    public const int FormatVersion = 1;

    /// <summary>
    /// The cached state and the TickCount64 value at which it was loaded; both are read and written
    /// only while holding Gate.
    /// </summary>
    private static LicenseState? _cached;
    private static long _cacheTick;
    private static readonly object Gate = new();
    /// <summary>
    /// For example, a load at tick 10000 is served until tick 12499, and the first read at tick
    /// 12500 or later loads from disk again.
    /// </summary>
    private const int CacheMs = 2500;

    public static bool IsLicensed
    {
        get
        {
            if (!TrialGuard.IsTrialBuild)
                return true;
            return Current.IsValid;
        }
    }

    public static LicenseState Current
    {
        get
        {
            // Retail / full builds never depend on license files.
            if (!TrialGuard.IsTrialBuild)
                return LicenseState.RetailFull;

            lock (Gate)
            {
                var now = Environment.TickCount64;
                // A null cache always reloads, so InvalidateCache forces a disk read whatever the
                // elapsed time.
                if (_cached != null && now - _cacheTick < CacheMs)
                    return _cached;

                _cached = LoadAndVerify();
                _cacheTick = now;
                return _cached;
            }
        }
    }

    public static void InvalidateCache()
    {
        lock (Gate)
        {
            _cached = null;
            _cacheTick = 0;
        }
    }

    /// <summary>Vendor activation — bound to this PC. Only used on trial builds.</summary>
    public static LicenseActivationResult TryActivate(string email, string serial)
    {
        if (!TrialGuard.IsTrialBuild)
            return LicenseActivationResult.Ok("Full product build — license not required.");

        // Normalizing first means the later ordinal comparison with the payload email ignores case
        // and any whitespace in either one.
        var em = NormalizeEmail(email);
        if (string.IsNullOrEmpty(em) || !em.Contains('@') || em.Length < 5)
            return LicenseActivationResult.Fail("Enter a valid email address.");

        var ser = NormalizeSerial(serial);
        // The serial keeps its case after normalization; only whitespace is removed, so a key
        // pasted across line breaks still parses.
        if (string.IsNullOrEmpty(ser) || ser.Length < 32)
            return LicenseActivationResult.Fail("Enter the full serial key.");

        if (!TryParseAndVerify(ser, out var payload, out var err))
            return LicenseActivationResult.Fail(err ?? "Invalid serial key.");

        // TryParseAndVerify has already normalized payload.Email, so both sides are in the same
        // lowercase, whitespace-free form.
        if (!string.Equals(payload.Email, em, StringComparison.Ordinal))
            return LicenseActivationResult.Fail("Email does not match this serial key.");

        if (!string.Equals(payload.Product, ProductId, StringComparison.Ordinal))
            return LicenseActivationResult.Fail("Serial is not for this product.");

        // Edition is compared without regard to case, while product and email must match exactly.
        if (!string.Equals(payload.Edition, EditionFull, StringComparison.OrdinalIgnoreCase))
            return LicenseActivationResult.Fail("Serial edition is not supported.");

        // A null, zero or negative expiry fails the pattern and means the key never expires.
        if (payload.ExpiresUnix is > 0)
        {
            var exp = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresUnix.Value).UtcDateTime;
            if (DateTime.UtcNow > exp)
                return LicenseActivationResult.Fail("This serial key has expired.");
        }

        var machine = TrialGuard.PublicMachineFingerprint();
        var machineLabel = TrialGuard.PublicMachineIdDisplay();
        var payloadMachine = TrialGuard.NormalizeMachineId(payload.Machine);
        // Keys with no machine or the wildcard "*" (the record's default) are refused; the message
        // includes this PC's ID so the user can request a bound key.
        if (string.IsNullOrEmpty(payloadMachine) || payloadMachine == "*")
            return LicenseActivationResult.Fail(
                "This serial is not locked to a PC ID.\n\nAsk your vendor to issue a key for this PC ID (copy below):\n" +
                machineLabel);

        if (!TrialGuard.MachineIdsMatch(payload.Machine, machine))
        {
            return LicenseActivationResult.Fail(
                "This serial is locked to a different computer.\n\n" +
                "This PC ID:\n" + machineLabel +
                "\n\nSend this PC ID with your email to request a key for this machine.");
        }

        // TryWriteStore sets Machine to the current fingerprint again before sealing, so the
        // stored value always matches the seal key.
        var rec = new StoredLicense
        {
            Email = em,
            Serial = ser,
            ActivatedUtc = DateTime.UtcNow,
            Machine = machine,
            PayloadJson = JsonSerializer.Serialize(payload)
        };

        var saved = 0;
        try
        {
            // PersistAll returns how many locations were written; one successful location is
            // enough for activation to continue.
            saved = PersistAll(rec);
        }
        catch (Exception ex)
        {
            return LicenseActivationResult.Fail("Could not save license: " + ex.Message);
        }

        if (saved <= 0)
            return LicenseActivationResult.Fail("Could not write license store (permissions?).");

        // The cache must be cleared first so that Current reloads from disk and so proves that the
        // files just written can be read back and verified.
        InvalidateCache();
        TrialGuard.NotifyLicenseChanged();
        if (!Current.IsValid || !TrialHardening.ConfirmActivatedLicense())
            return LicenseActivationResult.Fail("License written but failed to re-load. Contact support with your serial.");

        return LicenseActivationResult.Ok($"License activated for {em} on this PC only ({machineLabel}).");
    }

    public static string StatusLine()
    {
        if (!TrialGuard.IsTrialBuild)
            return "";

        var s = Current;
        if (s.IsValid)
            return "LICENSED · " + (s.Email.Length > 0 ? s.Email : EditionFull);
        return "";
    }

    // ------------------------------------------------------------------ internal

    private static LicenseState LoadAndVerify()
    {
        var machine = TrialGuard.PublicMachineFingerprint();

        // Locations are tried in StorePaths order, and the first record that passes every check
        // wins; a failing record is skipped rather than ending the search.
        foreach (var path in StorePaths())
        {
            // The seal key includes this machine's fingerprint, so a store file copied from
            // another PC fails here and returns null.
            var sl = TryReadStore(path, machine);
            if (sl == null)
                continue;

            // The stored serial is verified again on every load, and its signed email must equal
            // the stored email, so editing the store's fields alone cannot produce a valid state.
            if (!TryParseAndVerify(sl.Serial, out var payload, out _))
                continue;

            if (!string.Equals(payload.Email, sl.Email, StringComparison.Ordinal))
                continue;

            if (!string.Equals(payload.Product, ProductId, StringComparison.Ordinal))
                continue;

            if (payload.ExpiresUnix is > 0)
            {
                var exp = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresUnix.Value).UtcDateTime;
                if (DateTime.UtcNow > exp)
                    continue;
            }

            var payloadMachine = TrialGuard.NormalizeMachineId(payload.Machine);
            if (string.IsNullOrEmpty(payloadMachine) || payloadMachine == "*")
                continue;

            if (!TrialGuard.MachineIdsMatch(payload.Machine, machine))
                continue;

            return new LicenseState
            {
                IsValid = true,
                Email = sl.Email,
                Edition = payload.Edition,
                ActivatedUtc = sl.ActivatedUtc
            };
        }

        return LicenseState.None;
    }

    public static bool TryParseAndVerify(string serial, out LicensePayload payload, out string? error)
    {
        // On failure, payload is left null, so callers must check the return value before using
        // it.
        payload = null!;
        error = null;

        try
        {
            if (!serial.StartsWith("VK1.", StringComparison.Ordinal))
            {
                error = "Serial must start with VK1.";
                return false;
            }

            // A valid serial has the form "VK1.<payload>.<signature>", with both later parts
            // base64url-encoded; any extra dot gives a different part count.
            var parts = serial.Split('.');
            if (parts.Length != 3)
            {
                error = "Serial format is invalid.";
                return false;
            }

            var payloadBytes = Base64UrlDecode(parts[1]);
            var sigBytes = Base64UrlDecode(parts[2]);

            // Payload must decode to 8–4096 bytes and the signature to 64–512 bytes before any
            // crypto or JSON work is attempted.
            if (payloadBytes.Length is < 8 or > 4096 || sigBytes.Length is < 64 or > 512)
            {
                error = "Serial data is corrupt.";
                return false;
            }

            // The signature covers the raw payload bytes, so the JSON is parsed only after the
            // bytes are shown to be authentic.
            if (!LicenseCrypto.Verify(payloadBytes, sigBytes))
            {
                error = "Serial signature is invalid.";
                return false;
            }

            var json = Encoding.UTF8.GetString(payloadBytes);
            var p = JsonSerializer.Deserialize<LicensePayload>(json);
            if (p == null || p.V != FormatVersion)
            {
                error = "Unsupported serial version.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(p.Email) || string.IsNullOrWhiteSpace(p.Product))
            {
                error = "Serial payload incomplete.";
                return false;
            }

            // The email is normalized here so that every caller compares it in the same form.
            p = p with { Email = NormalizeEmail(p.Email) };
            payload = p;
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not read serial: " + ex.Message;
            return false;
        }
    }

    private static IEnumerable<string> StorePaths()
    {
        // The order of the yields is the read priority in LoadAndVerify, and PersistAll writes to
        // the same set.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        yield return Path.Combine(appData, "IxvoTo.Linux", "license", "product.v1.seal");
        yield return Path.Combine(local, "ValvaTec.ValveKing", ".product-license");
        // The home-based path is yielded only when a user profile folder is known; the
        // base-directory lookup is guarded because it may throw.
        if (!string.IsNullOrEmpty(home))
            yield return Path.Combine(home, ".local", "share", ".rvk-license", "product.v1");
        yield return Path.Combine(
            Path.GetTempPath(),
            ".rvk-lic-" + Environment.UserName,
            "product.v1");
        string? baseDir = null;
        try { baseDir = AppContext.BaseDirectory; } catch { }
        if (!string.IsNullOrEmpty(baseDir))
            yield return Path.Combine(baseDir, ".product-license");
    }

    private static int PersistAll(StoredLicense rec)
    {
        var n = 0;
        foreach (var path in StorePaths())
        {
            try
            {
                TryWriteStore(path, rec);
                n++;
            }
            catch { /* try next location */ }
        }
        return n;
    }

    private static StoredLicense? TryReadStore(string path, string machine)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            var all = File.ReadAllBytes(path);
            // Files outside 40 bytes to 16 KiB are rejected before decoding.
            if (all.Length < 40 || all.Length > 16 * 1024)
                return null;

            // A leading UTF-8 byte order mark is skipped, so a file saved again by an editor that
            // adds one still reads.
            var offset = all.Length >= 3 && all[0] == 0xEF && all[1] == 0xBB && all[2] == 0xBF ? 3 : 0;
            var text = Utf8NoBom.GetString(all, offset, all.Length - offset);
            // The last newline separates the JSON from the base64 seal, matching the layout
            // TryWriteStore writes; -1 (no newline) and 0 (empty JSON) are both rejected.
            var split = text.LastIndexOf('\n');
            if (split <= 0)
                return null;

            var payloadJson = text[..split].TrimStart('\ufeff');
            var sigB64 = text[(split + 1)..].Trim();

            var payloadBytes = Utf8NoBom.GetBytes(payloadJson);

            byte[] sig;
            try { sig = Convert.FromBase64String(sigB64); }
            catch { return null; }

            var expected = ComputeStoreHmac(payloadBytes, machine);
            // FixedTimeEquals also returns false when the lengths differ, so a truncated seal is
            // rejected.
            if (!CryptographicOperations.FixedTimeEquals(sig, expected))
                return null;

            // A null result from deserialization is treated by LoadAndVerify like a missing file.
            return JsonSerializer.Deserialize<StoredLicense>(payloadJson);
        }
        catch
        {
            return null;
        }
    }

    private static void TryWriteStore(string path, StoredLicense rec)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        rec.Machine = TrialGuard.PublicMachineFingerprint();
        var payloadJson = JsonSerializer.Serialize(rec);
        // The exact bytes that are hashed are the bytes written to the file, because Utf8NoBom
        // adds no preamble.
        var payloadBytes = Utf8NoBom.GetBytes(payloadJson);

        var sig = ComputeStoreHmac(payloadBytes, rec.Machine);
        var sigB64 = Convert.ToBase64String(sig);
        var fileContent = payloadJson + "\n" + sigB64;

        // Writing to a temp file first and then replacing or moving it means path never holds a
        // half-written record; if the swap throws, a plain overwrite copy is used instead.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, fileContent, Utf8NoBom);

        try
        {
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
        catch
        {
            File.Copy(tmp, path, overwrite: true);
            try { File.Delete(tmp); } catch { }
        }
    }

    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    private static byte[] ComputeStoreHmac(byte[] payload, string machine)
    {
        // The machine fingerprint is part of the key, so the same record gives a different seal on
        // each PC.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(
            "RVK-LIC-STORE-v1|" + machine + "|STORE_SEAL_PLACEHOLDER"));

        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(payload);
    }

    public static string NormalizeEmail(string? email) =>
        string.IsNullOrWhiteSpace(email) ? "" : Regex.Replace(email.Trim().ToLowerInvariant(), @"\s+", "");

    public static string NormalizeSerial(string? serial) =>
        string.IsNullOrWhiteSpace(serial) ? "" : Regex.Replace(serial.Trim(), @"\s+", "");

    /// <summary>
    /// Restores standard base64 from the URL-safe form: "YWI" (length 3) becomes "YWI=", and a
    /// length of 2 mod 4 gets "==".
    /// </summary>
    public static byte[] Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    public static string Base64UrlEncode(byte[] data)
    {
        var s = Convert.ToBase64String(data);
        // This is the inverse of Base64UrlDecode: it removes the padding and swaps in the URL-safe
        // characters.
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

/// <summary>
/// An immutable result of a license check; None and RetailFull are shared instances that are
/// returned rather than built again.
/// </summary>
public sealed class LicenseState
{
    public bool IsValid { get; init; }
    public string Email { get; init; } = "";
    public string Edition { get; init; } = "";
    public DateTime ActivatedUtc { get; init; }

    public static LicenseState None { get; } = new() { IsValid = false };
    public static LicenseState RetailFull { get; } = new()
    {
        IsValid = true,
        Email = "",
        Edition = ProductLicense.EditionFull
    };
}

/// <summary>
/// The signed serial payload, which uses short JSON keys; V must equal FormatVersion, and Machine
/// defaults to "*", which both activation and loading refuse.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("v")] int V,
    [property: JsonPropertyName("p")] string Product,
    [property: JsonPropertyName("ed")] string Edition,
    [property: JsonPropertyName("e")] string Email,
    [property: JsonPropertyName("t")] long IssuedUnix,
    [property: JsonPropertyName("x")] long? ExpiresUnix = null,
    [property: JsonPropertyName("m")] string Machine = "*",
    [property: JsonPropertyName("n")] string? Note = null);

public readonly record struct LicenseActivationResult(bool Success, string Message)
{
    public static LicenseActivationResult Ok(string m) => new(true, m);
    public static LicenseActivationResult Fail(string m) => new(false, m);
}

/// <summary>
/// The record that is serialized into each store file; its JSON text is exactly what the seal in
/// the file covers.
/// </summary>
internal sealed class StoredLicense
{
    public string Email { get; set; } = "";
    public string Serial { get; set; } = "";
    public DateTime ActivatedUtc { get; set; }
    public string Machine { get; set; } = "";
    public string PayloadJson { get; set; } = "";
}
