using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Dsp;

public sealed partial class TubeStage
{
    /// <summary>
    /// Builds the engine for the current rate, channels and bottle if there is none (or always
    /// with <paramref name="force"/>) and replays the stage settings onto it; an existing engine
    /// is left alone.
    /// </summary>
    private void EnsureEngine(bool force)
    {
        lock (_swapGate)
        {
            if (_engine != null && !force) return;
            _engine = new TubeColorEngine(_sampleRate, _channels, _model, _strength);
            PushEngineParams();
        }
    }

    /// <summary>Replays every stage field onto the engine: amp or bottle first, then the knobs.</summary>
    private void PushEngineParams()
    {
        var e = _engine;
        if (e == null) return;
        if (e.ActiveAmp != _activeAmp) e.ActiveAmp = _activeAmp;
        if (_activeAmp == TubeAmpId.None && e.Model != _model) e.Model = _model;
        e.ReferencePre = _referencePre;
        e.Strength = _strength;
        e.Intensity = _drive;
        e.UlMode = _ulMode;
        e.UlTapPercent = _ulTapPercent;
        e.BiasMode = _biasMode;
        e.InterstageMode = _interstageMode;
        e.NfbScale = _nfbScale;
        e.ValveOnly = _valveOnly;
        e.SpeakerLoadAmount = _valveOnly || _referencePre ? 0f : _speakerLoad;
        if (_productSpeakerActive) e.SetProductSpeakerLoad(_productSpeaker, _productLoad01, _productZoSwing);
        ApplyOsFactorUnlocked();
    }

    /// <summary>Seeds the stage fields from an amp package (its stock dial included). Does not push the engine.</summary>
    private void ApplyAmpTopologyDefaults(TubeAmpId id)
    {
        if (TubeAmpCatalog.Get(id) is not { } a) { ApplyModelTopologyDefaults(_model); return; }
        _drive = TubeAmpCatalog.StockDrive(id);
        _strength = TubeStrengthUtil.Normalize(a.Strength);
        _biasMode = TubeBiasModeUtil.Normalize(a.Bias);
        _nfbScale = Math.Clamp(a.NfbScale, 0f, 1.25f);
        _ulMode = TubeUlModeUtil.Normalize(a.UlMode);
        _ulTapPercent = Math.Clamp(a.UlTapPercent, 0f, 100f);
        _interstageMode = TubeInterstageModeUtil.Normalize(a.Interstage);
        _valveOnly = a.ValveOnly;
        _speakerLoad = Math.Clamp(a.SpeakerLoad, 0f, 1f);
        _highFidelityOs = a.HighFidelityOs;
        _referencePre = a.UseReferencePre && TubePublishedData.ReferencePre(a.Bottle).HasValue;
    }
}
