namespace IxvoTo.Core.Audio;

/// <summary>Native output backend the engine is currently on.</summary>
public enum DirectOutputBackend
{
    /// <summary>
    /// Numbered values are stable and may be persisted or compared by number.
    /// </summary>
    AlsaHw = 0,
    AlsaPlug = 1,
    PipeWirePro = 2,
}

/// <summary>Low-latency buffer profile for native output.</summary>
public enum DirectBufferProfile
{
    /// <summary>
    /// LiveStream selects a deeper buffer profile for network input, where jitter matters more than
    /// latency.
    /// </summary>
    Normal = 0,
    LiveStream = 1
}

/// <summary>
/// Native output device contract; the engine writes interleaved frames and paces itself on
/// GetWritableFrames.
/// </summary>
public interface IDirectAudioOutput : IDisposable
{
    bool IsOpen { get; }
    int SampleRate { get; }
    int Channels { get; }
    int BitsPerSample { get; }
    int DeviceContainerBits { get; }
    bool DeviceIsFloat { get; }

    string DeviceLabel { get; }
    string PathVerifier { get; }
    bool IsExclusiveDirect { get; }

    /// <summary>Actual period size the device granted (frames per Write). 0 when not open.</summary>
    int PeriodFrames { get; }

    /// <summary>Device endpoint ring capacity in frames. 0 when not open.</summary>
    int DeviceBufferFrames { get; }

    /// <summary>Writable frames on the device right now (total ring depth minus buffered).
    /// Reports the endpoint's own bounded ring depth (a bounded device). Engines must pace on this.
    /// Returns 0 when there is nothing for the host to track (null output safety).</summary>
    int GetWritableFrames();

    /// <summary>Frames currently queued in the device endpoint ring (best-effort).
    /// Used by the engine for precise EOF drain; returns 0 when unavailable or not tracked.</summary>
    int GetBufferedFrames();

    /// <summary>
    /// allowConversion lets the backend accept a device format different from the requested one
    /// instead of failing.
    /// </summary>
    void Open(DirectAudioFormat format, string deviceId, bool allowConversion);

    void Close();

    /// <summary>
    /// Returns frames accepted, which may be fewer than frameCount; zero source bit fields mean the
    /// data already matches the device format.
    /// </summary>
    int Write(ReadOnlySpan<byte> interleavedPcm, int frameCount, int sourceBitsPerSample = 0, bool sourceIsFloat = false);

    void Pause();
    void Resume();

    /// <summary>Back-to-back boundary: drop queued safety frames but keep the same device
    /// open and warm when the next format is compatible (Pure Path continuity).</summary>
    void SoftResetForGapless();
}

/// <summary>One output device the backend can open: the id passed to Open and a display name.</summary>
public sealed record DirectAudioDeviceInfo(string Id, string Name);

/// <summary>What the engine asks the output to open; DSD kinds carry the DSD bit rate.</summary>
public sealed record DirectAudioFormat(
    int SampleRate,
    int Channels,
    int BitsPerSample,
    AudioStreamKind Kind,
    int DsdBitRate,
    DirectBufferProfile BufferProfile,
    bool PreferHiFiTransport = false);

/// <summary>Integer PCM container widths the engine hands to the output.</summary>
public static class PcmFormat
{
    public const int BitsS16 = 16;
    public const int BitsS24 = 24;
    public const int BitsS32 = 32;
}
