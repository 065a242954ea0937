/*
 * Processes interleaved float audio in place for sources whose codec family the gate classes as
 * lossy. It first zeroes NaN and infinite samples, then adds small, clamped amounts of
 * band-filtered signal for onsets, a presence band and a high band, and last applies a smoothed
 * gain pad toward a true-peak target. Configure must run first: it clamps rate and channels,
 * rebuilds per-channel filter states and envelope coefficients when either changes, and configures
 * the stereo coherence and masking helpers. Envelopes, smoothed wet levels and the delay line
 * persist across calls, so blocks must arrive in stream order. ProcessLean only pads.
 */
using System;
using IxvoTo.Core;
using IxvoTo.Core.Dsp;

namespace IxvoTo.Core.Audio.JalsafenMedia;

/// <summary>
/// Jalsafen Live Lossy Path — LIVE / real-time scar continuity for already-lossy sources.
/// Allocation-free audio thread; safe for any imperfect codec (MP3, AAC, WMA, Vorbis, streams).
/// WAV/FLAC are classified as lossless by <see cref="JalsafenLossyGate"/> and receive cleanup-only treatment.
/// </summary>
public sealed class JalsafenLiveLossyPath
{
    /// <summary>
    /// These defaults apply only until Configure runs; Process and ProcessLean return early while
    /// _configured is false.
    /// </summary>
    private int _rate = 44100;
    private int _ch = 2;
    private string _codec = "mp3";
    /// <summary>
    /// Zero means the bitrate is unknown, and the labels then show "?k".
    /// </summary>
    private int _bitrateKbps;
    private bool _configured;

    // transient clarity (Lexicon)
    private BiquadCoeffs _tcHp, _tcBp;
    private BiquadState[] _tcHpSt = System.Array.Empty<BiquadState>();
    private BiquadState[] _tcBpSt = System.Array.Empty<BiquadState>();
    private float _tcEnvFast, _tcEnvSlow;
    /// <summary>
    /// One-pole smoothing coefficients of the form 1 - exp(-1 / (tau * rate)), set in
    /// RebuildFilters.
    /// </summary>
    private float _tcAtk, _tcRel, _tcSlow;

    // spectral continuity (CD Alchemy; robust body gate) - 3-point analysis
    private float _bodyFast, _bodySlow, _bodyAtk, _bodyRel, _bodySlowCoef;
    /// <summary>
    /// Jumps up to any higher block peak and otherwise decays by 0.992 per block; the spectral
    /// stage divides the fast body envelope by it.
    /// </summary>
    private float _bodyPeakHold;
    private BiquadCoeffs _bpMid, _lpMid, _hpPlace1, _hpPlace2, _hpProbe;
    private BiquadState[] _midSt = System.Array.Empty<BiquadState>();
    private BiquadState[] _midLpSt = System.Array.Empty<BiquadState>();
    private BiquadState[] _placeSt = System.Array.Empty<BiquadState>();
    private BiquadState[] _place2St = System.Array.Empty<BiquadState>();
    private BiquadState[] _foldHp = System.Array.Empty<BiquadState>();
    private BiquadState[] _foldHp2 = System.Array.Empty<BiquadState>();
    private float[] _foldDelay = System.Array.Empty<float>();
    /// <summary>
    /// Length of each channel's delay ring and the write index shared by all channels.
    /// </summary>
    private int _foldDelayN, _foldDix;
    /// <summary>
    /// Analysis filter states that run on the channel mean, one state per filter rather than per
    /// channel.
    /// </summary>
    private BiquadState _anMid, _anMidLp, _anHi;
    private float _midEma, _highEma;
    private float _bweEnvFast, _bweEnvSlow, _bweAtk, _bweRel, _bweSlow;
    /// <summary>
    /// Smoothed once per block, so the need and the wet level ramp across blocks instead of
    /// jumping.
    /// </summary>
    private float _bweNeedSmooth, _bweWetSmooth;
    /// <summary>
    /// Incremented on each spectral call; its parity selects the blocks that refresh the analysis.
    /// </summary>
    private int _scAnalyzeTick;

    // presence continuity (post-Lexicon mid anchor, like MP3 Live)
    private BiquadCoeffs _presBp;
    private BiquadState[] _presSt = System.Array.Empty<BiquadState>();
    private BiquadState _presAn;
    private float _presEma, _bodyMidEma, _presWetSmooth;

    private readonly JalsafenStereoCoherence _stereoCoh = new();

    /// <summary>
    /// Per-frame scratch rows sized to the channel count in RebuildFilters, so the audio loops do
    /// not allocate.
    /// </summary>
    private float[] _extBuf = System.Array.Empty<float>();
    private float[] _tcBuf = System.Array.Empty<float>();
    private readonly JalsafenMaskAwareContinuity _mac = new();
    /// <summary>
    /// Multiplier from the mask-aware helper; set to 1 when that helper throws.
    /// </summary>
    private float _macScale = 1f;

    public bool Enabled { get; set; } = true;
    public int BitrateKbps => _bitrateKbps;
    public string CodecFamily => _codec;
    public float LastIntensity { get; private set; }
    public float LastBweNeed { get; private set; }
    public float LastPadGain => _padGain;
    public string ReportLabel { get; private set; } = "LIVE LOSSY · idle";
    public bool AssistEnabled { get; set; } = true;

    /// <summary>
    /// Gain applied by the pad, moved once per block toward _padTarget.
    /// </summary>
    private float _padGain = 1f;
    private float _padTarget = 1f;

    public void Configure(int sampleRate, int channels, int bitrateKbps = 0, string? codecFamily = null)
    {
        // Out-of-range inputs are clamped instead of rejected, so Configure always leaves a usable
        // setup.
        sampleRate = Math.Clamp(sampleRate, 8000, 384000);
        channels = Math.Clamp(channels, 1, 8);
        // A null or blank family falls back to the default string; other values are trimmed and
        // lower-cased before the gate compares them.
        string fam = string.IsNullOrWhiteSpace(codecFamily) ? "mp3" : codecFamily.Trim().ToLowerInvariant();
        bool changed = !_configured || _rate != sampleRate || _ch != channels;
        _rate = sampleRate;
        _ch = channels;
        // A non-positive bitrate keeps the previous value rather than clearing it.
        _bitrateKbps = bitrateKbps > 0 ? bitrateKbps : _bitrateKbps;
        _codec = fam;
        // Filters and states are rebuilt only when rate or channel count changes, so a codec or
        // bitrate change keeps the running state. The helpers are reconfigured on every call.
        if (changed) RebuildFilters();
        _stereoCoh.Configure(_rate, _ch, _bitrateKbps, _codec);
        _mac.Configure(_rate);
        _configured = true;
        UpdateReport();
    }

    public void SetBitrate(int bitrateKbps)
    {
        // Ignores non-positive and unchanged values, and rebuilds no filters.
        if (bitrateKbps <= 0 || bitrateKbps == _bitrateKbps) return;
        _bitrateKbps = bitrateKbps;
        _stereoCoh.SetBitrate(bitrateKbps);
        UpdateReport();
    }

    public void Reset()
    {
        // Clears states without reallocating them. Exceptions from the helpers' Reset are
        // swallowed so the remaining fields are still cleared.
        ResetStates();
        _padGain = 1f;
        _padTarget = 1f;
        _bweNeedSmooth = 0f;
        _bweWetSmooth = 0f;
        _bodyPeakHold = 0f;
        _foldDix = 0;
        if (_foldDelay.Length > 0) System.Array.Clear(_foldDelay, 0, _foldDelay.Length);
        try { _stereoCoh.Reset(); } catch { }
        try { _mac.Reset(); } catch { }
        _macScale = 1f;
        UpdateReport();
    }

    public void Process(Span<float> interleaved)
    {
        // An early return here leaves the buffer exactly as given, not even scrubbed.
        if (!Enabled || !_configured || interleaved.IsEmpty || _ch < 1) return;
        // Scrubbing runs before the lossy check, so refused and assist-off buffers still lose
        // their non-finite samples.
        ScrubNonFinite(interleaved);

        // Processing continues only when the family looks lossy and does not look lossless;
        // otherwise only the scrub has touched the buffer.
        if (JalsafenLossyGate.LooksLossless(_codec) || !JalsafenLossyGate.LooksLossy(_codec))
        {
            LastIntensity = 0f;
            LastBweNeed = 0f;
            ReportLabel = "LIVE · " + _codec + " · REFUSED (not lossy) · scrub only";
            return;
        }

        // With assist off, no stage runs and no pad is applied; the pad gain is reset to 1 so it
        // does not resume from an old value.
        if (!AssistEnabled)
        {
            LastIntensity = 0f;
            LastBweNeed = 0f;
            _padGain = 1f;
            ReportLabel = $"LIVE · {_codec} {(_bitrateKbps > 0 ? _bitrateKbps + "k" : "?k")} · clean (assist off)";
            return;
        }

        // Integer division: a trailing partial frame is not seen by the per-frame stages.
        int framesTot = interleaved.Length / _ch;
        // Blocks under 8 frames return unchanged and do not refresh the report.
        if (framesTot < 8) return;

        // Continuous only — no HF resynthesis on lossy stacks (live rules).
        var scarW = JalsafenCodecScarMap.Resolve(_bitrateKbps, _codec);
        // Example: a resolved intensity of 0.5 gives assist 0.485, and the transient stage then
        // receives 0.485 * 0.90 * scarW.Transient.
        float assist = scarW.Intensity * 0.97f;
        LastIntensity = assist;

        // Runs before any stage, so the masking helper sees the scrubbed input rather than the
        // enhanced signal.
        try { _macScale = _mac.Process(interleaved, _ch); }
        catch { _macScale = 1f; }

        // Below 0.10 all three additive stages are skipped; each stage also applies its own
        // threshold to its scaled intensity.
        if (assist >= 0.10f)
        {
            ProcessTransientClarity(interleaved, framesTot, assist * 0.90f * scarW.Transient);
            ProcessPresenceContinuity(interleaved, framesTot, assist * 0.96f * scarW.Presence * _macScale);
            ProcessSpectralContinuity(interleaved, framesTot, assist * 0.99f * scarW.Silk * _macScale);
        }

        if (_ch >= 2)
        {
            try { _stereoCoh.Process(interleaved); } catch { }
        }

        // The pad runs last, so it measures the output after every addition and the stereo step.
        ProcessSmoothTruePeakPad(interleaved, framesTot);
        UpdateReport();
    }

    /// <summary>
    /// Lean path: keeps TRUE PEAK headroom safety without any HF continuity synthesis.
    /// </summary>
    public void ProcessLean(Span<float> interleaved)
    {
        if (!Enabled || !_configured || interleaved.IsEmpty || _ch < 1) return;
        ScrubNonFinite(interleaved);

        if (JalsafenLossyGate.LooksLossless(_codec) || !JalsafenLossyGate.LooksLossy(_codec))
        {
            LastIntensity = 0f;
            LastBweNeed = 0f;
            ReportLabel = "LIVE · " + _codec + " · lean REFUSED (not lossy)";
            return;
        }

        int framesTot = interleaved.Length / _ch;
        // Short blocks are left unpadded; only the label changes.
        if (framesTot < 8)
        {
            ReportLabel = "LIVE · " + _codec + " · lean (short)";
            return;
        }

        ProcessSmoothTruePeakPad(interleaved, framesTot);

        LastIntensity = 0f;
        LastBweNeed = 0f;
        ReportLabel = $"LIVE · {_codec} {(_bitrateKbps > 0 ? _bitrateKbps + "k" : "?k")} · lean fill";
    }

    /// <summary>
    /// Replaces NaN and infinities with 0 so they cannot reach the filter states and stay in them.
    /// </summary>
    private static void ScrubNonFinite(Span<float> interleaved)
    {
        for (int i = 0; i < interleaved.Length; i++)
        {
            if (float.IsNaN(interleaved[i]) || float.IsInfinity(interleaved[i]))
                interleaved[i] = 0f;
        }
    }

    private void RebuildFilters()
    {
        int rate = _rate, ch = _ch;

        // Onset filters: a high-pass followed by a band-pass per channel, so only upper-band
        // content is added back.
        _tcHp = BiquadDesign.HighPass1(rate, 2200);
        _tcBp = BiquadDesign.BandPass(rate, 3800, 0.9);
        _tcHpSt = new BiquadState[ch]; _tcBpSt = new BiquadState[ch];
        // Example at 44100 Hz: tau 0.001 s is 44.1 samples, giving 1 - exp(-1/44.1), about 0.0224
        // per sample.
        _tcAtk = 1f - MathF.Exp(-1f / (0.0010f * rate));
        _tcRel = 1f - MathF.Exp(-1f / (0.035f * rate));
        _tcSlow = 1f - MathF.Exp(-1f / (0.160f * rate));
        _tcEnvFast = _tcEnvSlow = 0f;

        _bodyAtk = 1f - MathF.Exp(-1f / (0.003f * rate));
        _bodyRel = 1f - MathF.Exp(-1f / (0.080f * rate));
        _bodySlowCoef = 1f - MathF.Exp(-1f / (0.220f * rate));
        _bodyFast = _bodySlow = 0f;

        // Anchored narrow band (same family as MP3 Live — avoids vocal air).
        double nyq = rate * 0.49;
        double bandLo = 2400.0;
        // At 44100 Hz, nyq is 21609 and nyq * 0.28 is 6050.5, which becomes bandHi.
        double bandHi = Math.Min(6200.0, nyq * 0.28);
        // Keeps the band at least 1.2 times wide. At 16000 Hz, nyq * 0.28 is about 2195, which is
        // not above 2880, so bandHi becomes 3600.
        if (bandHi <= bandLo * 1.2) bandHi = bandLo * 1.5;
        // Math.Clamp(value, min, max) is called here with 9800 as the value. Example: at 44100 Hz
        // the range is [8168, 9075.8], so place1Cut = 9075.8 and probeCut = 9075.8 clamped to
        // [9075.8, 9940] stays 9075.8. The lower bound is capped at the upper one, so the range is
        // never inverted (at 16000 Hz bandHi * 1.35 = 4860 exceeds nyq * 0.42 = 3292.8).
        double place1Cut = Math.Clamp(9800.0, Math.Min(bandHi * 1.35, nyq * 0.42), nyq * 0.42);
        double probeCut = Math.Clamp(12500.0, place1Cut, nyq * 0.46);
        // The centre is the geometric mean of the band edges: sqrt(2400 * 6050.5), about 3811 Hz
        // at 44100 Hz.
        _bpMid = BiquadDesign.BandPass(rate, Math.Sqrt(bandLo * bandHi), 0.85);
        _lpMid = BiquadDesign.LowPass(rate, bandHi, 0.707);
        _hpPlace1 = BiquadDesign.HighPass1(rate, place1Cut);
        _hpPlace2 = BiquadDesign.HighPass1(rate, place1Cut * 1.12);
        _hpProbe = BiquadDesign.HighPass1(rate, probeCut);
        _midSt = new BiquadState[ch]; _midLpSt = new BiquadState[ch];
        _placeSt = new BiquadState[ch]; _place2St = new BiquadState[ch];
        _foldHp = new BiquadState[ch]; _foldHp2 = new BiquadState[ch];
        _anMid = default; _anMidLp = default; _anHi = default;
        _presBp = BiquadDesign.BandPass(rate, 5000, 0.85);
        _presSt = new BiquadState[ch];
        // Example: 44100 * 7 / 10000 = 30 samples, roughly 0.7 ms; the result is kept between 8
        // and 96.
        _foldDelayN = Math.Clamp(rate * 7 / 10000, 8, 96);
        _foldDelay = new float[ch * _foldDelayN];
        _foldDix = 0;
        _bweAtk = 1f - MathF.Exp(-1f / (0.0025f * rate));
        _bweRel = 1f - MathF.Exp(-1f / (0.050f * rate));
        _bweSlow = 1f - MathF.Exp(-1f / (0.140f * rate));
        _bweEnvFast = _bweEnvSlow = 0f;
        _midEma = _highEma = 0f;
        _bweNeedSmooth = 0f;
        _bweWetSmooth = 0f;
        _presEma = _bodyMidEma = 0f;
        _presWetSmooth = 0f;

        // Sized to the new channel count so the stages' length checks pass.
        _extBuf = new float[ch];
        _tcBuf = new float[ch];
        // Clears the newly allocated states and the envelopes together.
        ResetStates();
    }

    private void ResetStates()
    {
        // Each loop is bounded by its own array's length, so it is harmless before the first
        // rebuild, when every array is empty.
        for (int i = 0; i < _tcHpSt.Length; i++) { _tcHpSt[i].Reset(); _tcBpSt[i].Reset(); }
        for (int i = 0; i < _midSt.Length; i++)
        {
            _midSt[i].Reset(); _midLpSt[i].Reset(); _placeSt[i].Reset(); _place2St[i].Reset();
            // Guards allow these arrays to be shorter than _midSt.
            if (i < _foldHp.Length) { _foldHp[i].Reset(); _foldHp2[i].Reset(); }
            if (i < _presSt.Length) _presSt[i].Reset();
        }
        _anMid.Reset(); _anMidLp.Reset(); _anHi.Reset(); _presAn.Reset();
        _tcEnvFast = _tcEnvSlow = 0f;
        _bodyFast = _bodySlow = 0f;
        _bweEnvFast = _bweEnvSlow = 0f;
        _midEma = _highEma = 0f;
        _bweWetSmooth = 0f;
        _presEma = _bodyMidEma = 0f;
        _presWetSmooth = 0f;
        _foldDix = 0;
        if (_foldDelay.Length > 0) System.Array.Clear(_foldDelay, 0, _foldDelay.Length);
    }

    private void ProcessTransientClarity(Span<float> interleaved, int frames, float intensity)
    {
        // The state-length check skips the stage if the filters were not built for the current
        // channel count.
        if (intensity < 0.10f || _tcHpSt.Length != _ch) return;
        // Example: intensity 0.5 gives depth 0.155; gg multiplies by intensity again, so the stage
        // scales roughly with its square.
        float depth = 0.085f + 0.140f * intensity;
        int ch = _ch;
        if (_tcBuf.Length < ch) _tcBuf = new float[ch];
        // The onset gate is local, so it starts closed in every block.
        float gate = 0f;

        for (int n = 0; n < frames; n++)
        {
            int i = n * ch;
            float peak = 0f;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                float hp = _tcHpSt[c].Process(_tcHp, x);
                _tcBuf[c] = _tcBpSt[c].Process(_tcBp, hp);
                peak = Math.Max(peak, MathF.Abs(x));
            }

            // The fast envelope follows the frame peak across all channels, rising at the 1 ms
            // rate and falling at the 35 ms rate.
            if (peak > _tcEnvFast) _tcEnvFast += (peak - _tcEnvFast) * _tcAtk;
            else _tcEnvFast += (peak - _tcEnvFast) * _tcRel;
            _tcEnvSlow += (peak - _tcEnvSlow) * _tcSlow;

            // A fast envelope below 94% of the slow one means a falling level, and the gate then
            // decays by 10% per frame.
            if (_tcEnvFast < _tcEnvSlow * 0.94f)
            {
                gate *= 0.90f;
                // Skipping only the addition is enough, because the filters and envelopes for this
                // frame are already updated.
                if (gate < 0.02f) continue;
            }
            else
            {
                // Only a level more than 12% above the slow envelope counts as an onset. It is
                // normalised by the slow level, squared, and zeroed under 0.14 so small wobbles do
                // not open the gate.
                float onset = _tcEnvFast - _tcEnvSlow * 1.12f;
                float raw = Math.Clamp(onset / Math.Max(0.030f, _tcEnvSlow + 0.020f), 0f, 1f);
                raw *= raw;
                if (raw < 0.14f) raw = 0f;
                gate += (raw - gate) * 0.22f;
            }

            float gg = depth * gate * intensity;
            if (gg < 0.00015f) continue;

            for (int c = 0; c < ch; c++)
            {
                float add = _tcBuf[c] * gg;
                // Each addition is capped at ±0.085 per sample whatever the filter output.
                if (add > 0.085f) add = 0.085f;
                else if (add < -0.085f) add = -0.085f;
                interleaved[i + c] = AudioMath.FlushDenormal(interleaved[i + c] + add);
            }
        }
    }

    private void ProcessPresenceContinuity(Span<float> interleaved, int frames, float intensity)
    {
        // Skipped below 32000 Hz, where the 5000 Hz band sits too close to Nyquist.
        if (intensity < 0.10f || _presSt.Length != _ch || _rate < 32000) return;
        int ch = _ch;
        float depth = 0.038f + 0.078f * intensity;

        // The first pass only measures the block, and leaves the samples unchanged.
        double sumMid2 = 0d, sumBody2 = 0d;
        long cnt = 0;
        float framePeak = 0f;
        for (int n = 0; n < frames; n++)
        {
            int i = n * ch;
            float mid = 0f;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                mid += x;
                float ax = MathF.Abs(x);
                if (ax > framePeak) framePeak = ax;
            }
            mid /= ch;

            // Band statistics use every frame, so the analysis filter runs at _rate as designed.
            float band = _presAn.Process(_presBp, mid);
            sumMid2 += (double)band * band;
            sumBody2 += (double)mid * mid;
            cnt++;
        }

        if (cnt > 0)
        {
            float midR = (float)Math.Sqrt(sumMid2 / cnt);
            float bodyR = (float)Math.Sqrt(sumBody2 / cnt);
            // Per-block EMAs with factor 0.14, so the ratio below tracks over several blocks.
            _presEma += (midR - _presEma) * 0.14f;
            _bodyMidEma += (bodyR - _bodyMidEma) * 0.14f;
        }

        float dip = Math.Max(_bodyMidEma, 1e-5f);
        float ratio = _presEma / dip;
        // The wet level opens only when the presence band is under 23.5% of the full mean level.
        // Example: ratio 0.12 gives (0.235 - 0.12) / 0.155, about 0.742, squared to 0.55.
        float raw = ratio < 0.235f ? Math.Clamp((0.235f - ratio) / 0.155f, 0f, 1f) : 0f;
        float mn = raw * raw * intensity;

        // Near-silent input gets no presence addition.
        if (dip < 0.00025f || framePeak < 0.010f) mn = 0f;
        // The body envelopes are updated in the spectral stage, which runs later, so this reads
        // the previous block's values.
        if (_bodyFast < _bodySlow * 0.92f) mn *= 0.28f;

        float wetTarget = depth * mn;
        // The wet level rises faster (0.22) than it falls (0.13) per block.
        float wAtk = wetTarget > _presWetSmooth ? 0.22f : 0.13f;
        _presWetSmooth += (wetTarget - _presWetSmooth) * wAtk;
        float w = _presWetSmooth;
        if (w < 0.0001f) return;

        // The second pass adds per-channel band-filtered signal, capped at ±0.055 per sample.
        for (int n = 0; n < frames; n++)
        {
            int i = n * ch;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                float band = _presSt[c].Process(_presBp, x);
                float g = band * w;
                if (g > 0.055f) g = 0.055f;
                else if (g < -0.055f) g = -0.055f;
                interleaved[i + c] = AudioMath.FlushDenormal(x + g);
            }
        }
    }

    private void ProcessSpectralContinuity(Span<float> interleaved, int frames, float intensity)
    {
        // Skipped below 36000 Hz or without a usable delay line.
        if (_rate < 36000 || _midSt.Length != _ch || _foldDelayN < 4) return;
        int ch = _ch;
        if (_extBuf.Length < ch) _extBuf = new float[ch];

        // The block peak is gathered on every call, including those that do not refresh the
        // analysis.
        float peakGlobal = 0f;
        double sumMid2 = 0, sumHi2 = 0; long cnt = 0;
        // The spectral analysis is refreshed only on every second call, on every frame of that
        // block so the analysis filters run at the rate they were designed for.
        bool analyze = (++_scAnalyzeTick & 1) == 0;
        for (int n = 0; n < frames; n++)
        {
            int i = n * ch;
            float mid = 0f;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                mid += x;
                float ax = MathF.Abs(x);
                if (ax > peakGlobal) peakGlobal = ax;
            }
            mid /= ch;
            if (analyze)
            {
                float m = _anMid.Process(_bpMid, mid);
                m = _anMidLp.Process(_lpMid, m);
                float h = _anHi.Process(_hpProbe, mid);
                sumMid2 += (double)m * m;
                sumHi2 += (double)h * h;
                cnt++;
            }
        }
        if (analyze && cnt > 0)
        {
            float midRms = (float)Math.Sqrt(sumMid2 / cnt);
            float hiRms = (float)Math.Sqrt(sumHi2 / cnt);
            _midEma += (midRms - _midEma) * 0.16f;
            _highEma += (hiRms - _highEma) * 0.16f;
        }

        // Floored at 1e-5 so the later ratio and cap stay finite.
        float midE = Math.Max(_midEma, 1e-5f);
        float hf = _highEma;

        // The envelopes update once per block from the block peak, so the per-sample coefficients
        // are raised to the block length and the timing does not depend on block size.
        if (peakGlobal > _bodyFast) _bodyFast += (peakGlobal - _bodyFast) * (1f - MathF.Pow(1f - _bodyAtk, frames));
        else _bodyFast += (peakGlobal - _bodyFast) * (1f - MathF.Pow(1f - _bodyRel, frames));
        _bodySlow += (peakGlobal - _bodySlow) * (1f - MathF.Pow(1f - _bodySlowCoef, frames));

        // The hold catches new peaks at once and otherwise decays by 0.8% per block.
        if (peakGlobal > _bodyPeakHold) _bodyPeakHold = peakGlobal;
        else _bodyPeakHold *= 0.992f;
        // A fast envelope under 90% of the slow one means a falling body, and that cuts the gate
        // to 22%.
        bool body = _bodyFast < _bodySlow * 0.90f;
        float bodyDrop = _bodyPeakHold > 1e-4f ? _bodyFast / _bodyPeakHold : 0f;
        // bodyDrop 0.16 maps to 0 and 0.64 to 1. Example: bodyDrop 0.4 gives 0.5, squared to 0.25.
        float gate = Math.Clamp((bodyDrop - 0.16f) / 0.48f, 0f, 1f);
        gate *= gate;
        if (body) gate *= 0.22f;

        // With the gate shut or the mid band near silent, the wet level decays by 20% per block. A
        // remaining tail above 1e-5 still goes through the code below.
        if (midE < 0.00028f || gate < 0.04f)
        {
            _bweWetSmooth *= 0.80f;
            LastBweNeed = 0f;
            if (_bweWetSmooth < 0.00001f) return;
        }

        float ratio = hf / Math.Max(midE, 1e-8f);
        float raw = 0f;
        // Example: ratio 0.1 gives raw (0.218 - 0.1) / 0.182, about 0.648, and need 0.42 * 1.405,
        // about 0.59. At raw 1, need is exactly 1.
        if (ratio < 0.218f) raw = Math.Clamp((0.218f - ratio) / 0.182f, 0f, 1f);
        float need = raw * raw * (2.15f - 1.15f * raw);
        float bwScale = JalsafenLossyBandwidthExtension.BitrateWetScale(_bitrateKbps, _codec);
        // The bitrate scale is kept within 0.30 to 1.40 before it scales need, and the product is
        // clamped to [0, 1].
        need = Math.Clamp(need * Math.Clamp(bwScale, 0.30f, 1.40f) * 1.12f * intensity, 0f, 1f);
        need *= gate;

        _bweNeedSmooth += (need - _bweNeedSmooth) * 0.22f;
        need = _bweNeedSmooth;
        LastBweNeed = need;

        float wetTarget = 0.098f * need;
        // Caps the wet target at 19% of the mid-band level, so the addition stays tied to the
        // source's own mid content.
        float refCap = midE * 0.19f;
        if (wetTarget > refCap && refCap > 1.0e-6f) wetTarget = refCap;
        float wAtk = wetTarget > _bweWetSmooth ? 0.10f : 0.06f;
        _bweWetSmooth += (wetTarget - _bweWetSmooth) * wAtk;
        float w = _bweWetSmooth;
        if (w < 0.00001f) return;

        for (int n = 0; n < frames; n++)
        {
            int i = n * ch;

            float muPeak = 0f;
            float framePeak = 0f;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                framePeak = Math.Max(framePeak, MathF.Abs(x));
                float mid = _midSt[c].Process(_bpMid, x);
                mid = _midLpSt[c].Process(_lpMid, mid);
                muPeak = Math.Max(muPeak, MathF.Abs(mid));

                // Each channel owns a ring of _foldDelayN samples. The oldest sample is read
                // before the current one is written, so delayed lags by exactly that many frames.
                int di = c * _foldDelayN + _foldDix;
                float delayed = _foldDelay[di];
                _foldDelay[di] = mid;

                float stale = _foldHp[c].Process(_hpPlace1, delayed);
                stale = _foldHp2[c].Process(_hpPlace2, stale);
                // For small inputs tanh(1.22m) is close to 1.22m, so subtracting 0.85m leaves
                // about 0.37m plus the odd-order curvature of tanh.
                float sq = MathF.Tanh(mid * 1.22f) - mid * 0.85f;
                float fresh = _placeSt[c].Process(_hpPlace1, sq);
                fresh = _place2St[c].Process(_hpPlace2, fresh);
                // Mixes the delayed high-passed mid band with the shaped one at 72 to 28.
                _extBuf[c] = stale * 0.72f + fresh * 0.28f;
            }
            // The write index advances once per frame, after every channel has used it.
            _foldDix++;
            if (_foldDix >= _foldDelayN) _foldDix = 0;

            if (muPeak > _bweEnvFast) _bweEnvFast += (muPeak - _bweEnvFast) * _bweAtk;
            else _bweEnvFast += (muPeak - _bweEnvFast) * _bweRel;
            _bweEnvSlow += (muPeak - _bweEnvSlow) * _bweSlow;

            // The fast envelope below the slow one means a falling level. Those frames get 20% of
            // the addition, and rising-level frames get 68%.
            bool falling = _bweEnvFast < _bweEnvSlow * 0.93f;
            bool rising = _bweEnvFast > _bweEnvSlow * 1.06f;

            // Frame mid-band peak relative to its slow envelope, squared so quiet frames add much
            // less.
            float muNorm = Math.Clamp(muPeak / Math.Max(1.0e-4f, _bweEnvSlow + 0.020f), 0f, 1f);
            muNorm *= muNorm;

            float gg = w * muNorm;
            if (falling) gg *= 0.20f;
            else if (rising) gg *= 0.68f;

            // Below a frame peak of 0.011 the addition fades linearly to zero.
            if (framePeak < 0.011f) gg *= framePeak / 0.011f;
            if (gg < 0.000001f) continue;

            for (int c = 0; c < ch; c++)
            {
                float add = _extBuf[c] * gg;
                // Each addition is capped at ±0.062 per sample.
                if (add > 0.062f) add = 0.062f;
                else if (add < -0.062f) add = -0.062f;
                interleaved[i + c] = AudioMath.FlushDenormal(interleaved[i + c] + add);
            }
        }
    }

    private void ProcessSmoothTruePeakPad(Span<float> interleaved, int frames)
    {
        int ch = _ch;
        float peak = 0f;
        // The block peak covers each sample and the midpoint to the next frame's sample on the
        // same channel. The last frame has no next sample within the block.
        for (int n = 0; n < frames; n++)
        {
            int i = n * ch;
            for (int c = 0; c < ch; c++)
            {
                float x = interleaved[i + c];
                float p = MathF.Abs(x);
                if (p > peak) peak = p;
                if (n + 1 < frames)
                {
                    float nx = interleaved[(n + 1) * ch + c];
                    float tp = MathF.Abs((x + nx) * 0.5f);
                    if (tp > peak) peak = tp;
                }
            }
        }
        float peakCap = JalsafenLossyMaster.TargetTruePeakLin;
        float target = 1f;
        if (peak > peakCap && peak > 1e-12f)
        {
            // Example: a cap of 0.9 with a peak of 1.2 gives target 0.75, unless that is under
            // MinPadLin, which then becomes the target.
            target = peakCap / peak;
            if (target < JalsafenLossyMaster.MinPadLin) target = JalsafenLossyMaster.MinPadLin;
        }
        _padTarget = target;
        // The gain falls at 0.08 and recovers at 0.04 per block. Example: from 1 toward 0.8 it
        // moves to 0.984 in the first block.
        float coef = target < _padGain ? 0.08f : 0.04f;
        _padGain += (_padTarget - _padGain) * coef;

        // Above 0.9995 the gain snaps to exactly 1 and the multiply is skipped.
        if (_padGain > 0.9995f) { _padGain = 1f; return; }
        float g = _padGain;
        // The gain applies to every sample, including a trailing partial frame.
        for (int i = 0; i < interleaved.Length; i++) interleaved[i] *= g;
    }

    private void UpdateReport()
    {
        string bk = _bitrateKbps > 0 ? $"{_bitrateKbps}k" : "?k";
        // Each tag appears only past a threshold; otherwise it shows a dash or "TP clean".
        string scTag = LastBweNeed >= 0.04f ? $"SC {LastBweNeed:0%}" : "SC—";
        string cohTag = _stereoCoh.LastNeed >= 0.04f ? $"coh {_stereoCoh.LastNeed:0%}" : "coh—";
        string macTag = _macScale < 0.98f ? $"MAC {_macScale:0%}" : "MAC—";
        string padTag = _padGain < 0.999f ? $"pad {JalsafenLossyMaster.GainToDb(_padGain):0.0}dB" : "TP clean";
        ReportLabel = $"LIVE · {_codec} {bk} · i={LastIntensity:0%} · {macTag} · {scTag} · {cohTag} · {padTag}";
    }
}
