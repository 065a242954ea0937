/*
 * Drives an ALSA playback PCM through P/Invoke into libasound. Open negotiates interleaved access,
 * a format, the channel count, an exact rate and a period/buffer geometry taken from the device
 * policy, then records what the driver granted in the public properties. Write pushes interleaved
 * frames with blocking writes, first reversing DSD byte order or rescaling PCM width when needed,
 * and recovers from underruns and suspends. Pause, Resume and SoftResetForGapless move the open
 * PCM between states, and every method that calls into the handle holds the same lock, so a writer
 * thread and control calls never overlap on it. ListDevices is static, needs no open PCM, and
 * installs a resolver in DacPlaybackHints that marks display-audio hw ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace IxvoTo.Core.Audio;

/// <summary>
/// ALSA output over libasound.so.2 (blocking interleaved writes). hw: ids open bit-exact; with
/// conversion allowed they open as plughw:, other names (default, pulse, file plugins) as given.
/// </summary>
public sealed unsafe class AlsaDirectOutput : IDirectAudioOutput
{
    /// <summary>
    /// Loaded by its runtime soname; every import below names this library except free, which comes
    /// from libc.
    /// </summary>
    private const string Lib = "libasound.so.2";

    /// <summary>
    /// Values of libasound's stream, access and snd_pcm_format_t enums, passed as plain ints to the
    /// imports.
    /// </summary>
    private const int StreamPlayback = 0;
    private const int AccessRwInterleaved = 3;
    private const int FormatS16Le = 2;
    private const int FormatS32Le = 10;
    /// <summary>
    /// A packed 3-byte container, which matches the 3-byte samples ToDeviceWidth writes for a
    /// 24-bit device.
    /// </summary>
    private const int FormatS24_3Le = 32;
    /// <summary>
    /// DSD formats: the big-endian ones are listed first in Open's candidate lists, and the
    /// little-endian ones need the byte swap in Write.
    /// </summary>
    private const int FormatDsdU8 = 48;
    private const int FormatDsdU16Le = 49;
    private const int FormatDsdU32Le = 50;
    private const int FormatDsdU16Be = 51;
    private const int FormatDsdU32Be = 52;

    // Without conversion no plug layer may resample, remix or reformat behind the caller's back.
    private const int NoAutoConversion = 0x00010000 | 0x00020000 | 0x00040000;

    /// <summary>
    /// snd_pcm_state_t values that Pause and Resume compare against.
    /// </summary>
    private const int StateSetup = 1;
    private const int StateRunning = 3;
    private const int StateXrun = 4;
    private const int StatePaused = 6;
    private const int StateSuspended = 7;

    /// <summary>
    /// libasound reports failures as negative errno values, so these are compared as -EPipe and so
    /// on.
    /// </summary>
    private const int EIntr = 4;
    private const int EPipe = 32;
    private const int EStrPipe = 86;

    /// <summary>
    /// Serializes every call that touches _pcm, so Close cannot free the handle while a Write is
    /// blocked inside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Zero means closed; every public method checks it before calling into libasound.
    /// </summary>
    private IntPtr _pcm;
    private int _format;
    /// <summary>
    /// Bytes per frame in the device width, used to step the writei pointer; 2 channels at 24 bits
    /// gives 6.
    /// </summary>
    private int _frameBytes;
    private bool _dsd;
    /// <summary>
    /// True only when a native DSD stream was granted a little-endian DSD format.
    /// </summary>
    private bool _swapDsd;
    /// <summary>
    /// Scratch buffer shared by the DSD swap and ToDeviceWidth; spans over it are valid only while
    /// the lock is held.
    /// </summary>
    private byte[] _conv = Array.Empty<byte>();

    public bool IsOpen => _pcm != IntPtr.Zero;
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public int BitsPerSample { get; private set; }
    /// <summary>
    /// Set equal to BitsPerSample in Open; ToDeviceWidth converts into this width.
    /// </summary>
    public int DeviceContainerBits { get; private set; }

    /// <summary>Always integer: the output opens S16_LE, S24_3LE, S32_LE or a DSD format.</summary>
    public bool DeviceIsFloat => false;

    public string DeviceLabel { get; private set; } = "";
    public string PathVerifier { get; private set; } = "";
    /// <summary>
    /// True for hw: and plughw: names; default, pulse and other plugin names stay false.
    /// </summary>
    public bool IsExclusiveDirect { get; private set; }
    /// <summary>
    /// Period and buffer sizes as granted by snd_pcm_hw_params, which may differ from what was
    /// requested.
    /// </summary>
    public int PeriodFrames { get; private set; }
    public int DeviceBufferFrames { get; private set; }

    public void Open(DirectAudioFormat format, string deviceId, bool allowConversion)
    {
        lock (_gate)
        {
            // Any previously open PCM is dropped first, so reopening with a new format needs no
            // Close, and a refusal below leaves the output closed.
            CloseCore();
            var kind = format.Kind;
            // A plug may resample or reformat, which destroys the DoP markers.
            if (kind == AudioStreamKind.Dop && allowConversion)
                throw new NotSupportedException($"DoP needs a bit-exact device, not a converting one ({deviceId}).");
            // Only hw: ids get the prefix: hw:1,0 with conversion becomes plughw:1,0, while
            // plughw:1,0 or default pass through unchanged.
            var name = allowConversion && deviceId.StartsWith("hw:", StringComparison.OrdinalIgnoreCase)
                ? "plug" + deviceId
                : deviceId;
            // For DSD64 (2,822,400 bits/s), native at 32 bits gives 88,200 frames/s and DoP gives
            // 176,400; PCM uses SampleRate unchanged.
            var bits = format.BitsPerSample;
            // Native DSD frames carry bits DSD bits per channel, DoP frames 16; the DSD bit rate
            // sets the frame rate.
            var rate = format.DsdBitRate > 0 && kind != AudioStreamKind.Pcm
                ? format.DsdBitRate / (kind == AudioStreamKind.Dop ? 16 : bits)
                : format.SampleRate;
            // Candidates in order of preference. Native DSD tries big-endian before little-endian;
            // DoP and PCM both use the PCM list, and an unknown width gives an empty list.
            int[] formats = kind == AudioStreamKind.DsdNative
                ? bits switch
                {
                    32 => [FormatDsdU32Be, FormatDsdU32Le],
                    16 => [FormatDsdU16Be, FormatDsdU16Le],
                    8 => [FormatDsdU8],
                    _ => [],
                }
                : bits switch
                {
                    PcmFormat.BitsS16 => [FormatS16Le],
                    PcmFormat.BitsS24 => [FormatS24_3Le],
                    PcmFormat.BitsS32 => [FormatS32Le],
                    _ => [],
                };
            // Also catches a DSD bit rate too small for its divisor, which truncates the rate to
            // 0.
            if (formats.Length == 0 || rate <= 0 || format.Channels <= 0)
                throw new NotSupportedException($"ALSA: no device format for {bits}-bit {kind} at {rate} Hz.");

            // Mode 0 without a non-blocking flag opens a blocking PCM, so writei waits for room in
            // the buffer.
            Check(snd_pcm_open(out var pcm, name, StreamPlayback, allowConversion ? 0 : NoAutoConversion), name, "open");
            // Stored at once so that the catch below closes the handle on any later failure.
            _pcm = pcm;
            IntPtr hw = IntPtr.Zero;
            try
            {
                Check(snd_pcm_hw_params_malloc(out hw), name, "hw params");
                Check(snd_pcm_hw_params_any(pcm, hw), name, "hw params");
                // With 0, ALSA may not insert its rate plugin, so only rates the device supports
                // natively are accepted.
                Check(snd_pcm_hw_params_set_rate_resample(pcm, hw, allowConversion ? 1u : 0u), name, "resample");
                Check(snd_pcm_hw_params_set_access(pcm, hw, AccessRwInterleaved), name, "interleaved access");
                var fmt = -1;
                // test_format only probes the configuration space; the first candidate the device
                // accepts is the one committed.
                foreach (var f in formats)
                {
                    if (snd_pcm_hw_params_test_format(pcm, hw, f) == 0) { fmt = f; break; }
                }
                if (fmt < 0)
                    throw new NotSupportedException($"ALSA {name}: format {FormatName(formats[0])} not supported.");
                Check(snd_pcm_hw_params_set_format(pcm, hw, fmt), name, FormatName(fmt));
                Check(snd_pcm_hw_params_set_channels(pcm, hw, (uint)format.Channels), name, $"{format.Channels} channels");
                // Exact rate only: the engine never downsamples, so a nearby rate is a failure.
                Check(snd_pcm_hw_params_set_rate(pcm, hw, (uint)rate, 0), name, $"{rate} Hz");
                // PeriodDivisor of zero or less counts as 1. Example: rate 176,400, divisor 10,
                // BufferPeriods 4 and LiveStream give a 17,640-frame period and 8 periods.
                var pol = DacPlaybackHints.Resolve(deviceId);
                var periods = Math.Max(2, pol.BufferPeriods) * (format.BufferProfile == DirectBufferProfile.LiveStream ? 2 : 1);
                nuint period = (nuint)Math.Max(64, rate / Math.Max(1, pol.PeriodDivisor));
                var dir = 0;
                // ALSA may move the period to a nearby supported size, and the buffer below is
                // computed from that adjusted value.
                Check(snd_pcm_hw_params_set_period_size_near(pcm, hw, ref period, ref dir), name, "period size");
                nuint buffer = period * (nuint)periods;
                Check(snd_pcm_hw_params_set_buffer_size_near(pcm, hw, ref buffer), name, "buffer size");
                // Nothing is applied to the device until this commit; afterwards the PCM is
                // prepared and ready for writes.
                Check(snd_pcm_hw_params(pcm, hw), name, "hw params");
                // Reads back the sizes actually granted; these return codes are not checked.
                snd_pcm_hw_params_get_period_size(hw, out period, out dir);
                snd_pcm_hw_params_get_buffer_size(hw, out buffer);

                _format = fmt;
                _dsd = kind == AudioStreamKind.DsdNative;
                // Engine DSD containers hold the DSD bytes in time order (the _BE layout).
                _swapDsd = fmt is FormatDsdU32Le or FormatDsdU16Le;
                SampleRate = rate;
                Channels = format.Channels;
                BitsPerSample = bits;
                DeviceContainerBits = bits;
                // 2 channels at 32 bits gives 8 bytes per frame; DSD_U8 gives 1 byte per channel.
                _frameBytes = format.Channels * (bits / 8);
                PeriodFrames = (int)period;
                DeviceBufferFrames = (int)buffer;
                IsExclusiveDirect = name.StartsWith("hw:", StringComparison.OrdinalIgnoreCase)
                                    || name.StartsWith("plughw:", StringComparison.OrdinalIgnoreCase);
                // Falls back to the opened name when the PCM has no card, as with software
                // plugins.
                DeviceLabel = CardName(pcm) ?? name;
                PathVerifier = $"{name} · {FormatName(fmt)} · {rate} Hz · {format.Channels}ch · period {PeriodFrames} · buffer {DeviceBufferFrames}";
            }
            catch
            {
                CloseCore();
                throw;
            }
            finally
            {
                // Runs on success and failure alike; hw stays zero if the malloc itself failed.
                if (hw != IntPtr.Zero) snd_pcm_hw_params_free(hw);
            }
        }
    }

    public void Close()
    {
        lock (_gate) CloseCore();
    }

    public void Dispose() => Close();

    /// <summary>
    /// Clears the handle and numeric properties before calling libasound. DeviceLabel, PathVerifier
    /// and IsExclusiveDirect keep their last values.
    /// </summary>
    private void CloseCore()
    {
        var pcm = _pcm;
        _pcm = IntPtr.Zero;
        SampleRate = Channels = BitsPerSample = DeviceContainerBits = PeriodFrames = DeviceBufferFrames = 0;
        if (pcm == IntPtr.Zero) return;
        // Drop, not drain: closing never waits for the queued audio.
        snd_pcm_drop(pcm);
        snd_pcm_close(pcm);
    }

    /// <summary>
    /// Blocks until every frame is queued. sourceBitsPerSample 0 means the data is already in the
    /// device width; other widths and float are converted to the device width.
    /// </summary>
    public int Write(ReadOnlySpan<byte> interleavedPcm, int frameCount, int sourceBitsPerSample = 0, bool sourceIsFloat = false)
    {
        lock (_gate)
        {
            // Returns 0 without writing when closed or when frameCount is not positive; otherwise
            // it returns frameCount only after every frame is queued.
            if (_pcm == IntPtr.Zero || frameCount <= 0) return 0;
            var data = interleavedPcm;
            if (_dsd)
            {
                // Reverses each container, so for U32_LE the bytes b0 b1 b2 b3 are sent as b3 b2
                // b1 b0. The DSD path ignores sourceBitsPerSample and sourceIsFloat.
                if (_swapDsd)
                {
                    var n = frameCount * _frameBytes;
                    var w = DeviceContainerBits / 8;
                    var buf = ConvBuffer(n);
                    for (var i = 0; i < n; i += w)
                        for (var b = 0; b < w; b++)
                            buf[i + b] = data[i + w - 1 - b];
                    data = buf.AsSpan(0, n);
                }
            }
            else if (sourceIsFloat || (sourceBitsPerSample > 0 && sourceBitsPerSample != DeviceContainerBits))
            {
                // Converts only when the source is float or its width is given and differs, for
                // example 16-bit data into an S32 device; samples counts frames times channels.
                data = ToDeviceWidth(data, frameCount * Channels, sourceIsFloat ? 32 : sourceBitsPerSample, sourceIsFloat);
            }

            // Pins the span, which may point into _conv, for the pointer arithmetic below.
            fixed (byte* p = data)
            {
                var done = 0;
                while (done < frameCount)
                {
                    // writei may accept fewer frames than requested, so the loop advances by the
                    // returned count; the offset is computed in long.
                    var r = (long)snd_pcm_writei(_pcm, p + (long)done * _frameBytes, (nuint)(frameCount - done));
                    if (r >= 0) { done += (int)r; continue; }
                    var err = (int)r;
                    // Underrun, suspend and interrupt are handed to snd_pcm_recover with silent=1,
                    // and on success the remaining frames are retried. Other errors, or a failed
                    // recovery, throw with ALSA's message text.
                    if (err is -EPipe or -EStrPipe or -EIntr)
                    {
                        var rc = snd_pcm_recover(_pcm, err, 1);
                        if (rc >= 0) continue;
                        err = rc;
                    }
                    throw new IOException($"ALSA write failed: {StrError(err)}");
                }
            }
            return frameCount;
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_pcm == IntPtr.Zero) return;
            // Only a running stream is paused; a prepared or already paused PCM is left as it is.
            if (snd_pcm_state(_pcm) != StateRunning) return;
            // Not every device can pause; dropping the queue leaves it in SETUP for Resume.
            if (snd_pcm_pause(_pcm, 1) < 0)
                snd_pcm_drop(_pcm);
        }
    }

    /// <summary>Never throws: pause errors are ignored (the null plugin answers -EBADFD).</summary>
    public void Resume()
    {
        lock (_gate)
        {
            if (_pcm == IntPtr.Zero) return;
            try
            {
                // After a failed unpause, drop and prepare leave the stream ready again. SETUP,
                // which Pause's fallback leaves behind, XRUN and SUSPENDED are prepared so the
                // next writei restarts playback, while other states are not touched.
                switch (snd_pcm_state(_pcm))
                {
                    case StatePaused:
                        if (snd_pcm_pause(_pcm, 0) < 0) { snd_pcm_drop(_pcm); snd_pcm_prepare(_pcm); }
                        break;
                    case StateSetup:
                    case StateXrun:
                    case StateSuspended:
                        snd_pcm_prepare(_pcm);
                        break;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Discards everything queued and prepares again, keeping the same hardware parameters, so the
    /// next Write starts from an empty buffer.
    /// </summary>
    public void SoftResetForGapless()
    {
        lock (_gate)
        {
            if (_pcm == IntPtr.Zero) return;
            snd_pcm_drop(_pcm);
            snd_pcm_prepare(_pcm);
        }
    }

    /// <summary>
    /// avail returns a negative error code on failure, which is reported as 0, and large counts are
    /// capped at int.MaxValue.
    /// </summary>
    public int GetWritableFrames()
    {
        lock (_gate)
        {
            if (_pcm == IntPtr.Zero) return 0;
            var a = (long)snd_pcm_avail(_pcm);
            return a > 0 ? (int)Math.Min(a, int.MaxValue) : 0;
        }
    }

    /// <summary>
    /// Frames queued ahead of the playback position; an error or a negative delay gives 0.
    /// </summary>
    public int GetBufferedFrames()
    {
        lock (_gate)
        {
            if (_pcm == IntPtr.Zero) return 0;
            if (snd_pcm_delay(_pcm, out var d) < 0) return 0;
            return (int)Math.Clamp((long)d, 0, int.MaxValue);
        }
    }

    /// <summary>
    /// Playback devices: ALSA's named PCMs (snd_device_name_hint) and every card's hw:card,device
    /// named "card name: pcm name". hw ids whose names mark display audio (HDMI/DisplayPort) get a
    /// display Policy through <see cref="DacPlaybackHints.SetResolver" />, since the bare id does
    /// not show it.
    /// </summary>
    public static IReadOnlyList<DirectAudioDeviceInfo> ListDevices()
    {
        var list = new List<DirectAudioDeviceInfo>();
        // Card -1 asks for hints from all cards; the result is an array of hint pointers ending in
        // a null entry.
        if (snd_device_name_hint(-1, "pcm", out var hints) >= 0)
        {
            try
            {
                for (var h = (IntPtr*)hints; *h != IntPtr.Zero; h++)
                {
                    // Each hint string is malloc'd by libasound, so TakeString copies and frees
                    // it.
                    var id = TakeString(snd_device_name_get_hint(*h, "NAME"));
                    var desc = TakeString(snd_device_name_get_hint(*h, "DESC"));
                    var io = TakeString(snd_device_name_get_hint(*h, "IOID"));
                    // hw: devices are listed below by number; input-only PCMs cannot play.
                    if (string.IsNullOrEmpty(id) || io == "Input" || id.StartsWith("hw:", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Multi-line ALSA descriptions are folded onto one line, and the id is used as
                    // the label when there is no description.
                    list.Add(new DirectAudioDeviceInfo(id, (desc ?? id).Replace('\n', ' ')));
                }
            }
            finally { snd_device_name_free_hint(hints); }
        }

        // Maps each display-audio hw id to the card name, or to the full device name when the card
        // name is unknown.
        var display = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var card = -1;
        // snd_card_next starts from -1 and sets card to -1 after the last card, which ends the
        // loop.
        while (snd_card_next(ref card) >= 0 && card >= 0)
        {
            var cardName = snd_card_get_name(card, out var np) >= 0 ? TakeString(np) : null;
            // Cards whose control interface cannot be opened are skipped without an entry.
            if (snd_ctl_open(out var ctl, $"hw:{card}", 0) < 0) continue;
            snd_pcm_info_malloc(out var info);
            try
            {
                var dev = -1;
                // Device numbers are walked the same way, with -1 marking the end.
                while (snd_ctl_pcm_next_device(ctl, ref dev) >= 0 && dev >= 0)
                {
                    snd_pcm_info_set_device(info, (uint)dev);
                    snd_pcm_info_set_subdevice(info, 0);
                    snd_pcm_info_set_stream(info, StreamPlayback);
                    // With subdevice 0 and the playback stream set, devices that have no playback
                    // stream fail here and are skipped.
                    if (snd_ctl_pcm_info(ctl, info) < 0) continue;
                    // The name belongs to the info struct and is overwritten per device, so it is
                    // copied without being freed.
                    var pcmName = Marshal.PtrToStringUTF8(snd_pcm_info_get_name(info));
                    var id = $"hw:{card},{dev}";
                    // When the card name is unknown, the label reads like "card 1: " followed by
                    // the PCM name.
                    var name = $"{cardName ?? $"card {card}"}: {pcmName}";
                    list.Add(new DirectAudioDeviceInfo(id, name));
                    if (DirectAudioEngine.IsLikelyDisplayAudio(name)) display[id] = cardName ?? name;
                }
            }
            finally
            {
                snd_pcm_info_free(info);
                snd_ctl_close(ctl);
            }
        }
        // Replaces any earlier resolver with one bound to this call's dictionary; ids not found
        // resolve to null.
        DacPlaybackHints.SetResolver(id => display.TryGetValue(id, out var label)
            ? new DacPlaybackHints.Policy { DacLabel = label, IsDisplayAudio = true }
            : null);
        return list;
    }

    /// <summary>
    /// Example: 16-bit bytes 34 12 become x = 0x12340000, and for a 24-bit device v = 0x123400 is
    /// written as 00 34 12.
    /// </summary>
    private Span<byte> ToDeviceWidth(ReadOnlySpan<byte> src, int samples, int srcBits, bool srcFloat)
    {
        var dstBytes = DeviceContainerBits / 8;
        var srcBytes = srcBits / 8;
        var buf = ConvBuffer(samples * dstBytes);
        var max = (1L << (DeviceContainerBits - 1)) - 1;
        for (var i = 0; i < samples; i++)
        {
            var s = src.Slice(i * srcBytes, srcBytes);
            long v;
            if (srcFloat)
            {
                // Scales by 2^(bits-1) and clamps. At 24 bits, 0.5 gives 4,194,304, and 1.0 gives
                // 8,388,608, which is clamped to 8,388,607.
                v = Math.Clamp((long)Math.Round(BitConverter.ToSingle(s) * (max + 1.0)), -max - 1, max);
            }
            else
            {
                // Left-justify to 32 bits, then keep the device's top bits.
                int x = srcBytes switch
                {
                    2 => s[0] << 16 | s[1] << 24,
                    3 => s[0] << 8 | s[1] << 16 | s[2] << 24,
                    _ => s[0] | s[1] << 8 | s[2] << 16 | s[3] << 24,
                };
                // The arithmetic shift of a signed int keeps the sign of negative samples.
                v = x >> (32 - DeviceContainerBits);
            }
            var d = buf.AsSpan(i * dstBytes, dstBytes);
            // Writes the low dstBytes of v in little-endian order.
            for (var b = 0; b < dstBytes; b++) d[b] = (byte)(v >> (8 * b));
        }
        return buf.AsSpan(0, samples * dstBytes);
    }

    /// <summary>
    /// Only grows and returns the whole array, so callers slice it to the length they need.
    /// </summary>
    private byte[] ConvBuffer(int bytes)
    {
        if (_conv.Length < bytes) _conv = new byte[bytes];
        return _conv;
    }

    /// <summary>
    /// Null when the info cannot be allocated or queried, or when the PCM reports no card (a
    /// negative card number).
    /// </summary>
    private static string? CardName(IntPtr pcm)
    {
        if (snd_pcm_info_malloc(out var info) < 0) return null;
        try
        {
            if (snd_pcm_info(pcm, info) < 0) return null;
            var card = snd_pcm_info_get_card(info);
            return card >= 0 && snd_card_get_name(card, out var np) >= 0 ? TakeString(np) : null;
        }
        finally { snd_pcm_info_free(info); }
    }

    /// <summary>
    /// A negative rc is a negative errno; the message names the device and the configuration step
    /// that failed.
    /// </summary>
    private static void Check(int rc, string device, string what)
    {
        if (rc < 0) throw new IOException($"ALSA {device}: {what}: {StrError(rc)}");
    }

    /// <summary>
    /// snd_strerror and snd_pcm_format_name return static strings, so nothing is freed here; the
    /// number is used as a fallback.
    /// </summary>
    private static string StrError(int err) => Marshal.PtrToStringUTF8(snd_strerror(err)) ?? err.ToString();

    private static string FormatName(int fmt) => Marshal.PtrToStringUTF8(snd_pcm_format_name(fmt)) ?? fmt.ToString();

    /// <summary>Copies and frees a string libasound allocated with malloc.</summary>
    private static string? TakeString(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        var s = Marshal.PtrToStringUTF8(p);
        free(p);
        return s;
    }

    [DllImport("libc")] private static extern void free(IntPtr p);

    [DllImport(Lib)] private static extern int snd_pcm_open(out IntPtr pcm, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int stream, int mode);
    [DllImport(Lib)] private static extern int snd_pcm_close(IntPtr pcm);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_malloc(out IntPtr p);
    [DllImport(Lib)] private static extern void snd_pcm_hw_params_free(IntPtr p);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_any(IntPtr pcm, IntPtr p);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_rate_resample(IntPtr pcm, IntPtr p, uint val);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_access(IntPtr pcm, IntPtr p, int access);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_test_format(IntPtr pcm, IntPtr p, int format);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_format(IntPtr pcm, IntPtr p, int format);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_channels(IntPtr pcm, IntPtr p, uint val);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_rate(IntPtr pcm, IntPtr p, uint val, int dir);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_period_size_near(IntPtr pcm, IntPtr p, ref nuint val, ref int dir);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_set_buffer_size_near(IntPtr pcm, IntPtr p, ref nuint val);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params(IntPtr pcm, IntPtr p);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_get_period_size(IntPtr p, out nuint val, out int dir);
    [DllImport(Lib)] private static extern int snd_pcm_hw_params_get_buffer_size(IntPtr p, out nuint val);
    /// <summary>
    /// Returns snd_pcm_sframes_t, a frame count or a negative errno, hence nint.
    /// </summary>
    [DllImport(Lib)] private static extern nint snd_pcm_writei(IntPtr pcm, byte* buffer, nuint size);
    [DllImport(Lib)] private static extern int snd_pcm_recover(IntPtr pcm, int err, int silent);
    [DllImport(Lib)] private static extern int snd_pcm_drop(IntPtr pcm);
    [DllImport(Lib)] private static extern int snd_pcm_prepare(IntPtr pcm);
    [DllImport(Lib)] private static extern int snd_pcm_pause(IntPtr pcm, int enable);
    [DllImport(Lib)] private static extern int snd_pcm_state(IntPtr pcm);
    /// <summary>
    /// The delay is snd_pcm_sframes_t and can be negative, which GetBufferedFrames clamps away.
    /// </summary>
    [DllImport(Lib)] private static extern int snd_pcm_delay(IntPtr pcm, out nint delay);
    [DllImport(Lib)] private static extern nint snd_pcm_avail(IntPtr pcm);
    [DllImport(Lib)] private static extern IntPtr snd_pcm_format_name(int format);
    [DllImport(Lib)] private static extern IntPtr snd_strerror(int err);
    [DllImport(Lib)] private static extern int snd_pcm_info_malloc(out IntPtr info);
    [DllImport(Lib)] private static extern void snd_pcm_info_free(IntPtr info);
    [DllImport(Lib)] private static extern int snd_pcm_info(IntPtr pcm, IntPtr info);
    [DllImport(Lib)] private static extern int snd_pcm_info_get_card(IntPtr info);
    [DllImport(Lib)] private static extern IntPtr snd_pcm_info_get_name(IntPtr info);
    [DllImport(Lib)] private static extern void snd_pcm_info_set_device(IntPtr info, uint val);
    [DllImport(Lib)] private static extern void snd_pcm_info_set_subdevice(IntPtr info, uint val);
    [DllImport(Lib)] private static extern void snd_pcm_info_set_stream(IntPtr info, int stream);
    [DllImport(Lib)] private static extern int snd_card_next(ref int card);
    [DllImport(Lib)] private static extern int snd_card_get_name(int card, out IntPtr name);
    [DllImport(Lib)] private static extern int snd_ctl_open(out IntPtr ctl, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int mode);
    [DllImport(Lib)] private static extern int snd_ctl_close(IntPtr ctl);
    [DllImport(Lib)] private static extern int snd_ctl_pcm_next_device(IntPtr ctl, ref int device);
    [DllImport(Lib)] private static extern int snd_ctl_pcm_info(IntPtr ctl, IntPtr info);
    [DllImport(Lib)] private static extern int snd_device_name_hint(int card, [MarshalAs(UnmanagedType.LPUTF8Str)] string iface, out IntPtr hints);
    [DllImport(Lib)] private static extern IntPtr snd_device_name_get_hint(IntPtr hint, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);
    [DllImport(Lib)] private static extern int snd_device_name_free_hint(IntPtr hints);
}
