/*
 * Converts decoded samples into little-endian byte buffers. Integers are widened to a canonical
 * container of 16, 24 or 32 bits and left-justified, or scaled to float in [-1, 1]. The writers
 * advance a shared ref offset, so interleaving loops can chain them.
 */
using System;
using System.Buffers.Binary;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>PCM packing helpers (little-endian integer and float).</summary>
internal static class JalsafenPcmPack
{
    /// <summary>Canonical lossless integer pipeline depth (bits).</summary>
    public static int CanonicalBits(int sourceBits)
    {
        // Source depths map up to the next container size: 12-bit goes to 16, 20-bit to 24, and
        // anything over 24 to 32.
        if (sourceBits <= 16) return 16;
        if (sourceBits <= 24) return 24;
        return 32;
    }

    public static void WriteSampleLe(byte[] dest, ref int o, int sample, int bits)
    {
        if (bits <= 16)
        {
            BinaryPrimitives.WriteInt16LittleEndian(dest.AsSpan(o), (short)sample);
            o += 2;
            return;
        }
        if (bits <= 24)
        {
            // 24-bit samples take the low three bytes of the int, low byte first; any higher bits
            // are dropped.
            dest[o++] = (byte)sample;
            dest[o++] = (byte)(sample >> 8);
            dest[o++] = (byte)(sample >> 16);
            return;
        }
        BinaryPrimitives.WriteInt32LittleEndian(dest.AsSpan(o), sample);
        o += 4;
    }

    public static int SignExtend(int v, int bits)
    {
        if (bits >= 32) return v;
        int shift = 32 - bits;
        // Shifting left and then arithmetic-shifting right copies the top source bit upward, so
        // 0xFFFFFF with bits 24 gives -1.
        return (v << shift) >> shift;
    }

    /// <summary>Integer lossless sample → normalized float [-1..1] for DSP.</summary>
    public static float IntToUnitFloat(int sample, int bits)
    {
        if (bits <= 0) bits = 16;
        if (bits >= 32) return sample / 2147483648f;
        // This is the full-scale divisor; 24-bit gives 8388608, so 4194304 maps to 0.5.
        int maxv = 1 << (bits - 1);
        return (float)sample / maxv;
    }

    public static void WriteFloatLe(byte[] dest, ref int o, float sample)
    {
        BinaryPrimitives.WriteSingleLittleEndian(dest.AsSpan(o), sample);
        o += 4;
    }

    public static byte[] InterleaveInteger(
        int[][] planar, int frames, int channels, int sourceBits)
    {
        int outBits = CanonicalBits(sourceBits);
        int bytesPer = outBits / 8;
        // Narrow sources are left-justified, so a 20-bit sample is shifted left by 4 into the
        // 24-bit container and full scale stays full scale.
        int shift = sourceBits > 0 && sourceBits < outBits ? outBits - sourceBits : 0;
        byte[] outBytes = new byte[frames * channels * bytesPer];
        int o = 0;
        for (int i = 0; i < frames; i++)
        {
            for (int c = 0; c < channels; c++)
                WriteSampleLe(outBytes, ref o, planar[c][i] << shift, outBits);
        }

        return outBytes;
    }

    public static byte[] InterleaveIntAsFloat(int[][] planar, int frames, int channels, int sourceBits)
    {
        byte[] outBytes = new byte[frames * channels * 4];
        int o = 0;
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
                WriteFloatLe(outBytes, ref o, IntToUnitFloat(planar[c][i], sourceBits));
        return outBytes;
    }

    public static byte[] FloatsToBytes(float[] interleaved, int count)
    {
        byte[] outBytes = new byte[count * 4];
        for (int i = 0; i < count; i++)
            BinaryPrimitives.WriteSingleLittleEndian(outBytes.AsSpan(i * 4), interleaved[i]);
        return outBytes;
    }
}
