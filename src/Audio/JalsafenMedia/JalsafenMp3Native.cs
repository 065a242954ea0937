/*
 * Decodes an in-memory MP3 to interleaved float32 samples by driving the system libmpg123 through
 * custom read and seek callbacks, and estimates rate, channels and duration from header bytes
 * alone. IsAvailable initializes the library once under a lock and caches the outcome. TryDecode
 * checks it, creates a handle, limits output to float32, pins the input and exposes it through a
 * Source struct that ReadSource and SeekSource advance. The read loop gathers every chunk until
 * the library reports the end, taking rate and channels from the new-format notice. TryProbe scans
 * for the first valid frame header and reads the Xing/Info or VBRI frame count.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// MP3 decoding through the system libmpg123 (libmpg123.so.0) reading from memory, float32 output,
/// gapless trimming off (the caller trims the LAME delay). Probing reads the first frame header
/// and its Xing/Info or VBRI frame count without the library.
/// </summary>
internal static class JalsafenMp3Native
{
    private const string Lib = "libmpg123.so.0";
    /// <summary>
    /// libmpg123 return codes this code reacts to; any other non-Ok code is a decode error.
    /// </summary>
    private const int Ok = 0, Done = -12, NewFormat = -11, NeedMore = -10;
    private const int ParamAddFlags = 2, ParamRemoveFlags = 13, FlagQuiet = 0x20, FlagGapless = 0x40;
    /// <summary>
    /// Float32 encoding value, so each output sample is 4 bytes.
    /// </summary>
    private const int EncFloat32 = 0x200;

    [DllImport(Lib)] private static extern int mpg123_init();
    [DllImport(Lib)] private static extern IntPtr mpg123_new(IntPtr decoder, out int error);
    [DllImport(Lib)] private static extern void mpg123_delete(IntPtr mh);
    [DllImport(Lib)] private static extern int mpg123_param2(IntPtr mh, int type, nint value, double fvalue);
    [DllImport(Lib)] private static extern int mpg123_format_none(IntPtr mh);
    [DllImport(Lib)] private static extern int mpg123_format2(IntPtr mh, nint rate, int channels, int encodings);
    /// <summary>
    /// The callbacks receive the Source pointer given to mpg123_open_handle.
    /// </summary>
    [DllImport(Lib)] private static extern unsafe int mpg123_replace_reader_handle(IntPtr mh,
        delegate* unmanaged<Source*, byte*, nuint, nint> read, delegate* unmanaged<Source*, long, int, long> seek, IntPtr cleanup);
    [DllImport(Lib)] private static extern unsafe int mpg123_open_handle(IntPtr mh, Source* handle);
    [DllImport(Lib)] private static extern unsafe int mpg123_read(IntPtr mh, byte* outMem, nuint outSize, out nuint done);
    [DllImport(Lib)] private static extern int mpg123_getformat(IntPtr mh, out nint rate, out int channels, out int encoding);

    /// <summary>The in-memory file handed to libmpg123's reader callbacks.</summary>
    private unsafe struct Source
    {
        /// <summary>
        /// Points into the input span and is valid only while it is pinned in TryDecode.
        /// </summary>
        public byte* Data;
        public long Length;
        public long Pos;
    }

    /// <summary>
    /// Copies at most the remaining bytes and returns 0 at the end of the data.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe nint ReadSource(Source* s, byte* buf, nuint count)
    {
        long n = Math.Min((long)count, s->Length - s->Pos);
        Buffer.MemoryCopy(s->Data + s->Pos, buf, (long)count, n);
        s->Pos += n;
        return (nint)n;
    }

    [UnmanagedCallersOnly]
    private static unsafe long SeekSource(Source* s, long offset, int whence)
    {
        // whence 0, 1 and 2 are start, current and end; positions outside the data return -1 and
        // leave Pos unchanged.
        long p = whence switch { 0 => offset, 1 => s->Pos + offset, 2 => s->Length + offset, _ => -1 };
        if (p < 0 || p > s->Length) return -1;
        s->Pos = p;
        return p;
    }

    /// <summary>
    /// Guards the one-time library check in IsAvailable.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _resolved;
    private static bool _available;

    public static bool IsAvailable
    {
        get
        {
            lock (Gate)
            {
                if (!_resolved)
                {
                    // Set before the init call so a failed load or init is not retried on later
                    // calls.
                    _resolved = true;
                    try { _available = mpg123_init() == Ok; }
                    catch { _available = false; }
                }
                return _available;
            }
        }
    }

    public static unsafe bool TryDecode(ReadOnlySpan<byte> data, out float[]? interleaved, out int rate, out int channels, out string error)
    {
        interleaved = null;
        rate = channels = 0;
        error = "";
        if (!IsAvailable) { error = "libmpg123 (libmpg123.so.0) not available."; return false; }
        IntPtr mh = mpg123_new(IntPtr.Zero, out int err);
        if (mh == IntPtr.Zero) { error = $"libmpg123: mpg123_new failed ({err})."; return false; }
        try
        {
            // Gapless trimming is removed so encoder delay and padding stay in the output for the
            // caller to trim.
            mpg123_param2(mh, ParamRemoveFlags, FlagGapless, 0);
            mpg123_param2(mh, ParamAddFlags, FlagQuiet, 0);
            // Clears all accepted formats so the next call leaves float32 as the only output
            // encoding.
            mpg123_format_none(mh);
            // Rate 0 allows every rate; channels 1|2 (mono and stereo).
            mpg123_format2(mh, 0, 3, EncFloat32);
            // The input stays pinned for the open call and the whole read loop.
            fixed (byte* p = data)
            {
                var src = new Source { Data = p, Length = data.Length };
                // The reader must be replaced before the handle is opened.
                mpg123_replace_reader_handle(mh, &ReadSource, &SeekSource, IntPtr.Zero);
                if (mpg123_open_handle(mh, &src) != Ok) { error = "libmpg123: open failed."; return false; }

                // The capacity guess is 12 floats per input byte, capped at 16M; a 100 kB file
                // reserves 1,200,000.
                var output = new List<float>(Math.Min(data.Length * 12, 1 << 24));
                // 16384 floats, or 65,536 bytes per read.
                var buf = new float[16384];
                while (true)
                {
                    int rc;
                    nuint done;
                    fixed (float* o = buf)
                        rc = mpg123_read(mh, (byte*)o, (nuint)(buf.Length * 4), out done);
                    // done counts bytes, so it is divided by 4 for float samples.
                    int n = (int)(done / 4);
                    // Samples are appended before the return code is checked, so output that comes
                    // with a format or end code is kept.
                    for (int i = 0; i < n; i++) output.Add(buf[i]);
                    if (rc == NewFormat)
                    {
                        // Rate and channels are taken from the latest format notice; the encoding
                        // is already fixed to float32.
                        mpg123_getformat(mh, out nint r, out channels, out _);
                        rate = (int)r;
                        continue;
                    }
                    if (rc == Ok) continue;
                    // Both codes end the loop with what was decoded so far.
                    if (rc == Done || rc == NeedMore) break;
                    error = $"libmpg123: decode error {rc}.";
                    return false;
                }
                // A stream that never reported a format or produced no samples counts as a
                // failure.
                if (rate <= 0 || channels <= 0 || output.Count == 0)
                {
                    error = "libmpg123: no MPEG audio frames found.";
                    return false;
                }
                interleaved = output.ToArray();
                return true;
            }
        }
        finally
        {
            mpg123_delete(mh);
        }
    }

    /// <summary>
    /// Reads rate and channels from the first frame header and the duration from the frame count
    /// of its Xing/Info or VBRI header; without one the duration is 0.
    /// </summary>
    public static bool TryProbe(ReadOnlySpan<byte> head, out int rate, out int channels, out double seconds)
    {
        rate = channels = 0;
        seconds = 0;
        // Scans byte by byte for the first header that passes the field checks below.
        for (int i = 0; i + 4 <= head.Length; i++)
        {
            // Frame sync is 11 set bits.
            if (head[i] != 0xFF || (head[i + 1] & 0xE0) != 0xE0) continue;
            int version = (head[i + 1] >> 3) & 3; // 3 = MPEG1, 2 = MPEG2, 0 = MPEG2.5
            int layer = (head[i + 1] >> 1) & 3;   // 1 = Layer III, 2 = II, 3 = I
            int rateIdx = (head[i + 2] >> 2) & 3;
            int bitrateIdx = head[i + 2] >> 4;
            // Rejects the reserved version, layer, rate index, and free or invalid bitrate
            // indexes.
            if (version == 1 || layer == 0 || rateIdx == 3 || bitrateIdx is 0 or 15) continue;
            int[] baseRates = { 44100, 48000, 32000 };
            // MPEG2 halves the base rate and MPEG2.5 quarters it, for example index 0 under MPEG2
            // gives 22050.
            rate = baseRates[rateIdx] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
            int mode = head[i + 3] >> 6;
            // Channel mode 3 is single channel; every other mode counts as two.
            channels = mode == 3 ? 1 : 2;
            int samplesPerFrame = layer == 3 ? 384 : layer == 2 || version == 3 ? 1152 : 576;

            // Xing/Info sits after the side info; VBRI 32 bytes after the header.
            int sideInfo = version == 3 ? (channels == 1 ? 17 : 32) : (channels == 1 ? 9 : 17);
            long frames = 0;
            // Offset of the Xing/Info tag: after the 4-byte header and the side info.
            int x = i + 4 + sideInfo;
            if (x + 12 <= head.Length && (head.Slice(x, 4).SequenceEqual("Xing"u8) || head.Slice(x, 4).SequenceEqual("Info"u8)))
            {
                // Flag bit 0 says a frame count follows the flags.
                uint flags = BinaryPrimitives.ReadUInt32BigEndian(head.Slice(x + 4));
                if ((flags & 1) != 0) frames = BinaryPrimitives.ReadUInt32BigEndian(head.Slice(x + 8));
            }
            int v = i + 4 + 32;
            if (frames == 0 && v + 18 <= head.Length && head.Slice(v, 4).SequenceEqual("VBRI"u8))
                frames = BinaryPrimitives.ReadUInt32BigEndian(head.Slice(v + 14));
            // For example 10,000 frames × 1152 / 44100 ≈ 261.2 seconds; with no count found the
            // result is 0.
            seconds = (double)frames * samplesPerFrame / rate;
            return true;
        }
        return false;
    }
}
