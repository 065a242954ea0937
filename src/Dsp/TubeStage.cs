/*
 * Runs a TubeColorEngine as an in-place effect on interleaved float audio. Each setting is kept in
 * a field and forwarded to the engine whenever one exists, so values set before the engine is
 * built are not lost. Model, amp and sample-rate changes run under _swapGate; a model or amp
 * switch seeds topology defaults and then starts a crossfade. Process blends from either the held
 * last output frame or a dry snapshot into the new sound. The oversampling factor comes from the
 * sample rate, the active amp's circuit, Bluetooth-safe mode and the high-fidelity flag.
 */
using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Dsp;

/// <summary>Tube preamp stage on float, interleaved PCM after the EQ.</summary>
public sealed partial class TubeStage
{
    private bool _enabled;
    private TubeColorEngine? _engine;
    private TubeModelId _model;
    private TubeUlMode _ulMode;
    private TubeBiasMode _biasMode;
    private TubeInterstageMode _interstageMode;
    private bool _productSpeakerActive;
    private AmpSpeakerModel? _productSpeaker;
    private bool _valveOnly;
    private bool _referencePre;
    private TubeAmpId _activeAmp;
    private float _switchMixInc;

    /// <summary>
    /// Warmup begin and end are called only on a real false/true transition, so setting the same
    /// value twice does not restart the thermal warmup.
    /// </summary>
    public bool Enabled { get => _enabled; set { var was=_enabled; _enabled=value; if(_engine!=null){ if(value&&!was) _engine.BeginThermalWarmup(); else if(!value&&was) _engine.EndThermalWarmup(); } } }
    /// <summary>
    /// Clamped to 0..1; Process treats anything below 0.0005 as off, so 0 disables the stage
    /// without touching Enabled.
    /// </summary>
    public float Drive { get => _drive; set { _drive = Math.Clamp(value, 0f, 1f); if (_engine != null) _engine.Intensity = _drive; } }
    public TubeModelId Model { get => _model; set {
        var id = TubeModelProfile.Normalize(value);
        lock (_swapGate) {
            // The early return requires an existing engine, so the first assignment still builds
            // one even when the id is unchanged.
            if (_model == id && _engine != null) return;
            _model = id;
            if (_activeAmp != TubeAmpId.None)
            {
                var ampBottle = TubeAmpCatalog.BottleFor(_activeAmp);
                // An active amp survives only if its bottle equals the new model; for example,
                // picking a different bottle while an amp is active drops the amp, and model
                // defaults are seeded instead of amp defaults.
                if (!ampBottle.HasValue || ampBottle.Value != id) _activeAmp = TubeAmpId.None;
            }
            try
            {
                if (_activeAmp != TubeAmpId.None) ApplyAmpTopologyDefaults(_activeAmp);
                else ApplyModelTopologyDefaults(id);
                // Reference Pre is forced off when the new model has no published reference preamp
                // value.
                if (!TubePublishedData.ReferencePre(id).HasValue) _referencePre = false;
                if (_engine == null) EnsureEngine(false);
                else _engine.Model = id;
                PushEngineParams();
                BeginSwitchCrossfade();
            }
            catch { try { EnsureEngine(true); PushEngineParams(); } catch { } }
        }
    } }
    public TubeAmpId ActiveAmp { get => _activeAmp; set {
        var id = TubeAmpCatalog.Normalize(value);
        // An id with no catalog entry falls back to None rather than leaving the stage pointing at
        // a missing amp.
        if (id != TubeAmpId.None && TubeAmpCatalog.Get(id) == null) id = TubeAmpId.None;
        lock (_swapGate) {
            if (_activeAmp == id && _engine != null) return;
            _activeAmp = id;
            if (id != TubeAmpId.None)
            {
                var bottle = TubeAmpCatalog.BottleFor(id);
                // The amp's bottle overrides the current model, so amp selection also changes
                // Model.
                if (bottle.HasValue) _model = bottle.Value;
                ApplyAmpTopologyDefaults(id);
            }
            else ApplyModelTopologyDefaults(_model);
            try
            {
                // Only one engine change is pushed: the amp id takes precedence, and the model is
                // set only when the amp already matches.
                if (_engine == null) EnsureEngine(false);
                else if (_engine.ActiveAmp != _activeAmp) _engine.ActiveAmp = _activeAmp;
                else if (_engine.Model != _model) _engine.Model = _model;
                PushEngineParams();
                BeginSwitchCrossfade();
            }
            catch { try { EnsureEngine(true); PushEngineParams(); } catch { } }
        }
    } }
    /// <summary>Seed signature topology defaults for a bottle. Does not push the engine or rebuild.</summary>
    public void ApplyModelTopologyDefaults(TubeModelId id)
    {
        id = TubeModelProfile.Normalize(id);
        var sig = TubeSignaturePackage.For(id);
        ApplySignatureDefaults(sig, id);
    }

    /// <summary>
    /// Writes fields only. Controls that do not apply to the bottle get neutral values: interstage
    /// Rc, speaker load 0, and UL mode Ultralinear with a tap of 0.
    /// </summary>
    private void ApplySignatureDefaults(TubeSignatureDefaults sig, TubeModelId id)
    {
        _biasMode = sig.Bias;
        _nfbScale = Math.Clamp(sig.NfbScale, 0f, 1.25f);
        _interstageMode = sig.InterstageApplicable ? TubeInterstageModeUtil.Normalize(sig.Interstage) : TubeInterstageMode.Rc;
        _valveOnly = sig.ValveOnly;
        _speakerLoad = sig.SpeakerLoadApplicable ? Math.Clamp(sig.SpeakerLoad, 0f, 1f) : 0f;
        _highFidelityOs = sig.HighFidelityOs;
        // Reference Pre needs both the signature's request and its availability flag.
        _referencePre = sig.ReferencePre && sig.ReferencePreAvailable;
        if (sig.UlApplicable)
        {
            _ulMode = TubeUlModeUtil.Normalize(sig.UlMode);
            _ulTapPercent = TubeUlModeUtil.PercentFor(id, _ulMode);
        }
        else { _ulMode = TubeUlMode.Ultralinear; _ulTapPercent = 0f; }
    }

    /// <summary>UL control applies only to multi-grid power bottles.</summary>
    public bool UlApplicable => TubeSignaturePackage.IsMultiGridPower(Model);
    /// <summary>Interstage control is meaningful only on two-stage power bottles.</summary>
    public bool InterstageApplicable => TubeSignaturePackage.IsTwoStagePower(Model);
    /// <summary>Speaker load applies to two-stage and multi-grid power bottles.</summary>
    public bool SpeakerLoadApplicable => TubeSignaturePackage.IsTwoStagePower(Model)
                                         || TubeSignaturePackage.IsMultiGridPower(Model);

    public TubeModelProfile Profile => TubeModelProfile.Get(Model);
    public TubeStrength Strength { get => _strength; set { _strength = TubeStrengthUtil.Normalize(value); if (_engine != null) _engine.Strength = _strength; } }
    /// <summary>
    /// Changing the mode recomputes the tap percent from the current model, so the two stay
    /// consistent.
    /// </summary>
    public TubeUlMode UlMode { get => _ulMode; set { _ulMode = TubeUlModeUtil.Normalize(value); _ulTapPercent = TubeUlModeUtil.PercentFor(_model, _ulMode); if (_engine != null) { _engine.UlMode = _ulMode; _engine.UlTapPercent = _ulTapPercent; } } }
    /// <summary>
    /// The inverse of UlMode: the percent is clamped to 0..100 and the mode snaps to the nearest
    /// named mode.
    /// </summary>
    public float UlTapPercent { get => _ulTapPercent; set { _ulTapPercent = Math.Clamp(value, 0, 100); _ulMode = TubeUlModeUtil.NearestMode(_ulTapPercent); if (_engine != null) _engine.UlTapPercent = _ulTapPercent; } }
    public TubeBiasMode BiasMode { get => _biasMode; set { _biasMode = TubeBiasModeUtil.Normalize(value); if (_engine != null) _engine.BiasMode = _biasMode; } }
    public TubeInterstageMode InterstageMode { get => _interstageMode; set { _interstageMode = TubeInterstageModeUtil.Normalize(value); if (_engine != null) _engine.InterstageMode = _interstageMode; } }
    /// <summary>Feedback scale, clamped to 0..1.25.</summary>
    public float NfbScale { get => _nfbScale; set { _nfbScale = Math.Clamp(value, 0f, 1.25f); if (_engine != null) _engine.NfbScale = _nfbScale; } }
    /// <summary>Speaker-load amount; the engine gets 0 while Valve Only or Reference Pre is on.</summary>
    public float SpeakerLoadAmount { get => _speakerLoad; set { _speakerLoad = Math.Clamp(value, 0f, 1f); if (_engine != null) _engine.SpeakerLoadAmount = _valveOnly || _referencePre ? 0f : _speakerLoad; } }
    /// <summary>
    /// The preset lives only in the engine: without one, the getter reports AmpDefault and the
    /// setter's value is dropped.
    /// </summary>
    public TubeSpeakerLoadPreset SpeakerLoadPreset { get => _engine?.SpeakerLoadPreset ?? TubeSpeakerLoadPreset.AmpDefault; set { if (_engine != null) _engine.SpeakerLoadPreset = value; } }
    /// <summary>Apply a product speaker model to the engine. null clears it.</summary>
    public void SetProductSpeakerLoad(AmpSpeakerModel? model, float loadAmount01 = -1f, float zoSwingScale = 1f)
    {
        if (model == null)
        {
            _productSpeakerActive = false;
            _productSpeaker = null;
            _productLoad01 = -1f;
            _productZoSwing = 1f;
        }
        else
        {
            _productSpeakerActive = true;
            _productSpeaker = model;
            _productLoad01 = loadAmount01;
            _productZoSwing = Math.Clamp(zoSwingScale, 0.35f, 1.5f);
        }

        // Tries to build an engine so the speaker model can be applied immediately; a construction
        // failure is swallowed, and the null-conditional call then does nothing.
        if (_engine == null)
        {
            try { EnsureEngine(false); } catch { }
        }
        _engine?.SetProductSpeakerLoad(model, loadAmount01, zoSwingScale);
    }

    public bool ProductSpeakerActive => _productSpeakerActive;

    public TubeColorEngine? Engine => _engine;

    public TubeStrength CycleStrength() { Strength = TubeStrengthUtil.Next(_strength); return _strength; }
    /// <summary>No change unless UL is applicable to the current bottle.</summary>
    public TubeUlMode CycleUlMode() { if (!UlApplicable) return _ulMode; UlMode = TubeUlModeUtil.Next(_ulMode); return _ulMode; }
    public TubeBiasMode CycleBiasMode() { BiasMode = TubeBiasModeUtil.Next(_biasMode); return _biasMode; }
    /// <summary>No change unless interstage is applicable to the current bottle.</summary>
    public TubeInterstageMode CycleInterstageMode() { if (!InterstageApplicable) return _interstageMode; InterstageMode = TubeInterstageModeUtil.Next(_interstageMode); return _interstageMode; }
    /// <summary>
    /// Thresholds map any value onto the cycle. For example, 0.1 becomes 0.5, 0.3 becomes 1, and 1
    /// or 1.25 becomes 0.
    /// </summary>
    public float CycleNfbScale()
    {
        // Half → full → off (3-way preset list).
        if (_nfbScale < 0.25f) NfbScale = 0.5f;
        else if (_nfbScale < 0.75f) NfbScale = 1f;
        else NfbScale = 0f;
        return _nfbScale;
    }
    public void Configure(int sampleRate, int channels)
    {
        // Rates below 8000 are raised to 8000 and channel counts below 1 to 1 before comparison.
        sampleRate = Math.Max(8000, sampleRate);
        channels = Math.Max(1, channels);
        lock (_swapGate)
        {
            // An unchanged format only re-syncs oversampling. Any change discards the engine and
            // rebuilds it with current parameters.
            if (_sampleRate == sampleRate && _channels == channels && _engine != null) { ApplyOsFactorUnlocked(); return; }
            _sampleRate = sampleRate;
            _channels = channels;
            _engine = null;
            EnsureEngine(false);
            PushEngineParams();
        }
    }
    /// <summary>
    /// The speaker load sent to the engine is recomputed because Valve Only forces it to 0.
    /// </summary>
    public bool ValveOnly { get => _valveOnly; set { _valveOnly = value; if (_engine != null) { _engine.ValveOnly = value; _engine.SpeakerLoadAmount = _valveOnly || _referencePre ? 0f : _speakerLoad; } } }
    public bool ReferencePre => _referencePre;
    public bool BluetoothSafeMode { get => _engine?.BluetoothSafeMode ?? false; set { if (_engine != null) _engine.BluetoothSafeMode = value; } }
    /// <summary>
    /// Only a real change re-applies the oversampling factor.
    /// </summary>
    public bool HighFidelityOversampling { get => _highFidelityOs; set { if (_highFidelityOs == value) return; _highFidelityOs = value; ApplyOsFactor(); } }
    /// <summary>
    /// The getter has a side effect: if the engine's factor drifted from the desired one, it is
    /// corrected under the lock before returning.
    /// </summary>
    public int OversamplingFactor { get { var f0 = DesiredOsFactor(); if (_engine != null && _engine.OversamplingFactor != f0) { lock (_swapGate) _engine.SetOversamplingFactor(f0); } return _engine?.OversamplingFactor ?? f0; } }
    /// <summary>
    /// Fixed at 8 or 4 by the flag alone; the factor actually used comes from DesiredOsFactor.
    /// </summary>
    public int PreferredOversamplingFactor => _highFidelityOs ? 8 : 4;
    public string SignatureReport => _engine?.SignatureReport ?? "";
    public float QPointMa => _engine?.QPointMa ?? 0f;
    /// <summary>Called after EQ, in place. Drive 0 == Off.</summary>
    public void Process(Span<float> interleaved) => Process(interleaved, 1f);

    private void BeginSwitchCrossfade()
    {
        // Fade length grows with the rate. At 48000 Hz, 42 ms gives 2016 frames, so each frame
        // advances the mix by 1/2016; the 256-frame floor applies at very low rates.
        double fadeMs = _sampleRate >= 176400 ? 55d : _sampleRate > 48000 ? 50d : 42d;
        int fadeFrames = Math.Max(256, (int)(_sampleRate * fadeMs / 1000d));
        _switchMix = 0f;
        _switchMixInc = 1f / fadeFrames;
        int ch = Math.Max(1, _channels);
        var last = _lastOut;
        // With a previous output frame available, the fade starts from those frozen per-channel
        // values, and channels beyond the saved frame are zero-filled. Otherwise Process fades
        // from a dry snapshot of each block.
        if (last is { Length: > 0 })
        {
            if (_switchHold is null || _switchHold.Length < ch) _switchHold = new float[ch];
            int copied = Math.Min(last.Length, ch);
            Array.Copy(last, _switchHold, copied);
            for (int c = copied; c < ch; c++) _switchHold[c] = 0f;
            _useHoldCrossfade = true;
            return;
        }
        _useHoldCrossfade = false;
        _switchMix = 0f;
    }

    /// <summary>driveScale (clamped to 0.5..1) scales the drive handed to the engine as its intensity.</summary>
    public void Process(Span<float> interleaved, float driveScale)
    {
        // Disabled, empty or near-zero drive leaves the buffer untouched.
        if (!_enabled || interleaved.IsEmpty || _drive < 0.0005f) return;
        // For example, drive 0.8 with driveScale 0.3 clamps the scale to 0.5, giving intensity
        // 0.4.
        float eff = Math.Clamp(_drive * Math.Clamp(driveScale, 0.5f, 1f), 0f, 1f);
        bool xfade;
        bool usedHold;
        float mix0, inc;
        TubeColorEngine? eng;
        float[]? hold;
        float[]? drySrc = null;
        // Engine and crossfade state are copied under the lock so the heavy processing runs
        // outside it.
        lock (_swapGate)
        {
            try { EnsureEngine(false); } catch { return; }
            eng = _engine;
            if (eng == null) return;
            eng.Intensity = eff;
            // A crossfade is in progress while the mix is below 0.999; a value of 1 means none.
            xfade = _switchMix < 0.999f;
            mix0 = _switchMix;
            hold = _switchHold;
            inc = _switchMixInc;
            usedHold = _useHoldCrossfade && hold is { Length: > 0 };
        }

        // Snapshot the dry input for the crossfade.
        if (xfade && !usedHold)
        {
            // The snapshot buffer only grows and is reused across calls.
            if (_switchDrySnap is null || _switchDrySnap.Length < interleaved.Length) _switchDrySnap = new float[interleaved.Length];
            interleaved.CopyTo(_switchDrySnap.AsSpan(0, interleaved.Length));
            drySrc = _switchDrySnap;
        }

        try { eng.Process(interleaved); }
        catch { if (xfade && drySrc is not null) { try { drySrc.AsSpan(0, interleaved.Length).CopyTo(interleaved); } catch { } } return; }

        int ch = Math.Max(1, _channels);
        // Frames are counted whole; samples past the last complete frame are not blended.
        int n = interleaved.Length / ch;
        if (xfade)
        {
            float mix = mix0;
            for (int f = 0; f < n; f++)
            {
                mix = Math.Min(1f, mix + inc);
                // Smoothstep easing of the linear mix: mix 0.25 gives t 0.15625, and mix 0.5 gives
                // 0.5.
                float t = mix * mix * (3f - 2f * mix);
                for (int c = 0; c < ch; c++)
                {
                    int idx = f * ch + c;
                    float proc = interleaved[idx];
                    // The fade source is the held frame value, else the dry snapshot sample. With
                    // neither, it is the processed value itself, so no blend happens.
                    float dryV = usedHold && c < hold!.Length ? hold[c] : (drySrc is not null ? drySrc[idx] : proc);
                    interleaved[idx] = dryV + t * (proc - dryV);
                }
            }
            // Progress is saved for the next block; on completion the mix snaps to 1 and hold mode
            // turns off.
            lock (_swapGate) { _switchMix = Math.Min(1f, mix); if (_switchMix >= 0.999f) { _switchMix = 1f; _useHoldCrossfade = false; } }
        }
        if (_lastOut is null || _lastOut.Length < ch) _lastOut = new float[ch];
        // The final frame is kept so the next switch can fade from it.
        if (n > 0) { int last = (n - 1) * ch; for (int c = 0; c < ch; c++) _lastOut[c] = interleaved[last + c]; }
    }

    private int DesiredOsFactor()
    {
        // "active" means an amp whose circuit has two or more stages.
        bool active = _activeAmp != TubeAmpId.None
                      && TubeCircuitCatalog.ForAmp(_activeAmp) is { Stages.Length: >= 2 };
        // For example, 44100 Hz with no amp and high fidelity gives 8, without high fidelity gives
        // 4, and with a multi-stage amp gives 2. At 96000 Hz the result is 2, or 1 for a
        // multi-stage amp or Bluetooth-safe mode. At 176400 Hz and above it is always 1.
        if (_sampleRate >= 176400) return 1;
        if (_sampleRate > 48000)
        {
            if (active) return 1;
            if (_engine?.BluetoothSafeMode == true) return 1;
            return 2;
        }
        if (_highFidelityOs && _activeAmp == TubeAmpId.None && !active) return 8;
        if (active) return 2;
        return 4;
    }

    private void ApplyOsFactor()
    {
        lock (_swapGate) ApplyOsFactorUnlocked();
    }

    /// <summary>
    /// Expects the caller to hold _swapGate, as Configure does.
    /// </summary>
    private void ApplyOsFactorUnlocked()
    {
        _engine?.SetOversamplingFactor(DesiredOsFactor());
    }

    /// <summary>
    /// The initial drive is the ideal drive of the Dj8 profile.
    /// </summary>
    private float _drive = TubeModelProfile.IdealDrive(TubeModelId.Dj8);
    private int _sampleRate = 44100;
    private int _channels = 2;
    private TubeStrength _strength = TubeStrength.Medium;
    private float _ulTapPercent = 43f;
    private float _nfbScale = 1f;
    private float _speakerLoad = 0.85f;
    private float _productLoad01 = -1f;
    private float _productZoSwing = 1f;
    private bool _highFidelityOs = true;
    private float _switchMix = 1f;
    private float[]? _switchDrySnap;
    private float[]? _lastOut;
    private float[]? _switchHold;
    private bool _useHoldCrossfade;
    /// <summary>
    /// Guards engine replacement and crossfade state shared by the setters and Process.
    /// </summary>
    private readonly object _swapGate = new();
}
