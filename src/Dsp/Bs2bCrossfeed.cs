/*
 * Adds BS2B headphone crossfeed to the first two channels of interleaved float audio. RecalcCoeffs
 * turns the chosen preset's cutoff and feed level into a one-pole low-pass, a one-pole/one-zero
 * high-pass and an output gain. Process runs both filters on the left and right input, then mixes
 * each side's high-passed signal with the other side's low-passed signal. All coefficients and
 * filter histories are double and persist across blocks. Enabling, changing the preset or
 * configuring recomputes coefficients whenever they are still zero or the format changes.
 */
using System;
using IxvoTo.Core.Audio;

namespace IxvoTo.Core.Dsp;

/// <summary>
/// Bauer stereophonic-to-binaural (BS2B) crossfeed for headphone listening.
/// Follows the libbs2b filter design; coefficients and filter state are kept in double.
/// </summary>
public sealed class Bs2bCrossfeed
{
    /// <summary>
    /// Each preset picks a cutoff frequency and a feed level in RecalcCoeffs; any value not listed
    /// there is treated as Default.
    /// </summary>
    public enum Preset
    {
        Default,
        ChuMoy,
        JanMeier
    }

    private bool _enabled;
    private Preset _preset = Preset.Default;

    // Coefficients (libbs2b init_filter math, per preset)
    private double _a0Lo;
    /// <summary>
    /// The low-pass has no feed-forward term on the previous input, so it needs only a0 and b1; the
    /// high-pass adds a1 on the previous dry sample.
    /// </summary>
    private double _b1Lo;
    private double _a0Hi;
    private double _a1Hi;
    private double _b1Hi;

    // Per-filter state: old dry sample + two IIR histories (true f64, no float accumulation).
    private double _asis0, _asis1;
    private double _lo0, _lo1;
    private double _hi0, _hi1;

    private int _sampleRate = 44100;
    private int _channels = 2;
    /// <summary>
    /// Output scale that keeps a mono signal at DC at unity after crossfeed; RecalcCoeffs sets it.
    /// </summary>
    private double _gain = 1d;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            // Zero coefficients here mean RecalcCoeffs has not run yet, so the first enable also
            // computes the filters.
            if (_enabled && _a0Lo == 0d && _b1Lo == 0d)
            {
                RecalcCoeffs();
            }
        }
    }

    public Preset LevelPreset
    {
        get => _preset;
        set
        {
            if (_preset == value)
            {
                return;
            }

            _preset = value;
            // A preset change recomputes coefficients and clears the histories, so old filter
            // memory is not mixed with the new response.
            RecalcCoeffs();
            ClearState();
        }
    }

    /// <summary>
    /// Mono streams are never processed, even when enabled.
    /// </summary>
    public bool IsActive => _enabled && _channels >= 2;

    public void Configure(int sampleRate, int channels)
    {
        // The rate is clamped to 2–384 kHz before it reaches the exponentials in RecalcCoeffs.
        sampleRate = Math.Clamp(sampleRate, 2000, 384000);
        channels = Math.Max(1, channels);
        if (_sampleRate == sampleRate && _channels == channels && _a0Lo != 0d)
        {
            return;
        }

        _sampleRate = sampleRate;
        _channels = channels;
        RecalcCoeffs();
        // History is cleared only when all four filter outputs are already zero, so a format
        // change during playback keeps the running state.
        if (_lo0 == 0d && _lo1 == 0d && _hi0 == 0d && _hi1 == 0d)
        {
            ClearState();
        }
    }

    public void Process(Span<float> interleaved)
    {
        if (!IsActive || interleaved.Length < 2)
        {
            return;
        }

        // IsActive guarantees _channels >= 2, so the unchecked index math is safe.
        var channels = _channels;
        // If coefficients were never computed, for example when Enabled was set before any
        // Configure, they are built on the first block.
        if (_a0Lo == 0d && _b1Lo == 0d)
        {
            RecalcCoeffs();
        }

        var frames = interleaved.Length / channels;
        for (var f = 0; f < frames; f++)
        {
            // Only the first two samples of each frame are read and written; any further channels
            // in the frame pass through unchanged.
            var o = f * channels;
            var r = o + 1;
            if (r >= interleaved.Length)
            {
                break;
            }

            var dryL = (double)interleaved[o];
            var dryR = (double)interleaved[r];

            // Low-pass filter (libbs2b lo-filter types)
            _lo0 = _a0Lo * dryL + _b1Lo * _lo0;
            _lo1 = _a0Lo * dryR + _b1Lo * _lo1;

            // High-pass filter
            _hi0 = _a0Hi * dryL + _a1Hi * _asis0 + _b1Hi * _hi0;
            _hi1 = _a0Hi * dryR + _a1Hi * _asis1 + _b1Hi * _hi1;

            _asis0 = dryL;
            _asis1 = dryR;

            // Crossfeed + scaling:
            // left_out  = (hi_L + lo_R) * gain, right_out = (hi_R + lo_L) * gain.
            var left = (_hi0 + _lo1) * _gain;
            var right = (_hi1 + _lo0) * _gain;
            // If a result is NaN or infinite, that side outputs its dry input for this frame
            // instead.
            if (double.IsNaN(left) || double.IsInfinity(left))
            {
                left = dryL;
            }

            if (double.IsNaN(right) || double.IsInfinity(right))
            {
                right = dryR;
            }

            interleaved[o] = AudioMath.FlushDenormal((float)left);
            interleaved[r] = AudioMath.FlushDenormal((float)right);
        }

        // Histories are flushed once per block rather than per sample.
        _lo0 = AudioMath.FlushDenormal(_lo0);
        _lo1 = AudioMath.FlushDenormal(_lo1);
        _hi0 = AudioMath.FlushDenormal(_hi0);
        _hi1 = AudioMath.FlushDenormal(_hi1);
    }

    private void RecalcCoeffs()
    {
        // libbs2b OS presets: fcut (Hz), feed (dB).
        int fcut;
        double feedDb;
        switch (_preset)
        {
            case Preset.ChuMoy:
                fcut = 700; feedDb = 6.0d;
                break;
            case Preset.JanMeier:
                fcut = 650; feedDb = 9.5d;
                break;
            default:
                fcut = 700; feedDb = 4.5d;
                break;
        }

        // Feed level is split into low and high gains; for Default (4.5 dB), gLfDb = -6.75 dB and
        // gHfDb = -2.25 dB.
        var gLfDb = feedDb * -5d / 6d - 3d;
        var gHfDb = feedDb / 6d - 3d;
        var gLf = Math.Pow(10d, gLfDb / 20d);
        // For Default, gLf ≈ 0.460 and gHf = 1 - 0.772 ≈ 0.228.
        var gHf = 1d - Math.Pow(10d, gHfDb / 20d);
        // The high-pass cutoff is shifted from fcut by these gains; for Default this gives about
        // 995 Hz. The 1e-12 floor keeps Log10 finite when gHf is zero.
        var fc = fcut * Math.Pow(2d, (gLfDb - 20d * Math.Log10(Math.Max(1e-12, gHf))) / 12d);

        // Pole of the one-pole low-pass; at 44.1 kHz and 700 Hz, kLo ≈ 0.905.
        var kLo = Math.Exp(-2d * Math.PI * fcut / _sampleRate);
        _b1Lo = kLo;
        _a0Lo = gLf * (1d - kLo);

        var kHi = Math.Exp(-2d * Math.PI * fc / _sampleRate);
        _b1Hi = kHi;
        _a0Hi = 1d - gHf * (1d - kHi);
        _a1Hi = -kHi;

        // At DC the low-pass passes gLf and the high-pass 1 - gHf, so a mono input sums to 1 - gHf
        // + gLf (≈ 1.232 for Default). This gain (≈ 0.812) brings that sum back to 1.
        _gain = 1d / (1d - gHf + gLf);
    }

    private void ClearState()
    {
        _asis0 = _asis1 = _lo0 = _lo1 = _hi0 = _hi1 = 0d;
    }
}
