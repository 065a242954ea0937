/*
 * Folds interleaved multichannel PCM down to interleaved stereo and peak-normalizes the result.
 * TryFoldToStereo picks a float path or an integer path. The integer path decodes little-endian
 * samples to float, mixes each frame with the same per-channel-count matrix as the float path, and
 * writes back at the input's width. Both paths first mix every frame into a float stereo buffer
 * while tracking the largest absolute sample, then scale the whole buffer down only when that peak
 * exceeds about -1 dBFS, so quiet material is never boosted. Mono, stereo, empty input or any
 * exception returns false with the original bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Downmix 5.1 / 7.1 decoded PCM to stereo. Peak-normalize float output —
/// prevents +3 dB clipping on congested surround masters.
/// </summary>
public static class JalsafenMultiChannelFold
{
    /// <summary>
    /// Gain for the centre, surround and back channels: 1/√2, about -3 dB.
    /// </summary>
    private const float C = 0.7071067812f;
    /// <summary>
    /// LFE gain, set well below the centre gain.
    /// </summary>
    private const float Lfe = 0.35f;

    public static bool TryFoldToStereo(byte[] pcm, int channels, int bitsPerSample, bool isFloat32, out byte[] stereoPcm, out string note)
    {
        // Outputs default to the input buffer and an empty note, so every false return leaves the
        // caller's PCM untouched.
        stereoPcm = pcm;
        note = "";
        if (pcm == null || pcm.Length == 0 || channels <= 2)
            return false;

        try
        {
            if (isFloat32)
            {
                stereoPcm = FoldFloat32(pcm, channels);
                note = $"{channels}ch→stereo fold (f32 · peak-norm)";
                return true;
            }

            // Container width is chosen from the nominal bit depth: up to 16 bits reads 2 bytes,
            // 17–24 bits reads 3, and anything larger reads 4. The output keeps the same width.
            int bps = bitsPerSample <= 16 ? 2 : bitsPerSample <= 24 ? 3 : 4;
            int outBits = bitsPerSample <= 16 ? 16 : bitsPerSample <= 24 ? 24 : 32;
            stereoPcm = FoldIntegerPeakNorm(pcm, channels, bps, outBits);
            note = $"{channels}ch→stereo fold (S{outBits} · peak-norm)";
            return true;
        }
        catch
        {
            // Any exception during folding falls back to the unmodified input instead of
            // propagating.
            stereoPcm = pcm;
            note = "";
            return false;
        }
    }

    private static byte[] FoldFloat32(byte[] pcm, int channels)
    {
        // Trailing bytes that do not fill a whole frame are dropped. For example, 26 bytes at 6
        // channels gives 1 frame of 24 bytes, and the last 2 bytes are ignored. Less than one
        // frame returns the input as is.
        int frames = pcm.Length / 4 / channels;
        if (frames <= 0) return pcm;

        // Reinterprets the bytes as floats without copying, so samples are read in machine byte
        // order.
        var src = MemoryMarshal.Cast<byte, float>(pcm.AsSpan());
        var output = new float[frames * 2];
        float maxAbs = 1e-12f;

        for (int f = 0; f < frames; f++)
        {
            int o = f * channels;
            FoldFrameFloat(src, o, channels, out float L, out float R);
            output[f * 2] = L;
            output[f * 2 + 1] = R;
            float a = MathF.Abs(L);
            if (a > maxAbs) maxAbs = a;
            a = MathF.Abs(R);
            if (a > maxAbs) maxAbs = a;
        }

        const float Target = 0.89125097f; // -1.0 dBFS — never shout
        // Example: if the loudest mixed sample is 1.2, the scale is 0.89125097 / 1.2 ≈ 0.743. That
        // sample lands exactly at -1 dBFS, and every other sample drops by the same ratio.
        if (maxAbs > Target)
        {
            float scale = Target / maxAbs;
            for (int i = 0; i < output.Length; i++) output[i] *= scale;
        }

        var result = new byte[output.Length * 4];
        MemoryMarshal.AsBytes(output.AsSpan()).CopyTo(result);
        return result;
    }

    private static byte[] FoldIntegerPeakNorm(byte[] pcm, int channels, int bps, int outBits)
    {
        int frameBytes = channels * bps;
        // A buffer shorter than one frame is returned unchanged.
        if (frameBytes <= 0 || pcm.Length < frameBytes) return pcm;

        int frames = pcm.Length / frameBytes;
        var f32 = new float[frames * 2];
        // Holds one frame's decoded samples. Only the first eight channels are read, so any
        // channels beyond eight are ignored.
        Span<int> ch = stackalloc int[8];
        int n = Math.Min(channels, 8);
        float maxAbs = 1e-12f;

        // Each divisor maps the full signed range of its width to [-1, 1). For example, a 16-bit
        // sample of 16384 becomes 0.5.
        double toFloat = bps switch { 2 => 1.0 / 32768.0, 3 => 1.0 / 8388608.0, _ => 1.0 / 2147483648.0 };

        for (int f = 0; f < frames; f++)
        {
            int o = f * frameBytes;
            for (int c = 0; c < n; c++) ch[c] = ReadSample(pcm, o + c * bps, bps);
            FoldFrameIntToFloat(ch, n, toFloat, out float L, out float R);
            f32[f * 2] = L;
            f32[f * 2 + 1] = R;
            float a = MathF.Abs(L);
            if (a > maxAbs) maxAbs = a;
            a = MathF.Abs(R);
            if (a > maxAbs) maxAbs = a;
        }

        const float Target = 0.89125097f;
        if (maxAbs > Target)
        {
            float scale = Target / maxAbs;
            for (int i = 0; i < f32.Length; i++) f32[i] *= scale;
        }

        // Output width follows outBits: 24 gives 3 bytes, 16 gives 2, and anything else gives 4.
        int outBps = outBits switch { 24 => 3, 16 => 2, _ => 4 };
        var outPcm = new byte[frames * 2 * outBps];
        int di = 0;
        for (int i = 0; i < f32.Length; i++)
            WriteFloatSample(outPcm, ref di, f32[i], outBps);
        return outPcm;
    }

    /// <summary>
    /// ITU BS.775 with LFE quieter than center — keeps vocals intelligible on crowded surround masters.
    /// </summary>
    private static void FoldFrameFloat(ReadOnlySpan<float> src, int o, int channels,
        out float l, out float r)
    {
        // Mono and stereo pass straight through, and with one channel the right output copies the
        // left. Three channels add C·centre to both sides. Four channels treat channels 2 and 3 as
        // left and right surrounds. Five channels add the centre plus both surrounds. Six or more
        // channels use the L R C LFE Ls Rs Lb Rb layout.
        l = (channels > 0) ? src[o] : 0f;
        r = (channels > 1) ? src[o + 1] : l;
        if (channels <= 2) return;
        if (channels == 3)
        {
            float c = src[o + 2] * C;
            l = src[o] + c;
            r = src[o + 1] + c;
            return;
        }
        if (channels == 4)
        {
            l = src[o] + src[o + 2] * C;
            r = src[o + 1] + src[o + 3] * C;
            return;
        }

        if (channels == 5)
        {
            float c = src[o + 2] * C;
            l = src[o] + c + src[o + 3] * C;
            r = src[o + 1] + c + src[o + 4] * C;
            return;
        }

        // 7.1+: L R C LFE Ls Rs Lb Rb
        float cx = src[o + 2] * C;
        float lfe = src[o + 3] * Lfe;
        float ls = (channels > 4) ? src[o + 4] * C : 0f;
        float rs = (channels > 5) ? src[o + 5] * C : 0f;
        float lb = (channels > 6) ? src[o + 6] * C : 0f;
        // With exactly seven channels there is no Rb, so the single back channel feeds both sides.
        float rb = (channels > 7) ? src[o + 7] * C : lb;
        l = src[o] + cx + lfe + ls + lb;
        r = src[o + 1] + cx + lfe + rs + rb;
    }

    private static void FoldFrameIntToFloat(ReadOnlySpan<int> ch, int channels, double toFloat,
        out float l, out float r)
    {
        // Uses the same matrix as FoldFrameFloat, but computes in double on the raw integers and
        // converts to float only at the end, so sums of large 32-bit samples do not overflow int.
        if (channels == 3)
        {
            double c = ch[2] * (double)C;
            l = (float)((ch[0] + c) * toFloat);
            r = (float)((ch[1] + c) * toFloat);
        }
        else if (channels == 4)
        {
            l = (float)((ch[0] + ch[2] * (double)C) * toFloat);
            r = (float)((ch[1] + ch[3] * (double)C) * toFloat);
        }
        else if (channels == 5)
        {
            double c = ch[2] * (double)C;
            l = (float)((ch[0] + c + ch[3] * (double)C) * toFloat);
            r = (float)((ch[1] + c + ch[4] * (double)C) * toFloat);
        }
        else
        {
            double cx = ch[2] * (double)C;
            double lfe = ch[3] * (double)Lfe;
            double slL = channels > 4 ? ch[4] * (double)C : 0;
            double slR = channels > 5 ? ch[5] * (double)C : 0;
            double blL = channels > 6 ? ch[6] * (double)C : 0;
            double blR = channels > 7 ? ch[7] * (double)C : blL;
            l = (float)((ch[0] + cx + lfe + slL + blL) * toFloat);
            r = (float)((ch[1] + cx + lfe + slR + blR) * toFloat);
        }
    }

    private static int ReadSample(byte[] pcm, int off, int bps)
    {
        // A sample that would run past the end of the buffer reads as silence.
        if (off + bps > pcm.Length) return 0;
        if (bps == 2) return (short)(pcm[off] | (pcm[off + 1] << 8));
        if (bps == 3)
        {
            int v = pcm[off] | (pcm[off + 1] << 8) | (pcm[off + 2] << 16);
            // Sign-extends 24-bit values. For example, bytes 00 00 80 give 0x800000, which becomes
            // -8388608.
            if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
            return v;
        }
        if (bps == 4)
            return pcm[off] | (pcm[off + 1] << 8) | (pcm[off + 2] << 16) | (pcm[off + 3] << 24);
        return 0;
    }

    private static void WriteFloatSample(byte[] dst, ref int di, float x, int bps)
    {
        // Clamps to [-1, 1] so the scaled integer stays within the target width.
        if (x > 1f) x = 1f; else if (x < -1f) x = -1f;
        if (bps == 2)
        {
            // Scales by the positive maximum, so +1 maps to 32767 and -1 maps to -32767. The value
            // is then written as little-endian bytes.
            int v = (int)Math.Round(x * 32767.0);
            if (v > 32767) v = 32767;
            if (v < -32768) v = -32768;
            dst[di++] = (byte)v;
            dst[di++] = (byte)(v >> 8);
        }
        else if (bps == 3)
        {
            int v = (int)Math.Round(x * 8388607.0);
            if (v > 8388607) v = 8388607;
            if (v < -8388608) v = -8388608;
            dst[di++] = (byte)v;
            dst[di++] = (byte)(v >> 8);
            dst[di++] = (byte)(v >> 16);
        }
        else
        {
            int v = (int)Math.Round(x * 2147483647.0);
            dst[di++] = (byte)v; dst[di++] = (byte)(v >> 8);
            dst[di++] = (byte)(v >> 16); dst[di++] = (byte)(v >> 24);
        }
    }
}
