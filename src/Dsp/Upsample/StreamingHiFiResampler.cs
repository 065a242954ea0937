/*
 * Converts an interleaved float stream to a higher sample rate block by block, keeping input
 * history between calls. Configure clamps the rates and picks a kernel: a half-band kernel for an
 * exact doubling, or a windowed-sinc lowpass for other ratios. It can make that kernel minimum
 * phase, sizes the ring, and resets the stream; until it enables conversion, Process simply copies
 * input through. Process stores each block through PushInput, emits output frames while enough
 * future input is buffered by advancing a fractional read position measured in input frames, then
 * drops history the kernel can no longer reach. Flush drains the tail by reading zeros past the
 * last input, and Reset clears position and history for a new stream.
 */
using System;
using System.Runtime.CompilerServices;

namespace IxvoTo.Core.Dsp.Upsample;

/// <summary>
/// Streaming FIR resampler for background SRC (interleaved float, no per-block allocations).
///
/// Exact 2x uses a half-band kernel; other ratios use a Kaiser-windowed sinc lowpass.
/// Either kernel may be folded to minimum phase at configure time.
/// Processing gathers taps from a ring of interleaved frames: the half-band kernel at the output
/// rate, the lowpass with linear fractional interpolation.
/// </summary>
public sealed class StreamingHiFiResampler
{
    /// <summary>
    /// Filter kernel in use. After minimum-phase alignment it is 2L-1 long, and its first
    /// significant tap sits at index _mid.
    /// </summary>
    private double[] _h = Array.Empty<double>();
    /// <summary>
    /// Index of the tap that lines up with the current input frame. For an odd length L it is
    /// (L-1)/2, e.g. 127 for 255 taps.
    /// </summary>
    private int _mid;
    /// <summary>
    /// Input frames advanced per output frame: 0.5 for half-band doubling, inRate/outRate
    /// otherwise, e.g. 44100/96000 ≈ 0.459.
    /// </summary>
    private double _step;
    /// <summary>
    /// Read position of the next output frame, in absolute input frames since the last reset; its
    /// fractional part drives the interpolation.
    /// </summary>
    private double _pos;
    /// <summary>
    /// Frames pushed since the last reset; the newest frame in the ring has absolute index _absIn -
    /// 1.
    /// </summary>
    private long _absIn;
    /// <summary>
    /// Circular store of interleaved input, _ringFrames frames of _channels samples each.
    /// </summary>
    private float[] _ring = Array.Empty<float>();
    private int _ringFrames;
    /// <summary>
    /// _ringWrite is the slot for the next pushed frame and _ringCount is how many of the newest
    /// frames are still readable, so the oldest readable frame has absolute index _absIn -
    /// _ringCount.
    /// </summary>
    private int _ringWrite;
    private int _ringCount;

    private int _hbCascade;

    private int _channels = 2;
    private int _inRate = 44100;
    private int _outRate = 44100;
    private bool _active;
    private bool _halfBand2x;
    private UpsampleQuality _quality;
    private UpsamplePhase _phase;
    private string _report = "SRC off";

    private double[] _hb = Array.Empty<double>();
    private int _hbMid;
    private float[] _hbScratchA = Array.Empty<float>();
    private float[] _hbScratchB = Array.Empty<float>();

    public bool IsActive => _active;
    public int InputRate => _inRate;
    public int OutputRate => _outRate;
    public string Report => _report;

    /// <summary>Input-frame group delay applied before emitting any converted frame.</summary>
    public int LatencyInputFrames => (_halfBand2x || _hbCascade > 0) && _hbMid > 0 ? _hbMid : _mid;

    /// <summary>
    /// Clamps channels to at least 1, the input rate to at least 8000 Hz and the output rate to no
    /// less than the input. Stream state is reset on every call, but the kernel and ring are
    /// rebuilt only when channels, rates, quality or phase changed.
    /// </summary>
    public void Configure(int channels, int inRate, int outRate, UpsampleQuality quality = UpsampleQuality.Balanced, UpsamplePhase phase = UpsamplePhase.Linear)
    {
        channels = Math.Max(1, channels);
        inRate = Math.Max(8000, inRate);
        outRate = Math.Max(inRate, outRate);
        bool wasActive  = _active;
        // When rate, channel layout, quality and phase are unchanged the kernel and ring are reused.
        bool sameTopo   = wasActive
                          && _channels == channels
                          && _inRate == inRate
                          && _outRate == outRate
                          && _quality == quality
                          && _phase == phase
                          && _h.Length != 0;
        _channels = channels;
        _quality = quality;
        _phase = phase;
        _inRate = inRate;
        _outRate = outRate;
        // Because outRate was clamped to at least inRate, no downsampling ever happens; equal
        // rates take the bypass branch below.
        _active = outRate > inRate;
        _pos = 0;
        _absIn = 0;
        _ringWrite = 0;
        _ringCount = 0;
        if (_ring.Length != 0) Array.Clear(_ring, 0, _ring.Length);

        if (!_active)
        {
            _report = "SRC bypass (rate match)";
            _h = Array.Empty<double>();
            _halfBand2x = false;
            return;
        }

        if (!sameTopo)
        {
            var (atten, sincLin, sincMin, _) = QualityParams(quality);
            // An exact doubling such as 48000 to 96000 takes the half-band path; any other ratio,
            // including 4x, uses the general lowpass.
            _halfBand2x = outRate == inRate * 2;

            _hbCascade = 0;
            _hb = Array.Empty<double>();
            _hbMid = 0;

            if (_halfBand2x)
            {
                // The half-band length starts from the second table entry forced odd and is then
                // capped per quality: Fast stays 95, Transparent's 511 drops to 383 and Balanced
                // stays 255.
                int hbTaps = sincLin | 1;
                if (quality == UpsampleQuality.Fast && hbTaps > 95) hbTaps = 95;
                else if (quality == UpsampleQuality.Transparent && hbTaps > 383) hbTaps = 383;
                else if (hbTaps > 255) hbTaps = 255;

                double[] hb = KaiserSinc.DesignHalfBand(hbTaps, atten);
                if (phase == UpsamplePhase.Minimum)
                    hb = KaiserSinc.AlignMinimumPhase(KaiserSinc.ToMinimumPhase(hb));
                _h = hb;
                _mid = (hb.Length - 1) / 2;
                _step = 0.5;
            }
            else
            {
                // The lowpass length starts from the third table entry forced odd and is bounded
                // to 63..maxTaps, e.g. Balanced 511 becomes 255 and Transparent 1023 becomes 383.
                int loTaps = sincMin | 1;
                if (loTaps < 63) loTaps = 63;
                int maxTaps = quality == UpsampleQuality.Fast ? 191 : quality == UpsampleQuality.Transparent ? 383 : 255;
                if (loTaps > maxTaps) loTaps = maxTaps | 1;

                // The cutoff is 0.98 of the input-rate Nyquist, because the taps are applied at
                // input-frame spacing.
                double[] h = KaiserSinc.DesignLowpass(loTaps, 0.98, atten);
                if (phase == UpsamplePhase.Minimum)
                    h = KaiserSinc.AlignMinimumPhase(KaiserSinc.ToMinimumPhase(h));

                _h = h;
                _mid = (h.Length - 1) / 2;
                _step = (double)inRate / outRate;
            }

            // The ring holds four kernel lengths plus 256 frames, but never fewer than 8192; with
            // the caps above the longest kernel is 765 taps, so the 8192 floor is what applies.
            _ringFrames = Math.Max(_h.Length * 4 + 256, 8192);
            _ring = new float[_ringFrames * channels];
        }
        else
        {
            // With the same topology, _h, _mid and the ring are kept and only the step is
            // recomputed.
            _step = (double)inRate / outRate;
        }

        var (att, _, _, _) = QualityParams(quality);
        string phaseTag = phase == UpsamplePhase.Minimum ? "minΦ" : "linΦ";
        string tier = UpsampleTargetUtil.QualityLabel(quality);
        double ratioReport = (double)outRate / inRate;
        if (_halfBand2x)
            _report = $"SRC RRK {inRate}→{outRate} · {tier} · {phaseTag} · {att:0}dB · HB2×";
        else
            _report = $"SRC RT {inRate}→{outRate} · {tier} · {phaseTag} · {att:0}dB · sinc×{ratioReport:0.###}";
    }

    /// <summary>Reset streaming state (stream start / seek).</summary>
    public void Reset()
    {
        _pos = 0;
        _absIn = 0;
        _ringWrite = 0;
        _ringCount = 0;
        if (_ring.Length != 0) Array.Clear(_ring, 0, _ring.Length);
    }

    /// <summary>
    /// Process interleaved float input into <paramref name="interleavedOut"/>.
    /// Returns output frames written.
    /// </summary>
    public int Process(ReadOnlySpan<float> interleavedIn, Span<float> interleavedOut)
    {
        // Bypass copies as many samples as both spans hold and reports whole frames, e.g. 1000
        // stereo samples return 500.
        if (!_active || _h.Length == 0)
        {
            int n = Math.Min(interleavedIn.Length, interleavedOut.Length);
            interleavedIn[..n].CopyTo(interleavedOut);
            return n / Math.Max(1, _channels);
        }

        int ch = _channels;
        // Trailing samples that do not fill a whole frame are ignored.
        int inFrames = interleavedIn.Length / ch;
        // A block longer than half the ring is converted in halves, so no frame is overwritten
        // before it is read.
        if (inFrames > _ringFrames / 2)
        {
            // The first half is pushed and converted before the second half is written, and the
            // second half's output starts right after the frames the first half produced.
            int first = Process(interleavedIn[..(inFrames / 2 * ch)], interleavedOut);
            return first + Process(interleavedIn[(inFrames / 2 * ch)..], interleavedOut[(first * ch)..]);
        }
        PushInput(interleavedIn, inFrames);

        int outFrames = interleavedOut.Length / ch;
        int produced = 0;
        double[] h = _h;
        int mid = _mid;
        float[] ringRef = _ring;
        int ringFrames = _ringFrames;
        int taps = h.Length;

        for (int o = 0; o < outFrames; o++)
        {
            double src = _pos;
            // An output at position src reads input up to frame floor(src)+mid+1, so the loop
            // waits until that frame has arrived; e.g. with mid 127 and 1000 frames pushed,
            // positions below 872 are produced.
            if (src + mid + 1 >= _absIn) break; // need more history

            // srcFrame is the whole input frame and frac is the fraction of the way to the next
            // one; on the half-band path frac is only ever 0 or 0.5.
            long srcFrame = (long)src;
            if (srcFrame < 0) srcFrame = 0;
            double frac = src - srcFrame;
            if (frac < 0) frac = 0;

            for (int c = 0; c < ch; c++)
            {
                if (_halfBand2x)
                {
                    // The half-band output index is twice the position, e.g. position 10.5 gives
                    // index 21 (an odd, interpolated phase) and position 10 gives index 20, which
                    // lands on input frame 10.
                    interleavedOut[produced * ch + c] = (float)HalfBandAt(2 * srcFrame + (frac > 0 ? 1 : 0), c);
                    continue;
                }
                double acc0 = 0, acc1 = 0;
                // Each tap is applied at two neighbouring input positions, srcFrame and
                // srcFrame+1, so both filtered values exist for the interpolation; zero taps, such
                // as the minimum-phase padding, are skipped.
                for (int t = 0; t < taps; t++)
                {
                    double coef = h[t];
                    if (coef == 0.0) continue;
                    int offset = t - mid; // center
                    acc0 += coef * ReadFrameFast(srcFrame - offset, c, ringRef, ringFrames, ch);
                    acc1 += coef * ReadFrameFast(srcFrame + 1 - offset, c, ringRef, ringFrames, ch);
                }
                // linear fractional interpolation between neighboring output-rate samples
                double v = acc0 + (acc1 - acc0) * frac;
                interleavedOut[produced * ch + c] = (float)v;
            }

            _pos += _step;
            produced++;
        }

        // Frames older than anything the kernel can still reach from the new position are dropped
        // from the readable count.
        TrimRing();
        return produced;
    }

    /// <summary>Flush remaining tail (streampos near end of file). Emits up to output capacity.</summary>
    public int Flush(Span<float> interleavedOut)
    {
        // Flush takes no new input: positions past the last pushed frame read zeros from
        // ReadFrameFast, so the kernel's tail decays into silence.
        if (!_active || _h.Length == 0) return 0;
        int ch = _channels;
        int outFrames = interleavedOut.Length / ch;
        int produced = 0;
        // The tail ends mid+2 input frames past the last input, e.g. 1000 frames in with mid 127
        // stops before position 1129.
        long endSrc = _absIn + _mid + 2;

        double[] h = _h;
        int mid = _mid;
        float[] ringRef = _ring;
        int ringFrames = _ringFrames;
        int taps = h.Length;

        // The position carries over between calls, so a short output span can be drained across
        // several Flush calls.
        while (produced < outFrames && _pos < endSrc)
        {
            double src = _pos;
            long srcFrame = (long)src;
            if (srcFrame < 0) srcFrame = 0;
            double frac = src - srcFrame;
            if (frac < 0) frac = 0;

            for (int c = 0; c < ch; c++)
            {
                if (_halfBand2x)
                {
                    interleavedOut[produced * ch + c] = (float)HalfBandAt(2 * srcFrame + (frac > 0 ? 1 : 0), c);
                    continue;
                }
                double acc0 = 0, acc1 = 0;
                for (int t = 0; t < taps; t++)
                {
                    double coef = h[t];
                    if (coef == 0.0) continue;
                    int offset = t - mid;
                    acc0 += coef * ReadFrameFast(srcFrame - offset, c, ringRef, ringFrames, ch);
                    acc1 += coef * ReadFrameFast(srcFrame + 1 - offset, c, ringRef, ringFrames, ch);
                }
                interleavedOut[produced * ch + c] = (float)(acc0 + (acc1 - acc0) * frac);
            }
            _pos += _step;
            produced++;
        }

        return produced;
    }

    /// <summary>
    /// Half-band output at output-rate index <paramref name="m"/>: the kernel runs at the output rate
    /// over the input with a zero between frames, so only taps landing on an input frame add, twice
    /// weighted for the level the zeros halve.
    /// </summary>
    private double HalfBandAt(long m, int c)
    {
        double acc = 0;
        for (int t = 0; t < _h.Length; t++)
        {
            // p is the output-rate index of the input sample under tap t: odd p fall on inserted
            // zeros, and even p map to input frame p/2. With the linear-phase kernel, m=20 and the
            // centre tap give frame 10 at weight 2·0.5=1, and the other even-offset taps are zero,
            // so even outputs copy input unchanged.
            long p = m - (t - _mid);
            if ((p & 1) == 0 && _h[t] != 0.0)
                acc += 2 * _h[t] * ReadFrameFast(p >> 1, c, _ring, _ringFrames, _channels);
        }
        return acc;
    }

    /// <summary>Push interleaved input frames into ring. Called BEFORE Process.</summary>
    private void PushInput(ReadOnlySpan<float> interleavedIn, int inFrames)
    {
        int ch = _channels;
        for (int n = 0; n < inFrames; n++)
        {
            if (_ringCount >= _ringFrames) _ringCount--; // overwrite — falls out of circular buffer
            int dstBase = _ringWrite * ch;
            int srcBase = n * ch;
            for (int c = 0; c < ch; c++)
                _ring[dstBase + c] = interleavedIn[srcBase + c];
            // The write index wraps modulo the ring size, while _absIn counts every frame, so
            // absolute indices keep growing across wraps.
            _ringWrite = (_ringWrite + 1) % _ringFrames;
            _ringCount++;
            _absIn++;
        }
    }

    private void TrimRing()
    {
        // The oldest frame any tap can read is about _pos - _mid, and two more frames are kept as
        // margin; e.g. position 500.3 with mid 127 keeps frames from 371 on.
        long minKeep = (long)Math.Floor(_pos - _mid - 2);
        long bufferStart = _absIn - _ringCount;
        while (_ringCount > 0 && bufferStart < minKeep)
        {
            bufferStart++;
            _ringCount--;
        }
    }

    /// <summary>Read one absolute input frame; returns 0 for out-of-buffer (boundary taps).</summary>
    private double ReadFrameFast(long absFrame, int c, float[] ring, int ringFrames, int ch)
    {
        // Frames outside the readable window read as zero, which is how taps before the stream
        // start or past the last input contribute silence.
        if (_ringCount <= 0) return 0;
        if (_absIn <= 0) return 0;
        if (absFrame < 0) return 0;
        long bufferStart = _absIn - _ringCount;
        if (absFrame < bufferStart || absFrame >= _absIn) return 0;
        // rel counts back from the newest frame, and one wrap correction is enough because rel is
        // below _ringCount, which never exceeds the ring size. Example: _ringWrite 0, _absIn 10
        // and frame 9 give rel 0 and idx ringFrames-1.
        long rel = _absIn - 1 - absFrame;
        int idx = _ringWrite - 1 - (int)rel;
        if (idx < 0) idx += ringFrames;
        else if (idx >= ringFrames) idx -= ringFrames;
        return ring[idx * ch + c];
    }

    /// <summary>
    /// Per quality this returns the stopband attenuation in dB, the tap seed Configure uses for the
    /// half-band path and the tap seed it uses for the lowpass path; Configure caps both counts
    /// further.
    /// </summary>
    private static (double atten, int sincTaps, int sincMinTaps, int hbLogical) QualityParams(UpsampleQuality q)
    {
        return q switch
        {
            UpsampleQuality.Fast => (84.0, 95, 191, 32),
            UpsampleQuality.Balanced => (110.0, 255, 511, 48),
            UpsampleQuality.Transparent => (144.0, 511, 1023, 64),
            _ => (110.0, 255, 511, 48)
        };
    }
}

/// <summary>Maps SRC program to engine target + quality + phase.</summary>
public static class SrcProgramUtil
{
    /// <summary>
    /// Any program other than the three named ones, including undefined values, becomes Off.
    /// </summary>
    public static SrcProgram Normalize(SrcProgram p) => p is
        SrcProgram.RefLin or SrcProgram.AnalogueMin or SrcProgram.Custom
        ? p : SrcProgram.Off;

    /// <summary>Next program in the cycle order.</summary>
    public static SrcProgram Next(SrcProgram p) => p switch
    {
        SrcProgram.Off => SrcProgram.RefLin,
        SrcProgram.RefLin => SrcProgram.AnalogueMin,
        SrcProgram.AnalogueMin => SrcProgram.Custom,
        _ => SrcProgram.Off
    };

    public static string Label(SrcProgram p) => p switch
    {
        SrcProgram.RefLin => "SRC·REF LIN",
        SrcProgram.AnalogueMin => "SRC·ANLG MIN",
        SrcProgram.Custom => "SRC·CUSTOM",
        _ => "SRC OFF"
    };

    /// <summary>
    /// Each text has FUNCTION and SONIC sections separated by blank lines; unknown programs get the
    /// Off text.
    /// </summary>
    public static string Tooltip(SrcProgram p) => p switch
    {
        SrcProgram.RefLin => "FUNCTION\nSample-rate conversion program: linear-phase, high stopband, up to the DAC maximum rate.\n\nSONIC\nTechnically purest rebuild of the digital image — constant delay, deep alias rejection. Can add a little pre-ring on sharp transients.",
        SrcProgram.AnalogueMin => "FUNCTION\nSample-rate conversion program: minimum-phase, high stopband, up to the DAC maximum rate.\n\nSONIC\nLess pre-ring than linear-phase; energy sits after the attack — often a more “analogue-leaning” transient feel.",
        SrcProgram.Custom => "FUNCTION\nCustom SRC: rate, quality (HQ/XQ/FAST), and phase follow the separate controls.\n\nSONIC\nDepends on the knobs you set — from transparent rebuild to lighter/faster filters.",
        _ => "FUNCTION\nSRC off — the file’s native sample rate is kept (when the DAC allows).\n\nSONIC\nNo resampling colour or delay from the SRC engine. Best paired with Hi-Res Direct on a capable DAC."
    };

    /// <summary>Apply program onto rate/quality/phase fields used by the Upsampler.</summary>
    public static void ApplyTo(SrcProgram program, out UpsampleTarget target,
        out UpsampleQuality quality, out UpsamplePhase phase)
    {
        // The program is normalized first, so undefined values take the default branch; RefLin and
        // AnalogueMin differ only in phase, both using the device maximum rate and Transparent
        // quality.
        switch (Normalize(program))
        {
            case SrcProgram.RefLin:
                target = UpsampleTarget.DeviceMax;
                quality = UpsampleQuality.Transparent;
                phase = UpsamplePhase.Linear;
                break;
            case SrcProgram.AnalogueMin:
                target = UpsampleTarget.DeviceMax;
                quality = UpsampleQuality.Transparent;
                phase = UpsamplePhase.Minimum;
                break;
            case SrcProgram.Custom:
                target = UpsampleTarget.Off; // taken from sub-controls
                quality = UpsampleQuality.Balanced;
                phase = UpsamplePhase.Linear;
                break;
            default:
                target = UpsampleTarget.Off;
                quality = UpsampleQuality.Balanced;
                phase = UpsamplePhase.Linear;
                break;
        }
    }
}
