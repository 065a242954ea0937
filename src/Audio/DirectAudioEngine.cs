/*
 * Plays decoded audio files and live radio feeds through an IDirectAudioOutput built by the
 * injected factory, choosing per block between sending the decoded bytes untouched and running a
 * float processing chain. Open and OpenCore decode the whole file into _pcm, may fold multichannel
 * audio to stereo, pick a resampling route and then commit the format fields under _gate, while
 * OpenLiveStream allocates a float ring that WriteLivePcm fills and ReadLiveFrames drains. Play
 * starts PumpLoop on a worker task; it snapshots the shared fields each block, runs colour, gain
 * and peak-pad stages, converts to the device width with TPDF dither and writes to the output. An
 * open serial counter lets a newer Open or BeginTrackChange abandon an older open between its
 * expensive steps. Most public properties only toggle stage objects and refresh the path label
 * that BuildPathTrust reports.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using IxvoTo.Core.Dsp;
using IxvoTo.Core.Audio.JalsafenMedia;
using Upsample = IxvoTo.Core.Dsp.Upsample;

namespace IxvoTo.Core.Audio;

/// <summary>
/// Direct ALSA transport: loads PCM fully, folds to stereo, runs the playback pump.
/// </summary>
public sealed class DirectAudioEngine : IAudioEngine, IDisposable
{
    /// <summary>
    /// Invoked again every time the output is rebuilt (full reopen in OpenCore, the DSD-to-PCM
    /// fallback, a live open that cannot reuse); the previous output is closed and disposed before
    /// each call.
    /// </summary>
    private readonly Func<IDirectAudioOutput> _outputFactory;
    /// <summary>
    /// Backs ListDevices and also supplies the extra hw: candidates that OpenOutputWithFallback
    /// tries after the chosen device.
    /// </summary>
    private readonly Func<IReadOnlyList<DirectAudioDeviceInfo>> _listDevices;
    /// <summary>
    /// Null until the first open, and set back to null when an open fails for good; the pump reads
    /// it under _gate once per block.
    /// </summary>
    private IDirectAudioOutput? _output;
    /// <summary>
    /// Whole decoded track as one interleaved byte array in the layout given by _bits, _isFloat and
    /// _streamKind; null means no file is loaded.
    /// </summary>
    private byte[]? _pcm;
    /// <summary>
    /// Bytes per interleaved frame; every frame index is multiplied by this to get a byte offset
    /// into _pcm, so it must match the layout of _pcm.
    /// </summary>
    private int _frameBytes;
    /// <summary>
    /// Frame count of _pcm, or the native DSD frame count from the decoder; live mode sets it to
    /// int.MaxValue &gt;&gt; 2 so the pump's end test never fires.
    /// </summary>
    private int _totalFrames;
    /// <summary>
    /// Next frame to send, in source frames when resampling is active; seek, Stop and the pump
    /// update it through Interlocked while the pump reads it under _gate.
    /// </summary>
    private int _framePos;
    private bool _liveMode;
    /// <summary>
    /// Circular buffer of interleaved live float samples; the read index, write index and fill
    /// count below are all in samples, not frames, and are guarded by _liveGate.
    /// </summary>
    private float[]? _liveRing;
    /// <summary>Live-lock / PCM lossy prep scratch — grows on demand, avoids per-callback alloc.</summary>
    private float[]? _livePolishScratch;
    /// <summary>
    /// Copy of the last frame read from the live ring; dropped on each live start, Play and stop.
    /// </summary>
    private float[]? _liveHoldFrame;
    /// <summary>
    /// Ring capacity in floats; OpenLiveStream rounds it down to a whole number of frames, so wrap
    /// points always fall on frame boundaries.
    /// </summary>
    private int _liveCap;
    private int _liveUnderrunHolds;
    /// <summary>
    /// Holds the user's SoftCeiling setting while live mode forces it off; the latch flag below
    /// makes the save happen once, so a second live open cannot capture the already forced-off
    /// value as the user's choice.
    /// </summary>
    private bool _liveSavedSoftCeiling;
    private bool _liveModeSoftCeilingLatched;
    private int _liveRead;
    private int _liveWrite;
    private int _liveCount;
    /// <summary>
    /// True when _pcm holds 32-bit float samples; together with _floatThrough it makes
    /// IntegerToFloat copy floats instead of scaling integers.
    /// </summary>
    private bool _isFloat;
    private bool _playing;
    private string? _deviceId;
    /// <summary>
    /// Cancelled by StopPumpJoin; PumpLoop also leaves its loop as soon as _playing is false, so
    /// either path stops it.
    /// </summary>
    private CancellationTokenSource? _pumpCts;
    private Task? _pumpTask;
    /// <summary>
    /// Scratch buffers for the pump; the Ensure* helpers only grow them, so a short block after a
    /// long one reuses the larger array.
    /// </summary>
    private float[]? _floatWork;
    private double[]? _doubleWork;
    private byte[]? _dspOut;
    private int _dspOutBits;
    /// <summary>
    /// Dither state for the float-to-integer exit; setters and Pause set it to null and
    /// FloatToDevicePcm rebuilds it when width, noise shaping or adaptive mode no longer match.
    /// </summary>
    private TpdfDither? _dspDither;
    private bool _eqLinearPhase;
    private bool _eqPurityMode;
    private Upsample.UpsampleTarget _upsampleTarget;
    private Upsample.UpsampleQuality _upsampleQuality;
    private Upsample.UpsamplePhase _upsamplePhase;
    /// <summary>
    /// True when the real-time resampler changes the rate of the current source; a pre-rendered
    /// upsample leaves it false because the data already sits at the new rate.
    /// </summary>
    private bool _srcActive;
    /// <summary>
    /// Format and device of the last successful output open; OpenCore and OpenLiveStream compare
    /// them to decide whether the open device can be reused, and InvalidateOutputReuse zeroes them
    /// to force a reopen.
    /// </summary>
    private int _lastOutRate;
    private int _lastOutCh;
    private int _lastOutBits;
    private string? _lastOutDeviceId;
    private ReplayGainMode _replayGainMode;
    private TrackMetadata? _currentMeta;
    /// <summary>
    /// Peak-hold values for the clip indicator; each meter update multiplies them by 0.92 before
    /// taking the new block's peak.
    /// </summary>
    private float _clipPeakL;
    private float _clipPeakR;
    private AudioStreamKind _streamKind;
    private int _dsdBitRate;
    private int _sourceTotalFrames;
    /// <summary>
    /// Input and output scratch for the resampler, sized by EnsureSrcWork.
    /// </summary>
    private float[]? _srcInWork;
    private float[]? _srcOutWork;
    private Upsample.SrcProgram _srcProgram;
    private DsdProgram _dsdProgram;
    private int _gaplessReuseCount;
    /// <summary>
    /// Set alongside _isFloat on each open; routes even an effect-free float track through the
    /// float chain so it is dithered to the device width.
    /// </summary>
    private bool _floatThrough;
    /// <summary>
    /// True for a float decode whose engine label reads as a lossy codec; it unlocks the lossy
    /// master, lossy padding and the lossy width rules.
    /// </summary>
    private bool _lossySource;
    private int _lossyBitrateKbps;

    /// <summary>
    /// Linear gain constants: the first two are the default ceiling and floor of the analytic
    /// headroom pad, the Bluetooth values are the Bluetooth pad, the volume caps and the pre-tube
    /// gains picked by amp type.
    /// </summary>
    private const float FullDspHeadroomLin = 0.89125097f;
    private const float FullDspHeadroomFloorLin = 0.39810717f;
    private const float BluetoothPadLin = 0.7079f;
    private const float BluetoothVolumeCapLin = 0.97f;
    private const float BluetoothVolumeCapSeLin = 0.92f;
    private const float BluetoothValvePreLin = 0.7079f;
    private const float BluetoothValvePreLinSe = 0.4467f;
    private const float BluetoothValvePreLinSe845 = 0.3548f;
    private const float BluetoothValvePreLinLine = 0.8913f;

    /// <summary>
    /// Incremented by each Open and BeginTrackChange; an open captures its value and compares it
    /// later to learn that a newer request has taken over.
    /// </summary>
    private int _openSerial;
    /// <summary>
    /// Live ring window in milliseconds; OpenLiveStream clamps it to 8000…30000.
    /// </summary>
    private int _liveBufferMs = 15_000;
    /// <summary>
    /// Guards the live ring indices apart from _gate, so the feeding thread and the pump exchange
    /// samples without holding the wider lock.
    /// </summary>
    private readonly object _liveGate = new();
    private int _sampleRate = 44100;
    private int _channels = 2;
    private int _bits = 16;
    private double _volume = 1.0;
    private string _engineLabel = "—";
    private string _formatLabel = "—";
    private string _deviceLabel = "—";
    private string _pathModeLabel = "PURE";
    /// <summary>
    /// Guards the track fields (_pcm, _framePos, _totalFrames, _output, _liveMode) that the pump
    /// snapshots at the top of each block.
    /// </summary>
    private readonly object _gate = new();
    private readonly TortaRixicIdentity _sonicId = new();
    private readonly TemporalCoherenceEngine _tce = new();
    private readonly RampedGain _volumeRamp = new();
    private readonly LinearPhaseEq _linearPhaseEq = new();
    /// <summary>
    /// User volume in 0…1; values at or above 0.9995 count as unity in every path test.
    /// </summary>
    private double _volumeTarget = 1.0;
    /// <summary>
    /// Pro mode adds the exit guard pad and level guardian in FloatToDevicePcm and changes which
    /// soft limits run.
    /// </summary>
    private bool _proEngineMode = true;
    private string _upsampleReport = "";
    private int _upsampleDeviceMaxHz = 768_000;
    private int _colourOsCeilingHz = 96_000;
    private bool _dacHelpersEnabled = true;
    private string _dacHelperLabel = "";
    private readonly DacFrCorrection _dacCorrection = new();
    private readonly LossyMasterBus _lossyMaster = new();
    private readonly HeadphoneTarget _headphoneTarget = new();
    private readonly SpeakerTarget _speakerTarget = new();
    private readonly MidSideEq _midSideEq = new();
    private readonly LookaheadTruePeak _lookaheadTp = new();
    private readonly TransientAwareDrive _transientDrive = new();
    private readonly BluetoothToneEq _btTone = new();
    private readonly LoudnessMatchAb _loudnessAb = new();
    private bool _lookaheadTpUser = true;
    private bool _transientTubeUser = true;
    /// <summary>
    /// Linear ReplayGain factor built by RecalcReplayGain; 1 when ReplayGain is off or no metadata
    /// is loaded.
    /// </summary>
    private float _rgLin = 1f;
    private string _pathVerifier = "";
    private int _sourceSampleRate = 44100;
    private readonly Upsample.StreamingHiFiResampler _streamSrc = new();
    private bool _eqPurityPreferLin = true;
    private bool _gaplessEnabled = true;
    private string _lastOpenError = "";
    private string _lossyCodecFamily = "";
    private readonly JalsafenLiveLossyPath _liveLossyPath = new();
    private readonly SpectralBalanceAnalyzer _spectralBalance = new();
    private bool _noiseShape24Lossy = true;
    private bool _exclusiveFailClosed = true;
    private bool _srcCriticalListening = true;
    /// <summary>
    /// Block-size multiplier (0.6…1.2) that the direct pump derives from device buffer fill;
    /// _dcpReport is its text form.
    /// </summary>
    private float _dcpQuantumScale = 1f;
    private string _dcpReport = "DCP · idle";
    /// <summary>
    /// _lastHeadroomLin is the pad last applied, read by reports and the purity score;
    /// _headroomSmoothedLin is the state SmoothHeadroomLin moves toward each target.
    /// </summary>
    private float _lastHeadroomLin = 1f;
    private float _headroomSmoothedLin = 1f;
    private readonly ProAudioPipeline.SmoothedPeakPad _exitPeakPad = new();
    private readonly LiveLevelGuardian _levelGuardian = new();
    private bool _levelGuardianUser = true;
    /// <summary>
    /// Serialises Open calls so only one decode and output open runs at a time.
    /// </summary>
    private readonly object _openLock = new();

    /// <summary>
    /// Both delegates are required; the output itself is only created on the first open. The volume
    /// ramp starts at unity so the first played block is not faded in.
    /// </summary>
    public DirectAudioEngine(Func<IDirectAudioOutput> outputFactory, Func<IReadOnlyList<DirectAudioDeviceInfo>> listDevices)
    {
        _outputFactory = outputFactory ?? throw new ArgumentNullException(nameof(outputFactory));
        _listDevices = listDevices ?? throw new ArgumentNullException(nameof(listDevices));
        Equalizer = new GraphicEq();
        Tube = new TubeStage();
        Fx = new FxChain();
        _volumeRamp.SetImmediate(1f);
    }

    public bool BluetoothSafeMode { get; set; }

    public bool LiveLevelGuardianEnabled
    {
        // Getter returns the user flag, not the guardian's own Enabled, because FloatToDevicePcm
        // switches the guardian on each block while the flag is set.
        get => _levelGuardianUser;
        set
        {
            _levelGuardianUser = value;
            _levelGuardian.Enabled = value;
            // Turning the guardian off also resets it, so a later re-enable starts without the
            // gain reduction it held before.
            if (!value)
            {
                try { _levelGuardian.Reset(); } catch { }
            }
        }
    }

    /// <summary>
    /// Both values read as off unless the guardian flag and Pro mode are set, since only the Pro
    /// branch of FloatToDevicePcm drives the guardian.
    /// </summary>
    public string LiveLevelLabel =>
        !_levelGuardianUser || !_proEngineMode ? "LVL · off" : _levelGuardian.ReportLabel;

    public float LiveLevelGainReductionDb =>
        !_levelGuardianUser || !_proEngineMode ? 0f : _levelGuardian.GainReductionDb;

    /// <summary>
    /// DoP and native DSD both carry a bitstream rather than PCM samples, so every PCM stage checks
    /// this and steps aside.
    /// </summary>
    public bool IsDsdStream => _streamKind is AudioStreamKind.DsdNative or AudioStreamKind.Dop;

    public bool GloriousLossyEnabled { get; set; } = true;

    public bool HiResDirect { get; set; } = true;

    /// <summary>
    /// Created once in the constructor and reconfigured for rate and channels by
    /// ConfigureColourStages on every open and device rate change.
    /// </summary>
    public GraphicEq Equalizer { get; }
    public TubeStage Tube { get; }
    public FxChain Fx { get; }

    /// <summary>Linear-phase spectral EQ (latency ≈ FFT size). Use instead of <see cref="Equalizer"/> when Φ drift is unacceptable.</summary>
    public LinearPhaseEq LinearPhaseEqualizer => _linearPhaseEq;

    public bool LossyMasterEnabled
    {
        get => _lossyMaster.Enabled;
        set
        {
            _lossyMaster.Enabled = value;
            // Enabling the lossy master also turns the lookahead true-peak limiter on; disabling
            // it leaves the limiter as it was.
            if (value) { _lookaheadTpUser = true; _lookaheadTp.Enabled = true; }
            RefreshPathModeLabel();
        }
    }
    public float LossyMasterStrength
    {
        get => _lossyMaster.Strength;
        set => _lossyMaster.Strength = value;
    }
    public bool LossyMasterAuto
    {
        get => _lossyMaster.AutoEnable;
        set => _lossyMaster.AutoEnable = value;
    }
    public string LossyMasterLabel => _lossyMaster.Label;

    public bool IsLossySource => _lossySource;

    public string LiveLossyPathLabel =>
        _liveMode && _lossySource && _liveLossyPath.Enabled ? _liveLossyPath.ReportLabel : "";

    /// <summary>Internal spectrum balance analyzer label (observe-only; never a second controller).</summary>
    public string SpectralBalanceLabel => _spectralBalance.Summary;

    /// <summary>Balance score 0…1, 1 = target-curve aligned.</summary>
    public float SpectralBalanceScore => _spectralBalance.Score;

    /// <summary>Copies internal analyzer's suggested EQ dB into <paramref name="destDb"/> (typically 14 slots). Does not apply.</summary>
    public void CopySpectralBalanceEqSuggestion(Span<double> destDb) =>
        _spectralBalance.CopySuggestedEqDb(destDb);

    /// <summary>
    /// Scanner batch hint: bitrate + codec 先于/wth playback. Call before <see cref="Open"/> /
    /// <see cref="OpenLiveStream"/> when reuse is likely.
    /// </summary>
    public void SetLiveLossyQuality(int bitrateKbps, string? codecFamily = null)
    {
        // Zero or negative bitrates and blank codec names keep the stored values, so a caller can
        // update just one of them.
        if (bitrateKbps > 0) _lossyBitrateKbps = bitrateKbps;
        if (!string.IsNullOrWhiteSpace(codecFamily)) _lossyCodecFamily = codecFamily.Trim();
        // Only an active live lossy stream is reconfigured at once; otherwise the values are
        // stored, OpenLiveStream reads the codec family, and OpenCore replaces both from the
        // decoder.
        if (_liveMode && _lossySource)
        {
            // Prefers the source rate over the device rate because the live lossy path runs in
            // WriteLivePcm before any resampling; an unknown codec is treated as mp3.
            _liveLossyPath.Configure(_sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate,
                Math.Max(1, _channels), _lossyBitrateKbps,
                string.IsNullOrEmpty(_lossyCodecFamily) ? "mp3" : _lossyCodecFamily);
            _lossyMaster.SetTrackQuality(_lossyBitrateKbps, _lossyCodecFamily);
        }
    }

    /// <summary>
    /// TPDF noise-shaping on 24-bit *lossy* sources — adaptive, fail-safe (see TpdfDither).
    /// Lossy only; lossless/DSD/SRC-summit seal paths are never shaped by this flag.
    /// </summary>
    public bool NoiseShape24Lossy { get => _noiseShape24Lossy; set { _noiseShape24Lossy = value; _dspDither = null; } }

    public bool HeadphoneTargetEnabled
    {
        get => _headphoneTarget.Enabled;
        set
        {
            _headphoneTarget.Enabled = value;
            // An automatic load is attempted only when no target curve is active yet, so switching
            // on does not replace a loaded curve.
            if (value && !_headphoneTarget.IsActive)
                _headphoneTarget.TryAutoLoad(null);
            RefreshPathModeLabel();
        }
    }

    public string HeadphoneTargetLabel => _headphoneTarget.Label;

    public bool SpeakerTargetEnabled
    {
        get => _speakerTarget.Enabled;
        set { _speakerTarget.Enabled = value; RefreshPathModeLabel(); }
    }
    public string SpeakerTargetLabel => _speakerTarget.Label;

    public string SpeakerProfileId => _speakerTarget.ProfileId;

    public void CycleSpeakerProfile()
    {
        // Cycles to the next speaker profile and refreshes the label, since the active target
        // changes IsDspActive.
        _speakerTarget.CycleNext();
        RefreshPathModeLabel();
    }

    public bool SetSpeakerProfile(string id) => _speakerTarget.SetProfile(id);

    public bool MidSideEqEnabled
    {
        // Also reports true while the lossy master's own mid/side stage is active, so the toggle
        // reflects what is actually processing.
        get => _midSideEq.Enabled || (_lossyMaster.Enabled && _lossyMaster.MidSide.IsActive);
        set
        {
            // Turning on loads the lossy-restore preset; turning off clears the stage unless the
            // lossy master is enabled, in which case it is only disabled so the preset survives.
            if (value) _midSideEq.ApplyLossyRestorePreset();
            else if (!_lossyMaster.Enabled) _midSideEq.Clear();
            else _midSideEq.Enabled = false;
            RefreshPathModeLabel();
        }
    }

    public bool LookaheadTruePeakEnabled
    {
        get => _lookaheadTpUser;
        // The user flag and the limiter's Enabled move together here, but ApplyPostColourBus may
        // later switch the limiter on by itself in non-Pro mode.
        set { _lookaheadTpUser = value; _lookaheadTp.Enabled = value; RefreshPathModeLabel(); }
    }

    public bool TransientAwareTubeEnabled
    {
        get => _transientTubeUser;
        set { _transientTubeUser = value; _transientDrive.Enabled = value; }
    }

    public bool LoudnessAbBypass
    {
        get => _loudnessAb.BypassColour;
        // Setting either value also enables the A/B stage, so the bypass choice always takes
        // effect.
        set { _loudnessAb.BypassColour = value; _loudnessAb.Enabled = true; RefreshPathModeLabel(); }
    }

    public string LoudnessAbLabel => _loudnessAb.Label;

    /// <summary>Linear-phase EQ (FIR) — higher latency, zero phase skew vs IIR.</summary>
    public bool EqLinearPhase { get => _eqLinearPhase; set => _eqLinearPhase = value; }

    /// <summary>
    /// INTEGER PURITY: exclusive/hi-res Direct + EQ — EQ only (linear headroom, hard TPDF exit).
    /// Tube/FX/colour/level-FX bypassed. Integer/device/float open unchanged.
    /// </summary>
    public bool EqPurityMode
    {
        get => _eqPurityMode;
        set
        {
            // Turning purity on also selects linear-phase EQ when that preference is set; turning
            // purity off leaves the phase choice as it was.
            _eqPurityMode = value;
            if (value && _eqPurityPreferLin) _eqLinearPhase = true;
            RefreshPathModeLabel();
        }
    }

    /// <summary>When EQPURITY on, prefer FIR linear-phase (higher latency, phase-safe).</summary>
    public bool EqPurityPreferLinearPhase { get => _eqPurityPreferLin; set => _eqPurityPreferLin = value; }

    /// <summary>Reported playback latency from linear-phase EQ (0 for IIR/off).</summary>
    public int EqLatencySamples =>
        (_eqLinearPhase && (IsEqActive || IsEqPurityActive)) ? _linearPhaseEq.LatencySamples : 0;

    /// <summary>UI string e.g. "EQ latency 10.0 ms".</summary>
    public string EqLatencyLabel
    {
        get
        {
            // Example: 480 samples of EQ latency at 48000 Hz gives 1000 × 480 / 48000 = 10.0 ms.
            var lat = EqLatencySamples;
            if (lat <= 0 || _sampleRate <= 0) return "EQ latency 0 ms";
            var ms = 1000.0 * lat / _sampleRate;
            return $"EQ latency {ms:0.0} ms ({lat} smp · LIN Φ)";
        }
    }

    /// <summary>
    /// A disabled or flat EQ is not active, so enabling the EQ with all bands at zero keeps the
    /// path pure.
    /// </summary>
    public bool IsEqActive => Equalizer.Enabled && !Equalizer.IsFlat();
    public bool IsFxActive => Fx.IsActive;
    /// <summary>
    /// Drive at or below 0.0005 counts as off, so a knob left near zero does not turn the path into
    /// a tube path.
    /// </summary>
    public bool IsTubeActive => Tube.Enabled && Tube.Drive > 0.0005f;
    /// <summary>
    /// Purity mode has no effect of its own; it only counts when there is an active EQ to run.
    /// </summary>
    public bool IsEqPurityActive => _eqPurityMode && IsEqActive;

    /// <summary>Full output-ready DSP: headroom → EQ → FX → dither (bit-parity style).</summary>
    public bool ProEngineMode
    {
        get => _proEngineMode;
        // Dropping the dither forces FloatToDevicePcm to build a new one, because Pro mode changes
        // its DC and limit settings.
        set { _proEngineMode = value; _dspDither = null; RefreshPathModeLabel(); }
    }

    // HQPlayer style: off | 44.1k | 48k | ... | max device
    public Upsample.UpsampleTarget UpsampleTarget
    {
        get => _upsampleTarget;
        // The target is normalised first and reuse is dropped only when the value really changes,
        // so re-selecting the same target keeps the open device.
        set { var n = Upsample.UpsampleTargetUtil.Normalize(value); if (_upsampleTarget != n) InvalidateOutputReuse(); _upsampleTarget = n; RefreshPathModeLabel(); }
    }
    // Only reused-output policy: never reuse PCM device across SRC/rate transitions
    // (was the root-cause empty-screen fast-forward on long high-res tracks).
    public void InvalidateOutputReuse()
    {
        // Zeroing the remembered rate, channels, width and device makes every reuse comparison
        // fail, so the next open closes and rebuilds the output.
        _lastOutRate = 0; _lastOutCh = 0; _lastOutBits = 0; _lastOutDeviceId = null;
    }
    public Upsample.UpsampleQuality UpsampleQuality
    {
        get => _upsampleQuality;
        // Anything other than Balanced or Transparent becomes Fast.
        set { var q = value is Upsample.UpsampleQuality.Balanced or Upsample.UpsampleQuality.Transparent ? value : Upsample.UpsampleQuality.Fast; if (_upsampleQuality != q) InvalidateOutputReuse(); _upsampleQuality = q; }
    }
    public Upsample.UpsamplePhase UpsamplePhase
    {
        get => _upsamplePhase;
        // Any phase other than Minimum becomes Linear.
        set { var p = value == Upsample.UpsamplePhase.Minimum ? Upsample.UpsamplePhase.Minimum : Upsample.UpsamplePhase.Linear; if (_upsamplePhase != p) InvalidateOutputReuse(); _upsamplePhase = p; }
    }

    public int UpsampleDeviceMaxHz
    {
        get => _upsampleDeviceMaxHz;
        // Clamped to 44100…1536000 Hz; ApplyDacHelpers can lower it from the device policy.
        set => _upsampleDeviceMaxHz = Math.Clamp(value, 44100, 1536000);
    }

    public bool DacHelpersEnabled
    {
        get => _dacHelpersEnabled;
        // Publishes the flag to the shared hint table and reapplies the policy for the current
        // device at once.
        set { _dacHelpersEnabled = value; DacPlaybackHints.Enabled = value; ApplyDacHelpers(); }
    }

    /// <summary>Human-readable DAC policy summary (stereo, PCM caps, SRC ceiling).</summary>
    public string DacHelperLabel =>
        !_dacHelpersEnabled || string.IsNullOrEmpty(_dacHelperLabel)
            ? (_dacHelpersEnabled ? "DAC helpers · waiting for device" : "DAC helpers off")
            : _dacHelperLabel;

    public string UpsampleReport
    {
        get
        {
            // A running real-time resampler's report comes first, then the last stored report,
            // then a fixed "SRC off".
            if (_streamSrc.IsActive) return _streamSrc.Report;
            if (!string.IsNullOrEmpty(_upsampleReport)) return _upsampleReport;
            // Keep diagnostics visible even when RT SRC is off; otherwise users think SRC was ignored.
            return "SRC off";
        }
    }

    /// <summary>Active SRC / PCM upsampling program (supersedes raw target/quality/phase UI).</summary>
    public Upsample.SrcProgram SrcProgram
    {
        get => _srcProgram;
        set
        {
            // The value is normalised; RefLin and AnalogueMin then overwrite target, quality and
            // phase from the program preset, while Off forces the target off. Any change in the
            // effective settings drops output reuse.
            var p = Upsample.SrcProgramUtil.Normalize(value);
            if (_srcProgram != p) InvalidateOutputReuse();
            _srcProgram = p;
            if (p is Upsample.SrcProgram.RefLin or Upsample.SrcProgram.AnalogueMin)
            {
                Upsample.SrcProgramUtil.ApplyTo(p, out var t, out var q, out var ph);
                if (_upsampleTarget != t || _upsampleQuality != q || _upsamplePhase != ph)
                    InvalidateOutputReuse();
                _upsampleTarget = t;
                _upsampleQuality = q;
                _upsamplePhase = ph;
            }
            else if (_srcProgram == Upsample.SrcProgram.Off && _upsampleTarget != Upsample.UpsampleTarget.Off)
            {
                // The outer test already guarantees the target is not Off, so reuse is always
                // dropped on this branch.
                if (_upsampleTarget != Upsample.UpsampleTarget.Off) InvalidateOutputReuse();
                _upsampleTarget = Upsample.UpsampleTarget.Off;
            }
            RefreshPathModeLabel();
        }
    }

    /// <summary>Active DSD playback program (supersedes raw NativeFirst/PcmOnly toggles).</summary>
    public DsdProgram DsdProgram
    {
        get => _dsdProgram;
        set
        {
            // Normalised program; it is read by DsdProgramUtil.Resolve on the next DSD open.
            _dsdProgram = DsdProgramUtil.Normalize(value);
            RefreshPathModeLabel();
        }
    }

    public bool GaplessEnabled
    {
        get => _gaplessEnabled;
        set => _gaplessEnabled = value;
    }

    /// <summary>Number of Opens that reused the same ALSA/CoreAudio PCM device via SoftReset (no close/reopen click). Diagnostic only.</summary>
    public int GaplessReuseCount => _gaplessReuseCount;

    public string LastOpenError => _lastOpenError;

    public string SrcProgramLabel => Upsample.SrcProgramUtil.Label(_srcProgram);

    public string DsdProgramLabel => DsdProgramUtil.Label(_dsdProgram);

    /// <summary>
    /// Counts both a rate-changing resampler chosen at open time and any resampler that is
    /// currently running.
    /// </summary>
    public bool IsUpsampleActive => _srcActive || _streamSrc.IsActive;

    /// <summary>Lossy world opt-in; DSD never gets colour sauce; DAC model is advisory few-dB only.</summary>
    private bool AllowLossySauce => _lossySource && !IsDsdStream;

    /// <summary>
    /// Any colour, resampler, correction or target stage makes DSP active. The lookahead limiter
    /// alone does not: it counts only together with tube, EQ, FX or the lossy master.
    /// </summary>
    public bool IsDspActive =>
        IsTubeActive || IsEqActive || IsFxActive || IsUpsampleActive || _dacCorrection.IsActive
        || (AllowLossySauce && (_lossyMaster.Enabled || _lossyMaster.IsActive))
        || _headphoneTarget.IsActive
        || _speakerTarget.IsActive
        || _midSideEq.IsActive
        || (_lookaheadTpUser && _lookaheadTp.IsActive && (IsTubeActive || IsEqActive || IsFxActive
            || (AllowLossySauce && (_lossyMaster.Enabled || _lossyMaster.IsActive))));

    /// <summary>
    /// Valve-save: tube character without resampler / colour after plate — LINE/REF PRE/OT or SE when raw inject.
    /// </summary>
    public bool IsValveInjectOnly => IsTubeActive && !IsEqActive && !IsEqPurityActive && !Fx.HasColouringFx;

    /// <summary>L3 DAC commercial FIR (measured, Nyquist-pinned).</summary>
    public bool DacCorrectionEnabled
    {
        get => _dacCorrection.Enabled;
        set
        {
            // Enabling with no active curve and no profile id loads a curve for the current
            // device; if a profile id is already set it is left alone.
            _dacCorrection.Enabled = value;
            if (value && !_dacCorrection.IsActive && string.IsNullOrEmpty(_dacCorrection.ProfileId))
                ReloadDacCorrectionForDevice();
            RefreshPathModeLabel();
        }
    }
    public string DacCorrectionLabel
    {
        get
        {
            // Three states: disabled, enabled with no curve, and the loaded curve's own label.
            if (!_dacCorrection.Enabled) return "L3 FR off";
            if (!_dacCorrection.IsActive) return "L3 · enabled (no curve loaded)";
            return _dacCorrection.Label;
        }
    }

    /// <summary>
    /// Pure direct needs no Bluetooth mode, no active stage or correction, volume within 0.0005 of
    /// unity and ReplayGain off; the pump uses it to decide whether file bytes can go to the device
    /// untouched.
    /// </summary>
    public bool IsPureDirect =>
        !_floatThrough
        && !BluetoothSafeMode
        && !IsDspActive
        && !_dacCorrection.IsActive
        && _volumeTarget >= 0.9995
        && _replayGainMode == ReplayGainMode.Off
        && (_streamKind == AudioStreamKind.Pcm || _streamKind is AudioStreamKind.Dop or AudioStreamKind.DsdNative);

    public string PathModeLabel => _pathModeLabel;

    /// <summary>Last PCM set_params verifier line (rate/format/access truth).</summary>
    public string PathVerifier => !string.IsNullOrEmpty(_pathVerifier)
        ? _pathVerifier
        : (_output?.PathVerifier ?? "—");

    /// <summary>Single green badge text for Direct Native / Direct Hardware modes.</summary>
    public string PureDirectBadge
    {
        get
        {
            // Star badges need an exclusive device lock; a pure path on a shared device shows the
            // "check DAC" text, and everything else falls back to the path label.
            if (IsDsdStream && IsPureDirect && (_output?.IsExclusiveDirect ?? false))
                return _streamKind == AudioStreamKind.Dop ? "★ PURE DoP" : "★ PURE DSD";
            if (IsPureDirect && HiResDirect && (_output?.IsExclusiveDirect ?? false)) return "★ PURE DIRECT";
            if (IsPureDirect)
                return "PURE (check DAC)";
            return PathModeLabel;
        }
    }

    /// <summary>Real excl. ALSA fd for PCM (hw/plug); exclusive/hog for CoreAudio; false for PipeWire compatibility.</summary>
    public bool IsExclusiveHardwareLock => (_output?.IsExclusiveDirect ?? false) && IsOpen;

    public TrackMetadata CurrentMetadata => _currentMeta;

    /// <summary>Clip indicator — peak above this since last reset.</summary>
    public float ClipPeakL => _clipPeakL;
    public float ClipPeakR => _clipPeakR;
    public bool IsClipping => _clipPeakL >= 0.999f || _clipPeakR >= 0.999f;

    public ReplayGainMode ReplayGainMode
    {
        get => _replayGainMode;
        set { _replayGainMode = value; RecalcReplayGain(); RefreshPathModeLabel(); }
    }

    public PathTrustReport BuildPathTrust()
    {
        // Builds the report from the current flags only; nothing is changed except the ledger
        // refreshed below.
        var exclusive = IsExclusiveHardwareLock;
        // Pure needs the pure-direct conditions, Hi-Res Direct or a DSD stream, and an exclusive
        // device lock.
        var strictColourless = IsPureDirect && (HiResDirect || IsDsdStream) && exclusive;
        // PURE DIRECT = zero resampler + zero colour FX only.
        // EQ/Tube/FX → DSP DIRECT (never say "PURE" when colour is on).
        var pure = strictColourless;
        var valveInject = IsValveInjectOnly;
        var hr = _lastHeadroomLin;
        // Headroom in dB from the last applied pad; 0.5 gives 20·log10(0.5) ≈ −6.0 dB, and
        // anything at or above 0.9995 reports 0.
        var headroomDb = hr >= 0.9995f ? 0f : 20 * MathF.Log10(Math.Max(1e-6f, hr));

        var purityScore = ComputePurityScore(pure, exclusive, valveInject);

        // Uses the device's container width while the output is open, otherwise the file's bits.
        var bits = _output is { IsOpen: true } ? _output!.DeviceContainerBits : _bits;
        // Refreshes the ledger so the report carries current latency and stage states; a failure
        // there must not stop the report.
        try { RefreshTemporalLedger(); } catch { }
        var tempLine = _dspDither?.ReportLabel;
        // Three cases: DSD reports no PCM dither; an untouched path reports the resampler or pure
        // integer state; otherwise the float chain and dither are described, with "+NS16" when
        // either the file or the device is 16-bit or less.
        var dither = !IsDsdStream
            ? ((!IsDspActive && _replayGainMode == ReplayGainMode.Off && !(_volumeTarget < 0.9995))
                ? (IsUpsampleActive
                    ? $"{_upsampleReport} · {_tce.ReportLabel}"
                    : $"No dither on pure integer path · {_sonicId.SummaryLine}")
                : ((_proEngineMode
                    ? $"PRO: float→clean peak pad→{(string.IsNullOrEmpty(tempLine) ? "TPDF" : tempLine)}{(_bits <= 16 || bits <= 16 ? "+NS16" : "")} @ {(_output is { DeviceIsFloat: true } ? "FLOAT" : $"{bits}-bit")} (file {_bits}-bit)"
                    : $"Float process → {(string.IsNullOrEmpty(tempLine) ? "TPDF" : tempLine)} @ {(_output is { DeviceIsFloat: true } ? "FLOAT" : $"{bits}-bit")} device width (file {_bits}-bit)")
                   + (IsUpsampleActive ? $" · {_upsampleReport}" : "")
                   + $" · {_tce.ReportLabel}"))
            : "Native DSD/DoP — no PCM dither (bitstream untouched)";
        var resamp = IsDsdStream
            ? (_streamKind == AudioStreamKind.Dop
                ? "DoP: DSD in PCM frames (exact DoP rate)"
                : "Native DSD_U*: exact DSD rate, no PCM conversion")
            : HiResDirect ? "Direct: exact rate only (no ALSA plug SRC)" : "Compat: rate conversion allowed";
        // The valve note is built only while the tube is active; it stays empty otherwise.
        var pureLine = "";
        if (IsTubeActive)
        {
            var prof = Tube.Profile;
            pureLine = Tube.ReferencePre
                ? "Valve: REF PRE · published schematic OP · datasheet Miller C · couple C/R · plate-primary · minimal iron"
                : (prof.IsDht
                    ? "Valve: plate-primary SE DHT · dual-mono monoblocks · additive H2/H4 residual · 4× OS BW4"
                    : prof.UsePushPull
                        ? "Valve: plate-primary PP/UL · Plitron-class OT · IMD-cal residual"
                        : "Valve: plate-primary dual-triode · Koren+LS curves · literature OP");
            if (!Tube.ReferencePre && Tube.ValveOnly)
                pureLine += " · VALVE ONLY (no IR/OT/Stage)";
        }

        var tubeLine = IsTubeActive;

        // The status line follows a fixed precedence: pure, EQ purity, valve inject, tube, then
        // plain or full DSP.
        var purityLine = pure
            ? $"PURITY ★100 · bit-identical Direct"
            : IsEqPurityActive
                ? $"PURITY {purityScore} · EQ purity · pad {headroomDb:0.0} dB · no tube/FX/soft-clip"
                : valveInject
                    ? $"PURITY {purityScore} · surgical valve inject · clean pre-plate · amp residual only"
                    : tubeLine
                        ? $"PURITY {purityScore} · surgical amp · clean pre · plate · EQ opt · no Stage/HMF after plate · pad {headroomDb:0.0} dB"
                        : (!IsDspActive
                            ? (exclusive ? $"PURITY {purityScore} · Direct open · {PathModeLabel}" : $"PURITY {purityScore} · compat path")
                            : $"PURITY {purityScore} · full DSP · headroom {headroomDb:0.0} dB");

        // Same precedence as the status line, with DSD and exclusive-lock cases split out and the
        // compatibility text last.
        var policy = IsDsdStream && strictColourless
            ? $"Reference DSD path: exclusive hw: · {_streamKind} · {DsdNativeDecoder.DsdRateLabel(_dsdBitRate)} · no colour FX"
            : strictColourless
                ? "Reference path: exclusive hw: · exact rate · unity vol · no colour FX · RG off"
            : IsEqPurityActive
                ? "EQ purity: exclusive/Direct · adaptive pad " + headroomDb.ToString("0.0") + " dB · double IIR or LIN Φ · tube/FX bypass · TPDF hard-clamp"
                : valveInject
                    ? "Surgical valve inject: linear pre-pad → plate SoftOverload/residual → clean TP exit · no SoftLimit/SoftCeiling/Stage after plate"
                    : tubeLine
                        ? "Surgical amp: linear headroom → plate → optional linear EQ → clean TP · Stage/HMF/SoftLimit bypassed post-plate · pad " + headroomDb.ToString("0.0") + " dB"
                        : exclusive && IsDspActive
                            ? $"Direct colour: exclusive hw: · auto headroom {headroomDb:0.0} dB · EQ→FX · TPDF"
                            : exclusive ? $"Direct hardware open — {PathModeLabel}"
                            : HiResDirect ? "Direct mode requested but exclusive lock not held"
                            : "Compatibility path (may resample)";

        var dacLbl = !_dacHelpersEnabled ? "DAC helpers off"
            : string.IsNullOrEmpty(_dacHelperLabel) ? "DAC helpers · no profile"
            : $"DAC · {_dacHelperLabel}";
        // The correction detail is appended only while a curve is active and has detail text.
        var l3Lbl = DacCorrectionLabel + (!_dacCorrection.IsActive || string.IsNullOrEmpty(_dacCorrection.Detail) ? "" : " · " + _dacCorrection.Detail);
        return new PathTrustReport
        {
            IsPureDirect = pure,
            IsExclusiveHardware = exclusive,
            IsHiResDirect = HiResDirect,
            ReplayGainActive = _replayGainMode != ReplayGainMode.Off,
            DspActive = IsDspActive,
            ValveInjectOnly = valveInject,
            HeadroomDb = headroomDb,
            PurityScore = purityScore,
            PathMode = PathModeLabel,
            DeviceLabel = _deviceLabel,
            VerifierLine = PathVerifier,
            PureDirectBadge = PureDirectBadge,
            FormatMatrix = _deviceId is not null ? _deviceId : "—",
            DitherSrcPolicy = dither + " · " + resamp,
            TrustSummary = policy,
            PurityStatusLine = purityLine,
            ValveOriginalityNote = pureLine,
            DacHelperLine = dacLbl,
            DacCorrectionLine = l3Lbl + (string.IsNullOrEmpty(_sonicId.SummaryLine) ? "" : " · " + _sonicId.SummaryLine),
            LiveLevelLine = LiveLevelLabel
        };
    }

    /// <summary>Refresh RRK/TCE ledger cells from live processors (read-only; never alters colour).</summary>
    private void RefreshTemporalLedger()
    {
        // Sums the latency of the live stages in samples: resampler input latency, 4 ms of limiter
        // lookahead, and rate/50 for linear-phase EQ. At 48000 Hz the last two add 192 and 960
        // samples.
        var lat = 0;
        if (_streamSrc.IsActive) lat += _streamSrc.LatencyInputFrames;
        if (_lookaheadTpUser && _lookaheadTp.IsActive) lat += Math.Max(0, (int)(0.004 * ColourProcessRate));
        if (_eqLinearPhase && IsEqActive) lat += Math.Max(0, ColourProcessRate / 50);
        _tce.Configure(ColourProcessRate);
        _tce.SetLedgerLatencySamples(lat);
        // The ledger marks the temporal stage as in use whenever the path is not pure.
        _sonicId.Set("tce", _tce.ReportLabel, lat, _tce.TransientDensity, 0f, !IsPureDirect);
        // Each ledger cell is set or marked inactive from the current flags; failures here are
        // swallowed so reporting never interrupts playback.
        try
        {
            if (Fx.Multipath.IsActive)
                _sonicId.Set("hmf", Fx.Multipath.ReportLabel, 0, Fx.Multipath.Strength, 0.25f, true);
            else
                _sonicId.SetInactive("hmf");
            _sonicId.Set("dcp", _dcpReport, 0, Math.Clamp(_dcpQuantumScale - 0.5f, 0f, 1f), 0f, true);
            if (_exclusiveFailClosed && HiResDirect)
                _sonicId.Set("eil", "EIL · exclusive lock", 0, 0f, 0f, true);
            else
                _sonicId.SetInactive("eil");
            if (_srcCriticalListening)
                _sonicId.Set("rrk-crit", "SRC critical", 0, 0f, 0.1f, true);
            else
                _sonicId.SetInactive("rrk-crit");
        }
        catch { }
    }

    private static void IntegerPcmToFloat(byte[] pcm, int bits, Span<float> dest)
    {
        // Width is chosen from the bit count: 32 and up read 4 bytes, 24 up to 31 read 3, anything
        // lower reads 2.
        var bytesPer = bits >= 32 ? 4 : bits >= 24 ? 3 : 2;
        // Stops at whichever runs out first, the destination or the whole samples in the byte
        // array.
        var total = Math.Min(dest.Length, pcm.Length / bytesPer);
        if (bytesPer == 2)
        {
            for (var i = 0; i < total; i++)
            {
                // Little-endian 16-bit: −32768 maps to −1.0 and 32767 to just under 1.0.
                var v = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                dest[i] = v / 32768f;
            }
            return;
        }
        if (bytesPer == 3)
        {
            for (var i = 0; i < total; i++)
            {
                var off = i * 3;
                var v = pcm[off] | (pcm[off + 1] << 8) | (pcm[off + 2] << 16);
                // Sign-extends the 24-bit value: bytes 00 00 80 give 0x800000, which becomes
                // −8388608 and maps to −1.0.
                if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                dest[i] = v / 8388608f;
            }
            return;
        }
        for (var i = 0; i < total; i++)
        {
            var off = i * 4;
            // 32-bit little-endian sample scaled by 2^31, so the range is −1.0 up to just under
            // 1.0.
            var v = pcm[off] | (pcm[off + 1] << 8) | (pcm[off + 2] << 16) | (pcm[off + 3] << 24);
            dest[i] = v / 2147483648f;
        }
    }

    /// <summary>24-bit LE container for float-through after ReplayGain (GSI keeps full range).</summary>
    private static byte[] FloatToPacked24(ReadOnlySpan<float> samples)
    {
        // Each float becomes three little-endian bytes; input is clamped to ±1 first, so overs
        // become full scale rather than wrapping.
        var outb = new byte[samples.Length * 3];
        for (var i = 0; i < samples.Length; i++)
        {
            var f = samples[i];
            if (f > 1f) f = 1f;
            else if (f < -1f) f = -1f;
            // Scales by 8388607 so +1.0 and −1.0 both land on ±8388607; 0.5 gives 4194303.5, which
            // MathF.Round rounds to the even 4194304.
            var v = (int)MathF.Round(f * 8388607f);
            v = Math.Clamp(v, -8388608, 8388607);
            var o = i * 3;
            outb[o] = (byte)(v & 0xFF);
            outb[o + 1] = (byte)((v >> 8) & 0xFF);
            outb[o + 2] = (byte)((v >> 16) & 0xFF);
        }
        return outb;
    }

    private int ComputePurityScore(bool pure, bool exclusive, bool valveInject)
    {
        // A pure path scores 100 and a clean exclusive DSD path 98; every other path is clamped to
        // 5…95 below.
        if (pure) return 100;
        if (IsDsdStream && exclusive && !IsDspActive) return 98;
        // ~45–60 typical with colour; up to ~75 with clean EQ headroom; 80–85 valve surgical; hard cap when valve-only without EQ.
        var s = 40;
        // Non-exclusive Hi-Res Direct with no DSP, unity volume and ReplayGain off scores 40+10+15
        // = 65.
        if (exclusive) s += 25; else if (HiResDirect) s += 10;
        if (IsEqPurityActive)
        {
            s += 28;
            if (_eqLinearPhase) s += 4;
            if (Equalizer.IsCutsOnlyOrFlat() || _lastHeadroomLin >= 0.999f) s += 6;
            else if (_lastHeadroomLin >= 0.89f) s += 3;
        }
        else if (valveInject)
        {
            s += 20;
        }
        else if (IsDspActive)
        {
            s += 8; // full colour chain
            if (IsTubeActive && !IsEqActive && !IsFxActive) s += 6; // valve-only: clean EQ headroom is linear pre-gain
            if (_lastHeadroomLin < 0.95f) s += 2; // headroom pad = more clean losslessness
        }
        // The Pro bonus and the unity-gain bonus exclude each other; a Pro path with DSP never
        // also gets the 15.
        if (_proEngineMode && !pure && !IsDsdStream && IsDspActive) s += 5; // Pro engine integrity bonus
        else if (_volumeTarget >= 0.9995 && _replayGainMode == ReplayGainMode.Off) s += 15;
        // Bluetooth caps the score at 35 before the ReplayGain and volume penalties, so those
        // still lower it further.
        if (BluetoothSafeMode) s = Math.Min(s, 35);
        if (_replayGainMode != ReplayGainMode.Off) s -= 8;
        if (_volumeTarget < 0.9995) s -= 5;
        return Math.Clamp(s, 5, 95);
    }

    /// <summary>
    /// Returns a linear pre-gain for the full colour path, worked out from which stages are on
    /// rather than from the signal level.
    /// </summary>
    private float ComputeFullDspHeadroomLin()
    {
        double padDb = 0;
        if (IsTubeActive)
        {
            if (BluetoothSafeMode)
            {
                // Bluetooth tube example: drive 0.5 at 96000 Hz gives 1.8 + 0.275 + 0.15 = 2.225
                // dB, inside the 1.5…2.8 clamp.
                var drive = Math.Clamp(Tube.Drive, 0.0, 1.0);
                padDb = 1.8 + 0.55 * drive;
                var sr = ColourProcessRate;
                if (sr >= 176400) padDb += 0.3;
                else if (sr >= 88200) padDb += 0.15;
                padDb = Math.Clamp(padDb, 1.5, 2.8);
            }
            // Guard OFF + tube: no level pad — raw warm plate (up to 0 dBFS ceiling via final gate).
            else padDb = 0;
        }
        else if (IsEqActive || IsEqPurityActive)
        {
            // EQ pad is 85% of the EQ's own true-peak estimate, clamped to 0…4.5 dB; an estimate
            // of 2 dB gives 1.7 dB.
            padDb = Math.Clamp(Equalizer.EstimateTruePeakPadDb(0.55) * 0.85, 0.0, 4.5);
        }

        // Headphone chat: only pad boost when guard is ON; OFF = max clean level.
        if (!_levelGuardianUser
            && AllowLossySauce && IsEqActive && !Equalizer.IsCutsOnlyOrFlat())
        {
            // With the guardian off, a lossy source with a boosting EQ adds 0.25 dB, capped at 3.0
            // dB with a tube or 0.5 dB without.
            padDb = Math.Min(padDb + 0.25, IsTubeActive ? 3.0 : 0.5);
        }
        if (Fx.Night.IsActive)
        {
            // Night is level-neutral; guard OFF adds nothing.
            if (!_levelGuardianUser || !IsEqActive)
            {
                // Night amount goes through a smoothstep curve: 0.5 gives 0.5, so 2.75 × 0.35 +
                // 0.15 ≈ 1.11 dB with the guardian on (cap 1.2) or 2.75 × 0.75 + 0.15 ≈ 2.21 dB
                // with it off (cap 3.5).
                double n = Math.Clamp(Fx.Night.Amount, 0f, 1f);
                var smooth = n * n * (3.0 - 2.0 * n);
                var wideProxy = 5.5 * smooth;
                var nightW = _levelGuardianUser ? 0.35 : 0.75;
                padDb += Math.Min(_levelGuardianUser ? 1.2 : 3.5, wideProxy * nightW + 0.15);
            }
        }
        // Stage only adds analytical level when guard ON.
        if (Fx.Stage.IsActive)
        {
            // Stage and image add small fixed amounts, larger with the guardian off, and only when
            // the guardian is off or the EQ is inactive.
            if (!_levelGuardianUser || !IsEqActive)
            {
                if (_levelGuardianUser)
                    padDb += Fx.Stage.Strength == StageStrength.Medium ? 0.12 : 0.06;
                else
                    padDb += Fx.Stage.Strength == StageStrength.Medium ? 0.4 : 0.2;
            }
        }
        if (Fx.Image.IsActive)
        {
            if (!_levelGuardianUser || !IsEqActive)
                padDb += _levelGuardianUser ? 0.05 : 0.2;
        }

        // Total pad is clamped to 0…7.5 dB; a pad of 0.001 dB or less returns exact unity so no
        // multiply runs downstream.
        padDb = Math.Clamp(padDb, 0.0, 7.5);
        if (padDb <= 0.001) return 1f;

        // dB to linear: the 2.225 dB example gives about 0.774, inside the default floor and
        // ceiling, so it is returned as is.
        var padLin = MathF.Pow(10f, (float)(-padDb / 20.0));
        // Analytical pad floor: EQ-only track can reach ~0.9 (−1 dB) at peak cut bands; valve built-in pad keeps deeper clean minimum.
        var floor = IsEqActive && !IsTubeActive ? 0.90f : FullDspHeadroomFloorLin;
        // ceiling: EQ-only and tube with guard ON (non-BT) run at 1.0.
        var ceiling = FullDspHeadroomLin;
        if (IsEqActive && !IsTubeActive) ceiling = 1.0f;
        // A tube with the guardian on and Bluetooth off may reach unity; Bluetooth tube paths stay
        // under the default ceiling.
        if (IsTubeActive && _levelGuardianUser && !BluetoothSafeMode) ceiling = 1.0f;
        return Math.Clamp(padLin, floor, ceiling);
    }

    /// <summary>Estimate HF EQ boost (approx ~1 dB when adding 2–4 kHz/ +2 dB boosts). Used for lossy headroom padding.</summary>
    private float EstimateLossyHfEqBoostDb()
    {
        double hfSum = 0;
        for (var i = 14; i < 20; i++)
        {
            var g = Equalizer.GetGainDb(i);
            if (g > 0) hfSum += g;
        }
        // positive preamp counts half
        var preampDb = Equalizer.PreampDb;
        if (preampDb > 0) hfSum += preampDb * 0.5;
        return (float)hfSum;
    }

    /// <summary>EQ-only headroom (double IIR / LIN Φ) — unity when guard OFF (clean values).</summary>
    private float ComputeEqPurityHeadroomLin()
    {
        // Never cut "to fit". Requantize + post-gain lim handle edges.
        return 1f;
    }

    private float SmoothHeadroomLin(float target, int frames, int sampleRate)
    {
        // The target is clamped to 0.05…1; a block of zero or fewer frames returns the current
        // value unchanged.
        target = Math.Clamp(target, 0.05f, 1f);
        if (frames <= 0) return _headroomSmoothedLin;
        var sr = sampleRate > 0 ? sampleRate : 44100;
        // Falling pads follow a 12 ms time constant and rising pads 50 ms. A 441-frame block at
        // 44100 Hz gives alpha ≈ 0.565 when falling and ≈ 0.181 when rising.
        var tc = target < _headroomSmoothedLin - 0.0005f ? 0.012f : 0.050f;
        var alpha = 1f - MathF.Exp(-frames / (tc * sr));
        // Alpha is clamped to 0.01…0.65 so one very long block cannot jump straight to the target.
        alpha = Math.Clamp(alpha, 0.01f, 0.65f);
        _headroomSmoothedLin += (target - _headroomSmoothedLin) * alpha;
        // Snaps to the target once within 0.0005, so the value settles exactly instead of creeping
        // forever.
        if (MathF.Abs(_headroomSmoothedLin - target) < 0.0005f)
            _headroomSmoothedLin = target;
        return _headroomSmoothedLin;
    }

    private void ApplyExitPeakPad(Span<float> f, int frames)
    {
        if (!_proEngineMode || f.IsEmpty || frames <= 0) return;
        var sr = _sampleRate > 0 ? _sampleRate : ColourProcessRate;
        _exitPeakPad.Apply(f, frames, sr, 0.70794576f);
    }

    private void RecalcReplayGain()
    {
        // Off mode or missing metadata gives unity gain.
        if (_replayGainMode == ReplayGainMode.Off || _currentMeta is null)
        {
            _rgLin = 1f;
            return;
        }
        var useAlbum = _replayGainMode == ReplayGainMode.Album;
        var gainDb = _currentMeta.ResolveGainDb(useAlbum);
        // dB to linear, clamped to 0.05…8; −6 dB gives about 0.501.
        _rgLin = Math.Clamp(MathF.Pow(10f, gainDb / 20f), 0.05f, 8f);
        var peakDb = _currentMeta.ResolvePeakDb(useAlbum);
        // If the stored peak times the gain would pass the fixed ceiling, the gain is lowered so
        // the peak lands on it. Example: +6 dB (≈1.995) with a −2 dB peak (≈0.794) gives ≈1.585,
        // so the gain shrinks by the ratio ceiling/1.585. Missing peaks (NaN or −60 dB and below)
        // skip this.
        if (!float.IsNaN(peakDb) && peakDb > -60f)
        {
            var peak = MathF.Pow(10f, peakDb / 20f) * _rgLin;
            var ceil = 0.70794576f;
            if (peak > ceil && peak > 1e-9f) _rgLin *= ceil / peak;
        }
    }

    /// <summary>
    /// A live stream counts as open with no PCM loaded.
    /// </summary>
    public bool IsOpen => _pcm is not null || _liveMode;

    /// <summary>Live ring feed (HLS/DASH/ICY). Distinct from file PCM.</summary>
    public bool IsLiveStream => _liveMode;

    /// <summary>Live ring capacity in ms (0 when not live). Diagnostic for buffer telemetry.</summary>
    public int LiveBufferCapacityMs => _liveMode ? _liveBufferMs : 0;

    /// <summary>Buffered ms in live ring (0 when not live).</summary>
    public int LiveBufferedMs
    {
        get
        {
            // The fill count is in samples, so it is divided by channels first: 441000 samples of
            // stereo at 44100 Hz is 5000 ms.
            if (!_liveMode || _liveRing is null) return 0;
            var ch = Math.Max(1, _channels);
            var sr = _sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate;
            if (sr <= 0) return 0;
            int fill;
            lock (_liveGate) fill = _liveCount;
            return (int)((long)fill / ch * 1000L / sr);
        }
    }

    public bool IsPlaying => _playing;
    /// <summary>Live stream has no file timeline — timeline UI must show radio status, not 0:00.</summary>
    public bool HasDuration => !_liveMode && _totalFrames > 0 && SourceRateForTimeline > 0;

    /// <summary>Timeline uses source frames / source rate when SRC is active.</summary>
    private int SourceRateForTimeline =>
        _streamSrc.IsActive && _sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate;

    /// <summary>
    /// Duration uses the source rate while resampling, because _totalFrames then counts source
    /// frames.
    /// </summary>
    public TimeSpan Duration =>
        HasDuration
            ? TimeSpan.FromSeconds((double)_totalFrames / SourceRateForTimeline)
            : TimeSpan.Zero;

    public TimeSpan Position
    {
        // Position comes from _framePos over the same rate, so the timeline is unaffected by the
        // device rate.
        get => SourceRateForTimeline > 0
            ? TimeSpan.FromSeconds((double)_framePos / SourceRateForTimeline)
            : TimeSpan.Zero;
        set
        {
            // Seeking is ignored without a known rate or length, so live streams cannot be seeked.
            if (SourceRateForTimeline <= 0 || _totalFrames <= 0) return;
            // Clamped to 0…_totalFrames; seeking past the end leaves the pump at the end, and it
            // finishes the track on its next block.
            var target = (int)Math.Clamp(value.TotalSeconds * SourceRateForTimeline, 0, _totalFrames);
            Interlocked.Exchange(ref _framePos, target);
            // SRC / pad / guardian rings reference old time — must flush on seek (no smear tail).
            if (_streamSrc.IsActive) _streamSrc.Reset();
            // The resampler, exit pad and guardian hold samples or gain state from the old
            // position and are cleared so none of it leaks into the new one.
            _exitPeakPad.Reset();
            _levelGuardian.Reset();
        }
    }

    public double Volume
    {
        get => _volumeTarget;
        set
        {
            // Clamped to 0…1. A unity target on a Hi-Res Direct path with no DSP jumps to 1 at
            // once; any other change fades over 20 ms.
            _volumeTarget = Math.Clamp(value, 0, 1);
            _volumeRamp.Configure(_sampleRate > 0 ? _sampleRate : 44100);
            // HR direct: snap to Hi-Diff unity — no trim ramp / amplitude wobble.
            if (HiResDirect && !IsDspActive && _volumeTarget >= 0.9995)
                _volumeRamp.SetImmediate(1f);
            else
                _volumeRamp.FadeTo((float)_volumeTarget, milliseconds: 20.0);
            _volume = _volumeTarget;
            RefreshPathModeLabel();
        }
    }

    /// <summary>Hi-Res Direct: refuse exclusive-hw + silent plug/default when unlock fails.</summary>
    public bool ExclusiveFailClosed { get => _exclusiveFailClosed; set => _exclusiveFailClosed = value; }

    /// <summary>Mark SRC lane as critical tier in RRK (hint for UI + policy).</summary>
    public bool SrcCriticalListening { get => _srcCriticalListening; set => _srcCriticalListening = value; }

    public string? CurrentPath { get; private set; }
    public string FormatLabel => _formatLabel;
    public string EngineLabel => _engineLabel;
    public string DeviceLabel => _deviceLabel;
    public string SampleRateLabel =>
        _sampleRate > 0 ? $"{_sampleRate / 1000.0:0.###} kHz" : "—";
    public string BitDepthLabel {
        get {
            // Lossy sauce → float lane; show honest f32→16/24 when chain is on.
            if (_lossySource && (_isFloat || _floatThrough))
            {
                // A lossy float track reports float straight to the device, or f32 to 16 or 24
                // depending on the exit width.
                if (_output is { IsOpen: true, DeviceIsFloat: true })
                    return "32f";
                return ResolveDspOutputBits() switch
                {
                    < 24 => "32f→16",
                    _ => "32f→24"
                };
            }
            if (_isFloat || _floatThrough) return "32f";
            if (_bits <= 0) return "—";
            // On a DSP path the label shows the file width moving to the device container width,
            // or to f32 on a float device.
            var devBits = _output is { IsOpen: true } ? _output!.DeviceContainerBits : _bits;
            if (IsDspActive && !IsDsdStream && devBits != _bits)
                return $"{_bits}→{devBits}-bit";
            if (_output is { IsOpen: true, DeviceIsFloat: true } && IsDspActive)
                return $"{_bits}→f32";
            return $"{_bits}-bit";
        }
    }
    public float OutputLevelL { get; private set; }
    public float OutputLevelR { get; private set; }

    public event Action? MediaOpened;
    public event Action? MediaEnded;
    public event Action<string>? Failed;
    public event Action? Tick;

    public IReadOnlyList<DirectAudioDeviceInfo> ListDevices() => _listDevices();

    public void SetOutputDevice(string? deviceId)
    {
        // Stores the id and applies that device's helper policy; the output itself is only
        // reopened on the next open.
        _deviceId = deviceId;
        ApplyDacHelpers();
    }

    private void ApplyDacHelpers()
    {
        // Publishes the flag first so every DacPlaybackHints lookup matches the user's choice.
        DacPlaybackHints.Enabled = _dacHelpersEnabled;
        if (!_dacHelpersEnabled)
        {
            _dacHelperLabel = "";
            _colourOsCeilingHz = 96_000;
            return;
        }

        // With no policy for the device the label says generic and the ceilings fall back to
        // defaults.
        var pol = DacPlaybackHints.Get(_deviceId);
        if (pol is null)
        {
            _dacHelperLabel = string.IsNullOrWhiteSpace(_deviceId) ? "" : "DAC helpers · generic";
            _colourOsCeilingHz = 96_000;
            return;
        }
        // The policy's effective device maximum is preferred over its raw PCM maximum; both pass
        // through the clamped UpsampleDeviceMaxHz setter.
        if (pol.EffectiveDeviceMaxHz > 0) UpsampleDeviceMaxHz = pol.EffectiveDeviceMaxHz;
        else if (pol.MaxPcmHz > 0) UpsampleDeviceMaxHz = pol.MaxPcmHz;
        _colourOsCeilingHz = pol.ColourOsCeilingHz > 0
            ? Math.Clamp(pol.ColourOsCeilingHz, 44_100, _upsampleDeviceMaxHz)
            : Math.Min(96_000, _upsampleDeviceMaxHz);
        _dacHelperLabel = DacPlaybackHints.FormatSummary(pol);
        ReloadDacCorrectionForDevice(pol);
    }

    private void ReloadDacCorrectionForDevice(DacPlaybackHints.Policy? pol = null)
    {
        // Splits the device name at its first space into brand and model for the catalog lookup; a
        // name with no space uses the whole name as brand and an empty model.
        pol ??= _dacHelpersEnabled ? DacPlaybackHints.Get(_deviceId) : null;
        var dacName = pol?.DacLabel ?? _deviceLabel;
        var brand = dacName;
        var model = "";
        var sp = dacName.IndexOf(' ');
        if (sp > 0)
        {
            brand = dacName[..sp];
            model = dacName[(sp + 1)..];
        }
        var suggested = DacCorrectionCatalog.SuggestBuiltin(brand, model, dacName);
        // Remembers whether correction was enabled so the automatic load cannot switch it on or
        // off behind the user's back.
        var was = _dacCorrection.Enabled;
        _dacCorrection.Configure(_sampleRate > 0 ? _sampleRate : 48000,
            Math.Max(1, _channels));
        _dacCorrection.TryAutoLoad(dacName, suggested, enableIfLoaded: was);
        _dacCorrection.Enabled = was;
        // When the catalog suggests the mild built-in curve and nothing loaded, that built-in
        // curve is loaded directly.
        if (was && !_dacCorrection.IsActive && suggested == "nos-sinc-mild")
            _dacCorrection.LoadBuiltInNosSincMild();
        if (was) _dacCorrection.Enabled = true;
    }

    /// <summary>Apply L3 measured-FR correction on float buffer (PCM only).</summary>
    private void ApplyDacCorrectionIfNeeded(Span<float> f)
    {
        // Correction never touches DSD, and it is reconfigured for the current colour rate on
        // every block.
        if (!_dacCorrection.IsActive || IsDsdStream) return;
        _dacCorrection.Configure(ColourProcessRate, _channels);
        _dacCorrection.Process(f);
    }

    /// <summary>
    /// Runs the stages after colour, in order: lossy master, mid/side EQ, DAC correction, one
    /// target curve, a true-peak pad, then an optional lookahead limiter. ampSurgical skips
    /// mid/side, lossy master and the limiter after a tube.
    /// </summary>
    private void ApplyPostColourBus(Span<float> f, bool ampSurgical = false)
    {
        if (f.IsEmpty || IsDsdStream) return;
        var ch = Math.Max(1, _channels);
        var sr = ColourProcessRate;
        // Surgical amp: NO mid/side, NO lossy master, NO lookahead TP post-plate.
        if (!ampSurgical && AllowLossySauce && _lossyMaster.IsActive)
        {
            _lossyMaster.Configure(sr, ch);
            _lossyMaster.Process(f);
        }
        // Mutually exclusive with lossy master when lossy source.
        if (!ampSurgical && _midSideEq.IsActive)
        {
            // On a lossy source the lossy master already carries its own mid/side, so the separate
            // mid/side EQ runs only when the lossy master is not active.
            if (!AllowLossySauce || !_lossyMaster.IsActive)
            {
                _midSideEq.Configure(sr, ch);
                _midSideEq.Process(f);
            }
        }
        // L3 DAC correction LAST (FIR = linear tilt + residual validation per profile gate).
        ApplyDacCorrectionIfNeeded(f);
        var targeted = false;
        // Speaker and headphone targets exclude each other; the speaker target wins when both are
        // active.
        if (_speakerTarget.IsActive)
        {
            _speakerTarget.Configure(sr, ch);
            _speakerTarget.Process(f);
            targeted = true;
        }
        else if (_headphoneTarget.IsActive)
        {
            _headphoneTarget.Configure(sr, ch);
            _headphoneTarget.Process(f);
            targeted = true;
        }
        // A target curve or correction can raise level, so a clean true-peak pad follows either of
        // them.
        if (targeted || _dacCorrection.IsActive)
            ProAudioPipeline.ApplyCleanTruePeakPad(f, ch, 0.8128305f);
        // The limiter runs here only in non-Pro mode without a tube, and only when some stage
        // could have raised level; it is forced on with a −1.5 dBTP ceiling.
        if (!ampSurgical && _lookaheadTpUser && !_proEngineMode && !IsTubeActive
            && (IsEqActive || IsFxActive || (AllowLossySauce && _lossyMaster.IsActive) || _dacCorrection.IsActive
                || _headphoneTarget.IsActive || _speakerTarget.IsActive || _midSideEq.IsActive))
        {
            _lookaheadTp.Enabled = true;
            _lookaheadTp.Configure(sr, ch, 4.0f);
            _lookaheadTp.SetCeilingDbTp(-1.5);
            _lookaheadTp.Process(f);
        }
    }

    private void ClearLossySauceState()
    {
        // Resets the stored bitrate and codec along with the lossy stages, so the next lossless
        // track starts with none of the previous lossy state.
        _lossyBitrateKbps = 0;
        _lossyCodecFamily = "";
        _lossyMaster.SourceIsLossy = false;
        _lossyMaster.SetTrackQuality(0, "");
        try { _liveLossyPath.Enabled = false; _liveLossyPath.Reset(); } catch { }
        try
        {
            _sonicId.Set("lossy-polish", "lossy world", 0, 0f, 0f, false);
            _sonicId.Set("mac", "MAC", 0, 0f, 0f, false);
        }
        catch { }
    }

    private void ArmLossySauceState()
    {
        // Marks the lossy master's source as lossy and gives it the stored bitrate and codec.
        _lossyMaster.SourceIsLossy = true;
        _lossyMaster.SetTrackQuality(_lossyBitrateKbps, _lossyCodecFamily);
    }

    /// <summary>Prevent transient braking when tube is in series with EQ/FX/colour.</summary>
    private float AnalyzeTubeDriveScale(Span<float> f)
    {
        // Returns a drive multiplier for Tube.Process; 1 means unchanged, used when the user
        // option or the tube is off.
        if (!_transientTubeUser || !IsTubeActive) return 1f;
        _transientDrive.Enabled = true;
        _transientDrive.Configure(ColourProcessRate, _channels);
        _transientDrive.Analyze(f);
        return _transientDrive.DriveScale;
    }

    /// <summary>
    /// Final pad at the DEVICE rate after all lossy DSP (tube / EQ / mid-side / OS).
    /// The unified PCM tube path is above headroom — this is the hard digital clip guard.
    /// </summary>
    private void ApplyLossyPostOsPeakPad(Span<float> f)
    {
        // Scales the whole block down when its peak passes the ceiling; midpoints between
        // neighbouring samples also count, as a rough estimate of peaks between samples.
        if (f.IsEmpty) return;
        float worst = 0f;
        for (int i = 0; i < f.Length; i++)
        {
            var a = MathF.Abs(f[i]);
            if (a > worst) worst = a;
        }
        // inter-sample peak (midpoint) — EQ line is monotonic; tube harder
        for (int i = 0; i + 1 < f.Length; i++)
        {
            var mid = MathF.Abs(0.5f * (f[i] + f[i + 1]));
            if (mid > worst) worst = mid;
        }
        // Example: a worst peak of 1.1 gives k ≈ 0.792 and the block is scaled; a peak of 1.5
        // would give 0.581, which is raised to the fixed floor so one spike cannot pull the block
        // down too far.
        var ceil = 0.8709636f; // −1.2 dBTP
        if (worst <= ceil || worst < 1e-8f) return;
        var k = ceil / worst;
        if (k < 0.70794576f) k = 0.70794576f;
        // Scale factors within 0.0005 of unity skip the multiply.
        if (k >= 0.9995f) return;
        for (int i = 0; i < f.Length; i++) f[i] *= k;
    }

    private void RefreshPathModeLabel()
    {
        // The label follows a fixed precedence: pure DSD/DoP/PCM first, then DSD with volume,
        // float-through with or without DSP, ReplayGain only, EQ purity, valve, resampler only,
        // then DSP or volume.
        if (_streamKind == AudioStreamKind.DsdNative && IsPureDirect) { _pathModeLabel = "PURE DSD"; return; }
        if (_streamKind == AudioStreamKind.Dop && IsPureDirect) { _pathModeLabel = "PURE DoP"; return; }
        if (IsPureDirect) { _pathModeLabel = "PURE DIRECT"; return; }
        if (_streamKind is AudioStreamKind.DsdNative or AudioStreamKind.Dop) { _pathModeLabel = "DSD · VOL"; return; }
        if (_floatThrough && !IsDspActive)
        {
            if (_lossySource)
            {
                // Lossy float labels show whether the exit dithers down to 24 or 16 bits or stays
                // float on a float device.
                var ob = ResolveDspOutputBits();
                _pathModeLabel = ob >= 24
                    ? (_output?.DeviceIsFloat != true ? "DIRECT · LOSSY f32→24 TPDF" : "DIRECT · LOSSY f32")
                    : (_output?.DeviceIsFloat != true ? "DIRECT · LOSSY f32→16 TPDF" : "DIRECT · LOSSY f32");
                return;
            }
            _pathModeLabel = "DIRECT · FLOAT→TPDF";
            return;
        }
        if (_floatThrough && IsDspActive)
        {
            if (_lossySource)
            {
                var ob = ResolveDspOutputBits();
                var f = ob >= 24
                    ? (_output?.DeviceIsFloat != true ? "f32→24" : "f32")
                    : (_output?.DeviceIsFloat != true ? "f32→16" : "f32");
                _pathModeLabel = IsUpsampleActive ? $"DSP · LOSSY {f} · OS" : $"DSP · LOSSY {f}";
                return;
            }
            _pathModeLabel = "DSP · FLOAT-THROUGH";
            return;
        }
        if (_replayGainMode != ReplayGainMode.Off && !IsDspActive) { _pathModeLabel = "DIRECT · RG"; return; }
        if (IsEqPurityActive)
        {
            _pathModeLabel = _eqLinearPhase ? "DIRECT · EQ PURE·LIN" : "DIRECT · EQ PURE";
            return;
        }
        if (IsValveInjectOnly) { _pathModeLabel = _proEngineMode ? "DIRECT · VALVE · PRO" : "DIRECT · VALVE"; return; }
        if (IsUpsampleActive && !IsTubeActive && !IsEqActive && !IsFxActive)
        {
            _pathModeLabel = "DIRECT · SRC";
            return;
        }
        if (IsDspActive) _pathModeLabel = _proEngineMode ? "DIRECT · DSP · PRO" : "DIRECT · DSP";
        else _pathModeLabel = "DIRECT · VOL";
    }

    private bool TryApplyHiFiUpsample(ref byte[] pcm, ref int sampleRate, int channels, ref int bits, ref string engineLabel)
    {
        var pol = _dacHelpersEnabled ? DacPlaybackHints.Get(_deviceId) : null;
        var target = Upsample.HiFiUpsampleEngine.ResolveTargetRate(sampleRate, _upsampleTarget, _upsampleDeviceMaxHz, pol);
        if (target <= sampleRate)
        {
            _upsampleReport = $"SRC bypass ({sampleRate} Hz ≥ target/device)";
            return false;
        }

        var frames = pcm.Length / (channels * Math.Max(1, (bits + 7) / 8));
        if (bits == PcmFormat.BitsS24) frames = pcm.Length / (channels * 3);
        else if (bits == PcmFormat.BitsS32) frames = pcm.Length / (channels * 4);
        else frames = pcm.Length / (channels * 2);

        var outputBudget = JalsafenPcmDecoder.MaxPcmBytes;
        var est = Upsample.HiFiUpsampleEngine.EstimateOutputBytes(frames, channels, sampleRate, target, 3);
        if (est > outputBudget)
        {
            _upsampleReport = $"SRC refused: ~{est / (1 << 20)} MiB @ {target} Hz exceeds safety budget ({outputBudget / (1 << 20)} MiB) — use a shorter track or lower SRC target";
            return false;
        }

        var input = new float[frames * channels];
        IntegerPcmToFloat(pcm, bits, input);
        ProcessSafetyGuard.CheckNow("src-before");
        var res = Upsample.HiFiUpsampleEngine.Process(input, channels, sampleRate, target, _upsampleQuality, _upsamplePhase);
        ProcessSafetyGuard.CheckNow("src-after");
        if (!res.DidUpsample)
        {
            _upsampleReport = res.Report;
            return false;
        }

        var outF = res.Interleaved;
        if (_proEngineMode)
            ProAudioPipeline.ApplyCleanPeakPad(outF, 0.70794576f);
        var packed = new byte[outF.Length * 3];
        var dither = new TpdfDither(PcmFormat.BitsS24, channels, res.SampleRate, noiseShape16: false, noiseShape24: false, adaptive: true);
        dither.FloatToPcm(outF, packed, !_proEngineMode);
        pcm = packed;
        sampleRate = res.SampleRate;
        bits = PcmFormat.BitsS24;
        engineLabel = engineLabel + " · " + res.Report;
        _upsampleReport = res.Report;
        return true;
    }

    private static void IntegerPcmToFloat(ReadOnlySpan<byte> pcm, int bits, Span<float> f)
    {
        var count = f.Length;
        if (bits == PcmFormat.BitsS16)
        {
            var s16 = MemoryMarshal.Cast<byte, short>(pcm);
            for (var i = 0; i < count && i < s16.Length; i++) f[i] = s16[i] / 32768f;
        }
        else if (bits == PcmFormat.BitsS24)
        {
            for (var i = 0; i < count; i++)
            {
                var off = i * 3;
                if (off + 2 >= pcm.Length) { f[i] = 0f; continue; }
                var v = pcm[off] | (pcm[off + 1] << 8) | (pcm[off + 2] << 16);
                if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                f[i] = v / 8388608f;
            }
        }
        else if (bits == PcmFormat.BitsS32)
        {
            var s32 = MemoryMarshal.Cast<byte, int>(pcm);
            for (var i = 0; i < count && i < s32.Length; i++) f[i] = s32[i] / 2147483648f;
        }
    }

    private void OpenOutputWithFallback(DirectAudioFormat fmt, string engineLabel)
    {
        if (_output is null) throw new InvalidOperationException("No output factory result.");
        // A blank device id means "default" below.
        var primary = string.IsNullOrWhiteSpace(_deviceId) ? null : _deviceId.Trim();
        var candidates = new List<(string DeviceId, bool Plug, string Kind)>();

        // Default, blank and display-audio ids all take the shared default route rather than an
        // exclusive open.
        var wantsDefault = string.Equals(primary, "default", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(primary)
            || (primary is not null && IsLikelyDisplayAudio(primary));

        // Hi-Res Direct with a real device builds a list of exclusive candidates; any other setup
        // uses the compatibility list further down.
        if (HiResDirect && !wantsDefault)
        {
            var isDisplay = primary is not null && IsLikelyDisplayAudio(primary);
            if (primary is not null && isDisplay)
            {
                // Display adapters (HDMI/DP): exclusive hw:N often does not reserve the ALSA card.
                candidates.Add(("default", Plug: true, "default"));
                // Display endpoints under Hi-Res Direct try the default mixer first, then the same
                // id through the plug layer.
                candidates.Add((primary, Plug: true, "hdmi-compat"));
            }
            else
            {
                // An hw: id, or any explicit id that is not plug, default, pulse or pipewire, is
                // tried first as an exclusive open.
                if (primary is not null && primary.StartsWith("hw:", StringComparison.OrdinalIgnoreCase))
                    candidates.Add((primary, Plug: false, "direct"));
                else if (primary is not null
                         && !primary.StartsWith("plug", StringComparison.OrdinalIgnoreCase)
                         && !primary.Equals("default", StringComparison.OrdinalIgnoreCase)
                         && !primary.StartsWith("pulse", StringComparison.OrdinalIgnoreCase)
                         && !primary.StartsWith("pipewire", StringComparison.OrdinalIgnoreCase))
                    candidates.Add((primary, Plug: false, "direct"));

                // Then every other listed hw: device that is not display audio, by id or name, is
                // added as a further exclusive candidate without duplicates.
                foreach (var info in _listDevices())
                {
                    if (info.Id is null) continue;
                    if (!info.Id.StartsWith("hw:", StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsLikelyDisplayAudio(info.Id)) continue;
                    if (IsLikelyDisplayAudio(info.Name)) continue;
                    if (candidates.Any(c => string.Equals(c.DeviceId, info.Id, StringComparison.Ordinal))) continue;
                    candidates.Add((info.Id!, Plug: false, "direct"));
                }

                // The shared default is added last only when exclusive fail-closed is off.
                if (!_exclusiveFailClosed && !candidates.Any(c => string.Equals(c.DeviceId, "default", StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(("default", Plug: true, "default"));
            }

            // With no candidates at all the open fails here instead of silently falling back.
            if (candidates.Count == 0)
                throw new InvalidOperationException("No audio output could be opened. Turn Hi-Res Direct off for Bluetooth/PipeWire.");
        }
        else
        {
            // The compatibility route uses an explicit device only when it is not default, pulse
            // or pipewire.
            var useExplicit = primary is not null
                && !string.Equals(primary, "default", StringComparison.OrdinalIgnoreCase)
                && !primary.StartsWith("pulse", StringComparison.OrdinalIgnoreCase)
                && !primary.StartsWith("pipewire", StringComparison.OrdinalIgnoreCase);

            if (useExplicit && !wantsDefault)
            {
                // A non-display hw: device is tried exclusive first, then through the plug layer;
                // other explicit ids go through the plug layer only; default is the last resort.
                if (primary!.StartsWith("hw:", StringComparison.OrdinalIgnoreCase) && !IsLikelyDisplayAudio(primary))
                {
                    candidates.Add((primary!, Plug: false, "direct"));
                    candidates.Add((primary!, Plug: true, "compat"));
                }
                else
                    candidates.Add((primary!, Plug: true, "compat"));
                candidates.Add(("default", Plug: true, "default"));
            }
            else
            {
                // Default-first route: the shared default, then the explicit device through the
                // plug layer if there is one.
                candidates.Add(("default", Plug: true, "default"));
                if (useExplicit)
                    candidates.Add((primary!, Plug: true, "compat"));
            }
        }

        // Candidates are tried in order and the first that opens wins; each failure is kept so the
        // last one can be reported.
        Exception? last = null;
        foreach (var (deviceId, plug, kind) in candidates)
        {
            try
            {
                // The same output object is reused between attempts, so it is closed before every
                // try.
                try { _output!.Close(); } catch { }
                _output.Open(fmt, deviceId, plug);
                _deviceLabel = _output.DeviceLabel;
                _pathVerifier = _output.PathVerifier;
                // The device id that actually opened replaces the requested one, and the helper
                // policy is reapplied for it.
                _deviceId = deviceId;
                ApplyDacHelpers();
                // The engine label records whether the open went through the plug layer, holds an
                // exclusive lock, or is a direct hardware open without one.
                var lock_ = plug ? "compat" : (_output.IsExclusiveDirect ? "DAC LOCKED" : "PURE HW");
                var dacSuffix = _dacHelpersEnabled && !string.IsNullOrEmpty(_dacHelperLabel) ? " · DAC-aware" : "";
                _engineLabel = $"{engineLabel} · {_deviceLabel} · {lock_}{dacSuffix}";
                return;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }
        // With fail-closed and Hi-Res Direct on a real device, the error says the exclusive open
        // failed instead of passing on the bare device error.
        if (_exclusiveFailClosed && HiResDirect && !wantsDefault && last is not null)
            throw new InvalidOperationException(
                $"Exclusive Integrity Lock: USB DAC exclusive open failed — {last.Message} " +
                "(turn Direct off, pick another device, or disable EIL for system fallback).");
        throw last ?? new InvalidOperationException("No audio output device could be opened.");
    }

    /// <summary>
    /// Lane-aware RT SRC quality. Locked device lane decides Hi-Res vs heavy-colour:
    /// 96k+ with Tube/EQ/FX always FAST (SINC on synced ALSA ring starves).
    /// Clean Hi-Res stays Balanced by default unless user explicitly chose Transparent+CriticalListening.
    /// </summary>
    private Upsample.UpsampleQuality ResolveRtSrcQuality(int targetHz = 0)
    {
        // Track SRC for lossy sauce is a CPU/starve trap — FAST ring only.
        if (_lossySource) return Upsample.UpsampleQuality.Fast;
        // The rate checked is the given target, or the current device rate when none is given.
        var hz = targetHz > 0 ? targetHz : (_sampleRate > 0 ? _sampleRate : 0);
        // Heavy paths at 96 kHz and up always get Fast; below that a Transparent request is
        // lowered to Balanced and other choices pass through.
        var heavy = IsTubeActive || IsEqActive || IsFxActive || IsEqPurityActive || HasHeavyRealtimeColour;
        if (heavy)
        {
            // ≥96 kHz lane: SINC + colour on ALSA ring → empty ring / "fast forward"
            if (hz >= 96_000) return Upsample.UpsampleQuality.Fast;
            if (_upsampleQuality != Upsample.UpsampleQuality.Transparent) return _upsampleQuality;
            return Upsample.UpsampleQuality.Balanced;
        }
        // Clean colour-less lane
        if (hz >= 176_400) return _upsampleQuality; // FAST (default) or explicit Transparent via SRC Pro
        // Clean paths from 176.4 kHz up keep the user's choice; from 96 kHz a Transparent request
        // needs critical listening, otherwise it becomes Balanced.
        if (hz >= 96_000)
        {
            if (_upsampleQuality != Upsample.UpsampleQuality.Transparent) return _upsampleQuality;
            // Transparent/SINC without critical listening → BALANCED
            return _srcCriticalListening ? Upsample.UpsampleQuality.Transparent : Upsample.UpsampleQuality.Balanced;
        }
        return _upsampleQuality;
    }

    /// <summary>
    /// Adaptive minimum/linear phase for RT SRC lanes. User Linear never forced-minimum;
    /// Minimum is phase+lower-depth but NOT a weak low-BW filter (that was the cracking culprit).
    /// </summary>
    private Upsample.UpsamplePhase ResolveRtSrcPhase()
    {
        // The temporal engine picks the phase, told whether the user chose Minimum.
        return _tce.ResolvePhase(_upsamplePhase,
            _upsamplePhase == Upsample.UpsamplePhase.Minimum);
    }

    /// <summary>Heavy path = Tube/EQ/FX/Mid-side or lossy sauce — cannot SINC@192 on RT without synced ring collapse.</summary>
    private bool HasHeavyRealtimeColour =>
        IsTubeActive || IsEqActive || IsFxActive || IsEqPurityActive
        || (AllowLossySauce && (_lossyMaster.Enabled || _lossyMaster.IsActive)) || _midSideEq.IsActive;

    /// <summary>
    /// NOS ordering only (source≤96k, user chose net SRC). ≥192 lane: keep colour on source (tube story),
    /// then net SRC — HQPlayer style; never SRC-first at 192.
    /// </summary>
    private bool UseColourBeforeSrc =>
        _streamSrc.IsActive
        && (_lossySource || (_sampleRate >= 88_200 && HasHeavyRealtimeColour));

    /// <summary>
    /// Colour runs at the source rate when it comes before the resampler, otherwise at the device
    /// rate, with 44100 as the last fallback.
    /// </summary>
    private int ColourProcessRate =>
        UseColourBeforeSrc && _sourceSampleRate > 0 ? _sourceSampleRate : (_sampleRate > 0 ? _sampleRate : 44100);

    private void ConfigureColourStages(int rate)
    {
        // Reconfigures every colour stage and the volume ramp for one rate; a rate of zero or less
        // becomes 44100.
        if (rate <= 0) rate = 44100;
        Equalizer.Configure(rate, _channels);
        _linearPhaseEq.Configure(rate, _channels);
        Fx.Configure(rate, _channels, BluetoothSafeMode);
        Tube.Configure(rate, _channels);
        _volumeRamp.Configure(rate);
    }

    /// <summary>
    /// If DAC reused at a different ALSA rate, LINEAR→FAST trap, or lossy SINC at ≥192 collapse — tear down & reopen SRC.
    /// </summary>
    private void SyncEngineRateToDevice()
    {
        // Re-reads the rate the device actually accepted and rebuilds the resampler and colour
        // stages to match it; DSD and closed outputs are left alone.
        if (_output is not { IsOpen: true } || IsDsdStream) return;
        // ALWAYS use fmt.SampleRate the device agreed to (may differ from the rate HqReport promised).
        var actual = _output.SampleRate;
        // A device that reports no rate leaves the engine as it is.
        if (actual <= 0) return;
        var srcIn = _sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate;
        // While resampling, the stored source rate is the input rate, because _sampleRate may
        // already hold the device rate.
        if (_streamSrc.IsActive || _srcActive) { if (_sourceSampleRate > 0) srcIn = _sourceSampleRate; }

        // Rebuilds only when the device rate differs from the engine rate, or the running
        // resampler's output or input rate no longer matches.
        if (actual != _sampleRate
            || (_streamSrc.IsActive && _streamSrc.OutputRate != actual)
            || (_streamSrc.IsActive && _streamSrc.InputRate != srcIn && srcIn != actual))
        {
            // Device faster than the source: resample up to it. Example: a 44100 Hz file on a
            // device that accepted 48000 Hz is resampled 44100 → 48000.
            if (actual > srcIn)
            {
                var q = ResolveRtSrcQuality(actual);
                var phase = ResolveRtSrcPhase();
                _streamSrc.Configure(_channels, srcIn, actual, q, phase);
                _srcActive = _streamSrc.IsActive;
                _sourceSampleRate = srcIn;
                _sampleRate = actual;
                _upsampleReport = _streamSrc.Report + " · device-locked"
                    + (q == Upsample.UpsampleQuality.Fast && actual >= 176_400 ? " · FAST@hi" : "");
            }
            else if (actual == srcIn || Math.Abs(actual - srcIn) < 2)
            {
                // Equal rates, or within 1 Hz: the resampler is set to pass-through and marked
                // inactive.
                _streamSrc.Configure(_channels, srcIn, srcIn, Upsample.UpsampleQuality.Balanced, Upsample.UpsamplePhase.Linear);
                _srcActive = false;
                _sourceSampleRate = srcIn;
                _sampleRate = actual;
                _upsampleReport = $"SRC off (device {actual} Hz)";
            }
            else
            {
                // Device slower than the source: there is no real-time downsampling, so the
                // resampler is set to pass-through and the report records the mismatch.
                _streamSrc.Configure(_channels, srcIn, srcIn, Upsample.UpsampleQuality.Balanced, Upsample.UpsamplePhase.Linear);
                _srcActive = false;
                _sourceSampleRate = srcIn;
                _sampleRate = actual;
                _upsampleReport = $"rate mismatch file {srcIn} → device {actual} (no RT downsample)";
            }
        }
        // Colour stages are reconfigured and the resampler flushed every time, even when no rate
        // changed.
        ConfigureColourStages(ColourProcessRate);
        if (_streamSrc.IsActive) _streamSrc.Reset();
        RefreshPathModeLabel();
        if (!string.IsNullOrEmpty(_upsampleReport))
        {
            // Replaces any earlier resampler part of the engine label with the new report, cutting
            // at the first " · SRC " or "SRC RT", so repeated syncs do not pile up reports.
            var baseLab = _engineLabel;
            var si = baseLab.IndexOf(" · SRC ", StringComparison.Ordinal);
            if (si < 0) si = baseLab.IndexOf("SRC RT", StringComparison.Ordinal);
            if (si > 0) baseLab = baseLab[..si].TrimEnd(' ', '·');
            if (!baseLab.Contains(_upsampleReport, StringComparison.Ordinal))
                _engineLabel = baseLab + " · " + _upsampleReport;
            else
                _engineLabel = baseLab;
        }
    }

    /// <summary>After Direct open, force SRC to real ALSA rate (PipeWire may differ from parser).</summary>
    private void EnsureSrcMatchesDeviceClock()
    {
        // Second check after open: makes sure a running resampler's input and output rates match
        // the source and the device, or turns it off.
        if (_output is not { IsOpen: true } || IsDsdStream) return;
        var actual = _output.SampleRate;
        if (actual <= 0) return;
        var srcIn = _sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate;
        if (_streamSrc.IsActive)
        {
            if (_streamSrc.OutputRate != actual || _streamSrc.InputRate != srcIn)
            {
                // Only an upward change keeps the resampler; otherwise it is forced to
                // pass-through.
                if (actual > srcIn)
                {
                    var q = ResolveRtSrcQuality(actual);
                    _streamSrc.Configure(_channels, srcIn, actual, q, ResolveRtSrcPhase());
                    _srcActive = _streamSrc.IsActive;
                    _sampleRate = actual;
                    _sourceSampleRate = srcIn;
                    _upsampleReport = _streamSrc.Report + " · re-locked"
                        + (q == Upsample.UpsampleQuality.Fast && actual >= 176_400 ? " · FAST@hi" : "");
                }
                else
                {
                    _streamSrc.Configure(_channels, srcIn, srcIn, Upsample.UpsampleQuality.Balanced, Upsample.UpsamplePhase.Linear);
                    _srcActive = false;
                    _sampleRate = actual;
                    _sourceSampleRate = srcIn;
                    _upsampleReport = $"SRC forced off (device {actual} Hz)";
                }
                ConfigureColourStages(ColourProcessRate);
                return;
            }
        }
        else
        {
            // Without a resampler, the engine simply adopts the device rate and reconfigures
            // colour at it.
            if (_sampleRate != actual)
            {
                _sampleRate = actual;
                ConfigureColourStages(_sampleRate);
            }
            // A missing source rate is filled with the device rate so timeline maths always has a
            // rate.
            if (_sourceSampleRate <= 0) _sourceSampleRate = actual;
        }
    }

    /// <summary>
    /// Invalidate any in-flight Open BEFORE touching output state.
    /// Prevents old background mutations between here and BeginInvoke's Open().
    /// </summary>
    public void BeginTrackChange()
    {
        // Bumping the serial first makes any Open still waiting on _openLock, or decoding in
        // OpenCore, give up before it commits.
        Interlocked.Increment(ref _openSerial); // supersede any Open currently waiting on _openLock
        Stop();
        // Drops the loaded track and clears the stages that hold audio, so nothing from the old
        // track plays after a new one opens.
        lock (_gate)
        {
            _pcm = null;
            _totalFrames = 0;
            _sourceTotalFrames = 0;
            _framePos = 0;
            try { _streamSrc.Reset(); } catch { }
            try { _exitPeakPad.Reset(); } catch { }
            try { _levelGuardian.Reset(); } catch { }
        }
        OutputLevelL = OutputLevelR = 0f;
        // Prior track's Open worker may hold a large PCM/SRC buffer on the SOO heap until its
        // local refs die. Force a higher-gen sweep now — otherwise the just-selected song
        // competes with zombie bits (broken/blank open or sudden app RSS exit).
        try
        {
            // A full blocking, compacting collection when the host prefers aggressive release;
            // otherwise a non-blocking generation-1 collection.
            if (HostMemoryBudget.PreferAggressiveRelease)
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            else
                GC.Collect(1, GCCollectionMode.Optimized, blocking: false, compacting: false);
        }
        catch { }
    }

    public void Open(string path)
    {
        // The serial is taken before waiting for the lock, so the later of two quick calls wins
        // and the earlier one returns as soon as it gets the lock.
        var mySerial = Interlocked.Increment(ref _openSerial);
        lock (_openLock)
        {
            // 快速连点: if a newer Open already claimed the serial while we waited for _openLock,
            // abort here to prevent last-write-wins playing a stale track.
            if (mySerial != Volatile.Read(ref _openSerial)) return;
            // Stops the pump and any live feed, then clears the old track under _gate before
            // decoding, so the pump cannot read a half-replaced buffer.
            StopPump();
            StopLiveStreamInternal();
            _lastOpenError = "";
            lock (_gate)
            {
                _pcm = null;
                _totalFrames = 0;
                _sourceTotalFrames = 0;
                _framePos = 0;
            }
            try
            {
                if (HostMemoryBudget.PreferAggressiveRelease)
                    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                else
                    GC.Collect(1, GCCollectionMode.Optimized, blocking: false, compacting: false);
            }
            catch { }

            // An invalid path becomes empty and the open is refused with Failed, before any decode
            // work starts.
            path = Core.Security.PathSecurity.TryValidateMediaFile(path) ?? "";
            if (path.Length == 0)
            {
                _lastOpenError = "Open rejected: invalid or unsafe media path.";
                Failed?.Invoke(_lastOpenError);
                return;
            }
            ProcessSafetyGuard.CheckNow("engine-open");
            // Refuses to decode under high memory pressure, passing on the guard's own reason.
            if (JalsafenHostGuard.IsMemoryPressureHigh())
            {
                _lastOpenError = JalsafenHostGuard.LastRefuseReason;
                Failed?.Invoke(_lastOpenError);
                return;
            }
            try
            {
                // Exceptions from the decode and output setup are turned into Failed events here,
                // so callers of Open never see them thrown.
                OpenCore(path, mySerial);
            }
            catch (OutOfMemoryException)
            {
                // Release this Open's own PCM/SRC refs so the surface and next track stay usable.
                if (mySerial == Volatile.Read(ref _openSerial)) _pcm = null;
                // _pcm is cleared only if this open is still the current one, so a newer open's
                // data is never dropped.
                _lastOpenError = "Open aborted: out of memory (host protected). Try a shorter track or AMP OFF.";
                ProcessSafetyGuard.CheckNow("engine-oom");
                Failed?.Invoke(_lastOpenError);
            }
            catch (Exception ex)
            {
                if (mySerial == Volatile.Read(ref _openSerial)) _pcm = null;
                _lastOpenError = "Open failed (protected): " + ex.Message;
                ProcessSafetyGuard.CheckNow("engine-open-fail");
                Failed?.Invoke(_lastOpenError);
            }
        }
    }

    /// <summary>
    /// Body of <see cref="Open"/>. Bails out between expensive steps if a newer Open has
    /// claimed the serial — this is what makes rapid song-switching instant (the old
    /// last-write-wins race decoded + set up the album's FINAL track instead).
    /// </summary>
    private void OpenCore(string path, int openSerial = 0)
    {
        // Decodes the file, may fold and resample it, then commits every format field and opens or
        // reuses the output under _gate. StillCurrent is checked between stages so a superseded
        // open returns without touching shared state.
        bool StillCurrent() => openSerial == Volatile.Read(ref _openSerial);
        // A direct call without a serial adopts the current one.
        if (openSerial == 0) openSerial = Volatile.Read(ref _openSerial);

        byte[] pcm = Array.Empty<byte>();
        var sampleRate = 0;
        var channels = 0;
        var bits = 0;
        var isFloat = false;
        var engine = "";
        var kind = AudioStreamKind.Pcm;
        var dsdBitRate = 0;
        // −1 means the frame count comes from the byte length; native DSD supplies its own count.
        long totalFramesOverride = -1; // -1 = use pcm.Length/frameBytes (PCM); else native DSD frame count

        if (DsdNativeDecoder.IsDsdPath(path))
        {
            // Files too large to load fully skip native and DoP and use a PCM rate ladder.
            var fullLoad = DsdNativeDecoder.IsFullLoadSafe(path);
            var (allowNative, allowDop, pcmRate, dsdHint) = DsdProgramUtil.Resolve(_dsdProgram, _deviceId);
            if (!fullLoad) { allowNative = false; allowDop = false; pcmRate = 44100; dsdHint += " · large/SACD → PCM only"; }
            var opened = false;
            // Native DSD is tried first, then DoP, each only where the program and file size allow
            // it.
            if (allowNative) opened = TryOpenDsd(path, out pcm, out sampleRate, out channels, out bits, out engine, out kind, out dsdBitRate, out totalFramesOverride, preferDop: false);
            if (!opened && allowDop) opened = TryOpenDsd(path, out pcm, out sampleRate, out channels, out bits, out engine, out kind, out dsdBitRate, out totalFramesOverride, preferDop: true);
            if (!opened)
            {
                // DSD→PCM: makes DSD tracks always selectable on any ALSA (incl. compat plug)
                JalsafenDecodeResult? pcmDec = null;
                string? lastDsdRateErr = null;
                // Large files try a fixed list of PCM rates; others use the ladder from the DSD
                // program's preferred rate. The first rate that decodes wins.
                var rates = !fullLoad
                    ? new[] { 44100, 48000, 88200, 96000, 176400, 192000 }.Where(r => r > 0).Distinct().ToArray()
                    : DsdProgramUtil.PcmRateLadder(pcmRate);
                foreach (var hfsRate in rates)
                {
                    pcmDec = JalsafenPcmDecoder.TryDecodeDsdToPcm(path, hfsRate);
                    if (pcmDec is not null) break;
                    lastDsdRateErr = JalsafenPcmDecoder.LastError;
                }
                // If every DSD-to-PCM rate fails, the file is still tried as plain lossless or
                // float PCM.
                pcmDec ??= JalsafenPcmDecoder.TryDecodeLosslessInteger(path) ?? JalsafenPcmDecoder.TryDecodeFloat32(path);
                if (pcmDec is null)
                {
                    var dsdErr = string.IsNullOrWhiteSpace(lastDsdRateErr) ? JalsafenPcmDecoder.LastError : lastDsdRateErr;
                    _lastOpenError = fullLoad
                        ? $"DSD open failed ({dsdHint}): native/DoP and JalsafenMedia DSD→PCM both failed. {dsdErr}"
                        : $"SACD/large DSD: PCM decode failed ({dsdHint}). {dsdErr}";
                    Failed?.Invoke(_lastOpenError);
                    return;
                }
                pcm = pcmDec.Interleaved;
                sampleRate = pcmDec.SampleRate;
                channels = pcmDec.Channels;
                bits = pcmDec.BitsPerSample;
                isFloat = pcmDec.IsFloat32;
                engine = pcmDec.EngineLabel + " · " + dsdHint;
                kind = AudioStreamKind.Pcm;
                dsdBitRate = 0;
                totalFramesOverride = -1;
                // A float decode is marked 32 bits so frame size and labels follow the float
                // layout.
                if (isFloat)
                {
                    bits = 32;
                    engine += " · float-through";
                }
            }
            else
            {
                // Native or DoP data is never float.
                isFloat = false;
                engine = engine + " · " + dsdHint;
            }
            ProcessSafetyGuard.CheckNow("dsd-open");
        }
        else
        {
            // Lossless PCM path only — no force-pure gate on tube/EQ/colour FX.
            JalsafenDecodeResult? pcmDec = JalsafenPcmDecoder.TryDecodeLosslessInteger(path)
                                        ?? JalsafenPcmDecoder.TryDecodeFloat32(path);
            // A failed decode reports the decoder's last error and stops; nothing is committed.
            if (pcmDec is null)
            {
                // NEVER silently substitute 1kHz test tone when real audio fails to decode
                var decErr = JalsafenPcmDecoder.LastError;
                _lastOpenError = string.IsNullOrWhiteSpace(decErr)
                    ? $"Decode failed — unsupported format, corrupt file, or memory budget exceeded."
                    : $"Decode failed — {decErr}";
                Failed?.Invoke(_lastOpenError);
                return;
            }
            pcm = pcmDec.Interleaved;
            sampleRate = pcmDec.SampleRate;
            channels = pcmDec.Channels;
            bits = pcmDec.BitsPerSample;
            isFloat = pcmDec.IsFloat32;
            engine = pcmDec.EngineLabel;
            // Bitrate and codec are taken from the decoder here and later cleared again unless the
            // result is a float decode that qualifies for lossy polish.
            _lossyBitrateKbps = pcmDec.ApproximateBitrateKbps;
            _lossyCodecFamily = pcmDec.CodecFamily ?? "";
            // Encoder delay and padding, when present, are appended to the label as delay/padding
            // sample counts.
            if (pcmDec.EncoderDelaySamples > 0 || pcmDec.EncoderPaddingSamples > 0)
                engine += $" · encΔ{pcmDec.EncoderDelaySamples}/{pcmDec.EncoderPaddingSamples}";
            if (isFloat)
            {
                bits = 32;
                engine += " · float-through";

                // Gentle polish only (source-bounded); never in SOFTWARE path.
                if (GloriousLossyEnabled
                    && IsLossyEngineLabel(engine)
                    && JalsafenLossyGate.AllowPolish(engine, _lossyCodecFamily)
                    && pcm != null && channels > 0)
                {
                    // The polish works in place on the float view of the decoded bytes, so the
                    // buffer committed later is the polished one.
                    var polish = Core.Audio.JalsafenMedia.JalsafenGloriousLossy.Apply(
                        MemoryMarshal.Cast<byte, float>(pcm), channels, sampleRate,
                        _lossyBitrateKbps, _lossyCodecFamily, engine);
                    // The sonic identity ledger records whether polish ran; a label with no
                    // application marks the lossy cells inactive.
                    if (polish.Applied)
                    {
                        engine += " · " + polish.Label;
                        try
                        {
                            _sonicId.Set("mac", "MAC", 0, 1f - polish.MacScale, 0.15f, true);
                            _sonicId.Set("lossy-polish", "RGL glorious", 0, 1f, 0.4f, true);
                        }
                        catch { }
                    }
                    else if (!string.IsNullOrEmpty(polish.Label))
                    {
                        engine += " · " + polish.Label;
                        try
                        {
                            _sonicId.Set("lossy-polish", "lossy world", 0, 0f, 0f, false);
                            _sonicId.Set("mac", "MAC", 0, 0f, 0f, false);
                        }
                        catch { }
                    }
                }
                else
                {
                    // Float tracks that do not qualify for polish forget the bitrate and codec, so
                    // later stages treat them as lossless.
                    _lossyBitrateKbps = 0;
                    _lossyCodecFamily = "";
                    try
                    {
                        _sonicId.Set("lossy-polish", "lossy world", 0, 0f, 0f, false);
                        _sonicId.Set("mac", "MAC", 0, 0f, 0f, false);
                    }
                    catch { }
                }
            }
            else
            {
                _lossyBitrateKbps = 0;
                _lossyCodecFamily = "";
            }
        }

        // user switched song while decoding — don't commit or touch the output
        if (!StillCurrent()) return;

        // Collapse same-layout multichannel decodes before SRC/output (CA ring / ALSA write cap).
        if (kind == AudioStreamKind.Pcm && pcm is not null && channels > 2)
        {
            // Folds more than two channels to stereo and keeps the result only if it is non-empty
            // and smaller than the input; any failure keeps the original channels.
            try
            {
                if (JalsafenMultiChannelFold.TryFoldToStereo(pcm, channels, bits, isFloat,
                        out var folded, out var foldLabel)
                    && folded is { Length: > 0 } && folded.Length < pcm.Length)
                {
                    pcm = folded;
                    channels = 2;
                    engine = engine + " · " + foldLabel;
                    ProcessSafetyGuard.CheckNow("multichannel-fold");
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
                }
            }
            catch { }
        }

        if (!StillCurrent()) return;

        // Starts every open with the resampler set to pass-through at the file rate; the branches
        // below may replace that.
        _srcActive = false;
        _streamSrc.Configure(channels, sampleRate, sampleRate, Upsample.UpsampleQuality.Balanced, Upsample.UpsamplePhase.Linear);
        _sourceSampleRate = sampleRate;
        _upsampleReport = _upsampleTarget == Upsample.UpsampleTarget.Off ? "SRC off" : "";
        // Lossy means a float decode whose engine label reads as lossy.
        var lossySauce = isFloat && IsLossyEngineLabel(engine);
        if (kind == AudioStreamKind.Pcm && pcm is not null && _upsampleTarget != Upsample.UpsampleTarget.Off)
        {
            try
            {
                // Prefer detected device policy + output cap for the SRC ceiling label
                var pol = _dacHelpersEnabled ? DacPlaybackHints.Get(_deviceId) : null;
                // Lossy sauce: ceiling 96k (2× 48k family) — else 48k→192k RT source is 4× and starve-prone.
                var tgtCap = _upsampleDeviceMaxHz;
                // Lossy sources are capped at 96 kHz at every step here.
                if (lossySauce) tgtCap = Math.Min(tgtCap, 96_000);
                var target = Upsample.HiFiUpsampleEngine.ResolveTargetRate(sampleRate, _upsampleTarget, tgtCap, pol);
                // Example: a 44100 Hz lossy file with target DeviceMax resolved to 96000 becomes
                // 88200, because twice the source is above the source and within 96000.
                if (lossySauce && target > 96_000) target = 96_000;
                // Ceiling 2× pure policy without opt-in for any ladder target (off-band like 96k from 48k).
                // Tube/EQ colour keeps RT SRC convincing (Balanced 96k); no PCM pre-render.
                if (lossySauce && _upsampleTarget == Upsample.UpsampleTarget.DeviceMax
                    && target > sampleRate * 2 && sampleRate * 2 <= 96_000)
                    target = sampleRate * 2;
                // A non-lossy file with heavy colour and DeviceMax aiming at 176.4 kHz or more is
                // held to twice its rate when that is 96 kHz or less, so 48000 becomes 96000.
                if (!lossySauce && HasHeavyRealtimeColour && _upsampleTarget == Upsample.UpsampleTarget.DeviceMax
                    && target >= 176_400 && sampleRate * 2 <= 96_000 && sampleRate * 2 > sampleRate)
                    target = sampleRate * 2;
                var hqUser = _upsampleTarget == Upsample.UpsampleTarget.DeviceMax
                             || _srcProgram is Upsample.SrcProgram.RefLin or Upsample.SrcProgram.AnalogueMin;
                // Files already at 176.4 kHz or more skip resampling when the user chose DeviceMax
                // or a reference program.
                if (!lossySauce && sampleRate >= 176_400 && hqUser)
                {
                    target = sampleRate; // HQPlayer: true 44.1k→88.2k, never →192k anywhere
                    _upsampleReport = $"SRC skip · native {sampleRate / 1000.0:0.###} kHz (already hi-res)";
                }
                else if (!lossySauce && target > sampleRate && target < (int)(sampleRate * 1.15))
                {
                    // Trivial 2% high-speed jumps stay off — only real colour SRC philosophy.
                    var ceil = target;
                    target = sampleRate;
                    _upsampleReport = $"SRC skip · {sampleRate / 1000.0:0.###}→{ceil / 1000.0:0.###} kHz trivial";
                }
                else if (!lossySauce && HasHeavyRealtimeColour && _upsampleTarget == Upsample.UpsampleTarget.DeviceMax && target > 96_000)
                {
                    // Never chase 192 with colour AND no explicit opt-in (e.g. 48k→192).
                    var cap96 = sampleRate * 2 <= 96_000 && sampleRate * 2 > sampleRate ? sampleRate * 2 : Math.Max(sampleRate, 96_000);
                    // Heavy colour with DeviceMax above 96 kHz is held to twice the source, or
                    // 96000 when doubling is not possible, never above the device maximum.
                    if (cap96 < target)
                        target = Math.Min(cap96, _upsampleDeviceMaxHz);
                }
                if (target > sampleRate)
                {
                    // PRE-RENDER for clean integer PCM under critical listening; lossy sauce and colour stay RT SRC (saved RAM).
                    var preRender = false;
                    // A clean integer file under critical listening, with no heavy colour and
                    // under 400 MiB of data, is resampled once in full before playback instead of
                    // in real time.
                    if (_srcCriticalListening && !lossySauce && !isFloat && kind == AudioStreamKind.Pcm
                        && !HasHeavyRealtimeColour && pcm != null && pcm.Length > 0 && pcm.Length < 400 * 1024 * 1024)
                    {
                        try
                        {
                            // The whole track is converted to float at once, so this step briefly
                            // holds both copies in memory.
                            var bytesPerSample = Math.Max(2, (bits + 7) / 8);
                            var f32 = new float[pcm.Length / bytesPerSample];
                            IntegerPcmToFloat(pcm, bits, f32);
                            // Pre-rendering uses Fast only if the user chose Fast, otherwise
                            // Balanced.
                            var rq = _upsampleQuality == Upsample.UpsampleQuality.Fast
                                ? Upsample.UpsampleQuality.Fast : Upsample.UpsampleQuality.Balanced;
                            var ph = ResolveRtSrcPhase();
                            var rend = Upsample.HiFiUpsampleEngine.Process(f32, channels, sampleRate, target, rq, ph);
                            // On success the data becomes packed 24-bit at the new rate and the
                            // resampler returns to pass-through at that rate; a failure or no-op
                            // falls through to the real-time path.
                            if (rend.DidUpsample && rend.Interleaved.Length > 0)
                            {
                                // 24-bit device path remains pure DIRECT (24≥16 preservation) — unlike 16-bit exclusive.
                                pcm = FloatToPacked24(rend.Interleaved);
                                sampleRate = rend.SampleRate;
                                bits = PcmFormat.BitsS24;
                                isFloat = false;
                                _srcActive = false;
                                _streamSrc.Configure(channels, sampleRate, sampleRate, Upsample.UpsampleQuality.Balanced, Upsample.UpsamplePhase.Linear);
                                _sourceSampleRate = sampleRate;
                                _upsampleReport = rend.Report + " · PRE-RENDER pure";
                                engine = engine + " · " + _upsampleReport;
                                preRender = true;
                            }
                        }
                        catch { /* pre-render failed — RT SRC below */ }
                    }
                    if (!preRender)
                    {
                        // Real-time resampling picks quality and phase for the target lane; if the
                        // resampler refuses to run, the file plays at its own rate.
                        var reqQ = ResolveRtSrcQuality(target);
                        var phase = ResolveRtSrcPhase();
                        _streamSrc.Configure(channels, sampleRate, target, reqQ, phase);
                        // HqSoxPort has no fast RT kernel — RT SRC ineligible (manual render still works).
                        if (!_streamSrc.IsActive)
                        {
                            _upsampleReport = $"SRC bypass ({sampleRate}→{target} inactive)";
                        }
                        else
                        {
                            // The source rate is kept for the timeline while the engine rate
                            // becomes the target.
                            _sourceSampleRate = sampleRate;
                            sampleRate = target;
                            _srcActive = true;
                            // Lossy shortcut: universal RT to 96k only.
                            var suf = lossySauce
                                ? " · lossy RT (colour→SRC·FAST·≤96k)"
                                : target >= 88_200 && HasHeavyRealtimeColour ? " · RT colour→SRC" : "";
                            // 176.4+ colourless: BALANCED; SINC only reachable as Transparent w/ CriticalListening
                            if (reqQ == Upsample.UpsampleQuality.Fast && !lossySauce && target >= 176_400)
                                suf += " · FAST@hi";
                            _upsampleReport = _streamSrc.Report + suf;
                            engine = engine + " · " + _upsampleReport;
                        }
                    }
                }
                else
                {
                    _upsampleReport = $"SRC bypass ({sampleRate} Hz ≥ target/device)";
                }
            }
            catch (Exception ex)
            {
                // Any resampler error falls back to pass-through at the source rate and records
                // the message in the report.
                _upsampleReport = "SRC failed: " + ex.Message;
                _streamSrc.Configure(channels, _sourceSampleRate, _sourceSampleRate, Upsample.UpsampleQuality.Balanced, Upsample.UpsamplePhase.Linear);
                sampleRate = _sourceSampleRate;
                _srcActive = false;
            }
        }

        // BT Hi-Fi: never 384k to codec — reuse SRC infra (net 44.1/48 @ ~3 dB).
        if (BluetoothSafeMode && kind == AudioStreamKind.Pcm && pcm is not null && channels > 0)
        {
            // Bluetooth mode converges every PCM track on a codec rate, replacing any upsample
            // chosen above.
            try
            {
                // Starts from the real source rate when a resampler is already active, so
                // Bluetooth resamples from the file, not from the earlier target.
                var inRate = _srcActive && _sourceSampleRate > 0 ? _sourceSampleRate : sampleRate;
                var codec = PreferBluetoothCodecRate(inRate);
                // Example: a 96000 Hz file is resampled to 48000 and an 88200 Hz file to 44100.
                if (inRate > 0 && codec > 0 && inRate != codec)
                {
                    // Converge to codec rate (44.1 or 48) — SRC may already be 176.4/88.2/352.8; land on codec.
                    var btQ = Upsample.UpsampleQuality.Balanced;
                    var btPh = ResolveRtSrcPhase();
                    _streamSrc.Configure(channels, inRate, codec, btQ, btPh);
                    if (_streamSrc.IsActive)
                    {
                        _sourceSampleRate = inRate;
                        sampleRate = codec;
                        _srcActive = true;
                        _upsampleReport = $"BT HQ · {_streamSrc.Report} · codec {codec / 1000.0:0.###} kHz";
                        engine = engine + " · BT HQ SRC→" + (codec / 1000) + "k";
                    }
                }
                else if (inRate == codec || sampleRate == codec)
                {
                    // A track already at the codec rate only gains the label and, when no report
                    // was set, a native-rate report.
                    if (!engine.Contains("BT HQ", StringComparison.Ordinal))
                        engine += " · BT HQ";
                    if (string.IsNullOrEmpty(_upsampleReport) || _upsampleReport.StartsWith("SRC off", StringComparison.Ordinal))
                        _upsampleReport = $"BT HQ · native {sampleRate / 1000.0:0.###} kHz (no extra SRC)";
                }
            }
            catch (Exception ex) { _upsampleReport = "BT HQ SRC failed: " + ex.Message; }
        }

        // Everything from here on changes shared state, so it runs under _gate and checks the
        // serial once more.
        lock (_gate)
        {
            if (!StillCurrent()) return;
            // Advertise lossy source early so tube/EQ build the full world.
            CurrentPath = path;
            // _pcm is always the source-rate data; a real-time resampler converts it block by
            // block in the pump.
            _pcm = pcm;
            _sampleRate = sampleRate;
            _channels = channels;
            _bits = bits;
            _isFloat = isFloat;
            _floatThrough = isFloat;
            // Lossy state is decided here and armed or cleared before the colour stages are
            // configured for the new track.
            _lossySource = isFloat && IsLossyEngineLabel(engine);
            if (_lossySource)
                ArmLossySauceState();
            else
                ClearLossySauceState();
            _streamKind = kind;
            _dsdBitRate = dsdBitRate;
            // Bytes per frame by stream kind: native DSD by bit width, DoP always 3 per channel,
            // float 4 per channel, integer PCM rounded up to whole bytes. Stereo float gives 8,
            // stereo 24-bit gives 6.
            _frameBytes = kind switch
            {
                AudioStreamKind.DsdNative when bits == 32 => channels * 4,
                AudioStreamKind.DsdNative when bits == 16 => channels * 2,
                AudioStreamKind.DsdNative when bits == 8 => channels,
                AudioStreamKind.Dop => channels * 3,
                _ when isFloat => channels * 4,
                _ => channels * ((bits + 7) / 8)
            };
            // A zero frame size falls back to 2 bytes per channel; the total then comes from the
            // DSD override when present, otherwise from the byte length.
            if (_frameBytes <= 0) _frameBytes = channels * 2;
            // Native DSD/DoP: use byte_len/8 per channel (file duration). PCM: byte-count.
            _totalFrames = totalFramesOverride > 0
                ? (int)Math.Min(int.MaxValue, totalFramesOverride)
                : (_pcm?.Length ?? 0) / Math.Max(1, _frameBytes);
            // source timeline frames (seconds are SRC-rate-invisible)
            if (_streamSrc.IsActive && _sourceSampleRate > 0 && _sourceSampleRate != _sampleRate)
                _sourceTotalFrames = _totalFrames;
            else { _sourceSampleRate = _sampleRate; _sourceTotalFrames = _totalFrames; }
            // Every new track starts at frame 0 with the resampler, exit pad and guardian cleared
            // and the headroom smoother back at unity.
            _framePos = 0;
            if (_streamSrc.IsActive) _streamSrc.Reset();
            _exitPeakPad.Reset();
            _levelGuardian.Reset();
            _headroomSmoothedLin = 1f;
            _engineLabel = engine;
            // Built after the fields above because SampleRateLabel and BitDepthLabel read them.
            _formatLabel = $"{Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} · {SampleRateLabel} · {BitDepthLabel}";
            // Metadata failures fall back to empty metadata, which gives unity ReplayGain.
            try { _currentMeta = TrackMetadataLoader.Load(path); }
            catch { _currentMeta = new TrackMetadata(); }
            RecalcReplayGain();
            if (kind == AudioStreamKind.DsdNative)
                _formatLabel += " · native " + DsdNativeDecoder.DsdRateLabel(dsdBitRate);
            else if (kind == AudioStreamKind.Dop)
                _formatLabel += " · DoP " + DsdNativeDecoder.DsdRateLabel(dsdBitRate);
            else if (_currentMeta.IsDsdSource)
                _formatLabel += " · DSD→PCM";
            // Colour runs at the source rate for a resampled lossy track and at the engine rate
            // otherwise.
            var dspRate = _streamSrc.IsActive && _lossySource && _sourceSampleRate > 0
                ? _sourceSampleRate
                : _sampleRate;
            ConfigureColourStages(dspRate);
            // Pure and DSD paths start at exact unity; others fade to the volume over 8 ms.
            if (IsPureDirect || IsDsdStream)
                _volumeRamp.SetImmediate(1f);
            else
                _volumeRamp.FadeTo((float)_volumeTarget, milliseconds: 8.0);
            RefreshPathModeLabel();
            try
            {
                // Lossy and float tracks always open the device at 24 bits; integer tracks open at
                // their own width.
                var outBits = (_lossySource || (_floatThrough && isFloat)) ? PcmFormat.BitsS24 : _bits;
                // The hi-fi transport is requested only for paths that will run the float chain.
                var useHiFiBuffer = !IsPureDirect && !IsDsdStream
                    && (IsDspActive || _lossySource || _floatThrough || BluetoothSafeMode);
                var fmt = new DirectAudioFormat(
                    _sampleRate, _channels, outBits,
                    _streamKind, _dsdBitRate, DirectBufferProfile.Normal,
                    PreferHiFiTransport: useHiFiBuffer);

                // Gapless reuse: keep device open when format matches and no SRC lane switch.
                // SoftReset keeps gapless fast (no device close/reopen click) AND is
                // bullet-proof against a wedged device handle from a prior failed open.
                // Gapless reuse needs the same rate, channels, width and device with plain PCM,
                // and no SRC or lossy source. Any mismatch closes and reopens the output.
                bool reuse = _gaplessEnabled
                             && !_streamSrc.IsActive
                             && !_srcActive
                             && !_lossySource // lossy: RT gaps only; never reuse ALSA with SRC transition
                             && _output is { IsOpen: true }
                             && _lastOutRate == _sampleRate
                             && _lastOutCh == _channels
                             && _lastOutBits == outBits
                             && string.Equals(_lastOutDeviceId ?? "", _deviceId ?? "", StringComparison.Ordinal)
                             && _streamKind == AudioStreamKind.Pcm;
                // Even when the remembered format matches, reuse is dropped if the open device
                // reports a different running rate.
                if (reuse && _output is { IsOpen: true, SampleRate: > 0 } && _output.SampleRate != _sampleRate)
                    reuse = false;
                if (reuse)
                {
                    // Reuse keeps the device open with a soft reset and resume, then re-syncs rate
                    // and resampler as a full open would.
                    try { _output!.SoftResetForGapless(); } catch { }
                    try { _output!.Resume(); } catch { }
                    SyncEngineRateToDevice();
                    EnsureSrcMatchesDeviceClock();
                    _gaplessReuseCount++;
                    var gapLabel = _output!.IsExclusiveDirect
                        ? "gapless exclusive" : "gapless reuse";
                    _engineLabel = $"{engine} · {_deviceLabel} · {gapLabel} #{_gaplessReuseCount}";
                    _lastOutRate = _sampleRate;
                    _lastOutCh = _channels;
                    _lastOutBits = outBits;
                    _lastOutDeviceId = _deviceId;
                }
                else
                {
                    // Otherwise the old output is closed and disposed, a new one built, and the
                    // device list tried in order.
                    try { _output?.Close(); } catch { }
                    try { _output?.Dispose(); } catch { }
                    _output = _outputFactory();
                    OpenOutputWithFallback(fmt, engine);
                    SyncEngineRateToDevice();
                    EnsureSrcMatchesDeviceClock();
                    _lastOutRate = _sampleRate;
                    _lastOutCh = _channels;
                    _lastOutBits = outBits;
                    _lastOutDeviceId = _deviceId;
                }
                // The path label is appended after the sync because the sync can change which
                // label applies.
                _engineLabel = _engineLabel + " · " + PathModeLabel;
            }
            catch (Exception ex)
            {
                // Only a native or DoP open that failed at the device gets the PCM fallback; other
                // failures drop the output and report.
                var tryDsdFallback = DsdNativeDecoder.IsDsdPath(path) && kind is AudioStreamKind.DsdNative or AudioStreamKind.Dop;
                if (tryDsdFallback)
                {
                    Exception? lastFb = null;
                    var fbOk = false;
                    // Large file: DAC-tolerant high rate, then compat 176.4 → 192 → 96k
                    var dopPol = DacPlaybackHints.Get(_deviceId);
                    // The device policy's fallback rate is tried first, then a fixed list with
                    // duplicates removed.
                    var fbPrimary = dopPol?.PcmFallbackRateHz ?? 176_400;
                    foreach (var fbRate in new[] { fbPrimary, 176_400, 192_000, 96_000, 88_200, 48_000 }.Where(r => r > 0).Distinct())
                    {
                        try
                        {
                            // Each rate decodes the file again; a rate that does not decode, or
                            // whose output does not open, moves on to the next.
                            var dec = JalsafenPcmDecoder.TryDecodeDsdToPcm(path, fbRate);
                            if (dec is null) continue;
                            _pcm = dec.Interleaved;
                            _sampleRate = dec.SampleRate;
                            _channels = dec.Channels;
                            _bits = dec.BitsPerSample;
                            _isFloat = false;
                            _streamKind = AudioStreamKind.Pcm;
                            _dsdBitRate = 0;
                            _frameBytes = _channels * ((_bits + 7) / 8);
                            _totalFrames = _pcm.Length / Math.Max(1, _frameBytes);
                            engine = dec.EngineLabel + " · DSD→PCM (DAC fallback)";
                            _formatLabel = $"{Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} · {_sampleRate / 1000.0:0.###} kHz · {_bits}-bit · DSD→PCM";
                            _engineLabel = engine;
                            // Colour stages are configured directly for the fallback rate and the
                            // EQ state is cleared.
                            Equalizer.Configure(_sampleRate, _channels);
                            Equalizer.ResetState();
                            _linearPhaseEq.Configure(_sampleRate, _channels);
                            Fx.Configure(_sampleRate, _channels, BluetoothSafeMode);
                            Tube.Configure(_sampleRate, _channels);
                            _volumeRamp.Configure(_sampleRate);
                            if (IsPureDirect)
                                _volumeRamp.SetImmediate(1f);
                            else
                                _volumeRamp.FadeTo((float)_volumeTarget, milliseconds: 8.0);
                            RefreshPathModeLabel();
                            var fmt2 = new DirectAudioFormat(
                                _sampleRate, _channels, _bits, AudioStreamKind.Pcm, 0,
                                DirectBufferProfile.Normal, PreferHiFiTransport: false);
                            // A fresh output is built for every fallback rate tried, because the
                            // previous open left the device in an unknown state.
                            try { _output?.Close(); } catch { }
                            try { _output?.Dispose(); } catch { }
                            _output = _outputFactory();
                            OpenOutputWithFallback(fmt2, engine);
                            _lastOutRate = _sampleRate;
                            _lastOutCh = _channels;
                            _lastOutBits = _bits;
                            _lastOutDeviceId = _deviceId;
                            _engineLabel = $"{engine} · {_deviceLabel} · {PathModeLabel}";
                            fbOk = true;
                            break;
                        }
                        catch (Exception fbEx)
                        {
                            lastFb = fbEx;
                        }
                    }
                    // When every fallback rate fails the output and data are dropped and the last
                    // error is reported.
                    if (!fbOk)
                    {
                        _output?.Dispose();
                        _output = null;
                        _pcm = null;
                        _streamKind = AudioStreamKind.Pcm;
                        Failed?.Invoke("DSD: DAC has no native DSD/DoP and PCM fallback failed. " + (lastFb?.Message ?? ex.Message));
                        return;
                    }
                }
                else
                {
                    _output?.Dispose();
                    _output = null;
                    _pcm = null;
                    _streamKind = AudioStreamKind.Pcm;
                    // A missing native audio library gets a clearer message.
                    var msg = ex is DllNotFoundException
                        ? "ALSA library not found (need libasound.so.2 / alsa-lib). " + ex.Message
                        : ex.Message;
                    Failed?.Invoke("Output open failed: " + msg);
                    return;
                }
            }
            RefreshPathModeLabel();
        }
        // Raised after _gate is released, so handlers can call back into the engine.
        ProcessSafetyGuard.CheckNow("open");

        MediaOpened?.Invoke();
    }

    /// <summary>
    /// Fills every out value with empty defaults first, so a failed load returns false with no
    /// stale data.
    /// </summary>
    private static bool TryOpenDsd(string path, out byte[] pcm, out int sampleRate, out int channels, out int bits, out string engineLabel, out AudioStreamKind kind, out int dsdBitRate, out long totalFrames, bool preferDop = false)
    {
        pcm = Array.Empty<byte>();
        sampleRate = channels = bits = dsdBitRate = 0;
        engineLabel = "";
        kind = AudioStreamKind.Pcm;
        totalFrames = 0;
        var dec = DsdNativeDecoder.TryLoad(path, preferDop);
        if (dec is null) return false;
        pcm = dec.Interleaved;
        sampleRate = dec.AlsaSampleRate;
        channels = dec.Channels;
        bits = dec.BitsPerSample;
        engineLabel = dec.EngineLabel;
        kind = dec.Kind;
        dsdBitRate = dec.DsdBitRate;
        totalFrames = dec.TotalFrames;
        return true;
    }

    public void Play()
    {
        lock (_gate)
        {
            // Nothing to play without an output, or without PCM outside live mode; calling Play
            // while already playing does nothing.
            if (_output is null) return;
            if (!_liveMode && _pcm is null) return;
            if (_playing) return;
            if (!_liveMode)
            {
                // Playing again from the end restarts at frame 0.
                var pos = Volatile.Read(ref _framePos);
                if (_totalFrames > 0 && pos >= _totalFrames)
                    Interlocked.Exchange(ref _framePos, 0);
            }
            _playing = true;
            RefreshPathModeLabel();
            // A live resume clears the exit pad and guardian so gain state from before the pause
            // is not reused.
            if (_liveMode)
            {
                // Fresh DSP lane when resuming a live stream (no stale tank/check history).
                try { _exitPeakPad.Reset(); } catch { }
                try { _levelGuardian.Reset(); } catch { }
                _liveHoldFrame = null;
            }
            // The device is resumed before the pump starts so the first write is not refused.
            _output!.Resume();
            _pumpCts = new CancellationTokenSource();
            var ct = _pumpCts.Token;
            _pumpTask = Task.Run(() => PumpLoop(ct), ct);
        }
    }

    public void Pause()
    {
        // Clearing _playing first lets the pump exit its loop; the join then waits up to 500 ms
        // for it.
        lock (_gate) _playing = false;
        StopPumpJoin();
        // Pause only stops the device, without draining, and drops the dither so the next play
        // starts clean.
        lock (_gate)
        {
            try { _output?.Pause(); } catch { }
            // don't drain: keeps device "playing" at clock rate; silence stops writes
            try { _dspDither = null; } catch { }
            OutputLevelL = OutputLevelR = 0f;
        }
    }

    public void Stop()
    {
        Pause();
        // Stop is Pause plus a rewind to frame 0.
        Interlocked.Exchange(ref _framePos, 0);
        OutputLevelL = OutputLevelR = 0f;
    }

    public void CloseMedia()
    {
        Stop();
        // Clears the track and live state but keeps the output open so a following open can reuse
        // it.
        StopLiveStreamInternal(clearPlaying: true);
        lock (_gate)
        {
            _pcm = null;
            CurrentPath = null;
            _totalFrames = 0;
            _sourceTotalFrames = 0;
            _framePos = 0;
            _lossySource = false;
            _floatThrough = false;
            _isFloat = false;
            _streamKind = AudioStreamKind.Pcm;
            _dsdBitRate = 0;
            ClearLossySauceState();
            try { _streamSrc.Reset(); } catch { }
            try { _exitPeakPad.Reset(); } catch { }
            try { _levelGuardian.Reset(); } catch { }
            _pathModeLabel = "—";
        }
        OutputLevelL = OutputLevelR = 0f;
        // Do NOT destroy the ALSA device: RadioService reuses HR pure lane per program.
    }

    /// <summary>
    /// Open unbounded PCM ring for live streams. Optional <paramref name="bufferMs"/> (default 15 s;
    /// max 30 s for high-res HLS/ICY). <paramref name="isLossySource"/> default true; pass false only when codec is lossless FLAC.
    /// </summary>
    public void OpenLiveStream(int sampleRate, int channels, string label, int bufferMs = 15_000, bool isLossySource = true)
    {
        // The pump is stopped first, before any live field changes.
        StopPump();
        // Inputs are clamped: rate 8000…384000 Hz, 1…8 channels, buffer 8000…30000 ms, so a 5000
        // ms request gets 8000.
        sampleRate = Math.Clamp(sampleRate, 8_000, 384_000);
        channels = Math.Clamp(channels, 1, 8);
        bufferMs = Math.Clamp(bufferMs, 8_000, 30_000);
        label = string.IsNullOrWhiteSpace(label) ? "RADIO" : label.Trim();

        lock (_gate)
        {
            // The old ring is dropped under both locks, so the feeding thread sees no ring until
            // the new one is ready.
            _liveMode = false;
            _liveRing = null;
            _liveCap = _liveRead = _liveWrite = _liveCount = 0;
            _liveHoldFrame = null;
            _livePolishScratch = null;
            _playing = false;
        }
        lock (_liveGate)
        {
            _liveRing = null;
            _liveCount = 0;
        }

        // Device and Hi-Res settings are saved because they may be forced for this open; the
        // finally block restores them.
        var savedDevice = _deviceId;
        var savedHiRes = HiResDirect;
        var deviceWasForced = false;

        try
        {
            // Exclusive hw radio only for a known-safe ALSA hw id. Default mix / Pulse /
            // PipeWire / unknown ids keep the existing device fallback path.
            var requestedDevice = _deviceId;
            // Exclusive radio only on a non-display hw: id with Bluetooth off; anything else is
            // forced to the shared default with Hi-Res Direct off.
            var vetted = HiResDirect && !BluetoothSafeMode && IsSafeLiveDirectDevice(requestedDevice);
            if (!vetted)
            {
                HiResDirect = false;
                _deviceId = "default";
                deviceWasForced = true;
            }
            // Reuse needs the same channel count, a rate within 2 Hz, the same 24-bit width, the
            // same device ignoring case, and no exclusive lock held when the device was forced to
            // default.
            var openDeviceId = vetted ? (requestedDevice ?? "default") : "default";

            // Gapless reuse when the device already matches (radio → radio).
            var reuse = _output is { IsOpen: true }
                        && _lastOutCh == channels
                        && _lastOutRate > 0
                        && Math.Abs(_lastOutRate - sampleRate) <= 2
                        && _lastOutBits == PcmFormat.BitsS24
                        && string.Equals(_lastOutDeviceId ?? "", openDeviceId, StringComparison.OrdinalIgnoreCase)
                        && (!deviceWasForced || !_output.IsExclusiveDirect);
            ProcessSafetyGuard.CheckNow("engine-live-open");

            lock (_gate)
            {
                _pcm = null;
                _liveMode = true;
                _liveBufferMs = bufferMs;
                _sampleRate = sampleRate;
                _sourceSampleRate = sampleRate;
                _channels = channels;
                _bits = PcmFormat.BitsS24;
                _isFloat = true;
                _floatThrough = true;
                // Live data is always float in the ring, so float-through and float flags are set
                // whatever the codec.
                _lossySource = isLossySource;
                // Ogg/ICY live is mp3-like unless GainRadio passes truth.
                try
                {
                    // The user's SoftCeiling is saved only once per live session;
                    // StopLiveStreamInternal restores it.
                    if (!_liveModeSoftCeilingLatched)
                    {
                        _liveSavedSoftCeiling = Fx.SoftCeilingEnabled;
                        _liveModeSoftCeilingLatched = true;
                    }
                    Fx.SoftCeilingEnabled = false;
                }
                catch { _liveSavedSoftCeiling = false; }
                // A lossy stream whose codec is not lossless arms the lossy path, treating a blank
                // codec as mp3; a lossless codec or a non-lossy stream disables it.
                if (isLossySource && !JalsafenLossyGate.LooksLossless(_lossyCodecFamily)
                    && (JalsafenLossyGate.LooksLossy(_lossyCodecFamily)
                        || string.IsNullOrWhiteSpace(_lossyCodecFamily)))
                {
                    // ICY/Ogg: GainRadio sends 'flac' for FLAC, else mp3-class polish.
                    if (string.IsNullOrEmpty(_lossyCodecFamily)) _lossyCodecFamily = "mp3";
                    if (JalsafenLossyGate.LooksLossless(_lossyCodecFamily))
                    {
                        ClearLossySauceState();
                        _lossySource = false;
                        _liveLossyPath.Enabled = false;
                        _liveLossyPath.Reset();
                    }
                    else
                    {
                        ArmLossySauceState();
                        _liveLossyPath.Configure(sampleRate, channels, _lossyBitrateKbps, _lossyCodecFamily);
                        _liveLossyPath.Enabled = true;
                        _liveLossyPath.AssistEnabled = GloriousLossyEnabled;
                        _liveLossyPath.Reset();
                    }
                }
                else
                {
                    _lossySource = false;
                    ClearLossySauceState();
                    _liveLossyPath.Enabled = false;
                    _liveLossyPath.Reset();
                }
                _streamKind = AudioStreamKind.Pcm;
                _dsdBitRate = 0;
                // Ring samples are floats, so a frame is 4 bytes per channel.
                _frameBytes = channels * 4;
                // A very large frame count keeps the file end test in the pump from firing.
                _totalFrames = int.MaxValue >> 2;
                _sourceTotalFrames = _totalFrames;
                _framePos = 0;
                CurrentPath = "radio://" + label;
                _engineLabel = isLossySource
                    ? $"RADIO · {label} · LIVE · lossy world"
                    : $"RADIO · {label} · LIVE HR · pure stream";
                _formatLabel = isLossySource
                    ? $"LIVE · {sampleRate / 1000.0:0.###} kHz · f32 · {channels}ch · assist · buf {bufferMs / 1000.0:0.#}s"
                    : $"LIVE HR · {sampleRate / 1000.0:0.###} kHz · f32 · {channels}ch · buf {bufferMs / 1000.0:0.#}s";
                _currentMeta = new TrackMetadata();
                _rgLin = 1f;
                try { _streamSrc.Reset(); } catch { }
                _srcActive = false;
                _exitPeakPad.Reset();
                _levelGuardian.Reset();

                // Ring sized to the requested buffer window (clamped)
                var ms = bufferMs / 1000.0;
                // Holds the buffer window, at least one second, capped at 5,000,000 floats and cut
                // to whole frames. 44100 Hz stereo at 15 s is 1,323,000 floats; 192000 Hz stereo
                // at 30 s is capped at 5,000,000.
                var capFloats = Math.Max(sampleRate * channels, (int)(sampleRate * channels * ms));
                if (capFloats > 5_000_000) capFloats = 5_000_000;
                capFloats -= capFloats % Math.Max(1, channels);
                // Brought back up to one second if rounding dropped it below.
                if (capFloats < sampleRate * channels) capFloats = sampleRate * channels;
                _liveCap = capFloats;
                var ring = new float[capFloats];
                _liveRing = ring;
                _liveRead = _liveWrite = _liveCount = 0;

                ConfigureColourStages(sampleRate);
                // Live volume starts at its target at once, with no fade.
                _volumeRamp.SetImmediate((float)Math.Clamp(_volumeTarget, 0.0, 1.0));
            }

            if (!reuse)
            {
                try { _output?.Close(); } catch { }
                try { _output?.Dispose(); } catch { }
                // Opens at 24 bits with the live buffer profile, through the same candidate list
                // as files.
                _output = _outputFactory();
                // Writer opens the resolved insurance lane; path trust shows requested vs opened exactly.
                // Open as Pcm (F32 lane + Direct tag on activate) so device open always picks S32/S24 convert path.
                var fmt = new DirectAudioFormat(
                    sampleRate, channels, PcmFormat.BitsS24, AudioStreamKind.Pcm, 0,
                    DirectBufferProfile.LiveStream, PreferHiFiTransport: false);
                OpenOutputWithFallback(fmt, "RADIO · " + label);
            }
            else
            {
                _engineLabel = _engineLabel + " · reuse";
            }

            lock (_gate)
            {
                // Re-read actual ALSA rate — SRC lane must match or cat-session magenta/squelch.
                _sourceSampleRate = sampleRate;
                // Re-reads the device rate and resamples the feed up or down to it when the device
                // did not take the stream rate.
                SyncEngineRateToDevice();
                if (_sampleRate > 0 && _sampleRate != _sourceSampleRate)
                {
                    try
                    {
                        var q = ResolveRtSrcQuality(_sampleRate);
                        _streamSrc.Configure(channels, _sourceSampleRate, _sampleRate, q, ResolveRtSrcPhase());
                        _srcActive = _streamSrc.IsActive;
                        if (_srcActive) _engineLabel += $" · SRC {_sourceSampleRate}→{_sampleRate}";
                    }
                    catch { _srcActive = false; }
                }
                else
                {
                    _srcActive = false;
                    _sampleRate = _sourceSampleRate > 0 ? _sourceSampleRate : sampleRate;
                }
                // Colour runs at the stream rate, before any resampling in the pump.
                ConfigureColourStages(_sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate);
                _lastOutRate = _sampleRate;
                _lastOutCh = _channels;
                _lastOutBits = PcmFormat.BitsS24;
                _lastOutDeviceId = _deviceId;
                RefreshPathModeLabel();
            }

            // If no device opened, live mode is undone and the failure reported.
            if (_output is not { IsOpen: true })
            {
                StopLiveStreamInternal(clearPlaying: true);
                _lastOpenError = "Live radio: no output device opened.";
                Failed?.Invoke(_lastOpenError);
                return;
            }

            // Ring buffered with word-clock hold on read (PumpLoop) — device instant.

            _liveHoldFrame = null;

            // Live station is program truth — never SoftCeiling desk (route/OS hostile).
            try { Fx.SoftCeilingEnabled = false; } catch { }
            try { MediaOpened?.Invoke(); } catch { }
        }
        catch (Exception ex)
        {
            StopLiveStreamInternal(clearPlaying: true);
            _lastOpenError = "Live radio open failed: " + ex.Message;
            Failed?.Invoke(_lastOpenError);
        }
        finally
        {
            // Hi-Res Direct is always restored, but a device forced to default stays default.
            HiResDirect = savedHiRes;
            if (!deviceWasForced) _deviceId = savedDevice;
        }
    }

    /// <summary>Explicit ALSA hw ids only — never touches default / Pulse / PipeWire.</summary>
    private bool IsSafeLiveDirectDevice(string? deviceId)
    {
        // Only non-display hw: ids qualify; default, pulse, pipewire and blank ids do not.
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        var t = deviceId!.Trim();
        if (!t.StartsWith("hw:", StringComparison.OrdinalIgnoreCase)) return false;
        if (IsLikelyDisplayAudio(t)) return false;
        return true;
    }

    /// <summary>Push interleaved float to live ring; returns frames actually accepted (0 if not live).</summary>
    public int WriteLivePcm(ReadOnlySpan<float> interleaved)
    {
        if (!_liveMode || _liveRing is null || interleaved.IsEmpty) return 0;
        var ch = Math.Max(1, _channels);
        // Input is cut to whole frames; fewer samples than one frame writes nothing.
        var n = interleaved.Length - interleaved.Length % ch;
        if (n <= 0) return 0;
        int cap;
        lock (_liveGate)
        {
            if (_liveRing is null || _liveCap <= 0) return 0;
            // Free space is measured first without copying, so oversized writes are cut before the
            // optional polish.
            cap = _liveCap - _liveCount;
            cap -= cap % ch;
        }
        if (cap <= 0) return 0;
        if (n > cap) n = cap;
        var src = interleaved[..n];

        // Lossy radio (ICY/HLS mp3/aac) — optional preserve spectral polish before PCM ring.
        if (AllowLossySauce && _liveLossyPath.Enabled)
        {
            var feedRate = _sourceSampleRate > 0 ? _sourceSampleRate : (_sampleRate > 0 ? _sampleRate : 44100);
            int liveBack;
            lock (_liveGate) liveBack = _liveCount;
            // The polish runs only when enough audio is buffered: assist needs at least 7500 ms
            // and the assist option, the lean pass needs 3500 ms. With less, samples go in
            // unchanged.
            var bufMs = feedRate > 0 ? (int)((long)liveBack / ch * 1000L / feedRate) : 0;
            var assist = _liveLossyPath.AssistEnabled && bufMs >= 7500;
            var lean = _liveLossyPath.Enabled && bufMs >= 3500 && !assist;
            if (assist || lean)
            {
                // Polish works on a copy in a scratch buffer that grows to at least 16384 floats,
                // so the caller's span is never written.
                if (_livePolishScratch == null || _livePolishScratch.Length < n)
                    _livePolishScratch = new float[Math.Max(n, 16384)];
                src.CopyTo(_livePolishScratch.AsSpan(0, n));
                try
                {
                    if (assist)
                        _liveLossyPath.Process(_livePolishScratch.AsSpan(0, n));
                    else
                        _liveLossyPath.ProcessLean(_livePolishScratch.AsSpan(0, n));
                }
                catch { /* never break live feed */ }
                src = _livePolishScratch.AsSpan(0, n);
            }
        }

        // Free space is checked again under the lock because the pump may have read or the ring
        // been replaced while polishing.
        var wrote = 0;
        lock (_liveGate)
        {
            var ring = _liveRing;
            var cap0 = _liveCap;
            if (cap0 <= 0 || ring is null) return 0;
            cap = cap0 - _liveCount;
            cap -= cap % ch;
            if (cap <= 0) return 0;
            if (n > cap)
            {
                n = cap;
                src = src[..n];
            }
            var remaining = n;
            var off = 0;
            while (remaining > 0)
            {
                // Copies in at most two pieces around the wrap point. Example: capacity 1000,
                // write index 900, 300 samples go 100 to the end and 200 from index 0.
                var du = Math.Min(remaining, cap0 - _liveWrite);
                if (du <= 0) break;
                src.Slice(off, du).CopyTo(ring.AsSpan(_liveWrite, du));
                _liveWrite = (_liveWrite + du) % cap0;
                _liveCount += du;
                off += du;
                remaining -= du;
                // Capacity and sample counts are whole frames, so each piece is whole frames and
                // the returned count is exact.
                wrote += du / ch;
            }
        }
        return wrote;
    }

    public void StopLiveStream()
    {
        Stop();
        StopLiveStreamInternal(clearPlaying: true);
        OutputLevelL = OutputLevelR = 0f;
    }

    private void StopLiveStreamInternal(bool clearPlaying = false)
    {
        // Clears live state, meters and pads, and restores the user's SoftCeiling if live mode had
        // latched it off.
        lock (_gate)
        {
            _liveMode = false;
            _liveRing = null;
            _liveCap = _liveRead = _liveWrite = _liveCount = 0;
            if (clearPlaying) _playing = false;
            try { _liveLossyPath.Enabled = false; _liveLossyPath.Reset(); } catch { }
            _liveHoldFrame = null;
            _liveUnderrunHolds = 0;
            _livePolishScratch = null;
            try { _exitPeakPad.Reset(); } catch { }
            try { _levelGuardian.Reset(); } catch { }
            try { _volumeRamp.SetImmediate((float)Math.Clamp(_volumeTarget, 0.0, 1.0)); } catch { }
            // Restore user's SoftCeiling desk after live; never latch off across stations.
            if (_liveModeSoftCeilingLatched)
            {
                try { Fx.SoftCeilingEnabled = _liveSavedSoftCeiling; } catch { }
                _liveModeSoftCeilingLatched = false;
            }
        }
        // The ring is also cleared under _liveGate so a writer holding only that lock sees it
        // gone.
        lock (_liveGate)
        {
            _liveRing = null;
            _liveCount = 0;
        }
    }

    private int ReadLiveFrames(Span<float> dst, int frames)
    {
        if (!_liveMode || _liveRing is null || frames <= 0) return 0;
        var ch = Math.Max(1, _channels);
        lock (_liveGate)
        {
            // Reads up to the requested frames or what is buffered, whichever is less; returns 0
            // when the ring is empty.
            var avail = _liveCount / ch;
            if (avail <= 0) return 0;
            var take = Math.Min(frames, avail);
            var samples = take * ch;
            var ring = _liveRing;
            var cap = _liveCap;
            if (cap <= 0 || ring is null) return 0;
            var remaining = samples;
            var doff = 0;
            while (remaining > 0)
            {
                var du = Math.Min(remaining, cap - _liveRead);
                if (du <= 0) break;
                ring.AsSpan(_liveRead, du).CopyTo(dst.Slice(doff, du));
                _liveRead = (_liveRead + du) % cap;
                doff += du;
                remaining -= du;
            }
            // The fill count drops by samples, not frames, matching how WriteLivePcm adds to it.
            _liveCount -= samples;
            return take;
        }
    }

    public void Dispose()
    {
        // Stops playback, then closes and disposes the output under _gate so the pump cannot be
        // mid-write.
        Stop();
        lock (_gate)
        {
            _output?.Close();
            _output?.Dispose();
            _output = null;
            _pcm = null;
            CurrentPath = null;
        }
    }

    private void StopPump()
    {
        // Internal stop that leaves position and meters alone.
        _playing = false;
        StopPumpJoin();
    }

    private void StopPumpJoin()
    {
        try { _pumpCts?.Cancel(); } catch { }
        // Waits at most 500 ms for the pump; a pump still running after that is only detached from
        // the fields below.
        try { _pumpTask?.Wait(500); } catch { }
        _pumpCts?.Dispose();
        _pumpCts = null;
        _pumpTask = null;
    }

    /// <summary>
    /// Runs until cancelled or _playing is cleared; each turn snapshots the track under _gate, then
    /// takes the live, file-resampler or direct branch to produce and write one block.
    /// </summary>
    private void PumpLoop(CancellationToken ct)
    {
        // RT priority for fader/colour/mix callbacks.
        AudioThreadPriority.TryElevatePlaybackThread();
        // Blocks are measured in source frames, because the pump reads _pcm or the ring at the
        // source rate.
        var srcOutRate = _streamSrc.IsActive && _sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate;
        var ticksPerSecond = _streamSrc.IsActive ? 20 : 10;
        var renderRate = _sampleRate > 0 ? _sampleRate : srcOutRate;
        // Higher device rates and heavy colour raise the tick count, which makes blocks larger
        // because the block is rate / (1000 / ticks).
        if (renderRate >= 176_400) ticksPerSecond = Math.Max(ticksPerSecond, HasHeavyRealtimeColour ? 48 : 36);
        else if (renderRate >= 88_200) ticksPerSecond = Math.Max(ticksPerSecond, HasHeavyRealtimeColour ? 36 : 20);
        if (HasHeavyRealtimeColour && renderRate >= 96_000) ticksPerSecond = Math.Max(ticksPerSecond, 40);
        if (HasHeavyRealtimeColour && renderRate >= 176_400) ticksPerSecond = Math.Max(ticksPerSecond, 48);
        // Example: 44100 Hz at 10 ticks gives 44100 / 100 = 441 frames; 192000 Hz with heavy
        // colour at 48 ticks gives 192000 / 20 = 9600 frames.
        var baseFramesPerWrite = Math.Max(256, srcOutRate / (1000 / ticksPerSecond));
        if (_frameBytes <= 0 || baseFramesPerWrite <= 0) return;
        // A block over 8 MiB falls back to 512 KiB of frames.
        var probeBytes = (long)baseFramesPerWrite * _frameBytes;
        if (probeBytes <= 0 || probeBytes > 8_388_608)
            baseFramesPerWrite = Math.Max(64, 524288 / Math.Max(1, _frameBytes));

        var framesPerWrite = baseFramesPerWrite;
        // The resampler output buffer allows at least twice the input, or the real rate ratio when
        // larger. 44100 → 192000 gives about 4.35, so about 10,700 output frames for a 1633-frame
        // block.
        var srcMax = _streamSrc.IsActive
            ? Math.Max(2.0, (double)renderRate / Math.Max(1, srcOutRate))
            : 1.0;
        var srcOutMax = (int)Math.Ceiling(baseFramesPerWrite * 1.5 * srcMax) + 64;
        var consecutiveZeroWrites = 0;
        var tickCounter = 0;
        var endOfTrack = false;
        _dcpQuantumScale = 1f;
        _dcpReport = "DCP · idle";
        // Whether colour runs before the resampler is fixed when the pump starts.
        var colourBefore = UseColourBeforeSrc;
        var srcLaneBrewed = false;

        while (!ct.IsCancellationRequested && _playing)
        {
            int framePos; int total;
            byte[]? data;
            IDirectAudioOutput? output;
            bool liveMode;
            // Snapshots track fields under _gate so a concurrent open cannot change them
            // mid-block.
            lock (_gate)
            {
                data = _pcm;
                output = _output;
                framePos = _framePos;
                total = _totalFrames;
                liveMode = _liveMode;
            }

            // A closed output, or missing file data outside live mode, ends the pump quietly.
            if (output is not { IsOpen: true } || (!liveMode && data is null))
                break;
            // While the pump skips the linear-phase EQ it is marked off, so SyncFrom clears its
            // old audio when the EQ is used again.
            if (!_eqLinearPhase || !IsEqActive) _linearPhaseEq.Enabled = false;

            if (liveMode)
            {
                // Micro-block: feed HAL smaller chunks so PATCH enqueues ~every 30–60 ms of audio
                // (not only when a 96 ms ALSA window empties). Trust-first radio.
                var chLive = Math.Max(1, _channels);
                // Live blocks are sized from the device period when known, else from the feed
                // rate, and capped. At 44100 Hz with no period and no colour: max(1024, 1378) =
                // 1378 frames, under the cap of 2004.
                var feedRate = _sourceSampleRate > 0 ? _sourceSampleRate : _sampleRate;
                var outPeriod = output is { PeriodFrames: > 64 } ? output.PeriodFrames : 0;
                // colourless = strict pure float lane: no 192k HAL micro-block
                var colourless = !HasHeavyRealtimeColour && !Fx.HasColouringFx;
                var microTarget = outPeriod > 0
                    ? Math.Max(outPeriod, feedRate / (colourless ? 32 : 28))
                    : Math.Max(1024, feedRate / (colourless ? 32 : (HasHeavyRealtimeColour ? 22 : 28)));
                var maxMicro = Math.Max(1536, feedRate / (colourless ? 22 : 18));
                if (microTarget > maxMicro) microTarget = maxMicro;
                EnsureFloatWork(microTarget * chLive);
                var floats = _floatWork!.AsSpan(0, microTarget * chLive);
                var got = ReadLiveFrames(floats, microTarget);
                if (got <= 0)
                {
                    // Second attempt — avoids breath-silence when network arrives in chunks.
                    got = ReadLiveFrames(floats, microTarget);
                }
                // With the ring still empty a short block of silence is written, at least 64
                // frames or 5 ms of feed rate (220 frames at 44100 Hz), so the device keeps
                // running.
                if (got <= 0)
                {
                    // transport gap: write a short block of silence to keep the device clocked
                    _liveUnderrunHolds++;
                    var holdN = Math.Max(64, feedRate / 200);
                    EnsureFloatWork(holdN * chLive);
                    floats = _floatWork!.AsSpan(0, holdN * chLive);
                    floats.Clear();
                    var holdOutBits = ResolveDspOutputBits();
                    var holdNativeFloat = output?.DeviceIsFloat == true;
                    var holdByteSpan = holdN * chLive * (holdNativeFloat ? 4 : (holdOutBits switch
                    {
                        32 => 4,
                        24 => 3,
                        _ => 2,
                    }));
                    EnsureDspOut(holdByteSpan);
                    _dspOut.AsSpan(0, holdByteSpan).Clear();
                    try
                    {
                        output!.Write(_dspOut.AsSpan(0, holdByteSpan), holdN, holdOutBits, holdNativeFloat);
                    }
                    catch { }
                    OutputLevelL = 0f;
                    OutputLevelR = 0f;
                    continue;
                }
                // remember last good frame
                if (_liveHoldFrame is null || _liveHoldFrame.Length < chLive) _liveHoldFrame = new float[chLive];
                // Keeps a copy of the block's final frame.
                var tail = (got - 1) * chLive;
                for (int i = 0; i < chLive; i++)
                    _liveHoldFrame[i] = floats[tail + i];

                var frames = got;
                var work0 = floats[..(frames * chLive)];
                try { _tce.Observe(work0, chLive); } catch { }
                // Colour runs at the feed rate before any resampling.
                ApplyColourOnFloat(work0, frames);

                // float through device after single exit guard — no post OS limit/gentle (lane integrity).
                Span<float> workF = work0;
                var workFrames = frames;
                // The live resampler runs only when the device rate differs from the feed rate; a
                // block that yields no output is skipped.
                if (_srcActive && _streamSrc.IsActive && _sampleRate != feedRate)
                {
                    var cap = (int)Math.Ceiling(frames * ((double)_sampleRate / feedRate)) + 64;
                    EnsureSrcWork(frames * chLive, cap * chLive);
                    work0[..(frames * chLive)].CopyTo(_srcInWork!.AsSpan(0, frames * chLive));
                    workFrames = _streamSrc.Process(
                        _srcInWork!.AsSpan(0, frames * chLive), _srcOutWork!.AsSpan(0, cap * chLive));
                    if (workFrames <= 0) continue;
                    workF = _srcOutWork!.AsSpan(0, workFrames * chLive);
                }

                // The device exit is float on a float device, otherwise packed at the resolved
                // integer width.
                var outBits = ResolveDspOutputBits();
                // Lane trustworthy float → f32 on device (zero-gate preservation, CA lane intact).
                bool nativeFloat = output is { DeviceIsFloat: true };
                var bytes = workFrames * chLive * (nativeFloat ? 4 : (outBits switch
                {
                    32 => 4,
                    24 => 3,
                    _ => 2,
                }));
                EnsureDspOut(bytes);
                // Meters read the float block before conversion.
                UpdateMetersFloat(workF, workFrames);

                // ONE float→device convert + EXIT: CA devices read native f32 variant (window+peak already in float)
                FloatToDevicePcm(workF, _dspOut.AsSpan(0, bytes), outBits, softLimit: false);

                // Radio + BT HR: final TP pad before write.
                if (BluetoothSafeMode)
                    ApplyBluetoothPadDevice(_dspOut.AsSpan(0, bytes), workFrames, outBits);
                // Live write errors are swallowed so a device hiccup does not end the radio pump.
                try
                {
                    output!.Write(_dspOut.AsSpan(0, bytes), workFrames, outBits, nativeFloat);
                }
                catch { }

                // UI tick every 64 writes — never per-write (main-thread starve = "fast forward").
                if ((++tickCounter & 63) == 0)
                {
                    // Live ticks are queued to the thread pool every 64 writes rather than raised
                    // on the pump thread.
                    var tickCb = Tick;
                    if (tickCb is not null) ThreadPool.UnsafeQueueUserWorkItem(_ => { try { tickCb.Invoke(); } catch { } }, null);
                }

                continue;
            }

            // File path with a real-time resampler: reads source frames, resamples, colours and
            // writes.
            if (_streamSrc.IsActive && !IsDsdStream)
            {
                // SRC path: same feed rate as live (not 1-frame sleep — Hi-Res trust bug).
                if (framePos >= total) endOfTrack = true;
                int toRead = 0;
                int srcFramesOut = 0;
                EnsureSrcWork(framesPerWrite * _channels, srcOutMax * _channels);
                var outBuf = _srcOutWork!.AsSpan(0, srcOutMax * _channels);
                if (!endOfTrack)
                {
                    // Reads a block or what is left of the file; reaching the end switches to
                    // flushing.
                    toRead = Math.Min(framesPerWrite, total - framePos);
                    if (toRead <= 0) { endOfTrack = true; }
                    else
                    {
                        var byteCount = toRead * _frameBytes;
                        var byteOffset = framePos * _frameBytes;
                        // A read that would pass the end of _pcm stops the pump and reports it
                        // instead of throwing.
                        if (byteOffset < 0 || byteOffset + byteCount > data!.Length)
                        {
                            _playing = false;
                            Failed?.Invoke("PCM buffer bounds error — pump stopped.");
                            return;
                        }
                        var inF = _srcInWork!.AsSpan(0, toRead * _channels);
                        IntegerToFloat(data.AsSpan(byteOffset, byteCount), inF);
                        // Colour runs before or after the resampler depending on the choice fixed
                        // at pump start.
                        if (colourBefore)
                        {
                            ApplyColourOnFloat(inF, toRead);
                            srcFramesOut = _streamSrc.Process(inF, outBuf);
                        }
                        else
                        {
                            srcFramesOut = _streamSrc.Process(inF, outBuf);
                        }
                        // Position advances by the source frames read, not by device frames
                        // written.
                        Interlocked.Add(ref _framePos, toRead);
                    }
                }
                if (endOfTrack)
                {
                    // At the end the resampler tail is flushed block by block; when it yields
                    // nothing a short silence is written and MediaEnded raised.
                    srcFramesOut = _streamSrc.Flush(outBuf);
                    if (srcFramesOut <= 0)
                    {
                        // must NOT end expected-sample-rate mid-tail — prior corrupt tail fast-forwarded UI/position client-side.
                        try { WriteSrcSilence(output, Math.Max(64, framesPerWrite / 4)); } catch { }
                        _playing = false;
                        OutputLevelL = OutputLevelR = 0f;
                        try { MediaEnded?.Invoke(); } catch { }
                        break;
                    }
                }
                else if (srcFramesOut <= 0)
                {
                    // When the SRC lane yields 0 while unfinished, never count it as a zero write —
                    // idle through the lane (refill) then retry. Only real file duration ends.
                    if (!srcLaneBrewed)
                    {
                        // Underproducing prelude — feed window ms of silence.
                        try
                        {
                            // Before the resampler has produced any output, a quarter block of
                            // silence (scaled by the rate ratio) keeps the device fed; afterwards
                            // an empty result only yields the thread.
                            var idle = Math.Max(64, (int)(framesPerWrite * srcMax / 4.0));
                            WriteSrcSilence(output, idle);
                        }
                        catch (Exception silEx)
                        {
                            _playing = false;
                            Failed?.Invoke(silEx.Message);
                            break;
                        }
                        continue;
                    }
                    System.Threading.Thread.Sleep(0);
                    continue;
                }
                else srcLaneBrewed = true;
                var srcSamples = srcFramesOut * _channels;
                Span<float> srcF = _srcOutWork!.AsSpan(0, srcSamples);
                if (!colourBefore) ApplyColourOnFloat(srcF, srcFramesOut);
                var outBits0 = ResolveDspOutputBits();
                bool nativeFloat = output is { DeviceIsFloat: true };
                var bytes0 = srcFramesOut * _channels * (nativeFloat ? 4 : (outBits0 switch
                {
                    32 => 4,
                    24 => 3,
                    _ => 2,
                }));
                EnsureDspOut(bytes0);
                // The quantise step soft-limits outside Pro mode and always in Bluetooth mode.
                FloatToDevicePcm(srcF, _dspOut.AsSpan(0, bytes0), outBits0, softLimit: !_proEngineMode || BluetoothSafeMode);
                if (BluetoothSafeMode)
                    ApplyBluetoothPadDevice(_dspOut.AsSpan(0, bytes0), srcFramesOut, outBits0);
                // Meters read the converted device bytes, so they show what was actually sent.
                UpdateMetersDevice(_dspOut.AsSpan(0, bytes0), srcFramesOut, outBits0);
                try
                {
                    // More than 40 zero-frame writes in a row stop the pump; each zero write waits
                    // 5 ms before retrying the same block.
                    var w = output.Write(_dspOut.AsSpan(0, bytes0), srcFramesOut, outBits0, nativeFloat);
                    if (w > 0) consecutiveZeroWrites = 0;
                    else
                    {
                        consecutiveZeroWrites++;
                        if (consecutiveZeroWrites > 40) { _playing = false; Failed?.Invoke("ALSA wrote 0 frames repeatedly — pump stopped to protect the system."); break; }
                        System.Threading.Thread.Sleep(5); continue;
                    }
                }
                catch (Exception ex) { _playing = false; Failed?.Invoke(ex.Message); break; }
                // The safety check runs every 64 writes; Tick is raised on every write in this
                // path.
                if ((++tickCounter & 63) == 0) ProcessSafetyGuard.CheckNow("pump-src");
                try { Tick?.Invoke(); } catch { }
                continue;
            }

            // Direct / HR / PCM / DoP / native DSD — same scheduler tick for all.
            try
            {
                // Adjusts block size from device buffer fill: above 70% shrink by 6% (floor 0.6),
                // below 40% grow by 4% (cap 1.2), otherwise move 10% back toward 1. Fills above
                // 105% are ignored.
                var dacBufFrames = output.DeviceBufferFrames;
                var dacPeriod = output.PeriodFrames;
                var bufferedNow = output.GetBufferedFrames();
                if (dacBufFrames > 64 && bufferedNow >= 0)
                {
                    var fill = Math.Clamp((float)bufferedNow / (float)dacBufFrames, 0f, 1.5f);
                    if (fill <= 1.05f)
                    {
                        if (fill > 0.7f)
                            _dcpQuantumScale = Math.Max(0.6f, _dcpQuantumScale * 0.94f);
                        else if (fill < 0.4f)
                            _dcpQuantumScale = Math.Min(1.2f, _dcpQuantumScale * 1.04f);
                        else
                            _dcpQuantumScale += (1f - _dcpQuantumScale) * 0.1f;
                    }
                    // Blocks never drop below 128 frames and never exceed half the device buffer
                    // or two periods, whichever is larger.
                    framesPerWrite = Math.Max(128, (int)(baseFramesPerWrite * _dcpQuantumScale));
                    if (dacBufFrames > 0)
                        framesPerWrite = Math.Min(framesPerWrite, Math.Max(dacPeriod * 2, dacBufFrames / 2));
                    if ((tickCounter & 31) == 0)
                        _dcpReport = $"DCP · fill {Math.Min(fill, 1f):0%} · q {_dcpQuantumScale:0.00}";
                }
            }
            catch { }

            // At the end a short silence is written and MediaEnded raised.
            if (framePos >= total)
            {
                try { WriteSrcSilence(output, Math.Max(64, framesPerWrite / 4)); } catch { }
                _playing = false;
                OutputLevelL = OutputLevelR = 0f;
                try { MediaEnded?.Invoke(); } catch { }
                break;
            }

            var toReadP = Math.Min(framesPerWrite, total - framePos);
            var byteCountP = toReadP * _frameBytes;
            // A non-positive read waits 2 ms and retries.
            if (byteCountP <= 0 || toReadP <= 0) { System.Threading.Thread.Sleep(2); continue; }
            var byteOffsetP = framePos * _frameBytes;
            if (byteOffsetP < 0 || byteOffsetP + byteCountP > data!.Length)
            {
                _playing = false;
                Failed?.Invoke("PCM buffer bounds error — pump stopped.");
                return;
            }
            var src = data.AsSpan(byteOffsetP, byteCountP);

            // ── Direct Pure (standard + KS) ───────────────────────────────
            // Bit-perfect when truly bypassed (no SRC / gain / DSP / volume != unity):
            //   • DSD native  → raw bytes straight to device (no PCM decode/convert/gain).
            //   • Integer PCM → raw little-endian container straight to device.
            {
                // Bit-perfect bypass ONLY when there is nothing to do (no SRC / gain / DSP).
                bool strictBypass = IsPureDirect && !BluetoothSafeMode;
                // Valve-inject and EQ-purity take their own paths; full DSP covers every other
                // active stage, including an enabled lossy master.
                bool valveInject = IsValveInjectOnly;
                bool eqPurity = IsEqPurityActive && !IsDsdStream;
                bool fullDsp = (IsDspActive || AllowLossySauce && (_lossyMaster.Enabled || _lossyMaster.IsActive))
                    && !valveInject && !eqPurity;
                // Defaults to the raw file bytes at file width; the branches below replace them
                // with converted output when needed.
                var outBits = _bits;
                var outDataSpan = (ReadOnlySpan<byte>)src;
                var workLen = src.Length;
                var isPcmReading = false;
                // DSD, and pure direct outside Pro mode, send the file bytes untouched.
                if (IsDsdStream)
                {
                    _lastHeadroomLin = 1f;
                }
                else if (strictBypass && !_proEngineMode)
                {
                    // Exclusive bit-perfect (Direct / Hi-Res): raw container — NO DSP float path.
                    _lastHeadroomLin = 1f;
                }
                else if (strictBypass && _proEngineMode)
                {
                    // Reference + Pro: keep native integer width (never crush 24/32 → 16 only on device).
                    outBits = ResolveDspOutputBits();
                    // Pure direct in Pro mode still goes through the float guard, writing at the
                    // resolved width or 4 bytes on a float device.
                    var fmtB = outBits switch { 32 => 4, 24 => 3, _ => 2 };
                    // CA devices use Float32 native (single float notch like Radio) — else interleaved
                    // source-width vs device-width mismatch smears Direct at high rate.
                    if (output is { DeviceIsFloat: true }) fmtB = 4;
                    workLen = toReadP * _channels * fmtB;
                    EnsureDspOut(workLen);
                    isPcmReading = true;
                    ApplyProInputSafe(src, toReadP, _dspOut.AsSpan(0, workLen), outBits);
                    outDataSpan = _dspOut.AsSpan(0, workLen);
                }
                else if (eqPurity || valveInject || fullDsp
                         || _volumeTarget < 0.9995 || _replayGainMode != ReplayGainMode.Off
                         || BluetoothSafeMode || _floatThrough)
                {
                    // Any stage, volume, ReplayGain, Bluetooth or float-through sends the block
                    // through one of the float paths, chosen in the order below.
                    outBits = ResolveDspOutputBits();
                    var fmtB = outBits switch { 32 => 4, 24 => 3, _ => 2 };
                    if (output is { DeviceIsFloat: true }) fmtB = 4;
                    workLen = toReadP * _channels * fmtB;
                    EnsureDspOut(workLen);
                    _dspOutBits = outBits;
                    isPcmReading = true;
                    var dspOut = _dspOut.AsSpan(0, workLen);
                    // EQ purity, valve inject and full DSP come first, then lossy float-through,
                    // then gain-only, then volume-only.
                    if (eqPurity) ApplyEqPurity(src, toReadP, dspOut, outBits);
                    else if (valveInject) { _lastHeadroomLin = 1f; ApplyValveInject(src, toReadP, dspOut, outBits); }
                    else if (fullDsp) ApplyFullDsp(src, toReadP, dspOut, outBits);
                    else if (_floatThrough && _lossySource) ApplyFullDsp(src, toReadP, dspOut, outBits);
                    else if (_replayGainMode != ReplayGainMode.Off || BluetoothSafeMode || _floatThrough)
                        ApplyFloatGainPath(src, toReadP, dspOut, outBits);
                    else ApplyVolumeOnlyToDevice(src, toReadP, dspOut, outBits);
                    // The Bluetooth pad runs after conversion on the device-width bytes.
                    if (BluetoothSafeMode)
                        ApplyBluetoothPadDevice(dspOut, toReadP, outBits);
                    outDataSpan = dspOut;
                }

                // Converted output is metered from the device bytes; raw output from the file
                // bytes; DSD shows a fixed level.
                if (!IsDsdStream)
                {
                    // Meter Direct normalised output (can exceed 0.999), not the raw file.
                    if (isPcmReading)
                        UpdateMetersDevice(outDataSpan, toReadP, outBits);
                    else
                        UpdateMeters(src, toReadP);
                }
                else
                {
                    OutputLevelL = 0.55f;
                    OutputLevelR = 0.55f;
                }

                try
                {
                    // Converted blocks are written with their width and float flag; raw blocks use
                    // the plain write.
                    var nativeF = isPcmReading && output is { DeviceIsFloat: true };
                    var written = isPcmReading
                        ? output.Write(outDataSpan, toReadP, outBits, nativeF)
                        : output.Write(outDataSpan, toReadP);
                    // Position advances by the frames the device reported, so a short write is
                    // resent on the next turn.
                    if (written > 0)
                    {
                        consecutiveZeroWrites = 0;
                        Interlocked.Add(ref _framePos, written);
                    }
                    else
                    {
                        consecutiveZeroWrites++;
                        if (consecutiveZeroWrites > 40) { _playing = false; Failed?.Invoke("ALSA wrote 0 frames repeatedly — pump stopped to protect the system."); break; }
                        System.Threading.Thread.Sleep(5); continue;
                    }
                }
                catch (Exception ex) { _playing = false; Failed?.Invoke(ex.Message); break; }

                if ((++tickCounter & 63) == 0)
                    ProcessSafetyGuard.CheckNow("pump");
                try { Tick?.Invoke(); } catch { }
            }
        }
    }

    /// <summary>
    /// Grows each scratch buffer only when too small, to at least 256 floats.
    /// </summary>
    private void EnsureSrcWork(int inSamples, int outSamples)
    {
        if (_srcInWork is null || _srcInWork.Length < inSamples)
            _srcInWork = new float[Math.Max(inSamples, 256)];
        if (_srcOutWork is null || _srcOutWork.Length < outSamples)
            _srcOutWork = new float[Math.Max(outSamples, 256)];
    }

    /// <summary>
    /// Writes zeroed frames in the current device format, float or integer width.
    /// </summary>
    private void WriteSrcSilence(IDirectAudioOutput output, int frames)
    {
        if (frames <= 0 || !output.IsOpen) return;
        var outBits = ResolveDspOutputBits();
        bool nativeFloat = output.DeviceIsFloat;
        var fmtBytes = nativeFloat ? 4 : outBits switch { 32 => 4, 24 => 3, _ => 2 };
        var byteLen = frames * Math.Max(1, _channels) * fmtBytes;
        EnsureDspOut(byteLen);
        Array.Clear(_dspOut, 0, byteLen);
        output.Write(_dspOut.AsSpan(0, byteLen), frames, outBits, nativeFloat);
    }

    /// <summary>
    /// Runs the colour and gain chain in place on one float block. The path is picked in order:
    /// live radio, loudness A/B bypass, clean, EQ purity, valve inject, then the full colour chain.
    /// </summary>
    private void ApplyColourOnFloat(Span<float> f, int frames)
    {
        if (frames <= 0 || f.IsEmpty) return;
        var samples = frames * _channels;
        // Only the block's real samples are processed, even if the span is longer.
        if (samples > f.Length) samples = f.Length;
        f = f.Slice(0, samples); // no float-path mutation past audible frames this tick

        // PLATE / ENGINE RATE — tube, noise kernel, and OSA must see the SAME nominal rate
        // as the OS carrier (e.g. 384 kHz), never a 0.77 SRC lane.
        var colourRate = ColourProcessRate;
        // TEMPORAL (Balanced profile, default): observe only — must never prime pad/guard/lim.
        if (!_liveMode)
        {
            try
            {
                _tce.Configure(colourRate);
                _tce.Observe(f, _channels);
            }
            catch { }
        }
        // ReplayGain is applied here for every path that comes through this method.
        ApplyReplayGain(f);

        // Live radio: dedicated colour lane.
        if (_liveMode)
        {
            ApplyLiveRadioColour(f, frames, colourRate, samples);
            return;
        }

        // Lossy sources get the peak pad before any colour.
        if (AllowLossySauce)
            ApplyLossyPostOsPeakPad(f);

        // A/B bypass measures the dry signal, applies volume, then loudness makeup, so the dry
        // side can be compared at matched level.
        if (_loudnessAb.IsBypassing)
        {
            _loudnessAb.ObserveDry(f);
            if (_volumeTarget < 0.9995 || BluetoothSafeMode)
            {
                _volumeRamp.Configure(colourRate);
                var cap = ResolveBluetoothVolumeCap();
                _volumeRamp.FadeTo(cap, milliseconds: 8.0);
                _volumeRamp.Process(f);
            }
            _loudnessAb.ApplyMakeup(f);
            ApplyPostColourBus(f);
            ObserveSpectralBalance(f, frames);
            return;
        }

        // No colour stage active: only a pad, volume, the Bluetooth tone and the post bus run.
        if (!IsTubeActive && !IsEqActive && !Fx.HasColouringFx && !IsEqPurityActive
            && !(AllowLossySauce && _lossyMaster.IsActive)
            && !_midSideEq.IsActive)
        {
            // Pro with guard OFF: fixed −5.5 dB pad.
            if (_proEngineMode && !_liveMode && !_levelGuardianUser)
            {
                // Pro with the guardian off applies a fixed pad on files; with the guardian on the
                // exit guard handles level instead.
                const float padLin = 0.53088444f; // −5.5 dB
                for (var i = 0; i < samples; i++) f[i] *= padLin;
                _lastHeadroomLin = padLin;
            }
            else _lastHeadroomLin = 1f;
            ApplyBluetoothToneIfNeeded(f, colourRate);
            if (_volumeTarget < 0.9995 || BluetoothSafeMode)
            {
                _volumeRamp.Configure(colourRate);
                var cap = ResolveBluetoothVolumeCap();
                _volumeRamp.FadeTo(cap, milliseconds: 8.0);
                _volumeRamp.Process(f);
            }
            ApplyPostColourBus(f);
            // SoftCeiling runs only outside Pro mode, or with a tube, and never on live audio.
            if (!_liveMode && Fx.SoftCeiling.IsActive && (!_proEngineMode || IsTubeActive))
            {
                try
                {
                    Fx.Configure(colourRate, _channels, BluetoothSafeMode);
                    Fx.ProcessSoftCeilingOnly(f);
                }
                catch { /* FX failure must never drop audio */ }
            }
            _loudnessAb.ObserveWet(f);
            if (!_liveMode) ObserveSpectralBalance(f, frames);
            return;
        }

        if (IsEqPurityActive)
        {
            // EQ-purity: linear float EQ + adaptive linear pre-pad; IIR = legacy doubles.
            var headroomLin = SmoothHeadroomLin(ComputeEqPurityHeadroomLin(), frames, colourRate);
            // The purity pad is always 1, so smoothing only moves back toward unity.
            _lastHeadroomLin = headroomLin;
            if (headroomLin < 0.9995f)
                for (var i = 0; i < samples; i++) f[i] *= headroomLin;
            Equalizer.Configure(colourRate, _channels);
            Equalizer.SoftClipEnabled = false;
            // Linear-phase EQ copies the graphic EQ's bands each block; otherwise the graphic EQ
            // runs as is.
            if (_eqLinearPhase)
            {
                _linearPhaseEq.Configure(colourRate, _channels);
                _linearPhaseEq.SyncFrom(Equalizer);
                _linearPhaseEq.Enabled = true;
                _linearPhaseEq.Process(f);
            }
            else Equalizer.Process(f);
            // Volume runs only below unity.
            if (_volumeTarget < 0.9995)
            {
                _volumeRamp.Configure(colourRate);
                _volumeRamp.Process(f);
            }
            ApplyPostColourBus(f);
            _loudnessAb.ObserveWet(f);
            ObserveSpectralBalance(f, frames);
            return;
        }

        if (IsValveInjectOnly)
        {
            // Surgical amp: linear clean pre-volume (≤1.0) → tube → minimal residual. Off BT: no device pad.
            if (BluetoothSafeMode)
            {
                // Valve inject on Bluetooth pre-scales by the amp's pre-gain; off Bluetooth the
                // prep is unity.
                _lastHeadroomLin = BluetoothValvePreLinForActiveAmp();
                ApplyBluetoothValvePrep(f);
            }
            else ApplyValveInjectDacPrep(f);
            SyncTubeBluetoothSafe();
            Tube.Configure(colourRate, _channels);
            // Drive is scaled from a transient analysis of the same block.
            var dScale = AnalyzeTubeDriveScale(f);
            try { Tube.Process(f, dScale); } catch (Exception) { /* fault-isolate: radio/program always audible */ }
            // BT safety limit (independent tone-chain operator).
            if (BluetoothSafeMode)
                for (int i = 0; i < samples; i++)
                    f[i] = IxvoTo.Core.Dsp.AudioMath.SoftLimit(f[i]);
            // Bluetooth always runs the ramp so the volume cap is enforced.
            if (_volumeTarget < 0.9995 || BluetoothSafeMode)
            {
                _volumeRamp.Configure(colourRate);
                var vcap = ResolveBluetoothVolumeCap();
                _volumeRamp.FadeTo(vcap, milliseconds: 8.0);
                _volumeRamp.Process(f);
            }
            ApplyBluetoothToneIfNeeded(f, colourRate);
            // ampSurgical keeps mid/side, lossy master and the limiter off after the tube.
            ApplyPostColourBus(f, ampSurgical: true);
            _loudnessAb.ObserveWet(f);
            ObserveSpectralBalance(f, frames);
            return;
        }

        // Full colour path: auto-headroom is a mathematical worst-case bound ONLY — the
        // signal is never cut "to fit" its running level.
        var headroom = ComputeFullDspHeadroomLin();
        // Bluetooth with a single-ended power amp takes the warm route, with its own caps and soft
        // limit.
        var btValveWarm = BluetoothSafeMode && IsTubeActive && IsSePowerAmp(Tube.ActiveAmp);

        // Non-tube safety caps.
        if (!IsTubeActive)
        {
            // Without a tube, the guardian off with no EQ forces a fixed pad, deeper when
            // colouring FX are on; with the guardian on, FX without EQ get a milder cap.
            if (!IsEqActive && Fx.HasColouringFx && !_levelGuardianUser)
                headroom = Math.Min(headroom, 0.4466836f); // −7 dB
            else if (!IsEqActive && !_levelGuardianUser)
                headroom = Math.Min(headroom, 0.53088444f); // −5.5 dB
            // Colouring FX (no EQ) with guard ON: −1.5 dB bound.
            else if (!IsEqActive && Fx.HasColouringFx)
                headroom = Math.Min(headroom, 0.84139514f);
        }

        // Bluetooth tube paths cap headroom at the amp's pre-gain, or 89% of it outside the warm
        // route.
        if (BluetoothSafeMode && IsTubeActive)
        {
            var valvePreLin = BluetoothValvePreLinForActiveAmp();
            var hardCap = btValveWarm ? valvePreLin : valvePreLin * 0.89f;
            headroom = Math.Min(headroom, hardCap);
        }
        // BT with non-tube FX (no SE warm story): bounded worst-case pad is enough at BT max.
        // Tube path uses the valve scaffold hard-cap above instead.
        if (BluetoothSafeMode && Fx.HasColouringFx && !btValveWarm)
            headroom = Math.Min(headroom, 0.75f);

        // LEGACY RULE: when no tube, headroom is a pure analytical worst-case
        // bound. Hard-commit a lower bound on the first block instead of smoothing down.
        float targetHead;
        // Without a tube a lower bound is applied at once instead of smoothed, so the first block
        // is already padded.
        if (!IsTubeActive && headroom < _headroomSmoothedLin - 0.001f)
        {
            _headroomSmoothedLin = headroom;
            targetHead = headroom;
        }
        else targetHead = SmoothHeadroomLin(headroom, frames, colourRate);
        _lastHeadroomLin = targetHead;
        // The pad is applied before the tube so the tube sees the reduced level.
        for (var i = 0; i < samples; i++) f[i] *= targetHead;

        SyncTubeBluetoothSafe();
        Tube.Configure(colourRate, _channels);
        var dfScale = AnalyzeTubeDriveScale(f);
        try { Tube.Process(f, dfScale); } catch (Exception) { /* fault-isolate: radio/program always audible */ }
        var tubeActiveNow = IsTubeActive;

        if (btValveWarm)
            for (var i = 0; i < samples; i++)
                f[i] = IxvoTo.Core.Dsp.AudioMath.SoftLimit(f[i]);
        // EQ soft clipping is always off on this path.
        Equalizer.SoftClipEnabled = false;
        Equalizer.Configure(colourRate, _channels);
        if (_eqLinearPhase && IsEqActive)
        {
            _linearPhaseEq.Configure(colourRate, _channels);
            _linearPhaseEq.SyncFrom(Equalizer);
            _linearPhaseEq.Enabled = true;
            _linearPhaseEq.Process(f);
        }
        else if (IsEqActive) Equalizer.Process(f);

        // Tube master gets NO master SoftCeiling / StageValveWarm mid-chain.
        if (!tubeActiveNow)
        {
            // FX path (no tube): stage/night/image are true post idiom. master ceiling on clean only.
            var softWas = false;
            // FX run only without a tube; in Pro mode the user's SoftCeiling is switched off for
            // the call and restored in finally.
            try
            {
                softWas = Fx.SoftCeilingEnabled;
                if (_proEngineMode)
                {
                    // Pro desk leaves user's SoftCeiling DSP OFF — its own TP exit matrix handles ceiling.
                    Fx.SoftCeilingEnabled = false;
                }
                Fx.StageValveWarm = 0f;
                Fx.SetStageTubeLink(Tube.Model, false);
                Fx.Configure(colourRate, _channels, BluetoothSafeMode);
                Fx.Process(f);
            }
            catch { /* FX registry failure must never drop audio */ }
            finally
            {
                if (_proEngineMode)
                {
                    // The USER's SoftCeiling value is restored here so the Post Amp Direct card stays truthful.
                    try { Fx.SoftCeilingEnabled = softWas; } catch { }
                }
            }
        }

        // Volume always runs here; on Bluetooth it fades to the capped volume first.
        _volumeRamp.Configure(colourRate);
        if (BluetoothSafeMode)
        {
            // BT safety limit: never exceed the BT volume cap.
            var btCap = ResolveBluetoothVolumeCap(btValveWarm);
            _volumeRamp.FadeTo(btCap, milliseconds: 8.0);
        }
        _volumeRamp.Process(f);

        // Non-SE warm bottles: still bound to BT ceiling (tube branch above only covers SE power).
        if (BluetoothSafeMode && !btValveWarm)
            for (var i = 0; i < samples; i++)
                f[i] = IxvoTo.Core.Dsp.AudioMath.SoftLimit(f[i]);

        ApplyBluetoothToneIfNeeded(f, colourRate);
        // The tube flag is passed as ampSurgical, so a tube path skips the later limiter stages.
        ApplyPostColourBus(f, tubeActiveNow);
        _loudnessAb.ObserveWet(f);
        ObserveSpectralBalance(f, frames);
    }

    /// <summary>Pro non-tube catch-all: exclusive-safe lossless input limit, then pad+limit on float.</summary>
    private void ApplyProInputSafe(ReadOnlySpan<byte> src, int frames, Span<byte> dest, int outBits)
    {
        // Measures the block's true peak and scales down only if it passes the fixed ceiling. A
        // peak of 1.0 gives a 0.794 pad; a peak of 2.0 would give 0.397 and is raised to the 0.501
        // floor.
        var n = frames * _channels;
        if (n <= 0) return;
        EnsureFloatWork(n);
        var d = _floatWork.AsSpan(0, n);
        IntegerToFloat(src, d);
        var rawPeak = ProAudioPipeline.MeasureTruePeakLin(d, Math.Max(1, _channels));
        const float radioCeil = 0.7943282f; // −2 dB
        // pad only; exit pad + limit own the final ceiling
        float inPad = 1f;
        if (rawPeak > radioCeil && rawPeak > 1e-12f) inPad = radioCeil / rawPeak;
        // floor −6 dB
        if (inPad < 0.5011872f) inPad = 0.5011872f;
        if (inPad < 0.9995f)
            for (var i = 0; i < n; i++) d[i] *= inPad;
        _lastHeadroomLin = inPad;
        // Volume runs only below unity, then conversion without soft limit.
        if (_volumeTarget < 0.9995)
        {
            _volumeRamp.Configure(_sampleRate > 0 ? _sampleRate : 44100);
            _volumeRamp.Process(d);
        }
        FloatToDevicePcm(d, dest, outBits, softLimit: false);
    }

    private void ApplyLiveRadioColour(Span<float> f, int frames, int rate, int samples)
    {
        // guard OFF + W/H/B: NO analytical pad at all
        if (!IsTubeActive && !IsEqActive && !Fx.HasColouringFx && !IsEqPurityActive)
        {
            // No colour on a live stream: only volume or the Bluetooth cap, no pad.
            if (_volumeTarget < 0.9995 || BluetoothSafeMode)
            {
                _volumeRamp.Configure(rate);
                var cap = ResolveBluetoothVolumeCap();
                _volumeRamp.FadeTo(cap, milliseconds: 8.0);
                _volumeRamp.Process(f);
            }
            _lastHeadroomLin = 1f;
            return;
        }

        // Tube on live audio: Bluetooth pre-gain, valve prep, or the smoothed analytic pad, then
        // the tube and optional EQ.
        if (IsTubeActive)
        {
            if (BluetoothSafeMode)
            {
                _lastHeadroomLin = BluetoothValvePreLinForActiveAmp();
                ApplyBluetoothValvePrep(f);
            }
            else if (IsValveInjectOnly)
            {
                ApplyValveInjectDacPrep(f);
            }
            else
            {
                var headroom = SmoothHeadroomLin(ComputeFullDspHeadroomLin(), frames, rate);
                _lastHeadroomLin = headroom;
                if (headroom < 0.9995f)
                    for (var i = 0; i < samples; i++) f[i] *= headroom;
            }
            SyncTubeBluetoothSafe();
            Tube.Configure(rate, _channels);
            try { Tube.Process(f, AnalyzeTubeDriveScale(f)); } catch { }
            if (IsEqActive)
            {
                Equalizer.Configure(rate, _channels);
                Equalizer.SoftClipEnabled = false;
                if (_eqLinearPhase)
                {
                    _linearPhaseEq.Configure(rate, _channels);
                    _linearPhaseEq.SyncFrom(Equalizer);
                    _linearPhaseEq.Enabled = true;
                    _linearPhaseEq.Process(f);
                }
                else Equalizer.Process(f);
            }
            if (BluetoothSafeMode)
                for (var i = 0; i < samples; i++)
                    f[i] = IxvoTo.Core.Dsp.AudioMath.SoftLimit(f[i]);
        }
        else if (IsEqActive || Fx.HasColouringFx)
        {
            // EQ / FX colour WITHOUT tube: no analytical pad on live radio.
            if (IsEqActive)
            {
                // EQ or FX on live audio without a tube run with no pad and with SoftCeiling
                // forced off.
                Equalizer.Configure(rate, _channels);
                Equalizer.SoftClipEnabled = false;
                Equalizer.Process(f);
            }
            if (Fx.HasColouringFx)
            {
                try
                {
                    Fx.SoftCeilingEnabled = false;
                    Fx.Configure(rate, _channels, BluetoothSafeMode);
                    Fx.Process(f);
                }
                catch { /* FX must never drop audio */ }
            }
        }

        // Volume is applied last, capped on Bluetooth.
        if (_volumeTarget < 0.9995 || BluetoothSafeMode)
        {
            _volumeRamp.Configure(rate);
            if (BluetoothSafeMode)
                _volumeRamp.FadeTo(ResolveBluetoothVolumeCap(), milliseconds: 8.0);
            _volumeRamp.Process(f);
        }
    }

    /// <summary>Internal normalized spectrum analysis for balance UI (observe-only; never alters colour).</summary>
    private void ObserveSpectralBalance(Span<float> f, int frames)
    {
        // Behind-the-scenes analysis only — UI reads SpectralBalance* on send/meters tick.
        try
        {
            // Live audio is never analysed.
            if (_liveMode) return;
            int rate = ColourProcessRate > 0 ? ColourProcessRate : _sampleRate;
            if (rate <= 0) rate = 44100;
            _spectralBalance.Configure(rate, Math.Max(1, _channels));
            _spectralBalance.Process(f, frames);
        }
        catch { }
    }

    /// <summary>valve_inject with BT operator: clean headroom → single forward tube pump.</summary>
    private void ApplyBluetoothValvePrep(Span<float> f)
    {
        // Multiplies by the amp's pre-gain; does nothing off Bluetooth.
        if (!BluetoothSafeMode || f.IsEmpty) return;
        float pre = BluetoothValvePreLinForActiveAmp();
        for (int i = 0; i < f.Length; i++) f[i] *= pre;
    }

    /// <summary>BT-safe operator cap (amp-aware). SE power amps get the lower cap.</summary>
    private float ResolveBluetoothVolumeCap(bool? sePowerBt = null)
    {
        // Returns the volume target, capped on Bluetooth at a lower level for single-ended power
        // amps.
        var vol = (float)_volumeTarget;
        if (!BluetoothSafeMode) return vol;
        var cap = (sePowerBt ?? (IsTubeActive && IsSePowerAmp(Tube.ActiveAmp)))
                   ? BluetoothVolumeCapSeLin
                   : BluetoothVolumeCapLin;
        return Math.Min(vol, cap);
    }

    /// <summary>Surgical-amp BT pre-plate linear (headroom only). NO device pad — AD limiter / TP exit own the ceiling.</summary>
    private float BluetoothValvePreLinForActiveAmp()
    {
        // Picks a pre-gain by amp: 845 single-ended, other single-ended power amps and custom DHT,
        // line amps and line bottles, and a default for the rest.
        if (!BluetoothSafeMode) return 1f;
        try
        {
            var amp = Tube.ActiveAmp;
            // WE 845 SE: 448 mVrms at 10 V.
            if (amp == Core.Dsp.Tube.TubeAmpId.We845Se) return BluetoothValvePreLinSe845;
            // Other 300B/45/2A3/845 SE power amps.
            if (amp != Core.Dsp.Tube.TubeAmpId.None && IsSePowerAmp(amp)) return BluetoothValvePreLinSe;
            if (amp == Core.Dsp.Tube.TubeAmpId.None)
            {
                if (Tube.Profile.IsDht) return BluetoothValvePreLinSe; // custom SE DHT
            }
            if (amp != Core.Dsp.Tube.TubeAmpId.None && Core.Dsp.Tube.TubeAmpCatalog.IsLineAmp(amp)) return BluetoothValvePreLinLine;
            if (amp == Core.Dsp.Tube.TubeAmpId.None && Tube.ReferencePre) return BluetoothValvePreLinLine;
            if (amp == Core.Dsp.Tube.TubeAmpId.None && IsLineBottle(Tube.Model)) return BluetoothValvePreLinLine;
        }
        catch { }
        return BluetoothValvePreLin; // compat bottles + unknown
    }

    /// <summary>
    /// The single-ended power amp list used for Bluetooth caps and pre-gains.
    /// </summary>
    private static bool IsSePowerAmp(Core.Dsp.Tube.TubeAmpId amp) => amp is
        Core.Dsp.Tube.TubeAmpId.We300bSe or Core.Dsp.Tube.TubeAmpId.A3Se
        or Core.Dsp.Tube.TubeAmpId.Kt88SeTriode or Core.Dsp.Tube.TubeAmpId.El34SeTriode
        or Core.Dsp.Tube.TubeAmpId.We845Se;

    private static bool IsLineBottle(Core.Dsp.Tube.TubeModelId id) => id is
        Core.Dsp.Tube.TubeModelId.Dj8 or Core.Dsp.Tube.TubeModelId.Au7 or Core.Dsp.Tube.TubeModelId.At7
        or Core.Dsp.Tube.TubeModelId.Ax7 or Core.Dsp.Tube.TubeModelId.Sn7 or Core.Dsp.Tube.TubeModelId.Ef86
        or Core.Dsp.Tube.TubeModelId.Sl7 or Core.Dsp.Tube.TubeModelId.E5687;

    private void SyncTubeBluetoothSafe()
    {
        try { Tube.BluetoothSafeMode = BluetoothSafeMode; } catch { }
    }

    /// <summary>HDMI / DisplayPort / GPU audio endpoints (never exclusive DAC targets).</summary>
    internal static bool IsLikelyDisplayAudio(string? idOrName)
    {
        // True when the device policy marks display audio or the id or name contains a display
        // marker, ignoring case.
        if (string.IsNullOrWhiteSpace(idOrName)) return false;
        if (DacPlaybackHints.Get(idOrName)?.IsDisplayAudio == true) return true;
        string[] markers = { "hdmi", "nvidia", "HDA ATI", "HDA AMD", "DisplayPort", "DP," };
        foreach (var marker in markers)
        {
            if (idOrName.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Device-facing sample width for the float → PCM exit.</summary>
    private int ResolveDspOutputBits()
    {
        // Bluetooth writes 32-bit float or 16-bit; an open device uses float or its container
        // width, lossy files dropping to 24 or 16; with no device, lossy files use 24 and others
        // at least 24.
        if (BluetoothSafeMode)
            return _output is { IsOpen: true, DeviceIsFloat: true } ? 32 : 16;
        if (_output is { IsOpen: true })
        {
            if (_output.DeviceIsFloat) return 32;
            var container = _output.DeviceContainerBits;
            if (_lossySource && !_liveMode) return container < 24 ? 16 : 24;
            return container >= 32 ? 32 : container >= 24 ? 24 : 16;
        }
        if (_lossySource && !_liveMode) return 24;
        return _bits < 24 ? 24 : _bits;
    }

    /// <summary>BT HQ resampler: land on codec-friendly 44.1 or 48 kHz (SRC already runs).</summary>
    private static int PreferBluetoothCodecRate(int sourceRateHz)
    {
        // 44.1 and 48 kHz pass through; 88.2, 176.4 and 352.8 kHz go to 44100; every other rate,
        // and a missing rate, goes to 48000.
        if (sourceRateHz <= 0) return 48000;
        if (sourceRateHz is 44100 or 48000) return sourceRateHz;
        return sourceRateHz switch
        {
            88200 or 176400 or 352800 => 44100,
            _ => 48000
        };
    }

    /// <summary>BT tone stage: near-silent blocks are cleared; otherwise the BT tone EQ runs.</summary>
    private void ApplyBluetoothToneIfNeeded(Span<float> f, int rate)
    {
        if (!BluetoothSafeMode || f.IsEmpty) return;
        // Stops scanning once a sample passes the threshold; a block that never reaches it is
        // cleared instead of being toned.
        float peak = 0f;
        for (int i = 0; i < f.Length; i++)
        {
            var a = MathF.Abs(f[i]);
            if (a > peak) peak = a;
            if (peak > 2e-4f) break;
        }
        if (peak < 2e-4f) { f.Clear(); return; }
        try { _btTone.Configure(rate > 0 ? rate : 48000, Math.Max(1, _channels)); _btTone.Process(f); }
        catch { /* tone must never drop audio */ }
    }

    private void ApplyVolumeOnlyToDevice(ReadOnlySpan<byte> src, int frames, Span<byte> dest, int outBits)
    {
        // Volume-only path: integer to float, Bluetooth tone, capped fade, conversion.
        var n = frames * _channels;
        if (n <= 0) return;
        EnsureFloatWork(n);
        var d = _floatWork.AsSpan(0, n);
        IntegerToFloat(src, d);
        ApplyBluetoothToneIfNeeded(d, _sampleRate);
        _volumeRamp.Configure(_sampleRate);
        var cap = ResolveBluetoothVolumeCap();
        _volumeRamp.FadeTo(cap, milliseconds: 8.0);
        _volumeRamp.Process(d);
        FloatToDevicePcm(d, dest, outBits, softLimit: BluetoothSafeMode);
    }

    /// <summary>BT HR path (non-DSD): device-matched pad so gain isn't undone by int round + TPDF.</summary>
    private void ApplyBluetoothPadDevice(Span<byte> data, int frames, int bits)
    {
        if (frames <= 0) return;
        // Applies the fixed Bluetooth pad in the device format: float, 16, packed 24 or 32 bits.
        float pad = BluetoothPadLin;
        if (_output is { IsOpen: true, DeviceIsFloat: true }) { PcmGain.ApplyF32(data, pad); return; }
        if (bits == PcmFormat.BitsS16) { PcmGain.ApplyS16(data, pad); return; }
        if (bits == PcmFormat.BitsS24) { PcmGain.ApplyS24Packed(data, pad); return; }
        if (bits == PcmFormat.BitsS32) { PcmGain.ApplyS32(data, pad); return; }
    }

    private void ApplyFloatGainPath(ReadOnlySpan<byte> src, int frames, Span<byte> dest, int outBits)
    {
        var n = frames * _channels;
        if (n <= 0) return;
        EnsureFloatWork(n);
        var d = _floatWork.AsSpan(0, n);
        IntegerToFloat(src, d);
        // ReplayGain, Bluetooth tone, then volume only below unity or on Bluetooth.
        ApplyReplayGain(d);
        ApplyBluetoothToneIfNeeded(d, _sampleRate);
        if (_volumeTarget < 0.9995 || BluetoothSafeMode)
        {
            _volumeRamp.Configure(_sampleRate);
            if (BluetoothSafeMode)
            {
                var cap = ResolveBluetoothVolumeCap();
                _volumeRamp.FadeTo(cap, milliseconds: 8.0);
            }
            _volumeRamp.Process(d);
        }
        // BT non-Pro: soft-limit peaks above 1.0 before the device clamp.
        if (BluetoothSafeMode && !_proEngineMode)
            for (var i = 0; i < n; i++)
                d[i] = IxvoTo.Core.Dsp.AudioMath.SoftLimit(d[i]);
        // Outside Pro mode Bluetooth soft-limits both here and at quantise.
        FloatToDevicePcm(d, dest, outBits, softLimit: BluetoothSafeMode && !_proEngineMode);
    }

    private void ApplyReplayGain(Span<float> f)
    {
        // Skips the multiply when off or within 1e-5 of unity.
        if (_replayGainMode == ReplayGainMode.Off || Math.Abs(_rgLin - 1f) < 1e-5f) return;
        var rg = _rgLin;
        for (var i = 0; i < f.Length; i++) f[i] *= rg;
    }

    private void ApplyValveInject(ReadOnlySpan<byte> src, int frames, Span<byte> dest, int outBits)
    {
        var n = frames * _channels;
        if (n <= 0) return;
        EnsureFloatWork(n);
        var d = _floatWork.AsSpan(0, n);
        IntegerToFloat(src, d);
        // Valve inject from file bytes: ReplayGain, prep, tube, Bluetooth limit, volume, post bus,
        // then conversion.
        ApplyReplayGain(d);
        if (BluetoothSafeMode) ApplyBluetoothValvePrep(d);
        else ApplyValveInjectDacPrep(d);
        SyncTubeBluetoothSafe();
        Tube.Configure(_sampleRate, _channels);
        var scale = AnalyzeTubeDriveScale(d);
        try { Tube.Process(d, scale); } catch (Exception) { /* fault-isolate: radio/program always audible */ }
        if (BluetoothSafeMode)
            for (var i = 0; i < n; i++)
                d[i] = IxvoTo.Core.Dsp.AudioMath.SoftLimit(d[i]);
        if (_volumeTarget < 0.9995 || BluetoothSafeMode)
        {
            _volumeRamp.Configure(_sampleRate);
            var cap = ResolveBluetoothVolumeCap();
            _volumeRamp.FadeTo(cap, milliseconds: 8.0);
            _volumeRamp.Process(d);
        }
        ApplyPostColourBus(d, ampSurgical: true);
        _loudnessAb.ObserveWet(d);
        FloatToDevicePcm(d, dest, outBits, softLimit: BluetoothSafeMode);
    }

    private void ApplyValveInjectDacPrep(Span<float> f)
    {
        // BT-only operator; unity when BT is off.
        if (f.IsEmpty) return;
        // Pre-gain is 1 off Bluetooth, so the multiply is skipped.
        float pre = ValveInjectDacPreLin();
        _lastHeadroomLin = pre;
        if (pre >= 0.9995f) return;
        for (int i = 0; i < f.Length; i++) f[i] *= pre;
    }

    /// <summary>BT-only linear pre for valve_inject (drive/rate-aware). Off = 1.0 (zero loss).</summary>
    private float ValveInjectDacPreLin()
    {
        // Bluetooth example: drive 0.5 at 96000 Hz gives 2.225 dB, so the pre-gain is
        // 10^(−2.225/20) ≈ 0.774.
        if (!BluetoothSafeMode) return 1.0f;
        float drive = Math.Clamp(Tube.Drive, 0f, 1f);
        float db = 1.8f + 0.55f * drive;
        int sr = ColourProcessRate > 0 ? ColourProcessRate : _sampleRate;
        if (sr >= 176400) db += 0.3f;
        else if (sr >= 88200) db += 0.15f;
        db = Math.Clamp(db, 1.5f, 2.8f);
        return MathF.Pow(10f, -db / 20f);
    }

    private void ApplyFullDsp(ReadOnlySpan<byte> src, int frames, Span<byte> dest, int outBits)
    {
        var n = frames * _channels;
        if (n <= 0) return;
        EnsureFloatWork(n);
        var d = _floatWork.AsSpan(0, n);
        IntegerToFloat(src, d);
        // Full DSP from file bytes reuses the float chain.
        ApplyColourOnFloat(d, frames);
        FloatToDevicePcm(d, dest, outBits, softLimit: BluetoothSafeMode);
    }

    private void ApplyEqPurity(ReadOnlySpan<byte> src, int frames, Span<byte> dest, int outBits)
    {
        var n = frames * _channels;
        if (n <= 0) return;
        EnsureDoubleWork(n);
        EnsureFloatWork(n);
        var d = _doubleWork.AsSpan(0, n);
        var f = _floatWork.AsSpan(0, n);
        // EQ purity works in double precision for ReplayGain and IIR EQ; linear-phase EQ runs on
        // floats.
        IntegerToDouble(src, d);
        if (_replayGainMode != ReplayGainMode.Off && Math.Abs(_rgLin - 1f) >= 1e-5f)
        {
            var rg = (double)_rgLin;
            for (var i = 0; i < n; i++) d[i] *= rg;
        }
        // EQ-PURITY: linear headroom (unity), then double IIR or linear-phase FIR.
        var headroomLin = SmoothHeadroomLin(ComputeEqPurityHeadroomLin(), frames, ColourProcessRate);
        _lastHeadroomLin = headroomLin;
        if (headroomLin < 0.9995f)
            for (var i = 0; i < n; i++) d[i] *= headroomLin;
        // Linear phase:FIR on float lane; IIR old path stays double-EQ.
        Equalizer.Configure(ColourProcessRate, _channels);
        Equalizer.SoftClipEnabled = false;
        if (_eqLinearPhase)
        {
            for (var i = 0; i < n; i++) f[i] = (float)d[i];
            _linearPhaseEq.Configure(ColourProcessRate, _channels);
            _linearPhaseEq.SyncFrom(Equalizer);
            _linearPhaseEq.Enabled = true;
            _linearPhaseEq.Process(f);
        }
        else
        {
            Equalizer.ProcessDouble(d);
            for (var i = 0; i < n; i++) f[i] = (float)d[i];
        }
        // Below unity the volume ramp runs; at unity it is set to exactly 1.
        if (_volumeTarget < 0.9995)
        {
            _volumeRamp.Configure(_sampleRate);
            _volumeRamp.Process(f);
        }
        else
        {
            _volumeRamp.Configure(_sampleRate);
            _volumeRamp.SetImmediate(1f);
        }
        ApplyPostColourBus(f);
        FloatToDevicePcm(f, dest, outBits, softLimit: false);
    }

    /// <summary>
    /// Grows the float scratch only when too small.
    /// </summary>
    private void EnsureFloatWork(int samples)
    {
        if (_floatWork is null || _floatWork.Length < samples) _floatWork = new float[samples];
    }

    private void EnsureDoubleWork(int samples)
    {
        if (_doubleWork is null || _doubleWork.Length < samples) _doubleWork = new double[samples];
    }

    private void EnsureDspOut(int bytes)
    {
        if (_dspOut is null || _dspOut.Length < bytes) _dspOut = new byte[bytes];
    }

    /// <summary>
    /// Converts by the file width; 24-bit past the end of the data becomes 0.
    /// </summary>
    private void IntegerToDouble(ReadOnlySpan<byte> data, Span<double> d)
    {
        var count = d.Length;
        if (_bits == PcmFormat.BitsS16)
        {
            var s16 = MemoryMarshal.Cast<byte, short>(data);
            for (var i = 0; i < count && i < s16.Length; i++) d[i] = s16[i] / 32768.0;
        }
        else if (_bits == PcmFormat.BitsS24)
        {
            for (var i = 0; i < count; i++)
            {
                var off = i * 3;
                if (off + 2 >= data.Length) { d[i] = 0; continue; }
                var v = data[off] | (data[off + 1] << 8) | (data[off + 2] << 16);
                if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                d[i] = v / 8388608.0;
            }
        }
        else if (_bits == PcmFormat.BitsS32)
        {
            var s32 = MemoryMarshal.Cast<byte, int>(data);
            for (var i = 0; i < count && i < s32.Length; i++) d[i] = s32[i] / 2147483648.0;
        }
    }

    /// <summary>
    /// Float data is copied as is, zero-filling any shortfall; integer data is scaled by width.
    /// </summary>
    private void IntegerToFloat(ReadOnlySpan<byte> data, Span<float> f)
    {
        var count = f.Length;
        if (_floatThrough || _isFloat)
        {
            var raw = MemoryMarshal.Cast<byte, float>(data);
            var n = Math.Min(count, raw.Length);
            raw.Slice(0, n).CopyTo(f.Slice(0, n));
            if (n < count) f.Slice(n).Clear();
            return;
        }
        if (_bits == PcmFormat.BitsS16)
        {
            var s16 = MemoryMarshal.Cast<byte, short>(data);
            for (var i = 0; i < count && i < s16.Length; i++) f[i] = s16[i] / 32768f;
        }
        else if (_bits == PcmFormat.BitsS24)
        {
            for (var i = 0; i < count; i++)
            {
                var off = i * 3;
                if (off + 2 >= data.Length) { f[i] = 0; continue; }
                var v = data[off] | (data[off + 1] << 8) | (data[off + 2] << 16);
                if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                f[i] = v / 8388608f;
            }
        }
        else if (_bits == PcmFormat.BitsS32)
        {
            var s32 = MemoryMarshal.Cast<byte, int>(data);
            for (var i = 0; i < count && i < s32.Length; i++) f[i] = s32[i] / 2147483648f;
        }
    }

    private static bool IsLossyEngineLabel(string? label)
    {
        // Null or empty labels are not lossy; a lossless reading always wins over a lossy one.
        if (string.IsNullOrEmpty(label)) return false;
        if (Core.Audio.JalsafenMedia.JalsafenLossyGate.LooksLossless(label)) return false;
        return Core.Audio.JalsafenMedia.JalsafenLossyGate.LooksLossy(label);
    }

    /// <summary>
    /// 44.1/48k → 88.2 (not exotic 352.8 first), then 96 if cap allows,
    /// then 176.4, then 192 (or Max hardware). Prefer 96k before 192 on 48k lanes for zip/gain.
    /// </summary>
    private static int ResolveLossyClarityRate(int sourceRate, int deviceMaxHz)
    {
        if (sourceRate <= 0) return 0;
        var devCap = deviceMaxHz > 0 ? deviceMaxHz : 192_000;
        var dbl = sourceRate * 2;
        var desired = dbl;
        if (sourceRate <= 48_000 && devCap >= 96_000)
            desired = Math.Max(dbl, 96_000);
        int[] ladder = { 88_200, 96_000, 176_400, 192_000, 352_800, 384_000 };

        var target = 0;
        foreach (var hz in ladder)
        {
            if (hz > sourceRate && hz <= devCap && hz >= desired) { target = hz; break; }
            if (hz > sourceRate && hz <= devCap) target = hz;
        }
        if (target <= 0 && dbl <= devCap) target = dbl;
        if (target <= sourceRate) return 0;
        return target;
    }

    /// <summary>
    /// Soft knee only — no hard clamp-to-0.97 (flat cap = brick wall).
    /// Knee starts 0.985; rounds to ~0.995.
    /// </summary>
    private static float SoftDigitalExit(float x)
    {
        // Magnitudes up to 0.995 come out unchanged (x = 0.99 gives t = 0.5 and 0.99); larger ones
        // are held at ±0.995.
        var ax = MathF.Abs(x);
        if (ax <= 0.985f) return x;
        if (ax >= 0.995f) return !float.IsNegative(x) ? 0.995f : -0.995f;
        var t = (ax - 0.985f) / (0.995f - 0.985f);
        var soft = 0.985f + (0.995f - 0.985f) * t;
        return !float.IsNegative(x) ? soft : -soft;
    }

    /// <summary>Apply headroom smoothing + post-chain soft peak pad; called once per output block.</summary>
    private void FloatToDevicePcm(
        Span<float> f, Span<byte> dest, int outBits, bool softLimit = true)
    {
        // Converts one float block to device bytes; in Pro mode it first applies the guardian or
        // true-peak pads.
        var n = f.Length;
        var nativeFloat = _output is { IsOpen: true, DeviceIsFloat: true };
        if (_proEngineMode && n > 0)
        {
            var ch = Math.Max(1, _channels);
            var frames = n / ch;
            var wr = _sampleRate > 0 ? _sampleRate : ColourProcessRate;
            // Post-process guard pad.
            float lim;
            // Ceiling by path: tube, EQ or target, live, or clean file.
            if (IsTubeActive) lim = 0.84139514f;
            else if (IsEqActive || IsEqPurityActive || _speakerTarget.IsActive || _headphoneTarget.IsActive)
                lim = 0.8128305f;
            else if (_liveMode) lim = FullDspHeadroomLin;
            else lim = 0.7943282f; // Pro clean non-EQ: pad → −2 dB
            // The pad is a GUARD (protect the limiter), not a default cut on clean program.
            if (_levelGuardianUser)
            {
                // Guardian on: the guardian runs, then a clean true-peak pad on files.
                _levelGuardian.Enabled = true;
                _levelGuardian.CeilingLin = lim;
                _levelGuardian.MaxMakeupLin = 1f;
                _levelGuardian.Configure(wr);
                _levelGuardian.Apply(f, Math.Max(1, _channels), wr);
                if (!_liveMode)
                    ProAudioPipeline.ApplyCleanTruePeakPad(f, ch, lim);
            }
            else if (!_liveMode)
            {
                // Unity path: TP pad, then smoothed exit pad.
                ProAudioPipeline.ApplyCleanTruePeakPad(f, ch, lim);
                // Guardian off on files: true-peak pad, then the smoothed exit pad.
                _exitPeakPad.Apply(f, frames, wr, lim);
            }
        }

        // One quantize → one TPDF. Soft-limit uses stereo link where entitled — see
        // ProAudioPipeline.PreferSoftLimitOnQuantize (don't clamp clean 16-bit bit-parity).
        var limitQuant = softLimit && !_liveMode
                         && (!_proEngineMode
                             || ProAudioPipeline.PreferSoftLimitOnQuantize(outBits, nativeFloat, BluetoothSafeMode));

        // Float devices get float samples, soft-limited or held at the digital exit.
        if (nativeFloat)
        {
            var devF = MemoryMarshal.Cast<byte, float>(dest);
            var c = Math.Min(n, devF.Length);
            for (var i = 0; i < c; i++)
            {
                var v = limitQuant ? IxvoTo.Core.Dsp.AudioMath.SoftLimit(f[i]) : SoftDigitalExit(f[i]);
                devF[i] = v;
            }
            return;
        }

        // Integer exit width: 32, 24, or 16.
        var bits = outBits >= 32 ? 32 : outBits >= 24 ? 24 : 16;
        // Noise-shape 24-bit *lossy* exits — adaptive, never the default lossless/SRC path.
        bool ns24 = _noiseShape24Lossy && AllowLossySauce && bits == 24 && !_liveMode;
        // Noise shaping only for 24-bit lossy files; DC handling for files in Pro or Bluetooth
        // mode.
        bool dc = !_liveMode && (BluetoothSafeMode || _proEngineMode);
        // Radio/live is insurance anchor — no quality-scaled TPDF that can steal low bits.
        bool adaptive = !_liveMode || bits <= 16;
        // Adaptive colour TPDF forced on 16-bit BT HR presentation. Never when BT off.
        bool btColour16 = BluetoothSafeMode && bits == 16;
        // A new dither is built when width, shaping or adaptive mode change.
        if (_dspDither is null || _dspDither.BitsPerSample != bits
            || (bits == 24 && _dspDither.NoiseShape24 != ns24)
            || _dspDither.Adaptive != adaptive)
            _dspDither = new TpdfDither(bits, _channels, _sampleRate, dc, noiseShape24: ns24, adaptive: adaptive, bluetoothAth: btColour16);
        var bytesPerSample = bits == 32 ? 4 : bits == 24 ? 3 : 2;
        var need = n * bytesPerSample;
        // Converts only if the destination can hold all samples.
        if (dest.Length >= need)
            _dspDither.FloatToPcm(f, dest[..need], limitQuant);
        try { if (_dspDither is not null) _sonicId.Set("aed", _dspDither.ReportLabel, 0, _dspDither.LastDitherScale, 0.05f, true); } catch { }
    }

    /// <summary>
    /// Meters raw file bytes at file width.
    /// </summary>
    private void UpdateMeters(ReadOnlySpan<byte> data, int frames)
    {
        UpdateMetersDevice(data, frames, _bits);
    }

    /// <summary>VU/clip off the actual float presentation buffer (Direct Pure meters === headers).</summary>
    private void UpdateMetersFloat(ReadOnlySpan<float> interleaved, int frames)
    {
        if (frames <= 0 || interleaved.IsEmpty) return;
        var ch = Math.Max(1, _channels);
        float peakL = 0f, peakR = 0f;
        // One peak-hold decay for both meters and program state → Direct = Radio feel.
        _clipPeakL *= 0.92f;
        _clipPeakR *= 0.92f;
        // Reads only whole frames within the given length; peaks are clamped to 1.
        var limit = Math.Min(interleaved.Length, frames * ch);
        for (int i = 0; i + ch - 1 < limit; i += ch)
        {
            float al = MathF.Abs(interleaved[i]);
            if (al > peakL) peakL = al;
            if (ch > 1)
            {
                float ar = MathF.Abs(interleaved[i + 1]);
                if (ar > peakR) peakR = ar;
            }
        }
        if (peakL > 1f) peakL = 1f;
        if (peakR > 1f) peakR = 1f;
        OutputLevelL = peakL;
        OutputLevelR = ch > 1 ? peakR : peakL;
        if (peakL > _clipPeakL) _clipPeakL = peakL;
        if (OutputLevelR > _clipPeakR) _clipPeakR = OutputLevelR;
    }

    /// <summary>
    /// Decays the peak holds, then reads left and right peaks by format.
    /// </summary>
    private void UpdateMetersDevice(ReadOnlySpan<byte> data, int frames, int bits)
    {
        if (frames <= 0) return;
        float peakL = 0f, peakR = 0f;
        // Same peak-hold decay as UpdateMetersFloat — shared program truth.
        _clipPeakL *= 0.92f;
        _clipPeakR *= 0.92f;
        if (_output is { DeviceIsFloat: true } && bits >= 32 && data.Length >= frames * _channels * 4)
        {
            var f = MemoryMarshal.Cast<byte, float>(data);
            for (var i = 0; i + 1 < f.Length; i += _channels)
            {
                peakL = Math.Max(peakL, Math.Abs(f[i]));
                if (_channels > 1) peakR = Math.Max(peakR, Math.Abs(f[i + 1]));
            }
        }
        else if (bits == PcmFormat.BitsS16)
        {
            var s = MemoryMarshal.Cast<byte, short>(data);
            for (var i = 0; i + 1 < s.Length; i += _channels)
            {
                peakL = Math.Max(peakL, Math.Abs(s[i] / 32768f));
                if (_channels > 1) peakR = Math.Max(peakR, Math.Abs(s[i + 1] / 32768f));
            }
        }
        else if (bits == PcmFormat.BitsS24)
        {
            // 24-bit reads per frame at packed offsets.
            var slot = _channels * 3;
            for (var i = 0; i < frames; i++)
            {
                var off = i * slot;
                peakL = Math.Max(peakL, AbsS24(data, off) / 8388608f);
                if (_channels > 1) peakR = Math.Max(peakR, AbsS24(data, off + 3) / 8388608f);
            }
        }
        else if (bits == PcmFormat.BitsS32)
        {
            var s = MemoryMarshal.Cast<byte, int>(data);
            for (var i = 0; i + 1 < s.Length; i += _channels)
            {
                peakL = Math.Max(peakL, Math.Abs(s[i] / 2147483648f));
                if (_channels > 1) peakR = Math.Max(peakR, Math.Abs(s[i + 1] / 2147483648f));
            }
        }
        OutputLevelL = peakL;
        OutputLevelR = _channels > 1 ? peakR : peakL;
        if (peakL > _clipPeakL) _clipPeakL = peakL;
        if (OutputLevelR > _clipPeakR) _clipPeakR = OutputLevelR;
    }

    /// <summary>
    /// Returns the magnitude of a packed 24-bit sample, or 0 past the end.
    /// </summary>
    private static float AbsS24(ReadOnlySpan<byte> data, int off)
    {
        if (off + 2 >= data.Length) return 0f;
        var v = data[off] | (data[off + 1] << 8) | (data[off + 2] << 16);
        if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
        return Math.Abs(v);
    }
}
