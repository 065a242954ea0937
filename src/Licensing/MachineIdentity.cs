/*
 * Derives a stable per-machine identifier for licence locking, then compares identifiers in a
 * normalized form. FingerprintHex calls CollectSignals, which runs the Linux file readers or the
 * Windows firmware, volume and host-name probes, adds up to three physical MAC addresses, and
 * falls back to host, OS, architecture and CPU count when nothing was found. The tagged strings
 * are sorted before hashing, so collection order never changes the result. DisplayId groups the
 * fingerprint into a readable form, and Normalize reduces either form to bare uppercase hex so
 * Matches can compare a displayed id with a raw fingerprint.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace IxvoTo.Core.Licensing;

/// <summary>
/// Hardware-ish identity for signed licences. Hashes stable machine signals
/// (firmware ids, machine id, system volume serial, physical MAC addresses).
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// Only the serial-number output is used; the name buffers are passed because the call fills
    /// them.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? lpRootPathName,
        StringBuilder? lpVolumeNameBuffer,
        int nVolumeNameSize,
        out uint lpVolumeSerialNumber,
        out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags,
        StringBuilder? lpFileSystemNameBuffer,
        int nFileSystemNameSize);

    /// <summary>
    /// Called twice: first with a zero buffer and zero size to learn the required size, then with
    /// an allocated buffer of that size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableID,
        nint firmwareTableBuffer,
        uint bufferSize);

    public static string FingerprintHex()
    {
        try
        {
            var parts = CollectSignals();
            if (parts.Count == 0)
                parts.Add("fallback:" + Environment.MachineName + "|" + Environment.ProcessorCount);

            // The ordinal sort makes the hash independent of the order in which the collectors
            // added entries.
            parts.Sort(StringComparer.Ordinal);
            var blob = "RVK-MF-v3|" + string.Join('|', parts);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(blob));
            // SHA-256 gives 32 bytes, which Convert.ToHexString turns into 64 uppercase
            // characters; the slice keeps the first 32. Any exception above yields the literal
            // unknown-machine instead of throwing.
            return Convert.ToHexString(hash)[..32];
        }
        catch
        {
            return "unknown-machine";
        }
    }

    /// <summary>Short display form derived from the same stable fingerprint as licence locking.</summary>
    public static string DisplayId()
    {
        var hex = FingerprintHex();
        if (string.IsNullOrEmpty(hex) || hex == "unknown-machine")
            return "RVK-UNKNOWN";
        // FingerprintHex yields 32 characters, so this only pads other lengths, rounding up to a
        // multiple of four with zeros, e.g. 30 becomes 32.
        if (hex.Length % 4 != 0)
            hex = hex.PadRight((hex.Length + 3) / 4 * 4, '0');
        var sb = new StringBuilder("RVK");
        // At most eight groups are emitted; a 32-character fingerprint gives RVK plus eight
        // dash-separated groups of four, 43 characters in all.
        for (var i = 0; i + 4 <= hex.Length && i < 32; i += 4)
        {
            sb.Append('-');
            sb.Append(hex.AsSpan(i, 4));
        }
        return sb.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Trims, uppercases, maps the wildcard spellings to *, strips one RVK- prefix and keeps only
    /// hex digits, e.g. " rvk-1a2b-3c4d " becomes 1A2B3C4D. Input with no hex digits becomes empty,
    /// so DisplayId output normalizes back to the raw fingerprint.
    /// </summary>
    public static string Normalize(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        var s = id.Trim().ToUpperInvariant();
        if (s is "*" or "ANY" or "ANY-MACHINE")
            return "*";
        if (s.StartsWith("RVK-", StringComparison.Ordinal))
            s = s[4..];
        var sb = new char[s.Length];
        var j = 0;
        foreach (var c in s)
            if (c is (>= '0' and <= '9') or (>= 'A' and <= 'F'))
                sb[j++] = c;
        return j == 0 ? "" : new string(sb, 0, j);
    }

    /// <summary>
    /// Empty or wildcard ids never match here, so * on either side returns false; otherwise this is
    /// an exact ordinal comparison of the normalized forms.
    /// </summary>
    public static bool Matches(string? a, string? b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        if (na.Length == 0 || nb.Length == 0)
            return false;
        if (na == "*" || nb == "*")
            return false;
        return string.Equals(na, nb, StringComparison.Ordinal);
    }

    private static List<string> CollectSignals()
    {
        var parts = new List<string>(12);

        // The two checks are independent; on other platforms only MACs and the fallback entries
        // apply.
        if (OperatingSystem.IsLinux())
            CollectLinux(parts);
        if (OperatingSystem.IsWindows())
            CollectWindows(parts);

        // MAC addresses of physical adapters.
        CollectPermanentMacs(parts);

        // These fallback values are weak, so any change to the host name, OS description or
        // processor count changes the fingerprint.
        if (parts.Count == 0)
        {
            parts.Add("host:" + (Environment.MachineName ?? "unknown"));
            parts.Add("os:" + RuntimeInformation.OSDescription);
            parts.Add("arch:" + RuntimeInformation.OSArchitecture);
            parts.Add("cpu:" + Environment.ProcessorCount);
        }

        return parts;
    }

    /// <summary>
    /// Every path that exists and passes the checks adds its own tagged entry, so two files with
    /// the same content give two identical entries, which the later sort still orders
    /// deterministically.
    /// </summary>
    private static void CollectLinux(List<string> parts)
    {
        // machine-id, with the dbus copy as fallback.
        foreach (var mid in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            TryAddFileSignal(parts, "linux-mid", mid, minLen: 8);

        // DMI product UUID and serials; vendor placeholders are rejected.
        foreach (var dmi in new[] {
            "/sys/class/dmi/id/product_uuid",
            "/sys/devices/virtual/dmi/id/product_uuid" })
            TryAddFileSignal(parts, "dmi-uuid", dmi, minLen: 8, rejectPlaceholders: true);

        // Serials accept shorter values (at least 4 characters) than the UUID and machine-id
        // readers (at least 8).
        foreach (var bs in new[] {
            "/sys/class/dmi/id/board_serial",
            "/sys/devices/virtual/dmi/id/board_serial",
            "/sys/class/dmi/id/product_serial" })
            TryAddFileSignal(parts, "dmi-serial", bs, minLen: 4, rejectPlaceholders: true);
    }

    /// <summary>
    /// A probe that returns nothing is skipped. The host name is uppercased, so a change in its
    /// case alone leaves the hash unchanged, while a rename changes it.
    /// </summary>
    private static void CollectWindows(List<string> parts)
    {
        // SMBIOS System UUID from the firmware table.
        var smbiosUuid = TryWindowsSmbiosSystemUuid();
        if (!string.IsNullOrEmpty(smbiosUuid))
            parts.Add("win-smbios:" + smbiosUuid);

        // System drive volume serial.
        var volSerial = TryWindowsSystemVolumeSerial();
        if (!string.IsNullOrEmpty(volSerial))
            parts.Add("win-vol:" + volSerial);

        // Machine name.
        var host = Environment.MachineName?.Trim();
        if (!string.IsNullOrEmpty(host))
            parts.Add("win-host:" + host.ToUpperInvariant());
    }

    private static void CollectPermanentMacs(List<string> parts)
    {
        try
        {
            var macs = new List<string>(4);
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Each adapter has its own try, so one adapter that throws drops only itself and
                // not the others.
                try
                {
                    if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                        continue;

                    // Matching is by lowercase substring of description plus name, so an adapter
                    // described as "Hyper-V Virtual Ethernet Adapter" is dropped.
                    var descLower = (nic.Description + " " + nic.Name).ToLowerInvariant();
                    if (descLower.Contains("virtual", StringComparison.Ordinal)
                        || descLower.Contains("vethernet", StringComparison.Ordinal)
                        || descLower.Contains("hyper-v", StringComparison.Ordinal)
                        || descLower.Contains("vmware", StringComparison.Ordinal)
                        || descLower.Contains("virtualbox", StringComparison.Ordinal)
                        || descLower.Contains("docker", StringComparison.Ordinal)
                        || descLower.Contains("tailscale", StringComparison.Ordinal)
                        || descLower.Contains("vpn", StringComparison.Ordinal))
                        continue;

                    var addr = nic.GetPhysicalAddress()?.GetAddressBytes();
                    if (addr == null || addr.Length < 6)
                        continue;

                    // An all-zero address carries no identity and is skipped.
                    if (addr.All(static b => b == 0))
                        continue;

                    var hex = Convert.ToHexString(addr);
                    if (hex.Length < 12)
                        continue;
                    macs.Add(hex);
                }
                catch
                {
                }
            }

            // Sorting and then taking the three lowest makes the choice independent of enumeration
            // order; a new adapter changes the result only if its address sorts among the lowest
            // three.
            macs.Sort(StringComparer.Ordinal);
            for (var i = 0; i < macs.Count && i < 3; i++)
                parts.Add("mac:" + macs[i]);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds tag:value with the trimmed content lowercased, only when the file exists, reaches
    /// minLen and, if asked, is not a placeholder; read errors are ignored.
    /// </summary>
    private static void TryAddFileSignal(List<string> parts, string tag, string path, int minLen,
                                              bool rejectPlaceholders = false)
    {
        try
        {
            if (!File.Exists(path)) return;
            var raw = File.ReadAllText(path).Trim();
            if (raw.Length < minLen) return;
            if (rejectPlaceholders && IsPlaceholderId(raw))
                return;
            parts.Add(tag + ":" + raw.ToLowerInvariant());
        }
        catch
        {
        }
    }

    /// <summary>
    /// True if <paramref name="id"/> is a known vendor placeholder that should NOT
    /// be used as a hardware anchor: zero-padded firmware values, "Not Specified",
    /// "To be filled by O.E.M.", etc. These would produce the same fingerprint
    /// on every machine of that vendor.
    /// </summary>
    private static bool IsPlaceholderId(string id)
    {
        // Besides the listed strings, any value made only of 0, f, spaces and dashes counts, e.g.
        // 00000000-0000-0000-0000-000000000000.
        var s = id.Trim().ToLowerInvariant();
        if (s is "none" or "not specified" or "not available"
            or "to be filled by o.e.m." or "default string"
            or "system serial number" or "system product name"
            or "0" or "00000000" or "ffffffff" or "ffffffffffff")
            return true;
        // All-zero or all-FF — firmware disabled the anchor.
        if (s.All(c => c is '0' or 'f' or ' ' or '-'))
            return true;
        return false;
    }

    /// <summary>
    /// Win32 volume serial of the system drive.
    /// </summary>
    private static string? TryWindowsSystemVolumeSerial()
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            // A value such as C: becomes C:\ below; when the variable is unset the root of the
            // system directory is used.
            var sys = Environment.GetEnvironmentVariable("SystemDrive");
            if (string.IsNullOrWhiteSpace(sys))
                sys = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:";

            // GetVolumeInformation wants a trailing backslash on drive roots.
            if (!sys.EndsWith('\\') && !sys.EndsWith('/')) sys += @"\";

            var volName = new StringBuilder(261);
            var fsName = new StringBuilder(261);
            if (!GetVolumeInformation(sys, volName, (int)volName.Capacity, out var serial,
                    out _, out _, fsName, (int)fsName.Capacity))
                return null;

            // A zero serial carries no signal.
            if (serial == 0) return null;
            // Formatted as eight uppercase hex digits, e.g. 0x1A2B3C4D becomes 1A2B3C4D.
            return serial.ToString("X8");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// SMBIOS Type 1 System UUID via GetSystemFirmwareTable('RSMB').
    /// If it throws or returns zeros it's treated as no signal and falls
    /// through to the volume serial and MAC tiers.
    /// </summary>
    private static string? TryWindowsSmbiosSystemUuid()
    {
        if (!OperatingSystem.IsWindows()) return null;

        const uint firmwareTableProviderRSMB = 0x52534D42u; // 'RSMB'
        try
        {
            var size = GetSystemFirmwareTable(firmwareTableProviderRSMB, 0, nint.Zero, 0);
            // A zero size means the table is unavailable; sizes above 1 MiB are refused before
            // allocating.
            if (size == 0u || size > 1_048_576u) return null;

            var buf = Marshal.AllocHGlobal((int)size);
            try
            {
                var returned = GetSystemFirmwareTable(firmwareTableProviderRSMB, 0, buf, size);
                if (returned == 0u) return null;
                if (returned < 8u) return null;

                // The first 8 bytes are a header whose Int32 at offset 4 is the table length; a
                // value that is not positive or that overruns the returned data is clamped, e.g.
                // returned 1000 with a claimed 2000 gives 992.
                var tableLen = Marshal.ReadInt32(buf, 4);
                if (tableLen <= 0 || tableLen + 8 > (long)returned)
                    tableLen = (int)returned - 8;
                var data = new byte[tableLen];
                Marshal.Copy(buf + 8, data, 0, tableLen);
                return ParseSmbiosSystemUuid(data);
            }
            finally
            {
                // Runs on every path, including the early returns after allocation.
                Marshal.FreeHGlobal(buf);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the raw SMBIOS structure table for Type 1 (System Information),
    /// returning its UUID as a SMBIOS-order-normalized hex string. Structured
    /// SMBIOS entries look like: type[1] length[1] handle[2] {data...} 0 0 {string-table...}.
    /// </summary>
    private static string? ParseSmbiosSystemUuid(byte[] table)
    {
        // i always points at a structure header; each step skips the formatted area of length
        // bytes and then the string set that ends in two zero bytes.
        var i = 0;
        while (i + 4 < table.Length)
        {
            var type = table[i];
            var length = table[i + 1];
            // A formatted area shorter than its own 4-byte header would not advance the walk, so
            // parsing stops.
            if (length < 4) break;

            // A Type 1 structure of at least 0x19 bytes holds the UUID at offsets 8 to 0x17; the
            // bounds check makes sure those bytes lie inside the table.
            if (type == 1 && length >= 0x19 && i + 0x18 < table.Length)
            {
                var uuidBytes = new byte[16];
                Buffer.BlockCopy(table, i + 8, uuidBytes, 0, 16);
                // All-zero and all-FF UUIDs are treated as unset, so the caller adds no SMBIOS
                // entry.
                if (uuidBytes.All(static b => b == 0) ||
                    uuidBytes.All(static b => b == 0xFF))
                    return null;
                return FormatSmbiosUuid(uuidBytes);
            }

            var j = i + length;
            while (j + 1 < table.Length)
            {
                if (table[j] == 0 && table[j+1] == 0) { j += 2; break; }
                j++;
            }
            // Guards against a walk that fails to move forward.
            if (j <= i) break;
            i = j;
            if (type == 127) break; // End-of-Table marker
        }
        return null;
    }

    private static string FormatSmbiosUuid(byte[] b)
    {
        // SMBIOS System UUID: the first three fields are little-endian and get
        // byte-swapped; the last 8 bytes are kept in order.
        Span<byte> r = stackalloc byte[16];
        // Bytes 00 11 22 33 44 55 66 77 followed by 88..FF become 33 22 11 00 55 44 77 66 88..FF,
        // printed as 32 uppercase hex characters without dashes.
        r[0] = b[3]; r[1] = b[2]; r[2] = b[1]; r[3] = b[0];
        r[4] = b[5]; r[5] = b[4];
        r[6] = b[7]; r[7] = b[6];
        b.AsSpan(8, 8).CopyTo(r[8..]);
        return Convert.ToHexString(r);
    }
}
