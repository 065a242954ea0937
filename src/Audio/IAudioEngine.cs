namespace IxvoTo.Core.Audio;

/// <summary>
/// Values classify the stream reaching the output: plain PCM, raw 1-bit DSD, or DSD carried inside
/// PCM frames (DoP).
/// </summary>
public enum AudioStreamKind
{
    Pcm,
    DsdNative,
    Dop
}

/// <summary>
/// Off leaves gain untouched; Track and Album choose which stored gain tag is applied.
/// </summary>
public enum ReplayGainMode
{
    Off,
    Track,
    Album
}

/// <summary>
/// Preference order for DSD output; PcmOnly always converts, ReferencePcm176 names a fixed
/// conversion target.
/// </summary>
public enum DsdProgram
{
    Auto,
    NativeFirst,
    DopFirst,
    PcmOnly,
    ReferencePcm176
}

/// <summary>
/// Contract for the playback engine; owns one open source at a time plus the output device, and is
/// disposed with it.
/// </summary>
public interface IAudioEngine : IDisposable
{
    bool IsOpen { get; }
    bool IsPlaying { get; }
    /// <summary>
    /// Settable to seek; meaningful only while HasDuration is true, since live streams have no
    /// fixed length.
    /// </summary>
    TimeSpan Position { get; set; }
    TimeSpan Duration { get; }
    bool HasDuration { get; }
    double Volume { get; set; }
    bool HiResDirect { get; set; }
    bool ExclusiveFailClosed { get; set; }
    bool SrcCriticalListening { get; set; }
    bool BluetoothSafeMode { get; set; }
    string CurrentPath { get; }
    string FormatLabel { get; }
    string EngineLabel { get; }
    string SampleRateLabel { get; }
    string BitDepthLabel { get; }
    /// <summary>
    /// Per-channel output meters, read by the UI from the engine's own state.
    /// </summary>
    float OutputLevelL { get; }
    float OutputLevelR { get; }

    // DSP
    Dsp.GraphicEq Equalizer { get; }
    Dsp.LinearPhaseEq LinearPhaseEqualizer { get; }
    /// <summary>
    /// Selects between Equalizer and LinearPhaseEqualizer; EqLatencySamples reflects the delay of
    /// the chosen path.
    /// </summary>
    bool EqLinearPhase { get; set; }
    bool EqPurityMode { get; set; }
    bool IsEqPurityActive { get; }
    bool EqPurityPreferLinearPhase { get; set; }
    /// <summary>
    /// Delay added by the active EQ path, in samples at the output rate; EqLatencyLabel is its
    /// display form.
    /// </summary>
    int EqLatencySamples { get; }
    string EqLatencyLabel { get; }
    /// <summary>Use ProEngine for PCM (WASAPI exclusive / proven PipeWire pro backend).
    /// Also suppresses NVBIOS post-pass but keeps CamillaDSP EQ, tube DSP and aurora.
    /// Separate EngineHost for pcm176-sinc quality.</summary>
    bool ProEngineMode { get; set; }

    /// <summary>Livestream windows-only: enable true-peak guardian with
    /// 5-second moving-average stabiliser. Off by default for FM/AM tuning
    /// comfort. Toggled from the player via the 'G' keybind.</summary>
    bool LiveLevelGuardianEnabled { get; set; }

    /// <summary>Display string for the live guardian's current mode.</summary>
    string LiveLevelLabel { get; }

    // SRC / Upsampling
    Dsp.Upsample.UpsampleTarget UpsampleTarget { get; set; }
    Dsp.Upsample.UpsampleQuality UpsampleQuality { get; set; }
    Dsp.Upsample.UpsamplePhase UpsamplePhase { get; set; }
    /// <summary>
    /// Ceiling used when UpsampleTarget is DeviceMax; a forced target above it cannot be honoured
    /// by the device.
    /// </summary>
    int UpsampleDeviceMaxHz { get; set; }

    /// <summary>Windows-only: fractional helper rates (44.1k family) and
    /// early reflection layering via the analogue-grade static convolver.
    /// Zero overhead when off (null pointer check). Persisted and promoted
    /// to Ultra Pure automatically when enabled.</summary>
    bool DacHelpersEnabled { get; set; }
    string DacHelperLabel { get; }

    /// <summary>Enable per-track DAC correction (linear convolution).
    /// Only meaningful when Windows DAC helpers are enabled. Zero overhead
    /// when helpers off. Persisted and promoted to Ultra Pure when enabled.</summary>
    bool DacCorrectionEnabled { get; set; }
    string DacCorrectionLabel { get; }
    string UpsampleReport { get; }
    bool IsUpsampleActive { get; }

    /// <summary>
    /// Chosen filter family for sample-rate conversion; Custom is diagnostic only, per its own enum
    /// docs.
    /// </summary>
    Dsp.Upsample.SrcProgram SrcProgram { get; set; }

    /// <summary>Forces the RT output thread to re-plan (e.g. after a session
    /// preset opts SYN-2 / STAIRCASE / PhaseA onto RefLin).</summary>
    void InvalidateOutputReuse();
    /// <summary>
    /// Preference order when the source is DSD; see the DsdProgram values.
    /// </summary>
    DsdProgram DsdProgram { get; set; }
    bool GaplessEnabled { get; set; }
    /// <summary>
    /// Count of track boundaries where the open output was kept instead of reopened.
    /// </summary>
    int GaplessReuseCount { get; }
    string SrcProgramLabel { get; }
    string DsdProgramLabel { get; }
    /// <summary>
    /// Reason text for the latest failed Open; read after the Failed event fires.
    /// </summary>
    string LastOpenError { get; }
    Dsp.TubeStage Tube { get; }
    Dsp.FxChain Fx { get; }

    /// <summary>
    /// Lossy master (NUAGE + MIMI + RAVEN / CORE × GLASS / SKETCH) adds luminosity and
    /// bloom that lossy sources lose relative to lossless — subtle, safe defaults.
    /// Master (<see cref="LossyMasterStrength"/>) and Auto apply only when the current track
    /// is detected as lossy; lossless PCM stays bit-exact.
    ///
    /// Preferred for MP3/AAC/OGG — use <see cref="GloriousLossyEnabled"/> to turn on all engines.
    /// </summary>
    bool LossyMasterEnabled { get; set; }

    /// <summary>0 = Safe, 1 = Gentle, 2 = Focus (DSP strength preset).</summary>
    float LossyMasterStrength { get; set; }

    /// <summary>When true, ignores the checkbox — enhancement is on only for lossy titles.</summary>
    bool LossyMasterAuto { get; set; }

    /// <summary>UI text for the Lossy master state (e.g. Focus (auto)).</summary>
    string LossyMasterLabel { get; }

    /// <summary>
    /// Glorious Lossy — engages lossy master on every lossy track and adds the
    /// lossy-specific pipeline: CORE × GLASS × SKETCH (soft limiter polish, micro-dither, true-peak guard).
    /// Preferred workflow for MP3/AAC/OGG urban listening.
    /// Lossless tracks
    /// are unaffected; lossy + streaming paths are detected per bitrate.
    /// </summary>
    bool GloriousLossyEnabled { get; set; }

    /// <summary>True when CurrentPath is recognised as a lossy container.</summary>
    bool IsLossySource { get; }

    /// <summary>Streaming hook: push live bitrate / codec from a polling loop.</summary>
    void SetLiveLossyQuality(int bitrateKbps, string? codecFamily = null);

    /// <summary>Short UI tag for the active lossy DSP flavour (e.g. CORE+GLASS).</summary>
    string LiveLossyPathLabel { get; }

    /// <summary>Per-track spectral balance summary.</summary>
    string SpectralBalanceLabel { get; }
    /// <summary>
    /// Numeric form of SpectralBalanceLabel for the current track.
    /// </summary>
    float SpectralBalanceScore { get; }
    /// <summary>
    /// Fills destDb with suggested EQ gains in dB; size the span to the equalizer's band count.
    /// </summary>
    void CopySpectralBalanceEqSuggestion(Span<double> destDb);

    /// <summary>Master N24 shaping on lossy master. Bypass (bit-exact lossy PCM) by manual A/B.</summary>
    bool NoiseShape24Lossy { get; set; }

    /// <summary>
    /// Apply the IxvoTo HPA (headphone amplifier) signature voicing —
    /// a gentle tube-style tone shaping that complements the source on
    /// 16/44.1 files and adds magic to lossy / streaming-bitrate items.
    /// Off by default — user opts in for moments they want flavour, not
    /// transparency. Coexists with NOAH-32 and every other module.
    /// </summary>
    bool HeadphoneTargetEnabled { get; set; }

    /// <summary>UI text for the HPA flag (e.g. "HPA (SIGNATURE)").</summary>
    string HeadphoneTargetLabel { get; }

    /// <summary>
    /// Apply the IxvoTo SPK (loudspeaker) tonal lift signature.
    /// Boosts the speaker-stage signature when outputting to external
    /// speakers. Off by default — user selects only when routing to
    /// external speaker output.
    /// </summary>
    bool SpeakerTargetEnabled { get; set; }

    /// <summary>UI text for the SPK flag.</summary>
    string SpeakerTargetLabel { get; }

    /// <summary>
    /// Session speaker-stem profile id.
    /// </summary>
    string SpeakerProfileId { get; }

    /// <summary>Cycles speaker-stem profiles (none → hpa-personal → room-far
    /// → room-near → none). Used by the player keybind 'Z'.</summary>
    void CycleSpeakerProfile();

    /// <summary>Selects a speaker-stem profile by id.</summary>
    bool SetSpeakerProfile(string id);

    /// <summary>Welcoming voice — compositional chaining of the engine's
    /// existing drivers into a single "the file sounds like itself, only
    /// smoother" identity. Session-only (no Settings.cs / Window.cs touch).</summary>
    bool MidSideEqEnabled { get; set; }
    /// <summary>
    /// Session-only switches like MidSideEqEnabled above; LoudnessAbBypass turns the mid/side and
    /// lookahead stages off together for A/B.
    /// </summary>
    bool LookaheadTruePeakEnabled { get; set; }
    bool TransientAwareTubeEnabled { get; set; }
    /// <summary>Master: mid/side lookahead + tube bypass. LIVE/RAVEN untouched.</summary>
    bool LoudnessAbBypass { get; set; }
    string LoudnessAbLabel { get; }

    /// <summary>
    /// True when any processing sits between decode and output, so output is no longer bit-exact.
    /// </summary>
    bool IsDspActive { get; }

    /// <summary>EIS tube while PureDirect is also on — low-level atmosphere on the injected
    /// stream. If <see cref="IsValveInjectOnly"/> is false, EQ/tube/etc.
    /// are active inside the graph.</summary>
    bool IsValveInjectOnly { get; }

    /// <summary>Direct output only (EQ, live CamillaDSP, streaming ProEngine all off).
    /// Distinct from Preferences.UltraPureDirect — that is a learned profile.</summary>
    bool IsPureDirect { get; }
    /// <summary>
    /// True while a DSD source plays natively or as DoP rather than converted to PCM.
    /// </summary>
    bool IsDsdStream { get; }

    /// <summary>short title for the Pure Path panel (MIMI/OFF, live EQ, tube sharedScale)</summary>
    string PathModeLabel { get; }

    /// <summary>JSON / immediate path verifier line; empty when not in a live path</summary>
    string PathVerifier { get; }

    /// <summary>One-line badge when "Ultra Pure Direct" is active (truthful, not pitch-black claims)</summary>
    string PureDirectBadge { get; }

    /// <summary>True if exclusive mode hardware lock confirmed</summary>
    bool IsExclusiveHardwareLock { get; }
    /// <summary>
    /// Applied per track, or per album when Album is chosen, from the tags in CurrentMetadata.
    /// </summary>
    ReplayGainMode ReplayGainMode { get; set; }
    TrackMetadata CurrentMetadata { get; }
    /// <summary>
    /// Held peak levels per channel; IsClipping reports when a peak has reached full scale.
    /// </summary>
    float ClipPeakL { get; }
    float ClipPeakR { get; }
    bool IsClipping { get; }

    /// <summary>Compute a full path trust report for the current session.</summary>
    PathTrustReport BuildPathTrust();

    /// <summary>
    /// Events may fire from the audio thread; UI handlers must marshal to their own thread.
    /// </summary>
    event Action? MediaOpened;
    event Action? MediaEnded;
    event Action<string>? Failed;
    event Action? Tick;

    /// <summary>
    /// Replaces any current source; on failure Failed fires and LastOpenError holds the reason.
    /// </summary>
    void Open(string path);
    void Play();
    void Pause();
    void Stop();
    /// <summary>
    /// Call before Open of the next track so gapless output reuse can keep the device warm.
    /// </summary>
    void BeginTrackChange();
    /// <summary>Disposes the current source graph and output (e.g. before deleting the file).</summary>
    void CloseMedia();

    /// <summary>True when the engine is rendering interleaved PCM pushed in by
    /// a live network stream (JalsafenRadio). ProEngine + live lossy DSP + output reuse stay on;
    /// player-file-only formats (DSD) and the file-decoder seek path are disabled.</summary>
    bool IsLiveStream { get; }

    /// <summary>Decoded PCM currently buffered in the live stream ring (ms). 0 for file playback.</summary>
    int LiveBufferedMs { get; }

    /// <summary>Live stream ring capacity (ms). 0 for file playback.</summary>
    int LiveBufferCapacityMs { get; }

    /// <summary>Open the engine on a live interleaved-float PCM source at
    /// sampleRate Hz / channels channels. Returns once the output device is
    /// armed. Caller pushes samples with WriteLivePcm. Pair with StopLiveStream.
    /// <paramref name="bufferMs"/> is the producer-side look-ahead
    /// (default 15 000 ms; allowed range 1 000–120 000 ms).
    /// <paramref name="isLossySource"/> toggles the codec-tail decode taper.</summary>
    void OpenLiveStream(int sampleRate, int channels, string label, int bufferMs = 15000, bool isLossySource = true);

    /// <summary>Push interleaved-float PCM into the live ring buffer. Returns
    /// the number of frames accepted (0 when the ring is full or when not in
    /// live mode). The audio thread drains continuously once Play() runs.</summary>
    int WriteLivePcm(ReadOnlySpan<float> interleaved);

    /// <summary>Close the live stream and restore player-file semantics.
    /// No-op when not currently in live mode.</summary>
    void StopLiveStream();

    /// <summary>Enumerate available native output devices.</summary>
    IReadOnlyList<DirectAudioDeviceInfo> ListDevices();

    /// <summary>Select output device by stable ID; empty/null for system default.</summary>
    void SetOutputDevice(string deviceId);
}

/// <summary>Snapshot of the signal path from file to device, built by BuildPathTrust.</summary>
public sealed class PathTrustReport
{
    public bool IsPureDirect { get; init; }
    public bool IsExclusiveHardware { get; init; }
    public bool IsHiResDirect { get; init; }
    public bool ReplayGainActive { get; init; }
    public bool DspActive { get; init; }
    public bool ValveInjectOnly { get; init; }
    public float HeadroomDb { get; init; }
    public int PurityScore { get; init; }
    public string PathMode { get; init; } = "";
    public string DeviceLabel { get; init; } = "";
    public string VerifierLine { get; init; } = "";
    public string PureDirectBadge { get; init; } = "";
    public string FormatMatrix { get; init; } = "";
    public string DitherSrcPolicy { get; init; } = "";
    public string TrustSummary { get; init; } = "";
    public string PurityStatusLine { get; init; } = "";
    public string ValveOriginalityNote { get; init; } = "";
    public string DacHelperLine { get; init; } = "";
    public string DacCorrectionLine { get; init; } = "";
    public string LiveLevelLine { get; init; } = "";
}
