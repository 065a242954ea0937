namespace IxvoTo.Core.Dsp.Tube;

public sealed partial class TubeColorEngine
{
    /// <summary>
    /// Builds the whole bottle state for <paramref name="id"/>: Koren constants, the chassis graph
    /// of the active amp, published Miller pole, calibration gains, IRs, couplers, output iron and
    /// the amp class, then the cached or scheduled harmonic trim. Callers hold <c>_gate</c>
    /// (except the constructor); calling it twice with the same id is harmless.
    /// </summary>
    private void ApplyModel(TubeModelId id)
    {
        id = TubeModelProfile.Normalize(id);
        // An amp pins its own bottle, so a different bottle drops the amp.
        if (_activeAmp != TubeAmpId.None && TubeAmpCatalog.BottleFor(_activeAmp) != id)
        {
            _activeAmp = TubeAmpId.None;
            _dualMonoSe = false;
        }

        TubePublishedData.RefPreTopology? refTop = TubePublishedData.ReferencePre(id);
        if (refTop is null) _referencePre = false;
        if (!_referencePre) refTop = null;

        _profile = TubeModelProfile.Get(id);
        _koren = _referencePre ? KorenParams.ForReferencePre(id) : KorenParams.For(id);
        _twoStage = KorenParams.IsPowerStage(id);
        _korenDriver = KorenParams.For(KorenParams.DriverFor(id));
        _refNfbBeta = refTop?.Op.NfbBeta ?? 0f;
        _refCathodeBypass = refTop?.CathodeBypass ?? -1f;

        // Published Miller corner from the electrode capacitances and the loaded stage gain; the
        // reference line uses its own source resistance. A corner below the profile pole deepens
        // the Miller blend in proportion.
        _pubMillerHz = TubePublishedData.MillerCornerHz(id, TubePublishedData.EstimateStageGain(id), refTop?.Op.SourceR);
        _millerDepthPub = Math.Clamp(_profile.MillerDepth * Math.Clamp(_profile.MillerHz / _pubMillerHz, 0.5f, 1.5f), 0f, 1f);

        // A new bottle starts cold: its idle point is solved again on the first sample.
        for (int c = 0; c < _channels; c++)
        {
            _plate[c] = default;
            _plateDriver[c] = default;
        }

        // Chassis graph of the active amp (cleared without one). It may move _profile to the
        // output bottle of the chassis.
        SetupCircuitGraph(_activeAmp, id);

        TubeSignatureCalibrator.ResidualGains cal = TubeSignatureCalibrator.Calibrate(id, _referencePre, _activeAmp);
        _calEvenGain = cal.EvenGain;
        _calOddGain = cal.OddGain;
        _calH4Gain = cal.H4Gain;
        // Shared with the calibration cache on purpose: the offline trim scales these levels in
        // place, and its cache entry carries only the scalar gains.
        _calLevels = cal.Levels;
        _calPlateWeight = cal.PlatePrimacy;
        _calOutScaleMul = cal.OutScaleMul;
        _calIrWet = cal.IrWet;
        _calOtWet = cal.OtWet;
        _calReport = cal.Report ?? "";
        _targetH2 = cal.TargetH2;
        _targetH3 = cal.TargetH3;
        _targetH4 = cal.TargetH4;
        _authEvenGain = cal.AuthEvenGain;
        _authOddGain = cal.AuthOddGain;
        _authH4Gain = cal.AuthH4Gain;
        _parity = cal.Parity;
        _qPointMa = cal.QPointMa;

        TubeModelId outId = _profile.Id;
        for (int c = 0; c < _channels; c++)
            _ir[c] = TubePreampIr.Create(outId, _sampleRate);

        // Fresh couplers for the new bottle, then every coupler at the oversampled rate.
        int osRate = _sampleRate * OsFactor;
        for (int c = 0; c < _channels; c++)
        {
            _wdf[c] = TubeWdfCoupling.ForModel(id, osRate);
            _wdfInter[c] = default;
            _itXfmr[c] = default;
        }
        ReconfigureOsRateCouples(osRate);
        ApplyDualSectionAndFilters();

        _otParams = TubeOtParams.FromProfile(_profile);
        if (_nCircuitStages > 0 && _circuit is { } topo)
            ApplyCircuitOutputIron(topo.OutputIron, topo.UlTapPercent);
        for (int c = 0; c < _channels; c++)
            _ot[c].Configure(_sampleRate, in _otParams);
        ApplySilkCutoff(_profile.SilkHz);

        bool isLineRef = _referencePre || TubeAmpCatalog.IsLineAmp(_activeAmp);
        ApplySystemClassFromParity(in _parity, id, isLineRef);
        ApplyOrScheduleAuthTrim();
    }

    /// <summary>
    /// Selects an amp chassis: its bottle, its reference-pre setting and its circuit graph.
    /// <see cref="TubeAmpId.None"/> returns to the bare bottle the amp used.
    /// </summary>
    private void ApplyAmp(TubeAmpId id)
    {
        id = TubeAmpCatalog.Normalize(id);
        TubeAmpProfile? amp = TubeAmpCatalog.Get(id);
        if (amp is null) id = TubeAmpId.None;
        lock (_gate)
        {
            TubeModelId bottle = amp?.Bottle ?? TubeAmpCatalog.BottleFor(_activeAmp) ?? _profile.Id;
            _activeAmp = id;
            // Single-ended power chassis are built as two mono amps.
            _dualMonoSe = id != TubeAmpId.None && !TubeAmpCatalog.IsPushPullPower(id) && !TubeAmpCatalog.IsLineAmp(id);
            if (amp is { } a)
                _referencePre = a.UseReferencePre && TubePublishedData.ReferencePre(a.Bottle) is not null;
            ApplyModel(bottle);
        }
    }
}
