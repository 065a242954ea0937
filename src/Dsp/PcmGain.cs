/*
 * Scales raw PCM bytes in place for 16-bit, packed 24-bit, 32-bit integer and 32-bit float
 * samples. The integer paths only attenuate, returning at once for gains of 0.999 or more, and
 * they round and clamp each result to the format's range; the float path skips only near unity
 * gain.
 */
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Dsp;

public static class PcmGain
{
    public static void ApplyS16(Span<byte> data, float gain)
    {
        if (gain >= 0.999f) return;
        // The cast reads samples in machine byte order and drops any trailing bytes that do not
        // fill a sample.
        Span<short> samples = MemoryMarshal.Cast<byte, short>(data);
        for (int i = 0; i < samples.Length; i++)
        {
            float v = samples[i] * gain;
            int iv = (int)MathF.Round(v);
            samples[i] = (short)Math.Clamp(iv, short.MinValue, short.MaxValue);
        }
    }

    public static void ApplyS24Packed(Span<byte> data, float gain)
    {
        if (gain >= 0.999f) return;
        for (int o = 0; o + 2 < data.Length; o += 3)
        {
            int v = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16);
            // Sign-extends the 24-bit value; for example, bytes FF FF FF become -1.
            if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
            float scaled = v * gain;
            int iv = (int)Math.Clamp(MathF.Round(scaled), -8388608f, 8388607f);
            data[o] = (byte)(iv & 0xFF);
            data[o + 1] = (byte)((iv >> 8) & 0xFF);
            data[o + 2] = (byte)((iv >> 16) & 0xFF);
        }
    }

    public static void ApplyS32(Span<byte> data, float gain)
    {
        if (gain >= 0.999f) return;
        Span<int> samples = MemoryMarshal.Cast<byte, int>(data);
        for (int i = 0; i < samples.Length; i++)
        {
            // Double keeps the full 32-bit precision that a float product would round away.
            double v = samples[i] * (double)gain;
            int iv = (int)Math.Clamp(Math.Round(v), int.MinValue, int.MaxValue);
            samples[i] = iv;
        }
    }

    public static void ApplyF32(Span<byte> data, float gain)
    {
        if (MathF.Abs(gain - 1f) < 1e-6f) return;
        Span<float> samples = MemoryMarshal.Cast<byte, float>(data);
        for (int i = 0; i < samples.Length; i++)
            samples[i] *= gain;
    }
}
