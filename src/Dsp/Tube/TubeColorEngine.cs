/*
 * Adds valve colouration to interleaved float audio, in place. Each Process call copies the
 * settings under _gate, upsamples every channel, and runs one of two paths at the oversampled
 * rate: a per-amp chain of stages (ProcessCircuitSample) or a one- or two-stage plate model. It
 * then decimates and hands each base-rate sample to RenderOutputSample for transformer, tone,
 * wet/dry mix and level matching, followed by a stereo soundstage pass. Setters and amp or model
 * changes rebuild coefficients and stage arrays under the same lock. Harmonic residual gains are
 * trimmed against a 1 kHz tone on a mono 48 kHz offline instance, and the result is stored in a
 * static cache that all instances share.
 */
using System;
using System.Collections.Concurrent;

namespace IxvoTo.Core.Dsp.Tube;

/// <summary>
/// Vacuum-tube colour model: Koren plate curves, WDF coupling, dynamic bias, Miller and
/// grid-stopper poles, output-transformer and speaker-load shaping, with 1×–8× oversampling.
/// <see cref="TubeStrength"/> scales the wet depth. <see cref="ReferencePre"/> selects the
/// published reference preamp topology.
/// </summary>
public sealed partial class TubeColorEngine
{
    /// <summary>
    /// Per-sample one-pole coefficients for _envFast, the level follower behind level-dependent
    /// harmonic gains, grid drive and wet modulation. Attack 0.22 catches peaks within a few
    /// samples, while release 0.018 decays with a time constant of about 55 samples. EnvRelease
    /// also sets the steady slew rate of the output unity gain in MatchOutputLevelToDry.
    /// </summary>
    private const float EnvAttack = 0.22f, EnvRelease = 0.018f;
    // Slow envelope follower for the dynamic bias term.
    private const float BiasAttack = 0.04f, BiasRelease = 0.0045f;
    /// <summary>
    /// SagRelease is the release coefficient of the peak-hold _authEnv in AuthResidual, about 830
    /// samples per time constant.
    /// </summary>
    private const float SagAttack = 0.008f, SagRelease = 0.0012f;
    /// <summary>
    /// Shifted to bit 40 of every auth-trim cache key. Changing it makes all previously cached
    /// trims unreachable without clearing the cache.
    /// </summary>
    private const long AuthTrimAlgoVersion = 5L;
    private readonly int _channels;
    private readonly int _sampleRate;
    /// <summary>
    /// Set only through the internal constructor. ApplyOrScheduleAuthTrim uses it to trim the
    /// measurement instance synchronously instead of building yet another offline engine.
    /// </summary>
    private bool _offlineTrimOnly;
    private int _osFactor = 4;
    private readonly object _gate = new object();
    /// <summary>
    /// Key of the trim currently applied. long.MinValue means none, so TryApplyCachedAuthTrim keeps
    /// checking the cache on every Process call until an entry for the current key appears.
    /// </summary>
    private long _appliedAuthTrimKey = long.MinValue;
    private int OsFactor => _osFactor;

    private AmpSpeakerModel? _productSpeaker;
    private bool _productSpeakerActive;
    /// <summary>
    /// A negative value means the product speaker leaves _speakerLoadAmount alone; see
    /// ApplyProductSpeakerUnlocked.
    /// </summary>
    private float _productLoadAmount01 = -1f;
    private float _productZoSwing = 1f;
    private TubeModelProfile _profile;
    private KorenParams _koren;
    private KorenParams _korenDriver;
    private bool _twoStage;
    private float _nfbScale = 1f;
    private float _refNfbBeta;
    private float _refCathodeBypass = -1f;
    /// <summary>
    /// First-order 12 Hz high-pass stepped per channel on each decimated sample before the output
    /// stage, so any DC offset from the nonlinear stages is removed before mixing with the dry
    /// signal.
    /// </summary>
    private readonly BiquadCoeffs _dcCoeffs;
    private readonly BiquadState[] _dcState;
    private BiquadCoeffs _inBandLpA;
    private BiquadCoeffs _inBandLpB;
    private readonly BiquadState[] _inBandStateA;
    private readonly BiquadState[] _inBandStateB;
    /// <summary>
    /// True above a 48 kHz base rate. The input is then band-limited by two cascaded biquads before
    /// upsampling: 20 kHz at 96 kHz, 18 kHz from 176.4 kHz. The state arrays exist at every rate
    /// but are stepped only when this flag is set.
    /// </summary>
    private readonly bool _useInBandLp;
    /// <summary>
    /// Cascaded biquad pairs with Q 0.541 and 1.307, the Q pair of a fourth-order Butterworth,
    /// running at the oversampled rate. They serve the zero-stuff upsampler and the decimator when
    /// _useHalfBandOs is false.
    /// </summary>
    private BiquadCoeffs _osLpUpA;
    private BiquadCoeffs _osLpUpB;
    private BiquadCoeffs _osLpDownA;
    private BiquadCoeffs _osLpDownB;
    private readonly BiquadState[] _upStateA;
    private readonly BiquadState[] _upStateB;
    private readonly BiquadState[] _downStateA;
    private readonly BiquadState[] _downStateB;
    private TubeOtParams _otParams;
    private readonly TubeOtState[] _ot;
    /// <summary>
    /// One-pole coefficient of the final low-pass in RenderOutputSample; ApplySilkCutoff derives it
    /// from a corner frequency.
    /// </summary>
    private float _silkAlpha;
    private readonly float[] _silkState;
    /// <summary>
    /// Per-channel envelope and filter state, indexed by channel and advanced once per base-rate
    /// frame in Process. ClearTrimState zeroes these before and after a trim measurement so the
    /// probe tone starts from rest.
    /// </summary>
    private readonly float[] _envFast;
    private readonly float[] _envSlow;
    private readonly float[] _sagEnv;
    private readonly float[] _sagEnvPre;
    private readonly float[] _g2SagEnv;
    private readonly float[] _bassEnv;
    private readonly float[] _midEnv;
    private readonly float[] _hfEnv;
    private readonly float[] _spkLp;
    private readonly float[] _noiseLp;
    /// <summary>
    /// Plate state for the power plate and the optional driver plate of the non-circuit path. Each
    /// channel keeps its own bias and cathode history.
    /// </summary>
    private readonly KorenPlateState[] _plate;
    private readonly KorenPlateState[] _plateDriver;
    private readonly TubeWdfCoupling[] _wdf;
    private readonly TubeWdfCoupling[] _wdfInter;
    private readonly TubeInterstageXfmr[] _itXfmr;
    private TubePreampIr[] _ir;
    /// <summary>
    /// Per-channel spread multipliers, set to 1 in the constructor. ApplyDualSectionAndFilters
    /// writes drive and grid spread. _chResMul scales the harmonic gains, and _chZoMul scales the
    /// speaker impedance factor.
    /// </summary>
    private readonly float[] _chDriveMul;
    private readonly float[] _chGridMul;
    private readonly float[] _chResMul;
    private readonly float[] _chZoMul;
    /// <summary>
    /// Previous oversampled value of each odd channel, blended into the current one to give the
    /// inter-channel lag.
    /// </summary>
    private readonly float[] _chLag;
    private readonly float[] _stageHfLp;
    /// <summary>
    /// Last oversampled output per channel. On frames skipped by the plate stride it fills every
    /// oversampled slot of that frame, so the chassis path becomes a sample-and-hold at 1/stride of
    /// the rate.
    /// </summary>
    private readonly float[] _osHold;
    private TubeSoundstageModel.Profile _soundstage;
    /// <summary>
    /// Two one-pole low-passes of the plate output, with poles nfbMidPole and nfbSlowPole. Their
    /// weighted mix is subtracted from the grid input on the next oversampled sample as negative
    /// feedback.
    /// </summary>
    private readonly float[] _nfbZ;
    private readonly float[] _nfbZ2;
    /// <summary>
    /// Miller, grid-stopper and microphony filter states. The Miller and microphony states step
    /// once per base-rate frame; the grid stopper steps on every oversampled sample.
    /// </summary>
    private readonly float[] _millerZ;
    private readonly float[] _gridStopZ;
    private readonly float[] _microZ;
    private readonly float[] _microLp;
    private TubeAmpId _activeAmp;
    private TubeCircuitTopology? _circuit;
    private int _nCircuitStages;
    private float _circuitNfbBeta;
    private TubeOutputIronKind _circuitIron;
    /// <summary>
    /// Chassis graph arrays. Stage descriptions and plate parameters are indexed by stage. Plates,
    /// couplers, interstage transformers and Miller states are flattened as stage * _channels +
    /// channel. Empty arrays with _nCircuitStages 0 select the non-circuit path in Process.
    /// </summary>
    private TubeCircuitStage[] _circuitStages = Array.Empty<TubeCircuitStage>();
    private KorenParams[] _circuitKoren = Array.Empty<KorenParams>();
    private KorenPlateState[] _circuitPlates = Array.Empty<KorenPlateState>();
    private TubeWdfCoupling[] _circuitCouple = Array.Empty<TubeWdfCoupling>();
    private TubeInterstageXfmr[] _circuitIt = Array.Empty<TubeInterstageXfmr>();
    private string _circuitInventory = "";
    private float[] _circuitMiller = Array.Empty<float>();
    private TubeAmpPassivePack? _ampPassive;
    private AmpPsuData? _ampPsu;
    private AmpNfbNetwork? _ampNfb;
    private AmpG2Network? _ampG2;
    private AmpSpeakerModel? _ampSpeaker;
    private float _chassisColour = 0.35f;
    private float _sysZoOhms = 1f;
    private float _sysChassisHum01 = 0.3f;
    private float _sysHumFundMul = 1f;
    private float _sysHumH2Mul = 0.85f;
    private float _frLoadLfDb;
    private float _frLoadHfDb;
    private float _powerBwLf = 0.35f;
    private float _powerBwHf = 0.3f;
    private float _noiseFloor01 = 0.35f;
    private float _noiseFlicker01 = 0.45f;
    private float _lineDriveLaw;
    /// <summary>
    /// Identity until ConfigureParityFilters rebuilds them. The load pair is blended in only in
    /// proportion to bass load times speaker load amount.
    /// </summary>
    private BiquadCoeffs _parityLfShelf = BiquadCoeffs.Identity;
    private BiquadCoeffs _parityHfShelf = BiquadCoeffs.Identity;
    private BiquadCoeffs _parityLoadLfShelf = BiquadCoeffs.Identity;
    private BiquadCoeffs _parityLoadHfShelf = BiquadCoeffs.Identity;
    private readonly BiquadState[] _parityLfState;
    private readonly BiquadState[] _parityHfState;
    private readonly BiquadState[] _parityLoadLfState;
    private readonly BiquadState[] _parityLoadHfState;
    /// <summary>
    /// Five-band tone curve (bass shelf, low-mid, mid and presence peaks, treble shelf) built by
    /// ConfigureToneFilters and applied first in ApplyParityHouseCurve.
    /// </summary>
    private BiquadCoeffs _toneBass = BiquadCoeffs.Identity;
    private BiquadCoeffs _toneLowMid = BiquadCoeffs.Identity;
    private BiquadCoeffs _toneMid = BiquadCoeffs.Identity;
    private BiquadCoeffs _tonePresence = BiquadCoeffs.Identity;
    private BiquadCoeffs _toneTreble = BiquadCoeffs.Identity;
    private readonly BiquadState[] _toneBassSt;
    private readonly BiquadState[] _toneLowMidSt;
    private readonly BiquadState[] _toneMidSt;
    private readonly BiquadState[] _tonePresSt;
    private readonly BiquadState[] _toneTrebleSt;
    private TubeToneModel.Profile _toneProfile;
    private readonly float[] _transientZ;
    private float _heaterPhase;
    private float _heaterFlutterPhase;
    private float _heaterFlutterEnv;
    private long _sampleClock;
    private float _millerA;
    private float _gridStopA;
    private float _microA;
    private float _millerDepthPub;
    private float _pubMillerHz;
    /// <summary>
    /// Fixed calibration gains for even, odd and fourth-order residual. At most rates they are
    /// blended 12% into the level-interpolated _calLevels values. TrimAuthGainsToLiveTarget scales
    /// them down when measured harmonics run hot.
    /// </summary>
    private float _calEvenGain = 1f;
    private float _calOddGain = 1f;
    private float _calH4Gain;
    private TubeSignatureCalibrator.LevelGain[] _calLevels;
    private float _calPlateWeight = 0.93f;
    private float _calOutScaleMul = 1f;
    private float _calIrWet = 0.25f;
    private float _calOtWet = 0.55f;
    private string _calReport = "";
    /// <summary>
    /// _targetH2 to _targetH4 are harmonic-to-fundamental amplitude ratios. When their sum is below
    /// 1e-9, no trim runs and the auth gains stay as they are.
    /// </summary>
    private float _qPointMa;
    private float _targetH2;
    private float _targetH3;
    private float _targetH4;
    private float _targetImd = 0.004f;
    /// <summary>
    /// Additive residual gains found by TrimAuthGainsToLiveTarget. If all three are near zero,
    /// AuthResidual returns 0 and MixAuthResidual leaves the mix untouched.
    /// </summary>
    private float _authEvenGain;
    private float _authOddGain;
    private float _authH4Gain;
    /// <summary>
    /// Amplitude of the trim probe tone, and the lower bound of the reference peak that
    /// AuthResidual uses to normalise level.
    /// </summary>
    private float _authRefPeak = 0.2f;
    private AmpSonicParity.Profile _parity;
    private readonly float[] _authEnv;
    private readonly float[] _authLfLp;
    private readonly float[] _authHfHp;
    private readonly float[] _wetEnv;
    private readonly float[] _outEnv;
    private readonly float[] _dryEnvU;
    /// <summary>
    /// Per-channel output gain, slewed toward the dry/mixed RMS ratio and held within 0.72–1.06.
    /// </summary>
    private readonly float[] _unityGain;
    /// <summary>
    /// Base-rate frames left in fast level-matching mode. Process counts it down by the block's
    /// frame count. While it is positive, the match envelopes use a 12 ms time constant and the
    /// gain slews at 0.08 per sample.
    /// </summary>
    private int _unityFastSamples;
    private bool _valveOnly;
    private bool _bluetoothSafeMode;
    private bool _referencePre;
    private bool _dualMonoSe;
    /// <summary>
    /// Fixed seed, so each new engine produces the same noise sequence for the same settings and
    /// input.
    /// </summary>
    private readonly Random _noiseRng = new Random(811282443);
    /// <summary>
    /// Warm-up factor, 0.08 when cold and 1 when warm. Process moves it toward _thermalTarget by
    /// elapsed frames; it scales intensity, wet amount, hum, flutter and microphony.
    /// </summary>
    private float _thermalWarm = 1f;
    private float _thermalTarget = 1f;
    /// <summary>
    /// _osScratch holds the block at the oversampled rate, laid out as (frame * osf + k) *
    /// _channels + channel. The half-band path copies one channel at a time through the two mono
    /// buffers. All three grow on demand and never shrink.
    /// </summary>
    private float[] _osScratch = Array.Empty<float>();
    private float[] _hbMonoIn = Array.Empty<float>();
    private float[] _hbMonoOs = Array.Empty<float>();
    /// <summary>
    /// Selects _hbOs for resampling. When false, the biquad zero-stuff path and its decimator are
    /// used instead.
    /// </summary>
    private bool _useHalfBandOs = true;
    private TubeHalfBandOs _hbOs;

    /// <summary>
    /// Static, so every engine in the process shares it. Keyed by AuthTrimCacheKey, which holds
    /// amp, model and the reference flag but not sample rate, channel count or strength.
    /// </summary>
    private static readonly ConcurrentDictionary<long, AuthTrimCacheEntry> AuthTrimCache = new();

    /// <summary>
    /// Engines already holding a trim keep it, because their _appliedAuthTrimKey still matches and
    /// TryApplyCachedAuthTrim does not look again. A new trim is computed only when
    /// ApplyOrScheduleAuthTrim next runs.
    /// </summary>
    public static void ClearAuthTrimCache()
    {
        AuthTrimCache.Clear();
    }

    public TubeColorEngine(int sampleRate, int channels, TubeModelId model = TubeModelId.Dj8, TubeStrength strength = TubeStrength.Medium)
        : this(sampleRate, channels, model, strength, offlineTrimOnly: false)
    {
    }

    /// <summary>
    /// Channel counts below 1 become 1, and rates below 8000 become 8000. Filters start at 4×
    /// oversampling. Every per-channel array and spread multiplier is allocated before ApplyModel
    /// runs. The oversampled scratch buffers start empty and are grown by Process or
    /// SetOversamplingFactor.
    /// </summary>
    internal TubeColorEngine(int sampleRate, int channels, TubeModelId model, TubeStrength strength, bool offlineTrimOnly)
    {
        _channels = Math.Max(1, channels);
        _sampleRate = Math.Max(8000, sampleRate);
        _strength = TubeStrengthUtil.Normalize(strength);
        _offlineTrimOnly = offlineTrimOnly;
        _osFactor = 4;
        _hbOs = new TubeHalfBandOs(_channels, _osFactor);
        int osRate = _sampleRate * OsFactor;
        // The core is 0.40 of the base rate (17.64 kHz at 44.1 kHz) and is not capped here.
        // SetOversamplingFactor caps it at 20 kHz, so at 96 kHz it is 38.4 kHz until the factor
        // changes.
        double osCore = _sampleRate * 0.40;
        _osLpUpA = BiquadDesign.LowPass(osRate, osCore, 0.541196100146);
        _osLpUpB = BiquadDesign.LowPass(osRate, osCore, 1.30656296488);
        _osLpDownA = BiquadDesign.LowPass(osRate, osCore, 0.541196100146);
        _osLpDownB = BiquadDesign.LowPass(osRate, osCore, 1.30656296488);
        _upStateA = new BiquadState[_channels];
        _upStateB = new BiquadState[_channels];
        _downStateA = new BiquadState[_channels];
        _downStateB = new BiquadState[_channels];
        _dcCoeffs = BiquadDesign.HighPass1(_sampleRate, 12.0);
        _dcState = new BiquadState[_channels];
        _useInBandLp = _sampleRate > 48000;
        if (_useInBandLp)
        {
            // At 96 kHz this gives min(20000, 40320) = 20 kHz; from 176.4 kHz upward the corner is
            // fixed at 18 kHz.
            double lpHz = _sampleRate >= 176400 ? 18000 : Math.Min(20000.0, _sampleRate * 0.42);
            _inBandLpA = BiquadDesign.LowPass(_sampleRate, lpHz, 0.541196100146);
            _inBandLpB = BiquadDesign.LowPass(_sampleRate, lpHz, 1.30656296488);
        }
        _inBandStateA = new BiquadState[_channels];
        _inBandStateB = new BiquadState[_channels];
        _ot = new TubeOtState[_channels];
        _silkState = new float[_channels];
        _envFast = new float[_channels];
        _envSlow = new float[_channels];
        _sagEnv = new float[_channels];
        _sagEnvPre = new float[_channels];
        _g2SagEnv = new float[_channels];
        _bassEnv = new float[_channels];
        _midEnv = new float[_channels];
        _hfEnv = new float[_channels];
        _spkLp = new float[_channels];
        _noiseLp = new float[_channels];
        _plate = new KorenPlateState[_channels];
        _plateDriver = new KorenPlateState[_channels];
        _wdf = new TubeWdfCoupling[_channels];
        _wdfInter = new TubeWdfCoupling[_channels];
        _itXfmr = new TubeInterstageXfmr[_channels];
        _ir = new TubePreampIr[_channels];
        _chDriveMul = new float[_channels];
        _chGridMul = new float[_channels];
        _chResMul = new float[_channels];
        _chZoMul = new float[_channels];
        _chLag = new float[_channels];
        _stageHfLp = new float[_channels];
        _osHold = new float[_channels];
        // Neutral soundstage and tone profiles until an amp is applied.
        _soundstage = Dsp.Tube.TubeSoundstageModel.For(TubeAmpId.None, false);
        _nfbZ = new float[_channels];
        _nfbZ2 = new float[_channels];
        _millerZ = new float[_channels];
        _gridStopZ = new float[_channels];
        _authEnv = new float[_channels];
        _parityLfState = new BiquadState[_channels];
        _parityHfState = new BiquadState[_channels];
        _parityLoadLfState = new BiquadState[_channels];
        _parityLoadHfState = new BiquadState[_channels];
        _toneBassSt = new BiquadState[_channels];
        _toneLowMidSt = new BiquadState[_channels];
        _toneMidSt = new BiquadState[_channels];
        _tonePresSt = new BiquadState[_channels];
        _toneTrebleSt = new BiquadState[_channels];
        _toneProfile = TubeToneModel.For(TubeAmpId.None, false);
        _transientZ = new float[_channels];
        _authLfLp = new float[_channels];
        _authHfHp = new float[_channels];
        _microZ = new float[_channels];
        _microLp = new float[_channels];
        _wetEnv = new float[_channels];
        _outEnv = new float[_channels];
        _dryEnvU = new float[_channels];
        _unityGain = new float[_channels];
        // The multiplier arrays start at 0 like every new float array, so they are set to 1 here;
        // otherwise the first block would scale drive, grid and output gain to zero.
        for (int c = 0; c < _channels; c++)
        {
            _unityGain[c] = 1f;
            _chResMul[c] = 1f;
            _chZoMul[c] = 1f;
            _chDriveMul[c] = 1f;
            _chGridMul[c] = 1f;
        }

        ApplyModel(TubeModelProfile.Normalize(model));
        // Set after ApplyModel, so the tap starts at the model's ultralinear percentage whatever
        // ApplyModel wrote. _ulMode is not updated here.
        _ulTapPercent = TubeUlModeUtil.PercentFor(TubeModelProfile.Normalize(model), TubeUlMode.Ultralinear);
    }

    /// <summary>
    /// Per-channel drive/grid spread from the profile's dual-section mismatch, partial decay of
    /// carried loop state, and the Miller, grid-stopper and microphony poles.
    /// </summary>
    private void ApplyDualSectionAndFilters()
    {
        // Reference mode removes the channel spread entirely. Otherwise the profile mismatch is
        // clamped to 0–1.5.
        float mismatch = _referencePre ? 0f
            : Math.Clamp(_profile.DualSectionMismatch, 0f, 1.5f);
        for (int c = 0; c < _channels; c++)
        {
            // Small, opposite-signed device spread between channels; the tonal family stays the same.
            if (_referencePre || mismatch < 0.01f)
            {
                _chDriveMul[c] = 1f;
                _chGridMul[c] = 1f;
            }
            else
            {
                // Even channels get −1 and odd +1; mono gets 0, so no spread. With mismatch 1 in
                // stereo, channel 0 drive becomes 0.986·0.994 ≈ 0.980 and channel 1 becomes
                // 1.014·1.006 ≈ 1.020, while grid becomes 0.991 and 1.009.
                float sgn = _channels >= 2 ? (c % 2 == 0 ? -1f : 1f) : 0f;
                _chDriveMul[c] = 1f + sgn * 0.014f * (0.25f + 0.75f * mismatch);
                _chGridMul[c] = 1f + sgn * 0.009f * (0.25f + 0.75f * mismatch);
                if (mismatch > 0.2f && _channels >= 2)
                {
                    _chDriveMul[c] *= 1f + sgn * 0.006f * mismatch;
                }
            }
            // Topology changes must not inherit the full loop state of the previous device.
            _chLag[c] *= 0.4f;
            // Scaling by 0.4 instead of zeroing keeps the feedback, Miller, grid-stopper and
            // microphony filters from dropping to silence mid-stream, while still shedding most of
            // the previous state.
            _nfbZ[c] *= 0.4f;
            _nfbZ2[c] *= 0.4f;
            _millerZ[c] *= 0.4f;
            _gridStopZ[c] *= 0.4f;
            _microZ[c] *= 0.4f;
            _microLp[c] *= 0.4f;
            if (_referencePre && c < _plate.Length)
            {
                // Reference mode also cuts the carried plate bias shift to a quarter, so the
                // reference stage starts close to its quiescent point.
                _plate[c].BiasShift *= 0.25f;
            }
        }

        // A published Miller corner above 20 Hz overrides the profile. The corner is clamped to
        // 1.8–22 kHz and converted at the base rate; OnePoleAlpha then limits it to 0.45 of the
        // rate, so 22 kHz becomes 19.845 kHz at 44.1 kHz.
        float mh = _pubMillerHz > 20f ? _pubMillerHz : _profile.MillerHz;
        _millerA = OnePoleAlpha(_sampleRate, Math.Clamp(mh, 1800f, 22000f));
        // The grid stopper is stepped inside the oversampled loop, so its coefficient uses the
        // oversampled rate. That is why SetOversamplingFactor calls this method again.
        _gridStopA = OnePoleAlpha(_sampleRate * OsFactor, Math.Clamp(_profile.GridStopperHz, 8000f, 80000f));
        float micHz = _profile.MicrophonyHz > 20f ? _profile.MicrophonyHz : 1800f;
        // The microphony low-pass sits at 35% of the profile resonance; the 1800 Hz default gives
        // 630 Hz, clamped to 200–4000 Hz.
        _microA = OnePoleAlpha(_sampleRate, Math.Clamp(micHz * 0.35f, 200f, 4000f));
    }

    // Carry a reduced bias/cathode reservoir across topology changes instead of a cold start.
    private static void SoftSettlePlate(ref KorenPlateState p)
    {
        // Plates never run are left at their defaults. Otherwise bias shift and cathode drop keep
        // 35%, and G2Rail moves 60% back toward 1, so 0.8 becomes 0.92.
        if (!p.Initialized) return;
        const float k = 0.35f;
        p.BiasShift *= k;
        p.CathodeDrop *= k;
        p.G2Rail = 1f + (p.G2Rail - 1f) * 0.4f;
    }

    private static void SoftDecayBiquad(ref BiquadState s)
    {
        // Partial history decay so old filter state does not carry in full after a rate change.
        const float k = 0.25f;
        s.Z1 *= k;
        s.Z2 *= k;
    }

    private static float OnePoleAlpha(int sampleRate, float hz)
    {
        // Standard one-pole coefficient 1 − e^(−2πf/fs). With f clamped to 20 Hz–0.45·fs and the
        // result to 0.00005–0.999, 1 kHz at 48 kHz gives about 0.1227.
        return (float)Math.Clamp(1.0 - Math.Exp(-2.0 * Math.PI * Math.Clamp(hz, 20.0, sampleRate * 0.45) / sampleRate), 0.00005, 0.999);
    }

    private float _intensity;
    private TubeStrength _strength = TubeStrength.Medium;
    private TubeUlMode _ulMode;
    private float _ulTapPercent = 43f;
    private TubeBiasMode _biasMode;
    private TubeInterstageMode _interstageMode;
    private float _speakerLoadAmount = 0.85f;
    private float _speakerZoSwingScale = 1f;
    private TubeSpeakerLoadPreset _speakerLoadPreset;

    public float NfbScale
    {
        get { lock (_gate) return _nfbScale; }
        // For chassis amps Process floors this at 0.35 before multiplying the chassis beta, so
        // setting 0 weakens chassis feedback but does not remove it.
        set { lock (_gate) _nfbScale = Math.Clamp(value, 0f, 1.25f); }
    }

    public TubeUlMode UlMode
    {
        get { lock (_gate) return _ulMode; }
        set
        {
            lock (_gate)
            {
                // Setting the mode recomputes the tap percentage for the current model, and
                // setting UlTapPercent maps back to the nearest mode. Both stay consistent
                // whichever is written last.
                _ulMode = TubeUlModeUtil.Normalize(value);
                _ulTapPercent = TubeUlModeUtil.PercentFor(_profile.Id, _ulMode);
            }
        }
    }

    public float UlTapPercent
    {
        get { lock (_gate) return _ulTapPercent; }
        set
        {
            lock (_gate)
            {
                _ulTapPercent = Math.Clamp(value, 0f, 100f);
                _ulMode = TubeUlModeUtil.NearestMode(_ulTapPercent);
            }
        }
    }

    public TubeBiasMode BiasMode
    {
        get { lock (_gate) return _biasMode; }
        set { lock (_gate) _biasMode = TubeBiasModeUtil.Normalize(value); }
    }

    public TubeInterstageMode InterstageMode
    {
        get { lock (_gate) return _interstageMode; }
        set { lock (_gate) _interstageMode = TubeInterstageModeUtil.Normalize(value); }
    }

    public float SpeakerLoadAmount
    {
        get { lock (_gate) return _speakerLoadAmount; }
        // Process reads this for the plate load scale. Product speakers, presets and
        // ApplySystemClassFromParity can overwrite it.
        set { lock (_gate) _speakerLoadAmount = Math.Clamp(value, 0f, 1f); }
    }

    /// <summary>Built-in speaker-load model (legacy presets). Use Off when App drives <see cref="SetProductSpeakerLoad"/>.</summary>
    public TubeSpeakerLoadPreset SpeakerLoadPreset
    {
        get { lock (_gate) return _speakerLoadPreset; }
        set
        {
            lock (_gate)
            {
                // Writing the preset already in force does nothing, so AmpDefault restores the
                // chassis speaker only on an actual change.
                if (_speakerLoadPreset == value)
                    return;
                _speakerLoadPreset = value;
                ApplySpeakerLoadPresetUnlocked();
            }
        }
    }

    /// <summary>
    /// Single speaker-load source of truth from the App master panel
    /// (<c>TubeAmpDynamicResult.SpeakerLoadPreset/LoadAmount01/ZoSwingScale</c>).
    /// Overrides the built-in <see cref="SpeakerLoadPreset"/> curves.
    /// </summary>
    public void SetProductSpeakerLoad(AmpSpeakerModel? model, float loadAmount01 = -1f, float zoSwingScale = 1f)
    {
        lock (_gate) {
        // A null model drops the override and falls back to the preset logic. A negative
        // loadAmount01 leaves _speakerLoadAmount unchanged, and the impedance swing is clamped to
        // 0.35–1.5.
        if (model is null)
        {
            _productSpeakerActive = false;
            _productSpeaker = null;
            _productLoadAmount01 = -1f;
            _productZoSwing = 1f;
            ApplySpeakerLoadPresetUnlocked();
            return;
        }

        _productSpeakerActive = true;
        _productSpeaker = model;
        _productLoadAmount01 = loadAmount01;
        _productZoSwing = Math.Clamp(zoSwingScale, 0.35f, 1.50f);
        ApplyProductSpeakerUnlocked();
        }
    }

    public bool ProductSpeakerActive { get { lock (_gate) return _productSpeakerActive; } }

    private void ApplyProductSpeakerUnlocked()
    {
        // Caller must hold _gate. Valve-only and reference modes keep their own load amount even
        // when the product speaker supplies one.
        if (!_productSpeakerActive || _productSpeaker is null)
            return;

        _ampSpeaker = _productSpeaker;
        _speakerZoSwingScale = _productZoSwing;
        if (_productLoadAmount01 >= 0f && !_valveOnly && !_referencePre)
            _speakerLoadAmount = Math.Clamp(_productLoadAmount01, 0f, 1f);
    }

    private void ApplySpeakerLoadPresetUnlocked()
    {
        // Precedence: an active product speaker wins. AmpDefault restores the chassis speaker, or
        // a default 8-ohm two-way model when passive data asks for more than 0.05 load without a
        // model, or none. Any other preset comes from TubeSpeakerLoadCatalog.
        if (_productSpeakerActive && _productSpeaker is not null)
        {
            ApplyProductSpeakerUnlocked();
            return;
        }

        var preset = _speakerLoadPreset;
        if (preset == TubeSpeakerLoadPreset.AmpDefault)
        {
            _speakerZoSwingScale = 1f;
            // Restore the chassis-authored speaker model when switching back to Off.
            if (_ampPassive?.Speaker is { } am)
                _ampSpeaker = am;
            else if ((_ampPassive?.SpeakerLoad ?? 0f) > 0.05f)
                _ampSpeaker = AmpSpeakerModel.Default8Ohm2Way;
            else
                _ampSpeaker = null;
            return;
        }

        _ampSpeaker = TubeSpeakerLoadCatalog.ModelFor(preset);
        // A negative catalog amount means the preset does not set a load amount, and the current
        // one stays.
        float paLoad = TubeSpeakerLoadCatalog.LoadAmount01(preset);
        if (paLoad >= 0f && !_valveOnly && !_referencePre)
            _speakerLoadAmount = paLoad;
        _speakerZoSwingScale = TubeSpeakerLoadCatalog.ZoSwingScale(preset);
    }

    public TubeModelId Model
    {
        get { lock (_gate) return _profile.Id; }
        set => SetModel(value);
    }

    public TubeModelProfile Profile { get { lock (_gate) return _profile; } }
    public bool IsTwoStage { get { lock (_gate) return _twoStage; } }

    public float Intensity
    {
        // Uses volatile access instead of _gate, so it can be changed without waiting on a Process
        // call that holds the lock. Process reads it once per block.
        get => System.Threading.Volatile.Read(in _intensity);
        set => System.Threading.Volatile.Write(ref _intensity, Math.Clamp(value, 0f, 1f));
    }

    public TubeStrength Strength
    {
        get { lock (_gate) return _strength; }
        set { lock (_gate) _strength = TubeStrengthUtil.Normalize(value); }
    }

    /// <summary>Valve stages only: no speaker load and no output-stage IR/transformer/tone shaping.</summary>
    public bool ValveOnly
    {
        get { lock (_gate) return _valveOnly; }
        set { lock (_gate) _valveOnly = value; }
    }

    /// <summary>
    /// Conservative tube shaping for Bluetooth/high-sample-rate inputs: heater, microphony,
    /// noise and chassis hum are strongly reduced and near-silent input passes through.
    /// </summary>
    public bool BluetoothSafeMode
    {
        get { lock (_gate) return _bluetoothSafeMode; }
        set { lock (_gate) _bluetoothSafeMode = value; }
    }

    /// <summary>
    /// Published reference preamp topology for the current model. Only enabled when
    /// reference data exists for the model.
    /// </summary>
    public bool ReferencePre
    {
        get { lock (_gate) return _referencePre; }
        set
        {
            lock (_gate) {
            // Requests for models without published reference data are treated as false. Only a
            // real change rebuilds the model through ApplyModel.
            bool refActive = value && TubePublishedData.ReferencePre(_profile.Id) is not null;
            if (_referencePre == refActive) return;
            _referencePre = refActive;
            ApplyModel(_profile.Id);
            }
        }
    }

    /// <summary>Active amp chassis (trim cache key, metrics). <see cref="TubeAmpId.None"/> off.</summary>
    public TubeAmpId ActiveAmp
    {
        get { lock (_gate) return _activeAmp; }
        set => ApplyAmp(value);
    }

    /// <summary>One-line audit when an amp chassis is applied (also via diagnostics).</summary>
    public string SignatureReport { get { lock (_gate) return _calReport; } }

    /// <summary>Active anode Q-point current (mA).</summary>
    public float QPointMa { get { lock (_gate) return _qPointMa; } }

    /// <summary>Target even-harmonic ratio the engine is tuned to hit (0 when no calibration).</summary>
    public float MeasuredH2 { get { lock (_gate) return _calReport.Length > 0 ? TubeSignatureCalibrator.TargetFor(_profile.Id).H2 : 0f; } }

    /// <summary>Starts a cold thermal state that warms up while processing.</summary>
    public void BeginThermalWarmup()
    {
        lock (_gate)
        {
            // From 0.08, Process raises the warm factor by 1/(28·rate) per frame, so reaching 1
            // takes about 26 seconds of processed audio. No time passes while Process is not
            // called.
            _thermalWarm = 0.08f;
            _thermalTarget = 1f;
        }
    }

    /// <summary>End thermal warm-up while keeping live intensity (no full pipeline restart).</summary>
    public void EndThermalWarmup()
    {
        lock (_gate)
        {
            _thermalWarm = 1f;
            _thermalTarget = 1f;
        }
    }

    public void SetModel(TubeModelId id)
    {
        // Normalising first makes any alias of the current model a no-op.
        id = TubeModelProfile.Normalize(id);
        lock (_gate) {
            if (_profile.Id == id) return;
        }
        lock (_gate) ApplyModel(id);
    }

    public void SetOversamplingFactor(int factor)
    {
        // Snap to 1×, 2×, 4× or 8×.
        factor = factor >= 8 ? 8 : factor >= 4 ? 4 : factor >= 2 ? 2 : 1;
        // Inputs snap down: 3 becomes 2, 6 becomes 4, 16 becomes 8, and 0 or negatives become 1.
        // On a change the half-band resampler is reset, the biquad core is rebuilt at
        // min(0.40·rate, 20 kHz), and old filter histories are kept at 25% rather than cleared.
        lock (_gate)
        {
            if (_osFactor == factor)
                return;
            _osFactor = factor;
            _hbOs.SetFactor(factor);
            _hbOs.Reset();
            int osRate = _sampleRate * OsFactor;
            double osCore = Math.Min(_sampleRate * 0.40, 20000.0);
            _osLpUpA = BiquadDesign.LowPass(osRate, osCore, 0.541196100146);
            _osLpUpB = BiquadDesign.LowPass(osRate, osCore, 1.30656296488);
            _osLpDownA = BiquadDesign.LowPass(osRate, osCore, 0.541196100146);
            _osLpDownB = BiquadDesign.LowPass(osRate, osCore, 1.30656296488);
            for (int c = 0; c < _channels; c++)
            {
                SoftDecayBiquad(ref _upStateA[c]);
                SoftDecayBiquad(ref _upStateB[c]);
                SoftDecayBiquad(ref _downStateA[c]);
                SoftDecayBiquad(ref _downStateB[c]);
                SoftDecayBiquad(ref _inBandStateA[c]);
                SoftDecayBiquad(ref _inBandStateB[c]);
            }
            // The grid-stopper coefficient depends on the oversampled rate, so the pole set is
            // recomputed. This also decays loop state to 40%, as a model change does.
            ApplyDualSectionAndFilters();
            ReconfigureOsRateCouples(osRate);
            // Forces at least 40 ms of fast level matching (64 frames minimum) so the wet level
            // settles quickly after the rate change.
            _unityFastSamples = Math.Max(_unityFastSamples, Math.Max(64, _sampleRate * 40 / 1000));
            // Pre-sizes scratch for blocks of up to max(4096, rate/10) frames (4800 at 48 kHz), so
            // typical blocks do not allocate inside Process. Larger blocks still grow the arrays
            // there.
            int need = Math.Max(4096, _sampleRate / 10) * OsFactor * _channels;
            if (_osScratch.Length < need) _osScratch = new float[need];
            int mf = Math.Max(4096, _sampleRate / 10);
            if (_hbMonoIn.Length < mf) _hbMonoIn = new float[mf];
            if (_hbMonoOs.Length < mf * Math.Max(8, OsFactor)) _hbMonoOs = new float[mf * Math.Max(8, OsFactor)];
        }
    }

    /// <summary>Rebuild coupler state when the oversampling frame clock changes. WDF is sample-rate coupled.</summary>
    private void ReconfigureOsRateCouples(double osRate)
    {
        TubeModelId id = _profile.Id;
        // Coupling values come from the reference topology when it is active, otherwise from the
        // model's default operating point. Values at or below 1e-12 F or 1 kΩ fall back to 100 nF
        // and 470 kΩ.
        TubePublishedData.RefPreTopology? refTop = _referencePre ? TubePublishedData.ReferencePre(id) : null;
        TubePublishedData.OperatingPoint op = refTop?.Op ?? TubePublishedData.DefaultOp(id);
        double c = op.CoupleC > 1e-12f ? op.CoupleC : 1e-7;
        double r = op.CoupleR > 1000f ? op.CoupleR : 470e3;
        for (int ch = 0; ch < _channels; ch++)
        {
            _wdf[ch].Configure(osRate, c, r);
            ref TubeWdfCoupling inter = ref _wdfInter[ch];
            // Two-stage models use a fixed 100 nF / 220 kΩ interstage. Single-stage models reuse
            // the main network with half the capacitance.
            inter.Configure(osRate, _twoStage ? 100e-9 : c * 0.5, _twoStage ? 220e3 : r);
            _itXfmr[ch].Configure((int)osRate, id);
        }

        // Reconfigure the chassis stage couplers at the new rate, keeping their state.
        if (_nCircuitStages > 0)
        {
            // Only the coupler matching each stage's CoupleToNext kind is reconfigured. Interstage
            // transformers are set for the next stage's bottle, or the stage's own bottle on the
            // last stage.
            int need2 = _nCircuitStages * _channels;
            for (int s = 0; s < _nCircuitStages; s++)
            {
                TubeCircuitStage st = _circuitStages[s];
                for (int ch = 0; ch < _channels; ch++)
                {
                    int idx = s * _channels + ch;
                    if (idx >= need2) continue;
                    if (st.CoupleToNext == TubeCoupleKind.Rc)
                    {
                        double cc = st.CoupleC > 1e-12f ? st.CoupleC : 1e-7;
                        double cr = st.CoupleR > 1000f ? st.CoupleR : 470e3;
                        _circuitCouple[idx].Configure(osRate, cc, cr);
                    }
                    else if (st.CoupleToNext == TubeCoupleKind.InterstageXfmr)
                    {
                        TubeModelId downstreamId = s + 1 < _nCircuitStages ? _circuitStages[s + 1].Bottle : st.Bottle;
                        _circuitIt[idx].Configure((int)osRate, downstreamId);
                    }
                }
            }
        }
    }

    public int OversamplingFactor { get { lock (_gate) return _osFactor; } }

    private void ApplySilkCutoff(float hz)
    {
        // Corner clamped to 6–20 kHz. 12 kHz at 48 kHz gives a coefficient of 1 − e^(−π/2) ≈ 0.79.
        double f = Math.Clamp((double)hz, 6000, 20000);
        _silkAlpha = (float)(1.0 - Math.Exp(-2.0 * Math.PI * f / _sampleRate));
    }

    private void SetupCircuitGraph(TubeAmpId amp, TubeModelId fallbackBottle)
    {
        TubeCircuitTopology? topo = TubeCircuitCatalog.ForAmp(amp);
        // No topology or an empty stage list clears the chassis graph and every passive overlay,
        // which sends Process back to the plate path.
        if (topo is not { } t || t.Stages.Length == 0) {
            _circuit = null;
            _nCircuitStages = 0;
            _circuitStages = Array.Empty<TubeCircuitStage>();
            _circuitInventory = "";
            _circuitNfbBeta = 0f;
            _ampPassive = null;
            _ampPsu = null;
            _ampNfb = null;
            _ampG2 = null;
            _ampSpeaker = null;
            return;
        }

        _circuit = t;
        _circuitInventory = t.ValveInventory;
        _circuitNfbBeta = t.NfbBeta;
        _circuitIron = t.OutputIron;
        // Chassis component overlay; absent for amps without passive data.
        var passive = TubeAmpPassiveCatalog.For(amp);
        _ampPassive = passive;
        _ampPsu = passive?.Psu;
        _ampG2 = passive?.G2;
        _ampSpeaker = passive?.Speaker;
        // After the passive speaker is installed, an active product speaker or a non-default
        // preset replaces it again, so the same precedence holds as in
        // ApplySpeakerLoadPresetUnlocked.
        if (_productSpeakerActive && _productSpeaker is not null)
            ApplyProductSpeakerUnlocked();
        else if (_speakerLoadPreset != TubeSpeakerLoadPreset.AmpDefault)
            ApplySpeakerLoadPresetUnlocked();
        if (passive is { } pkBeta)
        {
            TubeModelId bId = TubeAmpCatalog.BottleFor(amp) ?? fallbackBottle;
            bool isPp = TubeAmpCatalog.IsPushPullPower(amp);
            bool isDht = TubeModelProfile.Get(bId).IsDht;
            bool isLine = TubeAmpCatalog.IsLineAmp(amp);
            float imd = TubeDemoTargetCatalog.EffectiveTarget(amp, bId, isLine).Imd;
            var sonic = AmpSonicParity.For(amp, bId, isPp, isDht, isLine, imd);
            var eff = AmpSonicParity.MergeNfb(sonic, pkBeta.Nfb);
            _ampNfb = eff;
            // Beta precedence: the merged parity network's beta, then the passive pack's, then the
            // topology's, each used only when non-negative. The result is clamped to 0–0.45.
            _circuitNfbBeta = Math.Clamp(eff.Beta >= 0f ? eff.Beta : (pkBeta.NfbBeta >= 0f ? pkBeta.NfbBeta : t.NfbBeta), 0f, 0.45f);
        }
        else
        {
            _ampNfb = null;
        }

        // The stage count is capped at TubeCircuitCatalog.MaxStages, and every flattened per-slot
        // array is sized stages × channels.
        _nCircuitStages = Math.Min(TubeCircuitCatalog.MaxStages, t.Stages.Length);
        _circuitStages = new TubeCircuitStage[_nCircuitStages];
        _circuitKoren = new KorenParams[_nCircuitStages];
        int need = _nCircuitStages * _channels;
        KorenPlateState[] primedPlates = _circuitPlates;
        TubeWdfCoupling[] primedCouple = _circuitCouple;
        TubeInterstageXfmr[] primedIt = _circuitIt;
        float[] primedMiller = _circuitMiller;
        _circuitPlates = new KorenPlateState[need];
        _circuitCouple = new TubeWdfCoupling[need];
        _circuitIt = new TubeInterstageXfmr[need];
        _circuitMiller = new float[need];
        {
            // Previous slot state is copied in, with plates soft-settled and Miller states kept at
            // 40%. The stage loop below then writes default plate, coupler and transformer state
            // into every slot, so the Miller states are what carries over.
            int copyN = Math.Min(need, primedPlates.Length);
            for (int i = 0; i < copyN; i++)
            {
                _circuitPlates[i] = primedPlates[i];
                SoftSettlePlate(ref _circuitPlates[i]);
                if (i < primedCouple.Length) _circuitCouple[i] = primedCouple[i];
                if (i < primedIt.Length) _circuitIt[i] = primedIt[i];
                if (i < primedMiller.Length) _circuitMiller[i] = primedMiller[i] * 0.4f;
            }
        }

        int osRate = _sampleRate * OsFactor;
        for (int s = 0; s < _nCircuitStages; s++)
        {
            TubeCircuitStage st = t.Stages[s];
            // A passive-pack entry whose StageIndex matches replaces only the coupling C and R
            // (when above 1e-12 F and 1 kΩ) and the cathode bypass (when non-negative, clamped to
            // 0–1). The first matching entry wins.
            if (passive is { } pk && pk.Stages is { Length: > 0 })
            {
                foreach (AmpStagePassive ov in pk.Stages)
                {
                    if (ov.StageIndex != s)
                        continue;
                    st = new TubeCircuitStage
                    {
                        Bottle = st.Bottle,
                        Label = st.Label,
                        SectionCount = st.SectionCount,
                        BottleCount = st.BottleCount,
                        Role = st.Role,
                        ChassisAmt = st.ChassisAmt,
                        GridScale = st.GridScale,
                        OutScale = st.OutScale,
                        CoupleC = ov.CoupleC > 1e-12f ? ov.CoupleC : st.CoupleC,
                        CoupleR = ov.CoupleR > 1000f ? ov.CoupleR : st.CoupleR,
                        CoupleToNext = st.CoupleToNext,
                        CathodeBypass = ov.CathodeBypass >= 0f ? Math.Clamp(ov.CathodeBypass, 0f, 1f) : st.CathodeBypass,
                        IsPower = st.IsPower,
                        PushPull = st.PushPull,
                        ParallelPairs = st.ParallelPairs,
                        LinearOnly = st.LinearOnly,
                        DriveScale = st.DriveScale,
                    };
                    break;
                }
            }
            _circuitStages[s] = st;
            KorenParams ks = KorenParams.For(st.Bottle);
            // UL/screen tap only on a multi-grid power stage.
            if (st.IsPower && ks.IsMultiGrid && t.UlTapPercent > 0f)
            {
                // A multi-grid power stage takes the topology's UL tap as a 0–1 fraction (43%
                // becomes 0.43) along with the stage's grid and output maps. All other stages take
                // only the maps.
                ks = new KorenParams
                {
                    Mu = ks.Mu, Ex = ks.Ex, Kg1 = ks.Kg1, Kp = ks.Kp, Kvb = ks.Kvb, Vb = ks.Vb, Rl = ks.Rl,
                    VgBias = ks.VgBias, GridScale = st.GridScale, OutScale = st.OutScale, Rgi = ks.Rgi, DeviceClass = ks.DeviceClass,
                    Vg2 = ks.Vg2, MuG2 = ks.MuG2,
                    UlTap = Math.Clamp(t.UlTapPercent / 100f, 0f, 1f),
                    Kg2 = ks.Kg2, CcgPf = ks.CcgPf, CpgPf = ks.CpgPf, CcpPf = ks.CcpPf,
                    Source = ks.Source + " | circuit " + st.Label,
                };
            }
            else
            {
                ks = ks.WithListeningMaps(st.GridScale, st.OutScale);
            }
            _circuitKoren[s] = ks;
            for (int c = 0; c < _channels; c++)
            {
                int idx = s * _channels + c;
                _circuitPlates[idx] = default;
                _circuitCouple[idx] = default;
                double cc = st.CoupleC > 1e-12f ? st.CoupleC : 100e-9;
                double cr = st.CoupleR > 1000f ? st.CoupleR : 470e3;
                _circuitCouple[idx].Configure(osRate, cc, cr);
                _circuitIt[idx] = default;
                // Transformer bottle: the following stage's bottle when that stage is a power
                // stage; otherwise the fallback bottle for an interstage transformer; otherwise
                // this stage's own bottle.
                TubeModelId nextB = st.Bottle;
                if (s + 1 < t.Stages.Length && t.Stages[s + 1].IsPower)
                    nextB = t.Stages[s + 1].Bottle;
                else if (st.CoupleToNext == TubeCoupleKind.InterstageXfmr)
                    nextB = fallbackBottle;
                _circuitIt[idx].Configure(osRate, nextB);
            }
        }

        if (_nCircuitStages > 0)
        {
            TubeModelId last = _circuitStages[_nCircuitStages - 1].Bottle;
            // The last stage's bottle becomes the engine profile, so profile values read in
            // Process (full wet, Miller depth, mu for noise, push-pull flags) follow the output
            // valve.
            _profile = TubeModelProfile.Get(last);
            if (_dualMonoSe && _channels >= 2 && !_referencePre)
            {
                // Opposite per-channel bias displacement on the power stages.
                for (int s = 0; s < _nCircuitStages; s++)
                {
                    if (!_circuitStages[s].IsPower) continue;
                    for (int c = 0; c < _channels; c++)
                    {
                        // Even channels start each power stage at −0.04 bias shift and odd
                        // channels at +0.04, giving the two channels mirror-image operating points
                        // from the first sample.
                        float sgn = ((c % 2) == 0 ? -1f : 1f);
                        _circuitPlates[s * _channels + c].BiasShift = sgn * BiasAttack;
                    }
                }
            }

        }
    }

    private void ApplyCircuitOutputIron(TubeOutputIronKind iron, float ulPercent)
    {
        // A passive iron override supplies the transformer parameters directly, and the iron kind
        // only sets the UL tap: line RC and unity-coupled force 0, single-ended keeps a positive
        // request, CFB defaults to 40%. Without an override, the profile transformer is bent
        // toward each kind. Kinds not handled leave _otParams and the tap as they were. The UL
        // mode is re-derived from the final tap on both paths.
        if (_ampPassive is { Iron: { } ironOv })
        {
            _otParams = ironOv.ToOtParams();
            if (iron == TubeOutputIronKind.LineRc) _ulTapPercent = 0f;
            else if (iron == TubeOutputIronKind.SeOt) _ulTapPercent = ulPercent > 0f ? ulPercent : 0f;
            else if (iron == TubeOutputIronKind.CfbOt) _ulTapPercent = ulPercent > 0f ? ulPercent : 40f;
            else if (iron == TubeOutputIronKind.UnityCoupledOt) _ulTapPercent = 0f;
            else _ulTapPercent = Math.Clamp(ulPercent, 0f, 100f);
            _ulMode = TubeUlModeUtil.NearestMode(_ulTapPercent);
            return;
        }

        switch (iron)
        {
            case TubeOutputIronKind.LineRc:
                // Line-level RC output: a nearly transparent transformer with light LF coupling,
                // 18 kHz bandwidth and a fixed 0.08 amount, and no UL tap.
                _otParams = new TubeOtParams
                {
                    PrimaryLfHz = 80f, PrimaryLfAmount = 0.08f, BandwidthHz = 18000f,
                    HighShelfDb = 0f, CoreSat = 0.010f, CoreLfHz = 40f,
                    SeAmount = 1f, Amount = 0.08f, Hysteresis = 0.03f,
                };
                _ulTapPercent = 0f;
                break;
            case TubeOutputIronKind.SeOt:
                _otParams = TubeOtParams.FromProfile(_profile);
                // Single-ended iron: primary corner at most 45 Hz, bandwidth capped at 10 kHz,
                // full single-ended share, and floors on LF amount, core saturation and
                // hysteresis.
                _otParams = new TubeOtParams
                {
                    PrimaryLfHz = Math.Min(_otParams.PrimaryLfHz, 45f),
                    PrimaryLfAmount = Math.Max(_otParams.PrimaryLfAmount, 0.55f),
                    BandwidthHz = Math.Min(_otParams.BandwidthHz, 10000f),
                    HighShelfDb = _otParams.HighShelfDb,
                    CoreSat = Math.Max(_otParams.CoreSat, 0.08f),
                    CoreLfHz = _otParams.CoreLfHz,
                    SeAmount = 1f,
                    Amount = Math.Clamp(_otParams.Amount, 0.45f, 0.85f),
                    Hysteresis = Math.Max(_otParams.Hysteresis, 0.18f),
                };
                _ulTapPercent = ulPercent > 0f ? ulPercent : 0f;
                break;
            case TubeOutputIronKind.UlPpOt:
                _otParams = TubeOtParams.FromProfile(_profile);
                // Ultralinear push-pull iron: the profile's corners are kept, saturation and
                // hysteresis are capped, and the single-ended share is 0.15.
                _otParams = new TubeOtParams
                {
                    PrimaryLfHz = _otParams.PrimaryLfHz,
                    PrimaryLfAmount = _otParams.PrimaryLfAmount,
                    BandwidthHz = _otParams.BandwidthHz,
                    HighShelfDb = _otParams.HighShelfDb,
                    CoreSat = Math.Min(_otParams.CoreSat, 0.06f),
                    CoreLfHz = _otParams.CoreLfHz,
                    SeAmount = 0.15f,
                    Amount = Math.Clamp(_otParams.Amount, 0.35f, 0.75f),
                    Hysteresis = Math.Min(_otParams.Hysteresis, 0.08f),
                };
                _ulTapPercent = Math.Clamp(ulPercent, 0f, 100f);
                break;
            case TubeOutputIronKind.CfbOt:
                _otParams = TubeOtParams.FromProfile(_profile);
                // Cathode-feedback iron: corners pushed to at least 35 Hz and 12 kHz, reduced
                // saturation, and amount at 85% of the profile within 0.28–0.65.
                _otParams = new TubeOtParams
                {
                    PrimaryLfHz = Math.Max(_otParams.PrimaryLfHz, 35f),
                    PrimaryLfAmount = Math.Min(_otParams.PrimaryLfAmount, 0.35f),
                    BandwidthHz = Math.Max(_otParams.BandwidthHz, 12000f),
                    HighShelfDb = Math.Min(_otParams.HighShelfDb, 0.1f),
                    CoreSat = Math.Min(_otParams.CoreSat, 0.06f),
                    CoreLfHz = _otParams.CoreLfHz,
                    SeAmount = 0.08f,
                    Amount = Math.Clamp(_otParams.Amount * 0.85f, 0.28f, 0.65f),
                    Hysteresis = Math.Min(_otParams.Hysteresis, 0.05f),
                };
                _ulTapPercent = ulPercent > 0f ? ulPercent : 40f;
                break;
            case TubeOutputIronKind.UnityCoupledOt:
                _otParams = TubeOtParams.FromProfile(_profile);
                // Unity-coupled iron: wider bandwidth (at least 16 kHz), low saturation and
                // hysteresis, and amount at 72% of the profile within 0.35–0.52.
                _otParams = new TubeOtParams
                {
                    PrimaryLfHz = Math.Max(_otParams.PrimaryLfHz, 22f),
                    PrimaryLfAmount = Math.Min(_otParams.PrimaryLfAmount, 0.35f),
                    BandwidthHz = Math.Max(_otParams.BandwidthHz, 16000f),
                    HighShelfDb = Math.Min(_otParams.HighShelfDb, 0.05f),
                    CoreSat = Math.Min(_otParams.CoreSat, 0.028f),
                    CoreLfHz = Math.Min(_otParams.CoreLfHz, 55f),
                    SeAmount = 0.12f,
                    Amount = Math.Clamp(_otParams.Amount * 0.72f, 0.35f, 0.52f),
                    Hysteresis = Math.Min(_otParams.Hysteresis, 0.035f),
                };
                // Reduced LF authority for this chassis' unity-coupled secondary.
                if (_activeAmp == TubeAmpId.ValveKingAi)
                {
                    _otParams = new TubeOtParams
                    {
                        PrimaryLfHz = 12f,
                        PrimaryLfAmount = 0.08f,
                        BandwidthHz = 30000f,
                        HighShelfDb = 0.08f,
                        CoreSat = 0.006f,
                        CoreLfHz = 30f,
                        SeAmount = 0.08f,
                        Amount = 0.18f,
                        Hysteresis = 0.006f,
                    };
                }
                _ulTapPercent = 0f;
                break;
        }

        _ulMode = TubeUlModeUtil.NearestMode(_ulTapPercent);
    }

    private static float SoftStageLimit(float y, float ceiling)
    {
        // Ceilings below 0.0001 are raised to 0.0001. Between the knee (95% of the ceiling) and
        // the ceiling the interpolation returns |y| itself, so the net transfer is unity up to the
        // ceiling and a hard clamp above it: with ceiling 0.96, 0.94 passes unchanged and 1.2
        // becomes 0.96.
        ceiling = Math.Max(0.0001f, ceiling);
        float ay = MathF.Abs(y);
        if (ay < 1e-12f)
            return y;
        float knee = ceiling * 0.95f;
        if (ay <= knee)
            return y;
        if (ay >= ceiling)
            return MathF.CopySign(ceiling, y);
        float t = (ay - knee) / Math.Max(1e-6f, ceiling - knee);
        return MathF.CopySign(knee + (ceiling - knee) * t, y);
    }

    private float ProcessCircuitSample(
        float x,
        int c,
        float colourAmt,
        float loadScale,
        float vbScale,
        float ulTap,
        float g2Sag,
        float bassLoad,
        float speakerZ,
        float gridDriveBase,
        float nfbBeta,
        float nfbMidPole,
        float nfbSlowPole,
        int nStages,
        TubeCircuitStage[] stages,
        KorenParams[] korens,
        KorenPlateState[] plates,
        TubeWdfCoupling[] couples,
        TubeInterstageXfmr[] its,
        float[] miller,
        out float residualDrive)
    {
        // Runs one oversampled sample of channel c through the stages in order, each output
        // feeding the next grid. residualDrive returns the grid signal of the last power or final
        // stage, which Process uses for the harmonic residual. The stage count is cut to what the
        // arrays hold; zero stages or missing arrays return x unchanged.
        int nSafe = nStages;
        residualDrive = x;
        if (nSafe <= 0 || stages is null || plates is null || korens is null)
            return x;
        int maxS = plates.Length / Math.Max(1, _channels);
        nSafe = Math.Min(nSafe, Math.Min(stages.Length, maxS));
        if (nSafe <= 0) return x;

        float xIn = x;
        if (nfbBeta > 0.001f)
        {
            // The feedback signal mixes the two output low-passes in the ratio of their poles. The
            // defaults 0.18 and 0.06 give lfShare 0.75, so 75% comes from _nfbZ and 25% from
            // _nfbZ2.
            float lfShare = Math.Clamp(nfbMidPole / Math.Max(0.0001f, nfbMidPole + nfbSlowPole), 0.35f, 0.85f);
            float fbMix = _nfbZ[c] * lfShare + _nfbZ2[c] * (1f - lfShare);
            xIn = x - nfbBeta * fbMix;
        }

        xIn = SoftStageLimit(xIn, 0.98f);
        float y = xIn;
        bool highFs = _sampleRate >= 96000;
        // At high rates, multi-stage chassis apply the stage residual only on power and last stages.
        bool exactChassis = highFs && nSafe >= 2;
        bool exact192Chassis = _sampleRate >= 176400 && nSafe >= 2;
        float evenGain, oddGain, h4Gain;
        // With two or more stages at 176.4 kHz and above, the fixed calibration gains are used
        // directly. Otherwise the per-level table is interpolated at colourAmt and blended 88/12
        // with the fixed gains, as the plate path does per sample.
        if (exact192Chassis)
        {
            evenGain = _calEvenGain;
            oddGain = _calOddGain;
            h4Gain = _calH4Gain;
        }
        else
        {
            // Smooth relative gains between measurement levels.
            (evenGain, oddGain, h4Gain) = TubeSignatureCalibrator.InterpolateLevels3(_calLevels, colourAmt);
            evenGain = evenGain * 0.88f + _calEvenGain * 0.12f;
            oddGain = oddGain * 0.88f + _calOddGain * 0.12f;
            h4Gain = h4Gain * 0.88f + _calH4Gain * 0.12f;
        }
        for (int s = 0; s < nSafe; s++)
        {
            TubeCircuitStage st = stages[s];
            int idx = s * _channels + c;
            if ((uint)idx >= (uint)plates.Length)
                break;
            KorenParams kp = korens[s];
            TubeCircuitStageRole role = st.Role;
            float roleScale = st.DriveScale;
            if (st.IsPower && nSafe > 1)
            {
                // Chained power stages share one signal, so each gets less than full drive.
                roleScale *= st.PushPull ? 0.36f : 0.50f;
            }
            else if (!st.IsPower && s > 0)
            {
                roleScale *= 0.80f;
            }
            // Drive is clamped to 0.55–1.05 for power stages and 0.55–1.15 for others. Example:
            // base 1.2 on a push-pull power stage in a chain, DriveScale 1, gives 1.2·0.36 =
            // 0.432, which is raised to 0.55.
            float drive = gridDriveBase * roleScale * _chDriveMul[c];
            drive = st.IsPower
                ? Math.Clamp(drive, 0.55f, 1.05f)
                : Math.Clamp(drive, 0.55f, 1.15f);
            // On a phase splitter, bypass 1 becomes 0.9 and is then clamped to 0.65, and bypass 0
            // becomes 0.35. Cathode degeneration reaches the plate model only when the bypass is
            // below 0.995.
            float ck = st.CathodeBypass;
            if (role == TubeCircuitStageRole.PhaseSplitter)
            {
                // Partly unbypassed cathode on the phase splitter.
                ck = Math.Clamp(ck * 0.55f + 0.35f, 0.25f, 0.65f);
            }
            bool useCath = ck < 0.995f;
            // Per-stage input ceilings: 0.93 for push-pull power, 0.95 for single-ended power,
            // 0.96 for the first stage, 0.94 for later drivers.
            float ceiling = st.IsPower
                ? (st.PushPull ? 0.93f : 0.95f)
                : (s == 0 ? 0.96f : 0.94f);
            xIn = SoftStageLimit(xIn, ceiling);
            TubeModelProfile bp = TubeModelProfile.Get(st.Bottle);
            float mu = bp.Mu;
            // Higher-mu bottles get a faster Miller smoother and a larger blend. With mu 100 at
            // full colour, pole = 0.578, per-sample coefficient 0.104, and blend mb = 0.26.
            float pole = 0.12f + 0.55f * Math.Clamp(mu / 120f, 0.15f, 1f);
            pole *= 0.55f + 0.45f * colourAmt;
            if (miller is not null && miller.Length > 0 && (uint)idx < (uint)miller.Length)
            {
                miller[idx] = AudioMath.FlushDenormal(miller[idx] + pole * 0.18f * (xIn - miller[idx]));
                float mb = Math.Clamp(0.08f + mu * 0.0018f, 0.06f, 0.32f) * colourAmt;
                xIn = xIn * (1f - mb) + miller[idx] * mb;
            }

            float pre = xIn;
            // The residual base is taken before the plate runs, from the last power or final
            // stage, so the calibrated harmonics are computed on the grid signal and not on the
            // plate output.
            if (st.IsPower || s == nSafe - 1)
                residualDrive = pre;
            if (role == TubeCircuitStageRole.PhaseSplitter || st.LinearOnly)
            {
                // Phase splitters and LinearOnly stages run at reduced drive (0.82·drive within
                // 0.55–1) with no UL tap or G2 sag and 35% bass load. The output is scaled to
                // 0.68, 4% of the input is subtracted, and the result is limited at 0.94.
                float ld = Math.Clamp(drive * 0.82f, 0.55f, 1f);
                y = plates[idx].Process(xIn, kp, ld, loadScale * 0.92f, vbScale,
                    -1f, 0f, bassLoad * 0.35f, 1f, useCath, ck);
                y = y * 0.68f - xIn * 0.04f;
                y = SoftStageLimit(y, 0.94f);
            }
            else if (st.PushPull)
            {
                float ppLoad = loadScale;
                if (st.ParallelPairs >= 2)
                {
                    ppLoad = Math.Clamp(loadScale * 0.96f, 0.7f, 1.2f);
                }
                y = ProcessPushPullHalf(ref plates[idx], drive, ppLoad);
            }
            else
            {
                // Single-ended stages: only power stages take G2 sag (raised up to 18% by bass
                // load), the UL tap and the speaker impedance factor. Drivers see 95% load scale
                // and half the bass load.
                float g2s = st.IsPower ? g2Sag * (1f + 0.18f * bassLoad) : 0f;
                y = plates[idx].Process(xIn, kp, drive,
                    st.IsPower ? loadScale : loadScale * 0.95f, vbScale,
                    st.IsPower && kp.IsMultiGrid ? ulTap : -1f,
                    g2s,
                    st.IsPower ? bassLoad : bassLoad * 0.5f,
                    st.IsPower ? speakerZ : 1f,
                    useCath, ck);
            }

            // Role-dependent bias recovery. A scale k shrinks the carried bias shift by 0.5 + 0.5k
            // every sample, and a k of 1 leaves it alone.
            float biasK = TubeSignatureCalibrator.BiasRecoveryScale(role);
            if (biasK < 0.999f || biasK > 1.001f)
                plates[idx].BiasShift *= 0.5f + 0.5f * biasK;

            // Stage-role harmonic residual on the stage's own bottle.
            if (!exactChassis || st.IsPower || s == nSafe - 1)
            {
                TubeModelProfile bp_ = TubeModelProfile.Get(st.Bottle);
                float roleRes = TubeSignatureCalibrator.ResidualForStageRole(pre, in bp_, colourAmt,
                    evenGain, oddGain, h4Gain, role);
                y += roleRes;
            }

            // Stage hum scales with ChassisAmt, chassis colour and chassis hum level. With
            // colourAmt 1, ChassisAmt 1, colour 0.35 and hum level 0.3, the amplitude is
            // 0.012·0.35·0.685 ≈ 0.0029, added only on power stages below the 176.4 kHz
            // multi-stage case.
            float hum = st.ChassisAmt * _chassisColour * colourAmt * 0.012f * (0.55f + 0.45f * _sysChassisHum01);
            if (_bluetoothSafeMode && MathF.Abs(x) < 0.0002f)
            {
                // No hum on silent input.
                hum = 0f;
            }
            if (hum > 1e-6f && st.IsPower && !exact192Chassis)
            {
                float humPhase = 0.55f * MathF.Sin(_heaterPhase) * _sysHumFundMul
                                + 0.25f * MathF.Sin(_heaterPhase * 2f) * _sysHumH2Mul;
                y += hum * humPhase;
            }

            y = SoftStageLimit(y, st.IsPower ? 0.98f : 0.95f);

            if (st.CoupleToNext == TubeCoupleKind.Rc
                && couples is not null && (uint)idx < (uint)couples.Length)
            {
                y = couples[idx].Process(y);
            }
            else if (st.CoupleToNext == TubeCoupleKind.InterstageXfmr
                     && its is not null && (uint)idx < (uint)its.Length)
            {
                y = its[idx].Process(y);
                // Interstage transformers add a small even-order term proportional to y·|y| and
                // bass load. It is cut to 55% above 48 kHz and to 35% from 176.4 kHz.
                float bump = bassLoad * 0.015f * y * MathF.Abs(y);
                if (_sampleRate >= 176400)
                    bump *= 0.35f;
                else if (_sampleRate > 48000)
                    bump *= 0.55f;
                y += bump;
            }

            // Loading of a driver stage by the stage it feeds.
            if (!st.IsPower && s < nSafe - 1)
            {
                // Driver output is attenuated by what it feeds: ×0.32 into push-pull power, ×0.48
                // into single-ended power, ×0.62 into another driver.
                bool nIsPower = stages[s + 1].IsPower;
                bool nIsPp = stages[s + 1].PushPull;
                if (nIsPower && nIsPp) y *= 0.32f;
                else if (nIsPower) y *= 0.48f;
                else y *= 0.62f;
            }

            xIn = y;

            // Two opposite-phase halves on the same starting plate state, differenced.
            float ProcessPushPullHalf(ref KorenPlateState plate, float halfDrive, float halfLoad)
            {
                // The top half's end state is kept and the bottom half's is discarded, so plate
                // memory advances once per sample. Halving the difference of the ± responses
                // cancels the even-order terms of a symmetric transfer.
                KorenPlateState before = plate;
                float sagG2 = st.IsPower ? g2Sag * (1f + 0.22f * bassLoad) : 0f;
                float top = plate.Process(xIn, kp, halfDrive, halfLoad, vbScale,
                    st.IsPower ? ulTap : -1f, sagG2,
                    st.IsPower ? bassLoad : 0f,
                    st.IsPower ? speakerZ : 1f,
                    useCath, ck);
                KorenPlateState after = plate;
                plate = before;
                float bottom = plate.Process(-xIn, kp, halfDrive, halfLoad, vbScale,
                    st.IsPower ? ulTap : -1f, sagG2,
                    st.IsPower ? bassLoad : 0f,
                    st.IsPower ? speakerZ : 1f,
                    useCath, ck);
                plate = after;
                return 0.5f * (top - bottom);
            }
        }

        // Final clamp at 0.995 after the stage chain.
        return SoftStageLimit(y, 0.995f);
    }

    public void Process(Span<float> interleaved)
    {
        // Processes the buffer in place. Trailing samples that do not fill a whole frame are left
        // untouched.
        if (interleaved.IsEmpty) return;
        int count = interleaved.Length;
        int start = 0;
        float intensity;
        TubeStrength strength;
        TubeModelProfile p;
        KorenParams kp;
        KorenParams kd;
        bool twoStage;
        float nfbScale;
        float refNfb;
        float refCk;
        float ulTapPct;
        TubeBiasMode biasMode;
        TubeInterstageMode ifMode;
        float speakerLoad;
        bool referencePre;
        int circuitStages;
        float circuitFbBeta;
        TubeCircuitStage[] cStages;
        KorenParams[] cKoren;
        KorenPlateState[] cPlates;
        TubeWdfCoupling[] cCouple;
        TubeInterstageXfmr[] cIt;
        float[] cMiller;
        AmpPsuData? psu;
        AmpNfbNetwork? nfbNet;
        AmpG2Network? g2Net;
        AmpSpeakerModel? spkModel;
        TubeAmpId ampId;
        float sysZoOhms;
        bool circuitIronIsLine;
        bool circuitOutputPa;
        lock (_gate)
        {
            // Copying the settings in one locked block lets the rest of the call run on a
            // consistent snapshot without holding _gate. A trim cached by another engine since the
            // last call is picked up first.
            TryApplyCachedAuthTrim();
            intensity = System.Threading.Volatile.Read(in _intensity);
            strength = _strength;
            p = _profile;
            kp = _koren;
            kd = _korenDriver;
            twoStage = _twoStage;
            nfbScale = _nfbScale;
            refNfb = _refNfbBeta;
            refCk = _refCathodeBypass;
            ulTapPct = _ulTapPercent;
            biasMode = _biasMode;
            ifMode = _interstageMode;
            speakerLoad = _speakerLoadAmount;
            referencePre = _referencePre;
            circuitStages = _nCircuitStages;
            circuitFbBeta = _circuitNfbBeta;
            cStages = _circuitStages;
            cKoren = _circuitKoren;
            cPlates = _circuitPlates;
            cCouple = _circuitCouple;
            cIt = _circuitIt;
            cMiller = _circuitMiller;
            psu = _ampPsu;
            nfbNet = _ampNfb;
            g2Net = _ampG2;
            spkModel = _ampSpeaker;
            ampId = _activeAmp;
            sysZoOhms = _sysZoOhms;
            circuitIronIsLine = circuitStages > 0
                                && _circuitIron == TubeOutputIronKind.LineRc;
            // A push-pull last stage makes the residual odd-only, just as ppAmt above 0.5 does on
            // the plate path.
            circuitOutputPa = circuitStages > 0
                              && cStages is { Length: > 0 }
                              && circuitStages <= cStages.Length
                              && cStages[circuitStages - 1].PushPull;
            if (circuitStages > 0)
            {
                int cArrLen = cStages?.Length ?? 0;
                int pArrLen = cPlates is null ? 0 : cPlates.Length / Math.Max(1, _channels);
                // The stage count is trimmed to the stage and plate arrays actually captured, so
                // indexing later in the block stays within them.
                circuitStages = Math.Min(circuitStages, Math.Min(cArrLen, pArrLen));
            }
        }

        TubeLineInModel.Profile lineIn = TubeLineInModel.For(ampId, referencePre);
        TubeSoundstageModel.Profile stage = TubeSoundstageModel.For(ampId, referencePre);
        // The chassis output impedance (0.12–5 Ω) and any speaker model override the line-in
        // profile; speaker fields replace defaults only when they carry a usable value.
        if (ampId != TubeAmpId.None && sysZoOhms > 0.05f)
        {
            lineIn = lineIn with { ZoOhms = Math.Clamp(sysZoOhms, 0.12f, 5f) };
        }
        if (spkModel is { } sm)
        {
            lineIn = lineIn with
            {
                SpkFsHz = sm.FsHz > 1f ? sm.FsHz : lineIn.SpkFsHz,
                SpkQts = sm.Qts > 0.05f ? sm.Qts : lineIn.SpkQts,
                SpkBassBoost = sm.BassBoost >= 0f ? sm.BassBoost : lineIn.SpkBassBoost,
                SpkMidDip = sm.MidDip >= 0f ? sm.MidDip : lineIn.SpkMidDip,
                SpkLeRise = sm.HfRise >= 0f ? sm.HfRise : lineIn.SpkLeRise,
            };
        }

        // Below 0.0005 intensity the buffer stays dry. No envelope, thermal, filter or resampler
        // state moves, and the fast level-match counter is not decremented.
        if (intensity < 0.0005f) return;

        int frames = count / _channels;
        int osN = frames * OsFactor * _channels;
        if (_osScratch.Length < osN) _osScratch = new float[osN];

        float wetScale = TubeStrengthUtil.WetScale(strength);
        // Overall wet depth: full wet (with trim, unless in reference mode) × intensity curve ×
        // strength scale × line-in body. It is later scaled by warm-up and modulated per sample in
        // RenderOutputSample.
        float wetDrive = WetDriveFromIntensity(intensity, referencePre);
        float wetBase;
        if (referencePre)
        {
            var refP = TubePublishedData.ReferencePre(p.Id);
            wetBase = (refP?.FullWet ?? p.FullWet) * wetDrive * wetScale;
        }
        else
        {
            wetBase = p.FullWet * p.WetTrim * wetDrive * wetScale;
        }
        wetBase *= TubeLineInModel.WetBodyScale(lineIn);

        float levelSense = Math.Clamp(p.LevelSense, 0f, 1f);
        float biasDyn = Math.Clamp(p.BiasDyn, 0f, 1f);
        float sag = Math.Clamp(p.SagAmount, 0f, 0.35f);

        // Reference stage: little level-dependent bias movement and no sag.
        if (referencePre)
        {
            // Reference mode keeps 22% of level sensitivity and 12% of dynamic bias, and turns sag
            // off. Otherwise sag is scaled by the line-in drive factor and capped at 0.42.
            levelSense *= 0.22f;
            biasDyn *= 0.12f;
            sag = 0f;
        }
        else
        {
            sag = Math.Clamp(sag * lineIn.SagUnderDrive, 0f, 0.42f);
        }

        float ppAmt = p.UsePushPull ? Math.Clamp(p.PushPullAmount, 0f, 1f) : 0f;
        // Push-pull cancels even-order plate-current harmonics; tighten only.
        if (p.UsePushPull)
        {
            // Push-pull can only tighten: ppAmt 0.6 with tighten 0.5 becomes 0.6 + 0.4·0.5 = 0.8,
            // capped at 0.98.
            ppAmt = Math.Clamp(ppAmt + (1f - ppAmt) * Math.Clamp(p.PpEvenTighten, 0f, 1f), 0f, 0.98f);
        }

        float dtWarm = 1f / Math.Max(1f, _sampleRate * 28f);
        // The warm factor rises at 1/(28·rate) per frame and falls twice as fast.
        if (_thermalWarm < _thermalTarget)
            _thermalWarm = Math.Min(_thermalTarget, _thermalWarm + dtWarm * frames);
        else if (_thermalWarm > _thermalTarget)
            _thermalWarm = Math.Max(_thermalTarget, _thermalWarm - dtWarm * frames * 2f);
        float warm = Math.Clamp(_thermalWarm, 0.08f, 1f);

        bool ultralinear = kp.IsMultiGrid;
        // −1 tells the plate model there is no UL tap; only multi-grid plates get a tap.
        float ulTap = ultralinear ? TubeUlModeUtil.UlTapFromPercent(ulTapPct) : -1f;

        bool valveOnly = _valveOnly;
        if (valveOnly)
            speakerLoad = 0f;

        if (p.UsePushPull && ultralinear)
        {
            ppAmt = Math.Clamp(ppAmt * TubeUlModeUtil.PpEvenCancelScaleFromTap(ulTap), 0f, 1f);
        }

        // Feedback precedence: the chassis beta (nfbScale floored at 0.35), then the reference
        // topology's beta, then the profile amount × nfbScale, all within 0–0.45.
        float fbBeta = circuitStages > 0 && circuitFbBeta > 1e-6f
            ? Math.Clamp(circuitFbBeta * Math.Max(0.35f, nfbScale), 0f, 0.45f)
            : (referencePre && refNfb > 1e-6f
                ? Math.Clamp(refNfb, 0f, 0.45f)
                : Math.Clamp(p.NfbAmount * nfbScale, 0f, 0.45f));
        float screenLimit = ultralinear ? Math.Clamp(p.ScreenLimitAmt, 0f, 1f) : 0f;
        bool cathodeBias = biasMode == TubeBiasMode.Cathode;
        float normalCath;
        // Fixed bias passes bypass 1 and cathode bias passes 0, unless a reference topology gives
        // its own bypass, which cathode mode scales to 35% capped at 0.55.
        if (referencePre && refCk >= 0f)
            normalCath = cathodeBias ? Math.Clamp(refCk * 0.35f, 0f, 0.55f) : refCk;
        else
            normalCath = cathodeBias ? 0f : 1f;
        bool transformerInterstage = twoStage && ifMode == TubeInterstageMode.Transformer;
        // Two-stage and multi-grid plates see the full speaker load amount. Single triodes see a
        // quarter of it, capped at 0.4.
        float loadScaleBase = (twoStage || ultralinear)
            ? Math.Clamp(speakerLoad, 0f, 1f)
            : Math.Clamp(speakerLoad * 0.25f, 0f, 0.4f);

        float envFastA = Math.Clamp(p.SagAttack, 0.003f, 0.03f);
        float envFastR = Math.Clamp(p.SagRelease, 0.0004f, 0.004f);
        // PSU time constants scale the calibrated sag envelopes.
        float psuRecovery = 1.35f, psuPreRecovery = 1.5f;
        float recoveryG = 0.85f;
        float recoveryPre = 0.75f;
        float psuPowerWeight = circuitStages > 0 && !circuitIronIsLine
            ? 0.78f
            : 0.45f;
        float psuG2ConductionScale = 1.15f;
        // PSU data, when present, replaces most of the profile sag with its own amount (85/15) and
        // sets the envelope speeds and the power/pre rail weights. Choke input at 1 slows attack
        // to 65% and release to 80%.
        if (psu is { } pu)
        {
            sag = Math.Clamp(pu.SagAmount * 0.85f + sag * 0.15f, 0f, 0.35f);
            envFastA = Math.Clamp(pu.PowerAttack, 0.003f, 0.03f);
            envFastR = Math.Clamp(pu.PowerRelease, 0.0004f, 0.004f);
            if (pu.ChokeInput > 0.05f)
            {
                float ci = Math.Clamp(pu.ChokeInput, 0f, 1f);
                envFastA *= 1f - 0.35f * ci;
                envFastR *= 1f - 0.2f * ci;
            }
            psuRecovery = Math.Clamp(pu.PreAttackScale, 0.8f, 2f);
            psuPreRecovery = Math.Clamp(pu.PreReleaseScale, 0.8f, 2f);
            recoveryG = 1f;
            recoveryPre = 1f;
            psuPowerWeight = Math.Clamp(pu.PowerRailWeight, 0.15f, 0.92f);
            psuG2ConductionScale = Math.Clamp(pu.G2SagScale, 0f, 1.5f);
        }

        float g2SagStrength = 1f;
        if (g2Net is { } g2n)
        {
            // Smaller R×C stopper = more dynamic grid-2 response.
            float tau = Math.Clamp(g2n.StopperKohm * g2n.DecoupleUF, 0.05f, 80f);
            // Stopper kΩ × decoupling µF is the time constant in ms. Example: 1 kΩ with 10 µF
            // gives tau 10 and strength 2.5/4.5 ≈ 0.56 × DynamicsScale, clamped to 0.35–1.6.
            g2SagStrength = Math.Clamp(g2n.DynamicsScale * (2.5f / (1f + tau * 0.35f)), 0.35f, 1.6f);
            psuG2ConductionScale *= Math.Clamp(0.85f + 0.15f * g2n.DynamicsScale, 0.7f, 1.4f);
        }

        // Screen-grid sag applies only to multi-grid plates and is capped at 0.4.
        float g2SagDepth = ultralinear
            ? Math.Clamp(sag * psuG2ConductionScale, 0f, 0.4f)
            : 0f;

        float nfbMidPole = 0.18f, nfbSlowPole = 0.06f, nfbCompensation = 0f;
        if (nfbNet is { } nn)
        {
            nfbMidPole = Math.Clamp(nn.MidPole, 0.05f, 0.35f);
            nfbSlowPole = Math.Clamp(nn.SlowPole, 0.02f, 0.15f);
            nfbCompensation = Math.Clamp(nn.CompAmount, 0f, 0.55f);
            if (nn.Beta >= 0f && circuitStages > 0)
                fbBeta = Math.Clamp(nn.Beta * Math.Max(0.35f, nfbScale), 0f, 0.45f);
        }

        // Speaker resonance and Qts fall back to the speaker model, then to 42 Hz and 0.55.
        float spkFsHz = lineIn.SpkFsHz > 1f ? lineIn.SpkFsHz : (spkModel is { } sm2 ? sm2.FsHz : 42f);
        float spkQts = lineIn.SpkQts > 0.05f ? lineIn.SpkQts : (spkModel is { } sq ? sq.Qts : 0.55f);
        float millerStrength = _millerDepthPub > 0.01f ? Math.Clamp(_millerDepthPub, 0f, 1f) : Math.Clamp(p.MillerDepth, 0f, 1f);
        // A cold engine (warm 0.08) runs at 59% intensity and 65% wet.
        intensity *= (0.55f + 0.45f * warm);
        wetBase *= (0.62f + 0.38f * warm);
        float widthMix = TubeLineInModel.BalancedChassisMul(lineIn);
        float noiseMix = TubeLineInModel.BalancedNoiseMul(lineIn);
        // Reference and line-RC outputs carry no chassis colour, so heater, flutter and microphony
        // are zero there.
        float chassisAmt = (referencePre || circuitIronIsLine)
            ? 0f
            : (circuitStages > 0
                ? _chassisColour * widthMix
                : Math.Clamp(_sysChassisHum01 * 0.9f + 0.1f, 0.05f, 1f) * widthMix);
        float humFundMul = Math.Clamp(_sysHumFundMul, 0.25f, 2.0f);
        float humH2Mul = Math.Clamp(_sysHumH2Mul, 0.25f, 2.0f);
        // Cold valves get more hum (×1.32 at warm 0.08) and flutter (×1.46), and less microphony
        // (× warm).
        float heaterAmt = Math.Clamp(p.HeaterHumAmt, 0f, 0.2f) * intensity * (1.35f - 0.35f * warm) * chassisAmt * humFundMul;
        float flutterAmt = Math.Clamp(p.HeaterFlutterAmt, 0f, 0.15f) * intensity * (1.5f - 0.5f * warm) * chassisAmt;
        float microphonyAmt = Math.Clamp(p.MicrophonyAmt, 0f, 0.25f) * intensity * warm * chassisAmt;

        if (_bluetoothSafeMode) {
            heaterAmt *= 0.05f;
            flutterAmt *= 0.08f;
            microphonyAmt *= 0.08f;
            chassisAmt *= 0.08f;
        }

        bool isDht = p.IsDht;
        // Per-channel sag detection applies to dual-mono or monoblock chassis and to parity
        // profiles with enough channel lag or level difference. Otherwise every channel follows
        // the loudest one.
        bool perChannelDetect = _channels >= 2
                                    && !_referencePre
                                    && (_dualMonoSe || IsIndependentMonoblockChassis(_activeAmp)
                                        || _parity.DualMonoLag01 > 0.18f
                                        || _parity.DualMonoDb > 0.12f);

        // For line or reference outputs, the drive law remaps intensity, and wetBase is rebuilt
        // from the remapped value with the same warm-up scaling.
        bool lineDriveLawActive = _lineDriveLaw > 0.02f && (referencePre || circuitIronIsLine);
        if (lineDriveLawActive) {
            intensity = AmpSonicParity.MapLineDriveLaw(intensity, _lineDriveLaw);
            float drive = WetDriveFromIntensity(intensity, referencePre);
            if (referencePre) {
                var refP = TubePublishedData.ReferencePre(p.Id);
                wetBase = (refP?.FullWet ?? p.FullWet) * drive * wetScale;
            } else {
                wetBase = p.FullWet * p.WetTrim * drive * wetScale;
            }
            wetBase *= TubeLineInModel.WetBodyScale(lineIn) * (0.62f + 0.38f * warm);
        }

        int osf = OsFactor;
        if (_useHalfBandOs)
        {
            if (_hbMonoIn.Length < frames) _hbMonoIn = new float[frames];
            if (_hbMonoOs.Length < frames * osf) _hbMonoOs = new float[frames * osf];
            for (int c = 0; c < _channels; c++)
            {
                for (int f = 0; f < frames; f++)
                {
                    float x = interleaved[start + f * _channels + c];
                    if (_useInBandLp)
                    {
                        x = _inBandStateA[c].Process(_inBandLpA, x);
                        x = _inBandStateB[c].Process(_inBandLpB, x);
                    }
                    // Input level mapping is applied per sample before upsampling, on both
                    // resampling paths.
                    x *= TubeLineInModel.InputMapGain(lineIn, MathF.Abs(x));
                    _hbMonoIn[f] = x;
                }
                _hbOs.UpsampleMono(_hbMonoIn.AsSpan(0, frames), _hbMonoOs.AsSpan(0, frames * osf), c);
                for (int n = 0; n < frames * osf; n++)
                    _osScratch[n * _channels + c] = _hbMonoOs[n];
            }
        }
        else
        {
            for (int f = 0; f < frames; f++)
            {
                for (int c = 0; c < _channels; c++)
                {
                    float x = interleaved[start + f * _channels + c];
                    if (_useInBandLp)
                    {
                        x = _inBandStateA[c].Process(_inBandLpA, x);
                        x = _inBandStateB[c].Process(_inBandLpB, x);
                    }
                    x *= TubeLineInModel.InputMapGain(lineIn, MathF.Abs(x));
                    int baseIdx = f * osf * _channels + c;
                    // Zero-stuff, then the low-pass pair removes the images.
                    float up0 = _upStateA[c].Process(_osLpUpA, x * osf);
                    // Multiplying by osf restores the passband gain lost by inserting osf − 1
                    // zeros; with osf 4, a steady 0.5 input settles at 0.5 after the filters.
                    _osScratch[baseIdx] = _upStateB[c].Process(_osLpUpB, up0);
                    for (int k = 1; k < osf; k++)
                    {
                        float z = _upStateA[c].Process(_osLpUpA, 0f);
                        _osScratch[baseIdx + k * _channels] = _upStateB[c].Process(_osLpUpB, z);
                    }
                }
            }
        }
        // Heater hum is 60 Hz for directly heated valves and 100 Hz otherwise. Flutter is 3.7 Hz
        // or 5.2 Hz. Both phases advance once per base-rate frame.
        float heaterInc = (float)(2.0 * Math.PI * (isDht ? 60 : 100) / _sampleRate);
        float flutterInc = (float)(2.0 * Math.PI * (isDht ? 3.7 : 5.2) / _sampleRate);

        // Multi-stage chassis at high rates run the plate model on every 2nd/4th frame.
        int plateStride = (circuitStages >= 2)
            ? (_sampleRate >= 176400 ? 4 : (_sampleRate >= 96000 ? 2 : 1))
            : 1;
        // On skipped frames the envelopes still advance but the plate, Miller and microphony
        // updates do not. Heater, microphony and noise are off whenever the stride is active.
        bool plateStrideOn = plateStride > 1;

        // Preamp and output sag envelopes use the PSU-scaled speeds. Directly heated valves
        // without PSU data release at 65% speed.
        float preEnvA = envFastA * psuRecovery;
        float preEnvR = envFastR * psuPreRecovery;
        float outEnvFastA = envFastA * recoveryG;
        float outEnvFastR = envFastR * recoveryPre;
        if (p.IsDht && psu is null)
            outEnvFastR *= 0.65f;
        float powerMix = psuPowerWeight;
        float preMix = 1f - powerMix;
        // G2 envelope speeds follow the power envelope for multi-grid plates, with fixed small
        // values otherwise.
        float g2Inc = ultralinear
            ? envFastA * 0.55f * g2SagStrength
            : 0.006f;
        float g2Dec = ultralinear
            ? envFastR * 0.65f * (0.7f + 0.3f * g2SagStrength)
            : 0.0009f;

        // Bass envelope speed follows the speaker resonance and Qts.
        float bassInc = Math.Clamp(0.03f + spkFsHz * 0.00025f, 0.025f, 0.06f);
        // With Fs 42 Hz the attack is 0.0405. Qts 0.55 gives a release of 0.0073, so lower-Qts
        // drivers hold bass load longer.
        float bassDec = Math.Clamp(0.004f / Math.Max(0.25f, spkQts), 0.002f, 0.012f);

        for (int f = 0; f < frames; f++)
        {
            _sampleClock++;

            // absIn is the loudest channel of the raw frame and drives shared detection and the
            // flutter envelope.
            float absIn = 0f;
            for (int c = 0; c < _channels; c++)
                absIn = MathF.Max(absIn, MathF.Abs(interleaved[start + f * _channels + c]));

            _heaterPhase += heaterInc; if (_heaterPhase > 2f * MathF.PI) _heaterPhase -= 2f * MathF.PI;
            _heaterFlutterPhase += flutterInc; if (_heaterFlutterPhase > 2f * MathF.PI) _heaterFlutterPhase -= 2f * MathF.PI;
            _heaterFlutterEnv += 0.02f * (absIn - _heaterFlutterEnv);
            _heaterFlutterEnv = AudioMath.FlushDenormal(_heaterFlutterEnv);
            float heaterHum = MathF.Sin(_heaterPhase) * humFundMul + 0.45f * MathF.Sin(_heaterPhase * 2f) * humH2Mul;
            // Flutter depth follows a slow input envelope, so it is deepest on loud passages.
            float flutterMul = 1f + flutterAmt * 0.035f * MathF.Sin(_heaterFlutterPhase) * (0.4f + 0.6f * ShapeEnv(_heaterFlutterEnv));

            for (int c = 0; c < _channels; c++)
            {
                float raw = interleaved[start + f * _channels + c];
                float ab = MathF.Abs(raw);

                // Dual-mono chassis detect per channel; others share the max detector.
                float chDetect = perChannelDetect ? ab : absIn;
                _sagEnvPre[c] += (chDetect > _sagEnvPre[c] ? preEnvA : preEnvR) * (chDetect - _sagEnvPre[c]);
                _sagEnvPre[c] = AudioMath.FlushDenormal(_sagEnvPre[c]);

                _sagEnv[c] += (chDetect > _sagEnv[c] ? outEnvFastA : outEnvFastR) * (chDetect - _sagEnv[c]);
                _sagEnv[c] = AudioMath.FlushDenormal(_sagEnv[c]);

                float psuSag = ShapeEnv(_sagEnv[c]) * powerMix + ShapeEnv(_sagEnvPre[c]) * preMix;
                // Rail sag mixes the power and preamp envelopes by the PSU weight. Sag 0.3 at full
                // envelope gives sagMul = 1 − 0.3·0.22 = 0.934.
                float sagMul = 1f - sag * Math.Clamp(psuSag, 0f, 1f) * 0.22f;

                // Screen-grid sag envelope.
                _g2SagEnv[c] += (chDetect > _g2SagEnv[c] ? g2Inc : g2Dec) * (chDetect - _g2SagEnv[c]);
                _g2SagEnv[c] = AudioMath.FlushDenormal(_g2SagEnv[c]);
                float g2SagCmd = g2SagDepth * ShapeEnv(_g2SagEnv[c]);
                if (screenLimit > 1e-3f)
                    g2SagCmd = Math.Clamp(g2SagCmd + screenLimit * ShapeEnv(chDetect) * 0.18f, 0f, 0.38f);
                _bassEnv[c] += (ab > _bassEnv[c] ? bassInc : bassDec) * (ab - _bassEnv[c]);
                _bassEnv[c] = AudioMath.FlushDenormal(_bassEnv[c]);
                float bassLoad = Math.Clamp(ShapeEnv(_bassEnv[c]) * 1.05f, 0f, 1f);
                _midEnv[c] += 0.03f * (ab * 0.85f - _midEnv[c]);
                _hfEnv[c] += 0.05f * (ab * 0.7f - _hfEnv[c]);
                _midEnv[c] = AudioMath.FlushDenormal(_midEnv[c]);
                _hfEnv[c] = AudioMath.FlushDenormal(_hfEnv[c]);
                _spkLp[c] += 0.08f * (bassLoad - _spkLp[c]);
                _spkLp[c] = AudioMath.FlushDenormal(_spkLp[c]);
                float spkMid = Math.Clamp(_midEnv[c] * 1.2f, 0f, 1f);
                float spkHf = Math.Clamp(_hfEnv[c] * 1.1f, 0f, 1f);
                // The speaker impedance factor combines bass, mid and HF envelopes through the
                // line-in model. The swing scale is applied only when it differs from 1 by more
                // than 0.02, and the result is kept within 0.58–1.8.
                float speakerZ = TubeLineInModel.SpeakerZScale(lineIn, _spkLp[c], spkMid, spkHf, loadScaleBase);
                if (MathF.Abs(_speakerZoSwingScale - 1f) > 0.02f)
                    speakerZ = Math.Clamp(1f + (speakerZ - 1f) * _speakerZoSwingScale, 0.55f, 1.85f);
                speakerZ = Math.Clamp(speakerZ * _chZoMul[c], 0.58f, 1.8f);
                float hfEnvLoad = Math.Clamp(_hfEnv[c] * 1.15f, 0f, 1f);
                float sagShape = Math.Clamp(ShapeEnv(chDetect), 0f, 1.2f);

                float fastEnv = _envFast[c];
                fastEnv += (ab > fastEnv ? EnvAttack : EnvRelease) * (ab - fastEnv);
                _envFast[c] = AudioMath.FlushDenormal(fastEnv);
                float slowEnv = _envSlow[c];
                slowEnv += (ab > slowEnv ? BiasAttack : BiasRelease) * (ab - slowEnv);
                _envSlow[c] = AudioMath.FlushDenormal(slowEnv);

                float levelNorm = ShapeEnv(fastEnv);
                float slowNorm = ShapeEnv(slowEnv);
                // Relative harmonic gains as a function of level.
                float evenGain;
                float oddGain;
                float h4Gain;
                // Per-sample harmonic gains come from the level table at the fast envelope,
                // blended 88/12 with the fixed gains, or from the fixed gains alone when there is
                // no table.
                if (_calLevels is { Length: > 0 } lvls)
                {
                    (evenGain, oddGain, h4Gain) = TubeSignatureCalibrator.InterpolateLevels3(lvls, levelNorm);
                    evenGain = evenGain * 0.88f + _calEvenGain * 0.12f;
                    oddGain = oddGain * 0.88f + _calOddGain * 0.12f;
                    h4Gain = h4Gain * 0.88f + _calH4Gain * 0.12f;
                }
                else
                {
                    evenGain = _calEvenGain;
                    oddGain = _calOddGain;
                    h4Gain = _calH4Gain;
                }

                // Device-class spread applies at all levels.
                float resMul = _chResMul[c];
                evenGain *= resMul;
                oddGain *= resMul;
                h4Gain *= resMul;

                // Quieter signals lose colour in proportion to level sense. Level sense 0.5 at
                // levelNorm 0.2 gives 0.6.
                float levelMul = Math.Clamp(1f - levelSense * (1f - levelNorm), 0.25f, 1.15f);

                // Load scale follows the slow bias envelope, eases at high level and rises with
                // speaker impedance. Example: bias dynamics 0.5, slowNorm 1, levelNorm 1, speakerZ
                // 1.5 gives 1.114·0.86·1.09 ≈ 1.044.
                float loadMul = Math.Clamp(1f + biasDyn * (slowNorm - 0.35f) * 0.35f, 0.75f, 1.3f);
                loadMul *= Math.Clamp(1f - 0.14f * levelNorm * levelNorm, 0.78f, 1f);
                loadMul *= Math.Clamp(1f + (speakerZ - 1f) * 0.18f, 0.82f, 1.12f);

                float driveScaleX = TubeLineInModel.MapGridDrive(lineIn, intensity, levelNorm, warm) * _chGridMul[c] * _chDriveMul[c]
                                    * (0.97f + 0.03f * levelMul);

                // f > 0 makes the first frame of every block run. Because the stride pattern
                // counts from the block start, the held frames realign on each call.
                if (plateStrideOn && (f % plateStride) != 0 && f > 0)
                {
                    float ylfh = _osHold[c];
                    for (int k = 0; k < osf; k++)
                        _osScratch[(f * osf + k) * _channels + c] = ylfh;
                    continue;
                }

                if (millerStrength > 0.01f)
                {
                    // The Miller pole is stepped once per frame on the raw input. Higher depth and
                    // level lower its coefficient, down to 25%.
                    float gridStopMix = 1f - millerStrength * levelMul * 0.85f;
                    gridStopMix = Math.Clamp(gridStopMix, 0.25f, 1f);
                    float g = _millerA * gridStopMix;
                    _millerZ[c] = AudioMath.FlushDenormal(_millerZ[c] + g * (raw - _millerZ[c]));
                }
                if (!plateStrideOn && microphonyAmt > 0.001f)
                {
                    // Microphony is a low-passed, level-scaled copy of the input, fed into a 0.96
                    // leaky integrator of the high-passed remainder.
                    float nz = raw * microphonyAmt * 0.08f * levelMul;
                    _microLp[c] = AudioMath.FlushDenormal(_microLp[c] + _microA * (nz - _microLp[c]));
                    _microZ[c] = AudioMath.FlushDenormal(_microZ[c] * 0.96f + (nz - _microLp[c]) * 0.12f);
                }

                float ylfLast = _osHold[c];
                for (int k = 0; k < osf; k++)
                {
                    int idx = (f * osf + k) * _channels + c;
                    float v = _osScratch[idx];

                    // The grid stopper runs at the oversampled rate on every oversampled sample,
                    // before the Miller blend.
                    _gridStopZ[c] = AudioMath.FlushDenormal(_gridStopZ[c] + _gridStopA * (v - _gridStopZ[c]));
                    v = _gridStopZ[c];
                    if (millerStrength > 0.01f)
                        v = v * (1f - millerStrength * 0.22f * levelMul) + _millerZ[c] * (millerStrength * 0.22f * levelMul);

                    // Under BluetoothSafeMode heater modulation stops when levelNorm is below
                    // 0.012, so silence stays silent.
                    bool heaterOn = !plateStrideOn
                                    && (heaterAmt > 0.0005f || flutterAmt > 0.0005f)
                                    && (!_bluetoothSafeMode || !(levelNorm < 0.012f));
                    if (heaterOn)
                    {
                        float heaterMul = flutterMul * (1f + heaterAmt * 0.022f * heaterHum);
                        v *= heaterMul;
                        if (isDht)
                            v += heaterHum * heaterAmt * 0.0018f * levelMul;
                    }

                    if (!plateStrideOn && microphonyAmt > 0.001f
                        && (!_bluetoothSafeMode || !(levelNorm < 0.012f)))
                    {
                        v += _microZ[c] * 0.35f;
                    }

                    // Small one-sample lag on odd channels so L/R are not phase-identical.
                    if (!referencePre && _channels >= 2 && (c & 1) == 1)
                    {
                        // Lag blend example: shared detection, mismatch 0.5, LagMix 0.1 gives
                        // 0.06·0.7 + 0.035 = 0.077, reduced to 0.055 at 96 kHz.
                        float cls = perChannelDetect
                            ? Math.Clamp(stage.LagMix, 0.012f, 0.14f)
                            : Math.Clamp(0.06f * (0.4f + 0.6f * Math.Clamp(p.DualSectionMismatch, 0f, 1.2f))
                                         + 0.35f * stage.LagMix, 0.01f, 0.1f);
                        if (_sampleRate >= 176400) cls *= 0.5f;
                        else if (_sampleRate > 48000) cls *= 0.72f;

                        float lagPrev = _chLag[c];
                        _chLag[c] = v;
                        v = v * (1f - cls) + lagPrev * cls;
                    }

                    float gridIn = v;
                    // Effective feedback collapses with sag and HF load through the line-in model,
                    // is reduced further by network compensation, and is kept within 0–0.45.
                    float fbEff = TubeLineInModel.EffectiveNfbBeta(fbBeta, lineIn.NfbCollapse, sagShape, hfEnvLoad);
                    if (nfbCompensation > 1e-4f)
                        fbEff *= 1f - nfbCompensation * hfEnvLoad * 0.55f;
                    fbEff = Math.Clamp(fbEff, 0f, 0.45f);

                    float y;
                    if (circuitStages > 0 && cStages is { Length: > 0 } && cPlates is { Length: > 0 } && cKoren is { Length: > 0 })
                    {
                        // The chassis path returns its own residual base through gridIn; the plate
                        // path sets gridIn below.
                        y = ProcessCircuitSample(v, c, levelMul, loadMul, sagMul, ulTap, g2SagCmd, bassLoad,
                            speakerZ, driveScaleX, fbEff,
                            nfbMidPole, nfbSlowPole, circuitStages, cStages, cKoren, cPlates, cCouple, cIt, cMiller,
                            out gridIn);
                    }
                    else
                    {
                        if (twoStage)
                        {
                            // In front of a push-pull output the driver is linear (halved gain
                            // plus coupling). Otherwise a driver plate runs at 0.82–0.94 drive and
                            // its output is scaled by 0.65 after coupling.
                            if (ppAmt > 0.5f)
                            {
                                // Linear driver ahead of a push-pull output.
                                v *= 0.48f;
                                v = transformerInterstage ? _itXfmr[c].Process(v) : _wdfInter[c].Process(v);
                            }
                            else
                            {
                                float driverDrive = (0.82f + 0.12f * levelMul) * _chDriveMul[c];
                                v = _plateDriver[c].Process(v, kd, driverDrive, loadMul * 0.95f, sagMul,
                                    -1f, 0f, bassLoad * 0.5f, speakerZ, cathodeBias, normalCath);
                                v = transformerInterstage ? _itXfmr[c].Process(v) : _wdfInter[c].Process(v);
                                v *= 0.65f;
                            }
                        }

                        gridIn = v;
                        if (fbEff > 0.001f)
                        {
                            float lfShare = Math.Clamp(nfbMidPole / Math.Max(0.0001f, nfbMidPole + nfbSlowPole), 0.35f, 0.85f);
                            float fbMix = _nfbZ[c] * lfShare + _nfbZ2[c] * (1f - lfShare);
                            gridIn = v - fbEff * fbMix;
                        }
                        // Push-pull grid drive is limited at 0.94 and the plate drive is scaled by
                        // 0.88.
                        if (ppAmt > 0.5f)
                            gridIn = SoftStageLimit(gridIn, 0.94f);

                        float plateDrive = ppAmt > 0.5f ? Math.Clamp(driveScaleX * 0.88f, 0.55f, 1.15f) : driveScaleX;
                        if (ppAmt > 0.001f)
                        {
                            // Two opposite-phase plates on ±grid drive, differenced: even orders cancel.
                            KorenPlateState saved = _plate[c];
                            float vt = _plate[c].Process(gridIn, kp, plateDrive, loadMul, sagMul, ulTap, g2SagCmd, bassLoad, speakerZ,
                                cathodeBias, normalCath);
                            KorenPlateState after = _plate[c];
                            _plate[c] = saved;
                            float vb = _plate[c].Process(-gridIn, kp, plateDrive, loadMul, sagMul, ulTap, g2SagCmd, bassLoad, speakerZ,
                                cathodeBias, normalCath);
                            _plate[c] = after;
                            float ppOut = 0.5f * (vt - vb);
                            // ppAmt blends a single plate with the differenced pair: 0.8 takes 20%
                            // of vt and 80% of the even-cancelled output.
                            y = vt * (1f - ppAmt) + ppOut * ppAmt;
                        }
                        else
                        {
                            y = _plate[c].Process(gridIn, kp, driveScaleX, loadMul, sagMul, ulTap, g2SagCmd, bassLoad, speakerZ, cathodeBias, normalCath);
                        }
                    }

                    // Output scale multiplier applied to either path before the noise is added.
                    y *= _calOutScaleMul;

                    // Noise floor: white plus flicker, gated by level.
                    float noise = (referencePre || circuitIronIsLine
                        ? 2.5e-6f * _noiseFloor01 * intensity
                        : (isDht ? 14e-6f : 7e-6f) * (0.35f + 0.65f * _noiseFloor01) * (0.5f + 0.5f * intensity)
                          * MathF.Sqrt(1f + p.Mu * 0.008f)) * noiseMix;
                    // The gate opens fully at levelNorm 1/12. Outside BluetoothSafeMode noise
                    // keeps at least 35% at silence; in that mode it is cut to 4%·gate² and muted
                    // below gate 0.04.
                    float gate = Math.Clamp(levelNorm * 12f, 0f, 1f);
                    if (_bluetoothSafeMode)
                    {
                        noise *= 0.04f * gate * gate;
                        if (gate < 0.04f || levelNorm < 0.01f)
                            noise = 0f;
                    }
                    else
                    {
                        noise *= 0.35f + 0.65f * gate;
                    }
                    if (noise > 1e-9f && !plateStrideOn)
                    {
                        // The flicker part is a one-pole-filtered copy of the white sample.
                        // Flicker 0.45 gives coefficient 0.095, white weight 0.75 and flicker
                        // weight 0.25.
                        float rnd = (float)(_noiseRng.NextDouble() * 2.0 - 1.0);
                        float flickerHz = 0.04f + 0.1f * (1f - _noiseFlicker01);
                        _noiseLp[c] = AudioMath.FlushDenormal(_noiseLp[c] * (1f - flickerHz) + rnd * flickerHz);
                        float white = 1f - 0.55f * _noiseFlicker01;
                        float flicker = 0.55f * _noiseFlicker01;
                        y += (_noiseLp[c] * flicker + rnd * white) * noise;
                    }

                    // The feedback filters take the noisy plate output, so noise is also subject
                    // to feedback on the next sample.
                    _nfbZ[c] = AudioMath.FlushDenormal(_nfbZ[c] * (1f - nfbMidPole) + y * nfbMidPole);
                    _nfbZ2[c] = AudioMath.FlushDenormal(_nfbZ2[c] * (1f - nfbSlowPole) + y * nfbSlowPole);

                    // Harmonic residual on the grid signal; push-pull outputs keep odd orders only.
                    float outY;
                    // Push-pull outputs add only the odd residual. Feedback above 0.08 trims the
                    // residual to 75% there, and to 72% on single-ended outputs (and a further 72%
                    // in reference mode).
                    if (ppAmt > 0.5f || circuitOutputPa)
                    {
                        float r = TubeSignatureCalibrator.ResidualHarmonics(gridIn, p, levelMul, 0f, oddGain, 0f);
                        outY = y + r * (fbBeta > 0.08f ? 0.75f : 1f);
                    }
                    else
                    {
                        float r = TubeSignatureCalibrator.ResidualHarmonics(gridIn, p, levelMul, evenGain, oddGain, h4Gain);
                        float feedbackDistortionReserve = fbBeta > 0.08f ? 0.72f : 1f;
                        if (referencePre)
                            feedbackDistortionReserve *= 0.72f;
                        outY = y + r * feedbackDistortionReserve;
                    }

                    // Output coupling network at the oversampled rate, run after the residual is
                    // added.
                    outY = _wdf[c].Process(outY);

                    _osScratch[idx] = outY;
                    ylfLast = outY;
                }
                _osHold[c] = ylfLast;
            }
        }

        if (_useHalfBandOs)
        {
            if (_hbMonoOs.Length < frames * osf) _hbMonoOs = new float[frames * osf];
            if (_hbMonoIn.Length < frames) _hbMonoIn = new float[frames];
            for (int c = 0; c < _channels; c++)
            {
                for (int n = 0; n < frames * osf; n++)
                    _hbMonoOs[n] = _osScratch[n * _channels + c];
                // The half-band decimator runs per channel on a copy of the oversampled column,
                // then each base-rate sample goes through the DC filter and the output stage.
                _hbOs.DownsampleMono(_hbMonoOs.AsSpan(0, frames * osf), _hbMonoIn.AsSpan(0, frames), c);
                for (int f = 0; f < frames; f++)
                {
                    int i = start + f * _channels + c;
                    float y = _dcState[c].Process(_dcCoeffs, _hbMonoIn[f]);
                    interleaved[i] = RenderOutputSample(y, interleaved[i], c, valveOnly, circuitStages,
                        wetBase, intensity, wetScale, referencePre, lineIn);
                }
            }
        }
        else
        {
            for (int f = 0; f < frames; f++)
            {
                for (int c = 0; c < _channels; c++)
                {
                    // Every oversampled sample steps the decimation filters, but only the last
                    // filtered one of each group is kept.
                    float decimated = 0f;
                    for (int k = 0; k < osf; k++)
                    {
                        float v = _osScratch[(f * osf + k) * _channels + c];
                        v = _downStateA[c].Process(_osLpDownA, v);
                        v = _downStateB[c].Process(_osLpDownB, v);
                        decimated = v;
                    }

                    int i = start + f * _channels + c;
                    float y = _dcState[c].Process(_dcCoeffs, decimated);
                    interleaved[i] = RenderOutputSample(y, interleaved[i], c, valveOnly, circuitStages,
                        wetBase, intensity, wetScale, referencePre, lineIn);
                }
            }
        }

        // The soundstage runs on the finished buffer, after per-sample level matching.
        ApplySoundstageBuffer(interleaved, start, frames, intensity, referencePre, stage);
        if (_unityFastSamples > 0)
            _unityFastSamples = Math.Max(0, _unityFastSamples - frames);
    }

    /// <summary>
    /// Output stage for one base-rate sample: IR, output transformer, tone/parity curve and
    /// transient class, then the silk low-pass and the wet/dry mix with level matching.
    /// </summary>
    private float RenderOutputSample(float y, float clean, int c, bool valveOnly, int circuitStages,
        float wetBase, float intensity, float wetScale, bool referencePre, in TubeLineInModel.Profile lineIn)
    {
        if (!valveOnly) {
            // IR wet is calibrated within 0.05–0.55, cut to 45% for multi-stage chassis at 176.4
            // kHz and above. The transformer then follows the bass envelope and the larger of the
            // fast and bass envelopes.
            float irWet = Math.Clamp(_calIrWet, 0.05f, 0.55f);
            if (circuitStages >= 2 && _sampleRate >= 176400)
                irWet *= 0.45f;
            if (irWet > 0.04f)
            {
                float irOut = _ir[c].Process(y);
                y = y * (1f - irWet) + irOut * irWet;
            }

            float shapedEnvBass = ShapeEnv(_bassEnv[c]);
            float shapedEnvSig = ShapeEnv(Math.Max(_envFast[c], _bassEnv[c]));
            y = _ot[c].Process(y, shapedEnvBass, shapedEnvSig, _powerBwLf, _powerBwHf);
            y = ApplyParityHouseCurve(y, c, shapedEnvBass);
            if (circuitStages < 2 || _sampleRate < 176400)
                y = ApplyTransientClass(y, c, _parity);
        }
        // The final low-pass is applied in valve-only mode too.
        _silkState[c] += _silkAlpha * (y - _silkState[c]);
        _silkState[c] = AudioMath.FlushDenormal(_silkState[c]);
        y = _silkState[c];

        float norm = ShapeEnv(_envFast[c]);
        // Under BluetoothSafeMode, near-silent input returns the dry sample unchanged.
        if (_bluetoothSafeMode && norm < 0.01f && MathF.Abs(clean) < 0.0002f)
            return clean;
        // Wet amount follows the fast envelope: 94–100% of base in reference mode and 72–100%
        // otherwise.
        float wetMod = referencePre ? (0.94f + 0.06f * norm) : (0.72f + 0.28f * norm);
        float wet = SignatureWetAmount(wetBase, wetMod, intensity, referencePre);

        // The wet signal is matched to dry RMS before mixing, so changing the wet amount changes
        // colour more than loudness.
        y = MatchWetLevelToDry(y, clean, c);

        float mixed = clean * (1f - wet) + y * wet;
        mixed = MixAuthResidual(mixed, clean, c, intensity, wetScale, referencePre, ShapeEnv(_midEnv[c]), ShapeEnv(_hfEnv[c]), lineIn);
        mixed = SoftOverloadMix(mixed, clean, _parity);
        mixed = MatchOutputLevelToDry(mixed, clean, c);
        return AudioMath.FlushDenormal(mixed);
    }

    private void ApplySoundstageBuffer(Span<float> buffer, int offset, int frames, float intensity, bool referencePre, in TubeSoundstageModel.Profile stage)
    {
        // Works on the first two channels of each frame. It is skipped for mono, reference mode,
        // empty blocks, multi-stage chassis at 176.4 kHz and above, and near-neutral width, side
        // lift and centre focus.
        if (_channels < 2 || referencePre || frames <= 0)
            return;
        if (_sampleRate >= 176400 && _nCircuitStages >= 2)
            return;
        if (stage.Width01 < 0.08f && MathF.Abs(stage.SideLiftDb) < 0.08f && MathF.Abs(stage.CenterFocus01 - 0.5f) < 0.08f)
            return;

        for (int f = 0; f < frames; f++)
        {
            int i = offset + f * _channels;
            int j = i + 1;
            float l = buffer[i];
            float r = buffer[j];
            TubeSoundstageModel.ApplyMsFrame(ref l, ref r, stage, intensity);
            l = SoftDigitalCeilingClean(l);
            r = SoftDigitalCeilingClean(r);
            buffer[i] = AudioMath.FlushDenormal(l);
            buffer[j] = AudioMath.FlushDenormal(r);
        }
    }

    private static float WetDriveFromIntensity(float intensity, bool referencePre)
    {
        // Reference mode is linear. Otherwise 0.21 maps to 0.34, 0.42 to 0.68, and 0.71 to 0.68 +
        // 0.29·0.483 ≈ 0.82.
        intensity = Math.Clamp(intensity, 0f, 1f);
        if (referencePre)
            return intensity;

        // Steep up to 0.68 at intensity 0.42, then a gentler slope to 0.96 at full intensity.
        if (intensity <= 0.42f)
            return intensity * (0.68f / 0.42f);
        return 0.68f + (intensity - 0.42f) * ((0.96f - 0.68f) / (1f - 0.42f));
    }

    private float SignatureWetAmount(float wetBase, float wetMod, float intensity, bool referencePre)
    {
        // Example: wetBase 0.2 × wetMod 0.9 = 0.18. At intensity 0.42 with damping 0.5 the floor
        // is 0.34, so 0.34 is used. A wetBase of 0.5 gives 0.45 and beats the floor.
        float modulated = Math.Clamp(wetBase * wetMod, 0f, 0.82f);
        if (referencePre || intensity < 0.08f)
            return modulated;

        // Minimum wet amount that follows intensity, lower for well-damped amps.
        float damping = Math.Clamp(_parity.Damping01, 0.12f, 0.96f);
        float deriveWet = (0.42f - 0.16f * damping) * Math.Clamp(intensity / 0.42f, 0f, 1.2f);
        deriveWet = Math.Clamp(deriveWet, 0f, 0.52f);
        return Math.Clamp(Math.Max(modulated, deriveWet), 0f, 0.82f);
    }

    /// <summary>One-pole alpha for the level-match envelopes (fast right after engage, then steady).</summary>
    private float UnityMsAlpha()
    {
        // At 48 kHz the fast 12 ms constant gives alpha ≈ 0.00174 and the steady 60 ms one ≈
        // 0.00035.
        float taus = _unityFastSamples > 0 ? 0.012f : 0.06f;
        return Math.Clamp(1f - MathF.Exp(-1f / MathF.Max(1f, taus * _sampleRate)), 0.00008f, 0.08f);
    }

    private float MatchWetLevelToDry(float wet, float dry, int c)
    {
        float a = UnityMsAlpha();
        // The dry energy envelope is also advanced by MatchOutputLevelToDry, so it steps twice per
        // output sample. The wet/dry ratio is bounded to 0.40–1.35, and silence on either side
        // passes wet through.
        _dryEnvU[c] = AudioMath.FlushDenormal(_dryEnvU[c] + a * (dry * dry - _dryEnvU[c]));
        _wetEnv[c] = AudioMath.FlushDenormal(_wetEnv[c] + a * (wet * wet - _wetEnv[c]));
        float dryE = _dryEnvU[c], wetE = _wetEnv[c];
        if (wetE < 1e-12f || dryE < 1e-12f)
            return wet;
        float ratio = Math.Clamp(MathF.Sqrt(dryE / wetE), 0.40f, 1.35f);
        return wet * ratio;
    }

    private float MatchOutputLevelToDry(float mixed, float dry, int c)
    {
        float a = UnityMsAlpha();
        _dryEnvU[c] = AudioMath.FlushDenormal(_dryEnvU[c] + a * (dry * dry - _dryEnvU[c]));
        _outEnv[c] = AudioMath.FlushDenormal(_outEnv[c] + a * (mixed * mixed - _outEnv[c]));
        float dryE = _dryEnvU[c], outE = _outEnv[c];
        float target;
        // The gain target is the dry/mixed RMS ratio within 0.72–1.06, or 1 on silence. The gain
        // slews toward it and snaps to exactly 1 once it is within 0.004 of 1 and the target is
        // within 0.01.
        if (dryE < 1e-10f || outE < 1e-10f || (_bluetoothSafeMode && dryE < 1e-8f))
            target = 1f;
        else
            target = Math.Clamp(MathF.Sqrt(dryE / outE), 0.72f, 1.06f);
        float rate = _unityFastSamples > 0 ? 0.08f : EnvRelease;
        float g = _unityGain[c];
        g += rate * (target - g);
        if (MathF.Abs(g - 1f) < 0.004f && MathF.Abs(target - 1f) < 0.01f)
            g = 1f;
        _unityGain[c] = AudioMath.FlushDenormal(Math.Clamp(g, 0.72f, 1.06f));
        float o = mixed * _unityGain[c];
        // Above 0.97 the digital ceiling applies.
        float yo = MathF.Abs(o);
        if (yo > 0.97f)
            o = SoftDigitalCeilingClean(o);
        return o;
    }

    private void ApplySystemClassFromParity(in AmpSonicParity.Profile p, TubeModelId id, bool isLineRef)
    {
        // Copies the amp's system values with clamps, then rebuilds parity and tone filters.
        _sysZoOhms = Math.Clamp(p.ZoOhms, 0.12f, 5f);
        _sysChassisHum01 = Math.Clamp(p.ChassisHum01, 0f, 1f);
        _sysHumFundMul = Math.Clamp(p.HumFundMul, 0.2f, 2f);
        _sysHumH2Mul = Math.Clamp(p.HumH2Mul, 0.2f, 2f);
        _frLoadLfDb = Math.Clamp(p.FrLfDbLoad, -2.0f, 2.0f);
        _frLoadHfDb = Math.Clamp(p.FrHfDbLoad, -2.0f, 2.0f);
        _powerBwLf = Math.Clamp(p.PowerBwLfScale, 0f, 1f);
        _powerBwHf = Math.Clamp(p.PowerBwHfScale, 0f, 1f);
        _noiseFloor01 = Math.Clamp(p.NoiseFloor01, 0f, 1f);
        _noiseFlicker01 = Math.Clamp(p.NoiseFlicker01, 0f, 1f);
        _lineDriveLaw = Math.Clamp(p.LineDriveLaw, 0f, 1f);
        ConfigureParityFilters(in p);

        // Chassis hum colour and speaker load follow the amp class; line references and
        // valve-only mode carry no speaker load.
        _chassisColour = isLineRef ? 0.05f : Math.Clamp(0.08f + 0.9f * _sysChassisHum01, 0.05f, 0.95f);
        // Speaker load is combined from the passive pack's value (or the current amount when the
        // pack is tiny) for power or multi-stage amps. Line references and valve-only mode get 0.
        if (!isLineRef && !_valveOnly && (_twoStage || KorenParams.IsPowerStage(id) || _nCircuitStages > 1 || _speakerLoadAmount > 0.05f))
        {
            float wantSpk = _ampPassive is { SpeakerLoad: >= 0f } ap ? ap.SpeakerLoad : _speakerLoadAmount;
            if (wantSpk < 0.04f && _speakerLoadAmount > 0.04f)
                wantSpk = _speakerLoadAmount;
            _speakerLoadAmount = AmpSonicParity.CombinedSpeakerLoadAmount(p, wantSpk);
        }
        else if (isLineRef || _valveOnly)
        {
            _speakerLoadAmount = 0f;
        }

        // The feedback network is created from parity when none exists, or merged with the
        // existing one.
        if (_ampNfb is null && !isLineRef && p.NfbBeta >= 0f)
            _ampNfb = AmpSonicParity.MergeNfb(p, null);
        else if (_ampNfb is { } prevNfb)
            _ampNfb = AmpSonicParity.MergeNfb(p, prevNfb);
    }

    private void ConfigureParityFilters(in AmpSonicParity.Profile p)
    {
        float totalGain = 0.55f;
        bool tightBass = AmpSonicParity.IsTightBassClass(_activeAmp) || p.Damping01 >= 0.78f;
        // Example: FrLfDb 1 on a loose-bass amp gives 0.45 dB at 120 Hz. Tight-bass amps never get
        // a positive LF shelf, and any boost becomes −0.04 dB. Shelves under 0.04 dB stay
        // identity.
        float fr_lf = Math.Clamp(p.FrLfDb * totalGain - (tightBass ? 0.04f : 0.1f),
            -1.2f, 1.2f);
        if (tightBass && fr_lf > 0f)
            fr_lf = Math.Min(fr_lf, -0.04f);
        float fr_hf = Math.Clamp(p.FrHfDb * totalGain, -1.2f, 1.2f);
        _parityLfShelf = MathF.Abs(fr_lf) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.LowShelf(_sampleRate, 120.0, fr_lf, 0.7);
        _parityHfShelf = MathF.Abs(fr_hf) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.HighShelf(_sampleRate, 6500.0, fr_hf, 0.7);

        // Load shelves sit at 95 Hz and 7.5 kHz. Tight-bass amps get no load-dependent LF shelf.
        float flb = tightBass ? 0f : Math.Clamp(p.FrLfDbLoad * 1.05f - 0.08f, -2.2f, 2.2f);
        float fhb = Math.Clamp(p.FrHfDbLoad * 1.05f, -2.2f, 2.2f);
        _parityLoadLfShelf = MathF.Abs(flb) < 0.05f ? BiquadCoeffs.Identity : BiquadDesign.LowShelf(_sampleRate, 95.0, flb, 0.65);
        _parityLoadHfShelf = MathF.Abs(fhb) < 0.05f ? BiquadCoeffs.Identity : BiquadDesign.HighShelf(_sampleRate, 7500.0, fhb, 0.65);
        ConfigureToneFilters();
    }

    private void ConfigureToneFilters()
    {
        var tone = TubeToneModel.For(_activeAmp, _referencePre);
        _toneProfile = tone;
        bool tightBass = AmpSonicParity.IsTightBassClass(_activeAmp) || _parity.Damping01 >= 0.78f;
        float bassExtraScale = tightBass ? 0.08f : 0.32f;
        // Example, loose bass: BassDb 1 with DriveBassExtra 0.5 gives (1 + 0.16)·1.12 − 0.12 ≈
        // 1.18 dB at 95 Hz. Tight-bass amps end at −0.06 dB bass or lower, with low-mid capped at
        // 0.04 dB.
        float bassDb = Math.Clamp(tone.BassDb + bassExtraScale * tone.DriveBassExtra, -1.8f, 1.8f);
        float trebleDb = Math.Clamp(tone.TrebleDb - 0.4f * tone.DriveTrebleCut, -1.8f, 1.4f);
        float toneScale = tightBass ? 1f : 1.12f;
        bassDb = Math.Clamp(bassDb * toneScale, -2f, 2f);
        trebleDb = Math.Clamp(trebleDb * toneScale, -2f, 1.5f);
        float lowMidDb = Math.Clamp(tone.LowMidDb * toneScale, -1.2f, 1.2f);
        float midDb = Math.Clamp(tone.MidDb * toneScale, -1f, 1f);
        float presenceDb = Math.Clamp(tone.PresenceDb * toneScale, -1f, 1f);

        // Slightly less bass and low-mid; tight-bass amps are capped.
        bassDb = Math.Clamp(bassDb - (tightBass ? 0.06f : 0.12f), -2f, 2f);
        lowMidDb = Math.Clamp(lowMidDb - (tightBass ? 0.04f : 0.06f), -1.2f, 1.2f);
        if (tightBass)
        {
            if (bassDb > -0.02f) bassDb = -0.06f;
            if (lowMidDb > 0.04f) lowMidDb = 0.04f;
        }

        _toneBass = MathF.Abs(bassDb) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.LowShelf(_sampleRate, 95.0, bassDb, 0.72);
        _toneLowMid = MathF.Abs(lowMidDb) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.PeakingEq(_sampleRate, 320.0, lowMidDb, 0.85);
        _toneMid = MathF.Abs(midDb) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.PeakingEq(_sampleRate, 1600.0, midDb, 0.9);
        _tonePresence = MathF.Abs(presenceDb) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.PeakingEq(_sampleRate, 3800.0, presenceDb, 1.05);
        _toneTreble = MathF.Abs(trebleDb) < 0.04f ? BiquadCoeffs.Identity : BiquadDesign.HighShelf(_sampleRate, 7200.0, trebleDb, 0.72);
    }

    private float ApplyParityHouseCurve(float wet, int c, float bassLoad01 = 0f)
    {
        // The mid-band peaks are skipped for multi-stage chassis at 176.4 kHz and above; the
        // shelves always run.
        wet = _toneBassSt[c].Process(_toneBass, wet);
        // Multi-stage chassis at 176.4 kHz and above skip the mid-band peaks.
        if (_sampleRate < 176400 || _nCircuitStages < 2)
        {
            wet = _toneLowMidSt[c].Process(_toneLowMid, wet);
            wet = _toneMidSt[c].Process(_toneMid, wet);
            wet = _tonePresSt[c].Process(_tonePresence, wet);
        }
        wet = _toneTrebleSt[c].Process(_toneTreble, wet);
        wet = _parityLfState[c].Process(_parityLfShelf, wet);
        wet = _parityHfState[c].Process(_parityHfShelf, wet);
        // Load-dependent response only under bass load.
        float load01 = Math.Clamp(bassLoad01, 0f, 1f) * Math.Clamp(_speakerLoadAmount, 0f, 1f);
        bool loadFrActive = !((_sampleRate >= 176400 && _nCircuitStages >= 2))
                            && load01 > 0.02f;
        if (loadFrActive && (MathF.Abs(_frLoadLfDb) > 0.04f || MathF.Abs(_frLoadHfDb) > 0.04f))
        {
            float blw = _parityLoadLfState[c].Process(_parityLoadLfShelf, wet);
            float bhw = _parityLoadHfState[c].Process(_parityLoadHfShelf, blw);
            // The load-shaped signal is mixed in up to 85%, in proportion to bass load × speaker
            // load amount.
            wet = wet * (1f - load01 * 0.85f) + bhw * (load01 * 0.85f);
        }
        float toneLoad = Math.Clamp(bassLoad01, 0f, 1f);
        float busT = Math.Clamp(ShapeEnv(Math.Max(_bassEnv[c], _midEnv[c])), 0f, 1.2f);
        toneLoad = Math.Max(toneLoad, busT * 0.85f);
        bool tightFold = AmpSonicParity.IsTightBassClass(_activeAmp) || _parity.Damping01 >= 0.78f;
        // Tight-bass amps return before the drive tilt.
        if (tightFold)
            return wet;
        if (toneLoad > 0.1f && (_toneProfile.DriveBassExtra > 0.03f || _toneProfile.DriveTrebleCut > 0.03f
                                || MathF.Abs(_toneProfile.LowMidDb) > 0.05f))
        {
            var (bs, ts) = TubeToneModel.DriveTilt(_toneProfile, toneLoad);
            // The tilt ramps in smoothly from toneLoad 0.1 to 0.75. At 0.425 the ramp is 0.5. The
            // overall factor is held within 0.88–1.14.
            float ramp = Math.Clamp((toneLoad - 0.1f) / 0.65f, 0f, 1f);
            ramp = ramp * ramp * (3f - 2f * ramp);
            float lmBoost = _toneProfile.LowMidDb * 0.25f * ramp;
            float bMul = MathF.Pow(10f, (bs * 0.7f + lmBoost * 0.35f) / 20f);
            float tMul = MathF.Pow(10f, (ts * 0.7f) / 20f);
            float btw = Math.Clamp(bassLoad01, 0f, 1f);
            float tiltMul = bMul * (0.55f + 0.45f * btw) + tMul * (0.45f * (1f - 0.5f * btw));
            tiltMul = 1f + (tiltMul - 1f) * ramp * 0.8f;
            tiltMul *= 1f + 0.04f * _powerBwLf * ramp * btw;
            float hfLoss = 1f - 0.06f * _powerBwHf * ramp * (1f - 0.4f * btw);
            wet *= Math.Clamp(tiltMul * hfLoss, 0.88f, 1.14f);
        }
        return wet;
    }

    private float MixAuthResidual(float mixed, float dry, int ch, float intensity, float strengthScale, bool referencePre, float midEnv, float hfEnv, in TubeLineInModel.Profile lineIn)
    {
        float res = AuthResidual(dry, ch, intensity, strengthScale, referencePre, midEnv, hfEnv, lineIn);
        if (res == 0f) return mixed;
        // Scale the residual ceiling with the envelope rather than hard-clipping the residual.
        float target = Math.Clamp(MathF.Sqrt(_targetH2 * _targetH2 + _targetH3 * _targetH3 + _targetH4 * _targetH4),
            0.001f, 0.12f);
        float ady = MathF.Abs(dry);
        float env = Math.Max(_authEnv[ch], Math.Max(ady, 0.05f));
        float hMax = Math.Max(_targetH2, Math.Max(_targetH3, _targetH4));
        float mul = hMax >= 0.01f ? 3.4f : hMax >= 0.003f ? 3.1f : 2.8f;
        if (_activeAmp == TubeAmpId.ValveKingAi)
            mul = Math.Min(mul, 3.4f);
        float ceiling = Math.Clamp(target * mul * env + 0.005f, 0.006f, 0.12f);
        if (_activeAmp == TubeAmpId.ValveKingAi)
            ceiling = Math.Min(ceiling, 0.085f);
        float am = MathF.Abs(res);
        if (am > ceiling)
            res *= ceiling / am;
        // The residual is also limited to the headroom below 0.94 (0.92 for one chassis), and a
        // mix already at that level gets none.
        float headroom = (_activeAmp == TubeAmpId.ValveKingAi ? 0.92f : 0.94f) - MathF.Abs(mixed);
        if (headroom <= 0f) return mixed;
        if (MathF.Abs(res) > headroom)
            res = MathF.CopySign(headroom, res);
        return mixed + res;
    }

    private float SoftOverloadMix(float mixed, float dry, in AmpSonicParity.Profile p)
    {
        // Outside BluetoothSafeMode only the clean ceiling applies.
        if (!_bluetoothSafeMode)
            return SoftDigitalCeilingClean(mixed);
        // This chassis keeps its own transfer; only the digital ceiling applies.
        if (_activeAmp == TubeAmpId.ValveKingAi)
            return SoftDigitalCeilingClean(mixed);
        // Example: OverloadKnee 0.5 gives 0.64, which is below 0.80, so it becomes 0.74 and the
        // bloom is cut to 32%. cleanBand is judged before this adjustment, so a knee of 0.80–0.82
        // takes neither branch.
        float knee = Math.Max(0.40f, p.OverloadKnee) + 0.14f;
        knee = Math.Min(0.96f, knee);
        float k = p.OverloadBloom * 0.50f;
        bool cleanBand = knee >= 0.82f;
        bool hotLfBlend = _activeAmp == TubeAmpId.We845Se;
        if (knee < 0.80f)
        {
            knee = Math.Min(0.88f, knee + (hotLfBlend ? 0.14f : 0.10f));
            k *= hotLfBlend ? 0.22f : 0.32f;
        }
        else if (cleanBand)
        {
            knee = Math.Min(0.92f, knee + 0.03f);
            k *= 0.78f;
        }
        float ay = MathF.Abs(mixed);
        float y;
        if (ay <= knee)
        {
            y = mixed; // linear below the knee
        }
        else
        {
            var (od, om, oh) = AmpSonicParity.ClipShape(p, ay);
            od *= 1.0f;
            if (cleanBand)
            {
                od *= 0.85f;
                om = 1f + (om - 1f) * 0.75f;
                oh = 1f + (oh - 1f) * 0.75f;
            }
            else
            {
                od *= 0.55f;
                om = 1f + (om - 1f) * 0.4f;
                oh = 1f + (oh - 1f) * 0.4f;
            }
            if (od < 1e-4f)
            {
                y = mixed;
            }
            else
            {
                float soft = AudioMath.SoftSaturate(mixed * (0.92f + 0.06f * k));
                // Less asymmetry at higher sample rates.
                float haInv = _sampleRate >= 176400 ? 0.18f : _sampleRate > 48000 ? 0.32f : 0.6f;
                if (hotLfBlend)
                    haInv *= 0.12f;
                else if (!cleanBand)
                    haInv *= 0.22f;
                else
                    haInv *= 0.7f;
                float asym = mixed * MathF.Abs(mixed) * 0.05f * (om - 1f) * haInv;
                float sym = mixed * mixed * mixed * 0.028f * (oh - 1f) * haInv;
                soft = soft + asym + sym;
                y = mixed * (1f - od) + soft * od;
            }
        }

        // Non-clean classes use the lower Bluetooth ceiling.
        if (!cleanBand)
            return SoftDigitalCeilingBt(y);
        return SoftDigitalCeilingClean(y);
    }

    private static float SoftDigitalCeilingBt(float y)
    {
        float a = MathF.Abs(y);
        // Above 0.82 a smoothstep maps 0.82–1.2 onto 0.82–0.96. For example, 1.01 gives t = 0.5
        // and returns 0.89.
        if (a <= 0.82f) return y;
        int s = MathF.Sign(y);
        float t = Math.Clamp((a - 0.82f) / Math.Max(0.08f, 1.2f - 0.82f), 0f, 1f);
        t = t * t * (3f - 2f * t);
        float ea = 0.82f + (0.96f - 0.82f) * t;
        if (ea > 0.96f) ea = 0.96f;
        return s * ea;
    }

    private static float SoftDigitalCeilingClean(float y)
    {
        float a = MathF.Abs(y);
        // Between 0.985 and 0.995 the interpolation returns the input itself, so the net effect is
        // unity up to 0.995 and a clamp above it.
        if (a <= 0.985f) return y;
        if (a >= 0.995f) return MathF.CopySign(0.995f, y);
        float t = (a - 0.985f) / (0.995f - 0.985f);
        return MathF.CopySign(0.985f + (0.995f - 0.985f) * t, y);
    }

    private static float SoftDigitalCeiling(float y) => SoftDigitalCeilingClean(y);

    /// <summary>
    /// Chassis built as independent monoblocks or per-channel single-ended amps, whose channels
    /// use their own detectors.
    /// </summary>
    private static bool IsIndependentMonoblockChassis(TubeAmpId amp)
        => amp is TubeAmpId.We300bSe or TubeAmpId.A3Se or TubeAmpId.Kt88SeTriode or TubeAmpId.El34SeTriode
            or TubeAmpId.We845Se or TubeAmpId.Mc75 or TubeAmpId.ZionMb or TubeAmpId.Marantz9
            or TubeAmpId.ValveKingAi;

    /// <summary>
    /// Output-stage transient class: speed sets the follower and overshoot,
    /// recovery damps the follow-through.
    /// </summary>
    private float ApplyTransientClass(float wet, int c, in AmpSonicParity.Profile p)
    {
        // Overshoot is cut to 55% above 48 kHz and to 28% from 176.4 kHz.
        float speed = Math.Clamp(p.TransientSpeed01, 0f, 1f);
        float recover = Math.Clamp(p.TransientRecovery, 0f, 1f);
        float over = Math.Clamp(p.TransientOvershoot, 0f, 0.25f);
        if (_sampleRate >= 176400)
            over *= 0.28f;
        else if (_sampleRate > 48000)
            over *= 0.55f;
        // alpha ~0.12 (slow) .. ~0.96 (fast); recovery reduces the fast path
        float alpha = 0.12f + 0.82f * speed;
        alpha *= 1f - 0.35f * recover * (1f - speed);
        alpha = Math.Clamp(alpha, 0.08f, 0.96f);

        float prev = _transientZ[c];
        float lp = prev;
        prev += alpha * (wet - prev);
        _transientZ[c] = AudioMath.FlushDenormal(prev);
        // The ring term is the jump from the previous state, soft-limited past ±0.35 so it never
        // exceeds ±0.5. It is added back as overshoot scaled by speed.
        float ring = wet - lp;
        if (ring > 0.35f) ring = 0.35f + 0.15f * MathF.Tanh((ring - 0.35f) * 3f);
        else if (ring < -0.35f) ring = -0.35f - 0.15f * MathF.Tanh((-0.35f - ring) * 3f);
        float excited = prev + over * ring * speed;
        if (recover > 0.2f && speed < 0.55f)
        {
            // leaky-integrator recovery: slow the excited branch toward prev
            excited = excited * (1f - 0.18f * recover) + prev * (0.18f * recover);
        }
        return excited;
    }

    /// <summary>
    /// Calibrated harmonic residual on the dry signal: level, band balance, IMD and
    /// overload shape the trimmed H2/H3/H4 gains.
    /// </summary>
    private float AuthResidual(float dry, int ch, float intensity, float strengthScale, bool referencePre, float midEnv, float hfEnv, in TubeLineInModel.Profile lineIn)
    {
        // Zero auth gains turn the residual off without touching any envelopes.
        if (MathF.Abs(_authEvenGain) + MathF.Abs(_authOddGain) + MathF.Abs(_authH4Gain) < 1e-8f)
            return 0f;
        float strengthUi = intensity * strengthScale;
        // Residual depth reaches full at an effective strength of 0.42 and is cut to 55% in
        // reference mode.
        float t = Math.Clamp(strengthUi / 0.42f, 0f, 1.08f);
        t = Math.Min(t, 1.0f);
        if (referencePre)
            t *= 0.55f;
        if (t < 0.01f) return 0f;

        // Peak-hold envelope with slow release.
        float ady = TubeLineInModel.MappedAbs(lineIn, dry);
        float prev = _authEnv[ch];
        // Peak hold: rises instantly and releases at SagRelease per sample.
        if (ady >= prev)
            prev = ady;
        else
            prev += SagRelease * (ady - prev);
        _authEnv[ch] = AudioMath.FlushDenormal(prev);
        float refPeak = Math.Max(0.06f, Math.Max(_authRefPeak, lineIn.RefPeakLin));
        // Level is normalised so the reference peak lands at 0.42. A held peak of 0.1 against a
        // 0.2 reference gives 0.21.
        float peak01 = Math.Clamp(prev / refPeak * 0.42f, 0.02f, 1.5f);
        float even, odd, h4;
        (even, odd, h4) = AmpSonicParity.LevelMultipliers(_parity, peak01, _activeAmp);

        // Split into low and high band to weight the residual by band balance.
        float lp = _authLfLp[ch];
        // The band split is a one-pole near 310–370 Hz at every rate. pickShape = 4·lf·hf is 1 for
        // equal bands and 0.36 for a 90/10 split.
        float fs = _sampleRate >= 176400 ? 0.012f : _sampleRate > 48000 ? 0.022f : 0.04f;
        lp += fs * (dry - lp);
        _authLfLp[ch] = AudioMath.FlushDenormal(lp);
        float hp = dry - lp;
        _authHfHp[ch] = AudioMath.FlushDenormal(hp);
        float aLf = MathF.Abs(lp), aHf = MathF.Abs(hp);
        float bb = aLf + aHf + 1e-6f;
        float lfR = aLf / bb;
        float hfR = aHf / bb;
        float pickShape = Math.Clamp(4f * lfR * hfR, 0f, 1f);
        float bus = Math.Clamp(0.5f * midEnv + 0.5f * hfEnv, 0f, 1.2f);
        float lead = Math.Clamp(pickShape * (0.35f + 0.65f * bus), 0f, 1.2f);
        float reliefE = AmpSonicParity.ImdOddRelief(_parity, lead, lead);
        float swingE = AmpSonicParity.ImdEvenScale(_parity, lead, lead, _activeAmp);
        float h4SwingSaved = AmpSonicParity.ImdH4Scale(_parity, lead, lead, _activeAmp);
        var (tv, tm, th) = TubeMeasurementSignature.ThdVsFreqMul(_activeAmp, lfR, hfR);

        float shapeW = 0.25f + 0.75f * pickShape;
        float evenMul = even * swingE
                        * (1f + (_parity.LfEvenMul - 1f) * lfR * 0.45f * shapeW)
                        * (1f + (tv - 1f) * 0.4f * shapeW);
        float oddMul = odd * reliefE
                       * (1f + (_parity.HfOddMul - 1f) * hfR * 0.45f * shapeW)
                       * (1f + (tm - 1f) * 0.4f * shapeW);
        float h4Mul = h4 * h4SwingSaved
                      * (1f + 0.3f * (_parity.LfEvenMul - 1f) * lfR * shapeW)
                      * (1f + (th - 1f) * 0.4f * shapeW);
        evenMul = Math.Clamp(evenMul, 0.12f, 1.55f);
        oddMul = Math.Clamp(oddMul, 0.1f, 1.65f);
        h4Mul = Math.Clamp(h4Mul, 0.2f, 1.65f);

        // Above the overload knee the residual grows with the amp's overload shape.
        float thr = Math.Max(0.4f, _parity.OverloadKnee);
        if (ady > thr * 1.02f)
        {
            float overload = AmpSonicParity.OverloadScale(_parity, ady);
            overload = 1f + (overload - 1f) * 0.55f;
            evenMul *= overload;
            oddMul *= 1f + (overload - 1f) * 0.9f;
            h4Mul *= overload;
        }

        // Channel spread is narrowed to ±1.5% for the residual.
        float resMul = ch >= 0 && ch < _chResMul.Length ? Math.Clamp(_chResMul[ch], 0.985f, 1.015f) : 1f;

        return TubeSignatureCalibrator.MeasurementClassResidual(dry,
            _authEvenGain * evenMul * resMul, _authOddGain * oddMul * resMul, _authH4Gain * h4Mul * resMul, t, prev);
    }

    private long AuthTrimCacheKey()
    {
        // Bit layout: bit 0 holds the reference flag, the model id starts at bit 1, the amp id at
        // bit 16, and the algorithm version at bit 40.
        return (AuthTrimAlgoVersion << 40)
               | ((long)_activeAmp << 16)
               | ((long)_profile.Id << 1)
               | (_referencePre ? 1L : 0L);
    }

    private void ApplyAuthTrimEntry(in AuthTrimCacheEntry e)
    {
        // Only these eight values travel through the cache. Level-table scaling done during a trim
        // is not restored by a cache hit.
        _authEvenGain = e.AuthEven;
        _authOddGain = e.AuthOdd;
        _authH4Gain = e.AuthH4;
        _calEvenGain = e.CalEven;
        _calOddGain = e.CalOdd;
        _calH4Gain = e.CalH4;
        _calPlateWeight = e.PlateWeight;
        _calIrWet = e.IrWet;
    }

    private AuthTrimCacheEntry CaptureAuthTrimEntry()
    {
        return new AuthTrimCacheEntry
        {
            AuthEven = _authEvenGain,
            AuthOdd = _authOddGain,
            AuthH4 = _authH4Gain,
            CalEven = _calEvenGain,
            CalOdd = _calOddGain,
            CalH4 = _calH4Gain,
            PlateWeight = _calPlateWeight,
            IrWet = _calIrWet,
        };
    }

    /// <summary>
    /// Applies a cached harmonic trim for the current amp/model, or computes one on a
    /// mono 48 kHz offline engine and caches it.
    /// </summary>
    private void ApplyOrScheduleAuthTrim()
    {
        // No targets means no trim and no cache entry.
        if (_targetH2 + _targetH3 + _targetH4 < 1e-9f)
            return;
        long key = AuthTrimCacheKey();
        if (AuthTrimCache.TryGetValue(key, out AuthTrimCacheEntry cached))
        {
            ApplyAuthTrimEntry(in cached);
            _appliedAuthTrimKey = key;
            return;
        }

        // The offline instance trims itself directly and publishes the result under the key.
        if (_offlineTrimOnly)
        {
            TrimAuthGainsToLiveTarget();
            AuthTrimCache[key] = CaptureAuthTrimEntry();
            _appliedAuthTrimKey = key;
            return;
        }

        // The key is cleared first, so a failed or skipped trim leaves TryApplyCachedAuthTrim
        // looking again on each block.
        _appliedAuthTrimKey = long.MinValue;
        TubeAmpId amp = _activeAmp;
        TubeModelId model = _profile.Id;
        bool refPre = _referencePre;
        TubeStrength strength = _strength;
        try
        {
            // The offline engine always runs mono at 48 kHz with the same model and strength, so
            // cached gains are measured there whatever the live rate. Setting ActiveAmp or
            // ReferencePre can trigger its own trim through the offline branch.
            var offline = new TubeColorEngine(48000, 1, model, strength, offlineTrimOnly: true);
            if (amp != TubeAmpId.None)
                offline.ActiveAmp = amp;
            else if (refPre)
                offline.ReferencePre = true;
            // The cache is checked again, because building the offline engine can already have
            // stored the entry.
            if (!AuthTrimCache.ContainsKey(key))
            {
                offline.TrimAuthGainsToLiveTarget();
                AuthTrimCache[key] = offline.CaptureAuthTrimEntry();
            }
            if (AuthTrimCache.TryGetValue(key, out AuthTrimCacheEntry entry))
            {
                ApplyAuthTrimEntry(in entry);
                _appliedAuthTrimKey = key;
            }
        }
        catch
        {
            // The trim is optional; the untrimmed gains stay in effect.
        }
    }

    private void TryApplyCachedAuthTrim()
    {
        long key = AuthTrimCacheKey();
        // Cheap when nothing has changed: a single key comparison per Process call.
        if (key == _appliedAuthTrimKey)
            return;
        if (!AuthTrimCache.TryGetValue(key, out AuthTrimCacheEntry entry))
            return;
        ApplyAuthTrimEntry(in entry);
        _appliedAuthTrimKey = key;
    }

    /// <summary>
    /// Runs a 1 kHz test tone through the engine and adjusts the residual and calibration
    /// gains until measured H2/H3/H4 ratios are close to the targets.
    /// </summary>
    private void TrimAuthGainsToLiveTarget()
    {
        if (_targetH2 + _targetH3 + _targetH4 < 1e-9f)
            return;
        float amplitude = _authRefPeak;
        // At 48 kHz a cycle is 48 samples: warm-up uses 41 cycles (1968 frames) and the probe 12
        // cycles (576 frames). Whole cycles keep the harmonic bins orthogonal.
        int cycle = Math.Max(1, (int)MathF.Round(_sampleRate / 1000f));
        int warmFrames = Math.Max(2, _sampleRate / (24 * cycle)) * cycle;
        int measureFrames = Math.Clamp(12 * cycle, 8 * cycle, _sampleRate / 3 / cycle * cycle);
        float savedIntensity = System.Threading.Volatile.Read(in _intensity);
        float savedWarm = _thermalWarm;
        float savedTarget = _thermalTarget;
        // The probe runs at intensity 0.42, where the residual depth reaches full, with the valves
        // fully warm. Both are restored at the end.
        System.Threading.Volatile.Write(ref _intensity, 0.42f);
        _thermalWarm = 1f;
        _thermalTarget = 1f;
        ClearTrimState(includeSilk: false);

        int chs = _channels;
        float[] warmBuf = new float[warmFrames * chs];
        float[] probe = new float[measureFrames * chs];
        const float w = 2f * MathF.PI * 1000f;
        for (int pass = 0; pass < 5; pass++)
        {
            for (int block = 0; block < 4; block++)
            {
                for (int i = 0; i < warmFrames; i++)
                {
                    // Warm-up phase is continuous across the four blocks, while the probe restarts
                    // at phase 0.
                    float s = amplitude * MathF.Sin(w * (block * warmFrames + i) / _sampleRate);
                    for (int c = 0; c < chs; c++)
                        warmBuf[i * chs + c] = s;
                }
                Process(warmBuf);
            }
            for (int i = 0; i < measureFrames; i++)
            {
                float s = amplitude * MathF.Sin(w * i / _sampleRate);
                for (int c = 0; c < chs; c++)
                    probe[i * chs + c] = s;
            }
            Process(probe);

            var (h2, h3, h4) = MeasureHnRatios(probe, chs, 1000f, _sampleRate, measureFrames);
            // r ratios compare target to measured and drive the down-scaling below. For example,
            // target 0.004 against a measured 0.008 gives r2 = 0.5.
            float r2 = _targetH2 > 1e-6f && h2 > 1e-7f ? Math.Clamp(_targetH2 / h2, 0.12f, 3.5f) : 1f;
            float r3 = _targetH3 > 1e-6f && h3 > 1e-7f ? Math.Clamp(_targetH3 / h3, 0.12f, 3.5f) : 1f;
            float r4 = _targetH4 > 1e-6f && h4 > 1e-7f ? Math.Clamp(_targetH4 / h4, 0.12f, 4f) : 1f;
            float basisScale = _referencePre ? 0.55f : 1f;
            float unit2 = Math.Max(1e-5f, TubeSignatureCalibrator.BasisUnitH2(_authRefPeak) * basisScale);
            float unit3 = Math.Max(1e-5f, TubeSignatureCalibrator.BasisUnitH3(_authRefPeak) * basisScale);
            float unit4 = Math.Max(1e-5f, TubeSignatureCalibrator.BasisUnitH4(_authRefPeak) * basisScale);

            if (pass <= 3)
            {
                // Passes 0–3 make additive corrections with shrinking steps from 0.92 to 0.55;
                // pass 4 can only scale down. H4 gets a larger step when it is too low.
                float step = pass switch { 0 => 0.92f, 1 => 0.8f, 2 => 0.68f, _ => 0.55f };
                if (_targetH2 > 1e-7f)
                    _authEvenGain = Math.Clamp(_authEvenGain + (_targetH2 - h2) / unit2 * step, -6f, 18f);
                if (_targetH3 > 1e-7f)
                    _authOddGain = Math.Clamp(_authOddGain + (_targetH3 - h3) / unit3 * step, -5f, 18f);
                if (_targetH4 > 1e-7f)
                {
                    float err4 = _targetH4 - h4;
                    float step4 = err4 > 0f ? Math.Min(1.05f, step + 0.12f) : step;
                    _authH4Gain = Math.Clamp(_authH4Gain + err4 / unit4 * step4, -4f, 20f);
                }
            }

            // Still too hot after the first pass: scale the calibration gains down.
            if (pass >= 1 && (r2 < 0.8f || r3 < 0.8f || r4 < 0.75f))
            {
                // Example: r2 0.5 gives even scale 0.5^0.7 ≈ 0.62, applied to the fixed gains and
                // every level-table entry.
                float evenScale = MathF.Pow(Math.Min(r2, 1f), 0.7f);
                float oddScale = MathF.Pow(Math.Min(r3, 1f), 0.7f);
                float h4Scale = MathF.Pow(Math.Min(r4, 1f), 0.65f);
                _calEvenGain = Math.Clamp(_calEvenGain * evenScale, 0.02f, 4.5f);
                _calOddGain = Math.Clamp(_calOddGain * oddScale, 0.02f, 4.5f);
                _calH4Gain = Math.Clamp(_calH4Gain * h4Scale, 0f, 3.5f);
                if (_calLevels is { Length: > 0 })
                {
                    for (int i = 0; i < _calLevels.Length; i++)
                    {
                        TubeSignatureCalibrator.LevelGain lg = _calLevels[i];
                        _calLevels[i] = new TubeSignatureCalibrator.LevelGain
                        {
                            Env = lg.Env,
                            EvenGain = Math.Clamp(lg.EvenGain * evenScale, 0.02f, 4.5f),
                            OddGain = Math.Clamp(lg.OddGain * oddScale, 0.02f, 4.5f),
                            H4Gain = Math.Clamp(lg.H4Gain * h4Scale, 0f, 3.5f),
                        };
                    }
                }
            }

            if (pass >= 2 && r2 < 0.65f)
            {
                // From pass 2, H2 still well above target also reduces the IR wet and raises the
                // plate weight.
                float irScale = Math.Clamp(0.55f + 0.45f * r2, 0.45f, 1f);
                _calIrWet = Math.Clamp(_calIrWet * irScale, 0.04f, 0.55f);
                _calPlateWeight = Math.Clamp(_calPlateWeight + (1f - r2) * 0.08f, 0.5f, 0.99f);
            }

            float e2 = _targetH2 > 1e-6f ? MathF.Abs(h2 - _targetH2) / _targetH2 : 0f;
            float e3 = _targetH3 > 1e-6f ? MathF.Abs(h3 - _targetH3) / _targetH3 : 0f;
            float e4 = _targetH4 > 1e-6f ? MathF.Abs(h4 - _targetH4) / Math.Max(_targetH4, 1e-6f) : 0f;
            // The loop stops once H2 is within 18%, H3 within 28%, and H4 within 35% (55% when its
            // target is below 0.0002).
            bool h4Ok = _targetH4 < 0.0002f ? e4 < 0.55f : e4 < 0.35f;
            if (e2 < 0.18f && e3 < 0.28f && h4Ok)
                break;

            for (int c = 0; c < _channels; c++)
            {
                // Residual envelopes restart for the next pass so the probe does not inherit the
                // previous peak.
                _authEnv[c] = 0f;
                _authLfLp[c] = 0f;
                _authHfHp[c] = 0f;
            }
        }

        System.Threading.Volatile.Write(ref _intensity, savedIntensity);
        _thermalWarm = savedWarm;
        _thermalTarget = savedTarget;
        // The silk state is cleared only after the trim, so live output restarts from rest.
        ClearTrimState(includeSilk: true);
    }

    private void ClearTrimState(bool includeSilk)
    {
        // Zeroes detector and envelope state only. Plates, couplers and filters keep their
        // history.
        for (int c = 0; c < _channels; c++)
        {
            _authEnv[c] = 0f;
            _authLfLp[c] = 0f;
            _authHfHp[c] = 0f;
            _envFast[c] = 0f;
            _envSlow[c] = 0f;
            if (includeSilk)
                _silkState[c] = 0f;
            _bassEnv[c] = 0f;
            _midEnv[c] = 0f;
            _hfEnv[c] = 0f;
            _spkLp[c] = 0f;
            _sagEnv[c] = 0f;
            _sagEnvPre[c] = 0f;
            _g2SagEnv[c] = 0f;
            _noiseLp[c] = 0f;
        }
    }

    /// <summary>H2/H3/H4 amplitude relative to the fundamental on the first channel.</summary>
    private static (float H2, float H3, float H4) MeasureHnRatios(float[] interleaved, int channels, float f0, int sr, int nFrames)
    {
        // Single-bin DFT correlations at 1–4 × f0 on channel 0. Over whole cycles each sum
        // isolates its harmonic.
        double c1 = 0, s1 = 0, c2 = 0, s2 = 0, c3 = 0, s3 = 0, c4 = 0, s4 = 0;
        for (int k = 0; k < nFrames; k++)
        {
            float x = interleaved[k * channels];
            double ph = 2.0 * Math.PI * f0 * k / sr;
            c1 += x * Math.Cos(ph);
            s1 += x * Math.Sin(ph);
            c2 += x * Math.Cos(2.0 * ph);
            s2 += x * Math.Sin(2.0 * ph);
            c3 += x * Math.Cos(3.0 * ph);
            s3 += x * Math.Sin(3.0 * ph);
            c4 += x * Math.Cos(4.0 * ph);
            s4 += x * Math.Sin(4.0 * ph);
        }
        float fund = Math.Max(Rms(c1, s1, nFrames), 1e-12f);
        return (Rms(c2, s2, nFrames) / fund, Rms(c3, s3, nFrames) / fund, Rms(c4, s4, nFrames) / fund);

        // 2·|sum|/n is the sinusoid's peak amplitude; the 0.707 factor turns it into RMS and
        // cancels in the ratios.
        static float Rms(double cosSum, double sinSum, int n)
            => (float)(2.0 * Math.Sqrt(cosSum * cosSum + sinSum * sinSum) / n * 0.70710678118);
    }

    private static float ShapeEnv(float e)
    {
        // Scales by 1.35, clamps to 0–1 and takes the square root: 0.5 becomes √0.675 ≈ 0.82, and
        // anything from about 0.74 upward becomes 1.
        e = Math.Clamp(e * 1.35f, 0f, 1.5f);
        return MathF.Sqrt(Math.Clamp(e, 0f, 1f));
    }

    private readonly struct AuthTrimCacheEntry
    {
        /// <summary>
        /// Immutable value copy of the trimmed gains, so a cache entry cannot change after it is
        /// stored.
        /// </summary>
        public float AuthEven { get; init; }
        public float AuthOdd { get; init; }
        public float AuthH4 { get; init; }
        public float CalEven { get; init; }
        public float CalOdd { get; init; }
        public float CalH4 { get; init; }
        public float PlateWeight { get; init; }
        public float IrWet { get; init; }
    }
}
