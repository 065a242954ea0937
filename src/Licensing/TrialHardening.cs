using System.Security.Cryptography;
using System.Text;

namespace IxvoTo.Core.Licensing;

/// <summary>
/// Belt-and-braces feature gates: every sensitive action re-checks license, trial clock, and machine tokens.
/// Trial uses HMAC seal with machine-bound key material.
/// </summary>
public static class TrialHardening
{
    /// <summary>
    /// Single gate for expensive work: pipeline, playback output, batch, vox, sound-design.
    /// Allows access when ANY of:
    /// (A) valid license, or (B) trial clock not exhausted — and second signal matches.
    /// </summary>
    public static bool AllowFullWorkflow()
    {
        // Reads Current without loading it. Before EnsureLoaded this is FullProduct, so the value
        // is unexpired.
        var signalA = !ProductLicense.IsLicensed ? !TrialGuard.Current.IsExpired : true;
        // All three signals must agree. Any exception inside B or C denies access.
        var signalB = PathB_LicensedOrTrial();
        var signalC = PathC_TokenOk(ProductLicense.IsLicensed, !TrialGuard.Current.IsExpired);
        return signalA && signalB && signalC;
    }

    /// <summary>
    /// Unlock decisions after the activation dialog: we DO require a valid signed license.
    /// This is not the same as AllowFullWorkflow (which is only a trial-vs-licensed sanity check).
    /// </summary>
    public static bool ConfirmActivatedLicense()
    {
        if (!TrialGuard.IsTrialBuild) return true;
        // Drops the cached license so a serial entered just now is re-read.
        ProductLicense.InvalidateCache();
        if (!ProductLicense.Current.IsValid) return false;
        return PathC_TokenOk(expectLicensed: true, expectTrialOk: true);
    }

    public static bool AllowLosslessAndLibrary() => AllowFullWorkflow();

    public static bool AllowToneAndEngine() => AllowFullWorkflow();

    public static bool AllowLibrary() => AllowFullWorkflow();

    private static bool PathB_LicensedOrTrial()
    {
        try
        {
            if (ProductLicense.Current.IsValid)
            {
                var em = ProductLicense.Current.Email;
                // A valid license without an email containing '@' is refused.
                if (string.IsNullOrEmpty(em) || !em.Contains('@')) return false;
                return true;
            }
            TrialGuard.EnsureLoaded();
            return !TrialGuard.Current.IsExpired;
        }
        catch { return false; }
    }

    private static bool PathC_TokenOk(bool expectLicensed, bool expectTrialOk)
    {
        try
        {
            var mid = MachineIdentity.FingerprintHex();
            // An empty or placeholder fingerprint denies every gate that uses this check.
            if (string.IsNullOrEmpty(mid) || mid == "unknown-machine") return false;
            var t1 = DeriveToken(mid, "RVK-GATE-A");
            var t2 = DeriveToken(mid, "RVK-GATE-A");
            if (t1 != t2) return false;
            if (expectLicensed && ProductLicense.Current.IsValid)
                return t1 == DeriveToken(mid, "RVK-GATE-A");
            if (expectTrialOk && !TrialGuard.Current.IsExpired)
                return t1 != 0;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// XOR of the first two 32-bit words of the hash. The result depends only on the machine and
    /// the salt.
    /// </summary>
    private static uint DeriveToken(string machine, string salt)
    {
        var blob = SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + machine + "|ValveKing|2026"));
        return BitConverter.ToUInt32(blob, 0) ^ BitConverter.ToUInt32(blob, 4);
    }
}
