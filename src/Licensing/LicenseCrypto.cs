using System.Security.Cryptography;

namespace IxvoTo.Core.Licensing;

public static class LicenseCrypto
{
    // SPKI (Subject Public Key Info) of the licence public key, embedded so activation is
    // self-contained. Stored XOR-obfuscated so the raw key blob is not visible in the DLL.
    // Both arrays are placeholders to be filled with the issuer's values.
    private static readonly byte[] ObfMask =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    private static readonly byte[] ObfuscatedSpki =
    {
    };

    private static RSA? _rsa;
    private static readonly object Gate = new();

    /// <summary>
    /// Any exception, including a key import failure, is reported as an invalid signature rather
    /// than thrown.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
    {
        try
        {
            return GetRsa().VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sign with a private key (licence issuer side; the app only needs the public key).</summary>
    public static byte[] Sign(RSA privateKey, ReadOnlySpan<byte> payload)
        => privateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    public static byte[] DeobfuscatePublicSpki()
    {
        var o = new byte[ObfuscatedSpki.Length];
        for (var i = 0; i < o.Length; i++)
            o[i] = (byte)(ObfuscatedSpki[i] ^ ObfMask[i % ObfMask.Length]);
        return o;
    }

    /// <summary>Tooling: produce obfuscated array for the embedded public key (run once after key change).</summary>
    public static byte[] ObfuscateSpki(byte[] spkiDer)
    {
        var o = new byte[spkiDer.Length];
        for (var i = 0; i < o.Length; i++)
            o[i] = (byte)(spkiDer[i] ^ ObfMask[i % ObfMask.Length]);
        return o;
    }

    /// <summary>
    /// Double-checked lock: the RSA instance is built once and shared, and _rsa is only published
    /// after the key import succeeds.
    /// </summary>
    private static RSA GetRsa()
    {
        if (_rsa != null) return _rsa;
        lock (Gate)
        {
            if (_rsa != null) return _rsa;
            var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(DeobfuscatePublicSpki(), out _);
            _rsa = rsa;
            return _rsa;
        }
    }
}
