/*
 * Applies a 20-band graphic EQ to interleaved audio, in float or double, with changes made
 * smoothly so there are no clicks. Setters only record clamped target gains and a preamp and set a
 * dirty flag. At the start of each block, SmoothTowardTargets moves the smoothed gains toward
 * those targets and SmoothWet moves the dry/wet mix toward the enabled state. TryRedesign then
 * designs new biquads for bands that have drifted from their last built ("baked") gains. Each Band
 * keeps its old and new coefficients, each with its own per-channel state, and AdvanceXfade moves
 * a shared position from 0 to 1 per frame and commits the new filters at the end. A redesign
 * requested during a crossfade is put off until that crossfade ends.
 */
using System;
using System.Numerics;
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp
{
    /// <summary>20-band GraphicEQ: 20 biquads in a series cascade.
    /// Band 1 is a low shelf, bands 2–19 are peaking sections (half-octave Q), band 20 is a high shelf.
    /// Preamp linear gain is applied to the cascade output.
    ///
    /// Smoothing: UI targets are slewed into SmoothGains at ~35 ms tau. While smoothing is
    /// active the filter is rebuilt at block boundaries (not per sample).
    ///
    /// Coefficient update is a 20 ms smoothstep crossfade between old/new biquads (click-free).
    /// </summary>
    public sealed class GraphicEq
    {
        /// <summary>
        /// Setters clamp band gains and preamp to ±6 dB.
        /// </summary>
        public const int BandCount = 20;
        public const double MinGainDb = -6.0;
        public const double MaxGainDb = 6.0;
        public const double MinPreampDb = -6.0;
        public const double MaxPreampDb = 6.0;
        public const double ShelfSlope = 0.85;
        /// <summary>
        /// Time constants are turned into per-sample coefficients in Configure from the sample
        /// rate; SmoothTowardTargets and SmoothWet scale them to a whole block.
        /// </summary>
        private const double SmoothTauSec = 0.035d;
        private const double CrossfadeSec = 0.020d;
        private const double WetTauSec = 0.018d;
        /// <summary>
        /// A smoothed gain must move at least this far from its baked value before
        /// SmoothTowardTargets marks the EQ dirty.
        /// </summary>
        private const double RedesignStepDb = 0.06d;
        /// <summary>
        /// Gains and boosts below this many dB count as flat.
        /// </summary>
        private const double FlatThresholdDb = 0.02d;

        // 20 bands: 31.5Hz .. 16kHz
        public static readonly double[] BandFrequencies =
        {
            31.5d, 44.0d, 63.0d, 88.0d, 125.0d, 175.0d, 250.0d, 350.0d, 500.0d, 700.0d,
            1000.0d, 1400.0d, 2000.0d, 2800.0d, 4000.0d, 5600.0d, 8000.0d, 11000.0d, 14000.0d, 16000.0d
        };
        public static readonly string[] BandLabels =
        {
            "31", "44", "63", "88", "125", "175", "250", "350", "500", "700",
            "1k", "1k4", "2k", "2k8", "4k", "5k6", "8k", "11k", "14k", "16k"
        };

        /// <summary>Peaking EQ half-octave Q — Audio-EQ-Cookbook: Q = sqrt(2^BW)/(2^BW-1).</summary>
        public static double BandQ => BiquadDesign.HalfOctaveQ;

        /// <summary>
        /// Three views of each band: _targetGains is what the UI set, _smoothGains is where the
        /// smoothing currently is, and _bakedGains is the gain the band's current biquad was built
        /// from (NaN forces a rebuild).
        /// </summary>
        private readonly double[] _targetGains = new double[BandCount];
        private readonly double[] _smoothGains = new double[BandCount];
        private readonly double[] _bakedGains = new double[BandCount];
        private double _targetPreamp;
        private double _smoothPreamp;
        private double _bakedPreamp;
        /// <summary>
        /// The preamp is applied as a plain linear multiplier after the cascade, not as a biquad;
        /// float and double copies serve Process and ProcessDouble.
        /// </summary>
        private float _preampLin = 1f;
        private double _preampLinD = 1.0;
        private int _sampleRate = 44100;
        private int _channels = 2;
        private readonly Band[] _bands = new Band[BandCount];
        /// <summary>
        /// Per-sample smoothing coefficient; at 48 kHz it is 1 - exp(-1/1680) ≈ 0.000595.
        /// </summary>
        private float _smoothCoef = 0.01f;
        /// <summary>
        /// _wantEnabled is the requested state; _enabled stays true until the wet mix has faded
        /// out, so a disable is heard as a fade and not a cut.
        /// </summary>
        private bool _enabled;
        private bool _wantEnabled;
        /// <summary>
        /// _dirty asks for a redesign on the next block; _pendingRedesign records one that was put
        /// off because a crossfade was still running.
        /// </summary>
        private bool _dirty = true;
        private bool _pendingRedesign;
        private bool _softClipEnabled;

        /// <summary>
        /// _wet moves toward _wetTarget (0 or 1) and sets the dry/wet blend for the whole block.
        /// </summary>
        private float _wet;
        private float _wetTarget;
        private float _wetCoef = 0.01f;
        /// <summary>
        /// Position 1.0 means no crossfade is running; _xfadeStep is 1/(0.02 s × rate), for example
        /// 1/960 at 48 kHz.
        /// </summary>
        private double _xfadePos = 1.0;
        private double _xfadeStep = 1.0;

        /// <summary>
        /// Enabling turns processing on at once and fades the wet signal in; disabling only sets
        /// the wet target to zero, and Process clears _enabled once the fade finishes.
        /// </summary>
        public bool Enabled
        {
            get => _wantEnabled;
            set
            {
                if (_wantEnabled == value)
                {
                    return;
                }

                _wantEnabled = value;
                _wetTarget = value ? 1f : 0f;
                if (value)
                {
                    _enabled = true;
                }
            }
        }

        public bool SoftClipEnabled
        {
            get => _softClipEnabled;
            set => _softClipEnabled = value;
        }

        public int Count => BandCount;

        /// <summary>
        /// Values within 0.001 dB of the current target are ignored, so repeated UI updates with
        /// the same value do not mark the EQ dirty.
        /// </summary>
        public double PreampDb
        {
            get => _targetPreamp;
            set
            {
                var c = Math.Clamp(value, MinPreampDb, MaxPreampDb);
                if (Math.Abs(_targetPreamp - c) < 1e-3)
                {
                    return;
                }

                _targetPreamp = c;
                _dirty = true;
            }
        }

        /// <summary>
        /// Out-of-range indices read as 0 dB and are not rejected.
        /// </summary>
        public double GetGainDb(int index) => index is >= 0 and < BandCount ? _targetGains[index] : 0.0;

        /// <summary>
        /// Invalid indices are ignored without error; the gain is clamped to ±6 dB before the
        /// change check.
        /// </summary>
        public void SetGainDb(int index, double db)
        {
            if (index < 0 || index >= BandCount)
            {
                return;
            }

            var c = Math.Clamp(db, MinGainDb, MaxGainDb);
            if (Math.Abs(_targetGains[index] - c) < 1e-3)
            {
                return;
            }

            _targetGains[index] = c;
            _dirty = true;
        }

        /// <summary>
        /// Sets every gain stage to zero at once, with no smoothing or crossfade: bands become
        /// identity filters with cleared state, and nothing is left dirty.
        /// </summary>
        public void Flatten()
        {
            for (var i = 0; i < BandCount; i++)
            {
                _targetGains[i] = 0.0;
                _smoothGains[i] = 0.0;
                _bakedGains[i] = 0.0;
                _bands[i].Identity(true);
            }

            _targetPreamp = 0.0;
            _smoothPreamp = 0.0;
            _bakedPreamp = 0.0;
            _preampLin = 1f;
            _preampLinD = 1.0;
            _dirty = false;
            _pendingRedesign = false;
            _xfadePos = 1.0;
            ResetState();
        }

        /// <summary>
        /// Uses a looser 0.05 dB tolerance than FlatThresholdDb, and looks only at targets, not at
        /// smoothed values.
        /// </summary>
        public bool IsFlat()
        {
            if (Math.Abs(_targetPreamp) > 0.05)
            {
                return false;
            }

            for (var i = 0; i < BandCount; i++)
            {
                if (Math.Abs(_targetGains[i]) > 0.05)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A quick upper estimate: the positive preamp plus the largest positive band gain,
        /// ignoring overlap between bands; preamp +2 dB and a +4 dB band give 6 dB.
        /// </summary>
        public double EstimatePeakBoostDb()
        {
            var maxG = 0.0;
            for (var i = 0; i < BandCount; i++)
            {
                if (_targetGains[i] > maxG)
                {
                    maxG = _targetGains[i];
                }
            }

            return Math.Max(0, _targetPreamp) + Math.Max(0, maxG);
        }

        /// <summary>Worst-case ISP redrive above unity. Peaking EQ can build magnitude up to its
        /// band gain even when that gain is a global cut. Evaluate target + smooth (both paths).</summary>
        public double EstimateTruePeakPadDb(double intersampleMarginDb = 0.65)
        {
            // Example: a cascade peak of 1.5 dB with the default margin returns 2.15 dB; a
            // negative margin counts as zero.
            var cascadeBoost = EstimateCascadePeakBoostDb();
            // Boosts up to FlatThresholdDb (0.02 dB) need no pad.
            if (cascadeBoost <= FlatThresholdDb)
            {
                return 0d;
            }

            return cascadeBoost + Math.Max(0, intersampleMarginDb);
        }

        /// <summary>
        /// Both the targets and the current smoothed state are measured, because during a
        /// transition either one may give the higher peak.
        /// </summary>
        public double EstimateCascadePeakBoostDb()
        {
            var target = EstimateCascadePeakBoostFromGains(_targetGains, _targetPreamp);
            var smooth = EstimateCascadePeakBoostFromGains(_smoothGains, _smoothPreamp);
            return Math.Max(target, smooth);
        }

        /// <summary>
        /// Sums each band's magnitude response in dB, plus the preamp, at 128 log-spaced
        /// frequencies, and returns the largest sum, never below zero.
        /// </summary>
        private double EstimateCascadePeakBoostFromGains(double[] gains, double preampDb)
        {
            var maxDb = 0d;
            var sr = _sampleRate;
            // Points at or above 49% of the rate are skipped; at 8 kHz the sweep stops near 3.9
            // kHz.
            var nyquist = sr * 0.49d;
            const int samples = 128;
            for (var i = 0; i < samples; i++)
            {
                // t runs from 0 to 1, so freq = 20 × 1000^t spans 20 Hz to 20 kHz.
                var t = i / (double)(samples - 1);
                var freq = 20d * Math.Pow(1000d, t);
                if (freq >= nyquist)
                {
                    break;
                }

                var sumDb = preampDb;
                for (var band = 0; band < BandCount; band++)
                {
                    var gainDb = gains[band];
                    // Near-flat bands are skipped here, just as DesignBand would make them
                    // identity filters.
                    if (Math.Abs(gainDb) < FlatThresholdDb)
                    {
                        continue;
                    }

                    var c = DesignBand(band, gainDb, sr);
                    sumDb += c.MagnitudeDb(freq, sr);
                }

                if (sumDb > maxDb)
                {
                    maxDb = sumDb;
                }
            }

            return Math.Max(0d, maxDb);
        }

        /// <summary>
        /// Uses the same 0.02 dB threshold as the peak estimate, so a boost below that still counts
        /// as flat.
        /// </summary>
        public bool IsCutsOnlyOrFlat()
        {
            if (_targetPreamp > FlatThresholdDb)
            {
                return false;
            }

            for (var i = 0; i < BandCount; i++)
            {
                if (_targetGains[i] > FlatThresholdDb)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Invalid rates and channel counts fall back to 44.1 kHz and stereo.
        /// </summary>
        public void Configure(int sampleRate, int channels)
        {
            if (sampleRate <= 0)
            {
                sampleRate = 44100;
            }

            if (channels <= 0)
            {
                channels = 2;
            }

            // A format change recomputes the time constants, clears the filter state and marks
            // every baked gain NaN, so the next block rebuilds all 20 bands.
            if (_sampleRate != sampleRate || _channels != channels)
            {
                _sampleRate = sampleRate;
                _channels = channels;
                _smoothCoef = (float)(1d - Math.Exp(-1d / (SmoothTauSec * _sampleRate)));
                _wetCoef = (float)(1d - Math.Exp(-1d / (WetTauSec * _sampleRate)));
                _xfadeStep = 1.0 / Math.Max(1.0, CrossfadeSec * _sampleRate);
                _dirty = true;
                _pendingRedesign = false;
                ResetState();
                for (var i = 0; i < BandCount; i++)
                {
                    _bakedGains[i] = double.NaN;
                }

                _bakedPreamp = double.NaN;
                return;
            }

            // With an unchanged format, the coefficients are recomputed only when they still hold
            // their initial values, for example when the first Configure matches the default 44.1
            // kHz stereo.
            if (_smoothCoef < 1e-8f || _xfadeStep >= 1.0)
            {
                _smoothCoef = (float)(1d - Math.Exp(-1d / (SmoothTauSec * _sampleRate)));
                _wetCoef = (float)(1d - Math.Exp(-1d / (WetTauSec * _sampleRate)));
                _xfadeStep = 1.0 / Math.Max(1.0, CrossfadeSec * _sampleRate);
            }
        }

        /// <summary>
        /// Clears both old and new filter histories in every band and ends any crossfade, but
        /// leaves the coefficients and gains as they are.
        /// </summary>
        public void ResetState()
        {
            for (var i = 0; i < BandCount; i++)
            {
                _bands[i].Reset();
            }

            _xfadePos = 1.0;
            _pendingRedesign = false;
        }

        public void Process(Span<float> interleaved)
        {
            if (interleaved.IsEmpty)
            {
                return;
            }

            // Fully disabled and faded out, with no enable pending: the block passes through with
            // no smoothing work.
            if (!_enabled && _wet < 0.0001f && _wetTarget < 0.5f)
            {
                return;
            }

            var ch = Math.Max(1, _channels);
            var frames = interleaved.Length / ch;

            // Smoothing runs once per block, scaled by the frame count, so gains change in steps
            // per block and not per sample.
            SmoothTowardTargets(frames);
            SmoothWet(frames);
            // When the fade-out has finished, processing stops and the buffer is left dry.
            if (_wet < 0.0001f && _wetTarget < 0.5f)
            {
                _enabled = false;
                return;
            }

            if (!IsActiveSmooth() && _xfadePos >= 1.0 && _wet >= 0.999f && _wetTarget < 0.5f)
            {
                return;
            }

            // Any redesign begins before the sample loop, so the new crossfade starts with this
            // block's first frame.
            TryRedesign();

            var preampLin = _preampLin;
            var wet = _wet;
            var dry = 1f - wet;

            for (var f = 0; f < frames; f++)
            {
                // The crossfade moves once per frame, not per sample, so every channel in a frame
                // uses the same blend position.
                AdvanceXfade();
                double xf = _xfadePos;

                for (var c = 0; c < ch; c++)
                {
                    var idx = f * ch + c;
                    var dryS = interleaved[idx];
                    // Wet and dry are fixed for the whole block, so this check either skips the
                    // entire block or none of it.
                    if (wet < 0.0001f)
                    {
                        continue;
                    }

                    var x = (double)dryS;
                    for (var band = 0; band < BandCount; band++)
                    {
                        x = _bands[band].ProcessCrossfade(c, x, xf);
                    }

                    x *= preampLin;
                    var wetS = AudioMath.FlushDenormal((float)x);
                    // Linear dry/wet blend; with wet = 1 the output is just the EQ'd sample.
                    interleaved[idx] = dryS * dry + wetS * wet;
                }
            }

            // Runs after the loop so that a disable finishes once the fade has reached silence.
            if (!_wantEnabled && _wet < 0.0001f)
            {
                _enabled = false;
            }
        }

        /// <summary>
        /// Same path as Process in double precision, using the double preamp; it has no early
        /// return for the fully wet, flat case, and it flushes denormals on the blended output, not
        /// on the wet sample alone.
        /// </summary>
        public void ProcessDouble(Span<double> interleaved)
        {
            if (interleaved.IsEmpty)
            {
                return;
            }

            if (!_enabled && _wet < 0.0001f && _wetTarget < 0.5f)
            {
                return;
            }

            var ch = Math.Max(1, _channels);
            var frames = interleaved.Length / ch;

            SmoothTowardTargets(frames);
            SmoothWet(frames);
            if (_wet < 0.0001f && _wetTarget < 0.5f)
            {
                _enabled = false;
                return;
            }

            TryRedesign();

            var preampLin = _preampLinD;
            var wet = _wet;
            var dry = 1d - wet;
            for (var f = 0; f < frames; f++)
            {
                AdvanceXfade();
                double xf = _xfadePos;

                for (var c = 0; c < ch; c++)
                {
                    var idx = f * ch + c;
                    var dryS = interleaved[idx];
                    if (wet < 1e-6)
                    {
                        continue;
                    }

                    var x = dryS;
                    for (var band = 0; band < BandCount; band++)
                    {
                        x = _bands[band].ProcessCrossfade(c, x, xf);
                    }

                    x *= preampLin;
                    interleaved[idx] = AudioMath.FlushDenormal(dryS * dry + x * wet);
                }
            }

            if (!_wantEnabled && _wet < 0.0001f)
            {
                _enabled = false;
            }
        }

        private void SmoothWet(int frames)
        {
            frames = Math.Max(1, frames);
            // Per-sample coefficient compounded over the block: blend = 1 - (1 - coef)^frames,
            // clamped to 0.01–0.5 so no block jumps more than halfway.
            var blend = 1f - MathF.Pow(1f - _wetCoef, frames);
            blend = Math.Clamp(blend, 0.01f, 0.50f);
            _wet += (_wetTarget - _wet) * blend;
            if (Math.Abs(_wet - _wetTarget) < 0.001f)
            {
                _wet = _wetTarget;
            }

            if (_wantEnabled)
            {
                _enabled = true;
            }
        }

        /// <summary>
        /// Called once per frame; when the position reaches 1 it commits every band, and it starts
        /// a deferred redesign right away so queued changes are not lost.
        /// </summary>
        private void AdvanceXfade()
        {
            if (_xfadePos >= 1.0)
            {
                return;
            }

            _xfadePos += _xfadeStep;
            if (_xfadePos < 1.0)
            {
                return;
            }

            _xfadePos = 1.0;
            // Committing copies each band's new state over its old state, so the next crossfade
            // starts from matching histories.
            for (var b = 0; b < BandCount; b++)
            {
                _bands[b].CommitCrossfade();
            }

            // force: true redesigns every band, not only those that moved, because gains were
            // collected while the crossfade was running.
            if (_pendingRedesign || _dirty)
            {
                _pendingRedesign = false;
                _dirty = true;
                BeginRedesignIfNeeded(force: true);
            }
        }

        /// <summary>
        /// True if any smoothed gain or the smoothed preamp is at least 0.02 dB from zero.
        /// </summary>
        private bool IsActiveSmooth()
        {
            var th = FlatThresholdDb;
            if (Math.Abs(_smoothPreamp) >= th)
            {
                return true;
            }

            for (var i = 0; i < BandCount; i++)
            {
                if (Math.Abs(_smoothGains[i]) >= th)
                {
                    return true;
                }
            }

            return false;
        }

        private void SmoothTowardTargets(int frames)
        {
            frames = Math.Max(1, frames);
            // Example at 48 kHz with 480-frame blocks: 1 - (1 - 0.000595)^480 ≈ 0.25, so each
            // block closes about a quarter of the gap; the result is clamped to 0.01–0.45.
            var blend = 1f - MathF.Pow(1f - _smoothCoef, frames);
            blend = Math.Clamp(blend, 0.01f, 0.45f);
            var need = false;

            for (var i = 0; i < BandCount; i++)
            {
                var t = _targetGains[i];
                var s = _smoothGains[i];
                var next = s + (t - s) * blend;
                // Values within 0.01 dB snap to the target, so the smoothing actually ends instead
                // of creeping toward it forever.
                if (Math.Abs(next - t) < 0.01)
                {
                    next = t;
                }

                // A NaN baked gain (after Configure) or a drift of at least 0.06 dB marks the EQ
                // dirty.
                if (double.IsNaN(_bakedGains[i]) || Math.Abs(next - _bakedGains[i]) >= RedesignStepDb)
                {
                    need = true;
                }

                _smoothGains[i] = next;
            }

            var tp = _targetPreamp;
            var sp = _smoothPreamp;
            var np = sp + (tp - sp) * blend;
            if (Math.Abs(np - tp) < 0.01)
            {
                np = tp;
            }

            if (double.IsNaN(_bakedPreamp) || Math.Abs(np - _bakedPreamp) >= RedesignStepDb)
            {
                need = true;
            }

            _smoothPreamp = np;
            // The preamp needs no biquad, so its linear gain is recomputed every block and it is
            // marked baked at once; the check above compares it with the previous block's value.
            _preampLinD = Math.Pow(10d, _smoothPreamp / 20d);
            _preampLin = (float)_preampLinD;
            _bakedPreamp = _smoothPreamp;
            if (need)
            {
                _dirty = true;
            }
        }

        /// <summary>
        /// If a crossfade is still running, the request is turned into a deferred flag that
        /// AdvanceXfade handles when the crossfade ends.
        /// </summary>
        private void TryRedesign()
        {
            if (!_dirty && !_pendingRedesign)
            {
                return;
            }

            // Starting a second crossfade mid-way would throw away the old filter state that is
            // still being faded out, so the request waits.
            if (_xfadePos < 1.0)
            {
                _pendingRedesign = true;
                _dirty = false;
                return;
            }

            BeginRedesignIfNeeded(force: false);
        }

        /// <summary>
        /// Only bands whose smoothed gain is at least 0.03 dB from the baked gain (or is NaN) get
        /// new coefficients, unless force is set.
        /// </summary>
        private void BeginRedesignIfNeeded(bool force)
        {
            var need = force;
            const double deltaTh = 0.03;
            for (var i = 0; i < BandCount; i++)
            {
                if (double.IsNaN(_bakedGains[i]) || Math.Abs(_smoothGains[i] - _bakedGains[i]) >= deltaTh)
                {
                    need = true;
                    break;
                }
            }

            if (!need)
            {
                _dirty = false;
                _pendingRedesign = false;
                return;
            }

            for (var i = 0; i < BandCount; i++)
            {
                var g = _smoothGains[i];
                // Bands left out here keep no old filter, so the shared crossfade position has no
                // effect on them and they output their current filter directly.
                if (!force && !double.IsNaN(_bakedGains[i]) && Math.Abs(g - _bakedGains[i]) < deltaTh)
                {
                    continue;
                }

                var c = DesignBand(i, g, _sampleRate);
                _bands[i].BeginNewCoeffs(c, _channels, resetNewState: true);
                _bakedGains[i] = g;
            }

            // Resetting the shared position starts a 20 ms crossfade for every band that received
            // new coefficients.
            _xfadePos = 0.0;
            _dirty = false;
            _pendingRedesign = false;
        }

        /// <summary>
        /// Band 0 is a low shelf, the last band a high shelf and all others peaking filters at
        /// BandFrequencies; gains below 0.02 dB give an identity filter.
        /// </summary>
        private static BiquadCoeffs DesignBand(int index, double gainDb, int sampleRate)
        {
            if (Math.Abs(gainDb) < FlatThresholdDb)
            {
                return BiquadCoeffs.Identity;
            }

            var f0 = BandFrequencies[index];
            if (index == 0)
            {
                return BiquadDesign.LowShelf(sampleRate, f0, gainDb, ShelfSlope);
            }

            if (index == BandCount - 1)
            {
                return BiquadDesign.HighShelf(sampleRate, f0, gainDb, ShelfSlope);
            }

            return BiquadDesign.PeakingEq(sampleRate, f0, gainDb, BandQ);
        }

        /// <summary>
        /// Holds two coefficient sets, each with its own per-channel state arrays, so the old and
        /// new filters can both run during a crossfade and be blended.
        /// </summary>
        private struct Band
        {
            private BiquadCoeffs _old;
            private BiquadCoeffs _cur;
            private BiquadState[] _stOld;
            private BiquadState[] _stCur;
            private bool _hasOld;

            /// <summary>
            /// Turns both coefficient sets into identity filters; state is cleared only when asked.
            /// </summary>
            public void Identity(bool clearState = false)
            {
                _old = BiquadCoeffs.Identity;
                _cur = BiquadCoeffs.Identity;
                _hasOld = false;
                if (clearState)
                {
                    ResetStates(_stOld);
                    ResetStates(_stCur);
                }
            }

            /// <summary>
            /// The current filter and its state become the old pair; the new filter starts from
            /// cleared state when resetNewState is set, as BeginRedesignIfNeeded always requests.
            /// </summary>
            public void BeginNewCoeffs(in BiquadCoeffs next, int channels, bool resetNewState)
            {
                EnsureState(channels);
                // Overwriting _old here discards any previous old filter, which is why GraphicEq
                // never starts a redesign while a crossfade is running.
                _old = _cur;
                if (_stOld != null && _stCur != null)
                {
                    for (var i = 0; i < _stCur.Length; i++)
                    {
                        _stOld[i] = _stCur[i];
                    }
                }

                _cur = next;
                _hasOld = true;
                if (resetNewState)
                {
                    ResetStates(_stCur);
                }
            }

            /// <summary>
            /// Drops the old path and copies the current state into the old arrays, so both sets
            /// are in step for the next BeginNewCoeffs.
            /// </summary>
            public void CommitCrossfade()
            {
                _hasOld = false;
                _old = _cur;
                if (_stOld != null && _stCur != null)
                {
                    for (var i = 0; i < _stCur.Length; i++)
                    {
                        _stOld[i] = _stCur[i];
                    }
                }
            }

            /// <summary>
            /// Before state is allocated, or for an out-of-range channel, the sample passes through
            /// unchanged.
            /// </summary>
            public double ProcessCrossfade(int channel, double x, double xf)
            {
                if (_stCur == null || channel < 0 || channel >= _stCur.Length)
                {
                    return x;
                }

                var yNew = ProcessState(ref _stCur[channel], in _cur, x);
                // Without an old filter, or with the position at 0.999 or above, only the new
                // filter runs, which saves one biquad per band per sample.
                if (!_hasOld || xf >= 0.999 || _stOld == null)
                {
                    return yNew;
                }

                var yOld = ProcessState(ref _stOld[channel], in _old, x);
                // A smoothstep curve; at xf = 0.25 the new filter's share is 0.156, and at 0.5 it
                // is 0.5.
                var mix = xf * xf * (3.0 - 2.0 * xf);
                return yOld * (1.0 - mix) + yNew * mix;
            }

            /// <summary>
            /// Transposed direct form II biquad; denormals are flushed in both delay terms and in
            /// the output on every sample.
            /// </summary>
            private static double ProcessState(ref BiquadState s, in BiquadCoeffs c, double x)
            {
                var y = c.B0 * x + s.Z1;
                s.Z1 = c.B1 * x - c.A1 * y + s.Z2;
                s.Z2 = c.B2 * x - c.A2 * y;
                s.Z1 = AudioMath.FlushDenormal(s.Z1);
                s.Z2 = AudioMath.FlushDenormal(s.Z2);
                return AudioMath.FlushDenormal(y);
            }

            public void Reset()
            {
                ResetStates(_stOld);
                ResetStates(_stCur);
                _hasOld = false;
            }

            /// <summary>
            /// State is reallocated only when the channel count changes, and the old and new arrays
            /// are always kept the same length.
            /// </summary>
            private void EnsureState(int channels)
            {
                channels = Math.Max(1, channels);
                if (_stCur == null || _stCur.Length != channels)
                {
                    _stCur = new BiquadState[channels];
                    _stOld = new BiquadState[channels];
                }
            }

            /// <summary>
            /// Accepts null, because a band that has never been redesigned has no state arrays.
            /// </summary>
            private static void ResetStates(BiquadState[] s)
            {
                if (s == null)
                {
                    return;
                }

                for (var i = 0; i < s.Length; i++)
                {
                    s[i].Reset();
                }
            }
        }
    }
}
