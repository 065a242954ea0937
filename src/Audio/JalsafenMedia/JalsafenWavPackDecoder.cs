/*
 * Decodes WavPack files through P/Invoke into libwavpack. Each of the three entry points validates
 * the path with PathSecurity, opens a library context, uses it and closes it in finally. TryDecode
 * reads the stream format and checks the projected PCM size against the PCM decoder's limit and
 * the host budget. It then unpacks blocks of 4096 frames into a preallocated buffer, storing each
 * sample little-endian. TryProbe reads only header values, and ReadTags opens with tag reading
 * enabled to fetch named items.
 */
using System;
using System.Runtime.InteropServices;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// WavPack (.wv) through the system libwavpack (libwavpack.so.1). Integer audio comes out as PCM
/// LE in its container width (8-bit promoted to 16); float audio as float32 normalised to ±1.
/// </summary>
internal static class JalsafenWavPackDecoder
{
    private const string Lib = "libwavpack.so.1";
    /// <summary>
    /// libwavpack open flags: 0x2 loads tags, and 0x10 asks for float samples normalised to ±1.
    /// ModeFloat is the mode bit that marks float data.
    /// </summary>
    private const int OpenTags = 0x2, OpenNormalize = 0x10;
    private const int ModeFloat = 0x8;

    [DllImport(Lib)] private static extern IntPtr WavpackOpenFileInput([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] error, int flags, int normOffset);
    [DllImport(Lib)] private static extern uint WavpackGetSampleRate(IntPtr wpc);
    [DllImport(Lib)] private static extern int WavpackGetNumChannels(IntPtr wpc);
    [DllImport(Lib)] private static extern int WavpackGetBitsPerSample(IntPtr wpc);
    [DllImport(Lib)] private static extern int WavpackGetBytesPerSample(IntPtr wpc);
    [DllImport(Lib)] private static extern long WavpackGetNumSamples64(IntPtr wpc);
    [DllImport(Lib)] private static extern int WavpackGetMode(IntPtr wpc);
    [DllImport(Lib)] private static extern uint WavpackUnpackSamples(IntPtr wpc, int[] buffer, uint samples);
    [DllImport(Lib)] private static extern IntPtr WavpackCloseFile(IntPtr wpc);
    [DllImport(Lib)] private static extern int WavpackGetTagItem(IntPtr wpc, [MarshalAs(UnmanagedType.LPUTF8Str)] string item, byte[] value, int size);

    /// <summary>
    /// Values of the named APEv2/ID3v1 tag items (null where absent), or null when the file does
    /// not open.
    /// </summary>
    public static string?[]? ReadTags(string path, params string[] items)
    {
        // A rejected path becomes the empty string, so the length check is the only rejection
        // test.
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) return null;
        var err = new byte[128];
        IntPtr wpc = WavpackOpenFileInput(path, err, OpenTags, 0);
        if (wpc == IntPtr.Zero) return null;
        try
        {
            var values = new string?[items.Length];
            var buf = new byte[4096];
            for (int i = 0; i < items.Length; i++)
            {
                int n = WavpackGetTagItem(wpc, items[i], buf, buf.Length);
                // A positive return means the item exists; at most 4095 bytes of the buffer are
                // decoded.
                if (n > 0) values[i] = System.Text.Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length - 1));
            }
            return values;
        }
        finally
        {
            WavpackCloseFile(wpc);
        }
    }

    public static JalsafenDecodeResult? TryDecode(string path, out string? error)
    {
        error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) { error = "path rejected"; return null; }
        IntPtr wpc = IntPtr.Zero;
        try
        {
            if (!TryOpen(path, out wpc, out error)) return null;
            int rate = (int)WavpackGetSampleRate(wpc);
            int ch = WavpackGetNumChannels(wpc);
            bool isFloat = (WavpackGetMode(wpc) & ModeFloat) != 0;
            int bytesPer = WavpackGetBytesPerSample(wpc);
            long total = WavpackGetNumSamples64(wpc);
            // Output width is 4 bytes for float and otherwise the stored width, with 8-bit widened
            // to 16. Example: 24-bit stereo with 1,000,000 frames needs 1,000,000 × 2 × 3 =
            // 6,000,000 bytes.
            int outBytes = isFloat ? 4 : Math.Max(2, bytesPer);
            if (rate <= 0 || ch < 1 || total <= 0 || bytesPer is < 1 or > 4)
            {
                error = "WavPack header invalid.";
                return null;
            }
            long estBytes = total * ch * outBytes;
            // Refuses before allocating if the projected size exceeds either the PCM decoder's
            // limit or the host budget.
            if (estBytes > JalsafenPcmDecoder.MaxPcmBytes || JalsafenHostGuard.WouldExceedBudget(estBytes, "WavPack decode"))
            {
                error = estBytes > JalsafenPcmDecoder.MaxPcmBytes ? "WavPack PCM exceeds memory budget." : JalsafenHostGuard.LastRefuseReason;
                return null;
            }
            ProcessSafetyGuard.CheckNow("wavpack-decode");

            var pcm = new byte[estBytes];
            // Holds 4096 interleaved frames per unpack call.
            var buf = new int[4096 * ch];
            long pos = 0;
            uint got;
            while (pos < pcm.Length && (got = WavpackUnpackSamples(wpc, buf, 4096)) > 0)
            {
                // Samples come right-justified in 32-bit ints (float bits in float mode); 8-bit
                // moves up to 16.
                int n = (int)Math.Min(got * ch, (pcm.Length - pos) / outBytes);
                for (int i = 0; i < n; i++, pos += outBytes)
                {
                    int v = bytesPer == 1 && !isFloat ? buf[i] << 8 : buf[i];
                    // Writes the low outBytes bytes of v, least significant first. Example: an
                    // 8-bit sample of -3 becomes -768, written as 0x00 0xFD.
                    for (int b = 0; b < outBytes; b++) pcm[pos + b] = (byte)(v >> (8 * b));
                }
            }
            // A stream shorter than its header count leaves the buffer trimmed to the bytes
            // actually written.
            if (pos < pcm.Length) Array.Resize(ref pcm, (int)pos);
            if (pcm.Length == 0) { error = "WavPack produced no PCM."; return null; }
            return new JalsafenDecodeResult
            {
                Interleaved = pcm,
                SampleRate = rate,
                Channels = ch,
                BitsPerSample = outBytes * 8,
                IsFloat32 = isFloat,
                EngineLabel = isFloat ? "JalsafenMedia WavPack f32" : $"JalsafenMedia WavPack S{WavpackGetBitsPerSample(wpc)}",
                DurationSeconds = (double)pcm.Length / ((long)rate * ch * outBytes),
                IsNative = true,
                CodecFamily = "wavpack"
            };
        }
        catch (OutOfMemoryException)
        {
            // An out-of-memory failure is turned into an error result, and the process safety
            // check is run again.
            error = "WavPack OOM — host protected.";
            ProcessSafetyGuard.CheckNow("wavpack-oom");
            return null;
        }
        catch (Exception ex) { error = "WavPack: " + ex.Message; return null; }
        finally
        {
            if (wpc != IntPtr.Zero) WavpackCloseFile(wpc);
        }
    }

    /// <summary>
    /// bits reports 32 for float streams. durationSec stays 0 when the header has no sample count.
    /// Success needs only a positive rate and channel count.
    /// </summary>
    public static bool TryProbe(string path, out int rate, out int channels, out int bits, out double durationSec, out string? error)
    {
        rate = channels = bits = 0; durationSec = 0; error = "";
        path = PathSecurity.TryValidateMediaFile(path, true) ?? "";
        if (path.Length == 0) return false;
        IntPtr wpc = IntPtr.Zero;
        try
        {
            if (!TryOpen(path, out wpc, out error)) return false;
            rate = (int)WavpackGetSampleRate(wpc);
            channels = WavpackGetNumChannels(wpc);
            bits = (WavpackGetMode(wpc) & ModeFloat) != 0 ? 32 : WavpackGetBitsPerSample(wpc);
            long total = WavpackGetNumSamples64(wpc);
            if (rate > 0 && total > 0) durationSec = (double)total / rate;
            return rate > 0 && channels > 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
        finally
        {
            if (wpc != IntPtr.Zero) WavpackCloseFile(wpc);
        }
    }

    /// <summary>
    /// Opens with normalisation but without tags. On failure, the library's message is read from
    /// the buffer with trailing NUL bytes removed.
    /// </summary>
    private static bool TryOpen(string path, out IntPtr wpc, out string error)
    {
        var err = new byte[128];
        wpc = WavpackOpenFileInput(path, err, OpenNormalize, 0);
        error = wpc == IntPtr.Zero ? "WavPack: " + System.Text.Encoding.ASCII.GetString(err).TrimEnd('\0') : "";
        return wpc != IntPtr.Zero;
    }
}
